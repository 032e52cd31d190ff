/*
 * Runs a UDP server for the DSU motion protocol: Start binds a socket and launches a background
 * receive loop, and NewReportIncoming is called for each new controller report to push it to
 * subscribers. Each incoming request is checked for the DSUC magic, length and CRC32. It is then
 * answered with the protocol version or per-slot pad info, or recorded as a subscription in
 * _clients. Pads are kept in _pads by PadId and clients in _clients by endpoint, each dictionary
 * locked on its own. A client gets pad data only while its last request and the matching
 * subscription are under five seconds old, and stale clients are dropped while sending.
 */
using System.Buffers.Binary;
using System.IO.Hashing;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using VGamepad.Core.Net;

namespace VGamepad.Core.Dsu {
	/// <summary>
	/// Cemuhook DSU (protocol 1001) server: emulators subscribe over UDP and receive the motion of the added pads
	/// </summary>
	public sealed class UdpServer {
		/// <summary>
		/// ProtocolVersion goes in bytes 4–5 of every reply and in the version reply's payload; the
		/// Msg values are the message types read and written at offset 16.
		/// </summary>
		const ushort ProtocolVersion = 1001;
		const uint MsgVersion = 0x100000;
		const uint MsgPorts = 0x100001;
		const uint MsgPadData = 0x100002;
		static readonly TimeSpan ClientTimeout = TimeSpan.FromSeconds(5);

		/// <summary>
		/// Chosen once per instance and written at offset 12 of every outgoing packet.
		/// </summary>
		readonly uint _serverId = (uint)Random.Shared.Next();
		readonly Dictionary<int, Joycon> _pads = new Dictionary<int, Joycon>();
		readonly Dictionary<EndPoint, Client> _clients = new Dictionary<EndPoint, Client>();
		Socket? _socket;

		/// <summary>
		/// Each timestamp marks one kind of subscription; AllPads starts at MinValue, so a new
		/// client gets no pads until it asks.
		/// </summary>
		sealed class Client {
			public readonly ClientPipe Pipe;
			public DateTime LastSeen;
			public DateTime AllPads = DateTime.MinValue;
			public readonly Dictionary<int, DateTime> Slots = new Dictionary<int, DateTime>();
			public readonly Dictionary<PhysicalAddress, DateTime> Macs = new Dictionary<PhysicalAddress, DateTime>();

			public Client(ClientPipe pipe) => Pipe = pipe;
		}

		public bool IsListening { get; private set; }

		public int ControllerCount {
			get { lock (_pads) return _pads.Count; }
		}

