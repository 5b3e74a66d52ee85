/*
 * Holds one setting value with its application, section and key. Both GetKey forms build
 * "application - section - key", so the key of a stored setting matches a lookup key. ToString
 * appends the value, for example "App - Sec - K - 1".
 */
namespace PririDex.Common.Objects.Seltavan;

public class SettingsParameter
{
    public string? Application { get; set; }
    public string? Section { get; set; }
    public string? Key { get; set; }
    public string? Value { get; set; }
    public bool? IsUserParameter { get; set; }


    public static string GetKey(string application, string section, string key)
    {
        return $"{application} - {section} - {key}";
    }

    public override string ToString()
    {
        return $"{Application} - {Section} - {Key} - {Value}";
    }

    public string GetKey()
    {
        return $"{Application} - {Section} - {Key}";
    }

}
