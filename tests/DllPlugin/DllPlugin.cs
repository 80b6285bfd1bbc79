using System.Collections.Generic;

// A .NET plug-in as the service loads it: constructed with its instance's settings, read through
// Version, DisplayName, Heartbeat, Units and DataCollect.
public class DiskCheck
{
    private string drive;
    private string limit;

    public DiskCheck(string drive, string limit)
    {
        this.drive = drive;
        this.limit = limit;
    }

    public string Version { get { return "3"; } }

    public string DisplayName { get { return "Disk " + drive; } }

    public string Heartbeat { get { return "true"; } }

    public Dictionary<string, object> Units()
    {
        return new Dictionary<string, object> { { "free", "GB" } };
    }

    public Dictionary<string, object> DataCollect()
    {
        return new Dictionary<string, object> { { "drive", drive }, { "limit", limit }, { "free", 12.5 } };
    }
}
