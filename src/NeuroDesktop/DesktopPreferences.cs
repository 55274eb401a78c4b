/*
 * Holds the user's display and startup preferences as plain settable properties whose initializers
 * are the defaults a new instance starts with. When read with System.Text.Json, keys absent from
 * the JSON keep these defaults. No member checks ranges or allowed string values.
 */
namespace NeuroDesktop;

public sealed class DesktopPreferences
{
    public bool Use24HourClock { get; set; }
    public bool ShowSeconds { get; set; }
    public int UiTransparency { get; set; } = 25;
    public int FilesOpacity { get; set; } = 100;
    public int ControlsOpacity { get; set; } = 100;
    public int PinnedOpacity { get; set; } = 100;
    public int MenuOpacity { get; set; } = 100;
    public bool AdvancedLayoutOverride { get; set; }
    public bool UseWindowsTheme { get; set; } = true;
    public bool Mica { get; set; } = true;
    public bool ShowTime { get; set; } = true;
    public bool ShowDate { get; set; } = true;
    public bool AutomaticClockContrast { get; set; } = true;
    public string ClockSize { get; set; } = "medium";
    public string ClockPosition { get; set; } = "recommended";
    public bool ShowAppNames { get; set; } = true;
    public bool ShowPinLabels { get; set; } = true;
    public bool ShowPinGroupHeadings { get; set; } = true;
    public int PinGridColumns { get; set; } = 4;
    public int PinGridSpacing { get; set; } = 12;
    public int PinGroupSpacing { get; set; } = 18;
    /// <summary>
    /// Compared case-sensitively against "vertical" when the pin surface is laid out; any other
    /// value, including "Vertical", gives the horizontal arrangement.
    /// </summary>
    public string PinGroupFlow { get; set; } = "horizontal";
    public string PinExpansionFlow { get; set; } = "horizontal";
    /// <summary>
    /// When true, the category and add buttons get a -5 degree skew.
    /// </summary>
    public bool InclinedLayout { get; set; } = true;
    /// <summary>
    /// Starts as an empty list rather than null.
    /// </summary>
    public List<string> PinCategoryOrder { get; set; } = new();
    public int IconSize { get; set; } = 60;
    public bool StartWithWindows { get; set; }
    public bool AutomaticOrganization { get; set; }
    public bool SafeDesktopMigrationApplied { get; set; }
    public string FilesStartupState { get; set; } = "remember";
    public int MaxRecentItems { get; set; } = 9;
    public string DefaultLayout { get; set; } = "remember";
    public string AnimationStrength { get; set; } = "normal";
    public string AppPresence { get; set; } = "tray";
    public string LastAppPresence { get; set; } = "tray";
    public bool FilesExpanded { get; set; }
    public bool IsLocked { get; set; }
}
