/*
 * Attaches the desktop window's event handlers once WPF has initialized the window. Named controls
 * are hooked directly. Controls without a name are found through the logical tree: unnamed buttons
 * under a panel in depth-first order, unnamed items of a context menu in item order, or the
 * nearest button that contains a named icon. Those unnamed controls are bound by position, so the
 * order of elements in the markup decides which handler each one receives.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace NeuroDesktop;

/// <summary>
/// Main desktop window for the Neuro desktop.
/// </summary>
public partial class MainWindow : Window, INotifyPropertyChanged
{
    protected override void OnInitialized(EventArgs e)
    {
        // The base call runs first so the Initialized event is raised as usual before any handlers
        // are added.
        base.OnInitialized(e);
        // Each += adds another handler, so this must run only once per window, or every click
        // would run its handler twice.
        HookLayoutEvents();
    }

    private void HookLayoutEvents()
    {
        DragOver += Desktop_DragOver;
        Drop += Desktop_Drop;
        PreviewKeyDown += Desktop_PreviewKeyDown;
        Loaded += Window_Loaded;

        // The first unnamed button under AddPinPanel, in tree order, is taken as the add-shortcut
        // button; if there is none, nothing is hooked.
        var addShortcutButton = UnnamedButtons(AddPinPanel).FirstOrDefault();
        if (addShortcutButton is not null)
        {
            addShortcutButton.Click += AddShortcut_Click;
        }

        FilesToggleButton.Click += FilesToggle_Click;
        // Every unnamed button under FilesContent opens a category, including buttons nested
        // inside other elements of that panel.
        foreach (var categoryButton in UnnamedButtons(FilesContent))
        {
            categoryButton.Click += OpenCategory_Click;
        }

        OpenNeuroFilesButton.Click += OpenNeuroFiles_Click;

        // Climbs from the icon to the button that contains it; if the icon sits in no button, the
        // result is null and no handler is added.
        var browserButton = OwningButton(BrowserSystemIcon);
        if (browserButton is not null)
        {
            browserButton.Click += Browser_Click;
        }

        MailButton.Click += Mail_Click;

        var filesButton = OwningButton(FilesSystemIcon);
        if (filesButton is not null)
        {
            // The files and settings slots share one handler, so that handler has to tell them
            // apart from its sender.
            filesButton.Click += SystemSlot_Click;
        }

        RecycleBinButton.Click += RecycleBin_Open;
        RecycleBinContextMenu.Opened += RecycleBinContextMenu_Opened;
        // Indices count only unnamed items, so a named item such as EmptyRecycleBinMenuItem does
        // not shift them: for items Open, Empty (named), Properties, the list is [Open,
        // Properties] and index 1 is Properties.
        var recycleBinItems = UnnamedMenuItems(RecycleBinContextMenu);
        if (recycleBinItems.Count > 0)
        {
            recycleBinItems[0].Click += RecycleBin_Open;
        }
        EmptyRecycleBinMenuItem.Click += RecycleBin_Empty;
        if (recycleBinItems.Count > 1)
        {
            recycleBinItems[1].Click += RecycleBin_Properties;
        }

        var settingsSlotButton = OwningButton(SettingsSystemIcon);
        if (settingsSlotButton is not null)
        {
            settingsSlotButton.Click += SystemSlot_Click;
        }

        PowerButton.Click += Power_Click;
        // Unnamed power items are bound in order as shut down, restart and sign out; the count
        // checks skip any that are missing.
        var powerItems = UnnamedMenuItems(PowerContextMenu);
        if (powerItems.Count > 0)
        {
            powerItems[0].Click += ShutDown_Click;
        }
        if (powerItems.Count > 1)
        {
            powerItems[1].Click += Restart_Click;
        }
        if (powerItems.Count > 2)
        {
            powerItems[2].Click += SignOut_Click;
        }

        CanvasModeButton.Click += Mode_Click;
        EdgeModeButton.Click += Mode_Click;
        GalleryModeButton.Click += Mode_Click;
        LockButton.Click += Lock_Click;
        NeuroSettingsButton.Click += Settings_Click;

        // The list is built once so it can be indexed: the first unnamed settings button gets the
        // same handler as NeuroSettingsButton, and the second and third are hooked at the end of
        // this method.
        var settingsPanelButtons = UnnamedButtons(SettingsPanel).ToList();
        if (settingsPanelButtons.Count > 0)
        {
            settingsPanelButtons[0].Click += Settings_Click;
        }

        DefaultRememberButton.Click += DefaultLayout_Click;
        DefaultCanvasButton.Click += DefaultLayout_Click;
        DefaultEdgeButton.Click += DefaultLayout_Click;
        DefaultGalleryButton.Click += DefaultLayout_Click;

        // Sliders and toggles that need no handler of their own all report to SettingsChanged.
        TransparencySlider.ValueChanged += SettingsChanged;
        FilesOpacitySlider.ValueChanged += SettingsChanged;
        ControlsOpacitySlider.ValueChanged += SettingsChanged;
        PinnedOpacitySlider.ValueChanged += SettingsChanged;
        MenuOpacitySlider.ValueChanged += SettingsChanged;
        UseWindowsThemeToggle.Click += SettingsChanged;
        MicaToggle.Click += SettingsChanged;
        ShowTimeToggle.Click += SettingsChanged;
        ShowDateToggle.Click += SettingsChanged;
        ShowAppNamesToggle.Click += SettingsChanged;

        SettingsSmallIconButton.Click += ViewSmall_Click;
        SettingsMediumIconButton.Click += ViewMedium_Click;
        SettingsLargeIconButton.Click += ViewLarge_Click;

        PinColumns2Button.Click += PinGridColumns_Click;
        PinColumns3Button.Click += PinGridColumns_Click;
        PinColumns4Button.Click += PinGridColumns_Click;
        PinColumns5Button.Click += PinGridColumns_Click;
        PinColumns6Button.Click += PinGridColumns_Click;
        PinGridSpacingSlider.ValueChanged += PinGridSpacing_Changed;
        PinGroupSpacingSlider.ValueChanged += PinGridSpacing_Changed;

        CategoryLayoutVerticalButton.Click += CategoryLayout_Click;
        CategoryLayoutHorizontalButton.Click += CategoryLayout_Click;
        InclinedLayoutToggle.Click += InclinedLayout_Changed;
        ShowPinGroupHeadingsToggle.Click += SettingsChanged;
        ShowPinLabelsToggle.Click += SettingsChanged;
        PinFlowHorizontalButton.Click += PinGroupFlow_Click;
        PinFlowVerticalButton.Click += PinGroupFlow_Click;
        PinExpansionHorizontalButton.Click += PinExpansionFlow_Click;
        PinExpansionVerticalButton.Click += PinExpansionFlow_Click;

        Clock24HourToggle.Click += SettingsChanged;
        ShowSecondsToggle.Click += SettingsChanged;
        AutomaticClockContrastToggle.Click += SettingsChanged;
        ClockSmallButton.Click += ClockSize_Click;
        ClockMediumButton.Click += ClockSize_Click;
        ClockLargeButton.Click += ClockSize_Click;
        ClockPositionComboBox.SelectionChanged += ClockPosition_SelectionChanged;

        AnimationOffButton.Click += AnimationStrength_Click;
        AnimationSubtleButton.Click += AnimationStrength_Click;
        AnimationNormalButton.Click += AnimationStrength_Click;
        AnimationSmoothButton.Click += AnimationStrength_Click;

        StartWithWindowsToggle.Click += SettingsChanged;
        PresenceTrayButton.Click += AppPresence_Click;
        PresenceTaskbarButton.Click += AppPresence_Click;
        PresenceRememberButton.Click += AppPresence_Click;
        AutoOrganizationToggle.Click += SettingsChanged;
        FilesExpandedToggle.Click += SettingsChanged;
        FilesStartExpandedButton.Click += FilesStartup_Click;
        FilesStartCollapsedButton.Click += FilesStartup_Click;
        FilesStartRememberButton.Click += FilesStartup_Click;
        RecentItemsSlider.ValueChanged += SettingsChanged;

        if (settingsPanelButtons.Count > 1)
        {
            settingsPanelButtons[1].Click += OpenNeuroFiles_Click;
        }
        if (settingsPanelButtons.Count > 2)
        {
            settingsPanelButtons[2].Click += ResetLayout_Click;
        }
    }

    /// <summary>
    /// Depth-first and lazy: a button is yielded before its descendants. The search still descends
    /// into named buttons, so unnamed buttons inside them are found. Children that are not
    /// DependencyObjects, such as plain strings, are skipped.
    /// </summary>
    private static IEnumerable<Button> UnnamedButtons(DependencyObject root)
    {
        foreach (var child in LogicalTreeHelper.GetChildren(root))
        {
            if (child is not DependencyObject element)
            {
                continue;
            }

            if (element is Button button && string.IsNullOrEmpty(button.Name))
            {
                yield return button;
            }

            foreach (var nested in UnnamedButtons(element))
            {
                yield return nested;
            }
        }
    }

    /// <summary>
    /// Only direct items of the menu are seen, so submenu items are not included, and OfType leaves
    /// out separators and other non-MenuItem entries.
    /// </summary>
    private static List<MenuItem> UnnamedMenuItems(ContextMenu menu)
        => menu.Items.OfType<MenuItem>().Where(item => string.IsNullOrEmpty(item.Name)).ToList();

    private static Button? OwningButton(DependencyObject element)
    {
        // The search starts at the parent, so the element itself is never returned even if it is a
        // Button; it stops at the first Button ancestor, or returns null at the root.
        var current = LogicalTreeHelper.GetParent(element);
        while (current is not null && current is not Button)
        {
            current = LogicalTreeHelper.GetParent(current);
        }

        return current as Button;
    }
}
