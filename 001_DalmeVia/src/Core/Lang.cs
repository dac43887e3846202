using System.Globalization;
using Avalonia.Controls;

namespace DalmeVia.Core;

/// <summary>
/// The window's language. Texts are written in Russian; another language looks them up in a table
/// in config beside the program.
/// </summary>
public static class Lang
{
    public static string Code => Settings.Current.Language;

    public static string T(string text) => text;

    public static string F(string format, params object?[] args) =>
        string.Format(CultureInfo.CurrentCulture, T(format), args);

    public static void Walk(Control root) { }

    public static void Follow(TextBlock block) { }
}
