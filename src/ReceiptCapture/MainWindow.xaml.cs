/*
 * Builds the application shell: a sidebar of radio-button nav items beside a page host, where each
 * item selects the page at the same position in Pages. The constructor collects the nav items and
 * wires one bubbling Checked handler, keyboard shortcuts, a two-second workflow badge timer, theme
 * and updater events, and close prompts that stop a running recording first. The sidebar's
 * collapsed state combines a saved user choice with an automatic collapse for narrow windows, and
 * it is applied only after Loaded. Nav supplies the attached properties the sidebar templates
 * read, and SidebarSettings keeps the user's choice in a small JSON file.
 */
using System.ComponentModel;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace ReceiptCapture
{
    /// <summary>
    /// Application shell: a collapsible sidebar of navigation items beside the pages.
    /// </summary>
    public partial class MainWindow : Window
    {
        // Sidebar widths, expanded and collapsed.
        private const double ExpandedWidth = 232;
        private const double CollapsedWidth = 66;

        // A window narrower than this collapses the rail to protect the content area.
        private const double AutoCollapseBelow = 1180;

        /// <summary>
        /// Nav items in logical-tree order; position n maps both to page index n and to Ctrl+(n+1).
        /// </summary>
        private readonly List<RadioButton> _navItems = new();
        /// <summary>
        /// The user's saved choice, flipped by Ctrl+B or the collapse button; what is actually
        /// shown can also be forced by a narrow window.
        /// </summary>
        private bool _userCollapsed;
        /// <summary>
        /// Last state applied; ApplySidebar compares against it to skip redundant animated updates.
        /// </summary>
        private bool _collapsed;

        // True once the window has loaded — SizeChanged can fire before that.
        private bool _sidebarReady;

        /// <summary>
        /// At most one help window exists; the field is reset to null when it closes, so the next
        /// request opens a fresh one.
        /// </summary>
        private HelpWindow? _help;

        public MainWindow()
        {
            InitializeComponent();

            // Each nav item selects the page at its position; one Checked handler on
            // the host covers them all.
            CollectNavItems(NavHost);
            // Checked bubbles from every ToggleButton inside NavHost, so NavItem_Checked filters
            // on the original source.
            NavHost.AddHandler(
                ToggleButton.CheckedEvent,
                new RoutedEventHandler(NavItem_Checked)
            );

            // Read before any layout, so the first ApplySidebar already uses the remembered
            // choice.
            _userCollapsed = SidebarSettings.LoadCollapsed();

            // Resizing may change the collapsed state; the first layout after loading
            // applies it without animation.
            SizeChanged += (_, _) => ApplySidebar(animate: true);
            Loaded += (_, _) =>
            {
                // SizeChanged calls before this point are ignored by ApplySidebar; the
                // non-animated apply below sets the width once the real ActualWidth is known.
                _sidebarReady = true;
                ApplySidebar(animate: false);
            };

            // Workflow badge refresh every 2 seconds.
            var badgeTimer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(2),
            };
            badgeTimer.Tick += (_, _) => UpdateWorkflowBadge();
            Loaded += (_, _) =>
            {
                // Runs once straight away on load, so the badge doesn't wait for the first
                // two-second tick.
                UpdateWorkflowBadge();
                badgeTimer.Start();
            };
            // Stopping on Closed keeps the timer from ticking against a closed window.
            Closed += (_, _) => badgeTimer.Stop();

            // Badge colours: green for running workflows, amber for a waiting update.
            Nav.SetBadgeBrush(
                WorkflowsNav,
                new SolidColorBrush(Color.FromRgb(0x34, 0xD3, 0x99))
            );
            Nav.SetBadgeBrush(
                UpdateButton,
                new SolidColorBrush(Color.FromRgb(0xFB, 0xBF, 0x24))
            );

            // Title bar styling needs the window handle, which exists from SourceInitialized on.
            SourceInitialized += (_, _) => AppTheme.ApplyTitleBar(this);
            AppTheme.Changed += OnThemeChanged;
            // Detached on Closed so theme changes no longer call into this window.
            Closed += (_, _) => AppTheme.Changed -= OnThemeChanged;

            // Window-level shortcuts. F1 opens help, Ctrl+B toggles the sidebar,
            // Ctrl+1..9 go to the 1st..9th sidebar item.
            PreviewKeyDown += (_, e) =>
            {
                if (e.Key == Key.F1)
                {
                    ShowHelp();
                    e.Handled = true;
                    return;
                }
                // Modifiers must be exactly Control, so Ctrl+Shift+B does not toggle the sidebar.
                if (Keyboard.Modifiers == ModifierKeys.Control && e.Key == Key.B)
                {
                    ToggleSidebar();
                    e.Handled = true;
                    return;
                }
                if (Keyboard.Modifiers != ModifierKeys.Control)
                    return;
                // Only the top-row digit keys count; numpad digits are different Key values and
                // fall through.
                if (e.Key < Key.D1 || e.Key > Key.D9)
                    return;
                // Example: Ctrl+3 gives n = 2 and checks the third nav item, whose Checked event
                // then switches the page.
                int n = e.Key - Key.D1;
                if (n < _navItems.Count)
                    _navItems[n].IsChecked = true;
                // Marked handled even when n has no matching item, so Ctrl+digit never reaches the
                // focused control.
                e.Handled = true;
            };

            Closing += OnClosing;
            // A change in update state relabels the button and its badge; the handler is detached
            // on Closed.
            Services.Updater.StateChanged += UpdateUpdateButton;
            Closed += (_, _) => Services.Updater.StateChanged -= UpdateUpdateButton;

            // Quietly look for an update once the window has loaded.
            Loaded += async (_, _) =>
            {
                try
                {
                    // Any failure of the background check is swallowed so nothing escapes this
                    // async handler; the button keeps its current label.
                    await Services.Updater.CheckInBackgroundAsync();
                }
                catch (Exception)
                {
                }
            };

            // Sets the initial labels; later changes arrive through the theme and updater events.
            UpdateThemeButton();
            UpdateUpdateButton();
        }

        /// <summary>
        /// Called before the app exits to install an update. Warns and stops a
        /// recording so the meeting is saved. Returns false when the user backs out.
        /// </summary>
        public bool PrepareToClose()
        {
            // With no recording running, closing for the update goes ahead without a prompt.
            if (!MeetingsTab.IsRecording)
                return true;
            if (
                !Dialogs.Confirm(
                    this,
                    "A meeting is still being recorded.\n\nStop recording, save it, and install the update?"
                )
            )
                return false;

            // The recording is stopped only after the user agrees; OnClosing offers the same
            // choice for an ordinary close.
            MeetingsTab.StopForExit();
            return true;
        }

        private void UpdateButton_Click(object sender, RoutedEventArgs e)
        {
            new UpdateDialog(this).ShowDialog();
        }

        private void UpdateUpdateButton()
        {
            bool pending = Services.Updater.IsUpdateWaiting;
            UpdateButton.Content = pending ? "Update available" : "Updates";
            // The badge also marks a waiting update.
            Nav.SetBadge(UpdateButton, pending);
        }

        private void OnClosing(object? sender, CancelEventArgs e)
        {
            if (!MeetingsTab.IsRecording)
                return;
            if (
                !Dialogs.Confirm(
                    this,
                    "A meeting is still being recorded.\n\nStop recording, save it, and close Aegis Docs?"
                )
            )
            {
                // Cancelling the close keeps both the window and the recording running.
                e.Cancel = true;
                return;
            }

            MeetingsTab.StopForExit();
        }

        private void ShowHelp()
        {
            if (_help is null)
            {
                // Owner ties the help window to this one, so it stays above the main window.
                _help = new HelpWindow { Owner = this };
                _help.Closed += (_, _) => _help = null;
                _help.Show();
                return;
            }
            // Restored first so that activating brings it back into view.
            if (_help.WindowState == WindowState.Minimized)
                _help.WindowState = WindowState.Normal;
            _help.Activate();
        }

        private void HelpButton_Click(object sender, RoutedEventArgs e) => ShowHelp();

        private void OnThemeChanged()
        {
            AppTheme.ApplyTitleBar(this);
            UpdateThemeButton();
        }

        private void UpdateThemeButton()
        {
            // Any choice other than System or Light is labelled Dark.
            string name = AppTheme.Choice switch
            {
                ThemeChoice.System => "Auto",
                ThemeChoice.Light => "Light",
                _ => "Dark",
            };
            ThemeButton.Content = "Theme: " + name;
        }

        /// <summary>
        /// Gathers every sidebar item, in document order — the 1st item by
        /// Ctrl+1, and so on — by walking the logical tree.
        /// </summary>
        private void CollectNavItems(DependencyObject parent)
        {
            // Runs from the constructor after InitializeComponent, when the XAML logical tree
            // exists; recursion stops at a RadioButton, so nothing inside a nav item is collected
            // separately.
            foreach (object? child in LogicalTreeHelper.GetChildren(parent))
            {
                if (child is RadioButton rb)
                    _navItems.Add(rb);
                else if (child is DependencyObject d)
                    CollectNavItems(d);
            }
        }

        private void NavItem_Checked(object sender, RoutedEventArgs e)
        {
            // Only radio buttons are considered; other toggle buttons raising Checked under
            // NavHost are ignored.
            if (e.OriginalSource is not RadioButton rb)
                return;
            int index = _navItems.IndexOf(rb);
            // A nav item with no matching page leaves the current page selected.
            if (index >= 0 && index < Pages.Items.Count)
                Pages.SelectedIndex = index;
        }

        /// <summary>
        /// Shows a small badge on the Workflows nav item while any workflow is
        /// watching.
        /// </summary>
        private void UpdateWorkflowBadge()
        {
            try
            {
                // Recomputed from scratch on every tick; if the engine throws, the badge keeps its
                // previous value.
                var engine = Workflows.WorkflowEngine.Instance;
                Nav.SetBadge(
                    WorkflowsNav,
                    engine.Store.Workflows.Any(w => engine.IsWatching(w.Id))
                );
            }
            catch (Exception)
            {
            }
        }

        // ---- Sidebar collapse ----

        private void ToggleSidebar()
        {
            _userCollapsed = !_userCollapsed;
            // The flipped choice is saved immediately, before it is applied.
            SidebarSettings.SaveCollapsed(_userCollapsed);
            ApplySidebar(animate: true);
        }

        private void CollapseButton_Click(object sender, RoutedEventArgs e) => ToggleSidebar();

        private void ApplySidebar(bool animate)
        {
            if (!_sidebarReady)
                return;

            // Example: at 1000 px wide, collapsed is true whatever _userCollapsed holds, so Ctrl+B
            // there only changes the saved choice, which shows once the window is at least 1180
            // wide.
            bool collapsed = _userCollapsed || ActualWidth < AutoCollapseBelow;
            // Animated calls stop when nothing changed, so each SizeChanged doesn't restart the
            // slide; the non-animated call on load always applies, setting width and labels even
            // when the state matches the default.
            if (animate && collapsed == _collapsed)
                return;
            _collapsed = collapsed;

            // IsCollapsed inherits, so every nav item template under Sidebar sees it.
            Nav.SetIsCollapsed(Sidebar, collapsed);
            CollapseButton.Content = collapsed ? "Expand" : "Collapse";
            CollapseButton.Tag = FindResource(
                collapsed ? "IconChevronRight" : "IconChevronLeft"
            );
            CollapseButton.ToolTip = collapsed
                ? "Expand the sidebar (Ctrl+B)"
                : "Collapse the sidebar (Ctrl+B)";

            double target = collapsed ? CollapsedWidth : ExpandedWidth;
            if (!animate)
            {
                // Clearing any running or held animation first lets the local Width take effect;
                // an animated value would otherwise override it.
                Sidebar.BeginAnimation(WidthProperty, null);
                Sidebar.Width = target;
            }
            else
            {
                // The animation has only a target value, so it starts from the current width, and
                // a reversal mid-slide continues from wherever the sidebar is.
                Sidebar.BeginAnimation(
                    WidthProperty,
                    new DoubleAnimation(
                        target,
                        TimeSpan.FromMilliseconds(180)
                    )
                    {
                        EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
                    }
                );
            }
        }

        private void ThemeButton_Click(object sender, RoutedEventArgs e) => AppTheme.Cycle();
    }

    /// <summary>
    /// Attached properties the sidebar's templates bind to; they change at run time,
    /// so the templates' triggers and bindings pick them up.
    /// </summary>
    public static class Nav
    {
        /// <summary>
        /// Registered with Inherits, so setting it once on the sidebar reaches every descendant.
        /// </summary>
        public static readonly DependencyProperty IsCollapsedProperty =
            DependencyProperty.RegisterAttached(
                "IsCollapsed",
                typeof(bool),
                typeof(Nav),
                new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.Inherits)
            );

        public static bool GetIsCollapsed(DependencyObject d) => (bool)d.GetValue(IsCollapsedProperty);

        public static void SetIsCollapsed(DependencyObject d, bool value) =>
            d.SetValue(IsCollapsedProperty, value);

        /// <summary>
        /// True while a nav item has something running behind the scenes — it gets a
        /// small coloured badge dot.
        /// </summary>
        public static readonly DependencyProperty BadgeProperty =
            DependencyProperty.RegisterAttached(
                "Badge",
                typeof(bool),
                typeof(Nav),
                new FrameworkPropertyMetadata(false)
            );

        /// <summary>
        /// Badge and BadgeBrush don't inherit, so each is set on the individual nav element.
        /// </summary>
        public static bool GetBadge(DependencyObject d) => (bool)d.GetValue(BadgeProperty);

        public static void SetBadge(DependencyObject d, bool value) =>
            d.SetValue(BadgeProperty, value);

        /// <summary>
        /// Colour of the nav badge dot. Defaults to orange.
        /// </summary>
        public static readonly DependencyProperty BadgeBrushProperty =
            DependencyProperty.RegisterAttached(
                "BadgeBrush",
                typeof(Brush),
                typeof(Nav),
                new FrameworkPropertyMetadata(Brushes.Orange)
            );

        public static Brush GetBadgeBrush(DependencyObject d) => (Brush)d.GetValue(BadgeBrushProperty);

        public static void SetBadgeBrush(DependencyObject d, Brush value) =>
            d.SetValue(BadgeBrushProperty, value);
    }

    /// <summary>Remembers whether the sidebar is collapsed.</summary>
    internal static class SidebarSettings
    {
        /// <summary>
        /// Serialized as a single Collapsed property holding true or false.
        /// </summary>
        private sealed class Data
        {
            public bool Collapsed { get; set; }
        }

        private static string FilePath => Path.Combine(AppPaths.DataDir, "sidebar.json");

        public static bool LoadCollapsed()
        {
            try
            {
                // Returns true only when the file exists, parses, and holds Collapsed true; a
                // missing file, JSON null, or a read or parse error all mean expanded.
                return File.Exists(FilePath)
                    && JsonSerializer.Deserialize<Data>(File.ReadAllText(FilePath))?.Collapsed
                        == true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public static void SaveCollapsed(bool collapsed)
        {
            try
            {
                // Creates the data folder on first save; any write failure is ignored, so the
                // choice simply isn't remembered.
                Directory.CreateDirectory(AppPaths.DataDir);
                File.WriteAllText(
                    FilePath,
                    JsonSerializer.Serialize(new Data { Collapsed = collapsed })
                );
            }
            catch (Exception)
            {
            }
        }
    }
}
