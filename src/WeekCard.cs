/*
 * Draws one tile of the week grid, either a timetable entry or a personal plan, and retunes it to
 * its cell on every measure pass. The constructor builds a fixed element tree once: an optional
 * shadowed backing tile, then a surface holding either an accent stripe or a check button beside
 * an edit button. MeasureOverride then only adjusts padding, radii, visibility, font sizes and
 * text limits. All text sits in a down-only Viewbox, so whatever still overflows is shrunk
 * uniformly.
 */
using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;

namespace WeekDesk;

// A fixed tile. Its content is wrapped in a Viewbox, so a narrower or shorter
// cell scales it down at constant proportions.
sealed class WeekCard : Border {
    readonly Border tile, surface = new(), stripe; readonly Grid layout = new(); readonly StackPanel lines = new();
    readonly Viewbox fitted; readonly TextBlock title, detail; readonly TextBlock? extraLine; readonly Viewbox? location;
    readonly string fullTitle, fullDetail; readonly Plan? plan;
    /// <summary>
    /// colors needs four entries: background, stripe or border, title colour and detail colour. A
    /// null item makes a timetable entry. With an item, edit and toggle must be non-null, because
    /// the buttons invoke them.
    /// </summary>
    internal WeekCard(string name, string sub, string[] colors, Plan? item = null, Action? edit = null, Action? toggle = null, string? extra = null, string accent = Ui.Green, PlannerTheme? theme = null) {
        plan = item; fullTitle = name; fullDetail = sub;
        ToolTipService.SetInitialShowDelay(this, 200); ToolTipService.SetShowDuration(this, 30_000);
        AutomationProperties.SetName(this, name);
        surface.Background = Ui.Brush(colors[0]);
        // Outside the classic theme, the fill and shadow move to a tile behind the surface; it
        // ignores hit tests so clicks reach the surface's buttons.
        if (theme != null && !theme.Classic) {
            tile = new() { Background = item == null ? theme.Tile : surface.Background, Effect = theme.Shadow, IsHitTestVisible = false };
            surface.Background = Brushes.Transparent; var overlay = new Grid(); Child = overlay; overlay.Children.Add(tile); overlay.Children.Add(surface);
            if (item == null) { surface.BorderThickness = new(0.7); surface.BorderBrush = Ui.Brush("#8BFFFFFF"); }
        } else Child = surface;
        surface.Child = layout;
        title = Ui.Text(name, 15, colors[2], true); detail = Ui.Text(sub, 12.5, colors[3]);
        lines.Children.Add(title); var meta = Ui.Line(); lines.Children.Add(meta);
        lines.VerticalAlignment = VerticalAlignment.Center;
        fitted = new() { Child = lines, Stretch = Stretch.Uniform, StretchDirection = StretchDirection.DownOnly,
            VerticalAlignment = VerticalAlignment.Center };
        if (plan == null) {
            // stripe and location are assigned only here, so MeasureOverride uses them only when
            // plan is null.
            stripe = new() { Background = Ui.Brush(colors[1]), HorizontalAlignment = HorizontalAlignment.Left, Width = 3, CornerRadius = new(2), MaxHeight = 36 };
            Ui.Place(layout, stripe);
            location = Ui.Icon(Ui.Location, colors[3], 13, 1.9); location.Margin = new(0, 0, 3, 0);
            meta.Children.Add(location); Ui.Place(layout, fitted);
        } else {
            surface.BorderBrush = Ui.Brush(colors[1]); surface.BorderThickness = new(1);
            if (plan.Done) title.TextDecorations = TextDecorations.Strikethrough;
            detail.FontFamily = Ui.Digits;
            Ui.Columns(layout, 27, -1);
            // An unticked marker takes a fixed border for the default green accent. Any other
            // accent must be #RRGGBB and gets an alpha prefix, e.g. #3366AA becomes #B03366AA.
            var marker = new Border { Width = 16, Height = 16, CornerRadius = new(5), BorderThickness = new(1.5),
                Background = Ui.Brush(plan.Done ? accent : "Transparent"),
                BorderBrush = Ui.Brush(plan.Done ? accent : accent == Ui.Green ? "#54A897" : "#B0" + accent.Substring(1)) };
            if (plan.Done) marker.Child = Ui.Icon(Ui.Check, "White", 13, 2.8);
            var state = new Viewbox { Child = marker, StretchDirection = StretchDirection.DownOnly, Margin = new(1) };
            var button = Ui.Button(state, plan.Done ? "标为待办" : "标为完成", toggle!);
            // A NaN height undoes the factory's fixed 34 pixels so the button stretches to its
            // cell.
            button.Padding = new(0); button.Height = double.NaN; Ui.Place(layout, button);
            var editButton = Ui.Button(fitted, null, edit!);
            // Set afterwards because the null tip made the factory name the button after
            // content.ToString().
            AutomationProperties.SetName(editButton, "编辑计划 " + name);
            editButton.Padding = new(0); editButton.Height = double.NaN; editButton.HorizontalContentAlignment = HorizontalAlignment.Stretch; Ui.Place(layout, editButton, 1);
        }
        meta.Children.Add(detail);
        if (!string.IsNullOrEmpty(extra)) { extraLine = Ui.Text(extra, 12, colors[3]); lines.Children.Add(extraLine); }
    }
    protected override Size MeasureOverride(Size available) {
        var width = available.Width; var height = available.Height;
        var narrow = width < 76; var tiny = width < 58; var low = height < 23;
        // Inset is 6% of height, capped by width: 120×50 gives min(3, 4) = 3, and 90×60 gives
        // min(3.6, 2.4) = 2.4.
        var cellInset = Math.Min(height * 0.06, narrow ? 1.25 : width < 105 ? 2.4 : 4);
        Padding = new(cellInset);
        surface.CornerRadius = new(Math.Min(height * 0.20, narrow ? 5 : 10));
        if (tile != null) tile.CornerRadius = surface.CornerRadius;
        var meta = (StackPanel)lines.Children[1];
        // Plans drop the time line below 33 pixels of height unless the cell is at least 105 wide;
        // entries keep it until height falls under 23.
        var showMeta = !low && (plan == null || height >= 33 || width >= 105);
        meta.Visibility = showMeta ? Visibility.Visible : Visibility.Collapsed;
        meta.Margin = new(0, height > 45 ? 3 : 0, 0, 0);
        meta.HorizontalAlignment = narrow ? HorizontalAlignment.Center : HorizontalAlignment.Left;
        title.TextAlignment = narrow ? TextAlignment.Center : TextAlignment.Left;
        fitted.HorizontalAlignment = narrow ? HorizontalAlignment.Center : HorizontalAlignment.Left;
        double calculatedContent;
        if (plan == null) {
            stripe.Visibility = narrow ? Visibility.Collapsed : Visibility.Visible;
            stripe.Margin = new(0, Math.Min(12, height * 0.18), 0, Math.Min(12, height * 0.18));
            location!.Visibility = width < 112 ? Visibility.Collapsed : Visibility.Visible;
            fitted.Margin = narrow ? new(1, 0, 1, 0) : new(width < 112 ? 7 : 11, 0, 4, 0);
            // For 120×50: inset 3, margins 11 and 4, so 120 − 6 − 15 = 99 pixels for text.
            calculatedContent = width - cellInset * 2 - fitted.Margin.Left - fitted.Margin.Right;
            title.Text = tiny ? BriefTitle(fullTitle) : fullTitle; detail.Text = fullDetail;
            detail.MaxWidth = Math.Max(75, calculatedContent);
            if (extraLine != null) {
                extraLine.Visibility = height >= 62 && width >= 72 ? Visibility.Visible : Visibility.Collapsed;
                extraLine.MaxWidth = Math.Max(75, calculatedContent);
            }
        } else {
            // The marker column is the smallest of 27 pixels, 26% of width and 49% of height;
            // 70×30 gives 14.7.
            var stateColumn = Math.Min(27, Math.Min(width * 0.26, height * 0.49));
            var stateWidth = new GridLength(stateColumn);
            if (layout.ColumnDefinitions[0].Width != stateWidth) layout.ColumnDefinitions[0].Width = stateWidth;
            fitted.Margin = new(0, 0, narrow ? 1.5 : 4, 0);
            // Continuing 70×30 (narrow, inset 1.25, right margin 1.5): 70 − 14.7 − 2.5 − 2 − 1.5 =
            // 49.3.
            calculatedContent = width - stateColumn - cellInset * 2 - 2 - fitted.Margin.Right;
            // Narrow plans show only the start time, except the overlap notice, which becomes a
            // shorter fixed text.
            detail.Text = narrow ? fullDetail == "与课程重叠" ? "时间冲突" : Ui.Time(plan.Start) : fullDetail;
        }
        // Title size is the text width divided by 5.2 for entries or 4.1 for plans, clamped to
        // 10–15: 99 gives 15 and 49.3 gives about 12. The detail follows at 85%, kept within
        // 8–12.5.
        var target = Math.Min(15, Math.Max(10, calculatedContent / (plan == null ? 5.2 : 4.1)));
        title.FontSize = target; detail.FontSize = Math.Max(8, Math.Min(12.5, target * 0.85));
        var multiline = height >= 39 || plan != null && narrow && height >= 21;
        // Entries get 5.1 font sizes of width. Plans use half the title length rounded up plus
        // 0.1, kept within 3.1–5.1, so six characters give 3.1 and nine give 5.1.
        var titleWidth = target * (plan == null ? 5.1 : Math.Max(3.1, Math.Min(5.1, Math.Ceiling(fullTitle.Length / 2.0) + 0.1)));
        if (plan != null && narrow && fullTitle.Length == 4 && calculatedContent < target * 3.7) titleWidth = 2.15 * target;
        title.TextWrapping = multiline ? TextWrapping.Wrap : TextWrapping.NoWrap;
        // MaxWidth never drops below 104% of the text width. MaxHeight is 4.1, 2.75 or 1.45 times
        // the font size, chosen by wrapping and by whether height exceeds 65.
        title.MaxWidth = Math.Max(multiline ? titleWidth : target * 7.2, calculatedContent * 1.04);
        title.MaxHeight = target * (multiline ? height > 65 ? 4.1 : 2.75 : 1.45);
        return base.MeasureOverride(available);
    }
    static string BriefTitle(string name) => name;
}
