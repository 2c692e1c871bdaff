/*
 * Keeps a WPF window's native bounds inside the work area of the monitor it occupies. Fit and
 * Resized do the rectangle arithmetic, and Restore picks a starting rectangle in
 * device-independent units before any instance exists. An instance hooks the window's message
 * loop: move and resize requests are clipped as they arrive, while visibility, display, DPI and
 * setting changes and the end of a drag queue one deferred Constrain pass. Win32 gives pixel
 * rectangles, which are divided by the window's scale to get WPF units. The window must already
 * have a native handle, since the hook is attached to its HwndSource.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;

namespace WeekDesk {
 sealed class WindowBounds : IDisposable {
  const int WM_SETTINGCHANGE=0x1A,WM_WINDOWPOSCHANGING=0x46,WM_DISPLAYCHANGE=0x7E,WM_DPICHANGED=0x2E0,
   WM_ENTERSIZEMOVE=0x231,WM_MOVING=0x216,WM_EXITSIZEMOVE=0x232,SWP_NOSIZE=1,SWP_NOMOVE=2,SWP_NOZORDER=4,SWP_NOACTIVATE=0x10,Nearest=2;
  [StructLayout(LayoutKind.Sequential)] struct NativeRect {
   internal int Left,Top,Right,Bottom;
   internal NativeRect(Rect r) {Left=(int)r.Left;Top=(int)r.Top;Right=(int)r.Right;Bottom=(int)r.Bottom;}
   internal Rect ToRect() {return new Rect(Left,Top,Right-Left,Bottom-Top);}
  }
  [DllImport("user32.dll")] static extern bool GetWindowRect(IntPtr hwnd,out NativeRect rect);
  [DllImport("user32.dll")] static extern bool IsIconic(IntPtr hwnd);
  [StructLayout(LayoutKind.Sequential)] struct NativePoint {internal int X,Y;}
  [DllImport("user32.dll")] static extern bool GetCursorPos(out NativePoint point);
  [StructLayout(LayoutKind.Sequential)] struct MonitorInfo {
   internal int Size; internal NativeRect Area,Work; internal uint Flags;
  }
  [DllImport("user32.dll")] static extern IntPtr MonitorFromPoint(NativePoint point,int flags);
  [DllImport("user32.dll")] static extern IntPtr MonitorFromRect(ref NativeRect rect,int flags);
  [DllImport("user32.dll",CharSet=CharSet.Unicode)] static extern bool GetMonitorInfo(IntPtr monitor,ref MonitorInfo info);
  [DllImport("user32.dll")] static extern IntPtr GetDC(IntPtr hwnd);
  [DllImport("user32.dll")] static extern int ReleaseDC(IntPtr hwnd,IntPtr dc);
  [DllImport("gdi32.dll")] static extern int GetDeviceCaps(IntPtr dc,int index);
  [DllImport("user32.dll")] static extern bool SetWindowPos(IntPtr hwnd,IntPtr after,int x,int y,int width,int height,uint flags);
  [StructLayout(LayoutKind.Sequential)] struct WindowPosition {
   internal IntPtr Hwnd,After; internal int X,Y,Width,Height; internal uint Flags;
  }
  /// <summary>
  /// The window's own minimums as first read; Constrain may lower window.MinWidth/MinHeight to fit
  /// a small work area but never raises them above these, so a larger monitor gets the originals
  /// back.
  /// </summary>
  readonly Window window;readonly HwndSource source;readonly IntPtr handle;readonly double minWidth,minHeight;
  /// <summary>
  /// pending keeps at most one Constrain queued; dragging makes the work area follow the pointer
  /// rather than the window.
  /// </summary>
  bool disposed,pending,dragging;

  public WindowBounds(Window window) {
   this.window=window;minWidth=window.MinWidth;minHeight=window.MinHeight;
   handle=new WindowInteropHelper(window).Handle;
   source=HwndSource.FromHwnd(handle);source.AddHook(OnMessage);
   window.IsVisibleChanged+=OnVisibleChanged;
  }
  static double Clamp(double value,double start,double end) {
   return Math.Min(end,Math.Max(start,value));
  }
  /// <summary>
  /// Shrinks the rectangle to at most the work size, then slides it inside. Example: desired
  /// (1800,100,400,300) in work (0,0,1920,1040) keeps its size and its left is clamped to 1520.
  /// </summary>
  internal static Rect Fit(Rect desired,Rect work) {
   double width=Math.Min(work.Width,desired.Width);
   double height=Math.Min(work.Height,desired.Height);
   return new Rect(Clamp(desired.Left,work.Left,work.Right-width),
    Clamp(desired.Top,work.Top,work.Bottom-height),width,height);
  }
  /// <summary>
  /// A negative hx or hy moves the left or top edge, a positive one the right or bottom edge, and
  /// zero leaves that axis alone. Minimums are capped at the fitted size so the clamp range never
  /// inverts. Example: left 100, right 500, minWidth 200, hx -1, delta.X -150 gives left clamped
  /// from -50 up to work.Left 0.
  /// </summary>
  internal static Rect Resized(Rect original,Vector delta,int hx,int hy,Rect work,
   double minWidth,double minHeight) {
   Rect bounds=Fit(original,work);
   double left=bounds.Left,right=bounds.Right,top=bounds.Top,bottom=bounds.Bottom;
   minWidth=Math.Min(minWidth,bounds.Width);minHeight=Math.Min(minHeight,bounds.Height);
   if(hx<0)left=Clamp(left+delta.X,work.Left,right-minWidth);
   if(hx>0)right=Clamp(right+delta.X,left+minWidth,work.Right);
   if(hy<0)top=Clamp(top+delta.Y,work.Top,bottom-minHeight);
   if(hy>0)bottom=Clamp(bottom+delta.Y,top+minHeight,work.Bottom);
   return new Rect(left,top,right-left,bottom-top);
  }
  /// <summary>
  /// savedBounds are in DIPs and go to pixels only to pick the monitor; an empty rectangle falls
  /// back to a 1×1 probe at the origin. Default size example on a 1920×1040 work area at 0,0: width
  /// 1090, height 740, left 1920-1090-30 = 800, top 150.
  /// </summary>
  public static Rect Restore(Rect savedBounds) {
   double scale=SystemScale();
   bool valid=!savedBounds.IsEmpty&&savedBounds.Width>0&&savedBounds.Height>0;
   Rect reference=valid?InPixels(savedBounds,scale):new Rect(0,0,1,1);
   Rect work=InDips(WorkArea(reference,false),scale);
   if(valid)return Fit(savedBounds,work);
   double width=Math.Min(1090,work.Width*0.93),height=Math.Min(740,work.Height*0.91);
   return Fit(new Rect(work.Right-width-Math.Min(30,(work.Width-width)/2),
    work.Top+(work.Height-height)/2,width,height),work);
  }
  internal Rect Current {get{NativeRect rect;
   if(!disposed&&GetWindowRect(handle,out rect))return InDips(rect.ToRect(),Scale);
   return new Rect(window.Left,window.Top,window.ActualWidth,window.ActualHeight);}}
  /// <summary>
  /// Skips minimized and zero-sized windows, grows the window to the lowered minimum rounded up to
  /// whole pixels, and calls SetWindowPos only when the fitted rectangle differs.
  /// </summary>
  public void Constrain() {
   NativeRect raw;
   if(disposed||IsIconic(handle)||!GetWindowRect(handle,out raw))return;
   Rect current=raw.ToRect();
   if(current.Width<=0||current.Height<=0)return;
   Rect work=WorkArea(current,false);double scale=Scale;
   window.MinWidth=Math.Min(minWidth,work.Width/scale);
   window.MinHeight=Math.Min(minHeight,work.Height/scale);
   Rect desired=new Rect(current.X,current.Y,
    Math.Max(current.Width,Math.Ceiling(window.MinWidth*scale)),
    Math.Max(current.Height,Math.Ceiling(window.MinHeight*scale)));
   Rect fit=Fit(desired,work);
   if(fit!=current)Apply(fit);
  }
  /// <summary>
  /// original and delta are in DIPs. The result is fitted again in pixels because rounding in
  /// InPixels can put an edge one pixel outside the work area.
  /// </summary>
  public void Resize(Rect original,Vector delta,int hx,int hy) {
   if(disposed)return;
   double scale=Scale;Rect work=WorkArea(InPixels(original,scale),false);
   Rect bounds=Resized(original,delta,hx,hy,InDips(work,scale),
    window.MinWidth,window.MinHeight);
   Apply(Fit(InPixels(bounds,scale),work));
  }
  void Apply(Rect pixels) {
   SetWindowPos(handle,IntPtr.Zero,(int)pixels.X,(int)pixels.Y,(int)pixels.Width,(int)pixels.Height,
    SWP_NOZORDER|SWP_NOACTIVATE);
  }
  void OnVisibleChanged(object sender,DependencyPropertyChangedEventArgs e) {
   if(window.IsVisible)ScheduleCheck();
  }
  void ScheduleCheck() {
   if(pending||disposed)return;pending=true;
   window.Dispatcher.BeginInvoke(DispatcherPriority.Loaded,new Action(delegate {pending=false;Constrain();}));
  }
  /// <summary>
  /// WM_MOVING edits the proposed rectangle in place and returns 1 as handled; the other cases
  /// return zero and leave handled unset so WPF still processes them.
  /// </summary>
  IntPtr OnMessage(IntPtr hwnd,int message,IntPtr wparam,IntPtr lparam,ref bool handled) {
   switch(message) {
    case WM_WINDOWPOSCHANGING:LimitPosition(lparam);break;
    case WM_ENTERSIZEMOVE:dragging=true;break;
    case WM_MOVING:
     NativeRect raw=(NativeRect)Marshal.PtrToStructure(lparam,typeof(NativeRect));
     Rect desired=raw.ToRect();Rect fit=Fit(desired,WorkArea(desired,true));
     Marshal.StructureToPtr(new NativeRect(fit),lparam,false);
     handled=true;return new IntPtr(1);
    case WM_EXITSIZEMOVE:dragging=false;ScheduleCheck();break;
    case WM_DPICHANGED:case WM_DISPLAYCHANGE:case WM_SETTINGCHANGE:ScheduleCheck();break;
   }
   return IntPtr.Zero;
  }
  /// <summary>
  /// Fills in whichever of position or size the flags mark as unchanged from the current window
  /// rectangle, and clears a NO flag whenever its value is rewritten so the change is applied.
  /// </summary>
  void LimitPosition(IntPtr data) {
   WindowPosition position=(WindowPosition)Marshal.PtrToStructure(data,typeof(WindowPosition));
   bool moving=(position.Flags&SWP_NOMOVE)==0,sizing=(position.Flags&SWP_NOSIZE)==0;NativeRect raw;
   if((!moving&&!sizing)||IsIconic(handle)||!GetWindowRect(handle,out raw))return;
   int width=sizing?position.Width:raw.Right-raw.Left;
   int height=sizing?position.Height:raw.Bottom-raw.Top;
   if(width<=0||height<=0)return;
   Rect desired=new Rect(moving?position.X:raw.Left,moving?position.Y:raw.Top,width,height);
   Rect fit=Fit(desired,WorkArea(desired,dragging));
   if(fit==desired)return;
   if(fit.Location!=desired.Location) {
    position.X=(int)fit.X;position.Y=(int)fit.Y;
    position.Flags&=~(uint)SWP_NOMOVE;
   }
   if(fit.Size!=desired.Size) {
    position.Width=(int)fit.Width;position.Height=(int)fit.Height;
    position.Flags&=~(uint)SWP_NOSIZE;
   }
   Marshal.StructureToPtr(position,data,false);
  }
  /// <summary>
  /// Takes and returns pixels; if no monitor info is available it falls back to
  /// SystemParameters.WorkArea converted with the system scale.
  /// </summary>
  static Rect WorkArea(Rect pixels,bool followPointer) {
   NativeRect raw=new NativeRect(pixels);NativePoint point;
   IntPtr monitor=followPointer&&GetCursorPos(out point)
    ?MonitorFromPoint(point,Nearest):MonitorFromRect(ref raw,Nearest);
   MonitorInfo info=new MonitorInfo {Size=Marshal.SizeOf(typeof(MonitorInfo))};
   if(monitor!=IntPtr.Zero&&GetMonitorInfo(monitor,ref info))return info.Work.ToRect();
   return InPixels(SystemParameters.WorkArea,SystemScale());
  }
  /// <summary>
  /// Device pixels per DIP, for example 1.5 at 144 DPI.
  /// </summary>
  double Scale {get {
   HwndTarget target=source.CompositionTarget;
   return target==null?SystemScale():target.TransformToDevice.M11;
  }}
  static double SystemScale() {
   IntPtr dc=GetDC(IntPtr.Zero);
   if(dc==IntPtr.Zero)return 1;
   try {int dpi=GetDeviceCaps(dc,88);return dpi>0?dpi/96.0:1;}
   finally {ReleaseDC(IntPtr.Zero,dc);}
  }
  static Rect InDips(Rect rect,double scale) {
   return new Rect(rect.X/scale,rect.Y/scale,rect.Width/scale,rect.Height/scale);
  }
  /// <summary>
  /// Edges are rounded rather than the size, so rectangles sharing an edge stay flush: left 10.3
  /// and right 30.3 at scale 1.5 become 15 and 45.
  /// </summary>
  static Rect InPixels(Rect rect,double scale) {
   return new Rect(new Point(Math.Round(rect.Left*scale),Math.Round(rect.Top*scale)),
    new Point(Math.Round(rect.Right*scale),Math.Round(rect.Bottom*scale)));
  }
  /// <summary>
  /// Repeated calls do nothing; the hook is removed only while the source is still alive.
  /// </summary>
  public void Dispose() {
   if(disposed)return;disposed=true;
   window.IsVisibleChanged-=OnVisibleChanged;
   if(!source.IsDisposed)source.RemoveHook(OnMessage);
  }
 }
}
