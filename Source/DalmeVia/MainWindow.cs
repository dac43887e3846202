/*
 * Settings-side behaviour of the main window: checking tool versions, the ABOUT page, and running
 * PowerShell setup scripts. A version check paints each tool row and then passes the same items to
 * ShowUpdateDot, which keeps them in _lastUpdates and drives the dot and tooltip on the settings
 * button. Scripts run in one of two ways. Describe runs one in the background and reads its last
 * JSON line as the reply. RunSetup and UpdateTools instead queue a job whose success or finish
 * callback refreshes state. The setup flows first require a chosen data folder, collect answers in
 * a dialog and hand them to a script as arguments or as a JSON answer file.
 */
using System.Net.NetworkInformation;
using System.Text.Json;
using System.Text.RegularExpressions;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using DalmeVia.Core;
using DalmeVia.Views;

namespace DalmeVia;

public partial class MainWindow : Window
{
	/// <summary>Проверить версии инструментов; при say - написать итог в журнал.</summary>
	async void CheckVersions(bool force, bool say)
	{
		// Takes a snapshot of the rows so that both passes below index the same list, even if
		// _toolRows changes during the awaits.
		var rows = _toolRows.ToList();
		var have = await Task.Run(Updates.Installed);
		// First pass: installed versions with a null latest version and asking set to true, so a
		// row in the unknown state says the check is still running.
		foreach (var row in rows) ShowTool(row, new(row.Id, row.Name, have.GetValueOrDefault(row.Id), null), true);
		Dictionary<string, string> latest;
		// Any failure while fetching latest versions leaves an empty map, so every latest version
		// is null instead of the check aborting.
		try { latest = await Updates.LatestAsync(force); }
		catch { latest = new(); }
		// Items are built in row order, which lets the loop below pair rows[i] with items[i].
		var items = rows.Select(row => new UpdateItem(row.Id, row.Name, have.GetValueOrDefault(row.Id), latest.GetValueOrDefault(row.Id))).ToList();
		for (var i = 0; i < rows.Count; i++) ShowTool(rows[i], items[i], false);
		ShowUpdateDot(items);
		if (!say) return;
		Journal.Add("");
		Journal.Add("===== " + Lang.T("ПРОВЕРКА ВЕРСИЙ") + " =====");
		foreach (var item in items)
		{
			// PadRight only pads and never truncates, so a name longer than 18 characters pushes
			// the columns out of line.
			var name = item.Name.PadRight(18);
			var got = (item.Installed ?? Lang.T(No)).PadRight(16);
			// Newer is a nullable bool: true means an update exists, false means current, and null
			// means the latest version is unknown.
			var rule = item.Newer switch
			{
				true => Lang.F("доступна {0}", item.Latest),
				false => Lang.T("свежая"),
				_ => Lang.T("свежую узнать не удалось"),
			};
			Journal.Add("  " + name + got + rule);
		}
		var behind = items.Where(item => item.Newer == true).Select(item => item.Name).ToList();
		// Priority: any outdated tool wins, then any unknown one, then all current. With one tool
		// behind and one unknown, the status lists only the tool that is behind.
		SetStatus(behind.Count > 0 ? Lang.F("версии: есть новее - {0}", string.Join(", ", behind))
			: items.Any(item => item.Newer == null) ? Lang.T("версии: источник не ответил") : Lang.T("версии: всё свежее"));
	}

