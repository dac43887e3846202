/*
 * Runs the reverse-SSH and tunnel-power scripts against this machine's sshd and the sc.exe found
 * on the path. NewData points the settings at a fresh temporary folder. Scripts.Capture runs a
 * script, and Last or Dotted pick out the result it printed. Dotted dot-sources a script so its
 * inner functions, the port choice and the network overlap test, can be called directly on made-up
 * input. The power test presses the main window's button and checks the service state through
 * sc.exe.
 */
using System.Diagnostics;
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using DalmeVia.Core;
using Xunit;

namespace DalmeVia.Tests;

/// <summary>SSH TUN against this machine's sshd on 127.0.0.1 (as MAIN VPS and SECOND VPS, the key
/// ~/.ssh/dalmevia_test_ed25519 authorized), and the WireGuard tunnel power through sc.exe.</summary>
public class TunnelTests
{
    /// <summary>
    /// The key that the local sshd authorizes for both VPS roles.
    /// </summary>
    static readonly string TestKey = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".ssh", "dalmevia_test_ed25519");
    static string Script(string name) => Path.Combine("Engine", "Scripts", name);

    static string NewData()
    {
        // Each call gets its own GUID-named folder.
        var data = Path.Combine(Path.GetTempPath(), $"dv-tunnel-{Guid.NewGuid():N}");
        Directory.CreateDirectory(data);
        Settings.Current.DataFolder = data;
        return data;
    }

    static string Sc(params string[] args)
    {
        // Returns all standard output once sc.exe closes it. The exit code is not read.
        var sc = Process.Start(new ProcessStartInfo("sc.exe", args) { RedirectStandardOutput = true })!;
        return sc.StandardOutput.ReadToEnd();
    }

    static JsonElement Last(string output) =>
        JsonDocument.Parse(output.Split('\n').Last(line => line.TrimStart().StartsWith('{'))).RootElement.Clone();

    /// <summary>
    /// Port 22 reaches the local sshd, so the tunnel is expected to go via SECOND VPS. Nothing
    /// answers on port 1, so it is expected via MAIN VPS.
    /// </summary>
    [Theory]
    [InlineData(22, "SECOND VPS")]
    [InlineData(1, "MAIN VPS")]
    public void ReverseTunnelReachesThisSshdAndBeaconStateFollows(int secondPort, string via)
    {
        var data = NewData();
        var user = Environment.UserName;
        Directory.CreateDirectory(Path.Combine(data, "Tunnel", "RemoteDesktop", "config"));
        File.WriteAllText(Path.Combine(data, "Tunnel", "RemoteDesktop", "config", "targets.json"), JsonSerializer.Serialize(new
        {
            server = new { lan = "127.0.0.1", user, key = TestKey },
            second = new { host = "127.0.0.1", user, key = TestKey, sshPort = secondPort },
        }));
        var removed = false;
        try
        {
            // Makes the tunnel through second. The output is kept to serve as the failure message.
            var (code, said) = Scripts.Capture(Script("Reverse-Ssh.ps1"), ["-Do", "second", "-Persistent"], true);
            Assert.True(code == 0, said);
            var state = Last(Scripts.Capture(Script("Get-BeaconState.ps1"), ["-Root", data], true).Item2);
            // made, alive and key must all be true.
            Assert.True(state.GetProperty("made").GetBoolean() && state.GetProperty("alive").GetBoolean() && state.GetProperty("key").GetBoolean());
            Assert.Equal(via, state.GetProperty("via").GetString());
            // The port the beacon reports is where the tunnel listens on 127.0.0.1.
            var port = state.GetProperty("port").GetInt32();
            // Logging in through that port and echoing a word proves that traffic reaches this
            // sshd. Host keys are neither checked nor stored.
            var login = Process.Start(new ProcessStartInfo("ssh", ["-p", $"{port}", "-i", TestKey, "-o", "BatchMode=yes",
                "-o", "StrictHostKeyChecking=no", "-o", "UserKnownHostsFile=/dev/null", $"{user}@127.0.0.1", "echo through"])
                { RedirectStandardOutput = true })!;
            Assert.Contains("through", login.StandardOutput.ReadToEnd());

            // toggle keeps the tunnel made but leaves no holder.
            Assert.Equal(0, Scripts.Capture(Script("Reverse-Ssh.ps1"), ["-Do", "toggle"], true).Item1);
            state = Last(Scripts.Capture(Script("Get-BeaconState.ps1"), ["-Root", data], true).Item2);
            Assert.True(state.GetProperty("made").GetBoolean());
            Assert.False(state.GetProperty("holder").GetBoolean());

            // Recorded so finally knows whether removal still has to run.
            removed = Scripts.Capture(Script("Reverse-Ssh.ps1"), ["-Do", "remove"], true).Item1 == 0;
            Assert.True(removed);
            Assert.False(Last(Scripts.Capture(Script("Get-BeaconState.ps1"), ["-Root", data], true).Item2).GetProperty("made").GetBoolean());
        }
        finally
        {
            // Removes a tunnel left behind by a failed assertion.
            if (!removed) Scripts.Capture(Script("Reverse-Ssh.ps1"), ["-Do", "remove"], true);
            Directory.Delete(data, true);
        }
    }

    /// <summary>What a call prints last, run in the bundled PowerShell with the script dot-sourced.</summary>
    static string Dotted(string script, string call)
    {
        var file = Path.Combine(Path.GetTempPath(), $"dot-{Guid.NewGuid():N}.ps1");
        // ABK_DATA is set to the temp folder before dot-sourcing. The script path is absolute
        // under Paths.Root and kept literal by single quotes.
        File.WriteAllText(file, $"$env:ABK_DATA = [IO.Path]::GetTempPath()\n. '{Path.Combine(Paths.Root, Script(script))}'\n{call}\n");
        try
        {
            var (code, output) = Scripts.Capture(file, [], true);
            Assert.True(code == 0, output);
            // Returns only the last printed line, trimmed.
            return output.Trim().Split('\n').Last().Trim();
        }
        finally { File.Delete(file); }
    }

    // authorized_keys on the VPS, its listening ports, the port this machine had there → the port it gets.
    [Theory]
    [InlineData("", "", 0, 2201)]
    [InlineData("permitlisten=\"2201\" ssh-ed25519 AAAA dalmevia-tun-other", "2202 22", 0, 2203)]
    [InlineData("restrict,permitlisten=\"localhost:2250\" ssh-ed25519 AAAA dalmevia-tun-mine", "", 2250, 2250)]
    [InlineData("permitlisten=\"2250\" ssh-ed25519 AAAA dalmevia-tun-other", "", 2250, 2201)]
    [InlineData("", "2250", 2250, 2201)]
    public void TunnelPortIsFreeOnTheVpsAndKeptWhileItsOwn(string keys, string listening, int kept, int expected)
    {
        // Each listening port becomes a row shaped like /proc/net/tcp, with the port as four hex
        // digits (2202 gives 089A). The "', '" join turns the rows into separate quoted PowerShell
        // items.
        var tcp = string.Join("', '", listening.Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Select(port => $"   0: 0100007F:{int.Parse(port):X4} 00000000:0000 0A 00000000:00000000 00:00000000 00000000"));
        // Read-Probe gets the authorized_keys line, an @@ separator, the table header and the
        // rows. Expected traces: nothing taken gives 2201; 2201 claimed by another key plus 2202
        // listening gives 2203; 2250 kept under this machine's mark stays 2250; 2250 under another
        // mark, or listening with no key, falls back to 2201.
        Assert.Equal(expected.ToString(), Dotted("Reverse-Ssh.ps1", "$Mark = 'dalmevia-tun-mine'\n" +
            $"$seen = Read-Probe @('{keys}', '@@', '  sl  local_address rem_address   st', '{tcp}')\n" +
            $"Select-TunnelPort $seen.Claimed $seen.Listening {kept}"));
    }

    // A network the tunnel leads to against one this machine stands in: overlap keeps the power off without Ctrl.
    [Theory]
    [InlineData("192.168.0.0/16", "192.168.1.5/24", true)]
    [InlineData("192.168.2.0/24", "192.168.1.5/24", false)]
    [InlineData("0.0.0.0/0", "192.168.1.5/24", false)]
    public void TunnelNetworksOverlapTheLocalOnes(string tunnel, string local, bool overlap) =>
        Assert.Equal(overlap.ToString(), Dotted("Set-TunnelPower.ps1", $"Test-Overlap '{tunnel}' '{local}'"));

    [AvaloniaFact]
    public void PowerButtonStartsAndStopsTheTunnelService()
    {
        // The state file of the sc.exe in use lives under XDG_STATE_HOME or ~/.local/state. Any
        // existing copy is set aside and removed here, then restored in finally.
        var stateFile = Path.Combine(Environment.GetEnvironmentVariable("XDG_STATE_HOME") is { Length: > 0 } home ? home
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "state"), "dalmevia-sc.json");
        var kept = File.Exists(stateFile) ? File.ReadAllText(stateFile) : null;
        if (kept != null) File.Delete(stateFile);
        var data = NewData();
        var window = new MainWindow();
        try
        {
            // The name is literally WireGuardTunnel$base, because the string has no interpolation.
            // It registers the tunnel service for base.conf.
            Sc("create", "WireGuardTunnel$base", "binPath=", "wireguard.exe /tunnelservice base.conf");
            window.Show();
            var power = window.FindControl<Button>("MidPower")!;
            // One press turns the tunnel on and the next turns it off. Each pair gives the tooltip
            // word and whether sc.exe must report RUNNING.
            foreach (var (now, running) in new[] { ("включён", true), ("выключен", false) })
            {
                Click(power);
                // Waits up to 90 seconds for the tooltip to show the new word.
                Until(() => $"{ToolTip.GetTip(power)}".Contains(now), 90);
                Assert.Equal(running, Sc("query", "WireGuardTunnel$base").Contains("RUNNING"));
                // The icon's stroke is Tangerine only while the service is running.
                Assert.Equal(running, ((Avalonia.Controls.Shapes.Path)power.Content!).Stroke == App.Ink("Tangerine"));
            }
        }
        finally
        {
            window.Close();
            Directory.Delete(data, true);
            // Puts the saved state file back, or removes the one the test created.
            if (kept != null) File.WriteAllText(stateFile, kept);
            else if (File.Exists(stateFile)) File.Delete(stateFile);
        }
    }
}
