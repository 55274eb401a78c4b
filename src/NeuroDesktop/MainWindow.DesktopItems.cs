/*
 * Keeps two JSON-persisted lists, PinnedItems and DesktopFiles, and drops saved entries whose
 * paths no longer exist when loading them. A FileSystemWatcher on the user's desktop feeds new
 * entries. Shortcuts are pinned once they can be opened. Other files go to ImportIntoNeuroAsync on
 * the UI thread when automatic organization is on. Two concurrent maps keyed by full path
 * coordinate the watcher: _desktopWatcherSuppression mutes events for a path until a UTC time, and
 * _pendingOrganization stops one path being handled twice at once. It also finds the shell's
 * desktop list view, hides it, maps its icon size onto the overlay's size, and shows it again on
 * close or process exit.
 */
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using Microsoft.Win32;
using Forms = System.Windows.Forms;
using Drawing = System.Drawing;

namespace NeuroDesktop;

public partial class MainWindow : Window, System.ComponentModel.INotifyPropertyChanged
{
    private void RemoveDesktopFile(string target)
    {
        var item = DesktopFiles.FirstOrDefault(candidate => string.Equals(
            candidate.Path,
            target,
            StringComparison.OrdinalIgnoreCase));

        if (item is null)
        {
            return;
        }

        // After removal the file is rewritten and the recent list is rebuilt from the shortened
        // collection, then both bound properties are re-raised so the section count and visibility
        // follow.
        DesktopFiles.Remove(item);
        SaveDesktopItems();
        RefreshRecentFiles();
        PropertyChanged?.Invoke(
            this,
            new System.ComponentModel.PropertyChangedEventArgs(nameof(FilesSectionVisibility)));
        PropertyChanged?.Invoke(
            this,
            new System.ComponentModel.PropertyChangedEventArgs(nameof(FilesCountText)));
    }

    private void LoadPins()
    {
        // Any failure while reading or parsing is swallowed, leaving whatever pins were added
        // before it; the state file is then not rewritten.
        try
        {
            if (!File.Exists(PinsFile)) return;
            var saved = JsonSerializer.Deserialize<List<PinnedItem>>(File.ReadAllText(PinsFile));
            if (saved is null) return;

            // A saved pin whose target vanished marks the list as changed, so the file is
            // rewritten below without it.
            var changed = saved.Any(pin =>
                !File.Exists(pin.Path) && !Directory.Exists(pin.Path));

            foreach (var pin in saved.Where(pin => File.Exists(pin.Path) || Directory.Exists(pin.Path)))
            {
                // A pinned category folder inside the library is replaced by one pin per entry
                // inside it. The folder itself is never re-added, and changed forces a save that
                // drops it from the file.
                if (Directory.Exists(pin.Path) && IsManagedGroupFolder(pin.Path))
                {
                    foreach (var child in Directory.EnumerateFileSystemEntries(pin.Path)
                        .Where(path => File.Exists(path) || Directory.Exists(path)))
                    {
                        if (PinnedItems.All(existing =>
                            !string.Equals(existing.Path, child, StringComparison.OrdinalIgnoreCase)))
                        {
                            PinnedItems.Add(new PinnedItem(
                                Path.GetFileNameWithoutExtension(child),
                                child));
                        }
                    }
                    changed = true;
                    continue;
                }

                if (PinnedItems.All(existing =>
                    !string.Equals(existing.Path, pin.Path, StringComparison.OrdinalIgnoreCase)))
                {
                    PinnedItems.Add(pin);
                }
            }

            // Anything already sitting in a library category folder is pinned even if the saved
            // file never listed it, so files sorted while the app was closed still appear.
            foreach (var group in new[]
            {
                "Shortcuts", "Images", "Documents", "Folders",
                "Media", "Archives", "Installers", "Other"
            })
            {
                string groupFolder = Path.Combine(NeuroLibraryFolder, group);
                if (!Directory.Exists(groupFolder))
                {
                    continue;
                }

                foreach (var managedPath in Directory.EnumerateFileSystemEntries(groupFolder))
                {
                    if (PinnedItems.Any(existing => string.Equals(
                            existing.Path,
                            managedPath,
                            StringComparison.OrdinalIgnoreCase)))
                    {
                        continue;
                    }

                    // The display name drops only the last extension: "report.final.pdf" becomes
                    // "report.final", and a folder "Photos" stays "Photos".
                    PinnedItems.Add(new PinnedItem(
                        Path.GetFileNameWithoutExtension(managedPath),
                        managedPath));
                    changed = true;
                }
            }

            if (changed) SavePins();
        }
        catch { }
    }

