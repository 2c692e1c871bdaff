/*
 * Computes the planner's view of one week. It works out which teaching week a date falls in, which
 * lessons apply, which time rows to show, and whether a plan clashes with a lesson. Data holds the
 * saved state, Today is the date the planner was built with, and Monday is the week on show, so
 * results depend on Monday. A stored CourseWeek for a Monday replaces the built-in Schedule
 * lessons for that week. Problem checks a plan before it is accepted, and NextFree and Suggest
 * trim a proposed slot around existing plans.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace WeekDesk
{
    internal sealed class Planner
    {
        internal PlannerState Data { get; private set; }
        internal DateTime Today;
        /// <summary>
        /// Monday is a public field that callers can move to show another week; CourseCount,
        /// ThisWeek, DisplayRows and NextFree all read it.
        /// </summary>
        internal DateTime Monday;

        internal Planner(PlannerState data, DateTime today)
        {
            Data = data;
            Today = today.Date;
            Monday = Schedule.Monday(today);
        }

        /// <summary>
        /// With no TermStart, FirstMonday falls back to this week's Monday, so the current week
        /// counts as week 1.
        /// </summary>
        internal bool IsPreview { get { return String.IsNullOrEmpty(Data.TermStart); } }

        internal DateTime FirstMonday
        {
            get
            {
                // ParseExact throws on any other format; Store.Validate rejects such a TermStart
                // on load and save. A TermStart that is not a Monday still works, because
                // Schedule.Week normalises both dates to their Mondays.
                return IsPreview
                    ? Schedule.Monday(Today)
                    : DateTime.ParseExact(Data.TermStart, "yyyy-MM-dd", CultureInfo.InvariantCulture);
            }
        }

        internal int Week { get { return Schedule.Week(Monday, FirstMonday); } }
        internal CourseWeek CustomWeek(DateTime monday)
        {
            // Matches the stored Monday string against Ui.Iso(monday) and takes the first match;
            // Store.Validate rejects duplicate Mondays.
            string key = Ui.Iso(monday);
            return Data.CourseWeeks.FirstOrDefault(w => w.Monday == key);
        }
        internal Lesson CourseAt(DateTime monday, int day, int slot)
        {
            CourseWeek week = CustomWeek(monday);
            if (week != null)
            {
                // In a custom week, slot indexes the week's own rows, and a slot past the end
                // gives null. A lesson matches when it overlaps the row strictly: with row
                // 480–575, a lesson at 570–600 matches and one at 575–620 does not.
                PeriodTime row = TeachingRows(monday).ElementAtOrDefault(slot);
                return row == null ? null : Lessons(monday)
                    .FirstOrDefault(c => c.Day == day && c.Start < row.End && c.End > row.Start);
            }
            return Schedule.At(Schedule.Week(monday, FirstMonday), day, slot);
        }

        internal IEnumerable<Lesson> Lessons(DateTime monday)
        {
            CourseWeek week = CustomWeek(monday);
            if (week != null)
                return week.Courses.Select(c => c.ToLesson()).OrderBy(c => c.Start);
            int n = Schedule.Week(monday, FirstMonday);
            return Schedule.Lessons.Where(l => l.First <= n && l.Last >= n);
        }
        internal int CourseCount
        {
            get
            {
                CourseWeek week = CustomWeek(Monday);
                // Counts for the displayed Monday, using the same source choice as Lessons.
                return week == null ? Schedule.Lessons.Count(l => l.First <= Week && l.Last >= Week) : week.Courses.Count;
            }
        }

        internal void ApplyWeek(DateTime monday, CourseWeek replacement)
        {
            string key = Ui.Iso(monday);
            // Builds a new list without any entry for this Monday, then appends the replacement.
            // Passing null therefore drops the custom week, and that week falls back to the
            // built-in schedule.
            List<CourseWeek> weeks = Data.CourseWeeks.Where(w => w.Monday != key).ToList();
            if (replacement != null) weeks.Add(replacement);
            Data.CourseWeeks = weeks;
        }

        internal List<Plan> ThisWeek()
        {
            string first = Ui.Iso(Monday), last = Ui.Iso(Monday.AddDays(6));
            // Ordinal comparison of yyyy-MM-dd strings follows date order, so this keeps Monday
            // through Sunday inclusive. The result is ordered by start minute only, not by day.
            return Data.Plans.Where(p => String.CompareOrdinal(p.Date, first) >= 0 && String.CompareOrdinal(p.Date, last) <= 0)
                .OrderBy(p => p.Start).ToList();
        }

        internal List<PeriodTime> TeachingRows(DateTime monday)
        {
            CourseWeek week = CustomWeek(monday);
            return week == null ? WeekClock.DefaultRows() : WeekClock.Rows(week.Courses, week.Times);
        }

        // Plans added outside the teaching timetable remain visible.
        internal List<PeriodTime> DisplayRows(List<Plan> plans)
        {
            List<PeriodTime> teaching = TeachingRows(Monday), rows = new List<PeriodTime>();
            // Walks the teaching rows in list order. A gap row [previousEnd, row.Start) is
            // inserted only when some plan starts inside that gap. Example: with rows 480–575 and
            // 595–690 and a plan starting at 580, a 575–595 row is added.
            int previousEnd = 0;
            foreach (PeriodTime row in teaching)
            {
                if (plans.Any(p => p.Start >= previousEnd && p.Start < row.Start))
                    rows.Add(new PeriodTime { Start = previousEnd, End = row.Start });
                rows.Add(row);
                previousEnd = row.End;
            }
            // A plan starting after the last row gets a final row that runs to midnight (1440).
            if (plans.Any(p => p.Start >= previousEnd))
                rows.Add(new PeriodTime { Start = previousEnd, End = 24 * 60 });
            return rows;
        }

        internal Lesson CourseConflict(Plan item)
        {
            // The date must be yyyy-MM-dd or ParseExact throws. Day 0 is Monday.
            DateTime date = DateTime.ParseExact(item.Date, "yyyy-MM-dd", CultureInfo.InvariantCulture);
            DateTime monday = Schedule.Monday(date);
            int day = (date - monday).Days;
            // Overlap is strict, so a plan ending exactly when a lesson starts is no clash.
            return Lessons(monday).FirstOrDefault(c => c.Day == day && item.Start < c.End && item.End > c.Start);
        }

        internal string Problem(Plan item)
        {
            // Returns null when the plan is acceptable, otherwise a message for the user. The
            // lesson clash is checked last, only once the title and the 0..1440 range with Start <
            // End have passed.
            if (String.IsNullOrWhiteSpace(item.Title)) return "请写下要做的事。";
            if (item.Start < 0 || item.End > 24*60 || item.Start >= item.End) return "结束时间需要晚于开始时间。";
            Lesson conflict = CourseConflict(item);
            if (conflict != null) return "这个时段有「" + conflict.ShortTitle + "」课，请换个时间。";
            return null;
        }

        internal Plan Suggest(DateTime date, int start, int end)
        {
            // Id is a fresh 32-character hex Guid without hyphens.
            Plan draft = new Plan { Id = Guid.NewGuid().ToString("N"), Date = Ui.Iso(date), Start = start, End = end };
            // Same-day plans are visited by start time. An overlapping plan that starts later cuts
            // the draft's end and stops the scan; one that starts earlier pushes the draft's start
            // to its end. Example: for a 600–720 window, a plan at 590–630 moves the start to 630,
            // then a plan at 700–760 cuts the end to 700, giving 630–700.
            foreach (Plan other in Data.Plans.Where(p => p.Date == draft.Date).OrderBy(p => p.Start))
                if (other.End > draft.Start && other.Start < draft.End)
                {
                    if (other.Start > draft.Start) { draft.End = other.Start; break; }
                    draft.Start = other.End;
                }
            // If trimming leaves nothing, the start goes back to the requested one, and the draft
            // may then overlap a plan.
            if (draft.Start >= draft.End) draft.Start = start;
            return draft;
        }

        internal Plan NextFree()
        {
            // Uses Today when the displayed week is the current one, otherwise that week's Monday.
            // The minute count below reads the real clock, so it is 0 unless day equals the system
            // date.
            DateTime day = Schedule.Monday(Today) == Monday ? Today : Monday;
            int dayIndex = (day - Monday).Days;
            int now = day == DateTime.Today ? (int)DateTime.Now.TimeOfDay.TotalMinutes : 0;
            List<PeriodTime> rows = TeachingRows(Monday);
            List<Lesson> lessons = Lessons(Monday).Where(c => c.Day == dayIndex).ToList();

            // Pass 0 skips rows that started before now, and pass 1 allows them. A row is returned
            // only when no lesson overlaps it and its trimmed suggestion overlaps no plan that
            // day.
            for (int pass = 0; pass < 2; pass++)
                foreach (PeriodTime row in rows)
                {
                    if (pass == 0 && row.Start < now) continue;
                    if (lessons.Any(c => c.Start < row.End && c.End > row.Start)) continue;
                    Plan suggestion = Suggest(day, row.Start, row.End);
                    if (!Data.Plans.Any(p => p.Date == suggestion.Date && p.Start < suggestion.End && p.End > suggestion.Start))
                        return suggestion;
                }
            // Next come gaps between consecutive rows of at least 30 minutes, capped at an hour;
            // here only lessons are checked, not plans. Example: a row ending at 575 and the next
            // starting at 595 leave 20 minutes, so that gap is skipped.
            for (int i = 1; i < rows.Count; i++)
            {
                int start = rows[i - 1].End, end = rows[i].Start;
                if (end - start >= 30 && !lessons.Any(c => c.Start < end && c.End > start))
                    return Suggest(day, start, Math.Min(end, start + 60));
            }
            int after = rows.Last().End;
            // As a last resort, suggests the hour after the last row, clipped at midnight, or 0–60
            // when the last row ends at 1440.
            return after >= 24 * 60 ? Suggest(day, 0, 60) : Suggest(day, after, Math.Min(24 * 60, after + 60));
        }
    }
}
