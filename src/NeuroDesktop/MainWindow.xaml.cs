/*
 * Copies dropped files, images, links and text into category folders under NeuroLibraryFolder, and
 * turns shortcuts dropped on the pinned panel into pins; it also drives the files panel animation,
 * app presence and pin grid settings. Desktop_Drop sends each dropped path either to PinItem or to
 * ImportIntoNeuroAsync, which copies it and then registers the copy through PinItem or
 * AddDesktopFile. Drops that carry no file list try an image first and fall back to text. Most
 * handlers return early while _locked is set; otherwise they write to _preferences, call
 * SavePreferences, then rebuild pin sections and refresh the setting selections. Drop-path
 * failures are caught and appended to crash.log under local application data instead of being
 * shown.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Input;
using System.Threading.Tasks;
using System.Windows.Interop;
using Forms = System.Windows.Forms;
using Orientation = System.Windows.Controls.Orientation;
using WinPoint = System.Windows.Point;

namespace NeuroDesktop;

public partial class MainWindow : Window, INotifyPropertyChanged
{
    private void AppPresence_Click(object sender, RoutedEventArgs e)
    {
        // The Tag carries the presence value, such as "tray", "taskbar" or "remember"; a locked
        // window or a sender of any other kind is ignored.
        if (_locked || sender is not Button { Tag: string presence }) return;
        _preferences.AppPresence = presence;
        // Only concrete choices go into LastAppPresence, so picking "remember" keeps the previous
        // concrete choice for EffectiveAppPresence to resolve.
        if (presence is "tray" or "taskbar") _preferences.LastAppPresence = presence;
        SavePreferences();
        ApplyAppPresence();
        UpdateSettingsChoiceSelections();
    }

    /// <summary>
    /// "remember" resolves to taskbar only when LastAppPresence is "taskbar"; any other stored
    /// value, including unset, resolves to tray. Non-remember values pass through unchanged.
    /// </summary>
    private string EffectiveAppPresence => _preferences.AppPresence == "remember"
        ? _preferences.LastAppPresence == "taskbar" ? "taskbar" : "tray"
        : _preferences.AppPresence;

    private void ApplyAppPresence()
    {
        // Taskbar and tray are exclusive: any value other than "taskbar" hides the taskbar button
        // and shows the tray icon. If the tray icon doesn't exist yet, only ShowInTaskbar changes.
        var taskbar = EffectiveAppPresence == "taskbar";
        ShowInTaskbar = taskbar;
        if (_trayIcon != null) _trayIcon.Visible = !taskbar;
    }

    private void RestartNeuroDesktop()
    {
        try
        {
            // ProcessPath can be null; then nothing is started and this window stays open.
            var executable = Environment.ProcessPath;
            if (string.IsNullOrWhiteSpace(executable)) return;
            Process.Start(new ProcessStartInfo(executable) { UseShellExecute = true });
            // Close runs only after Process.Start returns, so a launch that throws is logged and
            // leaves the current instance running.
            Close();
        }
        catch (Exception error)
        {
            WriteDiagnostic("RestartNeuroDesktop", error);
        }
    }

    private void FilesToggle_Click(object sender, RoutedEventArgs e)
    {
        if (_locked) return;
        // Flipped before ApplyFilesPanelState, which reads FilesExpanded to choose the expand or
        // collapse branch.
        _preferences.FilesExpanded = !_preferences.FilesExpanded;
        ApplyFilesPanelState(animate: true);
        SavePreferences();
    }

    private void ApplyFilesStartupPreference()
    {
        // Only "expanded" and "collapsed" override the stored FilesExpanded; any other startup
        // state keeps whatever value the preferences already hold.
        if (_preferences.FilesStartupState == "expanded") _preferences.FilesExpanded = true;
        else if (_preferences.FilesStartupState == "collapsed") _preferences.FilesExpanded = false;
    }

    private void ApplyFilesPanelState(bool animate = false)
    {
        // Each call bumps the version. A collapse fade that finishes after a newer call sees a
        // mismatch and skips hiding, so collapsing and then quickly expanding doesn't leave the
        // panel collapsed.
        var animationVersion = ++_filesAnimationVersion;
        FilesChevron.Text = _preferences.FilesExpanded ? "\uE70E" : "\uE70D";
        // Read before the animations are removed below, which would restore the local value.
        var currentOpacity = FilesContent.Opacity;
        // Passing null removes any running animation, so the local Opacity and Y values set below
        // are not overridden by an earlier one.
        FilesContent.BeginAnimation(UIElement.OpacityProperty, null);
        FilesContentTranslate.BeginAnimation(System.Windows.Media.TranslateTransform.YProperty, null);
        // A zero duration, always the case when animate is false, takes the immediate branches and
        // jumps straight to the final state.
        var duration = animate ? MotionDuration(180) : TimeSpan.Zero;
        if (_preferences.FilesExpanded)
        {
            FilesContent.Visibility = Visibility.Visible;
            if (duration == TimeSpan.Zero)
            {
                FilesContent.Opacity = 1;
                FilesContentTranslate.Y = 0;
                return;
            }

            // The expand starts transparent and 8 units up, then eases to full opacity at rest.
            FilesContent.Opacity = 0;
            FilesContentTranslate.Y = -8;
            var easing = new QuadraticEase { EasingMode = EasingMode.EaseOut };
            FilesContent.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation { From = 0, To = 1, Duration = duration, EasingFunction = easing });
            FilesContentTranslate.BeginAnimation(System.Windows.Media.TranslateTransform.YProperty,
                new DoubleAnimation { From = -8, To = 0, Duration = duration, EasingFunction = easing });
            return;
        }
        if (duration == TimeSpan.Zero)
        {
            FilesContent.Visibility = Visibility.Collapsed;
            FilesContent.Opacity = 1;
            FilesContentTranslate.Y = 0;
            return;
        }

        // The collapse fades from the current opacity, so interrupting a half-finished expand
        // doesn't snap back to fully visible first.
        var fade = new DoubleAnimation { From = currentOpacity, To = 0, Duration = duration };
        fade.Completed += (_, _) =>
        {
            // Stale completion: a newer ApplyFilesPanelState call has taken over.
            if (animationVersion != _filesAnimationVersion) return;
            // The panel is collapsed only after the fade ends. Opacity and offset are then reset,
            // so the next immediate expand shows it at full opacity.
            FilesContent.Visibility = Visibility.Collapsed;
            FilesContent.Opacity = 1;
            FilesContentTranslate.Y = 0;
        };
        FilesContent.BeginAnimation(UIElement.OpacityProperty, fade);
        FilesContentTranslate.BeginAnimation(System.Windows.Media.TranslateTransform.YProperty, new DoubleAnimation { From = FilesContentTranslate.Y, To = -8, Duration = duration });
    }

    private void OpenNeuroFiles_Click(object sender, RoutedEventArgs e) => OpenFolder(NeuroLibraryFolder);

    private void OpenCategory_Click(object sender, RoutedEventArgs e)
    {
        // The Tag is a subfolder name under NeuroLibraryFolder. Creating it first lets an empty
        // category open; creation errors are swallowed and OpenFolder still runs.
        if (_locked || sender is not FrameworkElement { Tag: string folder }) return;
        var path = Path.Combine(NeuroLibraryFolder, folder);
        try { Directory.CreateDirectory(path); } catch { }
        OpenFolder(path);
    }

    private void Desktop_DragOver(object sender, DragEventArgs e)
    {
        try
        {
            // The effect only signals intent: Move over the pinned panel, Copy anywhere else, and
            // no-drop for unsupported data or a locked window.
            if (_locked || !HasSupportedDropData(e.Data))
                e.Effects = DragDropEffects.None;
            else
                e.Effects = IsDropOver(PinnedPanel, e) ? DragDropEffects.Move : DragDropEffects.Copy;
        }
        catch (Exception error)
        {
            e.Effects = DragDropEffects.None;
            WriteDiagnostic("DragOver", error);
        }
        finally
        {
            // Set in finally, so the event is marked handled even when reading the data throws.
            e.Handled = true;
        }
    }

    private async void Desktop_Drop(object sender, DragEventArgs e)
    {
        // Set first, so every return path, including exceptions, leaves the drop handled.
        e.Handled = true;
        try
        {
            if (_locked || e.Data == null) return;
            // Every offered format is logged to drag.log before any handling.
            WriteDropFormats(e.Data);

            if (e.Data.GetDataPresent(DataFormats.FileDrop, true) &&
                e.Data.GetData(DataFormats.FileDrop, true) is string[] paths)
            {
                // Keeps non-blank, fully qualified paths and removes case-insensitive duplicates;
                // for example, "C:\a.txt" and "c:\A.TXT" are handled once.
                var distinctPaths = paths
                    .Where(path => !string.IsNullOrWhiteSpace(path) && Path.IsPathFullyQualified(path))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToArray();
                // Evaluated once, so every path in the drop goes the same way.
                var droppedOnPins = IsDropOver(PinnedPanel, e);
                foreach (var path in distinctPaths)
                {
                    // Over the pins, existing paths are pinned where they are, without copying.
                    // All other paths go to ImportIntoNeuroAsync, which returns null for paths
                    // that don't exist.
                    if (droppedOnPins && (File.Exists(path) || Directory.Exists(path)))
                    {
                        await AddToPinnedOrganizationAsync(path);
                    }
                    else
                    {
                        // Each path is awaited before the next starts, so copies run one after
                        // another.
                        await ImportIntoNeuroAsync(path, false);
                    }
                }
                // A file drop never falls through to image or text handling, even when filtering
                // removed every path.
                return;
            }

            // Image formats win over text; text is tried only when no image was saved.
            if (await SaveDroppedImageAsync(e.Data)) return;
            await SaveDroppedTextAsync(e.Data);
        }
        catch (Exception exception)
        {
            WriteDiagnostic("Drop", exception);
        }
    }

    private async Task AddToPinnedOrganizationAsync(string source)
    {
        // Runs PinItem through the window's Dispatcher, which owns PinnedItems and DesktopFiles.
        await Dispatcher.InvokeAsync(() => PinItem(source));
    }

    private static bool IsDropOver(FrameworkElement target, DragEventArgs e)
    {
        // Hidden or unmeasured targets never count as under the cursor.
        if (!target.IsVisible || target.ActualWidth <= 0 || target.ActualHeight <= 0)
            return false;

        // The point is inside when 0 ≤ X ≤ ActualWidth and 0 ≤ Y ≤ ActualHeight, edges included.
        // For example, on a 300×200 panel, (300, 0) counts as over it.
        WinPoint position = e.GetPosition(target);
        return position.X >= 0 && position.Y >= 0 &&
               position.X <= target.ActualWidth && position.Y <= target.ActualHeight;
    }

    private static bool HasSupportedDropData(IDataObject data)
    {
        if (data == null) return false;
        try
        {
            // These are exactly the formats Desktop_Drop can consume: a file list, a PNG stream, a
            // bitmap, and Unicode or ANSI text, each with autoConvert on.
            return data.GetDataPresent(DataFormats.FileDrop, true) ||
                   data.GetDataPresent("PNG", true) ||
                   data.GetDataPresent(DataFormats.Bitmap, true) ||
                   data.GetDataPresent(DataFormats.UnicodeText, true) ||
                   data.GetDataPresent(DataFormats.Text, true);
        }
        catch
        {
            // A data object that throws while being queried counts as unsupported.
            return false;
        }
    }

    private bool IsInWindowsDesktop(string path)
    {
        try
        {
            // True only when the file's parent folder is DesktopFolder itself, comparing full
            // paths case-insensitively without trailing separators. For example, "D:\Desk\a.txt"
            // matches "D:\Desk\", but "D:\Desk\sub\a.txt" doesn't.
            return string.Equals(
                Path.GetDirectoryName(Path.GetFullPath(path))?.TrimEnd(Path.DirectorySeparatorChar),
                Path.GetFullPath(DesktopFolder).TrimEnd(Path.DirectorySeparatorChar),
                StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            // Paths that GetFullPath rejects count as outside the desktop.
            return false;
        }
    }

    private async Task<string?> ImportIntoNeuroAsync(string source, bool moveFromWindowsDesktop)
    {
        // Declared outside the try, so the catch marks the journal entry failed only when Begin
        // was reached.
        Guid? operationId = null;
        try
        {
            if (!File.Exists(source) && !Directory.Exists(source)) return null;
            var extension = Path.GetExtension(source).ToLowerInvariant();
            // Directories go to "Folders"; files are categorized by their lowercase extension
            // through CategoryFor.
            var category = Directory.Exists(source) ? "Folders" : CategoryFor(extension);
            var folder = Path.Combine(NeuroLibraryFolder, category);
            Directory.CreateDirectory(folder);
            // The target is built from the source's file name inside the category folder and
            // passed through UniquePath.
            var destination = UniquePath(Path.Combine(folder, Path.GetFileName(source)));
            // The journal entry opens before the copy and completes only after the destination is
            // verified; any exception in between records Fail instead.
            operationId = _operationJournal.Begin(source, destination, "copy");
            // The copy runs on the thread pool. The source is copied, not moved, so it stays in
            // place.
            await Task.Run(() =>
            {
                if (File.Exists(source)) File.Copy(source, destination);
                else if (Directory.Exists(source)) CopyDirectory(source, destination);
            });
            // If neither a file nor a directory exists at the destination after the copy, the
            // attempt is treated as failed.
            if (!File.Exists(destination) && !Directory.Exists(destination))
                throw new IOException("The file operation could not be verified.");
            _operationJournal.Complete(operationId.Value);
            _lastOrganizedMove = null;

            // Copied .lnk and .url files become pins rather than entries in the files panel.
            if (IsAppShortcut(destination))
                PinItem(destination);
            else
                AddDesktopFile(destination);
            // Returns the new path on success, or null on any failure or missing source.
            return destination;
        }
        catch (Exception error)
        {
            if (operationId != null) _operationJournal.Fail(operationId.Value, error);
            WriteDiagnostic("ImportIntoNeuro", error);
            return null;
        }
    }

    private async Task<bool> SaveDroppedImageAsync(IDataObject data)
    {
        try
        {
            var folder = Path.Combine(NeuroLibraryFolder, "Images");
            Directory.CreateDirectory(folder);
            // The name carries the local time to the second. The Images folder is created even
            // when the data holds no image and the method returns false.
            var destination = UniquePath(Path.Combine(folder, $"Neuro image {DateTime.Now:yyyy-MM-dd HH-mm-ss}.png"));

            // A PNG stream is rewound and written byte for byte, without re-encoding.
            if (data.GetDataPresent("PNG", true) && data.GetData("PNG", true) is Stream stream)
            {
                stream.Position = 0;
                await using var output = File.Create(destination);
                await stream.CopyToAsync(output);
                AddDesktopFile(destination);
                return true;
            }

            // Otherwise a bitmap is frozen, so another thread may read it, and re-encoded as a
            // single-frame PNG on the thread pool.
            if (data.GetDataPresent(DataFormats.Bitmap, true) && data.GetData(DataFormats.Bitmap, true) is BitmapSource bitmap)
            {
                bitmap.Freeze();
                await Task.Run(() =>
                {
                    var encoder = new PngBitmapEncoder();
                    encoder.Frames.Add(BitmapFrame.Create(bitmap));
                    using var stream = File.Create(destination);
                    encoder.Save(stream);
                });
                AddDesktopFile(destination);
                return true;
            }
        }
        catch (Exception error)
        {
            // Errors are logged and reported as false, so Desktop_Drop goes on to try text.
            WriteDiagnostic("SaveDroppedImage", error);
        }
        // Also reached when neither image format is present.
        return false;
    }

    private async Task<bool> SaveDroppedTextAsync(IDataObject data)
    {
        try
        {
            // Unicode text is preferred over ANSI Text; blank text counts as nothing to save.
            var format = data.GetDataPresent(DataFormats.UnicodeText, true) ? DataFormats.UnicodeText :
                data.GetDataPresent(DataFormats.Text, true) ? DataFormats.Text : null;
            if (format == null || data.GetData(format, true) is not string text || string.IsNullOrWhiteSpace(text))
                return false;

            // The entire trimmed text must parse as one absolute http or https URI. Anything else,
            // such as a sentence that contains a link, is saved as plain text.
            if (Uri.TryCreate(text.Trim(), UriKind.Absolute, out var uri) && uri.Scheme is "http" or "https")
            {
                var linkFolder = Path.Combine(NeuroLibraryFolder, "Links");
                Directory.CreateDirectory(linkFolder);
                var linkPath = UniquePath(Path.Combine(linkFolder, "Dropped link.url"));
                // Writes a minimal Internet Shortcut file holding only the URL line.
                await File.WriteAllTextAsync(linkPath, $"[InternetShortcut]\r\nURL={uri}\r\n");
                AddDesktopFile(linkPath);
                return true;
            }

            var textFolder = Path.Combine(NeuroLibraryFolder, "Documents");
            Directory.CreateDirectory(textFolder);
            var textPath = UniquePath(Path.Combine(textFolder, "Dropped text.txt"));
            // The original, untrimmed text is what gets saved.
            await File.WriteAllTextAsync(textPath, text);
            AddDesktopFile(textPath);
            return true;
        }
        catch (Exception error)
        {
            WriteDiagnostic("SaveDroppedText", error);
            return false;
        }
    }

    /// <summary>
    /// Appends an ISO 8601 timestamp and the format names joined by " | "; any error is ignored, so
    /// logging can't interrupt a drop.
    /// </summary>
    private static void WriteDropFormats(IDataObject data)
    {
        try
        {
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NeuroDesktop");
            Directory.CreateDirectory(folder);
            File.AppendAllText(Path.Combine(folder, "drag.log"), $"{DateTimeOffset.Now:O} {string.Join(" | ", data.GetFormats(true))}\r\n");
        }
        catch { }
    }

    /// <summary>
    /// Each entry has a timestamp, the area tag and the full exception text, with entries separated
    /// by a blank line. Write errors are swallowed.
    /// </summary>
    private static void WriteDiagnostic(string area, Exception exception)
    {
        try
        {
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NeuroDesktop");
            Directory.CreateDirectory(folder);
            File.AppendAllText(Path.Combine(folder, "crash.log"), $"{DateTimeOffset.Now:O} [{area}] {exception}\r\n\r\n");
        }
        catch { }
    }

    private void Desktop_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (_locked) return;
        // F5 refreshes, Ctrl+V pastes and Ctrl+Shift+N creates a folder. HasFlag only requires
        // Control, so Ctrl+Shift+V also pastes. Handled keys stop here.
        if (e.Key == Key.F5)
        {
            RefreshDesktop_Click(sender, e);
            e.Handled = true;
        }
        else if (e.Key == Key.V && Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
        {
            PasteDesktop_Click(sender, e);
            e.Handled = true;
        }
        else if (e.Key == Key.N && Keyboard.Modifiers.HasFlag(ModifierKeys.Control) && Keyboard.Modifiers.HasFlag(ModifierKeys.Shift))
        {
            NewFolder_Click(sender, e);
            e.Handled = true;
        }
    }

    private void PinItem(string path)
    {
        // A path already pinned, compared case-insensitively, is a no-op.
        if (PinnedItems.Any(item => string.Equals(item.Path, path, StringComparison.OrdinalIgnoreCase))) return;
        PinnedItems.Add(new PinnedItem(Path.GetFileNameWithoutExtension(path), path));
        // If the same path is listed in the files panel, it moves out of it, so an item never
        // shows in both. The files list is saved and the bound counts are notified.
        var desktopCopy = DesktopFiles.FirstOrDefault(item => string.Equals(item.Path, path, StringComparison.OrdinalIgnoreCase));
        if (desktopCopy != null)
        {
            DesktopFiles.Remove(desktopCopy);
            SaveDesktopItems();
            RefreshRecentFiles();
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(FilesSectionVisibility)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(FilesCountText)));
        }
        // Pins are saved and icon sizes reapplied after every new pin.
        SavePins();
        ApplyIconSize();
    }

    private void RebuildPinSections()
    {
        // When called off the dispatcher thread, it re-enters synchronously on it.
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.Invoke(RebuildPinSections);
            return;
        }
        // Once the window is initialized, a rebuild clears _expandedPinCategory and closes any
        // incline, so every rebuilt section starts collapsed.
        if (IsInitialized && PinInclineSurface != null)
        {
            _expandedPinCategory = null;
            ClosePinInclineImmediate();
        }

        var defaultGroups = new[] { "Apps", "Images", "Documents", "Folders", "Media", "Archives", "Other" };
        // Saved order comes first, then the defaults fill the gaps. The Where keeps only
        // exact-case default names, and Distinct removes repeats. For example, ["Media","Apps"]
        // gives Media, Apps, Images, Documents, Folders, Archives, Other.
        var groupOrder = _preferences.PinCategoryOrder
            .Concat(defaultGroups)
            .Where(defaultGroups.Contains)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

        PinSections.Clear();
        foreach (var groupName in groupOrder)
        {
            var items = PinnedItems.Where(path => string.Equals(PinGroupFor(path.Path), groupName, StringComparison.OrdinalIgnoreCase)).ToList();
            // Groups with no pins get no section.
            if (items.Count == 0) continue;

            // Columns are the item count capped by PinGridColumnCount: 3 items with 4 columns
            // gives 3, and 9 items gives 4. The tile is IconSize clamped to 48–76, and the image
            // is 32 at 48, 64 at 76 and 48 in between; IconSize 60 gives a 60 tile with a 48
            // image.
            PinSections.Add(new PinSection(groupName, items)
            {
                ExpansionOrientation = PinExpansionOrientation,
                ExpansionMargin = PinExpansionOrientation == Orientation.Horizontal
                    ? new Thickness(8, 0, 0, 0)
                    : new Thickness(0, 8, 0, 0),
                ExpandedColumns = Math.Clamp(items.Count, 1, PinGridColumnCount),
                TileSize = Math.Clamp(_preferences.IconSize, 48, 76),
                ImageSize = Math.Clamp(_preferences.IconSize, 48, 76) switch
                {
                    <= 48 => 32,
                    >= 76 => 64,
                    _ => 48
                },
                ItemMargin = PinItemMargin,
                LabelVisibility = PinLabelVisibility,
                HeaderVisibility = PinGroupHeaderVisibility,
                IsExpanded = string.Equals(_expandedPinCategory, groupName, StringComparison.OrdinalIgnoreCase)
            });
        }
        ApplyPinGridSettings();
    }

    private void AddDesktopFile(string path)
    {
        // Duplicate paths, compared case-insensitively, are ignored.
        if (DesktopFiles.Any(item => string.Equals(item.Path, path, StringComparison.OrdinalIgnoreCase))) return;
        DesktopFiles.Add(new PinnedItem(Path.GetFileNameWithoutExtension(path), path));
        SaveDesktopItems();
        RefreshRecentFiles();
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(FilesSectionVisibility)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(FilesCountText)));
        ApplyIconSize();
    }

    private static bool IsAppShortcut(string path) => Path.GetExtension(path).ToLowerInvariant() is ".lnk" or ".url";
    private void ViewSmall_Click(object sender, RoutedEventArgs e) => SetIconSize(48);
    private void ViewMedium_Click(object sender, RoutedEventArgs e) => SetIconSize(60);
    private void ViewLarge_Click(object sender, RoutedEventArgs e) => SetIconSize(76);
    private void SetIconSize(int size)
    {
        if (_locked) return;
        // Before the change, the desktop's current icon pixel width is recorded in
        // _lastDesktopIconPixels when a window is found and its image list size can be read;
        // otherwise the old value stays.
        var handle = FindDesktopListView();
        if (handle != IntPtr.Zero)
        {
            var imageList = SendMessage(handle, 0x1002, IntPtr.Zero, IntPtr.Zero);
            if (imageList != IntPtr.Zero && ImageList_GetIconSize(imageList, out var width, out _))
                _lastDesktopIconPixels = width;
        }
        // Stored before the rebuild, so the new sections take their tile sizes from the new value.
        _preferences.IconSize = size;
        SavePreferences();
        RebuildPinSections();
        ApplyIconSize();
        UpdateSettingsIconSizeSelection();
    }
    private void PinGridColumns_Click(object sender, RoutedEventArgs e)
    {
        // The Tag must parse as an integer; values are clamped to 2–6, so "8" becomes 6.
        if (_locked || sender is not Button { Tag: string value } || !int.TryParse(value, out var columns)) return;
        _preferences.PinGridColumns = Math.Clamp(columns, 2, 6);
        SavePreferences();
        RebuildPinSections();
        UpdatePinGridChoiceSelections();
    }
    private void PinGridSpacing_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // Ignored until _settingsReady is set. Both sliders are read on either change, so both
        // spacings are saved together, rounded and clamped to 0–28 and 0–48.
        if (!_settingsReady) return;
        _preferences.PinGridSpacing = Math.Clamp((int)Math.Round(PinGridSpacingSlider.Value), 0, 28);
        _preferences.PinGroupSpacing = Math.Clamp((int)Math.Round(PinGroupSpacingSlider.Value), 0, 48);
        SavePreferences();
        RebuildPinSections();
        ApplyPinGridSettings();
    }
    private void PinGroupFlow_Click(object sender, RoutedEventArgs e)
    {
        if (_locked || sender is not Button { Tag: string flow }) return;
        // An explicit flow choice sets the advanced override; any Tag other than "vertical"
        // becomes "horizontal".
        _preferences.AdvancedLayoutOverride = true;
        _preferences.PinGroupFlow = flow == "vertical" ? "vertical" : "horizontal";
        SavePreferences();
        RebuildPinSections();
        ApplyPinGridSettings();
        UpdatePinGridChoiceSelections();
    }
    private void CategoryLayout_Click(object sender, RoutedEventArgs e)
    {
        if (_locked || sender is not Button { Tag: string layout }) return;
        // The friendly layout clears the override and derives the expansion flow from the group
        // flow.
        _preferences.AdvancedLayoutOverride = false;
        _preferences.PinGroupFlow = layout == "vertical" ? "vertical" : "horizontal";
        ApplyFriendlyCategoryLayout();
    }
    private void InclinedLayout_Changed(object sender, RoutedEventArgs e)
    {
        if (!_settingsReady || _locked) return;
        _preferences.AdvancedLayoutOverride = false;
        // An indeterminate toggle (null) counts as off.
        _preferences.InclinedLayout = InclinedLayoutToggle.IsChecked == true;
        ApplyFriendlyCategoryLayout();
    }
    private void ApplyFriendlyCategoryLayout()
    {
        // Expansion runs across the group flow: vertical groups expand horizontally, and
        // horizontal groups expand vertically.
        _preferences.PinExpansionFlow = _preferences.PinGroupFlow == "vertical" ? "horizontal" : "vertical";
        SavePreferences();
        ClosePinInclineImmediate();
        RebuildPinSections();
        ApplyPinGridSettings();
        UpdatePinGridChoiceSelections();
    }
    private void PinExpansionFlow_Click(object sender, RoutedEventArgs e)
    {
        if (_locked || sender is not Button { Tag: string flow }) return;
        _preferences.AdvancedLayoutOverride = true;
        _preferences.PinExpansionFlow = flow == "vertical" ? "vertical" : "horizontal";
        SavePreferences();
        RebuildPinSections();
        ApplyPinGridSettings();
        UpdatePinGridChoiceSelections();
    }
    private void PinCategory_Click(object sender, RoutedEventArgs e)
    {
        if (_locked || sender is not Button { Tag: PinSection section }) return;
        // Accordion behavior: expanding one section collapses all others, and clicking the open
        // one collapses everything.
        var expanding = !section.IsExpanded;
        _expandedPinCategory = expanding ? section.Name : null;
        foreach (var item in PinSections)
            item.IsExpanded = expanding && ReferenceEquals(item, section);
        // The incline opens anchored to the clicked category button.
        if (expanding) OpenPinIncline(section, (Button)sender);
        else ClosePinIncline();
    }
}
