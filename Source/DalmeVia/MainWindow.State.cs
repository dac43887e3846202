using System.Text.Json;
using Avalonia.Controls;
using Ellipse = Avalonia.Controls.Shapes.Ellipse;
using Shape = Avalonia.Controls.Shapes.Shape;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Platform.Storage;
using DalmeVia.Core;
using DalmeVia.Views;

namespace DalmeVia;

/// <summary>The data folder, the SETUP bar with its lights, and the state the scripts report.</summary>
public partial class MainWindow
{
    /// <summary>How long a panel's read of a source vouches for the cards it proves.</summary>
    static readonly TimeSpan ProofFresh = TimeSpan.FromMinutes(10);

    /// <summary>Sources whose root lies in the data folder: a panel on one follows a new folder.</summary>
    static readonly string[] DataSources = ["data", "store", "kit", "rclone"];

    partial void WireState()
    {
        // The seven steps, each a button with its light; PaintState names the lights.
        foreach (var (dot, label, tip, step) in new (string, string, string, Action)[]
        {
            ("DotSetupTargets", "АДРЕСА", "Адреса машин: targets.json в папке данных.", SetupTargets),
            ("DotSetupNewKey", "SSH-KEYGEN", "Ключ этой машины в профиле ~\\.ssh.", SetupNewKey),
            ("DotSetupHosts", "SSH-KEYSCAN", "Ключи хостов машин в known_hosts; с Ctrl - заново.", SetupHosts),
            ("DotSetupTransport", "RCLONE.CONF", "rclone.conf папки данных: машины и R2.", SetupTransport),
            ("DotSetupR2", "R2 CREDS", "Ключи к R2 bucket: r2.credentials.", SetupR2),
            ("DotSetupRouter", "ROUTER PASS", "Пароль учётной записи роутера.", SetupRouter),
            ("DotBeacon", "SSH TUN", "Свой канал машины через MAIN VPS или SECOND VPS; с Ctrl - весь выбор.", SetupBeacon),
        })
        {
            var button = new Button { Classes = { "small" }, Content = Light(dot, label, tip) };
            button.Click += (_, _) => step();
            SetupPrimaryBar.Children.Add(button);
        }
        SetupPrimaryBar.Orientation = Orientation.Horizontal;
        // Cards with no step of their own: lights only.
        foreach (var (dot, label, tip) in new[]
        {
            ("DotSetupStore", "GOLDEN COPY", "Ключи в наборе данных: Tunnel\\SSH."),
            ("DotSetupKeys", "SSH KEYS", "Ключ этой машины лежит в наборе данных."),
            ("DotSetupArchive", "АРХИВ", "Папка архивов этой машины."),
            ("DotSetupSchedule", "РАСПИСАНИЕ", "Задача старой схемы в планировщике."),
            ("DotSsh", "SSHD", "Служба sshd этой машины."),
            ("DotWg", "WG CLIENT", "Клиент туннелей: WireGuard или AmneziaWG."),
            ("DotVpn", "WG BASE", "Туннель до роутера BASE."),
        })
            SetupToolsBar.Children.Add(new Border { Classes = { "probe" }, Margin = new(0, 0, 6, 4), Child = Light(dot, label, tip) });

        SetupButton.IsCheckedChanged += (_, _) =>
        {
            SetupBar.IsVisible = SetupButton.IsChecked == true;
            if (SetupBar.IsVisible) RefreshState();
        };
        RefreshButton.Click += (_, _) => { RefreshState(); ShowState(); };
        // A script job that ended may have changed what the lights show.
        _jobs.Finished += (job, _, _) => { if (job.File == Paths.Ps) RefreshState(); };
        DataBadge.Click += (_, _) => { if (DataRoot.Chosen) Shell(DataRoot.Path_); else ChooseDataFolder(); };
        ShowDataBadge();
        Opened += async (_, _) => await AskData(true);
    }