	/// <summary>Показать у инструмента установленную версию и доступную, с пояснением наведением.</summary>
	static void ShowTool(ToolRow row, UpdateItem item, bool asking)
	{
		// Assumes the row's Value is a TextBlock; the cast throws for any other control.
		var runs = ((TextBlock)row.Value).Inlines!;
		// Cleared first so that the second pass replaces the first pass's text instead of
		// appending to it.
		runs.Clear();
		runs.Add(new Run(item.Installed ?? Lang.T(No)));
		string note;
		if (item.Newer == true)
		{
			var accent = App.Ink("Tangerine");
			row.Dot.Fill = accent;
			runs.Add(new Run("  →  " + item.Latest) { Foreground = accent });
			// A null Installed with a newer version available means the tool is missing, so the
			// note says the button will install it rather than update it.
			note = item.Installed == null ? Lang.F("Не установлен. Кнопка ОБНОВИТЬ поставит версию {0}.", item.Latest)
				: Lang.F("Доступна версия {0}. Кнопка ОБНОВИТЬ поставит её.", item.Latest);
		}
		else if (item.Newer == false)
		{
			row.Dot.Fill = App.Ink("DotOk");
			note = Lang.T("Стоит свежая версия.");
		}
		else
		{
			row.Dot.Fill = App.Ink("DotIdle");
			note = Lang.T(asking ? "Узнаю, какая версия доступна." : "Какая версия доступна, узнать не удалось: источник не ответил.");
		}
		// The tooltip goes on the whole row, not only on the version text.
		ToolTip.SetTip(row.Row, note);
	}

	/// <summary>Тихая проверка: на шестерне зажигается точка, если у какого-то инструмента доступна версия.</summary>
	async void CheckUpdatesQuietly()
	{
		try {
			var have = await Task.Run(Updates.Installed);
			var latest = await Updates.LatestAsync();
			// Builds items from Updates.Known rather than the on-screen rows, so it works before
			// the settings page exists. LatestAsync is called without force here.
			ShowUpdateDot(Updates.Known.Select(known => new UpdateItem(known.Id, known.Asked, have.GetValueOrDefault(known.Id), latest.GetValueOrDefault(known.Id))).ToList());
		}
		catch { /* тихая проверка: нет связи - шестерня остаётся без точки */ }
	}

	/// <summary>Запомнить результат проверки; точка и подсказка на SETTINGS.</summary>
	void ShowUpdateDot(IReadOnlyList<UpdateItem> items)
	{
		// Kept so that later code can reuse the last result without checking again.
		_lastUpdates = items;
		// An installed tool shows as "name 1.2 → 1.3"; a missing one shows its name only.
		var behind = items.Where(item => item.Newer == true).Select(item => item.Installed == null ? item.Name : $"{item.Name} {item.Installed} → {item.Latest}").ToList();
		UpdateDot.IsVisible = behind.Count > 0;
		ToolTip.SetTip(SettingsButton, behind.Count > 0
			? Lang.F("Есть новее: {0}. SETTINGS → ИНСТРУМЕНТЫ И ВЕРСИИ → ОБНОВИТЬ.", string.Join(", ", behind))
			: Lang.T("Папка данных, инструменты и их обновление, редактор F4, вид окна."));
	}

