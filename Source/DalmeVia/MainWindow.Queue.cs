using System.Text.RegularExpressions;
using Avalonia.Input;
using Avalonia.Threading;
using DalmeVia.Core;
using DalmeVia.Views;

namespace DalmeVia;

public partial class MainWindow
{
    /// <summary>What a mirror's dry run would delete.</summary>
    static readonly Regex WouldDelete = new(@"NOTICE: (.+): Skipped (delete|remove directory) as --dry-run");

    partial void WireQueue()
    {
        StreamsValue.Text = _settings.Streams.ToString();
        StreamsDown.Click += (_, _) => SetStreams(_settings.Streams / 2);
        StreamsUp.Click += (_, _) => SetStreams(_settings.Streams * 2);
        StopButton.Click += (_, _) => _jobs.Stop();
        _jobs.Running += job =>
        {
            StopButton.IsEnabled = job != null;
            ProgressBar.IsVisible = false;
            if (job != null) SetStatus(Lang.T(job.Title));
        };
        _jobs.Progress += (text, percent) => Dispatcher.UIThread.Post(() =>
        {
            if (!StopButton.IsEnabled) return;
            ProgressBar.IsVisible = true;
            ProgressBar.Value = percent;
            SetStatus(text.Trim());
        });
        _jobs.Finished += (job, code, stopped) =>
        {
            SetStatus(Lang.T(job.Title) + ": " + (stopped ? Lang.T("остановлено") : code == 0 ? Lang.T("готово") : Lang.F("код {0}", code)));
            // Every rclone job here changes files: both panels read again.
            if (job.File == Paths.Rclone) { LeftPanel.ReloadNow(); RightPanel.ReloadNow(); }
        };
        foreach (var (button, key, act) in new (Avalonia.Controls.Button, Key, Action)[]
        {
            (RenameButton, Key.F2, Rename), (CopyButton, Key.F5, () => Transfer(false)), (MoveButton, Key.F6, () => Transfer(true)),
            (MkdirButton, Key.F7, MakeFolder), (DeleteButton, Key.F8, Delete),
            (SyncCopyButton, Key.F11, () => Sync(false)), (SyncMirrorButton, Key.F12, () => Sync(true)),
        })
        {
            button.Click += (_, _) => act();
            _hotKeys[(key, KeyModifiers.None)] = act;
        }
        SyncBiButton.Click += (_, _) => Bisync();
    }

    void SetStreams(int streams)
    {
        _settings.Streams = Math.Clamp(streams, 1, 64);
        _settings.Save();
        StreamsValue.Text = _settings.Streams.ToString();
    }

    /// <summary>An rclone job on the data folder's config, with the streams and the one-line stats the status follows.</summary>
    Job RcloneJob(string title, Dictionary<string, string> env, params string[] args)
    {
        var job = new Job
        {
            Title = title, File = Paths.Rclone ?? "rclone.exe",
            Args = [.. args, "--transfers", _settings.Streams.ToString(), "--stats", "1s", "--stats-one-line",
                "--stats-log-level", "NOTICE", "--config", Rclone.ConfigFile],
        };
        foreach (var (key, value) in env) job.Env[key] = value;
        return job;
    }

    /// <summary>rclone VERB from a place of one source to a place of another, each on its road and env; null, with the
    /// journal saying why, when PathGuard finds that the two overlap.</summary>
    Job? Across(string title, string verb, string fromKey, string from, string toKey, string to, bool mirror, params string[] more)
    {
        var (a, env) = Sources.SteadyPath(fromKey, from);
        var (b, envTo) = Sources.SteadyPath(toKey, to);
        bool remoteA = Sources.Get(fromKey).IsRemote, remoteB = Sources.Get(toKey).IsRemote;
        var problem = !remoteA && !remoteB ? PathGuard.Problem(a, b, [], mirror)
            : remoteA && remoteB ? PathGuard.RemoteProblem(a, b, [], mirror) : null;
        if (problem != null)
        {
            Journal.Add(Lang.F("[очередь] {0} - отказ: {1}", title, Lang.T(problem)));
            return null;
        }
        foreach (var (key, value) in envTo) env[key] = value;
        return RcloneJob(title, env, [verb, a, b, .. more]);
    }

    /// <summary>Queue the jobs; true once all of them ended well, false when one failed or the queue was stopped.</summary>
    Task<bool> Queued(IReadOnlyList<Job> jobs)
    {
        var done = new TaskCompletionSource<bool>();
        var left = jobs.ToHashSet();
        bool ok = true;
        void Ended(Job job, int code, bool stopped)
        {
            if (!left.Remove(job)) return;
            ok &= code == 0 && !stopped;
            if (left.Count == 0) Over(ok);
        }
        void Dry(Job? job) { if (job == null && left.Count > 0) Over(false); }
        void Over(bool result)
        {
            _jobs.Finished -= Ended;
            _jobs.Running -= Dry;
            done.TrySetResult(result);
        }
        _jobs.Finished += Ended;
        _jobs.Running += Dry;
        if (jobs.Count == 0) Over(true);
        else _jobs.Enqueue([.. jobs]);
        return done.Task;
    }

