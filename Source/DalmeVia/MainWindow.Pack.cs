/*
 * Turns the active panel's marked entries into queued 7-Zip jobs. Pack and Unpack ask a dialog for
 * options, take a deep copy of them and clear the password in the saved settings. They then
 * enqueue one job per archive and format (packing) or per first volume (unpacking). Each job's
 * Work runs PackOne or UnpackOne, which call the external tools through Step and return the last
 * exit code. Success callbacks delete the sources when the options say so and refresh the panels.
 */
using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;
using Avalonia.Input;
using DalmeVia.Core;
using DalmeVia.Views;

namespace DalmeVia;

/// <summary>Pack and unpack: 7-Zip in the queue, one job per archive.</summary>
public partial class MainWindow
{
    partial void WirePack()
    {
        PackButton.Click += (_, _) => Pack();
        UnpackButton.Click += (_, _) => Unpack();
        _hotKeys[(Key.F5, KeyModifiers.Alt)] = Pack;
        _hotKeys[(Key.F9, KeyModifiers.Alt)] = Unpack;
    }

    /// <summary>
    /// A JSON round trip gives jobs their own copy, so clearing the password on the settings object
    /// afterwards does not reach them.
    /// </summary>
    static T Copy<T>(T options) => JsonSerializer.Deserialize<T>(JsonSerializer.Serialize(options))!;

    /// <summary>
    /// Echo is set only when no line handler is given, so a caller that collects lines takes them
    /// instead.
    /// </summary>
    static Task<int> Step(string file, IEnumerable<string> args, CancellationToken cancel, Action<string>? line = null) =>
        JobRunner.Run(new Job { File = file, Args = args.ToList(), Echo = line == null }, cancel, line);

    async void Pack()
    {
        if (LocalFolder(Active) is not { } from) return;
        var names = Active.Selection().Select(row => row.Name).ToList();
        if (names.Count == 0) return;
        // If the other panel has no local folder, archives go beside their sources.
        var to = Sources.LocalPath(Other.SourceKey, Other.Path) ?? from;
        var key = Active.SourceKey;
        if (!await PackDialog.Ask(this, from, names, to, _settings.Pack)) return;
        var o = Copy(_settings.Pack);
        // The password goes to 7-Zip only, never into the settings file.
        _settings.Pack.Password = "";
        _settings.Save();
        if (o.Encryption == "none") o.Password = "";
        // With scope "one" and several names, a single archive named after the folder holds them
        // all. Otherwise each name gets its own archive: for a.txt and b in C:\w, that is two
        // groups, each with its own stem.
        List<(string Stem, List<string> Items)> groups = o.Scope == "one" && names.Count > 1
            ? [(Archiver.BaseName(from), names)]
            : names.Select(name => (Archiver.BaseName(Path.Combine(from, name)), new List<string> { name })).ToList();
        var jobs = new List<Job>();
        int number = 0;
        foreach (var (stem, items) in groups)
        {
            // number counts groups from 1 for DisplayName; "per_folder" puts each archive in a
            // subfolder named after its stem.
            var bare = Path.Combine(o.Layout == "per_folder" ? Path.Combine(to, stem) : to, Archiver.DisplayName(stem, o, ++number));
            var sources = items.Select(item => Path.Combine(from, item)).ToList();
            // Formats follow the order of Archiver.Formats, not of the chosen list; if no format
            // is chosen, the group gets no jobs.
            var kinds = Archiver.Formats.Where(kind => o.Formats.Contains(kind.Id)).ToList();
            // The sources go only once every archive of theirs is made (and tested).
            int left = kinds.Count;
            foreach (var kind in kinds)
                jobs.Add(new Job
                {
                    Title = Lang.F("Упаковка: {0}", Path.GetFileName(bare) + kind.Ext),
                    Work = (_, cancel) => PackOne(kind, sources, bare, stem, o, cancel),
                    OnSuccess = () =>
                    {
                        // left reaches zero only after OnSuccess has run for every format of the
                        // group, so the sources stay while any archive of theirs is still missing.
                        if (--left == 0 && o.DeleteSource) _ = DeletePaths(key, sources);
                        RefreshPanels();
                    },
                });
        }
        _jobs.Enqueue(jobs.ToArray());
    }