    /// <summary>
    /// True only for a direct child of NeuroLibraryFolder whose name is one of the seven listed
    /// names. For example Library\Images is true, but Library\Images\Trips and Elsewhere\Images are
    /// false. A path that GetFullPath rejects returns false.
    /// </summary>
    private bool IsManagedGroupFolder(string path)
    {
        try
        {
            var parent = Path.GetDirectoryName(Path.GetFullPath(path));
            var name = Path.GetFileName(path);
            return string.Equals(parent, Path.GetFullPath(NeuroLibraryFolder),
                StringComparison.OrdinalIgnoreCase)
                && name is "Images" or "Documents" or "Media"
                or "Other" or "Archives" or "Installers" or "Folders";
        }
        catch { return false; }
    }

    /// <summary>
    /// Same filtering and case-insensitive de-duplication as LoadPins, but it never rewrites the
    /// state file, so vanished entries stay on disk until the next SaveDesktopItems.
    /// </summary>
    private void LoadDesktopItems()
    {
        try
        {
            if (!File.Exists(DesktopItemsFile)) return;
            var saved = JsonSerializer.Deserialize<List<PinnedItem>>(
                File.ReadAllText(DesktopItemsFile));
            if (saved is null) return;

            foreach (var item in saved.Where(item =>
                File.Exists(item.Path) || Directory.Exists(item.Path)))
            {
                if (DesktopFiles.All(existing =>
                    !string.Equals(existing.Path, item.Path, StringComparison.OrdinalIgnoreCase)))
                {
                    DesktopFiles.Add(item);
                }
            }

            PropertyChanged?.Invoke(this,
                new System.ComponentModel.PropertyChangedEventArgs(nameof(FilesSectionVisibility)));
            PropertyChanged?.Invoke(this,
                new System.ComponentModel.PropertyChangedEventArgs(nameof(FilesCountText)));
            RefreshRecentFiles();
        }
        catch { }
    }

    /// <summary>
    /// Newest items sit at the end of DesktopFiles, so the list is reversed before taking. The
    /// count is clamped: MaxRecentItems 20 gives 15, 0 gives 3, and 8 gives 8.
    /// </summary>
    private void RefreshRecentFiles()
    {
        RecentDesktopFiles.Clear();
        foreach (var item in DesktopFiles.Reverse()
            .Take(Math.Clamp(_preferences.MaxRecentItems, 3, 15)))
        {
            RecentDesktopFiles.Add(item);
        }
    }

    private void SavePins()
    {
        try
        {
            // The state folder is created first because WriteAllText does not create missing
            // directories. A failed write is ignored, so memory and disk can then differ.
            Directory.CreateDirectory(StateFolder);
            File.WriteAllText(PinsFile, JsonSerializer.Serialize(PinnedItems));
        }
        catch { }
    }

    private void SaveDesktopItems()
    {
        try
        {
            // Same pattern as SavePins: the folder is ensured, the whole list is serialized over
            // the old file, and a failure is silently dropped.
            Directory.CreateDirectory(StateFolder);
            File.WriteAllText(
                DesktopItemsFile,
                JsonSerializer.Serialize(DesktopFiles));
        }
        catch { }
    }

    private void StartDesktopWatcher()
    {
        var desktopFolder = Environment.GetFolderPath(
            Environment.SpecialFolder.DesktopDirectory);
        if (!Directory.Exists(desktopFolder)) return;

        // Only the desktop folder itself is watched, not its subfolders. Events arrive on
        // thread-pool threads, which is why later UI work goes through Dispatcher.
        _desktopWatcher = new FileSystemWatcher(desktopFolder)
        {
            NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite | NotifyFilters.CreationTime,
            Filter = "*.*"
        };
        _desktopWatcher.Created += DesktopItemCreated;
        // A rename is handled as a new arrival under its new name. This also catches downloads
        // that are saved under a temporary name and renamed when done.
        _desktopWatcher.Renamed += DesktopItemCreated;
        _desktopWatcher.EnableRaisingEvents = true;
    }

