/*
 * A processor-model text box with a suggestion popup. Typing calls ProcessorNames.Search, and when
 * that finds nothing it calls ProcessorNames.Similar. The list, a spelling caption and a no-match
 * hint share one popup. Two flags gate refreshes: committing is set while the code itself changes
 * the text or focus, and composing is set during IME input. Both stop the popup from reopening at
 * the wrong moment. Keys from the text box and the list go through one handler. The popup closes
 * on focus loss after a dispatcher pass, and when the owner window moves, resizes or the control
 * unloads.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using TorriVel.Imager.Core;

namespace TorriVel.Imager.Windows {
    // Suggestions render in a Popup, so they never displace or resize the form below. The dropdown
    // is hidden for entries shorter than two characters and collapses to a no-match hint for anything
    // that resembles no known marketing name.
    internal sealed class ProcessorPicker : Grid {
        private readonly TextBox input;
        private readonly Popup popup = new Popup();
        private readonly ListBox suggestions = new ListBox();
        private readonly TextBlock empty;
        private readonly TextBlock spelling;
        /// <summary>
        /// True only inside the try/finally blocks in Commit and in the Escape branch. It stops
        /// TextChanged and GotKeyboardFocus from refreshing, which would otherwise reopen the popup
        /// that was just dismissed.
        /// </summary>
        private bool committing;
        /// <summary>
        /// True from the start of IME composition until text input arrives or the box loses focus.
        /// While it is set, refreshes and key handling are skipped.
        /// </summary>
        private bool composing;
        /// <summary>
        /// Fires on every text change, including commits and changes made during composition,
        /// because it is invoked before the flags are checked.
        /// </summary>
        internal Action<string> TextChanged;

        internal ProcessorPicker(string value, string label, bool zh) {
            Margin = new Thickness(0, 0, 0, 20);
            input = new TextBox {
                Text = value, MaxLength = 160,
                Padding = new Thickness(10, 8, 10, 8),
                ToolTip = "N100 / 6600H / i5-8250U"
            };
            AutomationProperties.SetName(input, label);
            AutomationProperties.SetAutomationId(input, "ProcessorModel");
            Children.Add(input);
            suggestions.MaxHeight = 240;
            suggestions.SetResourceReference(ItemsControl.ItemContainerStyleProperty, "ProcessorSuggestionItem");
            AutomationProperties.SetName(suggestions, zh ? "处理器型号候选" : "Processor suggestions");
            AutomationProperties.SetAutomationId(suggestions, "ProcessorSuggestions");
            // With Tab navigation off inside the list, Tab does not step between items. HandleKey
            // decides where focus goes instead.
            KeyboardNavigation.SetTabNavigation(suggestions, KeyboardNavigationMode.None);
            empty = new TextBlock {
                Text = zh ? "未找到匹配型号，请核对拼写或保留手动输入。"
                          : "No matching model. Check the spelling or keep your entry.",
                TextWrapping = TextWrapping.Wrap, Foreground = UiTheme.Muted,
                Margin = new Thickness(12, 10, 12, 10), Visibility = Visibility.Collapsed
            };
            AutomationProperties.SetAutomationId(empty, "ProcessorNoMatch");
            spelling = new TextBlock {
                Text = zh ? "是否指以下型号？请核对后选择。"
                          : "Did you mean one of these models? Check before selecting.",
                TextWrapping = TextWrapping.Wrap, Foreground = UiTheme.Warning,
                Margin = new Thickness(12, 8, 12, 8), Visibility = Visibility.Collapsed
            };
            AutomationProperties.SetAutomationId(spelling, "ProcessorSpellingHint");
            var stack = new StackPanel();
            stack.Children.Add(spelling);
            stack.Children.Add(suggestions);
            stack.Children.Add(empty);
            popup.Child = new Border {
                Child = stack, Background = Brushes.White,
                BorderBrush = UiTheme.Line, BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6), Padding = new Thickness(4)
            };
            popup.PlacementTarget = input;
            popup.Placement = PlacementMode.Bottom;
            popup.VerticalOffset = 4;
            // With StaysOpen false, a click outside the popup closes it without any handler here.
            popup.StaysOpen = false;
            popup.AllowsTransparency = true;
            Children.Add(popup);
            // Keeps the popup exactly as wide as the text box. RefreshSuggestions repeats this in
            // case it runs before the first resize.
            input.SizeChanged += (_, __) => { popup.Width = input.ActualWidth; };
            input.TextChanged += (_, __) => {
                TextChanged?.Invoke(input.Text);
                if (!committing && !composing) RefreshSuggestions();
            };
            input.GotKeyboardFocus += (_, __) => {
                if (!committing) RefreshSuggestions();
            };
            input.PreviewKeyDown += HandleKey;
            suggestions.PreviewKeyDown += HandleKey;
            // IME composition must reach TextBox untouched: Return/Escape end the composition in
            // its own editor rather than reaching the handlers above.
            input.LostKeyboardFocus += (_, __) => { composing = false; CloseAfterFocusChange(); };
            suggestions.LostKeyboardFocus += (_, __) => CloseAfterFocusChange();
            suggestions.PreviewMouseLeftButtonUp += (_, e) => {
                // Maps the clicked visual, such as the text inside an item, to its ListBoxItem.
                // Clicks that land outside any item give null and are left alone.
                var item = ItemsControl.ContainerFromElement(suggestions, e.OriginalSource as DependencyObject) as ListBoxItem;
                if (item?.Content is string name) {
                    Commit(name);
                    e.Handled = true;
                }
            };
            TextCompositionManager.AddPreviewTextInputStartHandler(input, (_, __) => {
                composing = true;
                DismissSuggestions();
            });
            TextCompositionManager.AddPreviewTextInputHandler(input, (_, __) => {
                composing = false;
                // The composed text arrives as TextChanged after composition ends; re-filter then.
                Dispatcher.BeginInvoke(new Action(() => {
                    if (input.IsKeyboardFocusWithin) RefreshSuggestions();
                }), DispatcherPriority.Input);
            });
            // The owner window is only known once the control is loaded. The two handlers are
            // stored in locals so Unloaded can detach the same delegate instances.
            Window owner = null;
            // A popup does not follow its window, so moving or resizing the window closes it
            // rather than leaving it detached.
            EventHandler ownerMoved = (_, __) => DismissSuggestions();
            SizeChangedEventHandler ownerResized = (_, __) => DismissSuggestions();
            Loaded += (_, __) => {
                owner = Window.GetWindow(this);
                if (owner != null) {
                    owner.LocationChanged += ownerMoved;
                    owner.SizeChanged += ownerResized;
                }
            };
            Unloaded += (_, __) => {
                DismissSuggestions();
                if (owner != null) {
                    owner.LocationChanged -= ownerMoved;
                    owner.SizeChanged -= ownerResized;
                    owner = null;
                }
            };
        }

        internal void DismissSuggestions() { popup.IsOpen = false; }

        private void RefreshSuggestions() {
            // Refreshes only when the box has focus, the control is loaded and no composition is
            // in progress. This is why programmatic focus, during Verify for instance, opens
            // nothing.
            if (!input.IsKeyboardFocusWithin || !IsLoaded || composing) return;
            // Asks for at most 8 matches. SelectedIndex is reset to -1 below so that the first
            // Down key selects the top entry.
            var matches = ProcessorNames.Search(input.Text, 8);
            bool spelled = matches.Length == 0;
            // A near miss offers the closest models rather than an empty panel; the caption marks
            // them as guesses to verify, never as a decision the user did not make.
            if (spelled) matches = ProcessorNames.Similar(input.Text);
            // The "did you mean" caption appears only when the exact search failed and Similar
            // returned at least one name. When both return nothing, only the empty hint shows.
            spelling.Visibility = spelled && matches.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
            suggestions.ItemsSource = matches;
            suggestions.SelectedIndex = -1;
            suggestions.Visibility = matches.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
            empty.Visibility = matches.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
            popup.Width = input.ActualWidth;
            // The lists are filled whatever the length, but the popup opens only for trimmed text
            // of two or more characters. For example " N " trims to "N" and stays closed, while
            // "N1" opens.
            popup.IsOpen = input.Text.Trim().Length >= 2;
        }

        private void HandleKey(object sender, KeyEventArgs e) {
            // Key.ImeProcessed marks keys already taken by the input method editor. Handling them
            // here would break composition.
            if (composing || e.Key == Key.ImeProcessed) return;
            if (e.Key == Key.Escape && popup.IsOpen) {
                // input.Focus raises GotKeyboardFocus when focus is in the list. Setting
                // committing first stops that handler from reopening the popup that Escape just
                // closed.
                committing = true;
                try { DismissSuggestions(); input.Focus(); } finally { committing = false; }
                e.Handled = true;
                return;
            }
            if (e.Key == Key.Tab) {
                DismissSuggestions();
                // Tab from inside the list moves focus onward from the text box, forward or back
                // with Shift. Focus therefore leaves the whole control instead of landing on the
                // text box. Tab from the text box itself is left to WPF.
                if (suggestions.IsKeyboardFocusWithin) {
                    input.MoveFocus(new TraversalRequest((Keyboard.Modifiers & ModifierKeys.Shift) == 0
                        ? FocusNavigationDirection.Next : FocusNavigationDirection.Previous));
                    e.Handled = true;
                }
                return;
            }
            if (e.Key == Key.Down || e.Key == Key.Up) {
                // Down or Up on a closed popup first refreshes the list. The selection then still
                // moves even if the text is too short for the popup to open.
                if (!popup.IsOpen) RefreshSuggestions();
                if (suggestions.Items.Count == 0) return;
                int next = suggestions.SelectedIndex;
                // Moves the selection and clamps it at both ends. From -1, Down gives 0 and Up
                // gives Max(-2, 0) = 0. On the last item, Down stays on the last item.
                suggestions.SelectedIndex = e.Key == Key.Down
                    ? Math.Min(next + 1, suggestions.Items.Count - 1)
                    : Math.Max(next - 1, 0);
                suggestions.ScrollIntoView(suggestions.SelectedItem);
                e.Handled = true;
                return;
            }
            if (e.Key == Key.Return && popup.IsOpen) {
                // Return with nothing selected is not marked handled, so it reaches the text box
                // and the rest of the window as usual.
                if (suggestions.SelectedItem is string name) {
                    Commit(name);
                    e.Handled = true;
                }
            }
        }

        /// <summary>
        /// Writes the chosen name into the box with committing set. TextChanged listeners still
        /// receive the name, but suggestions are not refreshed. The caret ends up after the last
        /// character.
        /// </summary>
        private void Commit(string name) {
            committing = true;
            try {
                DismissSuggestions();
                input.Text = name;
                input.Focus();
                input.CaretIndex = name.Length;
            } finally { committing = false; }
        }

        private void CloseAfterFocusChange() {
            // Hiding waits for the routed focus change, so moving focus between the text box and
            // the suggestion list keeps the list open.
            Dispatcher.BeginInvoke(new Action(() => {
                // Runs after the routed focus change has settled. The popup closes only if focus
                // left both the text box and the list.
                if (!input.IsKeyboardFocusWithin && !suggestions.IsKeyboardFocusWithin) DismissSuggestions();
            }), DispatcherPriority.Input);
        }
    }
}
