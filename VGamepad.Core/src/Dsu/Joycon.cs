/*
 * Holds one DSU pad's state: an id fixed at construction, a random MAC address, a caller-updated
 * timestamp and packet counter, and the latest accelerometer and gyroscope vectors.
 */
using System.Net.NetworkInformation;
using System.Numerics;

namespace VGamepad.Core.Dsu {
	public sealed class Joycon {
		// Timestamp
		public ulong Timestamp { get; set; }
		// Packet counter
		public int PacketCounter { get; set; }
		// Left - 1, Right - 2
		public int PadId { get; }
		// Some device mac address to uniquely identify controllers, will be randomized
		public PhysicalAddress PadMacAddress { get; } = new PhysicalAddress(
			new byte[] { (byte)RandomMaker.Next(0x1, 0xFF), (byte)RandomMaker.Next(0x1, 0xFF),
				(byte)RandomMaker.Next(0x1, 0xFF), (byte)RandomMaker.Next(0x1, 0xFF),
				(byte)RandomMaker.Next(0x1, 0xFF), (byte)RandomMaker.Next(0x1, 0xFF) });
		/// <summary>
		/// All instances share this generator, and each MAC byte comes from Next(0x1, 0xFF), so
		/// each byte is between 1 and 254.
		/// </summary>
		static readonly Random RandomMaker = new Random();

		Vector3 _acc;
		Vector3 _gyr;

		public Joycon(int id = 0) {
			PadId = id;
		}

		public Vector3 GetGyro() => _gyr;
		public Vector3 GetAccel() => _acc;

		public void SetAccel(Vector3 accel) => _acc = accel;

		public void SetGyro(Vector3 gyro) => _gyr = gyro;
	}
}
