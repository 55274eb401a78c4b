/*
 * Builds a borderless, theme-coloured modal window entirely in code and fills it in one of two
 * modes. ShowFile lists a file's or folder's details, offers shell tools, and on Apply renames the
 * item, rewrites its read-only and hidden attributes and optionally sets a shortcut's icon before
 * returning the new path. ShowRecycleBin shows caller-supplied status and forwards Open and Empty
 * to caller callbacks. Both modes go through the private constructor for the header and then add
 * rows to _body, buttons to _tools and closing buttons to _actions, in that order. Colours come
 * from the owner's resources, with hard-coded fallbacks.
 */
using Microsoft.Win32;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace NeuroDesktop;

internal sealed class NeuroPropertiesDialog : Window
{
    /// <summary>
    /// Kept for Brush lookups, which read colours from this window's resource dictionary.
    /// </summary>
    private readonly Window _owner;
    private readonly StackPanel _body = new();
    private readonly StackPanel _tools = new() { Orientation = System.Windows.Controls.Orientation.Horizontal };
    private readonly StackPanel _actions = new() { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
    /// <summary>
    /// Set only by a successful Apply, and read by ShowFile after ShowDialog returns.
    /// </summary>
    private string? _updatedPath;

    private NeuroPropertiesDialog(Window owner, string title, string subtitle, string glyph)
    {
        _owner = owner;
        Owner = owner;
        Title = title + " properties";
        Width = 500;
        SizeToContent = SizeToContent.Height;
        MaxHeight = 680;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        // WPF accepts AllowsTransparency only with WindowStyle.None, so these two settings go
        // together; the transparent background lets the rounded, shadowed Border act as the
        // visible window.
        AllowsTransparency = true;
        Background = System.Windows.Media.Brushes.Transparent;
        FontFamily = new System.Windows.Media.FontFamily("Segoe UI Variable Text, Segoe UI");

        var surface = new Border
        {
            CornerRadius = new CornerRadius(16),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(22, 20, 22, 18),
            Background = Brush("SettingsSurfaceBrush", System.Windows.Media.Brushes.White),
            BorderBrush = Brush("StrokeBrush", System.Windows.Media.Brushes.Gray),
            Effect = new DropShadowEffect { BlurRadius = 28, ShadowDepth = 8, Opacity = .34 }
        };
        var root = new StackPanel();

        // Three columns: a fixed glyph tile, a star-sized label that trims long titles with an
        // ellipsis, and the auto-sized close button at the right.
        var content = new Grid();
        content.ColumnDefinitions.Add(new ColumnDefinition { Width = System.Windows.GridLength.Auto });
        content.ColumnDefinitions.Add(new ColumnDefinition { Width = new System.Windows.GridLength(1, GridUnitType.Star) });
        content.ColumnDefinitions.Add(new ColumnDefinition { Width = System.Windows.GridLength.Auto });
        content.Children.Add(new Border
        {
            Width = 44,
            Height = 44,
            CornerRadius = new CornerRadius(11),
            Background = Brush("FloatingButtonBrush", System.Windows.Media.Brushes.LightGray),
            Child = new TextBlock
            {
                Text = glyph,
                FontFamily = new System.Windows.Media.FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
                FontSize = 20,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = Brush("TextPrimaryBrush", System.Windows.Media.Brushes.Black)
            }
        });
        var label = new StackPanel { Margin = new Thickness(13, 2, 12, 0) };
        label.Children.Add(new TextBlock
        {
            Text = title,
            FontSize = 19,
            FontWeight = FontWeights.SemiBold,
            Foreground = Brush("TextPrimaryBrush", System.Windows.Media.Brushes.Black),
            TextTrimming = TextTrimming.CharacterEllipsis
        });
        label.Children.Add(new TextBlock
        {
            Text = subtitle,
            FontSize = 11,
            Margin = new Thickness(0, 3, 0, 0),
            Foreground = Brush("TextSecondaryBrush", System.Windows.Media.Brushes.DimGray)
        });
        Grid.SetColumn(label, 1);
        content.Children.Add(label);
        var close = MakeButton("\uE711", false, 34);
        close.FontFamily = new System.Windows.Media.FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets");
        close.Click += (_, _) => Close();
        Grid.SetColumn(close, 2);
        content.Children.Add(close);
        root.Children.Add(content);

        _body.Margin = new Thickness(0, 18, 0, 10);
        root.Children.Add(_body);
        _tools.Margin = new Thickness(0, 4, 0, 18);
        root.Children.Add(_tools);
        root.Children.Add(_actions);

        surface.Child = root;
        Content = surface;
        // Escape closes the window the same way the header button does, without setting
        // DialogResult, so ShowFile then returns null.
        KeyDown += (_, e) => { if (e.Key == System.Windows.Input.Key.Escape) Close(); };
    }

    /// <summary>
    /// Returns the item's path after a successful Apply, which is the new path if it was renamed,
    /// or null if the dialog was closed any other way.
    /// </summary>
    public static string? ShowFile(Window owner, string target)
    {
        // A path that is not an existing folder is treated as a file, even when it does not exist
        // at all.
        var directory = Directory.Exists(target);
        FileSystemInfo info = directory ? new DirectoryInfo(target) : new FileInfo(target);
        var extension = directory ? string.Empty : Path.GetExtension(target);
        // Example: "report.pdf" gives "PDF file", "notes" gives "File", and any ".lnk", whatever
        // its case, gives "Windows shortcut".
        var type = directory ? "Folder"
            : extension.Equals(".lnk", StringComparison.OrdinalIgnoreCase) ? "Windows shortcut"
            : string.IsNullOrWhiteSpace(extension) ? "File" : extension.TrimStart('.').ToUpperInvariant() + " file";
        var dialog = new NeuroPropertiesDialog(owner, Path.GetFileNameWithoutExtension(target), type, directory ? "\uE8B7" : "\uE8A5");
        var nameBox = dialog.MakeTextBox(Path.GetFileName(target));
        dialog._body.Children.Add(dialog.Labeled("Name", nameBox));
        dialog.AddDetail("Type", type);
        // Path.GetDirectoryName returns null for a drive root such as "C:\", so the target itself
        // is shown then.
        dialog.AddDetail("Location", Path.GetDirectoryName(target) ?? target);
        if (!directory && info.Exists && info is FileInfo file) dialog.AddDetail("Size", FormatSize(file.Length));
        if (info.Exists)
        {
            dialog.AddDetail("Created", info.CreationTime.ToString("f"));
            dialog.AddDetail("Modified", info.LastWriteTime.ToString("f"));
        }

        // A missing item reads as Normal, so both boxes start unchecked.
        var attributes = info.Exists ? File.GetAttributes(target) : FileAttributes.Normal;
        var readOnly = dialog.MakeCheck("Read-only", attributes.HasFlag(FileAttributes.ReadOnly));
        var hidden = dialog.MakeCheck("Hidden", attributes.HasFlag(FileAttributes.Hidden));
        // The 112 left margin matches the fixed label column in Labeled, so the check boxes line
        // up with the value column.
        var flags = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(112, 4, 0, 4) };
        flags.Children.Add(readOnly);
        hidden.Margin = new Thickness(22, 0, 0, 0);
        flags.Children.Add(hidden);
        dialog._body.Children.Add(flags);
        // Captured by both the Change icon tool and Apply; a chosen icon is written only when
        // Apply runs, so Cancel discards it.
        string? selectedIcon = null;

        // UseShellExecute lets the shell open documents and folders with their associated handler
        // instead of treating the path as a program.
        dialog.AddTool("Open", () => Process.Start(new ProcessStartInfo(target) { UseShellExecute = true }));
        if (!directory)
            dialog.AddTool("Open with…", () => Process.Start(new ProcessStartInfo("rundll32.exe", "shell32.dll,OpenAs_RunDLL \"" + target + "\"") { UseShellExecute = false }));
        // For a file, the /select switch opens the parent folder with the item highlighted; a
        // folder is opened directly.
        dialog.AddTool("Show in Explorer", () => Process.Start(new ProcessStartInfo("explorer.exe", directory ? "\"" + target + "\"" : "/select,\"" + target + "\"") { UseShellExecute = false }));
        if (extension.Equals(".lnk", StringComparison.OrdinalIgnoreCase))
            dialog.AddTool("Change icon…", () =>
            {
                var picker = new Microsoft.Win32.OpenFileDialog
                {
                    Title = "Choose an icon",
                    Filter = "Icon sources|*.ico;*.exe;*.dll|Icon files|*.ico|Programs and libraries|*.exe;*.dll|All files|*.*",
                    CheckFileExists = true,
                    Multiselect = false
                };
                if (picker.ShowDialog(dialog) == true) selectedIcon = picker.FileName;
            });

        dialog.AddAction("Cancel", false, () => dialog.Close());
        dialog.AddAction("Apply", true, () =>
        {
            var name = nameBox.Text.Trim();
            // An empty name or one with characters invalid in file names makes Apply return
            // silently, leaving the dialog open with no change.
            if (string.IsNullOrWhiteSpace(name) || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) return;
            var destination = Path.Combine(Path.GetDirectoryName(target)!, name);
            // The comparison keeps case, so a rename that only changes case, such as "a.txt" to
            // "A.txt", is moved too.
            if (!string.Equals(destination, target, StringComparison.Ordinal))
            {
                // An existing file or folder of the new name stops Apply before anything is moved
                // or changed; a case-only rename finds the item itself there and goes on.
                if (!string.Equals(destination, target, StringComparison.OrdinalIgnoreCase) &&
                    (File.Exists(destination) || Directory.Exists(destination))) return;
                if (directory) Directory.Move(target, destination); else File.Move(target, destination);
            }

            // Attributes are read and written on destination because after a move the item lives
            // only there; other attribute bits are kept and only ReadOnly and Hidden are set or
            // cleared.
            var updatedAttributes = File.GetAttributes(destination);
            updatedAttributes = readOnly.IsChecked == true ? updatedAttributes | FileAttributes.ReadOnly : updatedAttributes & ~FileAttributes.ReadOnly;
            updatedAttributes = hidden.IsChecked == true ? updatedAttributes | FileAttributes.Hidden : updatedAttributes & ~FileAttributes.Hidden;
            File.SetAttributes(destination, updatedAttributes);
            // The icon is applied only if the item is still a .lnk after renaming, so renaming a
            // shortcut to another extension skips it.
            if (!string.IsNullOrWhiteSpace(selectedIcon) && Path.GetExtension(destination).Equals(".lnk", StringComparison.OrdinalIgnoreCase))
                SetShortcutIcon(destination, selectedIcon);
            dialog._updatedPath = destination;
            // Setting DialogResult to true is what makes ShowDialog return true and ShowFile
            // return _updatedPath.
            dialog.DialogResult = true;
            dialog.Close();
        });

        return dialog.ShowDialog() == true ? dialog._updatedPath : null;
    }

