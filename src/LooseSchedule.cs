/*
 * Converts loosely structured timetables, given as table rows or free text, into course entries
 * through CourseImport. Every cell or line first goes through Normalize, which applies NFKC, caps
 * the length, and rewrites whole-date cells and English day names into the 周X form the later
 * patterns expect. ReadRows finds tables that put one weekday per row and transposes them before
 * parsing. TryReadList decides whether narrow rows are really a text list. Read drops noise lines,
 * joins label lines onto the previous course and carries a lone weekday line down to the lines
 * after it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace WeekDesk {
    internal static class LooseSchedule {
        static readonly Regex EnglishDay = new Regex(@"\b(Mon(?:day)?|Tue(?:sday)?|Wed(?:nesday)?|Thu(?:rsday)?|Fri(?:day)?|Sat(?:urday)?|Sun(?:day)?)\b\.?", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        static readonly string[] Weekdays = { "mon", "tue", "wed", "thu", "fri", "sat", "sun" };
        static string Normalize(string s) {
            if (string.IsNullOrWhiteSpace(s)) return "";
            if (s.Length > 2048) throw new InvalidDataException("课程行过长，请只保留课表区域。");
            s = s.Normalize(System.Text.NormalizationForm.FormKC).Trim();
            DateTime d;
            // NFKC turns full-width punctuation such as "：" into ":", so later patterns only need
            // the ASCII colon. A cell that is only a date becomes its weekday: DayOfWeek counts
            // Sunday as 0, so (0+6)%7=6 gives 日 and Monday gives (1+6)%7=0, 一. Otherwise each
            // English day name, with an optional trailing dot, is rewritten from its first three
            // letters, so "Tue." becomes "周二".
            return Regex.IsMatch(s, @"^\d{4}[-./年]\d{1,2}[-./月]\d{1,2}日?$") && DateTime.TryParse(s, out d) ? "周" + "一二三四五六日"[((int)d.DayOfWeek + 6) % 7] : EnglishDay.Replace(s, m => "周" + "一二三四五六日"[Array.IndexOf(Weekdays, m.Value.Substring(0, 3).ToLowerInvariant())]);
        }
        /// <summary>
        /// True for text with no letters at all (CJK counts as letters), for lines that start with
        /// a personal-detail or footer keyword, and for lines that are nothing but a heading or
        /// label, such as "第3-4节", "周三", "A101" or anything ending in 学期, with an optional colon at
        /// the end.
        /// </summary>
        internal static bool Noise(string text) {
            string squashed = Regex.Replace(text, @"\s+", "");
            return !Regex.IsMatch(squashed, @"[\p{L}]") || Regex.IsMatch(squashed, @"^(?:姓名|学号|学生姓名|身份证|手机号码|(?:班级|学院|院系|年级|专业|校区|教学班|学分)(?:[:：]|$)|学年学期|打印时间|制表日期|备注|说明|合计|总计|总学分|共\d+门|第\d+页|上课班级|课程总数|选课人数|课程代码|课程序号)") || Regex.IsMatch(squashed, @"^(?:.{0,48}(?:课程表|课表|课表查询|课程安排表|教学安排表|课程清单|课表明细)|.*(?:学期|学年)|课程(?:名|名称)?|科目|时间|星期|周次|节次|教室|任课教师|地点|上午|下午|中午|晚上|午休|休息|无课?|待定|周[一二三四五六日天1-7]|星期[一二三四五六日天1-7]|第?[\d一二三四五六七八九十]+(?:-?\d+)?[周节]|(?:单|双)周|[A-Za-z]\d{3,5})[:：]?$");
        }
        /// <summary>
        /// An empty table gives an empty list. Tables with more than 512 rows or any row wider than
        /// 128 cells are rejected before any cell is normalized.
        /// </summary>
        internal static List<CourseEntry> ReadRows(List<string[]> rows, int teachingWeek, Dictionary<Tuple<int, int>, int> merged = null) {
            if (rows.Count == 0) return new List<CourseEntry>();
            if (rows.Count > 512 || rows.Any(r => r.Length > 128)) throw new InvalidDataException("表格过大，请只选课表所在区域。");
            var norm = rows.Select(r => r.Select(Normalize).ToArray()).ToList();
            // The first row whose first cell is a lone weekday, and that has more than one cell,
            // marks a possible days-as-rows layout.
            int firstDayRow = norm.FindIndex(r => r.Length > 1 && Regex.IsMatch(r[0], @"^(星期|周|礼拜)?[一二三四五六日天]$"));
            // The check is skipped when a course-name header appears above that row, or when the
            // row holds further weekdays, because then the days run across the columns instead.
            if (firstDayRow >= 0 && !norm.Take(firstDayRow).Any(r => r.Any(v => Regex.IsMatch(v, @"^(课程名?称?|科目|课名|course|subject)$", RegexOptions.IgnoreCase))) && norm[firstDayRow].Skip(1).All(s => !Regex.IsMatch(s, @"^(星期|周|礼拜)?[一二三四五六日天]$"))) {
                var recs = norm.Skip(firstDayRow).Where(r => r.Length > 1 && CourseImport.Day(r[0]) >= 0).ToList();
                var labRow = firstDayRow > 0 ? norm[firstDayRow - 1] : new string[0];
                // The row above the first day row counts as a period-label row if any cell after
                // the first looks like a time or period number, such as "8:00" or "第3节".
                bool labels = labRow.Skip(1).Any(s => Regex.IsMatch(s, @"\d+[:节\-~至]|^第?[一二三四五六七八九十\d]+节?$"));
                // Without labels, transposing also needs at least two day rows, at least four
                // columns, and no cell that carries its own time or period range.
                if (recs.Count > 0 && recs.Count <= 7 && (labels || (recs.Count >= 2 && recs.Max(r => r.Length) >= 4 && !recs.Any(r => r.Skip(1).Any(s => Regex.IsMatch(s, @"\d+:\d+|第?\d+[-~]\d+节")))))) {
                    // Transpose: day columns, period rows.
                    var periods = new List<string[]> { new[] { "节次" }.Concat(recs.Select(r => r[0])).ToArray() };
                    int cols = Math.Max(recs.Max(r => r.Length), labels ? labRow.Length : 0);
                    // Each column becomes one period row: its label, or "" when there is none,
                    // followed by that column's cell from every day row, with "" where a row is
                    // shorter. For example, labels ["", "1-2", "3-4"] with rows ["周一", "高数", ""]
                    // and ["周二", "", "英语"] give ["1-2", "高数", ""] and ["3-4", "", "英语"] under the
                    // header ["节次", "周一", "周二"].
                    for (int col = 1; col < cols; col++) periods.Add(new[] { labels && col < labRow.Length ? labRow[col] : "" }.Concat(recs.Select(r => col < r.Length ? r[col] : "")).ToArray());
                    // The merged-cell map is not passed on, since its row and column keys index
                    // the untransposed layout.
                    return CourseImport.ParseRows(periods, teachingWeek, null);
                }
            }
            return CourseImport.ParseRows(norm, teachingWeek, merged);
        }
        internal static bool TryReadList(List<string[]> rows, int week, out List<CourseEntry> result) {
            result = null;
            int maxCols = rows.Max(r => r.Length);
            // Single-column rows are read as plain text, one line per row's first cell.
            if (maxCols <= 1) { result = Read(string.Join("\n", rows.Select(r => r.FirstOrDefault())), week); return true; }
            // Returns false, so the rows stay a table, when there are at most 8 columns, no cell
            // starts with a weekday or a "教师:"-style label, and either there are more than 4
            // columns or no cell after the first looks like a room code or a "…老师" name.
            if (maxCols <= 8 && !rows.Any(r => r.Any(s => Regex.IsMatch(s ?? "", @"^(?:星期|周|礼拜)[一二三四五六日天1-7]|^(?:教师|教室|地点|课程名?):"))) && (maxCols > 4 || !rows.Any(r => r.Skip(1).Any(s => Regex.IsMatch(s ?? "", @"^[A-Za-z]{1,3}-?\d{2,4}$|^[^@]{1,10}楼[A-Za-z]?\d{2,4}$|^\S{1,5}老师$")))))
                return false;
            // Cells are joined with spaces, and a bare range such as "3-4" becomes "3-4节" so it
            // reads as a period.
            result = Read(string.Join("\n", rows.Select(row => string.Join(" ", row.Select(c => Regex.IsMatch(c ?? "", @"^\d{1,2}-\d{1,2}$") ? c + "节" : c)))), week);
            return true;
        }
        internal static List<CourseEntry> Read(string text, int teachingWeek) {
            var result = new List<CourseEntry>(); if (string.IsNullOrWhiteSpace(text)) return result;
            // Input over 1 MiB of characters is rejected before it is split into lines.
            if (text.Length > 1048576) throw new InvalidDataException("文字过多，请只选取课程部分。");
            var segments = new List<string>(); string dayContext = "";
            foreach (var raw in Regex.Split(text, @"[\n\r]+")) {
                string segment = Normalize(raw);
                // A line that is only a weekday sets the day context and is not kept itself. Blank
                // lines do not reset it, so it lasts until the next weekday line.
                if (Regex.IsMatch(segment, @"^(星期|周|礼拜)[一二三四五六日天1-7]:?$")) { dayContext = segment.TrimEnd(':'); continue; }
                if (segment.Length == 0) continue;
                // Leading bullets and numbering such as "1、", "2." or "(3)" are removed. The
                // (?!\d) keeps text like "10.30" intact.
                segment = Regex.Replace(segment, @"^(?:[•·●▪◆★*]+|\d{1,3}[、.)](?!\d)|\(\d{1,3}\))\s*", "");
                // A line that starts with a teacher, place or time label is joined to the previous
                // course line. This runs before the noise check, so such lines are not dropped as
                // headings.
                if (segments.Count > 0 && Regex.IsMatch(segment, @"^(?:教师|任课教师|授课教师|老师|上课地点|地点|上课教室|教室|场地|时间|上课时间|节次|周次|星期)\s*:")) { segments[segments.Count - 1] += " " + segment; continue; }
                if (Noise(segment)) continue;
                // A weekday on its own line applies to the following course lines.
                if (dayContext != "" && !Regex.IsMatch(segment, @"(?:星期|周|礼拜)[一二三四五六日天1-7]")) segment = dayContext + " " + segment;
                segments.Add(segment);
                if (segments.Count > 512) throw new InvalidDataException("课程行过多，请只保留课表区域。");
            }
            // DraftLine gets each line together with the list built so far, and only non-null
            // drafts are added.
            foreach (var segment in segments) { var c = CourseImport.DraftLine(segment, teachingWeek, result); if (c != null) result.Add(c); }
            return result;
        }
    }
}
