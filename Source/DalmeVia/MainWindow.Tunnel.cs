using Avalonia.Controls;
using Avalonia.Threading;
using DalmeVia.Core;

namespace DalmeVia;

/// <summary>The tunnels: SSH TUN's launchers from the Tunnel folder, and the power of the WireGuard
/// tunnel to BASE on MidPower.</summary>
public partial class MainWindow
{
    partial void WireTunnel()
    {
        // The tooltip written in the XAML stays the head; PaintPower adds the state under it.
        MidPower.Tag = ToolTip.GetTip(MidPower);
        MidPower.Click += (_, _) => TogglePower();
    }

    /// <summary>A queue job running Tunnel\&lt;cmdFile&gt; through cmd.exe, its output in the journal;
    /// the launcher finds the bundled runtime on PATH. The lights are read again when it ends.</summary>
    void External(string cmdFile, string title, string[] args)
    {
        if (Scripts.Runtime() is not var (ps, env)) return;
        var run = new Job { Title = title, File = "cmd.exe", Args = ["/c", Path.Combine(Paths.Root, "Tunnel", cmdFile), .. args] };
        foreach (var (key, value) in env) run.Env[key] = value;
        run.Env["PATH"] = Path.GetDirectoryName(ps) + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH");
        Journal.Add(Lang.F("[окно] в очереди: {0}", Lang.T(title)));
        _jobs.Enqueue([new Job
        {
            Title = title,
            Work = async (_, cancel) =>
            {
                try { return await JobRunner.Run(run, cancel); }
                finally { Dispatcher.UIThread.Post(RefreshState); }
            },
        }]);
    }

    /// <summary>MidPower: start the stopped tunnel service, stop the running one; Ctrl starts it even
    /// where the networks overlap. The script job's end repaints the button through RefreshState.</summary>
    void TogglePower()
    {
        if (!NeedData()) return;
        RunSetup("WG BASE: ПИТАНИЕ", "Set-TunnelPower.ps1", Ctrl ? ["-Force"] : []);
    }

    /// <summary>The power button after the service's state: on, off, or none (not made).</summary>
    void PaintPower(string power)
    {
        if (MidPower.Content is Avalonia.Controls.Shapes.Path icon)
        {
            if (power == "on") icon.Stroke = App.Ink("Tangerine");
            else icon.ClearValue(Avalonia.Controls.Shapes.Shape.StrokeProperty);
        }
        MidPower.Opacity = power is "on" or "off" ? 1 : 0.5;
        ToolTip.SetTip(MidPower, MidPower.Tag + "\n" + (power switch
        {
            "on" => Lang.T("сейчас: туннель включён"),
            "off" => Lang.T("сейчас: туннель выключен"),
            _ => Lang.T("служба туннеля не заведена"),
        }));
    }
}
