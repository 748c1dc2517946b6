/*
 * Checks the values that Configuration.Instance reads from the fixture's config: dev release URLs,
 * the environment and its parsing, the app version per environment, and analytics being off. The
 * class joins the AppStore collection, so HOME and the config are in place before it runs.
 */
using System;
using Xunit;

[Collection("AppStore")]
public class ConfigurationTests
{
    [Fact]
    public void ReleaseUrlsHaveTheEnvironment()
    {
        Assert.Equal("https://releases.example.com/dev/oa-app", Configuration.Instance.GetReleaseUrl());
        Assert.Equal("https://releases.example.com/dev/database", Configuration.Instance.GetDatabaseReleaseUrl());
        Assert.Equal("https://releases.example.com/dev/appstore", Configuration.Instance.GetAppstoreReleaseUrl());
    }

    [Fact]
    public void EnvironmentIsParsedByItsConfigName()
    {
        Assert.Equal(Environment.Development, Configuration.Instance.GetEnvironment());
        // ParseEnvironment must accept the config name in any case ("PROD" gives Production) and
        // reject the C# member name with ArgumentException.
        Assert.Equal(Environment.Production, EnumHelper.ParseEnvironment("PROD"));
        Assert.Throws<ArgumentException>(() => EnumHelper.ParseEnvironment("Production"));
    }

    [Fact]
    public void AppVersionIsLookedUpByEnvironment()
    {
        Assert.Equal("1.0.0", Configuration.Instance.GetAppVersion());
        // An environment with no version entry gives null, not an exception.
        Assert.Null(Configuration.Instance.GetAppVersion("qa"));
    }

    [Fact]
    public void AnalyticsAreOffWhenTheConfigHasNone()
    {
        Assert.False(Configuration.Instance.GetAnalyticsConfig().Enabled);
    }
}
