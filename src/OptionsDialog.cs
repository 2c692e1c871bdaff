/*
 * Builds a settings dialog in the constructor and reports the user's choices through fields the
 * caller reads after it closes: TermStart, Theme, OpacityValue, Quit, and EditedMonday with
 * EditedWeek when the timetable editor was accepted. Theme and opacity changes go out at once
 * through the preview callback. The date only becomes TermStart after SetTerm accepts it. Both
 * Save and the course button run SetTerm first, so a non-Monday date blocks either exit and writes
 * a notice. Accepting the timetable editor also closes this dialog with DialogResult true.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace WeekDesk {
    sealed class OptionsDialog : CardDialog {
        readonly DatePicker first;
        readonly Slider paper;
        readonly DateTime today;
        readonly TextBlock weekText;
        internal string TermStart;
        internal bool Quit;
        /// <summary>
        /// The slider runs from 35 to 100 in whole steps, so this yields 0.35 to 1.0; a slider at
        /// 72 gives 0.72.
        /// </summary>
        internal double OpacityValue { get { return paper.Value / 100.0; } }
        internal int Theme { get; private set; }
        internal DateTime? EditedMonday;
        internal CourseWeek EditedWeek;

        /// <summary>
        /// Builds a new header on every call because icon and text colours are read from Palette
        /// when it is built; the theme callback calls it again after SetPalette so the header
        /// follows the new theme.
        /// </summary>
        Grid CoursesHeader() {
            var row = new Grid();
            Ui.Columns(row, 30, -1, 0, 22);
            Ui.Place(row, Ui.Icon(Ui.Calendar, Palette.Accent, 20, 1.8), 0, 0);
            Ui.Place(row, Ui.Text("添加课程", 14, Palette.Accent, true), 1, 0);
            Ui.Place(row, Ui.Text("导入或编辑一周课表", 12, Palette.Classic ? "#3D776E" : Palette.Muted), 2, 0);
            Ui.Place(row, Ui.Icon(Ui.ArrowRight, Palette.Accent, 17, 1.8), 3, 0);
            return row;
        }

        internal OptionsDialog(Planner model, string hotkey, Action<int, double> preview) : base("周计划设置", PlannerTheme.For(model.Data.Theme)) {
            today = model.Today;
            // A stored theme index outside 0 to Count-1 falls back to 0, so later
            // PlannerTheme.For(Theme) calls and the picker's index checks stay in range.
            Theme = model.Data.Theme >= 0 && model.Data.Theme < PlannerTheme.Count ? model.Data.Theme : 0;
            weekText = Caption("", 13, Accent, false);
            var open = Ui.Button(CoursesHeader(), "添加课程", () => OpenCourses(model), "Transparent", 44);
            open.Background = Pale;
            open.Margin = new Thickness(0, 10, 0, 0);
            open.HorizontalContentAlignment = HorizontalAlignment.Stretch;
            Body.Children.Add(open);
            Label("第 1 教学周的周一");
            // In preview mode the field starts empty instead of showing the model's first Monday.
            first = DateField(model.IsPreview ? null : (DateTime?)model.FirstMonday);
            first.SelectedDateChanged += (sender, arguments) => WeekHint();
            Body.Children.Add(first);
            weekText.Margin = new Thickness(0, 7, 0, 4);
            Body.Children.Add(weekText);
            // Run once by hand so the hint matches the starting date before any change event
            // fires.
            WeekHint();
            Label("也可以直接选择本周的教学周次");
            var weekChoices = new UniformGrid { Rows = 2, Columns = 8 };
            for (int week = 1; week <= 16; week++) {
                // A per-iteration copy, because the shared loop variable would leave every button
                // seeing 17, its value after the loop ends.
                int chosen = week;
                // Choosing week n moves the first Monday back 7*(n-1) days from
                // Schedule.Monday(today); choosing 3 sets it two weeks earlier. Setting
                // SelectedDate raises the change event, which refreshes the hint.
                var choice = Ui.Button(Caption(week.ToString(), 13, Accent, false), "本周是第 " + week + " 周", delegate { first.SelectedDate = Schedule.Monday(today).AddDays(-7 * (chosen - 1)); }, "Transparent", 31);
                choice.Background = Subtle;
                choice.Padding = new Thickness(0);
                choice.Margin = new Thickness(2);
                weekChoices.Children.Add(choice);
            }
            Body.Children.Add(weekChoices);
            Label("背景主题");
            // Runs only when the theme really changes: recolour the dialog, rebuild the header
            // with the new colours, then push theme and opacity to the preview.
            Body.Children.Add(ThemePicker(delegate {
                SetPalette(PlannerTheme.For(Theme));
                open.Content = CoursesHeader();
                preview(Theme, OpacityValue);
            }));
            Label("背景不透明度");
            var opacity = new Grid();
            Ui.Columns(opacity, -1, 58);
            paper = new Slider { Minimum = 35, Maximum = 100, Value = model.Data.PaperOpacity * 100.0, IsSnapToTickEnabled = true, TickFrequency = 1, VerticalAlignment = VerticalAlignment.Center };
            var value = Caption(paper.Value.ToString("0") + "%", 14, Accent, true);
            value.HorizontalAlignment = HorizontalAlignment.Right;
            // Sends both theme and opacity so the preview always gets the full current pair.
            paper.ValueChanged += delegate {
                value.Text = paper.Value.ToString("0") + "%";
                preview(Theme, OpacityValue);
            };
            Ui.Place(opacity, paper, 0, 0);
            Ui.Place(opacity, value, 1, 0);
            Body.Children.Add(opacity);
            // A null hotkey means no shortcut is available, so only the tray icon route is
            // described.
            var shortcut = Caption(hotkey == null ? "快捷键已被占用，单击托盘日历图标可显示或隐藏。" : "显示或隐藏    " + hotkey + "   ·   单击托盘日历图标", 12, Muted, false);
            shortcut.Margin = new Thickness(0, 17, 0, 0);
            shortcut.TextWrapping = TextWrapping.Wrap;
            Body.Children.Add(shortcut);
            var quit = Ui.Button(Caption("退出程序", 13, Muted, false), "退出周计划", delegate { Quit = true; Close(); }, "Transparent", 34);
            Ui.Place(Actions, quit, 0, 0).HorizontalAlignment = HorizontalAlignment.Left;
            quit.Margin = new Thickness(-8, 0, 0, 0);
            // Save closes the dialog only when SetTerm accepts the date; otherwise the dialog
            // stays open showing the notice.
            Bottom("保存", delegate { if (SetTerm()) DialogResult = true; });
        }

        FrameworkElement ThemePicker(Action preview) {
            var row = new UniformGrid { Rows = 1, Columns = PlannerTheme.Count, Margin = new Thickness(-3, 0, -3, 0) };
            var choices = new Button[PlannerTheme.Count];
            var ticks = new Border[PlannerTheme.Count];
            var neutral = Ui.Brush("#D2E0E4");
            // The selected theme shows its tick and a thicker border in its own accent colour. The
            // others get the neutral border and an empty status for screen readers.
            Action refresh = delegate {
                for (int i = 0; i < choices.Length; i++) {
                    var on = Theme == i;
                    ticks[i].Visibility = on ? Visibility.Visible : Visibility.Collapsed;
                    choices[i].BorderBrush = on ? ticks[i].Background : neutral;
                    choices[i].BorderThickness = new Thickness(on ? 1.6 : 1);
                    System.Windows.Automation.AutomationProperties.SetItemStatus(choices[i], on ? "已选择" : "");
                }
            };
            for (int index = 0; index < choices.Length; index++) {
                // Copied so each button's delegate keeps its own index.
                int saved = index;
                var choice = PlannerTheme.For(index);
                var tick = ticks[index] = new Border { Width = 15, Height = 15, CornerRadius = new CornerRadius(8), Margin = new Thickness(0, 0, 4, 0), Background = Ui.Brush(choice.Accent), Child = Ui.Icon(Ui.Check, "White", 13, 2.7) };
                var text = Ui.Line(tick, Ui.Text(choice.Name, 13, choice.Accent, true));
                var button = choices[index] = Ui.Button(text, choice.Name + (index == 0 ? "背景" : "渐变背景"), delegate {
                    // Clicking the theme that is already chosen does nothing, so no redundant
                    // preview is sent.
                    if (Theme == saved) return;
                    Theme = saved;
                    refresh();
                    preview();
                });
                button.Background = choice.Paper(1);
                button.Height = 40;
                button.Margin = new Thickness(3, 0, 3, 0);
                button.Padding = new Thickness(0);
                row.Children.Add(button);
            }
            refresh();
            return row;
        }

        bool SetTerm() {
            // An empty date is allowed and leaves TermStart null; only a set date that is not a
            // Monday is rejected.
            if (first.SelectedDate != null && first.SelectedDate.Value.DayOfWeek != DayOfWeek.Monday) { Notice.Text = "请选择校历中第 1 周的周一。"; return false; }
            TermStart = first.SelectedDate == null ? null : Ui.Iso(first.SelectedDate.Value);
            return true;
        }

        void OpenCourses(Planner model) {
            // Validates and stores TermStart first, so an accepted edit returns with the term date
            // already set.
            if (!SetTerm()) return;
            var editor = new CourseDialog(model, first.SelectedDate, Palette) { Owner = this, WindowStartupLocation = WindowStartupLocation.CenterScreen };
            var result = editor.ShowDialog();
            // Cancelling the editor leaves this dialog open and the edit fields untouched.
            if (result != true) return;
            EditedMonday = editor.Monday;
            EditedWeek = editor.Result;
            DialogResult = true;
        }

        void WeekHint() {
            if (first.SelectedDate == null) { weekText.Text = Schedule.Lessons.Length == 0 ? "可留空，课表按所选日期保存。" : "留空时，本周按第 1 周课表预览。"; return; }
            var start = first.SelectedDate.Value;
            if (start.DayOfWeek != DayOfWeek.Monday) { weekText.Text = "请选择周一，或在下方点选周次。"; return; }
            // A week below 1 means the term has not started, and a week above 16 means it has
            // ended.
            int week = Schedule.Week(today, start);
            weekText.Text = week < 1 ? "学期尚未开始" : week > 16 ? "本学期 16 周课程已结束" : "今天是第 " + week + " 教学周";
        }
    }
}
