/*
 * Sends an imported timetable file to the reader for its type, chosen by file extension without
 * case. Every path returns a task of course entries for the given week, and an unsupported
 * extension throws before any task starts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace WeekDesk
{
    static class ScheduleReader
    {
        /// <summary>
        /// Uses the file dialog filter format of alternating description and pattern list, all
        /// separated by '|'.
        /// </summary>
        internal const string Filter =
            "全部课表|*.pdf;*.docx;*.doc;*.rtf;*.jpg;*.jpeg;*.png;*.bmp;*.tif;*.tiff;" +
            "*.xlsx;*.csv;*.tsv;*.txt|PDF 文档|*.pdf|Word 文档|*.docx;*.doc;*.rtf|" +
            "课表图片|*.jpg;*.jpeg;*.png;*.bmp;*.tif;*.tiff|Excel 工作簿|*.xlsx|" +
            "表格或课程文字|*.csv;*.tsv;*.txt";

        internal static bool IsImage(string path)
        {
            // GetExtension includes the leading dot.
            switch (Path.GetExtension(path).ToLowerInvariant())
            {
                case ".jpg": case ".jpeg": case ".png": case ".bmp": case ".tif": case ".tiff":
                    return true;
                default: return false;
            }
        }

        internal static Task<List<CourseEntry>> ReadAsync(string file, int week)
        {
            if (IsImage(file)) return WeekImage.ReadEntriesAsync(file, week);

            switch (Path.GetExtension(file).ToLowerInvariant())
            {
                case ".pdf": return PdfSchedule.ReadAsync(file, week);
                case ".docx": case ".doc": case ".rtf": return WordSchedule.ReadAsync(file, week);
                case ".xlsx": case ".csv": case ".tsv": case ".txt":
                    // These readers are synchronous, so they run on the thread pool to keep the
                    // caller's thread free.
                    return Task.Run(() => WeekFiles.ReadEntries(file, week));
                // This throws directly from ReadAsync rather than returning a faulted task.
                default: throw new InvalidDataException("请选择 PDF、Word、图片、XLSX、CSV、TSV 或 TXT 文件。");
            }
        }
    }
}
