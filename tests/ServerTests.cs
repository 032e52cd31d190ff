using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using VGamepad.Core.Abstractions;
using VGamepad.Core.Net;
using Xunit;

namespace VGamepad.Tests;

public class ServerTests
{
    static string Query(string command)
    {
        using var udp = new UdpClient();
        udp.Client.ReceiveTimeout = 3000;
        var bytes = Encoding.ASCII.GetBytes(command);
        udp.Send(bytes, bytes.Length, new IPEndPoint(IPAddress.Loopback, LocalControl.Port));
        var remote = new IPEndPoint(IPAddress.Any, 0);
        return Encoding.ASCII.GetString(udp.Receive(ref remote));
    }

    static Process StartServerProcess(string home, int port, StringBuilder output)
    {
        var psi = new ProcessStartInfo("dotnet")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
        };
        psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "VGamepad.Server.dll"));
        psi.ArgumentList.Add("--port");
        psi.ArgumentList.Add(port.ToString());
        psi.Environment["HOME"] = home;
        psi.Environment["XDG_CONFIG_HOME"] = Path.Combine(home, ".config");
        psi.Environment["XDG_RUNTIME_DIR"] = home;
        var stubs = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../stubs"));
        psi.Environment["PATH"] = stubs + ":" + Environment.GetEnvironmentVariable("PATH");
        var p = Process.Start(psi)!;
        p.OutputDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
        p.ErrorDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
        p.BeginOutputReadLine();
        p.BeginErrorReadLine();
        return p;
    }

    static bool Has(StringBuilder output, string text)
    {
        lock (output) return output.ToString().Contains(text);
    }

    [Fact]
    public void ServerStartsOnWifiSendsPasswordAnswersStatusAndStaysSingle()
    {
        var home = Directory.CreateTempSubdirectory("vgamepad-home").FullName;
        Directory.CreateDirectory(Path.Combine(home, ".config", "vgamepad"));
        File.WriteAllText(Path.Combine(home, ".config", "vgamepad", "Settings.config"), "Pass:secret, transport:wifi");
        int port = TestEnv.FreePort();
        var output = new StringBuilder();
        using var server = StartServerProcess(home, port, output);
        try
        {
            TestEnv.Until(() => Has(output, "Press Ctrl+C to stop."), 20000);
            Assert.Contains($"listening on TCP {port}", output.ToString());
            Assert.True(Has(output, "Phone connect IP") || Has(output, "No LAN IP detected"));

            using var phone = new TcpClient("127.0.0.1", port);
            var buf = new byte[64];
            Assert.Equal("secret", Encoding.ASCII.GetString(buf, 0, phone.GetStream().Read(buf)));
            Assert.Equal("wifi", Query(LocalControl.StatusCommand));
            TestEnv.Until(() => Has(output, $"notification: VGamepad: Server ready on port {port}"));

            using var second = StartServerProcess(home, TestEnv.FreePort(), new StringBuilder());
            Assert.True(second.WaitForExit(20000));
            Assert.Equal(1, second.ExitCode);

            Process.Start("kill", ["-INT", server.Id.ToString()]).WaitForExit();
            Assert.True(server.WaitForExit(10000));
            Assert.Equal(0, server.ExitCode);
        }
        finally
        {
            if (!server.HasExited)
                server.Kill();
        }
    }

    [Fact]
    public void FirstRunWithoutPasswordNotifiesAndLaunchesSettings()
    {
        var home = Directory.CreateTempSubdirectory("vgamepad-home").FullName;
        var settingsDir = Directory.CreateDirectory(Path.Combine(home, ".local", "share", "vgamepad", "settings")).FullName;
        var marker = Path.Combine(home, "settings-launched");
        var fakeSettings = Path.Combine(settingsDir, "VGamepad.Settings");
        File.WriteAllText(fakeSettings, $"#!/bin/sh\ntouch '{marker}'\n");
        File.SetUnixFileMode(fakeSettings, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        int port = TestEnv.FreePort();
        var output = new StringBuilder();
        using var server = StartServerProcess(home, port, output);
        try
        {
            TestEnv.Until(() => File.Exists(marker), 20000);
            Assert.Contains("notification: VGamepad: Please open VGamepad Settings and set a password.", output.ToString());
            using var phone = new TcpClient("127.0.0.1", port);
            var buf = new byte[64];
            Assert.Equal("NULL", Encoding.ASCII.GetString(buf, 0, phone.GetStream().Read(buf)));
        }
        finally
        {
            server.Kill();
        }
    }

    [Fact]
    public void PhoneRegistersXboxAndDualShockPads()
    {
        var factory = new FakeFactory();
        using var s = new ServerWithPhone(factory);
        Assert.Equal("secret", s.Greeting);
        Assert.Equal("registered:phone1", s.Register("phone1"));
        Assert.Equal("registered:phone2", s.Register("phone2", "ps"));
        Assert.Equal(new[] { GamepadType.Xbox360, GamepadType.DualShock4 }, factory.Pads.Select(p => p.Type));
        Assert.All(factory.Pads, p => Assert.True(p.Connected));

        Assert.Equal("registered:phone1", s.Register("phone1"));
        Assert.Equal(2, factory.Pads.Count);
    }

    [Fact]
    public void ButtonsCombosAndReleaseAllDriveThePad()
    {
        var factory = new FakeFactory();
        using var s = new ServerWithPhone(factory);
        s.Register("p");
        var pad = factory.Pads[0];

        s.Send("p@pressed:B~p@pressed:XYA");
        TestEnv.Until(() => pad.Buttons.GetValueOrDefault("X"));
        Assert.True(pad.Buttons["B"]);
        s.Send("p@released:allXYBA");
        TestEnv.Until(() => !pad.Buttons["X"]);
        Assert.False(pad.Buttons["B"]);
        s.Send("other@pressed:Y");
        Assert.False(pad.Buttons["Y"]);
    }

    [Fact]
    public void HardPressOnAStickClicksItUntilTheForceDrops()
    {
        var factory = new FakeFactory();
        using var s = new ServerWithPhone(factory);
        s.Register("p");
        var pad = factory.Pads[0];

        s.Send("p@JoystickControl,0,0,1,0,0.5");
        TestEnv.Until(() => pad.Buttons.GetValueOrDefault("LC"));
        s.Send("p@JoystickControl,0,0,1,0,0");
        TestEnv.Until(() => !pad.Buttons["LC"]);

        s.Send("p@JoystickControl2,0,0,1,0,0.5");
        TestEnv.Until(() => pad.Buttons.GetValueOrDefault("RC"));
        s.Send("p@JoystickControl2,20,0,1,0,0");
        TestEnv.Until(() => !pad.Buttons["RC"]);
        Assert.False(pad.Buttons["LC"]);
    }

    [Fact]
    public void RumbleOnThePadReachesThePhoneOnlyWhenItChanges()
    {
        var factory = new FakeFactory();
        using var s = new ServerWithPhone(factory);
        s.Register("p");
        var pad = factory.Pads[0];

        pad.RaiseFeedback(200, 0);
        Assert.Equal("Shock:largeSmall:200:p", s.Read());
        pad.RaiseFeedback(200, 0);
        pad.RaiseFeedback(200, 90);
        Assert.Equal("Shock:small:90:p", s.Read());
    }

    [Fact]
    public void BodyPoseMapsToButtonsAndIsSentToTheSimulator()
    {
        var factory = new FakeFactory();
        using var s = new ServerWithPhone(factory);
        s.Register("p");
        var pad = factory.Pads[0];
        using var simulator = new UdpClient(new IPEndPoint(IPAddress.Loopback, 15321));
        simulator.Client.ReceiveTimeout = 3000;

        s.Send("p@body:left_handForward");
        TestEnv.Until(() => pad.Buttons.GetValueOrDefault("X"));
        var remote = new IPEndPoint(IPAddress.Any, 0);
        Assert.Equal("body:left_handForward", Encoding.ASCII.GetString(simulator.Receive(ref remote)));

        s.Send("p@body:left_handDown");
        TestEnv.Until(() => !pad.Buttons["X"]);
    }
}
