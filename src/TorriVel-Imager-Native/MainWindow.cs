/*
 * Runs a guided WPF workflow that picks a disk image and writes it to a USB drive. The image can
 * come from a signed catalogue, from a recommendation based on processor and graphics answers, or
 * from a local file. The header, step strip and footer are built once. Render then rebuilds the
 * scrollable body for the current WorkflowPage, but only when nothing is running. Long jobs go
 * through RunOperation, which sets busy, shows a progress screen, keeps its
 * CancellationTokenSource in operation and re-renders when it finishes; most handlers return early
 * while busy. Downloads go through ImageDownload, while inspection, drive listing and writing go
 * through HelperClient. A three-second timer rescans drives while the Prepare page is shown.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.IO;
using Microsoft.Win32;
using TorriVel.Imager.Core;
using ComModel = System.ComponentModel;

namespace TorriVel.Imager.Windows {
    /// <summary>
    /// One window hosts every page of the workflow. Navigation state lives in a WorkflowNavigation
    /// instance, and the page content is rebuilt from scratch on each Render instead of being kept
    /// between pages.
    /// </summary>
    internal sealed class MainWindow : Window
    {
        /// <summary>
        /// Win32 power request made around downloads and writes. The flags are passed at each call
        /// site: a continuous system-required request before the job, and a continuous-only call
        /// afterwards to drop that requirement.
        /// </summary>
        [DllImport("kernel32.dll")]
        private static extern uint SetThreadExecutionState(uint flags);
        /// <summary>
        /// One HTTP client is shared by the catalogue load and every image download. It is disposed
        /// in the Closed handler, so nothing may start a download after the window has closed.
        /// </summary>
        private readonly SecureHttp http = new SecureHttp();
        /// <summary>
        /// Out-of-process helper that inspects local files, lists USB targets and performs the
        /// write. Every drive list shown in the UI comes from its ListTargetsAsync.
        /// </summary>
        private readonly HelperClient helper = new HelperClient();
        /// <summary>
        /// Page body that Render and ProgressScreen clear and refill. Every view method and helper
        /// such as Text, Heading or Divider appends to the end of it, so call order decides layout
        /// order.
        /// </summary>
        private readonly StackPanel body = new StackPanel();
        private readonly ComboBox language = new ComboBox();
        /// <summary>
        /// Three equal star columns, one per workflow step. UpdateSteps recreates the cells each
        /// time instead of updating them.
        /// </summary>
        private readonly Grid steps = new Grid();
        private readonly ScrollViewer scroller = new ScrollViewer();
        /// <summary>
        /// Bottom bar for the page's main buttons, docked under the scroller so it stays visible
        /// while the body scrolls. Render hides it, and only SelectionActions shows it again.
        /// </summary>
        private readonly Border selectionBar = new Border();
        private readonly TextBlock footerStatus = new TextBlock();
        /// <summary>
        /// Drive-rescan timer that runs for the whole life of the window. Its Tick handler does
        /// work only when idle on the Prepare page, so on other pages the ticks cost nothing.
        /// </summary>
        private readonly System.Windows.Threading.DispatcherTimer refresh = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(3)
        };
        /// <summary>
        /// Single-shot debounce for recommendations. QueueRecommendation restarts it on every edit,
        /// and Tick stops it before computing. For example, keystrokes 100 ms apart restart the 300
        /// ms wait each time, so only one recomputation runs, 300 ms after the last key.
        /// </summary>
        private readonly System.Windows.Threading.DispatcherTimer recommend = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(300)
        };
        private readonly Brush accent = UiTheme.Accent;
        /// <summary>
        /// Hardware detected on this PC. It keeps the default profile when detection throws or
        /// misses its deadline, so HomeView and StartQuestions must cope with empty fields.
        /// </summary>
        private DeviceProfile profile = new DeviceProfile();
        /// <summary>
        /// Stays null until SignedCatalogue.LoadAsync succeeds. Home, Catalogue and Questions views
        /// check it for null and then offer a retry that reruns InitialiseAsync.
        /// </summary>
        private ImageCatalogue catalogue;
        /// <summary>
        /// Result of the latest drive scan, sorted by disk number. It is emptied after a failed
        /// scan, so CanCreateUsb and CreateUsbAsync cannot match a drive from an older scan.
        /// </summary>
        private TargetDevice[] targets = Array.Empty<TargetDevice>();
        /// <summary>
        /// Id of the last recommended image sent to telemetry. Because of it, the debounced
        /// recomputations record a given recommendation only once in a row.
        /// </summary>
        private string trackedRecommendation;
        /// <summary>
        /// Catalogue product filter used by FillImages. The product radio buttons set it, and
        /// BrowseProduct and the device-type choices reset it.
        /// </summary>
        private string product = "pc";
        private string query = "";
        private ImageVariant selectedImage;
        private string localPath;
        /// <summary>
        /// Holds a TargetDevice.Id, not a disk number. It is cleared whenever the chosen drive may
        /// no longer be present or big enough: on a rescan without it, a new image, a new download
        /// folder, or leaving Done.
        /// </summary>
        private string selectedTarget;
        /// <summary>
        /// The two hardware answers passed to SelectionFlow.ForHardware. The questions page edits
        /// them, and StartQuestions seeds them from the detected profile or resets them.
        /// </summary>
        private string cpuAnswer = "";
        private string graphicsAnswer = "unknown";
        private Button backButton;
        /// <summary>
        /// Reason key kept only for recommendations that need a USB trial first. PrepareView turns
        /// it into a warning through Reason.
        /// </summary>
        private string selectedTrialReason;
        /// <summary>
        /// User-chosen image folder loaded from settings. When null, ImageDirectory falls back to
        /// the data directory.
        /// </summary>
        private string downloadDirectory;
        /// <summary>
        /// True when the questions describe another device. It changes the heading, drops the
        /// detected CPU and graphics defaults, and hides the buttons that open tools on this PC.
        /// </summary>
        private bool choosingOther;
        /// <summary>
        /// True when selectedImage came from InspectAsync on a user file instead of the catalogue.
        /// This switches off download controls, release details and cache clearing.
        /// </summary>
        private bool localImage;
        /// <summary>
        /// Together these flags let the empty drive list tell "still looking" apart from "none
        /// found", and show the detection-failed line.
        /// </summary>
        private bool targetScanFailed;
        private bool targetScanCompleted;
        /// <summary>
        /// Set for the whole of InitialiseAsync or RunOperation. Render, Navigate, RunOperation and
        /// most button handlers return early while it is set, so only one operation and one
        /// progress screen exist at a time.
        /// </summary>
        private bool busy;
        /// <summary>
        /// Guards RefreshTargetsAsync so the 3-second timer and the Refresh button never run
        /// overlapping scans.
        /// </summary>
        private bool scanning;
        /// <summary>
        /// Turned on just before the helper starts writing. It steers the progress heading, the
        /// cancellation text and whether telemetry records a flash result or a download result.
        /// </summary>
        private bool writing;
        /// <summary>
        /// closeAfterCancel marks that the user agreed to close during an operation. allowClose
        /// then lets the Close call made in the operation's finally pass through OnClosing.
        /// </summary>
        private bool closeAfterCancel;
        private bool allowClose;
        /// <summary>
        /// Name of the current phase. UpdateProgress overwrites it with each reported stage, and
        /// ShowError, OperationFeedback, UpdateSteps and the telemetry filter all read it to
        /// describe where an operation ended.
        /// </summary>
        private string operationStage = "";
        private string detectionWarning;
        private string noticeText;
        private bool noticeIsSuccess;
        /// <summary>
        /// Chooses the Chinese string in every T call. Changing it only affects controls built
        /// afterwards, which is why the language handler re-renders.
        /// </summary>
        private bool zh;
        /// <summary>
        /// Token source of the running operation, or null when idle. OperationProgress compares
        /// against its token to drop callbacks from an earlier operation.
        /// </summary>
        private CancellationTokenSource operation;
        /// <summary>
        /// Progress controls created by ProgressScreen and updated by UpdateProgress.
        /// UpdateProgress returns early while any of them is null.
        /// </summary>
        private TextBlock progressLabel;
        private TextBlock progressAmount;
        private ProgressBar progressBar;
        private TextBlock progressPercent;
        /// <summary>
        /// Language setting file. It holds "zh-CN" or "en-GB" as written by the language combo.
        /// </summary>
        private readonly string settingsPath = Path.Combine(Diagnostics.DataDirectory, "language.txt");
        private ImageSource brandImage;
        /// <summary>
        /// Per-page control references. Render sets them to null before building a page, so
        /// handlers still attached to a discarded page find null and do nothing.
        /// </summary>
        private ListBox imageList;
        private TextBox catalogueSearch;
        private StackPanel catalogueEmptyActions;
        private StackPanel catalogueDetails;
        /// <summary>
        /// Id of the image highlighted in the catalogue list. It outlives FillImages refills so a
        /// search edit keeps the highlight on the same image.
        /// </summary>
        private string catalogueImageId;
        private StackPanel targetSection;
        private Button refreshTargetsButton;
        private Button selectImageButton;
        private Button createUsbButton;
        private Button cancelButton;
        private StackPanel recommendationResult;
	        private Button diagnosticsButton;
	        /// <summary>
	        /// Set by the dismiss button on the full enterprise panel. It is kept only in memory,
	        /// so the offer stays hidden for the rest of this window's life.
	        /// </summary>
	        private bool enterpriseDismissed;

        /// <summary>
        /// Assigning any text, including null, resets noticeIsSuccess. Code that wants the success
        /// style must set the flag after the text, as SaveImageAsync does.
        /// </summary>
        private string notice {
            get => noticeText;
            set { noticeText = value; noticeIsSuccess = false; }
        }

        /// <summary>
        /// Builds the window chrome once: header with back button, brand and language combo; step
        /// strip; bottom selection bar; footer; and the scroller holding body. It also wires the
        /// load, close and timer events. Page content is left to Render.
        /// </summary>
        public MainWindow() {
            // The UI culture gives the default language. The saved file read on the next line
            // overrides it.
            zh = CultureInfo.CurrentUICulture.Name.StartsWith("zh", StringComparison.OrdinalIgnoreCase);
            // Only the exact content "zh-CN" selects Chinese; any other saved text selects
            // English. A read error keeps the culture default.
            try { if (File.Exists(settingsPath)) zh = File.ReadAllText(settingsPath) == "zh-CN"; } catch { }
            // The download folder is restored before any view reads ImageDirectory.
            LoadDownloadDirectory();
            Title = "TorriVel Imager";
            // A normal titled window lets Windows use the monitor work area and keeps
            // legacy desktops usable DPI scaling, snapping and maximise/restore.
            WindowStyle = WindowStyle.SingleBorderWindow;
            ResizeMode = ResizeMode.CanResize;
            WindowState = WindowState.Normal;
            ShowInTaskbar = true;
            AllowsTransparency = false;
            TaskbarItemInfo = new System.Windows.Shell.TaskbarItemInfo();
            // Keep the complete guided workflow visible on small, high-DPI displays.
            Rect area = SystemParameters.WorkArea;
            // Each size is capped by the monitor work area. For a 1366×728 work area: Width 1000,
            // Height 728, MinWidth 640, MinHeight 480.
            Width = Math.Min(1000, area.Width);
            Height = Math.Min(820, area.Height);
            MinWidth = Math.Min(640, area.Width);
            MinHeight = Math.Min(480, area.Height);
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Background = Brushes.White;
            Foreground = UiTheme.Ink;
            FontFamily = new FontFamily("Segoe UI, Microsoft YaHei UI");
            FontSize = 14;
	            UseLayoutRounding = true;
	            TextOptions.SetTextFormattingMode(this, TextFormattingMode.Display);
	            UiTheme.Apply(this);
            // OnLoad decoding reads every pixel before the using block disposes the stream, and
            // Freeze makes the frame immutable. Without the embedded resource, the window keeps
            // its default icon.
            using (Stream stream = Assembly.GetExecutingAssembly()
                .GetManifestResourceStream("TorriVel.Imager.Icon.ico")) {
                if (stream != null) {
                    var iconFrame = BitmapFrame.Create(
                        stream,
                        BitmapCreateOptions.None,
                        BitmapCacheOption.OnLoad);
                    iconFrame.Freeze();
                    Icon = iconFrame;
                }
            }
            // The same load pattern is used for the brand artwork. If it is absent, brandImage
            // stays null, and both the header and the progress screen skip the picture.
            using (Stream stream = Assembly.GetExecutingAssembly()
                .GetManifestResourceStream("TorriVel.Imager.Artwork.png")) {
                if (stream != null) {
                    var frame = BitmapFrame.Create(stream, BitmapCreateOptions.None,
                        BitmapCacheOption.OnLoad);
                    frame.Freeze();
                    brandImage = frame;
                }
            }
            var outer = new DockPanel { LastChildFill = true };
            var branding = new DockPanel { Margin = new Thickness(28, 18, 28, 18) };
            // Item order matters: index 0 is Chinese and index 1 is English, which is what the
            // SelectionChanged handler and the initial SelectedIndex assume.
            language.Width = 132; language.MinHeight = 36; language.FontSize = 13;
            language.Items.Add("简体中文"); language.Items.Add("English");
            AutomationProperties.SetAutomationId(language, "LanguageChoice");
            AutomationProperties.SetName(language, "Language / 语言");
            language.SelectedIndex = zh ? 0 : 1;
            UiTheme.KeepSelectionOnWheel(language, scroller);
            // Render does not rebuild the header or footer. This handler therefore saves the
            // choice (ignoring write errors), relabels the diagnostics button by hand and
            // re-renders the body only when idle.
            language.SelectionChanged += (_, _) => {
                zh = language.SelectedIndex == 0;
                try {
                    Directory.CreateDirectory(Diagnostics.DataDirectory);
                    File.WriteAllText(settingsPath, zh ? "zh-CN" : "en-GB");
                } catch { }
                // Button puts the glyph TextBlock first and the label TextBlock last in its grid,
                // so Last() always finds the label.
                if (diagnosticsButton?.Content is Panel glyphPanel) {
                    glyphPanel.Children.OfType<TextBlock>().Last().Text = T("诊断日志", "Diagnostics");
                    AutomationProperties.SetName(diagnosticsButton, T("诊断日志", "Diagnostics"));
                }
                if (!busy) Render();
            };
            DockPanel.SetDock(language, Dock.Right); branding.Children.Add(language);
            // A "Back" label with a glyph takes the icon-only branch in Button, giving a 44-pixel
            // square with a tooltip.
            backButton = Button("返回", "Back", GoBackAsync, glyph: "\uE72B");
            backButton.Margin = new Thickness(0, 0, 14, 0);
            AutomationProperties.SetAutomationId(backButton, "GlobalBack");
            DockPanel.SetDock(backButton, Dock.Left); branding.Children.Add(backButton);
            if (brandImage != null) branding.Children.Add(new Image {
                Source = brandImage,
	                Width = 36,
	                Height = 36,
	                Margin = new Thickness(0, 0, 12, 0)
            });
            branding.Children.Add(new TextBlock { Text = "TorriVel Imager", FontSize = 20,
                FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center });
            var brand = new Border { Child = branding,
                Background = Brushes.White,
                BorderBrush = UiTheme.Line, BorderThickness = new Thickness(0, 0, 0, 1) };
            DockPanel.SetDock(brand, Dock.Top); outer.Children.Add(brand);
            var footer = new DockPanel { Margin = new Thickness(28, 4, 18, 4) };
            // Opening diagnostics is synchronous. The lambda returns a completed task to fit
            // Button's Func<Task> action.
            diagnosticsButton = Button("诊断日志", "Diagnostics", () => { Diagnostics.Open(); return Task.CompletedTask; },
                false, "\uE9D9");
            diagnosticsButton.Background = Brushes.Transparent;
            diagnosticsButton.BorderThickness = new Thickness(0);
            diagnosticsButton.FontSize = 12;
            diagnosticsButton.MinHeight = 32;
            DockPanel.SetDock(diagnosticsButton, Dock.Right); footer.Children.Add(diagnosticsButton);
            footerStatus.Foreground = UiTheme.Muted;
            footerStatus.FontSize = 12; footerStatus.VerticalAlignment = VerticalAlignment.Center;
            AutomationProperties.SetAutomationId(footerStatus, "AppVersion");
            footer.Children.Add(footerStatus);
            var footerBorder = new Border { Child = footer, Background = UiTheme.Canvas, BorderBrush = UiTheme.Line, BorderThickness = new Thickness(0, 1, 0, 0) };
            DockPanel.SetDock(footerBorder, Dock.Bottom); outer.Children.Add(footerBorder);
            selectionBar.Background = Brushes.White;
            selectionBar.BorderBrush = UiTheme.Line;
            selectionBar.BorderThickness = new Thickness(0, 1, 0, 0);
            selectionBar.Visibility = Visibility.Collapsed;
            AutomationProperties.SetAutomationId(selectionBar, "SelectionActions");
            DockPanel.SetDock(selectionBar, Dock.Bottom); outer.Children.Add(selectionBar);
            steps.Margin = new Thickness(28, 18, 28, 18);
            // One equal-width column per step label; UpdateSteps places its three cells in them by
            // index.
            for (int i = 0; i < 3; i++) steps.ColumnDefinitions.Add(new ColumnDefinition {
                Width = new GridLength(1, GridUnitType.Star)
            });
            var stepsBorder = new Border { Child = steps, Background = UiTheme.Canvas, BorderBrush = UiTheme.Line, BorderThickness = new Thickness(0, 0, 0, 1) };
            DockPanel.SetDock(stepsBorder, Dock.Top); outer.Children.Add(stepsBorder);
            body.Margin = new Thickness(40, 28, 40, 32);
            body.MaxWidth = 820;
            scroller.Content = body;
            scroller.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            scroller.HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
            AutomationProperties.SetAutomationId(scroller, "ContentScroll");
            outer.Children.Add(scroller); Content = outer;
            // Below 760 pixels of window width, the body's side margins shrink from 40 to 24.
            SizeChanged += (_, _) => body.Margin = new Thickness(ActualWidth < 760 ? 24 : 40, 28, ActualWidth < 760 ? 24 : 40, 32);
            // Detection and catalogue loading start only once the window is shown, so the progress
            // screen is visible while they run.
            Loaded += async (_, _) => await InitialiseAsync();
            // OnClosing can cancel a close that happens during a busy operation.
            Closing += OnClosing;
            // The timers stop before the HTTP client is disposed, so no refresh tick runs
            // afterwards.
            Closed += (_, _) => { refresh.Stop(); recommend.Stop(); http.Dispose(); };
            // Stopping first makes the debounce fire once per burst of edits.
            recommend.Tick += (_, _) => {
                recommend.Stop();
                UpdateRecommendation();
            };
            // Drive rescans happen only on the Prepare page and only while idle.
            // RefreshTargetsAsync also ignores a tick while a scan is in progress.
            refresh.Tick += async (_, _) => {
                if (!busy && navigation.Current == WorkflowPage.Prepare) await RefreshTargetsAsync();
            };
            refresh.Start();
        }

        /// <summary>
        /// Returns the string that matches the current language flag. Every visible string in the
        /// window goes through it, so switching language needs a rebuild.
        /// </summary>
        private string T(string chinese, string english) => zh ? chinese : english;
        /// <summary>
        /// Rebuilds the step strip from WorkflowNavigation.ActiveStep. Steps before the active
        /// index are drawn as done, the active one in the accent colour and later ones muted.
        /// Example: active 1 shows a tick for the first step, a filled "02" for the second and a
        /// muted "03" for the third.
        /// </summary>
        private void UpdateSteps() {
            steps.Children.Clear();
            int active = navigation.ActiveStep(busy, writing, operationStage);
            if (backButton != null) {
                // The back button is disabled during any operation and on pages with no history.
                // Its tooltip and automation name are refreshed here so a language change reaches
                // them.
                backButton.IsEnabled = !busy && navigation.CanGoBack;
                backButton.ToolTip = T("返回", "Back");
                AutomationProperties.SetName(backButton, T("返回", "Back"));
            }
            string[] labels = { T("选择镜像", "Choose image"), T("制作 U 盘", "Create USB"), T("写入并校验", "Write & verify") };
            for (int i = 0; i < labels.Length; i++) {
	                Brush colour = i < active ? UiTheme.Success : i == active ? accent : UiTheme.Muted;
                var cell = new Grid { Margin = new Thickness(0, 0, i == labels.Length - 1 ? 0 : 12, 0) };
                cell.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(34) });
                cell.ColumnDefinitions.Add(new ColumnDefinition {
                    Width = new GridLength(1, GridUnitType.Star)
                });
                // Completed steps show a tick icon. The others show a two-digit number, such as
                // "01" for the first step.
                UIElement glyph = i < active ? UiTheme.Icon("\uE73E", 12, UiTheme.Success)
                    : new TextBlock {
                        Text = (i + 1).ToString("00"),
                        FontSize = 11,
                        FontWeight = FontWeights.SemiBold,
                        Foreground = i == active ? Brushes.White : colour,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center
                    };
	                cell.Children.Add(new Border {
                    Width = 26,
                    Height = 26,
                    CornerRadius = new CornerRadius(13),
                    Background = i == active ? accent
                        : (i < active ? UiTheme.Colour("#E4F4EF") : Brushes.White),
                    BorderBrush = i == active ? accent : UiTheme.Line,
                    BorderThickness = new Thickness(1),
                    HorizontalAlignment = HorizontalAlignment.Left,
                    VerticalAlignment = VerticalAlignment.Center,
                    Child = glyph
                });
                var stepLabel = new TextBlock {
                    Text = labels[i],
                    Foreground = colour,
                    FontSize = 13,
                    FontWeight = i == active ? FontWeights.SemiBold : FontWeights.Normal,
                    TextWrapping = TextWrapping.Wrap,
                    VerticalAlignment = VerticalAlignment.Center
                };
                Grid.SetColumn(stepLabel, 1);
                cell.Children.Add(stepLabel);
                Grid.SetColumn(cell, i);
                steps.Children.Add(cell);
            }
            // The fixed footer text is reapplied on every step update.
            footerStatus.Text = "0.8.1  ·  Windows x64";
        }

        /// <summary>
        /// Standard wrapping text block with a 12-pixel bottom margin and a line height of 1.5
        /// times the font size. For example, size 14 gives a 21-pixel line height. Callers often
        /// override the margin.
        /// </summary>
        private TextBlock Text(string text, double size = 14, Brush colour = null) => new TextBlock {
	            Text = text,
	            FontSize = size,
	            TextWrapping = TextWrapping.Wrap,
	            Foreground = colour ?? UiTheme.Ink,
	            Margin = new Thickness(0, 0, 0, 12),
	            LineHeight = size * 1.5
	        };

        /// <summary>
        /// Adds a 24-point semibold title to body. It also adds a muted detail paragraph when
        /// detail is non-empty; detail is expected to be already translated.
        /// </summary>
        private void Heading(string chinese, string english, string detail = null) {
            var title = Text(T(chinese, english), 24);
            title.FontWeight = FontWeights.SemiBold; title.Margin = new Thickness(0, 0, 0, 8);
            body.Children.Add(title);
            if (!string.IsNullOrEmpty(detail)) body.Children.Add(Text(detail, 14, UiTheme.Muted));
        }

        /// <summary>
        /// Builds a button whose content is a two-column grid: an optional icon-font glyph, then a
        /// wrapping label. The click handler runs the async action. The primary flag switches to
        /// accent background with white text.
        /// </summary>
        private Button Button(string chinese, string english, Func<Task> action, bool primary = false,
            string glyph = null) {
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition {
                Width = GridLength.Auto
            });
            grid.ColumnDefinitions.Add(new ColumnDefinition {
                Width = new GridLength(1, GridUnitType.Star)
            });
            if (glyph != null) grid.Children.Add(new TextBlock {
                Text = glyph,
                FontFamily = new FontFamily("Segoe MDL2 Assets"),
                Margin = new Thickness(0, 0, 8, 0),
                VerticalAlignment = VerticalAlignment.Center
            });
            var label = new TextBlock {
                Text = T(chinese, english), TextWrapping = TextWrapping.Wrap,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(label, 1);
            grid.Children.Add(label);
	            var button = new Button {
                Content = grid,
	                Padding = new Thickness(18, 12, 18, 12),
	                Margin = new Thickness(0, 4, 10, 4),
	                MinHeight = 44,
	                MaxWidth = 300,
	                Background = primary ? accent : Brushes.White,
	                Foreground = primary ? Brushes.White : UiTheme.Ink,
	                BorderBrush = primary ? accent : UiTheme.Line,
	                BorderThickness = new Thickness(1),
	                Cursor = Cursors.Hand
	            };
            AutomationProperties.SetName(button, T(chinese, english));
            // Icon-only layout is chosen by matching the English label. Only "Back" and "Refresh"
            // with a glyph become 44×44 icons, keeping the text as a tooltip and automation name.
            if (english == "Back" || english == "Refresh") { if (glyph != null) {
                    button.Content = UiTheme.Icon(glyph, 17, UiTheme.Ink); button.Width = 44; button.Height = 44; button.Padding = new Thickness(0); button.ToolTip = T(chinese, english); } }
	            // This async lambda is an async void handler. Any exception from the action is
	            // caught here and shown through ShowError instead of reaching the dispatcher.
	            button.Click += async (_, _) => { try { await action(); } catch (Exception error) { ShowError(error); } };
            return button;
        }

        /// <summary>
        /// Adds a wrapping row of buttons to the body with an 18-pixel top gap. The bottom bar uses
        /// SelectionActions instead.
        /// </summary>
        private void Actions(params Button[] buttons) {
            var row = new WrapPanel { Margin = new Thickness(0, 18, 0, 0) };
            foreach (var button in buttons) row.Children.Add(button);
            body.Children.Add(row);
        }

        /// <summary>
        /// Keeps the current page and the back history. Render, UpdateSteps, GoBackAsync and the
        /// refresh timer consult it.
        /// </summary>
        private readonly WorkflowNavigation navigation = new WorkflowNavigation();

        /// <summary>
        /// Changes page only when idle. It clears the notice so messages do not follow the user,
        /// then renders and scrolls to the top. It returns a completed task so it can be used
        /// directly as a button action.
        /// </summary>
        private Task Navigate(WorkflowPage destination) {
            if (busy) return Task.CompletedTask;
            navigation.Show(destination);
            notice = null;
            Render();
            scroller.ScrollToTop();
            return Task.CompletedTask;
        }

        /// <summary>
        /// Goes back one page when idle and history allows it. Returning to Prepare triggers a
        /// fresh drive scan, because drives may have changed while another page was shown.
        /// </summary>
        private async Task GoBackAsync() {
            if (busy || !navigation.CanGoBack) return;
	            // Leaving the Done page forgets the written drive, so the user must pick a target
	            // again before writing another copy.
	            if (navigation.Current == WorkflowPage.Done) selectedTarget = null;
            navigation.Back();
            notice = null;
            Render(); scroller.ScrollToTop();
            if (navigation.Current == WorkflowPage.Prepare) await RefreshTargetsAsync();
        }

        /// <summary>
        /// Decimal size text. Under 10^6 bytes it shows whole KB, under 10^9 bytes one-decimal MB,
        /// otherwise two-decimal GB. Examples: 12,345 bytes gives "12 KB", 1,500,000 gives "1.5
        /// MB", and 4,700,000,000 gives "4.70 GB".
        /// </summary>
        private static string Size(long bytes) => bytes < 1000000000
            ? (bytes < 1000000 ? (bytes / 1000.0).ToString("0") + " KB"
                : (bytes / 1000000.0).ToString("0.0") + " MB")
            : (bytes / 1000000000.0).ToString("0.00") + " GB";

        /// <summary>
        /// Turns a SelectionFlow reason key into user text in the current language. Any key not
        /// listed, including "unknown", falls to the default text that asks for a full processor
        /// model.
        /// </summary>
        private string Reason(string reason) {
            switch (reason) {
            case "exact-device": return T("已匹配此设备的专用镜像。",
                "Matched the dedicated image for this device.");
            case "confirm-device": return T("此设备与目录规则部分匹配。请在全部版本中核对完整型号后选择。",
                "This device has a provisional catalogue match. Check the exact model in All images before choosing.");
            case "confirm-amd-model": return T("可根据 AMD 显卡推荐版本，具体兼容性需通过 U 盘试用确认。",
                "An image can be suggested for AMD graphics; check compatibility by trying it from USB.");
            case "confirm-processor": return T("还需确认完整的处理器型号。请从型号建议中选择，或核对官方指南后手动选择版本。",
                "Confirm the full processor model. Choose a model suggestion, or check the official guide before selecting an image manually.");
            case "amd-graphics": return T("此版本面向受支持的 AMD 显卡。建议先通过 U 盘试用并确认兼容性。",
                "For supported AMD graphics. Try TorriVel from USB to check compatibility first.");
            case "nvidia": return T("NVIDIA 显卡暂不受支持。若这台电脑可关闭独显并仅使用集显，可在硬件信息中选择“集成显卡”获取推荐；否则不建议安装 TorriVel。仍可手动选择其他设备的镜像或使用本地文件。",
                "NVIDIA graphics are not supported. If this PC can disable the discrete GPU and use integrated graphics alone, select Integrated graphics in the hardware questions for a recommendation. Otherwise, TorriVel is not recommended for this PC. You can still choose an image for another device or use a local file.");
            case "try-amd": return T("建议先用 AMD Graphics 版本制作 U 盘试用。确认显示、网络等正常后再安装到硬盘。此推荐不代表所有 AMD 显卡均受支持。",
                "Try AMD Graphics from USB first. Check the display, network and other hardware before installing to an internal drive. Not every AMD GPU is supported.");
            case "try-intel-unknown": return T("根据处理器推荐此 Intel 版本，适用于使用处理器内置 Intel 集显的电脑。可先制作 U 盘试用；AMD 独显应使用 AMD Graphics 版本，NVIDIA 暂不受支持。",
                "Based on the processor, try this Intel variant if the PC uses its Intel integrated graphics. You can create a USB drive to try it. AMD discrete graphics needs the AMD Graphics variant; NVIDIA is not supported.");
            case "try-amd-unknown": return T("根据 Ryzen 处理器，建议先试用 AMD Graphics 版本，前提是电脑使用 AMD 集显或独显。可直接制作 U 盘；并非所有 Ryzen 处理器都内置显卡，NVIDIA 暂不受支持。",
                "Based on the Ryzen processor, try AMD Graphics if the PC uses AMD integrated or discrete graphics. You can create the USB drive now. Not every Ryzen processor has integrated graphics, and NVIDIA is not supported.");
            case "try-integrated-only": return T("此推荐仅适用于关闭 NVIDIA 独显、仅使用集显的配置。Imager 不会自动关闭独显。可先制作 U 盘，在电脑固件中切换为仅使用集显后再启动试用；无法切换的设备不建议安装。",
                "This recommendation requires NVIDIA to be disabled and integrated graphics used alone. Imager does not disable the GPU. Create a USB drive, switch to integrated-only graphics in the PC firmware, then try booting from USB. Installation is not recommended if the PC cannot make that switch.");
            case "legacy-intel": return T("此处理器对应的 Intel Legacy 版本已停止支持。",
                "The Intel Legacy edition for this processor is no longer supported.");
            case "confirm-intel-graphics": return T("如果目标电脑使用此处理器的 Intel 集成显卡，可选择此版本。请先确认目标设备的显卡。",
                "This image is a candidate if the target PC uses this processor's Intel integrated graphics. Confirm the target device's graphics first.");
            case "confirm-amd-graphics": return T("已识别 Ryzen 处理器。如果目标电脑使用受支持的 AMD Radeon 显卡，可选择此版本。请先确认显卡，Ryzen 处理器并不一定内置显卡。",
                "Ryzen processor recognised. This image is a candidate if the target PC uses supported AMD Radeon graphics. Confirm the graphics first; not every Ryzen processor has integrated graphics.");
            case "discrete-graphics-required": return T("这款处理器没有集成显卡。请确认独立显卡：受支持的 AMD Radeon 可使用 AMD Graphics 版本，NVIDIA 暂不支持。",
                "This processor has no integrated graphics. Confirm the discrete GPU: supported AMD Radeon graphics can use AMD Graphics; NVIDIA is not supported.");
            case "hybrid-graphics": return T("请确认目标电脑能否仅使用受支持的集成显卡输出。推荐结果仅供参考，确认显卡前不会自动选择。",
                "Check whether the target PC can use supported integrated graphics alone. Recommendations remain provisional until the active GPU is confirmed.");
            case "check-graphics": return T("处理器与所选显卡信息需要进一步确认。请核对目标电脑实际用于显示输出的显卡，或查看官方兼容性指南。",
                "Please check the graphics actually driving the target PC's display, or consult the official compatibility guide.");
            case "arm-device": return T("这是 ARM 设备，不能使用 TorriVel for PC 的 x86 镜像。请在全部版本中查找完全匹配的设备型号。",
                "This is an ARM device and cannot use an x86 TorriVel for PC image. Look for the exact supported device in All images.");
            case "image-unavailable": return T("当前镜像目录没有此硬件对应的可用镜像，请查看全部版本。",
                "The current catalogue has no available image for this hardware. Check All images.");
            // These two reason keys share one message.
            case "modern-intel":
            case "efficient-intel": return T("已根据处理器及显卡匹配版本。建议先通过 U 盘试用。", "Matched by processor and graphics. Try TorriVel from USB first.");
            default: return T("暂未识别此型号。请输入完整处理器型号，例如 i5-8250U、N100 或 Ryzen 5 5600G，也可以在全部版本中选择目标设备。",
                    "Processor not recognised yet. Enter a full model, such as i5-8250U, N100 or Ryzen 5 5600G, or select the target device in All images.");
            }
        }

        /// <summary>
        /// Detects hardware and loads the catalogue behind the startup progress screen. It is used
        /// at window load and by the Retry buttons. Catalogue failure or cancellation becomes a
        /// notice; detection failure or timeout becomes detectionWarning, and the user can still
        /// browse manually.
        /// </summary>
        private async Task InitialiseAsync() {
            notice = null;
            detectionWarning = null;
            // This sets busy directly instead of using RunOperation. The "startup" stage selects
            // the "Checking this PC" heading in ProgressScreen.
            busy = true; operationStage = "startup"; language.IsEnabled = false;
            ProgressScreen(T("正在检测电脑并载入镜像…", "Checking this PC and loading images…"));
            CancellationTokenSource cancel = new CancellationTokenSource();
            try {
            // Publishing the source in operation lets the Cancel button and OnClosing cancel
            // startup too.
            operation = cancel;
            try {
                    // The probe runs on the thread pool alongside the catalogue load. The
                    // 10-second deadline starts before the catalogue load, so the budget covers
                    // both. A slow catalogue load therefore leaves the probe less time to finish.
                    Task<DeviceProfile> probe = Task.Run(HardwareProbe.Read);
                    Task probeDeadline = Task.Delay(10000, cancel.Token);
                    catalogue = await SignedCatalogue.LoadAsync(
                        Path.Combine(RuntimePaths.Directory, "configuration"),
                        Path.Combine(Diagnostics.DataDirectory, "catalogue", "latest.json"),
                        http, Diagnostics.Error, cancel.Token);
                    // This only checks whether the probe beat the deadline. Cancelling the token
                    // also completes the deadline task, and the next line turns that into
                    // OperationCanceledException.
                    Task completed = await Task.WhenAny(probe, probeDeadline);
                    cancel.Token.ThrowIfCancellationRequested();
                    if (completed == probe) {
                        // Awaiting the finished probe rethrows its exception. The profile then
                        // stays at its default and a warning is shown.
                        try { profile = await probe; }
                        catch (Exception error) {
                            detectionWarning = T("电脑检测未完成，你仍可手动选择镜像。", "Detection was incomplete. You can still choose an image.");
                            Diagnostics.Error("detection", error);
                        }
                    } else {
                        detectionWarning = T("电脑检测超时，你仍可手动选择镜像。", "Detection timed out. You can still choose an image.");
                        // After a timeout, the probe keeps running unobserved. Its result is
                        // discarded, and only a later failure is logged.
                        probe.ContinueWith(task => { if (task.Exception != null) Diagnostics.Error("detection", task.Exception); }, TaskScheduler.Default);
                    }
                } catch (OperationCanceledException) { notice = T("已取消。", "Cancelled."); }
                catch (Exception error) { Diagnostics.Error("startup-catalogue", error); notice = T("镜像目录暂时不可用。你可以重试或使用本地镜像。", "The image catalogue is unavailable. Retry or use a local image."); }
                finally {
                    // Always runs, even after an error: clears busy and the operation source,
                    // clears the taskbar progress and renders the resulting page. If the user
                    // asked to close meanwhile, the close now goes through OnClosing.
                    busy = false; operation = null; language.IsEnabled = true;
                    TaskbarItemInfo.ProgressState = System.Windows.Shell.TaskbarItemProgressState.None;
                    Render();
                    if (closeAfterCancel) { allowClose = true; Close(); }
                }
            } finally { cancel?.Dispose(); }
        }

        /// <summary>
        /// Rebuilds the body for the current page. It does nothing while busy, so the progress
        /// screen is never replaced mid-operation; RunOperation and InitialiseAsync call it again
        /// when they finish.
        /// </summary>
        private void Render() {
            if (busy) return;
            // The debounce is stopped and every page-specific control reference is nulled before
            // rebuilding. Late handlers then see null instead of editing detached controls.
            UpdateSteps(); recommend.Stop(); recommendationResult = null; imageList = null; selectImageButton = null; createUsbButton = null; catalogueSearch = null; catalogueEmptyActions = null; catalogueDetails = null;
            selectionBar.Child = null; selectionBar.Visibility = Visibility.Collapsed;
            targetSection = null; refreshTargetsButton = null;
	            body.Children.Clear();
	            // The notice goes above the page. It uses the warning style unless noticeIsSuccess
	            // was set after the text.
	            if (notice != null) body.Children.Add(Message(notice, !noticeIsSuccess));
	            // Any page the switch does not list, including Home, renders the home view.
	            switch (navigation.Current) {
            case WorkflowPage.Catalogue: CatalogueView(); break;
            case WorkflowPage.Questions: QuestionsView(); break;
            case WorkflowPage.DeviceType: DeviceTypeView(); break;
            case WorkflowPage.Prepare: PrepareView(); break;
            case WorkflowPage.Done: DoneView(); break;
            default: HomeView(); break;
            }
        }

        /// <summary>
        /// Home page with four entry paths: recommend for this PC, choose for another device,
        /// browse the catalogue, or use a local file. It also shows the detection warning, the
        /// compact enterprise offer and a retry button when the catalogue failed to load.
        /// </summary>
        private void HomeView() {
            Heading("选择你的 TorriVel", "Choose your TorriVel");
            string deviceName = (profile.Manufacturer + " " + profile.Model).Trim();
            if (detectionWarning != null) body.Children.Add(Message(detectionWarning, true));
            // Only non-empty parts are joined. For example, an empty make and model with a known
            // CPU shows just the CPU. If all parts are empty, the generic prompt is shown instead.
            string hardwareSummary = string.Join(" · ", new[] { deviceName, profile.Cpu }
                .Where(value => value.Length > 0));
            HomeRow("为本机选择版本", "Choose for this PC",
                hardwareSummary.Length > 0 ? hardwareSummary : T("确认硬件信息后推荐", "Get a recommendation for your hardware"),
                "\uE7F4", "ChooseThisDevice", () => StartQuestions(false));
            HomeRow("为其他设备选择版本", "Choose for another device",
                T("电脑、专用设备或开发板", "PC, dedicated device or board"), "\uE8FD",
                "ChooseOtherDevice", () => Navigate(WorkflowPage.DeviceType));
            HomeRow("浏览全部版本", "Browse all images",
                "TorriVel for PC / You / SBC", "\uE80A", "BrowseImages",
                () => BrowseProduct("pc"));
            HomeRow("使用本地镜像", "Use a local image", T("TorriVel 或其他系统镜像", "TorriVel or another OS image"), "\uE8B7", "HomeLocalImage", ChooseLocalAsync);
            EnterpriseOffer(compact: true);
            // Shown only when the catalogue is null; it reruns the whole startup, including
            // detection.
            if (catalogue == null) Actions(Button("重试", "Retry", InitialiseAsync, glyph: "\uE72C"));
        }

        /// <summary>
        /// Catalogue browser: product radio buttons, a search box, the filtered image list, release
        /// details for the highlighted image and recovery actions. The bottom bar holds "Use an
        /// image file" and "Select image"; the latter is enabled only while a real image row is
        /// selected.
        /// </summary>
        private void CatalogueView() {
            Heading("选择 TorriVel 镜像", "Choose a TorriVel image",
                T("为本机或其他设备下载。请根据目标设备选择型号。", "Download for this PC or another device. Select the model of the target device."));
            var products = new WrapPanel { Margin = new Thickness(0, 2, 0, 2) };
            // One radio button per product. The captured loop variable item gives each Checked
            // handler its own product value.
            foreach (string item in new[] { "pc", "you", "sbc" }) {
                string name = "TorriVel for " + (item == "pc" ? "PC" : item == "you" ? "You" : "SBC");
                var button = new RadioButton {
                    Content = name,
                    GroupName = "product",
                    IsChecked = product == item,
                    Margin = new Thickness(2),
                    MinHeight = 40
                };
                AutomationProperties.SetAutomationId(button, "ImageProduct-" + item);
                // Switching product clears the search. ClearImageSearch then refills the list for
                // the new product.
                button.Checked += (_, _) => { product = item; ClearImageSearch(); };
                products.Children.Add(button);
            }
            body.Children.Add(new Border {
                Child = products,
                Background = UiTheme.Canvas,
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(2),
                Margin = new Thickness(0, 10, 0, 20)
            });
            SectionLabel(T("搜索型号或版本", "SEARCH MODEL OR VERSION"));
            var search = new TextBox {
                Text = query,
                Padding = new Thickness(10, 8, 10, 8),
                Margin = new Thickness(0, 0, 0, 14)
            };
            catalogueSearch = search;
            // Every keystroke stores the query and refills the list immediately; there is no
            // debounce here.
            search.TextChanged += (_, _) => { query = search.Text; FillImages(); };
            body.Children.Add(search);
            AutomationProperties.SetAutomationId(search, "ImageSearch");
            AutomationProperties.SetName(search, T("搜索型号或版本", "Search model or version"));
            imageList = new ListBox {
                MinHeight = 140,
                MaxHeight = 286,
                HorizontalContentAlignment = HorizontalAlignment.Stretch
            };
            AutomationProperties.SetAutomationId(imageList, "ImageList");
            ScrollViewer.SetHorizontalScrollBarVisibility(imageList, ScrollBarVisibility.Disabled);
            // Double-clicking a row selects its image directly. The placeholder row carries no
            // ImageVariant tag, so it is ignored.
            imageList.MouseDoubleClick += async (_, _) => {
                if (imageList.SelectedItem is ListBoxItem item && item.Tag is ImageVariant image)
                    await SelectImage(image);
            };
            // Uses the list's current selection at click time. A click with no real image selected
            // does nothing.
            selectImageButton = Button("选择镜像", "Select image",
                () => imageList?.SelectedItem is ListBoxItem item && item.Tag is ImageVariant image ? SelectImage(image) : Task.CompletedTask,
                true, "\uE896");
            AutomationProperties.SetAutomationId(selectImageButton, "SelectCatalogueImage");
            // Remembers the highlighted image id, enables the select button to match, and replaces
            // the details panel with that image's release information.
            imageList.SelectionChanged += (_, _) => {
                catalogueImageId = (imageList?.SelectedItem as ListBoxItem)?.Tag is ImageVariant image ? image.Id : null;
                if (selectImageButton != null) selectImageButton.IsEnabled = catalogueImageId != null;
                catalogueDetails?.Children.Clear();
                if ((imageList?.SelectedItem as ListBoxItem)?.Tag is ImageVariant selected)
                    catalogueDetails?.Children.Add(ReleaseInformation(selected));
            };
            body.Children.Add(imageList);
            catalogueDetails = new StackPanel();
            body.Children.Add(catalogueDetails);
            catalogueEmptyActions = new StackPanel();
            body.Children.Add(catalogueEmptyActions);
            // The first fill happens after catalogueDetails and catalogueEmptyActions exist, so a
            // restored selection can show its details and CatalogueRecovery can add its actions.
            FillImages();
            var local = Button("使用镜像文件", "Use an image file", ChooseLocalAsync, false, "\uE8B7");
            AutomationProperties.SetAutomationId(local, "CatalogueLocalImage");
            SelectionActions(local, selectImageButton);
            Actions(Button("根据 CPU 推荐", "Choose by processor", () => StartQuestions(true), false, "\uE9CE"));
        }

        /// <summary>
        /// Refills the list from the catalogue for the current product and query, then updates the
        /// select button and the empty-state actions. It does nothing when the catalogue page is
        /// not shown.
        /// </summary>
        private void FillImages() {
            if (imageList == null) return;
            // The highlighted id is captured before the list is cleared. Clearing can raise
            // SelectionChanged, whose handler would reset catalogueImageId to null.
            string selectedId = catalogueImageId;
            imageList.Items.Clear();
            if (selectImageButton != null) selectImageButton.IsEnabled = false;
            // Keeps non-retired images of the current product whose "Label Board Version" text
            // contains the trimmed query, ignoring case. An empty query matches everything, and a
            // query of "  v2 " is matched as "v2".
            foreach (var image in (catalogue?.Images ?? Array.Empty<ImageVariant>()).Where(x =>
                x.Product == product && !x.Retired && (x.Label + " " + x.Board + " " + x.Version)
                .IndexOf(query.Trim(), StringComparison.OrdinalIgnoreCase) >= 0)) {
                var item = new ListBoxItem {
                    Content = ImageSummary(image, true),
                    Tag = image,
                    IsSelected = selectedId == image.Id
                };
                AutomationProperties.SetName(item, image.Label + " " + image.Version);
                imageList.Items.Add(item);
            }
            // A disabled row with no tag stands in for an empty result. Code that tests for real
            // rows checks for an ImageVariant tag.
            if (imageList.Items.Count == 0) imageList.Items.Add(new ListBoxItem {
                Content = T("没有匹配的镜像", "No matching images"),
                IsEnabled = false
            });
            if (selectImageButton != null)
                selectImageButton.IsEnabled = imageList.SelectedItem is ListBoxItem item && item.Tag is ImageVariant;
            CatalogueRecovery();
        }

        /// <summary>
        /// Prepares the questions page. For another device the answers start empty and "unknown";
        /// for this PC they are seeded from the detected CPU and SelectionFlow's default graphics
        /// guess.
        /// </summary>
        private Task StartQuestions(bool other) {
            choosingOther = other;
            cpuAnswer = other ? "" : profile.Cpu;
            graphicsAnswer = other ? "unknown" : SelectionFlow.DefaultGraphics(profile);
            return Navigate(WorkflowPage.Questions);
        }

        /// <summary>
        /// Clears the shown result and rebuilds the bottom actions with no decision, which gives
        /// the fallback buttons. It then restarts the 300 ms debounce, so the real recommendation
        /// appears once edits pause.
        /// </summary>
        private void QueueRecommendation() { recommend.Stop(); recommendationResult?.Children.Clear(); QuestionActions(null); recommend.Start(); }

        /// <summary>
        /// Computes the current SelectionFlow and shows it in recommendationResult: recognised
        /// processor, suggested image with release details, and reason text. It also rebuilds the
        /// bottom actions and records each new recommended image to telemetry once.
        /// </summary>
        private void UpdateRecommendation() {
	            // Checked because the debounce can fire after leaving the page or after an
	            // operation started, when recommendationResult has already been nulled.
	            if (busy || navigation.Current != WorkflowPage.Questions || recommendationResult == null)
                return;
            StackPanel panel = recommendationResult;
            panel.Children.Clear();
            var decision = CurrentSelection();
            QuestionActions(decision);
            if (catalogue == null) {
                panel.Children.Add(Text(T("镜像目录暂时不可用。", "The image catalogue is unavailable."), 14, Brushes.Firebrick));
                return;
            }
            // With no CPU text, "unknown" graphics and no match of any kind, a waiting message is
            // shown instead of the default "not recognised" reason.
            if (string.IsNullOrWhiteSpace(cpuAnswer) && graphicsAnswer == "unknown"
                && decision.Reason == "unknown" && decision.Match.Image == null && decision.Match.Candidate == null) {
                panel.Children.Add(Message(T("等待目标设备的硬件信息", "Waiting for the target device's hardware details")));
                return;
            }
            Recommendation match = decision.Match;
            // A confirmed image wins. Otherwise a provisional candidate is shown so the user can
            // see what a manual check would point to.
            ImageVariant suggested = decision.Image ?? match.Candidate;
            if (!string.IsNullOrEmpty(match.Processor)) panel.Children.Add(Text(T("已识别：", "Recognised: ") + match.Processor, 14, accent));
            if (suggested == null) {
                panel.Children.Add(Text(T("推荐结果", "Recommendation"), 16, accent));
            }
            else {
                // Heading choice: candidate only gives "check manually"; an image that needs a USB
                // trial gives the trial wording; any other image gives the plain recommended
                // heading.
                panel.Children.Add(Text(decision.Image == null ? T("需手动核对设备", "Check the device manually")
                    : decision.NeedsTrial ? T("推荐版本 · 建议先试用", "Recommended image · try from USB first")
                    : T("推荐版本", "Recommended image"), 14, accent));
                var label = Text(suggested.Label, 20);
                label.FontWeight = FontWeights.SemiBold;
                AutomationProperties.SetAutomationId(label, "RecommendedImage");
                panel.Children.Add(label);
                panel.Children.Add(ReleaseInformation(suggested));
            }
            var reason = Text(Reason(decision.Reason), 14, Brushes.DimGray);
            AutomationProperties.SetAutomationId(reason, "RecommendationReason");
	            panel.Children.Add(reason);
            // The telemetry call is not awaited, so the UI never waits on it. Because of the id
            // check, the same recommendation computed again is not recorded twice.
            if (decision.Image != null && trackedRecommendation != decision.Image.Id) {
                trackedRecommendation = decision.Image.Id;
                _ = Telemetry.RecordAsync("recommendation_shown", null, null, decision.Image.Id, catalogue.CatalogueVersion);
            }
        }
        /// <summary>
        /// Opens the compatibility guide for the current language in the default browser through
        /// the shell.
        /// </summary>
        private Task OpenVariantGuide() {
            Process.Start(new ProcessStartInfo(zh ? "https://help.example/zh/installation-guides/pc-variant/" : "https://help.example/en/installation-guides/pc-variant/") { UseShellExecute = true });
            return Task.CompletedTask;
        }

        /// <summary>
        /// Hardware questions page: a processor picker with suggestions, an expandable lookup help,
        /// four graphics choices and the recommendation panel. Every answer change goes through
        /// QueueRecommendation.
        /// </summary>
        private void QuestionsView() {
            Heading(choosingOther ? "为其他设备选择版本" : "为本机选择版本", choosingOther ? "Choose for another device" : "Choose for this PC");
            string processorLabel = T("目标设备的处理器型号", "Target device's processor model");
            Divider();
            SectionLabel(processorLabel);
            // Typing updates cpuAnswer and queues a debounced recommendation.
            var processor = new ProcessorPicker(cpuAnswer, processorLabel, zh) {
                TextChanged = value => { cpuAnswer = value; QueueRecommendation(); }
            };
            // Only scrolls of the outer scroller itself close the picker's suggestions. Scroll
            // events that bubble up from inner lists are ignored by the OriginalSource check.
            ScrollChangedEventHandler hideSuggestions = (_, e) => {
                if (e.OriginalSource == scroller
                    && (e.VerticalChange != 0 || e.HorizontalChange != 0))
                    processor.DismissSuggestions();
            };
            scroller.ScrollChanged += hideSuggestions;
            // The scroller outlives every page. Without this unsubscribe, each render of this page
            // would leave another handler attached to a discarded picker.
            processor.Unloaded += (_, _) => scroller.ScrollChanged -= hideSuggestions;
            body.Children.Add(processor);
            body.Children.Add(HardwareHelp());
            SectionLabel(T("连接显示器的显卡", "Graphics connected to the display"));
            var graphics = new WrapPanel { Margin = new Thickness(2) };
            AutomationProperties.SetAutomationId(graphics, "GraphicsChoice");
            // Each value is stored as graphicsAnswer. The captured loop variable gives every
            // Checked handler its own value.
            foreach (string value in new[] { "integrated", "amd", "nvidia", "unknown" }) {
                string caption = value == "unknown" ? T("不确定", "Not sure") : value == "integrated" ? T("集显", "Integrated")
                    : value == "amd" ? T("AMD 独显", "AMD discrete") : T("NVIDIA 独显", "NVIDIA discrete");
                // FindResource throws if no "GraphicsSegment" style can be found from this window.
                var option = new RadioButton {
                    GroupName = "graphics", IsChecked = graphicsAnswer == value, Content = caption,
                    MinHeight = 40, MinWidth = 108, Margin = new Thickness(2),
                    Style = (Style)FindResource("GraphicsSegment")
                };
                AutomationProperties.SetName(option, caption);
                AutomationProperties.SetAutomationId(option, "Graphics-" + value);
                option.Checked += (_, _) => { graphicsAnswer = value; QueueRecommendation(); };
                graphics.Children.Add(option);
            }
            body.Children.Add(new Border { Child = graphics,
                Background = UiTheme.Canvas, CornerRadius = new CornerRadius(8),
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(0, 0, 0, 20) });
            Divider();
            recommendationResult = new StackPanel();
            body.Children.Add(recommendationResult);
            // Runs once right away, so the page opens with a result and bottom actions instead of
            // waiting for the debounce.
            UpdateRecommendation();
            Actions(Button("官方兼容性指南", "Compatibility guide", OpenVariantGuide, false, "\uE774"));
        }

        /// <summary>
        /// The user's folder when set, otherwise an "images" folder under the data directory.
        /// Downloads, partial-size checks, cache lookups and cache clearing all use this one value.
        /// </summary>
        private string ImageDirectory => downloadDirectory
            ?? Path.Combine(Diagnostics.DataDirectory, "images");

        /// <summary>
        /// Selects a catalogue image and moves to Prepare. It points localPath at any cached copy,
        /// clears the old target and then rescans drives. trialReason is kept only when the
        /// recommendation needs a USB trial first.
        /// </summary>
        private async Task SelectImage(ImageVariant image, string trialReason = null) {
	            if (busy) return;
            selectedImage = image; selectedTrialReason = trialReason;
            // Looks for an already downloaded copy in the current image folder, so Prepare can
            // show it as ready.
            localPath = ImageDownload.CachedCandidate(ImageDirectory, image); localImage = false;
            selectedTarget = null;
            await Navigate(WorkflowPage.Prepare);
            await RefreshTargetsAsync();
        }

        /// <summary>
        /// Prepare page: summary of the selected image, download or file status, write size,
        /// local-file actions, download-folder controls, source warnings, the target drive picker
        /// and the bottom Create or Save actions.
        /// </summary>
        private void PrepareView() {
            // Without a selected image, the home content is drawn instead, although navigation
            // still reports Prepare.
            if (selectedImage == null) { HomeView(); return; }
            Heading("制作 U 盘", "Create your USB drive");
            body.Children.Add(SelectedImageSummary(selectedImage));
            if (!localImage) body.Children.Add(ReleaseInformation(selectedImage));
            if (!localImage && selectedTrialReason != null) body.Children.Add(Message(Reason(selectedTrialReason), true, "TrialCompatibilityNotice"));
            // The file must still exist now. A cached or local path that has since been removed
            // counts as not ready.
            bool localReady = localPath != null && File.Exists(localPath);
            // Partial download bytes are checked only for catalogue images that are not already
            // complete.
            long partial = localImage || localReady ? 0 : ImageDownload.PartialBytes(ImageDirectory, selectedImage);
            // Status text. For a catalogue image with 1,200,000,000 of 2,000,000,000 bytes
            // downloaded it reads "Downloaded 1.20 GB / 2.00 GB · ready to resume". When the two
            // numbers are equal it reads "verification pending" instead.
            string sourceText = localImage
                ? (localReady ? T("本地文件 · 已检查", "Local file · inspected")
                    : T("文件不存在 · 请重新选择", "File missing · choose it again"))
                : (localReady ? T("已下载 · 写入前自动校验", "Downloaded · verified again before writing")
                    : partial > 0 ? T("已下载 ", "Downloaded ") + Size(partial) + " / " + Size(selectedImage.CompressedSize)
                        + (partial == selectedImage.CompressedSize ? T(" · 待校验", " · verification pending") : T(" · 可继续下载", " · ready to resume"))
                    : T("需要下载 · ", "Download required · ") + Size(selectedImage.CompressedSize));
    // The success colour is used only for an existing local file that passed inspection. Catalogue
    // downloads stay muted because they are checked again before writing.
    var source = Text(sourceText, 13,
                localReady && localImage ? UiTheme.Success : UiTheme.Muted);
            source.Margin = new Thickness(0, 10, 0, 8);
            AutomationProperties.SetAutomationId(source, "ImageSourceStatus");
            body.Children.Add(source);
            if (localPath != null) {
                var path = Text(localPath, 12, UiTheme.Muted);
                AutomationProperties.SetAutomationId(path, "SelectedImagePath");
                body.Children.Add(path);
            }
            // Drives are compared against the expanded size, not the download size.
            DetailRow(T("写入大小", "Write size"), Size(selectedImage.ExpandedSize));
            var useLocal = Button(localReady ? "更换镜像文件" : "选择镜像文件",
                localReady ? "Change image file" : "Choose an image file", ChooseLocalAsync, false, "\uE8B7");
            AutomationProperties.SetAutomationId(useLocal, "ChooseLocalImage");
            // "Show in folder" appears only when there is a file on disk to reveal.
            if (localReady) Actions(useLocal, Button("打开所在文件夹", "Show in folder",
                RevealImage, false, "\uE8B7"));
            else Actions(useLocal);
            // Folder and cache controls apply only to catalogue downloads.
            if (!localImage) DownloadControls();
            // Local files get an unverified-origin warning. Device and board images get an
            // exact-model warning instead.
            if (localImage) body.Children.Add(Message(T("来源未经官方目录验证。支持可直接写盘的系统镜像，包括混合 ISO；不支持普通 Windows 安装 ISO。请确认发行方支持直接写盘。",
                "Origin not verified against the official catalogue. Use a raw disk image or hybrid ISO designed for direct writing. Standard Windows installation ISOs are not supported."), true));
            else if (selectedImage.Product == "you" || selectedImage.Product == "sbc")
                body.Children.Add(Message(T("请确认镜像与目标设备型号完全一致。", "Check that the image matches the exact target device."), true));
            Divider();
            TargetPicker();
            PrepareActions();
        }

        /// <summary>
        /// Lets the user pick an image file, then inspects it through the helper as a cancellable
        /// "inspect" operation. On success the selection becomes that local file on the Prepare
        /// page, followed by a drive rescan.
        /// </summary>
        private async Task ChooseLocalAsync() {
            if (busy) return;
            // Only the listed extensions are offered. CheckFileExists makes the dialog reject
            // paths that do not exist.
            var dialog = new OpenFileDialog { Title = T("选择系统镜像文件", "Select an OS image file"),
                Filter = T("系统镜像", "OS images") + "|*.bin;*.img;*.iso;*.zip;*.xz;*.gz", CheckFileExists = true };
            if (localPath != null && Directory.Exists(Path.GetDirectoryName(localPath)))
                dialog.InitialDirectory = Path.GetDirectoryName(localPath);
            if (dialog.ShowDialog(this) != true) return;
            // The file name is passed as the progress label, because selectedImage still refers to
            // the previous choice while inspecting.
            await RunOperation("inspect", T("正在检查本地镜像", "Checking local image"), async token => {
                ImageVariant image = await helper.InspectAsync(dialog.FileName, token);
                token.ThrowIfCancellationRequested();
                // State changes only after inspection succeeds and cancellation was not requested,
                // so a failed or cancelled inspection keeps the previous selection.
                selectedImage = image; selectedTrialReason = null; localPath = dialog.FileName;
                localImage = true; selectedTarget = null;
                // Show is used instead of Navigate because Navigate does nothing while busy.
                // RunOperation's closing Render then draws Prepare.
                navigation.Show(WorkflowPage.Prepare);
            }, Path.GetFileName(dialog.FileName));
            // The rescan is skipped when the window is closing after a cancel.
            if (!closeAfterCancel && navigation.Current == WorkflowPage.Prepare) await RefreshTargetsAsync();
        }
        /// <summary>
        /// Asks Explorer to open the folder with the image highlighted. The path is quoted by
        /// HelperClient.Quote so spaces stay part of the argument.
        /// </summary>
        private Task RevealImage() { if (localPath != null) Process.Start(new ProcessStartInfo("explorer.exe", "/select," + HelperClient.Quote(localPath)) { UseShellExecute = true }); return Task.CompletedTask; }

        /// <summary>
        /// Clears the target, then goes back; on the Done page, GoBackAsync also clears it itself.
        /// </summary>
        private async Task WriteAnotherAsync() { selectedTarget = null; await GoBackAsync(); }
        /// <summary>
        /// Create is enabled only when idle, with an image selected, a local file still present,
        /// and a selected target in the last scan at least as large as the expanded image.
        /// </summary>
        private bool CanCreateUsb => !busy && selectedImage != null
            && (!localImage || (localPath != null && File.Exists(localPath)))
            && targets.Any(x => x.Id == selectedTarget && x.Capacity >= selectedImage.ExpandedSize);

        /// <summary>
        /// Adds a container for the drive section and fills it. Later rescans refill only this
        /// container, not the whole page.
        /// </summary>
        private void TargetPicker() {
            targetSection = new StackPanel();
            body.Children.Add(targetSection);
            UpdateTargetPicker();
        }

        /// <summary>
        /// Rebuilds the drive section from targets: erase warning, failure line, selectable list,
        /// empty-state help, Refresh button and tool shortcuts. Keyboard focus is kept inside the
        /// section if it was there.
        /// </summary>
        private void UpdateTargetPicker() {
            if (targetSection == null || busy || navigation.Current != WorkflowPage.Prepare) return;
            // Clearing the children drops focus, so whether focus was inside is recorded first and
            // restored at the end.
            bool keyboardFocused = targetSection.IsKeyboardFocusWithin;
            targetSection.Children.Clear();
            var heading = Text(T("目标 U 盘", "TARGET USB DRIVE"), 11, UiTheme.Muted);
            heading.FontWeight = FontWeights.SemiBold;
            targetSection.Children.Add(heading);
            targetSection.Children.Add(Message(T("所选 U 盘中的所有数据都将被清除。", "All data on the selected USB drive will be erased."), true));
            if (targetScanFailed) targetSection.Children.Add(Text(T("U 盘检测失败，请查看诊断日志后重试。", "Drive detection failed. Open Diagnostics and try again."), 14, Brushes.Firebrick));
            // With no drives the list collapses to zero height, and the empty-state panel below
            // takes its place.
            var list = new ListBox {
                MinHeight = targets.Length == 0 ? 0 : 96,
                MaxHeight = 260,
                HorizontalContentAlignment = HorizontalAlignment.Stretch
            };
            AutomationProperties.SetAutomationId(list, "UsbTargets");
            ScrollViewer.SetHorizontalScrollBarVisibility(list, ScrollBarVisibility.Disabled);
            foreach (var drive in targets) {
                // Drives smaller than the expanded image stay listed but disabled, with a "too
                // small" line. For example, a 4,000,000,000-byte drive against an image that
                // expands to 8,000,000,000 bytes cannot be selected.
                bool fits = selectedImage != null && drive.Capacity >= selectedImage.ExpandedSize;
                var item = new StackPanel();
                var title = Text(drive.Name, 15);
                title.FontWeight = FontWeights.SemiBold;
                title.Margin = new Thickness(0, 0, 0, 4);
                item.Children.Add(title);
                var details = Text(T("磁盘 ", "Disk ") + drive.DiskNumber + "  ·  " + Size(drive.Capacity) + "  ·  " + drive.BusType.ToUpperInvariant(), 12, UiTheme.Muted);
                details.Margin = new Thickness(0);
                item.Children.Add(details);
                if (!fits) item.Children.Add(Text(T("容量不足，至少需要 ", "Too small; requires at least ") + Size(selectedImage?.ExpandedSize ?? 0L), 13, Brushes.Firebrick));
                // The row's tag holds the drive Id, which SelectionChanged copies into
                // selectedTarget. Only a drive that fits can come back pre-selected.
                var row = new ListBoxItem {
                    Content = LeadingIcon("\uE88E", item, UiTheme.Muted),
                    Tag = drive.Id, IsEnabled = fits,
                    IsSelected = fits && drive.Id == selectedTarget
                };
                AutomationProperties.SetName(row, drive.ToString());
                list.Items.Add(row);
            }
            // Picking a row updates the target and the Create button. Deselecting sets
            // selectedTarget to null.
            list.SelectionChanged += (_, _) => {
                selectedTarget = (list.SelectedItem as ListBoxItem)?.Tag as string;
                UpdatePrepareActions();
            };
            targetSection.Children.Add(list);
            // Before the first scan finishes the text says it is still looking; afterwards it says
            // no drive was found.
            if (targets.Length == 0) {
                var empty = new StackPanel { Margin = new Thickness(0, 12, 0, 12) };
                empty.Children.Add(Text(!targetScanCompleted ? T("正在检测 U 盘…", "Looking for USB drives…")
                    : T("未发现可用的 U 盘", "No eligible USB drive found"), 17));
                empty.Children.Add(Text(T("请直连电脑的 USB 接口。若 Windows“磁盘管理”也无法发现设备，请检查连接线或供电。", "Connect directly to a USB port on the PC. If Windows Disk Management cannot see the drive either, check its cable or power supply."), 13, UiTheme.Muted));
                targetSection.Children.Add(LeadingIcon("\uE88E", empty, UiTheme.Muted, large: true));
            }
            refreshTargetsButton = Button("刷新", "Refresh", RefreshTargetsAsync, false, "\uE72C");
            refreshTargetsButton.IsEnabled = !scanning;
            AutomationProperties.SetAutomationId(refreshTargetsButton, "RefreshTargets");
            var actions = new WrapPanel { Margin = new Thickness(0, 18, 0, 0) };
            actions.Children.Add(refreshTargetsButton);
            targetSection.Children.Add(actions);
            // Disk Management and Device Manager shortcuts appear only when no drive is listed.
            if (targets.Length == 0) {
                var tools = new WrapPanel();
                tools.Children.Add(Button("磁盘管理", "Disk Management", () => OpenWindowsTool("diskmgmt.msc"), false, "\uE7F1"));
                tools.Children.Add(Button("设备管理器", "Device Manager", () => OpenWindowsTool("devmgmt.msc"), false, "\uE713"));
                targetSection.Children.Add(tools);
            }
            // Focus goes back to the selected row, or to Refresh when nothing is selected.
            if (keyboardFocused) {
                if (list.SelectedItem is ListBoxItem selected) selected.Focus();
                else refreshTargetsButton.Focus();
            }
            UpdatePrepareActions();
        }

        /// <summary>
        /// Lists USB targets through the helper and updates targets and the selection. It rebuilds
        /// the picker only when the list actually changed, so the 3-second timer does not reset
        /// scroll or focus on every tick. Failures are logged and shown as a failed scan.
        /// </summary>
        private async Task RefreshTargetsAsync() {
            if (busy || scanning) return;
            scanning = true; bool changed = false;
            if (refreshTargetsButton != null) refreshTargetsButton.IsEnabled = false;
            try {
                // CancellationToken.None is used because this scan is not tied to an operation and
                // cannot be cancelled from the progress screen.
                var found = (await helper.ListTargetsAsync(CancellationToken.None)).OrderBy(x => x.DiskNumber).ToArray();
                // The selection is kept only if some found drive has the same Id and still fits
                // the selected image. With no selected image it is always cleared.
                if (found.All(x => x.Id != selectedTarget || selectedImage == null || x.Capacity < selectedImage.ExpandedSize))
                    selectedTarget = null;
                // The list counts as changed on the first scan, after a failed scan, or when the
                // ordered Id, name, capacity and bus type of any drive differ.
                changed = !targetScanCompleted || targetScanFailed
                    || !found.Select(x => x.Id + x.Name + x.Capacity + x.BusType)
                        .SequenceEqual(targets.Select(x => x.Id + x.Name + x.Capacity + x.BusType));
                targetScanFailed = false;
                targets = found;
            } catch (Exception error) {
                // After a failure, a rebuild is needed unless the failure state is already shown
                // with an empty list.
                changed = !targetScanCompleted || !targetScanFailed || targets.Length != 0;
                targets = Array.Empty<TargetDevice>(); selectedTarget = null;
                targetScanFailed = true;
                Diagnostics.Error("target-scan", error);
            }
            finally {
                // Always runs: ends the scan, marks that a scan has finished, and refreshes Create
                // and Refresh. When the list did not change, the existing rows stay as they are.
                scanning = false;
                targetScanCompleted = true;
                if (changed) UpdateTargetPicker();
                UpdatePrepareActions();
                // Refresh is enabled again only when no operation started during the scan.
                if (refreshTargetsButton != null) refreshTargetsButton.IsEnabled = !busy;
            }
        }

        /// <summary>
        /// Downloads the image if needed, confirms the target still exists and fits, asks for an
        /// explicit erase confirmation, then writes and verifies through the helper. On success it
        /// ends on the Done page. Image and target are captured first, so later UI changes cannot
        /// redirect a running write.
        /// </summary>
        private async Task CreateUsbAsync() {
            if (busy || selectedImage == null) return;
            var image = selectedImage;
            string targetId = selectedTarget;
            // Checked before starting so a missing or too-small target gives a notice instead of a
            // progress screen.
            if (!targets.Any(x => x.Id == targetId && x.Capacity >= image.ExpandedSize)) {
                notice = T("请选择容量足够的 U 盘。", "Select a USB drive with enough space.");
                Render();
                return;
            }
            // Keeps the system from sleeping until the matching call in the finally.
            SetThreadExecutionState(0x80000001);
            // writing is reset only after RunOperation returns. RunOperation's catch and telemetry
            // read it to word the cancellation and to choose between a flash result and a download
            // result.
            try {
                await RunOperation("create", T("正在准备镜像", "Preparing image"), async token => {
                    if (!localImage) {
                        // The "download" stage makes a failure or cancel here count as a download
                        // outcome in RunOperation's telemetry. Switching to "confirm" afterwards
                        // stops late download progress from drawing over the screen.
                        operationStage = "download";
                        localPath = await ImageDownload.DownloadAsync(image, ImageDirectory, http, OperationProgress(token, download: true), token);
                        operationStage = "confirm";
                        // The success record is awaited, so this step waits until it is written
                        // before the target check.
                        await Telemetry.RecordAsync("download_result", "success", "download", image.Id, catalogue?.CatalogueVersion);
                    }
                    token.ThrowIfCancellationRequested();
                    operationStage = "confirm";
                    // The drives are listed again with the operation token, because the chosen
                    // drive may have been removed or swapped during a long download.
                    TargetDevice[] currentTargets = await helper.ListTargetsAsync(token);
                    TargetDevice current = currentTargets.FirstOrDefault(x => x.Id == targetId && x.Capacity >= image.ExpandedSize);
                    if (current == null) throw new ImageOperationException("target_not_eligible", "The target disconnected, changed or is too small.");
                    if (localPath == null || !File.Exists(localPath)) throw new FileNotFoundException("The selected image was moved or deleted.");
                    // Default answer is No. Declining returns normally with stage "confirm" and
                    // writing still false, so RunOperation records no telemetry and the downloaded
                    // file stays.
                    if (MessageBox.Show(this, T("此操作将清除此设备上的全部数据：\n\n", "This will erase all data on:\n\n") + current + "\n\n" + Path.GetFileName(localPath) + "\n\n" + T("是否继续？", "Continue?"),
                        T("确认清除 U 盘", "Confirm USB erase"), MessageBoxButton.YesNo, MessageBoxImage.Exclamation, MessageBoxResult.No) != MessageBoxResult.Yes) { notice = T("未开始写入 U 盘，镜像文件已保留。", "Writing has not started. The image file has been kept."); return; }
                    token.ThrowIfCancellationRequested();
                    // From here, cancellation and failures are reported as write outcomes. The
                    // progress screen is rebuilt with the writing heading and keep-connected note.
                    writing = true; operationStage = "write";
                    ProgressScreen(T("正在准备写入", "Preparing to write"));
                    await helper.FlashAsync(image, localPath, current, OperationProgress(token), token);
                    // Show is used instead of Navigate because busy is still set; RunOperation's
                    // Render then draws Done.
                    navigation.Show(WorkflowPage.Done);
                });
            } finally { writing = false; SetThreadExecutionState(0x80000000); }
        }

        /// <summary>
        /// Replaces the body with a progress view: artwork, a heading chosen from the stage, the
        /// image label, a status line, percentage, progress bar, transferred amount and a Cancel
        /// button. The bar starts indeterminate until UpdateProgress reports a known total.
        /// </summary>
        private void ProgressScreen(string title, string imageLabel = null) {
            UpdateSteps();
            selectionBar.Child = null; selectionBar.Visibility = Visibility.Collapsed;
            body.Children.Clear();
	            scroller.ScrollToTop();
	            if (brandImage != null) body.Children.Add(new Image {
	                Source = brandImage,
	                Width = 64,
	                Height = 64,
	                HorizontalAlignment = HorizontalAlignment.Left,
	                Margin = new Thickness(0, 12, 0, 24)
	            });
	            // Startup and inspection have their own headings. Other stages are worded as
	            // preparing or writing, depending on writing.
	            if (operationStage == "startup")
	                Heading("正在检测电脑", "Checking this PC");
	            else if (operationStage == "inspect")
	                Heading("正在检查镜像", "Checking your image");
	            else
	                Heading(writing ? "正在写入 U 盘" : "正在准备镜像", writing ? "Writing your USB drive" : "Preparing your image");
	            // An explicit label, such as a file name during inspection, wins over the selected
	            // image's label.
	            if ((imageLabel ?? selectedImage?.Label) != null)
	                body.Children.Add(Text(imageLabel ?? selectedImage.Label, 14, UiTheme.Muted));
	            Divider();
	            progressLabel = Text(title, 16);
	            body.Children.Add(progressLabel);
	            progressPercent = Text("", 32);
	            progressPercent.FontWeight = FontWeights.SemiBold;
	            body.Children.Add(progressPercent);
	            progressBar = new ProgressBar {
	                Height = 8, IsIndeterminate = true, Maximum = 100, Foreground = accent,
	                Background = UiTheme.Canvas, BorderThickness = new Thickness(0),
	                Margin = new Thickness(0, 4, 0, 14)
	            };
	            body.Children.Add(progressBar);
	            progressAmount = Text("", 14, Brushes.DimGray);
	            body.Children.Add(progressAmount);
	            if (writing) body.Children.Add(Message(T("请保持 U 盘连接。写入后将自动读取并校验。", "Keep the USB drive connected. Read-back verification follows writing.")));
            // The taskbar shows indeterminate activity until the first progress report with a
            // known total.
            TaskbarItemInfo.ProgressState = System.Windows.Shell.TaskbarItemProgressState.Indeterminate;
	            // Cancel only signals the token. The operation ends when the running code sees
	            // cancellation.
	            cancelButton = Button("取消", "Cancel", () => { CancelOperation(); return Task.CompletedTask; },
	                false, "\uE711");
	            Actions(cancelButton);
        }

        /// <summary>
        /// Signals cancellation of the current operation if there is one. It disables Cancel and
        /// changes the status text so a repeat click cannot happen while the work winds down.
        /// </summary>
        private void CancelOperation() {
            operation?.Cancel();
            if (cancelButton != null) cancelButton.IsEnabled = false;
	            if (progressLabel != null) progressLabel.Text = T("正在取消，请稍候…", "Cancelling, please wait…");
        }

        /// <summary>
        /// Wraps progress reports so they reach the UI only while they still belong to the running
        /// operation. Progress&lt;T&gt; posts each report to the context captured here, the UI
        /// thread, so the checks below run on that thread.
        /// </summary>
        private IProgress<TransferProgress> OperationProgress(CancellationToken token, bool download = false) {
            return new Progress<TransferProgress>(next => {
                // Reports from an earlier operation carry a different token and are dropped, as
                // are reports after cancellation or once idle.
                if (operation == null || operation.Token != token) return;
                if (token.IsCancellationRequested || !busy) return;
                // Download progress can be queued by the helper and surface
                // after the helper has safely started writing. Never let that
                // stale UI callback overwrite the active write display.
                if (download && (writing || operationStage == "confirm")) return;
                UpdateProgress(next);
            });
        }

        /// <summary>
        /// Applies one progress report: stage text, determinate or indeterminate bar, percentage,
        /// amounts and taskbar state.
        /// </summary>
        private void UpdateProgress(TransferProgress next) {
            if (!busy || progressBar == null || progressLabel == null || progressAmount == null) return;
            // The stage is stored before the cancellation check, so cancel and error messages
            // describe the last reported phase.
            operationStage = next.Stage;
            if (operation?.IsCancellationRequested == true) return;
	            // Unknown stage names fall through to the download text. While retrying, the
	            // attempt number is shown out of 3.
	            progressLabel.Text = next.Stage == "retrying" ? T("连接中断，正在重试（", "Connection interrupted. Retrying (") + next.Attempt + "/3)"
                : next.Stage == "checksum" ? T("正在校验镜像", "Verifying image")
                : next.Stage == "verifying" ? T("正在读取校验 U 盘", "Verifying the USB drive")
                : next.Stage == "writing" ? T("正在写入 U 盘", "Writing to USB")
                : next.Stage == "preparing" ? T("正在检查镜像及目标设备", "Checking the image and target")
                : next.Stage == "extracting" ? T("正在解压镜像", "Extracting image")
                : T("正在下载镜像", "Downloading image");
	            // Without a known total there is no trustworthy percentage,
	            // so show indeterminate activity instead of leaving 0%.
	            progressBar.IsIndeterminate = next.Total <= 0 || next.Stage == "checksum"
	                || next.Stage == "preparing" || next.Stage == "retrying";
	            // Percentage of the reported total. For example, 512,000,000 of 2,048,000,000
	            // bytes gives 25, shown as "25%" and "512.0 MB / 2.05 GB".
	            progressBar.Value = next.Total == 0 ? 0 : next.Completed * 100.0 / next.Total;
	            if (progressPercent != null) progressPercent.Text = progressBar.IsIndeterminate
	                ? "" : progressBar.Value.ToString("0") + "%";
	            progressAmount.Text = progressBar.IsIndeterminate ? "" : Size(next.Completed) + " / " + Size(next.Total);
            TaskbarItemInfo.ProgressState = progressBar.IsIndeterminate
                ? System.Windows.Shell.TaskbarItemProgressState.Indeterminate
                : System.Windows.Shell.TaskbarItemProgressState.Normal;
            // The taskbar value is clamped to 0..1, so a negative or excessive computed value
            // cannot go out of range.
            TaskbarItemInfo.ProgressValue = Math.Max(0, Math.Min(1, progressBar.Value / 100.0));
        }

        /// <summary>
        /// Runs one cancellable job behind the progress screen. It sets busy and disables the
        /// language combo, turns cancellation into a notice and other exceptions into ShowError,
        /// records telemetry for download or write outcomes, and then restores the idle state and
        /// renders. It does nothing if another operation is running.
        /// </summary>
        private async Task RunOperation(string stage, string title, Func<CancellationToken, Task> action, string imageLabel = null) {
            if (busy) return;
            busy = true; notice = null; language.IsEnabled = false; operationStage = stage;
            // The using block disposes the token source only after the finally has cleared
            // operation, so nothing can cancel a disposed source through that field.
            using (CancellationTokenSource cancellation = new CancellationTokenSource()) {
            operation = cancellation;
            ProgressScreen(title, imageLabel);
            string outcome = "success";
            try { await action(cancellation.Token); }
            catch (OperationCanceledException) {
                outcome = "cancelled";
                // The cancellation text depends on whether writing had begun, the last stage and
                // the image source.
                notice = OperationFeedback.Cancelled(writing, operationStage, localImage, zh);
            }
            catch (Exception error) { outcome = "failure"; ShowError(error); }
            finally {
                // A save-only download always records a download result. A create job records only
                // if it was writing or still in a download phase. So a create that ended in
                // "confirm", for example a declined erase or a vanished target, records nothing.
                if (stage == "download" || stage == "create" && (writing || operationStage == "download" || operationStage == "checksum" || operationStage == "retrying")) await Telemetry.RecordAsync(writing ? "flash_result" : "download_result", outcome, writing ? (operationStage == "verifying" ? "verify" : "write") : "download", selectedImage?.Id, catalogue?.CatalogueVersion);
                operation = null; busy = false; language.IsEnabled = true;
                TaskbarItemInfo.ProgressState = System.Windows.Shell.TaskbarItemProgressState.None;
                Render();
                // This Close is the one OnClosing deferred; allowClose lets it through.
                if (closeAfterCancel) { allowClose = true; Close(); }
            }
            }
        }

        /// <summary>
        /// Logs the error under the current stage, then turns it into a localised notice. It
        /// re-renders only when idle, because during an operation RunOperation's Render shows the
        /// notice afterwards.
        /// </summary>
        private void ShowError(Exception error) {
            Diagnostics.Error(operationStage, error);
            notice = OperationFeedback.Failure(error, operationStage, zh) + "\n" + T("详细信息已记录到诊断日志。", "Details have been recorded in Diagnostics.");
            if (!busy) Render();
	        }

        /// <summary>
        /// While idle, or once closing is allowed, the close proceeds. During an operation the
        /// close is cancelled and the user is asked. On Yes the operation is cancelled, and the
        /// operation's finally closes the window.
        /// </summary>
        private void OnClosing(object sender, ComModel.CancelEventArgs args) {
            if (!busy || allowClose) return;
            args.Cancel = true;
            if (MessageBox.Show(this, T("是否取消当前操作并关闭？", "Cancel the current operation and close?"),
                "TorriVel Imager", MessageBoxButton.YesNo, MessageBoxImage.Question,
                MessageBoxResult.No) != MessageBoxResult.Yes) return;
            closeAfterCancel = true;
            CancelOperation();
        }

        /// <summary>
        /// Completion page with next steps chosen by InstallationKind: PC boot and try-first steps
        /// with a BitLocker warning and videos, device-specific steps, or generic steps for other
        /// images. It ends with write-another and choose-another actions and the full enterprise
        /// offer.
        /// </summary>
        private void DoneView() {
            StatusArtwork("\uE73E", UiTheme.Success);
            Heading("U 盘写入完成", "USB image written", T("写入和读取校验均已通过。", "Writing and read-back verification passed."));
            if (selectedImage != null) body.Children.Add(ImageSummary(selectedImage, true));
            Divider();
            SectionLabel(T("接下来怎么做", "NEXT STEPS"));
            CompletionStep("1", T("安全弹出 U 盘", "Safely eject the USB drive"),
                T("如果 Windows 提示格式化此 U 盘，请取消。然后使用“安全删除硬件”弹出设备。", "Cancel any Windows prompt to format this drive. Use Safely Remove Hardware before disconnecting it."));
            // The kind depends on the image and on whether it was a local file.
            InstallationKind kind = InstallationGuides.Kind(selectedImage, localImage);
            if (kind == InstallationKind.Pc) {
                CompletionStep("2", T("从 U 盘启动目标电脑", "Boot the target PC from USB"),
                    T("插入 U 盘并重启，按设备说明进入启动菜单，常见按键为 F12、F2、Esc 或 Delete。按 TorriVel 安装指南设置 UEFI / Secure Boot，并选择 U 盘启动。", "Insert the drive and restart. Open the boot menu using the manufacturer's key, often F12, F2, Esc or Delete. Follow the TorriVel guide for UEFI / Secure Boot settings and select the USB drive."));
                CompletionStep("3", T("先试用，再安装", "Try TorriVel before installing"),
                    T("先检查 Wi-Fi、声音和触控板等是否正常。需要安装到内置硬盘时，先备份重要数据，再按官方安装指南操作。制作 U 盘并不等于已安装到电脑。", "Check Wi-Fi, sound and the touchpad first. Before installing to the internal disk, back up important data and follow the official guide. Writing this USB has not installed TorriVel on the PC."));
                body.Children.Add(Message(T("更改固件或启动设置前，请保存 Windows BitLocker 恢复密钥；这些更改可能触发恢复验证。", "Save your Windows BitLocker recovery key before changing firmware or boot settings; these changes may trigger recovery."), true));
                HelpLink("TorriVel for PC 安装指南", "TorriVel for PC installation guide", InstallationGuides.PC(zh), "InstallationGuide");
            } else if (kind == InstallationKind.Device) {
                CompletionStep("2", T("按设备专用流程启动或安装", "Follow the device-specific boot or installation steps"),
                    T("专用设备和单板机的启动介质、固件要求各不相同。请核对型号并阅读对应指南，不要直接套用 PC 的 BIOS 设置。", "Dedicated devices and single-board computers have different boot media and firmware requirements. Check the exact model and its guide; PC BIOS instructions may not apply."));
                CompletionStep("3", T("备份后再安装", "Back up before installing"),
                    T("写入校验只确认 U 盘内容与镜像一致，不代表目标设备已完成安装或通过兼容性测试。", "Read-back verification confirms the written image matches. It does not establish device compatibility or complete installation on the target device."));
                HelpLink("设备安装帮助", "Device installation help", InstallationGuides.ForDevice(selectedImage, zh), "InstallationGuide");
            } else {
                CompletionStep("2", T("按系统发行方说明启动", "Follow the operating system publisher's boot guide"),
                    T("将 U 盘接入目标设备，并按该系统的说明选择启动方式。不要将 TorriVel 的 Secure Boot 设置直接用于其他系统。", "Connect the drive to the target device and follow that system's boot instructions. Do not apply TorriVel Secure Boot settings to other operating systems."));
                CompletionStep("3", T("确认兼容性并备份数据", "Check compatibility and back up your data"),
                    T("写入校验通过不代表镜像一定可启动。确认镜像适合目标设备，再按照发行方指南安装；安装可能清除内置硬盘数据。", "Successful verification does not guarantee a bootable image. Check that it suits the target device before installing; installation may erase the internal disk."));
                HelpLink("TorriVel 用户：安装指南", "Installing TorriVel? Read the guide", InstallationGuides.PC(zh), "InstallationGuide");
            }
            // Troubleshooting is linked for PC and device images but not for other systems.
            if (kind != InstallationKind.Other)
                HelpLink("TorriVel 安装问题排查", "TorriVel installation troubleshooting", InstallationGuides.Troubleshooting(zh), "InstallationTroubleshooting");
            if (kind == InstallationKind.Pc) {
                Divider();
                SectionLabel(T("TorriVel for PC 视频教程", "TORRIVEL FOR PC VIDEO TUTORIALS"));
                HelpLink("官方：TorriVel for PC 起步走", "Official: Getting started with TorriVel for PC", InstallationGuides.OfficialVideo(zh), "OfficialVideo");
                HelpLink("社区视频：快速安装教程", "Community video: TorriVel installation walkthrough", InstallationGuides.CommunityVideo(zh), "CommunityVideo");
                body.Children.Add(Text(T("视频界面可能来自旧版；步骤及要求以最新官方文档为准。", "Videos may show older releases. Follow the current official documentation for requirements and steps."), 12, UiTheme.Muted));
            }
            // "Write another USB" keeps the image and goes back to pick a new drive. "Choose
            // another image" returns to Home.
            Actions(Button("制作另一个 U 盘", "Write another USB", WriteAnotherAsync, true, "\uE88E"),
                Button("选择其他镜像", "Choose another image", () => Navigate(WorkflowPage.Home), false, "\uE8B7"));
            EnterpriseOffer(compact: false);
        }

        /// <summary>
        /// Adds a numbered semibold step title followed by its muted detail text.
        /// </summary>
        private void CompletionStep(string number, string title, string detail) {
            var heading = Text(number + ". " + title, 15);
            heading.FontWeight = FontWeights.SemiBold;
            heading.Margin = new Thickness(0, 4, 0, 5);
            body.Children.Add(heading);
            body.Children.Add(Text(detail, 13, UiTheme.Muted));
        }

        /// <summary>
        /// Adds a hyperlink inside a text line. A plain window does not navigate links, so
        /// RequestNavigate opens the URI through the shell and marks the event handled. Launch
        /// failures become an error notice.
        /// </summary>
        private void HelpLink(string chinese, string english, string url, string id) {
            string caption = T(chinese, english);
            var link = new Hyperlink(new Run(caption)) { NavigateUri = new Uri(url), Foreground = UiTheme.Accent };
            AutomationProperties.SetAutomationId(link, id);
            AutomationProperties.SetName(link, caption);
            link.RequestNavigate += (_, args) => {
                args.Handled = true;
                try {
                    Process.Start(new ProcessStartInfo(args.Uri.AbsoluteUri) { UseShellExecute = true });
                } catch (Exception error) { ShowError(error); }
            };
            var line = Text("", 14);
            line.Inlines.Add(link);
            body.Children.Add(line);
        }

		        /// <summary>
		        /// Adds the enterprise trial link, either as one compact line or as a panel with a
		        /// heading, description and dismiss button. It is skipped while a notice is shown,
		        /// after dismissal, or when EnterpriseLinks.Show rules it out for this page and
		        /// image.
		        /// </summary>
		        private void EnterpriseOffer(bool compact) {
	            if (notice != null || enterpriseDismissed || !EnterpriseLinks.Show(navigation.Current, selectedImage, localImage)) return;
	            var container = new StackPanel { Margin = new Thickness(0, compact ? 4 : 24, 0, 8) };
            AutomationProperties.SetAutomationId(container, "EnterpriseOffer");
            if (!compact) {
                var head = new DockPanel();
                // Dismissing collapses this panel in place and sets the flag so later renders skip
                // the offer.
                var close = Button("关闭企业试用介绍", "Dismiss enterprise message",
                    () => { enterpriseDismissed = true; container.Visibility = Visibility.Collapsed; return Task.CompletedTask; }, false, "\uE711");
                close.Content = UiTheme.Icon("\uE711", 14, UiTheme.Muted);
                close.ToolTip = T("关闭企业试用介绍", "Dismiss enterprise message");
                close.Width = 32; close.Height = 32; close.MinHeight = 32; close.Padding = new Thickness(0);
                close.Margin = new Thickness(8, 0, 0, 0);
                AutomationProperties.SetAutomationId(close, "DismissEnterprise");
                DockPanel.SetDock(close, Dock.Right); head.Children.Add(close);
                head.Children.Add(Text(T("为公司或学校部署？", "Deploying for your organisation?"), 16));
                container.Children.Add(head);
                container.Children.Add(Text(T("通过 TorriVel 企业解决方案，集中管理设备、应用和策略。企业镜像由管理平台提供。", "Manage devices, apps and policies centrally with TorriVel Enterprise. Enterprise images are available through Management Cloud."), 13, UiTheme.Muted));
            }
            // Compact mode puts the question text before the link on the same line; full mode uses
            // the separate heading instead.
            var line = Text(compact ? T("为公司或学校部署？  ", "Deploying for your organisation?  ") : "", 13, UiTheme.Muted);
            string trialLabel = T("申请企业免费试用", "Apply for an enterprise trial");
            var trial = new Hyperlink(new Run(trialLabel)) {
                NavigateUri = new Uri(EnterpriseLinks.Trial(zh)),
                Foreground = UiTheme.Accent
            };
            AutomationProperties.SetAutomationId(trial, "EnterpriseTrial");
            AutomationProperties.SetName(trial, trialLabel);
            // Opens the trial address again from EnterpriseLinks rather than from the event, so
            // the current language decides the page.
            trial.RequestNavigate += (_, args) => {
                args.Handled = true;
                try {
                    Process.Start(new ProcessStartInfo(EnterpriseLinks.Trial(zh))
                    { UseShellExecute = true });
                } catch (Exception error) { ShowError(error); }
            };
            line.Inlines.Add(trial);
            container.Children.Add(line);
            body.Children.Add(container);
        }

        /// <summary>
        /// Asks what kind of device the image is for. A PC leads to the hardware questions for
        /// another device; the other types open the catalogue filtered to their product.
        /// </summary>
        private void DeviceTypeView() {
            Heading("目标设备是什么类型？", "What is the target device?");
            Divider();
            var x86 = Choice("普通电脑", "PC or laptop", "Intel / AMD 台式机、笔记本或迷你电脑",
                "Intel / AMD desktop, laptop or mini PC", "\uE7F4", () => StartQuestions(true));
            AutomationProperties.SetAutomationId(x86, "TargetTypePc");
            body.Children.Add(x86);
            body.Children.Add(Choice("专用设备", "Dedicated device", "Surface 等，需选择完全匹配的型号",
                "Surface and other device-specific images", "\uE70A", () => BrowseProduct("you")));
            body.Children.Add(Choice("单板电脑", "Single-board computer", "树莓派、Orange Pi、ROCK 等",
                "Raspberry Pi, Orange Pi, ROCK and more", "\uE950", () => BrowseProduct("sbc")));
            // Not sure resets to the PC product and an empty search, but keeps any remembered
            // catalogue selection.
            Actions(Button("不确定，查看全部版本", "Not sure, browse all images", () => { product = "pc"; query = ""; return Navigate(WorkflowPage.Catalogue); }, false, "\uE80A"));
        }

        /// <summary>
        /// Opens the catalogue for one product with an empty search and no highlighted image.
        /// </summary>
        private Task BrowseProduct(string kind) { product = kind; query = ""; catalogueImageId = null; return Navigate(WorkflowPage.Catalogue); }

        /// <summary>
        /// Collapsible help on finding the CPU name and graphics type.
        /// </summary>
        private Expander HardwareHelp() {
            var content = new StackPanel { Margin = new Thickness(0, 10, 0, 8) };
            content.Children.Add(Text(T("在目标电脑上打开“任务管理器 → 性能”，查看 CPU 名称。显卡只需选择类型，无需填写型号。也可在“设备管理器 → 显示适配器”查看显卡品牌。", "On the target PC, open Task Manager > Performance for the CPU name. Choose only the graphics type; no GPU model is required. Device Manager > Display adapters also shows the graphics brand."), 13, UiTheme.Muted));
            content.Children.Add(Text(T("若同时有集显和独显，请选择计划运行 TorriVel 时使用的类型；不知道就选“不确定”。仅选择“集成显卡”不会自动关闭独显。", "With integrated and discrete graphics, choose the type you intend to use for TorriVel, or Not sure. Choosing Integrated graphics does not disable a discrete GPU."), 13, UiTheme.Muted));
            // The tool buttons open programs on this PC, so they are offered only when the
            // questions are about this PC.
            if (!choosingOther) {
                var tools = new WrapPanel();
                tools.Children.Add(Button("任务管理器", "Task Manager", () => OpenWindowsTool("Taskmgr.exe"), false, "\uE9D9"));
                tools.Children.Add(Button("设备管理器", "Device Manager", () => OpenWindowsTool("devmgmt.msc"), false, "\uE713"));
                content.Children.Add(tools);
            }
            var expander = new Expander { Header = T("在哪里查看硬件型号？", "Where can I find the hardware models?"),
                Content = content, Margin = new Thickness(0, 0, 0, 18) };
            AutomationProperties.SetAutomationId(expander, "HardwareLookupHelp");
            return expander;
        }

        /// <summary>
        /// Accepts only three system tool names and starts them from the Windows system folder. Any
        /// other name throws, which Button's handler shows as an error notice.
        /// </summary>
        private Task OpenWindowsTool(string name) {
            if (!new[] { "Taskmgr.exe", "devmgmt.msc", "diskmgmt.msc" }.Contains(name))
                throw new InvalidOperationException("Unknown system tool.");
            Process.Start(new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), name))
            { UseShellExecute = true });
            return Task.CompletedTask;
        }

        /// <summary>
        /// Settings file holding the chosen download folder path.
        /// </summary>
        private string DownloadSettingPath => Path.Combine(Diagnostics.DataDirectory, "download-directory.txt");
        /// <summary>
        /// Restores the saved download folder if the file exists and the path passes validation.
        /// Any failure is logged and the default folder is kept.
        /// </summary>
        private void LoadDownloadDirectory() {
            try {
                if (!File.Exists(DownloadSettingPath)) return;
                string saved = File.ReadAllText(DownloadSettingPath).Trim();
                ValidateDownloadLocation(saved);
                downloadDirectory = saved;
            } catch (Exception error) { Diagnostics.Error("download-location", error); }
        }
        /// <summary>
        /// Rejects paths over 220 characters and paths starting with a double backslash. It then
        /// applies ImageCache's own folder check and requires the root drive to be ready and fixed.
        /// For example, a folder on a removable drive is rejected.
        /// </summary>
        private static void ValidateDownloadLocation(string path) {
            if (path.Length > 220 || path.StartsWith(@"\\", StringComparison.Ordinal))
                throw new IOException("Choose a local folder on a fixed drive.");
            ImageCache.ValidateDirectory(path);
            var drive = new DriveInfo(Path.GetPathRoot(path));
            if (!drive.IsReady || drive.DriveType != DriveType.Fixed)
                throw new IOException("Choose an available local fixed drive.");
        }
        /// <summary>
        /// Collapsible download settings: the current image folder, a button to change it and a
        /// button to clear other cached images.
        /// </summary>
        private void DownloadControls() {
            var list = new StackPanel { Margin = new Thickness(0, 10, 0, 8) };
            list.Children.Add(Text(ImageDirectory, 12, UiTheme.Muted));
            var actions = new WrapPanel();
            var choose = Button("更改下载位置", "Change download folder", ChooseDownloadDirectory, false, "\uE8B7");
            AutomationProperties.SetAutomationId(choose, "ChangeDownloadDirectory");
            actions.Children.Add(choose);
            var clear = Button("清理其他缓存镜像", "Clear other cached images", ClearOtherImages, false, "\uE74D");
            AutomationProperties.SetAutomationId(clear, "ClearOtherImages");
            actions.Children.Add(clear);
            list.Children.Add(actions);
            var panel = new Expander { Header = T("下载位置与缓存", "Download folder and cache"), Content = list,
                Margin = new Thickness(0, 12, 0, 18) };
            AutomationProperties.SetAutomationId(panel, "DownloadStorage");
            body.Children.Add(panel);
        }
        /// <summary>
        /// Lets the user pick a folder and stores images in a fixed-name subfolder inside it.
        /// Before saving, it validates the folder and checks that it can be written. The page is
        /// re-rendered afterwards with a success or failure notice.
        /// </summary>
        private Task ChooseDownloadDirectory() {
            if (busy) return Task.CompletedTask;
            using (var dialog = new System.Windows.Forms.FolderBrowserDialog {
                Description = T("选择下载位置（不会移动或清理原目录）", "Choose a download location (existing files stay in place)"),
                SelectedPath = Directory.Exists(ImageDirectory)
                    ? ImageDirectory : Environment.GetFolderPath(Environment.SpecialFolder.Personal),
                ShowNewFolderButton = true
            }) {
                // The WinForms dialog is owned by this WPF window through its handle, so it stays
                // modal to it.
                IntPtr owner = new WindowInteropHelper(this).Handle;
                if (dialog.ShowDialog(new NativeWindowOwner(owner))
                    != System.Windows.Forms.DialogResult.OK) return Task.CompletedTask;
                try {
                    // The fixed subfolder name is appended unless the chosen folder already has
                    // it, ignoring case and a trailing separator. Picking that subfolder again
                    // therefore does not nest it twice.
                    string root = string.Equals(Path.GetFileName(dialog.SelectedPath.TrimEnd(Path.DirectorySeparatorChar)), "TorriVel Imager Downloads", StringComparison.OrdinalIgnoreCase)
                        ? dialog.SelectedPath : Path.Combine(dialog.SelectedPath, "TorriVel Imager Downloads");
                    ValidateDownloadLocation(root);
                    Directory.CreateDirectory(root);
                    // Creating and immediately deleting a uniquely named file proves the folder
                    // accepts writes before the setting is saved.
                    string probe = Path.Combine(root, ".write-test-" + Guid.NewGuid().ToString("N"));
                    using (new FileStream(probe, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1, FileOptions.DeleteOnClose)) { }
                    Directory.CreateDirectory(Diagnostics.DataDirectory);
                    // The setting is saved only after every check passes. Files in the old folder
                    // are left where they are.
                    File.WriteAllText(DownloadSettingPath, root);
                    downloadDirectory = root;
                    // Looks for a cached copy of the current catalogue image in the new folder,
                    // and forgets the target so it is chosen again.
                    if (!localImage && selectedImage != null)
                        localPath = ImageDownload.CachedCandidate(ImageDirectory, selectedImage);
                    selectedTarget = null;
                    notice = T("下载位置已更改，原目录中的文件保持不变。请重新选择目标 U 盘。",
                        "Download folder changed. Existing files stayed in their original folder. Select the target USB drive again.");
                } catch (Exception error) {
                    Diagnostics.Error("download-location", error);
                    notice = T("无法使用该文件夹。请选择可写的本地固定磁盘目录，且不要使用链接或网络路径。",
                        "This folder cannot be used. Choose a writable local fixed-drive folder, not a link or network path.");
                }
                Render();
                return Task.CompletedTask;
            }
        }

        /// <summary>
        /// Deletes cached images in the image folder other than the current selection, after a
        /// confirmation listing them. It needs the catalogue and a catalogue image, and reports how
        /// many files were removed.
        /// </summary>
        private Task ClearOtherImages() {
            if (busy || catalogue == null || localImage) return Task.CompletedTask;
            // The current image's cache path is passed so ImageCache.OtherFiles excludes it.
            string current = selectedImage == null ? null : ImageDownload.CachePath(ImageDirectory, selectedImage);
            CachedImageFile[] files = ImageCache.OtherFiles(ImageDirectory, catalogue.Images, current);
            if (files.Length == 0) {
                notice = T("没有可清理的其他缓存镜像。当前镜像和非缓存文件不会删除。",
                    "No other cached images to clear. The current image and unrelated files are kept.");
                Render(); return Task.CompletedTask;
            }
            // At most eight names are listed, plus a count of the rest. For example, 11 files show
            // eight names and "And 3 more files".
            string names = string.Join("\n", files.Take(8).Select(file => Path.GetFileName(file.Path)));
            if (files.Length > 8) names += T("\n以及其他 ", "\nAnd ") + (files.Length - 8) + T(" 个文件", " more files");
            string message = T("将删除以下缓存文件（", "Delete these cached files (") + files.Length + ", " + Size(files.Sum(file => file.Bytes)) + "):\n\n"
                + ImageDirectory + "\n\n" + names + "\n\n"
                + T("当前选择的镜像会保留。是否继续？", "The currently selected image will be kept. Continue?");
            if (MessageBox.Show(this, message, T("清理缓存", "Clear cache"),
                MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
                return Task.CompletedTask;
            // The notice uses the count ImageCache.Remove returns, which can differ from the
            // number listed.
            int removed = ImageCache.Remove(ImageDirectory, files);
            notice = T("已清理 ", "Cleared ") + removed + T(" 个缓存文件。", " cached files.");
            Render();
            return Task.CompletedTask;
        }

	        /// <summary>
	        /// Thin horizontal rule with space above and below.
	        /// </summary>
	        private void Divider() => body.Children.Add(new Border { Height = 1, Background = UiTheme.Line, Margin = new Thickness(0, 14, 0, 18) });
	        /// <summary>
	        /// Small semibold label for a section, muted unless a colour is given.
	        /// </summary>
	        private void SectionLabel(string title, Brush colour = null) {
            var label = Text(title, 11, colour ?? UiTheme.Muted);
            label.FontWeight = FontWeights.SemiBold; label.Margin = new Thickness(0, 0, 0, 10); body.Children.Add(label);
        }
	        /// <summary>
	        /// Two-column grid with a rounded icon box on the left and the content on the right.
	        /// The large variant widens the column from 54 to 80 and the icon from 21 to 30.
	        /// </summary>
	        private static Grid LeadingIcon(string glyph, UIElement content, Brush colour, bool large = false) {
	            var grid = new Grid { ColumnDefinitions = {
	                new ColumnDefinition { Width = new GridLength(large ? 80 : 54) },
	                new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }
	            }};
	            grid.Children.Add(new Border { Width = large ? 64 : 40, Height = large ? 64 : 40,
	                    Background = UiTheme.Canvas, CornerRadius = new CornerRadius(8), HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center,
	                    Child = UiTheme.Icon(glyph, large ? 30 : 21, colour) });
	            Grid.SetColumn(content, 1);
	            grid.Children.Add(content);
	            return grid;
	        }

        /// <summary>
        /// Title, metadata line and product icon for an image. The icon and its colour depend on
        /// the product value.
        /// </summary>
        private FrameworkElement ImageSummary(ImageVariant image, bool compact = false) {
            var panel = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            var title = Text(image.Label, compact ? 15 : 21);
            title.FontWeight = FontWeights.SemiBold; title.Margin = new Thickness(0, 0, 0, 4);
            panel.Children.Add(title);
            // The "local-image" id gets a "Local image" label and no version, architecture or
            // release date.
            string meta = image.Id == "local-image" ? T("本地镜像", "Local image")
                : image.Version + "  ·  " + image.Architecture;
            if (image.Id != "local-image") meta += "  ·  "
                + ReleaseDetails.Date(image, zh);
            meta += "  ·  " + Size(image.CompressedSize);
            var details = Text(meta, 12, UiTheme.Muted);
            details.Margin = new Thickness(0);
            panel.Children.Add(details);
            var icon = image.Product == "sbc" ? "\uE950" : image.Product == "you" ? "\uE70A" : "\uE7F4";
            var grid = LeadingIcon(icon, panel,
                image.Product == "you" ? UiTheme.Success : image.Product == "sbc" ? UiTheme.Warning : accent,
                large: !compact);
            grid.Margin = new Thickness(0, compact ? 0 : 4, 0, compact ? 0 : 18);
            return grid;
        }

        /// <summary>
        /// Highlighted card for the selected image. A catalogue image shows the version as the
        /// title and its label below; a local image shows its label as the title.
        /// </summary>
        private FrameworkElement SelectedImageSummary(ImageVariant image) {
            var panel = new StackPanel();
            var status = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 10) };
            status.Children.Add(UiTheme.Icon("\uE73E", 13, accent));
            var check = Text(T("已选择", "Selected"), 13, accent);
            check.FontWeight = FontWeights.SemiBold; check.Margin = new Thickness(8, 0, 0, 0);
            AutomationProperties.SetAutomationId(check, "ImageSelectionStatus");
            status.Children.Add(check);
            panel.Children.Add(status);
            // Local images use their own label as the title, since no version was confirmed.
            var platform = Text(localImage ? image.Label : "TorriVel " + image.Version, 24);
            platform.FontWeight = FontWeights.SemiBold; platform.Margin = new Thickness(0, 0, 0, 6);
            AutomationProperties.SetAutomationId(platform, "SelectedImageTitle");
            panel.Children.Add(platform);
            if (!localImage) {
                var variant = Text(image.Label, 16);
                variant.FontWeight = FontWeights.SemiBold;
                variant.Margin = new Thickness(0, 0, 0, 8);
                AutomationProperties.SetAutomationId(variant, "SelectedImageVariant");
                panel.Children.Add(variant);
            }
            var source = Text(localImage ? T("本地镜像文件", "Local image file") : T("官方镜像目录", "Official image catalogue") + "  ·  " + image.Architecture, 13, UiTheme.Muted);
            source.Margin = new Thickness(0);
            panel.Children.Add(source);
            return new Border {
                Child = panel,
                Background = UiTheme.Tint,
                BorderBrush = accent,
                BorderThickness = new Thickness(3, 0, 0, 0),
                Padding = new Thickness(18, 16, 18, 16),
                Margin = new Thickness(0, 10, 0, 6)
            };
        }

	        /// <summary>
	        /// Information or warning strip with an icon and wrapping text. The automation id goes
	        /// on the text block so UI tests can read the message itself.
	        /// </summary>
	        private Border Message(string message, bool warning = false, string automationId = null) {
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(28) });
            grid.ColumnDefinitions.Add(new ColumnDefinition {
                Width = new GridLength(1, GridUnitType.Star)
            });
            grid.Children.Add(UiTheme.Icon(warning ? "\uE7BA" : "\uE946", 17,
                warning ? UiTheme.Warning : UiTheme.Muted));
            var text = Text(message, 13, warning ? UiTheme.Colour("#795000") : UiTheme.Muted); text.Margin = new Thickness(0);
            Grid.SetColumn(text, 1);
            grid.Children.Add(text);
            if (automationId != null) AutomationProperties.SetAutomationId(text, automationId);
            return new Border { Child = grid, Padding = new Thickness(14, 12, 14, 12),
                Background = warning ? UiTheme.Colour("#FFF7E5") : UiTheme.Canvas,
                BorderBrush = warning ? UiTheme.Colour("#F0DAA7") : UiTheme.Line,
                 BorderThickness = new Thickness(0, 0, 0, 1), Margin = new Thickness(0, 6, 0, 14) };
        }

	        /// <summary>
	        /// Large full-width choice button built on Button. Its content becomes an icon with a
	        /// title and a detail line; the click action and automation name stay as Button set
	        /// them.
	        /// </summary>
	        private Button Choice(string chinese, string english, string chineseDetail, string englishDetail, string glyph, Func<Task> action) {
	            var button = Button(chinese, english, action);
            var panel = new StackPanel();
            var title = Text(T(chinese, english), 14); title.FontWeight = FontWeights.SemiBold;
	            title.Margin = new Thickness(0, 0, 0, 3); panel.Children.Add(title);
	            var detail = Text(T(chineseDetail, englishDetail), 12, UiTheme.Muted); detail.Margin = new Thickness(0);
	            detail.FontWeight = FontWeights.Normal;
	            panel.Children.Add(detail);
	            button.Content = LeadingIcon(glyph, panel, UiTheme.Muted);
            button.HorizontalContentAlignment = HorizontalAlignment.Stretch;
            button.HorizontalAlignment = HorizontalAlignment.Stretch;
            button.MaxWidth = double.PositiveInfinity;
            button.Padding = new Thickness(12);
            button.Margin = new Thickness(0, 0, 8, 8);
            return button;
        }

        /// <summary>
        /// Round tinted badge with a large glyph, used at the top of the Done page.
        /// </summary>
        private void StatusArtwork(string glyph, Brush colour) {
	            body.Children.Add(new Border { Width = 64, Height = 64, CornerRadius = new CornerRadius(32),
	                Background = UiTheme.Colour("#E4F4EF"), Child = UiTheme.Icon(glyph, 28, colour),
	                HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 8, 0, 20) });
        }

        /// <summary>
        /// Label and value row with a fixed 126-pixel label column.
        /// </summary>
        private void DetailRow(string name, string value) {
            var row = new Grid { Margin = new Thickness(0, 0, 0, 12) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(126) });
            row.ColumnDefinitions.Add(new ColumnDefinition {
                Width = new GridLength(1, GridUnitType.Star)
            });
            var labelText = Text(name, 13, UiTheme.Muted);
            labelText.Margin = new Thickness(0, 0, 12, 0);
            row.Children.Add(labelText);
            var valueText = Text(value, 13);
            valueText.Margin = new Thickness(0);
            Grid.SetColumn(valueText, 1);
            row.Children.Add(valueText);
            body.Children.Add(row);
        }

        /// <summary>
        /// Home-page row based on Choice, restyled as a flat list row with a chevron on the right.
        /// </summary>
        private void HomeRow(string chinese, string english, string detail, string glyph,
            string id, Func<Task> action) {
            var row = Choice(chinese, english, detail, detail, glyph, action);
            row.BorderThickness = new Thickness(0, 0, 0, 1);
            row.BorderBrush = UiTheme.Line;
            row.Background = Brushes.White;
            row.Margin = new Thickness(0);
            row.Padding = new Thickness(12, 18, 12, 18);
            AutomationProperties.SetAutomationId(row, id);
            var rowGrid = new Grid();
            rowGrid.ColumnDefinitions.Add(new ColumnDefinition());
            rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(28) });
            // An element can have only one parent in WPF, so the content is detached from the
            // button before being placed into the new grid.
            var contentPanel = (FrameworkElement)row.Content; row.Content = null;
            rowGrid.Children.Add(contentPanel);
            var chevron = UiTheme.Icon("\uE76C", 14);
            Grid.SetColumn(chevron, 1); rowGrid.Children.Add(chevron);
            row.Content = rowGrid; body.Children.Add(row);
        }

        /// <summary>
        /// Release facts from ReleaseDetails.Rows as fixed-width cells, plus a release-notes link
        /// when a changelog address exists. Each value gets a "Release"-prefixed automation id.
        /// </summary>
        private FrameworkElement ReleaseInformation(ImageVariant image) {
            var panel = new StackPanel { Margin = new Thickness(0, 10, 0, 10) };
            var grid = new WrapPanel();
            foreach (var item in ReleaseDetails.Rows(image, zh)) {
                // The codename cell is wider, 236 pixels against 164.
                var cell = new StackPanel { Width = item.Key == "Codename" ? 236 : 164, Margin = new Thickness(0, 0, 16, 12) };
                var label = Text(item.Label, 12, UiTheme.Muted);
                label.Margin = new Thickness(0, 0, 0, 4);
                var value = Text(item.Value, 14);
                value.Margin = new Thickness(0);
                AutomationProperties.SetAutomationId(value, "Release" + item.Key);
                cell.Children.Add(label); cell.Children.Add(value);
                grid.Children.Add(cell);
            }
            panel.Children.Add(grid);
            string url = ReleaseDetails.ChangelogUrl(image, zh);
            if (url != null) {
                var link = new Hyperlink(new Run(T("更新日志", "Release notes"))) { NavigateUri = new Uri(url), Foreground = accent };
                // Opens the changelog through the shell. Launch failures become an error notice.
                link.RequestNavigate += (_, args) => {
                    try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); } catch (Exception error) { ShowError(error); }
                    args.Handled = true;
                };
                AutomationProperties.SetAutomationId(link, "ReleaseNotes");
                var text = new TextBlock { FontSize = 13 }; text.Inlines.Add(link); panel.Children.Add(text);
            }
            return panel;
        }

        /// <summary>
        /// Builds the bottom-bar actions for Prepare. Local files get only Create USB; catalogue
        /// images also get "Save image only", which downloads without writing.
        /// </summary>
        private void PrepareActions() {
            createUsbButton = Button("制作 U 盘", "Create USB", CreateUsbAsync, true, "\uE88E");
            AutomationProperties.SetAutomationId(createUsbButton, "CreateUsb");
            if (localImage) SelectionActions(createUsbButton);
            else {
                var saveImage = Button("仅保存镜像", "Save image only", SaveImageAsync, false, "\uE896");
                AutomationProperties.SetAutomationId(saveImage, "SaveImageOnly");
                SelectionActions(saveImage, createUsbButton);
            }
            UpdatePrepareActions();
        }

        /// <summary>
        /// Syncs Create USB with CanCreateUsb. It is called after every scan, selection change and
        /// picker rebuild.
        /// </summary>
        private void UpdatePrepareActions() {
            if (createUsbButton != null) createUsbButton.IsEnabled = CanCreateUsb;
        }

        /// <summary>
        /// Downloads and verifies the selected catalogue image without writing any drive, as a
        /// cancellable "download" operation. The system is kept awake while it runs.
        /// </summary>
        private async Task SaveImageAsync() {
	            if (busy || localImage || selectedImage == null || navigation.Current != WorkflowPage.Prepare)
	                return;
            var image = selectedImage;
            SetThreadExecutionState(0x80000001);
            try {
                await RunOperation("download", T("正在下载镜像", "Downloading image"), async token => {
                    localPath = await ImageDownload.DownloadAsync(image, ImageDirectory, http,
                        OperationProgress(token, download: true), token);
                    token.ThrowIfCancellationRequested();
                    notice = T("镜像已保存并通过校验。你可以打开所在文件夹，或继续制作 U 盘。尚未写入任何设备。",
                        "Image saved and verified. Open its folder or continue to create a USB drive. "
                        + "No device has been written to.");
                    // Set after the notice text, because assigning notice resets this flag.
                    noticeIsSuccess = true;
                });
            } finally { SetThreadExecutionState(0x80000000); }
        }


        /// <summary>
        /// Recomputes the recommendation from the profile, both answers and the catalogue each time
        /// it is called; the result is not cached.
        /// </summary>
        private SelectionFlow CurrentSelection()
            => SelectionFlow.ForHardware(profile, choosingOther, cpuAnswer,
                graphicsAnswer, catalogue);

        /// <summary>
        /// Puts the given buttons right-aligned in the bottom bar, replacing anything already
        /// there, and makes the bar visible.
        /// </summary>
        private void SelectionActions(params Button[] buttons) {
            var row = new WrapPanel { MaxWidth = 820, Margin = new Thickness(24, 8, 24, 8),
                HorizontalAlignment = HorizontalAlignment.Right };
            foreach (var button in buttons) row.Children.Add(button);
            selectionBar.Child = row; selectionBar.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Builds the bottom actions for the questions page. Which button is primary depends on the
        /// decision's Next value. When the decision is null, as during the debounce, the fallback
        /// is the manual list if any non-retired image exists, otherwise a local file with a
        /// catalogue retry.
        /// </summary>
        private void QuestionActions(SelectionFlow decision) {
            if (busy || navigation.Current != WorkflowPage.Questions) return;
            // A null decision never yields Recommendation, so "Use recommended image" appears only
            // after a real computation.
            var next = decision?.Next ?? (catalogue?.Images.Any(image => !image.Retired) == true
                ? SelectionNext.ManualList : SelectionNext.LocalImage);
            var local = Button("使用镜像文件", "Use an image file", ChooseLocalAsync, next == SelectionNext.LocalImage, "\uE8B7");
            AutomationProperties.SetAutomationId(local, "QuestionLocalImage");
            if (next == SelectionNext.LocalImage)
                SelectionActions(RetryCatalogueButton(), local);
            else {
                var manual = Button("手动选择镜像", "Choose image manually", BrowseHardwareImages,
                    next == SelectionNext.ManualList, "\uE80A");
                AutomationProperties.SetAutomationId(manual, "ManualImageChoice");
                if (next == SelectionNext.Recommendation) {
                    var use = Button("使用推荐版本", "Use recommended image", ContinueHardwareAsync, true, "\uE72A");
                    AutomationProperties.SetAutomationId(use, "SelectRecommendation");
                    SelectionActions(local, manual, use);
                    var actions = new StackPanel();
                    var summary = Text(T("推荐：", "Recommended: ") + decision.Image.Label + (decision.NeedsTrial ? T(" · 先从 U 盘试用", " · try from USB first") : ""), 13);
                    summary.Margin = new Thickness(24, 8, 24, 0);
                    AutomationProperties.SetAutomationId(summary, "RecommendationActionSummary");
                    // The button row is taken out of the bar before it goes into the new stack
                    // with the summary, because it cannot have two parents.
                    var existing = selectionBar.Child; selectionBar.Child = null;
                    actions.Children.Add(summary); actions.Children.Add(existing);
                    selectionBar.Child = actions;
                }
                else SelectionActions(local, manual);
            }
        }

        /// <summary>
        /// Opens the catalogue on the product of the matched image, or of the candidate when no
        /// image matched. It falls back to PC when there is neither.
        /// </summary>
        private Task BrowseHardwareImages() {
            var match = CurrentSelection().Match;
            var image = match.Image ?? match.Candidate;
            return BrowseProduct(image?.Product ?? "pc");
        }

        /// <summary>
        /// Recomputes the decision at click time and follows its Next value: select the
        /// recommendation, browse manually, or pick a local file. The trial reason is passed only
        /// when the recommendation needs a USB trial.
        /// </summary>
        private Task ContinueHardwareAsync() {
            if (busy) return Task.CompletedTask;
            var decision = CurrentSelection();
            return decision.Next == SelectionNext.Recommendation
                ? SelectImage(decision.Image, decision.NeedsTrial ? decision.Reason : null)
                : (decision.Next == SelectionNext.ManualList
                    ? BrowseHardwareImages() : ChooseLocalAsync());
        }

        /// <summary>
        /// Button that reruns the full startup detection and catalogue load.
        /// </summary>
        private Button RetryCatalogueButton() {
            var retry = Button("重试载入镜像", "Retry loading images", InitialiseAsync, false, "\uE72C");
            AutomationProperties.SetAutomationId(retry, "RetryCatalogue");
            return retry;
        }

        /// <summary>
        /// Empties the query. If the search box has text, clearing it raises TextChanged, which
        /// refills the list; otherwise FillImages is called directly, so the list refills once
        /// either way.
        /// </summary>
        private void ClearImageSearch() {
            query = "";
            if (catalogueSearch != null && catalogueSearch.Text.Length > 0) catalogueSearch.Text = "";
            else FillImages();
        }

        /// <summary>
        /// Fills the area below the image list. When the catalogue is absent or has no non-retired
        /// image, it shows a warning and a retry button. When only the filter is empty, it offers
        /// to clear the search, or says the category is empty if there is no query.
        /// </summary>
        private void CatalogueRecovery() {
	            if (catalogueEmptyActions == null || imageList == null) return;
            catalogueEmptyActions.Children.Clear();
            if (catalogue == null || !catalogue.Images.Any(image => !image.Retired)) {
                catalogueEmptyActions.Children.Add(Text(T("镜像目录暂时不可用。", "The image catalogue is unavailable."), 13, UiTheme.Warning));
                catalogueEmptyActions.Children.Add(RetryCatalogueButton());
            } else if (!imageList.Items.OfType<ListBoxItem>().Any(item => item.Tag is ImageVariant)) {
                if (query.Length > 0) {
                    var clear = Button("清除搜索", "Clear search", () => { ClearImageSearch(); return Task.CompletedTask; }, false, "\uE711");
                    AutomationProperties.SetAutomationId(clear, "ClearImageSearch");
                    catalogueEmptyActions.Children.Add(clear);
                } else catalogueEmptyActions.Children.Add(Text(T("此分类暂无可用镜像。", "No images are available in this category."), 13, UiTheme.Muted));
            }
        }

        /// <summary>
        /// Wraps a window handle as a WinForms owner, so the folder dialog can be parented to this
        /// WPF window.
        /// </summary>
        private sealed class NativeWindowOwner : System.Windows.Forms.IWin32Window {
            public IntPtr Handle { get; }
            internal NativeWindowOwner(IntPtr handle) { Handle = handle; }
        }

    }

}
