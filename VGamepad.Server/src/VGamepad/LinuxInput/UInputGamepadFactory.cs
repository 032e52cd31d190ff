using VGamepad.Core.Abstractions;

namespace VGamepad.LinuxInput;

/// <summary>Virtual Xbox 360 and DualShock 4 pads on /dev/uinput, unconnected until Connect().</summary>
public sealed class UInputGamepadFactory : IVirtualGamepadFactory
{
    public IVirtualGamepad Create(GamepadType type, string deviceName) => new UInputGamepad(type, deviceName);
}
