/*
 * Turns rows of pasted or imported cells, or single text lines, into course entries. ParseRows
 * first decides whether the rows form a weekday grid, a list with named columns, or neither, in
 * which case LooseSchedule.TryReadList is tried. Grid rows go through GridRows, which builds one
 * period and clock axis per row with AxisRow. List rows go through ListRows, which carries the
 * course name, teacher, room and week text down to follow-on rows. Both paths end in Draft and
 * ParseCell, which read the weekday, periods, clocks, weeks, teacher and room from the text and
 * fill in a sequential placement when something is missing. Entries outside the chosen week come
 * back null, and rejected text throws InvalidDataException.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
namespace WeekDesk
{
    internal static class CourseImport
    {
        /// <summary>
        /// Matches an "H:MM-H:MM" range with no digit touching either end, so "8:00-9:35" gives
        /// groups "8:00" and "9:35". Clean has already turned tildes and long dashes between digits
        /// into '-'.
        /// </summary>
        static readonly Regex Clock = new Regex(@"(?<!\d)(\d{1,2}:\d\d)-(\d{1,2}:\d\d)(?!\d)");
        static readonly Regex SingleClock = new Regex(@"(?<!\d)\d{1,2}:\d\d(?!\d)");
        /// <summary>
        /// Group 1 captures the whole list of week ranges before 周, so "第1-8,10周" yields "1-8,10".
        /// The patterns use ASCII ':' and ',' because Clean's NFKC normalization folds the
        /// full-width forms into them.
        /// </summary>
        static readonly Regex WeekTag = new Regex(@"(?:周次:?)?第?(" + Range + "(?:[,、]" + Range + ")*)周");
        /// <summary>
        /// True when a building or room word appears anywhere, when the text is only 3 or 4 digits,
        /// or when it is a short letter or Han prefix followed by 2 to 4 digits. For example "B305"
        /// matches with "B" as the prefix.
        /// </summary>
        static readonly Regex RoomTag = new Regex(@"楼|教室|操场|运动场|体育馆|实验室|机房|球场|^\d{3,4}$|^([A-Za-z]{1,3}\d*[-区]?|[\u4e00-\u9fff]{1,6}-)\d{2,4}[A-Za-z]?(?:\[.+\])?$");
        /// <summary>
        /// The whole text must be one period or a pair, as Arabic digits or Han numerals up to 十九,
        /// with optional 第 and 节. For example "第3-4节" gives groups "3" and "4".
        /// </summary>
        static readonly Regex Periods = new Regex("^第?(" + Number + ")(?:[-,、](" + Number + "))?(?:大?节)?$");
        /// <summary>
        /// A character's index is the weekday number used throughout, with 0 for Monday and 6 for
        /// Sunday.
        /// </summary>
        const string Days = "一二三四五六日";
        const string DayPrefix = @"(?:星期|礼拜|周)";
        const string Number = @"(?:[0-9]{1,2}|十[一二三四五六七八九]?|[一二三四五六七八九])";
        const string Range = @"(?:\d{1,2}(?:-\d{1,2})?)";

        /// <summary>
        /// Every parser runs text through this first. Blank gives "", and more than 2048 characters
        /// throws. Dashes and tildes between digits, with any spaces around them, become a single
        /// '-', so "1 至 8" becomes "1-8".
        /// </summary>
        static string Clean(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return "";
            if (text.Length > 2048) throw new InvalidDataException("有单元格内容过长，请只选取课表区域。");
            var result = text.Normalize(NormalizationForm.FormKC).Trim();
            return Regex.Replace(result, @"(?<=\d)\s*[~至—–-]\s*(?=\d)", "-");
        }

        /// <summary>
        /// Also removes inner whitespace, so "星期 一" compares as "星期一".
        /// </summary>
        static string Compact(string text) => Regex.Replace(Clean(text), @"\s+", "");

        /// <summary>
        /// An unset field index (-1) or a column past the row's end reads as "", so absent columns
        /// behave like empty cells.
        /// </summary>
        static string Cell(string[] row, int column) =>
            column >= 0 && column < row.Length ? (row[column] ?? "").Trim() : "";

        /// <summary>
        /// Returns 0 to 6 with Monday as 0, or -1. An optional day prefix and a trailing date in
        /// parentheses are accepted, so "周三(3/5)" gives 2. "7" and "天" both give 6.
        /// </summary>
        internal static int Day(string day)
        {
            var match = Regex.Match(Compact(day), "^" + DayPrefix + @"?([一二三四五六日天1-7])(?:\(?[\d./年月日-]+\)?)?$");
            if (!match.Success) return -1;
            char d = match.Groups[1].Value[0];
            return d >= '1' && d <= '7' ? d - '1' : d == '天' ? 6 : Days.IndexOf(d);
        }

        /// <summary>
        /// Only receives values already matched by the numeral pattern. "十二" is 10 plus the index
        /// of '二' plus 1, giving 12, and "三" gives 3. "十" needs its own case because its last
        /// character is not in the digit list.
        /// </summary>
        static int Period(string text) =>
            int.TryParse(text, out int number) ? number : text == "十" ? 10
            : (text.StartsWith("十") ? 10 : 0) + "一二三四五六七八九".IndexOf(text.Last()) + 1;

        /// <summary>
        /// Returns a minute of the day, or -1. When Ui.ReadTime fails, a number in [0, 1) is taken
        /// as a fraction of a day, the way spreadsheets store times, so 0.375 gives 540.
        /// </summary>
        static int Minute(string text)
        {
            if (Ui.ReadTime(text, out int minute)) return minute;
            return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double n) && n >= 0 && n < 1
                ? (int)Math.Round(n * 1440) : -1;
        }
        /// <summary>
        /// The label and the filter share the same parsing. Week ranges come only from source,
        /// while single or double parity (单/双) is looked for in both strings and ignored when both
        /// or neither appear. For source "1-8,10" with timing "单", the label is "1-8、10周 · 单周".
        /// Week 3 passes, week 10 fails on parity, and week 0 or below accepts everything while
        /// still setting the label.
        /// </summary>
        static bool InWeek(string source, string timing, int week, out string label)
        {
            string s = Compact(source), all = s + timing;
            var parity = all.Contains("单") == all.Contains("双") ? "" : (all.Contains("单") ? "单周" : "双周");
            var ranges = Regex.Matches(s, Range).Cast<Match>().Select(m => m.Value).ToList();
            label = (ranges.Count == 0 ? "" : string.Join("、", ranges) + "周" + (parity == "" ? "" : " · ")) + parity;
            if (week <= 0) return true;
            if (parity == "单周" && week % 2 == 0 || parity == "双周" && week % 2 != 0) return false;
            if (ranges.Count == 0) return true;
            foreach (var range in ranges)
            {
                string[] p = range.Split('-');
                // p.Last() serves both a single week such as "10" and a range such as "1-8". A
                // reversed range never contains the week.
                if (int.Parse(p[0]) <= week && week <= int.Parse(p.Last())) return true;
            }
            return false;
        }

        /// <summary>
        /// Periods use 0 for "none", and clock fields hold minutes of the day with -1 for unknown.
        /// The Inferred flags mark halves that WithClock filled with a 45-minute default. ReadStart
        /// and ReadEnd hide those halves from callers that want only values actually read.
        /// </summary>
        sealed class Timing
        {
            internal int First, Last, Start = -1, End = -1;
            internal bool InferredStart, InferredEnd;
            internal bool Partial => InferredStart || InferredEnd;
            internal int ReadStart => InferredStart ? -1 : Start;
            internal int ReadEnd => InferredEnd ? -1 : End;
            internal void WithClock(int start, int end)
            {
                // The call is ignored when start is past the day, end is 0, both halves are
                // missing, or end is not after start, and earlier values are then kept. A missing
                // half is filled 45 minutes away: (480, -1) gives 480 to 525 with InferredEnd set,
                // and (-1, 600) gives 555 to 600.
                if (start >= 1440 || end == 0 || start < 0 && end < 0 || start >= 0 && end >= 0 && end <= start) return;
                InferredStart = start < 0;
                InferredEnd = end < 0;
                Start = InferredStart ? Math.Max(0, end - 45) : start;
                End = InferredEnd ? Math.Min(1440, start + 45) : end;
            }
            /// <summary>
            /// A period number is reported only for a single period up to 30 outside block mode,
            /// otherwise 0. Inferred clock halves are reported as -1.
            /// </summary>
            internal PeriodTime Source(bool block = false) => new PeriodTime
                { Number = !block && First == Last && First <= 30 ? First : 0, Start = ReadStart, End = ReadEnd };
            internal void Assign(CourseEntry course)
            {
                // Rules enforced here: periods run 0 to 30 in order; periods past 13 need a clock
                // start; an entry with no periods needs a clock; First and Last are both zero or
                // both set; Start and End are both set or both -1; and Start < End <= 1440. For
                // example, periods 14-15 with no clock throw.
                if (First < 0 || Last < First || Last > 30 || Last > 13 && Start < 0
                    || First == 0 && Start < 0 || (First == 0) != (Last == 0)
                    || (Start == -1) != (End == -1) || Start >= 0 && (Start >= End || End > 1440))
                    throw new InvalidDataException("请检查课程节次和时间，超出第 13 小节请改用起止时间。");
                course.FirstPeriod = First;
                course.LastPeriod = Last;
                course.Start = Start;
                course.End = End;
                course.InferredStart = InferredStart;
                course.InferredEnd = InferredEnd;
                // Periods up to 13 map in pairs, so periods 1-2 give slot 0, 3-4 give 1 and 9
                // gives 4. Otherwise the slot is the first Schedule.Ends entry later than Start,
                // and 6 when there is none.
                course.Slot = First > 0 && Last <= 13 ? (First - 1) / 2
                    : Array.FindIndex(Schedule.Ends, t => t > Start);
                if (course.Slot < 0) course.Slot = 6;
            }
        }

        /// <summary>
        /// Clock times are taken before periods. The first and last clocks found become start and
        /// end, and that span is cut out, so "1-2节 8:00-9:35" gives 480 to 575, leaves "1-2节", and
        /// then yields periods 1 and 2. A single clock leaves the end to be inferred.
        /// </summary>
        static Timing ParseTiming(string text)
        {
            text = Clean(text);
            var result = new Timing();
            var clocks = SingleClock.Matches(text);
            if (clocks.Count > 0)
            {
                int start = Minute(clocks[0].Value);
                int end = clocks.Count > 1 ? Minute(clocks[clocks.Count - 1].Value) : -1;
                if (start < 0 || clocks.Count > 1 && end <= start) throw new InvalidDataException($"无法识别起止时间“{text}”。");
                result.WithClock(start, end);
                text = text.Remove(clocks[0].Index, clocks[clocks.Count - 1].Index + clocks[clocks.Count - 1].Length - clocks[0].Index);
            }
            else if (text.Contains(".")) result.WithClock(Minute(text), -1);
            // Drops time-of-day words, brackets and whitespace so that only a bare period phrase
            // remains for the anchored Periods pattern.
            text = Regex.Replace(text, "上午|下午|中午|晚上|[\\(\\)\\[\\]【】〔〕\\s]", "").Trim(':', '/', ';');
            var match = Periods.Match(text);
            if (match.Success)
            {
                result.First = Period(match.Groups[1].Value);
                result.Last = match.Groups[2].Success ? Period(match.Groups[2].Value) : result.First;
                // Period 0 or a reversed range such as "第4-2节" makes the whole timing unusable,
                // even when a clock was read.
                if (result.First < 1 || result.Last < result.First) return null;
            }
            // Returns null when neither periods nor a clock start were found.
            return result.First > 0 || result.Start >= 0 ? result : null;
        }

        /// <summary>
        /// Removes a leading course-name label, one bracketed code of at least 4 word characters
        /// and a leading '*'. For example "【MATH1001】*高等数学" becomes "高等数学".
        /// </summary>
        static string Title(string text) =>
            Regex.Replace(text.Trim(), @"^(?:课程(?:名称|名)?:\s*)?(?:[\[【][\w.-]{4,}[\]】]\s*)?\*?", "").Trim();

        internal static CourseEntry ParseGridCell(string text, int day, int firstPeriod, int lastPeriod, int teachingWeek)
            => ParseCell(text, day, new Timing { First = firstPeriod, Last = lastPeriod }, teachingWeek);

        /// <summary>
        /// Steps run in order because each one removes what it consumed. Clock range, week tags,
        /// parity, teacher and room are taken out, and whatever is left becomes the title.
        /// </summary>
        static CourseEntry ParseCell(string text, int day, Timing timing, int teachingWeek)
        {
            if (string.IsNullOrWhiteSpace(text)) return null;
            string value = Clean(text);
            // Dash-only, "no class", rest and free-period placeholders give no entry.
            if (Regex.IsMatch(value, @"^(?:[-/]+|无课?|休息|午休|自习空档)$")) return null;
            var course = new CourseEntry { Day = day, Room = "", Teacher = "" };
            // A clock range written in the cell replaces the clock part of the given timing but
            // keeps its periods. The match runs on compacted text, and the removal pattern
            // therefore allows spaces around the dash.
            var clock = Clock.Match(Compact(value));
            if (clock.Success)
            {
                var t = ParseTiming(clock.Value);
                t.First = timing.First;
                t.Last = timing.Last;
                timing = t;
                value = Regex.Replace(value, @"\d{1,2}:\d\d\s*-\s*\d{1,2}:\d\d", "");
            }
            // Validation runs before the week filter, so a bad period or clock throws even for a
            // cell that is outside the chosen week.
            timing.Assign(course);
            string weeks = "", parity = "";
            // Every week tag is collected with a leading comma, so "1-8周 10-12周" gives
            // ",1-8,10-12", and the tags are removed from the text.
            value = WeekTag.Replace(value, m => { weeks += "," + m.Groups[1].Value; return ""; });
            // A parity marker is removed together with a trailing credit count when that count
            // ends the text. If several markers appear, the last one decides parity.
            value = Regex.Replace(value, @"(?:\([单双]周?\)|[单双]周)(?:\s*\d+(?:\.\d+)?(?:学分)?(?=\s*$))?",
                m => { parity = m.Value; return ""; });
            if (!InWeek(weeks, parity, teachingWeek, out course.Weeks)) return null;
            value = Regex.Replace(value, @"\(\s*\)", "").Trim();
            value = Regex.Replace(value, @"\(([^()]{1,32})\)", m =>
            {
                string maybeTeacher = Regex.Replace(m.Groups[1].Value, @"\s+", "");
                if (!Regex.IsMatch(maybeTeacher, @"^[\u4e00-\u9fff·]{2,6}$")
                    || Regex.IsMatch(maybeTeacher, "^(?:实践|实验|理论|下册?|上册?|必修|选修|线上|线下|[一二三四五六七八九十]+)$")) return m.Value;
                course.Teacher = maybeTeacher;
                return "\u001f";
            });
            value = Regex.Replace(value, @"\u001f\s*(?:\d+(?:\.\d+)?(?:学分)?(?=\s|$))?", "\n").Trim();
            // A line break is put before each teacher or location label so that an unlabelled room
            // found later does not absorb the labelled text.
            value = Regex.Replace(value, @"(?:任课教师|授课教师|授课老师|教师|老师|上课地点|上课教室|教室|地点|场地)\s*:", m => "\n" + m.Value);
            // The teacher value stops at whitespace, ',', ';', '@' or ')'. The room value below
            // runs to the end of the line, ';' or '@'.
            value = Regex.Replace(value, @"\(?(?:任课教师|授课教师|教师|老师|授课老师)\s*:\s*([^\s,;@)]+)\)?", m => { course.Teacher = m.Groups[1].Value; return ""; });
            value = Regex.Replace(value, @"(?:上课地点|地点|上课教室|教室|场地)\s*:\s*([^\r\n;@]+)", m => { course.Room = m.Groups[1].Value.Trim(); return ""; });
            // The '@' form overrides labels: "name@room" or "name@teacher@room". More than three
            // fields throws.
            string[] fields = value.Split('@');
            if (fields.Length > 3) throw new InvalidDataException("请按“课程名@教室”或“课程名@教师@教室”填写。");
            if (fields.Length >= 2) course.Room = fields.Last().Trim();
            if (fields.Length == 3) course.Teacher = fields[1].Trim();
            // Parts that are only a period marker such as "第1-2节", or only punctuation, are
            // dropped.
            var parts = Regex.Split(fields[0], @"[\n\r\v;]+").Select(s => s.Trim())
                .Where(s => s.Length > 0 && !Regex.IsMatch(s, @"^(?:第?\d{1,2}(-\d{1,2})?节|[\s,*]+)$")).ToList();
            // With two or more parts, a last part that looks like a room becomes the room even if
            // a label already set one, after a leading 【…】 tag is stripped.
            if (parts.Count >= 2 && RoomTag.IsMatch(Compact(parts.Last())))
            {
                course.Room = Regex.Replace(parts.Last(), @"^【[^】]+】\s*", "");
                parts.RemoveAt(parts.Count - 1);
            }
            // A single part with no room is split on spaces in the order name, teacher, room. The
            // last token is the room when it looks like one, and a 2 to 4 Han token before it is
            // the teacher.
            if (parts.Count == 1 && course.Room == "")
            {
                var tokens = Regex.Split(parts[0], @"\s+").ToList();
                if (tokens.Count >= 2 && RoomTag.IsMatch(tokens.Last()))
                {
                    course.Room = tokens.Last(); tokens.RemoveAt(tokens.Count - 1);
                    if (tokens.Count >= 2 && course.Teacher == ""
                        && Regex.IsMatch(tokens.Last(), @"^[\u4e00-\u9fff·]{2,4}$")) { course.Teacher = tokens.Last(); tokens.RemoveAt(tokens.Count - 1); }
                    parts[0] = string.Join(" ", tokens);
                }
            }
            if (parts.Count == 1 && course.Teacher == "")
            {
                // Failing that, a trailing space-separated word ending in 老师 is taken as the
                // teacher.
                var teacher = Regex.Match(parts[0], @"\s+([\u4e00-\u9fff·]{1,4}老师)$");
                if (teacher.Success) { course.Teacher = teacher.Groups[1].Value; parts[0] = parts[0].Substring(0, teacher.Index); }
            }
            if (parts.Count == 2 && course.Teacher.Length == 0 && Regex.IsMatch(parts[1], @"^[\u4e00-\u9fff·]{2,4}$"))
            { course.Teacher = parts[1]; parts.RemoveAt(1); }
            // Remaining parts are joined without separators. An empty title throws instead of
            // returning null.
            course.Title = Title(string.Concat(parts));
            if (string.IsNullOrWhiteSpace(course.Title)) throw new InvalidDataException("有一格缺少课程名，请核对原表。");
            return course;
        }

        /// <summary>
        /// Each field holds a column index, or -1 while unseen. Read can run over a second header
        /// row, and a later match for the same field overwrites the earlier one.
        /// </summary>
        sealed class Fields
        {
            internal int Course = -1, Teacher = -1, Weeks = -1, Room = -1, Weekday = -1, Periods = -1,
                When = -1, Start = -1, End = -1;
            internal bool IsList => Course >= 0;
            internal void Read(string[] row)
            {
                for (int i = 0; i < row.Length; i++)
                {
                    // Headers are compared compacted, without a trailing colon and in lower case,
                    // so "Course Name:" matches "coursename".
                    string h = Compact(row[i]).TrimEnd(':').ToLowerInvariant();
                    // On a second header row, a time column whose cell now holds another non-empty
                    // label is released. The switch below sets it again if that label is still a
                    // time header.
                    if (i == When && h != "") When = -1;
                    switch (h)
                    {
                        case "course": case "coursename": case "subject": case "课程信息": case "教学名称": case "课程": case "课程名称": case "课程名": case "科目": case "教学科目": case "课程/环节": case "课程(环节)": case "课名": Course = i; break;
                        case "任课教师": case "任课老师": case "授课教师": case "主讲教师": case "teacher": case "instructor": case "授课老师": case "任课教师姓名": case "教师姓名": case "教师": case "老师": Teacher = i; break;
                        case "上课地点": case "上课教室": case "教室名称": case "教室": case "location": case "room": case "classroom": case "上课场地": case "教学场地": case "教学地点": case "地点": case "场地": Room = i; break;
                        case "weeks": case "week": case "周次范围": case "上课周": case "起止周次": case "上课周次": case "周次": case "教学周": case "周数": case "起止周": Weeks = i; break;
                        case "day": case "weekday": case "上课日程": case "上课星期": case "星期": case "星期几": case "周几": case "上课日": Weekday = i; break;
                        case "period": case "periods": case "星期节次": case "节次": case "节数": case "上课节次": case "课节": case "时间/节次": Periods = i; break;
                        case "time": case "上课时段": case "时间": case "上课时间": case "起止时间": case "时段": When = i; break;
                        case "start": case "starttime": case "开始时间": case "起始时间": case "开始": case "上课": Start = i; break;
                        case "end": case "endtime": case "下课时间": case "结束时间": case "结束": case "下课": End = i; break;
                    }
                }
            }
        }

        /// <summary>
        /// merged maps a merged range's top (row, column) to its last row. The top value is copied
        /// into empty cells below it so that each follow-on row sees it, and short rows are
        /// lengthened first.
        /// </summary>
        static List<CourseEntry> ListRows(List<string[]> rows, int first, Fields f, int week, Dictionary<Tuple<int, int>, int> merged)
        {
            if (merged != null)
                foreach (var range in merged)
                {
                    int row = range.Key.Item1, column = range.Key.Item2;
                    if (row < first || row >= rows.Count || column < 0 || column >= rows[row].Length) continue;
                    string value = Cell(rows[row], column);
                    for (int r = row + 1; r <= range.Value && r < rows.Count; r++)
                    {
                        var cells = rows[r]; if (Cell(cells, column) != "") continue;
                        if (cells.Length <= column) Array.Resize(ref cells, column + 1);
                        cells[column] = value; rows[r] = cells;
                    }
                }
            var result = new List<CourseEntry>();
            var starts = new List<PeriodTime>();
            // course and teacher come from the latest row that names a course. roomHint and
            // weekHint hold the previous row's room and week text, which fill blank cells in
            // follow-on rows until a new course resets them.
            string course = "", teacher = "", sourceWeek = "", roomHint = "", weekHint = "";
            for (int r = first; r < rows.Count; r++)
            {
                var row = rows[r];
                if (row.All(string.IsNullOrWhiteSpace)) continue;
                // A totals or notes row ends the list.
                if (row.Any(cell => Regex.IsMatch(Compact(cell), @"^(?:合计|总计|课程总数|总学分|说明|备注)[:\d]*$"))) break;
                string subject = Cell(row, f.Course), room = Cell(row, f.Room);
                sourceWeek = Cell(row, f.Weeks);
                string when = Cell(row, f.When);
                int startValue = Minute(Compact(Cell(row, f.Start))),
                    endValue = Minute(Compact(Cell(row, f.End))),
                    bare = Minute(when);
                // A time column that reads as one instant serves as the start when no start column
                // gave one.
                if (bare >= 0) { if (startValue < 0) startValue = bare; when = ""; }
                string value = Clean(when + " " + Cell(row, f.Periods));
                if (value == "" && startValue < 0 && endValue < 0 && Cell(row, f.Weekday) == "" && subject == "") continue;
                if (subject != "" && LooseSchedule.Noise(subject)) continue;
                if (subject.Length > 0)
                {
                    course = Title(subject); teacher = Cell(row, f.Teacher); roomHint = weekHint = "";
                }
                else
                {
                    if (Cell(row, f.Teacher).Length > 0) teacher = Cell(row, f.Teacher);
                    if (room == "") room = roomHint;
                    if (sourceWeek == "") sourceWeek = weekHint;
                }
                weekHint = sourceWeek; roomHint = room;
                string weekday = Compact(Cell(row, f.Weekday));
                int rowDay = Day(weekday);
                // A weekday cell that is not a plain day name is treated as timing text. For
                // example "周一第1-2节" sets day 0 through the prefix match below and leaves "第1-2节".
                if (rowDay < 0 && value == "" && weekday != "") value = weekday;
                // A week tag in the timing text replaces the week column's value.
                value = WeekTag.Replace(value, m => { sourceWeek = m.Groups[1].Value; return ""; });
                var prefix = Regex.Match(value, DayPrefix + @"[一二三四五六日天1-7]|^[一二三四五六日天](?=\s*[\[【(〔第\d])");
                if (prefix.Success) { rowDay = Day(prefix.Value); value = value.Remove(prefix.Index, prefix.Length); }
                string label; if (!InWeek(sourceWeek, value, week, out label)) continue;
                value = Regex.Replace(value, @"\(?[单双]周?\)?", "").Trim(',', ';');
                // Unreadable timing counts as none, so Draft can still place the course.
                Timing timing; try { timing = ParseTiming(value); } catch (InvalidDataException) { timing = null; }
                // Start and end columns override the parsed clock. A missing side keeps the parsed
                // read value, and the result is used only when it has a start.
                if (startValue >= 0 || endValue > 0)
                {
                    var tt = timing ?? new Timing(); tt.WithClock(startValue < 0 ? tt.ReadStart : startValue, endValue < 0 ? tt.ReadEnd : endValue);
                    if (tt.Start >= 0) timing = tt;
                }
                // A row with timing but no course, day, room or teacher only records a source
                // time.
                if (course == "" && rowDay < 0 && room == "" && Cell(row, f.Teacher) == "")
                { if (timing != null && timing.Start >= 0) starts.Add(timing.Source()); continue; }
                if (course == "") continue;
                // Draft receives the course title, and its room, teacher and week label are then
                // overwritten by this row's column values.
                var entry = Draft(course, week, rowDay, timing, result, true);
                if (entry == null) continue;
                if (room != "") entry.Room = room;
                if (teacher != "") entry.Teacher = teacher;
                if (label != "") entry.Weeks = label;
                result.Add(entry);
            }
            // The collected source times are attached only to the first entry.
            if (result.Count > 0 && starts.Count > 0) result[0].SourceTimes = starts;
            return result;
        }

        static List<CourseEntry> GridRows(List<string[]> rows, int header, Dictionary<int, int> columns, int week,
            Dictionary<Tuple<int, int>, int> merged)
        {
            // columns maps a column index to a weekday. Columns left of the first day column are
            // axis columns.
            int left = columns.Keys.Min();
            int last = rows.FindLastIndex(row => row.Any(c => !string.IsNullOrWhiteSpace(c)));
            var fields = new Fields();
            // Without a header row, the first row's axis cells are still searched for time column
            // names.
            if (header >= 0) fields.Read(rows[header]);
            else if (rows.Count > 0) fields.Read(rows[0].Take(left).ToArray());
            var axes = new Dictionary<int, Timing>();
            var inferred = new HashSet<int>();
            int ordinal = 0;
            for (int row = header + 1; row <= last; row++)
            {
                var values = rows[row];
                if (values.Any(c => Regex.IsMatch(Compact(c), @"^(?:分值|学分|合计|总计|总学分|备注|说明|公共基础课|总)[:\d]*$"))) break;
                // Meal and long-break rows are skipped without counting toward ordinal.
                bool special = values.Take(left).Any(c => Regex.IsMatch(Compact(c), @"^(?:午休|午餐|晚餐|大课间|课间休息)"));
                // Rows made only of axis labels or dates are skipped and not counted either.
                if (!special && values.All(c => string.IsNullOrWhiteSpace(c)
                    || Regex.IsMatch(Compact(c), @"^(?:节次|时间|时段|日期|星期|开始时间|结束时间|上课时间|下课时间|\d{1,2}[/月.]\d{1,2}日?)$"))
                    && values.Any(c => !string.IsNullOrWhiteSpace(c))) continue;
                if (special) continue;
                ordinal++;
                var axis = AxisRow(values, left, fields);
                // A row with neither periods nor a clock is numbered by its position among counted
                // rows and marked inferred. For example, the third counted row gets period 3.
                if (axis.First == 0 && axis.Start < 0) { axis.First = axis.Last = ordinal; inferred.Add(row); }
                axes[row] = axis;
            }
            bool blocks = IsBlockGrid(axes.Values);
            // In a block grid each row is a double period: row 1 becomes 1-2, row 3 becomes 5-6,
            // and row 7 becomes 13-13 because of the cap at 13.
            if (blocks) foreach (var t in axes.Values.Where(t => t.First > 0)) { t.First = t.First * 2 - 1; t.Last = Math.Min(13, t.Last * 2); }
            var result = new List<CourseEntry>();
            foreach (var axis in axes)
                foreach (var column in columns)
                {
                    string text = Cell(rows[axis.Key], column.Key);
                    if (text == "") continue;
                    var time = axis.Value;
                    var bottom = time;
                    // A merged cell takes its last period and end time from the axis of its bottom
                    // row. When that row has no axis, the cell's own row is used and the row is
                    // marked inferred.
                    if (merged != null && merged.TryGetValue(Tuple.Create(axis.Key, column.Key), out int end) && !axes.TryGetValue(end, out bottom))
                    {
                        bottom = time; inferred.Add(axis.Key);
                    }
                    // For example, a cell merged over rows with period 1 at 8:00-8:45 and period 2
                    // at 8:55-9:40 becomes periods 1-2 from 480 to 580.
                    var cellTiming = new Timing { First = time.First, Last = bottom.Last, Start = time.Start, End = bottom.End,
                        InferredStart = time.InferredStart, InferredEnd = bottom.InferredEnd };
                    // Periods are dropped when either row lacks them. When only one clock half is
                    // known, WithClock fills the other.
                    if (cellTiming.First == 0 || cellTiming.Last == 0) cellTiming.First = cellTiming.Last = 0;
                    if (cellTiming.Start < 0 && cellTiming.End >= 0 || cellTiming.Start >= 0 && cellTiming.End < 0)
                        cellTiming.WithClock(time.ReadStart, bottom.ReadEnd);
                    var pieces = text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                    // A multi-line cell is split into separate courses only when every line has
                    // '@' after its first character.
                    var cells = pieces.Length > 1 && pieces.All(s => s.IndexOfAny(new[] { '@', '＠' }) > 0)
                        ? pieces : new[] { text };
                    foreach (var cell in cells)
                    {
                        if (LooseSchedule.Noise(cell)) continue;
                        // An inconsistent timing is not passed on, so Draft falls back to a
                        // sequential placement.
                        bool guess = cellTiming.Last < cellTiming.First || cellTiming.Last > 30
                            || cellTiming.Last > 13 && cellTiming.Start < 0 || cellTiming.Start >= 0 && cellTiming.End <= cellTiming.Start;
                        var course = Draft(cell, week, column.Value, guess ? null : cellTiming, result, false);
                        if (course == null) continue;
                        // A row numbered by position, or a merge with an unknown end, gives up its
                        // periods when the course has no clock. The course's From and Until values
                        // become its clock, and both halves are marked inferred.
                        bool inheritedEnd = inferred.Contains(axis.Key) && course.Start < 0;
                        if (inheritedEnd) { course.Start = course.From; course.End = course.Until; course.InferredStart = course.InferredEnd = true; course.FirstPeriod = course.LastPeriod = 0; }
                        if (!guess) course.Review = ReviewHint(header < 0, inheritedEnd || cellTiming.Partial);
                        else if (header < 0) course.Review = ReviewHint(true, true);
                        result.Add(course);
                    }
                }
            if (result.Count > 0)
            {
                // Only rows with a read clock half are reported, and in block mode their period
                // numbers are reported as 0.
                var starts = axes.Values.Where(t => t.ReadStart >= 0 || t.ReadEnd >= 0).Select(t => t.Source(blocks)).ToList();
                if (starts.Count > 0) result[0].SourceTimes = starts;
            }
            return result;
        }

        /// <summary>
        /// Returns null when nothing was guessed.
        /// </summary>
        static string ReviewHint(bool guessDay, bool guessTime)
        {
            if (guessDay && guessTime) return "星期和时间暂按本周作息安排";
            if (guessDay) return "缺少星期，已按顺序暂排";
            if (guessTime) return "缺少完整节次或时间，已按本周作息暂排";
            return null;
        }

        /// <summary>
        /// Reads axis columns and named time columns. A bare time goes to the end when it is in the
        /// end column, or when it is later than a start already found; otherwise it is the start.
        /// So "8:00" and then "8:45" give 480 to 525. Other text goes through ParseTiming, and its
        /// periods and read clocks are kept.
        /// </summary>
        static Timing AxisRow(string[] row, int left, Fields fields)
        {
            var result = new Timing();
            int start = -1, end = -1;
            for (int i = 0; i < row.Length; i++)
            {
                if (i >= left && i != fields.When && i != fields.Start && i != fields.End && i != fields.Periods) continue;
                string text = Cell(row, i); if (text == "") continue;
                int minute = Minute(text);
                if (minute >= 0 && i != fields.Periods)
                {
                    if (i == fields.End || (i != fields.Start && start >= 0 && minute > start)) end = minute;
                    else start = minute;
                    continue;
                }
                Timing parsed; try { parsed = ParseTiming(text); } catch (InvalidDataException) { continue; }
                if (parsed == null) continue;
                if (parsed.First > 0) { result.First = parsed.First; result.Last = parsed.Last; }
                if (parsed.ReadStart >= 0) start = parsed.ReadStart;
                if (parsed.ReadEnd >= 0) end = parsed.ReadEnd;
            }
            result.WithClock(start, end);
            return result;
        }

        /// <summary>
        /// Rows qualify only as single periods up to 7. When some rows have both clock halves, a
        /// majority of at least 75 minutes decides: spans of 95, 95, 90 and 45 give 6 &gt; 4, so
        /// true. Otherwise the distinct read starts must lie at least 85 minutes apart, and no
        /// starts at all also gives true.
        /// </summary>
        static bool IsBlockGrid(IEnumerable<Timing> values)
        {
            var all = values.ToList();
            if (all.Any(t => t.First != t.Last || t.Last > 7)) return false;
            var exact = all.Where(t => t.ReadStart >= 0 && t.ReadEnd > t.ReadStart).ToList();
            if (exact.Count > 0) return exact.Count(t => t.End - t.Start >= 75) * 2 > exact.Count;
            var starts = all.Where(t => t.ReadStart >= 0).Select(t => t.ReadStart).Distinct().OrderBy(t => t).ToList();
            for (int i = 1; i < starts.Count; i++) if (starts[i] - starts[i - 1] < 85) return false;
            return true;
        }

        /// <summary>
        /// Rows are scanned top-down. A row with two or more weekday cells, or one weekday cell
        /// plus a time label, is the grid header. Before that, a row with a course column starts a
        /// list, and a following row containing 节次 or 周次 is read as a second header row.
        /// </summary>
        internal static List<CourseEntry> ParseRows(List<string[]> rows, int teachingWeek, Dictionary<Tuple<int, int>, int> merged = null)
        {
            if (rows.Count == 0) throw new InvalidDataException("表格为空。");
            int header = -1;
            var coordinates = new Dictionary<int, int>();
            for (int r = 0; r < rows.Count; r++)
            {
                coordinates.Clear();
                for (int c = 0; c < rows[r].Length; c++)
                {
                    string text = Compact(rows[r][c]);
                    if (!Regex.IsMatch(text, "^" + DayPrefix + "|^[一二三四五六日天]$")) continue;
                    int day = Day(text);
                    if (day >= 0) coordinates.Add(c, day);
                }
                if (coordinates.Count >= 2
                    || coordinates.Count == 1 && rows[r].Any(c => Regex.IsMatch(Compact(c), @"^(?:节次|课节|时间|时段|开始时间|上课时间|起止时间)$")))
                { header = r; break; }
                var first = new Fields(); first.Read(rows[r]);
                if (first.Course >= 0 && r + 1 < rows.Count && rows[r + 1].Any(c => Compact(c) == "节次" || Compact(c) == "周次"))
                {
                    first.Read(rows[r + 1]);
                    if (first.IsList) return ListRows(rows, r + 2, first, teachingWeek, merged);
                }
                if (first.IsList) return ListRows(rows, r + 1, first, teachingWeek, merged);
            }
            // Without a header, up to 3 leading axis columns are counted, always leaving at least
            // one. An axis column's non-empty cells must all be time labels, clock-like text or
            // period labels.
            if (header < 0)
            {
                int width = rows.Max(row => row.Length);
                int start = 0;
                while (start < Math.Min(3, width - 1))
                {
                    string[] values = rows.Select(row => Compact(Cell(row, start))).Where(s => s.Length > 0).ToArray();
                    if (values.Length == 0) break;
                    if (!values.All(s => Regex.IsMatch(s, @"^(?:节次|时间|时段|课节|开始时间|结束时间|上课时间|下课时间|[\d:.~-]+|第?\d{1,2}(?:-\d{1,2})?节[\d:.-]*)$"))) break;
                    start++;
                }
                if ((width <= 8 || width - start > 7) && LooseSchedule.TryReadList(rows, teachingWeek, out var recovered))
                    return recovered;
                // An 8-column table with no axis column recognised uses its first column as the
                // axis. Day columns are then numbered from Monday in order, and more than 7 of
                // them gives an empty result.
                if (start == 0 && width == 8) start = 1;
                if (width - start < 1 || width - start > 7) return new List<CourseEntry>();
                coordinates.Clear();
                for (int c = start; c < width; c++) coordinates.Add(c, coordinates.Count);
            }
            // Two header cells naming the same weekday throw.
            if (coordinates.Values.Distinct().Count() != coordinates.Count) throw new InvalidDataException("表格有重复的星期列，请只保留一周。");
            return GridRows(rows, header, coordinates, teachingWeek, merged);
        }

        /// <summary>
        /// Reads one free-text line with no known day, placing it after entries.
        /// </summary>
        internal static CourseEntry DraftLine(string text, int week, List<CourseEntry> entries) =>
            Draft(text, week, -1, null, entries, true);

        static CourseEntry Draft(string value, int week, int day, Timing timing, List<CourseEntry> previous, bool readInline = true)
        {
            string line = Clean(value);
            if (readInline)
            {
                // Field labels are dropped, and a weekday found in the text is cut out. It sets
                // the day only when the caller gave none.
                line = Regex.Replace(line, @"(?:上课时间|时间|节次|上课星期|周次)\s*:\s*", " ");
                line = Regex.Replace(line, @"星期\s*:\s*", "星期");
                var weekday = Regex.Match(line, DayPrefix + @"\s*(?:[一二三四五六日天]|[1-7](?!\d))");
                if (weekday.Success)
                {
                    if (day < 0) day = Day(weekday.Value);
                    line = line.Remove(weekday.Index, weekday.Length).Insert(weekday.Index, " ");
                }
                // After a weekday, a bare leading range such as "1-2" is read as periods by
                // appending 节.
                if (weekday.Success) line = Regex.Replace(line, @"^\s*(\d{1,2}-\d{1,2})(?=\s|$)", "$1节");
                var period = Regex.Match(line,
                    @"(?<![\d-])(?:第\s*)?(" + Number + @")\s*(?:[-,、]\s*(" + Number + @"))?\s*节");
                if (period.Success)
                {
                    if (timing == null) timing = ParseTiming(Compact(period.Value));
                    line = line.Remove(period.Index, period.Length).Insert(period.Index, " ");
                }
                // A lone clock time sets the start only when the line has no clock range, and the
                // end is then inferred as 45 minutes later.
                if (!Clock.IsMatch(line))
                {
                    var instant = Regex.Match(line, @"(?<!\d)\d{1,2}:\d\d(?!\d)");
                    if (instant.Success)
                    {
                        var t = timing ?? new Timing();
                        t.WithClock(Minute(instant.Value), -1);
                        if (t.Start >= 0) timing = t;
                        line = line.Remove(instant.Index, instant.Length);
                    }
                }
                // Separators become spaces, except those followed by a week range, which WeekTag
                // in ParseCell still needs.
                line = Regex.Replace(line, @"\s*([,|;])\s*(?!\d{1,2}(?:-\d{1,2})?周)", " ");
                line = Regex.Replace(line, @"(?:\[\s*\]|\(\s*\)|【\s*】)", " ");
                line = Regex.Replace(line, @"\s+", " ").Trim(' ', ':', '-');
            }
            if (LooseSchedule.Noise(line)) return null;
            bool guess = day < 0;
            // Without a day, entries cycle Monday through Sunday by count: 9 earlier entries give
            // day 2. The slot is the number of entries already on that day, modulo 7, and picks
            // Schedule.Starts and Schedule.Ends when timing must be filled in.
            if (guess) day = previous.Count % 7;
            int slot = previous.Count(c => c.Day == day) % 7;
            bool autoTime = timing == null || timing.Last > 30 || timing.Last > 13 && timing.Start < 0;
            if (autoTime) timing = new Timing { Start = Schedule.Starts[slot], End = Schedule.Ends[slot],
                InferredStart = true, InferredEnd = true };
            var clock = Clock.Match(line);
            // A clock range with an unreadable start, or an end not after its start, is removed so
            // that ParseCell does not try it.
            if (clock.Success && (Minute(clock.Groups[1].Value) < 0 || Minute(clock.Groups[2].Value) <= Minute(clock.Groups[1].Value)))
            { line = line.Replace(clock.Value, ""); clock = Match.Empty; }
            if (readInline)
            {
                // When only clocks, weeks, labels and parity remain, the line is tested as noise
                // and dropped.
                string title = WeekTag.Replace(Clock.Replace(line, ""), "");
                title = Regex.Replace(title, @"(?:教师|老师|教室|地点|场地|任课教师|授课教师)\s*:\s*\S+|[单双]周", "");
                if (LooseSchedule.Noise(title.Trim(' ', ':', '-'))) return null;
            }
            var course = ParseCell(line, day, timing, week);
            if (course == null) return null;
            // The time counts as guessed only when no valid clock range in the text could replace
            // it.
            course.Review = ReviewHint(guess, (autoTime || timing.Partial) && !clock.Success);
            return course;
        }
    }
}
