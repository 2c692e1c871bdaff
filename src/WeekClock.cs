/*
 * Works out the start and end minute of each numbered period from bell times printed in the source
 * and from course entries, then writes filled-in or estimated times back into the courses. Resolve
 * merges printed rows with exact course times, derives a typical lesson length and break,
 * completes half-known rows and estimates missing periods between known ones. Prepare runs it once
 * per week, rewrites course times and stores the result in week.Times. Rows turns those times and
 * the course spans into contiguous grid rows, falling back to the Schedule rows, and Description,
 * Tip and LastRow read that row list.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace WeekDesk
{
    internal static class WeekClock
    {
        /// <summary>
        /// Returns the most frequent value, breaking ties by closeness to fallback, and returns
        /// fallback when values is empty. For example, {45,45,40,40} with fallback 42 gives 40,
        /// because |40-42| is smaller than |45-42|.
        /// </summary>
        static int Common(IEnumerable<int> values, int fallback)
        {
            var group = values.GroupBy(x => x).OrderByDescending(g => g.Count()).ThenBy(g => Math.Abs(g.Key - fallback)).FirstOrDefault();
            return group == null ? fallback : group.Key;
        }

        /// <summary>
        /// Negative minutes mean unknown, so any row with a missing edge fails; a valid row is
        /// non-empty and ends within one day's 1440 minutes.
        /// </summary>
        static bool Valid(PeriodTime time)
        {
            return time.Start >= 0 && time.Start < time.End && time.End <= 1440;
        }

        /// <summary>
        /// Measures from each row to the next, but only when the numbers run on or the earlier
        /// number is zero or less. With starts set it measures start to start, otherwise end to
        /// start. Rows 8:00–8:45 and 8:55 give 55 and 10 respectively.
        /// </summary>
        static List<int> Differences(List<PeriodTime> times, bool starts)
        {
            var result = new List<int>();
            for (int i = 1; i < times.Count; i++)
                if (times[i - 1].Number <= 0 || times[i].Number == times[i - 1].Number + 1)
                {
                    var previous = starts ? times[i - 1].Start : times[i - 1].End;
                    if (previous >= 0 && times[i].Start > previous) result.Add(times[i].Start - previous);
                }
            return result;
        }

        static int TypicalLength(List<PeriodTime> times, int fallback)
        {
            // The most common start-to-start step of 25–130 minutes hints at the length: 50 maps
            // to 45, and any other step assumes a 10-minute break, so a step of 55 also gives 45.
            var gaps = Differences(times, true).Where(n => n >= 25 && n <= 130);
            var rhythm = Common(gaps, 0);
            if (rhythm == 50) fallback = 45;
            else if (rhythm != 0) fallback = rhythm - 10;
            // The fallback only decides when no row has a valid duration of 15–180 minutes, or
            // when it breaks a tie.
            return Common(times.Where(Valid).Select(t => t.Duration).Where(n => n >= 15 && n <= 180), fallback);
        }

        /// <summary>
        /// Derives the missing edge from the known one. A row with neither edge known is still
        /// flagged Estimated but stays invalid, so later Valid filters drop it.
        /// </summary>
        static void Complete(PeriodTime row, int minutes)
        {
            if (row.Start >= 0 && row.End >= 0) return;
            if (row.Start >= 0) row.End = row.Start + minutes;
            else if (row.End >= 0) row.Start = row.End - minutes;
            row.Estimated = true;
        }

        static List<PeriodTime> Resolve(List<CourseEntry> entries, List<PeriodTime> printed)
        {
            // Sorted by period number, so Values, First and Last follow period order. The first
            // valid printed row for a number wins, and a later duplicate replaces it only while
            // the stored row is invalid.
            var table = new SortedDictionary<int, PeriodTime>();
            var zero = new List<PeriodTime>();
            foreach (var row in printed)
                if (row.Number == 0) zero.Add(row.Copy());
                else if (!table.ContainsKey(row.Number) || !Valid(table[row.Number])) table[row.Number] = row.Copy();

            var courses = entries.Where(c => c.FirstPeriod > 0 && c.LastPeriod <= 30).ToList();
            var exact = courses.Where(c => c.Start >= 0 && (!c.InferredStart || !c.InferredEnd)).ToList();
            // Course times seed the table only when no period-0 rows were printed. They fill only
            // empty edges, so printed times take priority.
            if (zero.Count == 0)
                foreach (var item in exact)
                {
                    PeriodTime first, last;
                    if (!table.TryGetValue(item.FirstPeriod, out first)) table[item.FirstPeriod] = first = new PeriodTime { Number = item.FirstPeriod };
                    if (!table.TryGetValue(item.LastPeriod, out last)) table[item.LastPeriod] = last = new PeriodTime { Number = item.LastPeriod };
                    if (!item.InferredStart && first.Start < 0) first.Start = item.Start;
                    if (!item.InferredEnd && last.End < 0) last.End = item.End;
                }

            var rows = table.Values.ToList();
            var durations = rows.Where(Valid).Select(t => t.Duration).Where(n => n >= 15 && n <= 120).ToList();
            var gaps = Differences(rows, false).Where(n => n <= 30).ToList();
            // Each fully explicit multi-period course gives its period count and total minutes.
            // Count-1 is never zero here, so the divisions below are defined.
            var scale = exact.Where(c => !c.InferredStart && !c.InferredEnd && c.LastPeriod > c.FirstPeriod)
                .Select(c => new { Count = c.LastPeriod - c.FirstPeriod + 1, Minutes = c.End - c.Start }).ToList();
            var duration = TypicalLength(rows, 45);
            // With no complete row, the length comes from the course spans. A 3-period 155-minute
            // span leaves 20 minutes over 135, within 10..20, so it gives 45. A 2-period 90-minute
            // span leaves 0, so with a 10-minute gap it gives round((90-10)/2)=40.
            if (durations.Count == 0 && scale.Count > 0)
            {
                var gap = Common(gaps.Where(g => g <= 15), 10);
                var candidates = new List<int>();
                foreach (var item in scale)
                {
                    var remainder = item.Minutes - 45 * item.Count;
                    var length = remainder >= 5 * (item.Count - 1) && remainder <= 10 * (item.Count - 1)
                        ? 45 : (int)Math.Round((double)(item.Minutes - gap * (item.Count - 1)) / item.Count);
                    if (length >= 20 && length <= 90) candidates.Add(length);
                }
                duration = Common(candidates, duration);
            }

            // Adds the break implied by each span when it divides evenly. A length of 45 with a
            // 3-period span of 155 minutes leaves 20, which gives 10 per break.
            foreach (var item in scale)
            {
                var remainder = item.Minutes - duration * item.Count;
                if (remainder >= 0 && remainder <= 30 * (item.Count - 1) && remainder % (item.Count - 1) == 0)
                    gaps.Add(remainder / (item.Count - 1));
            }
            // Falls back to start-to-start steps minus the length, within 0–30, and then to 10
            // minutes.
            var fallbackGap = Common(gaps, Common(Differences(rows, true).Select(n => n - duration).Where(n => n >= 0 && n <= 30), 10));
            // The rows are the same objects held in table, so completing them also updates table.
            foreach (var row in rows) Complete(row, duration);

            // table is non-empty here because rows has a valid entry. DefaultIfEmpty keeps Min and
            // Max from throwing when there are no courses.
            if (zero.Count == 0 && rows.Any(Valid))
            {
                var first = Math.Min(table.Keys.First(), courses.Select(c => c.FirstPeriod).DefaultIfEmpty(30).Min());
                var last = Math.Max(table.Keys.Last(), courses.Select(c => c.LastPeriod).DefaultIfEmpty(0).Max());
                for (int n = first; n <= last; n++)
                {
                    if (table.ContainsKey(n) && Valid(table[n])) continue;
                    // before searches the live table, so periods estimated earlier in this loop
                    // anchor later ones. after searches the earlier rows list, so it sees only
                    // periods that existed before the loop.
                    var before = table.Values.LastOrDefault(t => t.Number < n && Valid(t));
                    var after = rows.FirstOrDefault(t => t.Number > n && Valid(t));
                    var left = before == null ? -1 : before.End + fallbackGap;
                    // Counts back whole period steps from the next known start. Period 4 at 840
                    // (14:00), n=3, length 45 and break 10 give 785.
                    var right = after == null ? -1 : after.Start - (after.Number - n) * (duration + fallbackGap);
                    var value = left;
                    // The later anchor is used when no earlier row exists, or when the earlier
                    // anchor falls before 13:00 while the later one reaches 12:00 or after with at
                    // least 30 minutes between them.
                    if (before == null || (left < 13 * 60 && right >= 12 * 60 && right - left >= 30)) value = right;
                    // An estimate is kept only if it fits within the day and between its
                    // neighbours; otherwise the period stays missing.
                    if (value >= 0 && value + duration <= 1440 && (before == null || value >= before.End)
                        && (after == null || value + duration <= after.Start))
                        table[n] = new PeriodTime { Number = n, Start = value, End = value + duration, Estimated = true };
                }
            }

            // Period-0 rows get their own typical length, with 95 as the fallback.
            var zeroLength = TypicalLength(zero, 95);
            foreach (var row in zero) Complete(row, zeroLength);
            return table.Values.Concat(zero).Where(Valid).OrderBy(t => t.Start).ToList();
        }

        internal static void Prepare(CourseWeek week)
        {
            var courses = week.Courses;
            // Collects the printed bell rows from all courses. SourceTimes is cleared below, so a
            // later call cannot reuse them.
            var printed = courses.Where(c => c.SourceTimes != null).SelectMany(c => c.SourceTimes).ToList();
            var resolved = Resolve(courses, printed);
            var exact = courses.Where(c => c.Start >= 0 && !c.InferredStart && !c.InferredEnd)
                .Select(c => new PeriodTime { Start = c.Start, End = c.End }).ToList();
            var width = TypicalLength(exact, 45);
            var source = resolved.Count > 0 ? resolved
                : exact.GroupBy(t => t.Start).Select(g => g.First()).OrderBy(t => t.Start).ToList();
            foreach (var course in courses)
            {
                course.SourceTimes = null;
                // Only courses with an unknown or inferred edge are changed. Times are written
                // back only if they form a valid range; otherwise the original times remain.
                if (course.Start < 0 || course.InferredStart || course.InferredEnd)
                {
                    var first = resolved.FirstOrDefault(t => course.FirstPeriod > 0 && t.Number == course.FirstPeriod);
                    var last = resolved.FirstOrDefault(t => course.LastPeriod > 0 && t.Number == course.LastPeriod);
                    int start = course.Start, end = course.End;
                    if (first != null && last != null)
                    {
                        if (start < 0 || course.InferredStart) start = first.Start;
                        if (end < 0 || course.InferredEnd) end = last.End;
                        // The review note is set only when a matched row was estimated, and it
                        // never overwrites an existing note.
                        if ((first.Estimated || last.Estimated) && string.IsNullOrEmpty(course.Review))
                            course.Review = "起止时间根据原表作息推算";
                    }
                    else if (course.InferredStart && course.InferredEnd && source.Count > 0)
                    {
                        // Picks rows cyclically by slot, so slot 5 with 4 rows uses row 1.
                        var row = source[course.Slot % source.Count];
                        start = row.Start; end = row.End;
                    }
                    else if (course.InferredStart != course.InferredEnd)
                    {
                        // With one edge inferred, a resolved row sharing the known edge supplies
                        // the other edge; otherwise the typical width is used.
                        var row = resolved.FirstOrDefault(t => course.InferredEnd ? t.Start == start : t.End == end);
                        if (course.InferredEnd) end = row != null ? row.End : start + width;
                        else start = row != null ? row.Start : end - width;
                    }
                    if (start >= 0 && end > start && end <= 1440) { course.Start = start; course.End = end; }
                }
            }
            // week.Times is null when nothing could be resolved.
            week.Times = resolved.Count > 0 ? resolved.ToArray() : null;
        }

        internal static List<PeriodTime> DefaultRows()
        {
            return Enumerable.Range(0, Schedule.Starts.Length)
                .Select(i => new PeriodTime { Start = Schedule.Starts[i], End = Schedule.Ends[i] }).ToList();
        }

        internal static List<PeriodTime> Rows(IEnumerable<CourseEntry> courses, PeriodTime[] source)
        {
            var list = courses.ToList();
            var periods = source != null ? source.ToList() : Resolve(list, new List<PeriodTime>());
            // Uses the built-in rows when nothing resolved and every course has no start, is fully
            // inferred, or matches its slot's Schedule times. Slot is indexed only in that last
            // case, so it must lie within the Schedule arrays there.
            var builtin = periods.Count == 0 && list.All(c => c.Start < 0 || c.InferredStart && c.InferredEnd
                || c.Start == Schedule.Starts[c.Slot] && c.End == Schedule.Ends[c.Slot]);
            if (builtin) return DefaultRows();
            if (periods.Count == 0 && list.Any(c => c.Start < 0)) periods = DefaultRows();
            var edges = new SortedSet<int>();
            foreach (var course in list)
            {
                // A course lying inside the known periods adds its own edges as extra cut points.
                // Any other course becomes a period of its own, estimated if either edge was
                // inferred.
                if (periods.Any(t => t.Start <= course.From && t.End > course.From)
                    && periods.Any(t => t.Start < course.Until && t.End >= course.Until))
                {
                    if (course.Start >= 0) { edges.Add(course.From); edges.Add(course.Until); }
                }
                else periods.Add(new PeriodTime
                {
                    Start = course.From,
                    End = course.Until,
                    Estimated = course.InferredStart || course.InferredEnd
                });
            }
            foreach (var period in periods) { edges.Add(period.Start); edges.Add(period.End); }
            var points = edges.ToList();
            var rows = new List<PeriodTime>();
            // Each pair of neighbouring cut points becomes a row if some period covers it, and
            // uncovered gaps are dropped. A period 8:00–8:45 cut at 8:30 yields two new rows that
            // keep its Estimated flag but not its number.
            for (int i = 1; i < points.Count; i++)
            {
                int start = points[i - 1], end = points[i];
                var covering = periods.FirstOrDefault(t => t.Start <= start && t.End >= end);
                if (covering != null) rows.Add(covering.Start == start && covering.End == end ? covering
                    : new PeriodTime { Start = start, End = end, Estimated = covering.Estimated });
            }
            return rows.Count > 0 ? rows : DefaultRows();
        }

        internal static string Description(List<PeriodTime> rows)
        {
            // Only numbered rows count. With fewer than two of them the summary is empty.
            var normal = rows.Where(t => t.Number > 0).ToList();
            if (normal.Count < 2) return "";
            var duration = Common(normal.Select(t => t.Duration), 45);
            var gaps = Differences(normal, false).Where(n => n <= 30).Distinct().OrderBy(n => n).ToArray();
            // The wording changes when any row is estimated, and when not every row has the most
            // common length.
            return (normal.Any(t => t.Estimated) ? "含推算时段 · " : "")
                + (normal.All(t => t.Duration == duration) ? "每节 " : "通常每节 ") + duration + " 分钟"
                + (gaps.Length == 0 ? "" : " · 课间 " + string.Join(" / ", gaps) + " 分钟");
        }

        internal static string Tip(List<PeriodTime> rows, int i)
        {
            var it = rows[i];
            // The last row has no next row, and non-positive gaps are not shown.
            int gap = i + 1 < rows.Count ? rows[i + 1].Start - it.End : 0;
            return (it.Number > 0 ? "第 " + it.Number + " 节  " : "") + Ui.Range(it.Start, it.End)
                + "\n时长 " + it.Duration + " 分钟" + (gap > 0 ? "  ·  距下一时段 " + gap + " 分钟" : "")
                + (it.Estimated ? "\n根据课表推算，请核对" : "");
        }

        /// <summary>
        /// Extends from first while the running occupied end reaches past the next row's start,
        /// growing that end with each included row. Rows starting at 8:00 and 8:55, with occupation
        /// until 9:30, span both rows.
        /// </summary>
        internal static int LastRow(List<PeriodTime> rows, int first, Func<PeriodTime, int> occupiedUntil)
        {
            int last = first, end = occupiedUntil(rows[first]);
            while (last + 1 < rows.Count && end > rows[last + 1].Start) { last++; end = Math.Max(end, occupiedUntil(rows[last])); }
            return last;
        }
    }
}
