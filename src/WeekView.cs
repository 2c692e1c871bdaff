/*
 * Builds a week grid with a narrow time column, seven day columns, a header row and one
 * star-height row for each display period the planner returns. The constructor walks each day's
 * periods from top to bottom. It merges consecutive periods into one cell while lessons or plans
 * run past the current period, then fills each cell with lesson and plan cards or with an empty
 * add button. Clicks are passed out through the edit and toggle delegates, so the grid never
 * changes plans itself. MeasureOverride later resizes the header and time column and hides period
 * end times when rows become short.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace WeekDesk {
sealed class WeekView : Grid {
 readonly Planner planner;
 /// <summary>
 /// Holds one time label per display row, filled only during the Monday pass; MeasureOverride
 /// relies on each label's second child being the end time.
 /// </summary>
 readonly List<StackPanel> times=new List<StackPanel>();
 internal static readonly string[] DayNames={"周一","周二","周三","周四","周五","周六","周日"};
 readonly PlannerTheme theme; readonly Action<Plan,bool> edit; readonly Action<Plan> toggle;
 internal WeekView(Planner model,List<Plan> weekPlans,Action<Plan,bool> editPlan,Action<Plan> togglePlan,PlannerTheme selected) {
  planner=model;theme=selected;edit=editPlan;toggle=togglePlan;UseLayoutRounding=false;TextOptions.SetTextFormattingMode(this,TextFormattingMode.Ideal);
  Ui.Columns(this,70,-1,-1,-1,-1,-1,-1,-1);RowDefinitions.Add(new RowDefinition{Height=new GridLength(53)});
  var lessons=planner.Lessons(planner.Monday).ToList();var rows=planner.DisplayRows(weekPlans);
  foreach(var row in rows)RowDefinitions.Add(new RowDefinition{Height=new GridLength(1,GridUnitType.Star)});
  Ui.Place(this,Fit(Ui.Icon(Ui.Clock,theme.Classic?"#778D96":theme.Muted,19,1.8)),0,0);
  for(int d=0;d<7;d++) {
   var date=planner.Monday.AddDays(d);bool today=date==planner.Today;
   var dayBand=new Border{Background=Ui.Brush(today?(theme.Classic?"#10087969":"#36FFFFFF"):"Transparent"),CornerRadius=new CornerRadius(14),IsHitTestVisible=false,Margin=new Thickness(1,0,1,0)};
   // The highlight band spans every row including the header, so today's whole column is tinted;
   // it ignores hit testing so clicks reach the cells beneath.
   Grid.SetRowSpan(dayBand,RowDefinitions.Count);Ui.Place(this,dayBand,d+1,0);
   if(d>0) {
    var divider=new Border{BorderThickness=new Thickness(1,0,0,0),BorderBrush=Ui.Brush(theme.Hairline),IsHitTestVisible=false};
    // Dividers start at grid row 1 and span only the period rows, so the header row stays unruled.
    Grid.SetRowSpan(divider,rows.Count);Ui.Place(this,divider,d+1,1);
   }
   var header=DayHeader(d,date,today);Ui.Place(this,Fit(header),d+1,0);
   var dayPlans=weekPlans.Where(p=>p.Date==Ui.Iso(date)).ToList();var dayLessons=lessons.Where(c=>c.Day==d).ToList();int end,rowNumber=-1;
   for(int r=0;r<rows.Count;r++) {
    var band=rows[r];int row=r+1;
    if(d==0) {
     var boundary=new Border{BorderThickness=new Thickness(0,1,0,0),BorderBrush=Ui.Brush(theme.Hairline),IsHitTestVisible=false};Grid.SetColumnSpan(boundary,8);Ui.Place(this,boundary,0,row);
     var time=TimeLabel(band);time.ToolTip=WeekClock.Tip(rows,r);times.Add(time);Ui.Place(this,Fit(time),0,row);
    }
    // Rows already covered by a merged cell from an earlier pass are skipped; rowNumber starts at
    // -1 so the first period is always handled.
    if(r<=rowNumber)continue;
    // The lambda gives, for a period k, the latest end among this day's lessons and plans
    // overlapping k, or 0 when none do; LastRow turns this into the index of the last display row
    // the cell should cover.
    rowNumber=WeekClock.LastRow(rows,r,k=>Math.Max(dayLessons.Where(c=>c.Start<k.End&&c.End>k.Start).Select(c=>c.End).DefaultIfEmpty(0).Max(),dayPlans.Where(p=>p.Start<k.End&&p.End>k.Start).Select(p=>p.End).DefaultIfEmpty(0).Max()));
    end=rows[rowNumber].End;
    // Items are gathered over the whole merged range, so one that starts in a later merged row
    // still lands in this cell, with lessons placed above plans.
    var cardLessons=dayLessons.Where(c=>c.Start<end&&c.End>band.Start).ToList();var cardPlans=dayPlans.Where(p=>p.Start<end&&p.End>band.Start).ToList();int cards=cardPlans.Count+cardLessons.Count;
    if(cards==0) {Ui.Place(this,FreeCell(date,band),d+1,row);continue;}
    var eventRows=new UniformGrid{Columns=1,Rows=cards};
    foreach(var c in cardLessons)eventRows.Children.Add(CourseCard(c,band));
    foreach(var p in cardPlans)eventRows.Children.Add(PlanCard(p,band));
    // Spreads the cards over the merged rows, e.g. 3 cards across 2 rows gives 1.5, so both rows
    // grow to at least 1.5 star and cards keep readable height; rows only ever grow here.
    double needed=(double)cards/(rowNumber-r+1);
    // Display index rowNumber sits at grid row rowNumber+1 because of the header, hence the
    // inclusive upper bound.
    for(int spanned=row;spanned<=rowNumber+1;spanned++) {
     var definition=RowDefinitions[spanned];if(needed>definition.Height.Value)definition.Height=new GridLength(needed,GridUnitType.Star);
    }
    // ZIndex 1 keeps the cell above the day band and dividers; passing the merged end lets a plan
    // added here cover the whole block.
    var cell=OccupiedCell(eventRows,date,band,rows[rowNumber].End);Grid.SetRowSpan(cell,rowNumber-r+1);Panel.SetZIndex(cell,1);Ui.Place(this,cell,d+1,row);
   }
  }
 }
 protected override Size MeasureOverride(Size available) {
  // The time column takes 9.2% of the width, kept between 34 and 70; for example, 500 wide gives
  // 46.
  var columnWidth=new GridLength(Math.Min(70,Math.Max(34,available.Width*0.092)));
  var headerHeight=new GridLength(Math.Min(53,Math.Max(22,available.Height*0.102)));
  // Assigning only on change leaves the definitions untouched when the size is steady across
  // measure passes.
  if(ColumnDefinitions[0].Width!=columnWidth)ColumnDefinitions[0].Width=columnWidth;
  if(RowDefinitions[0].Height!=headerHeight)RowDefinitions[0].Height=headerHeight;
  // Pixels per star unit decide detail: 600 high with a 53 header over 12 stars gives about 45.6
  // and end times stay visible, while 30 stars gives about 18.2 and they collapse.
  double rowSum=RowDefinitions.Skip(1).Sum(row=>row.Height.Value);bool hideDetails=(available.Height-headerHeight.Value)/rowSum<22;
  for(int i=0;i<times.Count;i++)times[i].Children[1].Visibility=hideDetails?Visibility.Collapsed:Visibility.Visible;
  return base.MeasureOverride(available);
 }
 /// <summary>
 /// DownOnly shrinks content to fit small cells but never enlarges it past natural size.
 /// </summary>
 static Viewbox Fit(FrameworkElement element) {return new Viewbox{Child=element,StretchDirection=StretchDirection.DownOnly,Margin=new Thickness(1.5),HorizontalAlignment=HorizontalAlignment.Center,VerticalAlignment=VerticalAlignment.Center};}
 FrameworkElement DayHeader(int day,DateTime date,bool today) {
  // Today uses the accent; in the classic theme, indexes 5 and 6 (the weekend) get their own
  // colour.
  var week=Ui.Text(DayNames[day],13,today?theme.Accent:theme.Classic&&day>4?"#527C78":theme.Muted,today);
  var number=Ui.Text(date.Day.ToString(),16,today?"White":theme.Ink,true);number.FontFamily=Ui.Digits;number.HorizontalAlignment=HorizontalAlignment.Center;
  var circle=new Border{Width=31,Height=31,CornerRadius=new CornerRadius(16),Margin=new Thickness(5,0,0,0),Background=Ui.Brush(today?theme.Accent:"Transparent"),Child=number};
  var stack=Ui.Line(week,circle);stack.HorizontalAlignment=HorizontalAlignment.Center;stack.ToolTip=date.ToString("yyyy 年 M 月 d 日")+(today?" · 今天":"");return stack;
 }
 StackPanel TimeLabel(PeriodTime band) {
  var start=Ui.Text(Ui.Time(band.Start),14,theme.Classic?"#415C69":theme.Ink,true);
  // Estimated end times get a ≈ prefix and a warning colour.
  var end=Ui.Text((band.Estimated?"≈":"")+Ui.Time(band.End),12,band.Estimated?"#925314":theme.Classic?"#778B95":theme.Muted,false);
  start.FontFamily=end.FontFamily=Ui.Digits;end.Margin=new Thickness(0,3,0,0);
  start.HorizontalAlignment=end.HorizontalAlignment=HorizontalAlignment.Center;
  var stack=new StackPanel{VerticalAlignment=VerticalAlignment.Center,HorizontalAlignment=HorizontalAlignment.Center};stack.Children.Add(start);stack.Children.Add(end);return stack;
 }
 Button FreeCell(DateTime date,PeriodTime band) {
  var plus=Ui.Icon(Ui.Plus,theme.Accent,21,1.8);plus.Opacity=0;
  string tip=date.ToString("M 月 d 日")+"  "+Ui.Range(band.Start,band.End)+"  添加计划";
  var button=Ui.Button(Fit(plus),tip,()=>edit(planner.Suggest(date,band.Start,band.End),false),"Transparent",34);
  // A NaN height lets the button stretch to fill the cell instead of keeping the fixed height
  // passed to Ui.Button.
  button.Height=double.NaN;button.Margin=new Thickness(0);button.Padding=new Thickness(0);
  button.MouseEnter+=(s,e)=>plus.Opacity=1;button.MouseLeave+=(s,e)=>plus.Opacity=0;
  button.GotKeyboardFocus+=(s,e)=>plus.Opacity=1;button.LostKeyboardFocus+=(s,e)=>plus.Opacity=0;
  return button;
 }
 Grid OccupiedCell(UIElement cards,DateTime date,PeriodTime band,int end) {
  // A transparent rather than null background makes the whole cell take mouse events for hover and
  // the context menu.
  var cell=new Grid{Background=Brushes.Transparent};cell.Children.Add(cards);
  Action add=()=>edit(planner.Suggest(date,band.Start,end),false);
  var plus=Ui.Button(Ui.Icon(Ui.Plus,"White",14,2.3),"同格添加事项  "+date.ToString("M/d")+" "+Ui.Range(band.Start,end),add,theme.Accent,18);
  plus.Width=18;plus.Padding=new Thickness(0);plus.Margin=new Thickness(0,1,1,0);plus.HorizontalAlignment=HorizontalAlignment.Right;plus.VerticalAlignment=VerticalAlignment.Top;
  // The add button stays invisible and unclickable until the cell is hovered or the button has
  // keyboard focus; update checks both, so focus keeps it shown after the mouse leaves.
  plus.Opacity=0;plus.IsHitTestVisible=false;Action update=()=>{bool show=cell.IsMouseOver||plus.IsKeyboardFocused;plus.Opacity=show?1:0;plus.IsHitTestVisible=show;};
  cell.MouseEnter+=(s,e)=>update();cell.MouseLeave+=(s,e)=>update();plus.IsKeyboardFocusWithinChanged+=(s,e)=>update();cell.Children.Add(plus);
  var menu=cell.ContextMenu=new ContextMenu();var item=new MenuItem{Header="在这个格子添加事项"};item.Click+=(s,e)=>add();menu.Items.Add(item);
  return cell;
 }
 static string[] Palette(string title) {
  // Checks run in order and the first keyword match wins; titles with no match fall through to the
  // last palette.
  if(title.Contains("数学")||title.Contains("概率")||title.Contains("代数"))return new[]{"#E0EDFF","#699EE1","#244C7E","#466B97"};
  if(title.Contains("数据")||title.Contains("智能"))return new[]{"#D7F2E9","#44B199","#155F57","#378175"};
  if(title.Contains("英语")||title.Contains("英汉"))return new[]{"#EEE7FC","#A08AD9","#554080","#796598"};
  if(title.Contains("物理"))return new[]{"#FBEBD6","#E3A356","#7C5023","#936939"};
  if(title.Contains("体育"))return new[]{"#DFF1F6","#5EADC3","#275867","#477D8B"};
  return new[]{"#FBE5E7","#DA858C","#80404A","#995B61"};
 }
 Border CourseCard(Lesson lesson,PeriodTime band) {
  var colors=theme.Classic?Palette(lesson.Title):new[]{"Transparent",PlannerTheme.Tint(theme.Accent,"89"),theme.Ink,theme.Muted};
  string room=string.IsNullOrEmpty(lesson.Room)?"教室待定":lesson.Room;
  string teacher=string.IsNullOrWhiteSpace(lesson.Teacher)?"":lesson.Teacher;
  // The teacher replaces the missing-room placeholder when a teacher is known; otherwise the room
  // or placeholder is shown.
  string detail=string.IsNullOrEmpty(lesson.Room)&&teacher!="" ? teacher : room;
  string range=Ui.Range(lesson.Start,lesson.End);
  // A lesson that does not exactly fill this band shows its time range; otherwise it shows the
  // teacher, unless the teacher already appears as detail.
  string secondary=lesson.Start!=band.Start||lesson.End!=band.End?range:(detail==teacher?"":teacher);
  var card=new WeekCard(lesson.ShortTitle,detail,colors,null,null,null,secondary,Ui.Green,theme);
  // First equal to 0 marks a lesson that occurs only in this week; otherwise its week span is
  // listed.
  card.ToolTip=lesson.Title+(teacher==""?"":"\n教师  "+teacher)+"\n地点  "+room+"\n时间  "+range+(string.IsNullOrEmpty(lesson.PeriodLabel)?"":"  ·  "+lesson.PeriodLabel)+(string.IsNullOrEmpty(lesson.Weeks)?"":"\n原表周次  "+lesson.Weeks)+(lesson.First==0?"\n仅此周":"\n第 "+lesson.First+"–"+lesson.Last+" 周");return card;
 }
 Border PlanCard(Plan plan,PeriodTime band) {
  bool conflict=planner.CourseConflict(plan)!=null;
  string color=conflict?"#AA5616":theme.Accent;
  // A conflict replaces the time text with an overlap notice; a plan that began before this band
  // is prefixed to show it continues.
  string time=conflict?"与课程重叠":(plan.Start<band.Start?"接上  ":"")+Ui.Time(plan.Start)+"–"+Ui.Time(plan.End);
  string[] colors={conflict?"#FFF2DC":theme.Classic?(plan.Done?"#EDF3F3":"#FAFFFFFF"):(plan.Done?"#46FFFFFF":"#C7FFFFFF"),conflict?"#EEB66C":(theme.Classic?(plan.Done?"#CEDFDF":"#69B7A6"):PlannerTheme.Tint(theme.Accent,plan.Done?"25":"60")),plan.Done?(theme.Classic?"#74898E":theme.Muted):theme.Ink,plan.Done?(theme.Classic?"#73868C":theme.Muted):color};
  // Passes true to edit an existing plan, where the add buttons pass false with a suggested plan.
  WeekCard card=new WeekCard(plan.Title,time,colors,plan,()=>edit(plan,true),()=>toggle(plan),null,theme.Accent,theme);
  card.ToolTip=plan.Title+"\n"+Ui.Range(plan.Start,plan.End)+(conflict?"\n与课程同时进行":"")+"\n右键可在此格继续添加";return card;
 }
}}
