using System.Diagnostics;
using System.Text;
using Avalonia.Threading;

namespace DalmeVia.Core;

/// <summary>One piece of work in the queue: a program to run (rclone, the bundled PowerShell) with
/// its arguments and environment, or work done in the program itself.</summary>
public sealed class Job
{
    public string Title { get; init; } = "";
    public string File { get; init; } = "";
    public List<string> Args { get; init; } = [];
    public Dictionary<string, string> Env { get; } = [];
    /// <summary>In-process work instead of a program; its result is the exit code.</summary>
    public Func<Job, CancellationToken, Task<int>>? Work { get; init; }
    /// <summary>Runs on the window's thread after a clean exit.</summary>
    public Action? OnSuccess { get; set; }
    /// <summary>Output lines go to the journal.</summary>
    public bool Echo { get; init; } = true;
}

/// <summary>The queue: jobs run one at a time, their output goes to the journal between a head and
/// a closing line.</summary>
public sealed class JobRunner
{
    readonly Queue<Job> _queue = new();
    bool _running;
    CancellationTokenSource? _stop;

    /// <summary>rclone's one-line stats: the text after the level, and its percent.</summary>
    static readonly System.Text.RegularExpressions.Regex Stats =
        new(@"NOTICE:\s+(\S.*?, (?:(\d+)%|-), .*ETA.*)$", System.Text.RegularExpressions.RegexOptions.Compiled);

    /// <summary>A job ended: the job, its exit code, whether it was stopped.</summary>
    public event Action<Job, int, bool>? Finished;
    /// <summary>A job started, or (null) the queue ran dry.</summary>
    public event Action<Job?>? Running;
    /// <summary>The running job's progress from rclone's stats: the text and the percent (any thread).</summary>
    public event Action<string, int>? Progress;

    public void Enqueue(Job[] jobs)
    {
        foreach (var job in jobs) _queue.Enqueue(job);
        if (!_running) Next();
    }

    /// <summary>End the running job and drop the queued ones.</summary>
    public void Stop()
    {
        _queue.Clear();
        _stop?.Cancel();
    }

    async void Next()
    {
        if (!_queue.TryDequeue(out var job)) { _running = false; Running?.Invoke(null); return; }
        _running = true;
        var stop = _stop = new CancellationTokenSource();
        Running?.Invoke(job);
        Journal.Add("");
        Journal.Add("===== " + Lang.T(job.Title) + " =====");
        int code;
        void Line(string text) { if (Stats.Match(text) is { Success: true } m && m.Groups[2].Success) Progress?.Invoke(m.Groups[1].Value, int.Parse(m.Groups[2].Value)); }
        try { code = job.Work != null ? await job.Work(job, stop.Token) : await Run(job, stop.Token, Line); }
        catch (Exception error) { if (!stop.IsCancellationRequested) Journal.Add(error.Message); code = -1; }
        bool stopped = stop.IsCancellationRequested;
        Journal.Add("===== " + Lang.T(job.Title) + ": " + (stopped ? Lang.T("остановлено") : code == 0 ? Lang.T("готово") : Lang.F("код {0}", code)));
        if (code == 0 && !stopped) job.OnSuccess?.Invoke();
        Finished?.Invoke(job, code, stopped);
        Next();
    }

    /// <summary>Start the job's program and pass its lines to the journal as they come.</summary>
    public static async Task<int> Run(Job job, CancellationToken cancel, Action<string>? line = null)
    {
        var start = new ProcessStartInfo(job.File)
        {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8,
        };
        foreach (var arg in job.Args) start.ArgumentList.Add(arg);
        foreach (var (key, value) in job.Env) start.Environment[key] = value;
        using var process = new Process { StartInfo = start };
        void Said(string? text)
        {
            if (text == null) return;
            line?.Invoke(text);
            // The stats lines go to the status line, not the journal.
            if (job.Echo && !Stats.IsMatch(text)) Dispatcher.UIThread.Post(() => Journal.Add(text));
        }
        process.OutputDataReceived += (_, e) => Said(e.Data);
        process.ErrorDataReceived += (_, e) => Said(e.Data);
        process.Start();
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        try { await process.WaitForExitAsync(cancel); }
        catch (OperationCanceledException) { try { process.Kill(true); } catch { } throw; }
        // The last lines may still be on their way from the reader threads.
        process.WaitForExit();
        await Dispatcher.UIThread.InvokeAsync(() => { }, DispatcherPriority.Background);
        return process.ExitCode;
    }
}

/// <summary>The program's own PowerShell scripts (Engine\Scripts), run by the bundled runtime.</summary>
public static class Scripts
{
    /// <summary>The bundled runtime and the environment the program's scripts run in; null, with the
    /// journal saying so, when there is no runtime.</summary>
    public static (string Ps, Dictionary<string, string> Env)? Runtime()
    {
        if (Paths.Ps is not { } ps)
        {
            Journal.Add(Lang.T("[окно] не найден BriterelPs.exe: сценарии не запускаются"));
            return null;
        }
        return (ps, new Dictionary<string, string>
        {
            ["NO_COLOR"] = "1",
            ["POWERSHELL_TELEMETRY_OPTOUT"] = "1",
            ["ABK_DATA"] = DataRoot.Path_,
            ["ABK_ROOT"] = Paths.Root,
        });
    }

    static (string File, List<string> Args, Dictionary<string, string> Env)? Command(string script, IEnumerable<string> args)
    {
        if (Runtime() is not var (ps, env)) return null;
        var all = new List<string> { "-NoProfile", "-NonInteractive", "-File", Paths.Script(script) };
        all.AddRange(args);
        return (ps, all, env);
    }

    /// <summary>A queue job running the script; null when there is no runtime to run it.</summary>
    public static Job? Job(string title, string script, IEnumerable<string> args, bool echo, bool notice)
    {
        if (Command(script, args) is not var (file, all, env)) return null;
        var job = new Job { Title = title, File = file, Args = all, Echo = echo };
        foreach (var (key, value) in env) job.Env[key] = value;
        if (notice) Journal.Add(Lang.F("[окно] в очереди: {0}", Lang.T(title)));
        return job;
    }

    /// <summary>Run the script to its end and give back its exit code and all it printed.</summary>
    public static (int, string) Capture(string script, IEnumerable<string> args, bool quiet)
    {
        if (Command(script, args) is not var (file, all, env)) return (-1, "");
        var start = new ProcessStartInfo(file)
        {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8,
        };
        foreach (var arg in all) start.ArgumentList.Add(arg);
        foreach (var (key, value) in env) start.Environment[key] = value;
        try
        {
            using var process = Process.Start(start)!;
            var errors = process.StandardError.ReadToEndAsync();
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            var trouble = errors.Result;
            if (!quiet && trouble.Length > 0) Dispatcher.UIThread.Post(() => Journal.AddMany(trouble.Split('\n')));
            return (process.ExitCode, output + trouble);
        }
        catch (Exception error) { return (-1, error.Message); }
    }
}
