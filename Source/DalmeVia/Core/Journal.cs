using System.Text;
using System.Text.RegularExpressions;

namespace DalmeVia.Core;

// ЖУРНАЛ ОПЕРАЦИЙ. Каждая строка переводится, пишется с временем в gui-<дата>.log в папке журналов
// и уходит в окно уже размеченной по тону.
public static class Journal
{
    public static event Action<IReadOnlyList<(string Text, LogTone Tone)>>? Lines;   // события - для окна, строки уже размечены по тону

    /// <summary>
    /// The date is read on every write, so a batch written after midnight goes to the next day's
    /// file.
    /// </summary>
    private static string LogFile => Path.Combine(Paths.Logs, $"gui-{DateTime.Now:yyyyMMdd}.log");

    public static void Add(string line) => AddMany(new[] { line });

    public static void AddMany(IReadOnlyList<string> lines)
    {
        // An empty batch writes nothing to the file and raises no event.
        if (lines.Count == 0) return;

        var marked = new List<(string, LogTone)>(lines.Count);
        var file = new StringBuilder();
        // One stamp is taken for the whole batch, so lines added together share the same time in
        // the file.
        var stamp = DateTime.Now.ToString("HH:mm:ss");

        foreach (var raw in lines)
        {
            var text = Lang.T(raw);   // перевод - один раз, на входе: файл и окно всегда на одном языке
            marked.Add((text, Tone(text)));
            file.Append(stamp).Append("  ").AppendLine(text);
        }

        // A failed file write is swallowed, and the window still receives the lines.
        try { File.AppendAllText(LogFile, file.ToString(), Encoding.UTF8); } catch { }
        Lines?.Invoke(marked);
    }

    // ТОН СТРОКИ. Первой проверяется ОШИБКА, затем предупреждение или просьба, затем успех.
    public static LogTone Tone(string line)
    {
        var t = line.Trim();
        if (t.Length == 0) return LogTone.Plain;
        // A header line ending in ": done" is marked good, and one carrying ": code N" is marked
        // bad. Any other "=====" line is a plain heading, and the word patterns below never see
        // it.
        if (t.StartsWith("=====")) return HeadDone.IsMatch(t) ? LogTone.Good : HeadCode.IsMatch(t) ? LogTone.Bad : LogTone.Head;
        // The order is the rule. A line such as "written, then failed" matches both Bad and Good,
        // and it comes out bad because Bad is tested first.
        if (Bad.IsMatch(t)) return LogTone.Bad;
        // Requests and refusals (Asked) take the same tone as warnings.
        if (Warn.IsMatch(t) || Asked.IsMatch(t)) return LogTone.Warn;
        if (Good.IsMatch(t) || GoodEnd.IsMatch(t)) return LogTone.Good;
        if (Muted.IsMatch(t)) return LogTone.Muted;
        if (t.StartsWith("[окно]") || t.StartsWith("[window]")) return LogTone.Muted;
        return LogTone.Plain;
    }

    private static readonly Regex Bad = new(
        @"ERROR|CRITICAL|Failed|отказ|не сошл|не найден|не запустилось|не скачался|ОШИБКА|не сохранил|не вышло|не прочитал|not found|did not start|did not work|did not open|not saved|not written|unreadable|failed|did not answer", RegexOptions.Compiled);
    private static readonly Regex Warn = new(
        @"проба|WARN|NOTICE|not in Export Keys|уже на месте|public key only|нечем починить|dry run|missing from|no such file", RegexOptions.Compiled);
    private static readonly Regex Good = new(
        @"^\s*(положено|взято|поправлено|починено|сумма сошлась|права сведены|Готово|готово|written|stored|collected|done|ready)", RegexOptions.Compiled);
    private static readonly Regex GoodEnd = new(@"(отмечено|без отметок|очищена|ticked|unticked|cleared|accepted|re-read)$", RegexOptions.Compiled);
    private static readonly Regex Muted = new(
        @"^\s*(папка|MAIN VPS|SECOND VPS|источник|профиль|программа|режим|данные|folder|bucket|source|profile|program|export|mode|data|terminal|schedule|snapshot|cloudflared|sshd|R2 keys|host keys)\s*:", RegexOptions.Compiled);
    private static readonly Regex HeadDone = new(@": (готово|done|ready)$", RegexOptions.Compiled);
    /// <summary>
    /// The "-?" accepts negative exit codes.
    /// </summary>
    private static readonly Regex HeadCode = new(@": (код|code) -?\d+", RegexOptions.Compiled);

