using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using DalmeVia.Core;

namespace DalmeVia.Views;

public sealed class SearchWindow : Window
{
	readonly Avalonia.Controls.TextBlock _where = new()
	{
		TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis,
		VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
	};
	readonly System.Collections.Generic.Dictionary<AgeLimit, Avalonia.Controls.Primitives.ToggleButton> _ages
		= new();
	readonly System.Collections.Generic.Dictionary<string, Avalonia.Controls.Primitives.ToggleButton> _groups
		= new();
	readonly Avalonia.Controls.TextBox _keys = new() { TextWrapping = Avalonia.Media.TextWrapping.Wrap };
	readonly Avalonia.Controls.Primitives.ToggleButton _groupsToggle = new() { Classes = { "switch" } };
	readonly Avalonia.Controls.StackPanel _groupsPanel = new() { Spacing = 4, Margin = new(0, 4, 0, 0) };
	readonly Avalonia.Controls.Button _find = new() { Classes = { "run" }, MinWidth = 120, MinHeight = 30 };
	readonly Avalonia.Controls.Button _stop = new() { Classes = { "warn" }, MinWidth = 90, MinHeight = 30,
		IsEnabled = false };
	readonly Avalonia.Controls.Button _goTo = new() { MinWidth = 160, MinHeight = 30, IsEnabled = false };
	readonly Avalonia.Controls.Button _toPanel = new() { MinWidth = 130, MinHeight = 30, IsEnabled = false };
	readonly Avalonia.Controls.Button _clear = new() { MinWidth = 110, MinHeight = 30 };
	readonly Avalonia.Controls.TextBlock _status = new() { Classes = { "caption" },
		VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
		TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis };
	readonly System.Collections.ObjectModel.ObservableCollection<FoundRow> _rows = new();
	readonly Avalonia.Controls.DataGrid _grid;
	System.Threading.CancellationTokenSource? _run;
	AgeLimit _age = AgeLimit.None;
	string _key = "";
	string _path = "";
	public System.Func<(string Key, string Path)>? Place;
	string _foundKey = "";
	string _foundPath = "";
	readonly Settings _settings;
	SearchQuery? _searched;

	public event System.Action<string, string, Found>? GoTo;
	public event System.Action<string, string, string, System.Collections.Generic.IReadOnlyList<Found>>? Feed;
	public bool Running => _run is not null;
	public string StatusText => _status.Text ?? "";
	public System.Collections.Generic.IReadOnlyList<FoundRow> Rows => _rows;

