/*
 * Defines the fixed set of colour themes, picked by index. A theme has accent and text colours,
 * and either a plain white background or a four-colour gradient with a matching tile brush and
 * shadow. Brushes are built once and frozen, and Paper hands out frozen copies at a given opacity.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace WeekDesk
{
    internal sealed class PlannerTheme
    {
        /// <summary>
        /// Colours are #RRGGBB strings. Tint inserts an alpha byte after '#', for example
        /// Tint("#1C3440", "13") gives "#131C3440".
        /// </summary>
        internal readonly string Name, Accent, Pale, Ink, Muted, Hairline;
        internal readonly bool Classic;
        internal readonly Brush Tile;
        internal readonly DropShadowEffect Shadow;
        private readonly Brush background;
        internal static int Count { get { return Choices.Length; } }

        /// <summary>
        /// Any index outside 0..Count-1, including a bad stored Theme, falls back to the first
        /// theme.
        /// </summary>
        internal static PlannerTheme For(int index)
        {
            return Choices[index >= 0 && index < Count ? index : 0];
        }

        private PlannerTheme(string name, string accent, string pale, string ink, string muted, params string[] corners)
        {
            // With no corner colours the theme is Classic. It then keeps a white background, and
            // Tile and Shadow stay null.
            Name = name; Accent = accent; Pale = pale; Ink = ink; Muted = muted; Classic = corners.Length == 0;
            Hairline = Classic ? Ui.Hairline : Tint(ink, "13");
            if (Classic) { background = Brushes.White; return; }

            RectangleGeometry full = new RectangleGeometry(new Rect(0, 0, 1, 1));
            DrawingGroup drawing = new DrawingGroup();
            // The base layer ramps left to right from corners[0] to corners[1]. The top layer
            // ramps corners[2] to corners[3] under a mask that goes from transparent at the top to
            // opaque at the bottom, so the top edge shows the first pair and the bottom edge the
            // second.
            drawing.Children.Add(new GeometryDrawing(Ramp(corners[0], corners[1]), null, full));
            DrawingGroup topLayer = new DrawingGroup
            {
                OpacityMask = new LinearGradientBrush(Colors.Transparent, Colors.White, 90)
            };
            topLayer.Children.Add(new GeometryDrawing(Ramp(corners[2], corners[3]), null, full));
            drawing.Children.Add(topLayer);
            background = new DrawingBrush(drawing) { Stretch = Stretch.Fill };
            // Frozen brushes cannot be changed and can be shared across threads. Paper therefore
            // clones before setting opacity.
            background.Freeze();

            Tile = new LinearGradientBrush(Ui.Brush("#8CFFFFFF").Color, Ui.Brush("#55FFFFFF").Color, 55);
            Tile.Freeze();
            Shadow = new DropShadowEffect
            {
                Color = ((SolidColorBrush)Ui.Brush(ink)).Color,
                BlurRadius = 6, Direction = 275, ShadowDepth = 1.4, Opacity = 0.13,
                RenderingBias = RenderingBias.Performance
            };
            Shadow.Freeze();
        }

        private static LinearGradientBrush Ramp(string left, string right)
        {
            return new LinearGradientBrush(((SolidColorBrush)Ui.Brush(left)).Color, ((SolidColorBrush)Ui.Brush(right)).Color, 0);
        }
        internal static string Tint(string hex, string alpha) { return "#" + alpha + hex.Substring(1); }

        internal Brush Paper(double opacity)
        {
            Brush clone = background.Clone();
            // Opacity is clamped to 0.35..1, so 0.2 becomes 0.35 and 1.5 becomes 1.
            clone.Opacity = Math.Max(0.35, Math.Min(1, opacity));
            clone.Freeze();
            return clone;
        }

        /// <summary>
        /// The array position is the number stored in PlannerState.Theme and accepted by --theme.
        /// Only the first entry has no corner colours.
        /// </summary>
        private static readonly PlannerTheme[] Choices =
        {
            new PlannerTheme("经典白", Ui.Green, Ui.Pale, Ui.Ink, Ui.Muted),
            new PlannerTheme("浅绿", "#42663B", "#EBF4DC", "#263524", "#41543A", "#BBDDAF", "#DDEAC3", "#D3E7BB", "#F2EEC7"),
            new PlannerTheme("浅蓝", "#315F9D", "#E8F1FF", "#1D2F4B", "#344C6D", "#E5EDFC", "#C0D6F4", "#BACFF3", "#8AB1EB"),
            new PlannerTheme("浅粉", "#A53F64", "#FFF0F5", "#402934", "#654052", "#FDE8F1", "#F7CAD8", "#F5C5D7", "#F0A3BC")
        };
    }
}
