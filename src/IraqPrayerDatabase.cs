using System.Collections.Generic;

namespace QuaroZo;

/// <summary>
/// The shape of Data/iraq-prayer-times.json.
/// </summary>
public sealed class IraqPrayerDatabase
{
    public List<IraqPrayerCity>? Cities { get; set; }
}

public sealed class IraqPrayerCity
{
    public string Name { get; set; } = string.Empty;
    public string? KurdishName { get; set; }
    public string? ArabicName { get; set; }
    public List<IraqPrayerTime>? PrayerTimes { get; set; }
}

/// <summary>
/// One "MM-dd" date with its times as 24-hour "HH:mm" in Iraq time.
/// </summary>
public sealed class IraqPrayerTime
{
    public string Date { get; set; } = string.Empty;
    public string Fajr { get; set; } = string.Empty;
    public string Sunrise { get; set; } = string.Empty;
    public string Dhuhr { get; set; } = string.Empty;
    public string Asr { get; set; } = string.Empty;
    public string Maghrib { get; set; } = string.Empty;
    public string Isha { get; set; } = string.Empty;
}
