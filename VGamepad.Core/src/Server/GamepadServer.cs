/*
 * Runs a TCP server that accepts phone clients, creates a virtual Xbox 360 or DualShock 4 pad per
 * registered device name, and turns the text events each client sends into button, stick, trigger,
 * motion, keyboard and mouse input. Connections begin in AcceptCallback, which sends the password
 * and starts a receive loop. ReceiveCallback hands each chunk to HandleTransportPayload, which
 * either registers a device through StartOrSetupGamepad or splits the events for TriggerKey to
 * dispatch. Pads, pipes and Joy-Con slots live in dictionaries keyed by device name and guarded by
 * _sync, and rumble and LED feedback from a pad flows back to its phone through OnFeedback. Motion
 * is published through a loopback DSU server, while a loopback UDP control port and two 20 ms
 * timers drive test pulses and continuous mouse movement and scrolling.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Numerics;
using System.Text;
using VGamepad.Core.Abstractions;
using VGamepad.Core.Dsu;
using VGamepad.Core.Net;
using VGamepad.Core.Settings;

namespace VGamepad.Core.Server;

/// <summary>
/// Multi-controller TCP server + DSU motion + keyboard/mouse injection.
/// </summary>
public sealed partial class GamepadServer : IDisposable
{
    private readonly AppSettings _settings;
    private readonly IVirtualGamepadFactory _gamepadFactory;
    private readonly IInputInjector _input;
    private readonly INotifier _notifier;
    private readonly Action<string>? _log;

    private Socket? _serverSocket;
    private CancellationTokenSource? _cts;
    private UdpClient? _localControl;

    private UdpServer? _dsu;
    /// <summary>
    /// Keyed by device name; Multi is the stick scaling factor picked at registration from pad type
    /// and client mode. Entries survive a disconnect, so a reconnect with the same name and type
    /// reuses the pad.
    /// </summary>
    private readonly Dictionary<string, (IVirtualGamepad Pad, decimal Multi)> _pads = new();
    /// <summary>
    /// Maps a device name to the connection that currently owns it. It is a concurrent dictionary
    /// because ReceiveCallback removes entries without taking _sync. A pad with no entry here gets
    /// no feedback and is skipped by both tests.
    /// </summary>
    private readonly ConcurrentDictionary<string, ClientPipe> _devicePipes = new();
    /// <summary>
    /// Joy-Con motion slot per device name; PadId is copied from the Joycon when it is created.
    /// </summary>
    private readonly Dictionary<string, (Joycon Joy, int PadId)> _joycons = new();
    private readonly object _sync = new();
    /// <summary>
    /// Only incremented, in StartOrSetupGamepad, so each new registration, including a type switch,
    /// takes the next slot number.
    /// </summary>
    private int _joyConCounter;

    /// <summary>
    /// One flag shared by all devices; when true, sticks and d-pad also drive the mouse and WASD
    /// keys, and Submit stops pushing pad state.
    /// </summary>
    private bool _mouseOn;
    private short _prevLeftX;
    private short _prevLeftY;
    private short _prevRightX;
    private short _prevRightY;
    /// <summary>
    /// Divisor for mouse movement and scroll speed; MouseOn:n sets it to n + 1, so the default of 3
    /// matches MouseOn:2.
    /// </summary>
    private short _sensitivity = 3;
    /// <summary>
    /// Time a hard stick push turned the stick click on; null means no force press is held on that
    /// side.
    /// </summary>
    private DateTime? _lastForceLeft;
    private DateTime? _lastForceRight;
    /// <summary>
    /// Raw text of the last JoystickControl event, which the 20 ms timer replays so the cursor
    /// keeps moving while the stick is held off center.
    /// </summary>
    private string _lastJoyKey = "";
    private string _lastJoy2Key = "";
    /// <summary>
    /// MinValue means no mouse movement has been posted yet, which keeps the timers idle.
    /// </summary>
    private DateTime _lastJoyPosted = DateTime.MinValue;
    private DateTime _lastJoy2Posted = DateTime.MinValue;
    private bool _mouseLeftDown;
    private bool _mouseRightDown;
    private Timer? _mouseTimer;
    private Timer? _scrollTimer;
    /// <summary>
    /// Stick radius above which a stationary stick counts as a force press of the stick click.
    /// </summary>
    private const double PressReleased = 0.17;
    private const int ReceiveBufferSize = 4096;
    /// <summary>
    /// Added to the client's multiplier on the Xbox stick path only.
    /// </summary>
    private const decimal AngleBias = 40m;
    /// <summary>
    /// Minimum absolute right-stick value on an axis before that axis scrolls.
    /// </summary>
    private const int DpadThreshold = 40;

    /// <summary>
    /// Last rumble and LED values sent per device, used so only changes go out; guarded by
    /// _feedbackSync rather than _sync.
    /// </summary>
    private readonly Dictionary<string, FeedbackState> _feedback = new();
    private readonly object _feedbackSync = new();

    private sealed class FeedbackState
    {
        public byte Large;
        public byte Small;
        /// <summary>
        /// Starts empty, but OnFeedback replaces it on first use with a per-type default.
        /// </summary>
        public byte[] Led = Array.Empty<byte>();
    }

    public GamepadServer(
        AppSettings settings,
        IVirtualGamepadFactory gamepadFactory,
        IInputInjector input,
        INotifier notifier,
        Action<string>? log = null)
    {
        _settings = settings;
        _gamepadFactory = gamepadFactory;
        _input = input;
        _notifier = notifier;
        _log = log;
    }

    public int Port => _settings.TcpPort;
    public string ActiveTransport { get; set; } = "wifi";

    /// <summary>
    /// An unset password is reported as the literal text NULL; clients receive this text on
    /// connect, and Start checks for it to prompt for settings.
    /// </summary>
    public string Password => string.IsNullOrEmpty(_settings.Password) ? "NULL" : _settings.Password;

    public void Start()
    {
        StartCore();
        StartTcpListener();
        _log?.Invoke($"VGamepad server listening on TCP {_settings.TcpPort}");

        // With no password set, a notice is shown and a background task waits briefly and then
        // tries to open the settings; any failure there is ignored.
        if (Password == "NULL")
        {
            _notifier.Show(
                "VGamepad",
                "Please open VGamepad Settings and set a password.",
                10_000);
            _ = Task.Run(() =>
            {
                try
                {
                    Thread.Sleep(1200);
                    FirstRun.TryOpenSettingsIfPasswordUnset(_settings);
                }
                catch { }
            });
        }
        else
        {
            _notifier.Show("VGamepad", $"Server ready on port {_settings.TcpPort}", 5000);
        }
    }

    /// <summary>TCP + DSU without disk/WiFi UI — used by USB/ADB embed.</summary>
    public void StartCore()
    {
        // _cts doubles as the started flag, so a second call does nothing; Dispose cancels it but
        // does not clear it.
        if (_cts != null)
            return;

        _cts = new CancellationTokenSource();
        // Both timers tick every 20 ms from the start, but they only act once mouse mode is on and
        // a matching stick event has been seen.
        _mouseTimer = new Timer(_ => CheckMouseMove(), null, TimeSpan.Zero, TimeSpan.FromMilliseconds(20));
        _scrollTimer = new Timer(_ => CheckScrollMove(), null, TimeSpan.Zero, TimeSpan.FromMilliseconds(20));
        // A failure here is logged and the server carries on without local control; a DSU failure
        // leaves _dsu null and only disables motion.
        StartLocalControl();
        EnsureDsu();
    }

    private void StartTcpListener()
    {
        _serverSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
        // ReuseAddress lets the port be bound again while an earlier socket on it is still
        // closing.
        _serverSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
        _serverSocket.Bind(new IPEndPoint(IPAddress.Any, _settings.TcpPort));
        _serverSocket.Listen(backlog: 16);
        // Accepts are chained: each AcceptCallback begins the next accept before handling its own
        // client.
        _serverSocket.BeginAccept(AcceptCallback, null);
    }

    public void Dispose()
    {
        // Cancelling stops LocalControlCallback from acting on further datagrams; the sockets are
        // then closed, and the ObjectDisposedException this raises in pending callbacks is caught
        // there.
        _cts?.Cancel();
        _mouseTimer?.Dispose();
        _scrollTimer?.Dispose();
        try { _localControl?.Close(); } catch { }
        _localControl = null;
        try { _serverSocket?.Close(); } catch { }
        _dsu?.Stop();
        // Pads are disposed under _sync so no registration can interleave; pipes and Joy-Con
        // entries are simply dropped.
        lock (_sync)
        {
            foreach (var p in _pads.Values)
                p.Pad.Dispose();
            _pads.Clear();
            _devicePipes.Clear();
            _joycons.Clear();
        }
        _input.Dispose();
    }

    private void StartLocalControl()
    {
        try
        {
            // Bound to the loopback address only, so the port cannot be reached from other
            // machines.
            _localControl = new UdpClient(new IPEndPoint(IPAddress.Loopback, LocalControl.Port));
            _localControl.BeginReceive(LocalControlCallback, null);
            _log?.Invoke($"Local control UDP on 127.0.0.1:{LocalControl.Port}");
        }
        catch (Exception ex)
        {
            _log?.Invoke("Local control UDP failed: " + ex.Message);
            try { _localControl?.Close(); } catch { }
            _localControl = null;
        }
    }

    private void LocalControlCallback(IAsyncResult ar)
    {
        try
        {
            if (_localControl == null || _cts?.IsCancellationRequested == true)
                return;

            IPEndPoint remote = new(IPAddress.Any, 0);
            byte[] data = _localControl.EndReceive(ar, ref remote);
            // Re-armed before the command is handled so a slow command never delays the next
            // datagram; the tests also run on the thread pool for this reason.
            _localControl.BeginReceive(LocalControlCallback, null);

            // Datagrams from any non-loopback address are dropped.
            if (remote == null || !IPAddress.IsLoopback(remote.Address))
                return;

            // Commands match case-insensitively after trimming whitespace; unknown text is ignored
            // without a reply.
            string cmd = Encoding.ASCII.GetString(data).Trim();
            if (string.Equals(cmd, LocalControl.ShockTestCommand, StringComparison.OrdinalIgnoreCase))
                Task.Run(RunShockTestPulse);
            else if (string.Equals(cmd, LocalControl.ShockTestUinputCommand, StringComparison.OrdinalIgnoreCase))
                Task.Run(RunUinputFfTest);
            else if (string.Equals(cmd, LocalControl.StatusCommand, StringComparison.OrdinalIgnoreCase))
            {
                // The status reply is the ActiveTransport text, "wifi" unless set, sent back to
                // the sender.
                byte[] status = Encoding.ASCII.GetBytes(ActiveTransport);
                try { _localControl.Send(status, status.Length, remote); } catch { }
            }
        }
        catch (ObjectDisposedException) { }
        catch (Exception ex)
        {
            _log?.Invoke("Local control error: " + ex.Message);
            // After an unexpected error no receive may be pending, so the loop is re-armed here.
            try { _localControl?.BeginReceive(LocalControlCallback, null); } catch { }
        }
    }

    /// <summary>Drive each connected virtual controller rumble like a heavy then light game cue.</summary>
    public void RunShockTestPulse()
    {
        // Targets are copied under _sync and the lock is released before sleeping, so registration
        // and input are not blocked during the sequence.
        List<(string Name, GamepadType Type)> targets;
        lock (_sync)
        {
            targets = _pads.Where(kv => _devicePipes.ContainsKey(kv.Key))
                .Select(kv => (kv.Key, kv.Value.Pad.Type))
                .ToList();
        }

        if (targets.Count == 0)
        {
            _log?.Invoke("Shock test: no phone connected");
            _notifier.Show("VGamepad", "Shock test: connect the phone app first", 5000);
            return;
        }

        _log?.Invoke($"Shock test: pulsing {targets.Count} device(s) — heavy, light, medium");
        // Each step goes through OnFeedback, which sends only what changed: heavy sends
        // Shock:largeSmall:255, the stop after it Shock:largeSmall:0, light Shock:small:255, its
        // stop Shock:small:0, and medium changes both and sends Shock:largeSmall:200.
        var steps = new[]
        {
            ("heavy", (byte)255, (byte)0),
            ("stop", (byte)0, (byte)0),
            ("light", (byte)0, (byte)255),
            ("stop", (byte)0, (byte)0),
            ("medium", (byte)200, (byte)120),
            ("stop", (byte)0, (byte)0),
        };

        foreach (var (_, large, small) in steps)
        {
            foreach (var (name, type) in targets)
                OnFeedback(name, large, small, Array.Empty<byte>(), type);

            // Active steps last 500 ms and stops 250 ms, three of each, so one run takes 2250 ms
            // plus send time.
            Thread.Sleep(large == 0 && small == 0 ? 250 : 500);
        }
    }

    /// <summary>Kernel force-feedback test on the virtual pad itself (bypasses phone OS haptics).</summary>
    public void RunUinputFfTest()
    {
        List<(string Name, IVirtualGamepad Pad)> targets;
        lock (_sync)
        {
            targets = _pads.Where(kv => _devicePipes.ContainsKey(kv.Key))
                .Select(kv => (kv.Key, kv.Value.Pad))
                .ToList();
        }

        if (targets.Count == 0)
        {
            _log?.Invoke("uinput FF test: no phone connected");
            _notifier.Show("VGamepad", "uinput FF test: connect the phone app first", 5000);
            return;
        }

        foreach (var (name, pad) in targets)
        {
            // A null result means the pad has no evdev rumble test; any other text is logged and
            // shown, and counts as played only if it starts with Played FF_RUMBLE.
            string? result = pad.TryPlayEvdevRumbleTest();
            if (result == null)
            {
                _log?.Invoke($"[{name}] uinput FF test: not supported on this pad type");
                continue;
            }

            _log?.Invoke($"[{name}] uinput FF test: {result}");
            bool ok = result.StartsWith("Played FF_RUMBLE", StringComparison.OrdinalIgnoreCase);
            _notifier.Show("VGamepad", $"uinput FF {(ok ? "played" : "failed")} — {result}", 20_000);
        }
    }

    private void AcceptCallback(IAsyncResult ar)
    {
        try
        {
            if (_serverSocket == null)
                return;

            var client = _serverSocket.EndAccept(ar);
            _serverSocket.BeginAccept(AcceptCallback, null); // keep listening for the next reconnect

            // NoDelay sends small event replies at once instead of batching them.
            client.NoDelay = true;
            var pipe = new ClientPipe(client);
            byte[] pwd = Encoding.ASCII.GetBytes(Password);
            // The password is the first message on every new connection, sent before anything is
            // read from the client.
            pipe.Send(pwd);

            var state = new ClientState(client, pipe);
            // One ClientState per connection carries the socket, its pipe and a 4096-byte buffer
            // through the receive loop.
            client.BeginReceive(state.Buffer, 0, state.Buffer.Length, SocketFlags.None, ReceiveCallback, state);
            _log?.Invoke($"Client connected: {client.RemoteEndPoint}");
        }
        catch (ObjectDisposedException) { }
        catch (Exception ex)
        {
            _log?.Invoke("Accept error: " + ex.Message);
        }
    }

    /// <summary>
    /// Per-connection receive state passed as AsyncState, so ReceiveCallback can re-arm the same
    /// buffer and knows which pipe to unbind on close.
    /// </summary>
    private sealed class ClientState
    {
        public Socket Client { get; }
        public ClientPipe Pipe { get; }
        public byte[] Buffer { get; } = new byte[ReceiveBufferSize];

        public ClientState(Socket client, ClientPipe pipe)
        {
            Client = client;
            Pipe = pipe;
        }
    }

    /// <summary>Process one protocol payload from USB (CRC already stripped) or tests.</summary>
    public void HandleTransportPayload(string key, ClientPipe pipe)
    {
        // Non-empty payloads that are not registrations are input; events may be joined with '~'
        // and each is dispatched on its own, so a failing event does not stop the rest, e.g.
        // Pixel@pressed:A~Pixel@released:B gives two TriggerKey calls.
        if (!key.StartsWith("id=") && !string.IsNullOrWhiteSpace(key))
        {
            foreach (var single in key.Split('~', StringSplitOptions.RemoveEmptyEntries))
            {
                try { TriggerKey(single); }
                catch (Exception ex) { _log?.Invoke("Input error: " + ex.Message); }
            }
            return;
        }

        // Payloads that are empty or only whitespace end here.
        if (!key.StartsWith("id="))
            return;

        try
        {
            // An unrecognised kind is only logged; the client gets no registered reply.
            var gamepadType = ResolveGamepadType(key);
            _log?.Invoke($"Register \"{key}\" -> {gamepadType?.ToString() ?? "unrecognised, ignored"}");
            if (gamepadType != null)
                StartOrSetupGamepad(pipe, key, gamepadType.Value);
        }
        catch (Exception ex)
        {
            _log?.Invoke("Register error: " + ex.Message);
            _notifier.Show("VGamepad", "Could not create controller: " + ex.Message, 5000);
        }
    }

    private void ReceiveCallback(IAsyncResult ar)
    {
        var state = (ClientState)ar.AsyncState!;
        try
        {
            int read;
            try { read = state.Client.EndReceive(ar); }
            catch { read = 0; }

            // A zero-byte read or a failed EndReceive ends the connection: the socket is closed
            // and every device name bound to this pipe is unbound, but the pads stay in _pads for
            // a later reconnect.
            if (read <= 0)
            {
                state.Client.Close();
                foreach (var kv in _devicePipes.Where(p => p.Value == state.Pipe))
                    _devicePipes.TryRemove(kv);
                return;
            }

            // Each receive is decoded as ASCII and handled as one whole payload; trailing NUL
            // padding is removed.
            string raw = Encoding.ASCII.GetString(state.Buffer, 0, read);
            var key = raw.TrimEnd('\0');
            HandleTransportPayload(key, state.Pipe);

            // The next receive starts only after this payload is handled, so one connection's
            // payloads are processed in order.
            try { state.Client.BeginReceive(state.Buffer, 0, state.Buffer.Length, SocketFlags.None, ReceiveCallback, state); }
            catch { }
        }
        catch (Exception ex)
        {
            _log?.Invoke("Receive error: " + ex.Message);
        }
    }

    private static GamepadType? ResolveGamepadType(string rawKey)
    {
        // The text after the first '=' is split on ','; the second field is tested first, then the
        // whole key, with xbox checked before ps. For example id=Pixel,ps4,android gives
        // DualShock4, and id=Pixel with no kind gives null; the fallback search also matches the
        // device name itself.
        var gamepadKey = rawKey.Contains('=') ? rawKey.Split('=', 2)[1] : rawKey;
        var parts = gamepadKey.Split(',');
        if (parts.Length > 1)
        {
            var kind = parts[1].Trim();
            if (kind.Contains("xbox", StringComparison.OrdinalIgnoreCase))
                return GamepadType.Xbox360;
            if (kind.Contains("ps", StringComparison.OrdinalIgnoreCase))
                return GamepadType.DualShock4;
        }

        if (gamepadKey.Contains("xbox", StringComparison.OrdinalIgnoreCase))
            return GamepadType.Xbox360;
        if (gamepadKey.Contains("ps", StringComparison.OrdinalIgnoreCase))
            return GamepadType.DualShock4;

        return null;
    }

    private void StartOrSetupGamepad(ClientPipe pipe, string rawKey, GamepadType type)
    {
        var gamepadKey = rawKey.Contains('=') ? rawKey.Split('=', 2)[1] : rawKey;
        var parts = gamepadKey.Split(',');
        // The first field is the device name and the key for every dictionary; an empty one is
        // refused without a reply.
        var deviceName = parts[0];
        if (string.IsNullOrWhiteSpace(deviceName))
        {
            _log?.Invoke("Registration rejected: empty device name");
            return;
        }

        // The last field is the client mode; with only one field it is the device name. Xbox gets
        // 5 for ios and 12 otherwise, DualShock 4 gets 40 for ios and 8 otherwise; Xbox stick
        // values are multiplied by this and DualShock values divided by it.
        var mode = parts.LastOrDefault() ?? "";
        decimal multi = type == GamepadType.Xbox360
            ? (mode == "ios" ? 5m : 12m)
            : (mode == "ios" ? 40m : 8m);

        // The whole setup runs under _sync, so TriggerKey never finds a pad that is only half set
        // up.
        lock (_sync)
        {
            // Same name and same type is a reconnect: only the pipe is rebound and the client
            // acknowledged again, keeping pad state and Joy-Con slot. A different type removes the
            // old pad, its feedback state and its DSU slot, then goes on to create a new pad.
            if (_pads.TryGetValue(deviceName, out var existing))
            {
                if (existing.Pad.Type != type)
                {
                    _log?.Invoke($"[{deviceName}] switching {existing.Pad.Type} -> {type}, destroying old pad");
                    existing.Pad.Dispose();
                    _pads.Remove(deviceName);
                    _feedback.Remove(deviceName);
                    if (_joycons.Remove(deviceName, out var oldJoy))
                        _dsu?.RemoveJoyCon(oldJoy.Joy);
                }
                else
                {
                    _devicePipes[deviceName] = pipe;
                    SendRegistered(pipe, deviceName);
                    return;
                }
            }

            IVirtualGamepad pad;
            try
            {
                // If creation throws, nothing has been stored yet, so the device simply stays
                // unregistered.
                pad = _gamepadFactory.Create(type, deviceName);
            }
            catch (Exception ex)
            {
                _log?.Invoke("Virtual pad create failed: " + ex.Message);
                _notifier.Show("VGamepad", "Could not create controller: " + ex.Message, 5000);
                return;
            }

            pad.SetFfDebugLog(msg => _log?.Invoke($"[{deviceName}] {msg}"));
            // The handler captures deviceName and type; feedback for a device whose pipe has been
            // unbound is dropped inside OnFeedback.
            pad.FeedbackReceived += (large, small, led) =>
            {
                if (large > 0 || small > 0)
                    _log?.Invoke($"[{deviceName}] FF→phone Shock large={large} small={small}");
                OnFeedback(deviceName, large, small, led, type);
            };

            try
            {
                // A Connect failure disposes the pad and returns before anything is stored or
                // acknowledged.
                pad.Connect();
            }
            catch (Exception ex)
            {
                _log?.Invoke("Failed to create virtual pad: " + ex.Message);
                _notifier.Show("VGamepad", "uinput error: " + ex.Message + ". Check /dev/uinput permissions.", 5000);
                pad.Dispose();
                return;
            }
            _pads[deviceName] = (pad, multi);
            _devicePipes[deviceName] = pipe;

            // A DSU slot failure is only logged; the pad keeps working, and Joy-Con events for it
            // are ignored because it has no slot.
            try
            {
                EnsureDsu();
                if (_dsu == null)
                    throw new InvalidOperationException($"DSU not listening on port {_settings.DsuPort}");

                var joy = new Joycon(_joyConCounter++);
                _joycons[deviceName] = (joy, joy.PadId);
                _dsu.AddJoyCons(joy);
                _log?.Invoke($"[{deviceName}] Cemuhook pad slot {joy.PadId} ready (DSU pads={_dsu.ControllerCount})");
            }
            catch (Exception ex)
            {
                _log?.Invoke("DSU setup warning: " + ex.Message);
            }

            // Reset before the acknowledgement, so the pad starts with nothing pressed.
            pad.Reset();
            SendRegistered(pipe, deviceName);
            _log?.Invoke($"Registered {deviceName} as {type} (multi={multi})");
            _notifier.Show("VGamepad", $"{deviceName} connected ({type})", 5000);
        }
    }

    private void EnsureDsu()
    {
        // A listening server is reused; otherwise any old one is stopped and a new one bound on
        // loopback at the configured port.
        if (_dsu?.IsListening == true)
            return;

        _dsu?.Stop();
        _dsu = new UdpServer();
        if (_dsu.Start(IPAddress.Loopback, _settings.DsuPort))
        {
            _log?.Invoke($"DSU motion server on 127.0.0.1:{_settings.DsuPort} (CemuhookUDP)");
            return;
        }

        _log?.Invoke($"DSU motion server FAILED to bind 127.0.0.1:{_settings.DsuPort} — is another Cemuhook/DSU app using that port?");
        _notifier.Show(
            "VGamepad",
            $"Motion UDP port {_settings.DsuPort} busy — Joy-Con/Cemuhook will not work",
            5000);
        // Left null on bind failure, which makes Joy-Con events do nothing and makes registration
        // skip the motion slot.
        _dsu = null;
    }

    private static void SendRegistered(ClientPipe pipe, string deviceName) =>
        pipe.Send(Encoding.ASCII.GetBytes("registered:" + deviceName));

    private void OnFeedback(string deviceName, byte large, byte small, byte[] led, GamepadType type)
    {
        // Without a bound pipe, feedback is dropped before the stored state changes, so the next
        // connected feedback is compared with what was last actually sent.
        if (!_devicePipes.TryGetValue(deviceName, out var pipe))
            return;

        string? msg = null;
        lock (_feedbackSync)
        {
            // A device's first feedback is compared with zero rumble and a default LED: one byte
            // of 1 for Xbox, three zero bytes for DualShock 4.
            if (!_feedback.TryGetValue(deviceName, out var last))
            {
                last = new FeedbackState
                {
                    Led = type == GamepadType.Xbox360 ? new byte[] { 1 } : new byte[3],
                };
                _feedback[deviceName] = last;
            }

            bool largeChanged = large != last.Large;
            bool smallChanged = small != last.Small;

            // A change in large sends largeSmall carrying only the large value, whether or not
            // small also changed; a change in small alone sends small, e.g. from 0/0 to 200/120
            // the message is Shock:largeSmall:200:name.
            if (largeChanged && !smallChanged)
                msg = $"Shock:largeSmall:{large}:{deviceName}";
            else if (smallChanged && !largeChanged)
                msg = $"Shock:small:{small}:{deviceName}";
            else if (smallChanged && largeChanged)
                msg = $"Shock:largeSmall:{large}:{deviceName}";
            else if (led.Length > 0 && !last.Led.AsSpan().SequenceEqual(led))
            {
                msg = type == GamepadType.Xbox360
                    ? $"Shock:led:{led[0]}:{deviceName}"
                    : led.Length >= 3 ? $"Shock:led:{led[0]}:{led[1]}:{led[2]}:{deviceName}" : null;
            }

            // Stored values are updated whether or not a message goes out; an empty LED keeps the
            // stored one.
            last.Large = large;
            last.Small = small;
            if (led.Length > 0)
                last.Led = led;
        }

        // Sending happens outside the lock so a slow socket does not hold up feedback for other
        // devices.
        if (msg != null)
            pipe.Send(Encoding.ASCII.GetBytes(msg));
    }

    private void TriggerKey(string key)
    {
        // Events look like name@...@event: the first '@' field is the device name and the last is
        // the event; text without '@' or with an unknown name is ignored.
        var parts = key.Split('@');
        if (parts.Length < 2)
            return;

        var deviceName = parts[0];
        IVirtualGamepad pad;
        decimal distMulti;
        Joycon? joy = null;

        lock (_sync)
        {
            if (!_pads.TryGetValue(deviceName, out var entry))
                return;
            pad = entry.Pad;
            distMulti = entry.Multi;
            // When the device has no Joy-Con slot, j is the default tuple, so joy stays null and
            // the Joy-Con cases skip.
            _joycons.TryGetValue(deviceName, out var j);
            joy = j.Joy;
        }

        var source = parts[^1];
        // The two release-all events skip MouseOnOff; a mouse toggle comes back as an empty
        // string, which falls through to the length check below and does nothing further.
        var eventPart = source is "released:allXYBA" or "released:all"
            ? source
            : MouseOnOff(source);

        // Dispatch order matters: a comma means a stick, trigger or motion event, then body
        // events, then action:name buttons, where only an action of exactly pressed counts as a
        // press.
        if (eventPart.Contains(','))
        {
            HandleAxis(pad, eventPart, distMulti, joy);
            return;
        }

        if (eventPart.Contains("body", StringComparison.Ordinal))
        {
            HandleBody(pad, eventPart);
            return;
        }

        var buttonParts = eventPart.Split(':');
        if (buttonParts.Length < 2)
            return;

        var action = buttonParts[0];
        var name = buttonParts[^1];
        bool pressed = action == "pressed";
        HandleButton(pad, name, pressed);
    }

    private string MouseOnOff(string key)
    {
        // MouseOn:2 sets the sensitivity to 3; a missing or invalid number leaves the earlier
        // sensitivity in place.
        if (key.StartsWith("MouseOn", StringComparison.Ordinal))
        {
            _mouseOn = true;
            try
            {
                _sensitivity = (short)(Convert.ToInt16(key.Split(':')[1]) + 1);
            }
            catch { }
            return "";
        }

        if (key == "MouseOff")
        {
            _mouseOn = false;
            return "";
        }

        return key;
    }

    private void HandleButton(IVirtualGamepad pad, string name, bool pressed)
    {
        // Names not listed here are ignored.
        switch (name)
        {
            case "A": case "B": case "X": case "Y":
            case "LB": case "RB": case "LC": case "RC": case "LT": case "RT":
            case "Menu": case "View": case "Guide": case "Touchpad":
                pad.SetButton(name, pressed);
                Submit(pad);
                break;

            case "NU": case "ND": case "NL": case "NR":
            case "NUL": case "NUR": case "NDL": case "NDR":
                // In mouse mode the d-pad also presses WASD keys; the pad is still updated, but
                // Submit will not push it while mouse mode is on.
                if (_mouseOn)
                    HandleWasd(name, pressed);
                pad.SetDPad(name, pressed);
                // Releasing any direction clears the whole d-pad, not just that direction.
                if (!pressed)
                    pad.ClearDPad();
                Submit(pad);
                break;

            // Rec taps the configured chord once on press; its release event does nothing.
            case "Rec":
                if (pressed)
                    TriggerHotkey(_settings.RecKey);
                break;

            // Talk holds the configured chord for as long as the button is held.
            case "Talk":
                _input.KeyChord(_settings.TalkKey, pressed);
                break;

            // The center buttons act as stick clicks and, in mouse mode, also as mouse buttons.
            case "LeftCenter":
                pad.SetButton("LC", pressed);
                Submit(pad);
                TriggerLeftClick(pressed);
                break;

            case "RightCenter":
                pad.SetButton("RC", pressed);
                Submit(pad);
                TriggerRightClick(pressed);
                break;

            // all releases the d-pad and, in mouse mode, all four WASD keys; other buttons stay as
            // they are.
            case "all":
                if (_mouseOn)
                    ReleaseWasd();
                pad.ClearDPad();
                Submit(pad);
                break;

            case "allall":
                pad.Reset();
                break;

            // allXYBA releases the four face buttons whatever the action was.
            case "allXYBA":
                pad.SetButton("A", false);
                pad.SetButton("B", false);
                pad.SetButton("X", false);
                pad.SetButton("Y", false);
                Submit(pad);
                break;

            // Each ordering of three face letters drives one face button: A, B and Y drive A; A, B
            // and X drive B; A, X and Y drive X; B, X and Y drive Y.
            case "ABY": case "AYB": case "BAY": case "BYA": case "YAB": case "YBA":
                pad.SetButton("A", pressed);
                Submit(pad);
                break;
            case "ABX": case "AXB": case "BAX": case "BXA": case "XAB": case "XBA":
                pad.SetButton("B", pressed);
                Submit(pad);
                break;
            case "AXY": case "AYX": case "XAY": case "XYA": case "YAX": case "YXA":
                pad.SetButton("X", pressed);
                Submit(pad);
                break;
            case "BXY": case "BYX": case "XBY": case "XYB": case "YBX": case "YXB":
                pad.SetButton("Y", pressed);
                Submit(pad);
                break;
        }
    }

    private void HandleAxis(IVirtualGamepad pad, string key, decimal distMulti, Joycon? joy)
    {
        try
        {
            // Stick events carry x, y, multiplier, angle and radius; any parse or index error is
            // swallowed and clears _lastJoyKey, which stops the timer from replaying the left
            // stick.
            var parts = key.Split(',');
            switch (parts[0])
            {
                case "JoystickControl":
                {
                    short xVal = short.Parse(parts[1]);
                    short yVal = short.Parse(parts[2]);
                    decimal multip = decimal.Parse(parts[3]);
                    double angle = double.Parse(parts[4]);
                    double radius = double.Parse(parts[5]);
                    _lastJoyKey = key;

                    if (pad.Type == GamepadType.Xbox360)
                    {
                        // Xbox value is x times Multi times (multiplier + 40 + sin angle), clamped
                        // to short: x 10, Multi 12, multiplier 1, angle 0 gives 4920, while x 100
                        // gives 49200, clamped to 32767.
                        var x = ScaleShort(xVal * distMulti * (multip + AngleBias + (decimal)Math.Sin(angle)));
                        var y = ScaleShort(yVal * distMulti * (multip + AngleBias + (decimal)Math.Sin(angle)));
                        pad.SetLeftStick(x, y);
                    }
                    else
                    {
                        // DualShock value is x divided by Multi times (multiplier + cos angle),
                        // with Y negated: x 100, y 100, Multi 8, multiplier 1, angle 0 give 25 and
                        // -25, which ScaleByte maps to 154 and 104.
                        var sx = ScaleByte(xVal / distMulti * (multip + (decimal)Math.Cos(angle)));
                        var sy = ScaleByte(yVal / -distMulti * (multip + (decimal)Math.Cos(angle)));
                        if (sx == null || sy == null)
                            break;
                        pad.SetLeftStickByte(sx.Value, sy.Value);
                    }
                    Submit(pad);

                    _prevLeftX = xVal;
                    _prevLeftY = yVal;

                    // moving is true only when x is non-zero and the radius is exactly 0; the
                    // force press toggles only on a change of state.
                    HandleForcePress(pad, radius, left: true, moving: xVal != 0 && radius == 0, distMulti);
                    // Mouse movement only happens in mouse mode; the raw stick values are used,
                    // not the scaled ones.
                    HandleMouseMove(xVal, yVal);
                    break;
                }

                case "JoystickControl2":
                {
                    short xVal = short.Parse(parts[1]);
                    short yVal = short.Parse(parts[2]);
                    decimal multip = decimal.Parse(parts[3]);
                    double angle = double.Parse(parts[4]);
                    double radius = double.Parse(parts[5]);
                    _lastJoy2Key = key;

                    if (pad.Type == GamepadType.Xbox360)
                    {
                        var x = ScaleShort(xVal * distMulti * (multip + AngleBias + (decimal)Math.Sin(angle)));
                        var y = ScaleShort(yVal * distMulti * (multip + AngleBias + (decimal)Math.Sin(angle)));
                        pad.SetRightStick(x, y);
                    }
                    else
                    {
                        var sx = ScaleByte(xVal / distMulti * (multip + (decimal)Math.Cos(angle)));
                        var sy = ScaleByte(yVal / -distMulti * (multip + (decimal)Math.Cos(angle)));
                        if (sx == null || sy == null)
                            break;
                        pad.SetRightStickByte(sx.Value, sy.Value);
                    }
                    Submit(pad);

                    _prevRightX = xVal;
                    _prevRightY = yVal;

                    HandleForcePress(pad, radius, left: false, moving: xVal != 0 && radius == 0, distMulti);
                    // The right stick drives scrolling instead of the cursor in mouse mode.
                    HandleMouseScroll(xVal, yVal);
                    break;
                }

                case "PressureControl":
                {
                    // Pressure is divided by 1.6029 and truncated, e.g. 200 gives 124;
                    // PressureControl drives the right trigger and PressureControl2 the left.
                    byte push = (byte)(double.Parse(parts[1]) / 1.6029);
                    pad.SetRightTrigger(push);
                    Submit(pad);
                    break;
                }

                case "PressureControl2":
                {
                    byte push = (byte)(double.Parse(parts[1]) / 1.6029);
                    pad.SetLeftTrigger(push);
                    Submit(pad);
                    break;
                }

                case "JoyCon":
                {
                    if (joy == null || _dsu == null)
                        break;
                    // Each motion report bumps the packet counter and advances the timestamp by a
                    // fixed step before the DSU server receives it.
                    joy.PacketCounter++;
                    joy.Timestamp += 5000U;
                    joy.SetAccel(new Vector3(
                        float.Parse(parts[1]),
                        float.Parse(parts[2]),
                        float.Parse(parts[3])));
                    _dsu.NewReportIncoming(joy);
                    break;
                }

                case "JoyConGyro":
                {
                    if (joy == null || _dsu == null)
                        break;
                    joy.PacketCounter++;
                    joy.Timestamp += 5000U;
                    // The second gyro axis is sign-flipped, unlike the accelerometer path.
                    joy.SetGyro(new Vector3(
                        float.Parse(parts[1]),
                        -float.Parse(parts[2]),
                        float.Parse(parts[3])));
                    _dsu.NewReportIncoming(joy);
                    break;
                }

                case "JoyConNoGyro":
                {
                    if (joy == null || _dsu == null)
                        break;
                    joy.PacketCounter++;
                    // Accelerometer-only reports advance the timestamp by 750000 instead of 5000.
                    joy.Timestamp += 750000U;
                    joy.SetAccel(new Vector3(
                        float.Parse(parts[1]),
                        float.Parse(parts[2]),
                        float.Parse(parts[3])));
                    _dsu.NewReportIncoming(joy);
                    break;
                }
            }
        }
        catch { _lastJoyKey = ""; }
    }

    private void HandleForcePress(IVirtualGamepad pad, double radius, bool left, bool moving, decimal distMulti)
    {
        // A stationary stick pushed past radius 0.17 presses the click once and records the time;
        // further pushes return early, and a small radius or movement releases it. For example
        // radius 0.5 with moving false presses LC, and a later radius 0.1 releases it.
        var held = left ? _lastForceLeft : _lastForceRight;
        if (radius > PressReleased && !moving)
        {
            if (held != null)
                return;
            held = DateTime.Now;
        }
        else
        {
            if (held == null)
                return;
            held = null;
        }

        pad.SetButton(left ? "LC" : "RC", held != null);
        if (left)
            _lastForceLeft = held;
        else
            _lastForceRight = held;
        // Submit runs only when the click actually changes.
        Submit(pad);
    }

    private void HandleBody(IVirtualGamepad pad, string key)
    {
        // The pose is the last ':' field, e.g. body:jump gives jump; it is broadcast before the
        // mapping is looked up, so unmapped poses are still announced.
        string poseOrAction = key.Contains(':') ? key.Split(':')[^1] : key;

        BroadcastBodyPose(poseOrAction);

        var action = BodyTrackerConfig.ResolveAction(_settings.BodyTracker, poseOrAction);

        if (string.IsNullOrEmpty(action))
            return;

        // An action starting with '!' lists buttons to release, e.g. !A!LB releases A and LB
        // without a reset.
        if (action.StartsWith('!'))
        {
            foreach (var releaseName in action.Split('!', StringSplitOptions.RemoveEmptyEntries))
                ApplyBodyButton(pad, releaseName, pressed: false);
            Submit(pad);
            return;
        }

        // Otherwise the pad is reset first, so each mapped pose holds exactly one input.
        pad.Reset();
        ApplyBodyButton(pad, action, pressed: true);
        Submit(pad);
    }

    private static void ApplyBodyButton(IVirtualGamepad pad, string name, bool pressed)
    {
        // Unknown names are ignored; releasing any d-pad direction clears the whole d-pad.
        switch (name)
        {
            case "LB": case "RB": case "LC": case "RC": case "LT": case "RT":
            case "Menu": case "View": case "Guide": case "Touchpad":
            case "A": case "B": case "X": case "Y":
                pad.SetButton(name, pressed);
                break;
            case "NU": case "ND": case "NL": case "NR":
            case "NUL": case "NUR": case "NDL": case "NDR":
                if (pressed)
                    pad.SetDPad(name, true);
                else
                    pad.ClearDPad();
                break;
        }
    }

    private static void BroadcastBodyPose(string poseName)
    {
        if (string.IsNullOrWhiteSpace(poseName))
            return;

        try
        {
            // A new socket per call sends body:pose to loopback port 15321; send errors are
            // ignored, so nothing needs to be listening.
            using var udp = new UdpClient();
            var bytes = Encoding.ASCII.GetBytes("body:" + poseName.Trim());
            udp.Send(bytes, bytes.Length, new IPEndPoint(IPAddress.Loopback, 15321));
        }
        catch { }
    }

    private void Submit(IVirtualGamepad pad)
    {
        // While mouse mode is on, pad changes are kept but not pushed to the virtual device.
        if (!_mouseOn)
            pad.Submit();
    }

    private void HandleMouseMove(short x, short y)
    {
        if (!_mouseOn || !_input.Available)
            return;

        // This timestamp lets CheckMouseMove skip a tick that comes within 10 ms of a real event.
        _lastJoyPosted = DateTime.Now;

        double dx = x;
        double dy = -y;
        double length = Math.Sqrt(dx * dx + dy * dy);
        double ax = Math.Abs(x);
        double ay = Math.Abs(y);
        if (length > 0)
        {
            // The direction is kept and each axis is scaled by its own size over the sensitivity:
            // x 30, y 40, sensitivity 3 gives length 50, dx 6 and dy -10.67, sent as 6 and -10.
            dx = dx * ax / _sensitivity / length;
            dy = dy * ay / _sensitivity / length;
        }

        _input.MoveMouse((int)dx, (int)dy);
    }

    private void HandleMouseScroll(short x, short y)
    {
        if (!_mouseOn || !_input.Available)
            return;

        _lastJoy2Posted = DateTime.Now;

        // Speed uses integer division: x 0, y 90, sensitivity 3 gives speed 30 and a vertical
        // scroll of 30 with no horizontal part.
        int speed = (Math.Abs(x) + Math.Abs(y)) / _sensitivity;
        int vertical = 0, horizontal = 0;
        if (y > DpadThreshold)
            vertical = speed;
        else if (y < -DpadThreshold)
            vertical = -speed;

        if (x > DpadThreshold)
            horizontal = speed;
        else if (x < -DpadThreshold)
            horizontal = -speed;

        if (vertical != 0 || horizontal != 0)
            _input.Scroll(vertical, horizontal);
    }

    private void CheckMouseMove()
    {
        try
        {
            // The replay is skipped when the last event's final field is 0; the ',' check keeps
            // JoystickControl2 events out.
            if (string.IsNullOrEmpty(_lastJoyKey) ||
                _lastJoyKey.EndsWith(",0") ||
                !_lastJoyKey.Contains("JoystickControl,") ||
                _lastJoyPosted == DateTime.MinValue)
                return;

            // HandleMouseMove updates _lastJoyPosted, so while the stick stays out the 20 ms tick
            // replays it on every tick.
            if (DateTime.Now.Subtract(_lastJoyPosted).TotalMilliseconds <= 10)
                return;

            var parts = _lastJoyKey.Split(',');
            HandleMouseMove(Convert.ToInt16(parts[1]), Convert.ToInt16(parts[2]));
        }
        catch { }
    }

    private void CheckScrollMove()
    {
        try
        {
            if (string.IsNullOrEmpty(_lastJoy2Key) ||
                !_lastJoy2Key.Contains("JoystickControl2,") ||
                _lastJoy2Posted == DateTime.MinValue)
                return;

            if (DateTime.Now.Subtract(_lastJoy2Posted).TotalMilliseconds <= 10)
                return;

            var parts = _lastJoy2Key.Split(',');
            short x = Convert.ToInt16(parts[1]);
            short y = Convert.ToInt16(parts[2]);
            // Unlike the cursor, scrolling is replayed only while an axis is beyond the threshold.
            if (Math.Abs(x) > DpadThreshold || Math.Abs(y) > DpadThreshold)
                HandleMouseScroll(x, y);
        }
        catch { }
    }

    private void TriggerLeftClick(bool pressed)
    {
        if (!_mouseOn || !_input.Available)
            return;

        // A release is sent only if this code pressed the button, so no stray mouse-up goes out.
        if (pressed)
        {
            _input.LeftClick(press: true);
            _mouseLeftDown = true;
        }
        else if (_mouseLeftDown)
        {
            _input.LeftClick(press: false);
            _mouseLeftDown = false;
        }
    }

    private void TriggerRightClick(bool pressed)
    {
        if (!_mouseOn || !_input.Available)
            return;

        if (pressed)
        {
            _input.RightClick(press: true);
            _mouseRightDown = true;
        }
        else if (_mouseRightDown)
        {
            _input.RightClick(press: false);
            _mouseRightDown = false;
        }
    }

    /// <summary>
    /// Press and release run on a background task 80 ms apart, so the caller is never delayed.
    /// </summary>
    private void TriggerHotkey(string chord) => Task.Run(async () =>
    {
        _input.KeyChord(chord, press: true);
        await Task.Delay(80).ConfigureAwait(false);
        _input.KeyChord(chord, press: false);
    });

    private void HandleWasd(string dpad, bool pressed)
    {
        switch (dpad)
        {
            case "NU": _input.Key("W", pressed); break;
            case "ND": _input.Key("S", pressed); break;
            case "NL": _input.Key("A", pressed); break;
            case "NR": _input.Key("D", pressed); break;
            // Diagonals press or release two keys, e.g. NUL maps to W and A.
            case "NUL":
                _input.Key("W", pressed);
                _input.Key("A", pressed);
                break;
            case "NUR":
                _input.Key("W", pressed);
                _input.Key("D", pressed);
                break;
            case "NDL":
                _input.Key("S", pressed);
                _input.Key("A", pressed);
                break;
            case "NDR":
                _input.Key("S", pressed);
                _input.Key("D", pressed);
                break;
        }
    }

    private void ReleaseWasd()
    {
        // All four keys are released whether or not they were pressed.
        foreach (var key in new[] { "W", "A", "S", "D" })
            _input.Key(key, false);
    }

    private static short ScaleShort(decimal v)
    {
        // Values past the short range clamp to its end; others are truncated toward zero.
        if (Math.Abs(v) > short.MaxValue)
            return v < 0 ? short.MinValue : short.MaxValue;
        return (short)v;
    }

    /// <summary>Maps value into DS4 0..255 range.</summary>
    private static byte? ScaleByte(decimal value)
    {
        decimal temp;
        // Values map around a center of 129: 0 gives 129, 25 gives 154, -25 gives 104, anything
        // from 128 up gives 255, anything from -128 down gives 1, and fractions are truncated.
        if (value < 0)
        {
            var capped = value < -128 ? -128m : value;
            temp = Math.Abs(129 + capped);
        }
        else
        {
            temp = (value > 128 ? 128m : value) + 129;
        }

        var abs = Math.Abs(temp);
        if (abs > 0 && abs < 256)
            return (byte)temp;
        if (abs > 255)
            return byte.MaxValue;
        return 0;
    }
}
