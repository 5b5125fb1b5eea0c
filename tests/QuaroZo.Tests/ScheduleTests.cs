/*
 * Checks MainWindow's private helpers for clock times, timer windows, autoplay window keys and
 * music source numbers, each called by reflection with fixed inputs.
 */
using System;
using Xunit;

namespace QuaroZo.Tests;

public class ScheduleTests
{
    private static TimeSpan? Parse(string text)
    {
        // The third slot receives the out TimeSpan once the call returns.
        var args = new object?[] { text, true, null };
        return (bool)Reflect.Call("TryParseClockTime", args)! ? (TimeSpan)args[2]! : null;
    }

    [Fact]
    public void ClockTimesPreferAfternoonForBareHoursAndRefuseBadTimes()
    {
        // A bare "4:00" becomes 16:00, while the zero-padded "04:00" stays at 4:00.
        Assert.Equal(new TimeSpan(16, 0, 0), Parse("4:00"));
        Assert.Equal(new TimeSpan(4, 0, 0), Parse("04:00"));
        Assert.Equal(new TimeSpan(22, 30, 0), Parse("10:30 PM"));
        // An out-of-range time and a blank string are both refused.
        Assert.Null(Parse("25:99"));
        Assert.Null(Parse("  "));
    }

    [Fact]
    public void TimerWindowsWrapMidnightAndExcludeTheirEnd()
    {
        bool Inside(int hour, int start, int end) => (bool)Reflect.Call("IsTimeInsideWindow",
            TimeSpan.FromHours(hour), TimeSpan.FromHours(start), TimeSpan.FromHours(end))!;

        // A 22 to 4 window wraps midnight, so 23 and 3 are inside and 12 is not.
        Assert.True(Inside(23, 22, 4));
        Assert.True(Inside(3, 22, 4));
        Assert.False(Inside(12, 22, 4));
        // An equal start and end is an empty window, and an end hour itself is outside.
        Assert.False(Inside(5, 5, 5));
        Assert.False(Inside(10, 8, 10));
    }

    [Fact]
    public void OvernightWindowKeyKeepsTheStartDayAfterMidnight()
    {
        // At 01:00 on 6 March, the 22:30 to 04:00 window began on 5 March, so its key uses that
        // day.
        var key = Reflect.Call("GetAutoplayWindowKey",
            new DateTime(2026, 3, 6, 1, 0, 0), new TimeSpan(22, 30, 0), new TimeSpan(4, 0, 0));

        Assert.Equal("2026-03-05", key);
    }

    [Fact]
    public void UnknownMusicSourcesMapToMusic1()
    {
        Assert.Equal(1, Reflect.Call("NormalizeMusicSource", 0));
        Assert.Equal(1, Reflect.Call("NormalizeMusicSource", 4));
    }
}
