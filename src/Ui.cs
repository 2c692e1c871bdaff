/*
 * Shared building blocks for the planner's code-built WPF interface: hex colour strings, font
 * stacks and 24-unit stroke icon paths, plus factories that turn them into frozen brushes, labels,
 * icons, horizontal rows and flat buttons that share one template. Grid helpers place children and
 * declare columns.
 */
using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Shapes;

namespace WeekDesk;

static partial class Ui {
    internal const string Ink = "#1C3440", Muted = "#607481", Green = "#087969", Pale = "#E1F4EE", Hairline = "#2090A8B3";
    internal static readonly FontFamily Chinese = new("Microsoft YaHei UI, Microsoft YaHei, Segoe UI");
    internal static readonly FontFamily Digits = new("Segoe UI, Microsoft YaHei UI");
    internal const string CloseIcon = "M 6,6 L 18,18 M 18,6 L 6,18", Plus = "M 12,5 L 12,19 M 5,12 L 19,12", ArrowLeft = "M 15,6 L 9,12 15,18", ArrowRight = "M 9,6 L 15,12 9,18", Calendar = "M 6,5 L 18,5 Q 21,5 21,8 L 21,18 Q 21,21 18,21 L 6,21 Q 3,21 3,18 L 3,8 Q 3,5 6,5 Z M 8,3 L 8,7 M 16,3 L 16,7 M 3,10 L 21,10 M 8,15 L 11,18 16,13", Gear = "M 9.6,3.9 L 10.2,2 13.8,2 14.4,3.9 16.15,4.7 18.05,4 20.45,6.5 19.7,8.3 20.4,10 22,10.6 22,13.6 20.1,14.4 19.4,16.1 20,18 17.6,20.4 15.8,19.7 14,20.4 13.3,22 10.2,22 9.55,20.25 7.8,19.5 5.95,20.2 3.6,17.8 4.35,15.9 3.55,14.1 2,13.45 2,10.35 3.8,9.65 4.55,7.95 3.85,6.05 6.15,3.8 8.05,4.6 Z M 15.4,12 A 3.4,3.4 0 1 1 8.6,12 A 3.4,3.4 0 1 1 15.4,12", Clock = "M 21,12 A 9,9 0 1 1 3,12 A 9,9 0 1 1 21,12 M 12,6.5 L 12,12 16,14", Check = "M 5,12 L 10,17 19,7", Location = "M 19,10 C 19,15 12,21 12,21 12,21 5,15 5,10 A 7,7 0 1 1 19,10 Z M 14.4,10 A 2.4,2.4 0 1 1 9.6,10 A 2.4,2.4 0 1 1 14.4,10";
    /// <summary>
    /// Each call builds and freezes a new brush with no caching. A frozen brush is read-only and
    /// can be shared between elements, so another colour always means another brush.
    /// </summary>
    internal static SolidColorBrush Brush(string hex) { var b = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex)); b.Freeze(); return b; }
    /// <summary>
    /// Labels stay on one line and cut overflow at a character with an ellipsis; bold means
    /// SemiBold.
    /// </summary>
    internal static TextBlock Text(string value, double size = 14, string color = Ink, bool bold = false) => new() { Text = value, FontSize = size, Foreground = Brush(color), FontFamily = Chinese, FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal, TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center };
    /// <summary>
    /// Every path string is drawn on a fixed 24 by 24 canvas, so icon data must use that coordinate
    /// space; the Viewbox scales it uniformly to the requested size.
    /// </summary>
    internal static Viewbox Icon(string data, string color, double size = 20, double thickness = 1.8) {
        var canvas = new Canvas { Width = 24, Height = 24 };
        canvas.Children.Add(new Path { Data = Geometry.Parse(data), Stroke = Brush(color), StrokeThickness = thickness, StrokeLineJoin = PenLineJoin.Round, StrokeEndLineCap = PenLineCap.Round, StrokeStartLineCap = PenLineCap.Round });
        return new() { Width = size, Height = size, Child = canvas, VerticalAlignment = VerticalAlignment.Center };
    }
    internal static StackPanel Line(params UIElement[] children) { var row = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center }; foreach (var child in children) row.Children.Add(child); return row; }
    /// <summary>
    /// Parsed once and shared by every button. The Over border sits above Background, so hover and
    /// press tints layer over any fill; keyboard focus adds a 1-pixel border on the base layer, and
    /// disabling only fades the control.
    /// </summary>
    static readonly ControlTemplate ButtonSkin = (ControlTemplate)XamlReader.Parse("""
<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'
                 xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' TargetType='{x:Type Button}'>
  <Grid>
    <Border x:Name='Background' CornerRadius='10' Background='{TemplateBinding Background}'
            BorderThickness='{TemplateBinding BorderThickness}' BorderBrush='{TemplateBinding BorderBrush}'/>
    <Border x:Name='Over' CornerRadius='10' Background='Transparent'/>
    <ContentPresenter Margin='{TemplateBinding Padding}' VerticalAlignment='Center'
                      HorizontalAlignment='{TemplateBinding HorizontalContentAlignment}'/>
  </Grid>
  <ControlTemplate.Triggers>
    <Trigger Property='IsMouseOver' Value='True'><Setter TargetName='Over' Property='Background' Value='#12007365'/></Trigger>
    <Trigger Property='IsKeyboardFocused' Value='True'>
      <Setter TargetName='Background' Property='BorderBrush' Value='#5EAA9A'/>
      <Setter TargetName='Background' Property='BorderThickness' Value='1'/>
    </Trigger>
    <Trigger Property='IsPressed' Value='True'><Setter TargetName='Over' Property='Background' Value='#22003835'/></Trigger>
    <Trigger Property='IsEnabled' Value='False'><Setter Property='Opacity' Value='0.45'/></Trigger>
  </ControlTemplate.Triggers>
</ControlTemplate>
""");
    /// <summary>
    /// With a null tip the accessible name falls back to content.ToString(), so callers passing an
    /// element as content should set the name afterwards. The clicked action must be non-null,
    /// because every Click invokes it.
    /// </summary>
    internal static Button Button(object content, string tip, Action clicked, string fill = "Transparent", double height = 34) { var button = new Button { Content = content, ToolTip = tip, Background = Brush(fill), Template = ButtonSkin, Height = height, HorizontalContentAlignment = HorizontalAlignment.Center, VerticalContentAlignment = VerticalAlignment.Center, Padding = new(10, 0, 10, 0), BorderThickness = new(0), Cursor = System.Windows.Input.Cursors.Hand, FontFamily = Chinese, FontSize = 14 }; AutomationProperties.SetName(button, tip ?? content.ToString()); button.Click += (_, _) => clicked(); return button; }
    internal static Button IconButton(string data, string tip, Action clicked, string color = Muted) { var button = Button(Icon(data, color, 21, 1.8), tip, clicked); button.Width = 34; button.Padding = new(0); return button; }
    internal static T Place<T>(Grid grid, T element, int col = 0, int row = 0) where T : UIElement { Grid.SetColumn(element, col); Grid.SetRow(element, row); grid.Children.Add(element); return element; }
    /// <summary>
    /// A negative size is a star weight, zero is Auto and a positive size is pixels: Columns(grid,
    /// 27, -1) gives a 27-pixel column followed by one that takes the remaining width.
    /// </summary>
    internal static void Columns(Grid grid, params double[] sizes) { foreach (var size in sizes) grid.ColumnDefinitions.Add(new() { Width = size < 0 ? new(-size, GridUnitType.Star) : size == 0 ? GridLength.Auto : new(size) }); }
}