	/// <summary>Раздел ABOUT: версия, папки, документы и ссылки.</summary>
	void FillAbout()
	{
		SettingsBody.Children.Clear();
		_into = null;
		Add(new TextBlock { Text = "ABOUT", FontWeight = FontWeight.SemiBold, FontSize = 16, Margin = new(0, 0, 0, 8) });
		// A Look of "light" picks the light logo; any other value picks the dark one.
		var logo = new Image
		{
			Source = new Bitmap(Avalonia.Platform.AssetLoader.Open(new(
				"avares://DalmeVia/Assets/brand/" + (_settings.Look == "light" ? "Briterel_Logo_Light_1600.png" : "Briterel_Logo_Dark_1600.png")))),
			Height = 56, HorizontalAlignment = HorizontalAlignment.Left, Margin = new(0, 0, 0, 10),
		};
		// The source image is much larger than the 56-pixel display height, so high-quality
		// scaling keeps the downscaled logo smooth.
		RenderOptions.SetBitmapInterpolationMode(logo, BitmapInterpolationMode.HighQuality);
		Add(logo);
		var (left, right) = Columns();
		Open(left, "DALMEVIA");
		Note("Копия MAIN VPS на этой машине и всё, без чего она бесполезна: ключи, клиент туннеля, доступ к домашним машинам. "
			+ "Плюс снимок приватных архивов Build-стека в R2.");
		Pair("Версия", Paths.Version, 150);
		Pair("Программа", Paths.Root, 150);
		Pair("Папка данных", DataRoot.Chosen ? DataRoot.Path_ : Lang.T("не выбрана"), 150);
		Row(Action("ПАПКА ПРОГРАММЫ", "Открыть папку программы в проводнике.", () => Shell(Paths.Root)),
			Action("ЛИЦЕНЗИИ", "Лицензии программы и того, что она везёт с собой: папка licenses.", () => Shell(Path.Combine(Paths.Root, "licenses"))));
		Open(right, "ДОКУМЕНТЫ");
		Row(
			Action("РУКОВОДСТВО", "Руководство пользователя: Docs\\USER_GUIDE_RU.md или USER_GUIDE_EN.md - по языку окна.", () => OpenDoc("USER_GUIDE")),
			Action("ИЗМЕНЕНИЯ", "Журнал изменений по версиям.", () => OpenDoc("CHANGELOG")),
			Action("ВОССТАНОВЛЕНИЕ", "Как поднять машину после переустановки Windows.", () => OpenDoc("RESTORE")),
			Action("README", "Что это за программа и с чего начать.", () => OpenDoc("README")));
		Open(right, "ССЫЛКИ");
		Row(Action("GITHUB", "Выпуски программы: github.com/Privedor/sync-tools.", () => Shell("https://github.com/Privedor/sync-tools/releases")));
		// Runs after every control is added, so it reaches the whole page.
		Lang.Walk(SettingsHost);
	}

	/// <summary>Two columns of a page's body, the left one and the right one.</summary>
	(StackPanel Left, StackPanel Right) Columns()
	{
		// "*,16,*" gives two equal columns with a 16-pixel gap. The left panel stays in column 0
		// by default, and the right panel goes in column 2.
		var columns = new Grid { ColumnDefinitions = new("*,16,*") };
		var left = new StackPanel { Spacing = 10 };
		var right = new StackPanel { Spacing = 10 };
		Grid.SetColumn(right, 2);
		columns.Children.Add(left);
		columns.Children.Add(right);
		SettingsBody.Children.Add(columns);
		return (left, right);
	}

	/// <summary>Открыть документ из Docs по языку окна; нет файла - написать в журнал.</summary>
	static void OpenDoc(string name)
	{
		// Only the code "ru" selects RU; any other language gets EN. For example, USER_GUIDE
		// resolves to Docs\USER_GUIDE_EN.md.
		var file = Path.Combine(Paths.Root, "Docs", name + "_" + (Lang.Code == "ru" ? "RU" : "EN") + ".md");
		if (File.Exists(file)) Shell(file);
		else Journal.Add(Lang.F("[окно] нет файла: {0}", file));
	}

	/// <summary>Обновить инструменты сценарием Update-Tools.ps1.</summary>
	void UpdateTools()
	{
		// A null job means the script could not be set up, and nothing is queued.
		var job = Scripts.Job("ОБНОВЛЕНИЕ ИНСТРУМЕНТОВ", Path.Combine("Engine", "Scripts", "Update-Tools.ps1"), new[] { "-NoPause" }, true, true);
		if (job == null) return;
		// The reference check makes sure only this job's completion refreshes the versions; the
		// handler then takes itself off, so later presses do not pile handlers up.
		Action<Job, int, bool>? done = null;
		_jobs.Finished += done = (finished, _, _) => { if (ReferenceEquals(finished, job)) { _jobs.Finished -= done; Updates.Invalidate(); RefreshVersions(); } };
		_jobs.Enqueue(new[] { job });
	}

	/// <summary>Показать или скрыть подписи под кнопками действий по настройке.</summary>
	void ApplyButtonRow()
	{
		foreach (var chip in ActionRow.Children.OfType<Button>())
		{
			// Only buttons whose content is a StackPanel with at least two children are touched;
			// the second child is the caption.
			if (chip.Content is StackPanel stack && stack.Children is { Count: > 1 } children)
				children[1].IsVisible = !_settings.HideHints;
		}
	}

