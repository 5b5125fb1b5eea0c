/*
 * Runs the main window of a music player that also plays the athan at prayer times. It loads saved
 * settings and applies a colour theme and Kurdish, Arabic or English interface text. It shows
 * music tracks through a filtered view and drives playback and athan from prayer-time data. The
 * constructor wires everything in a fixed order, then starts a one-second DispatcherTimer and sets
 * _isReady last. The combo-box handlers ignore events until _isReady is set, so restoring saved
 * selections writes nothing back. Each tick runs prayer, resume, autoplay and progress steps in
 * turn over the window's shared fields, and theme and language changes are written into _settings
 * and persisted through SaveSettings.
 */
using Microsoft.Win32;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using WpfMediaPlayer = System.Windows.Media.MediaPlayer;

namespace QuaroZo;

public partial class MainWindow : Window
{
    /// <summary>
    /// The file sits beside the executable rather than in a per-user folder; LoadSettings reads it
    /// and SaveSettings replaces it whole.
    /// </summary>
    private static readonly string SettingsPath = Path.Combine(AppContext.BaseDirectory, "settings.json");

    /// <summary>
    /// Assigned once in the constructor from LoadSettings; the handlers change its properties in
    /// place and then call SaveSettings to persist them.
    /// </summary>
    private AppSettings _settings;
    /// <summary>
    /// The track view's filter shows only tracks whose Source equals this value, so the list can
    /// hold several sources while one is shown; it starts at 1, matching the first LoadMusicSource
    /// call.
    /// </summary>
    private int _activeMusicSource = 1;
    private readonly WpfMediaPlayer _musicPlayer = new();
    /// <summary>
    /// A separate player from _musicPlayer, so athan playback has its own events and its own media
    /// apart from the music.
    /// </summary>
    private readonly WpfMediaPlayer _athanPlayer = new();
    private readonly List<MusicTrack> _tracks = new();
    /// <summary>
    /// Built over _tracks in the constructor; its filter is a lambda evaluated per item, so a
    /// change to _activeMusicSource or to the search text only shows once the view is refreshed.
    /// </summary>
    private readonly ICollectionView _tracksView;
    private FileSystemWatcher? _musicWatcher;
    /// <summary>
    /// Starts at -1, which lies outside any list index.
    /// </summary>
    private int _currentIndex = -1;
    private bool _isPlaying;
    /// <summary>
    /// Set as the constructor's last step; the theme and language handlers return while it is
    /// false, so the constructor's own SelectedValue assignments neither reapply nor save anything.
    /// </summary>
    private bool _isReady;
    private bool _isAthanPlaying;
    private bool _updatingProgress;
    private DateTime? _musicSilenceUntil;
    private bool _onlyMusicPauseActive;
    private bool _resumeMusicAfterPrayerSilence;
    private bool _autoplaySuppressedByUser;
    private bool _wasInAutoplayWindow;
    private string? _currentAutoplayWindowKey;
    private string? _autoplayNoTracksNotifiedKey;
    private readonly string _iraqPrayerJsonPath;
    private List<IraqPrayerCity> _iraqPrayerCities = new();
    private List<PrayerDay> _prayerDays = new();
    /// <summary>
    /// Timer_Tick refreshes the prayer display whenever DateTime.Now has reached this; while it
    /// holds its default minimum value every tick qualifies.
    /// </summary>
    private DateTime _prayerUiRefreshAt;
    private readonly HashSet<string> _preSilencedPrayers = new();
    private readonly HashSet<string> _playedAthanPrayers = new();
    private readonly string _azhansDir;
    private HwndSource? _windowSource;

