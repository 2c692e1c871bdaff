/*
 * Turns a timetable file into course entries and lays them out as a seven by seven day-by-slot
 * grid. Workbooks are opened as zip archives: the first sheet is located through the workbook's
 * relationships, and its cells are read into sparse row arrays along with single-column merged
 * ranges. Text files are decoded and split into rows of fields. Both paths feed
 * LooseSchedule.ReadRows, and both reject an empty result. Size, row and column limits are checked
 * before and during parsing, and every failure becomes an InvalidDataException carrying a message
 * for the user.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

namespace WeekDesk
{
    /// <summary>Reads one week of courses from an .xlsx workbook or a delimited
    /// text file, and writes an empty template to fill in.</summary>
    internal static class WeekFiles
    {
        /// <summary>
        /// Bounds shared by both readers: rows and columns per sheet, and the byte or character
        /// size of one part or text file (8 MiB).
        /// </summary>
        private const int MaxRows = 256;
        private const int MaxColumns = 128;
        private const int MaxPartSize = 8388608;

        /// <summary>Writes a CSV template with one row per lesson and its times.</summary>
        internal static void WriteTemplate(string path)
        {
            var lines = new List<string> { "节次,周一,周二,周三,周四,周五,周六,周日" };
            // Writes seven lesson rows under the header; each row's seven trailing commas give it
            // the same eight columns as the header.
            for (int slot = 0; slot < 7; slot++)
                lines.Add(string.Format("第{0}节 {1}-{2},,,,,,,", slot + 1,
                    Ui.Time(Schedule.Starts[slot]), Ui.Time(Schedule.Ends[slot])));
            // Passing true writes a UTF-8 byte order mark; ParseEntries strips it again on import.
            File.WriteAllLines(path, lines, new UTF8Encoding(true));
        }

        internal static string[,] Read(string path)
        {
            // Reads with teaching week 0, then fails in Project if two courses share one cell.
            return Project(ReadEntries(path, 0));
        }

        internal static string[,] Parse(string text)
        {
            return Project(ParseEntries(text, 0));
        }

        /// <summary>Lays the entries out as a day by slot grid of "title@room".</summary>
        private static string[,] Project(List<CourseEntry> entries)
        {
            // Indexed [day, slot]; an entry whose Day or Slot falls outside 0 to 6 makes the
            // indexer throw.
            var grid = new string[7, 7];
            foreach (CourseEntry entry in entries)
            {
                if (grid[entry.Day, entry.Slot] != null)
                    throw new InvalidDataException("同一时段有多门课，请使用课程列表预览。");
                // For example, title "Math" with room "A101" gives "Math@A101", and an empty room
                // gives just "Math".
                grid[entry.Day, entry.Slot] = entry.Title
                    + (string.IsNullOrEmpty(entry.Room) ? "" : "@" + entry.Room);
            }
            return grid;
        }

        internal static List<CourseEntry> ReadEntries(string path, int teachingWeek)
        {
            string extension = Path.GetExtension(path).ToLowerInvariant();
            // An .xlsx is checked against 16 MiB of compressed archive, and every other extension
            // against 8 MiB. The check runs before the extension is validated.
            if (new FileInfo(path).Length > (extension == ".xlsx" ? 16777216 : MaxPartSize))
                throw new InvalidDataException("文件过大，请只保留一周的课表再导入。");
            if (extension == ".xlsx")
            {
                // FileShare.ReadWrite lets the workbook be read while another program still has it
                // open for writing.
                using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (var archive = new ZipArchive(stream, ZipArchiveMode.Read))
                    return Worksheet(archive, teachingWeek);
            }
            if (extension != ".csv" && extension != ".tsv" && extension != ".txt")
                throw new InvalidDataException("请选择 .xlsx、.csv、.tsv 或 .txt 文件。");
            string text;
            try
            {
                // The strict decoder throws on invalid UTF-8 bytes instead of substituting
                // characters, which triggers the fallback.
                text = File.ReadAllText(path, new UTF8Encoding(false, true));
            }
            catch (DecoderFallbackException)
            {
                // The retry uses code page 54936 with exception fallbacks, so bytes that are
                // invalid there also fail instead of turning into replacement characters.
                text = File.ReadAllText(path, Encoding.GetEncoding(54936,
                    EncoderFallback.ExceptionFallback, DecoderFallback.ExceptionFallback));
            }
            return ParseEntries(text, teachingWeek);
        }

        /// <summary>Splits delimited text (tab, comma or semicolon) with quoted fields.</summary>
        internal static List<CourseEntry> ParseEntries(string text, int teachingWeek)
        {
            if (string.IsNullOrWhiteSpace(text))
                throw new InvalidDataException("没有可导入的课表内容。");
            if (text.Length > MaxPartSize || text.Contains('\0'))
                throw FormatError();
            text = text.TrimStart('\uFEFF').Replace("\r\n", "\n").Replace('\r', '\n');
            // The separator is guessed from the whole text: any tab wins, then any comma, else
            // semicolon. For example, "A,B;C" splits on commas.
            char separator = text.Contains('\t') ? '\t' : text.Contains(',') ? ',' : ';';
            var rows = new List<string[]>();
            var fields = new List<string>();
            var field = new StringBuilder();
            bool quoted = false;
            bool afterQuote = false;
            // The extra pass at index == Length feeds a synthetic newline, so the last field and
            // row are flushed even without a trailing line break.
            for (int index = 0; index <= text.Length; index++)
            {
                char character = index == text.Length ? '\n' : text[index];
                if (quoted)
                {
                    if (character != '"')
                        field.Append(character);
                    else if (index + 1 < text.Length && text[index + 1] == '"')
                    {
                        // A doubled quote inside a quoted field stands for one literal quote, and
                        // the second quote is skipped.
                        field.Append('"');
                        index++;
                    }
                    else
                    {
                        quoted = false;
                        // After a closing quote, only whitespace may follow before the next
                        // separator or line end.
                        afterQuote = true;
                    }
                }
                else if (character == separator || character == '\n')
                {
                    // Every field is trimmed, including spaces that were inside quotes at either
                    // edge.
                    fields.Add(field.ToString().Trim());
                    field.Clear();
                    afterQuote = false;
                    // Checked at each field boundary, so an oversized row or file fails during the
                    // scan, not after it.
                    if (fields.Count > MaxColumns || rows.Count > MaxRows)
                        throw FormatError();
                    if (character == '\n')
                    {
                        rows.Add(fields.ToArray());
                        fields.Clear();
                    }
                }
                else if (afterQuote)
                {
                    if (!char.IsWhiteSpace(character))
                        throw new InvalidDataException("表格的引号后有多余内容，请检查分隔符。");
                }
                else if (character == '"' && field.Length == 0)
                    quoted = true;
                else
                    field.Append(character);
            }
            // An unclosed quote swallows the rest of the text, including the synthetic final
            // newline, so it is reported here.
            if (quoted)
                throw new InvalidDataException("表格有未闭合的双引号，请检查后重试。");
            // Text files pass no merge information to ReadRows.
            return RequireCourses(LooseSchedule.ReadRows(rows, teachingWeek, null));
        }

        private static InvalidDataException FormatError()
        {
            return new InvalidDataException("无法读取这张表。请检查格式和大小，保留一周的课程区域及表头。");
        }

        private static List<CourseEntry> RequireCourses(List<CourseEntry> entries)
        {
            if (entries.Count == 0)
                throw new InvalidDataException("未找到本周的课程，请核对教学周、单双周和源文件。");
            return entries;
        }

        /// <summary>Loads one workbook part without DTDs or external resolution.</summary>
        private static XElement Xml(ZipArchiveEntry entry)
        {
            if (entry == null)
                throw new InvalidDataException("Excel 文件缺少工作表，请另存为 .xlsx 后重试。");
            // Length is the uncompressed size of the part, so an oversized part is rejected before
            // anything is parsed.
            if (entry.Length > MaxPartSize)
                throw FormatError();
            var settings = new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Prohibit,
                XmlResolver = null,
                MaxCharactersInDocument = MaxPartSize
            };
            using (Stream stream = entry.Open())
            using (XmlReader reader = XmlReader.Create(stream, settings))
                return XElement.Load(reader);
        }

        /// <summary>Path of the workbook's first sheet inside the archive.</summary>
        private static string SheetPath(ZipArchive file)
        {
            XElement workbook = Xml(file.GetEntry("xl/workbook.xml"));
            XElement sheet = workbook.Descendants(workbook.Name.Namespace + "sheet").FirstOrDefault();
            if (sheet == null)
                throw FormatError();
            // The relationship id is matched by local name, so the namespace prefix used for it in
            // the workbook does not matter.
            string id = sheet.Attributes()
                .Where(attribute => attribute.Name.LocalName == "id")
                .Select(attribute => attribute.Value)
                .FirstOrDefault();
            XElement relations = Xml(file.GetEntry("xl/_rels/workbook.xml.rels"));
            // The relationship must carry the same Id, have a worksheet type, and point inside the
            // package.
            XElement relation = relations.Elements().FirstOrDefault(element =>
                (string)element.Attribute("Id") == id
                && ((string)element.Attribute("Type") ?? "").EndsWith("/worksheet", StringComparison.Ordinal)
                && (string)element.Attribute("TargetMode") != "External");
            string target = relation == null ? null : (string)relation.Attribute("Target");
            if (string.IsNullOrEmpty(target))
                throw FormatError();
            // Relative targets resolve against xl/, so "worksheets/sheet1.xml" becomes
            // "xl/worksheets/sheet1.xml". An absolute "/xl/worksheets/sheet1.xml" just loses its
            // leading slash.
            if (!target.StartsWith("/"))
                return "xl/" + target;
            return target.Substring(1);
        }

        /// <summary>Concatenated text of a string item, skipping phonetic runs.</summary>
        private static string RichText(XElement container)
        {
            if (container == null)
                return "";
            XNamespace ns = container.Name.Namespace;
            // Keeps t elements that sit directly in the item or inside r runs. Text under phonetic
            // elements has another parent and is dropped.
            return string.Concat(container.Descendants(ns + "t")
                    .Where(element => element.Parent == container || element.Parent.Name == ns + "r")
                    .Select(element => element.Value))
                .Replace("_x000D_", "\r").Replace("_x000A_", "\n");
        }

        private static string CellText(XElement cell, List<string> shared)
        {
            XNamespace ns = cell.Name.Namespace;
            string kind = (string)cell.Attribute("t");
            string value = (string)cell.Element(ns + "v");
            if (kind == "inlineStr")
                return RichText(cell.Element(ns + "is"));
            // Error cells and formulas without a cached value are rejected, because they hold no
            // usable text.
            if (kind == "e" || cell.Element(ns + "f") != null && string.IsNullOrEmpty(value))
                throw new InvalidDataException("Excel 中有公式错误或未计算的单元格，请先粘贴为值。");
            if (kind == "s")
            {
                int index;
                // A shared-string index must parse and fall inside the table read from
                // sharedStrings.xml.
                if (!int.TryParse(value, out index) || index < 0 || index >= shared.Count)
                    throw FormatError();
                return shared[index];
            }
            // Any other cell returns its stored value as written, or an empty string when it has
            // no v element.
            return value ?? "";
        }

        private static List<CourseEntry> Worksheet(ZipArchive file, int teachingWeek)
        {
            XElement sheet = Xml(file.GetEntry(SheetPath(file)));
            XNamespace ns = sheet.Name.Namespace;
            ZipArchiveEntry sharedEntry = file.GetEntry("xl/sharedStrings.xml");
            List<string> shared = sharedEntry == null
                ? new List<string>()
                : Xml(sharedEntry).Elements(ns + "si").Select(RichText).ToList();
            var rows = new List<string[]>();
            foreach (XElement cell in sheet.Descendants(ns + "c"))
            {
                string text = CellText(cell, shared);
                // Blank cells are dropped before their reference is checked, so they never count
                // toward the limits.
                if (string.IsNullOrWhiteSpace(text))
                    continue;
                Match reference = Regex.Match((string)cell.Attribute("r") ?? "", "^([A-Z]{1,3})([1-9]\\d{0,6})$");
                if (!reference.Success)
                    throw FormatError();
                int row = int.Parse(reference.Groups[2].Value);
                // Column letters are read in base 26 from one, so "AB" gives (1 × 26) + 2 = 28.
                int column = reference.Groups[1].Value.Aggregate(0, (number, letter) => number * 26 + letter - 'A' + 1);
                if (row > MaxRows || column > MaxColumns)
                    throw FormatError();
                // Rows are padded with empty arrays and widened only as far as their rightmost
                // filled cell, so rows stay ragged and absent cells are null.
                while (rows.Count < row)
                    rows.Add(new string[0]);
                string[] cells = rows[row - 1];
                if (cells.Length < column)
                    Array.Resize(ref cells, column);
                // A second cell with the same reference would overwrite the first, so it is
                // rejected.
                if (cells[column - 1] != null)
                    throw FormatError();
                cells[column - 1] = text.Trim();
                rows[row - 1] = cells;
            }
            var merges = new Dictionary<Tuple<int, int>, int>();
            foreach (XElement merge in sheet.Descendants(ns + "mergeCell"))
            {
                Match area = Regex.Match((string)merge.Attribute("ref") ?? "",
                    "^([A-Z]{1,3})([1-9]\\d{0,6}):([A-Z]{1,3})([1-9]\\d{0,6})$");
                if (!area.Success)
                    throw FormatError();
                // Only merges that stay within one column are recorded; ranges that span columns
                // are skipped.
                if (area.Groups[1].Value != area.Groups[3].Value)
                    continue;
                // The column and rows are converted to zero-based indices: "C2:C4" gives column 2,
                // first row 1 and last row 3.
                int column = area.Groups[1].Value.Aggregate(0, (number, letter) => number * 26 + letter - 'A' + 1) - 1;
                int first = int.Parse(area.Groups[2].Value) - 1;
                int last = int.Parse(area.Groups[4].Value) - 1;
                // A merge is recorded only when its top cell has text. Rows are padded through the
                // last merged row so ReadRows can reach it.
                if (first < rows.Count && column < rows[first].Length && !string.IsNullOrWhiteSpace(rows[first][column]))
                {
                    if (last >= MaxRows || last < first)
                        throw FormatError();
                    merges[Tuple.Create(first, column)] = last;
                    while (rows.Count <= last)
                        rows.Add(new string[0]);
                }
            }
            return RequireCourses(LooseSchedule.ReadRows(rows, teachingWeek, merges));
        }
    }
}
