/*
 * Builds and shows a modal first-start dialog that asks for a data folder, reports missing tools,
 * or does both, and returns the user's answer. Ask stacks the optional sections into one panel,
 * puts it in a fixed-width window, and binds the window's colours and font to dynamic theme
 * resources. Each folder choice is a radio button whose Tag holds the path, or `*` for the browse
 * row. The OK handler turns the checked Tag into a FirstStartAnswer; any other way of closing
 * leaves the answer null. Caption and Plain are small text-block factories used by these sections.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using DalmeVia.Core;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;

namespace DalmeVia.Views;

/// <summary>What the user chose on the first start.</summary>
/// <param name="Folder">The chosen data folder, or <c>*</c> to pick one in the browser;
/// null when no folder was asked.</param>
/// <param name="Download">The missing tools should be fetched now.</param>
public sealed record FirstStartAnswer(string? Folder, bool Download);

/// <summary>
/// One dialog for both questions of the first start: which data folder to use and
/// whether the missing tools should be downloaded.
/// </summary>
public static class FirstStartDialog
{
    /// <summary>
    /// Returns null unless OK is pressed. A null folders list skips the folder question. An empty
    /// list still shows that section, with only the browse row. An empty missing list skips the
    /// tools section.
    /// </summary>
    public static async Task<FirstStartAnswer?> Ask(Window owner,
        IReadOnlyList<string>? folders, IReadOnlyList<string> missing, string stops)
    {
        bool askFolder = folders != null;
        bool askTools = missing.Count > 0;
        var body = new StackPanel();
        body.Children.Add(new TextBlock
        {
            Text = Lang.T(askFolder ? "Первый запуск" : "Не хватает инструментов"),
            FontSize = 15,
            FontWeight = FontWeight.SemiBold,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 12),
        });

        var radios = new List<RadioButton>();
        if (askFolder)
        {
            body.Children.Add(Caption("ПАПКА ДАННЫХ"));
            body.Children.Add(Plain(Lang.T("В ней лежит всё, чем машина отличается от других: "
                + "адреса, ключи, отпечатки хостов, пароль роутера. Настройки окна остаются в самой программе.")));
            body.Children.Add(Plain(Lang.T("Зовётся она по машине: Briterel Backup Laptop, Briterel Backup Work. "
                + "Рядом их бывает несколько - дома, пока собираются папки для остальных машин.")));

            var rows = new StackPanel { Spacing = 8, Margin = new Thickness(0, 6, 0, 0) };
            void AddRow(string key, string label, string note)
            {
                var stack = new StackPanel();
                stack.Children.Add(new TextBlock { Text = label, FontWeight = FontWeight.SemiBold,
                    TextWrapping = TextWrapping.Wrap });
                stack.Children.Add(new TextBlock { Text = note, Classes = { "caption" },
                    TextWrapping = TextWrapping.Wrap });
                var radio = new RadioButton { Content = stack, GroupName = "folder", Tag = key,
                    IsChecked = folders!.Count == 1 && radios.Count == 0 };
                radios.Add(radio);
                rows.Children.Add(radio);
            }
            foreach (string f in folders!)
                AddRow(f, Path.GetFileName(f), f);
            // The browse row is always added last, after every listed folder. Only its label
            // changes when the list is empty.
            AddRow("*", Lang.T(folders.Count > 0 ? "УКАЗАТЬ ДРУГУЮ" : "УКАЗАТЬ ПАПКУ"),
                Lang.T("Выбрать папку в обзоре: она может лежать где угодно, не только рядом с программой."));
            body.Children.Add(rows);
        }

        if (askTools)
        {
            var heading = Caption("ИНСТРУМЕНТЫ");
            if (askFolder)
                heading.Margin = new Thickness(0, 18, 0, 6);
            body.Children.Add(heading);
            body.Children.Add(Plain(Lang.F("В папке программы нет: {0}.", string.Join(", ", missing))));
            // The bold warning appears only when the caller passes a non-empty list of tools the
            // program cannot run without.
            if (stops.Length > 0)
            {
                var warning = Plain(Lang.F("Без них программа НЕ работает: {0}.", stops));
                warning.FontWeight = FontWeight.SemiBold;
                // A resource binding, rather than a fixed brush, makes the colour follow theme
                // changes while the dialog is open.
                warning.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("Tangerine"));
                body.Children.Add(warning);
            }
            body.Children.Add(Plain(Lang.T("Кнопка ниже скачает их сейчас, около 100 МБ, в папку программы. "
                + "Позже то же делает SETTINGS → ОБНОВИТЬ.")));
        }

        var cancel = new Button { Content = Lang.T("ОТМЕНА"), MinWidth = 118, MinHeight = 30,
            Margin = new Thickness(0, 0, 9, 0), IsCancel = true };
        var ok = new Button { Content = Lang.T(askFolder && askTools ? "ВЫБРАТЬ И СКАЧАТЬ"
            : askTools ? "СКАЧАТЬ" : "ВЫБРАТЬ"), MinWidth = 118, MinHeight = 30,
            Margin = new Thickness(0), IsDefault = true, Classes = { "run" } };
        body.Children.Add(new StackPanel { Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 18, 0, 0),
            Children = { cancel, ok } });

        var dialog = new Window
        {
            Title = "DalmeVia",
            Width = 640,
            SizeToContent = SizeToContent.Height,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            CanResize = false,
            ShowInTaskbar = false,
            Content = new Border
            {
                Margin = new Thickness(10), Padding = new Thickness(18, 15), CornerRadius = new CornerRadius(8),
                BorderThickness = new Thickness(1), Child = body,
            },
        };
        dialog.Bind(Window.BackgroundProperty, new DynamicResourceExtension("AppBg"));
        dialog.Bind(Window.ForegroundProperty, new DynamicResourceExtension("TextMain"));
        dialog.Bind(Window.FontFamilyProperty, new DynamicResourceExtension("FontUi"));
        var frame = (Border)dialog.Content!;
        frame.Bind(Border.BackgroundProperty, new DynamicResourceExtension("PanelBg"));
        frame.Bind(Border.BorderBrushProperty, new DynamicResourceExtension("BorderSoft"));
        // OK is enabled when no folder is asked, or when any radio is checked.
        void UpdateOk() => ok.IsEnabled = !askFolder || radios.Exists(r => r.IsChecked == true);
        foreach (RadioButton radio in radios)
            radio.IsCheckedChanged += (_, _) => UpdateOk();
        // The initial call covers a row that was preselected before the handlers were attached,
        // because its check fired no change event.
        UpdateOk();
        cancel.Click += (_, _) => dialog.Close();
        FirstStartAnswer? result = null;
        ok.Click += (_, _) =>
        {
            string? folder = null;
            // The shared GroupName keeps at most one radio checked. When no folder is asked,
            // radios is empty and folder stays null.
            foreach (RadioButton radio in radios)
                if (radio.IsChecked == true) folder = radio.Tag as string;
            // Download simply mirrors askTools, because the dialog has no separate download
            // switch. Confirming the dialog while tools are missing means they should be fetched.
            result = new FirstStartAnswer(folder, askTools);
            dialog.Close();
        };

        // The cancel button, Escape through IsCancel, and the window's own close button all leave
        // result null.
        await dialog.ShowDialog(owner);
        // `await dialog.ShowDialog()` can resume right after PopActiveWindow - one
        // dispatcher cycle before the owner is searchable again, so a caller scanning
        // fresh windows would find neither the owner nor us.
        await System.Threading.Tasks.Task.Yield();
        return result;
    }

    /// <summary>
    /// Caption translates its text itself, so callers pass the untranslated key. Plain does not, so
    /// its callers translate first.
    /// </summary>
    internal static TextBlock Caption(string text)
        => new() { Text = Lang.T(text), Classes = { "caption" }, Margin = new Thickness(0, 0, 0, 6) };

    internal static TextBlock Plain(string text) =>
        new() { Text = text, Classes = { "plain" }, TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 4) };
}
