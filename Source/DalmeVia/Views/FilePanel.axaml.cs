using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using DalmeVia.Core;

namespace DalmeVia.Views;

/// <summary>
/// One file panel.
/// </summary>
public partial class FilePanel : UserControl
{
    /// <summary>Sorting headers: which key each header brings and its title.</summary>
    private static readonly SortKey?[] ColumnKeys = { null, SortKey.Name, SortKey.Size, SortKey.Date };
    private static readonly string[] ColumnTitles = { "", "ИМЯ", "РАЗМЕР", "ДАТА" };

    /// <summary>The colour rules are one object for all panels.</summary>
    public static RowPalette Palette { get; set; } = new();

    /// <summary>Address, not data.</summary>
    public string SourceKey { get; private set; } = "local";
    public string Path { get; private set; } = "";

    /// <summary>A remote source answered a read of this panel.</summary>
    public event Action<FilePanel>? Proven;

    /// <summary>The rows as the source returned them, sorted — the basis of sorting;
    /// the quick filter works over this list.</summary>
    private List<FileRow> _listed = [];
    /// <summary>What the list shows, after the quick filter. Actions over the list —
    /// delete, insert, mark — work only with what is on screen, not with what is hidden.</summary>
    private List<FileRow> _rows = [];
    private string _quick = "";

    /// <summary>Shall Reload() record the move in the history: false when we came back
    /// along the path — going back and forward must not clear the forward story.</summary>
    private bool _travelling;
    private SortKey _sort;
    private bool _desc;

    /// <summary>Go to a folder and put the cursor on this name.</summary>
    public void Go(string key, string path, string select)
    {
        // Cleared first, so the Reload below is not stopped by a found set shown over this place.
        _foundTitle = "";
        SourceKey = key;
        Path = path;
        MarkSource();
        Moved?.Invoke(this);
        Reload(select);
    }

    /// <summary>Read the current folder again.</summary>
    public void ReloadNow()
    {
        _foundTitle = "";
        Reload(null);
    }

    // Back and forward.
    private readonly List<(string Key, string Path)> _back = [], _forward = [];
    public void GoBack() => Travel(_back, _forward);
    public void GoForward() => Travel(_forward, _back);

    private void Travel(List<(string Key, string Path)> from, List<(string Key, string Path)> to)
    {
        if (from.Count == 0) return;
        var was = from[^1];
        from.RemoveAt(from.Count - 1);
        // The current place goes onto the opposite list, so the step can be undone the other way.
        to.Add((SourceKey, Path));
        // Reload is async void, but everything up to its first await runs inside this try,
        // including the history check. So the flag is still set when that check reads it, and the
        // finally may clear it before the read ends.
        _travelling = true;
        try
        {
            SourceKey = was.Key;
            Path = was.Path;
            MarkSource();
            Moved?.Invoke(this);
            Reload();
        }
        finally { _travelling = false; }
    }

    private readonly Dictionary<string, ToggleButton> _sourceButtons = [];
    private string _space = "";
    private string _problem = "";
    private CancellationTokenSource? _reading;
    private readonly System.Threading.SemaphoreSlim _counters = new(2, 2);
    private CancellationTokenSource _counts = new();
    private string _shownKey = "";
    private string _shownPath = "";
    private string _foundTitle = "";

    public event Action<FilePanel>? Activated;
    public event Action<FilePanel>? Moved;
    /// <summary>Ctrl+Enter in the list — the form opens a terminal here.</summary>
    public event Action<FilePanel>? TerminalAsked;