	public SearchWindow(Avalonia.Controls.WindowIcon? icon, Settings settings)
	{
		static Avalonia.Controls.TextBlock Caption(string text) => new()
		{
			Text = Lang.T(text),
			Classes = { "caption" },
			VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
			Margin = new(0, 0, 10, 0),
		};

		_settings = settings;
		Title = "DalmeVia — " + Lang.T("Поиск");
		Icon = icon;
		MinWidth = 720;
		MinHeight = 480;
		double[]? bounds = settings.SearchBounds;
		// Saved bounds are used only when there are exactly four values and the size is not below
		// the minimum; otherwise the window opens centred at the default size.
		if (bounds is not null && bounds.Length == 4 && bounds[2] >= MinWidth && bounds[3] >= MinHeight)
		{
			WindowStartupLocation = Avalonia.Controls.WindowStartupLocation.Manual;
			Position = new Avalonia.PixelPoint((int) bounds[0], (int) bounds[1]);
			Width = bounds[2];
			Height = bounds[3];
		}
		else
		{
			WindowStartupLocation = Avalonia.Controls.WindowStartupLocation.CenterScreen;
			Width = 1226;
			Height = 762;
		}
		this[!BackgroundProperty] = new Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("AppBg");
		this[!ForegroundProperty] = new Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("TextMain");
		this[!FontFamilyProperty] = new Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("FontUi");
		this[!FontSizeProperty] = new Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("FontPanel");

		// Where does the search go: the folder the panel is on right now. On
		// the list of drives there is no place at all and nothing to search.
		var follow = new Avalonia.Controls.Button
		{
			Content = Lang.T("ПАПКА ПАНЕЛИ"),
			Classes = { "small" },
			Margin = new(8, 0, 0, 0),
		};
		ToolTip.SetTip(follow, Lang.T("Искать в папке, где сейчас стоит активная панель."));
		follow.Click += (_, _) => FollowPanel();
		var scope = new DockPanel();
		DockPanel.SetDock(follow, Avalonia.Controls.Dock.Right);
		var whereCaption = Caption("ГДЕ");
		DockPanel.SetDock(whereCaption, Avalonia.Controls.Dock.Left);
		scope.Children.Add(follow);
		scope.Children.Add(whereCaption);
		scope.Children.Add(_where);
		// Each time the window is brought forward it re-reads the panel's folder, but never during
		// a run.
		Activated += (_, _) => { if (_run is null) FollowPanel(); };

		// What to search for: one or more, split by commas. The placeholder is
		// an example, never the default - empty means everything.
		_keys[!Avalonia.Controls.Primitives.TemplatedControl.FontSizeProperty] =
			new Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("FontPanel");
		_keys.MinHeight = 30;
		_keys.PlaceholderText = Lang.T("отчёт, .dwg, 2026-*, /^IMG_\\d{4}/");
		_keys.KeyDown += (_, e) =>
		{
			// Enter starts here; with an empty box it searches all files inside
			// the filters
			if (e.Key == Avalonia.Input.Key.Enter) { Start(); e.Handled = true; }
		};
		var help = new Avalonia.Controls.TextBlock
		{
			Text = Lang.T("Слово — часть имени, .dwg — расширение, 2026-* — маска, /выражение/ — регулярное. Через запятую; пусто — все файлы."),
			Classes = { "note" },
			TextWrapping = Avalonia.Media.TextWrapping.Wrap,
		};

		// How recently the entries were changed: one choice at a time, any
		// time by default.
		var types = new FlowRow { LineSpacing = 4 };
		types.Children.Add(Caption("ИЗМЕНЕНЫ"));
		(AgeLimit, string)[] ages =
		{
			(AgeLimit.None, "КОГДА УГОДНО"),
			(AgeLimit.Hour, "ЗА ЧАС"),
			(AgeLimit.Day, "ЗА СУТКИ"),
			(AgeLimit.Week, "ЗА НЕДЕЛЮ"),
		};
		foreach (var (age, caption) in ages)
		{
			var toggle = new Avalonia.Controls.Primitives.ToggleButton
			{
				Content = Lang.T(caption),
				Classes = { "switch" },
				IsChecked = age == _age,
			};
			toggle.Click += (_, _) =>
			{
				_age = age;
				// The age switches act as one choice: pressing one unchecks the rest, and pressing
				// the checked one keeps it checked.
				foreach (var (a, button) in _ages) button.IsChecked = a == age;
			};
			_ages[age] = toggle;
			types.Children.Add(toggle);
		}

		// Which extension groups count. Every group is its own button: clicking it
		// alone restricts the search to it, clicking it again puts it back. Any
		// mix is allowed - the file has to be in at least one of those pressed.
		_groupsToggle.Margin = new(14, 0, 0, 0);
		_groupsToggle.IsChecked = true;
		_groupsToggle.Click += (_, _) => _groupsPanel.IsVisible = _groupsToggle.IsChecked ?? false;
		ToolTip.SetTip(_groupsToggle, Lang.T("Группы расширений: искать только файлы отмеченных групп."));
		types.Children.Add(_groupsToggle);
		foreach (var family in MaskGroups.Families)
		{
			var ink = FilePanel.Palette.FamilyColour(family.Id) as ISolidColorBrush;
			var rim = ink?.Color ?? Avalonia.Media.Color.Parse("#6b7a84");
			var row = new Avalonia.Controls.Grid { ColumnDefinitions = new("150,*") };
			var caption = new Avalonia.Controls.TextBlock
			{
				Text = family.ShortTitle.ToUpperInvariant(),
				Classes = { "caption" },
				VerticalAlignment = Avalonia.Layout.VerticalAlignment.Top,
				Margin = new(0, 6, 8, 0),
				TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis,
			};
			ToolTip.SetTip(caption, family.Title);
			var boxes = new FlowRow { LineSpacing = 4 };
			Avalonia.Controls.Grid.SetColumn(boxes, 1);
			row.Children.Add(caption);
			row.Children.Add(boxes);
			foreach (var group in family.Groups)
			{
				// A pressed group shows a check and kind colour, not a filled
				// background - the group name stays readable either way.
				var box = new Avalonia.Controls.Border
				{
					Classes = { "tickbox" },
					BorderBrush = App.Rim(rim, 1),
					Child = new Avalonia.Controls.Shapes.Path
					{
						Classes = { "tick" },
						Data = Avalonia.Media.Geometry.Parse("M 1.5,5 L 4,7.5 L 8.5,2.5"),
					},
				};
				var chip = new Avalonia.Controls.Primitives.ToggleButton
				{
					Classes = { "switch" },
					Content = new Avalonia.Controls.StackPanel
					{
						Orientation = Avalonia.Layout.Orientation.Horizontal,
						Spacing = 6,
						Children =
						{
							box,
							new Avalonia.Controls.TextBlock
							{
								Text = group.Title,
								VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
							},
						},
					},
				};
				chip.Click += (_, _) => GroupsCaption();
				_groups[group.Id] = chip;
				boxes.Children.Add(chip);
			}
			_groupsPanel.Children.Add(row);
		}
		GroupsCaption();

		// Start and stop: the walk runs off the UI thread, stopping it keeps
		// what was already found.
		_find.Content = Lang.T("ПОИСК");
		ToolTip.SetTip(_find, Lang.T("Искать (Enter в поле)."));
		ToolTip.SetTip(_stop, Lang.T("Остановить поиск (Esc): найденное остаётся в таблице."));
		_stop.Content = Lang.T("СТОП");
		_find.Click += (_, _) => Start();
		_stop.Click += (_, _) => Stop();
		var state = new Avalonia.Controls.DockPanel { Margin = new(0, 4, 0, 0) };
		_status.Margin = new(2, 0, 0, 0);
		state.Children.Add(_status);

		_grid = new Avalonia.Controls.DataGrid
		{
			Classes = { "panel" },
			ItemsSource = _rows,
			IsReadOnly = true,
			CanUserResizeColumns = true,
			CanUserSortColumns = true,
			SelectionMode = Avalonia.Controls.DataGridSelectionMode.Single,
			HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
		};
		_grid.Columns.Add(Column("ИМЯ", "Rel", "Rel", new(1, Avalonia.Controls.DataGridLengthUnitType.Star), name: true));
		// With exact byte counts the size text is longer, so the column is wider.
		_grid.Columns.Add(Column("РАЗМЕР", "Size", "SizeText", new(Format.ExactBytes ? 130 : 90)));
		_grid.Columns.Add(Column("ДАТА", "Modified", "DateText", new(140)));
		_grid.DoubleTapped += (_, _) => Go();
		_grid.SelectionChanged += (_, _) => _goTo.IsEnabled = _grid.SelectedItem is FoundRow;
		// Tunnel routing lets Enter open the file before the grid's own handling moves the
		// selection to the next row.
		_grid.AddHandler(Avalonia.Input.InputElement.KeyDownEvent, (_, e) =>
		{
			if (e.Key == Avalonia.Input.Key.Enter) { Go(); e.Handled = true; }
		}, Avalonia.Interactivity.RoutingStrategies.Tunnel);
		_goTo.Content = Lang.T("ПЕРЕЙТИ К ФАЙЛУ");
		_clear.Content = Lang.T("ОЧИСТИТЬ");
		ToolTip.SetTip(_goTo, Lang.T("Открыть папку файла в активной панели и встать на него. То же - двойной щелчок или Enter."));
		_goTo.Click += (_, _) => Go();
		_toPanel.Content = Lang.T("В ПАНЕЛЬ");
		ToolTip.SetTip(_toPanel,
			Lang.T("Показать найденное в активной панели плоским списком: оттуда F5 / F6 в соседнюю панель, F8 — удалить. Esc в панели возвращает папку."));
		_toPanel.Click += (_, _) => FeedPanel();
		// Cancelling first, and forgetting what was searched, keeps a running search and the
		// batches it already posted from refilling the grid after it has been cleared.
		_clear.Click += (_, _) =>
		{
			// Throws the finished list away: the name filters, the masks and the
			// switches go back to the default so the next search starts clean.
			// The window stays open and the search line gets focus.
			_run?.Cancel();
			_searched = null;
			_rows.Clear();
			_toPanel.IsEnabled = false;
			_status.Text = "";
			_keys.Text = "";
			foreach (var chip in _groups.Values) chip.IsChecked = false;
			_age = AgeLimit.None;
			foreach (var (age, button) in _ages) button.IsChecked = age == AgeLimit.None;
			GroupsCaption();
			_groupsToggle.IsChecked = true;
			_groupsPanel.IsVisible = true;
			_keys.Focus();
		};
		var close = new Avalonia.Controls.Button
		{
			Content = Lang.T("ЗАКРЫТЬ"),
			MinWidth = 110,
			MinHeight = 30,
		};
		close.Click += (_, _) => Close();
		var bottom = new DockPanel { Margin = new(0, 10, 0, 0) };
		var left = new Avalonia.Controls.StackPanel
		{
			Orientation = Avalonia.Layout.Orientation.Horizontal,
			Spacing = 8,
			Children =
			{
				_clear,
				close,
				new Avalonia.Controls.Border { Width = 16 },
				_toPanel,
				_goTo,
			},
		};
		var runBar = new Avalonia.Controls.StackPanel
		{
			Orientation = Avalonia.Layout.Orientation.Horizontal,
			Spacing = 8,
			HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
			Children = { _stop, _find },
		};
		DockPanel.SetDock(left, Avalonia.Controls.Dock.Left);
		bottom.Children.Add(left);
		bottom.Children.Add(runBar);

		var head = new Avalonia.Controls.StackPanel
		{
			Spacing = 6,
			Children = { scope, _keys, help, types, _groupsPanel, state },
		};
		var window = new Avalonia.Controls.Grid
		{
			RowDefinitions = new("Auto,*,Auto"),
			Margin = new(14, 12),
		};
		Avalonia.Controls.Grid.SetRow(_grid, 1);
		Avalonia.Controls.Grid.SetRow(bottom, 2);
		_grid.Margin = new(0, 8, 0, 0);
		window.Children.Add(head);
		var frame = new Avalonia.Controls.Border
		{
			[Avalonia.Controls.Grid.RowProperty] = 1,
			Classes = { "listbg" },
			Margin = new(0, 8, 0, 0),
		};
		window.Children.Add(frame);
		window.Children.Add(_grid);
		window.Children.Add(bottom);
		Content = window;
		KeyDown += (_, e) =>
		{
			if (e.Key != Avalonia.Input.Key.Escape) return;
			// A running search stops rather than closing: the rows that
			// already came back stay
			if (_run is not null) _run.Cancel();
			else Close();
			e.Handled = true;
		};
		Opened += (_, _) => { _keys.Focus(); _keys.SelectAll(); };
		Closing += (_, _) =>
		{
			_run?.Cancel();
			// Bounds are saved only in the normal state, so maximised or minimised geometry never
			// becomes the next start size.
			if (WindowState == Avalonia.Controls.WindowState.Normal)
				_settings.SearchBounds = new[] { Position.X, Position.Y, Width, Height };
			_settings.Save();
		};
	}

