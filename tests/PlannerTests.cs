using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace WeekDesk.Tests
{
    // A week's path from an import to disk and back to the card, the plan rules, and Store's
    // refusals. Store.TestDirectory is shared, so these run in one class, one at a time.
    public sealed class PlannerTests : IDisposable
    {
        static readonly DateTime Monday = new DateTime(2020, 9, 7);
        readonly string folder = Directory.CreateTempSubdirectory("weekdesk").FullName;

        public PlannerTests() { Store.TestDirectory = folder; }

        public void Dispose() { Store.TestDirectory = null; Directory.Delete(folder, true); }

        /// <summary>
        /// What CourseDialog.ApplyImport and Commit hand on: a prepared, validated week.
        /// </summary>
        static CourseWeek Imported(string text)
        {
            var week = new CourseWeek { Monday = Ui.Iso(Monday), Courses = WeekFiles.ParseEntries(text, 0).Select(c => c.Copy()).ToList() };
            WeekClock.Prepare(week);
            week.Validate();
            return week;
        }

        static Planner WithWeek(CourseWeek week)
        {
            var planner = new Planner(new PlannerState { TermStart = "2020-08-31" }, Monday.AddDays(2));
            planner.ApplyWeek(Monday, week);
            return planner;
        }

        [Fact]
        public void SavedWeekReachesTheCard()
        {
            // The second course gives only periods, so it keeps the built-in times of its row.
            var week = Imported("节次,周一,周二\n第1-2节 08:10-09:45,高等数学@A101,\n第3-4节,,大学英语@B202\n");
            Assert.NotNull(week.Times);
            Store.Save(WithWeek(week).Data);
            var planner = new Planner(Store.Load(), Monday.AddDays(2));
            var lessons = planner.Lessons(Monday).ToList();
            Assert.Equal(new[] { "高等数学", "大学英语" }, lessons.Select(l => l.Title));
            Assert.Equal((0, 490, 585, "A101"), (lessons[0].Day, lessons[0].Start, lessons[0].End, lessons[0].Room));
            Assert.Equal((1, 595, 690), (lessons[1].Day, lessons[1].Start, lessons[1].End));
            Assert.Equal("第3-4节", lessons[1].PeriodLabel);
            Assert.Equal(2, planner.CourseCount);
            // The card's rows follow the week's own times, and a plan in the evening adds a row.
            var evening = new Plan { Id = "e", Date = "2020-09-09", Title = "复习", Start = 20 * 60, End = 21 * 60 };
            var rows = planner.DisplayRows(new List<Plan> { evening });
            Assert.Contains(rows, r => r.Start == 490 && r.End == 585);
            Assert.Contains(rows, r => r.Start == lessons[1].Start && r.End == lessons[1].End);
            Assert.Equal(24 * 60, rows.Last().End);
            // Another week keeps the built-in schedule.
            Assert.Empty(planner.Lessons(Monday.AddDays(7)));
            Assert.Equal(Schedule.Starts, planner.TeachingRows(Monday.AddDays(7)).Select(r => r.Start));
        }

        [Fact]
        public void ValidateRefusesBrokenWeeks()
        {
            var broken = new List<Action<CourseWeek>>
            {
                w => w.Courses[0].Title = " ",
                w => w.Courses[0].Day = 7,
                w => w.Courses[0].Slot = -1,
                w => w.Courses[0].End = -1,
                w => { w.Courses[0].Start = 600; w.Courses[0].End = 600; },
                w => w.Courses[0].End = 1441,
                w => w.Courses[0].LastPeriod = 0,
                w => { w.Courses[0].FirstPeriod = 3; w.Courses[0].LastPeriod = 2; },
                w => w.Courses[0].LastPeriod = 31,
                w => w.Times = new[] { new PeriodTime { Start = 600, End = 500 } },
                w => w.Courses.Add(null),
            };
            foreach (var breakIt in broken)
            {
                var week = new CourseWeek { Monday = Ui.Iso(Monday), Courses = { new CourseEntry { Title = "高等数学", Start = 480, End = 575, FirstPeriod = 1, LastPeriod = 2 } } };
                week.Validate();
                breakIt(week);
                Assert.Throws<InvalidDataException>(() => week.Validate());
            }
            // Unknown times fall back to the built-in rows: the end is that of the row holding the
            // last period.
            var course = new CourseEntry { Title = "大学英语", Slot = 1, FirstPeriod = 3, LastPeriod = 6 };
            Assert.Equal((Schedule.Starts[1], Schedule.Ends[2]), (course.From, course.Until));
        }

        [Fact]
        public void PlanRules()
        {
            var planner = WithWeek(Imported("节次,周一,周三\n第1-2节 08:00-09:35,高等数学@A101,大学英语@B202\n"));
            Plan Draft(string date, int start, int end, string title = "复习") => new Plan { Id = Guid.NewGuid().ToString("N"), Date = date, Title = title, Start = start, End = end };
            Assert.Equal("请写下要做的事。", planner.Problem(Draft("2020-09-07", 600, 660, " ")));
            Assert.Equal("结束时间需要晚于开始时间。", planner.Problem(Draft("2020-09-07", 660, 660)));
            Assert.Contains("高等数学", planner.Problem(Draft("2020-09-07", 540, 600)));
            // Back to back with the lesson is no clash, nor is the same time on a free day.
            Assert.Null(planner.Problem(Draft("2020-09-07", 575, 600)));
            Assert.Null(planner.Problem(Draft("2020-09-08", 540, 600)));

            // Suggest trims a window around the day's plans.
            planner.Data.Plans.Add(Draft("2020-09-10", 590, 630));
            planner.Data.Plans.Add(Draft("2020-09-10", 700, 760));
            var suggestion = planner.Suggest(new DateTime(2020, 9, 10), 600, 720);
            Assert.Equal((630, 700), (suggestion.Start, suggestion.End));

            // NextFree, on the Wednesday the planner was built with: the week's only row holds a
            // lesson that day, so the hour after it is offered.
            var free = planner.NextFree();
            Assert.Equal(("2020-09-09", 575, 635), (free.Date, free.Start, free.End));
            Assert.Null(free.Title);
            // The next week is free, so its Monday's first row is offered.
            planner.Monday = Monday.AddDays(7);
            var next = planner.NextFree();
            Assert.Equal((Ui.Iso(Monday.AddDays(7)), Schedule.Starts[0]), (next.Date, next.Start));
        }

        [Fact]
        public void StoreRefusesDamagedFiles()
        {
            string path = Path.Combine(folder, "planner.xml");
            // Program shows the innermost message; XmlSerializer wraps what its handlers throw.
            void Refused() => Assert.IsType<InvalidDataException>(Record.Exception(() => Store.Load())?.GetBaseException());
            // Nothing saved yet: an empty state.
            Assert.Empty(Store.Load().Plans);
            // An invalid week is never written.
            var state = new PlannerState();
            state.CourseWeeks.Add(new CourseWeek { Monday = Ui.Iso(Monday), Courses = { new CourseEntry { Title = "", Start = -1, End = -1 } } });
            Assert.Throws<InvalidDataException>(() => Store.Save(state));
            Assert.False(File.Exists(path));
            state.CourseWeeks[0].Courses[0].Title = "高等数学";
            Store.Save(state);
            Store.Save(state);
            Assert.True(File.Exists(path + ".bak"));
            // Unknown elements and broken weeks refuse to load.
            File.WriteAllText(path, File.ReadAllText(path).Replace("<Title>高等数学</Title>", "<Title>高等数学</Title><Colour>red</Colour>"));
            Refused();
            File.WriteAllText(path, File.ReadAllText(path + ".bak").Replace("<Day>0</Day>", "<Day>9</Day>"));
            Refused();
            // A lost primary beside its backup is reported, not replaced by an empty state.
            File.Delete(path);
            Refused();
        }
    }
}
