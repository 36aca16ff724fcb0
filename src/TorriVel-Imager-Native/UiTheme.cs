/*
 * Shared visual resources for the Windows UI: frozen colour brushes, the embedded XAML theme
 * merged into a window, icon glyph text blocks, and wheel routing that lets the page scroll past
 * closed dropdowns. Verify builds an off-screen window with the themed controls and a
 * ProcessorPicker, lays it out and replays wheel gestures. A missing theme or broken wheel routing
 * therefore throws during installation verification.
 */
using System;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;

namespace TorriVel.Imager.Windows {
    static class UiTheme {
        public static readonly Brush Accent = Colour("#E40046");
        public static readonly Brush Ink = Colour("#222222");
        public static readonly Brush Muted = Colour("#66666F");
        public static readonly Brush Line = Colour("#E7E7EC");
        public static readonly Brush Canvas = Colour("#F7F7F9");
        public static readonly Brush Tint = Colour("#FFF0F4");
        public static readonly Brush Success = Colour("#087D69");
        public static readonly Brush Warning = Colour("#946200");

        /// <summary>
        /// Freezing makes the brush immutable and usable from any thread, which the static fields
        /// shared across windows depend on. The cast throws if the string parses to anything other
        /// than a solid colour.
        /// </summary>
        public static Brush Colour(string hex) {
            var brush = (SolidColorBrush)new BrushConverter().ConvertFromString(hex);
            brush.Freeze();
            return brush;
        }

        public static void Apply(Window window) {
            // Throws when the embedded resource is missing. Styles looked up later by key, such as
            // GraphicsSegment, resolve only after this merge.
            using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("TorriVel.Imager.Theme.xaml")
                ?? throw new InvalidOperationException("The application theme is missing."))
                window.Resources.MergedDictionaries.Add((ResourceDictionary)XamlReader.Load(stream));
        }

        /// <summary>
        /// Defaults to a 20-unit glyph in the Muted brush when no size or colour is given.
        /// </summary>
        public static TextBlock Icon(string glyph, double size = 20, Brush colour = null) => new TextBlock {
            Text = glyph, FontFamily = new FontFamily("Segoe MDL2 Assets"), FontSize = size,
            Foreground = colour ?? Muted, VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center
        };

        // A closed dropdown must not consume the scroll that passes over it; the page scrolls
        // instead and the selection is left untouched.
        public static void KeepSelectionOnWheel(ComboBox choice, ScrollViewer page) {
            // An open dropdown keeps the wheel so its own list can scroll.
            choice.PreviewMouseWheel += (_, e) => {
                if (choice.IsDropDownOpen) return;
                e.Handled = true;
                // The original event is marked handled so the ComboBox cannot change the
                // selection, and a copy with the same delta is raised on the page so it scrolls.
                page.RaiseEvent(new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta) {
                    RoutedEvent = Mouse.MouseWheelEvent, Source = page
                });
            };
        }

        // Builds the themed controls once, so a theme defect fails installation verification
        // rather than the first use.
        public static void Verify() {
            // The window is never shown. Layout is forced by hand at 480 by 600 so that templates
            // and styles are actually applied.
            var window = new Window();
            Apply(window);
            var panel = new StackPanel();
            panel.Children.Add(new Button { Content = "Test" });
            panel.Children.Add(new TextBox { Text = "Test" });

            var choice = new ComboBox();
            foreach (string text in new[] { "First", "Selected", "Last" })
                choice.Items.Add(new ComboBoxItem { Content = text });
            choice.SelectedIndex = 1;
            panel.Children.Add(choice);

            var selection = new ListBox();
            selection.Items.Add(new ListBoxItem { Content = "Test", IsSelected = true });
            panel.Children.Add(selection);

            panel.Children.Add(new RadioButton { Content = "Test", IsChecked = true });
            panel.Children.Add(new RadioButton {
                Content = "Integrated", IsChecked = true, Style = (Style)window.FindResource("GraphicsSegment")
            });
            panel.Children.Add(new ProcessorPicker("N100", "Processor", false));
            var page = new ScrollViewer { Content = panel };
            window.Content = page;
            KeepSelectionOnWheel(choice, page);

            panel.Measure(new Size(480, 600));
            panel.Arrange(new Rect(0, 0, 480, 600));
            panel.UpdateLayout();

            int forwarded = 0;
            int lastDelta = 0;
            // The last argument, true, counts the event even after the ScrollViewer has marked it
            // handled.
            page.AddHandler(Mouse.MouseWheelEvent, new MouseWheelEventHandler((_, e) => {
                forwarded++;
                lastDelta = e.Delta;
            }), true);
            // Both whole and half notches in each direction must be marked handled, leave
            // SelectedIndex at 1, and reach the page with the same delta.
            foreach (int delta in new[] { -120, 120, -60, 60 }) {
                var gesture = new MouseWheelEventArgs(Mouse.PrimaryDevice, Environment.TickCount, delta) {
                    RoutedEvent = Mouse.PreviewMouseWheelEvent
                };
                choice.RaiseEvent(gesture);
                if (!gesture.Handled || choice.SelectedIndex != 1 || lastDelta != delta)
                    throw new InvalidOperationException("Closed dropdown wheel routing failed.");
            }
            // Four gestures must give exactly four forwards. A count of eight, for example, would
            // mean each gesture reached the page twice.
            if (forwarded != 4) throw new InvalidOperationException("Dropdown wheel events must reach the page exactly once.");
            window.Close();
        }
    }
}
