/*
 * Holds one week's course entries and shows them either as a calendar grid of days by period rows
 * or as an editable row list, with both views built into the same host control. Load replaces or
 * merges imported entries and period times, and Snapshot copies them back out. Edits in the list
 * write straight into the shared entries and call the change callback. The invalid map records bad
 * time pairs and the fields map records title boxes. Ready must pass before the calendar is shown,
 * so bad times or empty course names keep the user in the list.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;

namespace WeekDesk {
internal sealed class CourseSheet : StackPanel {
 static readonly string[] Days={"周一","周二","周三","周四","周五","周六","周日"};
 readonly Button calendar,details; readonly ContentControl host=new ContentControl{HorizontalContentAlignment=HorizontalAlignment.Stretch};
 /// <summary>
 /// lines is replaced each time the list is rebuilt. The row handlers read this field when they
 /// run, so they always act on the panel now on screen.
 /// </summary>
 StackPanel lines=new StackPanel(); readonly TextBlock help; readonly Action changed; readonly Action<string> warn; readonly double areaHeight;
 /// <summary>
 /// invalid maps an entry with a bad time pair to its start-time box so Ready can focus it. fields
 /// maps each listed entry to its course-name box and is empty while the calendar is shown.
 /// </summary>
 readonly List<CourseEntry> entries=new List<CourseEntry>(); readonly Dictionary<CourseEntry,TextBox> invalid=new Dictionary<CourseEntry,TextBox>();
 readonly Dictionary<CourseEntry,TextBox> fields=new Dictionary<CourseEntry,TextBox>(); DateTime monday; PeriodTime[] source; readonly PlannerTheme palette;
 /// <summary>
 /// The view height is the work-area height minus 364, clamped to 240..450. For example, 1040 gives
 /// 450 and 560 gives 240.
 /// </summary>
 internal CourseSheet(Action onChange,Action<string> warning,PlannerTheme theme){palette=theme;changed=onChange;warn=warning;areaHeight=Math.Min(450,Math.Max(240,SystemParameters.WorkArea.Height-364));
  var tabs=new Grid{Margin=new Thickness(0,4,0,6)};Ui.Columns(tabs,0,0,-1,0);
  calendar=Ui.Button(Ui.Text("周课表",13,palette.Accent,true),"查看一周课程",ShowCalendar,palette.Pale,31);
  details=Ui.Button(Ui.Text("课程明细",13,palette.Accent,true),"编辑课程明细",()=>ShowDetails(null),palette.Pale,31);
  Ui.Place(tabs,calendar,0,0);Ui.Place(tabs,details,1,0);
  help=Ui.Text("",12,palette.Muted,false);help.Margin=new Thickness(13,0,4,0);Ui.Place(tabs,help,2,0);
  // With no entries the new row goes on the first day in the first period row. Otherwise it goes
  // on the last entry's day, in the first row starting at or after that entry's Until, or in the
  // final row when none does.
  Ui.Place(tabs,Ui.Button(Ui.Text("＋ 添加一行",13,palette.Accent,true),"添加一行课程",()=>{var last=entries.LastOrDefault();var rows=Rows;var slot=last==null?rows[0]:rows.FirstOrDefault(r=>r.Start>=last.Until)??rows.Last();Add(last==null?0:last.Day,slot);},palette.Pale,31),3,0);
  Children.Add(tabs);host.Height=areaHeight;Children.Add(host);}
 internal IEnumerable<CourseEntry> Entries=>entries;
 internal List<PeriodTime> Rows=>WeekClock.Rows(entries,source);
 internal void Load(DateTime date,CourseWeek week,bool merge,bool list){monday=date;var input=week.Courses;
  // A replace load always takes the week's times, which may be null. A merge keeps the current
  // times unless the import brings its own.
  if(!merge||week.Times!=null)source=week.Times==null?null:week.Times.Select(t=>t.Copy()).ToArray();
  // A merge drops an existing entry only when an incoming entry without review text is on the same
  // day and overlaps it. The strict comparisons keep back-to-back classes, where one ends exactly
  // as the next starts.
  if(!merge)entries.Clear();else entries.RemoveAll(old=>input.Any(n=>string.IsNullOrEmpty(n.Review)&&n.Day==old.Day&&n.From<old.Until&&n.Until>old.From));
  entries.AddRange(input.Select(c=>c.Copy()));
  // Entries are ordered by day, then by start, so the list view shows them in week order.
  entries.Sort((a,b)=>a.Day==b.Day?a.From.CompareTo(b.From):a.Day.CompareTo(b.Day));
  // Rows are rebuilt, so stale invalid marks are dropped. If an entry has an empty title,
  // ShowCalendar fails Ready and opens the list instead.
  invalid.Clear();if(list)ShowDetails(null);else ShowCalendar();}
 /// <summary>
 /// The copies have Review and SourceTimes cleared, so review notes never leave the sheet.
 /// </summary>
 internal CourseWeek Snapshot(){var courses=entries.Select(c=>c.Copy()).ToList();foreach(var course in courses){course.Review=null;course.SourceTimes=null;}return new CourseWeek{Monday=Ui.Iso(monday),Times=source,Courses=courses};}
 static int LegacySlot(int start){var index=Array.FindIndex(Schedule.Ends,t=>t>start);return index<0?6:index;}
 /// <summary>
 /// A disabled details button means the list is showing, so the row is appended in place and
 /// focused. Otherwise the list view is built with this entry focused.
 /// </summary>
 void Add(int day,PeriodTime period){var entry=new CourseEntry{Day=day,Slot=LegacySlot(period.Start),Title="",Start=period.Start,End=period.End,FirstPeriod=period.Number,LastPeriod=period.Number};entries.Add(entry);if(details.IsEnabled)ShowDetails(entry);else{lines.Children.Add(Line(entry));FocusRow(entry);}changed();}
 /// <summary>
 /// Focusing waits for Loaded priority so a row just added is laid out before it is scrolled into
 /// view.
 /// </summary>
 void FocusRow(CourseEntry entry){var field=fields[entry];field.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded,new Action(()=>{field.BringIntoView();field.Focus();field.SelectAll();}));}
 /// <summary>
 /// Bad times are reported before empty course names. Both return false so the caller stops
 /// switching views.
 /// </summary>
 internal bool Ready(){if(invalid.Count>0){var first=invalid.Values.First();first.BringIntoView();first.Focus();warn("请核对标红的时间。开始时间要早于结束时间，例如 08:00 至 09:35。");return false;}
  var empty=entries.FirstOrDefault(c=>string.IsNullOrWhiteSpace(c.Title));if(empty!=null){ShowDetails(empty);warn("请补上课程名，或用行尾的 × 移除空行。");return false;}return true;}
 /// <summary>
 /// The button for the current view is disabled, and Add and ShowDetails read that state.
 /// </summary>
 void SelectTab(bool list){calendar.IsEnabled=list;details.IsEnabled=!list;
  var pale=palette.Classic?"#B8ECDE":palette.Pale;calendar.Background=Ui.Brush(list?"Transparent":pale);details.Background=Ui.Brush(list?pale:"Transparent");calendar.Opacity=list?.8:1;details.Opacity=list?1:.8;help.Text=list?"可改星期、时间、课程、教师和教室。未写周次的课程归入所选周。":"点空格新增课程，点课程查看或修改明细。";}
 /// <summary>
 /// Switching drops the list rows, so fields is cleared and a later Add rebuilds the list.
 /// </summary>
 void ShowCalendar(){if(!Ready())return;SelectTab(false);fields.Clear();lines.Children.Clear();
  var grid=new Grid{Height=areaHeight};Ui.Columns(grid,70,-1,-1,-1,-1,-1,-1,-1);grid.RowDefinitions.Add(new RowDefinition{Height=new GridLength(30)});
  Ui.Place(grid,Ui.Text("时间",12,palette.Muted,false),0,0).HorizontalAlignment=HorizontalAlignment.Center;
  for(var d=0;d<7;d++){var head=Ui.Text(Days[d]+"  "+monday.AddDays(d).ToString("M/d"),13,d<5?palette.Muted:palette.Accent,true);Ui.Place(grid,head,d+1,0).HorizontalAlignment=HorizontalAlignment.Center;}
  var rows=Rows;var timetable=WeekClock.Description(rows);if(timetable!="")help.Text=timetable+"   ·   点空格添加课程";
  for(var i=0;i<rows.Count;i++){grid.RowDefinitions.Add(new RowDefinition());var row=rows[i];
   var time=new StackPanel{ToolTip=WeekClock.Tip(rows,i)};
   time.Children.Add(Ui.Text(Ui.Time(row.Start),13,palette.Ink,true));time.Children.Add(Ui.Text((row.Estimated?"≈":"")+Ui.Time(row.End),12,row.Estimated?"#925314":palette.Muted,false));
   Ui.Place(grid,Fit(time),0,i+1).HorizontalAlignment=HorizontalAlignment.Center;}
  // end gives the latest Until among this day's entries overlapping a row, or 0 when there are
  // none.
  for(var day=0;day<7;day++){Func<PeriodTime,int> end=r=>entries.Where(c=>c.Day==day&&c.From<r.End&&c.Until>r.Start).Select(c=>c.Until).DefaultIfEmpty(0).Max();
   var daily=entries.Where(c=>c.Day==day).OrderBy(c=>c.From).ToList();
   // The cell covers rows i through last, and i then jumps to last. For example, last = 2 at i = 0
   // makes a three-row cell, and the next cell starts at row 3.
   for(var i=0;i<rows.Count;i++){var last=WeekClock.LastRow(rows,i,end);
    var courses=daily.Where(c=>c.From<rows[last].End&&c.Until>rows[i].Start).ToList();
    var cell=Cell(day,rows[i],courses,last>i);Grid.SetRowSpan(cell,last-i+1);Ui.Place(grid,cell,day+1,i+1);i=last;}}
  host.Content=grid;}
 static Viewbox Fit(FrameworkElement child)=>new Viewbox{Child=child,StretchDirection=StretchDirection.DownOnly,Margin=new Thickness(1)};
 Button Cell(int day,PeriodTime period,List<CourseEntry> courses,bool spans){
  var first=courses.FirstOrDefault();var board=Days[day]+" "+Ui.Range(period.Start,period.End);
  // An empty cell shows only a plus sign. A filled cell shows the first course, prefixed with the
  // count when several overlap.
  var body=new StackPanel();if(first==null){var quiet=palette.Classic?"#93ADA9":PlannerTheme.Tint(palette.Accent,"91");body.Children.Add(Ui.Text("＋",15,quiet,false));}
  else{var title=Ui.Text((courses.Count>1?courses.Count+" 门 · ":"")+first.Title,13,palette.Classic?"#175C51":palette.Accent,true);
   // The room is shown when set; otherwise the teacher is shown.
   var meta=palette.Classic?"#46796F":palette.Muted;var location=string.IsNullOrEmpty(first.Room)?first.Teacher:first.Room;
   // A spanning cell shows the time range with the location on its own line. A one-row cell puts
   // the start time and location together.
   var details=Ui.Text(spans?Ui.Range(first.From,first.Until):Ui.Time(first.From)+"  "+location,11,meta,false);
   title.MaxWidth=details.MaxWidth=122;if(spans){title.TextWrapping=TextWrapping.Wrap;title.MaxHeight=55;details.Margin=new Thickness(0,2,0,0);}
   body.Children.Add(title);body.Children.Add(details);if(spans&&!string.IsNullOrWhiteSpace(location)){var line=Ui.Text(location,11,meta,false);line.MaxWidth=122;body.Children.Add(line);}}
  // The tooltip lists every overlapping course, one per line.
  var summary=first==null?board+" 添加课程":string.Join("\n",courses.Select(c=>Ui.Range(c.From,c.Until)+"   "+c.Title+"   "+c.Teacher+"   "+c.Room));
  // Clicking an empty cell adds a course at this day and period. Clicking a filled cell opens the
  // list focused on its first course.
  var button=Ui.Button(Fit(body),summary,()=>{if(first==null)Add(day,period);else ShowDetails(first);},palette.Classic?first==null?"#F4F8F8":"#E3F5F0":first==null?PlannerTheme.Tint(palette.Pale,"6B"):palette.Pale,Double.NaN);
  button.Margin=new Thickness(2);button.Padding=new Thickness(5,1,5,1);
  if(first!=null)button.HorizontalContentAlignment=HorizontalAlignment.Left;
  return button;}
 /// <summary>
 /// Header and rows share these columns so they line up.
 /// </summary>
 static Grid RowGrid(){var grid=new Grid();Ui.Columns(grid,74,64,64,88,-2.1,-1.05,-1.55,96,32);return grid;}
 /// <summary>
 /// If the list already shows this entry, it is only focused, not rebuilt.
 /// </summary>
 void ShowDetails(CourseEntry focus){if(focus!=null&&fields.ContainsKey(focus)){FocusRow(focus);return;}
  SelectTab(true);var grid=new Grid{Height=areaHeight};grid.RowDefinitions.Add(new RowDefinition{Height=new GridLength(32)});grid.RowDefinitions.Add(new RowDefinition());
  // The right margin matches the scrollbar width because the list's vertical scrollbar is always
  // visible.
  var header=RowGrid();header.Margin=new Thickness(0,0,SystemParameters.VerticalScrollBarWidth,0);
  var titles=new[]{"星期","开始","结束","原表节次","课程名称","任课教师","教室 / 地点","原表周次",""};
  for(var i=0;i<titles.Length;i++)Ui.Place(header,Ui.Text(titles[i],12,palette.Muted,true),i,0).Margin=new Thickness(6,0,0,0);
  Ui.Place(grid,header,0,0);fields.Clear();lines=new StackPanel();foreach(var entry in entries)lines.Children.Add(Line(entry));
  var scroll=new ScrollViewer{Content=lines,VerticalScrollBarVisibility=ScrollBarVisibility.Visible,HorizontalScrollBarVisibility=ScrollBarVisibility.Disabled,Focusable=false};
  Ui.Place(grid,scroll,0,1);host.Content=grid;if(focus!=null)FocusRow(focus);}
 TextBox Input(Grid row,int index,string value,string label,int max){
  var field=new TextBox{Text=value??"",FontSize=13,Height=33,MaxLength=max,Foreground=Ui.Brush(palette.Ink),BorderThickness=new Thickness(0),Background=Brushes.Transparent,VerticalContentAlignment=VerticalAlignment.Center,Padding=new Thickness(4,0,2,0)};
  AutomationProperties.SetName(field,label);
  var box=new Border{Background=Ui.Brush(palette.Classic?"#F5F9F9":PlannerTheme.Tint(palette.Pale,"9E")),Child=field,CornerRadius=new CornerRadius(6),Margin=new Thickness(2,0,2,0),BorderBrush=Brushes.Transparent,BorderThickness=new Thickness(1)};
  // Keyboard focus tints the border and selects the text so typing replaces it.
  field.GotKeyboardFocus+= (_,__)=>{box.BorderBrush=Ui.Brush(palette.Classic?"#64BBA8":palette.Accent);field.SelectAll();};
  field.LostKeyboardFocus+=(_,__)=>{box.BorderBrush=Brushes.Transparent;};Ui.Place(row,box,index,0);return field;}
 Grid Line(CourseEntry entry){
  var row=RowGrid();row.Margin=new Thickness(0,2,0,2);
  // A review note adds a second grid row below the inputs, spanning every column except the remove
  // button.
  if(!string.IsNullOrWhiteSpace(entry.Review)){row.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});row.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});
   var notice=Ui.Text("待核对  ·  "+entry.Review,12,"#935010",false);notice.TextWrapping=TextWrapping.Wrap;
   var tip=new Border{Background=Ui.Brush("#FFF4E1"),CornerRadius=new CornerRadius(6),Padding=new Thickness(8,2,8,2),Margin=new Thickness(0,2,2,2),Child=notice,HorizontalAlignment=HorizontalAlignment.Left};
   Grid.SetColumnSpan(tip,8);Ui.Place(row,tip,0,1);}
  var day=new ComboBox{ItemsSource=Days,SelectedIndex=entry.Day,Height=33,FontSize=13,VerticalContentAlignment=VerticalAlignment.Center,Margin=new Thickness(0,1,4,1)};
  // The accessible label is fixed when the row is built and does not follow later day changes.
  Ui.Place(row,day,0,0);var place=Days[entry.Day]+"第"+(entry.Slot+1)+"节";AutomationProperties.SetName(day,place+"星期");
  var from=Input(row,1,Ui.Time(entry.From),place+"开始时间",5);var until=Input(row,2,Ui.Time(entry.Until),place+"结束时间",5);
  var source=Ui.Text(entry.FirstPeriod==0?"—":entry.PeriodLabel,12,palette.Muted,false);Ui.Place(row,source,3,0).HorizontalAlignment=HorizontalAlignment.Center;
  var title=fields[entry]=Input(row,4,entry.Title,place+"课程名",120);title.FontWeight=FontWeights.SemiBold;
  var teacher=Input(row,5,entry.Teacher,place+"教师",80);var room=Input(row,6,entry.Room,place+"教室",100);
  var weeks=Ui.Text(string.IsNullOrEmpty(entry.Weeks)?"—":entry.Weeks,12,palette.Muted,false);weeks.ToolTip=string.IsNullOrEmpty(entry.Weeks)?"未标周次，保存到所选周":weeks.Text;Ui.Place(row,weeks,7,0).Margin=new Thickness(8,0,2,0);
  // Removing drops the entry from all three collections and its row, without rebuilding the view.
  var remove=Ui.IconButton(Ui.CloseIcon,"删除这行课程",()=>{invalid.Remove(entry);fields.Remove(entry);entries.Remove(entry);lines.Children.Remove(row);changed();},palette.Muted);
  remove.Width=30;Ui.Place(row,remove,8,0);
  // Changing the day does not re-sort the entries or move the row.
  day.SelectionChanged+=(_,__)=>{entry.Day=day.SelectedIndex;changed();};
  title.TextChanged+=(_,__)=>{entry.Title=title.Text.Trim();changed();};teacher.TextChanged+=(_,__)=>{entry.Teacher=teacher.Text.Trim();changed();};room.TextChanged+=(_,__)=>{entry.Room=room.Text.Trim();changed();};
  // A pair is valid only if both times parse and start is before end; otherwise both boxes turn
  // red.
  TextChangedEventHandler check=(_,__)=>{int a=0,b=0;var ok=Ui.ReadTime(from.Text,out a)&&Ui.ReadTime(until.Text,out b)&&a<b;from.Foreground=until.Foreground=Ui.Brush(ok?palette.Ink:"#B64B32");
   // Start, End and Slot update only for a valid pair, so a bad edit keeps the previous times. The
   // start box is recorded for focusing.
   if(ok){invalid.Remove(entry);entry.Start=a;entry.End=b;entry.Slot=LegacySlot(a);entry.InferredStart=entry.InferredEnd=false;}else invalid[entry]=from;changed();};
  from.TextChanged+=check;until.TextChanged+=check;return row;}
}
}
