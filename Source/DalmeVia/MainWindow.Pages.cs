/*
 * Builds the SETTINGS and ABOUT pages that cover the panels inside SettingsHost. Toolbar toggles,
 * a close button and Escape all route through ShowPage, which records the page and rebuilds
 * SettingsBody from scratch on every open. FillSettings lays out its sections through small
 * helpers that append controls to whichever column Open last selected. Controls that later code
 * must update, such as the folder line and one row per tool, are kept in fields that ShowPage
 * resets on each rebuild. Every setting a control changes is saved right away.
 */
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using DalmeVia.Core;
using DalmeVia.Views;

namespace DalmeVia;

/// <summary>The SETTINGS and ABOUT pages, shown in SettingsHost over the panels.</summary>
public partial class MainWindow
{
    /// <summary>The data folder's line on the SETTINGS page, followed when a folder is chosen.</summary>
    TextBlock? _folderText;

    /// <summary>
    /// Runs once at wiring time; it also sets the button row and starts a quiet update check
    /// without waiting for any page to open.
    /// </summary>
    partial void WirePages()
    {
        // Clicking the toggle of the page already shown closes it, so each toolbar button works as
        // an on/off switch.
        SettingsButton.Click += (_, _) => ShowPage(_page == Logic.Settings ? Logic.None : Logic.Settings);
        AboutButton.Click += (_, _) => ShowPage(_page == Logic.About ? Logic.None : Logic.About);
        SettingsClose.Click += (_, _) => ShowPage(Logic.None);
        // Tunnel routing lets the window see Escape before a focused child does; it is consumed
        // only while a page is open, so Escape still reaches other handlers when the panels are
        // showing.
        AddHandler(KeyDownEvent, (_, e) =>
        {
            if (e.Key != Key.Escape || !_settingsOpen) return;
            ShowPage(Logic.None);
            e.Handled = true;
        }, Avalonia.Interactivity.RoutingStrategies.Tunnel);
        ApplyButtonRow();
        CheckUpdatesQuietly();
    }

    /// <summary>Open a page over the panels, or close it with Logic.None.</summary>
    void ShowPage(string page)
    {
        _page = page;
        _settingsOpen = page != Logic.None;
        SettingsHost.IsVisible = _settingsOpen;
        SettingsButton.IsChecked = page == Logic.Settings;
        AboutButton.IsChecked = page == Logic.About;
        // The fill below rebuilds every control, so references to the old folder line and tool
        // rows are dropped first; otherwise later updates would go to discarded controls.
        _folderText = null;
        _toolRows.Clear();
        if (page == Logic.Settings) FillSettings();
        else if (page == Logic.About) FillAbout();
        else SettingsBody.Children.Clear();
    }

    string FolderText() => DataRoot.Chosen ? DataRoot.Path_ : Lang.T("не выбрана");

