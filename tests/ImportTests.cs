/*
 * Exercises the week-import path end to end: each test writes a small file into a per-test
 * temporary folder, or passes text straight in, and checks the CourseEntry list that comes back.
 * CSV, XLSX, DOCX, RTF and GBK-encoded input all carry the same Grid and share the AssertGrid
 * expectations, so the readers must agree on day, minutes, room, teacher and periods. Other cases
 * cover named-column lists, loose pasted lines, a merged spreadsheet cell, a hand-built PDF text
 * layer, the app's own template, teaching-week filtering, rows with unread cells and the legacy
 * Word table text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace WeekDesk.Tests
{
    // Each job imports one week as CourseDialog does: files through ScheduleReader.ReadAsync,
    // pasted text through WeekFiles.ParseEntries.
    public sealed class ImportTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own empty folder.
        /// </summary>
        readonly string folder = Directory.CreateTempSubdirectory("weekdesk").FullName;

        /// <summary>
        /// Recursive delete, since each test leaves its written file behind.
        /// </summary>
        public void Dispose() { Directory.Delete(folder, true); }

        /// <summary>
        /// Returns the full path because the readers take a path rather than bytes.
        /// </summary>
        string Write(string name, byte[] data)
        {
            string path = Path.Combine(folder, name);
            File.WriteAllBytes(path, data);
            return path;
        }

        /// <summary>
        /// Builds an in-memory zip with one entry per part, which is all the xlsx and docx readers
        /// see of an Office package.
        /// </summary>
        static byte[] Zip(params (string Name, string Text)[] parts)
        {
            var memory = new MemoryStream();
            // leaveOpen keeps the MemoryStream usable after the archive is disposed, and that
            // disposal is what writes the zip's central directory, so ToArray must come after the
            // using block.
            using (var archive = new ZipArchive(memory, ZipArchiveMode.Create, true))
                foreach (var part in parts)
                    using (var writer = new StreamWriter(archive.CreateEntry(part.Name).Open()))
                        writer.Write(part.Text);
            return memory.ToArray();
        }

        /// <summary>
        /// Fails unless exactly one entry has the title, so a duplicated or missing course is
        /// caught here.
        /// </summary>
        static CourseEntry Single(List<CourseEntry> entries, string title)
        {
            return Assert.Single(entries, c => c.Title == title);
        }

        /// <summary>
        /// One week as a grid: a period and bell-time rail, then a course on Monday and Tuesday.
        /// </summary>
        static readonly string[][] Grid =
        {
            new[] { "节次", "周一", "周二" },
            new[] { "第1-2节 08:00-09:35", "高等数学@A101", "" },
            new[] { "第3-4节 09:55-11:30", "", "大学英语@李四@B202" },
        };

        /// <summary>
        /// Rows end with "\n", including the last, so the reader also sees a trailing empty line.
        /// </summary>
        static string Csv => string.Join("\n", Grid.Select(row => string.Join(",", row))) + "\n";

        /// <summary>
        /// Worked minutes: 08:00-09:35 is 480-575 and 09:55-11:30 is 595-690, read from the rail
        /// cell of each course's row.
        /// </summary>
        static void AssertGrid(List<CourseEntry> entries)
        {
            Assert.Equal(2, entries.Count);
            AssertCourse(Single(entries, "高等数学"), 0, 480, 575, "A101");
            var english = Single(entries, "大学英语");
            // "大学英语@李四@B202" has three parts, and the room and teacher checks show the last part
            // is read as the room and the middle one as the teacher.
            AssertCourse(english, 1, 595, 690, "B202");
            Assert.Equal("李四", english.Teacher);
            Assert.Equal((3, 4), (english.FirstPeriod, english.LastPeriod));
        }

        static void AssertCourse(CourseEntry course, int day, int start, int end, string room)
        {
            Assert.Equal(day, course.Day);
            Assert.Equal(start, course.Start);
            Assert.Equal(end, course.End);
            Assert.Equal(room, course.Room);
        }

        [Fact]
        public async Task CsvWeekGrid()
        {
            AssertGrid(await ScheduleReader.ReadAsync(Write("week.csv", Encoding.UTF8.GetBytes(Csv)), 0));
        }

        [Fact]
        public async Task ListWithNamedColumns()
        {
            // No bell times appear in this list, so only day, room, week label and periods are
            // checked.
            string path = Write("list.csv", Encoding.UTF8.GetBytes(
                "课程名称,星期,节次,周次,教室\n高等数学,周一,1-2,1-16周,A101\n大学英语,周三,3-4,2-16周,B202\n"));
            var entries = await ScheduleReader.ReadAsync(path, 0);
            var math = Single(entries, "高等数学");
            Assert.Equal(0, math.Day);
            Assert.Equal("A101", math.Room);
            Assert.Equal("1-16周", math.Weeks);
            Assert.Equal((1, 2), (math.FirstPeriod, math.LastPeriod));
            var english = Single(entries, "大学英语");
            Assert.Equal(2, english.Day);
            Assert.Equal((3, 4), (english.FirstPeriod, english.LastPeriod));
        }

        [Fact]
        public void PastedLooseLines()
        {
            // Two lines give two entries; 周一 maps to day 0 and 周三 to day 2.
            var entries = WeekFiles.ParseEntries("周一 1-2节 高等数学 A101\n周三 3-4节 大学英语 B202", 0);
            var math = Single(entries, "高等数学");
            Assert.Equal(0, math.Day);
            Assert.Equal("A101", math.Room);
            Assert.Equal((1, 2), (math.FirstPeriod, math.LastPeriod));
            var english = Single(entries, "大学英语");
            Assert.Equal(2, english.Day);
            Assert.Equal("B202", english.Room);
        }

        [Fact]
        public async Task XlsxWithVerticallyMergedCell()
        {
            const string main = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
            const string relations = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
            // Inline strings keep the sheet self-contained, with no shared-strings part in the
            // package.
            string Cell(string reference, string text) => $"<c r='{reference}' t='inlineStr'><is><t>{text}</t></is></c>";
            string path = Write("week.xlsx", Zip(
                ("xl/workbook.xml", $"<workbook xmlns='{main}' xmlns:r='{relations}'><sheets><sheet name='课表' sheetId='1' r:id='rId1'/></sheets></workbook>"),
                ("xl/_rels/workbook.xml.rels", "<Relationships xmlns='http://schemas.openxmlformats.org/package/2006/relationships'>"
                    + $"<Relationship Id='rId1' Type='{relations}/worksheet' Target='worksheets/sheet1.xml'/></Relationships>"),
                ("xl/worksheets/sheet1.xml", $"<worksheet xmlns='{main}'><sheetData>"
                    + "<row r='1'>" + Cell("A1", "节次") + Cell("B1", "周一") + Cell("C1", "周二") + "</row>"
                    + "<row r='2'>" + Cell("A2", "第1节 08:00-08:45") + Cell("B2", "高等数学@A101") + "</row>"
                    + "<row r='3'>" + Cell("A3", "第2节 08:55-09:40") + Cell("C3", "体育@操场") + "</row>"
                    + "</sheetData><mergeCells count='1'><mergeCell ref='B2:B3'/></mergeCells></worksheet>")));
            // Row 3 has no Monday cell; only the merge ref B2:B3 ties it to 高等数学.
            var entries = await ScheduleReader.ReadAsync(path, 0);
            Assert.Equal(2, entries.Count);
            // The merged cell runs from the first row's start to the second row's end.
            var math = Single(entries, "高等数学");
            // 480 is row 2's 08:00 start and 580 is row 3's 09:40 end.
            AssertCourse(math, 0, 480, 580, "A101");
            Assert.Equal((1, 2), (math.FirstPeriod, math.LastPeriod));
            // 体育 sits only in row 3, so it runs 08:55-09:40, that is 535-580.
            AssertCourse(Single(entries, "体育"), 1, 535, 580, "操场");
        }

        [Fact]
        public async Task DocxTable()
        {
            // Each cell is one paragraph with one run; the paragraph before the table is heading
            // text that must not turn into a course.
            string Row(string[] cells) => "<w:tr>" + string.Concat(cells.Select(c => $"<w:tc><w:p><w:r><w:t>{c}</w:t></w:r></w:p></w:tc>")) + "</w:tr>";
            string path = Write("week.docx", Zip(("word/document.xml",
                "<w:document xmlns:w='http://schemas.openxmlformats.org/wordprocessingml/2006/main'><w:body><w:p><w:r><w:t>2026 秋季课表</w:t></w:r></w:p><w:tbl>"
                + string.Concat(Grid.Select(Row)) + "</w:tbl></w:body></w:document>")));
            AssertGrid(await ScheduleReader.ReadAsync(path, 0));
        }

        [Fact]
        public async Task RtfTable()
        {
            // Chinese text as \uN? escapes; the reader starts in code page 1252, which .NET has only
            // once the code-pages provider is registered.
            string Escape(string text) => string.Concat(text.Select(c => c < 128 ? c.ToString() : "\\u" + (short)c + "?"));
            // Each row declares three cell boundaries and then its cells, with \row ending the
            // row.
            string Row(string[] cells) => "\\trowd\\cellx1000\\cellx2000\\cellx3000 " + string.Concat(cells.Select(c => "\\pard\\intbl " + Escape(c) + "\\cell ")) + "\\row\n";
            // The file bytes are pure ASCII because every non-ASCII character was escaped above.
            string path = Write("week.rtf", Encoding.ASCII.GetBytes("{\\rtf1\\ansi\\ansicpg1252{\\fonttbl{\\f0 SimSun;}}\n" + string.Concat(Grid.Select(Row)) + "}"));
            AssertGrid(await ScheduleReader.ReadAsync(path, 0));
        }

        [Fact]
        public async Task GbkCsv()
        {
            // Code page 936 is likewise available on .NET only once the code-pages provider is
            // registered; the same Grid must come back as from the UTF-8 file.
            AssertGrid(await ScheduleReader.ReadAsync(Write("gbk.csv", Encoding.GetEncoding(936).GetBytes(Csv)), 0));
        }

        /// <summary>
        /// A one-page PDF in the WPS shape: UniGB-UCS2-H text, one absolutely positioned fragment
        /// per Tj, bold titles in render mode 2, the period rail left of the weekday columns.
        /// </summary>
        static byte[] WpsPdf(params (double X, double Y, string Text, bool Bold)[] fragments)
        {
            // One BT/ET block per fragment, each positioned absolutely by Tm, so the reader must
            // rebuild the layout from coordinates alone.
            var content = new StringBuilder();
            foreach (var f in fragments)
            {
                // The UTF-16 big-endian bytes of the text, each written as a three-digit octal
                // escape inside the string operand.
                string octal = string.Concat(Encoding.BigEndianUnicode.GetBytes(f.Text).Select(b => "\\" + Convert.ToString(b, 8).PadLeft(3, '0')));
                content.Append($"BT 1 0 0 1 {f.X} {f.Y} Tm /F1 10 Tf {(f.Bold ? "2 Tr " : "0 Tr ")}({octal}) Tj ET\n");
            }
            // Minimal page tree with one Type0 font; the file has no cross-reference table or
            // trailer. Length is a char count, which equals the byte count because the content is
            // ASCII.
            return Encoding.ASCII.GetBytes("%PDF-1.4\n1 0 obj <</Type /Catalog /Pages 2 0 R>> endobj\n"
                + "2 0 obj <</Type /Pages /Kids [3 0 R] /Count 1>> endobj\n"
                + "3 0 obj <</Type /Page /Parent 2 0 R /Contents 4 0 R /Resources <</Font <</F1 5 0 R>>>>>> endobj\n"
                + $"4 0 obj <</Length {content.Length}>>stream\n{content}endstream\nendobj\n"
                + "5 0 obj <</Type /Font /Subtype /Type0 /BaseFont /SimSun /Encoding /UniGB-UCS2-H>> endobj\n%%EOF\n");
        }

        [Fact]
        public void WpsPdfTextLayer()
        {
            // The rail's number, start and end each sit 10 units apart, left of the day columns at
            // x 100 and 200; each course title is bold, with its detail line below it.
            byte[] pdf = WpsPdf(
                (100, 700, "星期一", true), (200, 700, "星期二", true),
                (20, 680, "1", false), (30, 670, "08:00", false), (30, 660, "08:45", false),
                (20, 640, "2", false), (30, 630, "08:55", false), (30, 620, "09:40", false),
                (90, 680, "高等数学", true), (90, 670, "1-2节1-16周/场地:A101/教师:张三", false),
                (190, 680, "大学英语", true), (190, 670, "1节2-8周(双)/教室:B202/教师:李四", false));
            // Periods 1-2 run from 08:00 (480) to 09:40 (580), which the math assertions below
            // expect.
            var entries = PdfTimetable.TryRead(pdf, 1, 3);
            // Week 3 is odd, so the even-week English course is left out.
            var math = Assert.Single(entries);
            Assert.Equal("高等数学", math.Title);
            AssertCourse(math, 0, 480, 580, "A101");
            Assert.Equal("张三", math.Teacher);
            Assert.Equal("1-16周", math.Weeks);
            // Week 4 is even and inside 2-8, so both courses come back.
            Assert.Equal(2, PdfTimetable.TryRead(pdf, 1, 4).Count);
            // The rail's bell times go with the first entry, for WeekClock.Prepare.
            Assert.Equal(new[] { 480, 535 }, math.SourceTimes.Select(t => t.Start));
        }

        [Fact]
        public async Task FilledTemplate()
        {
            // WriteTemplate creates the file itself, so only the path is prepared.
            string path = Path.Combine(folder, "template.csv");
            WeekFiles.WriteTemplate(path);
            var lines = File.ReadAllLines(path);
            // Row 1 is period 1; its second cell is Monday. Row 3 is period 3; Wednesday is cell 4.
            lines[1] = lines[1].Substring(0, lines[1].IndexOf(',')) + ",高等数学@A101,,,,,,";
            // Cutting at the first comma keeps each row's own label cell and refills the rest with
            // seven day cells.
            lines[3] = lines[3].Substring(0, lines[3].IndexOf(',')) + ",,,大学英语@李四@B202,,,,";
            // Written back as UTF-8 with a byte-order mark.
            File.WriteAllLines(path, lines, new UTF8Encoding(true));
            var entries = await ScheduleReader.ReadAsync(path, 0);
            Assert.Equal(2, entries.Count);
            // Expected minutes are read from Schedule rather than written out, so the test follows
            // the built-in rows whatever their values.
            AssertCourse(Single(entries, "高等数学"), 0, Schedule.Starts[0], Schedule.Ends[0], "A101");
            AssertCourse(Single(entries, "大学英语"), 2, Schedule.Starts[2], Schedule.Ends[2], "B202");
        }

        [Fact]
        public void TeachingWeekFilter()
        {
            // Week 3 keeps 高等数学 (1-8) and the odd-week 大学英语; week 4 swaps in the even-week 体育;
            // week 11 keeps 线性代数 (10-16) and 大学英语, since 11 is odd.
            const string list = "课程名称,星期,节次,周次\n高等数学,周一,1-2,1-8周\n线性代数,周一,3-4,10-16周\n大学英语,周二,1-2,1-16周(单)\n体育,周二,3-4,1-16周(双)\n";
            string Titles(int week) => string.Join(",", WeekFiles.ParseEntries(list, week).Select(c => c.Title));
            Assert.Equal("高等数学,大学英语", Titles(3));
            Assert.Equal("高等数学,体育", Titles(4));
            Assert.Equal("线性代数,大学英语", Titles(11));
            // No term: nothing is filtered.
            Assert.Equal("高等数学,线性代数,大学英语,体育", Titles(0));
            // A grid with nothing in the chosen week is refused with a message.
            Assert.Throws<InvalidDataException>(() => WeekFiles.ParseEntries("课程名称,星期,节次,周次\n线性代数,周一,3-4,10-16周\n", 3));
        }

        [Fact]
        public void PictureRowsWithUnreadCells()
        {
            // The picture readers hand CourseImport their rows with unread cells left null.
            var rows = new List<string[]> { new[] { "周一 1-2节 高等数学", null }, new[] { "周三 3-4节 大学英语", "B202" } };
            // The Monday row's trailing null cell must be skipped without a room being read from
            // it.
            var entries = CourseImport.ParseRows(rows, 0, null);
            var math = Single(entries, "高等数学");
            Assert.Equal((0, 1, 2), (math.Day, math.FirstPeriod, math.LastPeriod));
            var english = Single(entries, "大学英语");
            Assert.Equal((2, "B202"), (english.Day, english.Room));
        }

        [Fact]
        public void LegacyWordTableText()
        {
            // A binary .doc needs ole32 to open, so its text goes to the table pass directly: \r ends
            // a paragraph, \a a cell and one more \a the row. The first row has an empty cell.
            var tableText = typeof(WordLegacy).GetMethod("TableText", BindingFlags.NonPublic | BindingFlags.Static);
            // TableText is private, so reflection reaches it. Expected: the outer paragraphs end
            // in \n, cells are joined by tabs, rows end with Environment.NewLine, and the empty
            // first-row cell stays as two adjacent tabs.
            string text = (string)tableText.Invoke(null, new object[] { "2026 秋季课表\r节次\a\a周二\a\a1-2节\a高等数学\a大学英语\a\a备注\r" });
            Assert.Equal("2026 秋季课表\n节次\t\t周二" + Environment.NewLine + "1-2节\t高等数学\t大学英语" + Environment.NewLine + "备注\n", text);
        }
    }
}
