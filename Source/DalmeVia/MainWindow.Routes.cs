using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Threading;
using DalmeVia.Core;
using DalmeVia.Views;

namespace DalmeVia;

/// <summary>Route modes, the route board and the port-22 probe.</summary>
public partial class MainWindow
{
    partial void WireRoutes()
    {
        // The defaults kept in settings are this session's picks until a mode or the board changes them.
        Sources.Picked = new Dictionary<string, string>(_settings.Routes);
        foreach (var (button, mode) in RouteModes())
            button.Click += (_, _) => FollowRoutes(() => Sources.Picked = mode.Length == 0 ? []
                : Machines().ToDictionary(s => s.Key, _ => mode));
        RouteMore.Click += (_, _) => OpenRouteBoard();
        MidRoutes.Click += (_, _) => OpenRouteBoard();
        PaintRoutes();

        ToolTip.SetTip(ProbeBadge, Lang.T(ProbeTip));
        _probeAgain.Tick += (_, _) => Probe();
        _probeAgain.Start();
        _networkSettled.Tick += (_, _) => { _networkSettled.Stop(); Probe(); };
        NetworkChange.NetworkAddressChanged += NetworkChanged;
        Closed += (_, _) =>
        {
            NetworkChange.NetworkAddressChanged -= NetworkChanged;
            _probeAgain.Stop();
            _networkSettled.Stop();
        };
        RefreshButton.Click += async (_, _) => { await ProbeNow(); RefreshPanels(); };
        Probe();
    }

    (ToggleButton Button, string Mode)[] RouteModes() =>
        [(RouteAuto, ""), (RouteHome, "home"), (RouteDirect, "direct"), (RouteCf, "cf"), (RouteVia, "via")];

    /// <summary>The sources that are machines: those a probe answers for.</summary>
    static IEnumerable<Source> Machines() => Sources.All.Values.Where(s => s.Probe.Length > 0);

    /// <summary>Change the picks, then let captions, the toggles and the reads follow the roads that changed.</summary>
    void FollowRoutes(Action change)
    {
        var before = Panels.Select(p => Sources.RouteName(p.SourceKey)).ToArray();
        change();
        for (int i = 0; i < Panels.Length; i++)
        {
            Panels[i].UpdateSourceCaptions();
            if (Sources.RouteName(Panels[i].SourceKey) != before[i]) Panels[i].ReloadNow();
        }
        PaintRoutes();
    }

    /// <summary>The mode toggle that says the picks (none when machines differ), and the dot when the picks are not the defaults.</summary>
    void PaintRoutes()
    {
        var picks = Sources.Picked.Where(p => p.Value.Length > 0).ToList();
        var modes = picks.Select(p => p.Value).Distinct().ToList();
        var mode = picks.Count == 0 ? "" : modes.Count == 1 && Machines().All(s => Sources.Picked.ContainsKey(s.Key)) ? modes[0] : null;
        foreach (var (button, its) in RouteModes()) button.IsChecked = its == mode;
        static string Said(IEnumerable<KeyValuePair<string, string>> map) =>
            string.Join(",", map.Where(p => p.Value.Length > 0).Select(p => p.Key + "=" + p.Value).Order());
        RouteMoreDot.IsVisible = Said(Sources.Picked) != Said(_settings.Routes);
    }

    async void OpenRouteBoard()
    {
        if (_routeBusy) return;
        _routeBusy = true;
        try
        {
            var answer = await RouteBoardDialog.Ask(this, Machines().Select(BoardRow).ToList());
            if (answer == null) return;
            var picks = answer.Picked.Where(p => p.Value.Length > 0).ToDictionary(p => p.Key, p => p.Value);
            if (answer.Kind == RouteBoardKind.Default)
            {
                _settings.Routes = new Dictionary<string, string>(picks);
                _settings.Save();
            }
            FollowRoutes(() => Sources.Picked = picks);
        }
        finally { _routeBusy = false; }
    }

