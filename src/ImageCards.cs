/*
 * Reads course entries from a week-grid screenshot by finding large uniformly coloured blocks and
 * fitting column positions to them. It then reads the header text above the blocks to fix the
 * weekday of each column and reads the legend left of the first column to build period or
 * clock-time anchors. Every block's text becomes a CourseEntry, and its times come from the
 * anchors its vertical extent covers. The pixel copy and block detection run first; the ImageText
 * reader exists only inside Read, so Header, TimeAxis and Lines run only there.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
namespace WeekDesk {
 // Fallback for week grids exported as one picture: every broad coloured
 // course block is located before that block's text is OCRed.
 internal sealed class ImageCards {
  private sealed class Card {
   /// <summary>
   /// Bounds in full-resolution pixels.
   /// </summary>
   internal Rectangle Area;
   /// <summary>
   /// Byte offset into pixels of a sample pixel inside the block, not a colour value; Lines
   /// compares each pixel against it.
   /// </summary>
   internal int Colour;
   internal int Mid { get { return Area.Left + Area.Width / 2; } }
  }
  private sealed class Line {
   /// <summary>
   /// Absolute y of the line's vertical centre.
   /// </summary>
   internal int Y;
   internal int Size;
   internal string Text;
  }
  private sealed class Axis {
   /// <summary>
   /// First is the x centre of column zero and Step the column spacing, both in pixels.
   /// </summary>
   internal double First, Step;
   internal int StartDay;
   /// <summary>
   /// Lowest y of the header text that was recognised; TimeAxis starts its legend band here.
   /// </summary>
   internal int Header;
   internal int Position(int x) { return (int)Math.Round((x - First) / Step); }
   internal bool GuessedDay = true;
  }
  // Period or clock-time label.  Start/End are -1 until a time label has
  // been read for it.
  private sealed class Anchor {
   internal int Y;
   /// <summary>
   /// Period stays 0 for anchors built only from clock times.
   /// </summary>
   internal int Period;
   internal int Start = -1, End = -1;
  }
  private readonly int width, height;
  private readonly byte[] pixels;
  // Created only for an image which has passed card detection.
  private ImageText reader;
  internal ImageCards(Bitmap image) {
   width = image.Width; height = image.Height;
   // Offsets below are computed as (y*width+x)*4, which matches the 4-byte stride of
   // Format32bppArgb.
   BitmapData data = image.LockBits(new Rectangle(0,0,width,height),
    ImageLockMode.ReadOnly,PixelFormat.Format32bppArgb);
   pixels = new byte[data.Stride*height];
   try { Marshal.Copy(data.Scan0,pixels,0,pixels.Length); }
   finally { image.UnlockBits(data); }
  }
  /// <summary>
  /// Largest difference among the first three channel bytes of two pixels at byte offsets p and q.
  /// </summary>
  private int Difference(int p,int q) {
   return Math.Max(Math.Abs(pixels[p]-pixels[q]),Math.Max(
    Math.Abs(pixels[p+1]-pixels[q+1]),Math.Abs(pixels[p+2]-pixels[q+2])));
  }
  private List<Card> Blocks() {
   // Reduced-resolution connected colour mask.
   int scale=Math.Max(1,width/570), bw=width/scale, bh=height/scale;
   bool[] seen=new bool[bw*bh];
   int[] stack=new int[bw*bh];
   List<Card> found=new List<Card>();
   int[] around={ -1, 1, -bw, bw };
   for(int start=0;start<seen.Length;start++) if(!seen[start]) {
    // Maps a reduced index to the full-resolution pixel at (x*scale, y*scale).
    int p=(start/bw*width+start%bw)*scale*4;
    int r=pixels[p],g=pixels[p+1],b=pixels[p+2];
    // Near-grey seeds (channel spread under 15) are skipped, so white background and dark text
    // never start a region.
    if(Math.Max(r,Math.Max(g,b))-Math.Min(r,Math.Min(g,b))<15) continue;
    int left=bw,top=bh,right=0,bottom=0,count=1; stack[0]=start; seen[start]=true;
    for(int at=0;at<count;at++) {
     int z=stack[at], x=z%bw, y=z/bw;
     left=Math.Min(left,x); top=Math.Min(top,y);
     right=Math.Max(right,x); bottom=Math.Max(bottom,y);
     foreach(int delta in around) {
      int q=z+delta;
      if(delta==-1 && x==0 || delta==1 && x==bw-1) continue;
      if(q<0 || q>=seen.Length || seen[q]) continue;
      int u=(q/bw*width+q%bw)*scale*4;
      // Neighbours join while they differ from the seed pixel by at most 13 per channel, not from
      // their neighbour, so gradients cannot drift.
      if(Difference(u,p)>13) continue;
      seen[q]=true; stack[count++]=q;
     }
    }
    double blockWidth=right-left+1, blockHeight=bottom-top+1;
    // Reject row bands, tiny text anti-aliasing fragments and very
    // sparse regions.
    if(blockWidth<bw*.073 || blockWidth>bw*.55 || blockHeight<bh*.022 ||
       blockHeight<blockWidth*.23 || blockHeight>blockWidth*7 || count<blockWidth*blockHeight*.48) continue;
    found.Add(new Card{ Area=Rectangle.FromLTRB(left*scale,top*scale,(right+1)*scale,(bottom+1)*scale),
     Colour=(stack[count/2]/bw*width+stack[count/2]%bw)*scale*4});
   }
   return found;
  }
  // Row-ink OCR in one block: each run of inked rows is read as one line.
  private List<Line> Lines(Rectangle area,int colour) {
   int w=area.Width,h=area.Height; if(w<8 || h<8) return new List<Line>();
   byte[] ink=new byte[w*h];
   int[] histogram=new int[256];
   for(int y=0;y<h;y++) for(int x=0;x<w;x++) {
    int p=((area.Y+y)*width+area.X+x)*4;
    // With colour below zero, strength is darkness, weighting green twice; otherwise it is
    // distance from the block colour.
    int strength=colour<0 ? 255-(pixels[p]+2*pixels[p+1]+pixels[p+2])/4
     : Difference(p,colour);
    histogram[strength]++; ink[y*w+x]=(byte)strength;
   }
   // Background/glyph partition inside the block.  The strong ink must
   // contain enough pixels to be text rather than a tiny mark.
   int point=255, sum=0;
   while(point>0 && (sum+=histogram[point])<Math.Max(5,w*h*.003)) point--;
   if(point<39) return new List<Line>();
   // E.g. point 200 gives keep 64; only pixels this strong set a row's inked span.
   int keep=Math.Max(26,point*32/100);
   int[] min=Enumerable.Repeat(w,h).ToArray(), max=new int[h];
   for(int y=0;y<h;y++) for(int x=0;x<w;x++) {
    int i=y*w+x, v=ink[i];
    if(v>=keep) { if(x<min[y]) min[y]=x; if(x>max[y])max[y]=x; }
    // Rescales so pixels at or above point become 0 and the background approaches 255, giving the
    // reader dark text on light.
    ink[i]=(byte)Math.Max(0,255-v*255/point);
   }
   List<Line> lines=new List<Line>();
   int start=-1, end=-1;
   for(int y=0;y<=h;y++) {
    bool rowInk=y<h && max[y]-min[y]>=2;
    if(rowInk) { if(start<0) start=y; end=y; }
    // A line closes at the image end or after a blank gap longer than max(3, w/36) rows.
    if(start>=0 && (y>=h || y-end>Math.Max(3,w/36))) {
     int left=w, right=0;
     for(int i=start;i<=end;i++) { left=Math.Min(left,min[i]); right=Math.Max(right,max[i]); }
     int size=end-start+1; var line=new Line{ Y=area.Top+(end+start)/2, Size=size, Text="" };
     // Do not OCR tiny pixel specks; they can only be dots/glyph fragments.
     if(size>=Math.Max(7,w*.034) && right-left>=3) {
      int pad=Math.Max(2,size/6);
      Rectangle mask=Rectangle.FromLTRB(Math.Max(0,left-pad),Math.Max(0,start-pad),
       Math.Min(w,right+pad+1),Math.Min(h,end+pad+1));
      // Mask is in block-relative coordinates, matching the ink buffer of width w.
      string read=reader.ReadLine(ink,w,mask);
      line.Text=Regex.Replace(read,@"\s+","");
     }
     // Lines too small to read are still kept with empty text so Entry sees their size and
     // position.
     if(size>1 && right-left>3) lines.Add(line);
     start=-1;
    }
   }
   return lines;
  }
  private List<Line> CardText(Card block) {
   // Trims the block edges horizontally by max(2, width/30) and one row vertically so the border
   // does not read as ink.
   Rectangle inner=block.Area; inner.Inflate(-Math.Max(2,block.Area.Width/30),-1);
   return Lines(inner,block.Colour);
  }
  private static double Median(IEnumerable<double> values) {
   double[] sorted=values.OrderBy(v=>v).ToArray();
   // Upper median for even counts; 0 when empty.
   return sorted.Length==0 ? 0 : sorted[sorted.Length/2];
  }
  private Axis Columns(List<Card> blocks) {
   double cardWidth=Median(blocks.Select(c=>(double)c.Area.Width));
   // Robust ordered gaps: outlier headers/time-axis artefacts affect one
   // gap at most, so the left edge anchor still survives.
   var mids=blocks.Select(c=>c.Mid).Distinct().OrderBy(x=>x).ToArray();
   List<double> gaps=new List<double>();
   for(int i=1;i<mids.Length;i++) {
    int delta=mids[i]-mids[i-1];
    // Counts how many columns a gap spans, e.g. card width 100 and gap 212 give round(2.0)=2, so
    // 106 per column.
    int column=(int)Math.Round(delta/(cardWidth*1.06));
    if(column>0) gaps.Add((double)delta/column);
   }
   Axis axis=new Axis{ Step=gaps.Count==0?cardWidth*1.055:Median(gaps), First=mids[0]};
   // A spacing outside 0.9–1.4 card widths is not a week grid.
   if(axis.Step<cardWidth*.9 || axis.Step>cardWidth*1.4) return null;
   while(axis.First>axis.Step*2) axis.First-=axis.Step;
   // If the rightmost block would fall past column 6, column zero is moved one step right.
   if(axis.Position(mids.Last())>6) axis.First+=axis.Step;
   return axis;
  }
  private void Header(Axis axis,int top) {
   // Days count from Monday=0; each weekday or date label votes for the
   // day of column zero.
   List<int> starts=new List<int>(), dates=new List<int>();
   int header=0;
   for(int column=0;column<7;column++) {
    // Each column band covers ±0.47 of a step around its centre, from the image top to just above
    // the first block.
    int left=(int)(axis.First+(column-.47)*axis.Step);
    int right=(int)(axis.First+(column+.47)*axis.Step);
    if(left<0 || right>width) continue;
    foreach(Line line in Lines(Rectangle.FromLTRB(left,0,right,Math.Max(0,top-2)),-1).Where(
      l=>l.Size<axis.Step*.6)) {
     // A dash read right after one of these prefixes is taken as the first weekday character.
     string text=Regex.Replace(line.Text,@"(?<=[周期拜])[-—–]","一");
     Match week=Regex.Match(text,@"^(?:周|星期|礼拜)?([一二三四五六日天])(?:\d|$)");
     if(week.Success) {
      int day="一二三四五六日".IndexOf(week.Groups[1].Value.Replace("天","日"));
      // A vote is the weekday minus the column, e.g. 周三 (index 2) in column 0 votes 2; only the
      // first weekday line in each column counts.
      starts.Add(day-column); header=Math.Max(header,line.Y+line.Size/2); break;
     }
     Match date=Regex.Match(text,@"^(\d{4})[年./-](\d{1,2})[月./-](\d{1,2})日?$");
     if(date.Success) {
      DateTime d;
      if(DateTime.TryParse(date.Groups[1].Value+"-"+date.Groups[2].Value+"-"+date.Groups[3].Value,out d)) {
       // Shifts DayOfWeek from Sunday=0 to Monday=0.
       dates.Add(((int)d.DayOfWeek+6)%7-column);
       header=Math.Max(header,line.Y+line.Size/2);
      }
     }
    }
   }
   // Date labels vote only when no weekday name was read.
   if(starts.Count==0) starts=dates;
   var voted=starts.GroupBy(s=>(s+7)%7).OrderByDescending(g=>g.Count()).FirstOrDefault();
   if(voted!=null) {
    axis.StartDay=voted.Key;
    // The day is flagged as guessed unless at least two votes exist and all agree.
    axis.GuessedDay=voted.Count()<2 || voted.Count()!=starts.Count;
    axis.Header=header;
   }
  }
  private List<Anchor> TimeAxis(Axis axis,List<Card> blocks) {
   List<Anchor> slots=new List<Anchor>();
   // The legend sits immediately left of column zero.
   int right=(int)(axis.First-axis.Step*.51);
   // Requires a quarter of a step of room for the legend.
   if(right<axis.Step*.25) return slots;
   Rectangle band=Rectangle.FromLTRB(Math.Max(0,right-(int)axis.Step),axis.Header,right,height);
   var times=new List<Anchor>();
   foreach(Line line in Lines(band,-1)) {
    // A slot label is a compact number at the left side of the legend.
    if(line.Size<right*.025 || line.Size>axis.Step*.55) continue;
    string normalized=line.Text.Replace('：',':').Replace('O','0');
    Match period=Regex.Match(normalized,@"^第?([1-9]|[12][0-9]|30)节?$");
    if(period.Success) {
     int value=int.Parse(period.Groups[1].Value);
     // A period number not above the previous one restarts the list, dropping earlier stray
     // numbers.
     if(slots.Count>0 && slots.Last().Period>=value) slots.Clear();
     slots.Add(new Anchor{Y=line.Y,Period=value});
    }
    foreach(Match match in Regex.Matches(normalized,@"(?<!\d)([012]?\d):([0-5]\d)(?!\d)")) {
     // Minutes since midnight, e.g. 8:30 gives 510.
     int minute=int.Parse(match.Groups[1].Value)*60+int.Parse(match.Groups[2].Value);
     if(minute>=1440) continue;
     // A sequence that moves backward above the first card restarts the
     // time axis.
     if(times.Count>0 && minute<times.Last().Start &&
      line.Y<blocks.Min(c=>c.Area.Top)) times.Clear();
     times.Add(new Anchor{Y=line.Y,Start=minute});
     if(slots.Count>0) {
      Anchor last=slots.Last();
      // The first time read after a period label becomes its start; a later, larger one its end.
      if(last.Start<0) last.Start=minute;
      else if(minute>last.Start) last.End=minute;
     }
    }
   }
   // Periods are used if at least two exist and no clock times were seen or half of them have a
   // start, e.g. 5 of 10.
   if(slots.Count>=2 && (times.Count==0 || slots.Count(c=>c.Start>=0)>=slots.Count/2)) return slots;
   slots.Clear();
   bool paired=times.Count>1 && (times[0].Y==times[1].Y ||
    blocks.Count(c=>times.Count(t=>c.Area.Top<=t.Y && t.Y<=c.Area.Bottom)==2)>blocks.Count/2);
   for(int index=0;index<times.Count;index+=paired?2:1) {
    Anchor value=times[index];
    if(paired && index+1<times.Count && times[index+1].Start>value.Start)
     value.End=times[index+1].Start;
    slots.Add(value);
   }
   return slots;
  }
  private static void Mark(CourseEntry entry,string note) {
   // Notes accumulate, joined by an ideographic comma.
   entry.Review=String.IsNullOrEmpty(entry.Review)?note:entry.Review+"、"+note;
  }
  private static void AssignTimes(CourseEntry entry,Card card,List<Anchor> slots,List<int> rowStarts) {
   // A time anchor must overlap the block's vertical extent.
   List<Anchor> own=slots.Where(s=>s.Y>=card.Area.Top-card.Area.Height*.02 &&
    s.Y<=card.Area.Bottom+card.Area.Height*.02).ToList();
   if(own.Count==0) {
    // Without anchors the slot is the index of a matching row top, clamped to 0–6; no match gives
    // -1 and so slot 0.
    entry.Slot=Math.Min(6,Math.Max(0,rowStarts.FindIndex(y=>Math.Abs(y-card.Area.Top)<card.Area.Width*.16)));
    entry.InferredStart=entry.InferredEnd=true; Mark(entry,"按行暂排，时间待核对"); return;
   }
   Anchor first=own.First(), last=own.Last();
   // Period numbers above 13 are trusted only when clock times back them.
   if(first.Period>0 && last.Period>=first.Period && (last.Period<=13 || first.Start>=0)) {
    entry.FirstPeriod=first.Period; entry.LastPeriod=last.Period;
    // Two periods per slot, e.g. periods 3–4 give slot 1.
    entry.Slot=Math.Min(6,(first.Period-1)/2);
   }
   if(first.Start<0) {
    entry.InferredStart=entry.InferredEnd=true; Mark(entry,"时间按节次暂排"); return;
   }
   entry.Start=first.Start; entry.End=last.End;
   if(entry.End<=entry.Start) {
    int length=(int)Median(slots.Where(s=>s.Start>=0 && s.End>s.Start && s.End-s.Start<=180)
     .Select(s=>(double)s.End-s.Start));
    // E.g. last start 600 and median slot length 45 give end 645; with no measurable lengths 45
    // minutes is used, capped at midnight.
    entry.End=Math.Min(1440,Math.Max(first.Start,last.Start)+(length==0?45:length));
    entry.InferredEnd=true; Mark(entry,"结束时间根据可见课时推算");
   }
   if(entry.FirstPeriod==0) {
    // Without periods the slot is the first Schedule.Ends value after the start, or 6 if none.
    entry.Slot=Array.FindIndex(Schedule.Ends,t=>t>entry.Start);
    if(entry.Slot<0) entry.Slot=6;
   }
  }
  private CourseEntry Entry(Card card,int day,int week,ref bool found) {
   var lines=CardText(card);
   if(lines.Count==0) return null;
   double median=Median(lines.Select(l=>(double)l.Size));
   Line last=lines.Last();
   // A small last line touching the bottom edge is treated as clipped text and dropped.
   bool cut=last.Y+last.Size/2 >= card.Area.Bottom-5 && last.Size<median*.7;
   if(cut) lines.RemoveAt(lines.Count-1);
   string joined=string.Concat(lines.Select(l=>l.Text)).Replace('＠','@')
    .Replace('（','(').Replace('）',')');
   // Filtered text returns before found is set, so pure noise or UI labels never make the image
   // count as readable.
   if(LooseSchedule.Noise(joined) || Regex.IsMatch(joined,@"^(?:周[一二三四五六日天]|第\d+周|添加计划|我的课表|设置|周计划|学号|姓名|学期)")) return null;
   found=true;
   CourseEntry e;
   // The compact title@room form is split directly only when the text has no week, label or
   // clock-time patterns and a single @.
   if(joined.Contains("@") && !Regex.IsMatch(joined,@"\d周|[单双]周|教师[:：]|\d:\d\d|@.+@")) {
    int at=joined.IndexOf('@');
    e=new CourseEntry{Day=day,Title=joined.Substring(0,at),Room=joined.Substring(at+1)};
    if(cut || e.Room.Length==0) { e.Room=""; Mark(e,"教室截断"); }
   } else {
    string block = joined.Contains("@") ? joined : String.Join("\n",lines.Select(l=>l.Text));
    e=CourseImport.ParseGridCell(block,day,1,1,week);
    if(e==null) return null;
    // Period numbers from the single-cell parse are cleared; AssignTimes sets them from the
    // legend.
    e.FirstPeriod=e.LastPeriod=0; if(cut) Mark(e,"文字截断");
   }
   if(String.IsNullOrWhiteSpace(e.Title)) return null;
   return e;
  }
  internal List<CourseEntry> Read(int week) {
   List<Card> blockList=Blocks();
   // Course blocks are at least 0.64 times as tall as wide.
   List<Card> candidates=blockList.Where(c=>c.Area.Height>=c.Area.Width*.64).ToList();
   if(candidates.Count==0) return null;
   var groups=candidates.Select(c=>candidates.Where(b=>Math.Abs(c.Area.Width-b.Area.Width)<c.Area.Width*.1).ToList())
    .OrderByDescending(g=>g.Count);
   // Keeps the largest set of blocks whose widths lie within 10% of one block's width.
   List<Card> blocks=groups.First();
   // Too many blocks, or one block in a landscape image, is not taken as a grid.
   if(blocks.Count>120 || (blocks.Count<2 && width>height)) return null;
   Axis axis=Columns(blocks); if(axis==null) return null;
   // Detection is complete before any text recognition starts.
   using(reader=new ImageText()) {
    Header(axis,blocks.Min(c=>c.Area.Top));
    var timeAxis=TimeAxis(axis,blocks);
    // One block with no day evidence and no time legend gives no result.
    if(axis.GuessedDay && timeAxis.Count==0 && blocks.Count<2) return null;
    double slotLength=Median(timeAxis.Where(s=>s.Start>=0 && s.End>s.Start).Select(s=>(double)s.End-s.Start));
    // Slots of 75 minutes or more make period numbers unreliable, so they are cleared and slots
    // come from clock times.
    if(slotLength>=75) foreach(Anchor s in timeAxis) s.Period=0;
    List<int> rowStarts=new List<int>();
    // Distinct row tops, merged when closer than 0.12 of a step, feed AssignTimes' fallback.
    foreach(Card b in blocks.OrderBy(c=>c.Area.Top)) if(rowStarts.Count==0 || b.Area.Top-rowStarts.Last()>axis.Step*.12) rowStarts.Add(b.Area.Top);
    List<CourseEntry> result=new List<CourseEntry>(); bool readable=false;
    foreach(Card block in blocks) {
     int column=axis.Position(block.Mid);
     // E.g. column 4 with StartDay 2 gives day 6.
     CourseEntry e=Entry(block,(column+axis.StartDay+7)%7,week,ref readable);
     if(e==null) continue;
     if(axis.GuessedDay) Mark(e,"星期按列暂排");
     // Only entries still without a start time take times from the legend.
     if(e.Start<0) AssignTimes(e,block,timeAxis,rowStarts);
     result.Add(e);
    }
    // The legend's clock times are attached once, to the first entry.
    if(result.Count>0 && timeAxis.Any(s=>s.Start>=0)) result[0].SourceTimes=
     timeAxis.Where(s=>s.Start>=0).Select(s=>new PeriodTime{Number=s.Period,Start=s.Start,End=s.End}).ToList();
    // Null unless some block yielded real text, even if entries were built.
    return readable ? result : null;
   }
  }
 }
}