    public FilePanel()
    {
        InitializeComponent();
        // Recutting is cheap when nothing moved, since CutHole compares against the last cut.
        Frame.LayoutUpdated += (_, _) => { if (_glass) CutHole(); };
        // Handled at the Tunnel stage: the list's own KeyDown handler consumes keys
        // before the bubble-up reaches the panel.
        List.AddHandler(KeyDownEvent, OnListKey, RoutingStrategies.Tunnel);
        List.DoubleTapped += (_, _) => EnterCurrent();
        List.Sorting += OnSorting;
        // Either way the panel came forward.
        List.GotFocus += (_, _) => Activated?.Invoke(this);
        // handledEventsToo is true, so a press counts as activation even when a child handled it.
        AddHandler(PointerPressedEvent, (_, _) => Activated?.Invoke(this), RoutingStrategies.Tunnel, true);
        DalmeVia.Core.Lang.Follow(Status);
        UpdateSortHeaders();
        // The quick filter works over what is already on screen, not a source search:
        // it never reads again, and it narrows the list at once with each letter.
        QuickBox.TextChanged += (_, _) => { _quick = QuickBox.Text ?? ""; Display(null); };
        QuickBox.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape) { CloseQuickFilter(); e.Handled = true; return; }
            // Enter and Down leave the line for the list, the filter stays on.
            if (e.Key is Key.Enter or Key.Down) { FocusList(); e.Handled = true; }
        };
        FitColumns();
    }

    /// <summary>The size and date columns measure the panel's own font and the longest
    /// sample a row can need; a missing font or resource does not break the form, the
    /// columns simply stay as they were.</summary>
    public void FitColumns()
    {
        try
        {
            var resources = Application.Current?.Resources;
            // A missing or mistyped resource falls back to size 12.
            double size = resources != null && resources.TryGetResource("FontPanel", null, out var f) && f is double d ? d : 12;
            var face = new Typeface(resources != null && resources.TryGetResource("FontGrid", null, out var g) && g is FontFamily gf ? gf : FontFamily.Default);
            double Wide(string text) => new FormattedText(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, face, size, null).WidthIncludingTrailingWhitespace;
            // Each column is the wider of the sample plus 20 and the header with an arrow plus 30,
            // rounded up. A 70.4 sample and a 55 header give max(90.4, 85) = 91.
            double Column(string sample, int index) => Math.Ceiling(Math.Max(Wide(sample) + 20, Wide(Lang.T(ColumnTitles[index]) + " ▲") + 30));
            List.Columns[2].Width = new DataGridLength(Column(Format.ExactBytes ? "000 000 000 000" : "0 000,0 МБ", 2));
            List.Columns[3].Width = new DataGridLength(Column("00.00.0000 00:00", 3));
        }
        catch { }
    }

    /// <summary>One toggle button per source; pressing one opens that source.</summary>
    public void SetSources(IEnumerable<string> keys)
    {
        SourceRow.Children.Clear();
        _sourceButtons.Clear();
        foreach (var key in keys)
        {
            var meta = Sources.Get(key);
            var button = new ToggleButton { Classes = { "switch" }, Content = Lang.T(meta.Label), Tag = key };
            ToolTip.SetTip(button, Lang.T(meta.Tip));
            button.Click += (_, _) => Open(key);
            SourceRow.Children.Add(button);
            _sourceButtons[key] = button;
        }
        MarkSource();
    }

    /// <summary>Open the quick filter and select what is typed in it.</summary>
    public void OpenQuickFilter()
    {
        QuickBox.IsVisible = true;
        QuickBox.Focus();
        QuickBox.SelectAll();
    }

    public bool QuickOn => QuickBox.IsVisible;
    public string StatusText => Status.Text ?? "";

    public void TypeQuick(string text) => QuickBox.Text = text;

    public void CloseQuickFilter()
    {
        QuickBox.IsVisible = false;
        QuickBox.Text = "";
        FocusList();
    }

    /// <summary>What is on screen is a collected set of found files, not a folder.
    /// The title line sits on the status bar as its own piece.</summary>
    public bool ShowingFound => _foundTitle.Length > 0;

    public void ShowFound(string key, string path, string title, IReadOnlyList<Found> files)
    {
        // The found set replaces any read in flight and any running count, and drops the quick
        // filter.
        _reading?.Cancel();
        StopCounts();
        if (QuickBox.IsVisible) { QuickBox.IsVisible = false; QuickBox.Text = ""; _quick = ""; }
        SourceKey = key; Path = path; MarkSource(); BuildCrumbs();
        // Taking this place as the shown one lets Reload return early over it. It also means the
        // history sees no move here.
        _shownKey = key; _shownPath = path; _problem = "";

        _foundTitle = title;
        // The row shows the relative path, but its colour comes from the bare name.
        _listed = Listing.Sort(files.Select(f => new FileRow { Name = f.Rel, IsDir = false, Size = f.Size, Modified = f.Modified, Colour = Palette.For(f.Name, false, f.Modified) }).ToList(),
            _sort, _desc);
        // A collected set has no free-space line.
        _space = "";
        Display(null);
        Moved?.Invoke(this);
        FocusList();
    }

    /// <summary>Leave the found set for the folder it was shown over.</summary>
    public void LeaveFound()
    {
        if (!ShowingFound) return;
        _foundTitle = "";
        Reload();
        // The call sites focus the panel themselves, where their order requires it.
    }

    public void Refresh()
    {
        UpdateSortHeaders();
        foreach (var button in _sourceButtons.Values)
            ToolTip.SetTip(button, Lang.T(Sources.Get((string?)button.Tag!).Tip));
        UpdateSourceCaptions();
        // A found set's rows are named by their relative path; the colour goes by the bare name.
        foreach (var row in _listed) row.Colour = Palette.For(ShowingFound ? System.IO.Path.GetFileName(row.Name) : row.Name, row.IsDir, row.Modified);
        // Columns are in pixels counted from the font that was on.
        FitColumns();
        // A new list instance, so the ItemsSource assignment in Display is a real change and the
        // grid builds its rows again with the new colours. The same reference would not count as a
        // change.
        _listed = _listed.ToList();
        Display(null);
        BuildCrumbs();
    }

    /// <summary>The selected rows: what was marked with Space or Ins — or, failing
    /// those, just the current row. Copy, cut and delete all mean one thing here.</summary>
    public List<FileRow> Selection()
    {
        // Only rows on screen count. Marks on rows hidden by the quick filter are ignored here.
        var marked = _rows.Where(r => r.Checked).ToList();
        return marked.Count > 0 ? marked : List.SelectedItems.OfType<FileRow>().ToList();
    }

    /// <summary>The rows on screen, in the panel's own visible order.</summary>
    public IReadOnlyList<FileRow> Rows => _rows;

    /// <summary>The row the cursor is on.</summary>
    public FileRow? CursorRow => List.SelectedItem as FileRow;

    public Control ListArea => List;
    private bool _glass;
    public void SetGlassHole(bool on)
    {
        _glass = on;
        Frame.Classes.Set("glass", on);
        FrameFill.IsVisible = on;
        if (on) CutHole();
        else { FrameFill.Clip = null; _glassAt = ""; }
    }

    private string _glassAt = "";

    private void CutHole()
    {
        // The list's window inside the frame, in the frame's own coordinates — the
        // fill covers all of the frame except that window.
        // Recut only when something changed — LayoutUpdated fires often.
        var at = List.TranslatePoint(new Point(0, 0), FrameFill);
        // No common visual ancestor gives null, and then the old clip stays.
        if (at is not { } inside) return;
        var whole = new Rect(FrameFill.Bounds.Size);
        var window = new Rect(inside, List.Bounds.Size);
        // The hole is recut only when the frame or the list window changed.
        var key = whole + "|" + window;
        if (key == _glassAt) return;
        _glassAt = key;
        FrameFill.Clip = new CombinedGeometry(GeometryCombineMode.Exclude,
            new RectangleGeometry(whole), new RectangleGeometry(window));
    }

    /// <summary>The active and the idle panel differ by their style classes.</summary>
    public void SetActive(bool active)
    {
        Frame.Classes.Set("active", active);
        List.Classes.Set("idle", !active);
    }

    public void FocusList()
    {
        List.Focus();
        // Focus with no current row puts the cursor on the first one.
        if (List.SelectedIndex < 0 && _rows.Count > 0) List.SelectedIndex = 0;
    }

    public void SetMarks(bool on)
    {
        foreach (var row in _rows) row.Checked = on;
        UpdateStatus();
    }

    private void MarkAndStep(bool count)
    {
        if (List.SelectedItem is not FileRow row) return;
        row.Checked = !row.Checked;
        // Counting starts only when the mark is turned on, never when it is taken off.
        if (count && row.Checked) CountFolder(row);
        // On the last row the cursor stays put. An empty list never gets here, because
        // SelectedItem is then null.
        var i = Math.Min(List.SelectedIndex + 1, _rows.Count - 1);
        List.SelectedIndex = i;
        List.ScrollIntoView(_rows[i], null);
        UpdateStatus();
    }

    /// <summary>A folder's real size — counted by the source itself. At most two
    /// folders count at once; the others wait their turn.</summary>
    private async void CountFolder(FileRow row)
    {
        // Only folders, and only once: a row already counting or already counted is left alone.
        if (!row.IsDir || row.Counting || row.Counted >= 0) return;
        // Only where there is somewhere to count — the local root is depth 0.
        if (!Sources.Get(SourceKey).IsRemote && Path.Length == 0) return;
        var key = SourceKey;
        var path = Sources.Child(Path, row.Name);
        // The counts' own lifetime, not the listing's.
        var cancel = _counts.Token;
        row.Counting = true;
        long? bytes = null;
        try
        {
            await _counters.WaitAsync(cancel);
            try
            {
                bytes = await Listing.FolderSize(key, path, cancel);
            }
            finally { _counters.Release(); }
        }
        catch { /* canceled — the panel moved on, the count is for nothing */ }
        // Counting is cleared even after a cancel, so the status line drops "считаю…". A canceled
        // result is never written, because the row belongs to a listing already replaced.
        row.Counting = false;
        if (cancel.IsCancellationRequested) return;
        // A failed count is stored as -2. That is below zero, so the guard at the top lets a later
        // mark try again.
        row.Counted = bytes ?? -2;
        UpdateStatus();
    }

    /// <summary>Stop the counts in flight and in queue and take new ones ready.</summary>
    private void StopCounts()
    {
        // Cancel first, then hand out a fresh source, so counts started after this get a token
        // that is not canceled.
        _counts.Cancel();
        _counts = new System.Threading.CancellationTokenSource();
    }

    /// <summary>Mark what matches the masks and the age limit; `add` keeps the
    /// earlier marks.</summary>
    public int ApplyMasks(IReadOnlyList<string> masks, AgeLimit age, bool add)
    {
        var regex = Mask.Compile(masks);
        bool any = regex.Length > 0 || age != AgeLimit.All;
        var now = DateTime.Now;
        int marked = 0;
        foreach (var row in _rows)
        {
            // With no masks and no age limit nothing matches. Without add, that clears every mark.
            // With an age limit but no masks, age alone decides.
            bool hit = any && (regex.Length == 0 || Mask.Matches(row.Name, regex))
                           && AgeFilter.Fits(age, row.Modified, now);
            if (hit) marked++;
            // With add, a mark is only ever put on, never taken off.
            row.Checked = add ? row.Checked || hit : hit;
        }
        UpdateStatus();
        FocusList();
        return marked;
    }

    public void UpdateSourceCaptions()
    {
        foreach (var (key, button) in _sourceButtons)
        {
            var meta = Sources.Get(key);
            var route = Sources.RouteName(key);
            button.Content = route.Length > 0 ? Lang.T(meta.Label) + " · " + route : Lang.T(meta.Label);
        }
    }

    public void Open(string key, string? path = null)
    {
        SourceKey = key;
        Path = path ?? Sources.Get(key).Root;
        MarkSource();
        Moved?.Invoke(this);
        Reload();
    }

    /// <summary>Read the current folder and show it, with the cursor on `select` when
    /// given. A new place goes into the back history, unless we travel along it.</summary>
    public async void Reload(string? select = null)
    {
        _reading?.Cancel();
        var cancel = _reading = new CancellationTokenSource();
        var key = SourceKey;
        var path = Path;
        // Showing a found set over this same place, a read would replace it, so the call stops
        // here. LeaveFound and ReloadNow clear the title first so that their reads go through. The
        // earlier read has already been canceled above.
        if (ShowingFound && key == _shownKey && path == _shownPath) return;
        _foundTitle = "";
        BuildCrumbs();
        _problem = "";
        if (key != _shownKey || path != _shownPath)
        {
            if (_quick.Length > 0 || QuickBox.IsVisible) { QuickBox.IsVisible = false; QuickBox.Text = ""; _quick = ""; }
            // History grows only on a real change of place, never while travelling. An empty shown
            // key means nothing was shown yet, so the first open leaves no back entry. A new move
            // clears the forward list.
            if (!_travelling && _shownKey.Length > 0)
            {
                _back.Add((_shownKey, _shownPath));
                // The back list holds at most 60 places; the oldest is dropped first.
                if (_back.Count > 60) _back.RemoveAt(0);
                _forward.Clear();
            }
        }
        bool remote = Sources.Get(key).IsRemote;
        // A new place empties the list at once. Rereading the same remote place keeps the rows on
        // screen and only says it is reading.
        if (key != _shownKey || path != _shownPath)
        {
            Show([], null);
            Status.Text = "читаю…";
        }
        else if (remote) Status.Text = "читаю…";
        _shownKey = key;
        _shownPath = path;

        Listing.Result result;
        try { result = await Listing.Read(key, path, Palette, cancel.Token); }
        catch (OperationCanceledException) { return; }
        catch (Exception ex) { result = new Listing.Result(null, ex.Message, false); }
        // A result is dropped when a newer read replaced this one or the panel moved on while
        // waiting. Only the latest place ever reaches the screen.
        if (cancel.IsCancellationRequested || key != SourceKey || path != Path) return;

        if (result.Rows == null)
        {
            if (result.TimedOut)
            {
                // A route that does not answer is remembered, the next read takes another.
                var route = Sources.RouteName(key);
                if (route.Length > 0)
                {
                    // The failure is recorded under source and route together, with the time.
                    Sources.RouteFail[key + "|" + route] = DateTime.Now;
                    Journal.Add(Lang.F("[окно] маршрут {0} молчит, дальше идём другим", route));
                }
                _problem = "нет ответа";
            }
            else _problem = "не открылось";
            Journal.TroubleOnce(result.Trouble);
            Show([], select);
            return;
        }
        Show(Listing.Sort(result.Rows, _sort, _desc), select);
        if (remote) Proven?.Invoke(this);
        ReadSpace(key, path, cancel.Token);
    }

    private void Show(List<FileRow> rows, string? select)
    {
        StopCounts();
        _listed = rows;
        _space = "";
        Display(select);
    }

    /// <summary>Put the listing through the quick filter onto the screen; the cursor
    /// stays on the named row, or on the row it was on.</summary>
    private void Display(string? select)
    {
        var keep = select ?? (List.SelectedItem as FileRow)?.Name;
        // With no filter, _rows is the very same list as _listed.
        _rows = _quick.Length > 0 ? _listed.Where(r => r.Name.Contains(_quick, StringComparison.OrdinalIgnoreCase)).ToList() : _listed;
        List.ItemsSource = _rows;
        if (_rows.Count > 0)
        {
            // A name that is gone, for instance one filtered out, gives -1, which clamps to the
            // first row.
            int at = keep == null ? 0 : Math.Max(0, _rows.FindIndex(r => r.Name == keep));
            List.SelectedIndex = at;
            List.ScrollIntoView(_rows[at], null);
        }
        UpdateStatus();
    }

    private void MarkSource()
    {
        foreach (var (key, button) in _sourceButtons)
            button.IsChecked = key == SourceKey;
    }

    /// <summary>The source buttons as a menu, opened under the source row.</summary>
    public void OpenSourceMenu()
    {
        var menu = new MenuFlyout { Placement = PlacementMode.BottomEdgeAlignedLeft };
        foreach (var (key, button) in _sourceButtons)
        {
            // Underscores Avalonia reads as access keys.
            var item = new MenuItem { Header = (button.Content as string ?? key).Replace("_", "__") };
            item.Click += (_, _) => { Open(key); FocusList(); };
            menu.Items.Add(item);
        }
        if (menu.Items.Count > 0) menu.ShowAt(SourceRow);
    }

    private async void ShowBytes()
    {
        if (List.SelectedItem is not FileRow row) return;
        // A negative size shows as 0 bytes.
        if (!row.IsDir) { Status.Text = DisplayBytes(Math.Max(0, row.Size), row); return; }

        var key = SourceKey;
        var path = Path;
        Status.Text = Lang.F("{0}: считаю…", row.Name);
        long? bytes = null;
        try { bytes = await Listing.FolderSize(key, Sources.Child(path, row.Name), CancellationToken.None); }
        catch { }
        // This count runs with no token, so a move cannot cancel it. Its answer is thrown away
        // instead when the place or the cursor row changed.
        if (key != SourceKey || path != Path || List.SelectedItem != row) return;
        Status.Text = bytes is { } b ? DisplayBytes(b, row) : Lang.F("{0}: не посчиталось", row.Name);
    }

    /// <summary>The exact byte count of a row, for the status bar.</summary>
    private static string DisplayBytes(long bytes, FileRow row)
        => row.Name + ": " + Lang.F("{0} байт", Format.Exact(bytes));

    private async void ReadSpace(string key, string path, CancellationToken cancel)
    {
        try
        {
            var space = await Listing.Space(key, path, cancel);
            if (cancel.IsCancellationRequested || key != SourceKey || path != Path) return;
            // Without a known total only the free space is shown.
            _space = space is { Free: >= 0 } s
                ? s.Total > 0
                    ? Lang.F("свободно {0} из {1}", Format.Short(s.Free), Format.Short(s.Total))
                    : Lang.F("свободно {0}", Format.Short(s.Free))
                : "";
            UpdateStatus();
        }
        catch { /* nothing measurable here */ }
    }

    private void UpdateStatus()
    {
        // A failed read says only what went wrong, no counts.
        if (_problem.Length > 0)
        {
            Status.Text = _problem;
            return;
        }
        var marked = _rows.Where(r => r.Checked).ToList();
        var bits = new List<string> { Lang.F("ОБЪЕКТОВ: {0}", _rows.Count) };
        // The title line of a collected set takes its own piece of the status bar.
        if (ShowingFound) bits.Insert(0, _foundTitle);
        if (marked.Count > 0)
        {
            // Negative byte values add nothing to the total.
            long total = marked.Sum(r => Math.Max(0, r.Bytes));
            bits.Add(Lang.F("ОТМЕЧЕНО: {0} · {1}", marked.Count,
                Format.ExactBytes ? Lang.F("{0} байт", Format.Exact(total)) : Format.Size(total)));
        }
        // While a count runs, the bar says so.
        if (_rows.Any(r => r.Counting)) bits.Add(Lang.T("считаю…"));
        if (_space.Length > 0) bits.Add(_space);
        Status.Text = string.Join("   ", bits);
    }

    /// <summary>The crumb line — buttons and chevrons in code, every press a navigation.</summary>
    private void BuildCrumbs()
    {
        Crumbs.Children.Clear();
        var chain = Sources.Crumbs(SourceKey, Path);
        for (int i = 0; i < chain.Count; i++)
        {
            if (i > 0)
            {
                var icon = Icons.Sign("chevron-right");
                icon.Margin = new Thickness(2, 0);
                icon.VerticalAlignment = VerticalAlignment.Center;
                icon.Opacity = 0.7;
                Crumbs.Children.Add(icon);
            }
            var (label, path) = chain[i];
            var crumb = new Button { Classes = { "crumb" }, Content = i == 0 ? Lang.T(label) : label }; // a folder name, not a source — stays as it is
            if (i == chain.Count - 1) crumb.Classes.Add("last");
            // Each crumb keeps its own path. The source stays the same, so the source buttons need
            // no update.
            crumb.Click += (_, _) => { Path = path; Moved?.Invoke(this); Reload(); };
            Crumbs.Children.Add(crumb);
        }
        // A remote path says where it really points.
        ToolTip.SetTip(Crumbs, Sources.RemotePath(SourceKey, Path));
        // Scroll the row to its end on every rebuild, inside the ScrollViewer.
        Dispatcher.UIThread.Post(() => CrumbScroll.ScrollToEnd(), DispatcherPriority.Background);
    }

    public void Up()
    {
        if (ShowingFound) { LeaveFound(); return; }   // up from the found set — the listing we came from
        var parent = Sources.Parent(SourceKey, Path);
        if (parent == null) return;

        // Going up, the cursor must stand on the folder we came out of, not at the
        // first row — remembered before overwriting Path.
        string here = Path.TrimEnd('/', '\\');
        // Both separators are looked for, since paths may use either. For "/home/a/docs/" the
        // trimmed path is "/home/a/docs", the cut falls at the last '/', and "docs" is the name. A
        // path with no separator is taken whole.
        int cut = Math.Max(here.LastIndexOf('/'), here.LastIndexOf('\\'));
        string came = cut >= 0 ? here.Substring(cut + 1) : here;

        Path = parent;
        Moved?.Invoke(this);
        Reload(came);
    }

    private void EnterCurrent()
    {
        if (List.SelectedItem is not FileRow row || !row.IsDir) return;
        Path = Sources.Child(Path, row.Name);
        Moved?.Invoke(this);
        Reload();
    }

    private void OnListKey(object? sender, KeyEventArgs e)
    {
        bool ctrl = e.KeyModifiers.HasFlag(KeyModifiers.Control);
        bool alt = e.KeyModifiers.HasFlag(KeyModifiers.Alt);
        switch (e.Key)
        {
            case Key.Back: Up(); e.Handled = true; break;
            case Key.Enter:
                if (ctrl) { TerminalAsked?.Invoke(this); e.Handled = true; }
                else { EnterCurrent(); e.Handled = true; }
                break;
            // Alt+Left/Right travel the history; plain Left/Right jump to the first and last row.
            case Key.Left when alt: GoBack(); e.Handled = true; break;
            case Key.Right when alt: GoForward(); e.Handled = true; break;
            case Key.Home:
            case Key.Left:
                if (_rows.Count > 0) { List.SelectedIndex = 0; List.ScrollIntoView(_rows[0], null); e.Handled = true; } break;
            case Key.End:
            case Key.Right:
                if (_rows.Count > 0) { List.SelectedIndex = _rows.Count - 1; List.ScrollIntoView(_rows[^1], null); e.Handled = true; } break;
            // Space marks, steps on and counts a folder; Shift+Space shows the exact size.
            case Key.Space:
                if (e.KeyModifiers.HasFlag(KeyModifiers.Shift)) ShowBytes(); else MarkAndStep(true);
                e.Handled = true; break;
            // Insert marks and steps on without counting.
            case Key.Insert: MarkAndStep(false); e.Handled = true; break;
            case Key.R when ctrl: ReloadNow(); e.Handled = true; break;
            case Key.A when ctrl:
                // If every row is already marked, all marks come off; otherwise all go on. An
                // empty list asks for true, which marks nothing.
                SetMarks(_rows.Count == 0 || !_rows.All(r => r.Checked)); e.Handled = true; break;
            case Key.Multiply:
                foreach (var r in _rows) r.Checked = !r.Checked;
                UpdateStatus(); e.Handled = true; break;
        }
    }

    /// <summary>Sorting by a column header — only those with a key; the arrow means
    /// the direction. The sort works over the listing already read, no new reads.</summary>
    private void OnSorting(object? sender, DataGridColumnEventArgs e)
    {
        // The event is always handled, so the grid never sorts by itself. Rows are ordered only by
        // Listing.Sort, which stays the basis for the quick filter.
        e.Handled = true;
        // Only columns with a key sort; the mark column has none.
        if (ColumnKeys[e.Column.DisplayIndex] is not { } key) return;
        // The same column flips the direction; a new column starts ascending.
        if (_sort == key) _desc = !_desc;
        else { _sort = key; _desc = false; }
        UpdateSortHeaders();
        _listed = Listing.Sort(_listed, _sort, _desc);
        Display(null);
    }

    private void UpdateSortHeaders()
    {
        // Bounded by both lengths, so a grid with more columns than titles is left alone past the
        // last title.
        for (int i = 0; i < List.Columns.Count && i < ColumnKeys.Length; i++)
            if (ColumnKeys[i] is { } key)
                List.Columns[i].Header = key == _sort ? Lang.T(ColumnTitles[i]) + (_desc ? " ▼" : " ▲") : Lang.T(ColumnTitles[i]);
    }
}
