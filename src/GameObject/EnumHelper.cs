/*
 * Converts Environment values to and from strings, using a member's EnumMember value when present
 * and its name otherwise. ParseEnvironment tries every member in declaration order and compares
 * case-insensitively. It returns the first match and throws ArgumentException when none matches,
 * including for null.
 */
using System.Runtime.Serialization;

public static class EnumExtensions
{
    public static string GetStringValue(this Environment value)
    {
        var attributes = value.GetType()
            .GetField(value.ToString())
            .GetCustomAttributes(typeof(EnumMemberAttribute), false) as EnumMemberAttribute[];

        if (attributes.Length == 0)
        {
            return value.ToString();
        }
        return attributes[0].Value;
    }
}

public static class EnumHelper
{
    public static Environment ParseEnvironment(string value)
    {
        foreach (Environment environment in System.Enum.GetValues(typeof(Environment)))
        {
            if (environment.GetStringValue().Equals(value, System.StringComparison.OrdinalIgnoreCase))
            {
                return environment;
            }
        }
        throw new System.ArgumentException($"Invalid environment string: {value}");
    }
}
