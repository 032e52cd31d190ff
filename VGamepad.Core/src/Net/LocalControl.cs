/*
 * Constants shared by the local control channel: its port and three command strings.
 */
namespace VGamepad.Core.Net {
	public static class LocalControl {
		public const int Port = 15322;
		public const string StatusCommand = "status";
		public const string ShockTestCommand = "shocktest";
		public const string ShockTestUinputCommand = "shocktest-uinput";
	}
}
