/*
 * Runs the real uinput devices and reads their evdev output back to check the exact event stream.
 * Each expected tuple is a kernel input event (type, code, value): type 1 is a key, type 2 is
 * relative motion, type 3 is an absolute axis, and Syn marks the end of a report. The tests drive
 * the pads either through ServerWithPhone or by calling the device objects directly. EvdevReader
 * opens the matching /dev/input node after the device exists and collects events until a given
 * count arrives or a deadline passes.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using VGamepad.Core.Abstractions;
using VGamepad.LinuxInput;
using Xunit;

namespace VGamepad.Tests;

/// <summary>Needs /dev/uinput and evdev: runs in the uinput VM only.</summary>
[Trait("Category", "Uinput")]
public class UInputTests
{
    const string Xbox = "Microsoft X-Box 360 pad", Ds4 = "Sony Interactive Entertainment Wireless Controller";
    const string MouseKeyboard = "VGamepad Mouse and Keyboard";
    static readonly (int, int, int) Syn = (0, 0, 0);

    [Fact]
    public void PhonePlaysXboxAndDualShockPadsAndAGamesRumbleReachesIt()
    {
        TestEnv.UseTempConfig();
        using var s = new ServerWithPhone(new UInputGamepadFactory());
        Assert.Equal("registered:x1", s.Register("x1", "xbox"));
        Assert.Equal("registered:d1", s.Register("d1", "ps"));
        using var xbox = new EvdevReader(Xbox);
        using var ds4 = new EvdevReader(Ds4);

        // Xbox: stick x 100*12*41 clamps, y 50*12*41 flips; DualShock X is Square (BTN_WEST), y 116 is up.
        s.Send("x1@pressed:A~x1@JoystickControl,100,50,1,0,0~d1@pressed:X~d1@JoystickControl,50,50,1,0,0");
        // 100*12*41 = 49200 is clamped to 32767, and 50*12*41 = 24600 is flipped to -24600.
        Assert.Equal([(1, 0x130, 1), Syn, (3, 0, 32767), (3, 1, -24600), Syn], xbox.Read(5));
        Assert.Equal([(1, 0x134, 1), Syn, (3, 0, 141), (3, 1, 116), Syn], ds4.Read(5));

        // shocktest-uinput plays FF_RUMBLE (strong 0xc000, weak 0x8000) on each pad's event node as a game does.
        using var udp = new UdpClient();
        udp.Send(Encoding.ASCII.GetBytes("shocktest-uinput"), new IPEndPoint(IPAddress.Loopback, 15322));
        var shocks = "";
        // Shock lines may arrive across several reads, so the reads are collected until both pads
        // have reported the zero that ends the effect.
        TestEnv.Until(() => (shocks += s.Read()).Contains("Shock:largeSmall:0:d1") && shocks.Contains("Shock:largeSmall:0:x1"), 30000);
        // Both magnitudes change at once, so the server sends the strong one: 0xc000 scaled to 192.
        Assert.Contains("Shock:largeSmall:192:x1", shocks);
        Assert.Contains("Shock:largeSmall:192:d1", shocks);
    }

    [Fact]
    public void PadWritesChangedStateWithFullTriggersHatAndFlippedStick()
    {
        var factory = new UInputGamepadFactory();
        using var xboxPad = factory.Create(GamepadType.Xbox360, "a");
        using var ds4Pad = factory.Create(GamepadType.DualShock4, "b");
        xboxPad.Connect();
        ds4Pad.Connect();
        using var xbox = new EvdevReader(Xbox);
        using var ds4 = new EvdevReader(Ds4);

        xboxPad.SetButton("LT", true);
        xboxPad.SetDPad("NUL", true);
        xboxPad.SetRightStick(-32768, -32768);
        // Nothing reaches evdev before Submit, even though state has changed.
        Assert.Empty(xbox.Read(1, 300));
        xboxPad.Submit();
        xboxPad.Reset();
        // The pressed LT sends the trigger at full scale, 255, and a right stick y of -32768 comes
        // out flipped as 32767. Reset zeroes each changed axis and sends its own report without a
        // Submit.
        Assert.Equal([(3, 2, 255), (3, 0x10, -1), (3, 0x11, -1), (3, 3, -32768), (3, 4, 32767), Syn,
            (3, 2, 0), (3, 0x10, 0), (3, 0x11, 0), (3, 3, 0), (3, 4, 0), Syn], xbox.Read(12));

        // DualShock: L2/R2 buttons follow the triggers, Y is Triangle (BTN_NORTH).
        ds4Pad.SetButton("LT", true);
        ds4Pad.SetButton("Y", true);
        ds4Pad.SetRightTrigger(10);
        ds4Pad.Submit();
        ds4Pad.SetRightTrigger(0);
        ds4Pad.Submit();
        // Setting the right trigger to 10 also presses its button, and setting it back to 0
        // releases it; the LT press brings its button with the full trigger.
        Assert.Equal([(3, 2, 255), (1, 0x138, 1), (1, 0x133, 1), (3, 5, 10), (1, 0x139, 1), Syn,
            (3, 5, 0), (1, 0x139, 0), Syn], ds4.Read(9));
    }

    [Fact]
    public void MouseModeMovesThePointerAndRecPressesItsChordThenReleasesInReverse()
    {
        TestEnv.UseTempConfig();
        using var s = new ServerWithPhone(new FakeFactory(), new UInputMouseKeyboard());
        s.Register("m1");
        using var dev = new EvdevReader(MouseKeyboard);

        // Sensitivity 2: (40, -30) has length 50, so dx = 40*40/2/50, dy = 30*30/2/50.
        s.Send("m1@MouseOn:1~m1@JoystickControl,40,-30,1,0,0~m1@pressed:Rec");
        // With sensitivity 2, 40*40/2/50 = 16 and 30*30/2/50 = 9. The chord's keys go down in
        // order within one report and come up in reverse order in the next.
        Assert.Equal([(2, 0, 16), (2, 1, 9), Syn,
            (1, 125, 1), (1, 56, 1), (1, 19, 1), Syn, (1, 19, 0), (1, 56, 0), (1, 125, 0), Syn], dev.Read(11));
    }

    [Fact]
    public void ScrollSendsHiResAtOnceAndNotchesOfTheTotalAndUnknownKeysAreLeftOut()
    {
        using var mk = new UInputMouseKeyboard();
        using var dev = new EvdevReader(MouseKeyboard);

        mk.Scroll(60, 0);
        mk.Scroll(70, -50);
        mk.KeyChord("ctrl+Bogus+q", true);
        // The hi-res wheel values go out on every call, but a whole notch (1) appears only once
        // the vertical total 60 + 70 = 130 passes 120 hi-res units. The horizontal -50 stays below
        // a notch, and the unknown "Bogus" key is dropped, leaving two key presses.
        Assert.Equal([(2, 0x0b, 60), Syn, (2, 0x0b, 70), (2, 0x0c, -50), (2, 8, 1), Syn,
            (1, 29, 1), (1, 16, 1), Syn], dev.Read(9));
    }
}

/// <summary>Reads a virtual device's events back from its /dev/input/eventN, found by name in sysfs.</summary>
sealed class EvdevReader : IDisposable
{
    [DllImport("libc", SetLastError = true)]
    static extern int open(string path, int flags);

    [DllImport("libc")]
    static extern nint read(int fd, byte[] buf, nint count);

    [DllImport("libc")]
    static extern int close(int fd);

    readonly int _fd;

    public EvdevReader(string name)
    {
        // Single throws if no device, or more than one, carries the name, so two leftover devices
        // with the same name make the constructor fail.
        var dir = Directory.GetDirectories("/sys/devices/virtual/input", "input*")
            .Single(d => File.ReadAllText(Path.Combine(d, "name")).Trim() == name);
        var node = "/dev/input/" + Path.GetFileName(Directory.GetDirectories(dir, "event*").Single());
        _fd = open(node, 0x800); // O_RDONLY | O_NONBLOCK
        Assert.True(_fd >= 0, "cannot open " + node);
    }

    /// <summary>(type, code, value) of each event, SYN_REPORT included, until count arrived or the time is up.</summary>
    public List<(int, int, int)> Read(int count, int timeoutMs = 10000)
    {
        var events = new List<(int, int, int)>();
        var buf = new byte[24 * 64];
        var end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        while (events.Count < count && DateTime.UtcNow < end)
        {
            int n = (int)read(_fd, buf, buf.Length);
            if (n <= 0)
                Thread.Sleep(20);
            for (int i = 0; i + 24 <= n; i += 24)
            {
                var ev = buf.AsSpan(i);
                events.Add((BinaryPrimitives.ReadUInt16LittleEndian(ev[16..]), BinaryPrimitives.ReadUInt16LittleEndian(ev[18..]),
                    BinaryPrimitives.ReadInt32LittleEndian(ev[20..])));
            }
        }
        return events;
    }

    public void Dispose() => close(_fd);
}
