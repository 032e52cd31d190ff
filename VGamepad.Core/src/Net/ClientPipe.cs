using System;
using System.Net.Sockets;

namespace VGamepad.Core.Net {
	/// <summary>
	/// This class manages a single udp client from server's perspective
	/// </summary>
	public sealed class ClientPipe {
		readonly Socket _socket;
		readonly Action<byte[]> _customSend;

		public ClientPipe(Socket socket) => _socket = socket ?? throw new ArgumentNullException(nameof(socket));

		public ClientPipe(Action<byte[]> customSend) => _customSend = customSend ?? throw new ArgumentNullException(nameof(customSend));

		public void Send(byte[] data) {
			if ((data?.Length ?? 0) == 0)
				return;

			// Sin socket: envío mediante callback personalizado.
			if (_customSend != null) {
				try { _customSend(data); } catch { }
				return;
			}

			// Send asynchronous because the server will be the one blocking the entire time
			// doing this synchronously would cause packet loss
			if (_socket != null) {
				try {
					_socket.BeginSend(data, 0, data.Length, SocketFlags.None, _ => { }, _socket);
				} catch { }
			}
		}
	}
}