    /// <summary>
    /// Order matters: paths and settings come first, then theme and language, then player events
    /// and the track view before the first LoadMusicSource call, then schedule and prayer controls,
    /// and the timer last so no tick can run against half-built state.
    /// </summary>
    public MainWindow()
    {
        InitializeComponent();
        _iraqPrayerJsonPath = Path.Combine(AppContext.BaseDirectory, "Data", "iraq-prayer-times.json");
        // Directory.CreateDirectory further down leaves this folder alone when it already exists.
        _azhansDir = Path.Combine(AppContext.BaseDirectory, "Azhans");
        _settings = LoadSettings();

        // Maps each theme name to its display name, for example BlackGlass to Abstract Black Glass
        // and Orange to Orange; ToDictionary throws if a name appears twice.
        ThemeComboBox.ItemsSource = ThemeNames.ToDictionary(name => name, GetThemeDisplayName);
        ThemeComboBox.SelectedValue = _settings.Theme;
        // Called directly because ThemeComboBox_SelectionChanged returns early while _isReady is
        // false; the same holds for ApplyLanguage two lines below.
        ApplyTheme(_settings.Theme);
        LanguageComboBox.SelectedValue = _settings.Language;
        ApplyLanguage(_settings.Language);
        UpdateWindowStateIcon();

        _musicPlayer.MediaEnded += MusicPlayer_MediaEnded;
        _musicPlayer.MediaFailed += MusicPlayer_MediaFailed;
        // Failure and normal end both go to FinishAthan, so an unplayable athan file reaches the
        // same finishing path as one that played to the end.
        _athanPlayer.MediaEnded += (_, _) => FinishAthan();
        _athanPlayer.MediaFailed += (_, _) => FinishAthan();
        VolumeSlider.Value = _settings.Volume;
        // A saved 0 raises no ValueChanged, so the player takes the slider's value here.
        _musicPlayer.Volume = VolumeSlider.Value;
        _tracksView = CollectionViewSource.GetDefaultView(_tracks);
        // An empty search box matches every title, since Contains with an empty string is true;
        // for example with source 2 active and the text rain, a source-2 track titled Rain Song
        // shows and a source-1 track with that title does not.
        _tracksView.Filter = item => item is MusicTrack track && track.Source == _activeMusicSource &&
            track.Title.Contains(SearchBox.Text, StringComparison.OrdinalIgnoreCase);
        // The list binds to the filtered view rather than to _tracks, so what it shows is what
        // passes the filter.
        MusicList.ItemsSource = _tracksView;
        LoadMusicSource(1, restorePlaybackState: true);

        // The controls are filled from settings that LoadSettings has already normalized, so each
        // time box shows a parsable time or its default.
        AutoplayCheckBox.IsChecked = _settings.AutoplayEnabled;
        Music2AutoplayCheckBox.IsChecked = _settings.Music2AutoplayEnabled;
        Music3AutoplayCheckBox.IsChecked = _settings.Music3AutoplayEnabled;
        AutoplayStartBox.Text = _settings.AutoplayStartTime;
        AutoplayEndBox.Text = _settings.AutoplayEndTime;
        Music2StartBox.Text = _settings.Music2StartTime;
        Music2EndBox.Text = _settings.Music2EndTime;
        Music3StartBox.Text = _settings.Music3StartTime;
        Music3EndBox.Text = _settings.Music3EndTime;
        // The summary texts are built only after all six time boxes hold their values.
        UpdateAutoplaySummaryText();
        UpdateMusic2SummaryText();
        UpdateMusic3SummaryText();

        Directory.CreateDirectory(_azhansDir);
        AutoAthanCheckBox.IsChecked = _settings.AutoAthanEnabled;
        // Invariant culture keeps the number's format independent of the machine's locale.
        OnlyMusicPauseBox.Text = _settings.OnlyMusicPauseMinutes.ToString(CultureInfo.InvariantCulture);
        // The calendar loads after ApplyLanguage so that its load message stays in SubtitleText.
        LoadIraqPrayerCalendar();
        LoadPrayerTimes();
        PopulatePrayerCitySelector();
        RefreshPrayerUi();

        // A DispatcherTimer ticks on the UI thread, so the tick handlers can touch controls
        // directly; the one-second interval is the resolution of every prayer and schedule check.
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        timer.Tick += Timer_Tick;
        timer.Start();
        // From here on the combo-box handlers act on user changes.
        _isReady = true;
    }

    /// <summary>
    /// Prayer checks run before the schedule check, so a prayer blocks autoplay first.
    /// </summary>
    private void Timer_Tick(object? sender, EventArgs e)
    {
        if (DateTime.Now >= _prayerUiRefreshAt)
            RefreshPrayerUi();
        CheckPrayerTriggers();
        CheckPostAthanResume();
        CheckAutoplaySchedule();
        // Progress updates last, after the checks above may have started, paused or switched
        // playback in this same tick.
        UpdateProgressSlider();
    }

    /// <summary>
    /// A missing or unreadable file gives the defaults. Stored times that do not parse get the
    /// default times back.
    /// </summary>
    private static AppSettings LoadSettings()
    {
        AppSettings settings;
        try
        {
            // The ?? covers a file whose whole content is the JSON literal null; exceptions other
            // than the three filtered types are not caught and leave the constructor.
            settings = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(SettingsPath)) ?? new AppSettings();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            settings = new AppSettings();
        }

