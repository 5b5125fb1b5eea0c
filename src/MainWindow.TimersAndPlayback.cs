/*
 * Runs the three daily music timers and the music transport for the main window.
 * CheckAutoplaySchedule parses each source's saved start and end times and picks the first enabled
 * window that contains the current time. It then switches to that source and starts a track,
 * unless the user stopped music in that window, the Athan is playing or a prayer silence is
 * running. Shared fields such as _isPlaying, _autoplaySuppressedByUser, _currentAutoplayWindowKey,
 * _resumeMusicAfterPrayerSilence and _musicSilenceUntil link the timer logic to the buttons, tray
 * actions and media player events, so each playback path updates them together with the transport
 * controls. Clock text is parsed leniently, leans toward PM, and is written back as "h:mm tt". A
 * window message hook keeps the maximized window inside the monitor's work area.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Media;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using Microsoft.Win32;
using Color = System.Windows.Media.Color;
using Forms = System.Windows.Forms;
using Size = System.Windows.Size;

namespace QuaroZo
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Works out which source the timers want now and brings playback in line with it. Windows
        /// are tested in the order 1, 2, 3, so when they overlap the lower number wins. With source
        /// 1 at 4:00 PM to 10:30 PM and source 2 at 10:00 PM to 2:00 AM, source 1 plays at 10:15 PM
        /// and source 2 takes over at 10:45 PM. A time that cannot be parsed ends the whole check
        /// after its message is shown, even for a disabled timer.
        /// </summary>
        void CheckAutoplaySchedule()
        {
            // Events raised before _isReady is set do nothing here, the same as in the checkbox
            // and volume handlers.
            if (!_isReady) return;
            if (!TryGetAutoplayWindow(1, out var start, out var end))
            {
                ShowAutoplayValidation(1, "Use times like 4:00 PM and 10:30 PM.");
                return;
            }
            if (!TryGetAutoplayWindow(2, out var start2, out var end2))
            {
                ShowAutoplayValidation(2, "Use times like 10:30 PM and 4:00 PM.");
                return;
            }
            if (!TryGetAutoplayWindow(3, out var start3, out var end3))
            {
                ShowAutoplayValidation(3, "Use times like 1:00 AM and 2:00 AM.");
                return;
            }
            // The clock is read once, so all three window tests and the window key describe the
            // same instant.
            var now = DateTime.Now;
            bool inWindow1 = _settings.AutoplayEnabled && IsTimeInsideWindow(now.TimeOfDay, start, end);
            bool inWindow2 = _settings.Music2AutoplayEnabled && IsTimeInsideWindow(now.TimeOfDay, start2, end2);
            bool inWindow3 = _settings.Music3AutoplayEnabled && IsTimeInsideWindow(now.TimeOfDay, start3, end3);
            int desiredSource = inWindow1 ? 1 : inWindow2 ? 2 : inWindow3 ? 3 : 0;
            // No enabled window contains now. Only the first check after leaving a window resets
            // the per-window state and stops music, so music started by hand outside any window
            // keeps playing on later checks.
            if (desiredSource == 0)
            {
                if (_wasInAutoplayWindow)
                {
                    _autoplaySuppressedByUser = false;
                    _currentAutoplayWindowKey = null;
                    _autoplayNoTracksNotifiedKey = null;
                    _resumeMusicAfterPrayerSilence = false;
                    // The stop message uses the end time of the source that is playing, and source
                    // 1's end time for any other value.
                    if (_isPlaying) StopMusicForAutoplayEnd(_activeMusicSource == 2 ? end2 : _activeMusicSource == 3 ? end3 : end);
                }
                _wasInAutoplayWindow = false;
                return;
            }
            var activeStart = desiredSource == 2 ? start2 : desiredSource == 3 ? start3 : start;
            var activeEnd = desiredSource == 2 ? end2 : desiredSource == 3 ? end3 : end;
            // The key joins the source number with the date the window opened. In an overnight
            // window, checks after midnight still get the previous day's date, so the whole window
            // shares one key. A new key clears the user's stop and the no-tracks notice, so a stop
            // in yesterday's window does not carry over into today's.
            var windowKey = $"{desiredSource}:{GetAutoplayWindowKey(now, activeStart, activeEnd)}";
            if (!string.Equals(_currentAutoplayWindowKey, windowKey, StringComparison.Ordinal))
            {
                _currentAutoplayWindowKey = windowKey;
                _autoplaySuppressedByUser = false;
                _autoplayNoTracksNotifiedKey = null;
            }
            _wasInAutoplayWindow = true;
            // If music is currently playing and a different source's window is active, stop it
            if (_isPlaying && _activeMusicSource != desiredSource)
            {
                _musicPlayer.Stop();
                _isPlaying = false;
            }
            // The source is loaded without restoring its earlier playback state, so the timer's
            // source starts from a fresh list.
            if (_activeMusicSource != desiredSource)
            {
                LoadMusicSource(desiredSource, forceReload: true, restorePlaybackState: false);
            }
            // A stop or pause by the user in this window, music that is already playing, or a
            // prayer block each leave things as they are for this check.
            if (_autoplaySuppressedByUser || _isPlaying || IsAutoplayTemporarilyBlocked())
            {
                return;
            }
            // For an empty source the status message is written once per window key, not on every
            // check.
            if (GetTracksForSource(desiredSource).Count == 0)
            {
                if (!string.Equals(_autoplayNoTracksNotifiedKey, windowKey, StringComparison.Ordinal))
                {
                    _autoplayNoTracksNotifiedKey = windowKey;
                    StatusText.Text = $"{GetMusicSourceName(desiredSource)} timer is waiting for music files";
                }
                return;
            }
            // GetAutoplayTrack prefers the list selection, then the current track, then the first
            // track of the active source.
            var track = GetAutoplayTrack();
            if (track != null)
            {
                PlayTrack(track);
                // The status only claims a start when _isPlaying shows that PlayTrack really began
                // playback.
                if (_isPlaying)
                    StatusText.Text = $"{GetMusicSourceName(desiredSource)} timer started until {FormatClockTime(activeEnd)}";
            }
        }

        /// <summary>
        /// Stops without closing the media, unlike StopPlayback, so Source stays set and a later
        /// TogglePlayPause takes its resume branch. Clearing the resume flag stops a prayer silence
        /// that ends later from restarting music after the window has closed.
        /// </summary>
        void StopMusicForAutoplayEnd(TimeSpan end)
        {
            _musicPlayer.Stop();
            _isPlaying = false;
            _resumeMusicAfterPrayerSilence = false;
            UpdateTransportControls();
            StatusText.Text = GetMusicSourceName(_activeMusicSource) + " timer stopped at " + FormatClockTime(end);
        }

        /// <summary>
        /// Returns null for a source with no tracks. A selected list item from another source is
        /// ignored.
        /// </summary>
        MusicTrack GetAutoplayTrack()
        {
            var tracks = GetTracksForSource(_activeMusicSource);
            if (tracks.Count == 0) return null;
            var selected = MusicList.SelectedItem as MusicTrack;
            if (selected != null && selected.Source == _activeMusicSource) return selected;
            var currentPath = GetCurrentTrackPath();
            var currentIndex = FindTrackIndexInSource(currentPath, _activeMusicSource);
            // A negative index, meaning the current path is not in this source, falls back to the
            // source's first track.
            return currentIndex >= 0 ? tracks[currentIndex] : tracks.FirstOrDefault();
        }

        /// <summary>
        /// Tests the same conditions as IsMusicBlockedForPrayer but writes no status, so the
        /// schedule check can test it quietly.
        /// </summary>
        bool IsAutoplayTemporarilyBlocked()
        {
            return _isAthanPlaying || (_musicSilenceUntil.HasValue && DateTime.Now < _musicSilenceUntil.Value);
        }

        /// <summary>
        /// The flag is only set while now is inside the active source's window. A stop outside any
        /// window, or with unparsable times, leaves it clear, so it cannot block a window that
        /// opens later.
        /// </summary>
        void SuppressAutoplayForCurrentWindow()
        {
            if (!TryGetAutoplayWindow(_activeMusicSource, out var start, out var end))
            {
                return;
            }
            if (IsTimeInsideWindow(DateTime.Now.TimeOfDay, start, end))
            {
                _autoplaySuppressedByUser = true;
            }
        }

        /// <summary>
        /// User actions that start or change tracks call this, so an earlier stop in the current
        /// window no longer holds the timer back.
        /// </summary>
        void ClearAutoplaySuppression()
        {
            _autoplaySuppressedByUser = false;
        }

        /// <summary>
        /// Both boxes must parse, or settings stay untouched and false is returned with a red hint.
        /// Because parsing prefers PM, typing "4:00" is stored and shown as "4:00 PM", while
        /// "04:00" stays "4:00 AM". On success the text is saved in normalized form, the boxes show
        /// that form, and the window state resets so the edited window is judged fresh.
        /// </summary>
        bool SaveAutoplaySettingsFromUi(int source)
        {
            source = NormalizeMusicSource(source);
            var startBox = source == 2 ? Music2StartBox : source == 3 ? Music3StartBox : AutoplayStartBox;
            var endBox = source == 2 ? Music2EndBox : source == 3 ? Music3EndBox : AutoplayEndBox;
            if (!TryParseClockTime(startBox.Text, true, out var start))
            {
                ShowAutoplayValidation(source, "Start time needs AM/PM, for example 4:00 PM.");
                return false;
            }
            if (!TryParseClockTime(endBox.Text, true, out var end))
            {
                ShowAutoplayValidation(source, "End time needs AM/PM, for example 10:30 PM.");
                return false;
            }
            if (source == 2)
            {
                _settings.Music2StartTime = FormatClockTime(start);
                _settings.Music2EndTime = FormatClockTime(end);
                Music2StartBox.Text = _settings.Music2StartTime;
                Music2EndBox.Text = _settings.Music2EndTime;
            }
            else if (source == 3)
            {
                _settings.Music3StartTime = FormatClockTime(start);
                _settings.Music3EndTime = FormatClockTime(end);
                Music3StartBox.Text = _settings.Music3StartTime;
                Music3EndBox.Text = _settings.Music3EndTime;
            }
            else
            {
                _settings.AutoplayStartTime = FormatClockTime(start);
                _settings.AutoplayEndTime = FormatClockTime(end);
                AutoplayStartBox.Text = _settings.AutoplayStartTime;
                AutoplayEndBox.Text = _settings.AutoplayEndTime;
            }
            SaveSettings();
            _autoplaySuppressedByUser = false;
            // Clearing the key makes the next check treat the edited window as new. That check
            // also clears the stop suppression and the no-tracks notice again.
            _currentAutoplayWindowKey = null;
            _autoplayNoTracksNotifiedKey = null;
            if (source == 2)
                UpdateMusic2SummaryText();
            else if (source == 3)
                UpdateMusic3SummaryText();
            else
                UpdateAutoplaySummaryText();
            // _settings already holds the new times, which the check reads through
            // TryGetAutoplayWindow, so the edit takes effect at once.
            CheckAutoplaySchedule();
            return true;
        }

        /// <summary>
        /// Any of the three timer boxes saves its timer's enabled state, updates the summaries and
        /// checks the schedule.
        /// </summary>
        void AutoplayCheckBox_Changed(object sender, RoutedEventArgs e)
        {
            if (!_isReady) return;
            // All three flags are read whichever box fired, so one handler serves every checkbox.
            _settings.AutoplayEnabled = AutoplayCheckBox.IsChecked == true;
            _settings.Music2AutoplayEnabled = Music2AutoplayCheckBox.IsChecked == true;
            _settings.Music3AutoplayEnabled = Music3AutoplayCheckBox.IsChecked == true;
            SaveSettings();
            UpdateAutoplaySummaryText();
            UpdateMusic2SummaryText();
            UpdateMusic3SummaryText();
            CheckAutoplaySchedule();
        }

        void TimeBox_LostFocus(object sender, RoutedEventArgs e)
        {
            // On a failed parse the box keeps the text as typed, because the boxes are only
            // rewritten on success.
            SaveAutoplaySettingsFromUi(GetTimeBoxSource(sender));
        }

        void TimeBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter) SaveAutoplaySettingsFromUi(GetTimeBoxSource(sender));
        }

        int GetTimeBoxSource(object box)
        {
            // Any sender other than the Music 2 or Music 3 boxes counts as source 1.
            return box == Music2StartBox || box == Music2EndBox ? 2 : box == Music3StartBox || box == Music3EndBox ? 3 : 1;
        }

        /// <summary>
        /// Shows "start to end" and adds "overnight" when end is before start, for example "10:30
        /// PM to 4:00 AM overnight". The text gets an "Off: " prefix when the timer is disabled.
        /// Setting the blue-grey brush replaces the red brush of any earlier validation message.
        /// Returns quietly while the hint element is null.
        /// </summary>
        void UpdateAutoplaySummaryText()
        {
            if (AutoplayHintText == null) return;
            if (!TryGetAutoplayWindow(1, out var start, out var end))
            {
                ShowAutoplayValidation(1, "Use times like 4:00 PM and 10:30 PM.");
                return;
            }
            var text = FormatClockTime(start) + " to " + FormatClockTime(end);
            if (end < start) text += " overnight";
            AutoplayHintText.Text = _settings.AutoplayEnabled ? text : "Off: " + text;
            AutoplayHintText.Foreground = new SolidColorBrush(Color.FromRgb(159, 196, 233));
        }

        /// <summary>
        /// Same pattern as UpdateAutoplaySummaryText, for source 2's times, flag and hint.
        /// </summary>
        void UpdateMusic2SummaryText()
        {
            if (Music2HintText == null) return;
            if (!TryGetAutoplayWindow(2, out var start, out var end))
            {
                ShowAutoplayValidation(2, "Use times like 10:30 PM and 4:00 PM.");
                return;
            }
            var text = FormatClockTime(start) + " to " + FormatClockTime(end);
            if (end < start) text += " overnight";
            Music2HintText.Text = _settings.Music2AutoplayEnabled ? text : "Off: " + text;
            Music2HintText.Foreground = new SolidColorBrush(Color.FromRgb(159, 196, 233));
        }

        /// <summary>
        /// Same pattern as UpdateAutoplaySummaryText, for source 3's times, flag and hint.
        /// </summary>
        void UpdateMusic3SummaryText()
        {
            if (Music3HintText == null) return;
            if (!TryGetAutoplayWindow(3, out var start, out var end))
            {
                ShowAutoplayValidation(3, "Use times like 1:00 AM and 2:00 AM.");
                return;
            }
            var text = FormatClockTime(start) + " to " + FormatClockTime(end);
            if (end < start) text += " overnight";
            Music3HintText.Text = _settings.Music3AutoplayEnabled ? text : "Off: " + text;
            Music3HintText.Foreground = new SolidColorBrush(Color.FromRgb(159, 196, 233));
        }

        /// <summary>
        /// Anything other than 2 or 3 after normalizing goes to source 1's hint. The red brush
        /// stays until a summary update replaces it.
        /// </summary>
        void ShowAutoplayValidation(int source, string message)
        {
            source = NormalizeMusicSource(source);
            var hint = source == 2 ? Music2HintText : source == 3 ? Music3HintText : AutoplayHintText;
            if (hint == null) return;
            hint.Text = message;
            hint.Foreground = new SolidColorBrush(Color.FromRgb(248, 113, 113));
        }

        /// <summary>
        /// Both outputs are zero on failure. Because of &amp;&amp;, a bad start time skips parsing
        /// the end time. Enabled flags are not consulted here; callers check them.
        /// </summary>
        bool TryGetAutoplayWindow(int source, out TimeSpan start, out TimeSpan end)
        {
            start = TimeSpan.Zero;
            end = TimeSpan.Zero;
            source = NormalizeMusicSource(source);
            if (source == 2)
            {
                return TryParseClockTime(_settings.Music2StartTime, true, out start) &&
                       TryParseClockTime(_settings.Music2EndTime, true, out end);
            }
            if (source == 3)
            {
                return TryParseClockTime(_settings.Music3StartTime, true, out start) &&
                       TryParseClockTime(_settings.Music3EndTime, true, out end);
            }
            return TryParseClockTime(_settings.AutoplayStartTime, true, out start) &&
                   TryParseClockTime(_settings.AutoplayEndTime, true, out end);
        }

        /// <summary>
        /// The window is half-open, from start up to but not including end, and equal times make an
        /// empty window rather than a full day. When start is after end it wraps past midnight:
        /// 10:30 PM to 4:00 AM contains 11:00 PM and 3:59 AM but not 4:00 AM or noon.
        /// </summary>
        static bool IsTimeInsideWindow(TimeSpan current, TimeSpan start, TimeSpan end)
        {
            if (start == end) return false;
            if (start < end) return current >= start && current < end;
            return current >= start || current < end;
        }

        /// <summary>
        /// Takes the date the window opened. For 10:30 PM to 4:00 AM, a check at 1:00 AM has time
        /// of day below end, so one day is subtracted, while a check at 11:00 PM keeps today's
        /// date. Invariant culture keeps the key text the same under any user culture.
        /// </summary>
        static string GetAutoplayWindowKey(DateTime now, TimeSpan start, TimeSpan end)
        {
            var key = now.Date;
            if (end < start && now.TimeOfDay < end)
            {
                key = key.AddDays(-1);
            }
            return key.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        }

        static string NormalizeClockTimeSetting(string value, string fallback)
        {
            // The fallback is returned as given, without being parsed or normalized.
            return TryParseClockTime(value, true, out var time) ? FormatClockTime(time) : fallback;
        }

        static string FormatClockTime(TimeSpan value)
        {
            // Today's date is only a carrier for DateTime formatting. Invariant culture always
            // yields AM or PM, for example 16:30 gives "4:30 PM" and 0:05 gives "12:05 AM".
            return DateTime.Today.Add(value).ToString("h:mm tt", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Tries the exact ClockTimeFormats in invariant culture, then a general invariant parse,
        /// then the current culture, and the first success wins. Only the time of day is kept, so
        /// any date in the text is dropped. Null, empty or whitespace text fails with a zero
        /// result.
        /// </summary>
        static bool TryParseClockTime(string value, bool preferPm, out TimeSpan result)
        {
            result = TimeSpan.Zero;
            var text = value?.Trim();
            if (string.IsNullOrWhiteSpace(text)) return false;

            if (DateTime.TryParseExact(text, ClockTimeFormats, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out var exact) ||
                DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out exact) ||
                DateTime.TryParse(text, CultureInfo.CurrentCulture, DateTimeStyles.AllowWhiteSpaces, out exact))
            {
                result = exact.TimeOfDay;
                if (preferPm) result = ApplyPreferredPm(text, result);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Moves a bare hour from 1 to 11 into the afternoon: "4:00" becomes 16:00. Text with AM or
        /// PM, parsed hours of 12 or more such as "13:15", a leading zero such as "07:15", and hour
        /// 0 all stay as parsed.
        /// </summary>
        static TimeSpan ApplyPreferredPm(string text, TimeSpan time)
        {
            if (TextHasMeridiem(text) || time.Hours >= 12) return time;
            if (TryGetLeadingHour(text, out var hour, out var hasLeadingZero)
                && !hasLeadingZero && hour >= 1 && hour <= 11)
            {
                return time.Add(TimeSpan.FromHours(12));
            }
            return time;
        }

        static bool TextHasMeridiem(string text)
        {
            // The match is case-insensitive and may fall anywhere in the text, so "am" or "pm"
            // inside other characters also counts.
            return text.Contains("AM", StringComparison.OrdinalIgnoreCase) ||
                   text.Contains("PM", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Collects the digits before the first non-digit, so "10:30" gives 10 and "07:15" gives 7
        /// with a leading zero. A lone "0" does not count as a leading zero. A digit run too long
        /// for an int fails the parse and returns false.
        /// </summary>
        static bool TryGetLeadingHour(string text, out int hour, out bool hasLeadingZero)
        {
            hour = 0;
            hasLeadingZero = false;
            var digits = new string(text.TrimStart().TakeWhile(char.IsDigit).ToArray());
            if (digits.Length == 0) return false;
            hasLeadingZero = digits.Length > 1 && digits[0] == '0';
            return int.TryParse(digits, NumberStyles.Integer, CultureInfo.InvariantCulture, out hour);
        }

        /// <summary>
        /// The Athan is tested first, so its message wins when both conditions hold. The status
        /// tells the user why a play was refused.
        /// </summary>
        bool IsMusicBlockedForPrayer()
        {
            if (_isAthanPlaying)
            {
                StatusText.Text = "Athan is playing. Controls are locked until it finishes.";
                return true;
            }

            if (_musicSilenceUntil.HasValue && DateTime.Now < _musicSilenceUntil.Value)
            {
                // This interpolation formats with the current culture, unlike the invariant
                // FormatClockTime used elsewhere.
                StatusText.Text = $"Music is paused for prayer until {_musicSilenceUntil.Value:h:mm tt}.";
                return true;
            }
            return false;
        }

        /// <summary>
        /// Does nothing while the Athan plays, when no silence is set, or before the silence ends.
        /// Other paths clear the resume flag: StopPlayback, StopMusicForAutoplayEnd and leaving a
        /// timer window. So a stop or a window end during the silence cancels the resume.
        /// </summary>
        void CheckPostAthanResume()
        {
            if (_isAthanPlaying || !_musicSilenceUntil.HasValue || DateTime.Now < _musicSilenceUntil.Value) return;
            _musicSilenceUntil = null;
            _onlyMusicPauseActive = false;
            // The silence is cleared first, so the enabled test in ApplyMusicSilenceUiState sees
            // no running pause.
            ApplyMusicSilenceUiState();
            UpdateOnlyMusicHintText();
            if (_resumeMusicAfterPrayerSilence)
            {
                // Play without Open continues the media already open in the player.
                _musicPlayer.Play();
                _isPlaying = true;
                _resumeMusicAfterPrayerSilence = false;
                UpdateTransportControls();
                StatusText.Text = "Music resumed after prayer pause";
            }
            else
            {
                StatusText.Text = "Prayer pause finished";
            }
        }

        /// <summary>
        /// While the silence runs it shows when it ends, otherwise the language's hint.
        /// </summary>
        void UpdateOnlyMusicHintText()
        {
            var language = _settings.Language;
            if (_onlyMusicPauseActive && _musicSilenceUntil.HasValue)
            {
                // Invariant culture keeps the time as "h:mm tt" with AM or PM, whatever language
                // surrounds it.
                var until = _musicSilenceUntil.Value.ToString("h:mm tt", CultureInfo.InvariantCulture);
                OnlyMusicHintText.Text = language switch
                {
                    "ku" => "بێدەنگی تا " + until,
                    "ar" => "الصمت حتى " + until,
                    _ => "Silence until " + until,
                };
                return;
            }
            OnlyMusicHintText.Text = language switch
            {
                "ku" => "0 = دوای کۆتایی بانگدان گۆرانی دەردەکەوێت",
                "ar" => "0 = تتابع الموسيقى بعد انتهاء الأذان",
                _ => "0 = resume when Athan ends",
            };
        }

        void ApplyMusicSilenceUiState()
        {
            // Returns without change while any of the six transport buttons is still null.
            if (PreviousButton == null || PlayPauseButton == null || StopButton == null ||
                NextButton == null || ShuffleButton == null || RepeatButton == null)
                return;

            // The controls may be used when no athan is playing and no pause is still running.
            bool enabled = !_isAthanPlaying && (_musicSilenceUntil == null || DateTime.Now >= _musicSilenceUntil.Value);
            PreviousButton.IsEnabled = enabled;
            PlayPauseButton.IsEnabled = enabled;
            StopButton.IsEnabled = enabled;
            NextButton.IsEnabled = enabled;
            ShuffleButton.IsEnabled = enabled;
            RepeatButton.IsEnabled = enabled;
            MusicList.IsEnabled = enabled;
            ProgressSlider.IsEnabled = enabled;
        }

        /// <summary>
        /// Walks the whole visual tree, so controls inside templates and nested panels are switched
        /// too. The three window buttons are skipped so the window can still be minimized,
        /// maximized or hidden while everything else is locked. When re-enabling, the transport
        /// controls are turned off again if the Athan or a silence still holds.
        /// </summary>
        void SetAppControlsEnabled(bool enabled)
        {
            foreach (var control in FindVisualChildren<Control>(this))
            {
                if (control == MinimizeWindowButton || control == MaximizeWindowButton || control == CloseWindowButton) continue;
                control.IsEnabled = enabled;
            }
            if (enabled)
            {
                ApplyMusicSilenceUiState();
            }
        }

        /// <summary>
        /// Depth-first and lazy. Each child is yielded before its own descendants, and the parent
        /// itself is never yielded. A null parent yields nothing.
        /// </summary>
        static IEnumerable<T> FindVisualChildren<T>(DependencyObject parent) where T : DependencyObject
        {
            if (parent == null) yield break;
            var count = VisualTreeHelper.GetChildrenCount(parent);
            for (int i = 0; i < count; i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                if (child is T typed) yield return typed;
                foreach (var nested in FindVisualChildren<T>(child)) yield return nested;
            }
        }

        void OpenFolder(string folder)
        {
            // A missing folder is created first. UseShellExecute passes the path to the shell,
            // which opens it with the system's default handler for folders.
            if (!Directory.Exists(folder)) Directory.CreateDirectory(folder);
            Process.Start(new ProcessStartInfo(folder) { UseShellExecute = true });
        }

        void ChooseMusicButton_Click(object sender, RoutedEventArgs e)
        {
            ChooseMusicFolder(1);
        }

        void ChooseMusic2Button_Click(object sender, RoutedEventArgs e)
        {
            ChooseMusicFolder(2);
        }

        void ChooseMusic3Button_Click(object sender, RoutedEventArgs e)
        {
            ChooseMusicFolder(3);
        }

        void AddMusicFolderButton_Click(object sender, RoutedEventArgs e)
        {
            // Fills the first empty slot, 2 before 3. When both are set nothing happens, and
            // source 1 is never chosen here.
            int slot = string.IsNullOrWhiteSpace(_settings.Music2Directory) ? 2 :
                       string.IsNullOrWhiteSpace(_settings.Music3Directory) ? 3 : 0;
            if (slot != 0) ChooseMusicFolder(slot);
        }

        void RemoveMusicFolderButton_Click(object sender, RoutedEventArgs e)
        {
            // Only a Button with a string Tag continues. The Tag names the slot, and any other
            // label maps to 1, which is never removed.
            if (sender is not Button { Tag: string label })
                return;

            int source = label switch { "Music 2" => 2, "Music 3" => 3, _ => 1 };
            if (source == 1) return; // can never remove Music 1
            if (string.IsNullOrWhiteSpace(GetMusicDirectory(source))) return;

            var language = _settings.Language;
            var message = language switch
            {
                "ku" => $"دڵنیایت دەتەوێت {label} لە MyApp Player لاببەیت؟" +
                        "\n\nفایلەکانی گۆرانی ناسڕێنەوە.",
                "ar" => $"هل تريد إزالة {label} من MyApp Player؟" +
                        "\n\nلن يتم حذف ملفات الموسيقى.",
                _ => $"Remove {label} from MyApp Player?" +
                        "\n\nYour music files will not be deleted.",
            };
            var title = language switch
            {
                "ku" => "لابردنی بوخچە",
                "ar" => "إزالة المجلد",
                _ => "Remove music folder",
            };
            if (MessageBox.Show(message, title, MessageBoxButton.YesNo, MessageBoxImage.Question)
                != MessageBoxResult.Yes)
                return;

            // The track at _currentIndex decides whether the removed source is the one playing.
            // Only then is playback stopped and the media closed.
            bool wasCurrentSource = _currentIndex >= 0 && _currentIndex < _tracks.Count &&
                                    _tracks[_currentIndex].Source == source;
            if (wasCurrentSource) StopPlayback();
            SetMusicDirectory(source, null);
            // Clearing the saved loop point and turning off the timer leaves no saved setting that
            // refers to the removed slot.
            ClearMusicLoopPoint(source);
            if (source == 2) { _settings.Music2AutoplayEnabled = false; Music2AutoplayCheckBox.IsChecked = false; }
            else { _settings.Music3AutoplayEnabled = false; Music3AutoplayCheckBox.IsChecked = false; }
            // Falls back to source 1, which can never be removed. The reload below rebuilds the
            // list for whichever source is active now.
            if (_activeMusicSource == source) _activeMusicSource = 1;
            SaveSettings();
            UpdateMusicFolderControls();
            LoadMusicSource(_activeMusicSource, forceReload: true, restorePlaybackState: false);
            StatusText.Text = language switch
            {
                "ku" => $"{label} لە پەخشکەر لابرا. فایلەکان نەسڕانەوە.",
                "ar" => $"تمت إزالة {label} من المشغل. لم تُحذف الملفات.",
                _ => $"{label} removed from the player. No files were deleted.",
            };
            // Marks the routed event handled so it does not bubble on to parent handlers.
            e.Handled = true;
        }

        void ChooseMusicFolder(int source)
        {
            // A file dialog stands in for a folder picker. It opens in the source's folder when
            // that exists, otherwise in the user's Music folder.
            using var dialog = new Forms.OpenFileDialog
            {
                Title = $"Choose an MP3 or music file for {GetMusicSourceName(source)}",
                Filter = "Music files|*.mp3;*.wav;*.m4a;*.aac;*.ogg;*.wma|All files|*.*",
                Multiselect = true,
                CheckFileExists = true,
                InitialDirectory = Directory.Exists(GetMusicDirectory(source))
                    ? GetMusicDirectory(source)
                    : Environment.GetFolderPath(Environment.SpecialFolder.MyMusic),
            };
            if (dialog.ShowDialog() == Forms.DialogResult.OK)
            {
                // With Multiselect, FileName is the first chosen file. Only its directory is kept,
                // so the chosen files just point at a folder. Cancel changes nothing.
                SetMusicDirectory(source, Path.GetDirectoryName(dialog.FileName));
                SaveSettings();
                UpdateMusicFolderControls();
                LoadMusicSource(source, forceReload: true, restorePlaybackState: false);
            }
        }

        void OpenMusicButton_Click(object sender, RoutedEventArgs e)
        {
            var dir = GetMusicDirectory(_activeMusicSource);
            // A source with no folder set opens nothing.
            if (!string.IsNullOrWhiteSpace(dir))
                OpenFolder(dir);
        }

        void OpenAzhansButton_Click(object sender, RoutedEventArgs e)
        {
            OpenFolder(_azhansDir);
        }

        internal void SetMusicSourceFromTray(int source)
        {
            // Tray actions are queued on the window's dispatcher, so they run on the UI thread
            // after the current message.
            Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
                SwitchToMusicSourceAndPlayFirstTrack(source)));
        }

        internal void TogglePlayPauseFromTray()
        {
            Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
            {
                // Same suppression rule as PlayPauseButton_Click. Pausing inside a window keeps
                // the timer from restarting music there, and playing clears that.
                if (_isPlaying)
                {
                    SuppressAutoplayForCurrentWindow();
                }
                else
                {
                    ClearAutoplaySuppression();
                }
                TogglePlayPause();
            }));
        }

        internal void CycleMusicFolderFromTray()
        {
            Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(SwitchToNextAvailableMusicFolderAndPlayFirstTrack));
        }

        void CycleMusicFolderButton_Click(object sender, RoutedEventArgs e)
        {
            SwitchToNextAvailableMusicFolderAndPlayFirstTrack();
        }

        void SwitchToNextAvailableMusicFolderAndPlayFirstTrack()
        {
            // A result of 0, or the active source itself, ends with a message and leaves playback
            // alone. Otherwise playback stops, the next source loads and its first track plays.
            var nextSource = GetNextAvailableMusicSource(_activeMusicSource);
            if (nextSource == 0)
            {
                StatusText.Text = "No music folders with tracks found.";
                return;
            }
            if (nextSource == _activeMusicSource)
            {
                StatusText.Text = $"{GetMusicSourceName(_activeMusicSource)} is the only folder with tracks.";
                return;
            }
            StopPlayback();
            LoadMusicSource(nextSource, forceReload: true, restorePlaybackState: false);
            var first = GetTracksForSource(nextSource).FirstOrDefault();
            // Covers a list that is empty after the forced reload.
            if (first == null)
            {
                StatusText.Text = $"{GetMusicSourceName(nextSource)} folder has no tracks.";
                return;
            }
            PlayTrack(first);
            StatusText.Text = $"{GetMusicSourceName(nextSource)} folder selected";
        }

        void SwitchToMusicSourceAndPlayFirstTrack(int source)
        {
            source = NormalizeMusicSource(source);
            var sourceName = GetMusicSourceName(source);
            // Checking before StopPlayback means an empty target leaves the current music playing.
            if (GetTracksForSource(source).Count == 0)
            {
                StatusText.Text = $"{sourceName} folder has no tracks.";
                return;
            }
            StopPlayback();
            LoadMusicSource(source, forceReload: true, restorePlaybackState: false);
            // The list is checked again after the forced reload.
            var first = GetTracksForSource(source).FirstOrDefault();
            if (first == null)
            {
                StatusText.Text = $"{sourceName} folder has no tracks.";
                return;
            }
            PlayTrack(first);
            StatusText.Text = $"{sourceName} folder selected";
        }

        void MainWindow_SourceInitialized(object sender, EventArgs e)
        {
            // SourceInitialized is the first point where the window handle exists, so the message
            // hook is attached here.
            var handle = new WindowInteropHelper(this).Handle;
            _windowSource = HwndSource.FromHwnd(handle);
            _windowSource?.AddHook(WindowMessageHook);
        }

        void MainWindow_Closed(object sender, EventArgs e)
        {
            // Removes the hook and drops the HwndSource reference when the window has closed.
            _windowSource?.RemoveHook(WindowMessageHook);
            _windowSource = null;
        }

        static IntPtr WindowMessageHook(IntPtr windowHandle, int message, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            // Only WM_GETMINMAXINFO is handled, by rewriting the maximize bounds. All other
            // messages pass through with handled unchanged.
            if (message == WmGetMinMaxInfo)
            {
                ApplyMonitorWorkArea(windowHandle, lParam);
                handled = true;
            }
            return IntPtr.Zero;
        }

        static void ApplyMonitorWorkArea(IntPtr windowHandle, IntPtr minMaxInfoPointer)
        {
            // Flag 2 is MONITOR_DEFAULTTONEAREST, so a window between monitors uses the monitor it
            // overlaps most. Either failure returns and leaves the values Windows supplied.
            var monitor = MonitorFromWindow(windowHandle, 2u);
            if (monitor == IntPtr.Zero)
            {
                return;
            }

            // GetMonitorInfo requires the size field to be set to the struct size before the call.
            var monitorInfo = new MonitorInfo { Size = Marshal.SizeOf<MonitorInfo>() };
            if (!GetMonitorInfo(monitor, ref monitorInfo))
            {
                return;
            }

            var minMaxInfo = Marshal.PtrToStructure<MinMaxInfo>(minMaxInfoPointer);
            // The position is relative to the monitor's origin, and the size is the work area's.
            // For a 1920 by 1080 monitor with a 40-pixel taskbar at the bottom, the work area ends
            // at 1040, giving position (0, 0) and size (1920, 1040). The maximized window then
            // leaves the taskbar visible.
            minMaxInfo.MaxPosition.X = monitorInfo.WorkArea.Left - monitorInfo.Monitor.Left;
            minMaxInfo.MaxPosition.Y = monitorInfo.WorkArea.Top - monitorInfo.Monitor.Top;
            minMaxInfo.MaxSize.X = monitorInfo.WorkArea.Right - monitorInfo.WorkArea.Left;
            minMaxInfo.MaxSize.Y = monitorInfo.WorkArea.Bottom - monitorInfo.WorkArea.Top;
            // The struct was copied out of the pointer, so the edited copy must be written back
            // for Windows to see it. Passing false skips freeing old contents, since the struct
            // holds only integers.
            Marshal.StructureToPtr(minMaxInfo, minMaxInfoPointer, false);
        }

        /// <summary>
        /// Windows sends this message when it needs a window's maximized size and position or its
        /// tracking limits.
        /// </summary>
        const int WmGetMinMaxInfo = 0x0024;

        [DllImport("user32.dll")]
        static extern IntPtr MonitorFromWindow(IntPtr windowHandle, uint flags);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        static extern bool GetMonitorInfo(IntPtr monitor, ref MonitorInfo monitorInfo);

        /// <summary>
        /// Sequential layout keeps these structs in the field order of the Win32 POINT, RECT,
        /// MONITORINFO and MINMAXINFO structures they are marshaled to.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        struct Win32Point
        {
            public int X;
            public int Y;
        }

        [StructLayout(LayoutKind.Sequential)]
        struct Win32Rect
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }

        [StructLayout(LayoutKind.Sequential)]
        struct MonitorInfo
        {
            public int Size;
            public Win32Rect Monitor;
            public Win32Rect WorkArea;
            public uint Flags;
        }

        [StructLayout(LayoutKind.Sequential)]
        struct MinMaxInfo
        {
            /// <summary>
            /// Field order must match MINMAXINFO. Only MaxSize and MaxPosition are changed here.
            /// </summary>
            public Win32Point Reserved;
            public Win32Point MaxSize;
            public Win32Point MaxPosition;
            public Win32Point MinTrackSize;
            public Win32Point MaxTrackSize;
        }

        void MinimizeWindowButton_Click(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }

        void MaximizeWindowButton_Click(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
        }

        void CloseWindowButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Closing hides the window to the tray. Only Exit in the tray menu, which sets
        /// App.IsExiting first, closes it.
        /// </summary>
        void MainWindow_Closing(object sender, CancelEventArgs e)
        {
            if (App.IsExiting) return;
            e.Cancel = true;
            App.HideCurrentWindowToTray();
        }

        void Window_StateChanged(object sender, EventArgs e)
        {
            UpdateWindowStateIcon();
        }

        void UpdateWindowStateIcon()
        {
            if (MaximizeIcon == null || RestoreIcon == null || MaximizeWindowButton == null)
            {
                return;
            }

            // The button shows the action it will take: the restore icon while maximized, the
            // maximize icon otherwise.
            var maximized = WindowState == WindowState.Maximized;
            MaximizeIcon.Visibility = maximized ? Visibility.Collapsed : Visibility.Visible;
            RestoreIcon.Visibility = maximized ? Visibility.Visible : Visibility.Collapsed;
            MaximizeWindowButton.ToolTip = maximized ? "Restore" : "Maximize";
        }

        void RefreshButton_Click(object sender, RoutedEventArgs e)
        {
            // Rescans the active source without restoring its earlier playback state.
            LoadMusicSource(_activeMusicSource, forceReload: true, restorePlaybackState: false);
        }

        void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Refreshing the view re-applies its filter and sorting on each keystroke.
            _tracksView.Refresh();
        }

        void MusicList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            ClearAutoplaySuppression();
            // With nothing selected this passes null, which PlayTrack ignores.
            PlayTrack(MusicList.SelectedItem as MusicTrack);
        }

        void MusicList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var track = MusicList.SelectedItem as MusicTrack;
            // Clearing the selection keeps the last path shown.
            if (track != null) SelectedTrackText.Text = track.FilePath;
        }

        void PlayPauseButton_Click(object sender, RoutedEventArgs e)
        {
            // Pausing inside the active window marks it suppressed, so the next schedule check
            // does not restart it. Starting play clears that mark first.
            if (_isPlaying)
            {
                SuppressAutoplayForCurrentWindow();
            }
            else
            {
                ClearAutoplaySuppression();
            }
            TogglePlayPause();
        }

        void StopButton_Click(object sender, RoutedEventArgs e)
        {
            // Outside the active source's window the suppression call has no effect, so only the
            // stop remains.
            SuppressAutoplayForCurrentWindow();
            StopPlayback();
        }

        void PreviousButton_Click(object sender, RoutedEventArgs e)
        {
            ClearAutoplaySuppression();
            PlayPrevious();
        }

        void NextButton_Click(object sender, RoutedEventArgs e)
        {
            ClearAutoplaySuppression();
            PlayNextTrack();
        }

        void ShuffleButton_Click(object sender, RoutedEventArgs e)
        {
            // Shuffle and Repeat are saved at once, and their state shows as button opacity.
            _settings.Shuffle = !_settings.Shuffle;
            SaveSettings();
            UpdateTransportControls();
        }

        void RepeatButton_Click(object sender, RoutedEventArgs e)
        {
            _settings.Repeat = !_settings.Repeat;
            SaveSettings();
            UpdateTransportControls();
        }

        /// <summary>
        /// Null does nothing, and a prayer pause or the Athan refuses the track with its message.
        /// </summary>
        void PlayTrack(MusicTrack? track)
        {
            // _currentIndex indexes _tracks, the list that other code checks by Source, while
            // previous and next work on GetTracksForSource. IndexOf gives -1 for a track that is
            // not in _tracks. Uri needs FilePath to be an absolute path.
            if (track == null || IsMusicBlockedForPrayer()) return;
            _musicPlayer.Open(new Uri(track.FilePath));
            _musicPlayer.Play();
            _isPlaying = true;
            _currentIndex = _tracks.IndexOf(track);
            MusicList.SelectedItem = track;
            UpdateTransportControls();
        }

        /// <summary>
        /// Pauses, resumes the open track, or plays the autoplay choice when no track is open.
        /// </summary>
        void TogglePlayPause()
        {
            if (_isPlaying)
            {
                _musicPlayer.Pause();
                _isPlaying = false;
                UpdateTransportControls();
            }
            else if (_musicPlayer.Source == null)
            {
                // GetAutoplayTrack gives null for an empty active source, and PlayTrack then does
                // nothing.
                PlayTrack(GetAutoplayTrack());
            }
            else if (!IsMusicBlockedForPrayer())
            {
                _musicPlayer.Play();
                _isPlaying = true;
                UpdateTransportControls();
            }
        }

        /// <summary>
        /// Closes the track, so the next play starts the selected or current track again.
        /// </summary>
        void StopPlayback()
        {
            _musicPlayer.Stop();
            _musicPlayer.Close();
            _isPlaying = false;
            // Clearing the resume flag keeps a prayer silence that ends later from restarting
            // music the user stopped.
            _resumeMusicAfterPrayerSilence = false;
            UpdateTransportControls();
        }

        void PlayPrevious()
        {
            // Steps backward with wrap-around. In five tracks index 3 goes to 2, and index 0, or
            // -1 when the current track is not in this source, goes to the last track. No loop
            // point is saved here, unlike PlayNextTrack.
            var tracks = GetTracksForSource(_activeMusicSource);
            if (tracks.Count == 0) return;
            var index = FindTrackIndexInSource(GetCurrentTrackPath(), _activeMusicSource);
            PlayTrack(tracks[index <= 0 ? tracks.Count - 1 : index - 1]);
        }

        /// <summary>
        /// Plays the active source's next track, wrapping at the end, or a random one with Shuffle.
        /// It is saved as the source's next track, so the next start continues there.
        /// </summary>
        void PlayNextTrack()
        {
            var tracks = GetTracksForSource(_activeMusicSource);
            if (tracks.Count == 0) return;
            var playedPath = GetCurrentTrackPath();
            // Shuffle can pick the same track again. Otherwise, in five tracks index 4 wraps to (4
            // + 1) % 5 = 0, and index -1 gives track 0.
            var next = _settings.Shuffle
                ? tracks[Random.Shared.Next(tracks.Count)]
                : tracks[(FindTrackIndexInSource(playedPath, _activeMusicSource) + 1) % tracks.Count];
            // The loop point is saved before PlayTrack, so it is stored even when a prayer block
            // refuses the play.
            SetMusicLoopPoint(_activeMusicSource, playedPath, next.FilePath);
            SaveSettings();
            PlayTrack(next);
        }

        void MusicPlayer_MediaEnded(object? sender, EventArgs e)
        {
            // _isPlaying is cleared first, so a refused replay or next track leaves the state
            // stopped. Repeat replays the _tracks entry at _currentIndex, and a negative index
            // falls through to the next track.
            _isPlaying = false;
            if (_settings.Repeat && _currentIndex >= 0)
                PlayTrack(_tracks[_currentIndex]);
            else
                PlayNextTrack();
            UpdateTransportControls();
        }

        void MusicPlayer_MediaFailed(object? sender, ExceptionEventArgs e)
        {
            // The failed track stays open and nothing advances; the exception's message goes to
            // the status.
            _isPlaying = false;
            UpdateTransportControls();
            StatusText.Text = "Could not play this file: " + e.ErrorException.Message;
        }

        void UpdateTransportControls()
        {
            PlayPauseButton.Content = _isPlaying ? "⏸" : "▶";
            ShuffleButton.Opacity = _settings.Shuffle ? 1 : 0.45;
            RepeatButton.Opacity = _settings.Repeat ? 1 : 0.45;
            // The title shows only while media is open and _currentIndex is valid for _tracks.
            // Otherwise the language setting picks the idle text, with English as the fallback.
            NowPlayingText.Text = _musicPlayer.Source != null && _currentIndex >= 0 && _currentIndex < _tracks.Count
                ? _tracks[_currentIndex].Title
                : _settings.Language switch
                {
                    "ku" => "هیچ گۆرانییەک لێنادرێت",
                    "ar" => "لا يوجد تشغيل",
                    _ => "Nothing playing",
                };
        }

        void VolumeSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // The player takes every value, even before _isReady, but the volume is saved to
            // settings only after it.
            _musicPlayer.Volume = e.NewValue;
            if (!_isReady) return;
            _settings.Volume = e.NewValue;
            SaveSettings();
        }

        /// <summary>
        /// Follows the position on each timer tick, except while the user holds the slider.
        /// </summary>
        void UpdateProgressSlider()
        {
            // Skips while the user holds the thumb and while the media has no known duration yet.
            // _updatingProgress marks this change as coming from code, so
            // ProgressSlider_ValueChanged does not seek back to the position just read.
            if (ProgressSlider.IsMouseCaptureWithin || !_musicPlayer.NaturalDuration.HasTimeSpan) return;
            _updatingProgress = true;
            ProgressSlider.Maximum = _musicPlayer.NaturalDuration.TimeSpan.TotalSeconds;
            ProgressSlider.Value = _musicPlayer.Position.TotalSeconds;
            _updatingProgress = false;
        }

        void ProgressSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Only slider moves not caused by UpdateProgressSlider seek, and the slider's value in
            // seconds becomes the player position.
            if (!_updatingProgress && _musicPlayer.NaturalDuration.HasTimeSpan)
                _musicPlayer.Position = TimeSpan.FromSeconds(e.NewValue);
        }
    }
}
