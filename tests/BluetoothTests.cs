using System.Diagnostics;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using VGamepad.Core.Server;
using VGamepad.Core.Settings;
using VGamepad.LinuxInput;
using VGamepad.Server.Bluetooth;
using Xunit;

namespace VGamepad.Tests;

/// <summary>A private bus for the whole run: Tmds.DBus reads DBUS_SYSTEM_BUS_ADDRESS once per process.</summary>
public sealed class PrivateBus : IDisposable
{
    readonly Process _daemon = BluetoothTests.Start("dbus-daemon", "--session --print-address --nofork");
    public PrivateBus() => Environment.SetEnvironmentVariable("DBUS_SYSTEM_BUS_ADDRESS", _daemon.StandardOutput.ReadLine());
    public void Dispose() => _daemon.Kill();
}

/// <summary>
/// The Bluetooth LE host joined to GamepadServer as Program.cs joins them, against the BlueZ stand-in
/// (stubs/bluez, built beside the tests) on the private bus; the stand-in also plays the phone.
/// </summary>
public sealed class BluetoothTests : IClassFixture<PrivateBus>, IDisposable
{
    readonly Process _stub = Start("dotnet", Path.Combine(AppContext.BaseDirectory, "BluezStub.dll"));
    readonly List<string> _said = new();
    readonly FakeFactory _pads = new();
    readonly GamepadServer _server;
    readonly BluetoothBleGattHost _host = new();

    public BluetoothTests(PrivateBus bus)
    {
        _stub.OutputDataReceived += (_, e) => { lock (_said) if (e.Data != null) _said.Add(e.Data); };
        _stub.BeginOutputReadLine();
        var settings = new AppSettings { Password = "secret", UseBluetooth = true };
        settings.TcpPort = TestEnv.FreePort();
        settings.DsuPort = TestEnv.FreePort(SocketType.Dgram);
        _server = new GamepadServer(settings, _pads, new NullInputInjector(), new FakeNotifier());
        try
        {
            Said("^org.bluez ready");
            _server.StartCore();
            _host.PayloadReceived += _server.HandleTransportPayload;
            Assert.True(_host.StartAsync(() => _server.Password).Wait(TimeSpan.FromSeconds(12)));
            Said("^Phone connected");
        }
        catch
        {
            Dispose();
            throw;
        }
    }

    [Fact]
    public void PhoneGetsPasswordOnSessionAndRegistersThroughInput()
    {
        Said("^Session: secret$");
        _stub.StandardInput.WriteLine("id=pad1,xbox,android");
        Said("^Session: registered:pad1$");
        Assert.Equal("pad1", Assert.Single(_pads.Pads).DeviceName);
    }

    [Fact]
    public void RumbleGoesToFeedbackAndStopWithdrawsTheService()
    {
        _stub.StandardInput.WriteLine("id=pad1,xbox,android");
        Said("^Session: registered:pad1$");
        _pads.Pads[0].RaiseFeedback(200, 0);
        Said("^Feedback: Shock:largeSmall:200:pad1$");

        _host.Dispose();
        Said("^Advertisement .* unregistered$");
        Said("^GATT application .* unregistered$");
    }

    void Said(string pattern) => TestEnv.Until(() => { lock (_said) return _said.Any(l => Regex.IsMatch(l, pattern)); }, 15000);

    internal static Process Start(string file, string args) => Process.Start(new ProcessStartInfo(file, args)
    {
        RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
    })!;

    public void Dispose()
    {
        _host.Dispose();
        _server.Dispose();
        _stub.Kill();
        _stub.WaitForExit();
    }
}
