/*
 * Implements a virtual gamepad on Linux uinput in two layouts, chosen by whether the type is
 * DualShock4. Connect declares keys, axes and rumble support, creates the device and starts a
 * reader thread; until it runs, Submit does nothing. Setters only record wanted values in _state,
 * and Submit writes just the values that differ from _sent, then one SYN_REPORT, so changes reach
 * applications as one frame. The reader thread answers the kernel's force-feedback upload and
 * erase requests, keeps each effect's magnitudes in _effects and raises FeedbackReceived on play
 * or stop. Dispose destroys the device, waits for the reader and closes the descriptor.
 */
using System.Buffers.Binary;
using System.Runtime.InteropServices;
using System.Text;
using VGamepad.Core.Abstractions;
using static VGamepad.LinuxInput.UInput;

namespace VGamepad.LinuxInput;

/// <summary>
/// A virtual pad on /dev/uinput: Xbox 360 laid out as xpad reports it, DualShock 4 as hid-playstation does.
/// A reader thread answers the kernel's force-feedback requests.
/// </summary>
public sealed class UInputGamepad : IVirtualGamepad
{
    const ushort BtnSouth = 0x130, BtnEast = 0x131, BtnNorth = 0x133, BtnWest = 0x134, BtnTl = 0x136, BtnTr = 0x137,
        BtnTl2 = 0x138, BtnTr2 = 0x139, BtnSelect = 0x13a, BtnStart = 0x13b, BtnMode = 0x13c, BtnThumbl = 0x13d,
        BtnThumbr = 0x13e, BtnTriggerHappy1 = 0x2c0;
    const ushort AbsX = 0, AbsY = 1, AbsZ = 2, AbsRx = 3, AbsRy = 4, AbsRz = 5, AbsHat0X = 0x10, AbsHat0Y = 0x11;
    const ushort FfRumble = 0x50;

    // xpad's BTN_X and BTN_Y are the kernel's BTN_NORTH and BTN_WEST.
    static readonly Dictionary<string, ushort> XboxButtons = new()
    {
        ["A"] = BtnSouth, ["B"] = BtnEast, ["X"] = BtnNorth, ["Y"] = BtnWest, ["LB"] = BtnTl, ["RB"] = BtnTr,
        ["View"] = BtnSelect, ["Menu"] = BtnStart, ["Guide"] = BtnMode, ["LC"] = BtnThumbl, ["RC"] = BtnThumbr,
    };

    // Square, Triangle; the touchpad click goes after the pad's own buttons so their numbering stays.
    static readonly Dictionary<string, ushort> Ds4Buttons = new(XboxButtons)
    {
        ["X"] = BtnWest, ["Y"] = BtnNorth, ["Touchpad"] = BtnTriggerHappy1,
    };

    /// <summary>
    /// Picks the DualShock4 value ranges and the extra digital trigger buttons.
    /// </summary>
    readonly bool _ds4;
    readonly Dictionary<string, ushort> _buttons;
    /// <summary>
    /// Wanted value per (type, code); _sent holds what was last written, both guarded by the _state
    /// lock. A key first set to 0 is never written, matching the device's zero start values.
    /// </summary>
    readonly Dictionary<(ushort Type, ushort Code), int> _state = new();
    readonly Dictionary<(ushort Type, ushort Code), int> _sent = new();
    /// <summary>
    /// Magnitudes per uploaded effect id, written by the reader thread and guarded by their own
    /// lock.
    /// </summary>
    readonly Dictionary<int, (ushort Strong, ushort Weak)> _effects = new();
    /// <summary>
    /// -1 means no device; Connected and Submit test it.
    /// </summary>
    int _fd = -1;
    Thread? _reader;
    Action<string>? _ffLog;

    public UInputGamepad(GamepadType type, string deviceName)
    {
        Type = type;
        DeviceName = deviceName;
        _ds4 = type == GamepadType.DualShock4;
        _buttons = _ds4 ? Ds4Buttons : XboxButtons;
    }

    public GamepadType Type { get; }
    public string DeviceName { get; }
    public bool Connected => _fd >= 0;
    public event Action<byte, byte, byte[]>? FeedbackReceived;

    public void SetFfDebugLog(Action<string>? log) => _ffLog = log;

