/*
 * Applies the user's pin-surface preferences to the main window and declares native interop shapes
 * for recycle-bin, file-association and window-enumeration calls. ApplyPinSurfacePreferences reads
 * the window's _preferences and _mode fields. It first raises PropertyChanged for each
 * layout-derived property so bindings re-read them. It then tilts the category buttons and the add
 * button, and finally positions PinnedPanel from the group flow and display mode.
 * FindVisualChildren finds the category buttons by walking PinnedItemsControl's visual tree, so
 * only buttons already realized there get the tilt.
 */
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using WpfButton = System.Windows.Controls.Button;
using WpfColorConverter = System.Windows.Media.ColorConverter;
using WpfPoint = System.Windows.Point;
using WpfClipboard = System.Windows.Clipboard;
using WpfDataObject = System.Windows.DataObject;
using WpfDragDrop = System.Windows.DragDrop;
using WpfDragDropEffects = System.Windows.DragDropEffects;
using WpfFormsDataFormats = System.Windows.DataFormats;

namespace NeuroDesktop;

public partial class MainWindow : Window, INotifyPropertyChanged
{
    /// <summary>
    /// Bit values can be combined; NoConfirmation | NoProgressUi gives 3.
    /// </summary>
    [Flags]
    private enum RecycleFlags : uint
    {
        NoConfirmation = 0x00000001,
        NoProgressUi = 0x00000002
    }

    /// <summary>
    /// Sequential layout with 8-byte packing places the two long fields on 8-byte boundaries after
    /// the int, so native code sees the same offsets.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 8)]
    private struct RecycleBinInfo
    {
        public int Size;
        public long TotalSize;
        public long ItemCount;
    }

    private enum AssocString
    {
        Command = 1,
        Executable = 2
    }

    private delegate bool EnumWindowsCallback(IntPtr windowHandle, IntPtr parameter);

    private static readonly bool IsShellPreview = false;
    /// <summary>
    /// True only when the variable equals exactly "1" under ordinal comparison; an unset variable,
    /// "true" or " 1" all give false.
    /// </summary>
    private static readonly bool IsSafeTestMode = string.Equals(
        Environment.GetEnvironmentVariable("NEURO_DESKTOP_TEST_MODE"),
        "1",
        StringComparison.Ordinal);

    private void ApplyPinSurfacePreferences()
    {
        // Raising a change for each name makes bindings re-evaluate these derived values after
        // _preferences has changed.
        foreach (var propertyName in new[]
        {
            nameof(PinGridColumnCount),
            nameof(PinGroupOrientation),
            nameof(PinExpansionOrientation),
            nameof(PinGroupWidth),
            nameof(PinItemMargin),
            nameof(PinGroupMargin),
            nameof(PinAddMargin),
            nameof(PinLabelVisibility),
            nameof(PinGroupHeaderVisibility),
            nameof(PinSurfaceWidth),
            nameof(PinSurfaceHeight)
        })
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        // A fresh SkewTransform of -5 degrees on the X axis tilts each button; 0 resets the tilt
        // when the preference is off.
        double skew = _preferences.InclinedLayout ? -5 : 0;
        foreach (var button in FindVisualChildren<WpfButton>(PinnedItemsControl)
            .Where(button => button.Name == "CategoryButton"))
        {
            button.RenderTransform = new SkewTransform(skew, 0);
        }

        var addButton = AddPinPanel.Children.OfType<WpfButton>().FirstOrDefault();
        if (addButton is not null)
        {
            addButton.RenderTransform = new SkewTransform(skew, 0);
        }

        // Vertical flow pins the panel to the top-left with a fixed margin and returns, so _mode
        // has no effect; any other flow value takes the horizontal path below.
        if (_preferences.PinGroupFlow == "vertical")
        {
            PinnedPanel.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            PinnedPanel.VerticalAlignment = VerticalAlignment.Top;
            PinnedPanel.Margin = new Thickness(34, 88, 0, 0);
            return;
        }

        PinnedPanel.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
        PinnedPanel.VerticalAlignment = _mode == "edge" ? VerticalAlignment.Bottom : VerticalAlignment.Center;
        // For example, "gallery" gives a 72-unit left inset, while any unrecognised mode shares
        // the default 34.
        PinnedPanel.Margin = _mode switch
        {
            "edge" => new Thickness(32, 0, 0, 58),
            "gallery" => new Thickness(72, 0, 0, 12),
            _ => new Thickness(34, 0, 0, 12),
        };
    }

    /// <summary>
    /// Yields matches lazily in depth-first pre-order, including matches nested inside other
    /// matches; the root itself is never yielded.
    /// </summary>
    private static IEnumerable<T> FindVisualChildren<T>(DependencyObject root)
        where T : DependencyObject
    {
        for (int index = 0; index < VisualTreeHelper.GetChildrenCount(root); index++)
        {
            var child = VisualTreeHelper.GetChild(root, index);
            if (child is T typedChild)
            {
                yield return typedChild;
            }

            foreach (var nestedChild in FindVisualChildren<T>(child))
            {
                yield return nestedChild;
            }
        }
    }
}