    /// <summary>
    /// status fills both the header subtitle and the Status row; canEmpty only enables or disables
    /// the Empty button.
    /// </summary>
    public static void ShowRecycleBin(Window owner, string status, bool canEmpty, Action open, Action empty)
    {
        var dialog = new NeuroPropertiesDialog(owner, "Recycle Bin", status, "\uE74D");
        dialog.AddDetail("Status", status);
        dialog.AddDetail("Location", "Windows Recycle Bin");
        dialog.AddDetail("Storage", "All local drives");
        // Each tool closes the dialog first and then calls the caller's callback; exceptions from
        // the callback are discarded by AddTool.
        dialog.AddTool("Open", () => { dialog.Close(); open(); });
        dialog.AddTool("Empty", () => { dialog.Close(); empty(); }).IsEnabled = canEmpty;
        dialog.AddAction("Done", true, () => dialog.Close());
        _ = dialog.ShowDialog();
    }

    private void AddDetail(string label, string value)
    {
        _body.Children.Add(Labeled(label, new TextBlock
        {
            Text = value,
            FontSize = 11.5,
            TextWrapping = TextWrapping.Wrap,
            Foreground = Brush("TextPrimaryBrush", System.Windows.Media.Brushes.Black)
        }));
    }

    /// <summary>
    /// Places the caption in a fixed 112-unit column and the value in the remaining width, giving
    /// every row the same alignment.
    /// </summary>
    private Grid Labeled(string label, UIElement value)
    {
        var grid = new Grid { Margin = new Thickness(0, 0, 0, 11) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new System.Windows.GridLength(112) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new System.Windows.GridLength(1, GridUnitType.Star) });
        grid.Children.Add(new TextBlock
        {
            Text = label,
            FontSize = 11,
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = Brush("TextSecondaryBrush", System.Windows.Media.Brushes.DimGray)
        });
        Grid.SetColumn(value, 1);
        grid.Children.Add(value);
        return grid;
    }

    private TextBox MakeTextBox(string text) => new()
    {
        Text = text,
        Height = 34,
        Padding = new Thickness(9, 5, 9, 5),
        FontSize = 12,
        Background = Brush("FloatingButtonBrush", System.Windows.Media.Brushes.White),
        Foreground = Brush("TextPrimaryBrush", System.Windows.Media.Brushes.Black),
        BorderBrush = Brush("StrokeBrush", System.Windows.Media.Brushes.Gray)
    };

    private CheckBox MakeCheck(string text, bool value) => new()
    {
        Content = text,
        IsChecked = value,
        FontSize = 11.5,
        Foreground = Brush("TextPrimaryBrush", System.Windows.Media.Brushes.Black),
        VerticalAlignment = VerticalAlignment.Center
    };

    /// <summary>
    /// Exceptions from the action are caught and discarded, so a failed Process.Start or picker
    /// leaves the dialog open with no message. The button is returned so callers can adjust it, as
    /// ShowRecycleBin does with IsEnabled.
    /// </summary>
    private Button AddTool(string text, Action action)
    {
        var button = MakeButton(text, false, 92);
        button.Margin = new Thickness(0, 0, 8, 0);
        button.Click += (_, _) => { try { action(); } catch { } };
        _tools.Children.Add(button);
        return button;
    }

    /// <summary>
    /// Unlike AddTool, this handler lets exceptions from the action propagate, except file errors
    /// such as an item in use or access denied, which are shown and leave the dialog open.
    /// </summary>
    private void AddAction(string text, bool accent, Action action)
    {
        var button = MakeButton(text, accent, 92);
        // Only buttons after the first get an 8-unit left gap; for Cancel then Apply, Apply gets
        // the gap.
        if (_actions.Children.Count > 0) button.Margin = new Thickness(8, 0, 0, 0);
        button.Click += (_, _) =>
        {
            try { action(); }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                System.Windows.MessageBox.Show(this, error.Message, Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        };
        _actions.Children.Add(button);
    }

    /// <summary>
    /// Each button gets its own template from CreateButtonContent; accent buttons use white text on
    /// AccentBrush, others use the floating button colours.
    /// </summary>
    private Button MakeButton(string text, bool accent, double minWidth = 92) => new()
    {
        Content = text,
        MinWidth = minWidth,
        Height = 34,
        Padding = new Thickness(14, 0, 14, 0),
        FontSize = 11.5,
        FontWeight = FontWeights.SemiBold,
        Foreground = accent ? System.Windows.Media.Brushes.White : Brush("TextPrimaryBrush", System.Windows.Media.Brushes.Black),
        Background = accent ? Brush("AccentBrush", System.Windows.Media.Brushes.DodgerBlue) : Brush("FloatingButtonBrush", System.Windows.Media.Brushes.White),
        BorderBrush = Brush("StrokeBrush", System.Windows.Media.Brushes.Gray),
        BorderThickness = new Thickness(1),
        Template = new ControlTemplate(typeof(Button))
        {
            VisualTree = CreateButtonContent()
        }
    };

    /// <summary>
    /// Returns the fallback when the key is missing from the owner's resources or maps to something
    /// that is not a Brush.
    /// </summary>
    private System.Windows.Media.Brush Brush(string key, System.Windows.Media.Brush fallback) =>
        _owner.Resources[key] as System.Windows.Media.Brush ?? fallback;

    /// <summary>
    /// Replaces the default button chrome with a rounded Border whose colours and thickness are
    /// bound to the templated Button, so the values set in MakeButton show through.
    /// </summary>
    private static FrameworkElementFactory CreateButtonContent()
    {
        var border = new FrameworkElementFactory(typeof(Border));
        border.SetValue(Border.CornerRadiusProperty, new CornerRadius(7));
        border.SetBinding(Border.BackgroundProperty, new System.Windows.Data.Binding("Background") { RelativeSource = new(System.Windows.Data.RelativeSourceMode.TemplatedParent) });
        border.SetBinding(Border.BorderBrushProperty, new System.Windows.Data.Binding("BorderBrush") { RelativeSource = new(System.Windows.Data.RelativeSourceMode.TemplatedParent) });
        border.SetBinding(Border.BorderThicknessProperty, new System.Windows.Data.Binding("BorderThickness") { RelativeSource = new(System.Windows.Data.RelativeSourceMode.TemplatedParent) });
        var content = new FrameworkElementFactory(typeof(ContentPresenter));
        content.SetValue(HorizontalAlignmentProperty, System.Windows.HorizontalAlignment.Center);
        content.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
        // The button's Padding is applied as the presenter's Margin, which is how the 14-unit side
        // padding takes effect inside this template.
        content.SetBinding(MarginProperty, new System.Windows.Data.Binding("Padding") { RelativeSource = new(System.Windows.Data.RelativeSourceMode.TemplatedParent) });
        border.AppendChild(content);
        return border;
    }

    /// <summary>
    /// Uses the Windows Script Host shell object through late binding; CreateShortcut loads the
    /// existing .lnk at that path, and Save writes the changed shortcut back.
    /// </summary>
    private static void SetShortcutIcon(string shortcutPath, string iconPath)
    {
        // Throws when the WScript.Shell ProgID is not registered; Apply does not catch it.
        var type = Type.GetTypeFromProgID("WScript.Shell") ?? throw new InvalidOperationException("Windows Script Host is unavailable.");
        dynamic shell = Activator.CreateInstance(type)!;
        dynamic shortcut = shell.CreateShortcut(shortcutPath);
        // The ",0" suffix selects the first icon resource in the chosen .ico, .exe or .dll.
        shortcut.IconLocation = iconPath + ",0";
        shortcut.Save();
    }

    /// <summary>
    /// Divides by 1024 until the value is below 1024 or the largest unit is reached, then prints at
    /// most one decimal: 1536 gives "1.5 KB", 1048576 gives "1 MB", 500 gives "500 B".
    /// </summary>
    private static string FormatSize(long bytes)
    {
        string[] suffixes = ["B", "KB", "MB", "GB", "TB"];
        double size = bytes;
        var index = 0;
        // The index bound stops at "TB", so sizes of 1024 TB or more are shown as large TB values
        // instead of running past the array.
        while (size >= 1024 && index < suffixes.Length - 1) { size /= 1024; index++; }
        return $"{size:0.#} {suffixes[index]}";
    }
}
