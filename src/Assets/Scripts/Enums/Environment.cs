using System.Runtime.Serialization;

// The "environment" of the config.
public enum Environment
{
    [EnumMember(Value = "dev")]
    Development,
    [EnumMember(Value = "staging")]
    Staging,
    [EnumMember(Value = "prod")]
    Production
}
