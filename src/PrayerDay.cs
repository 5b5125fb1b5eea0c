namespace QuaroZo;

public sealed class PrayerDay
{
    public string Day { get; set; } = string.Empty;
    public string Month { get; set; } = string.Empty;

    /// <summary>
    /// Fajr, Sunrise, Dhuhr, Asr, Maghrib and Isha as 24-hour "HH:mm".
    /// </summary>
    public string[] Time { get; set; } = System.Array.Empty<string>();
}