    /// <summary>A machine's row on the board: AUTO and the roads its source offers, live where rclone.conf has the remote.</summary>
    RouteRow BoardRow(Source s)
    {
        string Tip(ToggleButton button) => Lang.T(ToolTip.GetTip(button) as string ?? "");
        var options = new List<RouteOption>
        {
            new("", "АВТО", Tip(RouteAuto)),
            new("home", "LAN", Tip(RouteHome), Live: Rclone.Configured(s.Remote)),
        };
        if (s.RemoteSsh.Length > 0 || s.RemoteDirect.Length > 0)
            options.Add(new("direct", Sources.RouteMain, Tip(RouteDirect), Live: Rclone.Configured(s.RemoteSsh) || Rclone.Configured(s.RemoteDirect)));
        if (s.RemoteCf.Length > 0) options.Add(new("cf", Sources.RouteCf, Tip(RouteCf), Live: Rclone.Configured(s.RemoteCf)));
        if (s.RemoteVia.Length > 0) options.Add(new("via", Sources.RouteVia, Tip(RouteVia), Live: Rclone.Configured(s.RemoteVia)));
        var road = Sources.RouteName(s.Key);
        var note = (_lanMs.TryGetValue(s.Probe, out var ms) ? ms is { } t ? Lang.F("{0} мс", Math.Round(t)) : Lang.T("молчит") : Lang.T("не измерено"))
            + " · " + (road.Length > 0 ? road : "LAN");
        return new RouteRow(s.Key, Lang.T(s.Label), Sources.Picked.GetValueOrDefault(s.Key, ""), note, options);
    }

    void NetworkChanged(object? sender, EventArgs e) =>
        Dispatcher.UIThread.Post(() => { _networkSettled.Stop(); _networkSettled.Start(); });

    /// <summary>Knock on port 22 of every machine and VPS again, in the background.</summary>
    void Probe() => _ = ProbeNow();

    /// <summary>What the probe knocks on: per machine and VPS of targets.json with an address, its probe key
    /// (the source's Probe: MAIN VPS answers for "direct"), caption, address and ssh port. Routers are not knocked.</summary>
    static List<(string Key, string Caption, string Host, int Port)> ProbeTargets(IEnumerable<Target> targets) =>
        targets.Where(t => !t.IsRouter && t.HasAddress)
            .Select(t => (Sources.All.TryGetValue(t.Key, out var s) && s.Probe.Length > 0 ? s.Probe : t.Key, t.Caption,
                // SECOND VPS is reached by its name; the others where they stand, at home first.
                t.Key == "second" ? t.Host.Length > 0 ? t.Host : t.Lan : t.Lan.Length > 0 ? t.Lan : t.Host, t.SshPort))
            .ToList();

    /// <summary>The time a TCP connect takes, or null when nothing answered within three seconds.</summary>
    static async Task<double?> Knock(string host, int port)
    {
        using var tcp = new TcpClient();
        using var limit = new CancellationTokenSource(TimeSpan.FromSeconds(3));
        var clock = Stopwatch.StartNew();
        try { await tcp.ConnectAsync(host, port, limit.Token).ConfigureAwait(false); return clock.Elapsed.TotalMilliseconds; }
        catch { return null; }
    }

    async Task ProbeNow()
    {
        if (_probing) { _probeAsked = true; return; }
        _probing = true;
        try
        {
            do
            {
                _probeAsked = false;
                var knocks = ProbeTargets(Targets.Read());
                var times = await Task.WhenAll(knocks.Select(k => Knock(k.Host, k.Port)));
                FollowRoutes(() =>
                {
                    foreach (var key in _lanMs.Keys) { Sources.LanUp.Remove(key); Sources.RoadMs.Remove(key); }
                    _lanMs.Clear();
                    for (int i = 0; i < knocks.Count; i++)
                    {
                        _lanMs[knocks[i].Key] = times[i];
                        Sources.LanUp[knocks[i].Key] = times[i] != null;
                        if (times[i] is { } ms) Sources.RoadMs[knocks[i].Key] = ms;
                    }
                });
                var text = string.Join("  ·  ", knocks.Select((k, i) =>
                    k.Caption + " " + (times[i] is { } ms ? Lang.F("{0} мс", Math.Round(ms)) : Lang.T("молчит"))));
                ProbeText.Text = text;
                ProbeBadge.IsVisible = text.Length > 0;
                // The journal hears of the probe only when who answers changed, not each new time.
                var stamp = string.Join(",", knocks.Select((k, i) => k.Key + (times[i] != null)));
                if (text.Length > 0 && stamp != _probeStamp) Journal.Add(Lang.T("[проба] ") + text);
                _probeStamp = stamp;
            }
            while (_probeAsked);
        }
        finally { _probing = false; }
    }
}
