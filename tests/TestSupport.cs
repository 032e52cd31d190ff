/*
 * Test doubles and helpers shared by the test classes. FakeFactory and FakePad record button state
 * in memory instead of creating devices. TestEnv gives each test its own config folder and free
 * ports, and polls conditions until they hold. ServerWithPhone starts a GamepadServer on those
 * ports and connects a loopback TCP client that plays the phone. Parallel runs are turned off
 * because these helpers change process-wide environment variables and the tests use fixed UDP
 * ports.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using VGamepad.Core.Abstractions;
using VGamepad.Core.Server;
using VGamepad.Core.Settings;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VGamepad.Tests;

/// <summary>Records what the server asks of a pad (stands in for the uinput factory).</summary>
sealed class FakePad(GamepadType type, string name) : IVirtualGamepad
{
    /// <summary>
    /// Buttons and D-pad directions share this one map, keyed by the name the server passes.
    /// </summary>
    public readonly Dictionary<string, bool> Buttons = new();
    public GamepadType Type => type;
    public string DeviceName => name;
    public bool Connected { get; private set; }
    public event Action<byte, byte, byte[]>? FeedbackReceived;
    /// <summary>
    /// Calls every FeedbackReceived handler with an empty payload, as a game's rumble would.
    /// </summary>
    public void RaiseFeedback(byte large, byte small) => FeedbackReceived?.Invoke(large, small, Array.Empty<byte>());
    public void SetFfDebugLog(Action<string>? log) { }
    public string? TryPlayEvdevRumbleTest() => null;
    public void Connect() => Connected = true;
    public void Reset() => Buttons.Clear();
    public void SetButton(string n, bool pressed) => Buttons[n] = pressed;
    public void SetDPad(string n, bool pressed) => Buttons[n] = pressed;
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

sealed class FakeFactory : IVirtualGamepadFactory
{
    public readonly List<FakePad> Pads = new();
    public IVirtualGamepad Create(GamepadType type, string deviceName)
    {
        var pad = new FakePad(type, deviceName);
        // The list's lock is taken while adding, because the server creates pads while a test may
        // be reading the list.
        lock (Pads) Pads.Add(pad);
        return pad;
    }
}

sealed class FakeNotifier : INotifier
{
    public void Show(string title, string body, int timeoutMs = 5000) { }
}

static class TestEnv
{
    /// <summary>Points XDG_CONFIG_HOME at a new temporary folder so Settings.config is the test's own.</summary>
    public static string UseTempConfig()
    {
        // A new folder on every call means that no test ever sees another test's Settings.config.
        var dir = Directory.CreateTempSubdirectory("vgamepad-test").FullName;
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", dir);
        return dir;
    }

    /// <summary>
    /// Binding to port 0 makes the OS pick an unused port; the socket is closed on return, so the
    /// port is free for the server to bind.
    /// </summary>
    public static int FreePort(SocketType type = SocketType.Stream)
    {
        using var s = new Socket(AddressFamily.InterNetwork, type, type == SocketType.Stream ? ProtocolType.Tcp : ProtocolType.Udp);
        s.Bind(new IPEndPoint(IPAddress.Loopback, 0));
        return ((IPEndPoint)s.LocalEndPoint!).Port;
    }

    /// <summary>
    /// Checks the condition every 20 ms and throws TimeoutException once timeoutMs has passed
    /// without it holding.
    /// </summary>
    public static void Until(Func<bool> condition, int timeoutMs = 5000)
    {
        var end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        while (!condition())
        {
            if (DateTime.UtcNow > end)
                throw new TimeoutException("condition not met in time");
            Thread.Sleep(20);
        }
    }
}

/// <summary>A GamepadServer as Program.cs joins it, with a phone connected over loopback TCP.</summary>
sealed class ServerWithPhone : IDisposable
{
    public readonly AppSettings Settings;
    public readonly GamepadServer Server;
    public readonly TcpClient Phone = new();
    public readonly string Greeting;
    readonly NetworkStream _stream;

    public ServerWithPhone(IVirtualGamepadFactory factory, IInputInjector? input = null, AppSettings? settings = null)
    {
        // Even settings passed in by the caller have their ports overwritten with free ones, so
        // the caller's object is changed.
        Settings = settings ?? new AppSettings { Password = "secret" };
        Settings.TcpPort = TestEnv.FreePort();
        Settings.DsuPort = TestEnv.FreePort(SocketType.Dgram);
        Server = new GamepadServer(Settings, factory, input ?? new VGamepad.LinuxInput.NullInputInjector(), new FakeNotifier());
        Server.Start();
        Phone.Connect(IPAddress.Loopback, Settings.TcpPort);
        _stream = Phone.GetStream();
        // The server's greeting is read first, so that later calls to Read return the replies to
        // commands.
        Greeting = Read();
    }

    public void Send(string text)
    {
        _stream.Write(Encoding.ASCII.GetBytes(text));
        // Waits 60 ms after each write, giving the server time to handle the text before the next
        // step.
        Thread.Sleep(60);
    }

    /// <summary>
    /// Returns whatever a single read delivers, up to 1024 bytes, and fails after 5 seconds without
    /// data.
    /// </summary>
    public string Read()
    {
        Phone.ReceiveTimeout = 5000;
        var buf = new byte[1024];
        return Encoding.ASCII.GetString(buf, 0, _stream.Read(buf));
    }

    /// <summary>Registers the phone and returns the server's reply.</summary>
    public string Register(string device, string kind = "xbox")
    {
        // Sends "id=device,kind,android"; the server replies with "registered:" followed by the
        // device, as the uinput tests check.
        Send($"id={device},{kind},android");
        return Read();
    }

    public void Dispose()
    {
        Phone.Dispose();
        Server.Dispose();
    }
}
