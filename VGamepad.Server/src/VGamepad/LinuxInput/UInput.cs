/*
 * Wraps the libc calls used to build and drive Linux uinput devices. Create opens /dev/uinput
 * nonblocking, registers each event type and code, writes the device identity and name, configures
 * each absolute axis and creates the device, returning a descriptor the caller owns and must
 * close. Emit and PutEvent format 24-byte input_event records for writing, and WaitReadable lets a
 * reader block until the descriptor has data. Error turns the last P/Invoke error into an
 * IOException.
 */
using System.Buffers.Binary;
using System.Runtime.InteropServices;
using System.Text;

namespace VGamepad.LinuxInput;

/// <summary>libc P/Invoke and the /dev/uinput calls shared by the virtual pads and the mouse/keyboard device.</summary>
internal static class UInput
{
    public const ushort EvKey = 1, EvRel = 2, EvAbs = 3, EvFf = 0x15, EvUinput = 0x101;
    public const ushort UiFfUpload = 1, UiFfErase = 2;
    public const int ORdwr = 2, ONonblock = 0x800, OCloexec = 0x80000;
    /// <summary>
    /// 16-byte timeval, then 2-byte type, 2-byte code and 4-byte value, as on 64-bit Linux.
    /// </summary>
    public const int EventSize = 24;

    // ioctl numbers for 64-bit Linux (struct sizes: uinput_setup 92, uinput_abs_setup 28,
    // uinput_ff_upload 104, uinput_ff_erase 12, ff_effect 48).
    public const nuint UiDevCreate = 0x5501, UiDevDestroy = 0x5502, UiDevSetup = 0x405c5503, UiAbsSetup = 0x401c5504;
    public const nuint UiSetEvbit = 0x40045564, UiGetSysname64 = 0x8040552c;
    public const nuint UiBeginFfUpload = 0xc06855c8, UiEndFfUpload = 0x406855c9;
    public const nuint UiBeginFfErase = 0xc00c55ca, UiEndFfErase = 0x400c55cb;
    public const nuint EviocSff = 0x40304580, EviocRmff = 0x40044581;
    const ushort BusUsb = 3;

    [DllImport("libc", SetLastError = true)]
    public static extern int open(string path, int flags);

    [DllImport("libc", SetLastError = true)]
    public static extern int close(int fd);

    [DllImport("libc", SetLastError = true)]
    public static extern int ioctl(int fd, nuint request, nint arg);

    /// <summary>
    /// Array overload for struct arguments: the kernel reads or fills the bytes in place, and [In,
    /// Out] copies results back.
    /// </summary>
    [DllImport("libc", SetLastError = true)]
    public static extern int ioctl(int fd, nuint request, [In, Out] byte[] arg);

    [DllImport("libc", SetLastError = true)]
    public static extern nint read(int fd, [Out] byte[] buf, nint count);

    [DllImport("libc", SetLastError = true)]
    public static extern nint write(int fd, byte[] buf, nint count);

    [DllImport("libc", SetLastError = true)]
    static extern int poll([In, Out] byte[] fds, nuint nfds, int timeout);