	/// <summary>Путь сценария настройки: Engine\Scripts\имя.</summary>
	static string SetupScript(string name) => Path.Combine("Engine", "Scripts", name);

	/// <summary>Без папки данных сценарии нечего разбирать: написать, куда смотреть, и не запускать.</summary>
	bool NeedData()
	{
		// Every setup flow calls this first and returns when it is false, so no script starts
		// without a data folder.
		if (DataRoot.Chosen) return true;
		Journal.Add(Lang.T("[окно] папка данных не выбрана: SETTINGS → ПАПКА ДАННЫХ → ВЫБРАТЬ"));
		return false;
	}

	/// <summary>Запустить сценарий в фоне и разобрать последнюю строку JSON его вывода;
	/// нет ответа - написать в журнал начало вывода.</summary>
	async Task<JsonElement?> Describe(string script, params string[] args)
	{
		// The previous cursor is restored in finally, even if Capture throws.
		var was = Cursor;
		Cursor = new(StandardCursorType.AppStarting);
		string output;
		int code;
		try { (code, output) = await Task.Run(() => Scripts.Capture(SetupScript(script), args, true)); }
		finally { Cursor = was; }
		// Only the last trimmed line that starts with '{' counts, so a script must print its reply
		// as a single JSON line after any other output.
		var line = output.Split('\n').Select(l => l.Trim()).LastOrDefault(l => l.StartsWith('{'));
		// A non-zero exit code, a missing JSON line or JSON that fails to parse all fall through
		// to the journal message.
		if (code == 0 && line != null)
		{
			// Clone is needed because the root element would not outlive the disposed document.
			try { using var document = JsonDocument.Parse(line); return document.RootElement.Clone(); }
			catch { }
		}
		Journal.Add(Lang.F("[окно] {0}: сценарий не ответил", script));
		// Logs at most the first six non-empty lines of output.
		foreach (var tail in output.Split('\n').Select(l => l.TrimEnd()).Where(l => l.Length > 0).Take(6))
			Journal.Add(tail);
		return null;
	}

	/// <summary>Поставить сценарий настройки в очередь задач с переменными окружения и действием по успеху.</summary>
	void RunSetup(string title, string script, IEnumerable<string> args, Dictionary<string, string>? env = null, Action? onSuccess = null)
	{
		var job = Scripts.Job(title, SetupScript(script), args, true, true);
		if (job == null) return;
		// A null env becomes an empty map; a variable already in job.Env is overwritten.
		foreach (var (variable, value) in env ?? new())
			job.Env[variable] = value;
		job.OnSuccess = onSuccess;
		_jobs.Enqueue(new[] { job });
	}

	/// <summary>
	/// Returns "" when the property is missing or is not a string.
	/// </summary>
	static string Text(JsonElement from, string name) =>
		from.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() ?? "" : "";

	/// <summary>
	/// Only a JSON true counts; a missing value, false, or the string "true" give false.
	/// </summary>
	static bool Flag(JsonElement from, string name) =>
		from.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.True;

