/*
 * Hosts the server as a console program: it logs process-wide errors, refuses to run beside a
 * second instance, loads settings with an optional --port override and picks uinput devices on
 * Linux or inert stubs elsewhere. It then starts the GamepadServer core and one transport:
 * Bluetooth LE when enabled and able to start within 12 seconds, otherwise Wi-Fi with mDNS
 * advertising. The main thread blocks on an event that Ctrl+C sets, then disposes the Bluetooth
 * host, the mDNS advertiser and finally the server. The stub classes stand in for virtual pads off
 * Linux.
 */
using System.Linq;
using VGamepad.Core.Abstractions;
using VGamepad.Core.Net;
using VGamepad.Core.Server;
using VGamepad.Core.Settings;
using VGamepad.LinuxInput;
using VGamepad.Server;
using VGamepad.Server.Bluetooth;

internal static class Program
{
    private static int Main(string[] args)
    {
        // Only logs; the runtime still ends the process after an unhandled exception.
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            Console.Error.WriteLine($"FATAL: {e.ExceptionObject}");
        TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            Console.Error.WriteLine($"TASK ERROR: {e.Exception}");
            // Marks faulted fire-and-forget tasks as handled once logged.
            e.SetObserved();
        };

        Console.WriteLine("VGamepad Server for Linux");
        Console.WriteLine($"Config: {AppSettings.ConfigPath}");

        // Exit code 1 while another instance holds the guard; this guard is released when Main
        // returns.
        using var instanceGuard = new SingleInstanceGuard();
        if (!instanceGuard.Acquired)
        {
            Console.Error.WriteLine("Another VGamepad Server is already running. Exiting.");
            return 1;
        }

        var settings = AppSettings.Load();
        // Example: "--port 5000" sets TcpPort to 5000; a missing or non-numeric value keeps the
        // loaded port, and only the first --port counts.
        if (args.Contains("--port") && args.Length > Array.IndexOf(args, "--port") + 1)
        {
            if (int.TryParse(args[Array.IndexOf(args, "--port") + 1], out var port))
                settings.TcpPort = port;
        }

        IVirtualGamepadFactory gamepadFactory;
        IInputInjector mouseKeyboard;
        INotifier notifier;

        if (OperatingSystem.IsLinux())
        {
            gamepadFactory = new UInputGamepadFactory();
            mouseKeyboard = new UInputMouseKeyboard();
            // Without the mouse/keyboard device, gamepads still work.
            if (!mouseKeyboard.Available)
            {
                Console.WriteLine("Warning: mouse/keyboard uinput unavailable; gamepad-only mode.");
                mouseKeyboard = new NullInputInjector();
            }
            notifier = new NotifySendNotifier();
        }
        else
        {
            Console.WriteLine("Warning: not running on Linux — using stubs (protocol only, no virtual devices).");
            gamepadFactory = new StubVirtualGamepadFactory();
            mouseKeyboard = new NullInputInjector();
            notifier = new ConsoleNotifier();
        }

        // Server log messages go straight to the console.
        var server = new GamepadServer(settings, gamepadFactory, mouseKeyboard, notifier, msg => Console.WriteLine(msg));
        var exit = new ManualResetEventSlim(false);

