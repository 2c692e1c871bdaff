/*
 * Reads a PDF timetable on a worker thread. Files up to 8 MiB are also held as bytes and offered
 * first to PdfTimetable for direct extraction. When that extraction returns null, or the bytes
 * were not read, each page is rendered to an image and scanned with WeekImage. Pages that yield
 * nothing or fail are collected and reported on the first entry instead of stopping the import.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Windows.Data.Pdf;

namespace WeekDesk {
    internal static class PdfSchedule {
        internal static Task<List<CourseEntry>> ReadAsync(string file, int teachingWeek) { return Task.Run(async () => {
            using (var source = File.OpenRead(file)) {
                // Files over 64 MiB are refused. Only files up to 8 MiB are buffered; the reader
                // leaves the stream open, and the position is reset so the PDF loader reads from
                // the start.
                if (source.Length > 64L << 20) throw new InvalidDataException("PDF 超过 64 MB，请只保留课表页。");
                byte[] bytes = null;
                if (source.Length <= 8L << 20) { using (var src = new BinaryReader(source, System.Text.Encoding.UTF8, true)) bytes = src.ReadBytes((int)source.Length); source.Position = 0; }
                using (var stream = source.AsRandomAccessStream()) {
                    PdfDocument pdf;
                    try { pdf = await PdfDocument.LoadFromStreamAsync(stream); }
                    catch (Exception ex) when (ex.HResult == unchecked((int)0x8007052B) || ex is UnauthorizedAccessException) { throw new InvalidDataException("无法打开受保护的 PDF，请使用未加密的课表。", ex); }
                    catch (Exception ex) when (ex.GetType() == typeof(Exception) || ex is COMException) { throw new InvalidDataException("无法打开 PDF，请检查文档是否损坏或加密。", ex); }
                    if (pdf.PageCount < 1 || pdf.PageCount > 32) throw new InvalidDataException("请选择 1–32 页的课表 PDF。");
                    if (bytes != null && !pdf.IsPasswordProtected) {
                        var decoded = PdfTimetable.TryRead(bytes, (int)pdf.PageCount, teachingWeek);
                        // A null result means the direct extraction could not handle the file, so
                        // rendering takes over. An empty list means it did read the file but found
                        // nothing for this week, which is treated as an error.
                        if (decoded != null) {
                            if (decoded.Count == 0) throw new InvalidDataException("PDF 中没有符合所选教学周的课程，请切换周次后再导入。");
                            return decoded;
                        }
                    }
                    return await ReadPages(pdf, teachingWeek);
                }
            }
        }); }
        static async Task<List<CourseEntry>> ReadPages(PdfDocument pdf, int teachingWeek) {
            var all = new List<CourseEntry>(); var issues = new List<int>(); string problem = "";
            for (uint i = 0; i < pdf.PageCount; i++) {
                try {
                    using (var page = pdf.GetPage(i))
                    using (var image = new Windows.Storage.Streams.InMemoryRandomAccessStream()) {
                        var s = page.Size;
                        // The scale makes the longer side 3000 px. An A4 page of 595×842 points
                        // gives 3000/842 ≈ 3.563, which renders at about 2120×3000.
                        double scale = 3000 / Math.Max(s.Width, s.Height);
                        // A page so narrow that its shorter side would be under 32 px is counted
                        // as a problem page.
                        if (Math.Min(s.Width, s.Height) * scale < 32) throw new InvalidDataException("该页尺寸异常，请裁剪到课表区域。");
                        await page.RenderToStreamAsync(image, new PdfPageRenderOptions { DestinationWidth = (uint)Math.Round(s.Width * scale), DestinationHeight = (uint)Math.Round(s.Height * scale) });
                        image.Seek(0);
                        // Page numbers are recorded 1-based when a page yields no entries. The
                        // catch blocks below do the same for failed pages, and problem keeps only
                        // the last error message.
                        using (var st = image.AsStreamForRead()) { var found = await WeekImage.ReadEntriesAsync(st, teachingWeek); if (found.Count > 0) all.AddRange(found); else issues.Add((int)i + 1); }
                    }
                } catch (InvalidDataException ex) { problem = ex.Message; issues.Add((int)i + 1); }
                catch (InvalidOperationException ex) { problem = ex.Message; issues.Add((int)i + 1); }
                catch (COMException) { problem = "无法读取部分页面。"; issues.Add((int)i + 1); }
            }
            // Failing pages only cause an exception when no page produced anything. In that case
            // the last problem message is appended.
            if (all.Count == 0) throw new InvalidDataException("PDF 中没有识别到本周课程。" + problem);
            // Problem pages are joined with "、" (pages 2 and 4 give "2、4") and put in front of the
            // first entry's existing Review text.
            if (issues.Count > 0) { var first = all[0]; first.Review = ("PDF 第 " + string.Join("、", issues) + " 页未提取课程，请核对。" + first.Review).Trim(); }
            return all;
        }
    }
}
