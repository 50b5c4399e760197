using System;
using System.Globalization;

namespace Zenvorix.Helpers;

/// <summary>
/// Human-readable formatting of values (bytes, speeds, percentages, durations),
/// French-style: we round to the integer, a single decimal only where it counts.
/// </summary>
public static class Format
{
    /// <summary>
    /// Space between a number and its unit.
    /// </summary>
    private const char UnitSpace = ' ';

    /// <summary>
    /// Unit symbols for powers of 1024, in the UI language ("Ko", "Mo", "Go"
    /// in French, "KB", "MB", "GB" in English).
    /// </summary>
    private static readonly string[] Units = Loc.IsEnglish
        ? ["B", "KB", "MB", "GB", "TB", "PB"]
        : ["o", "Ko", "Mo", "Go", "To", "Po"];

    /// <summary>Culture used for date rendering (auto-adapts to the UI language).</summary>
    private static readonly CultureInfo DateCulture = Loc.IsEnglish
        ? CultureInfo.GetCultureInfo("en-US")
        : CultureInfo.CurrentCulture;

    /// <summary>Size in the largest fitting unit. Example: 450 → "450 o"; 5520 → "5,4 Ko".</summary>
    public static string Bytes(double bytes, int decimals = 1)
    {
        // Negative sizes are shown as zero rather than with a sign.
        if (bytes < 0)
        {
            bytes = 0;
        }

        var unit = 0;
        // Stops at the last unit, so a size beyond the petabyte range stays in that unit with a
        // large number instead of indexing past the array.
        while (bytes >= 1024 && unit < Units.Length - 1)
        {
            // Example: 5520 / 1024 = 5.39, one step, so unit 1 and "5,4 Ko".
            bytes /= 1024;
            unit++;
        }

        // No decimals on the smallest unit ("450 o").
        var digits = unit == 0 ? 0 : decimals;
        // "N" adds group separators, so 1023 bytes reads "1 023 o" in French.
        return bytes.ToString("N" + digits, CultureInfo.CurrentCulture) + ' ' + Units[unit];
    }

    /// <summary>Bytes per second, compact format: "512 o/s", "5,4 Ko/s".</summary>
    public static string Speed(double bytesPerSecond) => Bytes(bytesPerSecond) + "/s";

    /// <summary>Whole percentage: "42 %".</summary>
    public static string Percent(double value) =>
        Math.Round(value).ToString("0", CultureInfo.CurrentCulture) + " %";

    /// <summary>
    /// Percentage with a decimal below 10 ("8,3 %", "100 %").
    /// </summary>
    public static string PercentPrecise(double value) =>
        value.ToString(value < 10 ? "0.0" : "0", CultureInfo.CurrentCulture) + " %";

    /// <summary>Uptime: "2 j 5 h 03 min", "5 h 03 min", "13 min".</summary>
    public static string Duration(TimeSpan span)
    {
        // Only the day unit differs between languages; "h" and "min" are shared.
        var dayUnit = Loc.IsEnglish ? "d" : "j"; // English: "d" for "day/days"
        // TotalDays gives the whole day count; Hours (0-23) is the remainder, so both parts stay
        // consistent.
        if (span.TotalDays >= 1)
        {
            return $"{(int)span.TotalDays}{UnitSpace}{dayUnit} {span.Hours}{UnitSpace}h {span.Minutes:00}{UnitSpace}min";
        }

        // Under one day, Hours equals the whole hour count.
        if (span.TotalHours >= 1)
        {
            return $"{span.Hours}{UnitSpace}h {span.Minutes:00}{UnitSpace}min";
        }

        // Under one hour, seconds are dropped, so 0 to 59 seconds gives "0 min".
        return $"{span.Minutes}{UnitSpace}min";
    }

    /// <summary>Long date: "1 mars 2026".</summary>
    public static string Date(DateTime? date) =>
        date is { } d
            ? d.ToString(Loc.IsEnglish ? "MMMM d, yyyy" : "d MMMM yyyy", DateCulture)
            : "—";

    /// <summary>Date and time: "30 août 2025 à 12:34" ("August 30, 2025 at 12:34").</summary>
    public static string DateAndTime(DateTime? date) =>
        date is { } d
            ? d.ToString(
                Loc.IsEnglish ? "MMMM d, yyyy 'at' HH:mm" : "d MMMM yyyy 'à' HH:mm",
                DateCulture)
            : "—";

    /// <summary>Frequency: "3600 MHz", "4,20 GHz".</summary>
    public static string Frequency(double mhz) =>
        mhz >= 1000
            ? (mhz / 1000).ToString("0.00", CultureInfo.CurrentCulture) + " GHz"
            : mhz.ToString("0", CultureInfo.CurrentCulture) + " MHz";

    /// <summary>Text or "—" if the value is empty.</summary>
    public static string OrDash(string? value) =>
        string.IsNullOrWhiteSpace(value) ? "—" : value.Trim();
}
