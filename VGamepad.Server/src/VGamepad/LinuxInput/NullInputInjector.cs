/*
 * Accepts every mouse and keyboard call and does nothing, reporting Available as false so callers
 * know no device exists.
 */
using VGamepad.Core.Abstractions;

namespace VGamepad.LinuxInput;

/// <summary>Gamepad-only mode: no mouse or keyboard device.</summary>
public sealed class NullInputInjector : IInputInjector
{
    public bool Available => false;
    public void MoveMouse(int dx, int dy) { }
    public void Scroll(int vertical, int horizontal) { }
    public void LeftClick(bool press) { }
    public void RightClick(bool press) { }
    public void KeyChord(string chord, bool press) { }
    public void Key(string keyName, bool pressed) { }
    public void Dispose() { }
}