    /// <summary>Раздел SETTINGS: папка данных, инструменты и версии, редактор F4, вид.</summary>
    void FillSettings()
    {
        // Setting _into to null sends the heading to SettingsBody itself, above the two columns,
        // rather than into a column left over from the last build.
        SettingsBody.Children.Clear();
        _into = null;
        Add(new TextBlock { Text = "SETTINGS", FontWeight = FontWeight.SemiBold, FontSize = 16, Margin = new(0, 0, 0, 8) });
        var (left, right) = Columns();

        Open(left, "ПАПКА ДАННЫХ");
        Note("Ключи, адреса, конфиги и зеркала этой машины лежат в папке данных, а не в программе.");
        _folderText = Pair("Папка", FolderText(), 150);
        Row(Action("ВЫБРАТЬ", "Выбрать другую папку данных: папки рядом с программой или любую.", ChooseDataFolder),
            Action("ОТКРЫТЬ", "Открыть папку данных в проводнике.", () => { if (NeedData()) Shell(DataRoot.Path_); }));

        Open(left, "ИНСТРУМЕНТЫ И ВЕРСИИ");
        // Each tool gets a dot, its name and a value that shows "…" until the version check fills
        // it; the columns are 18 and 150 pixels, and the value takes the rest.
        foreach (var (id, name) in Updates.Known)
        {
            var dot = new Ellipse { Width = 8, Height = 8, Fill = App.Ink("DotIdle"), VerticalAlignment = VerticalAlignment.Center };
            var value = new TextBlock { Inlines = new InlineCollection { new Run("…") }, Classes = { "plain" } };
            var line = new Grid { ColumnDefinitions = new("18,150,*"), Background = Brushes.Transparent };
            var label = new TextBlock { Text = name };
            Grid.SetColumn(label, 1);
            Grid.SetColumn(value, 2);
            line.Children.Add(dot);
            line.Children.Add(label);
            line.Children.Add(value);
            // Registered rows are what the version check fills in through _toolRows; a row shown
            // but not added here would keep its placeholder.
            _toolRows.Add(new ToolRow { Id = id, Name = name, Value = value, Dot = dot, Row = line });
            Add(line);
        }
        Row(Action("ПРОВЕРИТЬ", "Спросить источники о свежих версиях сейчас, не дожидаясь кэша; итог - в журнал.", () => CheckVersions(true, true)),
            Action("ОБНОВИТЬ", "Скачать свежие версии инструментов в Tools сценарием Update-Tools.ps1; ход и итог - в журнале.", UpdateTools));

        Open(right, "РЕДАКТОР F4");
        Note("В чём F4 открывает файл под курсором.");
        var own = new TextBox { Text = _settings.EditorPath, PlaceholderText = Lang.T("путь к своему редактору"), Margin = new(0, 4, 0, 0) };
        // Every keystroke is saved, so the path on disk always matches the box.
        own.TextChanged += (_, _) => { _settings.EditorPath = own.Text ?? ""; _settings.Save(); };
        var editors = new List<ToggleButton>();
        foreach (var (key, caption, tip) in new[]
        {
            ("edit", "Microsoft Edit", "Консольный редактор Microsoft Edit."),
            ("micro", "micro", "Консольный редактор micro."),
            ("notepad", "Блокнот", "Блокнот Windows."),
            ("own", "СВОЙ", "Свой редактор: путь к нему - в поле ниже."),
        })
        {
            var toggle = new ToggleButton { Content = caption, Classes = { "switch" }, IsChecked = _settings.Editor == key };
            ToolTip.SetTip(toggle, Lang.T(tip));
            toggle.Click += (_, _) =>
            {
                // The four toggles act as one choice: a click unchecks all the others. The closure
                // reads the editors list when clicked, by which time all four have been added.
                foreach (var item in editors) item.IsChecked = item == toggle;
                _settings.Editor = key;
                _settings.Save();
            };
            editors.Add(toggle);
        }
        Row(editors.ToArray());
        Add(own);

        Open(right, "ВИД");
        var hints = new ToggleButton { Content = "ПОДПИСИ ПОД КНОПКАМИ", Classes = { "switch" }, IsChecked = !_settings.HideHints };
        ToolTip.SetTip(hints, Lang.T("Показывать мелкие подписи под кнопками действий внизу окна."));
        hints.Click += (_, _) =>
        {
            // The switch reads as "show hints", so its state is stored inverted as HideHints, and
            // the button row is redrawn at once.
            _settings.HideHints = hints.IsChecked != true;
            _settings.Save();
            ApplyButtonRow();
        };
        Row(hints);
        Lang.Walk(SettingsHost);
        // _page is already Settings here, because ShowPage sets it before filling, so this takes
        // the row-by-row check.
        RefreshVersions();
    }

    /// <summary>
    /// Controls go into the column chosen by the last Open, or into SettingsBody when none has been
    /// chosen.
    /// </summary>
    void Add(Control control) => (_into ?? SettingsBody).Children.Add(control);

    /// <summary>Put what follows into the column, under a section head.</summary>
    void Open(Panel column, string title)
    {
        // The column is switched before the heading is added, so the heading becomes the first
        // item of its own section.
        _into = column;
        Add(new TextBlock { Text = title, Classes = { "caption" }, Margin = new(0, 8, 0, 0) });
    }

    void Note(string text) => Add(new TextBlock { Text = text, Classes = { "note" }, TextWrapping = TextWrapping.Wrap });

    /// <summary>A label and its value on one line; the value's block is handed back.</summary>
    TextBlock Pair(string label, string value, int labelWidth)
    {
        // The label width becomes a pixel column ahead of a star column; 150 gives "150,*".
        var line = new Grid { ColumnDefinitions = new($"{labelWidth},*") };
        var shown = new TextBlock { Text = value, Classes = { "plain" }, TextWrapping = TextWrapping.Wrap };
        Grid.SetColumn(shown, 1);
        line.Children.Add(new TextBlock { Text = label, [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("TextMuted") });
        line.Children.Add(shown);
        Add(line);
        return shown;
    }

    void Row(params Control[] items)
    {
        var row = new FlowRow { LineSpacing = 6 };
        foreach (var item in items)
        {
            // Any margin the caller set on an item is replaced, to keep a uniform 6-pixel gap
            // after each item.
            item.Margin = new(0, 0, 6, 0);
            row.Children.Add(item);
        }
        Add(row);
    }

    /// <summary>A button that does one thing, saying what in its tooltip.</summary>
    Control Action(string caption, string tip, System.Action onClick)
    {
        var button = new Button { Content = caption, Classes = { "small" } };
        ToolTip.SetTip(button, Lang.T(tip));
        button.Click += (_, _) => onClick();
        return button;
    }

    /// <summary>Versions again: on the open SETTINGS page row by row, else only the gear's dot.</summary>
    void RefreshVersions()
    {
        if (_page == Logic.Settings) CheckVersions(false, false);
        else CheckUpdatesQuietly();
    }
}