    // Служебное предупреждение rclone.
    public const string SshOverHost = "--sftp-ssh is in use - ignoring user/host/port from config";

    // Служебные строки rclone: не причина сбоя, а её хвост.
    public static bool IsNoise(string line)
    {
        var t = line.Trim();
        return t.Length == 0 || Noise.IsMatch(t) || t.Contains("No host key validation is being performed");
    }

    /// <summary>
    /// The pattern is anchored at the start of the trimmed line, so words inside a real error line
    /// do not count as noise.
    /// </summary>
    private static readonly Regex Noise = new(@"^(Usage:|Flags|rclone lsjson|rclone \[|Use ""rclone|-{1,2}[a-zA-Z])", RegexOptions.Compiled);

    // В тревожное окно - одной строкой: кто и понятное слово сбоя, а если сбой не узнан - первая содержательная строка.
    public static string ShortTrouble(string text, string who)
    {
        var flat = text.Replace('\r', ' ').Replace('\n', ' ');
        if (flat.Trim().Length == 0) return "";
        // Patterns run on the flattened text, so a phrase split across lines still matches. The
        // first entry in Known that matches wins.
        foreach (var (rx, word) in Known)
            if (rx.IsMatch(flat)) return who + ": " + Lang.T(word);

        foreach (var rawLine in text.Split('\n'))
        {
            if (IsNoise(rawLine)) continue;
            var line = RcloneStamp.Replace(rawLine.Trim(), "");    // часы rclone - лишний хвост в узкой строке
            // Long lines are cut to 160 characters in all. A 200-character line becomes 157
            // characters plus "...".
            return who + ": " + (line.Length > 160 ? line[..157] + "..." : line);
        }
        // When every line is noise the result is empty, and TroubleOnce then drops it.
        return "";
    }

    // Одна и та же тревога повторяется в журнале не чаще раза в 15 минут.
    public static void TroubleOnce(string text)
    {
        if (text.Length == 0) return;
        var now = DateTime.Now;
        // The window runs from the last time the alert was written. Suppressed repeats do not move
        // it, so an alert repeating every minute is logged again after fifteen minutes.
        if (Said.TryGetValue(text, out var last) && (now - last).TotalMinutes < 15) return;
        Said[text] = now;
        // Only the prefix is translated here. Add passes the whole line through Lang.T again.
        Add(Lang.T("[чтение] ") + text);
    }

    private static readonly (Regex rx, string word)[] Known =
    {
        (new Regex(@"connectex|connection refused|actively refused", RegexOptions.IgnoreCase), "не отвечает"),
        (new Regex(@"i/o timeout|deadline exceeded|context deadline", RegexOptions.IgnoreCase), "молчит - вышло время"),
        (new Regex(@"no such host|server misbehaving", RegexOptions.IgnoreCase), "имя не разрешается"),
        (new Regex(@"didn't find section", RegexOptions.IgnoreCase), "нет такого маршрута в конфиге"),
        (new Regex(@"unauthorized_client|invalid_grant|couldn.t fetch token", RegexOptions.IgnoreCase), "нужен повторный вход"),
        (new Regex(@"directory not found|no such file", RegexOptions.IgnoreCase), "папки нет"),
        (new Regex(@"Failed to create file system|couldn.t parse known_hosts", RegexOptions.IgnoreCase), "транспорт не собран - нажмите RCLONE.CONF"),
        (new Regex(@"permission denied|denied by", RegexOptions.IgnoreCase), "доступ закрыт"),
        (new Regex(@"handshake failed|unable to authenticate", RegexOptions.IgnoreCase), "ключ не принят")
    };

    // ЧАСЫ в начале строки мешают узкому окну и не несут ни причины, ни подсказки: "2026/11/03 14:12:08 INFO :" ->
    // "INFO : ..." Регулярка требует ровно дату + время.
    private static readonly Regex RcloneStamp = new(@"^\d{4}/\d{2}/\d{2} \d{2}:\d{2}:\d{2}\s+", RegexOptions.Compiled);

    // Что уже сказано в тревогу и когда.
    private static readonly Dictionary<string, DateTime> Said = new();
    private static readonly Regex Asked = new(@"нечего|не выбран|снимите отметки|отметьте |ничего не отмечено|должны стоять|совпадают|прерван|не выполнены|nothing to|nothing is ticked|no address|no task|is the same|run stopped|not done|not accepted|nothing to remove|no machine answered|no answer", RegexOptions.Compiled);
}
