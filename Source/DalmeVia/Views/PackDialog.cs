/*
 * Builds a modal window that edits a PackOptions object in place before items from one folder are
 * packed into another. The constructor lays out rows of toggle buttons and text boxes, seeds the
 * boxes from the options, and wires every click and text change to write into the options and then
 * call Sync. Sync is the one place that reads the text boxes back, drops formats that are not
 * allowed or not available, redraws every button from the options, shows the SFX rows only when
 * SFX is chosen, refreshes the name and install-path previews and enables the run button. Edits
 * land in the caller's options as they happen, whatever Ask later returns.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using DalmeVia.Core;

namespace DalmeVia.Views;

/// Параметры упаковки в выбранный формат. Каждый формат — сценарий со своими вариантами.
public sealed class PackDialog : ChoiceWindow
{
    /// <summary>
    /// Each map is keyed by the option id its buttons stand for, so Sync can set IsChecked by
    /// comparing that id with the matching PackOptions field. _scope stays empty when only one item
    /// is given.
    /// </summary>
    readonly Dictionary<string, ToggleButton> _formats = new(), _levels = new(), _enc = new(),
        _scope = new(), _layout = new(), _envs = new(), _wraps = new();
    /// <summary>
    /// The caller's own object, with no copy taken, so handlers and Sync change it directly and
    /// closing the window does not undo anything.
    /// </summary>
    readonly PackOptions _o;
    readonly TextBox _password, _prefix, _suffix, _sfxPath;
    readonly ToggleButton _underscore, _verify, _delete;
    readonly TextBlock _sample = Hint(""), _sfxWhere = Hint("");
    readonly global::Avalonia.Controls.Grid _sfxEnvRow, _sfxPathRow;
    readonly Border _sfxLine;
    readonly TextBlock _passwordCaption = Inline("ПАРОЛЬ");
    /// <summary>
    /// Base name of the first item, used by Sync for both the archive name sample and the SFX
    /// install-path preview.
    /// </summary>
    readonly string _firstBase;
    /// <summary>
    /// True only while Sync runs; the TextChanged handlers check it.
    /// </summary>
    bool _quiet;

    PackDialog(string fromDir, IReadOnlyList<string> names, string toDir, PackOptions o)
        : base("Упаковать", 1180)
    {
        _o = o;
        // Reads names[0], so an empty list fails here before the window is built.
        _firstBase = Archiver.BaseName(Path.Combine(fromDir, names[0]));

        Info("ОТКУДА", fromDir, null);
        Info("КУДА", toDir, null);
        // Folders are shown in square brackets, decided by checking the disk when the dialog
        // opens.
        Info("ОБЪЕКТЫ", $"{names.Count} · {Names(names.Select(n => Directory.Exists(Path.Combine(fromDir, n)) ? $"[{n}]" : n).ToList())}", null);
        Divider();

        // Формат — первый набор переключателей: тип архива решает остальное.
        var fmt = Archiver.Formats.Select(f =>
            _formats[f.Id] = Switch(f.Label)).Cast<Control>().ToList();
        fmt.Add(Inline("СЖАТИЕ"));
        fmt.AddRange(Archiver.Levels.Select(l =>
            _levels[l] = Switch(l, l == "0" ? "0 — без сжатия, только упаковка." : l == "9" ? "9 — сильнее всего и дольше всего." : null)));
        Row("ФОРМАТЫ", Chips(fmt.ToArray()));

        // «Каждый отдельно / всё в один» — только когда объектов несколько: иначе выбирать нечего.
        var scope = new List<Control>();
        // _scope is filled only here, so Sync's test of _scope.Count > 0 also means that several
        // items were given.
        if (names.Count > 1)
        {
            scope.Add(_scope["each"] = Switch("КАЖДЫЙ ОТДЕЛЬНО",
                "Каждый отмеченный объект — в свой архив; N в приставке или окончании станет его номером."));
            scope.Add(_scope["one"] = Switch("ВСЁ В ОДИН",
                "Всё отмеченное — в один архив с именем текущей папки."));
            scope.Add(Inline("РАСКЛАДКА"));
        }
        scope.Add(_layout["flat"] = Switch("В ОБЩУЮ ПАПКУ",
            "Все архивы ложатся прямо в папку соседней панели."));
        scope.Add(_layout["per_folder"] = Switch("КАЖДЫЙ В СВОЮ ПАПКУ",
            "Для каждого архива — своя папка с именем источника."));
        Row(names.Count > 1 ? "АРХИВЫ" : "РАСКЛАДКА", Chips(scope.ToArray()));

        // The box is always built but shown only when encryption is not "none".
        _password = Box(o.Password, 220, "пароль", password: true);
        Row("ШИФРОВАНИЕ", Chips(
            _enc["none"] = Switch("НЕ ШИФРОВАТЬ"),
            _enc["password"] = Switch("ЗАШИФРОВАТЬ",
                                      "AES-256, только 7Z и SFX: содержимое закрыто паролем, список файлов виден."),
            _enc["names"] = Switch("С ИМЕНАМИ",
                                      "AES-256, только 7Z и SFX: закрыт и список файлов — без пароля не видно даже имён."),
            _passwordCaption, _password));

        // Имя архива: приставка и окончание вокруг имени источника; N — номер объекта.
        (_prefix, _suffix) = (Box(o.Prefix, 170, "приставка", password: false),
                              Box(o.Suffix, 170, "окончание", password: false));
        _underscore = Switch("ПРОБЕЛЫ → _", "Пробелы в имени архива заменить подчёркиванием.");
        ToolTip.SetTip(_prefix, "Перед именем источника. N отдельным словом — номер объекта: N_ → 1_, 2_ …");
        ToolTip.SetTip(_suffix, "После имени источника. N отдельным словом — номер объекта: _vN → _v1, _v2 …");
        _sample.VerticalAlignment = VerticalAlignment.Center;
        _sample.Margin = new(14, 0, 0, 0);
        Row("ИМЯ", Chips(_prefix, _suffix, _underscore, _sample));

        // Только для SFX: куда инсталлятор предложит распаковку.
        _sfxLine = Divider();
        // The SFX rows and their divider are kept in fields so Sync can hide or show all three
        // together.
        _sfxEnvRow = Row("SFX: КУДА", Chips(Archiver.SfxEnvs.Select(e =>
            _envs[e.id] = Switch(e.label, e.desc.Length > 0 ? e.desc : "Без переменной: путь ниже как есть или папка по умолчанию."))
            .Cast<Control>().ToArray()));
        _sfxPath = Box(o.SfxPath, 220, "{name}", password: false);
        ToolTip.SetTip(_sfxPath, "Путь, куда SFX-архив предложит распаковку. {name} заменяется именем источника.");
        var sfxRow = new List<Control> { _sfxPath, Inline("ОБЁРТКА") };
        sfxRow.AddRange(Archiver.SfxWrappers.Select(w =>
            _wraps[w.id] = Switch(w.label, "Готовый SFX дополнительно упаковать без сжатия — почта и облака не режут .exe.")));
        _sfxWhere.VerticalAlignment = VerticalAlignment.Center;
        _sfxWhere.Margin = new(14, 0, 0, 0);
        sfxRow.Add(_sfxWhere);
        _sfxPathRow = Row("SFX: ПУТЬ", Chips(sfxRow.ToArray()));
        Divider();

        _verify = Switch("ПРОВЕРИТЬ АРХИВ", "После создания: 7z t — архив читается целиком, контрольные суммы сверяются; для ZSTD и LZ4 — их собственный тест.");
        _delete = Switch("УДАЛИТЬ ИСХОДНИКИ", "Источник уходит в корзину только когда все его архивы созданы (и проверены, если включено).");
        Row("ПОСЛЕ", Chips(_verify, _delete));

        Ok.Content = "УПАКОВАТЬ";
        Ok.Classes.Add("run");

        // Format and wrapper buttons are multi-select, so Toggle adds or removes the id by the
        // button's new state; the other groups are single-choice, assigning the id and leaving
        // Sync to uncheck the rest of the group.
        foreach (var (id, b) in _formats)
            b.Click += (_, _) => { Toggle(_o.Formats, id, b.IsChecked == true); Sync(); };
        foreach (var (lvl, b) in _levels) b.Click += (_, _) => { _o.Level = lvl; Sync(); };
        foreach (var (id, b) in _enc) b.Click += (_, _) => { _o.Encryption = id; Sync(); };
        foreach (var (id, b) in _scope) b.Click += (_, _) => { _o.Scope = id; Sync(); };
        foreach (var (id, b) in _layout) b.Click += (_, _) => { _o.Layout = id; Sync(); };
        foreach (var (id, b) in _envs) b.Click += (_, _) => { _o.SfxEnv = id; Sync(); };
        foreach (var (id, b) in _wraps) b.Click += (_, _) => { Toggle(_o.SfxWrappers, id, b.IsChecked == true); Sync(); };

        _underscore.Click += (_, _) => { _o.Underscore = _underscore.IsChecked == true; Sync(); };
        _verify.Click += (_, _) => { _o.Verify = _verify.IsChecked == true; Sync(); };
        _delete.Click += (_, _) => { _o.DeleteSource = _delete.IsChecked == true; Sync(); };

        // Every edit re-syncs, which copies the text back into the options and refreshes the
        // previews and the run button.
        foreach (var b in new[] { _password, _prefix, _suffix, _sfxPath })
            b.TextChanged += (_, _) => { if (!_quiet) Sync(); };
        // The first Sync also normalizes the loaded options before the window shows, e.g. a saved
        // level missing from Archiver.Levels becomes "1".
        Sync();
    }

    /// <summary>
    /// Removing before the optional Add keeps a single copy of the id and moves a re-added id to
    /// the end. With Formats [7z, zip], unticking and ticking 7z gives [zip, 7z], so the sample
    /// then takes zip's extension.
    /// </summary>
    static void Toggle(List<string> list, string id, bool on)
    {
        list.Remove(id);
        if (on) list.Add(id);
    }

    void Sync()
    {
        // Set before the fields are read so that any TextChanged raised while Sync runs does not
        // re-enter Sync; cleared at the end, so every exit path must reach its last line.
        _quiet = true;
        _o.Password = _password.Text ?? "";
        (_o.Prefix, _o.Suffix) = (_prefix.Text ?? "", _suffix.Text ?? "");
        _o.SfxPath = _sfxPath.Text ?? "";
        if (Array.IndexOf(Archiver.Levels, _o.Level) < 0) _o.Level = "1";

        // A saved format whose tool is not found here has no button and cannot be packed.
        _o.Formats.RemoveAll(id => !_formats.ContainsKey(id));
        // Шифрование запрещает формат — выбор с него снимается, и кнопка гаснет с объяснением.
        foreach (var f in Archiver.Formats)
        {
            var reason = Archiver.DisabledReason(f.Id, _o.Encryption);
            // Every format in Archiver.Formats has a button, since the buttons were built from the
            // same list.
            var b = _formats[f.Id];
            // Без pkg LZ4 недостижим вовсе: не обязательная, но не рабочая кнопка — не показываем.
            b.IsVisible = f.Id != "lz4" || Archiver.Lz4 != null;
            // An empty reason means the format is allowed with the current encryption.
            b.IsEnabled = reason.Length == 0;
            // Removing the format from the options, not just disabling or hiding the button, keeps
            // a disallowed or unreachable format out of the result; switching encryption back does
            // not restore it, and the user must tick it again.
            if (reason.Length > 0 || !b.IsVisible) _o.Formats.Remove(f.Id);
            // Checked here only after the removal above, so a disabled or hidden button always
            // shows unchecked.
            b.IsChecked = _o.Formats.Contains(f.Id);
            // The tooltip is cleared for allowed formats, so a stale explanation does not stay
            // after the encryption changes.
            ToolTip.SetTip(b, reason.Length > 0 ? Lang.T(reason) : null);
        }

        foreach (var (lvl, b) in _levels) b.IsChecked = _o.Level == lvl;
        foreach (var (id, b) in _enc) b.IsChecked = _o.Encryption == id;
        foreach (var (id, b) in _scope) b.IsChecked = _o.Scope == id;
        foreach (var (id, b) in _layout) b.IsChecked = _o.Layout == id;
        foreach (var (id, b) in _envs) b.IsChecked = _o.SfxEnv == id;
        foreach (var (id, b) in _wraps)
        {
            // ZSTD-обёртка без pkg Zstd недоступна: иначе SFX не соберётся, и объект упадёт с ошибкой.
            b.IsEnabled = id != "zstd" || Archiver.Zstd != null;
            // Same rule as for formats: a disabled wrapper is also taken out of the options, not
            // just greyed.
            if (!b.IsEnabled) _o.SfxWrappers.Remove(id);
            b.IsChecked = _o.SfxWrappers.Contains(id);
        }

        _underscore.IsChecked = _o.Underscore;
        _verify.IsChecked = _o.Verify;
        _delete.IsChecked = _o.DeleteSource;
        // The warn class follows the delete option so the button stands out while it is on.
        _delete.Classes.Set("warn", _o.DeleteSource);
        // Hiding the box does not clear it; its text is still copied into _o.Password at the start
        // of every Sync.
        _passwordCaption.IsVisible = _password.IsVisible = _o.Encryption != "none";

        // SFX-поля только при выбранном SFX.
        bool sfx = _o.Formats.Contains("sfx");
        (_sfxLine.IsVisible, _sfxEnvRow.IsVisible, _sfxPathRow.IsVisible) = (sfx, sfx, sfx);

        // Пример — по первому выбранному формату.
        var first = _o.Formats.Select(id => Archiver.Formats.First(f => f.Id == id)).FirstOrDefault();
        // With everything going into one archive the sample uses "…" for the source name, and N is
        // shown as 1. With no format ticked, first is null and the extension is empty.
        var name = Archiver.DisplayName(_scope.Count > 0 && _o.Scope == "one" ? "…" : _firstBase, _o, 1) + first?.Ext;
        _sample.Text = Lang.F("Пример: {0}", name);

        var install = Archiver.SfxInstallPath(_o.SfxEnv, _o.SfxPath, _firstBase);
        // A null or empty install path is shown as a dash.
        _sfxWhere.Text = Lang.F("SFX распакует в: {0}", install is { Length: > 0 } ? install : "—");

        // Packing needs at least one format, and a non-empty password whenever encryption is on;
        // e.g. "names" with an empty box keeps the button disabled.
        Ok.IsEnabled = _o.Formats.Count > 0 && (_o.Encryption == "none" || _o.Password.Length > 0);
        _quiet = false;
    }

    public static async Task<bool> Ask(Window owner, string fromDir, IReadOnlyList<string> names, string toDir, PackOptions o)
    {
        var dialog = new PackDialog(fromDir, names, toDir, o);
        // Awaits until the window is closed; Accepted is read only after that.
        await dialog.ShowOver(owner);
        return dialog.Accepted;
    }
}