    /// <summary>F5/F6: the selection of the active panel into the other panel's folder, both taken at the press.</summary>
    void Transfer(bool move)
    {
        FilePanel from = Active, to = Other;
        if (from.Path.Length == 0 || to.Path.Length == 0) return;
        var jobs = new List<Job>();
        foreach (var row in from.Selection())
        {
            var verb = (move ? "move" : "copy") + (row.IsDir ? "" : "to");
            var job = Across(Lang.F(move ? "ПЕРЕНОС {0}" : "КОПИРОВАНИЕ {0}", row.Name), verb, from.SourceKey, Sources.Child(from.Path, row.Name),
                to.SourceKey, Sources.Child(to.Path, row.Name), false, move && row.IsDir ? ["--delete-empty-src-dirs"] : []);
            if (job == null) continue;
            // rclone leaves the emptied source folder behind where it did not just rename the folder.
            if (move && row.IsDir) job.OnSuccess = async () =>
            {
                if ((await Rclone.Run(["lsjson", "--stat", job.Args[1]], 60, CancellationToken.None, job.Env)).Code == 0)
                    _jobs.Enqueue([RcloneJob(job.Title, job.Env, "rmdirs", job.Args[1])]);
            };
            jobs.Add(job);
        }
        _jobs.Enqueue([.. jobs]);
    }

    /// <summary>F7: a new folder in the active panel.</summary>
    async void MakeFolder()
    {
        var panel = Active;
        if (panel.Path.Length == 0) return;
        var name = (await Dialog.Ask(this, "Новая папка", [panel.Path], "СОЗДАТЬ", label: "ИМЯ", value: ""))?.Trim();
        if (string.IsNullOrEmpty(name)) return;
        var (at, env) = Sources.SteadyPath(panel.SourceKey, Sources.Child(panel.Path, name));
        _jobs.Enqueue([RcloneJob(Lang.F("ПАПКА {0}", name), env, "mkdir", at)]);
    }

    /// <summary>F2: a new name for the cursor row of the active panel.</summary>
    async void Rename()
    {
        var panel = Active;
        if (panel.CursorRow is not { } row || panel.Path.Length == 0) return;
        var name = (await Dialog.Ask(this, "Переименовать", [row.Name], "ПЕРЕИМЕНОВАТЬ", label: "НОВОЕ ИМЯ", value: row.Name))?.Trim();
        if (string.IsNullOrEmpty(name) || name == row.Name) return;
        if (panel.Rows.Any(other => other.Name == name))
        {
            Journal.Add(Lang.F("[очередь] {0} - отказ: {1}", Lang.F("ПЕРЕИМЕНОВАНИЕ {0}", row.Name), Lang.F("{0} уже есть", name)));
            return;
        }
        var (from, env) = Sources.SteadyPath(panel.SourceKey, Sources.Child(panel.Path, row.Name));
        var (to, _) = Sources.SteadyPath(panel.SourceKey, Sources.Child(panel.Path, name));
        _jobs.Enqueue([RcloneJob(Lang.F("ПЕРЕИМЕНОВАНИЕ {0}", row.Name), env, "moveto", from, to)]);
    }

    /// <summary>F8: the selection of the active panel.</summary>
    async void Delete()
    {
        var panel = Active;
        if (panel.Path.Length == 0) return;
        var rows = panel.Selection();
        if (rows.Count > 0 && await DeletePaths(panel.SourceKey, [.. rows.Select(row => Sources.Child(panel.Path, row.Name))]))
            panel.ReloadNow();
    }

    static string Names(IReadOnlyList<string> paths) => ChoiceWindow.Names([.. paths.Select(p => Path.GetFileName(p.TrimEnd('/', '\\')))]);

