using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Forms;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Win32;
using Brush = System.Windows.Media.Brush;
using Brushes = System.Windows.Media.Brushes;
using Button = System.Windows.Controls.Button;
using DataFormats = System.Windows.DataFormats;
using MessageBox = System.Windows.MessageBox;
using Orientation = System.Windows.Controls.Orientation;
using Point = System.Windows.Point;
using Size = System.Windows.Size;

namespace NeuroDesktop;

public partial class MainWindow : Window, INotifyPropertyChanged
{
    private void OpenPinIncline(PinSection section, Button anchor)
    {
        _pinInclineAnimationVersion++;
        PinInclineSurface.BeginAnimation(OpacityProperty, null);
        PinInclineScale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
        PinInclineScale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
        PinInclineTranslate.BeginAnimation(TranslateTransform.XProperty, null);
        PinInclineTranslate.BeginAnimation(TranslateTransform.YProperty, null);
        PinInclineItemsControl.Tag = section;
        PinInclineItemsControl.ItemsSource = section.Items;
        PinInclineGlyph.Text = section.Glyph;
        PinInclineTitle.Text = section.Name;
        PinInclineCount.Text = section.Items.Count == 1 ? "1 item" : $"{section.Items.Count} items";
        PinInclineSurface.Visibility = Visibility.Visible;
        PinInclineSurface.Opacity = 0;
        PinInclineSurface.Measure(new Size(720, 560));
        PinInclineSurface.UpdateLayout();

        double width = Math.Min(720, Math.Max(96, PinInclineSurface.ActualWidth > 0 ? PinInclineSurface.ActualWidth : PinInclineSurface.DesiredSize.Width));
        double height = Math.Min(560, Math.Max(96, PinInclineSurface.ActualHeight > 0 ? PinInclineSurface.ActualHeight : PinInclineSurface.DesiredSize.Height));
        var anchorOrigin = anchor.TranslatePoint(new Point(0, 0), CanvasRoot);
        double left;
        double top;
        if (section.ExpansionOrientation == Orientation.Horizontal)
        {
            double rightCandidate = anchorOrigin.X + anchor.ActualWidth + 8;
            bool revealRight = rightCandidate + width <= CanvasRoot.ActualWidth - 18;
            left = revealRight ? rightCandidate : anchorOrigin.X - width - 8;
            top = anchorOrigin.Y + (anchor.ActualHeight - height) / 2;
            _pinInclineMotionX = revealRight ? -7 : 7;
            _pinInclineMotionY = 0;
        }
        else
        {
            left = anchorOrigin.X + (anchor.ActualWidth - width) / 2;
            double belowCandidate = anchorOrigin.Y + anchor.ActualHeight + 8;
            bool revealDown = belowCandidate + height <= CanvasRoot.ActualHeight - 64;
            top = revealDown ? belowCandidate : anchorOrigin.Y - height - 8;
            _pinInclineMotionX = 0;
            _pinInclineMotionY = revealDown ? -7 : 7;
        }

        if (!_preferences.InclinedLayout)
        {
            _pinInclineMotionX = _pinInclineMotionY = 0;
        }
        left = Math.Clamp(left, 18, Math.Max(18, CanvasRoot.ActualWidth - width - 18));
        top = Math.Clamp(top, 72, Math.Max(72, CanvasRoot.ActualHeight - height - 64));

        PinInclineSurface.Margin = new Thickness(left, top, 0, 0);
        PinInclineScale.ScaleX = PinInclineScale.ScaleY = 0.985;
        PinInclineTranslate.X = _pinInclineMotionX * 1.5;
        PinInclineTranslate.Y = _pinInclineMotionY * 1.5;
        var duration = MotionDuration(205);
        if (duration == TimeSpan.Zero)
        {
            PinInclineSurface.Opacity = 1;
            PinInclineScale.ScaleX = PinInclineScale.ScaleY = 1;
            PinInclineTranslate.X = PinInclineTranslate.Y = 0;
            return;
        }
        var easing = new CubicEase { EasingMode = EasingMode.EaseOut };
        PinInclineSurface.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, ScaleMotionDuration(duration, 0.82)) { EasingFunction = easing });
        PinInclineScale.BeginAnimation(ScaleTransform.ScaleXProperty, new DoubleAnimation(0.985, 1, duration) { EasingFunction = easing });
        PinInclineScale.BeginAnimation(ScaleTransform.ScaleYProperty, new DoubleAnimation(0.985, 1, duration) { EasingFunction = easing });
        if (_pinInclineMotionX != 0)
        {
            PinInclineTranslate.BeginAnimation(TranslateTransform.XProperty, new DoubleAnimation(_pinInclineMotionX, 0, duration) { EasingFunction = easing });
        }
        if (_pinInclineMotionY != 0)
        {
            PinInclineTranslate.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(_pinInclineMotionY, 0, duration) { EasingFunction = easing });
        }
    }

    private void ClosePinIncline()
    {
        if (PinInclineSurface.Visibility != Visibility.Visible)
        {
            return;
        }

        var version = ++_pinInclineAnimationVersion;
        var duration = MotionDuration(155);
        if (duration == TimeSpan.Zero)
        {
            PinInclineSurface.Visibility = Visibility.Collapsed;
            return;
        }
        var easing = new CubicEase { EasingMode = EasingMode.EaseIn };
        var opacityExit = new DoubleAnimation(PinInclineSurface.Opacity, 0, duration) { EasingFunction = easing };
        opacityExit.Completed += (_, _) =>
        {
            if (version != _pinInclineAnimationVersion)
            {
                return;
            }
            PinInclineSurface.Visibility = Visibility.Collapsed;
            PinInclineSurface.Opacity = 1;
            PinInclineScale.ScaleX = PinInclineScale.ScaleY = 1;
            PinInclineTranslate.X = PinInclineTranslate.Y = 0;
        };
        PinInclineSurface.BeginAnimation(OpacityProperty, opacityExit);
        PinInclineScale.BeginAnimation(ScaleTransform.ScaleXProperty, new DoubleAnimation(PinInclineScale.ScaleX, 0.985, duration) { EasingFunction = easing });
        PinInclineScale.BeginAnimation(ScaleTransform.ScaleYProperty, new DoubleAnimation(PinInclineScale.ScaleY, 0.985, duration) { EasingFunction = easing });
        if (_pinInclineMotionX != 0)
        {
            PinInclineTranslate.BeginAnimation(TranslateTransform.XProperty, new DoubleAnimation(0, _pinInclineMotionX, duration) { EasingFunction = easing });
        }
        if (_pinInclineMotionY != 0)
        {
            PinInclineTranslate.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(0, _pinInclineMotionY, duration) { EasingFunction = easing });
        }
    }

    private void ClosePinInclineImmediate()
    {
        _pinInclineAnimationVersion++;
        PinInclineSurface.BeginAnimation(OpacityProperty, null);
        PinInclineTranslate.BeginAnimation(TranslateTransform.XProperty, null);
        PinInclineTranslate.BeginAnimation(TranslateTransform.YProperty, null);
        PinInclineSurface.Visibility = Visibility.Collapsed;
        PinInclineSurface.Opacity = 1;
        PinInclineTranslate.X = PinInclineTranslate.Y = 0;
        foreach (var section in PinSections) section.IsExpanded = false;
    }

    private void ApplyPinGridSettings()
    {
        if (!IsInitialized)
        {
            return;
        }

        Dispatcher.BeginInvoke((Action)ConfigurePinGroupScrollers, DispatcherPriority.Loaded);
    }

    private void UpdatePinGridChoiceSelections()
    {
        if (!IsInitialized)
        {
            return;
        }

        var accent = (Brush)Resources["AccentBrush"];
        var normal = (Brush)Resources["SettingsChoiceBrush"];
        var normalText = (Brush)Resources["TextPrimaryBrush"];
        var columnButtons = new (Button Button, int Value)[]
        {
            (PinColumns2Button, 2),
            (PinColumns3Button, 3),
            (PinColumns4Button, 4),
            (PinColumns5Button, 5),
            (PinColumns6Button, 6)
        };
        foreach (var item in columnButtons)
        {
            ApplyPinChoiceVisual(item.Button, _preferences.PinGridColumns == item.Value, accent, normal, normalText);
        }
        ApplyPinChoiceVisual(PinFlowHorizontalButton, _preferences.PinGroupFlow == "horizontal", accent, normal, normalText);
        ApplyPinChoiceVisual(PinFlowVerticalButton, _preferences.PinGroupFlow == "vertical", accent, normal, normalText);
        ApplyPinChoiceVisual(PinExpansionHorizontalButton, _preferences.PinExpansionFlow == "horizontal", accent, normal, normalText);
        ApplyPinChoiceVisual(PinExpansionVerticalButton, _preferences.PinExpansionFlow == "vertical", accent, normal, normalText);
        ApplyPinChoiceVisual(CategoryLayoutVerticalButton, _preferences.PinGroupFlow == "vertical", accent, normal, normalText);
        ApplyPinChoiceVisual(CategoryLayoutHorizontalButton, _preferences.PinGroupFlow == "horizontal", accent, normal, normalText);
    }

    private void ApplyPinChoiceVisual(Button button, bool selected, Brush accent, Brush normal, Brush normalText)
    {
        button.Background = selected ? accent : normal;
        button.BorderBrush = selected ? accent : (Brush)Resources["StrokeBrush"];
        button.Foreground = selected ? Brushes.White : normalText;
    }

    private void UpdateSettingsIconSizeSelection()
    {
        if (!IsInitialized)
        {
            return;
        }

        var accent = (Brush)Resources["AccentBrush"];
        var normal = (Brush)Resources["SettingsChoiceBrush"];
        var normalText = (Brush)Resources["TextPrimaryBrush"];
        var choices = new (Button Button, int Size)[]
        {
            (SettingsSmallIconButton, 48),
            (SettingsMediumIconButton, 60),
            (SettingsLargeIconButton, 76)
        };
        foreach (var choice in choices)
        {
            bool selected = _preferences.IconSize == choice.Size;
            choice.Button.Background = selected ? accent : normal;
            choice.Button.BorderBrush = selected ? accent : (Brush)Resources["StrokeBrush"];
            choice.Button.Foreground = selected ? Brushes.White : normalText;
        }
    }

    private void UpdateSettingsChoiceSelections()
    {
        if (!IsInitialized)
        {
            return;
        }

        UpdateChoiceButtons(new[]
        {
            (DefaultRememberButton, "remember"),
            (DefaultCanvasButton, "canvas"),
            (DefaultEdgeButton, "edge"),
            (DefaultGalleryButton, "gallery")
        }, _preferences.DefaultLayout);

        UpdateChoiceButtons(new[]
        {
            (ClockSmallButton, "small"),
            (ClockMediumButton, "medium"),
            (ClockLargeButton, "large")
        }, _preferences.ClockSize);

        UpdateChoiceButtons(new[]
        {
            (AnimationOffButton, "off"),
            (AnimationSubtleButton, "subtle"),
            (AnimationNormalButton, "normal"),
            (AnimationSmoothButton, "smooth")
        }, _preferences.AnimationStrength);

        UpdateChoiceButtons(new[]
        {
            (FilesStartExpandedButton, "expanded"),
            (FilesStartCollapsedButton, "collapsed"),
            (FilesStartRememberButton, "remember")
        }, _preferences.FilesStartupState);

        UpdateChoiceButtons(new[]
        {
            (PresenceTrayButton, "tray"),
            (PresenceTaskbarButton, "taskbar"),
            (PresenceRememberButton, "remember")
        }, _preferences.AppPresence);
    }

    private void UpdateChoiceButtons(IEnumerable<(Button Button, string Value)> choices, string? selectedValue)
    {
        var accent = (Brush)Resources["AccentBrush"];
        var normal = (Brush)Resources["SettingsChoiceBrush"];
        var normalText = (Brush)Resources["TextPrimaryBrush"];
        foreach (var choice in choices)
        {
            bool selected = string.Equals(choice.Value, selectedValue, StringComparison.OrdinalIgnoreCase);
            choice.Button.Background = selected ? accent : normal;
            choice.Button.BorderBrush = selected ? accent : (Brush)Resources["StrokeBrush"];
            choice.Button.Foreground = selected ? Brushes.White : normalText;
        }
    }

    private void ApplyClockPreferences()
    {
        (double TimeSize, double DateSize) size = _preferences.ClockSize switch
        {
            "small" => (58, 14),
            "large" => (102, 20),
            _ => (82, 17)
        };

        ClockTimeText.FontSize = size.TimeSize;
        ClockDateText.FontSize = size.DateSize;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CurrentTime)));
        ApplyClockPositionOverride();
        Dispatcher.BeginInvoke((Action)ApplyClockContrast, DispatcherPriority.Loaded);
    }

    private void ApplyClockContrast()
    {
        if (!IsInitialized)
        {
            return;
        }
        if (!_preferences.AutomaticClockContrast || _wallpaperBitmap == null || ActualWidth <= 0 || ActualHeight <= 0 || ClockPanel.ActualWidth <= 0)
        {
            Resources["ClockTextBrush"] = Resources["TextPrimaryBrush"];
            ClockPanel.Effect = null;
            return;
        }

        try
        {
            var clockCenter = ClockPanel.TranslatePoint(new Point(ClockPanel.ActualWidth / 2, ClockPanel.ActualHeight / 2), CanvasRoot);
            var bitmap = _wallpaperBitmap.Format == System.Windows.Media.PixelFormats.Bgra32
                ? _wallpaperBitmap
                : new FormatConvertedBitmap(_wallpaperBitmap, System.Windows.Media.PixelFormats.Bgra32, null, 0);
            double scale = Math.Max(ActualWidth / bitmap.PixelWidth, ActualHeight / bitmap.PixelHeight);
            double drawnLeft = (bitmap.PixelWidth * scale - ActualWidth) / 2;
            double drawnTop = (bitmap.PixelHeight * scale - ActualHeight) / 2;
            int sourceX = Math.Clamp((int)Math.Round((clockCenter.X + drawnLeft) / scale), 0, bitmap.PixelWidth - 1);
            int sourceY = Math.Clamp((int)Math.Round((clockCenter.Y + drawnTop) / scale), 0, bitmap.PixelHeight - 1);
            var pixel = new byte[4];
            bitmap.CopyPixels(new System.Windows.Int32Rect(sourceX, sourceY, 1, 1), pixel, 4, 0);
            double luminance = (0.2126 * pixel[2] + 0.7152 * pixel[1] + 0.0722 * pixel[0]) / 255.0;
            bool darkAreaBehind = luminance > 0.58;
            Resources["ClockTextBrush"] = Brush(darkAreaBehind ? "#E6000000" : "#F2FFFFFF");
            ClockPanel.Effect = new DropShadowEffect
            {
                BlurRadius = 8,
                ShadowDepth = 1,
                Opacity = darkAreaBehind ? 0.18 : 0.42,
                Color = darkAreaBehind ? Colors.White : Colors.Black
            };
        }
        catch
        {
            // Preserve a readable default.
            Resources["ClockTextBrush"] = Resources["TextPrimaryBrush"];
            ClockPanel.Effect = null;
        }
    }

    private void ResetLayout_Click(object sender, RoutedEventArgs e)
    {
        if (_locked)
        {
            return;
        }

        _mode = "canvas";
        _preferences.IconSize = 60;
        _preferences.FilesExpanded = false;
        _preferences.ClockPosition = "recommended";
        FilesExpandedToggle.IsChecked = false;
        ClockPositionComboBox.SelectedValue = "recommended";
        SaveMode();
        SavePreferences();
        ApplyMode(true);
        ApplyClockPreferences();
        ApplyIconSize();
        ApplyFilesPanelState(animate: false);
        UpdateSettingsIconSizeSelection();
    }

    private void RefreshDesktop_Click(object sender, RoutedEventArgs e)
    {
        if (_locked)
        {
            return;
        }

        LoadWindowsWallpaper();
        PinnedItems.Clear();
        DesktopFiles.Clear();
        LoadPins();
        LoadDesktopItems();
        RefreshRecentFiles();
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(FilesSectionVisibility)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(FilesCountText)));
        ApplyIconSize();
    }

    private void PasteDesktop_Click(object sender, RoutedEventArgs e)
    {
        if (_locked || !System.Windows.Clipboard.ContainsFileDropList())
        {
            return;
        }

        foreach (string path in System.Windows.Clipboard.GetFileDropList().Cast<string>())
        {
            ImportIntoNeuroAsync(path, IsInWindowsDesktop(path));
        }
    }

    private void NewFolder_Click(object sender, RoutedEventArgs e)
    {
        if (_locked)
        {
            return;
        }

        try
        {
            var foldersFolder = Path.Combine(NeuroLibraryFolder, "Folders");
            Directory.CreateDirectory(foldersFolder);
            var folder = UniquePath(Path.Combine(foldersFolder, "New folder"));
            Directory.CreateDirectory(folder);
            AddDesktopFile(folder);
        }
        catch { }
    }

    private void OpenDesktop_Click(object sender, RoutedEventArgs e) => OpenFolder(NeuroLibraryFolder);

    private void OpenOrganized_Click(object sender, RoutedEventArgs e)
    {
        if (_locked)
        {
            return;
        }

        try { Directory.CreateDirectory(OrganizedFolder); } catch { }
        OpenFolder(OrganizedFolder);
    }

    private void UndoOrganization_Click(object sender, RoutedEventArgs e)
    {
        if (_locked)
        {
            return;
        }

        var latest = _operationJournal.LastUndoable();
        (string Source, string Destination)? undo = latest is null ? _lastOrganizedMove : (latest.Source, latest.Destination);
        if (undo == null || !(File.Exists(undo.Value.Destination) || Directory.Exists(undo.Value.Destination)))
        {
            return;
        }

        try
        {
            var restorePath = UniquePath(undo.Value.Source);
            if (File.Exists(undo.Value.Destination))
            {
                File.Move(undo.Value.Destination, restorePath);
            }
            else
            {
                Directory.Move(undo.Value.Destination, restorePath);
            }
            if (latest is not null)
            {
                _operationJournal.MarkUndone(latest.Id);
            }
            _lastOrganizedMove = null;
            RemoveDesktopFile(undo.Value.Destination);
        }
        catch (Exception ex)
        {
            WriteDiagnostic("UndoOrganization", ex);
        }
    }

    private void ChangeBackground_Click(object sender, RoutedEventArgs e) => LaunchTarget("ms-settings:personalization-background");
    private void DisplaySettings_Click(object sender, RoutedEventArgs e) => LaunchTarget("ms-settings:display");
    private void Personalize_Click(object sender, RoutedEventArgs e) => LaunchTarget("ms-settings:personalization");

    private void OpenFolder(string path)
    {
        if (_locked)
        {
            return;
        }

        try { Process.Start(new ProcessStartInfo(path) { UseShellExecute = true }); }
        catch { }
    }

    private void LaunchTarget(string target)
    {
        if (_locked)
        {
            return;
        }

        try
        {
            Process.Start(new ProcessStartInfo(target) { UseShellExecute = true });
        }
        catch { }
    }

    private static string UniquePath(string requestedPath)
    {
        if (!File.Exists(requestedPath) && !Directory.Exists(requestedPath))
        {
            return requestedPath;
        }

        string directory = Path.GetDirectoryName(requestedPath)!;
        string extension = Path.GetExtension(requestedPath);
        string name = Path.GetFileNameWithoutExtension(requestedPath);
        for (int number = 2; ; number++)
        {
            string candidate = Path.Combine(directory, $"{name} ({number}){extension}");
            if (!File.Exists(candidate) && !Directory.Exists(candidate))
            {
                return candidate;
            }
        }
    }

    private static void CopyDirectory(string source, string destination)
    {
        Directory.CreateDirectory(destination);
        foreach (string file in Directory.EnumerateFiles(source))
            File.Copy(file, UniquePath(Path.Combine(destination, Path.GetFileName(file))));
        foreach (string child in Directory.EnumerateDirectories(source))
            CopyDirectory(child, Path.Combine(destination, Path.GetFileName(child)));
    }

    private void SystemSlot_Click(object sender, RoutedEventArgs e)
    {
        if (_locked || sender is not FrameworkElement { Tag: string target })
        {
            return;
        }

        try { Process.Start(new ProcessStartInfo(target) { UseShellExecute = true }); }
        catch { }
    }

    private void Mail_Click(object sender, RoutedEventArgs e)
    {
        if (_locked)
        {
            return;
        }

        try
        {
            // Do not hard-code an email provider. Ask Windows for the application
            // currently registered to handle mailto links and launch that executable.
            var mailApplication = QueryAssociationExecutable("mailto");
            if (string.IsNullOrWhiteSpace(mailApplication) || !File.Exists(mailApplication))
            {
                throw new InvalidOperationException("Windows did not return an executable for the default mail application.");
            }

            Process.Start(new ProcessStartInfo(mailApplication) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            WriteDiagnostic("OpenDefaultMailApp", ex);
        }
    }
}
