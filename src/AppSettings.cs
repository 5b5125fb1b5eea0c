/*
 * Holds the user's preferences with their defaults: three music sources, each with a folder, a
 * saved last and next track and an autoplay window kept as clock-time strings, plus language,
 * theme, prayer city, volume and the Athan rotation state.
 */
using System;

namespace QuaroZo;

/// <summary>
/// Saved as settings.json beside the program.
/// </summary>
public sealed class AppSettings
{
    public string Language { get; set; } = "en";
    public string Theme { get; set; } = "Blue";
    public string PrayerCity { get; set; } = "Erbil";
    public string? MusicDirectory { get; set; } = Environment.GetFolderPath(Environment.SpecialFolder.MyMusic);
    /// <summary>
    /// A blank Music 2 or Music 3 folder hides that slot and its schedule controls.
    /// </summary>
    public string? Music2Directory { get; set; }
    public string? Music3Directory { get; set; }
    public string? LastMusicTrackPath { get; set; }
    public string? NextMusicTrackPath { get; set; }
    public string? LastMusic2TrackPath { get; set; }
    public string? NextMusic2TrackPath { get; set; }
    public string? LastMusic3TrackPath { get; set; }
    public string? NextMusic3TrackPath { get; set; }
    public bool AutoplayEnabled { get; set; }
    public string AutoplayStartTime { get; set; } = "4:00 PM";
    public string AutoplayEndTime { get; set; } = "10:30 PM";
    public bool Music2AutoplayEnabled { get; set; }
    public string Music2StartTime { get; set; } = "10:30 PM";
    public string Music2EndTime { get; set; } = "4:00 AM";
    public bool Music3AutoplayEnabled { get; set; }
    public string Music3StartTime { get; set; } = "1:00 AM";
    public string Music3EndTime { get; set; } = "2:00 AM";
    public bool Shuffle { get; set; }
    public bool Repeat { get; set; }
    public double Volume { get; set; } = 0.5;
    public bool AutoAthanEnabled { get; set; } = true;
    public int OnlyMusicPauseMinutes { get; set; }
    /// <summary>
    /// The index grows by one for each week that has passed, and the file is chosen by index modulo
    /// the Azhans file count; AthanWeekStart is the Saturday of the last move, stored as
    /// yyyy-MM-dd.
    /// </summary>
    public int AthanIndex { get; set; }
    public string? AthanWeekStart { get; set; }
}