		public bool Start(IPAddress ip, int port) {
			var socket = new Socket(ip.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
			try {
				socket.Bind(new IPEndPoint(ip, port));
			} catch (SocketException) {
				socket.Dispose();
				return false;
			}
			_socket = socket;
			IsListening = true;
			_ = ReceiveLoop(socket);
			return true;
		}

		public void Stop() {
			IsListening = false;
			try { _socket?.Close(); } catch { }
			lock (_clients)
				_clients.Clear();
		}

		public void AddJoyCons(Joycon joy) {
			lock (_pads)
				_pads[joy.PadId] = joy;
		}

		public void RemoveJoyCon(Joycon joy) {
			lock (_pads)
				_pads.Remove(joy.PadId);
		}

		public void NewReportIncoming(Joycon joy) {
			// 80 data bytes make a 100-byte packet; d starts after the 20-byte header, so its
			// offsets are payload offsets. The packet is built and sealed once, and the same array
			// goes to every target.
			var p = NewPacket(MsgPadData, 80);
			var d = p.AsSpan(20);
			WritePadInfo(d, (byte)joy.PadId, joy);
			d[11] = 1;
			BinaryPrimitives.WriteUInt32LittleEndian(d.Slice(12), (uint)joy.PacketCounter);
			d[20] = d[21] = d[22] = d[23] = 128;
			BinaryPrimitives.WriteUInt64LittleEndian(d.Slice(48), joy.Timestamp);
			var acc = joy.GetAccel();
			var gyr = joy.GetGyro();
			BinaryPrimitives.WriteSingleLittleEndian(d.Slice(56), acc.X);
			BinaryPrimitives.WriteSingleLittleEndian(d.Slice(60), acc.Y);
			BinaryPrimitives.WriteSingleLittleEndian(d.Slice(64), acc.Z);
			BinaryPrimitives.WriteSingleLittleEndian(d.Slice(68), gyr.X);
			BinaryPrimitives.WriteSingleLittleEndian(d.Slice(72), gyr.Y);
			BinaryPrimitives.WriteSingleLittleEndian(d.Slice(76), gyr.Z);
			Seal(p);

			var now = DateTime.UtcNow;
			var targets = new List<ClientPipe>();
			// Targets are collected under the lock and sent to after it is released, so Send never
			// holds _clients against the receive loop; ToList lets entries be removed during the
			// loop.
			lock (_clients) {
				foreach (var kv in _clients.ToList()) {
					var c = kv.Value;
					// Example with the 5 s timeout: a client that asked for slot 1 at t=0 and
					// never asks again gets slot 1 reports until t=5, then is removed at the next
					// report.
					if (!Fresh(c.LastSeen, now))
						_clients.Remove(kv.Key);
					else if (Fresh(c.AllPads, now)
						|| (c.Slots.TryGetValue(joy.PadId, out var s) && Fresh(s, now))
						|| (c.Macs.TryGetValue(joy.PadMacAddress, out var m) && Fresh(m, now)))
						targets.Add(c.Pipe);
				}
			}
			foreach (var pipe in targets)
				pipe.Send(p);
		}

		/// <summary>
		/// Strictly less, so a timestamp exactly 5 s old is stale; MinValue is always stale.
		/// </summary>
		static bool Fresh(DateTime seen, DateTime now) => now - seen < ClientTimeout;

		async Task ReceiveLoop(Socket socket) {
			var buffer = new byte[1024];
			// Stop clears IsListening before closing, so a SocketException from the aborted
			// receive reaches the while test and ends the loop instead of retrying.
			while (IsListening) {
				SocketReceiveFromResult r;
				try {
					r = await socket.ReceiveFromAsync(buffer, SocketFlags.None, new IPEndPoint(IPAddress.Any, 0));
				} catch (ObjectDisposedException) {
					return;
				} catch (SocketException) {
					continue;
				}
				// Exceptions from a malformed request, such as a payload too short to index, are
				// dropped so one bad datagram does not end the loop.
				try { Handle(socket, buffer, r.ReceivedBytes, r.RemoteEndPoint); } catch { }
			}
		}

		void Handle(Socket socket, byte[] buffer, int length, EndPoint remote) {
			// The length field counts the bytes after the first 16: a 20-byte header with 12 data
			// bytes carries 16.
			if (length < 20 || Encoding.ASCII.GetString(buffer, 0, 4) != "DSUC"
				|| BinaryPrimitives.ReadUInt16LittleEndian(buffer.AsSpan(6)) != length - 16)
				return;
			uint crc = BinaryPrimitives.ReadUInt32LittleEndian(buffer.AsSpan(8));
			// The CRC is computed with its own field zeroed, the same way Seal computes it.
			buffer[8] = buffer[9] = buffer[10] = buffer[11] = 0;
			if (Crc32.HashToUInt32(buffer.AsSpan(0, length)) != crc)
				return;

			var data = buffer.AsSpan(20, length - 20);
			switch (BinaryPrimitives.ReadUInt32LittleEndian(buffer.AsSpan(16))) {
				case MsgVersion: {
					var p = NewPacket(MsgVersion, 2);
					BinaryPrimitives.WriteUInt16LittleEndian(p.AsSpan(20), ProtocolVersion);
					socket.SendTo(Seal(p), remote);
					break;
				}
				case MsgPorts: {
					// Payload is an int32 count, then one slot byte per entry; the count is capped
					// by the bytes present, a negative count sends nothing, and each slot gets its
					// own 32-byte reply.
					int count = Math.Min(BinaryPrimitives.ReadInt32LittleEndian(data), data.Length - 4);
					for (int i = 0; i < count; i++) {
						byte slot = data[4 + i];
						Joycon? joy;
						lock (_pads)
							_pads.TryGetValue(slot, out joy);
						var p = NewPacket(MsgPorts, 12);
						WritePadInfo(p.AsSpan(20), slot, joy);
						socket.SendTo(Seal(p), remote);
					}
					break;
				}
				case MsgPadData: {
					var now = DateTime.UtcNow;
					lock (_clients) {
						// A pad-data request both registers the endpoint and refreshes its
						// subscription; reports return through a pipe that sends from this socket
						// to the same endpoint.
						if (!_clients.TryGetValue(remote, out var c)) {
							c = new Client(new ClientPipe(bytes => socket.SendTo(bytes, remote)));
							_clients[remote] = c;
						}
						c.LastSeen = now;
						byte flags = data[0];
						// flags 0 subscribes to all pads, bit 1 to the slot in data[1], bit 2 to
						// the MAC in data[2..7]; both bits may be set together.
						if (flags == 0)
							c.AllPads = now;
						if ((flags & 1) != 0)
							c.Slots[data[1]] = now;
						if ((flags & 2) != 0)
							c.Macs[new PhysicalAddress(data.Slice(2, 6).ToArray())] = now;
					}
					break;
				}
			}
		}

		// Slot, state, model, connection type, MAC, battery
		static void WritePadInfo(Span<byte> d, byte slot, Joycon? joy) {
			// With no pad only the slot byte is written; the rest stays zero from NewPacket.
			d[0] = slot;
			if (joy == null)
				return;
			d[1] = 2;
			d[2] = 2;
			d[3] = 2;
			joy.PadMacAddress.GetAddressBytes().CopyTo(d.Slice(4));
			d[10] = 0x05;
		}

		/// <summary>
		/// Header layout: magic, version, length, a CRC field at 8 left zero, server id, message
		/// type.
		/// </summary>
		byte[] NewPacket(uint type, int dataLength) {
			var p = new byte[20 + dataLength];
			Encoding.ASCII.GetBytes("DSUS").CopyTo(p, 0);
			BinaryPrimitives.WriteUInt16LittleEndian(p.AsSpan(4), ProtocolVersion);
			BinaryPrimitives.WriteUInt16LittleEndian(p.AsSpan(6), (ushort)(p.Length - 16));
			BinaryPrimitives.WriteUInt32LittleEndian(p.AsSpan(12), _serverId);
			BinaryPrimitives.WriteUInt32LittleEndian(p.AsSpan(16), type);
			return p;
		}

		/// <summary>
		/// The hash covers the whole array including bytes 8–11, so it relies on them still being
		/// zero as NewPacket leaves them; call it once, after the payload is final.
		/// </summary>
		static byte[] Seal(byte[] p) {
			BinaryPrimitives.WriteUInt32LittleEndian(p.AsSpan(8), Crc32.HashToUInt32(p));
			return p;
		}
	}
}
