/*
 * Reads a timetable file and returns the course entries for one teaching week, rejecting oversized
 * or damaged input with messages for the user. A file starting with the zip signature is parsed as
 * a .docx package. Its body tables become string grids, its text outside tables is split into tab
 * rows and loose lines, and its embedded pictures go to WeekImage, all adding to one shared entry
 * list. Any other file goes through WordLegacy.Read and the same text path. Recoverable failures
 * only overwrite the shared issue message, which is thrown only when no entries were found.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
namespace WeekDesk;

// Converts common Word timetable layouts into the app's course entries.
internal sealed class WordSchedule {
    /// <summary>
    /// Caps both the declared uncompressed size of an XML part and the characters its reader will
    /// accept.
    /// </summary>
    const int MaxXml = 8 * 1024 * 1024;
    readonly int week;
    readonly List<CourseEntry> entries = [];
    /// <summary>
    /// Holds the message of the last table, text block or picture that failed; a later failure
    /// overwrites an earlier one.
    /// </summary>
    string? issue;
    WordSchedule(int teachingWeek) => week = teachingWeek;

    internal static Task<List<CourseEntry>> ReadAsync(string file, int teachingWeek) => Task.Run(
        async () => {
            WordSchedule reader = new(teachingWeek);
            bool xml;
            using (FileStream stream = new(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) {
                if (stream.Length > 50 * 1024 * 1024)
                    throw new InvalidDataException("Word 文件过大，请只保留课表所在页，缩小至 48 MB 以内。");
                // A .docx is a zip archive, which starts with 'P' and 'K'; ReadByte returns -1 on
                // an empty file, so an empty file is treated as not a zip.
                xml = stream.ReadByte() == 'P' && stream.ReadByte() == 'K';
                if (xml) {
                    // Rewinds past the two signature bytes so the archive reader sees the whole
                    // file.
                    stream.Position = 0;
                    try {
                        using ZipArchive archive = new(stream);
                        await reader.Document(archive).ConfigureAwait(false);
                    } catch (XmlException) {
                        throw new InvalidDataException("Word 文档内容损坏，请另存为新的 .docx 后再试。");
                    }
                }
            }
            if (!xml) reader.Text(WordLegacy.Read(file), false);
            // Any entry found, from any source, hides the recorded issues; only with none is the
            // last issue, or a generic not-found message, thrown.
            if (reader.entries.Count == 0)
                throw new InvalidDataException(reader.issue ?? "Word 中未找到本周的课程，请核对教学周或导入课表截图。");
            return reader.entries;
        }
    );

    static XElement Xml(ZipArchiveEntry? part) {
        if (part == null) throw new InvalidDataException("文件缺少 Word 正文，请另存为 .docx 后重试。");
        // Length is only the declared size; MaxCharactersInDocument below also bounds what is
        // actually parsed.
        if (part.Length > MaxXml) throw new InvalidDataException("文档内容过多，请只保留一周的课表。");
        XmlReaderSettings settings = new() {
            DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = MaxXml };
        using Stream stream = part.Open();
        using XmlReader reader = XmlReader.Create(stream, settings);
        return XElement.Load(reader);
    }

    async Task Document(ZipArchive archive) {
        XElement document = Xml(archive.GetEntry("word/document.xml"));
        // All later w-prefixed lookups use the root's own namespace rather than a fixed one.
        XNamespace w = document.Name.Namespace;
        XElement? body = document.Element(w + "body") ?? throw new InvalidDataException("Word 文档缺少正文。");
        // Skip revision material so a proposed change cannot replace the visible schedule.
        body.Descendants().Where(e => e.Name == w + "del" || e.Name == w + "moveFrom").Remove();
        // Descendants includes nested tables, and each one becomes its own grid, because Table
        // only takes rows whose closest table is the one passed in.
        List<XElement> tables = [.. body.Descendants(w + "tbl")];
        foreach (XElement table in tables) Table(table, w);
        // Collected before the text pass so the picture count is known; the picture limit in
        // Pictures therefore throws here, outside the per-picture catches.
        List<ZipArchiveEntry> pictures = [.. Pictures(archive, body)];
        IEnumerable<string> paragraphs = body.Descendants(w + "p")
            .Where(p => !p.Ancestors(w + "tbl").Any()).Select(p => Paragraph(p, w));
        // Passing true makes Text keep only loose lines that look like schedule data.
        Text(string.Join("\n", paragraphs), tables.Count > 0 || pictures.Count > 0);
        foreach (ZipArchiveEntry picture in pictures) {
            // Pictures are read one by one, so an unreadable image only records an issue and the
            // remaining pictures are still tried.
            try { entries.AddRange(await Picture(picture).ConfigureAwait(false));
            } catch (InvalidDataException ex) { issue = ex.Message;
            } catch (InvalidOperationException ex) { issue = ex.Message;
            } catch (ArgumentException) { issue = "Word 中的图片无法读取，请另存为 PNG 或 JPG 后导入。"; }
        }
    }

    static string Paragraph(XElement paragraph, XNamespace w) {
        StringBuilder text = new();
        foreach (XElement element in paragraph.Descendants()) {
            // Skips foreign-namespace markup and anything whose nearest paragraph is a nested one,
            // so inner paragraph text is not counted twice.
            if (element.Name.Namespace != w || element.Ancestors(w + "p").FirstOrDefault() != paragraph) continue;
            switch (element.Name.LocalName) {
                case "t": text.Append(element.Value); break;
                case "tab": text.Append('\t'); break;
                case "br" or "cr": text.Append('\n'); break;
                case "noBreakHyphen": text.Append('-'); break; } }
        // Tabs are not trimmed, so leading or trailing tabs that separate empty cells survive for
        // Text to split on.
        return text.ToString().Trim([' ', '\r', '\n']);
    }

    /// <summary>
    /// A missing or non-numeric w:val yields the fallback; a value below the fallback or above 128
    /// throws, so gridBefore must be 0 to 128 and gridSpan 1 to 128.
    /// </summary>
    static int Width(XElement? property, int fallback)
        => int.TryParse((string?)property?.Attribute(property.Name.Namespace + "val"), out int width)
               ? width < fallback || width > 128 ? throw new InvalidDataException("Word 表格列数超出范围。") : width
               : fallback;

    // A table becomes a grid, and a following vertical merge inherits the upper cell.
    void Table(XElement table, XNamespace w) {
        List<string[]> rows = [];
        // Maps the row and column where a vertical merge starts to the last row the merge covers.
        Dictionary<Tuple<int, int>, int> merges = [];
        // Maps a column to its merge-start row, carried over from the previous row only, so a row
        // without vMerge in that column ends the merge.
        Dictionary<int, int> above = [];
        foreach (XElement row in table.Descendants(w + "tr").Where(r => r.Ancestors(w + "tbl").First() == table)) {
            XElement? properties = row.Element(w + "trPr");
            int skipped = Width(properties?.Element(w + "gridBefore"), 0);
            List<string> cells = [.. Enumerable.Repeat("", skipped)];
            Dictionary<int, int> current = [];
            foreach (XElement cell in row.Descendants(w + "tc").Where(c => c.Ancestors(w + "tr").First() == row)) {
                // Example: with gridBefore 1 and a first cell spanning 2, that cell is column 1,
                // column 2 is blank padding, and the next cell is column 3.
                int column = cells.Count;
                XElement? cellProperties = cell.Element(w + "tcPr");
                int span = Width(cellProperties?.Element(w + "gridSpan"), 1);
                // The row limit is checked only when a row has a cell.
                if (column + span > 128 || rows.Count >= 512) throw new InvalidDataException("Word 表格过大，请只保留课表区域。");
                XElement? merge = cellProperties?.Element(w + "vMerge");
                IEnumerable<string> lines = cell.Descendants(w + "p").Where(p => p.Ancestors(w + "tc").First() == cell)
                    .Select(p => Paragraph(p, w)).Where(s => s.Length > 0);
                string text = string.Join("\n", lines).Trim();
                if (merge != null) {
                    // A restart, or a continuation with no open merge above in this column, starts
                    // a new merge at the current row.
                    if ((string?)merge.Attribute(w + "val") == "restart" || !above.TryGetValue(column, out int upper))
                        upper = rows.Count;
                    else {
                        // Example: a merge started at row 0, column 2 and continued in rows 1 and
                        // 2 ends as merges[(0, 2)] = 2, and the continued cells stay blank.
                        merges[Tuple.Create(upper, column)] = rows.Count;
                        text = "";
                    }
                    current[column] = upper;
                }
                cells.Add(text);
                for (int spare = 1; spare < span; spare++) cells.Add("");
            }
            above = current;
            rows.Add(cells.ToArray());
        }
        Rows(rows, merges);
    }

    void Rows(List<string[]> rows, Dictionary<Tuple<int, int>, int>? merges = null) {
        // Grids with only blank cells neither add entries nor record an issue.
        if (!rows.Any(row => row.Any(cell => !string.IsNullOrWhiteSpace(cell)))) return;
        try { entries.AddRange(LooseSchedule.ReadRows(rows, week, merges)); }
        catch (InvalidDataException ex) { issue = ex.Message; }
    }

    void Text(string text, bool hasObjects) {
        if (string.IsNullOrWhiteSpace(text)) return;
        string[] lines = text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
        List<string[]> rows = [];
        StringBuilder keep = new();
        foreach (string raw in lines) {
            if (raw.Contains('\t')) { // Word preserves cells within a row with tabs.
                // A vertical tab inside a cell becomes a newline within that cell; tab lines never
                // reach the loose-text buffer.
                rows.Add(raw.Split('\t').Select(cell => cell.Replace('\u000B', '\n').Trim()).ToArray()); continue; }
            // A non-blank line without tabs ends the current run of tab rows, which is parsed as
            // one table; blank lines do not end a run.
            if (rows.Count > 0 && raw.Trim() != "") { Rows(rows); rows = []; }
            // With tables or pictures present, only lines that look like schedule data are kept.
            if (!hasObjects || Regex.IsMatch(raw, @"(?:周|星期|礼拜)[一二三四五六日天1-7]|\d{1,2}[:：]\d\d|[@＠]|第?\d{1,2}节"))
                keep.AppendLine(raw.Replace('\u000B', '\n'));
        }
        // Flushes a run of tab rows that reaches the end of the text.
        if (rows.Count > 0) Rows(rows);
        if (keep.Length == 0 || string.IsNullOrWhiteSpace(keep.ToString())) return;
        try { entries.AddRange(LooseSchedule.Read(keep.ToString(), week)); }
        catch (InvalidDataException ex) { issue = ex.Message; }
    }

    static IEnumerable<ZipArchiveEntry> Pictures(ZipArchive archive, XElement body) {
        ZipArchiveEntry? rels = archive.GetEntry("word/_rels/document.xml.rels");
        if (rels == null) yield break;
        // Gathers the relationship ids named by embed or id attributes on blip and imagedata
        // elements in any namespace.
        HashSet<string> ids = new(body.Descendants()
            .Where(e => e.Name.LocalName is "blip" or "imagedata")
            .Attributes().Where(a => a.Name.LocalName is "embed" or "id").Select(a => a.Value));
        if (ids.Count == 0) yield break;
        HashSet<string> used = [];
        foreach (XElement relation in Xml(rels).Elements()) {
            // Only relationships the body refers to are used, and external targets are skipped
            // because they are not in the package.
            if (!ids.Contains((string?)relation.Attribute("Id"))
                || string.Equals((string?)relation.Attribute("TargetMode"), "External", StringComparison.OrdinalIgnoreCase))
                continue;
            string target = (string?)relation.Attribute("Target") ?? "";
            // Accepts only a single file name directly under media, optionally prefixed /word/,
            // with a listed image extension; names containing slashes, backslashes or colons are
            // refused.
            if (!Regex.IsMatch(target, @"^(?:/word/)?media/[^/\\:]+\.(?:png|jpg|jpeg|bmp|tiff?)$", RegexOptions.IgnoreCase))
                continue;
            // Example: "media/image1.png" becomes "word/media/image1.png", and
            // "/word/media/image1.png" only drops its leading slash.
            string partName = target.StartsWith("/") ? target.Substring(1) : "word/" + target;
            ZipArchiveEntry? picture = archive.GetEntry(partName);
            if (picture == null || !used.Add(partName)) continue;
            // Throws on the 13th distinct picture, before it is yielded.
            if (used.Count > 12) throw new InvalidDataException("文档图片过多，请只保留本周的课表图片。");
            yield return picture;
        }
    }

    async Task<List<CourseEntry>> Picture(ZipArchiveEntry part) {
        if (part.Length > 32 * 1024 * 1024)
            throw new InvalidDataException("Word 中的课表图片过大，请调整到 32 MB 以内。");
        using MemoryStream memory = new();
        using (Stream stream = part.Open()) {
            byte[] buffer = new byte[32 * 1024]; int read;
            while ((read = stream.Read(buffer, 0, buffer.Length)) > 0) {
                // Counts the real bytes, because the declared Length checked above may differ from
                // them.
                if (memory.Length + read > 32 * 1024 * 1024) throw new InvalidDataException("Word 中的图片超出大小限制。");
                memory.Write(buffer, 0, read); }
        }
        memory.Position = 0;
        return await WeekImage.ReadEntriesAsync(memory, week).ConfigureAwait(false);
    }
}
