/*
 * Finds the ruling lines in a timetable image, reads each cell's text with a local recognition
 * model, and passes rows of strings to CourseImport.ParseRows. ImageTable converts the bitmap to a
 * grayscale buffer once. FindTable must run first, because it sets xs and ys, which every other
 * method indexes. Read tries up to three header rows and chooses a weekday grid, a course list, a
 * dated grid or an unlabeled grid; Grid and CourseList then call Text for each cell. Text splits a
 * cell into text lines and hands each one to ImageText.ReadLine, whose model lives only for the
 * duration of Read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text.RegularExpressions;

namespace WeekDesk {
	internal sealed class ImageTable {
		private readonly int width, height;
		/// <summary>
		/// One byte per pixel in row-major order, indexed y * width + x; 255 is white.
		/// </summary>
		private readonly byte[] gray;
		/// <summary>
		/// Ascending centres of the vertical and horizontal rules; cell (col, row) lies between
		/// xs[col]..xs[col + 1] and ys[row]..ys[row + 1].
		/// </summary>
		private int[] xs, ys;
		private ImageText reader;

		internal ImageTable(System.Drawing.Bitmap image) {
			width = image.Width; height = image.Height;
			var data = image.LockBits(new System.Drawing.Rectangle(0, 0, width, height), System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
			var pixels = new byte[data.Stride * height];
			try { System.Runtime.InteropServices.Marshal.Copy(data.Scan0, pixels, 0, pixels.Length); } finally { image.UnlockBits(data); }
			gray = new byte[width * height];
			// Format32bppArgb stores bytes as B, G, R, A, so this is (blue + 2·green + red) / 4;
			// white 255,255,255 gives 1020 / 4 = 255.
			for(int i = 0; i < gray.Length; i++) gray[i] = (byte)((pixels[i*4] + pixels[i*4+1] * 2 + pixels[i*4+2]) / 4);
		}
		/// <summary>
		/// A row qualifies when it holds an unbroken run of dark pixels (at most 182) longer than
		/// 12% of the width; a column needs 20% of the height, so a 1000-pixel-wide image needs 121
		/// pixels in a row.
		/// </summary>
		private int[] Rules(bool rows) {
			int count = rows ? height : width, length = rows ? width : height, needed = (int)(length * (rows ? .12 : .2));
			var found = new List<int>();
			for(int start = -1, i = 0; i <= count; i++) {
				int dark = 0;
				if(i < count) for(int p = 0; p < length; p++) {
					// A light pixel resets the run, so only continuous ink counts; the scan stops
					// early once the run is long enough.
					if(gray[rows ? i * width + p : p * width + i] > 182) dark = 0; else if(++dark > needed) break;
				}
				// Consecutive qualifying lines form a band; a band at most 12 pixels thick is kept
				// as its midpoint if it lies more than 9 pixels past the previous one. The extra
				// pass at i == count closes a band that touches the edge.
				if(dark > needed) { if(start < 0) start = i; }
				else if(start >= 0) { if(i - start <= 12 && (found.Count == 0 || start - found.Last() > 9)) found.Add((start + i - 1) / 2); start = -1; }
			}
			return found.ToArray();
		}
		/// <summary>
		/// True if any of the five pixel rows around y is more than 68% dark between left and
		/// right, meaning a rule closes the cell there rather than the cell being merged with the
		/// one below.
		/// </summary>
		private bool Crosses(int y, int left, int right) {
			for(int row = Math.Max(0, y - 2); row <= Math.Min(y + 2, height - 1); row++) {
				int dark = 0;
				for(int p = left; p < right; p++) if(gray[row * width + p] <= 182) dark++;
				if(dark > (right - left) * .68) return true;
			}
			return false;
		}
		private bool FindTable() {
			var cols = Rules(false); var rows = Rules(true);
			if(cols.Length < 3 || rows.Length < 3) return false;
			// Keeps a vertical line only if it is still dark 6 pixels below at least three
			// horizontal rules, which drops strokes that merely look vertical.
			xs = cols.Where(x => rows.Count(y => y + 7 < height && gray[(y + 6) * width + x] < 196) >= 3).ToArray();
			if(xs.Length < 3 || xs.Length > 40) return false;
			// A horizontal rule is kept when at least 55% of the kept columns show ink 6 pixels
			// above or below it, and it fully crosses at least one cell.
			ys = rows.Where(y => xs.Count(x => y + 7 < height && gray[(y + 6) * width + x] < 196 || y >= 7 && gray[(y - 6) * width + x] < 196) >= xs.Length * .55
				&& Enumerable.Range(0, xs.Length - 1).Any(j => Crosses(y, xs[j], xs[j + 1]))).ToArray();
			return ys.Length >= 3 && ys.Length <= 128;
		}
		/// <summary>
		/// Insets the cell from its rules, then records the leftmost and rightmost ink for each
		/// pixel row. A pixel counts as ink only if it is at most 138 and has a darker neighbour
		/// both vertically and horizontally, so isolated specks are ignored.
		/// </summary>
		private string Text(int col, int row, int end, bool wide = false, byte[] contrast = null) {
			var pixels = contrast ?? gray;
			int left = xs[col] + 3, right = xs[col + 1] - 2, top = ys[row] + 3, bottom = ys[end] - 2;
			if(right - left < 8 || bottom - top < 8) return "";
			var minx = Enumerable.Repeat(right, bottom - top).ToArray(); var maxx = Enumerable.Repeat(left, bottom - top).ToArray();
			for(int y = top; y < bottom; y++) for(int x = left; x < right; x++) {
				int p = y * width + x;
				if(pixels[p] <= 138 && (pixels[p - width] <= 161 || pixels[p + width] <= 161) && (pixels[p - 1] <= 161 || pixels[p + 1] <= 161)) {
					minx[y - top] = Math.Min(minx[y - top], x); maxx[y - top] = Math.Max(maxx[y - top], x);
				}
			}
			var lines = new List<string>();
			// Rows whose ink spans at least 3 pixels are grouped into one text line; a gap of more
			// than 3 rows, or reaching the bottom, closes it.
			for(int y = 0, start = -1, last = -1; y <= bottom - top; y++) {
				if(y < maxx.Length && maxx[y] - minx[y] >= 3) { if(start < 0) start = y; last = y; }
				if(start >= 0 && (y >= maxx.Length || y - last > 3)) {
					int x0 = right, x1 = left;
					for(int y2 = start; y2 <= last; y2++) { x0 = Math.Min(x0, minx[y2]); x1 = Math.Max(x1, maxx[y2]); }
					// Lines shorter than 8 rows are skipped.
					if(last - start >= 7 && x1 - x0 >= 3) {
						int halfHeight = (last - start) / 2;
						int by = -1, ey = -1;
						// Columns with at least max(3, height / 4) dark pixels mark the dense body
						// of the line.
						for(int x = x0; x <= x1; x++) {
							int d = 0;
							for(int line = start; line <= last; line++) if(pixels[(line + top) * width + x] < 155) d++;
							if(d >= Math.Max(3, (last - start) / 4)) { if(by < 0) by = x; ey = x; }
						}
						// Unless wide, stray ink is cut away. For a 20-row line, halfHeight is 10;
						// if the body starts more than 24 pixels after the first ink, the left
						// edge moves to 10 pixels before the body.
						if(!wide && by >= 0) { if(by - x0 > halfHeight * 2 + 4) x0 = by - halfHeight; x1 = Math.Min(x1, ey + halfHeight); }
						// The margin is a fifth of the line height, an eighth for wide or contrast
						// reads, and at least 2; the region is clamped to the cell.
						int margin = Math.Max(2, (last - start) / (wide || contrast != null ? 8 : 5));
						var region = System.Drawing.Rectangle.FromLTRB(Math.Max(left, x0 - margin), Math.Max(top, top + start - margin), Math.Min(right, x1 + 1 + margin), Math.Min(bottom, top + last + 1 + margin));
						string segment = reader.ReadLine(pixels, width, region);
						if(!string.IsNullOrWhiteSpace(segment)) lines.Add(segment);
					}
					start = -1;
				}
			}
			return string.Join("\n", lines);
		}
		/// <summary>
		/// Removes all whitespace and trims the listed punctuation from both ends.
		/// </summary>
		private static string Clean(string text) { return Regex.Replace(text, @"\s+", "").Trim('·', '.', ':', '：', '。', '，', '|', '\'', '、'); }
		/// <summary>
		/// Walks down to the first rule that crosses this column's cell, so a merged cell returns a
		/// later end; if none crosses, it stops at the last rule.
		/// </summary>
		private int Bottom(int col, int row) {
			int end = row + 1;
			while(end < ys.Length - 1 && !Crosses(ys[end], xs[col], xs[col + 1])) end++;
			return end;
		}
		/// <summary>
		/// Returns null when no grid is found or no header row matches. The using block makes
		/// reader available to Text only during this call.
		/// </summary>
		internal List<CourseEntry> Read(int teachingWeek) {
			if(!FindTable()) return null;
			using(reader = new ImageText()) {
				for(int row = 0; row < Math.Min(3, ys.Length - 2); row++) {
					string[] names = new string[xs.Length - 1];
					// A header cell is read across at most two rows. A dash after those prefix
					// characters is replaced with 一.
					for(int i = 0; i < names.Length; i++) names[i] = Regex.Replace(Clean(Text(i, row, Math.Min(row + 2, Bottom(i, row)))), @"(?<=[周期拜])[-—–]$", "一");
					for(int i = 0; i < names.Length; i++) {
						var day = Regex.Match(names[i], @"(?:星期|周|礼拜)([一二三四五六日天1-7])|^([一二三四五六日天])$");
						// Normalises the weekday forms to 周 plus the day character; a lone day
						// character is also accepted.
						if(day.Success) names[i] = "周" + day.Groups[1].Value + day.Groups[2].Value;
					}
					var dayCols = Enumerable.Range(0, names.Length).Where(c => Regex.IsMatch(names[c], @"^周[一二三四五六日天1-7]$")).ToArray();
					if(dayCols.Length >= 2) return Grid(row, dayCols, names, teachingWeek, false);
					// For a course list, if more than half the header cells span two rows,
					// single-row cells take their text from the second row and the header moves
					// down one row.
					if(names.Any(c => Regex.IsMatch(c, @"^(课程(名|名称|/环节)?|科目|课名)$"))) {
						if(Enumerable.Range(0, names.Length).Count(c => Bottom(c, row) == row + 2) > names.Length / 2) {
							for(int c = 0; c < names.Length; c++) if(Bottom(c, row) == row + 1) names[c] = Clean(Text(c, row + 1, row + 2));
							row++;
						}
						return CourseList(row, names, teachingWeek);
					}
					var dateCols = Enumerable.Range(0, names.Length).Where(c => Regex.IsMatch(names[c], @"^(?:\d{4}[-/.年])?\d{1,2}[-/.月]\d{1,2}日?$")).ToArray();
					if(dateCols.Length >= 2 && dateCols.Length <= 7) {
						bool synthetic = false;
						for(int i = 0; i < dateCols.Length; i++) {
							int col = dateCols[i];
							DateTime date;
							// DayOfWeek counts Sunday as 0, so (day + 6) % 7 puts Monday first;
							// Wednesday (3) becomes index 2. Dates without a year are assigned by
							// position and flagged as synthetic.
							if(Regex.IsMatch(names[col], @"^\d{4}") && DateTime.TryParse(names[col], out date)) names[col] = "周" + "一二三四五六日"[((int)date.DayOfWeek + 6) % 7];
							else { names[col] = "周" + "一二三四五六日"[i]; synthetic = true; }
						}
						return Grid(row, dateCols, names, teachingWeek, synthetic);
					}
					// The final fallback applies only to the first row of small tables. `continue`
					// moves on to the next candidate header row.
					if(row == 0 && names.Length <= 8 && ys.Length <= 16) {
						var firstIsAxis = Regex.IsMatch(names[0], @"^(节次|时段|时间|课节|上午|第?1节?|\d{1,2}[:：]\d\d)");
						if(firstIsAxis || names.Length <= 7) {
							if(!firstIsAxis && names.Any(s => Regex.IsMatch(s, @"姓名|身份证|学号|班级|电话|课程|序号|学分"))) continue;
							if(!firstIsAxis && !names.Any(s => s.Contains("@") || s.Contains("教室") || s.Contains("楼"))) continue;
							// timeCol is -1 unless the first header is exactly a slot heading, and
							// Grid treats -1 as having no header row.
							int timeCol = firstIsAxis && Regex.IsMatch(names[0], @"^(节次|时段|时间|课节)$") ? 0 : -1;
							int start = firstIsAxis ? 1 : 0;
							var days = Enumerable.Range(start, names.Length - start).ToArray();
							if(days.Length >= 2) { foreach(int c in days) names[c] = "周" + "一二三四五六日"[c - start]; return Grid(timeCol, days, names, teachingWeek, true); }
						}
					}
				}
			}
			return null;
		}
		private List<CourseEntry> Grid(int header, int[] days, string[] names, int week, bool guessed) {
			// When the first day is column 0, there are no time columns and slots are numbered by
			// row.
			bool noTimeColumns = days[0] == 0;
			// Time columns are the column just left of the first day, plus earlier columns whose
			// headings name a slot or time when a header exists.
			int[] timeCols = Enumerable.Range(0, days[0]).Where(i => i == days[0] - 1 || header >= 0 && Regex.IsMatch(names[i], "节次|课节|时间|时段|开始|结束")).ToArray();
			int labels = Math.Max(1, timeCols.Length);
			string[] blank = noTimeColumns || header < 0 ? new[] { "节次" } : timeCols.Select(i => names[i]).ToArray();
			var table = new List<string[]> { blank.Concat(days.Select(c => names[c])).ToArray() };
			// Key (table row index, table column) maps to the last slot a merged cell covers: with
			// header 0, a cell at row 2 ending at rule 5 covers slot 4.
			var merges = new Dictionary<Tuple<int, int>, int>();
			bool slotsGuessed = noTimeColumns;
			for(int row = header + 1; row < ys.Length - 1; row++) {
				var values = new string[days.Length + labels];
				for(int i = 0; i < timeCols.Length; i++) {
					string label = Text(timeCols[i], row, row + 1);
					values[i] = label.IndexOfAny(new[] { ':', '：' }) < 0 ? Clean(label) : label;
				}
				// When no label has a digit or a period word, the row offset becomes the slot
				// number and is flagged; a labelled grid that already has 8 table rows stops here
				// instead.
				if(!values.Take(labels).Any(label => Regex.IsMatch(label ?? "", @"\d|^第?[一二三四五六七八九十]+节$"))) {
					if(!noTimeColumns && table.Count >= 8) break;
					values[labels - 1] = (row - header).ToString(); slotsGuessed = true;
				}
				for(int d = 0; d < days.Length; d++) {
					int col = days[d];
					// Without a rule at its top, the cell continues a merged cell that was already
					// read from an earlier row.
					if(!Crosses(ys[row], xs[col], xs[col + 1])) continue;
					int end = Bottom(col, row); string text = Text(col, row, end).Trim();
					if(text.Length == 0) continue;
					// Any cell with a period range, more than one week range or the listed place
					// word makes the whole grid return null.
					if(Regex.IsMatch(text, @"校本部|第?\d{1,2}[-~一－—至～]\d{1,2}节") || Regex.Matches(text, @"\d{1,2}[-~一－—至～]\d{1,2}周").Count > 1) return null;
					if(end > row + 1) merges[Tuple.Create(table.Count, d + labels)] = end - 1 - header;
					values[d + labels] = text;
				}
				table.Add(values);
			}
			var result = CourseImport.ParseRows(table, week, merges);
			foreach(var course in result) {
				if(guessed) course.Review = "星期按列暂排";
				// When both guesses apply, the notes are joined.
				if(slotsGuessed) course.Review = (guessed ? course.Review + "、" : "") + "时间按行暂排";
			}
			return result;
		}
		private List<CourseEntry> CourseList(int header, string[] names, int week) {
			var table = new List<string[]> { names };
			var contrast = new byte[gray.Length];
			// Stretches contrast around mid-gray by 2.5 and clamps: 100 becomes 58 and 170 becomes
			// 233. Only title and place columns use it.
			for(int i = 0; i < gray.Length; i++) contrast[i] = (byte)Math.Max(0, Math.Min(255, (gray[i] - 128) * 2.5 + 128));
			// Only columns with recognised headings are read; the others stay null.
			var cols = Enumerable.Range(0, names.Length).Where(c => Regex.IsMatch(names[c], @"课程|科目|课名|教师|老师|周次|教学周|周数|起止周|地点|教室|场地|星期|周几|上课日|节次|节数|课节|时间|时段|开始|结束")).ToArray();
			for(int row = header + 1; row < ys.Length - 1; row++) {
				var values = new string[names.Length];
				foreach(int c in cols) {
					string name = names[c];
					bool time = Regex.IsMatch(name, @"节次|节数|课节|时间|时段"), title = Regex.IsMatch(name, @"^课程|课名|科目|地点|教室");
					var label = Text(c, row, row + 1, time, title ? contrast : null);
					var cell = time && label.IndexOfAny(new[] { ':', '：' }) >= 0 ? label : Clean(label);
					if(Regex.IsMatch(name, @"^课程|科目|课名")) {
						// A total or notes row ends the list, returning the rows read so far.
						if(Regex.IsMatch(cell, @"^(合计|总计|说明|备注)")) return CourseImport.ParseRows(table, week, null);
						// Removes a leading code of five or more letters, digits, dots or dashes
						// closed by a bracket.
						cell = Regex.Replace(cell, @"^\[?[0-9a-zA-Z.-]{5,}\]", "").Trim();
					}
					if(time) {
						cell = Regex.Replace(cell, @"^[-—–](?=[\[【])", "一");
						cell = Regex.Replace(cell, @"(?<=\d)\.(?=\d节)", "");
					}
					// A week cell that starts with a dash and is the tail of the previous row's
					// value takes the previous full value.
					if(Regex.IsMatch(name, @"周次|教学周|周数|起止周") && cell.StartsWith("-") && table.Count > 1 && (table.Last()[c] ?? "").EndsWith(cell)) cell = table.Last()[c];
					values[c] = cell;
				}
				table.Add(values);
			}
			return CourseImport.ParseRows(table, week, null);
		}
	}
	// Reads one text line with the bundled recognition model and its character table.
	internal sealed class ImageText : IDisposable {
		private readonly Windows.AI.MachineLearning.LearningModel model;
		private readonly Windows.AI.MachineLearning.LearningModelSession session;
		/// <summary>
		/// Taken from the model's "character" metadata; output class c maps to characters[c - 1],
		/// and class 0 produces no character.
		/// </summary>
		private readonly string[] characters;
		internal ImageText() {
			using(var bundled = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("WeekDesk.OCR.onnx"))
			using(var stream = new Windows.Storage.Streams.InMemoryRandomAccessStream()) {
				if(bundled == null) throw new NotSupportedException("没有加载本地文字识别模型。");
				var onnx = new BinaryReader(bundled).ReadBytes((int)bundled.Length);
				stream.WriteAsync(onnx.AsBuffer()).GetAwaiter().GetResult();
				// Rewinds after writing so the model loader reads from the start.
				stream.Seek(0);
				model = Windows.AI.MachineLearning.LearningModel.LoadFromStream(Windows.Storage.Streams.RandomAccessStreamReference.CreateFromStream(stream));
			}
			try {
				var table = model.Metadata["character"].TrimEnd('\r', '\n');
				characters = table.Split('\n');
				session = new Windows.AI.MachineLearning.LearningModelSession(model, new Windows.AI.MachineLearning.LearningModelDevice(Windows.AI.MachineLearning.LearningModelDeviceKind.Cpu));
			} catch { model.Dispose(); throw; }
		}
		public void Dispose() { session.Dispose(); model.Dispose(); }
		internal string ReadLine(byte[] pixels, int stride, System.Drawing.Rectangle region) {
			// Scales the region to 48 rows, keeping its aspect, with width clamped to 20..1440 and
			// padded to a multiple of 8, at least 48. A 200×40 region gives 240; a 30×60 region
			// gives 24, padded to 48. Padding stays 0, which is mid-gray after scaling.
			int width = Math.Min(1440, Math.Max(20, (int)Math.Round(region.Width * 48.0 / region.Height))), inputWidth = Math.Max(48, (width + 7) / 8 * 8);
			int area = inputWidth * 48;
			var input = new float[area * 3];
			for(int y = 0; y < 48; y++) {
				double sy = Math.Max(0, (y + .5) * region.Height / 48 - .5);
				// Bilinear sampling with pixel centres aligned; on the last source row, b reuses
				// row a.
				int a = ((int)sy + region.Top) * stride + region.Left, b = (int)sy + 1 >= region.Height ? a : a + stride;
				float fy = (float)(sy - (int)sy);
				for(int x = 0; x < width; x++) {
					double sx = Math.Max(0, (x + .5) * region.Width / width - .5);
					int left = (int)sx, right = Math.Min(left + 1, region.Width - 1);
					float fx = (float)(sx - left);
					float tone = (1 - fy) * ((1 - fx) * pixels[a + left] + fx * pixels[a + right]) + fy * ((1 - fx) * pixels[b + left] + fx * pixels[b + right]);
					int offset = y * inputWidth + x;
					// The same value fills all three channel planes, mapped from 0..255 to -1..1.
					input[offset] = input[offset + area] = input[offset + area * 2] = tone / 127.5f - 1;
				}
			}
			var binding = new Windows.AI.MachineLearning.LearningModelBinding(session);
			using(var tensor = Windows.AI.MachineLearning.TensorFloat.CreateFromArray(new[] { 1L, 3L, 48L, inputWidth }, input)) {
				binding.Bind(model.InputFeatures[0].Name, tensor);
				var result = session.Evaluate(binding, "").Outputs[model.OutputFeatures[0].Name];
				using(var data = (Windows.AI.MachineLearning.TensorFloat)result) {
					var values = data.GetAsVectorView().ToArray();
					// Takes the best class at each output step, skipping class 0 and repeats of
					// the previous step, so steps 5,5,0,5 yield characters[4] twice; a class
					// beyond the table becomes a space.
					int classes = (int)data.Shape[2], previous = 0;
					var text = new System.Text.StringBuilder();
					for(int i = 0; i < values.Length; i += classes) {
						int best = 0; for(int c = 1; c < classes; c++) if(values[i + c] > values[i + best]) best = c;
						if(best != 0 && best != previous) text.Append(best <= characters.Length ? characters[best - 1] : " ");
						previous = best;
					}
					return text.ToString().Trim();
				}
			}
		}
	}
}