    static async Task<int> PackOne(Archiver.Kind kind, List<string> sources, string bare, string stem, PackOptions o, CancellationToken cancel)
    {
        if (Archiver.SevenZip is not { } seven) { Journal.Add(Lang.T("[архив] 7z.exe не найден: ни в Tools, ни на PATH")); return -1; }
        Directory.CreateDirectory(Path.GetDirectoryName(bare)!);
        var archive = bare + kind.Ext;
        // Never overwrites: if "x.7z" exists, it tries "x (2).7z", then "x (3).7z", and so on.
        for (int n = 2; Path.Exists(archive); n++) archive = $"{bare} ({n}){kind.Ext}";
        // "names" adds -mhe=on so file names are encrypted too; with no password, no -p switch is
        // passed.
        List<string> secret = o.Password.Length == 0 ? [] : o.Encryption == "names" ? ["-p" + o.Password, "-mhe=on"] : ["-p" + o.Password];
        // Silences normal output and progress, and answers yes to every prompt.
        string[] quiet = ["-bso0", "-bsp0", "-y"];
        // Level must hold an integer string.
        int level = int.Parse(o.Level);
        var tool = kind.Id == "zstd" ? Archiver.Zstd : kind.Id == "lz4" ? Archiver.Lz4 : seven;
        var install = Archiver.SfxInstallPath(o.SfxEnv, o.SfxPath, stem);
        var module = Archiver.Find([Path.Combine("Tools", "7-Zip", "7zSD.sfx")], ["7zSD.sfx"]);
        int code;
        if (tool == null) { Journal.Add(Lang.F("[архив] нет программы для {0}", kind.Label)); return -1; }
        if (kind.Id is "zstd" or "lz4")
        {
            // 7-Zip makes the tar, the tool squeezes it.
            var tar = archive + ".tar";
            code = await Step(seven, ["a", "-ttar", .. quiet, tar, .. sources], cancel);
            // zstd gets twice the level, so level 5 gives -10; both tools are given at least -1.
            // --rm drops the tar once it has been squeezed.
            if (code == 0) code = await Step(tool, kind.Id == "zstd"
                ? ["-q", "-f", "--rm", $"-{Math.Max(1, level * 2)}", tar, "-o", archive]
                : ["-q", "-f", "--rm", $"-{Math.Max(1, level)}", tar, archive], cancel);
            // Deletes the tar even after a failed step.
            File.Delete(tar);
        }
        else if (kind.Id == "sfx" && install != null && module != null)
        {
            // The installer module reads where to unpack from the config between it and the archive.
            var inner = archive + ".7z";
            code = await Step(seven, ["a", "-t7z", $"-mx{level}", .. secret, .. quiet, inner, .. sources], cancel);
            if (code == 0)
                await using (var file = File.Create(archive))
                {
                    await file.WriteAsync(await File.ReadAllBytesAsync(module, cancel), cancel);
                    // The install folder has its backslashes doubled inside the config text, so
                    // C:\Apps\X is written as C:\\Apps\\X.
                    await file.WriteAsync(Encoding.UTF8.GetBytes($";!@Install@!UTF-8!\r\nInstallPath=\"{install.Replace("\\", "\\\\")}\"\r\n;!@InstallEnd@!\r\n"), cancel);
                    await file.WriteAsync(await File.ReadAllBytesAsync(inner, cancel), cancel);
                }
            // The inner 7z is removed whether or not the installer was built.
            File.Delete(inner);
        }
        else
        {
            // Without the module, an SFX still comes out through -sfx, but with no preset folder.
            if (kind.Id == "sfx" && install != null) Journal.Add(Lang.T("[архив] нет модуля 7zSD.sfx: SFX спросит папку сам"));
            code = await Step(seven, ["a", kind.Id == "zip" ? "-tzip" : "-t7z", $"-mx{level}", .. kind.Id == "sfx" ? ["-sfx"] : Array.Empty<string>(),
                .. secret, .. quiet, archive, .. sources], cancel);
        }
        // The test also passes -p, even with an empty password, so 7-Zip does not prompt; zstd and
        // lz4 archives are tested by their own tool.
        if (code == 0 && o.Verify)
            code = tool == seven ? await Step(seven, ["t", "-p" + o.Password, .. quiet, archive], cancel) : await Step(tool, ["-t", "-q", archive], cancel);
        // Each wrapper packs the same SFX file into its own archive. A zstd wrapper with no zstd
        // program is skipped and keeps the code as it was.
        if (code == 0 && kind.Id == "sfx")
            foreach (var wrap in o.SfxWrappers)
                code = wrap == "zstd" ? Archiver.Zstd is { } zstd ? await Step(zstd, ["-q", "-f", "-1", archive, "-o", archive + ".zst"], cancel) : code
                    : await Step(seven, ["a", "-t" + wrap, "-mx0", .. quiet, archive + "." + wrap, archive], cancel);
        Journal.Add(code == 0
            ? Lang.F("[архив] {0} · {1}{2}", archive, Format.Size(new FileInfo(archive).Length), o.Verify ? Lang.T(" · проверен") : "")
            : Lang.F("[архив] не вышел: {0} (код {1})", archive, code));
        return code;
    }

