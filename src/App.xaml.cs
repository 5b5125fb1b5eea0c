/*
 * Starts a single-instance WPF player and checks a license file protected with Windows data
 * protection against a fingerprint of this machine before any window is shown. When the stored
 * license has no hardware id, it posts the license to one of two checker endpoints. On success it
 * rewrites the file bound to this machine, so later starts need no network. Each successful start
 * also registers the executable to run with --tray at logon. Tray menu items forward to MainWindow
 * methods, and IsExiting stops hide and restore from acting once exit has begun.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Win32;
using WinForms = System.Windows.Forms;
using Drawing = System.Drawing;

namespace QuaroZo;

public partial class App : Application
{
    private const string AppName = "MyApp Player";
    /// <summary>
    /// The Local\ prefix scopes the mutex name to the current logon session, so the one-instance
    /// rule applies per session.
    /// </summary>
    private const string SingleInstanceMutexName = @"Local\MyAppPlayer.SingleInstance";
    private const string StartupRegistryPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string LicenseFileName = "license.dat";
    /// <summary>
    /// Used as entropy for both Protect and Unprotect; changing this text makes every existing
    /// license file unreadable.
    /// </summary>
    private const string LicenseEntropy = "MyApp Player license v1";

    /// <summary>
    /// Tried in order by VerifyLicense; the second is contacted only when the first throws a
    /// network or timeout error or returns a non-success status.
    /// </summary>
    private static readonly string[] CheckerApiUrls =
    {
        "https://checker-preseller.license-service.example",
        "https://checker-license.license-service.example"
    };

    private WinForms.NotifyIcon? _trayIcon;
    private MainWindow? _mainWindow;
    private System.Threading.Mutex? _singleInstanceMutex;
    /// <summary>
    /// Set only by ExitApplication and never cleared, so once exit starts the window cannot be
    /// hidden or restored again.
    /// </summary>
    internal static bool IsExiting { get; private set; }

    protected override void OnStartup(StartupEventArgs e)
    {
        // initiallyOwned is true, but when another process already holds the name, createdNew is
        // false and this process gains no ownership.
        _singleInstanceMutex = new System.Threading.Mutex(true, SingleInstanceMutexName, out var createdNew);
        if (!createdNew)
        {
            // Dropped and nulled so that OnExit, which runs after Shutdown, does not release a
            // mutex this instance never owned.
            _singleInstanceMutex.Dispose();
            _singleInstanceMutex = null;
            System.Windows.MessageBox.Show(
                "MyApp Player is already running. Use its taskbar or system-tray icon to open it.",
                AppName,
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Information);
            Shutdown();
            return;
        }

        base.OnStartup(e);

        try
        {
            // Any failure while reading, decrypting, activating or comparing ends in the catch
            // below, which shows the message and shuts down.
            var storedLicense = ReadLicense();
            var currentHardwareId = GetHardwareId();
            if (!string.IsNullOrWhiteSpace(storedLicense.HardwareId))
            {
                // Ordinal comparison of the hex strings, so any change to a fingerprint input (see
                // GetHardwareId) rejects the license.
                if (!string.Equals(
                    storedLicense.HardwareId,
                    currentHardwareId,
                    StringComparison.Ordinal))
                {
                    throw new InvalidOperationException("This license belongs to a different PC.");
                }
            }
            else
            {
                // For example, a file with only AppCode and Serial triggers one online check;
                // after SaveLicense adds the id, the next start takes the branch above with no
                // network.
                VerifyLicense(storedLicense.AppCode, storedLicense.Serial, currentHardwareId);
                SaveLicense(new LocalLicense(
                    storedLicense.AppCode,
                    storedLicense.Serial,
                    currentHardwareId));
            }

            // Rewritten on every start, so the Run entry follows the executable if it has been
            // moved.
            EnableWindowsStartup();

            _mainWindow = new MainWindow();
            MainWindow = _mainWindow;
            CreateTrayIcon(_mainWindow);
            _mainWindow.StateChanged += MainWindow_StateChanged;
            _mainWindow.Show();

            // --tray is the argument written by EnableWindowsStartup; the hide is queued at
            // ApplicationIdle so it runs after the dispatcher has handled the Show above.
            var startHidden = e.Args.Any(arg =>
                string.Equals(arg, "--tray", StringComparison.OrdinalIgnoreCase));
            if (startHidden)
            {
                Dispatcher.BeginInvoke(
                    System.Windows.Threading.DispatcherPriority.ApplicationIdle,
                    new Action(HideToTray));
            }
        }
        catch (Exception exception)
        {
            System.Windows.MessageBox.Show(
                "MyApp Player could not open this license. For an older installation, connect to the internet once to upgrade its license.\n\n" + exception.Message,
                AppName,
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Warning);
            Shutdown();
        }
    }

    private void EnableWindowsStartup()
    {
        // ProcessPath can be null, in which case no startup entry is written.
        var processPath = Environment.ProcessPath;
        if (string.IsNullOrWhiteSpace(processPath))
        {
            return;
        }

        using var key = Registry.CurrentUser.CreateSubKey(StartupRegistryPath);
        // The path is quoted so that a path containing spaces is read as a single argument.
        key.SetValue(AppName, $"\"{processPath}\" --tray", RegistryValueKind.String);
    }

    private void CreateTrayIcon(MainWindow window)
    {
        var menu = new WinForms.ContextMenuStrip();
        var showItem = new WinForms.ToolStripMenuItem("Open MyApp Player");
        var playPauseItem = new WinForms.ToolStripMenuItem("Pause / Resume playing");
        var nextFolderItem = new WinForms.ToolStripMenuItem("Next music folder");
        var music1Item = new WinForms.ToolStripMenuItem("Music 1");
        var music2Item = new WinForms.ToolStripMenuItem("Music 2");
        var music3Item = new WinForms.ToolStripMenuItem("Music 3");
        var exitItem = new WinForms.ToolStripMenuItem("Exit MyApp Player");
        showItem.Click += (_, _) => RestoreFromTray();
        // Menu actions are forwarded to the window; the null-conditional makes them no-ops if no
        // window exists.
        playPauseItem.Click += (_, _) => _mainWindow?.TogglePlayPauseFromTray();
        nextFolderItem.Click += (_, _) => _mainWindow?.CycleMusicFolderFromTray();
        music1Item.Click += (_, _) => _mainWindow?.SetMusicSourceFromTray(1);
        music2Item.Click += (_, _) => _mainWindow?.SetMusicSourceFromTray(2);
        music3Item.Click += (_, _) => _mainWindow?.SetMusicSourceFromTray(3);
        exitItem.Click += (_, _) => ExitApplication();
        menu.Items.Add(showItem);
        menu.Items.Add(playPauseItem);
        menu.Items.Add(new WinForms.ToolStripSeparator());
        menu.Items.Add(nextFolderItem);
        menu.Items.Add(music1Item);
        menu.Items.Add(music2Item);
        menu.Items.Add(music3Item);
        menu.Items.Add(new WinForms.ToolStripSeparator());
        menu.Items.Add(exitItem);

        // Uses the executable's own icon, falling back to the generic application icon when none
        // can be extracted.
        var trayIconPath = Environment.ProcessPath ?? Process.GetCurrentProcess().MainModule?.FileName ?? string.Empty;
        var trayIcon = Drawing.Icon.ExtractAssociatedIcon(trayIconPath) ?? Drawing.SystemIcons.Application;
        _trayIcon = new WinForms.NotifyIcon
        {
            Icon = trayIcon,
            Text = AppName,
            ContextMenuStrip = menu,
            Visible = true
        };
        _trayIcon.DoubleClick += (_, _) => RestoreFromTray();
    }

    private void MainWindow_StateChanged(object? sender, EventArgs e)
    {
        // Minimizing hides the window to the tray instead of leaving a taskbar button.
        if (_mainWindow?.WindowState == WindowState.Minimized)
        {
            HideToTray();
        }
    }

    /// <summary>
    /// Static entry point for other code, reached through Application.Current; it does nothing if
    /// the current application is not an App.
    /// </summary>
    internal static void HideCurrentWindowToTray()
    {
        if (Current is App app)
        {
            app.HideToTray();
        }
    }

    /// <summary>
    /// Unlike OnStartup, this computes the fingerprint when the file has none but does not save it;
    /// it throws like ReadLicense if the file is missing or invalid.
    /// </summary>
    internal static (string AppCode, string Serial, string HardwareId) GetUpdateCredentials()
    {
        var license = ReadLicense();
        var hardwareId = string.IsNullOrWhiteSpace(license.HardwareId)
            ? GetHardwareId()
            : license.HardwareId;
        return (license.AppCode, license.Serial, hardwareId);
    }

    private void HideToTray()
    {
        if (_mainWindow is null || IsExiting)
        {
            return;
        }

        // Keep the WPF player alive so playback continues while the window is hidden.
        _mainWindow.ShowInTaskbar = false;
        _mainWindow.Hide();
    }

    private void RestoreFromTray()
    {
        if (_mainWindow is null || IsExiting)
        {
            return;
        }

        // Show comes first so a hidden window reappears before it is restored from minimized and
        // given focus.
        _mainWindow.Show();
        _mainWindow.ShowInTaskbar = true;
        _mainWindow.WindowState = WindowState.Normal;
        _mainWindow.Activate();
    }

    internal static void ExitForUpdate()
    {
        if (Current is App app)
        {
            app.ExitApplication();
        }
    }

    private void ExitApplication()
    {
        // Set before Close so that state changes raised while the window closes do not send it
        // back to the tray.
        IsExiting = true;
        if (_trayIcon is not null)
        {
            _trayIcon.Visible = false;
            _trayIcon.Dispose();
            _trayIcon = null;
        }

        _mainWindow?.Close();
        Shutdown();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // The tray icon may already have been disposed and nulled by ExitApplication.
        _trayIcon?.Dispose();
        // The mutex is null here when OnStartup found another instance, so release only happens
        // for the owner.
        _singleInstanceMutex?.ReleaseMutex();
        _singleInstanceMutex?.Dispose();
        _singleInstanceMutex = null;
        base.OnExit(e);
    }

    private static LocalLicense ReadLicense()
    {
        // The license file sits beside the executable, not in a per-user folder.
        var licensePath = Path.Combine(AppContext.BaseDirectory, LicenseFileName);
        if (!File.Exists(licensePath))
        {
            throw new InvalidOperationException("The protected license file is missing.");
        }

        var entropy = Encoding.UTF8.GetBytes(LicenseEntropy);
        var encrypted = File.ReadAllBytes(licensePath);
        // With CurrentUser scope, a file protected under another Windows account fails to decrypt
        // and throws.
        var json = ProtectedData.Unprotect(encrypted, entropy, DataProtectionScope.CurrentUser);
        using var document = JsonDocument.Parse(json);
        var appCode = document.RootElement.GetProperty("AppCode").GetString();
        var serial = document.RootElement.GetProperty("Serial").GetString();
        // HardwareId is optional. A file without it yields null, which sends OnStartup to online
        // activation.
        var hardwareId = document.RootElement.TryGetProperty("HardwareId", out var hardwareIdElement)
            ? hardwareIdElement.GetString()
            : null;

        // A missing AppCode or Serial property has already thrown in GetProperty; this check also
        // rejects blank values.
        if (string.IsNullOrWhiteSpace(appCode) || string.IsNullOrWhiteSpace(serial))
        {
            throw new InvalidOperationException("The protected license data is invalid.");
        }

        return new LocalLicense(appCode, serial, hardwareId);
    }

    private static void SaveLicense(LocalLicense license)
    {
        var licensePath = Path.Combine(AppContext.BaseDirectory, LicenseFileName);
        var entropy = Encoding.UTF8.GetBytes(LicenseEntropy);
        // Serializes using the record's property names, matching the names ReadLicense looks up.
        var json = JsonSerializer.SerializeToUtf8Bytes(license);
        var encrypted = ProtectedData.Protect(json, entropy, DataProtectionScope.CurrentUser);
        File.WriteAllBytes(licensePath, encrypted);
    }

    private static void VerifyLicense(string appCode, string serial, string hardwareId)
    {
        // The 15-second timeout applies to each request; a timeout surfaces as
        // TaskCanceledException.
        using var http = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(15)
        };

        var request = JsonSerializer.Serialize(new
        {
            AppCode = appCode,
            Serial = serial,
            HardwareId = hardwareId
        });

        Exception? lastException = null;
        foreach (var apiUrl in CheckerApiUrls)
        {
            try
            {
                using var content = new StringContent(request, Encoding.UTF8, "application/json");
                // Waits synchronously, so startup does not continue until this attempt succeeds,
                // fails or times out.
                using var response = http.PostAsync(apiUrl + "/api/activate", content).GetAwaiter().GetResult();
                // A non-success status moves on to the next URL without recording an exception, so
                // the final inner exception may be null.
                if (response.IsSuccessStatusCode)
                {
                    return;
                }
            }
            catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException)
            {
                lastException = exception;
            }
        }

        // Thrown when neither URL answered with a success status; OnStartup's catch shows its
        // message.
        throw new InvalidOperationException("Checker did not accept this license or could not be reached.", lastException);
    }

    private static string GetHardwareId()
    {
        // The fingerprint combines the registry MachineGuid, the computer name and the system
        // drive's volume label; renaming the PC or relabeling that drive changes the id.
        var machineGuid = Registry.GetValue(
            @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography",
            "MachineGuid",
            string.Empty) as string ?? string.Empty;
        var systemDrive = new DriveInfo(
            Path.GetPathRoot(Environment.SystemDirectory) ?? @"C:\");
        var fingerprint =
            $"{machineGuid}|{Environment.MachineName}|{systemDrive.VolumeLabel}";
        // A 32-byte SHA-256 digest becomes a 64-character uppercase hex string.
        return Convert.ToHexString(
            SHA256.HashData(Encoding.UTF8.GetBytes(fingerprint)));
    }

    /// <summary>
    /// HardwareId is null for files saved before this machine was bound.
    /// </summary>
    private sealed record LocalLicense(string AppCode, string Serial, string? HardwareId);
}