	static Avalonia.Controls.DataGridTemplateColumn Column(string title, string member, string text,
		Avalonia.Controls.DataGridLength width, bool name = false)
	{
		var column = new Avalonia.Controls.DataGridTemplateColumn
		{
			Header = Lang.T(title),
			Width = width,
			SortMemberPath = member,
		};
		// Cells bind by name to FoundRow properties; the name column also takes its colour from
		// Ink.
		column.CellTemplate = new Avalonia.Controls.Templates.FuncDataTemplate<FoundRow>((_, _) =>
		{
			var cell = new Avalonia.Controls.TextBlock { Classes = { name ? "name" : "muted" } };
			cell[!Avalonia.Controls.TextBlock.TextProperty] = new Avalonia.Data.Binding(text);
			if (name)
			{
				cell[!Avalonia.Controls.TextBlock.ForegroundProperty] = new Avalonia.Data.Binding("Ink");
				cell.FontWeight = Avalonia.Media.FontWeight.SemiBold;
				cell.Margin = new(10, 0, 8, 0);
			}
			return cell;
		}, false);
		return column;
	}

	void GroupsCaption()
	{
		// The caption counts pressed groups, e.g. three pressed gives ГРУППЫ: 3; none pressed
		// means the filter is off.
		int picked = _groups.Values.Count(chip => chip.IsChecked ?? false);
		_groupsToggle.Content = picked > 0
			? Lang.F("ГРУППЫ: {0}", picked) : Lang.T("ГРУППЫ");
	}

