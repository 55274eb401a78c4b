/*
 * Checks that DesktopPreferences survives a System.Text.Json round trip with its saved values
 * intact, and that a partial document still leaves the checked properties at their defaults.
 */
using System.Text.Json;
using NeuroDesktop;
using Xunit;

namespace NeuroDesktop.Tests;

public class DesktopPreferencesTests
{
    [Fact]
    public void JsonRoundTripKeepsSavedValuesAndDefaultsForAbsentKeys()
    {
        var saved = new DesktopPreferences { ClockSize = "large", IsLocked = true, PinCategoryOrder = { "Media" } };
        var read = JsonSerializer.Deserialize<DesktopPreferences>(JsonSerializer.Serialize(saved))!;
        Assert.Equal("large", read.ClockSize);
        Assert.True(read.IsLocked);
        Assert.Equal(new[] { "Media" }, read.PinCategoryOrder);

        // Only ShowSeconds is present, so IconSize 60, UseWindowsTheme true and an empty
        // PinCategoryOrder must come from the type's own defaults.
        var partial = JsonSerializer.Deserialize<DesktopPreferences>("{\"ShowSeconds\":true}")!;
        Assert.True(partial.ShowSeconds);
        Assert.Equal(60, partial.IconSize);
        Assert.True(partial.UseWindowsTheme);
        Assert.Empty(partial.PinCategoryOrder);
    }
}