    /// <summary>A light with its caption; the caption keeps its own text in Tag.</summary>
    Control Light(string dot, string label, string tip)
    {
        var ellipse = new Ellipse { Width = 8, Height = 8, Margin = new(0, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center, Tag = Lang.T(tip) };
        var word = new TextBlock { Text = Lang.T(label), Tag = Lang.T(label), FontSize = 11, VerticalAlignment = VerticalAlignment.Center };
        _dots[dot] = ellipse;
        _dotWords[dot] = word;
        var light = new StackPanel { Orientation = Orientation.Horizontal, Children = { ellipse, word } };
        SetDot(dot, "idle", "");
        return light;
    }

    /// <summary>Paint a light: ok, warn, bad or idle; the tip says what the state means.</summary>
    void SetDot(string dot, string state, string tip)
    {
        var line = tip.Length > 0 ? tip : Lang.T(state switch
        {
            "ok" => "готово",
            "warn" => "сделано не до конца",
            "bad" => "сломано",
            _ => "не сделано",
        });
        _dotStates[dot] = (state, line);
        if (!_dots.TryGetValue(dot, out var ellipse)) return;
        ellipse[!Shape.FillProperty] = new DynamicResourceExtension(state switch
        {
            "ok" => "DotOk",
            "warn" => "DotWarn",
            "bad" => "DotBad",
            _ => "DotIdle",
        });
        // The light sits in a stack inside its button or card, which carries the tip.
        ToolTip.SetTip(ellipse.Parent?.Parent as Control ?? ellipse, ellipse.Tag + "\n" + line);
    }

    /// <summary>A card's state as the setup script says it, or "ok" when a panel read its proof
    /// source a short while ago.</summary>
    string Ok(JsonElement setup, string cardKey, string proofKey) =>
        proofKey.Length > 0 && _proven.TryGetValue(proofKey, out var when) && DateTime.Now - when < ProofFresh
            ? "ok"
            : Text(setup, cardKey) is { Length: > 0 } state ? state : "idle";

    /// <summary>The journal lines of СОСТОЯНИЕ from Get-StateSummary's facts.</summary>
    IReadOnlyList<string> SummaryLines(JsonElement state)
    {
        string List(string name) =>
            state.TryGetProperty(name, out var list) && list.ValueKind == JsonValueKind.Array && list.GetArrayLength() > 0
                ? string.Join(", ", list.EnumerateArray().Select(item => item.ToString()))
                : Lang.T(No);
        var conf = Text(state, "rclone");
        return
        [
            "",
            "===== " + Lang.T("СОСТОЯНИЕ") + " =====",
            Lang.F("программа: {0}", Text(state, "root")),
            Lang.F("данные: {0}", Text(state, "data")),
            Lang.F("профиль: {0}", Text(state, "profile")),
            Lang.F("ключи в профиле: {0}", List("keys")),
            conf.Length > 0 ? Lang.F("rclone.conf: {0}; remote: {1}", conf, List("remotes")) : Lang.F("rclone.conf: {0}", Lang.T(No)),
            Lang.F("ключи R2: {0}", Lang.T(Flag(state, "r2") ? Yes : No)),
            Lang.F("ключи хостов: {0}", Number(state, "hosts")),
            Lang.F("sshd: {0}", SshdSaid(Text(state, "sshd"))),
        ];
    }

    /// <summary>Lay the program's sample data into the chosen folder: the sample targets.json and
    /// the folders the sources open; what is there already stays.</summary>
    async Task<bool> PrepareData()
    {
        var data = DataRoot.Path_;
        try
        {
            await Task.Run(() =>
            {
                foreach (var folder in new[] { Path.Combine("Tunnel", "SSH"), Path.Combine("Tunnel", "Export"), Path.Combine("config", "rclone"),
                    Path.Combine("Tunnel", "RemoteDesktop", "config") })
                    Directory.CreateDirectory(Path.Combine(data, folder));
                var sample = Paths.Script(Path.Combine("config", "targets.json"));
                if (!File.Exists(Targets.File_)) File.Copy(sample, Targets.File_);
            });
            Journal.Add(Lang.F("[данные] папка данных готова: {0}", data));
            return true;
        }
        catch (Exception error)
        {
            Journal.Add(Lang.F("[данные] папку не вышло подготовить: {0} - {1}", data, error.Message));
            return false;
        }
    }

    /// <summary>SETTINGS → ПАПКА ДАННЫХ → ВЫБРАТЬ: pick another data folder.</summary>
    void ChooseDataFolder() => _ = AskData(false);

    /// <summary>The first start asks for a data folder when none is chosen and names the missing
    /// tools; from the settings only the folder is asked.</summary>
    async Task AskData(bool start)
    {
        var missing = new List<string>();
        if (start && Paths.Rclone == null) missing.Add("rclone");
        if (start && !File.Exists(Paths.Script(Path.Combine("Tunnel", "Bin", "cloudflared.exe")))) missing.Add("cloudflared");
        var folder = !start || !DataRoot.Chosen;
        if (!folder && Paths.Rclone != null) return;
        var answer = await FirstStartDialog.Ask(this, folder ? Candidates() : null, missing, Paths.Rclone == null ? "rclone" : "");
        if (answer == null) return;
        if (answer.Download) UpdateTools();
        var chosen = answer.Folder == "*" ? await PickFolder() : answer.Folder;
        if (!string.IsNullOrWhiteSpace(chosen)) await UseData(chosen.Trim());
    }

    /// <summary>Folders beside the program that hold a Tunnel folder: data folders of this and the
    /// other machines. Another copy of the program is not one.</summary>
    static List<string> Candidates()
    {
        try
        {
            return Directory.GetDirectories(Path.GetDirectoryName(Paths.Root) ?? Paths.Root)
                .Where(dir => Directory.Exists(Path.Combine(dir, "Tunnel")) && !File.Exists(Path.Combine(dir, "Engine", "DataRoot.ps1")))
                .Order(StringComparer.OrdinalIgnoreCase).ToList();
        }
        catch { return []; }
    }

    /// <summary>The system's folder picker.</summary>
    async Task<string?> PickFolder()
    {
        try
        {
            var picked = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions { Title = Lang.T("Папка данных") });
            return picked.Count > 0 ? picked[0].TryGetLocalPath() : null;
        }
        catch (Exception error)
        {
            Journal.Add(Lang.F("[данные] папка не выбрана: {0}", error.Message));
            return null;
        }
    }

    /// <summary>Keep the folder in the settings, prepare it, and point sources, panels and lights at it.</summary>
    async Task UseData(string folder)
    {
        _settings.DataFolder = Path.GetFullPath(folder);
        _settings.Save();
        await PrepareData();
        Sources.Rebuild();
        ShowDataBadge();
        if (_folderText != null) _folderText.Text = FolderText();
        foreach (var panel in new[] { LeftPanel, RightPanel })
            if (DataSources.Contains(panel.SourceKey)) panel.Open(panel.SourceKey);
        RefreshPanels();
        RefreshState();
    }

    void ShowDataBadge() => DataBadge.Content = DataRoot.Chosen
        ? Path.GetFileName(DataRoot.Path_.TrimEnd('\\', '/'))
        : Lang.T("ПАПКА ДАННЫХ НЕ ВЫБРАНА");
}