        try
        {
            // mdns is disposed at the end of the try block, before server.Dispose in finally.
            using var mdns = new MdnsAdvertiser();

            // The core starts before any transport so payloads have a handler; ActiveTransport
            // reads "starting" until a transport is up.
            server.StartCore();
            server.ActiveTransport = "starting";
            var useBluetooth = settings.UseBluetooth;
            BluetoothBleGattHost? bleHost = null;
            if (useBluetooth)
            {
                try
                {
                    if (!OperatingSystem.IsLinux())
                        throw new PlatformNotSupportedException("Bluetooth LE requires Linux BlueZ.");

                    bleHost = new BluetoothBleGattHost { Log = msg => Console.WriteLine(msg) };
                    bleHost.ClientReady += pipe =>
                    {
                        Console.WriteLine("Bluetooth LE client connected.");
                        notifier.Show("VGamepad", "Bluetooth client connected.", 4000);
                    };
                    bleHost.PayloadReceived += server.HandleTransportPayload;
                    // The password callback yields "NULL" when none is set; server.Password is
                    // later compared with the same text.
                    var startBle = bleHost.StartAsync(() => string.IsNullOrEmpty(settings.Password) ? "NULL" : settings.Password);
                    // Wait throws if startup faults and returns false after 12 s; both cases end
                    // in the catch and fall back to Wi-Fi.
                    if (!startBle.Wait(TimeSpan.FromSeconds(12)))
                        throw new TimeoutException("Bluetooth LE did not start within 12s (BlueZ).");
                    server.ActiveTransport = "bluetooth";
                    Console.WriteLine("Bluetooth LE advertising (service UUID in AD). Scan from the phone app.");
                    notifier.Show("VGamepad", "Bluetooth advertising. Scan and connect from the phone app.", 8000);
                    if (server.Password == "NULL")
                    {
                        notifier.Show("VGamepad", "Please open VGamepad Settings and set a password.", 10000);
                        // Opens settings on a background task after 1.2 s; any failure there is
                        // ignored.
                        _ = Task.Run(() =>
                        {
                            try
                            {
                                Thread.Sleep(1200);
                                FirstRun.TryOpenSettingsIfPasswordUnset(settings);
                            }
                            catch { }
                        });
                    }
                }
                catch (Exception ex)
                {
                    // Unwraps the AggregateException that Wait throws so the message names the
                    // underlying error.
                    var msg = ex is AggregateException ag ? ag.GetBaseException().Message : ex.Message;
                    Console.WriteLine($"Bluetooth start failed: {msg} — falling back to Wi‑Fi.");
                    notifier.Show("VGamepad", $"Bluetooth start failed: {msg} — falling back to Wi‑Fi.", 10000);
                    // Disposing the half-started host and clearing useBluetooth make the code
                    // below start Wi-Fi instead.
                    try { bleHost?.Dispose(); } catch { }
                    bleHost = null;
                    useBluetooth = false;
                }
            }

            // mDNS failure is reported but not fatal; server.Start runs either way, then the LAN
            // IPv4 is printed for manual entry.
            void StartWifiTransport()
            {
                try
                {
                    mdns.Start(settings.TcpPort);
                    Console.WriteLine("mDNS advertising _vgamepad._tcp");
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"mDNS failed (clients can still connect by IP): {ex.Message}");
                }
                server.Start();
                server.ActiveTransport = "wifi";
                Console.WriteLine("Press Ctrl+C to stop.");
                var lanIp = LanAddressHelper.GetPrimaryLanIpv4();
                if (lanIp != null)
                    Console.WriteLine($"Phone connect IP: {lanIp}:{settings.TcpPort}");
                else
                    Console.WriteLine("No LAN IP detected — phone must use this PC's Wi-Fi IPv4 manually.");
            }

            // With Bluetooth running, Wi-Fi is not started, so only one transport is active.
            if (!useBluetooth)
                StartWifiTransport();
            else
                Console.WriteLine("Press Ctrl+C to stop.");

            // Cancelling the Ctrl+C keeps the process alive so Main returns through the cleanup; a
            // Ctrl+C before this handler is added ends the process without it.
            Console.CancelKeyPress += (_, e) => { e.Cancel = true; exit.Set(); };
            exit.Wait();
            Console.WriteLine("Shutting down...");
            // bleHost is null unless Bluetooth started.
            try { bleHost?.Dispose(); } catch { }
            return 0;
        }
        finally
        {
            // Runs even when startup throws.
            server.Dispose();
        }
    }
}

/// <summary>Fallback when not on Linux.</summary>
internal sealed class StubVirtualGamepadFactory : IVirtualGamepadFactory
{
    public IVirtualGamepad Create(GamepadType type, string deviceName) => new StubVirtualGamepad(type, deviceName);
}

/// <summary>
/// Tracks Connected only; every input call does nothing.
/// </summary>
internal sealed class StubVirtualGamepad : IVirtualGamepad
{
    public StubVirtualGamepad(GamepadType type, string deviceName)
    {
        Type = type;
        DeviceName = deviceName;
    }

    public GamepadType Type { get; }
    public string DeviceName { get; }
    public bool Connected { get; private set; }
    /// <summary>
    /// Empty accessors: handlers are discarded and never raised.
    /// </summary>
    public event Action<byte, byte, byte[]>? FeedbackReceived { add { } remove { } }
    public void SetFfDebugLog(Action<string>? log) { }
    public string? TryPlayEvdevRumbleTest() => null;
    public void Connect() => Connected = true;
    public void Reset() { }
    public void SetButton(string name, bool pressed) { }
    public void SetDPad(string name, bool pressed) { }
    public void ClearDPad() { }
    public void SetLeftStick(short x, short y) { }
    public void SetRightStick(short x, short y) { }
    public void SetLeftStickByte(byte x, byte y) { }
    public void SetRightStickByte(byte x, byte y) { }
    public void SetLeftTrigger(byte value) { }
    public void SetRightTrigger(byte value) { }
    public void CenterSticks() { }
    public void Submit() { }
    public void Dispose() { }
}