    public void Connect()
    {
        // DualShock4 sticks span 0–255, the other layout -32768–32767; triggers are 0–255 and the
        // hat -1 to 1 in both.
        int stickMin = _ds4 ? 0 : short.MinValue, stickMax = _ds4 ? 255 : short.MaxValue;
        (ushort Code, int Min, int Max)[] axes =
        [
            (AbsX, stickMin, stickMax), (AbsY, stickMin, stickMax), (AbsRx, stickMin, stickMax), (AbsRy, stickMin, stickMax),
            (AbsZ, 0, 255), (AbsRz, 0, 255), (AbsHat0X, -1, 1), (AbsHat0Y, -1, 1),
        ];
        // DualShock4 also declares BtnTl2 and BtnTr2 because SetTrigger mirrors each trigger onto
        // them.
        var keys = _ds4 ? _buttons.Values.Append(BtnTl2).Append(BtnTr2) : _buttons.Values;
        // Example: the Xbox map gives 11 keys, plus 8 axes and FfRumble, 20 pairs; DualShock4
        // gives 12 + 2 keys, 23 pairs.
        var bits = keys.Select(k => (EvKey, k)).Concat(axes.Select(a => (EvAbs, a.Code))).Append((EvFf, FfRumble));
        // 16 is written as the number of force-feedback effects the device may hold at once.
        _fd = _ds4
            ? Create("Sony Interactive Entertainment Wireless Controller", 0x054c, 0x09cc, 0x8111, 16, bits, axes)
            : Create("Microsoft X-Box 360 pad", 0x045e, 0x028e, 0x0114, 16, bits, axes);
        // A background thread, so it does not keep the process alive; it starts after _fd is set
        // because it reads from it.
        _reader = new Thread(ReadFeedback) { IsBackground = true, Name = "uinput FF " + DeviceName };
        _reader.Start();
    }

    public void Reset()
    {
        // Releases every mapped button, zeroes triggers (and the DualShock4 trigger buttons),
        // clears the hat and centres the sticks, all in one Submit.
        foreach (var code in _buttons.Values)
            Set(EvKey, code, 0);
        SetLeftTrigger(0);
        SetRightTrigger(0);
        ClearDPad();
        CenterSticks();
        Submit();
    }

    public void SetButton(string name, bool pressed)
    {
        // "LT" and "RT" as buttons drive the trigger axis fully, 255 or 0; names missing from the
        // map are ignored, so "Touchpad" does nothing on the Xbox layout.
        if (name is "LT" or "RT")
            SetTrigger(name == "LT" ? AbsZ : AbsRz, pressed ? (byte)255 : (byte)0);
        else if (_buttons.TryGetValue(name, out var code))
            Set(EvKey, code, pressed ? 1 : 0);
    }

    public void SetDPad(string name, bool pressed)
    {
        // Example: "NUL" gives x -1 and y -1; a name matching neither rule changes nothing.
        // Releasing zeroes the whole axis, whichever direction was held.
        int x = name.EndsWith('L') ? -1 : name.EndsWith('R') ? 1 : 0;
        int y = name.StartsWith("NU") ? -1 : name.StartsWith("ND") ? 1 : 0;
        if (x != 0)
            Set(EvAbs, AbsHat0X, pressed ? x : 0);
        if (y != 0)
            Set(EvAbs, AbsHat0Y, pressed ? y : 0);
    }

    public void ClearDPad()
    {
        Set(EvAbs, AbsHat0X, 0);
        Set(EvAbs, AbsHat0Y, 0);
    }

    public void SetLeftStick(short x, short y) => SetStick(AbsX, AbsY, x, y);
    public void SetRightStick(short x, short y) => SetStick(AbsRx, AbsRy, x, y);
    public void SetLeftStickByte(byte x, byte y) => SetStickByte(AbsX, AbsY, x, y);
    public void SetRightStickByte(byte x, byte y) => SetStickByte(AbsRx, AbsRy, x, y);
    public void SetLeftTrigger(byte value) => SetTrigger(AbsZ, value);
    public void SetRightTrigger(byte value) => SetTrigger(AbsRz, value);

    public void CenterSticks()
    {
        SetLeftStick(0, 0);
        SetRightStick(0, 0);
    }

    /// <summary>Writes the events whose value changed since the last Submit, then one SYN_REPORT.</summary>
    public void Submit()
    {
        // The lock covers the _fd check and the write, and Dispose closes under the same lock, so
        // Submit never writes to a closed descriptor. Example: a stick moved and moved back
        // between Submits equals _sent and emits nothing.
        lock (_state)
        {
            if (_fd < 0)
                return;
            var events = new List<(ushort, ushort, int)>();
            foreach (var (key, value) in _state)
            {
                if (_sent.GetValueOrDefault(key) == value)
                    continue;
                events.Add((key.Type, key.Code, value));
                _sent[key] = value;
            }
            Emit(_fd, events);
        }
    }