        // A fresh instance supplies each field's fallback, so the defaults come from AppSettings
        // itself rather than being repeated here.
        var defaults = new AppSettings();
        settings.AutoplayStartTime = NormalizeClockTimeSetting(settings.AutoplayStartTime, defaults.AutoplayStartTime);
        settings.AutoplayEndTime = NormalizeClockTimeSetting(settings.AutoplayEndTime, defaults.AutoplayEndTime);
        settings.Music2StartTime = NormalizeClockTimeSetting(settings.Music2StartTime, defaults.Music2StartTime);
        settings.Music2EndTime = NormalizeClockTimeSetting(settings.Music2EndTime, defaults.Music2EndTime);
        settings.Music3StartTime = NormalizeClockTimeSetting(settings.Music3StartTime, defaults.Music3StartTime);
        settings.Music3EndTime = NormalizeClockTimeSetting(settings.Music3EndTime, defaults.Music3EndTime);
        return settings;
    }

    private void SaveSettings()
    {
        // Serializes the whole settings object each time and replaces the file; exceptions from
        // the write are not caught here and reach the calling handler.
        File.WriteAllText(SettingsPath, JsonSerializer.Serialize(_settings, new JsonSerializerOptions { WriteIndented = true }));
    }

    private void ThemeComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Skips constructor-time changes and any selection whose value is not a string, such as
        // null when the selection is cleared.
        if (!_isReady || ThemeComboBox.SelectedValue is not string theme)
            return;

        _settings.Theme = theme;
        ApplyTheme(theme);
        SaveSettings();
    }

    /// <summary>
    /// Writes a new brush under each key of the window's resource dictionary, so elements that look
    /// these keys up dynamically repaint; the window, header and footer backgrounds are assigned
    /// directly from the per-theme builders.
    /// </summary>
    private void ApplyTheme(string theme)
    {
        foreach (var color in GetThemeColors(theme))
            Resources[color.Key] = BrushFromHex(color.Value);
        Background = CreateWindowThemeBrush(theme);
        HeaderBorder.Background = CreateHeaderThemeBrush(theme);
        FooterBorder.Background = CreateFooterThemeBrush(theme);
    }

    /// <summary>
    /// Every branch sets the same keys, so switching themes overwrites all of them; a key added to
    /// one theme alone would keep the previous theme's brush after a switch. Six hex digits are RGB
    /// and eight are ARGB with alpha first, so #F4FFFCF7 is a nearly opaque near-white. Any name
    /// not matched takes the last palette.
    /// </summary>
    private static IReadOnlyDictionary<string, string> GetThemeColors(string theme)
    {
        return theme switch
        {
            "Orange" => new Dictionary<string, string>
            {
                ["InkBrush"] = "#2B1608",
                ["MutedBrush"] = "#7B5B45",
                ["PanelBrush"] = "#F4FFFCF7",
                ["SoftPanelBrush"] = "#ECFFF0DA",
                ["AccentBrush"] = "#FF6A00",
                ["AccentDarkBrush"] = "#D94B00",
                ["AccentLightBrush"] = "#FFFFE2C5",
                ["NavyBrush"] = "#1B120D",
                ["DeepNavyBrush"] = "#120B08",
                ["BorderBlueBrush"] = "#FFC17A",
                ["WarmBrush"] = "#FF9A21",
                ["ButtonBrush"] = "#FFFFF3E5",
                ["ButtonHoverBrush"] = "#FFFFE0BE",
                ["InputBrush"] = "#FFFFFBF7",
                ["HeaderCardBrush"] = "#FFFFF0DC",
                ["SidebarBorderBrush"] = "#FF7A15",
                ["SidebarMutedBrush"] = "#FFB36A",
                ["SidebarTextBrush"] = "#FFFFFF",
                ["SeparatorBrush"] = "#FFD5A5",
                ["FooterTextBrush"] = "#71451F",
                ["ComboTextBrush"] = "#2B1608"
            },
            "Silver" => new Dictionary<string, string>
            {
                ["InkBrush"] = "#101827",
                ["MutedBrush"] = "#526170",
                ["PanelBrush"] = "#DDF8FAFC",
                ["SoftPanelBrush"] = "#D9E8EDF2",
                ["AccentBrush"] = "#596675",
                ["AccentDarkBrush"] = "#252D38",
                ["AccentLightBrush"] = "#FFDCE2E8",
                ["NavyBrush"] = "#303843",
                ["DeepNavyBrush"] = "#1E252D",
                ["BorderBlueBrush"] = "#9DA8B5",
                ["WarmBrush"] = "#BFC7D0",
                ["ButtonBrush"] = "#FFE9EEF2",
                ["ButtonHoverBrush"] = "#FFCBD3DB",
                ["InputBrush"] = "#F8FFFFFF",
                ["HeaderCardBrush"] = "#D9E4E9EE",
                ["SidebarBorderBrush"] = "#778391",
                ["SidebarMutedBrush"] = "#CAD2DB",
                ["SidebarTextBrush"] = "#FFFFFF",
                ["SeparatorBrush"] = "#B7C0CA",
                ["FooterTextBrush"] = "#394553",
                ["ComboTextBrush"] = "#101827"
            },
            "BlackGlass" => new Dictionary<string, string>
            {
                ["InkBrush"] = "#F1F6FF",
                ["MutedBrush"] = "#A9B9D4",
                ["PanelBrush"] = "#B20F1728",
                ["SoftPanelBrush"] = "#B51A2941",
                ["AccentBrush"] = "#4EA4FF",
                ["AccentDarkBrush"] = "#8CC5FF",
                ["AccentLightBrush"] = "#443F69A0",
                ["NavyBrush"] = "#C20A1323",
                ["DeepNavyBrush"] = "#D4070D18",
                ["BorderBlueBrush"] = "#55739B",
                ["WarmBrush"] = "#75C5FF",
                ["ButtonBrush"] = "#D22C3A51",
                ["ButtonHoverBrush"] = "#E03E5674",
                ["InputBrush"] = "#D1192A43",
                ["HeaderCardBrush"] = "#CC263A58",
                ["SidebarBorderBrush"] = "#6DA8EF",
                ["SidebarMutedBrush"] = "#B6D4FA",
                ["SidebarTextBrush"] = "#FFFFFF",
                ["SeparatorBrush"] = "#3A506D",
                ["FooterTextBrush"] = "#DCEAFF",
                ["ComboTextBrush"] = "#071A3D"
            },
            "Neon" => new Dictionary<string, string>
            {
                ["InkBrush"] = "#F7FBFF",
                ["MutedBrush"] = "#B9D7FF",
                ["PanelBrush"] = "#E3113D8F",
                ["SoftPanelBrush"] = "#CC173D91",
                ["AccentBrush"] = "#FFC92F",
                ["AccentDarkBrush"] = "#D59300",
                ["AccentLightBrush"] = "#55FFD24A",
                ["NavyBrush"] = "#0A3787",
                ["DeepNavyBrush"] = "#061D57",
                ["BorderBlueBrush"] = "#1FA9FF",
                ["WarmBrush"] = "#59DEFF",
                ["ButtonBrush"] = "#D60D3B96",
                ["ButtonHoverBrush"] = "#E6205AC0",
                ["InputBrush"] = "#DE0A317B",
                ["HeaderCardBrush"] = "#DE103B95",
                ["SidebarBorderBrush"] = "#21B8FF",
                ["SidebarMutedBrush"] = "#C5E5FF",
                ["SidebarTextBrush"] = "#FFFFFF",
                ["SeparatorBrush"] = "#2E83D5",
                ["FooterTextBrush"] = "#E0F1FF",
                ["ComboTextBrush"] = "#F7FBFF"
            },
            _ => new Dictionary<string, string>
            {
                ["InkBrush"] = "#071A3D",
                ["MutedBrush"] = "#5F7394",
                ["PanelBrush"] = "#FFFFFFFF",
                ["SoftPanelBrush"] = "#FFE8F3FF",
                ["AccentBrush"] = "#078BF2",
                ["AccentDarkBrush"] = "#0459C7",
                ["AccentLightBrush"] = "#FFDFF2FF",
                ["NavyBrush"] = "#061A3A",
                ["DeepNavyBrush"] = "#03122B",
                ["BorderBlueBrush"] = "#C9DDF5",
                ["WarmBrush"] = "#18C7F4",
                ["ButtonBrush"] = "#FFE8F3FF",
                ["ButtonHoverBrush"] = "#FFD5E9FF",
                ["InputBrush"] = "#FFFFFFFF",
                ["HeaderCardBrush"] = "#FFE5F4FF",
                ["SidebarBorderBrush"] = "#153B70",
                ["SidebarMutedBrush"] = "#9FC4E9",
                ["SidebarTextBrush"] = "#FFFFFF",
                ["SeparatorBrush"] = "#D9E7F7",
                ["FooterTextBrush"] = "#355D88",
                ["ComboTextBrush"] = "#071A3D"
            }
        };
    }

    /// <summary>
    /// Orange and Silver get plain gradients, the two dark themes get drawn backgrounds, and any
    /// other name a solid light colour.
    /// </summary>
    private static Brush CreateWindowThemeBrush(string theme)
    {
        return theme switch
        {
            "Orange" => Gradient("#FFFFF8EF", "#FFFFDDAE", 28),
            "Silver" => Gradient("#FFF7F9FB", "#FFB7C0CA", 35),
            "BlackGlass" => CreateBlackGlassBackground(),
            "Neon" => CreateNeonBackground(),
            _ => BrushFromHex("#EEF6FF")
        };
    }

    /// <summary>
    /// Draws in a fixed 1200 by 760 coordinate space; the absolute Viewbox with Stretch.Fill maps
    /// that space onto the window's full size, so the picture stretches without letterboxing and
    /// the coordinates below never depend on the window size.
    /// </summary>
    private static Brush CreateBlackGlassBackground()
    {
        var drawingGroup = new DrawingGroup();
        drawingGroup.Children.Add(new GeometryDrawing(
            Gradient("#FF040710", "#FF172B4A", 28),
            null,
            new RectangleGeometry(new Rect(0, 0, 1200, 760))));

        var aura = new SolidColorBrush(ColorFromHex("#343D78C4"));
        var shine = new SolidColorBrush(ColorFromHex("#667FC6FF"));
        // Path markup: M moves, C is a cubic Bézier and S a smooth one that mirrors the previous
        // control point; the start and end points lie outside 0 to 1200, so each ribbon crosses
        // the full width.
        var ribbonPaths = new[]
        {
            "M -120,190 C 130,25 345,385 650,145 S 1050,25 1320,250",
            "M -80,640 C 250,420 450,820 770,520 S 1080,350 1320,610",
            "M 175,-100 C 300,185 535,35 760,220 S 1040,405 1270,105"
        };
        // Each ribbon is stroked twice on one shared geometry, a wide faint 24-unit aura and then
        // a 2-unit shine; children paint in insertion order, so swapping the two would lay the
        // aura over the line.
        foreach (var path in ribbonPaths)
        {
            var geometry = Geometry.Parse(path);
            drawingGroup.Children.Add(new GeometryDrawing(null, new Pen(aura, 24), geometry));
            drawingGroup.Children.Add(new GeometryDrawing(null, new Pen(shine, 2), geometry));
        }

        return new DrawingBrush(drawingGroup)
        {
            Stretch = Stretch.Fill,
            Viewbox = new Rect(0, 0, 1200, 760),
            ViewboxUnits = BrushMappingMode.Absolute
        };
    }

    /// <summary>
    /// Layers in painting order on the same 1200 by 760 space: gradient base, three translucent
    /// polygons, two glowing yellow ribbons and a cyan line, a rotated card group, a rotated
    /// ellipse group, two small circles, and finally three mist ribbons over everything.
    /// </summary>
    private static Brush CreateNeonBackground()
    {
        var drawingGroup = new DrawingGroup();
        drawingGroup.Children.Add(new GeometryDrawing(
            Gradient("#FF06184A", "#FF0B459C", 24),
            null,
            new RectangleGeometry(new Rect(0, 0, 1200, 760))));

        // Low-alpha fills, so these panes only tint the gradient beneath them.
        drawingGroup.Children.Add(new GeometryDrawing(
            new SolidColorBrush(ColorFromHex("#55147DD4")),
            null,
            Geometry.Parse("M 0,80 L 430,0 L 720,170 L 0,245 Z")));
        drawingGroup.Children.Add(new GeometryDrawing(
            new SolidColorBrush(ColorFromHex("#452B78C8")),
            null,
            Geometry.Parse("M 515,0 L 1175,0 L 910,205 L 620,168 Z")));
        drawingGroup.Children.Add(new GeometryDrawing(
            new SolidColorBrush(ColorFromHex("#44275DAE")),
            null,
            Geometry.Parse("M 610,760 L 1200,540 L 1200,760 Z")));

        var aura = new SolidColorBrush(ColorFromHex("#44FFC92F"));
        var yellow = new SolidColorBrush(ColorFromHex("#E8FFC92F"));
        var cyan = new SolidColorBrush(ColorFromHex("#C84EDBFF"));
        foreach (var path in new[]
        {
            "M -100,125 C 210,52 384,235 660,102 S 945,65 1270,155",
            "M -90,570 C 220,458 410,710 677,535 S 955,375 1270,495"
        })
        {
            // Glow pen first, then the thin pen on top, as in the black-glass ribbons; here each
            // path string is parsed once per pen.
            drawingGroup.Children.Add(new GeometryDrawing(null, new Pen(aura, 12), Geometry.Parse(path)));
            drawingGroup.Children.Add(new GeometryDrawing(null, new Pen(yellow, 2.2), Geometry.Parse(path)));
        }
        drawingGroup.Children.Add(new GeometryDrawing(
            null,
            new Pen(cyan, 2.4),
            Geometry.Parse("M -80,155 C 250,90 395,245 720,120 S 1040,110 1270,45")));

        // RotateTransform's second and third arguments are the centre; (1015, 150) lies near the
        // middle of the 895 to 1150 by 70 to 230 rectangle, so the card tilts 11 degrees
        // counterclockwise roughly in place instead of swinging around the origin.
        var card = new DrawingGroup
        {
            Transform = new RotateTransform(-11, 1015, 150)
        };
        card.Children.Add(new GeometryDrawing(
            Gradient("#B81B9DFF", "#A005276D", 42),
            new Pen(BrushFromHex("#FFC72B"), 2),
            new RectangleGeometry(new Rect(895, 70, 255, 160), 28, 28)));
        card.Children.Add(new GeometryDrawing(
            Gradient("#78FFFFFF", "#00198BFF", 42),
            null,
            new RectangleGeometry(new Rect(908, 82, 229, 54), 20, 20)));
        card.Children.Add(new GeometryDrawing(
            new SolidColorBrush(ColorFromHex("#B8DFF5FF")),
            null,
            Geometry.Parse("M 996,112 L 996,184 L 1062,148 Z")));
        drawingGroup.Children.Add(card);

        // Rotated 17 degrees about (145, 620), the centre of the large ellipse below, so the whole
        // group turns in place.
        var glass = new DrawingGroup
        {
            Transform = new RotateTransform(17, 145, 620)
        };
        glass.Children.Add(new GeometryDrawing(
            Gradient("#D81A9DFF", "#C006255F", 40),
            new Pen(BrushFromHex("#FF8EEBFF"), 2),
            new EllipseGeometry(new Point(145, 620), 106, 78)));
        // A smaller ellipse up and left of the large one's centre, with a gradient fading to
        // transparent, drawn over it as a highlight.
        glass.Children.Add(new GeometryDrawing(
            Gradient("#AAFFFFFF", "#00146DCF", 42),
            null,
            new EllipseGeometry(new Point(119, 594), 44, 25)));
        glass.Children.Add(new GeometryDrawing(
            new SolidColorBrush(ColorFromHex("#D7F5FBFF")),
            null,
            Geometry.Parse("M 158,578 L 158,652 M 158,579 L 194,570 M 158,620 C 130,607 119,641 144,650 C 168,659 181,628 158,620 M 194,612 C 167,599 156,633 180,642 C 204,651 217,620 194,612")));
        drawingGroup.Children.Add(glass);

        // Two small translucent circles near the top middle, painted after both groups and under
        // the final ribbons.
        drawingGroup.Children.Add(new GeometryDrawing(
            new SolidColorBrush(ColorFromHex("#55FFFFFF")),
            null,
            new EllipseGeometry(new Point(785, 95), 18, 18)));
        drawingGroup.Children.Add(new GeometryDrawing(
            new SolidColorBrush(ColorFromHex("#80FFC72B")),
            null,
            new EllipseGeometry(new Point(755, 115), 7, 7)));

        // These ribbons come last, so their wide mist pens lie over the card and ellipse groups as
        // well as the earlier lines.
        var mist = new SolidColorBrush(ColorFromHex("#3C0B8BFF"));
        var sky = new SolidColorBrush(ColorFromHex("#C84CD8FF"));
        foreach (var path in new[]
        {
            "M -80,105 C 195,55 308,150 530,75 S 924,105 1270,20",
            "M -110,560 C 158,410 420,720 676,520 S 980,315 1300,485",
            "M 135,-70 C 350,125 550,-5 767,180 S 1060,350 1290,170"
        })
        {
            var geometry = Geometry.Parse(path);
            drawingGroup.Children.Add(new GeometryDrawing(null, new Pen(mist, 26), geometry));
            drawingGroup.Children.Add(new GeometryDrawing(null, new Pen(sky, 2.4), geometry));
        }

        // Same Viewbox mapping as the black-glass brush, so both drawn backgrounds scale the same
        // way.
        return new DrawingBrush(drawingGroup)
        {
            Stretch = Stretch.Fill,
            Viewbox = new Rect(0, 0, 1200, 760),
            ViewboxUnits = BrushMappingMode.Absolute
        };
    }

    /// <summary>
    /// These angles (10 to 12 degrees, against 24 to 35 for the window) keep the colour change
    /// running almost left to right along the header bar.
    /// </summary>
    private static Brush CreateHeaderThemeBrush(string theme)
    {
        return theme switch
        {
            "Orange" => Gradient("#FFFFF7E8", "#FFFFD49A", 12),
            "Silver" => Gradient("#FFF9FBFC", "#FFD0D7DF", 10),
            "BlackGlass" => Gradient("#E60A101C", "#E61D2D49", 12),
            "Neon" => Gradient("#EE0A2F78", "#EE0B3F95", 12),
            _ => BrushFromHex("#FFFFFF")
        };
    }

    /// <summary>
    /// The footer uses a fixed 8-degree angle for every gradient theme and plain white otherwise.
    /// </summary>
    private static Brush CreateFooterThemeBrush(string theme)
    {
        return theme switch
        {
            "Orange" => Gradient("#FFFFFAF2", "#FFFFE4C2", 8),
            "Silver" => Gradient("#FFF2F5F7", "#FFC4CCD5", 8),
            "BlackGlass" => Gradient("#EA0B111E", "#EA172842", 8),
            "Neon" => Gradient("#EE061B53", "#EE0A357D", 8),
            _ => BrushFromHex("#FFFFFF")
        };
    }

    private static SolidColorBrush BrushFromHex(string value)
    {
        return new SolidColorBrush(ColorFromHex(value));
    }

    /// <summary>
    /// The angle is in degrees; 0 runs the gradient left to right and larger values tilt it
    /// downward, so 28 goes from the top-left toward the bottom-right.
    /// </summary>
    private static LinearGradientBrush Gradient(string start, string end, double angle)
    {
        return new LinearGradientBrush(ColorFromHex(start), ColorFromHex(end), angle);
    }

    /// <summary>
    /// The cast unboxes ColorConverter's result; a string it cannot parse makes it throw, so a typo
    /// in any palette entry fails the whole ApplyTheme call.
    /// </summary>
    private static Color ColorFromHex(string value)
    {
        return (Color)ColorConverter.ConvertFromString(value);
    }

    /// <summary>
    /// Only three themes get a longer name; Orange and any unmatched name are shown as they are.
    /// </summary>
    private static string GetThemeDisplayName(string theme)
    {
        return theme switch
        {
            "BlackGlass" => "Abstract Black Glass",
            "Silver" => "Silver Transparent",
            "Neon" => "Royal Neon Blue",
            _ => theme
        };
    }

    /// <summary>
    /// Same two guards as the theme handler, written as separate early returns.
    /// </summary>
    private void LanguageComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!_isReady)
        {
            return;
        }

        if (LanguageComboBox.SelectedValue is not string language)
        {
            return;
        }

        _settings.Language = language;
        ApplyLanguage(language);
        SaveSettings();
    }

    private void ApplyLanguage(string language)
    {
        // Codes are compared without regard to case, so KU also counts as Kurdish; any other code,
        // null included, falls through to English.
        var isKurdish = string.Equals(language, "ku", StringComparison.OrdinalIgnoreCase);
        var isArabic = string.Equals(language, "ar", StringComparison.OrdinalIgnoreCase);
        var isRightToLeft = isKurdish || isArabic;

        // The window itself always stays left-to-right; only the language box and whatever
        // ApplyTextDirection changes switch to right-to-left, so the overall layout is never
        // mirrored.
        FlowDirection = FlowDirection.LeftToRight;
        LanguageComboBox.FlowDirection = isRightToLeft ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
        ApplyTextDirection(isRightToLeft);
        FontFamily = GetPreferredAppFont(language);

        // The three branches assign the same controls, so a control added to one branch must go
        // into all three or it keeps the previous language's text after a switch.
        if (isKurdish)
        {
            SubtitleText.Text = "آمادە";
            NextPrayerLabel.Text = "نۆژی داهاتوو";
            LibraryLabel.Text = "کەتێبخانە";
            FoldersLabel.Text = "بوخچەکان";
            ChooseMusicButton.Content = "بوخچەی گۆرانی 1";
            ChooseMusic2Button.Content = "بوخچەی گۆرانی 2";
            ChooseMusic3Button.Content = "بوخچەی گۆرانی 3";
            AddMusicFolderButton.Content = "+ زیادکردنی بوخچەی گۆرانی";
            AddMusicFolderButton.ToolTip = "گەڕاندنەوەی بوخچەیەکی گۆرانی کە لابراوە";
            RemoveMusic2FolderButton.ToolTip = "لابردنی بوخچەی گۆرانی 2 لە پەخشکەر";
            RemoveMusic3FolderButton.ToolTip = "لابردنی بوخچەی گۆرانی 3 لە پەخشکەر";
            OpenAzhansButton.Content = "بوخچەی بانگدان";
            PlayerStatusLabel.Text = "دۆخی پلەیەر";
            VolumeLabel.Text = "دەنگ";
            AutoplayCheckBox.Content = "کاتی گۆرانی 1";
            StartLabel.Text = "دەستپێک";
            EndLabel.Text = "کۆتایی";
            Music2AutoplayCheckBox.Content = "کاتی گۆرانی 2";
            Music2StartLabel.Text = "دەستپێک";
            Music2EndLabel.Text = "کۆتایی";
            SearchBox.ToolTip = "گەڕان بەدوای گۆرانی";
            RefreshButton.Content = "نوێکردنەوە";
            NowPlayingLabel.Text = "ئێستا لێدەدرێت";
            AthanLabel.Text = "بانگدان";
            RotateAthanButton.Content = "گۆڕینی بانگبێژ";
            PrayerTimesLabel.Text = "کاتەکانی نوێژ";
            PrayerCityLabel.Text = "شار و ناوچە";
            AutoAthanCheckBox.Content = "خۆکار";
            WeeklyRotationLabel.Text = "گۆڕینی هەفتانە";
            OnlyMusicTitle.Text = "ماوەی بێدەنگی دوای بانگ";
            OnlyMusicPauseLabel.Text = "ماوە (خولەک)";
        }
        else if (isArabic)
        {
            SubtitleText.Text = "جاهز";
            NextPrayerLabel.Text = "الصلاة القادمة";
            LibraryLabel.Text = "المكتبة";
            FoldersLabel.Text = "المجلدات";
            ChooseMusicButton.Content = "مجلد الموسيقى 1";
            ChooseMusic2Button.Content = "مجلد الموسيقى 2";
            ChooseMusic3Button.Content = "مجلد الموسيقى 3";
            AddMusicFolderButton.Content = "+ إضافة مجلد موسيقى";
            AddMusicFolderButton.ToolTip = "استعادة خانة مجلد موسيقى تمت إزالتها";
            RemoveMusic2FolderButton.ToolTip = "إزالة مجلد الموسيقى 2 من المشغل";
            RemoveMusic3FolderButton.ToolTip = "إزالة مجلد الموسيقى 3 من المشغل";
            OpenAzhansButton.Content = "مجلد الأذان";
            PlayerStatusLabel.Text = "حالة المشغل";
            VolumeLabel.Text = "الصوت";
            AutoplayCheckBox.Content = "مؤقت الموسيقى 1";
            StartLabel.Text = "البداية";
            EndLabel.Text = "النهاية";
            Music2AutoplayCheckBox.Content = "مؤقت الموسيقى 2";
            Music2StartLabel.Text = "البداية";
            Music2EndLabel.Text = "النهاية";
            SearchBox.ToolTip = "البحث عن الموسيقى";
            RefreshButton.Content = "تحديث";
            NowPlayingLabel.Text = "يعمل الآن";
            AthanLabel.Text = "الأذان";
            RotateAthanButton.Content = "تغيير المؤذن";
            PrayerTimesLabel.Text = "أوقات الصلاة";
            PrayerCityLabel.Text = "المدينة أو القضاء";
            AutoAthanCheckBox.Content = "تلقائي";
            WeeklyRotationLabel.Text = "تبديل أسبوعي";
            OnlyMusicTitle.Text = "مدة الصمت بعد الأذان";
            OnlyMusicPauseLabel.Text = "المدة (دقيقة)";
        }
        else
        {
            SubtitleText.Text = "Ready";
            NextPrayerLabel.Text = "Next prayer";
            LibraryLabel.Text = "Library";
            FoldersLabel.Text = "Folders";
            ChooseMusicButton.Content = "Music 1 folder";
            ChooseMusic2Button.Content = "Music 2 folder";
            ChooseMusic3Button.Content = "Music 3 folder";
            AddMusicFolderButton.Content = "+ Add music folder";
            AddMusicFolderButton.ToolTip = "Restore a removed music folder slot";
            RemoveMusic2FolderButton.ToolTip = "Remove Music 2 from the player";
            RemoveMusic3FolderButton.ToolTip = "Remove Music 3 from the player";
            OpenAzhansButton.Content = "Azhan folder";
            PlayerStatusLabel.Text = "Player status";
            VolumeLabel.Text = "Volume";
            AutoplayCheckBox.Content = "Music timer 1";
            StartLabel.Text = "Start";
            EndLabel.Text = "End";
            Music2AutoplayCheckBox.Content = "Music 2 timer";
            Music2StartLabel.Text = "Start";
            Music2EndLabel.Text = "End";
            SearchBox.ToolTip = "Search music by name";
            RefreshButton.Content = "Refresh";
            NowPlayingLabel.Text = "Now playing";
            AthanLabel.Text = "Athan";
            RotateAthanButton.Content = "Rotate now";
            PrayerTimesLabel.Text = "Prayer times";
            PrayerCityLabel.Text = "City or district";
            AutoAthanCheckBox.Content = "Auto";
            WeeklyRotationLabel.Text = "Weekly rotation";
            OnlyMusicTitle.Text = "Silence duration after Athan";
            OnlyMusicPauseLabel.Text = "Minutes";
        }

        // These Kurdish-only assignments run after the main branch and override it.
        if (isKurdish)
        {
            AthanLabel.Text = "بانگدان";
            OpenAzhansButton.Content = "بوخچەی بانگدان";
        }

        // Music 3 controls get their text only in this block; SubtitleText and ChooseMusic3Button
        // were already set in the first chain and these later values win, so edits to those two
        // strings belong here.
        if (isKurdish)
        {
            SubtitleText.Text = "آمادە";
            ChooseMusic3Button.Content = "بوخچەی گۆرانی 3";
            Music3AutoplayCheckBox.Content = "کاتی گۆرانی 3";
            Music3StartLabel.Text = "دەستپێک";
            Music3EndLabel.Text = "کۆتایی";
        }
        else if (isArabic)
        {
            SubtitleText.Text = "جاهز";
            ChooseMusic3Button.Content = "مجلد الموسيقى 3";
            Music3AutoplayCheckBox.Content = "مؤقت الموسيقى 3";
            Music3StartLabel.Text = "البداية";
            Music3EndLabel.Text = "النهاية";
        }
        else
        {
            SubtitleText.Text = "Ready";
            ChooseMusic3Button.Content = "Music 3 folder";
            Music3AutoplayCheckBox.Content = "Music 3 timer";
            Music3StartLabel.Text = "Start";
            Music3EndLabel.Text = "End";
        }

        // Rebuilds the prayer selector, prayer display, transport controls and pause hint after
        // the labels change; when the constructor calls ApplyLanguage the calendar has not loaded
        // yet, so these first run over the empty initial lists and the constructor calls the first
        // two again after loading.
        PopulatePrayerCitySelector();
        RefreshPrayerUi();
        UpdateTransportControls();
        UpdateOnlyMusicHintText();
    }
}