	/// <summary>Адреса машин: прочитать targets.json (нет файла - подготовить данные), спросить адреса,
	/// пользователей и порты и передать ответы сценарию Set-Targets.ps1.</summary>
	async void SetupTargets()
	{
		// The pending handle is disposed in finally, on every return path.
		var pending = Pending();
		try
		{
			if (!NeedData()) return;
			var file = DataRoot.File_(Path.Combine("Tunnel", "RemoteDesktop", "config", "targets.json"));
			// Data preparation is tried only when the file is missing, and sources are rebuilt
			// only if it succeeds. The parse below runs either way and reports the failure.
			if (!File.Exists(file) && await PrepareData())
				Sources.Rebuild();
			JsonElement targets;
			try { using var document = JsonDocument.Parse(File.ReadAllText(file)); targets = document.RootElement.Clone(); }
			catch { Journal.Add(Lang.F("[адреса] нет файла {0} - и развернуть его из образца программы не вышло", file)); return; }
			var rows = new List<FormRow>();
			foreach (var property in targets.EnumerateObject())
			{
				// Keys starting with "_" or "router-", and any non-object values, are not editable
				// machines.
				if (property.Name.StartsWith('_') || property.Name.StartsWith("router-") || property.Value.ValueKind != JsonValueKind.Object) continue;
				var lan = Text(property.Value, "lan");
				var host = Text(property.Value, "host");
				// For "second" the host wins over the LAN address; for every other machine the LAN
				// address wins. With both set, a regular machine shows its LAN address.
				var address = property.Name == "second" ? host.Length > 0 ? host : lan : lan.Length > 0 ? lan : host;
				// Falls back to 22 when sshPort is missing, not a number or not an Int32.
				var port = property.Value.TryGetProperty("sshPort", out var field) && field.ValueKind == JsonValueKind.Number && field.TryGetInt32(out var number) ? number : 22;
				var source = Sources.Get(property.Name);
				// Sources.Get may return an entry for a different key; the labels and tip are used
				// only when the key matches.
				var known = source.Key == property.Name;
				rows.Add(new FormRow(property.Name, known ? source.Label : Target.Captions(property.Name), known ? source.Tip : "",
					new[]
					{
						new FormCell("address", address, 250, CellAddress),
						new FormCell("user", Text(property.Value, "user"), 150, CellUser),
						new FormCell("port", port.ToString(), 64, CellPort),
					}));
			}
			// With no editable machines the dialog is never shown.
			if (rows.Count == 0) return;
			var fields = new List<FormField>();
			// The main-server field appears only when the file has a "server" object; an empty
			// value falls back to an SSH host-name lookup.
			if (targets.TryGetProperty("server", out var server) && server.ValueKind == JsonValueKind.Object)
				fields.Add(new("mainCloudflared", MainCfLabel, Text(server, "cloudflaredHost") is { Length: > 0 } again ? again : Ssh.HostNameOf("briterel-vps")));
			if (targets.TryGetProperty("second", out var second) && second.ValueKind == JsonValueKind.Object)
			{
				// Empty values fall back to the fixed defaults shown here.
				fields.Add(new("secondSshHost", SecondHostLabel, Text(second, "sshHost") is { Length: > 0 } one ? one : "second-vps"));
				fields.Add(new("secondSshHostCf", SecondCfLabel, Text(second, "sshHostCf") is { Length: > 0 } hostCf ? hostCf : "second-vps-cf"));
				fields.Add(new("secondKey", SecondKeyLabel, Text(second, "key") is { Length: > 0 } key ? key : "second_vps_ed25519"));
			}
			var answer = await FormDialog.Ask(this, TargetsHead, TargetsOk, new[] { Lang.T(TargetsAddressNote), Lang.T(TargetsSecondNote), Lang.T(TargetsPortNote), Lang.T(TargetsEmptyNote) }, fields: fields, table: rows);
			if (answer == null) return;
			// The dialog hands the edited cells back in answer.Table by row and cell key, so the
			// answer file is built from it, not from the rows as they were shown.
			var out_ = new Dictionary<string, object> { ["rows"] = rows.ToDictionary(row => row.Key, row => new
			{
				address = answer.Table[row.Key]["address"],
				user = answer.Table[row.Key]["user"],
				sshPort = answer.Table[row.Key]["port"],
			}) };
			// The "second" block is written only when the dialog had its fields, which happens
			// only when targets.json had a "second" object.
			if (answer.Fields.ContainsKey("secondSshHost")) out_["second"] = new
			{
				sshHost = answer.Fields["secondSshHost"], sshHostCf = answer.Fields["secondSshHostCf"], key = answer.Fields["secondKey"],
			};
			if (answer.Fields.TryGetValue("mainCloudflared", out var cf)) out_["server"] = new { cloudflaredHost = cf };
			// A GUID in the name gives each run its own answer file under the state folder.
			var answers = Path.Combine(Paths.State, $"setup-answers-{Guid.NewGuid():N}.json");
			File.WriteAllText(answers, JsonSerializer.Serialize(out_));
			// On success, the sources and the bridge are refreshed so that they pick up the new
			// addresses.
			RunSetup("АДРЕСА МАШИН", "Set-Targets.ps1", new[] { "-AnswerFile", answers }, onSuccess: () =>
			{
				Sources.Rebuild();
				Bridge.Refresh(this);
			});
		}
		finally { pending?.Dispose(); }
	}

