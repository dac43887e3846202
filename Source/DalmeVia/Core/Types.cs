namespace DalmeVia.Core;

/// <summary>One place a panel can open: a local folder, a machine over sftp, an R2 bucket or a cloud.</summary>
public sealed class Source
{
    public string Key { get; init; } = "";
    public string Label { get; init; } = "";
    public string Tip { get; init; } = "";
    /// <summary>The rclone remote of the home road ("base:", "r2:bucket"); empty for a local source.</summary>
    public string Remote { get; init; } = "";
    public string RemoteDirect { get; init; } = "";
    public string RemoteCf { get; init; } = "";
    public string RemoteVia { get; init; } = "";
    public string RemoteSsh { get; init; } = "";
    /// <summary>The probe key whose answer says whether the home road is up.</summary>
    public string Probe { get; init; } = "";
    public string Root { get; init; } = "";
    public bool Cloud { get; init; }
    public bool IsRemote => Remote.Length > 0;
}

/// <summary>A section of the window: its source ring and the sources the two panels open on.</summary>
public sealed record Section(string Key, string Label, string Note, string[] Sources, string Left, string Right);

public enum LogTone { Plain, Good, Bad, Warn, Muted, Head }

/// <summary>What became of the paths sent to the recycle bin.</summary>
public sealed class BinResult
{
    public List<string> Failed { get; } = [];
    /// <summary>Paths the bin had no room for: they would be deleted for good.</summary>
    public List<string> NoRoom { get; } = [];
    public List<string> PastBin { get; } = [];
    public List<string> Recycled { get; } = [];
    public bool Cancelled { get; set; }
}
