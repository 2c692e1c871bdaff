/*
 * Turns the bytes of a simple PDF timetable into course entries, or returns null when any part of
 * the layout cannot be verified. TryRead decodes the file one byte per character and finds each
 * page's content stream through its /Contents reference. It inflates the stream when it is flagged
 * and collects every positioned text fragment with its page, coordinates, font size and bold flag.
 * Columns then finds the weekday header row, slices the page into day columns, reads period
 * numbers and times from the rail left of the first column, and builds titles, weeks, rooms and
 * teachers from each column. Active filters every entry by the teaching week, and one byte budget
 * caps the decompressed text across all pages.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace WeekDesk
{
    /// <summary>
    /// Recovers the visible text coordinates from simple PDF content streams so rows can be mapped back to
    /// periods and weekday columns. It is deliberately limited to unencrypted PDFs whose exact page and
    /// stream structure can be verified; every truncated, recoded or malformed case returns null so the
    /// exact-label review path remains authoritative.
    /// </summary>
    internal static class PdfTimetable
    {
        // Laid-out `obj/stream/endstream` markers and unencrypted text operators are ASCII. Decoding one
        // byte as one code point keeps MatchCollection Index/Length aligned with the byte offsets used by
        // substring slicing; UTF-8/16 recode code-point sequences and can omit invalid bytes.
        private static readonly Encoding Bytes = Encoding.GetEncoding(28591);
        /// <summary>
        /// Captures the object number (group 1), the declared byte length (group 2) and whether the
        /// stream is FlateDecode (group 3). Only generation-0 objects whose dictionary holds
        /// nothing but /Length and an optional filter match, and the trailing newline is consumed
        /// so Index+Length lands on the first stream byte.
        /// </summary>
        private static readonly Regex StreamHeader = new Regex(
            @"(?m)^(\d{1,8})\s+0\s+obj\s*<<\s*/Length\s*(\d{1,8})\s*(/Filter\s*/FlateDecode\s*)?>>\s*stream\r?\n");
        // WPS emits one text-showing operator per visible fragment, preceded by an immediate page-local
        // absolute matrix. One-byte strings also keep the IndexOf/Length offsets exact.
        private static readonly Regex PositionedText = new Regex(
            @"1\s+0\s+0\s+1\s+([\d.]{1,12})\s+([\d.]{1,12})\s+Tm\s+([^()]{0,128})\(((?:[^\\()]|\\[\s\S]){0,4096})\)\s*Tj");
        /// <summary>
        /// Matches a fragment that is only a weekday header; its last character, with 天 mapped to
        /// 日, later gives the weekday index.
        /// </summary>
        private static readonly Regex Header = new Regex(@"^(?:星期|礼拜|周)([一二三四五六日天])$");
        /// <summary>
        /// Matches a period label at the start of a fragment, optionally bracketed, with a single
        /// number or a range in groups 1 and 2; the match length is later used to strip the label
        /// off the cell body.
        /// </summary>
        private static readonly Regex Period = new Regex(
            @"^[(（【\[]?第?(\d{1,2})(?:[-～~至–—](\d{1,2}))?节[）)】\]]?");
        /// <summary>
        /// Every part after the first number is optional, so any one- or two-digit run in a label
        /// counts as a range, for example "1-16周(单)" gives 1, 16 and the odd marker in group 3.
        /// </summary>
        private static readonly Regex Week = new Regex(
            @"第?(\d{1,2})(?:[-～~至–—](\d{1,2}))?周?(?:[（(]?([单双])周?[）)]?)?");

        /// <summary>
        /// One visible fragment in PDF user space, where Y grows upward, so sorting by descending Y
        /// reads a page top to bottom.
        /// </summary>
        private sealed class Line
        {
            internal double X, Y, Size;
            internal int Page;
            internal string Text;
            internal bool Bold;
        }
        /// <summary>
        /// Null on any mismatch: an encrypted file, a missing CMap name, a /Contents count other
        /// than pageCount, a missing stream header, an inflate failure, an undecodable string, more
        /// than 12000 fragments, or a page with no positioned text.
        /// </summary>
        internal static List<CourseEntry> TryRead(byte[] bytes, int pageCount, int teachingWeek)
        {
            string pdf = Bytes.GetString(bytes);
            // The exact table is Type0/Identity-H, UniGB-UCS2 CMap with an unencrypted text stream per page.
            // Widths, descriptors and other fonts around that contract are intentionally not inspected.
            if (!pdf.Contains("/UniGB-UCS2-H") || pdf.Contains("/Encrypt"))
                return null;
            MatchCollection pageContents = Regex.Matches(pdf, @"/Contents\s+(\d{1,8})\s+0\s+R\b");
            if (pageContents.Count != pageCount)
                return null;
            // Keyed by object number; a later header with the same number overwrites an earlier
            // one.
            Dictionary<string, Match> headers = new Dictionary<string, Match>();
            foreach (Match m in StreamHeader.Matches(pdf))
                headers[m.Groups[1].Value] = m;
            List<Line> lines = new List<Line>();
            // Shared by all pages: each page's decoded length is subtracted, so the total text
            // read stays within 4 MiB.
            int budget = 4 * 1024 * 1024;
            for (int page = 0; page < pageContents.Count; page++)
            {
                Match header;
                if (!headers.TryGetValue(pageContents[page].Groups[1].Value, out header))
                    return null;
                string body;
                try { body = ReadContent(bytes, header, budget); }
                // Deflate errors are malformed/recoded streams, not runtime faults. Keep the fail-closed
                // contract rather than rethrowing.
                catch (InvalidDataException) { return null; }
                if (body == null)
                    return null;
                budget -= body.Length;
                // fontSize resets to 0 per page but carries across fragments, because a Tf
                // operator only appears before some fragments.
                double fontSize = 0; int linesBefore = lines.Count;
                foreach (Match m in PositionedText.Matches(body))
                {
                    string operators = m.Groups[3].Value;
                    // Only the operators between the matrix and the string are searched, so a size
                    // set anywhere else is not seen.
                    Match font = Regex.Match(operators, @"([\d.]+)\s+Tf");
                    if (font.Success && !Number(font.Groups[1].Value, out fontSize))
                        return null;
                    string text = Decode(m.Groups[4].Value);
                    if (text == null || lines.Count > 12000)
                        return null;
                    if (text.Length == 0)
                        continue;
                    // WPS may reveal one table header in successively bolder fragments. Keep the operator
                    // property with its own position instead of inferring it from the next fragment.
                    Line line = new Line { Text = text, Page = page, Size = fontSize, Bold = operators.Contains("2 Tr") };
                    if (!Number(m.Groups[1].Value, out line.X) || !Number(m.Groups[2].Value, out line.Y))
                        return null;
                    lines.Add(line);
                }
                // A page that yields no fragments fails the whole read.
                if (lines.Count == linesBefore)
                    return null;
            }
            return Columns(lines, teachingWeek);
        }
        /// <summary>
        /// Accepts only digits with a decimal point under the invariant culture; signs, exponents
        /// and group separators fail, and callers treat that as malformed input.
        /// </summary>
        private static bool Number(string value, out double n)
        {
            return double.TryParse(value, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out n);
        }
        /// <summary>
        /// Uncompressed streams are sliced directly, within the remaining budget. FlateDecode
        /// streams skip the 2-byte zlib header and drop the 4-byte Adler-32 trailer, because
        /// DeflateStream reads raw deflate data only.
        /// </summary>
        private static string ReadContent(byte[] source, Match header, int remaining)
        {
            int cursor = header.Index + header.Length;
            int length = int.Parse(header.Groups[2].Value);
            // A length too short for the zlib header and checksum, or running past the file, fails shut
            // instead of importing an ambiguous or impossible text stream.
            if (length < 6 || cursor + length > source.Length)
                return null;
            if (!header.Groups[3].Success)
            {
                if (length > remaining) return null;
                return Bytes.GetString(source, cursor, length);
            }
            using (MemoryStream raw = new MemoryStream(source, cursor + 2, length - 6))
            using (DeflateStream inflate = new DeflateStream(raw, CompressionMode.Decompress))
            using (MemoryStream text = new MemoryStream())
            {
                byte[] buffer = new byte[8192]; int n;
                while ((n = inflate.Read(buffer, 0, buffer.Length)) > 0)
                {
                    // Checked before each write, so an oversized stream stops as soon as it would
                    // cross the budget.
                    if (text.Length + n > remaining) return null;
                    text.Write(buffer, 0, n);
                }
                // GetBuffer avoids a copy; only its first Length bytes are valid.
                return Bytes.GetString(text.GetBuffer(), 0, (int)text.Length);
            }
        }
        /// <summary>
        /// Reads a PDF literal of two-byte big-endian code units. Escapes are resolved first: named
        /// ones become control characters, octal ones become one byte masked to 8 bits (\400
        /// becomes 0), and any other escaped character, parentheses and backslash included, stands
        /// for itself. An odd byte count, a replacement character or a control character after
        /// trimming gives null.
        /// </summary>
        private static string Decode(string literal)
        {
            literal = Regex.Replace(literal, @"\\([0-7]{1,3}|[\s\S])", delegate(Match m)
            {
                string value = m.Groups[1].Value;
                int escape = "nrtbf".IndexOf(value[0]);
                if (escape >= 0) return "\n\r\t\b\f"[escape].ToString();
                // The '7' bound keeps an escaped 8 or 9, which the pattern matches as a single
                // character, literal.
                if (char.IsDigit(value[0]) && value[0] <= '7')
                    return ((char)(Convert.ToInt32(value, 8) & 0xff)).ToString();
                return value;
            });
            if (literal.Length % 2 != 0)
                return null;
            // Trimming happens after decoding, so a fragment of only spaces becomes empty and
            // TryRead skips it.
            string s = Encoding.BigEndianUnicode.GetString(Bytes.GetBytes(literal)).Trim();
            if (s.Contains("\uFFFD") || s.Any(char.IsControl))
                return null;
            return s;
        }
        private static List<CourseEntry> Columns(List<Line> lines, int teachingWeek)
        {
            // Takes the largest group of header fragments sharing one page and an exact Y; on a
            // tie the first group met wins.
            var headers = lines.Where(l => Header.IsMatch(l.Text)).GroupBy(l => new { l.Page, l.Y })
                .OrderByDescending(g => g.Count()).FirstOrDefault();
            if (headers == null || headers.Count() < 2 || headers.Count() > 7)
                return null;

            List<Line> sortedHeaders = headers.OrderBy(l => l.X).ToList();
            // Each cut estimates a header's centre by taking a glyph as wide as the font size: a
            // two-character header at X=100, size 10, gives 110.
            double[] cuts = sortedHeaders.Select(l => l.X + (l.Text.Length * l.Size / 2)).ToArray();
            // Fragments left of edge form the period rail; with centres 110 and 190, edge is 70.
            double edge = cuts[0] - (cuts[1] - cuts[0]) / 2;
            if (cuts[1] <= cuts[0]) return null;
            // Only fragments below the header row on its page, or on later pages, are kept, in
            // reading order.
            var content = lines.Where(l => l.Page > headers.Key.Page
                || (l.Page == headers.Key.Page && l.Y < headers.Key.Y)).OrderBy(l => l.Page)
                .ThenByDescending(l => l.Y).ThenBy(l => l.X).ToList();
            // The side rail is part of the same text layer. Index by period numbers and keep adjacent
            // start/end markers paired.
            Dictionary<int, PeriodTime> captured = new Dictionary<int, PeriodTime>();
            var periodMarks = content.Where(l => l.X < edge).ToList();
            // A period number followed by a time forms a label; a third fragment counts as the end
            // only if it reads as a later time, and the start must be below 1440.
            for (int i = 0; i + 1 < periodMarks.Count; i++)
            {
                int period, start;
                if (!int.TryParse(periodMarks[i].Text.Trim('第', '节'), out period)
                    || period < 1 || period > 30
                    || !Ui.ReadTime(periodMarks[i + 1].Text, out start) || start >= 1440) continue;
                PeriodTime time = new PeriodTime { Number = period, Start = start };
                int end;
                if (i + 2 < periodMarks.Count && Ui.ReadTime(periodMarks[i + 2].Text, out end) && start < end)
                    time.End = end;
                // A label with an end time replaces an earlier one; otherwise the first label for a period
                // is kept.
                if (time.End >= 0 || !captured.ContainsKey(period)) captured[period] = time;
            }
            // True when more than half of the labels with a positive span last 75 minutes or more;
            // labels without an end never count. Then every label's Number becomes 0, captured
            // keeps its keys, and courses get no period range.
            bool consecutiveSlots = captured.Values.Count(c => c.End - c.Start >= 75) * 2
                > captured.Values.Count(c => c.End > c.Start);
            if (consecutiveSlots)
                foreach (PeriodTime time in captured.Values) time.Number = 0;
            List<CourseEntry> courses = new List<CourseEntry>();
            int exact = 0;
            for (int day = 0; day < sortedHeaders.Count; day++)
            {
                // 0 for 一 through 6 for 日, taken from the header text rather than the column's
                // position.
                int weekday = "一二三四五六日".IndexOf(sortedHeaders[day].Text.Replace('天', '日').Last());
                // A column ends at the midpoint to the next centre; the last one mirrors its left
                // distance, so with edge 150 and centre 190 it ends at 230. Assigning edge
                // afterwards makes each column start where the previous one ended.
                double right = day + 1 < cuts.Length ? (cuts[day] + cuts[day + 1]) / 2 : 2 * cuts[day] - edge;
                var cell = content.Where(l => l.X >= edge && l.X < right).ToList(); edge = right;
                // Starts at 1 because a title needs a fragment before the period line.
                for (int periodLine = 1; periodLine < cell.Count; periodLine++)
                {
                    Match period = Period.Match(cell[periodLine].Text);
                    if (!period.Success) continue;
                    // The title is the fragment before the period line plus any directly preceding run of
                    // bold fragments.
                    int titleStart = periodLine - 1;
                    while (titleStart > 0 && cell[titleStart - 1].Bold && cell[titleStart].Bold)
                        titleStart--;
                    string title = string.Concat(cell.Skip(titleStart).Take(periodLine - titleStart)
                        .Select(l => l.Text)).TrimEnd('◇', '◆', '♠', '☆', '★', '▲', '△', '●', '○', '※', ' ');
                    // The body runs from the period line through at most 29 more fragments,
                    // stopping at the first bold one.
                    string body = string.Concat(cell.Skip(periodLine).Take(30).TakeWhile(l => !l.Bold)
                        .Select(l => l.Text));
                    // Needs a slash-separated body; the text between the period label and the
                    // first slash is the weeks field, e.g. "3-4节1-16周/..." gives "1-16周".
                    if (title.Length == 0 || title.Length > 120 || body.Length < period.Length || !body.Contains("/")) continue;
                    string weeks = body.Substring(period.Length).Split('/')[0].Trim();
                    CourseEntry course = new CourseEntry
                    {
                        Day = weekday,
                        Title = title,
                        Weeks = weeks,
                        Room = Regex.Match(body, @"/(?:场地|教室|地点|上课地点|上课教室)[:：]([^/]{1,100})").Groups[1].Value.Trim(),
                        Teacher = Regex.Match(body, @"/(?:任课教师|教师|老师)[:：]([^/]{1,80})").Groups[1].Value.Trim()
                    };
                    // Entries with neither room nor teacher are dropped. exact counts well-formed
                    // entries before the week filter, so a file whose courses are all inactive
                    // this week gives an empty list, not null.
                    if (weeks.Length > 100 || (course.Room == "" && course.Teacher == "")) continue;
                    exact++;
                    if (!Active(weeks, teachingWeek)) continue;
                    int first = int.Parse(period.Groups[1].Value);
                    int last = period.Groups[2].Success ? int.Parse(period.Groups[2].Value) : first;
                    PeriodTime firstTime, lastTime;
                    // Times apply only when both period labels were captured and the last one does
                    // not start before the first.
                    if (captured.TryGetValue(first, out firstTime) && captured.TryGetValue(last, out lastTime) && firstTime.Start <= lastTime.Start)
                    {
                        course.Start = firstTime.Start;
                        // A course spanning several periods runs from the first period's start to the last
                        // period's end.
                        course.End = lastTime.End;
                        // When the last period has no printed end, infer a 45-minute end and flag it for review.
                        if (course.End < 0) { course.End = Math.Min(1440, lastTime.Start + 45); course.InferredEnd = true; course.Review = "结束时间根据原表作息推算"; }
                    }
                    // Period numbers are kept only when the rail is not in block mode and the
                    // range fits 1..13 without a time, or 1..30 with one; an entry that has
                    // neither is flagged for review.
                    if (!consecutiveSlots && first > 0 && first <= last && last <= (course.Start < 0 ? 13 : 30))
                    {
                        course.FirstPeriod = first;
                        course.LastPeriod = last;
                    }
                    else if (course.Start < 0)
                        course.Review = "请核对时段（原表 " + period.Value + "）";
                    // Counts the Schedule.Ends values at or before course.From, capped at 6.
                    course.Slot = Math.Min(6, Schedule.Ends.Count(t => t <= course.From));
                    courses.Add(course);
                }
            }
            // Use the real imported rows, not the schedule's default slot layout, so the editor can
            // reference any captured row label.
            if (courses.Count > 0 && captured.Count > 0)
                courses[0].SourceTimes = captured.OrderBy(c => c.Key).Select(c => c.Value).ToList();
            // Null when no entry was well-formed, so a layout that only resembles a timetable is
            // rejected.
            return exact > 0 ? courses : null;
        }
        // Checks whether a week label covers the given teaching week, honouring odd/even markers.
        private static bool Active(string label, int teachingWeek)
        {
            // A non-positive teaching week turns filtering off.
            if (teachingWeek <= 0) return true;
            // With no ranges, a label marked 单 is active only in odd weeks and one marked 双 only
            // in even weeks; the odd marker wins when both appear, and an unmarked label is always
            // active.
            MatchCollection ranges = Week.Matches(label);
            // Without a week range only the odd/even marker decides.
            if (ranges.Count == 0)
                return !label.Contains("单") ? !label.Contains("双") || teachingWeek % 2 == 0
                    : teachingWeek % 2 == 1;
            // Any one matching range makes the label active: week 7 fails "1-8周(双)" on parity but
            // passes "1-8周".
            foreach (Match m in ranges)
            {
                int first = int.Parse(m.Groups[1].Value);
                int last = m.Groups[2].Success ? int.Parse(m.Groups[2].Value) : first;
                if (teachingWeek < first || teachingWeek > last) continue;
                if (m.Groups[3].Success && m.Groups[3].Value != (teachingWeek % 2 == 0 ? "双" : "单")) continue;
                return true;
            }
            return false;
        }
    }
}
