/*
 * Probes reachability and chooses routes through the main window. Conf gives base and laptop each
 * a -via remote, all of local type, and TestData writes it, along with a targets.json where one is
 * needed. Probing and picking fill the static maps and picks in Sources, which is why the class
 * shares the "Sources" collection with PanelTests. The board test also changes
 * Settings.Current.Routes and Section, which a new window then reads.
 */
using System.Net;
using System.Net.Sockets;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using DalmeVia.Core;
using DalmeVia.Views;
using Xunit;

namespace DalmeVia.Tests;

[Collection("Sources")]
public class RouteTests
{
    const string Conf = "[base]\ntype = local\n\n[base-via]\ntype = local\n\n[laptop]\ntype = local\n\n[laptop-via]\ntype = local\n";

    [AvaloniaFact]
    public void ProbeKnocksMachinesAndVpsesAndRoutesAroundTheSilent()
    {
        // Both listeners take free loopback ports; closed stops at once, so its port refuses
        // connections while open keeps accepting until the end of the test.
        var open = new TcpListener(IPAddress.Loopback, 0);
        var closed = new TcpListener(IPAddress.Loopback, 0);
        open.Start();
        closed.Start();
        int Port(TcpListener l) => ((IPEndPoint)l.LocalEndpoint).Port;
        var (port, shut) = (Port(open), Port(closed));
        closed.Stop();
        // A port written as text, first in the file, drops none of the targets after it.
        using var data = new TestData(Conf, $$"""
            { "work": { "lan": "", "sshPort": "22" },
              "base": { "lan": "127.0.0.1", "host": "no-such.invalid", "sshPort": {{port}} },
              "laptop": { "lan": "127.0.0.1", "sshPort": {{shut}} },
              "server": { "host": "127.0.0.1", "sshPort": {{port}} },
              "second": { "lan": "no-such.invalid", "host": "127.0.0.1", "sshPort": {{port}} },
              "router-base": { "lan": "127.0.0.1", "sshPort": {{port}} } }
            """);
        var window = new MainWindow();
        window.Show();
        Click(window.FindControl<StackPanel>("SectionRow")!.Children.OfType<ToggleButton>().Single(b => (string?)b.Content == "TUNNEL"));
        Click(window.FindControl<FlowRow>("Bar")!.Children.OfType<Button>().Single(b => (string?)b.Content == "PORT 22 TCP PING"));
        var text = window.FindControl<TextBlock>("ProbeText")!;
        Until(() => text.Text?.Contains("LAPTOP молчит") == true);
        // base answers on its LAN and laptop does not; timings exist only for base, direct and
        // second, so work, with its empty lan, and router-base are both left out.
        Assert.Equal(new Dictionary<string, bool> { ["base"] = true, ["laptop"] = false, ["direct"] = true, ["second"] = true }, Sources.LanUp);
        Assert.Equal(["base", "direct", "second"], Sources.RoadMs.Keys.Order());
        Assert.Contains("MAIN VPS", text.Text);
        // With its LAN silent, laptop's source button names RouteVia.
        Assert.Equal("LAPTOP · " + Sources.RouteVia, TestData.SourceButton(window.FindControl<FilePanel>("LeftPanel")!, "laptop").Content);
        open.Stop();
        window.Close();
    }

    [AvaloniaFact]
    public void ModeSetsEveryMachinesPickAndAutoClearsThem()
    {
        using var data = new TestData(Conf);
        var window = new MainWindow();
        window.Show();
        var (auto, via, dot) = (window.FindControl<ToggleButton>("RouteAuto")!, window.FindControl<ToggleButton>("RouteVia")!, window.FindControl<Control>("RouteMoreDot")!);
        Click(via);
        // Via sets via for every source with a probe and shows the dot; auto empties the picks and
        // hides it.
        Assert.All(Sources.All.Values.Where(s => s.Probe.Length > 0), s => Assert.Equal("via", Sources.Picked[s.Key]));
        Assert.Equal((true, false, true), (via.IsChecked, auto.IsChecked, dot.IsVisible));
        Assert.Equal("BASE · " + Sources.RouteVia, TestData.SourceButton(window.FindControl<FilePanel>("LeftPanel")!, "base").Content);
        Click(auto);
        Assert.Empty(Sources.Picked);
        Assert.Equal((false, true, false), (via.IsChecked, auto.IsChecked, dot.IsVisible));
        window.Close();
    }

    /// <summary>Needs sshd on 127.0.0.1 with ~/.ssh/dalmevia_test_ed25519 authorized (.ci/run).</summary>
    [AvaloniaFact]
    public void BoardAnswerKeptAsDefaultLoadsOnNextStart()
    {
        // BASE's own road is shut; VIA reaches this machine's sshd.
        var key = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".ssh", "dalmevia_test_ed25519");
        // base's own road points at port 1, expected to be closed, while base-via reaches port 22
        // as the current user with the test key.
        using var data = new TestData(Conf.Replace("[base]\ntype = local", "[base]\ntype = sftp\nhost = 127.0.0.1\nport = 1").Replace("[base-via]\ntype = local",
            $"[base-via]\ntype = sftp\nhost = 127.0.0.1\nport = 22\nuser = {Environment.UserName}\nkey_file = {key}"));
        var window = new MainWindow();
        window.Show();
        Click(window.FindControl<Button>("MidRoutes")!);
        Until(() => window.OwnedWindows.Count == 1);
        var buttons = window.OwnedWindows[0].GetLogicalDescendants().OfType<Button>().ToList();
        // laptop's direct road is offered but disabled.
        Assert.False(buttons.Single(b => b.Tag is "laptop|direct").IsEnabled);
        Click(buttons.Single(b => b.Tag is "base|via"));
        // Keeping base's via road as the default must land in Settings.Routes.
        Click(buttons.Single(b => b.Tag is RouteBoardKind.Default));
        Until(() => Settings.Current.Routes.GetValueOrDefault("base") == "via");
        window.Close();
        // Picks are cleared and the tunnel section chosen, so the new window can only get via from
        // the saved default; the dot stays hidden for a pick that came from the default.
        Sources.Picked = [];
        Settings.Current.Section = "tunnel";
        var again = new MainWindow();
        again.Show();
        Assert.Equal("via", Sources.Picked["base"]);
        // The first read of BASE already takes the default road.
        Until(() => again.FindControl<FilePanel>("LeftPanel")!.Rows.Any(row => row.Name == "etc"));
        Assert.False(again.FindControl<Control>("RouteMoreDot")!.IsVisible);
        again.Close();
    }
}
