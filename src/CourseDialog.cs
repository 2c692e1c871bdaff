/*
 * Edits one week's courses in a modal card. The week bar picks a Monday, and LoadWeek fills the
 * CourseSheet with that week's saved custom courses or the built-in ones. Imports from a file, a
 * drop or the clipboard go through ScheduleReader or WeekFiles into ApplyImport and then Fill,
 * which can overlay the existing draft. Sheet edits and Fill set dirty and clear reset, and
 * UpdateCount recounts courses that overlap personal plans. The updating flag stops programmatic
 * picker changes from re-entering ChooseWeek, and reading blocks a second import, paste, drop or
 * save while a read is running.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace WeekDesk
{
    /// <summary>
    /// Callers read Monday and Result once DialogResult is true; a null Result means the week
    /// should go back to built-in scheduling.
    /// </summary>
    sealed class CourseDialog : CardDialog
    {
        readonly Planner planner;
        /// <summary>
        /// Monday of week one, which Schedule.Week uses to number the shown week; without a term it
        /// is today's Monday.
        /// </summary>
        readonly DateTime firstMonday;
        /// <summary>
        /// True only when a term start was passed in; week numbers, the filter box and the week
        /// label depend on it.
        /// </summary>
        readonly bool knownTerm;
        readonly DatePicker picker;
        readonly CourseSheet sheet;
        readonly TextBlock count;
        readonly TextBlock endDate;
        readonly CheckBox merge;
        readonly CheckBox filterByWeek;
        readonly Button reference;
        /// <summary>
        /// Last imported picture, shown by ShowImage; cleared when the week changes or a non-image
        /// import succeeds.
        /// </summary>
        BitmapSource originalImage;
        /// <summary>
        /// dirty is set by any edit or Fill after loading and makes ChooseWeek ask before
        /// discarding; reset makes Commit return a null Result; reading is true while ImportFile
        /// awaits.
        /// </summary>
        bool updating, dirty, reset, reading;
        internal DateTime Monday { get; private set; }
        internal CourseWeek Result { get; private set; }

        internal CourseDialog(Planner model, DateTime? term, PlannerTheme palette = null)
            : base("添加课程", palette ?? PlannerTheme.For(model.Data.Theme))
        {
            planner = model;
            count = Caption("", 13, Accent, true);
            endDate = Ui.Text("", 14, Palette.Ink, true);
            merge = new CheckBox { Content = "合并到草稿" };
            // Checked by default; LoadWeek sets its text and shows it only with a known term.
            filterByWeek = new CheckBox { IsChecked = true };
            merge.Foreground = Muted;
            filterByWeek.Foreground = Accent;
            firstMonday = term ?? Schedule.Monday(model.Today);
            knownTerm = term.HasValue;
            Monday = planner.Monday;
            Width = Math.Min(1140, SystemParameters.WorkArea.Width);
            picker = DateField(Monday);
            picker.Width = 147; picker.Height = 33;
            picker.ToolTip = "选择任意一天，编辑它所在的整周";
            // Any picked day maps to its Monday; the updating guard ignores the event when
            // ChooseWeek or LoadWeek set the date themselves.
            picker.SelectedDateChanged += delegate { if (!updating && picker.SelectedDate.HasValue) ChooseWeek(Schedule.Monday(picker.SelectedDate.Value)); };
            reference = Ui.Button(Ui.Text("查看原图", 13, Palette.Accent, false), "放大查看上传的课表图片",
                ShowImage, Palette.Pale, 31);
            reference.Visibility = Visibility.Collapsed;

            var panel = new StackPanel { MinWidth = 799 };
            panel.Children.Add(WeekBar());
            panel.Children.Add(ImportBar());
            // An edit also cancels a pending restore, so a restored week that is then changed is
            // saved as a custom week.
            sheet = new CourseSheet(delegate { dirty = true; reset = false; UpdateCount(); }, delegate(string message) { Status(message, true); }, Palette);
            panel.Children.Add(sheet);
            filterByWeek.Click += delegate { Status("筛选选项对下次导入生效。请重新导入文件或粘贴表格。", false); };
            var scroll = new ScrollViewer { Content = panel, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Disabled, Focusable = false };
            // The panel is at least 800 wide so the sheet scrolls sideways instead of shrinking;
            // once measured it follows the viewport, e.g. a 1000-wide viewport gives a 1000-wide
            // panel.
            panel.Width = Math.Max(800, Width - 84);
            scroll.ScrollChanged += delegate { if (scroll.ViewportWidth > 0) panel.Width = Math.Max(800, scroll.ViewportWidth); };
            Body.Children.Add(scroll);
            StackPanel caption = Ui.Line(new UIElement[] { count, reference });
            count.Margin = new Thickness(0, 0, 14, 0);
            Ui.Place(Actions, caption, 0);
            Bottom("保存课表", Commit);
            Notice.Margin = new Thickness(0, 8, 0, 6);
            // Must run after the sheet, picker and labels exist, since LoadWeek writes to all of
            // them.
            LoadWeek();
            AllowDrop = true;
            // Drag feedback refuses files while a read runs, matching the guard in the drop
            // handler.
            PreviewDragOver += delegate(object s, DragEventArgs e) { if (e.Data.GetDataPresent(DataFormats.FileDrop)) { e.Effects = reading ? DragDropEffects.None : DragDropEffects.Copy; e.Handled = true; } };
            PreviewDrop += delegate(object s, DragEventArgs e)
            {
                if (reading || !e.Data.GetDataPresent(DataFormats.FileDrop)) return;
                e.Handled = true;
                var files = e.Data.GetData(DataFormats.FileDrop) as string[];
                // Exactly one file is accepted; several files or a payload that is not a string
                // array only show an error.
                if (files == null || files.Length != 1) Status("请一次拖入一张课表。", true);
                else ImportFile(files[0]);
            };
            PreviewKeyDown += delegate(object sender, KeyEventArgs e)
            {
                // Ctrl+V is taken over only for tab-separated text, so plain pastes still reach
                // the focused cell.
                if (e.Key != Key.V || Keyboard.Modifiers != ModifierKeys.Control || reading) return;
                // The clipboard throws ExternalException while another process holds it; that
                // becomes a status message.
                try
                {
                    if (Clipboard.ContainsText() && Clipboard.GetText().Contains("\t"))
                    {
                        e.Handled = true;
                        Paste();
                    }
                }
                catch (ExternalException) { Status("剪贴板暂时被占用，请稍后重试。", true); }
            };
        }

        Grid WeekBar()
        {
            var grid = new Grid { Margin = new Thickness(0, 6, 0, 10) };
            Ui.Columns(grid, 0, -1, 0);
            // Steps are exactly seven days, so Monday stays a Monday.
            Button previous = Ui.IconButton(Ui.ArrowLeft, "前一周", delegate { ChooseWeek(Monday.AddDays(-7)); }, Palette.Muted);
            Button next = Ui.IconButton(Ui.ArrowRight, "后一周", delegate { ChooseWeek(Monday.AddDays(7)); }, Palette.Muted);
            Button current = Ui.Button(Ui.Text("本周", 13, Palette.Accent, false), "回到当前周", delegate { ChooseWeek(Schedule.Monday(planner.Today)); }, Palette.Pale, 31);
            endDate.Margin = new Thickness(8, 0, 0, 0);
            filterByWeek.Margin = new Thickness(14, 0, 0, 0);
            Ui.Place(grid, Ui.Line(previous, picker, endDate, next, current, filterByWeek), 0);
            // Clearing goes through Fill, so the empty draft counts as dirty and clears reset.
            Button blank = Ui.Button(Ui.Text("清空表格", 13, Palette.Muted, false), "清空当前草稿", delegate { Fill(new CourseWeek(), false); Status("表格已清空。可直接填写课程，或取消返回原课表。", false); }, "Transparent", 34);
            // reset is set after Fill because Fill clears it; saving this preview then yields a
            // null Result.
            Button restore = Ui.Button(Ui.Text("恢复原课表", 13, Palette.Accent, false), "恢复这一周的内置课程", delegate { Fill(CourseWeek.Original(Monday, firstMonday), false); reset = true; Status("当前预览为原教学周课表。保存后将恢复这一周的自动排课。", false); }, "Transparent", 34);
            if (Schedule.Lessons.Length == 0) restore.Visibility = Visibility.Collapsed;
            Ui.Place(grid, Ui.Line(blank, restore), 2);
            return grid;
        }

        Border ImportBar()
        {
            var grid = new Grid();
            Ui.Columns(grid, 0, -1, 0);
            var content = Ui.Line(new UIElement[] {
                Ui.Icon("M 12,16 L 12,3 M 6,9 L 12,3 18,9 M 3,15 L 3,19 Q 3,21 5,21 L 19,21 Q 21,21 21,19 L 21,15", "White", 18, 1.8),
                Ui.Text("  导入课表", 14, "White", true) });
            Button primary = Ui.Button(content, "导入课表文件", Browse, Palette.Accent, 35);
            Button paste = Ui.Button(Ui.Text("粘贴课表", 13, Palette.Accent, false), "可粘贴表格或逐行列出的课程名", Paste, "White", 35);
            paste.Margin = new Thickness(7, 0, 3, 0);
            Button template = Ui.Button(Ui.Text("保存模板", 13, Palette.Accent, false), "保存可用 Excel 填写的 CSV 模板", SaveTemplate, "Transparent", 34);
            Ui.Place(grid, Ui.Line(primary, paste, template), 0);
            var hint = Ui.Text("可拖入 PDF、Word、图片、Excel 或文本", 12, Palette.Muted, false);
            hint.Margin = new Thickness(12, 0, 4, 0);
            Ui.Place(grid, hint, 1);
            merge.ToolTip = "勾选后只更新导入表格里有课的格子，其余课程保留。";
            merge.VerticalAlignment = VerticalAlignment.Center;
            Ui.Place(grid, merge, 2);
            return new Border { Background = Ui.Brush(Palette.Classic ? "#EFF7F5" : Palette.Pale), CornerRadius = new CornerRadius(12), Padding = new Thickness(10, 9, 14, 9), Child = grid, Margin = new Thickness(0, 0, 0, 4) };
        }

        void ChooseWeek(DateTime monday)
        {
            // A week is refused if its Monday is before 1900 or its Sunday after 2199; on refusal
            // or a declined prompt the picker is set back to the current Monday under the updating
            // guard.
            bool change = monday.Year >= 1900 && monday.AddDays(6).Year <= 2199;
            // Leaving a dirty draft needs confirmation, defaulting to No.
            if (change && monday != Monday && dirty) change = MessageBox.Show(this, "切换周次会放弃尚未保存的课程，继续吗？", "切换周次", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.Yes;
            if (change && monday != Monday) { Monday = monday; LoadWeek(); }
            else { updating = true; picker.SelectedDate = Monday; updating = false; }
        }

        void LoadWeek()
        {
            updating = true; picker.SelectedDate = Monday;
            endDate.Text = "至 " + Monday.AddDays(6).ToString("M月d日");
            int index = Schedule.Week(Monday, firstMonday);
            // The filter box shows only for a known term and a week index from 1 to 53.
            bool enabled = knownTerm && index > 0 && index <= 53;
            filterByWeek.Visibility = enabled ? Visibility.Visible : Visibility.Collapsed;
            filterByWeek.Content = "导入时按第 " + index + " 周筛选";
            updating = false;
            originalImage = null; reference.Visibility = Visibility.Collapsed;
            // A saved custom week wins; otherwise the built-in week is shown and reset stays true,
            // so saving it unchanged keeps the week on built-in scheduling.
            var custom = planner.CustomWeek(Monday);
            Fill(custom ?? CourseWeek.Original(Monday, firstMonday), false);
            // Fill set dirty and cleared reset, so both are set again to describe a freshly loaded
            // week.
            dirty = false;
            reset = custom == null;
            Status("只有课程名也能导入。缺少星期或时间时会在所选周暂排，核对后再保存。个人计划会保留。", false);
        }

        void Fill(CourseWeek week, bool overlay, bool list = false)
        {
            // Overlaying needs the sheet's current row to be complete; the exception message
            // reaches the status line through the callers' catch blocks.
            if (overlay && !sheet.Ready()) throw new InvalidDataException("请先补全正在编辑的课程，再合并课表。");
            sheet.Load(Monday, week, overlay, list);
            dirty = true; reset = false;
            UpdateCount();
        }

        void UpdateCount()
        {
            // Only titled entries count.
            var items = sheet.Entries.Where(delegate(CourseEntry c) { return !string.IsNullOrWhiteSpace(c.Title); }).ToList();
            // A course clashes when a plan on its date (Monday plus Day, so Day 0 is Monday)
            // overlaps it: a course from 9 to 10.5 and a plan from 10 to 11 overlap because 10 <
            // 10.5 and 11 > 9; a plan starting at 10.5 does not.
            int conflicts = items.Count(delegate(CourseEntry c) { return planner.Data.Plans.Any(delegate(Plan p) { return p.Date == Ui.Iso(Monday.AddDays(c.Day)) && p.Start < c.Until && p.End > c.From; }); });
            count.Text = "本周 " + items.Count + " 节课" + (conflicts == 0 ? "" : "  ·  " + conflicts + " 节与计划重叠");
            count.Foreground = Ui.Brush(conflicts > 0 ? "#AB5917" : Palette.Accent);
        }

        void Status(string text, bool error = false)
        { Notice.Text = text; Notice.Foreground = Ui.Brush(error ? "#AF492D" : Palette.Muted); }

        void SaveTemplate()
        {
            var dialog = new SaveFileDialog { Title = "保存一周课表模板", FileName = "一周课表模板.csv", Filter = "CSV 表格|*.csv" };
            if (dialog.ShowDialog(this) != true) return;
            try { WeekFiles.WriteTemplate(dialog.FileName); Status("模板已保存。填写“课程名@教室”或“课程名@教师@教室”，无课留空。", false); }
            catch (Exception exception) { Status("模板保存失败。" + exception.Message, true); }
        }

        void Browse()
        {
            var dialog = new OpenFileDialog { Title = "导入一周课表", Filter = ScheduleReader.Filter };
            if (dialog.ShowDialog(this) == true) ImportFile(dialog.FileName); }

        void Paste()
        {
            try
            {
                var text = Clipboard.GetText();
                if (string.IsNullOrWhiteSpace(text)) { Status("请先复制课表或课程名，每行一门课。", true); return; }
                // Pasted text takes the same path as files with picture false, so any stored image
                // is dropped; parse and validation errors land in the status line.
                ApplyImport(WeekFiles.ParseEntries(text, FilterWeek), false);
            }
            catch (Exception exception) { Status(exception.Message, true); }
        }

        int FilterWeek
        {
            // The week number used for filtering imports, or 0 for no filtering when the term is
            // unknown, the box is unchecked or the index is outside 1 to 53.
            get { int week = Schedule.Week(Monday, firstMonday); return knownTerm && filterByWeek.IsChecked == true && week >= 1 && week <= 53 ? week : 0; }
        }

        internal void ApplyImport(List<CourseEntry> entries, bool picture)
        {
            // Null or empty input throws; Paste and ImportFile catch it and show the message.
            if (entries == null || entries.Count == 0) throw new InvalidDataException("未读到所选周的课程。请核对周次，或粘贴课程名，每行一门。");
            var week = new CourseWeek { Monday = Ui.Iso(Monday), Courses = entries.Select(delegate(CourseEntry c) { return c.Copy(); }).ToList() };
            WeekClock.Prepare(week);
            // After Prepare, entries points at the prepared list, so the counts below describe
            // what was loaded.
            entries = week.Courses;
            // Validation runs before Fill, so an invalid import leaves the sheet as it was.
            week.Validate();
            // With the merge box checked the import is overlaid on the draft instead of replacing
            // it.
            bool overlay = merge.IsChecked == true;
            Fill(week, overlay, true);
            if (!picture) { originalImage = null; reference.Visibility = Visibility.Collapsed; }
            int review = entries.Count(delegate(CourseEntry c) { return !string.IsNullOrWhiteSpace(c.Review); });
            int index = Schedule.Week(Monday, firstMonday);
            string label = knownTerm && index >= 1 && index <= 53 ? "第 " + index + " 周" : Monday.ToString("M/d") + " 起的一周";
            // The hint is chosen in order: a note for courses with a period but no start time
            // (FirstPeriod > 0, Start < 0), else a note about derived times when week.Times is
            // set, else nothing.
            Status(label + (FilterWeek == 0 ? " · 未筛选周次" : "") + " · 已读入 " + entries.Count + " 节课" + (review > 0 ? "，其中 " + review + " 节待核对。" : "。")
                + (entries.Any(delegate(CourseEntry c) { return c.FirstPeriod > 0 && c.Start < 0; }) ? "仅有节次的课程按现有作息换算。" : week.Times != null ? "点「周课表」查看作息，≈ 表示推算时间。" : "")
                + (overlay ? "已合并到草稿。" : "保存后将替换所选周的课程。")
                + (picture ? "请对照原图核对。" : "请核对后保存。"), false);
        }

        async void ImportFile(string file)
        {
            // One read at a time; Body stays disabled and reading blocks drop, Ctrl+V and Commit
            // until finally restores both.
            if (reading) return;
            bool image = ScheduleReader.IsImage(file);
            reading = true; Body.IsEnabled = false;
            try
            {
                Status("正在本机读取课表，多页文档和图片可能需要一些时间…", false);
                originalImage = null; reference.Visibility = Visibility.Collapsed;
                if (image)
                {
                    // OnLoad caching reads the whole stream before the using block closes the
                    // file; the bitmap is decoded 1450 pixels wide and frozen so it stays
                    // unchanged for later display.
                    using (var stream = File.OpenRead(file))
                    {
                        var decoded = new BitmapImage();
                        decoded.BeginInit(); decoded.StreamSource = stream; decoded.DecodePixelWidth = 1450; decoded.CacheOption = BitmapCacheOption.OnLoad; decoded.EndInit(); decoded.Freeze();
                        originalImage = decoded;
                    }
                    // The button shows before recognition starts, so the picture can still be
                    // viewed if reading fails.
                    reference.Visibility = Visibility.Visible;
                }
                var entries = await ScheduleReader.ReadAsync(file, FilterWeek);
                // If the dialog closed during the await, the result is dropped.
                if (IsVisible) ApplyImport(entries, image);
            }
            catch (Exception exception) { Status((image ? "图片识别未完成。" : "导入失败。") + exception.GetBaseException().Message + (image && originalImage != null ? " 可查看原图后手动填写。" : ""), true); }
            finally { reading = false; Body.IsEnabled = true; }
        }

        void ShowImage()
        {
            if (originalImage == null) return;
            var dialog = new ImageDialog(originalImage, Palette) { Owner = this };
            dialog.ShowDialog();
        }

        void Commit()
        {
            if (reading) return;
            // An incomplete row stops saving with no status change here.
            if (!sheet.Ready()) return;
            CourseWeek week = sheet.Snapshot();
            try { week.Validate(); }
            catch (Exception exception) { Status(exception.Message, true); return; }
            // && binds tighter than ||: Result is null when reset is set, or when there are no
            // built-in lessons and the draft is empty; otherwise it is the snapshot.
            Result = reset || Schedule.Lessons.Length == 0 && week.Courses.Count == 0 ? null : week;
            DialogResult = true;
        }

        sealed class ImageDialog : CardDialog
        {
            internal ImageDialog(BitmapSource source, PlannerTheme palette) : base("课表原图", palette)
            {
                Width = Math.Min(970, SystemParameters.WorkArea.Width);
                var picture = new Image { Source = source, Stretch = System.Windows.Media.Stretch.Uniform, Width = Width - 116 };
                var scroll = new ScrollViewer { Content = picture, Height = Math.Min(610, SystemParameters.WorkArea.Height - 200), HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
                Body.Children.Add(scroll);
                // Each step scales the width by 1.25 within 220 to 4000, e.g. 854 grows to 1067.5
                // or shrinks to 683.2.
                var zoom = Ui.Line(Ui.Button("缩小", "缩小图片", delegate { picture.Width = Math.Max(220, picture.Width / 1.25); }, Palette.Pale, 34), Ui.Button("放大", "放大图片", delegate { picture.Width = Math.Min(4000, picture.Width * 1.25); }, Palette.Pale, 34));
                zoom.Margin = new Thickness(0, 10, 0, 0);
                Body.Children.Add(zoom);
            }
        }
    }
}
