/*
 * Drives the main window's data-folder choice, its setup lights and its state summary, reaching
 * private members by name through reflection. WithData gives a test a shown window on a fresh
 * temporary data folder that PrepareData has filled, and puts the settings' folder back
 * afterwards. Until, from the shared Ui helpers, pumps the dispatcher while the test waits on
 * dialogs, lights and queued jobs. The Ok and SummaryLines checks call private methods on windows
 * that are never shown, passing hand-written JSON, so they need no data folder and no running
 * scripts.
 */
using System.Reflection;
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using Avalonia.Media;
using DalmeVia.Core;
using DalmeVia.Views;
using Xunit;

namespace DalmeVia.Tests;

/// <summary>The data folder, the setup lights and state, scripts run by the bundled PowerShell.</summary>
public class StateTests
{
    /// <summary>
    /// Only private instance members match, so a public or static member with the same name is not
    /// found.
    /// </summary>
    const BindingFlags Own = BindingFlags.NonPublic | BindingFlags.Instance;

    /// <summary>
    /// The method is looked up by exact name. If none exists, the null-forgiving call throws
    /// NullReferenceException, and two overloads with that name make the lookup itself throw.
    /// </summary>
    static object? Call(object on, string name, params object[] args) => on.GetType().GetMethod(name, Own)!.Invoke(on, args);

    /// <summary>
    /// Reads a private instance field and casts its value, so naming the wrong field type fails at
    /// the cast.
    /// </summary>
    static T Field<T>(object on, string name) => (T)on.GetType().GetField(name, Own)!.GetValue(on)!;

    /// <summary>
    /// Turns JSON text into the root element that the private Ok and SummaryLines methods take.
    /// </summary>
    static JsonElement Json(string text) => JsonDocument.Parse(text).RootElement;

    /// <summary>A shown window on a new data folder that the program prepared; the settings' folder
    /// comes back when the test ends.</summary>
    static void WithData(Action<MainWindow, string> test)
    {
        // Kept so the finally block can restore the earlier folder even when the test fails.
        var kept = Settings.Current.DataFolder;
        var data = Directory.CreateTempSubdirectory("dalmevia-state-").FullName;
        Settings.Current.DataFolder = data;
        var window = new MainWindow();
        try
        {
            // PrepareData is private and returns a Task<bool>. Until drains posted work on every
            // round while the test waits for it, and a false result fails the test before the
            // window is shown.
            var prepared = (Task<bool>)Call(window, "PrepareData")!;
            Until(() => prepared.IsCompleted);
            Assert.True(prepared.Result);
            window.Show();
            test(window, data);
        }
        finally
        {
            window.Close();
            Settings.Current.DataFolder = kept;
            Directory.Delete(data, true);
        }
    }

