/*
 * Places the overlay's panels for the current layout mode, shows and hides the settings panel with
 * animation, scales all motion by the animation preference, applies the lock state to every
 * control, and builds the tray icon. ApplyMode first sets base alignments and margins for each
 * mode. ApplyClockPositionOverride then replaces the clock's placement from preferences, and
 * ApplyClockSettingsClearance moves a right-aligned clock out from under the open settings panel.
 * Every animation duration comes from MotionDuration, which returns zero when motion is off, and
 * each animated path has an instant branch for that case. Show and hide share a version counter,
 * so a hide that finishes late cannot collapse a panel that was reopened in the meantime.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Icon = System.Drawing.Icon;
using SystemIcons = System.Drawing.SystemIcons;
using Forms = System.Windows.Forms;

namespace NeuroDesktop {
    public partial class MainWindow : Window {
        /// <summary>
        /// Rebuilds the whole layout from _mode. Settings shared by all modes come first, then one
        /// branch per mode, then follow-up passes that depend on the placements just set; with
        /// animate true, the four main panels also fade in.
        /// </summary>
        private void ApplyMode(bool animate)
        {
            PinnedPanel.Orientation = Orientation.Vertical;
            PinnedItemsControl.ItemsPanel = (ItemsPanelTemplate)FindResource("GroupedPins");
            AddPinPanel.Margin = new Thickness(8, 8, 0, 0);
            ClockPanel.Orientation = Orientation.Vertical;
            // In gallery mode the system controls run in a row along the bottom, and their label
            // is hidden; other modes stack them in a column with the label.
            SystemControlsStack.Orientation = _mode == "gallery" ? Orientation.Horizontal : Orientation.Vertical;
            ControlsLabel.Visibility = _mode == "gallery" ? Visibility.Collapsed : Visibility.Visible;
            // The right margin decides how far the settings panel sits from the screen edge, and
            // ApplyClockSettingsClearance builds on it, so changing 480 or 234 also moves the
            // clock when both are on the right.
            SettingsPanel.Margin = _mode == "gallery" ? new Thickness(0, 72, 480, 0) : new Thickness(0, 72, 234, 0);
            ApplySettingsPanelBounds();
            NeuroSettingsButton.Margin = _mode == "gallery" ? new Thickness(0, 0, 0, 106) : new Thickness(0, 0, 0, 18);

            if (_mode == "edge")
            {
                PinnedPanel.HorizontalAlignment = HorizontalAlignment.Left;
                PinnedPanel.VerticalAlignment = VerticalAlignment.Bottom;
                PinnedPanel.Margin = new Thickness(32, 0, 0, 58);
                ClockPanel.HorizontalAlignment = HorizontalAlignment.Left;
                ClockPanel.VerticalAlignment = VerticalAlignment.Center;
                ClockPanel.Margin = new Thickness(110, 0, 0, 12);
                SystemControlsStack.HorizontalAlignment = HorizontalAlignment.Right;
                SystemControlsStack.VerticalAlignment = VerticalAlignment.Center;
                SystemControlsStack.Margin = new Thickness(0, 0, 32, 12);
                FilesPanel.HorizontalAlignment = HorizontalAlignment.Left;
                FilesPanel.VerticalAlignment = VerticalAlignment.Top;
                FilesPanel.Margin = new Thickness(32, 88, 0, 0);
            }
            else if (_mode == "gallery")
            {
                PinnedPanel.HorizontalAlignment = HorizontalAlignment.Left;
                PinnedPanel.VerticalAlignment = VerticalAlignment.Center;
                PinnedPanel.Margin = new Thickness(72, 0, 0, 12);
                ClockPanel.HorizontalAlignment = HorizontalAlignment.Right;
                ClockPanel.VerticalAlignment = VerticalAlignment.Top;
                ClockPanel.Margin = new Thickness(0, 120, 150, 0);
                SystemControlsStack.HorizontalAlignment = HorizontalAlignment.Center;
                SystemControlsStack.VerticalAlignment = VerticalAlignment.Bottom;
                SystemControlsStack.Margin = new Thickness(0, 0, 0, 52);
                FilesPanel.HorizontalAlignment = HorizontalAlignment.Left;
                FilesPanel.VerticalAlignment = VerticalAlignment.Bottom;
                FilesPanel.Margin = new Thickness(72, 0, 0, 142);
            }
            else
            {
                PinnedPanel.HorizontalAlignment = HorizontalAlignment.Left;
                PinnedPanel.VerticalAlignment = VerticalAlignment.Center;
                PinnedPanel.Margin = new Thickness(34, 0, 0, 12);
                ClockPanel.HorizontalAlignment = HorizontalAlignment.Center;
                ClockPanel.VerticalAlignment = VerticalAlignment.Center;
                ClockPanel.Margin = new Thickness(0, 0, 0, 12);
                SystemControlsStack.HorizontalAlignment = HorizontalAlignment.Right;
                SystemControlsStack.VerticalAlignment = VerticalAlignment.Center;
                SystemControlsStack.Margin = new Thickness(0, 0, 32, 12);
                FilesPanel.HorizontalAlignment = HorizontalAlignment.Left;
                FilesPanel.VerticalAlignment = VerticalAlignment.Bottom;
                FilesPanel.Margin = new Thickness(118, 0, 0, 34);
            }

            // Must follow the mode branch, because it overwrites the ClockPanel placement chosen
            // there; if the preference matches no case, the mode's placement stays.
            ApplyClockPositionOverride();
            UpdateSystemButtonSpacing();
            ApplyModeSelection();
            ApplyPinGridSettings();
            // Loaded priority defers these until the dispatcher has processed layout, so they see
            // the new alignments and sizes rather than the old ones.
            Dispatcher.BeginInvoke(new Action(ApplyClockContrast), System.Windows.Threading.DispatcherPriority.Loaded);
            Dispatcher.BeginInvoke(new Action(ApplyClockControlClearance), System.Windows.Threading.DispatcherPriority.Loaded);

            if (!animate)
            {
                return;
            }

            // With the "subtle" strength this is 220 × 0.7 = 154 ms; when motion is off it is zero
            // and the panels simply keep their current opacity.
            var duration = MotionDuration(220);
            if (duration == TimeSpan.Zero)
            {
                return;
            }

            // Each BeginAnimation replaces any opacity animation already running on that element,
            // so rapid mode switches restart the fade from 0.35 rather than stacking.
            foreach (var element in new UIElement[] { PinnedPanel, FilesPanel, ClockPanel, SystemControlsStack })
            {
                element.BeginAnimation(
                    OpacityProperty,
                    new DoubleAnimation(0.35, 1.0, duration) { EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut } });
            }
        }

        /// <summary>
        /// Maps the clock position preference to a fixed corner or the centre. Null or unknown
        /// values match no case and leave the mode's own placement unchanged. The settings
        /// clearance is reapplied afterwards, so an open panel still pushes the clock aside.
        /// </summary>
        private void ApplyClockPositionOverride()
        {
            switch (_preferences.ClockPosition)
            {
                case "center":
                    SetClockPosition(HorizontalAlignment.Center, VerticalAlignment.Center, new Thickness(0, 0, 0, 12));
                    break;
                case "upper-left":
                    SetClockPosition(HorizontalAlignment.Left, VerticalAlignment.Top, new Thickness(84, 96, 0, 0));
                    break;
                case "upper-right":
                    SetClockPosition(HorizontalAlignment.Right, VerticalAlignment.Top, new Thickness(0, 96, 84, 0));
                    break;
                case "lower-left":
                    SetClockPosition(HorizontalAlignment.Left, VerticalAlignment.Bottom, new Thickness(84, 0, 0, 96));
                    break;
                case "lower-right":
                    SetClockPosition(HorizontalAlignment.Right, VerticalAlignment.Bottom, new Thickness(0, 0, 84, 96));
                    break;
            }

            ApplyClockSettingsClearance();
            Dispatcher.BeginInvoke(new Action(ApplyClockControlClearance), System.Windows.Threading.DispatcherPriority.Loaded);
        }

        /// <summary>
        /// Only acts when the settings panel is open and the clock is on the right edge, because
        /// only then can the two overlap.
        /// </summary>
        private void ApplyClockSettingsClearance()
        {
            if (SettingsPanel.Visibility != Visibility.Visible)
            {
                return;
            }
            if (ClockPanel.HorizontalAlignment != HorizontalAlignment.Right)
            {
                return;
            }

            // Example: in a non-gallery mode the panel's right margin is 234; if the panel is 360
            // wide, the clock's right margin becomes 234 + 360 + 24 = 618.
            var clockMargin = SettingsPanel.Margin.Right + SettingsPanel.Width + 24;
            // The current vertical alignment is kept. A bottom clock gets a 96 bottom margin, and
            // every other alignment gets a 96 top margin.
            var margin = ClockPanel.VerticalAlignment == VerticalAlignment.Bottom
                ? new Thickness(0, 0, clockMargin, 96)
                : new Thickness(0, 96, clockMargin, 0);
            SetClockPosition(HorizontalAlignment.Right, ClockPanel.VerticalAlignment, margin);
        }

        /// <summary>
        /// Caps the settings panel height to the window. Before the window has been measured
        /// ActualHeight is 0, and the method does nothing.
        /// </summary>
        private void ApplySettingsPanelBounds()
        {
            if (ActualHeight <= 0)
            {
                return;
            }

            var bottomClearance = _mode == "gallery" ? 150 : 24;
            // 72 is the panel's top margin. On a 1080-high window this gives 1080 − 72 − 24 = 984,
            // or 858 in gallery mode; a very short window still gets the 420 floor.
            SettingsPanel.MaxHeight = Math.Max(420, ActualHeight - 72 - bottomClearance);
            Dispatcher.BeginInvoke(new Action(ApplyClockSettingsClearance), System.Windows.Threading.DispatcherPriority.Loaded);
        }

        private void SetClockPosition(HorizontalAlignment horizontal, VerticalAlignment vertical, Thickness margin)
        {
            ClockPanel.HorizontalAlignment = horizontal;
            ClockPanel.VerticalAlignment = vertical;
            ClockPanel.Margin = margin;
        }

        /// <summary>
        /// Gallery lays the buttons out horizontally, so spacing goes on the right; the vertical
        /// modes put it below each button.
        /// </summary>
        private void UpdateSystemButtonSpacing()
        {
            foreach (var button in SystemControlsStack.Children.OfType<Button>())
            {
                button.Margin = _mode == "gallery"
                    ? new Thickness(0, 0, 8, 0)
                    : new Thickness(0, 0, 0, 8);
            }
        }

        /// <summary>
        /// Highlights the mode button whose Tag matches _mode, ignoring case. The guard skips this
        /// while the window's initialization is incomplete.
        /// </summary>
        private void ApplyModeSelection()
        {
            if (!IsInitialized)
            {
                return;
            }

            var accent = (Brush)Resources["AccentBrush"];
            var primary = (Brush)Resources["TextPrimaryBrush"];
            foreach (var button in new[] { CanvasModeButton, EdgeModeButton, GalleryModeButton })
            {
                var selected = string.Equals(button.Tag as string, _mode, StringComparison.OrdinalIgnoreCase);
                button.Background = selected ? accent : Brushes.Transparent;
                button.BorderBrush = Brushes.Transparent;
                button.Foreground = selected ? Brushes.White : primary;
            }
        }

        private void Lock_Click(object sender, RoutedEventArgs e)
        {
            ToggleDesktopLock();
        }

        /// <summary>
        /// Flips the lock, saves it, and then refreshes the visuals. Locking closes the settings
        /// panel instantly so that no locked panel stays open.
        /// </summary>
        private void ToggleDesktopLock()
        {
            _locked = !_locked;
            _preferences.IsLocked = _locked;
            SavePreferences();
            if (_locked)
            {
                HideSettingsPanel(animate: false);
            }
            UpdateLockVisual();
        }

        /// <summary>
        /// Reflects _locked on every control the lock affects. The tray items are null until
        /// InitializeTrayIcon has run, hence the checks.
        /// </summary>
        private void UpdateLockVisual()
        {
            LockText.Text = _locked ? "Locked" : "Unlocked";
            LockGlyph.Text = _locked ? "\uE72E" : "\uE785";
            ModeBar.Opacity = _locked ? 0.58 : 1.0;
            NeuroSettingsButton.Opacity = _locked ? 0.58 : 1.0;
            CanvasModeButton.IsEnabled = !_locked;
            EdgeModeButton.IsEnabled = !_locked;
            GalleryModeButton.IsEnabled = !_locked;
            NeuroSettingsButton.IsEnabled = !_locked;
            FilesToggleButton.IsEnabled = !_locked;
            OpenNeuroFilesButton.IsEnabled = !_locked;
            FilesContent.IsEnabled = !_locked;
            AddPinPanel.Visibility = _locked ? Visibility.Collapsed : Visibility.Visible;
            FilesPanel.Opacity = _locked ? 0.72 : 1.0;
            if (_traySettingsItem is not null)
            {
                _traySettingsItem.Enabled = !_locked;
            }
            if (_trayLockItem is not null)
            {
                _trayLockItem.Text = _locked ? "Unlock Neuro Desktop" : "Lock Neuro Desktop";
            }
            UpdateSettingsButtonState();

            // When locked, the files content is collapsed outright. On unlock,
            // ApplyFilesPanelState(false) decides what the files panel shows.
            if (_locked)
            {
                FilesContent.Visibility = Visibility.Collapsed;
                FilesChevron.Text = "\uE70D";
            }
            else
            {
                ApplyFilesPanelState(false);
            }
        }

        /// <summary>
        /// Toggles the settings panel: a visible panel is hidden with animation, otherwise it is
        /// shown. Nothing happens while locked.
        /// </summary>
        private void Settings_Click(object sender, RoutedEventArgs e)
        {
            if (_locked)
            {
                return;
            }

            if (SettingsPanel.Visibility == Visibility.Visible)
            {
                HideSettingsPanel(animate: true);
                return;
            }

            ShowSettingsPanel();
        }

        /// <summary>
        /// Also reached from the tray, which bypasses Settings_Click, so the lock check is repeated
        /// here.
        /// </summary>
        private void ShowSettingsPanel()
        {
            if (_locked)
            {
                return;
            }

            var duration = MotionDuration(210);
            // Bumping the shared version makes any hide still fading out skip its completion
            // handler, so it cannot collapse the panel reopened here.
            _settingsAnimationVersion++;
            // Clearing running animations first lets the starting values below take effect;
            // otherwise a half-finished hide animation would keep controlling opacity and offset.
            SettingsPanel.BeginAnimation(UIElement.OpacityProperty, null);
            SettingsPanelTranslate.BeginAnimation(System.Windows.Media.TranslateTransform.XProperty, null);
            SettingsPanel.Visibility = Visibility.Visible;
            SettingsPanel.IsHitTestVisible = true;
            SettingsPanel.Opacity = 0;
            SettingsPanelTranslate.X = 18;
            // The clearance is applied once now and again after layout, because the panel's
            // measured size may change once it becomes visible.
            ApplyClockSettingsClearance();
            Dispatcher.BeginInvoke(new Action(ApplyClockSettingsClearance), System.Windows.Threading.DispatcherPriority.Loaded);
            UpdateSettingsButtonState();

            if (duration == TimeSpan.Zero)
            {
                SettingsPanel.Opacity = 1;
                SettingsPanelTranslate.X = 0;
                return;
            }

            var easing = new QuadraticEase { EasingMode = EasingMode.EaseOut };
            // The fade is slightly shorter than the slide: for 210 ms at full strength it lasts
            // 210 × 0.86 = 180.6 ms.
            SettingsPanel.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, 1, ScaleMotionDuration(duration, 0.86)) { EasingFunction = easing });
            SettingsPanelTranslate.BeginAnimation(System.Windows.Media.TranslateTransform.XProperty, new DoubleAnimation(18, 0, duration) { EasingFunction = easing });
        }

        /// <summary>
        /// Mirrors ShowSettingsPanel. The version is bumped even when the panel is already hidden,
        /// so any pending hide completion is cancelled either way.
        /// </summary>
        private void HideSettingsPanel(bool animate = true)
        {
            var duration = MotionDuration(150);
            var animationVersion = ++_settingsAnimationVersion;
            if (SettingsPanel.Visibility != Visibility.Visible)
            {
                UpdateSettingsButtonState();
                return;
            }

            SettingsPanel.BeginAnimation(UIElement.OpacityProperty, null);
            SettingsPanelTranslate.BeginAnimation(System.Windows.Media.TranslateTransform.XProperty, null);
            // The instant path resets opacity and offset to their resting values, so the next show
            // starts from a known state.
            if (!animate || duration == TimeSpan.Zero)
            {
                SettingsPanel.Visibility = Visibility.Collapsed;
                SettingsPanel.Opacity = 1;
                SettingsPanelTranslate.X = 0;
                ApplyClockPositionOverride();
                UpdateSettingsButtonState();
                return;
            }

            // The fading panel stops taking clicks, letting input reach what lies beneath; the
            // completion handler turns hit testing back on.
            SettingsPanel.IsHitTestVisible = false;
            var fade = new DoubleAnimation(SettingsPanel.Opacity, 0, ScaleMotionDuration(duration, 0.93));
            fade.Completed += (_, _) =>
            {
                // A newer show or hide has started since this fade began, so this completion must
                // not touch the panel.
                if (animationVersion != _settingsAnimationVersion)
                {
                    return;
                }
                SettingsPanel.Visibility = Visibility.Collapsed;
                SettingsPanel.IsHitTestVisible = true;
                SettingsPanel.Opacity = 1;
                SettingsPanelTranslate.X = 0;
                // Restores the clock to its preferred placement now that the panel no longer needs
                // clearance.
                ApplyClockPositionOverride();
                UpdateSettingsButtonState();
            };
            SettingsPanel.BeginAnimation(UIElement.OpacityProperty, fade);
            SettingsPanelTranslate.BeginAnimation(
                System.Windows.Media.TranslateTransform.XProperty,
                new DoubleAnimation(SettingsPanelTranslate.X, 18, duration) { EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseIn } });
        }

        /// <summary>
        /// Motion needs both the user preference not set to "off" (any case) and Windows
        /// client-area animations enabled.
        /// </summary>
        private bool MotionEnabled =>
            !string.Equals(_preferences.AnimationStrength, "off", StringComparison.OrdinalIgnoreCase) &&
            SystemParameters.ClientAreaAnimation;

        private TimeSpan MotionDuration(int normalMilliseconds)
        {
            if (!MotionEnabled)
            {
                return TimeSpan.Zero;
            }

            // These string matches are case-sensitive, unlike the "off" check; unknown strengths
            // use the full 1.0 scale.
            var scale = _preferences.AnimationStrength switch
            {
                "subtle" => 0.7,
                "smooth" => 1.0,
                _ => 1.0,
            };
            // The 1 ms floor keeps an enabled duration from ever equalling TimeSpan.Zero, which
            // callers treat as motion disabled.
            return TimeSpan.FromMilliseconds(Math.Max(1, normalMilliseconds * scale));
        }

        /// <summary>
        /// Shortens or stretches an existing duration, again with a 1 ms floor so the result stays
        /// non-zero.
        /// </summary>
        private static TimeSpan ScaleMotionDuration(TimeSpan duration, double multiplier) =>
            TimeSpan.FromMilliseconds(Math.Max(1, duration.TotalMilliseconds * multiplier));

        /// <summary>
        /// Hover grow factor. Values other than the two named strengths, including "off", use
        /// 1.025; with motion off AnimateFloatingButton resets the scale to 1 anyway.
        /// </summary>
        private double MotionHoverScale =>
            _preferences.AnimationStrength switch
            {
                "subtle" => 1.015,
                "smooth" => 1.02,
                _ => 1.025,
            };

        private void FloatingButton_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e) =>
            AnimateFloatingButton(sender as Button, MotionHoverScale, 130);

        private void FloatingButton_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e) =>
            AnimateFloatingButton(sender as Button, 1.0, 140);

        /// <summary>
        /// The press shrink only applies when motion is on; with motion off the target is 1.0.
        /// </summary>
        private void FloatingButton_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e) =>
            AnimateFloatingButton(sender as Button, MotionEnabled ? 0.965 : 1.0, 60);

        private void FloatingButton_MouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e) =>
            AnimateFloatingButton(sender as Button, MotionHoverScale, 100);

        /// <summary>
        /// Selected choices carry the accent brush and keep it on hover. The check compares brush
        /// references, so a different brush instance in the same colour counts as unselected.
        /// </summary>
        private void SettingsChoice_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            if (sender is Button button && !ReferenceEquals(button.Background, Resources["AccentBrush"]))
            {
                button.Background = (Brush)Resources["SettingsChoiceHoverBrush"];
            }
        }

        private void SettingsChoice_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            if (sender is Button button && !ReferenceEquals(button.Background, Resources["AccentBrush"]))
            {
                button.Background = (Brush)Resources["SettingsChoiceBrush"];
            }
        }

        /// <summary>
        /// Scales the button's template part named "Chrome", which must be a Border whose
        /// RenderTransform is a ScaleTransform; any other template makes this a no-op. Each
        /// animation starts from the current scale, so an interrupted hover continues smoothly
        /// rather than jumping.
        /// </summary>
        private void AnimateFloatingButton(Button? button, double targetScale, int normalMilliseconds)
        {
            if (button?.Template.FindName("Chrome", button) is not Border chrome || chrome.RenderTransform is not ScaleTransform scale)
            {
                return;
            }

            var duration = MotionDuration(normalMilliseconds);
            // With motion off, running animations are removed and the scale is forced back to 1,
            // so a button left mid-animation does not stay enlarged.
            if (duration == TimeSpan.Zero)
            {
                scale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
                scale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
                scale.ScaleX = 1;
                scale.ScaleY = 1;
                return;
            }

            var easing = new QuadraticEase { EasingMode = EasingMode.EaseOut };
            scale.BeginAnimation(ScaleTransform.ScaleXProperty, new DoubleAnimation(scale.ScaleX, targetScale, duration) { EasingFunction = easing });
            scale.BeginAnimation(ScaleTransform.ScaleYProperty, new DoubleAnimation(scale.ScaleY, targetScale, duration) { EasingFunction = easing });
        }

        /// <summary>
        /// Fades a context menu in on every open, first clearing any earlier fade so it restarts
        /// from 0.
        /// </summary>
        private void ContextMenu_Opened(object sender, RoutedEventArgs e)
        {
            if (sender is not ContextMenu menu)
            {
                return;
            }

            var duration = MotionDuration(140);
            menu.BeginAnimation(UIElement.OpacityProperty, null);
            if (duration == TimeSpan.Zero)
            {
                menu.Opacity = 1;
                return;
            }

            menu.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, 1, duration) { EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut } });
        }

        /// <summary>
        /// Swaps the settings button icon to match whether the panel is visible. The guard skips
        /// this while initialization is incomplete.
        /// </summary>
        private void UpdateSettingsButtonState()
        {
            if (!IsInitialized)
            {
                return;
            }

            var open = SettingsPanel.Visibility == Visibility.Visible;
            SettingsClosedIcon.Visibility = open ? Visibility.Collapsed : Visibility.Visible;
            SettingsOpenIcon.Visibility = open ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Creates the tray icon at most once. Windows Forms menu events are marshalled to the WPF
        /// dispatcher with Dispatcher.Invoke before they touch the window.
        /// </summary>
        private void InitializeTrayIcon()
        {
            if (_trayIcon is not null)
            {
                return;
            }

            try
            {
                // Any failure while reading or parsing the embedded icon falls through to the
                // system application icon below.
                var iconResource = Application.GetResourceStream(new Uri("pack://application:,,,/Assets/neuro.ico"));
                if (iconResource is not null)
                {
                    using var loadedIcon = new Icon(iconResource.Stream);
                    // The clone outlives the using block that disposes loadedIcon, and the
                    // NotifyIcon keeps using it.
                    _trayDrawingIcon = (Icon)loadedIcon.Clone();
                }
            }
            catch
            {
                _trayDrawingIcon = null;
            }

            if (_trayDrawingIcon is null)
            {
                _trayDrawingIcon = (Icon)SystemIcons.Application.Clone();
            }

            var menu = new Forms.ContextMenuStrip();
            _traySettingsItem = new Forms.ToolStripMenuItem("Open Neuro Settings");
            // Activate brings the window forward before the panel opens; ShowSettingsPanel still
            // refuses while locked, even though UpdateLockVisual also disables this item.
            _traySettingsItem.Click += (_, _) => Dispatcher.Invoke(() =>
            {
                Activate();
                ShowSettingsPanel();
            });
            _trayLockItem = new Forms.ToolStripMenuItem("Lock Neuro Desktop");
            _trayLockItem.Click += (_, _) => Dispatcher.Invoke(ToggleDesktopLock);
            var restartItem = new Forms.ToolStripMenuItem("Restart Neuro Desktop");
            restartItem.Click += (_, _) => Dispatcher.Invoke(RestartNeuroDesktop);
            var exitItem = new Forms.ToolStripMenuItem("Exit Neuro Desktop");
            exitItem.Click += (_, _) => Dispatcher.Invoke(Close);
            menu.Items.Add(_traySettingsItem);
            menu.Items.Add(_trayLockItem);
            menu.Items.Add(restartItem);
            menu.Items.Add(new Forms.ToolStripSeparator());
            menu.Items.Add(exitItem);

            _trayIcon = new Forms.NotifyIcon
            {
                Text = "Neuro Desktop",
                Icon = _trayDrawingIcon,
                Visible = true,
                ContextMenuStrip = menu
            };
            // Double-clicking the tray icon opens settings, but is ignored entirely while the
            // desktop is locked.
            _trayIcon.DoubleClick += (_, _) => Dispatcher.Invoke(() =>
            {
                if (_locked)
                {
                    return;
                }
                Activate();
                ShowSettingsPanel();
            });
        }
    }
}