    /// <summary>The F8 path: asks, sends local items to the recycle bin (and, where there is none or
    /// no room, asks once more and deletes them for good), removes remote items with rclone; true
    /// when everything asked for is gone.</summary>
    async Task<bool> DeletePaths(string key, IReadOnlyList<string> paths)
    {
        bool remote = Sources.Get(key).IsRemote;
        if (paths.Count == 0 || await Dialog.Ask(this, Lang.F("Удалить ({0})?", paths.Count),
                [Names(paths), Lang.T(remote ? "Корзины там нет: удаляется насовсем." : "Всё уйдёт в корзину.")], "УДАЛИТЬ", Tone.Danger) == null)
            return false;
        var gone = paths.ToList();
        bool failed = false;
        if (!remote)
        {
            var owner = TryGetPlatformHandle()?.Handle ?? IntPtr.Zero;
            var bin = await Task.Run(() => RecycleBin.SendMany(paths, owner, (_, _) => { }, CancellationToken.None));
            if (bin.Cancelled) return false;
            // Off Windows the bin answers with this one line: every item is then one without a bin.
            bool noBin = bin.Failed.Remove(Lang.T("корзины здесь нет"));
            foreach (var line in bin.Failed) Journal.Add(Lang.F("[корзина] {0}", line));
            if (bin.Recycled.Count > 0) Journal.Add(Lang.F("[корзина] в корзине: {0}", bin.Recycled.Count));
            failed = bin.Failed.Count > 0;
            gone = noBin ? gone : bin.NoRoom;
            if (gone.Count == 0) return !failed;
            if (await Dialog.Ask(this, noBin ? "Корзины здесь нет. Удалить насовсем?" : "В корзине нет места. Удалить насовсем?",
                    [Names(gone)], "УДАЛИТЬ НАСОВСЕМ", Tone.Danger) == null)
                return false;
        }
        var jobs = new List<Job>();
        foreach (var path in gone)
        {
            var (at, env) = Sources.SteadyPath(key, path);
            bool dir = remote
                ? Regex.IsMatch((await Rclone.Run(["lsjson", "--stat", at], 60, CancellationToken.None, env)).Output, @"""IsDir"":\s*true")
                : Directory.Exists(path);
            jobs.Add(RcloneJob(Lang.F("УДАЛЕНИЕ {0}", Names([path])), env, dir ? "purge" : "deletefile", at));
        }
        return await Queued(jobs) && !failed;
    }

    /// <summary>F11 (only what is missing or older there, nothing deleted) and F12 (an exact copy, after a dry run
    /// shows what would be deleted): the marked rows of the active panel, or its whole folder, into the other's.</summary>
    async void Sync(bool mirror)
    {
        FilePanel from = Active, to = Other;
        if (from.Path.Length == 0 || to.Path.Length == 0) return;
        var marked = from.Rows.Where(row => row.Checked).ToList();
        List<(string, string, bool)> pairs = marked.Count == 0 ? [(from.Path, to.Path, true)]
            : [.. marked.Select(row => (Sources.Child(from.Path, row.Name), Sources.Child(to.Path, row.Name), row.IsDir))];
        var jobs = new List<Job>();
        foreach (var (a, b, dir) in pairs)
        {
            var verb = dir ? mirror ? "sync" : "copy" : "copyto";
            var job = Across(Lang.F(mirror ? "SYNC → {0}" : "COPY → {0}", Names([a])), verb, from.SourceKey, a, to.SourceKey, b, mirror,
                mirror ? [] : ["--update"]);
            if (job == null) return;
            jobs.Add(job);
        }
        if (mirror)
        {
            SetStatus(Lang.T("SYNC →: смотрю, что удалится…"));
            var doomed = new List<string>();
            foreach (var job in jobs.Where(job => job.Args[0] == "sync"))
            {
                var dry = new Job { File = job.File, Args = [.. job.Args, "--dry-run"], Echo = false };
                foreach (var (key, value) in job.Env) dry.Env[key] = value;
                var code = await JobRunner.Run(dry, CancellationToken.None, line =>
                {
                    if (WouldDelete.Match(line) is { Success: true } m) lock (doomed) doomed.Add(m.Groups[1].Value);
                });
                if (code != 0) { Journal.Add(Lang.F("[очередь] пробный прогон не прошёл: код {0}", code)); return; }
            }
            SetStatus("");
            var lines = new List<string> { doomed.Count == 0 ? Lang.T("В приёмнике удалять нечего.") : Lang.F("В приёмнике удалится: {0}", doomed.Count) };
            lines.AddRange(doomed.Take(20));
            if (doomed.Count > 20) lines.Add(Lang.F("и ещё {0}", doomed.Count - 20));
            if (await Dialog.Ask(this, Lang.F("Сделать {0} точной копией {1}?", to.Path, from.Path), [.. lines], "SYNC →", Tone.Danger) == null) return;
            Journal.Add(Lang.F("[зеркало] удаляется в приёмнике: {0}", doomed.Count));
        }
        _jobs.Enqueue([.. jobs]);
    }

    /// <summary>BISYNC: the two panels' folders both ways; a pair never synced before gets its first run with --resync.</summary>
    void Bisync()
    {
        FilePanel left = Active, right = Other;
        if (left.Path.Length == 0 || right.Path.Length == 0) return;
        if (Across("BISYNC ⇄", "bisync", left.SourceKey, left.Path, right.SourceKey, right.Path, true) is not { } plain) return;
        var first = new Job { Title = plain.Title, File = plain.File, Args = [.. plain.Args, "--resync"] };
        foreach (var (key, value) in plain.Env) first.Env[key] = value;
        // File is kept only so the panels read again after it, as after any rclone job.
        _jobs.Enqueue([new Job
        {
            Title = plain.Title, File = plain.File,
            Work = async (_, cancel) =>
            {
                bool unknown = false;
                var code = await JobRunner.Run(plain, cancel, line => unknown |= line.Contains("--resync"));
                if (code == 0 || !unknown) return code;
                Journal.Add(Lang.T("[очередь] эта пара ещё не сверялась: первый прогон с --resync"));
                return await JobRunner.Run(first, cancel);
            },
        }]);
    }
}
