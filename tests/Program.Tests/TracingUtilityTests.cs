/*
 * Tests that TracingUtility.TraceOperationAsync runs the operation with an Activity named after
 * the operation and tagged from the given dictionary. It also checks that the operation's result
 * is returned and that its exception reaches the caller unchanged.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;
using Telemetry;
using Xunit;

public class TracingUtilityTests
{
    [Fact]
    public async Task OperationRunsWithAnActivityAndItsResultComesBack()
    {
        Activity seen = null;
        var result = await TracingUtility.TraceOperationAsync("test.operation", async activity =>
        {
            seen = activity;
            await Task.Yield();
            return 42;
        }, new Dictionary<string, object> { ["component"] = "test" });

        Assert.Equal(42, result);
        Assert.Equal("test.operation", seen.OperationName);
        Assert.Equal("test", seen.GetTagItem("component"));
    }

    [Fact]
    public async Task ExceptionOfTheOperationComesBackToTheCaller()
    {
        // This lambda throws synchronously, before any Task exists. The same exception type and
        // message must still reach the awaiting caller.
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => TracingUtility.TraceOperationAsync("test.failing",
            activity => throw new InvalidOperationException("failed"), new Dictionary<string, object>()));
        Assert.Equal("failed", error.Message);
    }
}
