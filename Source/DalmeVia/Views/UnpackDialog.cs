/*
 * Shows the unpack options for a set of archives and writes the user's picks straight into the
 * UnpackOptions object it is given. The constructor lays out info rows, three groups of toggle
 * buttons keyed by option value, a delete switch and a password box, using layout helpers not
 * defined in this class. Each click stores its key into the options and calls Sync. Sync
 * re-derives every button's checked state, the delete switch's availability and tooltip, and the
 * mode explanation from the options alone. Ask builds the dialog, awaits ShowOver and reports
 * Accepted.
 */
using DalmeVia.Core;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using System.IO;
using System.Linq;

namespace DalmeVia.Views;

/// <summary>Окно распаковки: куда класть содержимое архивов, как раскладывать по папкам, что делать
/// с совпадающими именами, пароль и удаление архивов после удачной распаковки.</summary>
public sealed class UnpackDialog : ChoiceWindow
{
    private readonly UnpackOptions _o;
    /// <summary>
    /// Each map links an option string held in UnpackOptions to its button. Sync and the click
    /// wiring both depend on these keys being the same strings the options store.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<string, ToggleButton> _target = new();
    private readonly System.Collections.Generic.Dictionary<string, ToggleButton> _mode = new();
    private readonly System.Collections.Generic.Dictionary<string, ToggleButton> _over = new();
    private readonly ToggleButton _delete;
    private readonly TextBox _password;
    private readonly TextBlock _explain = Hint("");

    /// <summary><paramref name="archives"/> — готовые к распаковке архивы (полные пути).
    /// <paramref name="fromDir"/> — папка, откуда они взяты.
    /// <paramref name="otherDir"/> <c>null</c> — соседней панели нет, «В СОСЕДНЮЮ ПАНЕЛЬ» не выбирается;
    /// <paramref name="skipped"/> — выбрано вместе с архивами, не являющимися ими.</summary>
    private UnpackDialog(System.Collections.Generic.IReadOnlyList<string> archives,
        string fromDir, string? otherDir, int skipped, UnpackOptions o) : base("Распаковать", 740)
    {
        // The options are held by reference. Every click writes into the caller's object at once,
        // so the caller sees the changes even if the dialog is cancelled.
        _o = o;

        // Соседней панели нет — сохранённое «В СОСЕДНЮЮ ПАНЕЛЬ» заменяется «ЗДЕСЬ».
        if (otherDir is null) _o.Target = "here";

        Info("ОТКУДА", fromDir);
        string names = Names(archives.Select(a => Path.GetFileName(a)).ToList());
        // The skipped count is appended to the archive names only when it is non-zero.
        if (skipped > 0) names += "\n" + Lang.F("не архивы и следующие тома пропущены: {0}", skipped);
        Info("АРХИВЫ", archives.Count.ToString(), names);

        Divider();

        Row("КУДА", Chips(
            _target["other"] = Switch("В СОСЕДНЮЮ ПАНЕЛЬ", otherDir ?? "Соседняя панель стоит не в папке."),
            _target["here"] = Switch("ЗДЕСЬ", "Рядом с архивом, в той же папке.")));
        // The button is disabled rather than left out, so it still sits in _target for Sync and
        // the click wiring.
        _target["other"].IsEnabled = otherDir is not null;

        Row("КАК", Chips(
            _mode["smart"] = Switch("УМНО", "Архив с одной папкой (или одним файлом) внутри ложится как есть; архив с россыпью файлов получает свою папку по имени архива."),
            _mode["folder"] = Switch("КАЖДЫЙ В СВОЮ ПАПКУ", "Всегда папка по имени архива, даже если внутри уже одна папка."),
            _mode["flat"] = Switch("ВСЁ В ОДНО МЕСТО", "Содержимое всех архивов — прямо в выбранную папку, без своих папок.")),
            _explain);

        Row("СОВПАДЕНИЯ", Chips(
            _over["rename"] = Switch("ПЕРЕИМЕНОВАТЬ", "Файл с тем же именем уже есть — новый получит имя с номером; папка архива — «имя (2)»."),
            _over["overwrite"] = Switch("ЗАМЕНИТЬ", "Файлы с тем же именем перезаписываются."),
            _over["skip"] = Switch("ПРОПУСТИТЬ", "Файлы с тем же именем не трогаются.")));

        Divider();
        _password = Box(o.Password, 260, "пароль, если архивы закрыты", password: true);
        Row("ПАРОЛЬ", _password);

        _delete = Switch("УДАЛИТЬ АРХИВЫ",
            "После удачной распаковки архив (и все его тома) уходит в корзину. С предупреждениями или ошибкой — остаётся.");
        Row("ПОСЛЕ", Chips(_delete),
            Hint("Целостность проверяется при распаковке: PeaZip сверяет контрольную сумму каждого файла."));

        Ok.Content = "РАСПАКОВАТЬ";
        Ok.Classes.Add("run");

        // Each foreach iteration captures its own key, so every handler stores the value of the
        // button it belongs to.
        foreach (var (t, b) in _target)
            b.Click += (_, _) => { _o.Target = t; Sync(); };
        foreach (var (m, b) in _mode)
            b.Click += (_, _) => { _o.Mode = m; Sync(); };
        foreach (var (v, b) in _over)
            b.Click += (_, _) => { _o.Overwrite = v; Sync(); };
        _delete.Click += (_, _) => { _o.DeleteArchives = _delete.IsChecked == true; Sync(); };
        // The password affects no other control, so it updates the options without calling Sync; a
        // null Text is stored as an empty string.
        _password.TextChanged += (_, _) => _o.Password = _password.Text ?? "";

        // This first pass applies the incoming options, including a Target forced to here, to all
        // controls.
        Sync();
    }

