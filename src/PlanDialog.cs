/*
 * Adds, edits or deletes one plan. The fields start from the plan handed in: a fresh suggestion
 * when adding, the stored plan when editing. Besides its own date, the user can tick other days of
 * that date's week, and saving then returns one plan per day with the same title and times. Each
 * plan must pass Planner.Problem before the dialog closes; the caller reads Results, or Remove when
 * the plan was deleted.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;

namespace WeekDesk {
    sealed class PlanDialog : CardDialog {
        readonly Planner planner;
        readonly Plan item;
        readonly TextBox title, from, until;
        readonly DatePicker date;
        readonly CheckBox[] days = new CheckBox[7];
        /// <summary>
        /// Valid once DialogResult is true: the plans to add in place of item, the one on the
        /// dialog's own date first.
        /// </summary>
        internal List<Plan> Results { get; private set; }
        internal bool Remove { get; private set; }

        internal PlanDialog(Planner model, Plan plan, bool editing) : base(editing ? "编辑计划" : "添加计划", PlannerTheme.For(model.Data.Theme)) {
            planner = model;
            item = plan;
            Label("要做的事");
            title = Field(item.Title, "要做的事", 120);
            Body.Children.Add(title);
            Label("日期");
            date = DateField(DateTime.ParseExact(item.Date, "yyyy-MM-dd", CultureInfo.InvariantCulture));
            // A new date moves the ticked own day with it.
            date.SelectedDateChanged += delegate { MarkOwnDay(); };
            Body.Children.Add(date);
            Label("时间");
            var times = new Grid();
            Ui.Columns(times, -1, 30, -1);
            from = Ui.Place(times, Field(Ui.Time(item.Start), "开始时间", 5), 0, 0);
            Ui.Place(times, Caption("至", 13, Muted, false), 1, 0).HorizontalAlignment = HorizontalAlignment.Center;
            until = Ui.Place(times, Field(Ui.Time(item.End), "结束时间", 5), 2, 0);
            Body.Children.Add(times);
            Label("同时添加到本周其他几天");
            var week = Ui.Line();
            for (int day = 0; day < 7; day++) {
                days[day] = new CheckBox { Content = WeekView.DayNames[day], Foreground = Muted, Margin = new Thickness(0, 0, 12, 0), VerticalContentAlignment = VerticalAlignment.Center };
                week.Children.Add(days[day]);
            }
            Body.Children.Add(week);
            MarkOwnDay();
            if (editing) {
                var delete = Ui.Button(Caption("删除", 13, Muted, false), "删除这项计划", delegate { Remove = true; DialogResult = true; }, "Transparent", 34);
                Ui.Place(Actions, delete, 0, 0).HorizontalAlignment = HorizontalAlignment.Left;
                delete.Margin = new Thickness(-8, 0, 0, 0);
            }
            Bottom("保存", Save);
            Loaded += delegate { title.Focus(); };
        }

        TextBox Field(string value, string label, int max) {
            var field = new TextBox { Text = value ?? "", FontSize = 14, Height = 33, MaxLength = max, VerticalContentAlignment = VerticalAlignment.Center, Padding = new Thickness(4, 0, 4, 0) };
            System.Windows.Automation.AutomationProperties.SetName(field, label);
            return field;
        }

        void MarkOwnDay() {
            // The own day is always included, so its box is ticked and locked; without a date no
            // box is locked.
            int own = date.SelectedDate.HasValue ? (date.SelectedDate.Value - Schedule.Monday(date.SelectedDate.Value)).Days : -1;
            for (int day = 0; day < 7; day++) {
                if (day == own) days[day].IsChecked = true;
                else if (!days[day].IsEnabled) days[day].IsChecked = false;
                days[day].IsEnabled = day != own;
            }
        }

        void Save() {
            if (!date.SelectedDate.HasValue) { Notice.Text = "请选择日期。"; return; }
            int start, end;
            if (!Ui.ReadTime(from.Text, out start) || !Ui.ReadTime(until.Text, out end)) { Notice.Text = "请按 08:00 这样的格式填写时间。"; return; }
            DateTime own = date.SelectedDate.Value.Date, monday = Schedule.Monday(own);
            string what = title.Text.Trim();
            // The plan on the own date keeps the Id and the done mark; the other days get new
            // plans.
            var plans = new List<Plan> { new Plan { Id = item.Id, Date = Ui.Iso(own), Title = what, Start = start, End = end, Done = item.Done } };
            for (int day = 0; day < 7; day++)
                if (monday.AddDays(day) != own && days[day].IsChecked == true)
                    plans.Add(new Plan { Id = Guid.NewGuid().ToString("N"), Date = Ui.Iso(monday.AddDays(day)), Title = what, Start = start, End = end });
            foreach (Plan plan in plans) {
                string problem = planner.Problem(plan);
                if (problem != null) { Notice.Text = (plans.Count > 1 ? plan.Date + "：" : "") + problem; return; }
            }
            Results = plans;
            DialogResult = true;
        }
    }
}
