/*
 * Checks that maintenance hours are normalised, that bad or too-long windows are refused, and that
 * a window crossing midnight excludes its end hour.
 */
using Zennerix.Core.Monitoring;

namespace Zennerix.Tests;

public class MonitoringTests
{
    [Fact]
    public void Maintenance_hours_are_normalised_and_long_or_bad_windows_refused()
    {
        // Spaces and the hour suffix are stripped, and a window may cross midnight.
        Assert.Equal("12-13,22-4", MaintenanceRules.Normalize(" 12 - 13 , 22시-4시 "));
        Assert.Null(MaintenanceRules.Normalize("20-9"));     // 13 hours
        // Refused: a zero-length window, five windows, and an empty string.
        Assert.Null(MaintenanceRules.Normalize("5-5"));
        Assert.Null(MaintenanceRules.Normalize("1-2,3-4,5-6,7-8,9-10"));
        Assert.Null(MaintenanceRules.Normalize(""));

        Assert.True(MaintenanceRules.InWindow("22-4", new DateTime(2026, 5, 1, 3, 59, 0)));
        // The end hour is exclusive, so 03:59 is inside 22-4 and 04:00 is not.
        Assert.False(MaintenanceRules.InWindow("22-4", new DateTime(2026, 5, 1, 4, 0, 0)));
    }
}