    private void DesktopItemCreated(object sender, FileSystemEventArgs e)
    {
        // The normalized full path is the key for both the suppression map and the pending map, so
        // both must be written with the same form.
        var sourcePath = Path.GetFullPath(e.FullPath);
        // A path muted until a UTC time is ignored while that time has not passed. Expired entries
        // are removed here lazily rather than by a timer.
        if (_desktopWatcherSuppression.TryGetValue(sourcePath, out var ignoredUntil))
        {
            if (DateTime.UtcNow <= ignoredUntil)
            {
                return;
            }

            _desktopWatcherSuppression.TryRemove(sourcePath, out _);
        }

        var extension = Path.GetExtension(sourcePath).ToLowerInvariant();

        // Neuro never moves user shortcuts.  It only pins them.
        if (extension is ".lnk" or ".url")
        {
            // TryAdd fails when the path is already being handled, so repeated Created and Renamed
            // events for one shortcut start only one task.
            if (_pendingOrganization.TryAdd(sourcePath, 0))
            {
                // Windows can raise the watcher event before the .lnk
                // has finished being fully saved and readable.
                _ = PinNewDesktopShortcutAsync(sourcePath);
            }

            return;
        }

        // Non-shortcut files are sorted only outside shell preview and only when the user enabled
        // automatic organization.
        if (!IsShellPreview &&
            _preferences.AutomaticOrganization &&
            _pendingOrganization.TryAdd(sourcePath, 0))
        {
            _ = OrganizeNewFileAsync(sourcePath);
        }
    }

    private async Task PinNewDesktopShortcutAsync(string sourcePath)
    {
        try
        {
            // Let Windows finish writing the .lnk before Neuro touches it.
            await Task.Delay(1400);

            // Suppression is checked again after the delay, because other code may have muted this
            // path while the task waited.
            if (_desktopWatcherSuppression.TryGetValue(
                    sourcePath,
                    out var ignoredUntil))
            {
                if (DateTime.UtcNow <= ignoredUntil)
                {
                    return;
                }

                _desktopWatcherSuppression.TryRemove(
                    sourcePath,
                    out _);
            }

            // Up to 12 tries, each IOException waiting 750 ms, so a shortcut that stays locked is
            // given up after about 1.4 + 12 × 0.75 ≈ 10.4 seconds.
            for (var attempt = 0; attempt < 12; attempt++)
            {
                try
                {
                    if (!File.Exists(sourcePath))
                    {
                        return;
                    }

                    // Opening with FileShare.Read fails while another process still holds write
                    // access, which is the signal that the save is unfinished.
                    using (File.Open(
                               sourcePath,
                               FileMode.Open,
                               FileAccess.Read,
                               FileShare.Read))
                    {
                        // A readable shortcut is enough.  Do not guess from
                        // the negligible partial-file length, because valid
                        // small shortcuts may be only a few hundred bytes.
                    }

                    // PinItem touches the bound collections, so it must run on the UI thread.
                    await Dispatcher.InvokeAsync(() => PinItem(sourcePath));
                    return;
                }
                catch (IOException)
                {
                    // Shell is still finishing its atomic save.
                    await Task.Delay(750);
                }
                catch (UnauthorizedAccessException)
                {
                    // Access denied is treated as permanent, so no retries follow.
                    return;
                }
            }
        }
        finally
        {
            // Clearing the pending entry in every exit path lets a later event for the same path
            // start a new attempt.
            _pendingOrganization.TryRemove(sourcePath, out _);
        }
    }

