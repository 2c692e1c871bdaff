/*
 * Hosts the planner card in a borderless, transparent window, with a header for the week and
 * actions, a week view in the middle and a footer with stats and the startup switch. The
 * constructor restores the saved geometry and builds the frame, and `Adapt` lays it out for the
 * current size. For a real (non-sample) card it then attaches `WindowBounds`, `DesktopLayer` and
 * `VisibilityControl` once the native window exists. User actions change `planner.Data`, try
 * `Store.Save` and put the old values back if saving fails; `Refresh` then rebuilds the header,
 * footer and week view. Moves and resizes are saved after a 600 ms pause, and a 15-second clock
 * notices when the day changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;

namespace WeekDesk {

// ---------------------------------------------------------------------------
// Window shell
// ---------------------------------------------------------------------------
sealed class PlannerWindow : Window {
 readonly Planner planner;
 internal WindowBounds Bounds { get; private set; }
 internal VisibilityControl Access { get; private set; }
 /// <summary>
 /// `header` is assigned in the constructor, not here, because `BuildFrame` and `Adapt` need it
 /// before the rest of the card exists.
 /// </summary>
 readonly Grid frame = new Grid(), header;
 readonly Border paper = new Border(), grip = new Border(), view = new Border();
 readonly Grid footer;
 /// <summary>
 /// `saveTimer` delays geometry writes until 600 ms after the last move or resize; `clock` polls
 /// for a change of day.
 /// </summary>
 readonly DispatcherTimer saveTimer, clock;
 /// <summary>
 /// A sample card never touches the store or startup setting and never creates `Bounds`, `desktop`
 /// or `Access`.
 /// </summary>
 readonly bool sample;
 PlannerTheme theme;
 DesktopLayer desktop;
 bool startup;
 /// <summary>
 /// `sizeClass` starts at -1 so the first `Adapt` call can never match the cached class and always
 /// lays out the header and footer.
 /// </summary>
 int sizeClass = -1; bool shortWindow;

 PlannerState Data { get { return planner.Data; } }

 internal PlannerWindow(Planner model, bool designSample = false) {
  planner = model;
  sample = designSample;
  Title = "周计划";
  FontFamily = Ui.Chinese;
  ShowInTaskbar = false;
  ShowActivated = false;
  WindowStyle = WindowStyle.None;
  ResizeMode = ResizeMode.NoResize;
  Background = Brushes.Transparent;
  AllowsTransparency = true;
  UseLayoutRounding = true;
  TextOptions.SetTextFormattingMode(this, TextFormattingMode.Display);
  MinWidth = 368; MinHeight = 280;
  saveTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(600) };
  clock = new DispatcherTimer { Interval = TimeSpan.FromSeconds(15) };
  header = new Grid { Background = Brushes.Transparent };
  footer = new Grid();
  // Restoring before `BuildFrame` lets `Adapt(Width, Height)` work from the restored size rather
  // than the defaults.
  RestorePosition();
  if (!sample) {
   // If the startup state cannot be read, the switch is shown as off.
   try { startup = Store.IsStartupEnabled(); }
   catch (Exception) { startup = false; }
  }
  BuildFrame();
  Adapt(Width, Height);
  Refresh();
  // After the first layout, every change of the frame's actual size goes through `Adapt`, which
  // rebuilds only when the size class changes.
  frame.SizeChanged += (s, e) => Adapt(frame.ActualWidth, frame.ActualHeight);
  if (sample) return;
  SourceInitialized += (s, e) => {
   Bounds = new WindowBounds(this);
   desktop = new DesktopLayer(this);
   Access = new VisibilityControl(this, desktop);
   // The header is rebuilt here because the constructor's build ran while `Access` was still null,
   // so the hide button's tooltip could not show the hotkey.
   BuildHeader();
  };
  Loaded += (s, e) => {
   // Constrain first so the bounds compared below and saved later are the ones actually on screen.
   Bounds.Constrain();
   desktop.SendBehind();
   clock.Start();
   // Only a real size change is a layout migration worth saving.
   if (Data.Width > 0 && Bounds.Current != new Rect(Data.Left, Data.Top, Data.Width, Data.Height)) QueueSave();
  };
  // These events fire for every pixel of a drag, so they only restart the save timer; `QueueSave`
  // also ignores them until the window is loaded.
  LocationChanged += (s, e) => QueueSave();
  SizeChanged += (s, e) => QueueSave();
  clock.Tick += (s, e) => UpdateDate(DateTime.Today);
  saveTimer.Tick += (s, e) => SaveGeometry();
  // Writes a move or resize still waiting on the timer, so changes made in the last 600 ms before
  // closing are not lost.
  Closing += (s, e) => { if (saveTimer.IsEnabled) SaveGeometry(); };
  // Each helper is null-checked because `SourceInitialized` may never have run.
  Closed += (s, e) => {
   clock.Stop();
   if (Access != null) Access.Dispose();
   if (desktop != null) desktop.Dispose();
   if (Bounds != null) Bounds.Dispose();
  };
 }

 void RestorePosition() {
  // A saved size below the minimum is raised to it, so 300×200 becomes 368×280. A missing or zero
  // size passes `Rect.Empty`, which leaves the choice to `WindowBounds.Restore`.
  Rect wanted = Data.Width > 0 && Data.Height > 0
   ? new Rect(Data.Left, Data.Top, Math.Max(MinWidth, Data.Width), Math.Max(MinHeight, Data.Height))
   : Rect.Empty;
  Rect r = WindowBounds.Restore(wanted);
  Left = r.Left; Top = r.Top; Width = r.Width; Height = r.Height;
 }

 void BuildFrame() {
  theme = PlannerTheme.For(Data.Theme);
  paper.Background = theme.Paper(Data.PaperOpacity);
  paper.CornerRadius = new CornerRadius(25);
  paper.BorderThickness = new Thickness(1.3);
  paper.BorderBrush = Ui.Brush("#EFFFFFFF");
  Grid inner = new Grid { Margin = new Thickness(19, 0, 19, 0) };
  // These row heights are replaced by `Adapt` straight after, once the size class is known.
  inner.RowDefinitions.Add(new RowDefinition { Height = new GridLength(75) });
  inner.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
  inner.RowDefinitions.Add(new RowDefinition { Height = new GridLength(50) });
  header.MouseLeftButtonDown += (s, e) => {
   if (e.LeftButton == System.Windows.Input.MouseButtonState.Pressed) {
    // `DragMove` returns only after the button is released, so the card is pushed back to the
    // desktop layer once the drag ends.
    DragMove();
    if (desktop != null) desktop.SendBehind();
   }
  };
  footer.Background = Brushes.Transparent;
  footer.MouseLeftButtonDown += (s, e) => { if (e.LeftButton == System.Windows.Input.MouseButtonState.Pressed) DragMove(); };
  Ui.Place(inner, header, 0, 0); Ui.Place(inner, view, 0, 1); Ui.Place(inner, footer, 0, 2);
  // The grip and the resize thumbs are added to `frame` after `paper`, so they sit above it and
  // receive the mouse.
  paper.Child = inner; frame.Children.Add(paper); Content = frame;
  grip.Child = CreateGrip();
  grip.HorizontalAlignment = HorizontalAlignment.Right;
  grip.VerticalAlignment = VerticalAlignment.Bottom;
  grip.Margin = new Thickness(0, 0, 12, 11);
  frame.Children.Add(grip);
  AddResizeHandles();
 }

 Viewbox CreateGrip() {
  // The colour is fixed into the icon, so the grip must be recreated whenever the theme changes.
  return Ui.Icon("M 6,19 L 19,6 M 13,19 L 19,13", theme.Classic ? "#8FADA8" : theme.Muted, 16, 2);
 }

 void PreviewTheme(int index, double opacity) {
  PlannerTheme preview = PlannerTheme.For(index);
  // The background is always updated because opacity can change without the theme changing. The
  // rebuild below runs only when the theme itself differs.
  paper.Background = preview.Paper(opacity);
  if (theme == preview) return;
  theme = preview;
  grip.Child = CreateGrip();
  Refresh();
 }

 void AddResizeHandles() {
  // One transparent template is shared by all eight thumbs, so they catch the mouse without
  // drawing anything.
  ControlTemplate template = (ControlTemplate)System.Windows.Markup.XamlReader.Parse(
   "<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' TargetType='Thumb'><Border Background='Transparent'/></ControlTemplate>");
  for (int horizontal = -1; horizontal <= 1; horizontal++) {
   for (int vertical = -1; vertical <= 1; vertical++) {
    // Skipping the centre leaves four corners and four edges.
    if (horizontal == 0 && vertical == 0) continue;
    // A C# `for` variable is shared across iterations, so the lambdas capture these per-iteration
    // copies; otherwise every thumb would see the loop's final values.
    int hx = horizontal, hy = vertical;
    bool corner = horizontal != 0 && vertical != 0;
    // Corners are 26×26. Edges are 7 thick and stretch with a 26 margin at each end, so they never
    // overlap the corners. When `horizontal == vertical` the thumb is top-left or bottom-right,
    // which takes the NW–SE cursor.
    Thumb thumb = new Thumb {
     Template = template, Focusable = false,
     Width = horizontal == 0 ? double.NaN : (corner ? 26 : 7),
     Height = vertical == 0 ? double.NaN : (corner ? 26 : 7),
     HorizontalAlignment = horizontal == 0 ? HorizontalAlignment.Stretch : (horizontal < 0 ? HorizontalAlignment.Left : HorizontalAlignment.Right),
     VerticalAlignment = vertical == 0 ? VerticalAlignment.Stretch : (vertical < 0 ? VerticalAlignment.Top : VerticalAlignment.Bottom),
     Margin = new Thickness(horizontal == 0 ? 26 : 0, vertical == 0 ? 26 : 0, horizontal == 0 ? 26 : 0, vertical == 0 ? 26 : 0),
     Cursor = horizontal == 0 ? System.Windows.Input.Cursors.SizeNS : vertical == 0 ? System.Windows.Input.Cursors.SizeWE
      : ((horizontal == vertical) ? System.Windows.Input.Cursors.SizeNWSE : System.Windows.Input.Cursors.SizeNESW)
    };
    // Each thumb keeps its own drag origin and starting bounds, shared by its two handlers.
    Point origin = new Point(); Rect original = new Rect();
    thumb.DragStarted += (s, e) => { origin = PointToScreen(System.Windows.Input.Mouse.GetPosition(this)); original = Bounds.Current; };
    thumb.DragDelta += (s, e) => {
     PresentationSource src = PresentationSource.FromVisual(this);
     if (src == null) return;
     // The delta is measured from the absolute screen position, not the thumb's own change,
     // because the thumb moves with the window while it resizes. `PointToScreen` gives device
     // pixels, which are converted to DIPs; at 150% scaling, 30 device pixels become 20.
     Vector delta = src.CompositionTarget.TransformFromDevice.Transform(PointToScreen(System.Windows.Input.Mouse.GetPosition(this)) - origin);
     Bounds.Resize(original, delta, hx, hy);
    };
    frame.Children.Add(thumb);
   }
  }
 }

 // -------------------------------------------------------------------- frame
 void Adapt(double width, double height) {
  // The width picks one of four classes and the height sets a short flag. For example, 600×400
  // gives class 1 and short, so the margins are 11, the header row 45, the footer row 30 and the
  // corner radius 17.
  int nextSize = width < 515 ? 0 : width < 700 ? 1 : width < 890 ? 2 : 3;
  bool nextShort = height < 455;
  // Layout is rebuilt only when the class or the short flag changes, not on every resize pixel.
  if (sizeClass == nextSize && shortWindow == nextShort) return;
  sizeClass = nextSize; shortWindow = nextShort;
  Grid inner = (Grid)paper.Child;
  double horizontal = sizeClass == 0 ? 8 : (sizeClass == 1 ? 11 : 19);
  inner.Margin = new Thickness(horizontal, 0, horizontal, 0);
  inner.RowDefinitions[0].Height = new GridLength(shortWindow ? 45 : (sizeClass > 1 ? 74 : 53));
  inner.RowDefinitions[2].Height = new GridLength(shortWindow ? 30 : (sizeClass > 1 ? 50 : 38));
  paper.CornerRadius = new CornerRadius(shortWindow || sizeClass == 0 ? 17 : 25);
  BuildHeader(); BuildFooter();
 }

 /// <summary>
 /// `WeekView` receives `Edit` and `Toggle`, so clicks on plans come back to this window for
 /// saving.
 /// </summary>
 internal void Refresh() { BuildHeader(); BuildFooter(); view.Child = new WeekView(planner, planner.ThisWeek(), Edit, Toggle, theme); }

 // ------------------------------------------------------------------ header
 void BuildHeader() {
  // The header is rebuilt often, so old children and columns are cleared first.
  header.Children.Clear(); header.ColumnDefinitions.Clear();
  Ui.Columns(header, 0, -1, 0);
  StackPanel left = Ui.Line();
  if (sizeClass > 1) left.Children.Add(new Border {
   Background = Ui.Brush(theme.Accent), CornerRadius = new CornerRadius(12), Width = 38, Height = 38,
   Child = Ui.Icon(Ui.Calendar, "White", 24, 1.9),
   Margin = new Thickness(4, 0, 10, 0)
  });
  if (sizeClass > 0) left.Children.Add(Ui.Text("周计划", sizeClass == 1 ? 17 : 22, theme.Ink, true));
  // The custom-week label is checked first and replaces the term-week text. For example, week 3 in
  // preview at class 2 reads "第 3 周 · 预览".
  string week = planner.Week < 1 ? "开学前" : (planner.Week > 16 ? "学期结束" : "第 " + planner.Week + " 周");
  if (planner.CustomWeek(planner.Monday) != null) week = sizeClass == 0 ? "自定义" : "自定义课表";
  else if (planner.IsPreview && Schedule.Lessons.Length == 0) week = "添加课程";
  else if (planner.IsPreview && sizeClass > 1) week += " · 预览";
  StackPanel chip = Ui.Line(Ui.Text(week, sizeClass > 1 ? 13 : 12, theme.Accent, true), Ui.Icon("M 6,9 L 12,15 18,9", theme.Accent, 15, 2));
  // `Children` holds `UIElement`, which has no `Margin`, so the icon's margin is set through the
  // dependency property.
  chip.Children[1].SetValue(FrameworkElement.MarginProperty, new Thickness(4, 0, 0, 0));
  Button setWeek = Ui.Button(chip, "设置教学周或添加课程", Settings, theme.Pale, 30);
  setWeek.Margin = new Thickness(sizeClass == 0 ? 0 : 10, 0, 0, 0);
  setWeek.Padding = new Thickness(9, 0, 7, 0);
  left.Children.Add(setWeek);
  Ui.Place(header, left, 0, 0);

  DateTime monday = planner.Monday, sunday = monday.AddDays(6);
  // The month appears on the Sunday only when the week crosses into a new month. Class 3 then adds
  // the year, and classes 0–1 replace the whole range with the short numeric form.
  string range = monday.ToString("M月d日") + " – " + sunday.ToString(monday.Month == sunday.Month ? "d日" : "M月d日");
  if (sizeClass == 3) range = monday.Year + "年" + range;
  if (sizeClass <= 1) range = monday.ToString("M/d") + " – " + sunday.ToString("M/d");
  TextBlock title = Ui.Text(range, sizeClass < 2 ? 13 : 15, theme.Ink, true);
  title.Margin = new Thickness(sizeClass == 0 ? 0 : 6, 0, sizeClass == 0 ? 0 : 6, 0);
  Button prev = Ui.IconButton(Ui.ArrowLeft, "上一周", () => Move(-7), theme.Muted);
  Button next = Ui.IconButton(Ui.ArrowRight, "下一周", () => Move(7), theme.Muted);
  StackPanel nav = Ui.Line(prev, title, next);
  if (sizeClass < 2) prev.Width = next.Width = 26;
  nav.HorizontalAlignment = HorizontalAlignment.Center;
  if (sizeClass >= 1) {
   Button today = Ui.Button(Ui.Text("本周", 13, theme.Muted, false), "回到本周", () => Move(0), "#92FFFFFF", 30);
   today.BorderThickness = new Thickness(1);
   today.BorderBrush = Ui.Brush(theme.Classic ? "#CDDBDF" : "#8BFFFFFF");
   today.Margin = new Thickness(4, 0, 0, 0);
   nav.Children.Add(today);
  } else {
   title.Cursor = System.Windows.Input.Cursors.Hand;
   title.ToolTip = "回到本周";
   // Marking the click handled stops it from reaching the header's drag handler, so a click goes
   // back to this week without starting a `DragMove`.
   title.MouseLeftButtonDown += (s, e) => { e.Handled = true; Move(0); };
  }
  Ui.Place(header, nav, 1, 0);

  StackPanel right = Ui.Line(Ui.Icon(Ui.Plus, "White", 20, 2.1));
  if (sizeClass == 3) {
   TextBlock label = Ui.Text("添加计划", 14, "White", true);
   label.Margin = new Thickness(4, 0, 3, 0);
   right.Children.Add(label);
  }
  // `NextFree` supplies a new plan, and `false` opens the dialog as an add rather than an edit.
  Button add = Ui.Button(right, "添加计划，可自定课间或其他时间", () => Edit(planner.NextFree(), false), theme.Accent, 36);
  if (sizeClass != 3) add.Padding = new Thickness(8, 0, 8, 0);
  Button opt = Ui.IconButton(Ui.Gear, "设置与退出 · 添加课程", Settings, theme.Muted);
  opt.Margin = new Thickness(sizeClass > 0 ? 9 : 3, 0, 0, 0);
  string collapse = Access != null && Access.HasHotkey
   ? "隐藏到托盘（" + Access.HotkeyText + " 调出）" : "隐藏到托盘，单击周计划图标调出";
  Button hide = Ui.IconButton("M 5,12 L 19,12", collapse, () => { if (Access != null) Access.Hide(); }, theme.Muted);
  if (sizeClass == 0) { opt.Width = hide.Width = 27; }
  if (shortWindow) { add.Height = 29; if (sizeClass < 3) add.Padding = new Thickness(5, 0, 5, 0); setWeek.Height = 27; }
  Ui.Place(header, Ui.Line(add, opt, hide), 2, 0);
 }

 void BuildFooter() {
  footer.Children.Clear(); footer.ColumnDefinitions.Clear();
  Ui.Columns(footer, -1, 0);
  // The stats count completed plans within the displayed week only.
  List<Plan> week = planner.ThisWeek();
  int done = week.Count(p => p.Done), courses = planner.CourseCount;
  StackPanel stats = Ui.Line();
  // At class 0 in preview, the count is dropped so the set-week button fits.
  if (sizeClass == 0 && !planner.IsPreview) {
   TextBlock count = Ui.Text(string.Format("课程 {0} 节  ·  计划 {1}/{2}", courses, done, week.Count), 11, theme.Muted, false);
   count.Margin = new Thickness(5, 0, 0, 0);
   stats.Children.Add(count);
  }
  if (sizeClass >= 1) {
   TextBlock count = Ui.Text(string.Format("课程 {0} 节    ·    计划 {1}/{2} 已完成", courses, done, week.Count), 12, theme.Muted, false);
   count.Margin = new Thickness(6, 0, 16, 0);
   stats.Children.Add(count);
  }
  if (planner.IsPreview) {
   Button set = Ui.Button(Ui.Text(sizeClass >= 2 ? "设置当前教学周  →" : "设置周次", 13, theme.Accent, true),
    Schedule.Lessons.Length == 0 ? "按校历显示教学周" : "按校历自动切换课程", Settings, "Transparent", 34);
   if (shortWindow) set.Height = 26;
   stats.Children.Add(set);
  } else if (sizeClass >= 2) {
   TextBlock hint = Ui.Text("悬停点 ＋ 可同格添加", 12, theme.Muted, false);
   stats.Children.Add(hint);
  }
  Ui.Place(footer, stats, 0, 0);
  // The switch is a track with a knob: accent colour and knob on the right when on, muted colour
  // and knob on the left when off.
  Border track = new Border {
   Width = 32, Height = 18, CornerRadius = new CornerRadius(9),
   Background = Ui.Brush(startup ? theme.Accent : (theme.Classic ? "#BCCCD0" : PlannerTheme.Tint(theme.Muted, "79"))),
   Margin = new Thickness(9, 0, 0, 0),
   Child = new Border {
    Background = Brushes.White, CornerRadius = new CornerRadius(7), Height = 14, Width = 14,
    HorizontalAlignment = startup ? HorizontalAlignment.Right : HorizontalAlignment.Left, Margin = new Thickness(2)
   }
  };
  StackPanel toggle = Ui.Line(Ui.Text("开机自启", 12, theme.Muted, false), track);
  Button boot = Ui.Button(toggle, startup ? "关闭开机自启" : "开启开机自启", SwitchStartup, "Transparent", 34);
  if (shortWindow) boot.Height = 27;
  boot.Margin = new Thickness(0, 0, 13, 0);
  Ui.Place(footer, boot, 1, 0);
 }

 void SwitchStartup() {
  if (sample) return;
  // The real state is re-read after setting it, so the switch shows what actually took effect. On
  // failure, `startup` and the footer stay as they were.
  try { Store.SetStartup(!startup); startup = Store.IsStartupEnabled(); BuildFooter(); }
  catch (Exception ex) { ShowError("无法更改开机自启", ex); }
 }

 // ---------------------------------------------------------- user actions
 void Move(int days) {
  // 0 jumps to this week's Monday; ±7 steps one week.
  DateTime next = days == 0 ? Schedule.Monday(DateTime.Today) : planner.Monday.AddDays(days);
  // A step that would put Monday or Sunday outside 1900–2199 is ignored.
  if (next.Year < 1900 || next.AddDays(6).Year > 2199) return;
  planner.Monday = next;
  Refresh();
 }

 internal void UpdateDate(DateTime date) {
  // The clock ticks every 15 seconds, but nothing happens until the day actually changes.
  if (date.Date == planner.Today) return;
  // If the user is still looking at "week of the day being replaced", move
  // the view with it; any deliberate navigation away is left alone.
  if (planner.Monday == Schedule.Monday(planner.Today)) planner.Monday = Schedule.Monday(date);
  planner.Today = date.Date;
  Refresh();
 }

 void Settings() {
  // Preview the theme and opacity live behind the settings card; Escape and the
  // dialog's own buttons decide which values survive.
  OptionsDialog dialog = new OptionsDialog(planner, Access == null ? null : Access.HotkeyText,
   (index, opacity) => PreviewTheme(index, opacity));
  // `ShowCard` is modal, so the values below are read only after the dialog closes.
  bool saved = ShowCard(dialog);
  if (saved) {
   // The old values are kept so a failed save can undo every change, including any week applied by
   // `ApplyWeek`.
   string oldTermStart = Data.TermStart;
   double oldOpacity = Data.PaperOpacity;
   int oldTheme = Data.Theme;
   List<CourseWeek> oldCustom = Data.CourseWeeks;
   Data.TermStart = dialog.TermStart;
   Data.PaperOpacity = dialog.OpacityValue;
   Data.Theme = dialog.Theme;
   if (dialog.EditedMonday.HasValue) planner.ApplyWeek(dialog.EditedMonday.Value, dialog.EditedWeek);
   if (!Save()) { Data.TermStart = oldTermStart; Data.PaperOpacity = oldOpacity; Data.Theme = oldTheme; Data.CourseWeeks = oldCustom; }
   else if (dialog.EditedMonday.HasValue) planner.Monday = dialog.EditedMonday.Value;
   else if (oldTermStart != Data.TermStart) planner.Monday = Schedule.Monday(planner.Today);
   Refresh();
  }
  // Re-applying the stored theme undoes any live preview after a cancel or a failed save, and
  // confirms it after a successful save.
  PreviewTheme(Data.Theme, Data.PaperOpacity);
  // Quitting from the dialog closes the card after its state is restored.
  if (dialog.Quit) Close();
 }

 // Shows a regular modal window parented to this card.
 bool ShowCard(Window dialog) {
  dialog.Owner = this;
  // The dialog is centred on the screen when the card starts off-screen to the left or top, or is
  // smaller than the dialog.
  if (Left < 0 || Top < 0 || ActualWidth < dialog.Width || ActualHeight < 610)
   dialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;
  bool result = dialog.ShowDialog() == true;
  // Showing an owned modal can raise the card, so it is pushed back to the desktop layer.
  if (desktop != null) desktop.SendBehind();
  return result;
 }

 void Edit(Plan item, bool editing) {
  PlanDialog dialog = new PlanDialog(planner, item, editing);
  if (!ShowCard(dialog)) return;
  List<Plan> oldPlans = Data.Plans;
  // Filtering builds a new list, so `oldPlans` stays untouched and can be restored if the save
  // fails. A dialog may return several plans, and all of them are added.
  Data.Plans = Data.Plans.Where(p => p.Id != item.Id).ToList();
  if (!dialog.Remove) Data.Plans.AddRange(dialog.Results);
  if (!Save()) Data.Plans = oldPlans;
  else if (!dialog.Remove) planner.Monday = Schedule.Monday(DateTime.ParseExact(dialog.Results[0].Date, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture));
  Refresh();
 }

 void Toggle(Plan item) {
  item.Done = !item.Done;
  // Flipping back on a failed save leaves the plan as it was; the view is refreshed either way.
  if (!Save()) item.Done = !item.Done;
  Refresh();
 }

 void QueueSave() {
  // Position changes raised during construction are ignored until the window is loaded.
  if (!IsLoaded || sample) return;
  // Restarting the timer means a long drag produces a single save, 600 ms after the last event.
  saveTimer.Stop(); saveTimer.Start();
 }

 void SaveGeometry() {
  // Stopping the timer here means the `Closing` handler will not save the same geometry again.
  saveTimer.Stop();
  // A maximised or minimised window is not saved, so its normal bounds are not overwritten.
  if (WindowState != WindowState.Normal) return;
  Rect r = Bounds.Current;
  Data.Width = r.Width; Data.Height = r.Height; Data.Top = r.Top; Data.Left = r.Left;
  Save();
 }

 bool Save() {
  // Returns false after showing the error, so callers can roll back their in-memory change.
  try { Store.Save(Data); return true; }
  catch (Exception ex) { ShowError("本次修改未能保存", ex); return false; }
 }

 static void ShowError(string title, Exception ex) {
  MessageBox.Show(ex.Message, title, System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
 }

 internal FrameworkElement SampleContent(double width) {
  Adapt(width, Height);
  // A WPF element can have only one parent, so the frame is detached from this window before being
  // handed out for display elsewhere.
  Content = null;
  return frame;
 }
}
}
