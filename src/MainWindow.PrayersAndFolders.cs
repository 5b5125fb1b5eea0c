/*
 * Handles the window's reading-order layout, the Iraq prayer calendar with its automatic Athan and
 * music silence, and the three music folders. The calendar JSON is read into _iraqPrayerCities.
 * LoadPrayerTimes and the city selector turn the chosen city into _prayerDays, which
 * GetPrayerTimes looks up by day and month for RefreshPrayerUi and CheckPrayerTriggers.
 * CheckPrayerTriggers pauses music, plays the week's Athan from the Azhans folder and then arms a
 * silence whose length comes from the settings box. The music code keeps all three folders' files
 * in _tracks and watches only the active folder for added, removed or renamed files. All state
 * lives in _settings and the window's fields, so LoadIraqPrayerCalendar has to run before any
 * prayer method reads the city list.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Button = System.Windows.Controls.Button;
using CheckBox = System.Windows.Controls.CheckBox;
using ComboBox = System.Windows.Controls.ComboBox;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using MessageBox = System.Windows.MessageBox;
using FontFamily = System.Windows.Media.FontFamily;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using TextAlignment = System.Windows.TextAlignment;
using VerticalAlignment = System.Windows.VerticalAlignment;
using FlowDirection = System.Windows.FlowDirection;
using TextBlock = System.Windows.Controls.TextBlock;
using TextBox = System.Windows.Controls.TextBox;

namespace QuaroZo;

public partial class MainWindow
{
    /// <summary>
    /// Mirrors the window for Kurdish or Arabic. A generic walk over every visual child sets flow
    /// and alignment by control type, and the explicit assignments after it overwrite that walk for
    /// specific elements. Moving any of those assignments above the loop would let the walk undo
    /// them.
    /// </summary>
    private void ApplyTextDirection(bool isRtl)
    {
        var flow = isRtl ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
        var align = isRtl ? TextAlignment.Right : TextAlignment.Left;
        var horizontal = isRtl ? System.Windows.HorizontalAlignment.Right : System.Windows.HorizontalAlignment.Stretch;

        // The star column takes the spare width and the auto column sizes to its content. Swapping
        // which child sits in each column moves the label to the other side in right-to-left mode.
        PrayerTimesHeaderGrid.ColumnDefinitions[0].Width = new GridLength(1, GridUnitType.Star);
        PrayerTimesHeaderGrid.ColumnDefinitions[1].Width = new GridLength(1, GridUnitType.Auto);
        Grid.SetColumn(PrayerTimesLabel, isRtl ? 1 : 0);
        Grid.SetColumn(AutoAthanCheckBox, isRtl ? 0 : 1);

        // Keep numerals/time values literal. Start stays at each player's left and End at its right
        // independently in every reading order so a half-typed time cannot jump unexpectedly.
        AutoplayScheduleGrid.FlowDirection = FlowDirection.LeftToRight;
        Music2ScheduleGrid.FlowDirection = FlowDirection.LeftToRight;
        Music3ScheduleGrid.FlowDirection = FlowDirection.LeftToRight;
        // The schedule grids are pinned left-to-right, so column 0 is always the physical left. In
        // right-to-left mode the code therefore moves each Start panel into column 2 and each End
        // panel into column 0 by hand, instead of flipping the grid.
        Grid.SetColumn(AutoplayStartPanel, isRtl ? 2 : 0);
        Grid.SetColumn(AutoplayEndPanel, isRtl ? 0 : 2);
        Grid.SetColumn(Music2StartPanel, isRtl ? 2 : 0);
        Grid.SetColumn(Music2EndPanel, isRtl ? 0 : 2);
        Grid.SetColumn(Music3StartPanel, isRtl ? 2 : 0);
        Grid.SetColumn(Music3EndPanel, isRtl ? 0 : 2);
        OnlyMusicPauseGrid.FlowDirection = FlowDirection.LeftToRight;
        PrayerTimesList.FlowDirection = FlowDirection.LeftToRight;
        PrayerCityComboBox.FlowDirection = FlowDirection.LeftToRight;
        PrayerCityComboBox.HorizontalContentAlignment = isRtl ? System.Windows.HorizontalAlignment.Right : System.Windows.HorizontalAlignment.Left;
        // The walk reaches only elements already in the visual tree. Rows that are generated later
        // are missed, which is why RefreshPrayerUi queues this method again after layout.
        foreach (FrameworkElement child in FindVisualChildren<FrameworkElement>(this))
        {
            // Prayer names follow the reading order, while prayer times always stay left-to-right
            // and right-aligned in their column.
            if (child is TextBlock textBlock)
            {
                // The Tag strings are compared exactly and case-sensitively. A block whose tag is
                // spelled differently falls through to the general branch.
                if (string.Equals(textBlock.Tag as string, "PrayerName", StringComparison.Ordinal))
                {
                    textBlock.FlowDirection = flow;
                    textBlock.TextAlignment = align;
                    textBlock.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
                }
                else if (string.Equals(textBlock.Tag as string, "PrayerTime", StringComparison.Ordinal))
                {
                    textBlock.FlowDirection = FlowDirection.LeftToRight;
                    textBlock.TextAlignment = TextAlignment.Right;
                    textBlock.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
                }
                else
                {
                    // Untagged text blocks follow the language. In right-to-left mode they are
                    // right-aligned, and in left-to-right mode they stretch with left-aligned
                    // text.
                    textBlock.FlowDirection = flow;
                    textBlock.TextAlignment = align;
                    textBlock.HorizontalAlignment = horizontal;
                }
            }
            else if (child is TextBox textBox)
            {
                textBox.FlowDirection = flow;
                textBox.TextAlignment = align;
            }
            else if (child is CheckBox)
            {
                child.FlowDirection = flow;
                child.HorizontalAlignment = horizontal;
            }
            else if (child is Button || child is System.Windows.Controls.ComboBox ||
                     child is System.Windows.Controls.ComboBoxItem || child is System.Windows.Controls.ListView)
            {
                child.FlowDirection = flow;
            }
        }

        // The walk above gave this ComboBox the language's flow, so it is pinned back to
        // left-to-right here. Only its content alignment follows the language.
        PrayerCityComboBox.FlowDirection = FlowDirection.LeftToRight;
        PrayerCityComboBox.HorizontalContentAlignment = isRtl ? System.Windows.HorizontalAlignment.Right : System.Windows.HorizontalAlignment.Left;

        // Next prayer is intentionally not a grid row: it starts under the two-column prayer list.
        foreach (TextBlock textBlock in new[] { NextPrayerLabel, NextPrayerText })
        {
            textBlock.FlowDirection = flow;
            textBlock.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
            textBlock.TextAlignment = align;
        }

        // Section-level status and supporting text remains start/end aligned.
        foreach (TextBlock textBlock in new[]
        {
            TrackCountText,
            FoldersLabel,
            PlayerStatusLabel,
            StatusText,
            VolumeLabel,
            StartLabel,
            EndLabel,
            AutoplayHintText,
            Music2StartLabel,
            Music2EndLabel,
            Music2HintText,
            OnlyMusicTitle,
            OnlyMusicPauseLabel,
            OnlyMusicHintText
        })
        {
            textBlock.HorizontalAlignment = isRtl ? System.Windows.HorizontalAlignment.Right : System.Windows.HorizontalAlignment.Stretch;
            textBlock.TextAlignment = isRtl ? TextAlignment.Right : TextAlignment.Left;
        }

        foreach (CheckBox checkBox in new[] { AutoplayCheckBox, Music2AutoplayCheckBox, Music3AutoplayCheckBox })
            checkBox.HorizontalAlignment = isRtl ? System.Windows.HorizontalAlignment.Right : System.Windows.HorizontalAlignment.Stretch;

        // The Start and End captions are centred over their boxes in every language, while their
        // flow direction still follows the language.
        foreach (TextBlock textBlock in new[] { StartLabel, EndLabel, Music2StartLabel, Music2EndLabel, Music3StartLabel, Music3EndLabel })
        {
            textBlock.FlowDirection = flow;
            textBlock.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
            textBlock.TextAlignment = TextAlignment.Center;
        }

        // The walk set every TextBox to the language's flow. These time boxes are reset to
        // left-to-right and centred so typed times read the same way in every language.
        foreach (TextBox textBox in new[] { AutoplayStartBox, AutoplayEndBox, Music2StartBox, Music2EndBox, Music3StartBox, Music3EndBox })
        {
            textBox.FlowDirection = FlowDirection.LeftToRight;
            textBox.HorizontalContentAlignment = System.Windows.HorizontalAlignment.Center;
            textBox.VerticalContentAlignment = VerticalAlignment.Center;
            textBox.TextAlignment = TextAlignment.Center;
        }

        // A centered footer whose child becomes RightToLeft also becomes right-aligned, so pin its
        // subtitle to the start in every reading order while retaining centered canvas placement.
        SubtitleText.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
        SubtitleText.TextAlignment = TextAlignment.Left;

        // The brand cluster belongs to the LTR app chrome. A container does not reliably stop its own
        // centered alignment from propagating, so pin each grouped element explicitly.
        FooterBrandPanel.FlowDirection = FlowDirection.LeftToRight;
        FooterBrandPanel.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
        FooterCopyrightText.FlowDirection = FlowDirection.LeftToRight;
        FooterCopyrightText.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
        FooterCopyrightText.TextAlignment = TextAlignment.Left;
        FooterSocialPanel.FlowDirection = FlowDirection.LeftToRight;
        FooterSocialPanel.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
        FooterFacebookBadge.FlowDirection = FlowDirection.LeftToRight;
        FooterFacebookBadge.VerticalAlignment = VerticalAlignment.Center;
        FooterFacebookGlyph.FlowDirection = FlowDirection.LeftToRight;
        FooterFacebookGlyph.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
        FooterFacebookGlyph.VerticalAlignment = VerticalAlignment.Center;
        FooterFacebookGlyph.TextAlignment = TextAlignment.Center;
        FooterSocialText.FlowDirection = FlowDirection.LeftToRight;
        FooterSocialText.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
        FooterSocialText.TextAlignment = TextAlignment.Left;

        // The header pair is set last. In right-to-left mode the label is right-aligned and the
        // check box left-aligned; in left-to-right mode both stretch.
        PrayerTimesLabel.HorizontalAlignment = isRtl ? System.Windows.HorizontalAlignment.Right : System.Windows.HorizontalAlignment.Stretch;
        PrayerTimesLabel.TextAlignment = isRtl ? TextAlignment.Right : TextAlignment.Left;
        AutoAthanCheckBox.HorizontalAlignment = isRtl ? System.Windows.HorizontalAlignment.Left : System.Windows.HorizontalAlignment.Stretch;
    }


    /// <summary>
    /// Any language other than ku or ar, compared case-insensitively, gets Segoe UI at once.
    /// Otherwise the first installed candidate is used. For example, Arabic on a machine with Noto
    /// Sans Arabic but not Noto Naskh Arabic gets Noto Sans Arabic.
    /// </summary>
    private FontFamily GetPreferredAppFont(string language)
    {
        // Prefer installed Kurdish/Arabic fonts when present; otherwise fall back to Segoe UI.
        if (!string.Equals(language, "ku", StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(language, "ar", StringComparison.OrdinalIgnoreCase))
            return new FontFamily("Segoe UI");

        // The lists differ in order. For Kurdish, Sarchia Baran is tried first; for Arabic, Segoe
        // UI comes before Arial Unicode MS.
        string[] candidates = string.Equals(language, "ar", StringComparison.OrdinalIgnoreCase)
            ? new[] { "Noto Naskh Arabic", "Noto Sans Arabic", "Segoe UI", "Arial Unicode MS" }
            : new[] { "Sarchia Baran", "Noto Naskh Arabic", "Noto Sans Arabic", "Arial Unicode MS", "Segoe UI" };

        // The candidates are in order of preference, so the first one that is installed wins.
        string? installed = candidates.FirstOrDefault(candidate =>
            Fonts.SystemFontFamilies.Any(font => font.Source.Equals(candidate, StringComparison.OrdinalIgnoreCase)));
        // Segoe UI is returned as a fallback when no candidate name matches an installed family.
        return installed != null ? new FontFamily(installed) : new FontFamily("Segoe UI");
    }

    /// <summary>
    /// Fills _iraqPrayerCities from the JSON file at _iraqPrayerJsonPath. Cities without a name or
    /// without any prayer rows are dropped, and the rest are sorted by name, ordinal and ignoring
    /// case. Any failure ends with an empty list and the reason shown in SubtitleText.
    /// </summary>
    private void LoadIraqPrayerCalendar()
    {
        // A syntax or IO error must remain recoverable: leave no cities and show the
        // status message instead of letting exceptions abort control construction.
        try
        {
            if (!File.Exists(_iraqPrayerJsonPath))
                throw new FileNotFoundException("The Iraq prayer-time database is missing.", _iraqPrayerJsonPath);

            // A file containing only null deserializes to null. That is treated as no cities and
            // so reaches the error path below.
            IraqPrayerDatabase? database = JsonSerializer.Deserialize<IraqPrayerDatabase>(File.ReadAllText(_iraqPrayerJsonPath));
            _iraqPrayerCities = (database?.Cities ?? new List<IraqPrayerCity>())
                .Where(city => !string.IsNullOrWhiteSpace(city.Name) && city.PrayerTimes is { Count: > 0 })
                .OrderBy(city => city.Name, StringComparer.OrdinalIgnoreCase)
                .ToList();
            // Throwing here sends an empty result through the same catch block as a read or parse
            // error, so one message path covers both cases.
            if (_iraqPrayerCities.Count == 0)
                throw new InvalidDataException("The Iraq prayer-time database contains no usable city schedules.");
        }
        catch (Exception ex)
        {
            _iraqPrayerCities = new List<IraqPrayerCity>();
            SubtitleText.Text = "Could not load Iraq prayer times: " + ex.Message;
        }
    }

    private void LoadPrayerTimes()
    {
        // A blank saved city means Erbil. Legacy aliases and case differences are then resolved to
        // the database spelling.
        string selectedCity = string.IsNullOrWhiteSpace(_settings.PrayerCity) ? "Erbil" : _settings.PrayerCity;
        string resolvedCity = ResolvePrayerCityName(selectedCity);

        // An unknown or unavailable saved city falls back to Erbil, then to the first known city.
        IraqPrayerCity? city = FindPrayerCity(resolvedCity)
            ?? FindPrayerCity("Erbil")
            ?? _iraqPrayerCities.FirstOrDefault();

        if (city == null)
        {
            // With no cities at all, the day list is emptied and the saved city is left as it was.
            _prayerDays = new List<PrayerDay>();
            return;
        }

        // The city actually used is written back to the settings, replacing an alias or an unknown
        // name. This method does not save the settings.
        _settings.PrayerCity = city.Name;
        _prayerDays = ConvertPrayerTimes(city);
    }

    /// <summary>
    /// Builds the city options from the loaded cities. Each option keeps the database name as its
    /// key and shows the localized name, and the options are sorted by that shown name in the
    /// current culture. The selection falls back from the saved city to Erbil and then to the first
    /// option.
    /// </summary>
    private void PopulatePrayerCitySelector()
    {
        string selectedCity = ResolvePrayerCityName(string.IsNullOrWhiteSpace(_settings.PrayerCity) ? "Erbil" : _settings.PrayerCity);
        bool isRtl = string.Equals(_settings.Language, "ku", StringComparison.OrdinalIgnoreCase) ||
                     string.Equals(_settings.Language, "ar", StringComparison.OrdinalIgnoreCase);
        var flow = isRtl ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
        var alignment = isRtl ? TextAlignment.Right : TextAlignment.Left;
        var options = _iraqPrayerCities
            .Select(city => new PrayerCityOption(city.Name, GetLocalizedCityDisplayName(city.Name), flow, alignment, isRtl ? System.Windows.HorizontalAlignment.Right : System.Windows.HorizontalAlignment.Left))
            .OrderBy(option => option.DisplayName, StringComparer.CurrentCultureIgnoreCase)
            .ToArray();

        // With Key as the value path, SelectedValue is the plain city name, which the
        // SelectionChanged handler compares with the saved city.
        PrayerCityComboBox.SelectedValuePath = nameof(PrayerCityOption.Key);
        PrayerCityComboBox.ItemsSource = options;
        string? selectedKey = options.FirstOrDefault(option => option.Key.Equals(selectedCity, StringComparison.OrdinalIgnoreCase))?.Key
            ?? options.FirstOrDefault(option => option.Key.Equals("Erbil", StringComparison.OrdinalIgnoreCase))?.Key
            ?? options.FirstOrDefault()?.Key;
        // Setting the value can raise SelectionChanged. The handler returns early unless the
        // window is ready and the key differs from the saved city.
        PrayerCityComboBox.SelectedValue = selectedKey;
    }

    /// <summary>
    /// Applies a legacy alias first, then returns the database spelling of a case-insensitive
    /// match. For example, "erbil" becomes "Erbil" when that city exists. With no match the input
    /// is returned unchanged, so callers still need FindPrayerCity to know whether the city exists.
    /// </summary>
    private string ResolvePrayerCityName(string city)
    {
        if (LegacyPrayerCityAliases.TryGetValue(city, out string? legacyCity))
            city = legacyCity;

        return _iraqPrayerCities.FirstOrDefault(candidate =>
            candidate.Name.Equals(city, StringComparison.OrdinalIgnoreCase))?.Name ?? city;
    }

    private IraqPrayerCity? FindPrayerCity(string city)
    {
        return _iraqPrayerCities.FirstOrDefault(candidate =>
            candidate.Name.Equals(city, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// An unknown city returns its input. A known city uses its Kurdish or Arabic name for those
    /// languages, falling back to the database name when that field is blank.
    /// </summary>
    private string GetLocalizedCityDisplayName(string city)
    {
        IraqPrayerCity? record = FindPrayerCity(city);
        if (record == null)
            return city;

        if (string.Equals(_settings.Language, "ku", StringComparison.OrdinalIgnoreCase))
            return string.IsNullOrWhiteSpace(record.KurdishName) ? record.Name : record.KurdishName!;
        if (string.Equals(_settings.Language, "ar", StringComparison.OrdinalIgnoreCase))
            return string.IsNullOrWhiteSpace(record.ArabicName) ? record.Name : record.ArabicName!;
        return record.Name;
    }

    private void PrayerCityComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Changes made before the window is ready, non-string values and reselecting the current
        // city are all ignored. The equality test also stops the re-entry caused when this method
        // sets SelectedValue itself.
        if (!_isReady || PrayerCityComboBox.SelectedValue is not string selectedCity ||
            selectedCity.Equals(_settings.PrayerCity, StringComparison.OrdinalIgnoreCase))
            return;

        // The selector stays disabled while the change is applied. The finally block re-enables it
        // on every path.
        PrayerCityComboBox.IsEnabled = false;
        // The previous city and days are kept so the catch block can restore them.
        string previousCity = _settings.PrayerCity;
        var previousPrayerDays = _prayerDays;
        try
        {
            var selectedPrayerDays = LoadPrayerTimesForCity(selectedCity);
            // A city with no usable rows is refused. Setting the selector back re-raises this
            // event, which exits at the equality guard.
            if (selectedPrayerDays.Count == 0)
            {
                PrayerCityComboBox.SelectedValue = _settings.PrayerCity;
                return;
            }

            // A region-only schedule edit must not inherit silence armed for the previous one. The active
            // Athan in another region is deliberately preserved so unrelated schedule edits stay safe.
            ReleasePrayerSilenceForScheduleChange();
            // Clearing both sets lets the immediate CheckPrayerTriggers call fire for a prayer of
            // the new city that is in its first minute right now.
            _preSilencedPrayers.Clear();
            _playedAthanPrayers.Clear();

            _prayerDays = selectedPrayerDays;
            _settings.PrayerCity = selectedCity;
            // Settings are saved before the UI is rebuilt. If saving or rebuilding throws, the
            // catch block restores the previous city and days.
            SaveSettings();
            RefreshPrayerUi();
            CheckPrayerTriggers();
            StatusText.Text = GetLocalizedCityDisplayName(selectedCity);
        }
        catch (Exception ex)
        {
            // A failed save or refresh puts the previous city and days back, so the selector returns to it.
            _prayerDays = previousPrayerDays;
            _settings.PrayerCity = previousCity;
            PrayerCityComboBox.SelectedValue = _settings.PrayerCity;
            RefreshPrayerUi();
            StatusText.Text = "Could not change the prayer city: " + ex.Message;
        }
        finally
        {
            PrayerCityComboBox.IsEnabled = true;
        }
    }

    /// <summary>
    /// Shows the day's six times and the next prayer, Sunrise aside, and sets the next rebuild to
    /// that prayer or midnight, whichever comes first. A day with no row shows no times.
    /// </summary>
    private void RefreshPrayerUi()
    {
        // The name arrays are indexed the same way as the times built by ConvertPrayerTimes: Fajr,
        // Sunrise, Dhuhr, Asr, Maghrib, Isha. Index 1 is therefore Sunrise.
        string[] names = string.Equals(_settings.Language, "ku", StringComparison.OrdinalIgnoreCase) ? KurdishPrayerNames
            : string.Equals(_settings.Language, "ar", StringComparison.OrdinalIgnoreCase) ? ArabicPrayerNames
            : PrayerNames;
        DateTime now = DateTime.Now;
        var today = GetPrayerTimes(now.Date);
        // Each row pairs a localized name with the formatted time. Times that failed to parse are
        // absent, not shown blank.
        PrayerTimesList.ItemsSource = today
            .Select(prayer => new KeyValuePair<string, string>(names[prayer.Index], FormatClockTime(prayer.Time.TimeOfDay)))
            .ToArray();
        // The new rows and, at start, the window exist only after layout, so the walk runs again then.
        Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() => ApplyTextDirection(names != PrayerNames)));

        // Searches today and then tomorrow, skipping Sunrise. At 23:00, after Isha, today has no
        // later prayer, so tomorrow's Fajr is chosen. If neither day has a row, the default tuple
        // is left and "-" is shown.
        var next = today.Concat(GetPrayerTimes(now.Date.AddDays(1)))
            .FirstOrDefault(prayer => prayer.Index != 1 && prayer.Time > now);
        NextPrayerText.Text = next.Time == default ? "-" : $"{names[next.Index]}  {FormatClockTime(next.Time.TimeOfDay)}";
        // The rebuild time is the next prayer if it falls before midnight, and otherwise midnight.
        // If the next prayer is tomorrow's Fajr at 04:10, the rebuild happens at 00:00 so the list
        // switches to the new day's times.
        _prayerUiRefreshAt = next.Time != default && next.Time < now.Date.AddDays(1) ? next.Time : now.Date.AddDays(1);
        UpdateAthanRotationText();
    }

    /// <summary>
    /// The day's prayers by their index in PrayerNames, as times on that date.
    /// </summary>
    private List<(int Index, DateTime Time)> GetPrayerTimes(DateTime date)
    {
        var prayers = new List<(int Index, DateTime Time)>();
        // Looks the date up by non-padded invariant day and month strings, the same form
        // ConvertPrayerTimes writes. March 5 matches Day "5" and Month "3". With no matching row
        // the list stays empty.
        PrayerDay? day = _prayerDays.FirstOrDefault(candidate =>
            candidate.Day == date.Day.ToString(CultureInfo.InvariantCulture) &&
            candidate.Month == date.Month.ToString(CultureInfo.InvariantCulture));
        for (int i = 0; day != null && i < day.Time.Length; i++)
        {
            // A time that does not parse is skipped but the loop index still advances. The
            // remaining entries keep their original index, so names[Index] stays correct.
            if (TimeSpan.TryParseExact(day.Time[i], @"hh\:mm", CultureInfo.InvariantCulture, out TimeSpan time))
                prayers.Add((i, date.Date + time));
        }

        return prayers;
    }

    /// <summary>
    /// In the first minute of each prayer but Sunrise, once per prayer and day: playing music is
    /// paused to resume after the silence, and the Athan plays. With no Athan file the silence
    /// runs from the prayer time.
    /// </summary>
    private void CheckPrayerTriggers()
    {
        // Nothing is checked while an Athan is playing or while automatic Athan is switched off.
        if (_isAthanPlaying || AutoAthanCheckBox.IsChecked != true)
            return;

        DateTime now = DateTime.Now;
        foreach (var prayer in GetPrayerTimes(now.Date))
        {
            // Each prayer fires only while now is from its time up to one minute later. A check
            // that does not run inside that minute never fires for that prayer.
            if (prayer.Index == 1 || now < prayer.Time || now >= prayer.Time.AddMinutes(1))
                continue;

            // The key holds the date, the minute and the English name, so the same prayer on
            // another day counts as new.
            string key = $"{prayer.Time:yyyy-MM-dd HH:mm} {PrayerNames[prayer.Index]}";
            // Add runs first and returns true only the first time. Music is therefore paused at
            // most once per prayer, and only if it was playing; the flag records that it should
            // resume afterwards.
            if (_preSilencedPrayers.Add(key) && _isPlaying)
            {
                _musicPlayer.Pause();
                _isPlaying = false;
                _resumeMusicAfterPrayerSilence = true;
                UpdateTransportControls();
            }

            // The Athan is tried once per key. With no Athan file, the silence is measured from
            // the prayer time: Dhuhr at 12:30 with a 10-minute setting stays silent until 12:40.
            if (_playedAthanPrayers.Add(key) && !PlayAthan())
                StartPrayerSilence(prayer.Time);
        }
    }

    /// <summary>
    /// Plays this week's Athan on its own player and locks the controls until it ends or fails.
    /// Returns false when the Azhans folder has no audio file.
    /// </summary>
    private bool PlayAthan()
    {
        // Getting the file can also advance the weekly rotation and save the settings.
        string? file = GetCurrentAthanFile();
        if (file == null)
            return false;

        // The flag is set before playback starts, so CheckPrayerTriggers returns early until
        // FinishAthan clears it.
        _isAthanPlaying = true;
        SetAppControlsEnabled(false);
        _athanPlayer.Open(new Uri(file));
        _athanPlayer.Play();
        StatusText.Text = "Athan: " + Path.GetFileNameWithoutExtension(file);
        return true;
    }

    /// <summary>
    /// Closes the Athan player, clears the flag and starts the silence from when the Athan ended,
    /// not from the prayer time. An Athan ending at 12:34 with a 10-minute setting is silent until
    /// 12:44. Controls are enabled again afterwards.
    /// </summary>
    private void FinishAthan()
    {
        _athanPlayer.Close();
        _isAthanPlaying = false;
        StartPrayerSilence(DateTime.Now);
        SetAppControlsEnabled(true);
    }

    /// <summary>
    /// Music stays silent for the set minutes from start; CheckPostAthanResume ends the silence.
    /// </summary>
    private void StartPrayerSilence(DateTime start)
    {
        // The end time is fixed here, so changing the setting later does not change a silence
        // already running. With 0 minutes the end equals the start.
        _musicSilenceUntil = start.AddMinutes(_settings.OnlyMusicPauseMinutes);
        _onlyMusicPauseActive = true;
        ApplyMusicSilenceUiState();
        UpdateOnlyMusicHintText();
    }

    /// <summary>
    /// Moves the Athan on one file, in name order, for each week begun since the last move.
    /// Weeks begin on Saturday. Returns null when the Azhans folder has no audio file.
    /// </summary>
    private string? GetCurrentAthanFile()
    {
        // DayOfWeek counts Sunday as 0 and Saturday as 6, so (day + 1) % 7 is the number of days
        // since Saturday. Saturday gives 0, Sunday 1, and Wednesday (3) gives 4.
        DateTime weekStart = DateTime.Today.AddDays(-(((int)DateTime.Today.DayOfWeek + 1) % 7));
        string week = weekStart.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        if (week != _settings.AthanWeekStart)
        {
            // The index advances by one for each whole week between the saved week start and the
            // current one; a week start saved three weeks earlier adds 3. A missing, unreadable or
            // later saved date only records the new week.
            if (DateTime.TryParseExact(_settings.AthanWeekStart, "yyyy-MM-dd", CultureInfo.InvariantCulture,
                DateTimeStyles.None, out DateTime savedWeek) && savedWeek < weekStart)
                _settings.AthanIndex += (weekStart - savedWeek).Days / 7;
            _settings.AthanWeekStart = week;
            SaveSettings();
        }

        string[] files = GetAudioFiles(_azhansDir);
        // The index wraps over the files, which are in name order. Adding or removing files
        // therefore changes which file the same index selects.
        return files.Length == 0 ? null : files[_settings.AthanIndex % files.Length];
    }

    private void UpdateAthanRotationText()
    {
        // Because GetCurrentAthanFile can save settings, even refreshing this label may record a
        // new week.
        string? file = GetCurrentAthanFile();
        AthanFileText.Text = file == null ? "No Athan file in the Azhans folder" : Path.GetFileNameWithoutExtension(file);
    }

    private void RotateAthanButton_Click(object sender, RoutedEventArgs e)
    {
        // A manual step adds one to the index. Weekly advances are added on top of it later.
        _settings.AthanIndex++;
        SaveSettings();
        UpdateAthanRotationText();
    }

    private void AutoAthanCheckBox_Changed(object sender, RoutedEventArgs e)
    {
        // Events raised before the window is ready are ignored, so setting the check box while
        // loading does not save.
        if (!_isReady)
            return;

        _settings.AutoAthanEnabled = AutoAthanCheckBox.IsChecked == true;
        SaveSettings();
    }

    private void OnlyMusicPauseBox_LostFocus(object sender, RoutedEventArgs e)
    {
        SaveOnlyMusicPauseFromUi();
    }

    private void OnlyMusicPauseBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
            SaveOnlyMusicPauseFromUi();
    }

    /// <summary>
    /// Takes whole minutes, 0 or more. Anything else is refused with a message and the saved
    /// value goes back into the box.
    /// </summary>
    private void SaveOnlyMusicPauseFromUi()
    {
        // NumberStyles.None accepts digits only. "-5", "+5", "1,000" and values above int.MaxValue
        // are refused, while "007" gives 7. Outer spaces are removed by Trim first.
        if (!int.TryParse(OnlyMusicPauseBox.Text.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out int minutes))
        {
            MessageBox.Show("Enter the silence duration as whole minutes, 0 or more.", "MyApp Player",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            OnlyMusicPauseBox.Text = _settings.OnlyMusicPauseMinutes.ToString(CultureInfo.InvariantCulture);
            return;
        }

        // The new value applies to the next silence. A silence already running keeps the end time
        // it was given.
        _settings.OnlyMusicPauseMinutes = minutes;
        SaveSettings();
    }

    private List<PrayerDay> LoadPrayerTimesForCity(string city)
    {
        // An unknown city gives an empty list, which the selection handler treats as a refusal.
        IraqPrayerCity? record = FindPrayerCity(ResolvePrayerCityName(city));
        return record == null ? new List<PrayerDay>() : ConvertPrayerTimes(record);
    }

    private static List<PrayerDay> ConvertPrayerTimes(IraqPrayerCity city)
    {
        var days = new List<PrayerDay>();
        // A city with a null row list gives no days.
        foreach (IraqPrayerTime row in city.PrayerTimes ?? new List<IraqPrayerTime>())
        {
            // Each row is keyed by its MM-dd date; rows with an unreadable date are skipped.
            if (!DateTime.TryParseExact(row.Date, "MM-dd", CultureInfo.InvariantCulture,
                DateTimeStyles.None, out DateTime monthDay))
                continue;

            // This order fixes the prayer indices used everywhere else in this file, with Sunrise
            // at index 1.
            string[] displayedTimes = { row.Fajr, row.Sunrise, row.Dhuhr, row.Asr, row.Maghrib, row.Isha };
            // A row with any blank time is dropped entirely, so every stored day has all six
            // entries.
            if (!displayedTimes.All(time => !string.IsNullOrWhiteSpace(time)))
                continue;

            days.Add(new PrayerDay
            {
                // Day and month are stored as non-padded invariant numbers.
                Day = monthDay.Day.ToString(CultureInfo.InvariantCulture),
                Month = monthDay.Month.ToString(CultureInfo.InvariantCulture),
                Time = displayedTimes
            });
        }

        return days;
    }

    private void ReleasePrayerSilenceForScheduleChange()
    {
        // While an Athan is playing nothing is released, and FinishAthan later arms its own
        // silence.
        if (_isAthanPlaying)
            return;

        // Clears the silence, re-enables the controls and resumes music only if a prayer had
        // paused it. The resume flag is cleared in every case.
        _musicSilenceUntil = null;
        _onlyMusicPauseActive = false;
        SetAppControlsEnabled(true);
        if (_resumeMusicAfterPrayerSilence)
        {
            _musicPlayer.Play();
            _isPlaying = true;
            UpdateTransportControls();
        }
        _resumeMusicAfterPrayerSilence = false;
        ApplyMusicSilenceUiState();
    }

    /// <summary>
    /// Every load reads the folders again, so forceReload changes nothing. restorePlaybackState
    /// selects the source's saved next track in the list.
    /// </summary>
    private void LoadMusicSource(int source, bool updateWatcher = true, bool fromAutoRefresh = false, bool forceReload = true, bool restorePlaybackState = false)
    {
        // The source is normalized and all three folders are reloaded. When restorePlaybackState
        // is set, the selected item is the track whose path equals the saved next path exactly,
        // and it becomes null when none matches.
        _activeMusicSource = NormalizeMusicSource(source);
        LoadMusicFolders(updateWatcher, fromAutoRefresh);
        if (restorePlaybackState)
            MusicList.SelectedItem = GetTracksForSource(_activeMusicSource)
                .FirstOrDefault(track => track.FilePath == GetNextMusicTrackPath(_activeMusicSource));
    }

    /// <summary>
    /// Reads the audio files of all three folders into _tracks, each folder in name order; a
    /// missing or empty folder gives no tracks. The list shows the active source's tracks that
    /// match the search text, and _currentIndex follows the current track.
    /// </summary>
    private void LoadMusicFolders(bool updateWatcher, bool fromAutoRefresh)
    {
        // The current track is remembered before the list is cleared, so its new position can be
        // found afterwards. If it no longer exists, the index becomes -1.
        MusicTrack? current = _currentIndex >= 0 && _currentIndex < _tracks.Count ? _tracks[_currentIndex] : null;
        _tracks.Clear();
        for (int source = 1; source <= 3; source++)
            _tracks.AddRange(GetAudioFiles(GetMusicDirectory(source)).Select(file => new MusicTrack(source, file)));

        _currentIndex = current == null ? -1 : _tracks.IndexOf(current);
        _tracksView.Refresh();
        TrackCountText.Text = $"{GetTracksForSource(_activeMusicSource).Count} tracks";
        UpdateCycleMusicFolderButtonText();
        UpdateMusicFolderControls();
        if (fromAutoRefresh)
            StatusText.Text = $"{GetMusicSourceName(_activeMusicSource)} folder changed";
        // Automatic refreshes pass false, so the watcher whose event caused the reload is not
        // disposed from inside its own event.
        if (!updateWatcher)
            return;

        // Only the active source's folder is watched. The old watcher is disposed first, and a
        // blank or missing folder leaves no watcher.
        _musicWatcher?.Dispose();
        _musicWatcher = null;
        string folder = GetMusicDirectory(_activeMusicSource);
        if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder))
            return;

        _musicWatcher = new FileSystemWatcher(folder);
        // Only creations, deletions and renames trigger a reload. Editing an existing file's
        // contents does not.
        _musicWatcher.Created += MusicWatcher_Changed;
        _musicWatcher.Deleted += MusicWatcher_Changed;
        _musicWatcher.Renamed += MusicWatcher_Changed;
        _musicWatcher.EnableRaisingEvents = true;
    }

    private void MusicWatcher_Changed(object sender, FileSystemEventArgs e)
    {
        // Watcher events arrive off the UI thread, so the reload is queued on the dispatcher. Each
        // event queues a full reload of its own.
        Dispatcher.BeginInvoke(new Action(() =>
            LoadMusicSource(_activeMusicSource, updateWatcher: false, fromAutoRefresh: true)));
    }

    /// <summary>
    /// Lists only files directly in the folder, keeps those whose extension appears in
    /// MusicExtensions ignoring case, and sorts them by file name in the current culture. A blank
    /// or missing folder gives an empty array.
    /// </summary>
    private static string[] GetAudioFiles(string? folder)
    {
        if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder))
            return Array.Empty<string>();

        return Directory.EnumerateFiles(folder)
            .Where(file => MusicExtensions.Contains(Path.GetExtension(file), StringComparer.OrdinalIgnoreCase))
            .OrderBy(file => Path.GetFileName(file), StringComparer.CurrentCultureIgnoreCase)
            .ToArray();
    }

    private List<MusicTrack> GetTracksForSource(int source)
    {
        int normalizedSource = NormalizeMusicSource(source);
        // Returns a new list each call, so changing it does not affect _tracks.
        return _tracks.Where(track => track.Source == normalizedSource).ToList();
    }

    /// <summary>
    /// The current track's path, or the active source's saved next track when none is current.
    /// </summary>
    private string? GetCurrentTrackPath()
        => _currentIndex >= 0 && _currentIndex < _tracks.Count
            ? _tracks[_currentIndex].FilePath
            : GetNextMusicTrackPath(_activeMusicSource);

    /// <summary>
    /// The result is a position within the source's own list, not within _tracks, and -1 when the
    /// path is absent. The path is compared ignoring case.
    /// </summary>
    private int FindTrackIndexInSource(string? path, int source)
        => GetTracksForSource(source).FindIndex(track =>
            string.Equals(track.FilePath, path, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Any source other than 2 or 3 reads the Music 1 folder.
    /// </summary>
    private string GetMusicDirectory(int source)
        => NormalizeMusicSource(source) switch
        {
            2 => _settings.Music2Directory,
            3 => _settings.Music3Directory,
            _ => _settings.MusicDirectory
        };

    private void SetMusicDirectory(int source, string folder)
    {
        switch (NormalizeMusicSource(source))
        {
            case 2: _settings.Music2Directory = folder; break;
            case 3: _settings.Music3Directory = folder; break;
            default: _settings.MusicDirectory = folder; break;
        }
    }

    private string GetNextMusicTrackPath(int source)
        => NormalizeMusicSource(source) switch
        {
            2 => _settings.NextMusic2TrackPath,
            3 => _settings.NextMusic3TrackPath,
            _ => _settings.NextMusicTrackPath
        };

    /// <summary>
    /// Stores, for one source, the track just played and the track to play next. The settings are
    /// not saved here.
    /// </summary>
    private void SetMusicLoopPoint(int source, string? playedTrackPath, string nextTrackPath)
    {
        switch (NormalizeMusicSource(source))
        {
            case 2:
                _settings.LastMusic2TrackPath = playedTrackPath;
                _settings.NextMusic2TrackPath = nextTrackPath;
                break;
            case 3:
                _settings.LastMusic3TrackPath = playedTrackPath;
                _settings.NextMusic3TrackPath = nextTrackPath;
                break;
            default:
                _settings.LastMusicTrackPath = playedTrackPath;
                _settings.NextMusicTrackPath = nextTrackPath;
                break;
        }
    }

    /// <summary>
    /// Clears both stored paths for the source, so the next start has no saved position.
    /// </summary>
    private void ClearMusicLoopPoint(int source)
    {
        switch (NormalizeMusicSource(source))
        {
            case 2:
                _settings.LastMusic2TrackPath = null;
                _settings.NextMusic2TrackPath = null;
                break;
            case 3:
                _settings.LastMusic3TrackPath = null;
                _settings.NextMusic3TrackPath = null;
                break;
            default:
                _settings.LastMusicTrackPath = null;
                _settings.NextMusicTrackPath = null;
                break;
        }
    }

    private string GetMusicSourceName(int source)
        => NormalizeMusicSource(source) switch
        {
            2 => "Music 2",
            3 => "Music 3",
            _ => "Music 1"
        };

    private bool HasTracksInSource(int source)
    {
        int normalizedSource = NormalizeMusicSource(source);
        return _tracks.Any(track => track.Source == normalizedSource);
    }

    /// <summary>
    /// Tries the following sources in a cycle. From 1, with source 2 empty and source 3 filled, the
    /// result is 3. The last offset reaches the current source itself, so 0 is returned only when
    /// no source has tracks, and callers must read 0 as none.
    /// </summary>
    private int GetNextAvailableMusicSource(int currentSource)
    {
        int normalizedCurrent = NormalizeMusicSource(currentSource);
        int[] order = { 1, 2, 3 };
        int currentIndex = Array.IndexOf(order, normalizedCurrent);
        if (currentIndex < 0) currentIndex = 0;

        for (int offset = 1; offset <= order.Length; offset++)
        {
            int candidate = order[(currentIndex + offset) % order.Length];
            if (HasTracksInSource(candidate))
                return candidate;
        }

        return HasTracksInSource(normalizedCurrent) ? normalizedCurrent : 0;
    }

    private void UpdateCycleMusicFolderButtonText()
    {
        // The button may not exist yet when this runs during start-up, so the method returns
        // quietly.
        if (CycleMusicFolderButton == null)
            return;

        bool kurdish = string.Equals(_settings.Language, "ku", StringComparison.OrdinalIgnoreCase);
        bool arabic = string.Equals(_settings.Language, "ar", StringComparison.OrdinalIgnoreCase);
        string currentFolder = GetMusicSourceName(_activeMusicSource);

        // The button text always names the active folder. Only the tooltip changes with the
        // language.
        CycleMusicFolderButton.Content = $"{currentFolder} ⟳";
        CycleMusicFolderButton.ToolTip = kurdish
            ? "بگە لە بوخچەی دواتردا برۆ"
            : arabic
                ? "الانتقال إلى المجلد التالي مع التشغيل"
                : "Switch to the next music folder with tracks";
    }

    /// <summary>
    /// Music 1 is always shown. Sources 2 and 3 and their timers appear only when a folder is set,
    /// and the add button hides once both are set.
    /// </summary>
    private void UpdateMusicFolderControls()
    {
        bool source2Enabled = !string.IsNullOrWhiteSpace(_settings.Music2Directory);
        bool source3Enabled = !string.IsNullOrWhiteSpace(_settings.Music3Directory);
        Music2FolderRow.Visibility = source2Enabled ? Visibility.Visible : Visibility.Collapsed;
        Music3FolderRow.Visibility = source3Enabled ? Visibility.Visible : Visibility.Collapsed;
        AddMusicFolderButton.Visibility = source2Enabled && source3Enabled ? Visibility.Collapsed : Visibility.Visible;

        Music2TimerDivider.Visibility = source2Enabled ? Visibility.Visible : Visibility.Collapsed;
        Music2AutoplayCheckBox.Visibility = source2Enabled ? Visibility.Visible : Visibility.Collapsed;
        Music2ScheduleGrid.Visibility = source2Enabled ? Visibility.Visible : Visibility.Collapsed;
        Music2HintText.Visibility = source2Enabled ? Visibility.Visible : Visibility.Collapsed;

        Music3TimerDivider.Visibility = source3Enabled ? Visibility.Visible : Visibility.Collapsed;
        Music3AutoplayCheckBox.Visibility = source3Enabled ? Visibility.Visible : Visibility.Collapsed;
        Music3ScheduleGrid.Visibility = source3Enabled ? Visibility.Visible : Visibility.Collapsed;
        Music3HintText.Visibility = source3Enabled ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Every value other than 2 or 3, including 0 and negatives, becomes source 1.
    /// </summary>
    private static int NormalizeMusicSource(int source)
        => source switch
        {
            3 => 3,
            2 => 2,
            _ => 1
        };
}
