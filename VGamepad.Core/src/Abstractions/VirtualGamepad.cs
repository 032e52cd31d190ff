/*
 * Contracts that platform code implements: a factory creates an IVirtualGamepad for a GamepadType
 * and device name, and the pad exposes setters for buttons, D-pad, sticks and triggers, plus
 * Submit and a feedback event. IInputInjector drives the mouse and keyboard, and INotifier shows
 * timed messages.
 */
using System;

namespace VGamepad.Core.Abstractions {
	public enum GamepadType { Xbox360, DualShock4 }

	public interface IVirtualGamepad : IDisposable {
		GamepadType Type { get; }
		string DeviceName { get; }
		bool Connected { get; }
		event Action<byte, byte, byte[]>? FeedbackReceived;
		void SetFfDebugLog(Action<string>? log);
		string? TryPlayEvdevRumbleTest();
		void Connect();
		void Reset();
		void SetButton(string name, bool pressed);
		void SetDPad(string name, bool pressed);
		void ClearDPad();
		/// <summary>
		/// Sticks come in two forms: signed short axes here and byte axes in the Byte variants
		/// below.
		/// </summary>
		void SetLeftStick(short x, short y);
		void SetRightStick(short x, short y);
		void SetLeftStickByte(byte x, byte y);
		void SetRightStickByte(byte x, byte y);
		void SetLeftTrigger(byte value);
		void SetRightTrigger(byte value);
		void CenterSticks();
		void Submit();
	}

	public interface IVirtualGamepadFactory {
		IVirtualGamepad Create(GamepadType type, string deviceName);
	}

	public interface IInputInjector : IDisposable {
		bool Available { get; }
		void MoveMouse(int dx, int dy);
		void Scroll(int vertical, int horizontal);
		void LeftClick(bool press);
		void RightClick(bool press);
		/// <summary>Press/release a key chord such as "ALT+TAB" or "Q".</summary>
		void KeyChord(string chord, bool press);
		/// <summary>Press/release a named key (e.g. F11, ESC, TAB, PRTSC).</summary>
		void Key(string keyName, bool pressed);
	}

	public interface INotifier {
		/// <summary>
		/// Callers that omit timeoutMs get 5000 milliseconds.
		/// </summary>
		void Show(string title, string body, int timeoutMs = 5000);
	}
}