	public void FollowPanel()
	{
		// While a search runs the place stays fixed, so the label keeps naming the folder being
		// searched.
		if (_run is not null || Place?.Invoke() is not { } place) return;
		_key = place.Key;
		_path = place.Path;
		var source = Sources.Get(_key);
		// Only a local source with an empty path means the drive list; a remote source with an
		// empty path is still a searchable root.
		bool onRoot = !source.IsRemote && _path.Length == 0;
		_where.Text = onRoot
			? Lang.T("панель стоит на списке дисков - откройте папку")
			: Lang.T(source.Label) + " · " + Sources.RemotePath(_key, _path);
		_find.IsEnabled = !onRoot;
	}

	public SearchQuery Query() => new()
	{
		Text = _keys.Text ?? "",
		// One button per group, as many as need be pressed: any file of those
		// groups qualifies. Empty means the filter is off.
		Groups = _groups.Where(pair => pair.Value.IsChecked ?? false).Select(pair => pair.Key).ToList(),
		Age = _age,
	};

	public void SetKeys(string text) => _keys.Text = text;

	public async void Start()
	{
		// Start is reachable from Enter, the button and callers outside; this guard keeps a second
		// run from starting while one is live or while the panel sits on the drive list.
		if (_run is not null || !_find.IsEnabled) return;

		// Catch a broken regex before the walk starts. Plain words and masks
		// need no such care.
		var query = Query();
		// Only the /.../ keys are checked; an error stops before any state changes, so the
		// previous results and buttons stay as they were.
		foreach (string pattern in SearchQuery.Keys(query.Text).Regexes)
		{
			string? error = SearchQuery.RegexError(pattern);
			if (error is not null) { _status.Text = Lang.F("выражение не читается: {0}", error); return; }
		}
		// The groups panel collapses so the grid gets the room while results come in.
		_groupsToggle.IsChecked = false;
		_groupsPanel.IsVisible = false;
		// The local copy is what the callbacks compare against _run, so each run can recognise its
		// own posts even after _run moves on.
		var run = _run = new System.Threading.CancellationTokenSource();
		_rows.Clear();
		// The folder is frozen here because FollowPanel keeps updating _key and _path while the
		// window is activated; GoTo and Feed must point at the folder that was actually searched.
		_foundKey = _key;
		_foundPath = _path;
		_find.IsEnabled = false;
		_stop.IsEnabled = true;
		_status.Text = Lang.T("ищу…");
		string target = Sources.RemotePath(_key, _path);
		var palette = FilePanel.Palette;
		// Going to the panel waits until this search has finished.
		_toPanel.IsEnabled = false;
		// The query is kept for the panel title, so later edits in the search box do not relabel
		// results already found.
		_searched = query;
		try
		{
			await Task.Run(() => SearchRun.Run(target, query, batch =>
				// One UI post per batch, not per row.
				Avalonia.Threading.Dispatcher.UIThread.Post(() =>
				{
					// Batches posted by a run that was stopped or replaced can still arrive after
					// a newer search has cleared the grid; comparing against the current source
					// drops them instead of mixing two result sets; after ОЧИСТИТЬ nothing is searched.
					if (!ReferenceEquals(run, _run) || _searched is null) return;
					foreach (var f in batch) _rows.Add(new FoundRow
					{
						File = f,
						Ink = palette.For(f.Name, false, f.Modified),
					});
				}),
				p =>
				{
					Avalonia.Threading.Dispatcher.UIThread.Post(() =>
					{
						if (!ReferenceEquals(run, _run) || _searched is null) return;
						// Under a minute shows tenths of seconds, e.g. 12.3 с; from a minute on it
						// shows whole minutes and seconds, e.g. 95 s gives 1 мин 35 с.
						string elapsed = p.Elapsed.TotalSeconds < 60
							? Lang.F("{0:0.0} с", p.Elapsed.TotalSeconds)
							: Lang.F("{0} мин {1} с", (int) p.Elapsed.TotalMinutes, p.Elapsed.Seconds);
						string line = Lang.F("найдено {0} · папок {1} · файлов {2} · {3}",
							p.Found, p.Folders, p.Files, elapsed);
						// Order of precedence: still running, then a read error, then the row cap,
						// then a user stop; a finished full search shows only the counts.
						_status.Text = !p.Done ? Lang.T("ищу…") + " " + line
							: p.Trouble.Length > 0 ? Lang.F("не дочитано: {0}", p.Trouble) + " · " + line
							: p.Cut ? Lang.F("показаны первые {0} - уточните запрос", SearchRun.Cap) + " · " + line
							: run.IsCancellationRequested ? Lang.T("остановлено") + " · " + line
							: line;
					});
				}, run.Token));
		}
		catch (System.Exception e) { _status.Text = Lang.F("не дочитано: {0}", e.Message); }
		// Let the last posted batch reach the grid before the button comes back
		await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() => { }, DispatcherPriority.Background);
		// A newer Start may have installed its own source while this one awaited; only the run
		// that still owns _run may reset the buttons and dispose it, otherwise it would dispose
		// the newer run's source.
		if (!ReferenceEquals(run, _run)) return;          // a new search started meanwhile
		_run = null;
		run.Dispose();
		_stop.IsEnabled = false;
		_find.IsEnabled = true;
		_toPanel.IsEnabled = _rows.Count > 0;
		// The window followed nothing while the search ran; it now catches up with where the panel
		// moved in the meantime.
		FollowPanel();
	}

	// One line describing what was searched, so the panel drops under a title
	// that says why this or that file is in it
	string QueryTitle(SearchQuery query)
	{
		var parts = new System.Collections.Generic.List<string>();
		if (query.Text.Trim().Length > 0) parts.Add(query.Text.Trim());
		if (query.Groups.Count > 0) parts.Add(Lang.F("групп {0}", query.Groups.Count));
		if (query.Age != AgeLimit.None)
			parts.Add(Lang.T(query.Age == AgeLimit.Hour ? "за час"
				: query.Age == AgeLimit.Day ? "за сутки" : "за неделю"));
		return Lang.T("ПОИСК") + ": " + (parts.Count > 0 ? string.Join(" · ", parts) : Lang.T("все файлы"));
	}

	// Send what was found to the active panel as a flat list (Esc there goes
	// back to that panel's folder).
	public void FeedPanel()
	{
		// Nothing is fed while a search runs, before any search, or when it found nothing.
		if (_run is not null || _searched is null || _rows.Count == 0) return;
		Feed?.Invoke(_foundKey, _foundPath, QueryTitle(_searched),
			_rows.Select(row => row.File).ToList());
	}

	public void Stop() => _run?.Cancel();

	void Go()
	{
		// Hand back the exact found file: the panel opens its folder and
		// lands on it
		if (_grid.SelectedItem is FoundRow row) GoTo?.Invoke(_foundKey, _foundPath, row.File);
	}

	/// <summary>
	/// Indices outside the list are ignored.
	/// </summary>
	public void GoRow(int index)
	{
		// Same as a double-click on that row
		if (index >= 0 && index < _rows.Count) GoTo?.Invoke(_foundKey, _foundPath, _rows[index].File);
	}
}
