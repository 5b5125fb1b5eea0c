/*
 * Checks that ConvertPrayerTimes turns a city's rows into PrayerDay entries. It checks that bad
 * rows are dropped, and that the shipped calendar yields one entry per day of the current year.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using Xunit;

namespace QuaroZo.Tests;

public class PrayerDataTests
{
    private static List<PrayerDay> Convert(IraqPrayerCity city)
        => (List<PrayerDay>)Reflect.Call("ConvertPrayerTimes", city)!;

    /// <summary>
    /// Builds one row with all six times filled; only the date and Isha vary.
    /// </summary>
    private static IraqPrayerTime Row(string date, string isha = "18:30")
        => new() { Date = date, Fajr = "05:00", Sunrise = "06:30", Dhuhr = "12:00", Asr = "15:00", Maghrib = "17:00", Isha = isha };

    [Fact]
    public void RowsWithABadDateOrAMissingTimeAreSkipped()
    {
        // "03-02" is kept, month 13 is rejected, and a blank Isha drops the third row.
        var city = new IraqPrayerCity
        {
            Name = "Erbil",
            PrayerTimes = new List<IraqPrayerTime> { Row("03-02"), Row("13-01"), Row("03-01", isha: " ") }
        };

        var day = Assert.Single(Convert(city));
        // "03-02" is read as month 3, day 2, and both are stored without the leading zero.
        Assert.Equal(("2", "3"), (day.Day, day.Month));
        Assert.Equal(6, day.Time.Length);
    }

    [Fact]
    public void ShippedCalendarGivesEveryCityAFullYear()
    {
        // The JSON file is read from the test output folder, so it must be copied there at build
        // time.
        var path = Path.Combine(AppContext.BaseDirectory, "Data", "iraq-prayer-times.json");
        var database = JsonSerializer.Deserialize<IraqPrayerDatabase>(File.ReadAllText(path))!;

        // "02-29" is read only in a leap year, the only year that has that day.
        var days = DateTime.IsLeapYear(DateTime.Now.Year) ? 366 : 365;
        Assert.NotEmpty(database.Cities!);
        Assert.All(database.Cities!, city => Assert.Equal(days, Convert(city).Count));
    }
}
