/*
 * Turns a timetable screenshot into course entries on a seven-day, seven-period grid.
 * ReadEntriesAsync prepares the image once for the colour-block and card readers. If neither
 * returns a list, it prepares the image again within the OCR size limit and runs Windows OCR in
 * Simplified Chinese. FindHeaders finds column width and left edge from the weekday header row,
 * FindRows picks eight row boundaries, and ReadClockColumn reads the time of each period; Extract
 * then parses each day-by-period cell. If no grid is found, the OCR lines are filtered and passed
 * to LooseSchedule, and because Prepare rewinds the stream, the same input can be read twice.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Globalization;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;
using Windows.Storage.Streams;
using WinDrawing = System.Drawing;

namespace WeekDesk
{
    static class WeekImage
    {
        /// <summary>
        /// Index 0 is Monday and index 6 is Sunday; FindHeaders finds a label's column with
        /// IndexOf, so 天 is first rewritten to 日.
        /// </summary>
        const string Days = "一二三四五六日";
        const string GridError = "没有读出课程文字，请使用清晰的截图，或直接粘贴课程名称。";
        /// <summary>
        /// Groups 1 and 2 are the first and last week; for 3-16周, Extract keeps the course only
        /// when the teaching week is from 3 to 16 inclusive, and 一 is accepted because OCR can
        /// produce it in place of a dash.
        /// </summary>
        static readonly Regex WeekRange = new Regex(@"(\d{1,2})[-~一－—至～](\d{1,2})周");
        /// <summary>
        /// Digits 1 to 7 are accepted as well as Chinese day names; FindHeaders maps digit d to
        /// column d-1.
        /// </summary>
        static readonly Regex Weekday = new Regex(@"(?:星期|周|礼拜)([一二三四五六日天1-7])");
        /// <summary>
        /// Matches a whole left-column line that is only a period label, with optional 第, for
        /// periods 1 to 7.
        /// </summary>
        static readonly Regex Period = new Regex(@"^第?([1-7一二三四五六七])节$");
        /// <summary>
        /// A line counts as a room if it contains a building or room word, or if the whole line is
        /// an optional letter, an optional hyphen and three or four digits, such as A-305 or 1204.
        /// </summary>
        static readonly Regex RoomLine = new Regex("楼|教室|操场|体育馆|实验室|^[A-Za-z]?-?\\d{3,4}$");

        /// <summary>
        /// X and Y are the box centre, Left and Right its edges; ColumnX starts equal to X, but a
        /// narrow OCR line later overwrites it with the line's centre, and Source keeps that line
        /// for the grouping.
        /// </summary>
        sealed class Word
        {
            internal string Text; internal double X; internal double Y;
            internal double Height; internal double Left; internal double Right; internal double ColumnX;
            internal OcrLine Source;
            internal Word(OcrWord word, OcrLine source) {
                Source = source;
                Windows.Foundation.Rect box = word.BoundingRect;
                X = ColumnX = box.X + box.Width / 2; Y = box.Y + box.Height / 2;
                Height = box.Height; Left = box.X; Right = box.X + box.Width;
                // Whitespace is removed so that each character of Line.Text maps to exactly one
                // word when FindHeaders rebuilds character owners.
                Text = Regex.Replace(word.Text, @"\s+", "");
            }
        }
        /// <summary>
        /// Y is recomputed from all parts on each access, so it moves as Lines adds words; Text
        /// follows list order, which is left to right only after Lines sorts the parts.
        /// </summary>
        sealed class Line
        {
            internal double Y { get { return Parts.Average(w => w.Y); } }
            internal string Text { get { return string.Concat(Parts.Select(w => w.Text)); } }
            internal List<Word> Parts = new List<Word>();
        }
        /// <summary>
        /// Day d spans Left + d*Width to Left + (d+1)*Width, and Top is the header row's mean y.
        /// </summary>
        sealed class Grid { internal double Left, Width, Top; }

        // 把识别出的课程填入七天七节的表格。
        internal static async Task<string[,]> ReadAsync(string path, int teachingWeek = 0) {
            List<CourseEntry> entries = await ReadEntriesAsync(path, teachingWeek).ConfigureAwait(false);
            string[,] result = new string[7, 7];
            foreach (CourseEntry entry in entries)
                result[entry.Day, entry.Slot] = entry.Title + (String.IsNullOrEmpty(entry.Room) ? "" : "@" + entry.Room);
            return result;
        }

        // 直接返回课程、周次、地点和上下课时间。
        internal static async Task<List<CourseEntry>> ReadEntriesAsync(string path, int teachingWeek = 0) {
            // The file stays open until the whole asynchronous read ends, because both image
            // preparations read from this stream.
            using (FileStream stream = File.OpenRead(path))
                return await ReadEntriesAsync(stream, teachingWeek).ConfigureAwait(false);
        }
        internal static Task<List<CourseEntry>> ReadEntriesAsync(Stream input, int teachingWeek = 0) {
            // Runs on a thread-pool task, so the synchronous image preparation and pixel scans do
            // not block the caller.
            return Task.Run(async () => {
                // This copy is capped at 3400 pixels on the longer side; the OCR copy below is
                // prepared separately within the engine's own limit.
                using (WinDrawing.Bitmap preparedColour = Prepare(input, 3400)) {
                    // Type-load, not-supported and COM errors from these readers are swallowed so
                    // that OCR is tried next; any other exception propagates.
                    try {
                        // 彩色课程块和卡片样式先于 Windows OCR 尝试。
                        List<CourseEntry> fromTable = new ImageTable(preparedColour).Read(teachingWeek);
                        // Only null moves on to the next reader; a non-null list is returned as
                        // is, even when it is empty.
                        if (fromTable != null) return fromTable;
                        List<CourseEntry> fromCards = new ImageCards(preparedColour).Read(teachingWeek);
                        if (fromCards != null) return fromCards;
                    } catch (TypeLoadException) {
                    } catch (NotSupportedException) {
                    } catch (COMException) {
                    }
                }
                // TryCreateFromLanguage returns null when no Simplified Chinese recognizer is
                // installed, and the read then stops with a message.
                OcrEngine engine = OcrEngine.TryCreateFromLanguage(new Language("zh-Hans-CN"));
                if (engine == null) throw new InvalidOperationException("Windows 缺少简体中文文字识别组件，请安装中文 OCR 或改用表格。");

                // The image is prepared again so that its longer side stays within
                // OcrEngine.MaxImageDimension.
                using (Bitmap image = Prepare(input, (int)Math.Min(3400, OcrEngine.MaxImageDimension))) {
                    BitmapData data = image.LockBits(
                        new WinDrawing.Rectangle(0, 0, image.Width, image.Height),
                        ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
                    // At 32 bits per pixel the stride is width*4, so FindRows can address a pixel
                    // at 4*(y*width+x), blue byte first.
                    byte[] pixels = new byte[data.Stride * data.Height];
                    try { Marshal.Copy(data.Scan0, pixels, 0, pixels.Length); }
                    finally { image.UnlockBits(data); }

                    // GDI+ 32bpp ARGB is stored in memory as blue, green, red, alpha, which
                    // matches Bgra8, so the bytes are passed without conversion.
                    using (SoftwareBitmap copy = SoftwareBitmap.CreateCopyFromBuffer(pixels.AsBuffer(),
                        BitmapPixelFormat.Bgra8, image.Width, image.Height, BitmapAlphaMode.Ignore)) {
                        OcrResult recognized = await engine.RecognizeAsync(copy);

                        // Empty words are dropped, and so are words taller than a tenth of the
                        // image, e.g. over 300 pixels in a 3000-pixel image.
                        List<Word> words = recognized.Lines.SelectMany(l => l.Words.Select(w => new Word(w, l)))
                            .Where(w => w.Text.Length > 0 && w.Height < image.Height / 10).ToList();
                        Grid grid;
                        int[] bounds;
                        // Only these two calls fall back to loose parsing; an InvalidDataException
                        // thrown later by Extract reaches the caller instead.
                        try {
                            grid = FindHeaders(words, image.Width);
                            bounds = FindRows(grid, words, pixels, image.Width, image.Height);
                        } catch (InvalidDataException) {
                            // 找不到表格时，按行读出文字交给宽松解析。
                            IEnumerable<string> lines = recognized.Lines.Select(l => NormalizeLine(String.Concat(
                                l.Words.Select(w => w.Text)))).Where(t => t.Length >= 2 && t.Length <= 200
                                && Weekday.Matches(t).Count <= 1 && !Regex.IsMatch(t,
                                "学号|姓名|身份证|手机号码|班级|学院|教学安排表|通知栏|开机自启|添加计划|课表设置|返回|退出|收藏|分享|导航|搜索|打印|登录|选择学期|本学期|^第?\\d+周$|^https?://|^\\d{4}[年/-]\\d{1,2}"));
                            // The kept lines are normalized, 2 to 200 characters long, name at
                            // most one weekday, and contain none of the listed page words, bare
                            // week numbers, links or leading dates.
                            string loose = String.Join("\n", lines);
                            // If nothing survives the filter, the user gets the same message as
                            // when no header is found.
                            if (String.IsNullOrWhiteSpace(loose)) throw new InvalidDataException(GridError);
                            return LooseSchedule.Read(loose, teachingWeek);
                        }

                        // 识别出的同一行文字若不宽于一列，就共用该行的中心横坐标，
                        // 这样行内的单字和单词都归入同一个星期。

                        foreach (IGrouping<OcrLine, Word> line in words.GroupBy(w => w.Source)) {
                            double left = line.Min(w => w.Left), right = line.Max(w => w.Right);
                            if (right - left <= grid.Width * .98) foreach (Word w in line) w.ColumnX = (left + right) / 2;
                        }

                        // Times are read once per period and applied to that period on every day.
                        PeriodTime[] sourceTimes = ReadClockColumn(grid, bounds, words);

                        List<CourseEntry> extracted = new List<CourseEntry>();
                        for (int day = 0; day < 7; day++) {
                            // Columns are half-open, so a word exactly on a border goes to the
                            // later day.
                            double left = grid.Left + day * grid.Width;
                            List<Word> column = words.Where(w => w.ColumnX >= left && w.ColumnX < left + grid.Width).ToList();
                            for (int slot = 0; slot < 7; slot++) {
                                int start = bounds[slot], end = bounds[slot + 1];
                                // Only words whose centre lies strictly between the two boundaries
                                // belong to the cell.
                                List<Line> cells = Lines(column.Where(w => w.Y > start && w.Y < end));
                                // Extract throws when a cell holds several week ranges and no
                                // teaching week is set, and that ends the whole read.
                                CourseEntry found = Extract(cells.Select(l => l.Text).ToList(), teachingWeek, day, slot);
                                if (found == null) continue;
                                PeriodTime time = sourceTimes[slot];
                                if (time != null) {
                                    found.Start = time.Start; found.End = time.End;
                                    // End -1 means only a start was read; the period's default
                                    // length from Schedule is added, capped at 1440, e.g. a period
                                    // of 8:00-8:45 read as starting at 8:10 (490) ends at 535.
                                    if (time.End < 0) {
                                        found.End = Math.Min(1440, time.Start + Schedule.Ends[slot] - Schedule.Starts[slot]);
                                        found.InferredEnd = true;
                                        found.Review = "只读到开始时间，结束时间待核对";
                                    }
                                }
                                extracted.Add(found);
                            }
                        }
                        // No course after a grid was found is reported as an error; it never falls
                        // back to loose parsing.
                        if (extracted.Count == 0) throw new InvalidDataException("图片中未找到本周的课程，请检查周次或换用清晰的课表截图。");
                        // Only the first entry carries the list, and null periods are removed from
                        // it, so list positions need not equal slot numbers.
                        if (sourceTimes.Any(c => c != null)) extracted[0].SourceTimes = sourceTimes.Where(c => c != null).ToList();
                        return extracted;
                    }
                }
            });
        }

        // Windows OCR 常把冒号误认成全角“：”，而周次连接号又可能是“一”；
        // 这些都要在按连接号拆课前统一。
        static string NormalizeLine(string value) {
            // 一 between digits becomes a hyphen, e.g. 1一16周 to 1-16周, and a space is put between a
            // day name and a following time, e.g. 周一8:00 to 周一 8:00, and after a time followed by
            // a letter or Chinese character.
            string result = Regex.Replace(value.Replace('：', ':'), @"(?<=\d)一(?=\d)", "-");
            result = Regex.Replace(result, @"(?<=[一二三四五六日天])(?=\d{1,2}:[0-5]\d)", " ");
            result = Regex.Replace(result, @"(?<=\d:\d\d)(?=[A-Za-z\u4e00-\u9fff])", " ");
            // A field label with a colon gets a space before it, e.g. 数学地点:A-305 becomes 数学
            // 地点:A-305.
            return Regex.Replace(result, @"(任课教师|授课教师|教师|老师|上课地点|地点|教室|场地|节次|时间|周次):", " $1:").Trim();
        }

        // 限制文件大小与像素数，裁掉上下的深色边，再缩放到合适尺寸并铺白底。
        static Bitmap Prepare(Stream file, int max) {
            // Rewound because the same stream is prepared twice, once for the colour readers and
            // once for OCR.
            file.Position = 0;
            if (file.Length > 32 * 1024 * 1024) throw new InvalidDataException("图片过大，请选择 32 MB 以内的课表截图。");
            using (Image source = Image.FromStream(file)) {
                if (((long)source.Width) * source.Height > 36000000L) throw new InvalidDataException("请先裁剪到课表区域，再识别图片。");
                // Each row of this 128 by 512 thumbnail stands for Height/512 source rows, which
                // is enough to find dark bands at top and bottom.
                using (Bitmap colours = new Bitmap(source, 128, 512)) {
                    // 上下几乎全暗的整行是导航栏或边框，裁掉。
                    int top = 0, bottom = colours.Height - 1;
                    while (top < bottom && Black(colours, top)) top++;
                    while (bottom > top && Black(colours, bottom)) bottom--;
                    // The top is floored and the bottom ceiled so no kept row is cut; e.g. a
                    // 2048-high image with top 10 and bottom 500 gives y 40 and height 2004 - 40 =
                    // 1964.
                    int y = (int)Math.Floor(source.Height * top / 512d), height = (int)Math.Ceiling(source.Height * (bottom + 1) / 512d) - y;
                    // Width is checked on the source and height on the cropped band, both before
                    // scaling.
                    if (source.Width < 340 || height < 200) throw new InvalidDataException("图片分辨率过低，请选择更清晰的原图。");
                    // The scale is at most 2 and keeps the width within 3100 and the longer side
                    // within max; e.g. a 1000 by 2000 crop with max 3400 gets min(2, 3.1, 1.7) =
                    // 1.7, giving 1700 by 3400.
                    double scale = Math.Min(2, Math.Min(3100.0 / source.Width, (double)max / Math.Max(source.Width, height)));
                    Bitmap result = new Bitmap((int)(source.Width * scale), (int)(height * scale), PixelFormat.Format32bppArgb);
                    using (Graphics graphic = Graphics.FromImage(result)) {
                        // The white fill turns transparent areas white before the later dark-pixel
                        // checks.
                        graphic.Clear(Color.White);
                        graphic.DrawImage(source, new Rectangle(0, 0, result.Width, result.Height),
                            new Rectangle(0, y, source.Width, height), GraphicsUnit.Pixel);
                    }
                    return result;
                }
            }
        }

        /// <summary>
        /// A row is dark when no more than six pixels have brightness above 0.18; the seventh
        /// bright pixel ends the scan early.
        /// </summary>
        static bool Black(Bitmap scan, int row) {
            int lit = 0;
            for (int x = 0; x < scan.Width; x++) if (scan.GetPixel(x, row).GetBrightness() > .18 && ++lit > 6) return false;
            return true;
        }

        /// <summary>
        /// Words taken in y order join the current line when within 55% of the taller of the word
        /// and the line's first word, e.g. 40-pixel words join at a gap of 22 and start a new line
        /// at 23.
        /// </summary>
        static List<Line> Lines(IEnumerable<Word> words) {
            List<Line> result = new List<Line>();
            foreach (Word w in words.OrderBy(w => w.Y)) {
                Line last = result.LastOrDefault();
                if (last == null || w.Y - last.Y > .55 * Math.Max(w.Height, last.Parts[0].Height)) { last = new Line(); result.Add(last); }
                last.Parts.Add(w);
            }
            foreach (Line line in result) line.Parts.Sort((a, b) => a.X.CompareTo(b.X));
            return result;
        }

        // 在含有至少三个星期名的行里确定表头，由星期名的位置推出列宽和首列左边界。
        static Grid FindHeaders(List<Word> words, int width) {
            foreach (Line line in Lines(words)) {
                MatchCollection matches = Weekday.Matches(line.Text);
                if (matches.Count < 3) continue;
                // owners maps each character index of line.Text back to its word, so a match's
                // centre is taken between its first character's word's left edge and its last
                // character's word's right edge.
                Word[] owners = line.Parts.SelectMany(w => Enumerable.Repeat(w, w.Text.Length)).ToArray();
                Dictionary<int, double> centers = new Dictionary<int, double>();
                foreach (Match match in matches) {
                    char label = match.Groups[1].Value[0];
                    // A day seen twice keeps its last match, so the count of distinct days is
                    // checked again after the loop.
                    int day = char.IsDigit(label) ? label - '1' : Days.IndexOf(label == '天' ? '日' : label);
                    centers[day] = (owners[match.Index].Left + owners[match.Index + match.Length - 1].Right) / 2;
                }
                if (centers.Count < 3) continue;
                int first = centers.Keys.Min(), last = centers.Keys.Max();
                // Tuesday at 400 and Friday at 1000 give step 200, and Monday's left edge is 400 -
                // 1.5*200 = 100.
                double step = (centers[last] - centers[first]) / (last - first);
                double left = centers[first] - (first + .5) * step;
                // The line is skipped when a column is under 7% or over 21% of the width, when
                // Monday's edge lies more than 0.35 column left of the image, or when any day is
                // more than a quarter column off its predicted centre.
                if (step < width * .07 || step > width * .21 || left < -step * .35
                    || centers.Any(p => Math.Abs(p.Value - left - (p.Key + .5) * step) > step * .25)) continue;
                return new Grid { Left = left, Width = step, Top = line.Y };
            }
            throw new InvalidDataException(GridError);
        }

        // 读表格左侧每一节的时间标签，一个时间为开始，两个时间为开始和结束。
        static PeriodTime[] ReadClockColumn(Grid grid, int[] bounds, List<Word> words) {
            PeriodTime[] rough = new PeriodTime[bounds.Length - 1];
            List<Word> leftLabels = words.Where(w => w.X < grid.Left && w.Y > grid.Top).ToList();
            for (int slot = 0; slot < rough.Length; slot++) {
                List<Word> cell = leftLabels.Where(w => w.Y > bounds[slot] && w.Y < bounds[slot + 1]).ToList();
                int[] times = Lines(cell).SelectMany(l => Minutes(l.Text)).ToArray();
                // A period gets a time only with one or two readings and a start below 1440; a
                // second reading is its end only when later than the start, otherwise End is -1.
                if (times.Length > 0 && times.Length <= 2 && times[0] < 1440) {
                    int end = times.Length == 2 && times[1] > times[0] ? times[1] : -1;
                    rough[slot] = new PeriodTime { Start = times[0], End = end };
                }
            }
            return rough;
        }

        /// <summary>
        /// Returns eight y values, the top and bottom of periods 1 to 7. Exactly eight well-spaced
        /// dark rules are used directly; otherwise periods are placed by their left-side labels,
        /// and each boundary snaps to a rule between neighbouring periods.
        /// </summary>
        static int[] FindRows(Grid grid, List<Word> words, byte[] pixels, int width, int height) {
            // 每一节记下左侧标签所在的纵坐标。
            List<double>[] vertical = Enumerable.Range(0, 7).Select(i => new List<double>()).ToArray();
            List<Line> leftLines = Lines(words.Where(w => w.X < grid.Left && w.Y > grid.Top));
            var stamps = leftLines.SelectMany(l => Minutes(l.Text).Select(m => new { Minute = m, l.Y })).ToArray();
            // 左侧时间共 7 个或 14 个且依次递增时，按顺序分给各节。
            if ((stamps.Length == 14 || stamps.Length == 7)
                    && Enumerable.Range(1, stamps.Length - 1).All(i => stamps[i].Minute > stamps[i - 1].Minute)) {
                // With 14 stamps each period takes two, a start and an end; with 7 it takes one.
                for (int i = 0; i < stamps.Length; i++) vertical[i / (stamps.Length / 7)].Add(stamps[i].Y);
            } else {
                foreach (Line line in leftLines) {
                string text = line.Text;
                Match period = Period.Match(text);
                if (period.Success) {
                    char label = period.Groups[1].Value[0];
                    // A 第N节 label adds its line to period N-1.
                    vertical[char.IsDigit(label) ? label - '1' : "一二三四五六七".IndexOf(label)].Add(line.Y);
                }
                string digits = Regex.Replace(text, @"\D", "");
                for (int slot = 0; slot < 7; slot++) {
                    // A line also joins a period when its digits contain that period's default
                    // start or end from Schedule as HHMM, e.g. 08:00 as 0800.
                    if (digits.Contains(TimeKey(Schedule.Starts[slot])) || digits.Contains(TimeKey(Schedule.Ends[slot]))) vertical[slot].Add(line.Y);
                }
                }
            }

            // lastDark holds the last dark row; a rule is recorded only when more than five rows
            // lie between it and that row, so a thick line counts once, at its top.
            List<int> rules = new List<int>(); int lastDark = -10;
            for (int y = (int)grid.Top + 1; y < height; y++) {
                int span = 0, marginal = 0;
                for (int x = 0; x < width; x += 3) {
                    int p = 4 * (y * width + x);
                    // Every third pixel is sampled, and it is dark when blue, green and red are
                    // all below 166.
                    if (pixels[p + 1] < 166 && pixels[p + 2] < 166 && pixels[p] < 166) { span++; if (x < grid.Left) marginal++; }
                }
                // A rule needs about 65% of the samples dark and, when the label margin is wider
                // than 25 pixels, about 25% of the samples in that margin.
                if (span * 3 < width * .65 || grid.Left > 25 && marginal * 3 < grid.Left * .25) continue;
                if (y - lastDark > 5) rules.Add(y); lastDark = y;
            }
            // Seven rules with the last one above the bottom 3% get the image bottom as the
            // eighth.
            if (rules.Count == 7 && rules[6] < height * .97) rules.Add(height);
            // 检出 8 条间距合理的横线时直接用作行边界。
            if (rules.Count == 8 && Enumerable.Range(0, 7).All(i => rules[i + 1] - rules[i] > height * .022)) return rules.ToArray();

            // At least five periods need labels; each centre is the midpoint of its highest and
            // lowest label.
            if (vertical.Count(a => a.Count > 0) < 5) throw new InvalidDataException(GridError);
            double[] centers = vertical.Select(a => a.Count == 0 ? 0 : (a.Min() + a.Max()) / 2).ToArray();
            int[] known = Enumerable.Range(0, 7).Where(k => centers[k] > 0).ToArray();
            for (int i = 0; i < 7; i++) {
                if (centers[i] == 0) {
                    int[] nearest = known.OrderBy(k => Math.Abs(i - k)).Take(2).ToArray();
                    // Missing centres come from the two nearest known periods, e.g. 300 for period
                    // 0 and 500 for period 2 give 400 for period 1.
                    centers[i] = centers[nearest[0]] + (i - nearest[0]) * (centers[nearest[1]] - centers[nearest[0]]) / (nearest[1] - nearest[0]);
                }
            }
            int[] result = new int[8];
            for (int i = 1; i < 7; i++) {
                // Centres closer than 1.9% of the height reject the grid.
                if (centers[i] - centers[i - 1] < height * .019) throw new InvalidDataException(GridError);
                double mid = (centers[i - 1] + centers[i]) / 2;
                // The rule nearest the midpoint between the two centres is used, or the midpoint
                // itself when no rule lies between them.
                result[i] = rules.Where(y => y > centers[i - 1] && y < centers[i]).OrderBy(y => Math.Abs(y - mid)).DefaultIfEmpty((int)mid).First();
            }
            // With no rule, the top is halfway between header and first centre, and the bottom
            // mirrors the last centre past result[6], capped at the height.
            result[0] = rules.Where(y => y < centers[0]).DefaultIfEmpty((int)((grid.Top + centers[0]) / 2)).Last();
            result[7] = rules.Where(y => y > centers[6]).DefaultIfEmpty(Math.Min(height, (int)(centers[6] * 2 - result[6]))).First();
            return result;
        }

        /// <summary>
        /// Minutes become four digits, e.g. 490 becomes 0810, for matching against label text
        /// stripped to digits.
        /// </summary>
        static string TimeKey(int minutes) { return (minutes / 60).ToString("00", CultureInfo.InvariantCulture) + (minutes % 60).ToString("00", CultureInfo.InvariantCulture); }

        // 课程名、教室与教师分行排列。
        static CourseEntry Extract(List<string> lines, int week, int day, int slot) {
            // Drops lines with no letter, digit or Chinese character, and lines that are only a
            // time span such as 08:00-09:35.
            lines = lines.Where(l => Regex.IsMatch(l, @"[a-zA-Z\u4E00-\u9FFF0-9]")
                && !Regex.IsMatch(l, @"^0?\d{1,2}[:：]?\d{2}[-一—~]\d{1,2}[:：]?\d{2}$")).ToList();
            if (lines.Count == 0) return null;
            // 只剩节次或教室的单行不是课程。
            if (lines.Count == 1 && Regex.IsMatch(lines[0], @"^(?:第?\d+[-一—~]\d+节|[0@]?[\u4e00-\u9fff]{1,5}楼[A-Za-z]?\d{2,4})$")) return null;

            // Each match keeps its line index, so the title comes from lines above it and the room
            // from lines below.
            var ranges = lines.Select((s, i) => new { i, m = WeekRange.Match(s) }).Where(r => r.m.Success).ToList();
            // Several ranges are allowed only when a teaching week selects one.
            if (ranges.Count > 1 && week <= 0) throw new InvalidDataException("图片里同一时段有多个周次，请先设置教学周，或上传单周课表。");
            string teacher = "", roomLine = "", weeks = "";
            string body;
            if (ranges.Count > 0) {
                // Without a teaching week the first range is used; otherwise the first containing
                // the week, and none means the course is not held that week.
                var range = ranges.FirstOrDefault(r => week <= 0 || int.Parse(r.m.Groups[1].Value) <= week && int.Parse(r.m.Groups[2].Value) >= week);
                if (range == null) return null;
                int bodyStart = 0;
                // The title starts after the last period or room line above the range, skipping
                // what an earlier course in the cell left.
                for (int i = 0; i < range.i; i++) if (Regex.IsMatch(lines[i], @"第?\d+[-一—~]\d+节") || RoomLine.IsMatch(lines[i])) bodyStart = i + 1;
                int bodyEnd = range.i;
                // With at least two title lines, a last line of two or three Chinese characters or
                // two or more Latin letters becomes the teacher.
                if (bodyEnd - bodyStart > 1 && Regex.IsMatch(lines[bodyEnd - 1], @"^(?:[\u4e00-\u9fff]{2,3}|[A-Za-z]{2,})$")) teacher = lines[--bodyEnd];
                weeks = range.m.Groups[1].Value + "-" + range.m.Groups[2].Value + "周";
                body = String.Concat(lines.Skip(bodyStart).Take(bodyEnd - bodyStart));
                // 地点紧接在周次行之后，可能折成两行。
                int after = range.i + 1;
                if (after < lines.Count) {
                    // A leading campus tag and any brackets or hyphens at the ends are removed
                    // before the room test.
                    roomLine = Regex.Replace(lines[after], @"^.{0,2}校本部.{0,1}", "").Trim(new[] { '【', '】', '〔', '〕', '-' });
                    if (after + 1 < lines.Count && !RoomLine.IsMatch(roomLine) && RoomLine.IsMatch(lines[after + 1]))
                        roomLine += lines[after + 1];
                    // A line that still does not look like a room is discarded rather than kept.
                    if (!RoomLine.IsMatch(roomLine)) roomLine = "";
                }
            } else {
                int roomIndex = lines.FindIndex(1, s => RoomLine.IsMatch(s) || s.StartsWith("@"));
                // Without a room line, every line belongs to the title.
                body = String.Concat(lines.Take(roomIndex < 0 ? lines.Count : roomIndex));
                // 没有周次时，地点从第二行起第一条像地点的行开始，
                // 可能带 @ 前缀。
                if (roomIndex >= 0) {
                    roomLine = String.Concat(lines.Skip(roomIndex)).TrimStart('@', '●', '◎');
                    // A 0 right before a Chinese character is removed, e.g. 0教学楼 becomes 教学楼.
                    roomLine = Regex.Replace(roomLine, @"^0(?=[\u4e00-\u9fff])", "");
                }
            }
            body = body.Trim('·', '|', '@', '【', '】');
            // 汉字后面连写的 l 或丨是罗马数字 I 的误读。
            body = Regex.Replace(body, @"(?<=[\u4e00-\u9fff])[l丨]{2,3}(?=·|$)", m => new string('I', m.Length));
            // 修正几处常见的识别错字。
            body = body.Replace("英浯", "英语").Replace("A丨辅助", "AI辅助").Replace("娄攵学", "数学");
            // A title of only digits and symbols is not a course.
            if (!Regex.IsMatch(body, @"[A-Za-z\u4E00-\u9FFF]")) return null;
            if (roomLine == "教室待定") roomLine = "";
            return new CourseEntry { Title = body, Room = roomLine, Teacher = teacher, Weeks = weeks, Day = day, Slot = slot };
        }

        // 找出文本中的 HH:MM 时间，返回分钟数。
        static IEnumerable<int> Minutes(string text) {
            // Capital O becomes zero, e.g. 1O:30 becomes 10:30; the lookarounds skip times inside
            // longer digit runs, and only matches accepted by ReadTime are yielded.
            string normalized = text.Replace('O', '0');
            foreach (Match m in Regex.Matches(normalized, @"(?<!\d)\d{1,2}[:：]\d\d(?!\d)"))
                if (Ui.ReadTime(m.Value, out int minute)) yield return minute;
        }
    }
}
