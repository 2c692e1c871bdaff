/*
 * Holds one week's own timetable as plain XML-serializable data: CourseWeek is stored in
 * PlannerState.CourseWeeks and replaces the built-in lessons for its Monday, and each CourseEntry
 * is one course on one day of that week. Start and End are minutes of the day, -1 until known, and
 * From and Until fall back to the built-in Schedule rows while they are unknown. Validate checks a
 * week before it is shown, loaded or saved, and Original builds the built-in week for a Monday.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;

namespace WeekDesk
{
/// <summary>
/// Start and End begin at -1, and Duration is End minus Start. Copy is a member-wise clone, which
/// copies every field here because they are all value types.
/// </summary>
public sealed class PeriodTime { public int Number, Start=-1, End=-1; [DefaultValue(false)] public bool Estimated; internal int Duration => End-Start; internal PeriodTime Copy() => (PeriodTime)MemberwiseClone(); }

    public sealed class CourseEntry
    {
        /// <summary>
        /// Day 0 is Monday and 6 is Sunday; Slot is the built-in period row, 0..6. FirstPeriod and
        /// LastPeriod are the source's period numbers, 0 when it gave none.
        /// </summary>
        public int Day, Slot, FirstPeriod, LastPeriod;
        /// <summary>
        /// Minutes since midnight, both -1 until known. The Inferred flags mark an edge that was
        /// filled in rather than read from the source.
        /// </summary>
        public int Start = -1, End = -1;
        public bool InferredStart, InferredEnd;
        /// <summary>
        /// Weeks is the source's week label, such as "1-16"; Review is a note for the user to
        /// check this entry.
        /// </summary>
        public string Title, Room, Teacher, Weeks, Review;
        /// <summary>
        /// Bell times printed in the source, handed to WeekClock.Prepare, which clears them.
        /// </summary>
        public List<PeriodTime> SourceTimes;

        /// <summary>
        /// The minutes the course occupies: its own times when known, else the built-in row of
        /// Slot. Without an end, the built-in end of the row holding LastPeriod is used, with
        /// periods up to 13 paired into rows, so periods 3-4 end with row 1.
        /// </summary>
        public int From { get { return Start >= 0 ? Start : Schedule.Starts[Slot]; } }
        public int Until
        {
            get
            {
                if (End >= 0) return End;
                return LastPeriod > 0 && LastPeriod <= 13 ? Schedule.Ends[(LastPeriod - 1) / 2] : Schedule.Ends[Slot];
            }
        }

        /// <summary>
        /// "第3节" for one period, "第3-4节" for a range, and empty without periods.
        /// </summary>
        public string PeriodLabel
        {
            get
            {
                if (FirstPeriod == 0) return "";
                return FirstPeriod == LastPeriod ? "第" + FirstPeriod + "节" : "第" + FirstPeriod + "-" + LastPeriod + "节";
            }
        }

        internal CourseEntry Copy()
        {
            return (CourseEntry)MemberwiseClone();
        }

        /// <summary>
        /// First and Last 0 mark a lesson of this week only; the times come from this entry.
        /// </summary>
        internal Lesson ToLesson()
        {
            return new Lesson(Day, Slot, 0, 0, Title, Room, null, this);
        }
    }

    public sealed class CourseWeek
    {
        /// <summary>
        /// Monday is yyyy-MM-dd. Times is null when no bell times were resolved.
        /// </summary>
        public string Monday;
        public List<CourseEntry> Courses = new List<CourseEntry>();
        public PeriodTime[] Times;

        /// <summary>
        /// Throws InvalidDataException with a message for the user; CourseDialog shows it and
        /// Store refuses the load or save.
        /// </summary>
        public void Validate()
        {
            if (Courses == null || Courses.Any(c => c == null)) throw new InvalidDataException("课表数据无效。");
            foreach (CourseEntry course in Courses)
            {
                if (String.IsNullOrWhiteSpace(course.Title)) throw new InvalidDataException("请填写每门课程的名称。");
                if (course.Day < 0 || course.Day > 6 || course.Slot < 0 || course.Slot > 6)
                    throw new InvalidDataException("「" + course.Title + "」的星期或节次无效。");
                // Both times unknown, or a non-empty range within one day.
                if (!(course.Start == -1 && course.End == -1) && !(course.Start >= 0 && course.Start < course.End && course.End <= 24 * 60))
                    throw new InvalidDataException("「" + course.Title + "」的开始时间需要早于结束时间。");
                // Periods run 0..30 in order, and are both zero or both set.
                if (course.FirstPeriod < 0 || course.LastPeriod < course.FirstPeriod || course.LastPeriod > 30
                    || (course.FirstPeriod == 0) != (course.LastPeriod == 0))
                    throw new InvalidDataException("「" + course.Title + "」的节次无效。");
            }
            if (Times != null && Times.Any(t => t == null || t.Start < 0 || t.Start >= t.End || t.End > 24 * 60))
                throw new InvalidDataException("课表的作息时间无效。");
        }

        /// <summary>
        /// The built-in lessons of the teaching week that monday falls in, as an editable week.
        /// </summary>
        internal static CourseWeek Original(DateTime monday, DateTime firstMonday)
        {
            int week = Schedule.Week(monday, firstMonday);
            return new CourseWeek
            {
                Monday = Ui.Iso(monday),
                Courses = Schedule.Lessons.Where(l => l.First <= week && l.Last >= week).Select(l => new CourseEntry
                {
                    Day = l.Day, Slot = l.Slot, Title = l.Title, Room = l.Room, Teacher = l.Teacher,
                    Weeks = l.Weeks, Start = l.Start, End = l.End
                }).ToList()
            };
        }
    }
}