    /// <summary>Plays a rumble on the pad's own event node as a game would.</summary>
    public string? TryPlayEvdevRumbleTest()
    {
        // UI_GET_SYSNAME gives the device's sysfs name; the first event* directory under it names
        // the /dev/input node a game would open.
        var sysname = new byte[64];
        if (_fd < 0 || ioctl(_fd, UiGetSysname64, sysname) < 0)
            return "UI_GET_SYSNAME failed: pad not connected";
        var dir = "/sys/devices/virtual/input/" + Encoding.ASCII.GetString(sysname).TrimEnd('\0');
        var eventDir = Directory.Exists(dir) ? Directory.GetDirectories(dir, "event*").FirstOrDefault() : null;
        if (eventDir == null)
            return "No event node under " + dir;

        var node = "/dev/input/" + Path.GetFileName(eventDir);
        int fd = open(node, ORdwr);
        if (fd < 0)
            return Error("open " + node).Message;
        try
        {
            // ff_effect: type at 0, id at 2, replay length at 10, rumble strong and weak
            // magnitudes at 16 and 18.
            var effect = new byte[48];
            BinaryPrimitives.WriteUInt16LittleEndian(effect, FfRumble);
            // Id -1 asks the kernel for a new id, which EVIOCSFF writes back and which is read
            // after the call.
            BinaryPrimitives.WriteInt16LittleEndian(effect.AsSpan(2), -1);
            BinaryPrimitives.WriteUInt16LittleEndian(effect.AsSpan(10), 400); // replay.length, ms
            BinaryPrimitives.WriteUInt16LittleEndian(effect.AsSpan(16), 0xc000);
            BinaryPrimitives.WriteUInt16LittleEndian(effect.AsSpan(18), 0x8000);
            // Uploading and playing here reach this pad's reader thread as uinput requests, so a
            // working test also raises FeedbackReceived.
            if (ioctl(fd, EviocSff, effect) < 0)
                return Error("EVIOCSFF on " + node).Message;
            short id = BinaryPrimitives.ReadInt16LittleEndian(effect.AsSpan(2));

            var ev = new byte[EventSize];
            PutEvent(ev, EvFf, (ushort)id, 1);
            if (write(fd, ev, ev.Length) < 0)
                return Error("EV_FF play on " + node).Message;
            // Blocks the caller for the effect's length before stopping and removing it.
            Thread.Sleep(400);
            PutEvent(ev, EvFf, (ushort)id, 0);
            write(fd, ev, ev.Length);
            ioctl(fd, EviocRmff, id);
            return $"Played FF_RUMBLE on {node} (effect {id}, strong 0xc000, weak 0x8000, 400 ms)";
        }
        finally
        {
            close(fd);
        }
    }

    /// <summary>
    /// Destroy first so the reader's read fails and it returns, join it, then close; closing first
    /// would leave the reader on a closed descriptor. A second Dispose returns at once.
    /// </summary>
    public void Dispose()
    {
        if (_fd < 0)
            return;
        // After UI_DEV_DESTROY the descriptor reads ENODEV, which ends the reader.
        ioctl(_fd, UiDevDestroy, 0);
        _reader?.Join();
        lock (_state)
        {
            close(_fd);
            _fd = -1;
        }
    }

    void Set(ushort type, ushort code, int value)
    {
        lock (_state)
            _state[(type, code)] = value;
    }

    /// <summary>
    /// On DualShock4 the trigger also presses BtnTl2/BtnTr2 for any value above 0.
    /// </summary>
    void SetTrigger(ushort axis, byte value)
    {
        Set(EvAbs, axis, value);
        if (_ds4)
            Set(EvKey, axis == AbsZ ? BtnTl2 : BtnTr2, value > 0 ? 1 : 0);
    }

    // XInput values take up as positive, evdev as negative.
    void SetStick(ushort axisX, ushort axisY, short x, short y)
    {
        // Examples: y = -32768 negates to 32768 and is clamped to 32767. On DualShock4, x -32768 →
        // 0, 0 → 128, 32767 → 255, and y 32767 flips to -32767, giving -128 + 128 = 0.
        int flippedY = Math.Min(-y, short.MaxValue);
        Set(EvAbs, axisX, _ds4 ? (x >> 8) + 128 : x);
        Set(EvAbs, axisY, _ds4 ? (flippedY >> 8) + 128 : flippedY);
    }

