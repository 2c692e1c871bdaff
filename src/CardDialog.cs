/*
 * The base of every dialog of the planner: a modal window, kept out of the taskbar, whose card
 * holds a heading, a Body the dialog fills, a Notice line for messages and an Actions row at the
 * bottom. Accent, Muted, Pale and Subtle are brushes the dialog owns and never freezes, so
 * SetPalette recolours in place every caption and button built from them. Escape closes the
 * dialog without saving.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace WeekDesk {
    abstract class CardDialog : Window {
        protected PlannerTheme Palette { get; private set; }
        /// <summary>
        /// Subtle is the light fill of small choice buttons, Pale the fill of larger ones.
        /// </summary>
        protected readonly SolidColorBrush Accent = new SolidColorBrush(), Muted = new SolidColorBrush(), Pale = new SolidColorBrush(), Subtle = new SolidColorBrush();
        protected readonly StackPanel Body = new StackPanel();
        /// <summary>
        /// Messages default to the error colour, since most are refusals; callers may recolour.
        /// </summary>
        protected readonly TextBlock Notice = new TextBlock { FontSize = 12.5, TextWrapping = TextWrapping.Wrap, Foreground = Ui.Brush("#AF492D") };
        /// <summary>
        /// Column 0 takes the remaining width for a caller's left-hand element; Bottom fills the
        /// two columns on the right.
        /// </summary>
        protected readonly Grid Actions = new Grid { Margin = new Thickness(0, 4, 0, 0) };

        protected CardDialog(string title, PlannerTheme palette) {
            Title = title;
            FontFamily = Ui.Chinese;
            ShowInTaskbar = false;
            ResizeMode = ResizeMode.NoResize;
            SizeToContent = SizeToContent.Height;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            UseLayoutRounding = true;
            // The default width; PlannerWindow.ShowCard compares it with the card's.
            Width = 470;
            SetPalette(palette);
            var card = new StackPanel { Margin = new Thickness(26, 18, 26, 18) };
            var heading = Caption(title, 19, Accent, true);
            heading.Margin = new Thickness(0, 0, 0, 8);
            card.Children.Add(heading);
            card.Children.Add(Body);
            Notice.Margin = new Thickness(0, 10, 0, 2);
            card.Children.Add(Notice);
            Ui.Columns(Actions, -1, 0, 0);
            card.Children.Add(Actions);
            Content = card;
            // Bubbling, so an open drop-down or calendar can take Escape first.
            KeyDown += (sender, e) => { if (e.Key == Key.Escape) { e.Handled = true; Close(); } };
        }

        protected TextBlock Caption(string text, double size, Brush color, bool bold) {
            var caption = Ui.Text(text, size, Ui.Ink, bold);
            caption.Foreground = color;
            return caption;
        }

        /// <summary>
        /// Adds a small section heading to Body.
        /// </summary>
        protected void Label(string text) {
            var label = Caption(text, 12, Muted, true);
            label.Margin = new Thickness(0, 14, 0, 6);
            Body.Children.Add(label);
        }

        protected DatePicker DateField(DateTime? date) {
            return new DatePicker { SelectedDate = date, FontSize = 13, Height = 33, VerticalContentAlignment = VerticalAlignment.Center };
        }

        /// <summary>
        /// Adds 取消, which closes unsaved, and the primary button in the accent colour; the action
        /// decides whether to set DialogResult.
        /// </summary>
        protected void Bottom(string text, Action action) {
            var cancel = Ui.Button(Caption("取消", 14, Muted, false), "取消", delegate { DialogResult = false; }, "Transparent", 36);
            var primary = Ui.Button(Ui.Text(text, 14, "White", true), text, action, "Transparent", 36);
            primary.Background = Accent;
            primary.Padding = new Thickness(20, 0, 20, 0);
            primary.Margin = new Thickness(8, 0, 0, 0);
            Ui.Place(Actions, cancel, 1, 0);
            Ui.Place(Actions, primary, 2, 0);
        }

        protected void SetPalette(PlannerTheme palette) {
            Palette = palette;
            Accent.Color = Ui.Brush(palette.Accent).Color;
            Muted.Color = Ui.Brush(palette.Muted).Color;
            Pale.Color = Ui.Brush(palette.Pale).Color;
            Subtle.Color = Ui.Brush(palette.Classic ? "#F5F9F9" : PlannerTheme.Tint(palette.Pale, "9E")).Color;
            Background = palette.Paper(1);
        }
    }
}
