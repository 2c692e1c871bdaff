/*
 * Small formatters turn dates and minutes-of-day into text and parse typed times
 * back into minutes.
 */
using System;

namespace WeekDesk;

static partial class Ui {
    /// <summary>
    /// Invariant culture keeps yyyy-MM-dd independent of the user's calendar and digit settings.
    /// </summary>
    internal static string Iso(DateTime date) => date.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
    /// <summary>
    /// Minutes since midnight to hh:mm, e.g. 545 gives 09:05 and 1440 gives 24:00.
    /// </summary>
    internal static string Time(int minutes) => $"{minutes / 60:00}:{minutes % 60:00}";
    internal static string Range(int start, int end) => Time(start) + " – " + Time(end);
    /// <summary>
    /// Needs exactly one colon, ASCII or full-width, between two integers, so "9：05" yields 545.
    /// Hours 0–24 and minutes 0–59 pass, with 24:00 (1440) as the only hour-24 value; on rejection
    /// minutes stays 0 and the result is false.
    /// </summary>
    internal static bool ReadTime(string value, out int minutes) { minutes = 0; var parts = value.Trim().Replace('：', ':').Split(':'); if (parts.Length != 2 || !int.TryParse(parts[0], out var h) || !int.TryParse(parts[1], out var m)) return false; if (h < 0 || h > 24 || m < 0 || m > 59 || (h == 24 && m > 0)) return false; minutes = h * 60 + m; return true; }
}
