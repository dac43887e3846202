/*
 * Wires the search window and the mask-marking flyout into the main window. WireSearch binds the
 * buttons and hot keys, and sets Esc to leave a found set. OpenSearch keeps one SearchWindow whose
 * GoTo and Feed events drive the active panel. The flyout content is built once, and the mask line
 * is its centre: chips, age switches and saved sets all edit that text or _age, and MaskSync
 * repaints the switches after. KeepSet writes the sets back to the settings, and MarkByMasks
 * applies the line to the active panel and journals the count.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using DalmeVia.Core;
using DalmeVia.Views;

namespace DalmeVia;

/// <summary>Search and marking by masks.</summary>
public partial class MainWindow
{
    /// <summary>
    /// The age choices in display order; PaintSets finds a set's caption here by its age, and Off
    /// adds no suffix to a set's name.
    /// </summary>
    static readonly (AgeLimit Age, string Caption)[] MaskAges =
        [(AgeLimit.Off, "КОГДА УГОДНО"), (AgeLimit.Hour, "ЗА ЧАС"), (AgeLimit.Day, "ЗА СУТКИ"), (AgeLimit.Week, "ЗА НЕДЕЛЮ")];

    partial void WireSearch()
    {
        MidSearch.Click += (_, _) => OpenSearch();
        // OnKey looks keys up by the exact key and modifiers, so both Ctrl+F and Alt+F7 reach the
        // same OpenSearch.
        _hotKeys[(Key.F, KeyModifiers.Control)] = OpenSearch;
        _hotKeys[(Key.F7, KeyModifiers.Alt)] = OpenSearch;
        // Esc in a panel showing a found set goes back to the folder under it.
        foreach (var panel in Panels)
            panel.ListArea.AddHandler(KeyDownEvent, (_, e) =>
            {
                // The handler is added as Tunnel, so it runs before the list's own keys; when the
                // panel is not showing a found set, Esc passes through untouched.
                if (e.Key != Key.Escape || !panel.ShowingFound) return;
                panel.LeaveFound();
                panel.FocusList();
                e.Handled = true;
            }, RoutingStrategies.Tunnel);
        // The sets list comes from the settings; KeepSet edits it and assigns it back before
        // saving.
        _savedSets = _settings.MaskSets;
        FlyoutBase.SetAttachedFlyout(MidMask, _maskFlyout);
        MidMask.Click += (_, _) => OpenMasks();
    }

    /// <summary>The one search window; it searches where the active panel stands.</summary>
    void OpenSearch()
    {
        // A second call only brings the existing window forward; Closed clears _search so the next
        // call builds a new one.
        if (_search != null) { _search.Activate(); return; }
        // Place is a delegate, so the search reads the active panel's source and path when it
        // runs, not when the window opened.
        _search = new SearchWindow(Icon, _settings) { Place = () => (Active.SourceKey, Active.Path) };
        _search.GoTo += (key, path, file) =>
        {
            // Rel may use either separator. For example, Rel "docs/a/b.txt" gives cut 6, so the
            // panel goes to Child(path, "docs/a") and selects the name; "b.txt" gives -1 and stays
            // in path.
            int cut = file.Rel.LastIndexOfAny(['/', '\\']);
            Active.Go(key, cut < 0 ? path : Sources.Child(path, file.Rel[..cut]), file.Name);
        };
        _search.Feed += (key, path, title, files) => Active.ShowFound(key, path, title, files);
        _search.Closed += (_, _) => _search = null;
        _search.Show(this);
        // Activated follows the panel too, but not every desktop activates a new window at once.
        _search.FollowPanel();
    }

    void OpenMasks()
    {
        // Built on first use and reused; the text is reset to the line last used for marking, so
        // text typed without marking is dropped.
        _maskWindow ??= MaskWindow();
        _maskFlyout.Content = _maskWindow;
        _maskBox!.Text = _maskText ?? "";
        PaintSets();
        FlyoutBase.ShowAttachedFlyout(MidMask);
        _maskBox.Focus();
        _maskBox.SelectAll();
    }

    Control MaskWindow()
    {
        static TextBlock Caption(string text) => new()
            { Text = Lang.T(text), Classes = { "caption" }, Width = 96, Margin = new(0, 6, 8, 0) };
        _maskBox = new TextBox { PlaceholderText = Lang.T("*.docx, pdf, 2026-*") };
        // Enter works like ОТМЕТИТЬ: earlier marks are cleared.
        _maskBox.KeyDown += (_, e) => { if (e.Key == Key.Enter) { MarkByMasks(false); e.Handled = true; } };
        _maskBox.TextChanged += (_, _) => MaskSync();
        var ages = new FlowRow { LineSpacing = 4, Children = { Caption("ИЗМЕНЕНЫ") } };
        foreach (var (age, caption) in MaskAges)
        {
            var toggle = new ToggleButton { Classes = { "switch" }, Content = Lang.T(caption), Tag = age };
            // _age holds one value, and MaskSync then checks only the matching switch, so these
            // toggles act as a radio group.
            toggle.Click += (_, _) => { _age = age; MaskSync(); };
            ages.Children.Add(toggle);
        }
        // A group's chip puts its masks into the line, or takes them out when all are there.
        _maskChips = new StackPanel { Spacing = 4 };
        foreach (var family in MaskGroups.Families)
        {
            var row = new FlowRow { LineSpacing = 4, Children = { Caption(family.ShortTitle.ToUpperInvariant()) } };
            foreach (var group in family.Groups)
            {
                // The Tag holds the group's masks; MaskSync tells chips from age switches by the
                // Tag's type.
                var chip = new ToggleButton { Classes = { "switch" }, Content = group.Title, Tag = group.Masks };
                ToolTip.SetTip(chip, string.Join(", ", group.Masks));
                chip.Click += (_, _) =>
                {
                    var masks = MaskList();
                    // Matching ignores case. With "*.DOCX, pdf" and a group of *.docx and *.doc,
                    // only *.doc is added; a second click removes both and leaves "pdf".
                    if (group.Masks.All(m => masks.Contains(m, StringComparer.OrdinalIgnoreCase)))
                        masks.RemoveAll(m => group.Masks.Contains(m, StringComparer.OrdinalIgnoreCase));
                    else masks.AddRange(group.Masks.Where(m => !masks.Contains(m, StringComparer.OrdinalIgnoreCase)));
                    _maskBox.Text = string.Join(", ", masks);
                };
                row.Children.Add(chip);
            }
            _maskChips.Children.Add(row);
        }
        _maskSets = new FlowRow { LineSpacing = 4 };
        var save = new Button { Classes = { "small" }, Content = Lang.T("СОХРАНИТЬ НАБОР") };
        ToolTip.SetTip(save, Lang.T("Запомнить маски и время изменения как набор."));
        save.Click += (_, _) => KeepSet(true);
        _maskDrop = new Button { Classes = { "small" }, Content = Lang.T("УБРАТЬ НАБОР") };
        _maskDrop.Click += (_, _) => KeepSet(false);
        var mark = new Button { Classes = { "run" }, Content = Lang.T("ОТМЕТИТЬ") };
        ToolTip.SetTip(mark, Lang.T("Отметить подходящие строки, прежние отметки снять (Enter)."));
        mark.Click += (_, _) => MarkByMasks(false);
        var add = new Button { Content = Lang.T("ДОБАВИТЬ К ОТМЕТКАМ") };
        ToolTip.SetTip(add, Lang.T("Отметить подходящие строки, прежние отметки оставить."));
        add.Click += (_, _) => MarkByMasks(true);
        return new StackPanel
        {
            Spacing = 8, Width = 420,
            Children =
            {
                new TextBlock { Text = Lang.T("Маски через запятую: *.docx, pdf, 2026-*"), Classes = { "note" } },
                _maskBox, ages, _maskChips,
                new DockPanel { Children = { Caption("НАБОРЫ"), _maskSets } },
                new FlowRow { LineSpacing = 4, Children = { save, _maskDrop } },
                new FlowRow { LineSpacing = 4, Children = { add, mark } },
            },
        };
    }

    /// <summary>
    /// Splits on commas, trims, and drops empty parts: " *.pdf, ,x " gives *.pdf and x; a missing
    /// box gives an empty list.
    /// </summary>
    List<string> MaskList() =>
        (_maskBox?.Text ?? "").Split(',').Select(m => m.Trim()).Where(m => m.Length > 0).ToList();

    /// <summary>Switches follow the line and the age; УБРАТЬ only for a saved set.</summary>
    void MaskSync()
    {
        if (_maskWindow == null) return;
        var masks = MaskList();
        foreach (var toggle in _maskWindow.GetLogicalDescendants().OfType<ToggleButton>())
            toggle.IsChecked = toggle.Tag is AgeLimit age ? age == _age
                : toggle.Tag is List<string> group && group.All(m => masks.Contains(m, StringComparer.OrdinalIgnoreCase));
        // Compares the joined text, which depends on order and case, so the line "b, a" does not
        // find a set saved as "a, b".
        _maskDrop!.IsEnabled = _savedSets.Any(set => set.Masks == string.Join(", ", masks));
    }

    void PaintSets()
    {
        _maskSets!.Children.Clear();
        foreach (var set in _savedSets)
        {
            // When nothing matches, FirstOrDefault returns a default tuple whose Caption is null,
            // so Off sets show only their name.
            var age = MaskAges.FirstOrDefault(a => a.Age == set.Age && set.Age != AgeLimit.Off).Caption;
            var button = new Button { Classes = { "small" }, Content = age == null ? set.Name : set.Name + " · " + Lang.T(age) };
            // The explicit MaskSync covers a set whose masks equal the current line, where the
            // text does not change and TextChanged does not fire.
            button.Click += (_, _) => { _age = set.Age; _maskBox!.Text = set.Masks; MaskSync(); };
            _maskSets.Children.Add(button);
        }
        MaskSync();
    }

    /// <summary>Save the line and age as a set, or take the set of this line away; kept in the settings.</summary>
    void KeepSet(bool keep)
    {
        var masks = string.Join(", ", MaskList());
        // An empty line neither saves nor removes a set.
        if (masks.Length == 0) return;
        // Removing sets with the same line first keeps at most one set per line; saving again
        // replaces its age.
        _savedSets.RemoveAll(set => set.Masks == masks);
        if (keep) _savedSets.Add(new MaskSet { Name = masks, Masks = masks, Age = _age });
        _settings.MaskSets = _savedSets;
        _settings.Save();
        PaintSets();
    }

    void MarkByMasks(bool add)
    {
        var masks = MaskList();
        _maskText = _maskBox?.Text ?? "";
        // With add false, earlier marks are cleared; the returned count goes to the journal.
        int marked = Active.ApplyMasks(masks, _age, add);
        _maskFlyout.Hide();
        Journal.Add(Lang.F("[маски] {0}: отмечено {1}", masks.Count > 0 ? string.Join(", ", masks) : Lang.T("без масок"), marked));
    }
}