    private async Task OrganizeNewFileAsync(string sourcePath)
    {
        // The slot is taken before the filters below, so even skipped files pass through
        // _organizationQueue and release it in finally.
        await _organizationQueue.WaitAsync();
        try
        {
            var extension = Path.GetExtension(sourcePath).ToLowerInvariant();
            // Partial downloads, temp files and Office owner files starting with "~$" are never
            // moved.
            if (extension is ".tmp" or ".part" or ".download" or ".crdownload" ||
                Path.GetFileName(sourcePath).StartsWith("~$", StringComparison.Ordinal))
            {
                return;
            }

            await Task.Delay(1400);
            if (!File.Exists(sourcePath) && !Directory.Exists(sourcePath)) return;

            for (var attempt = 0; attempt < 12; attempt++)
            {
                try
                {
                    // Hidden, system and reparse-point entries such as desktop.ini or junctions
                    // are left where they are.
                    if ((File.GetAttributes(sourcePath) &
                         (FileAttributes.Hidden | FileAttributes.System | FileAttributes.ReparsePoint)) != 0)
                    {
                        return;
                    }

                    if (File.Exists(sourcePath))
                    {
                        // FileShare.None succeeds only when no other process has the file open at
                        // all, a stricter test than the shortcut check. Directories skip this
                        // test.
                        using (File.Open(sourcePath, FileMode.Open, FileAccess.Read, FileShare.None))
                        {
                        }
                    }

                    // The import runs on the UI thread with moveFromWindowsDesktop false, and is
                    // awaited to its end before the queue slot is released.
                    await await Dispatcher.InvokeAsync(async () =>
                        await ImportIntoNeuroAsync(sourcePath,
                        moveFromWindowsDesktop: false));
                    return;
                }
                catch (IOException)
                {
                    await Task.Delay(750);
                }
                catch (UnauthorizedAccessException)
                {
                    return;
                }
            }
        }
        finally
        {
            _pendingOrganization.TryRemove(sourcePath, out _);
            _organizationQueue.Release();
        }
    }

    /// <summary>
    /// Expects a lowercase extension with its dot, as callers produce with ToLowerInvariant. For
    /// example ".heic" gives "Images", ".msix" gives "Installers", and ".JPG" or "" fall through to
    /// "Other".
    /// </summary>
    private static string CategoryFor(string extension)
    {
        if (extension is ".png" or ".jpg" or ".jpeg" or ".webp" or ".gif" or ".bmp"
            or ".svg" or ".heic") return "Images";
        if (extension is ".doc" or ".docx" or ".odt" or ".rtf" or ".pdf" or ".txt"
            or ".csv" or ".xls" or ".xlsx" or ".ppt" or ".pptx") return "Documents";
        if (extension is ".mp3" or ".wav" or ".flac" or ".m4a" or ".mp4" or ".mkv"
            or ".mov" or ".avi" or ".webm") return "Media";
        if (extension is ".zip" or ".7z" or ".rar" or ".tar" or ".gz") return "Archives";
        if (extension is ".exe" or ".msi" or ".msix" or ".appx") return "Installers";
        return "Other";
    }


    private void SynchronizeWithWindowsDesktopView()
    {
        // When the shell's list view cannot be found, nothing is hidden and the icon size is left
        // alone.
        var desktopListView = FindDesktopListView();
        if (desktopListView == IntPtr.Zero)
        {
            return;
        }

        _desktopListView = desktopListView;
        // Native icons are hidden once, unless safe test mode forbids touching them.
        if (!IsSafeTestMode && !_desktopIconsHiddenByNeuro)
        {
            SetWindowsDesktopIconsVisible(false);
        }

        // LVM_FIRST + 2 is LVM_GETIMAGELIST; wParam 0 asks for the normal large-icon image list,
        // whose icon width is the desktop icon size.
        const uint messageGetImageList = 0x1000 + 2;
        var imageList = SendMessage(
            desktopListView,
            messageGetImageList,
            IntPtr.Zero,
            IntPtr.Zero);

        if (imageList == IntPtr.Zero ||
            !ImageList_GetIconSize(imageList, out var width, out _) ||
            width <= 0)
        {
            return;
        }

        // Caching the last width makes repeated calls cheap when the user has not changed the
        // desktop icon size.
        if (width == _lastDesktopIconPixels)
        {
            return;
        }

        _lastDesktopIconPixels = width;
        // Shell widths map to three overlay sizes: 32 gives 48, 48 gives 60, and 96 gives 76.
        // Widths from 37 through 71 all give 60.
        var mappedSize = width <= 36 ? 48 : width < 72 ? 60 : 76;
        if (_preferences.IconSize == mappedSize)
        {
            return;
        }

        // The preference is saved before the sections are rebuilt, so the new layout and the
        // stored value agree.
        _preferences.IconSize = mappedSize;
        SavePreferences();
        RebuildPinSections();
        ApplyIconSize();
        UpdateSettingsIconSizeSelection();
    }

