using VGamepad.Core.Abstractions;
using static VGamepad.LinuxInput.UInput;

namespace VGamepad.LinuxInput;

/// <summary>One uinput device for mouse mode (pointer, wheels, left/right button) and the WASD and hotkey keys.</summary>
public sealed class UInputMouseKeyboard : IInputInjector
{
    const ushort RelX = 0, RelY = 1, RelHwheel = 6, RelWheel = 8, RelWheelHiRes = 0x0b, RelHwheelHiRes = 0x0c;
    const ushort BtnLeft = 0x110, BtnRight = 0x111;
    const int Notch = 120;

    static readonly Dictionary<string, ushort> KeyCodes = BuildKeyCodes();
    int _fd = -1;
    int _wheel;
    int _hwheel;

    public UInputMouseKeyboard()
    {
        ushort[] rels = [RelX, RelY, RelWheel, RelHwheel, RelWheelHiRes, RelHwheelHiRes];
        var keys = KeyCodes.Values.Append(BtnLeft).Append(BtnRight).Distinct();
        try
        {
            _fd = Create("VGamepad Mouse and Keyboard", 0, 0, 0, 0,
                rels.Select(r => (EvRel, r)).Concat(keys.Select(k => (EvKey, k))), []);
        }
        catch (IOException) { }
    }

    public bool Available => _fd >= 0;

    public void MoveMouse(int dx, int dy) => Send((EvRel, RelX, dx), (EvRel, RelY, dy));

    /// <summary>Windows wheel deltas (120 a notch, positive up/right): hi-res at once, whole notches of the running total.</summary>
    public void Scroll(int vertical, int horizontal)
    {
        _wheel += vertical;
        _hwheel += horizontal;
        int notches = _wheel / Notch, hnotches = _hwheel / Notch;
        _wheel -= notches * Notch;
        _hwheel -= hnotches * Notch;
        Send((EvRel, RelWheelHiRes, vertical), (EvRel, RelHwheelHiRes, horizontal),
            (EvRel, RelWheel, notches), (EvRel, RelHwheel, hnotches));
    }

    public void LeftClick(bool press) => Send((EvKey, BtnLeft, press ? 1 : 0));
    public void RightClick(bool press) => Send((EvKey, BtnRight, press ? 1 : 0));

    /// <summary>Presses the chord's keys in order, releases them in reverse; unknown names are left out.</summary>
    public void KeyChord(string chord, bool press)
    {
        var codes = chord.Split('+', StringSplitOptions.TrimEntries)
            .Where(KeyCodes.ContainsKey).Select(name => KeyCodes[name]).ToList();
        if (!press)
            codes.Reverse();
        Send(codes.Select(code => (EvKey, code, press ? 1 : 0)).ToArray());
    }

    public void Key(string keyName, bool pressed) => KeyChord(keyName, pressed);

    public void Dispose()
    {
        if (_fd < 0)
            return;
        ioctl(_fd, UiDevDestroy, 0);
        close(_fd);
        _fd = -1;
    }

    void Send(params (ushort Type, ushort Code, int Value)[] events)
    {
        if (_fd >= 0)
            Emit(_fd, events);
    }

    static Dictionary<string, ushort> BuildKeyCodes()
    {
        var keys = new Dictionary<string, ushort>(StringComparer.OrdinalIgnoreCase)
        {
            ["Super"] = 125, ["Win"] = 125, ["Meta"] = 125, ["Alt"] = 56, ["Ctrl"] = 29, ["Shift"] = 42,
            ["ESC"] = 1, ["TAB"] = 15, ["PRTSC"] = 99, ["F11"] = 87, ["F12"] = 88,
        };
        // Linux key codes run along the keyboard rows.
        foreach (var (row, first) in new[] { ("1234567890", 2), ("QWERTYUIOP", 16), ("ASDFGHJKL", 30), ("ZXCVBNM", 44) })
        {
            for (int i = 0; i < row.Length; i++)
                keys[row[i].ToString()] = (ushort)(first + i);
        }
        for (int i = 1; i <= 10; i++)
            keys["F" + i] = (ushort)(58 + i);
        return keys;
    }
}