    [AvaloniaFact]
    public void FirstStartAsksForTheFolderAndTheChosenOneIsPreparedAndShown()
    {
        var kept = Settings.Current.DataFolder;
        // A candidate folder next to the program root, made with a Tunnel subfolder so the
        // first-start dialog offers it; the GUID keeps separate runs apart.
        var beside = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Paths.Root)!, $"dalmevia-data-{Guid.NewGuid():N}");
        Directory.CreateDirectory(System.IO.Path.Combine(beside, "Tunnel"));
        // With an empty data folder, showing the window opens the folder dialog as an owned
        // window.
        Settings.Current.DataFolder = "";
        var window = new MainWindow();
        try
        {
            window.Show();
            Until(() => window.OwnedWindows.Count == 1);
            var offered = window.OwnedWindows[0].GetLogicalDescendants().OfType<RadioButton>().Select(r => r.Tag as string).ToList();
            Assert.Contains(beside, offered);
            Assert.DoesNotContain(Paths.Root, offered);
            // The last choice is expected to carry the tag "*" rather than a path.
            Assert.Equal("*", offered[^1]);
            window.OwnedWindows[0].Close();
            Until(() => window.OwnedWindows.Count == 0);
            // Closing the dialog without choosing leaves no data root chosen.
            Assert.False(DataRoot.Chosen);

            // ChooseDataFolder opens the same dialog again on demand, and this time the choice is
            // completed.
            Call(window, "ChooseDataFolder");
            Until(() => window.OwnedWindows.Count == 1);
            var dialog = window.OwnedWindows[0];
            dialog.GetLogicalDescendants().OfType<RadioButton>().First(r => r.Tag as string == beside).IsChecked = true;
            // Pressing the default button accepts the checked folder.
            Click(dialog.GetLogicalDescendants().OfType<Button>().First(b => b.IsDefault));
            // Preparation counts as finished once the targets file exists and the badge shows the
            // chosen folder's name.
            Until(() => File.Exists(Targets.File_) && (string?)window.FindControl<Button>("DataBadge")!.Content == System.IO.Path.GetFileName(beside));
            // Settings.Load reads from disk, which proves the choice was saved and not only held
            // in memory.
            Assert.Equal(beside, Settings.Load().DataFolder);
            // Preparation writes a sample targets file whose base entry has no address yet.
            Assert.Contains(Targets.Read(), t => t.Key == "base" && !t.HasAddress);
            foreach (var folder in new[] { "Tunnel/SSH", "Tunnel/Export", "config/rclone" })
                Assert.True(Directory.Exists(System.IO.Path.Combine(beside, folder)), folder);
            Assert.Equal(System.IO.Path.Combine(beside, "Tunnel", "SSH"), Sources.Get("store").Root);
        }
        finally
        {
            window.Close();
            Settings.Current.DataFolder = kept;
            // The test saved a new folder to disk, so the kept folder is saved back as well.
            Settings.Current.Save();
            Directory.Delete(beside, true);
        }
    }

    [AvaloniaFact]
    public void SetupShowsEveryLightAndTheAddressesForm() => WithData((window, data) =>
    {
        // A live view of the light states keyed by dot name, read again on each Until round.
        var states = Field<Dictionary<string, (string State, string Line)>>(window, "_dotStates");
        var setup = window.FindControl<ToggleButton>("SetupButton")!;
        // Click raises only the routed event, which does not flip a toggle, so the checked state
        // is set by hand first.
        setup.IsChecked = true;
        Click(setup);
        Assert.True(window.FindControl<Grid>("SetupBar")!.IsVisible);
        Assert.Equal(7, window.FindControl<StackPanel>("SetupPrimaryBar")!.Children.Count);
        Assert.Equal(7, window.FindControl<StackPanel>("SetupToolsBar")!.Children.Count);
        // Opening setup moves the left panel to the "profile" source.
        Assert.Equal("profile", window.FindControl<FilePanel>("LeftPanel")!.SourceKey);
        // The sample targets.json names no address yet.
        Until(() => states["DotSetupTargets"].State == "warn");
        // The warn state must also appear as the DotWarn colour on the ellipse itself.
        Assert.Equal(((ISolidColorBrush)App.Ink("DotWarn")).Color, ((ISolidColorBrush)Field<Dictionary<string, Ellipse>>(window, "_dots")["DotSetupTargets"].Fill!).Color);
        Assert.Equal("idle", states["DotSetupTransport"].State);
        Assert.Equal("idle", states["DotWg"].State);
        Assert.Equal("idle", states["DotVpn"].State);
        // A port written as text shows as 22 in the addresses' form.
        File.WriteAllText(Targets.File_, """{"base":{"lan":"127.0.0.1","sshPort":"2222"}}""");
        // The first button on the primary setup bar opens the addresses form as an owned window.
        Click((Button)window.FindControl<StackPanel>("SetupPrimaryBar")!.Children[0]);
        Until(() => window.OwnedWindows.Count == 1);
        Assert.Contains(window.OwnedWindows[0].GetLogicalDescendants().OfType<TextBox>(), box => box.Text == "22");
        window.OwnedWindows[0].Close();
    });

    /// <summary>The steps' ends repaint the lights, and СОСТОЯНИЕ says what they made. Needs sshd on 127.0.0.1 (.ci/run).</summary>
    [AvaloniaFact]
    public void TheStepsTurnTheirCardsOkAndTheSummarySaysWhatTheyMade() => WithData((window, data) =>
    {
        // The name is cut to 20 characters. The client name in settings is swapped for it and
        // restored in finally.
        var (name, client) = ($"state-test-{Guid.NewGuid():N}"[..20], Settings.Current.ClientName);
        var key = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".ssh", name + "_ed25519");
        Settings.Current.ClientName = name;
        File.WriteAllText(Targets.File_, """{"base":{"lan":"127.0.0.1"},"router-base":{"lan":"127.0.0.2"}}""");
        // Each step is queued the way setup queues it. All three secret variables get the same
        // value, so every script finds the variable it reads.
        Job Step(string script, string secret, params string[] args)
        {
            var job = Scripts.Job("STEP", System.IO.Path.Combine("Engine", "Scripts", script), args, false, false)!;
            foreach (var variable in new[] { "ABK_R2_ID", "ABK_R2_SECRET", "ABK_ROUTER_PASSWORD" }) job.Env[variable] = secret;
            return job;
        }
        try
        {
            // The four steps run in this order through the window's own job runner: key, host
            // keys, R2 keys, router secret.
            Field<JobRunner>(window, "_jobs").Enqueue([Step("New-ClientKey.ps1", "", "-Name", name), Step("Update-SshHosts.ps1", "", "-NoPause"),
                Step("Set-R2Credentials.ps1", "S3RVER"), Step("Set-RouterSecret.ps1", "pw", "-Router", "router-base")]);
            var states = Field<Dictionary<string, (string State, string Line)>>(window, "_dotStates");
            // GetValueOrDefault returns a default tuple with a null State until a light is first
            // painted, so the wait simply keeps going.
            Until(() => new[] { "DotSetupTargets", "DotSetupKeys", "DotSetupR2", "DotSetupRouter" }.All(dot => states.GetValueOrDefault(dot).State == "ok"));
            // _setup holds the last state read as JSON, and its hosts card must read ok after the
            // host-key step.
            Assert.Equal("ok", Field<JsonElement?>(window, "_setup")!.Value.GetProperty("hosts").GetString());
            // Refresh writes the summary into the journal. The R2 line is awaited first because
            // the summary arrives through posted work.
            Click(window.FindControl<Button>("RefreshButton")!);
            Until(() => Log(window).Contains("ключи R2: есть"));
            Assert.Contains("данные: " + data, Log(window));
            // The host-key count must equal the number of lines in the data folder's known_hosts.
            Assert.Contains("ключи хостов: " + File.ReadAllLines(System.IO.Path.Combine(data, "Tunnel", "SSH", "known_hosts")).Length, Log(window));
        }
        finally
        {
            Settings.Current.ClientName = client;
            File.Delete(key);
            File.Delete(key + ".pub");
        }
    });

    /// <summary>
    /// Each row gives the card's state, the proof name, how many minutes ago that proof was
    /// recorded (-1 means none) and the expected light. A one-minute-old proof lifts warn to ok, a
    /// thirty-minute-old proof leaves idle as it is, an empty proof name leaves warn even when
    /// recorded, and a missing card reads idle.
    /// </summary>
    [AvaloniaTheory]
    [InlineData("warn", "r2", -1, "warn")]
    [InlineData("", "r2", -1, "idle")]
    [InlineData("warn", "r2", 1, "ok")]
    [InlineData("idle", "r2", 30, "idle")]
    [InlineData("warn", "", 1, "warn")]
    public void OkIsTheCardsStateUnlessARecentReadProvesIt(string card, string proof, int minutesAgo, string expected)
    {
        var window = new MainWindow();
        // Writes the proof's time straight into the private _proven map under the row's proof
        // name.
        if (minutesAgo >= 0) Field<Dictionary<string, DateTime>>(window, "_proven")[proof] = DateTime.Now.AddMinutes(-minutesAgo);
        // An empty card value sends "{}", so the r2 key is missing altogether.
        Assert.Equal(expected, Call(window, "Ok", Json(card.Length > 0 ? $"{{\"r2\":\"{card}\"}}" : "{}"), "r2", proof));
    }

    [AvaloniaFact]
    public void APanelsReadProvesItsCards()
    {
        var window = new MainWindow();
        var panel = window.FindControl<FilePanel>("LeftPanel")!;
        ((Action<FilePanel>)typeof(FilePanel).GetField("Proven", Own)!.GetValue(panel)!)(panel);
        // After that call, an idle transport card counts as ok.
        Assert.Equal("ok", Call(window, "Ok", Json("{\"transport\":\"idle\"}"), "transport", "transport"));
    }

    [AvaloniaFact]
    public void SummaryNamesWhatIsThereAndWhatIsNot()
    {
        var window = new MainWindow();
        // In this input, the empty key list and the empty rclone path give the negative wording,
        // and a missing r2 flag counts as absent. The sshd state "stopped" is shown after a fixed
        // prefix.
        var bare = (IReadOnlyList<string>)Call(window, "SummaryLines", Json("{\"data\":\"D\",\"keys\":[],\"rclone\":\"\",\"hosts\":2,\"sshd\":\"stopped\"}"))!;
        foreach (var line in new[] { "данные: D", "ключи в профиле: нет", "rclone.conf: нет", "ключи R2: нет", "ключи хостов: 2", "sshd: заведена, stopped" })
            Assert.Contains(line, bare);
        // Here hosts is missing and reads 0, remotes are joined after the rclone path, and
        // "running" gets its own wording.
        var full = (IReadOnlyList<string>)Call(window, "SummaryLines", Json("{\"keys\":[\"a_ed25519\"],\"rclone\":\"C\",\"remotes\":[\"base\",\"r2\"],\"r2\":true,\"sshd\":\"running\"}"))!;
        foreach (var line in new[] { "ключи в профиле: a_ed25519", "rclone.conf: C; remote: base, r2", "ключи R2: есть", "ключи хостов: 0", "sshd: работает" })
            Assert.Contains(line, full);
    }
}
