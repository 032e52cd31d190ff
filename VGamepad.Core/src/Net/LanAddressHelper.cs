/*
 * Lists the machine's usable IPv4 addresses by scanning interfaces that are up, not loopback and
 * not matched as virtual by name. Their addresses are sorted into a gateway group or a no-gateway
 * group, and the gateway group is returned whenever it is non-empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Net.NetworkInformation;

namespace VGamepad.Core.Net
{
	public static class LanAddressHelper
	{
		public static IReadOnlyList<IPAddress> GetLanIpv4Addresses()
		{
			var preferred = new List<IPAddress>();  // LAN real (con gateway)
			var fallback = new List<IPAddress>();   // Link-local / VPN

			foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
			{
				if (nic.OperationalStatus != OperationalStatus.Up)
					continue;

				if (nic.NetworkInterfaceType == NetworkInterfaceType.Loopback)
					continue;

				if (IsVirtual(nic))
					continue;

				var ips = nic.GetIPProperties().UnicastAddresses
					.Select(u => u.Address)
					.Where(a => a.AddressFamily == AddressFamily.InterNetwork)
					.Where(a => !IPAddress.IsLoopback(a))
					.ToList();

				if (ips.Count == 0)
					continue;

				// A gateway counts only if it is IPv4 and not 0.0.0.0.
				bool hasGateway = nic.GetIPProperties()
					.GatewayAddresses
					.Any(g =>
						g.Address != null &&
						g.Address.AddressFamily == AddressFamily.InterNetwork &&
						!g.Address.Equals(IPAddress.Any));

				if (hasGateway)
					preferred.AddRange(ips);
				else
					fallback.AddRange(ips);
			}

			return preferred.Count > 0
				? preferred.Distinct().ToList()
				: fallback.Distinct().ToList();
		}

		public static string? GetPrimaryLanIpv4()
		{
			var ips = GetLanIpv4Addresses();
			return ips.Count > 0 ? ips[0].ToString() : null;
		}

		static readonly string[] VirtualMarkers =
		{
			"docker", "veth", "virbr", "vmware", "hyper-v",
			"wsl", "vpn", "tun", "tap", "vboxnet", "virtualbox host"
		};

		static bool IsVirtual(NetworkInterface nic)
		{
			// Matching is a lowercase substring test on the name plus the description, so "tun0"
			// matches the "tun" marker.
			var label = (nic.Name + " " + nic.Description).ToLowerInvariant();
			return VirtualMarkers.Any(m => label.Contains(m));
		}
	}
}
