namespace PririDex.Common.Database;

/// <summary>The database the server works on and the server's version and build date.</summary>
public class DbInfo
{
    public string? Database { get; set; }
    public string? DataSource { get; set; }
    public string? ServerVersion { get; set; }
    public string? BuildDate { get; set; }
}
