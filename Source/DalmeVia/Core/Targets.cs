using System.Net.Sockets;
using System.Text.Json;

namespace DalmeVia.Core;

// The places the helpers can reach, written once in
// Tunnel\RemoteDesktop\config\targets.json. Targets reads the parts the
// launcher acts on.

/// <summary>
/// <para>One place a helper is reachable for RDP. <see cref="Key"/> is its name
/// in the file: "server", "second", or "router-..." per router. <see cref="Lan"/>
/// and <see cref="Host"/> are its addresses, <see cref="Hint"/> a note about
/// them.</para>
///
/// <para>The SSH fields are for tools that reach the machine through a tunnel:
///   <list type="bullet">
///     <item><description>
///       <see cref="SshHost"/>: the host for an OpenSSH <c>ssh -L</c> tunnel.
///     </description></item>
///     <item><description>
///       <see cref="CloudflaredHost"/>: the host for <c>cloudflared access tcp</c>.
///     </description></item>
///     <item><description>
///       <see cref="SshPort"/>: the port SSH listens on (22 unless set).
///     </description></item>
///   </list>
/// </para>
/// </summary>
public sealed class Target
{
    /// <summary>True when the item is a router, not the server.</summary>
    public bool IsRouter =>
        Key.StartsWith("router-", StringComparison.OrdinalIgnoreCase);

    /// <summary>True if there is any address at all to aim a helper at without
    /// the user typing one.</summary>
    public bool HasAddress => Lan.Length > 0 || Host.Length > 0;

    /// <summary>What the tray header shows, in caps, for this target.
    /// "server" and "second" read as "MAIN VPS" and "SECOND VPS"; routers
    /// keep their key in capitals.</summary>
    public string Caption => Captions(Key);

    /// <summary>The same captions from a key alone, without constructing a
    /// whole Target.</summary>
    public static string Captions(string key) => key switch
    {
        "server" => "MAIN VPS",
        "second" => "SECOND VPS",
        _        => key.ToUpperInvariant(),
    };

    /// <summary>
    /// Key is the JSON property name as written. IsRouter ignores case, but Captions matches
    /// exactly, so "Server" captions as "SERVER", not "MAIN VPS".
    /// </summary>
    public string Key { get; init; } = "";
    public string Desc { get; init; } = "";
    public string Lan { get; init; } = "";
    public string Host { get; init; } = "";
    public string Hint { get; init; } = "";

    public string User { get; init; } = "";

    public string SshHost { get; init; } = "";
    public string CloudflaredHost { get; init; } = "";
    /// <summary>
    /// Read also falls back to 22 when sshPort is missing or is not a whole number that fits an
    /// int.
    /// </summary>
    public int SshPort { get; init; } = 22;
    /// <summary>
    /// Read sets this false only for a literal JSON false, so "false" as a string, 0 or null leaves
    /// key auth on.
    /// </summary>
    public bool KeyAuth { get; init; } = true;
}

/// <summary>
/// Reads <c>Tunnel\RemoteDesktop\config\targets.json</c>: one object per
/// machine (server, second, router-...). Only the keys this file knows are read.
/// </summary>
public static class Targets
{
    public static string File_ => DataRoot.File_(Path.Combine(
        "Tunnel", "RemoteDesktop", "config", "targets.json"));

    /// <summary>Every target. Empty if the file is missing or cannot be read:
    /// the catalogue still works, it just cannot be acted on.</summary>
    public static List<Target> Read()
    {
        var targets = new List<Target>();
        try
        {
            // A missing file gives an empty list and no exception.
            if (!System.IO.File.Exists(File_)) return targets;
            // The file is edited by hand, so // comments and trailing commas are accepted rather
            // than failing the whole read.
            using var json = JsonDocument.Parse(System.IO.File.ReadAllText(File_),
                new JsonDocumentOptions
                {
                    CommentHandling      = JsonCommentHandling.Skip,
                    AllowTrailingCommas  = true,
                });
            // Names starting with "_" are comment keys (the file's own notes),
            // not targets: nothing routes to one.
            foreach (var item in json.RootElement.EnumerateObject())
            {
                if (item.Name.StartsWith('_'))      continue;
                // A top-level string, array or number is not a target and is skipped without
                // error.
                if (item.Value.ValueKind != JsonValueKind.Object) continue;

                JsonElement one = item.Value;

                // Returns "" for a missing or non-string value, so a number such as "lan": 10
                // reads as "". No string field of a Target is ever null.
                string Text(string name) =>
                    one.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
                        ? (v.GetString() ?? "") : "";

                // sshPort as the string "2222" is not a JSON number and falls back to 22.
                targets.Add(new Target
                {
                    Key               = item.Name,
                    Desc              = Text("desc"),
                    Lan               = Text("lan"),
                    Host              = Text("host"),
                    Hint              = Text("hint"),
                    User              = Text("user"),
                    SshHost           = Text("sshHost"),
                    CloudflaredHost   = Text("cloudflaredHost"),
                    SshPort           = one.TryGetProperty("sshPort", out var port) && port.ValueKind == JsonValueKind.Number
                                        && port.TryGetInt32(out var number) ? number : 22,
                    KeyAuth           = !one.TryGetProperty("keyAuth", out var key)
                                        || key.ValueKind != JsonValueKind.False,
                });
            }
        }
        catch { /* A file that cannot be read is simply not there to help with. */ }
        // After a parse error this is still the empty list created above.
        return targets;
    }
}