    async void Unpack()
    {
        if (LocalFolder(Active) is not { } from) return;
        var picked = Active.Selection();
        // Only first volumes count, so a multi-part set is unpacked once; the picked entries left
        // out are passed on as a count for the dialog.
        var archives = picked.Where(row => !row.IsDir && Archiver.Volume(row.Name) == 1).Select(row => Path.Combine(from, row.Name)).ToList();
        if (archives.Count == 0) { SetStatus(Lang.T("среди отмеченного нет архивов")); return; }
        var other = Sources.LocalPath(Other.SourceKey, Other.Path);
        var key = Active.SourceKey;
        if (!await UnpackDialog.Ask(this, archives, from, other, picked.Count - archives.Count, _settings.Unpack)) return;
        var o = Copy(_settings.Unpack);
        _settings.Unpack.Password = "";
        _settings.Save();
        // "other" falls back to the source folder when the other panel has no local folder.
        var target = o.Target == "other" && other != null ? other : from;
        _jobs.Enqueue(archives.Select(archive => new Job
        {
            Title = Lang.F("Распаковка: {0}", Path.GetFileName(archive)),
            Work = (_, cancel) => UnpackOne(archive, target, o, cancel),
            OnSuccess = () =>
            {
                // Deletes every volume of the set, not just the first.
                if (o.DeleteArchives) _ = DeletePaths(key, Archiver.Volumes(archive));
                RefreshPanels();
            },
        }).ToArray());
    }

    static async Task<int> UnpackOne(string archive, string target, UnpackOptions o, CancellationToken cancel)
    {
        if (Archiver.SevenZip is not { } seven) { Journal.Add(Lang.T("[архив] 7z.exe не найден: ни в Tools, ни на PATH")); return -1; }
        // -p with the password, empty or not: 7-Zip never stops to ask for one.
        var password = "-p" + o.Password;
        // Top-level names are gathered only in smart mode; in other modes UnpackInto gets an empty
        // set.
        var tops = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (o.Mode == "smart")
        {
            var said = new ConcurrentQueue<string>();
            // The listing's lines are collected rather than echoed, so they can be parsed or, on
            // failure, written to the journal.
            int listed = await Step(seven, ["l", "-slt", "-ba", password, archive], cancel, said.Enqueue);
            if (listed != 0) { Journal.AddMany(said.ToList()); return listed; }
            // "Path = docs/a.txt" and "Path = docs\b.txt" both give "docs"; a root file such as
            // readme.md gives itself.
            foreach (var line in said.Where(line => line.StartsWith("Path = ")))
                tops.Add(line[7..].Split('/', '\\')[0]);
        }
        var into = Archiver.UnpackInto(o.Mode, target, Archiver.Stem(Path.GetFileName(archive)), tops, o.Overwrite == "rename");
        // -aoa overwrites, -aos skips existing files, and -aou renames the new ones; every other
        // choice, "rename" included, lands on -aou.
        var clash = o.Overwrite switch { "overwrite" => "-aoa", "skip" => "-aos", _ => "-aou" };
        int code = await Step(seven, ["x", password, "-o" + into, clash, "-bso0", "-bsp0", "-y", archive], cancel);
        Journal.Add(code == 0 ? Lang.F("[архив] распакован: {0} → {1}", Path.GetFileName(archive), into)
            : Lang.F("[архив] не распакован: {0} (код {1})", Path.GetFileName(archive), code));
        return code;
    }
}