    /// <summary>Opens /dev/uinput, sets the event bits and axes and creates the device; throws IOException on failure.</summary>
    public static int Create(string name, ushort vendor, ushort product, ushort version, uint ffEffects,
        IEnumerable<(ushort Type, ushort Code)> bits, IEnumerable<(ushort Code, int Min, int Max)> axes)
    {
        int fd = open("/dev/uinput", ORdwr | ONonblock | OCloexec);
        if (fd < 0)
            throw Error("open /dev/uinput");
        try
        {
            foreach (var (type, code) in bits)
            {
                // Each pair needs two requests: the type bit, then the code bit within that type;
                // for EvAbs (3) the second request is UiSetEvbit + 3. A type shared by several
                // pairs is set again for each.
                Check(ioctl(fd, UiSetEvbit, type), "UI_SET_EVBIT");
                // UI_SET_KEYBIT, _RELBIT, _ABSBIT and _FFBIT are 101, 102, 103 and 107.
                Check(ioctl(fd, UiSetEvbit + (type == EvFf ? 7u : type), code), "UI_SET_*BIT");
            }

            // uinput_setup: bus, vendor, product and version at 0–7, name at 8, ff_effects_max at
            // 88. Only 79 name bytes are written, so the last name byte stays zero; a longer name
            // makes GetBytes throw, which the catch also handles.
            var setup = new byte[92];
            BinaryPrimitives.WriteUInt16LittleEndian(setup, BusUsb);
            BinaryPrimitives.WriteUInt16LittleEndian(setup.AsSpan(2), vendor);
            BinaryPrimitives.WriteUInt16LittleEndian(setup.AsSpan(4), product);
            BinaryPrimitives.WriteUInt16LittleEndian(setup.AsSpan(6), version);
            Encoding.ASCII.GetBytes(name, setup.AsSpan(8, 79));
            BinaryPrimitives.WriteUInt32LittleEndian(setup.AsSpan(88), ffEffects);
            Check(ioctl(fd, UiDevSetup, setup), "UI_DEV_SETUP");

            foreach (var (code, min, max) in axes)
            {
                // uinput_abs_setup: code at 0, then input_absinfo from 4, so min and max land at 8
                // and 12; value, fuzz, flat and resolution stay zero.
                var abs = new byte[28];
                BinaryPrimitives.WriteUInt16LittleEndian(abs, code);
                BinaryPrimitives.WriteInt32LittleEndian(abs.AsSpan(8), min);
                BinaryPrimitives.WriteInt32LittleEndian(abs.AsSpan(12), max);
                Check(ioctl(fd, UiAbsSetup, abs), "UI_ABS_SETUP");
            }

            // Bits, setup and axes all precede UI_DEV_CREATE, so the device appears with them.
            Check(ioctl(fd, UiDevCreate, 0), "UI_DEV_CREATE");
            return fd;
        }
        catch
        {
            // Any failure closes the descriptor before rethrowing, so callers only ever receive a
            // created device.
            close(fd);
            throw;
        }
    }

    /// <summary>Writes the events and one SYN_REPORT.</summary>
    public static void Emit(int fd, IReadOnlyList<(ushort Type, ushort Code, int Value)> events)
    {
        // An empty list writes nothing, not even a SYN_REPORT.
        if (events.Count == 0)
            return;
        // The last slot stays zero: EV_SYN SYN_REPORT.
        var buf = new byte[(events.Count + 1) * EventSize];
        for (int i = 0; i < events.Count; i++)
            PutEvent(buf.AsSpan(i * EventSize), events[i].Type, events[i].Code, events[i].Value);
        write(fd, buf, buf.Length);
    }

    /// <summary>struct input_event: a zero timeval, then type, code and value.</summary>
    public static void PutEvent(Span<byte> ev, ushort type, ushort code, int value)
    {
        ev[..16].Clear();
        BinaryPrimitives.WriteUInt16LittleEndian(ev[16..], type);
        BinaryPrimitives.WriteUInt16LittleEndian(ev[18..], code);
        BinaryPrimitives.WriteInt32LittleEndian(ev[20..], value);
    }

    public static void WaitReadable(int fd, int timeoutMs)
    {
        // struct pollfd: int fd, short events, short revents. The poll result is not checked;
        // callers read afterwards and handle EAGAIN themselves.
        var pollfd = new byte[8];
        BinaryPrimitives.WriteInt32LittleEndian(pollfd, fd);
        pollfd[4] = 1; // POLLIN
        poll(pollfd, 1, timeoutMs);
    }

    /// <summary>
    /// Reads the error of the latest P/Invoke, so it must be built right after the failing call.
    /// </summary>
    public static IOException Error(string what) => new($"{what} failed: {Marshal.GetLastPInvokeErrorMessage()}");

    static void Check(int result, string what)
    {
        if (result < 0)
            throw Error(what);
    }
}
