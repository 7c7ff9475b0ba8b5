/*
 * The test numbers monitors the way the code does: number 0 is the primary screen, the others
 * follow in list order with the primary skipped, and the second screen is the first screen that is
 * not primary.
 */
using JukeboxBingo.Wpf;

namespace JukeboxBingo.Tests;

public class PresentationTests
{
    [Fact]
    public void MonitorNumbersFollowThePrimaryFlagAndMissingScreensGiveNothing()
    {
        MonitorBounds primary = new(0, 0, 1920, 1080, true), left = new(-1366, 0, 0, 768, false), right = new(1920, 0, 3840, 1080, false);
        MonitorBounds[] monitors = [left, primary, right];
        Assert.Equal(primary, Monitors.ForNumber(monitors, 0));
        Assert.Equal(left, Monitors.ForNumber(monitors, 1));
        Assert.Equal(right, Monitors.ForNumber(monitors, 2));
        Assert.Null(Monitors.ForNumber(monitors, 3));
        Assert.Equal(left, Monitors.SecondScreen(monitors));
        Assert.Null(Monitors.SecondScreen([primary]));
    }
}
