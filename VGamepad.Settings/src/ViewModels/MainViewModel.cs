/*
 * Backs the settings window: the constructor loads saved settings into bindable properties, then
 * checks the LAN address, /dev/uinput access and the running server's transport. Save writes the
 * fields back, asks systemd on Linux to reload, enable and restart the user service, and re-runs
 * those checks. SetOwner must be called with the window to start the update check and to parent
 * dialogs; with a null owner, a newer version opens the releases page directly without asking.
 * Transport state comes from a UDP query to the local control port, with the service journal's
 * last lines as a fallback hint when no reply arrives.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.Layout;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using VGamepad.Core;
using VGamepad.Core.Net;
using VGamepad.Core.Settings;
using VGamepad.Settings.Views;

namespace VGamepad.Settings.ViewModels;

public partial class MainViewModel : ViewModelBase
{
    /// <summary>
    /// Set by SetOwner and used to parent the update dialog and the body-mapping window. While
    /// null, windows open unowned and the update prompt is skipped.
    /// </summary>
    private Window? _owner;

    [ObservableProperty]
    private string _password = "";

    [ObservableProperty]
    private string _recKey = "Super+Alt+R";

    [ObservableProperty]
    private string _talkKey = "Alt+T";

    [ObservableProperty]
    private bool _sounds = true;

    /// <summary>
    /// Saved for the server and used to pick the status text after saving; the server's live mode
    /// is read back separately by RefreshTransportStatus.
    /// </summary>
    [ObservableProperty]
    private bool _useBluetooth;

    [ObservableProperty]
    private string _status = "";

    [ObservableProperty]
    private string _configPath = AppSettings.ConfigPath;

    /// <summary>
    /// Placeholder only until the constructor's RefreshNetworkInfo call replaces it with an address
    /// or a not-found message.
    /// </summary>
    [ObservableProperty]
    private string _serverIp = "Detecting…";

    [ObservableProperty]
    private string _serverEndpoint = "";

    [ObservableProperty]
    private bool _hasEndpoint;

    [ObservableProperty]
    private string _uinputStatus = "";

    [ObservableProperty]
    private string _transportStatus = "";

    [ObservableProperty]
    private string _versionLabel = AppVersion.Display;

    /// <summary>
    /// Choices for the record hotkey; the constructor still keeps a saved value that is not in this
    /// list.
    /// </summary>
    public string[] RecKeyOptions { get; } =
        ["Super+Alt+R", "Alt+S", "Alt+R", "Alt+Ctrl+S", "Alt+Ctrl+R", "Ctrl+S", "Ctrl+R"];

    public string[] TalkKeyOptions { get; } =
        ["Alt+T", "Alt+M", "Alt+Ctrl+T", "Alt+Ctrl+M", "Ctrl+T", "Ctrl+M"];

    public MainViewModel()
    {
        var cfg = AppSettings.Load();
        // A blank or case-insensitive "NULL" saved password is shown as empty, so Save refuses
        // until a real one is typed.
        Password = IsUnsetPassword(cfg.Password) ? "" : cfg.Password;
        RecKey = string.IsNullOrWhiteSpace(cfg.RecKey) ? "Super+Alt+R" : cfg.RecKey;
        TalkKey = string.IsNullOrWhiteSpace(cfg.TalkKey) ? "Alt+T" : cfg.TalkKey;
        Sounds = cfg.Sounds;
        UseBluetooth = cfg.UseBluetooth;
        // Only the config file's existence picks the hint, so a first run is asked for a password.
        Status = File.Exists(AppSettings.ConfigPath)
            ? "Change settings below, then click Save."
            : "Set a password and click Save.";
        RefreshNetworkInfo();
        RefreshUinputStatus();
        RefreshTransportStatus();
    }

    public void SetOwner(Window? owner)
    {
        _owner = owner;
        // Discarding the task is harmless because CheckForUpdateAsync catches its own exceptions;
        // each SetOwner call starts another check.
        _ = CheckForUpdateAsync();
    }

    [RelayCommand]
    private void Save()
    {
        // Checked before loading or writing anything, so a rejected save leaves the file
        // untouched.
        if (string.IsNullOrWhiteSpace(Password))
        {
            Status = "Please set a password before saving — the phone app needs it to connect.";
            return;
        }

        // Reloads the stored settings so fields this view does not set keep their loaded values.
        var cfg = AppSettings.Load();
        // Only the stored copy is trimmed; the bound text keeps any surrounding spaces.
        cfg.Password = Password.Trim();
        cfg.RecKey = RecKey;
        cfg.TalkKey = TalkKey;
        cfg.Sounds = Sounds;
        cfg.UseBluetooth = UseBluetooth;
        // The port is forced to 5321 on every save, replacing any other value in the file.
        cfg.TcpPort = 5321;
        cfg.Save();

        Status = UseBluetooth
            ? "Saved. Bluetooth LE mode — scan from the phone app."
            : "Saved. Server started/restarted.";
        TryRestartServer();
        RefreshNetworkInfo();
        RefreshUinputStatus();
        // Gives the restarted service 1.5 s before querying it; Post runs the query on the UI
        // thread, where its receive can block for up to 800 ms.
        _ = Task.Run(async () =>
        {
            await Task.Delay(1500).ConfigureAwait(false);
            Dispatcher.UIThread.Post(RefreshTransportStatus);
        });
    }

    [RelayCommand]
    private void TestGamepad()
    {
        try
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = "https://controllertest.io/",
                UseShellExecute = true
            });
            Status = "Opened controllertest.io.";
        }
        catch (Exception ex)
        {
            // Failure is reported in the status line instead of propagating out of the command.
            Status = "Could not open browser: " + ex.Message;
        }
    }

    [RelayCommand]
    private void OpenBodyMapping()
    {
        // A new window on each click, so several can be open at once.
        var win = new BodyMappingWindow();
        if (_owner != null)
        {
            win.Show(_owner);
        }
        else
        {
            win.Show();
        }
    }

    private async Task CheckForUpdateAsync()
    {
        try
        {
            // With ConfigureAwait(false) the code after this await may run off the UI thread,
            // which is why the prompt is marshalled back through InvokeAsync.
            var available = await UpdateCheck.FindAvailableVersionAsync().ConfigureAwait(false);
            if (!UpdateCheck.IsNewerThanCurrent(available))
            {
                return;
            }

            await Dispatcher.UIThread.InvokeAsync(async () =>
            {
                await AskForUpdateAsync(available).ConfigureAwait(true);
            }).ConfigureAwait(false);
        }
        catch
        {
            // No network or rate limit — skip silently.
        }
    }

    private async Task AskForUpdateAsync(string availableVersion)
    {
        // Set before any dialog, so the version stays visible in the status line even if the
        // dialog is dismissed.
        Status = $"Update available: VGamepad-Server.Linux V{availableVersion}";

        if (_owner != null)
        {
            var dialog = new Window
            {
                Title = $"VGamepad-Server.Linux {availableVersion} Available",
                Width = 380,
                SizeToContent = SizeToContent.Height,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                CanResize = false,
                Background = new SolidColorBrush(Color.Parse("#1E1F24"))
            };
            var download = new Button
            {
                Content = "Open download page",
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                Height = 40,
                Margin = new Avalonia.Thickness(0, 12, 0, 0)
            };
            // Only this button closes with true; closing the window any other way makes the check
            // below return without opening the page.
            download.Click += (_, _) => dialog.Close(true);
            dialog.Content = new Border
            {
                Padding = new Avalonia.Thickness(20),
                Child = new StackPanel
                {
                    Spacing = 8,
                    Children =
                    {
                        new TextBlock
                        {
                            Text = "Please install the new version to have the latest features.",
                            TextWrapping = TextWrapping.Wrap,
                            Foreground = new SolidColorBrush(Color.Parse("#F2F4F8"))
                        },
                        new TextBlock
                        {
                            Text = $"VGamepad-Server.Linux V{availableVersion}",
                            FontSize = 12,
                            Foreground = new SolidColorBrush(Color.Parse("#7DCFB6"))
                        },
                        download
                    }
                }
            };
            if (await dialog.ShowDialog<bool?>(_owner).ConfigureAwait(true) != true)
                return;
        }

        // Reached after the button is clicked, or immediately when no owner is set.
        try
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = AppVersion.ReleasesUrl,
                UseShellExecute = true
            });
        }
        catch
        {
            // Ignore spawn failure on minimal desktops.
        }
    }

    private void RefreshNetworkInfo()
    {
        var ip = LanAddressHelper.GetPrimaryLanIpv4();
        if (ip is null)
        {
            ServerIp = "No LAN IP found";
            ServerEndpoint = "";
            HasEndpoint = false;
            return;
        }

        ServerIp = ip;
        // The endpoint is the bare address, with no port appended.
        ServerEndpoint = ip;
        HasEndpoint = true;
    }

    private void RefreshUinputStatus()
    {
        // Blank off Linux, where the uinput check does not apply.
        if (!OperatingSystem.IsLinux())
        {
            UinputStatus = "";
            return;
        }

        try
        {
            if (!File.Exists("/dev/uinput"))
            {
                UinputStatus = "uinput missing — reboot after install, or: sudo modprobe uinput";
                return;
            }

            // Opening read-write is the permission test; the stream is disposed at once and
            // nothing is written.
            using var fs = new FileStream(
                "/dev/uinput",
                FileMode.Open,
                FileAccess.ReadWrite,
                FileShare.ReadWrite);
            UinputStatus = "Virtual gamepad ready (/dev/uinput OK)";
        }
        catch (UnauthorizedAccessException)
        {
            // Permission denial gets a session hint, other I/O errors a reinstall hint, and any
            // other exception a generic message.
            UinputStatus = "No /dev/uinput access — reinstall or log out/in once";
        }
        catch (IOException)
        {
            UinputStatus = "Cannot open /dev/uinput — reinstall or reboot";
        }
        catch
        {
            UinputStatus = "Cannot verify /dev/uinput";
        }
    }

    private void RefreshTransportStatus()
    {
        // Ask the server over localhost (works when server runs as a systemd user unit).
        try
        {
            using var udp = new System.Net.Sockets.UdpClient();
            // A receive that times out throws, landing in the catch and reporting the server as
            // not running.
            udp.Client.ReceiveTimeout = 800;
            var query = System.Text.Encoding.ASCII.GetBytes(LocalControl.StatusCommand);
            udp.Send(query, query.Length, new IPEndPoint(IPAddress.Loopback, LocalControl.Port));
            var remote = new IPEndPoint(IPAddress.Any, 0);
            var answer = System.Text.Encoding.ASCII.GetString(udp.Receive(ref remote)).Trim();
            // Replies are compared case-insensitively; anything other than bluetooth or wifi is
            // shown verbatim after "Live:".
            TransportStatus = string.Equals(answer, "bluetooth", StringComparison.OrdinalIgnoreCase)
                ? "Live: Bluetooth LE advertising (phone should see VGamepad)"
                : string.Equals(answer, "wifi", StringComparison.OrdinalIgnoreCase)
                    ? "Live: Wi‑Fi TCP (Bluetooth not active on the server)"
                    : $"Live: {answer}";
        }
        catch
        {
            // Optional hint: last journal lines.
            var tail = TryJournalTail();
            TransportStatus = string.IsNullOrWhiteSpace(tail)
                ? "Server is not running. Click Save to start it."
                : $"Server is not running. {tail}";
        }
    }

    private static string? TryJournalTail()
    {
        try
        {
            // Reads the last six plain-message lines of the user unit's journal.
            using var p = Process.Start(new ProcessStartInfo
            {
                FileName = "journalctl",
                ArgumentList = { "--user", "-u", "vgamepad.service", "-n", "6", "--no-pager", "-o", "cat" },
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false
            });
            // Process.Start may return null here; that is treated as no hint.
            if (p == null)
            {
                return null;
            }

            // Output is read to the end before waiting, and the 2 s wait limits only the wait for
            // exit once output has ended.
            var stdout = p.StandardOutput.ReadToEnd();
            if (!p.WaitForExit(2000))
            {
                return null;
            }

            var lines = stdout.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            if (lines.Length == 0)
            {
                return null;
            }

            // Keeps at most the last two non-empty lines joined by a space: lines A, B, C give "B
            // C".
            return lines.Length == 1 ? lines[0] : lines[^2] + " " + lines[^1];
        }
        catch
        {
            return null;
        }
    }

    private static bool IsUnsetPassword(string? password) =>
        string.IsNullOrWhiteSpace(password) ||
        string.Equals(password, "NULL", StringComparison.OrdinalIgnoreCase);

    private static void TryRestartServer()
    {
        if (!OperatingSystem.IsLinux())
        {
            return;
        }

        try
        {
            var reload = new ProcessStartInfo { FileName = "systemctl", UseShellExecute = false };
            reload.ArgumentList.Add("--user");
            reload.ArgumentList.Add("daemon-reload");
            // daemon-reload first, so systemd picks up a unit file installed or changed since it
            // last loaded units.
            Process.Start(reload)?.WaitForExit(3000);

            var enable = new ProcessStartInfo { FileName = "systemctl", UseShellExecute = false };
            enable.ArgumentList.Add("--user");
            enable.ArgumentList.Add("enable");
            enable.ArgumentList.Add("--now");
            enable.ArgumentList.Add("vgamepad.service");
            // enable --now starts a stopped unit, and the restart below reapplies settings when
            // the unit was already running. Each wait is capped, and its result is not checked.
            Process.Start(enable)?.WaitForExit(8000);

            var restart = new ProcessStartInfo { FileName = "systemctl", UseShellExecute = false };
            restart.ArgumentList.Add("--user");
            restart.ArgumentList.Add("restart");
            restart.ArgumentList.Add("vgamepad.service");
            Process.Start(restart)?.WaitForExit(8000);
        }
        catch
        {
            // Server image may not be installed yet; user can still save settings.
        }
    }
}
