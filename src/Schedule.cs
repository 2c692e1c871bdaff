/*
 * Holds the built-in timetable: seven fixed periods of the day and a lesson list keyed by week
 * range, day and period. Monday and Week turn dates into the Monday-based weeks and term week
 * numbers that Planner uses throughout. Lesson also carries imported courses, taking exact times
 * from a CourseEntry when one is given.
 */
using System;

namespace WeekDesk
{
    internal sealed class Lesson
    {
        public readonly string Title, ShortTitle, Room, Teacher, Weeks, PeriodLabel;
        public readonly int Day, Slot, First, Last, Start, End;
        public Lesson(int day, int slot, int first, int last, string title, string room, string shortTitle = null, CourseEntry source = null)
        {
            Day = day; Slot = slot; First = first; Last = last; Title = title; Room = room;
            ShortTitle = shortTitle ?? title;
            // Without a source, slot must index Starts and Ends, that is 0..6.
            Start = source == null ? Schedule.Starts[slot] : source.From;
            End = source == null ? Schedule.Ends[slot] : source.Until;
            Teacher = source == null ? "" : source.Teacher;
            Weeks = source == null ? "" : source.Weeks;
            PeriodLabel = source == null ? "" : source.PeriodLabel;
        }
    }

    internal static class Schedule
    {
        /// <summary>
        /// Minutes since midnight; Starts[i] and Ends[i] form period i, for example 8*60 to
        /// 9*60+35.
        /// </summary>
        public static readonly int[] Starts = { 8*60, 9*60+55, 13*60+30, 15*60+20, 17*60+10, 19*60+30, 21*60+10 };
        public static readonly int[] Ends   = { 9*60+35, 11*60+30, 15*60+5, 16*60+55, 18*60+45, 21*60+5, 21*60+55 };

        /// <summary>
        /// While this array is empty, Schedule.At returns null and weeks without a CourseWeek have
        /// no built-in lessons.
        /// </summary>
        public static readonly Lesson[] Lessons = new Lesson[0];

        public static DateTime Monday(DateTime date)
        {
            // Shifts DayOfWeek so Monday maps to 0 and Sunday to 6, then steps back that many
            // days.
            int offset = ((int)date.DayOfWeek + 6) % 7;
            return date.Date.AddDays(-offset);
        }

        // Week 1 is the Monday on or before the chosen term start; holidays remain counted.
        public static int Week(DateTime date, DateTime firstMonday)
        {
            // Both ends are Mondays, so the day difference divides by 7 exactly. A week 21 days
            // after the first Monday is week 4, and one 7 days before it is week 0.
            return 1 + (Monday(date) - Monday(firstMonday)).Days / 7;
        }

        public static Lesson At(int week, int day, int slot)
        {
            foreach (Lesson c in Lessons)
                if (day == c.Day && slot == c.Slot && week >= c.First && week <= c.Last) return c;
            return null;
        }
    }
}
