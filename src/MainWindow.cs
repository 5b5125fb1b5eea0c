/*
 * Runs a one-time update check when the main window loads, and declares static tables for themes,
 * music files, prayer names, city aliases and clock parsing. The loaded handler posts the app's
 * credentials and assembly version as JSON through PostToCheckerAsync. That method tries each
 * checker service in turn and returns a response together with the base URL that produced it. The
 * handler reuses that base URL to build the installer address, so the download comes from the
 * service that answered. Exceptions and refusals inside the handler end as a message in
 * StatusText.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;

namespace QuaroZo
{
    public partial class MainWindow : Window
    {
        // The update check tries the preseller service first and the license service after it.
        private static readonly string[] CheckerApiUrls =
        {
            "https://checker-preseller.updates.example",
            "https://checker-license.updates.example"
        };
        /// <summary>
        /// HttpClient applies this to each request separately, so if both services time out the
        /// check can take about 40 seconds before it fails.
        /// </summary>
        private static readonly TimeSpan UpdateCheckTimeout = TimeSpan.FromSeconds(20);
        /// <summary>
        /// The download uses its own client so the installer gets minutes, not the check's 20
        /// seconds.
        /// </summary>
        private static readonly TimeSpan InstallerDownloadTimeout = TimeSpan.FromMinutes(20);

        private static readonly string[] ThemeNames = { "Blue", "Orange", "Silver", "BlackGlass", "Neon" };

        /// <summary>
        /// Entries carry the leading dot, the same form Path.GetExtension returns.
        /// </summary>
        private static readonly string[] MusicExtensions =
        {
            ".mp3",
            ".wav",
            ".m4a",
            ".aac",
            ".ogg",
            ".wma"
        };

        /// <summary>
        /// The English, Kurdish and Arabic arrays each hold six entries in the same order, so one
        /// index names the same prayer in every language.
        /// </summary>
        private static readonly string[] PrayerNames =
        {
            "Morning",
            "Sunrise",
            "Noon",
            "Afternoon",
            "Evening",
            "Night"
        };

        private static readonly string[] KurdishPrayerNames =
        {
            "بەیانی",
            "خۆرهەڵاتن",
            "نیوەڕۆ",
            "عەسر",
            "ئێوارە",
            "خەوتنان"
        };

        private static readonly string[] ArabicPrayerNames =
        {
            "الفجر",
            "الشروق",
            "الظهر",
            "العصر",
            "المغرب",
            "العشاء"
        };

        /// <summary>
        /// Lookup ignores case, so "koya" and "KOYA" both map to "Koysinjaq"; names not listed find
        /// no entry.
        /// </summary>
        private static readonly IReadOnlyDictionary<string, string> LegacyPrayerCityAliases =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["Barznja"] = "Barzinjah",
                ["Bazyan"] = "Bazian",
                ["Darbandixan"] = "Darbandikhan",
                ["Dukan"] = "Dokan",
                ["Haji Awa"] = "Hajiawa",
                ["Halabja North"] = "Halebjai Taza",
                ["Kfri"] = "Kifri",
                ["Koya"] = "Koysinjaq",
                ["Penjuin"] = "Penjwen",
                ["Piramagrun"] = "Piramagroon",
                ["Qaladze"] = "Qaladiza",
                ["Qaradax"] = "Qara Dagh",
                ["Takya"] = "Takiya",
                ["Taq Taq"] = "Taqtaq",
                ["Tuz Khurmatu"] = "Tuz Khurma",
                ["Xalakan"] = "Khalakan"
            };

        /// <summary>
        /// These serve as parse patterns for clock text; a lone h is written "%h" so .NET reads it
        /// as a custom specifier rather than a standard format.
        /// </summary>
        private static readonly string[] ClockTimeFormats =
        {
            "h:mm tt", "hh:mm tt", "h:mmtt", "hh:mmtt",
            "h tt", "hh tt", "htt",
            "h:mm", "hh:mm", "H:mm", "HH:mm", "h.mm", "hh.mm", "H.mm", "HH.mm", "%h"
        };

        /// <summary>
        /// Pairs a city key with its display text and the flow direction and alignments used to lay
        /// that text out, which lets right-to-left names sit correctly.
        /// </summary>
        private sealed record PrayerCityOption(
            string Key,
            string DisplayName,
            FlowDirection FlowDirection,
            TextAlignment TextAlignment,
            HorizontalAlignment HorizontalAlignment);

        /// <summary>
        /// Checks once for a newer version after the window has loaded. On the user's yes, the
        /// installer is downloaded to the temp folder, started, and the program exits. Any failure
        /// leaves one line in StatusText.
        /// </summary>
        private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                var credentials = App.GetUpdateCredentials();
                var payload = JsonSerializer.Serialize(new
                {
                    AppCode = credentials.AppCode,
                    Serial = credentials.Serial,
                    HardwareId = credentials.HardwareId,
                    Version = typeof(MainWindow).Assembly.GetName().Version?.ToString()
                });
                using var client = new HttpClient { Timeout = UpdateCheckTimeout };
                // The response may be a refusal kept from the last service that answered, not only
                // a success.
                var (response, baseUrl) = await PostToCheckerAsync(client, "/api/update/check", payload);
                // The using block disposes the response on every path, including the early
                // returns.
                using (response)
                {
                    if (!response.IsSuccessStatusCode)
                    {
                        StatusText.Text = $"Update check refused ({(int)response.StatusCode}).";
                        return;
                    }

                    // If a property is missing, GetProperty throws, and the catch turns that into
                    // a status line.
                    using var answer = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
                    if (!answer.RootElement.GetProperty("UpdateAvailable").GetBoolean())
                        return;

                    var version = answer.RootElement.GetProperty("Version").GetString();
                    var downloadPath = answer.RootElement.GetProperty("DownloadPath").GetString();
                    if (MessageBox.Show($"MyApp Player {version} is available. Download and install it now?",
                            "MyApp Player", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                        return;

                    using var downloader = new HttpClient { Timeout = InstallerDownloadTimeout };
                    // No separator is added between baseUrl and downloadPath, so the path from the
                    // service must start with its own slash.
                    var installer = await downloader.GetByteArrayAsync(baseUrl + downloadPath);
                    // The file name is fixed, so each update overwrites the previous download.
                    var installerPath = Path.Combine(Path.GetTempPath(), "MyAppPlayerUpdate.exe");
                    await File.WriteAllBytesAsync(installerPath, installer);
                    Process.Start(new ProcessStartInfo(installerPath) { UseShellExecute = true });
                    // The exit happens only after Process.Start has returned.
                    App.ExitForUpdate();
                }
            }
            catch (Exception ex)
            {
                StatusText.Text = "Update check failed: " + ex.Message;
            }
        }

        private static async Task<(HttpResponseMessage Response, string BaseUrl)> PostToCheckerAsync(
            HttpClient client, string path, string payload)
        {
            // If no service answers at all, this becomes the inner exception.
            Exception lastError = null;
            // Only one non-success response is kept. The earlier one is disposed when it is
            // replaced or when a later service succeeds, and the caller owns whatever is returned.
            HttpResponseMessage lastResponse = null;
            string lastResponseBaseUrl = null;

            foreach (var baseUrl in CheckerApiUrls)
            {
                try
                {
                    // A new StringContent is built for each attempt.
                    var response = await client.PostAsync(
                        baseUrl + path,
                        new StringContent(payload, Encoding.UTF8, "application/json"));

                    if (response.IsSuccessStatusCode)
                    {
                        lastResponse?.Dispose();
                        return (response, baseUrl);
                    }

                    lastResponse?.Dispose();
                    lastResponse = response;
                    lastResponseBaseUrl = baseUrl;
                }
                catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException)
                {
                    // Timeouts surface as TaskCanceledException. Any other exception type is not
                    // caught here and leaves the method at once.
                    lastError = ex;
                }
            }

            // The base URL reported here is the one of the service that gave the kept response.
            if (lastResponse != null)
                return (lastResponse, lastResponseBaseUrl);

            // Reached only when every service threw. If instead the first service returned 403 and
            // the second timed out, the 403 response and the first base URL are returned above.
            throw new InvalidOperationException(
                "Checker could not be reached through either service. Check this computer's internet and DNS settings.",
                lastError);
        }
    }
}