    // DualShock 4 report values: 128 is the centre and up is below it, as in evdev.
    void SetStickByte(ushort axisX, ushort axisY, byte x, byte y)
    {
        // Xbox layout: 0 → -32768, 128 → 0, 255 → 32512; y is not flipped because these bytes
        // already grow downwards.
        Set(EvAbs, axisX, _ds4 ? x : (x - 128) * 256);
        Set(EvAbs, axisY, _ds4 ? y : (y - 128) * 256);
    }

    void ReadFeedback()
    {
        // Room for 16 events per read; a trailing partial event fails the loop test and is
        // skipped.
        var buf = new byte[EventSize * 16];
        while (true)
        {
            // poll does not wake on UI_DEV_DESTROY, but read then fails with ENODEV.
            WaitReadable(_fd, 100);
            // The descriptor is nonblocking: EAGAIN (11) after a poll timeout loops again, and any
            // other error ends the thread, which is how Dispose stops it.
            int n = (int)read(_fd, buf, buf.Length);
            if (n < 0 && Marshal.GetLastPInvokeError() != 11) // EAGAIN
                return;
            for (int i = 0; i + EventSize <= n; i += EventSize)
            {
                var ev = buf.AsSpan(i);
                ushort type = BinaryPrimitives.ReadUInt16LittleEndian(ev[16..]);
                ushort code = BinaryPrimitives.ReadUInt16LittleEndian(ev[18..]);
                int value = BinaryPrimitives.ReadInt32LittleEndian(ev[20..]);
                // EV_UINPUT events carry a request id for an upload or erase; EV_FF events carry
                // an effect id and a play (>0) or stop value.
                if (type == EvUinput)
                    AnswerFfRequest(code, value);
                else if (type == EvFf)
                    PlayEffect(code, value);
            }
        }
    }

    void AnswerFfRequest(ushort code, int requestId)
    {
        // BEGIN fills the buffer with the effect being uploaded; END hands it back with retval
        // still 0, completing the uploader's request.
        if (code == UiFfUpload)
        {
            // struct uinput_ff_upload: request_id, retval, then the ff_effect (id at 10, rumble magnitudes at 24 and 26).
            var upload = new byte[104];
            BinaryPrimitives.WriteInt32LittleEndian(upload, requestId);
            if (ioctl(_fd, UiBeginFfUpload, upload) < 0)
                return;
            short id = BinaryPrimitives.ReadInt16LittleEndian(upload.AsSpan(10));
            ushort strong = BinaryPrimitives.ReadUInt16LittleEndian(upload.AsSpan(24));
            ushort weak = BinaryPrimitives.ReadUInt16LittleEndian(upload.AsSpan(26));
            lock (_effects)
                _effects[id] = (strong, weak);
            ioctl(_fd, UiEndFfUpload, upload);
            _ffLog?.Invoke($"FF upload effect {id}: strong={strong} weak={weak}");
        }
        else if (code == UiFfErase)
        {
            // struct uinput_ff_erase: request_id, retval, effect_id.
            var erase = new byte[12];
            BinaryPrimitives.WriteInt32LittleEndian(erase, requestId);
            if (ioctl(_fd, UiBeginFfErase, erase) < 0)
                return;
            // The effect id is read as int32 at offset 8; upload ids are shorts and widen to the
            // same int key.
            int id = BinaryPrimitives.ReadInt32LittleEndian(erase.AsSpan(8));
            lock (_effects)
                _effects.Remove(id);
            ioctl(_fd, UiEndFfErase, erase);
            _ffLog?.Invoke($"FF erase effect {id}");
        }
    }

    /// <summary>
    /// A stop, or a play of an id never uploaded, reports zero magnitudes.
    /// </summary>
    void PlayEffect(ushort id, int value)
    {
        (ushort Strong, ushort Weak) effect = default;
        if (value > 0)
        {
            lock (_effects)
                _effects.TryGetValue(id, out effect);
        }
        _ffLog?.Invoke($"FF {(value > 0 ? "play" : "stop")} effect {id}: strong={effect.Strong} weak={effect.Weak}");
        // Only the high byte of each 16-bit magnitude is passed: 0xc000 → 192, 0x8000 → 128.
        // Raised on the reader thread, so handlers run there.
        FeedbackReceived?.Invoke((byte)(effect.Strong >> 8), (byte)(effect.Weak >> 8), Array.Empty<byte>());
    }
}