	/// <summary>Завести ключ этой машины: сценарий с -Describe отдаёт пользователя, машину, известные ключи
	/// и предлагаемое имя; негодное имя сценарий с -Fix исправляет, и исправленное подтверждается.</summary>
	async void SetupNewKey()
	{
		var pending = Pending();
		try
		{
			if (!NeedData()) return;
			var description = await Describe("New-ClientKey.ps1", "-Describe");
			if (description is not { } info) return;
			// A missing or non-array "known" gives an empty list; empty names are dropped.
			var known = info.TryGetProperty("known", out var array) && array.ValueKind == JsonValueKind.Array
				? array.EnumerateArray().Select(item => item.GetString() ?? "").Where(item => item.Length > 0).ToList()
				: new List<string>();
			// Имя из настроек, если оно уже есть; иначе то, что предлагает сценарий.
			var guess = _settings.ClientName.Length > 0 ? _settings.ClientName : Text(info, "guess");
			var answer = await FormDialog.Ask(this, KeyHead, KeyOk,
				new[]
				{
					Lang.F(KeyLocal, Text(info, "user"), Text(info, "computer")),
					Lang.T(KeyNameNote), "",
					known.Count > 0 ? Lang.F(KeyKnown, string.Join(", ", known)) : Lang.T(KeyNone),
				},
				fields: new[] { new FormField("name", KeyNameLabel, guess) });
			if (answer == null) return;
			var name = answer.Fields["name"].Trim();
			// Rejected before any script runs, since a leading '-' would be read as a parameter
			// name.
			if (name.Length == 0 || name.StartsWith('-'))
			{
				Journal.Add(Lang.F("[ключи] имя не годится: {0}", name));
				return;
			}
			// The reply carries "valid"; when that is false, "fixed" holds a corrected name and
			// "fixedValid" says whether that correction is usable.
			var verdict = await Describe("New-ClientKey.ps1", "-Fix", name);
			if (verdict is not { } check) return;
			if (!Flag(check, "valid"))
			{
				var better = Text(check, "fixed");
				if (!Flag(check, "fixedValid"))
				{
					Journal.Add(Lang.F("[ключи] имя не годится: {0}", name));
					Journal.Add(Lang.T("[ключи] годятся латиница в нижнем регистре, цифры, тире и подчёркивание"));
					return;
				}
				// The user must confirm the corrected name; closing the dialog stops the flow.
				if (await Dialog.Ask(this, KeyFixHead, new[] { Lang.F(KeyTyped, name), Lang.F(KeyWillBe, better), "", Lang.T(KeyFixNote) }, KeyFixOk) == null) return;
				name = better;
			}
			RunSetup("SSH-KEYGEN", "New-ClientKey.ps1", new[] { "-Name", name }, onSuccess: () =>
			{
				// The name is saved only after the key script succeeds. The public key is then
				// read from .ssh\name_ed25519.pub in the user profile.
				_settings.ClientName = name;
				_settings.Save();
				SetStatus(Lang.F("ключ машины: {0}", name));
				ShowPublicKey(Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile), ".ssh", $"{name}_ed25519.pub"));
			});
		}
		finally { pending?.Dispose(); }
	}
}
