using System.Globalization;

namespace DalmeVia.Core;

/// <summary>Sizes as the panels show them.</summary>
public static class Format
{
    static readonly CultureInfo Ru = CultureInfo.GetCultureInfo("ru-RU");
    static readonly string[] Units = ["КБ", "МБ", "ГБ", "ТБ", "ПБ"];

    /// <summary>Sizes in exact bytes instead of units.</summary>
    public static bool ExactBytes { get; }

    /// <summary>Bytes with thousands apart: 1 234 567.</summary>
    public static string Exact(long bytes) => bytes.ToString("#,0", Ru);

    /// <summary>A size with one decimal in the fitting unit: 1 234,5 МБ.</summary>
    public static string Size(long bytes) => Scaled(bytes, "#,0.0");

    /// <summary>A size for a narrow place: 12,3 ГБ.</summary>
    public static string Short(long bytes) => Scaled(bytes, "0.#");

    static string Scaled(long bytes, string pattern)
    {
        if (bytes < 1024) return Lang.F("{0} Б", bytes);
        double value = bytes;
        int unit = -1;
        // Up to the unit whose value stays under 1024, or the largest one.
        while (value >= 1024 && unit < Units.Length - 1) { value /= 1024; unit++; }
        return value.ToString(pattern, Ru) + " " + Lang.T(Units[unit]);
    }
}