    private void SetWindowsDesktopIconsVisible(bool visible)
    {
        // Safe UI tests must never change Windows' Desktop icon visibility.
        if (IsSafeTestMode)
        {
            return;
        }

        // The cached handle is checked with IsWindow because Explorer can restart and recreate its
        // windows, leaving the old handle dead.
        var desktopListView = _desktopListView;
        if (desktopListView == IntPtr.Zero || !IsWindow(desktopListView))
        {
            desktopListView = FindDesktopListView();
        }

        if (desktopListView == IntPtr.Zero)
        {
            return;
        }

        _desktopListView = desktopListView;
        if (visible)
        {
            // Showing happens when this class hid the view or when it is currently hidden anyway.
            if (_desktopIconsHiddenByNeuro ||
                !IsWindowVisible(desktopListView))
            {
                ShowWindow(desktopListView, 5); // SW_SHOW
            }

            _desktopIconsHiddenByNeuro = false;
            return;
        }

        if (IsWindowVisible(desktopListView))
        {
            // The flag is set even when the view was already hidden, so a later restore shows it
            // regardless of who hid it.
            ShowWindow(desktopListView, 0); // SW_HIDE
        }

        _desktopIconsHiddenByNeuro = true;
    }

    private void RestoreWindowsDesktopIconsOnExit(
        object? sender,
        EventArgs e)
    {
        // Runs as a ProcessExit handler so icons are shown again even when the window never
        // reaches OnClosed.
        SetWindowsDesktopIconsVisible(true);
    }

    private static IntPtr FindDesktopListView()
    {
        var desktopListView = IntPtr.Zero;
        // Walks top-level windows until one holds a SHELLDLL_DefView child containing a
        // SysListView32 titled FolderView. Returning false stops the walk once the list view is
        // found.
        EnumWindows((window, _) =>
        {
            var defaultView = FindWindowEx(
                window,
                IntPtr.Zero,
                "SHELLDLL_DefView",
                null);
            if (defaultView == IntPtr.Zero)
            {
                return true;
            }

            desktopListView = FindWindowEx(
                defaultView,
                IntPtr.Zero,
                "SysListView32",
                "FolderView");

            // A window with a DefView but no matching list view keeps the enumeration going, and
            // zero is returned if none matches.
            return desktopListView == IntPtr.Zero;
        }, IntPtr.Zero);

        return desktopListView;
    }

    protected override void OnClosed(EventArgs e)
    {
        // Never leave Windows without its usual desktop icons.
        SetWindowsDesktopIconsVisible(true);
        // The ProcessExit handler is detached because icons were just restored, and the window
        // hook and system-event handlers are removed before the watcher and timers stop.
        AppDomain.CurrentDomain.ProcessExit -= RestoreWindowsDesktopIconsOnExit;
        _windowSource?.RemoveHook(DesktopOverlayWindowProc);
        _windowSource = null;
        SystemEvents.UserPreferenceChanged -= UserPreferenceChanged;
        SystemParameters.StaticPropertyChanged -= SystemParameters_StaticPropertyChanged;
        _desktopWatcher?.Dispose();
        _clock.Stop();
        _recycleBinRefresh.Stop();
        _desktopZOrderRefresh.Stop();
        _desktopViewRefresh.Stop();
        if (_trayIcon is not null)
        {
            // The tray icon is hidden before its menu and the icon itself are disposed, and the
            // GDI icon is disposed separately afterwards.
            _trayIcon.Visible = false;
            _trayIcon.ContextMenuStrip?.Dispose();
            _trayIcon.Dispose();
        }
        _trayDrawingIcon?.Dispose();
        base.OnClosed(e);
    }

}