    private void Sync()
    {
        // If a stored value matches no key, its whole group is shown with nothing checked.
        foreach (var (t, b) in _target) b.IsChecked = _o.Target == t;
        foreach (var (m, b) in _mode) b.IsChecked = _o.Mode == m;
        foreach (var (v, b) in _over) b.IsChecked = _o.Overwrite == v;

        // «ПРОПУСТИТЬ» и удаление архива несовместимы: пропущенные файлы остались бы только в архиве.
        if (_o.Overwrite == "skip") _o.DeleteArchives = false;
        // The flag is cleared before the switch's checked state is set below. A delete that was on
        // therefore shows as off, and the option itself is cleared as well, not just the button.
        _delete.IsEnabled = _o.Overwrite != "skip";
        ToolTip.SetTip(_delete, Lang.T(_o.Overwrite == "skip"
            ? "При «ПРОПУСТИТЬ» архивы не удаляются: пропущенные файлы остались только в них."
            : "После удачной распаковки архив (и все его тома) уходит в корзину. С предупреждениями или ошибкой — остаётся."));

        _delete.IsChecked = _o.DeleteArchives;
        // The warn class tracks the same flag, so it is present only while deletion is on.
        _delete.Classes.Set("warn", _o.DeleteArchives);

        // Any mode other than folder or flat, including smart or an unknown value, gets the smart
        // explanation.
        _explain.Text = Lang.T(_o.Mode switch
        {
            "folder" => "Каждый архив — в папку со своим именем.",
            "flat" => "Всё содержимое — в одну папку; совпадающие имена решает строка ниже.",
            _ => "Одна папка внутри — ляжет как есть; россыпь файлов — получит папку по имени архива. Если такое имя уже занято — тоже своя папка."
        });
    }


    /// <summary>Открывает окно; <c>true</c> = «РАСПАКОВАТЬ».</summary>
    public static async System.Threading.Tasks.Task<bool> Ask(Window owner, System.Collections.Generic.IReadOnlyList<string> archives,
        string fromDir, string? otherDir, int skipped, UnpackOptions o)
    {
        // The options object is edited in place while the window is open; the return value only
        // tells whether the user confirmed with РАСПАКОВАТЬ.
        var d = new UnpackDialog(archives, fromDir, otherDir, skipped, o);
        await d.ShowOver(owner);
        return d.Accepted;
    }
}
