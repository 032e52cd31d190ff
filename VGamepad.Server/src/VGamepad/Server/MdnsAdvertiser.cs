/*
 * Advertises this server on the local network over multicast DNS as a "_vgamepad._tcp" service on
 * the given port, so clients can find it. Start builds the service profile from the LAN IPv4
 * addresses and starts multicast only on interfaces that pass FilterLanNetworkInterfaces. It
 * advertises once, then re-announces every two seconds on a background task. The fields Start sets
 * are shared by that task and by Dispose, which cancels the loop and tears down the services.
 */
using Makaretu.Dns;

namespace VGamepad.Server;

public sealed class MdnsAdvertiser : IDisposable
{
    private MulticastService? _multicast;
    private ServiceDiscovery? _discovery;
    private ServiceProfile? _profile;
    private CancellationTokenSource? _cts;

    public void Start(int port)
    {
        var addresses = VGamepad.Core.Net.LanAddressHelper.GetLanIpv4Addresses().ToList();
        // With no LAN address found, loopback is used so the profile still has one address and
        // addresses[0] below exists.
        if (addresses.Count == 0)
            addresses.Add(System.Net.IPAddress.Loopback);

        _profile = new ServiceProfile(
            "VGamepadServer",
            "_vgamepad._tcp",
            (ushort)port,
            addresses);
        _profile.AddProperty("vendor", "garvarix");
        _profile.AddProperty("version", "1.0");
        _profile.AddProperty("ipv4", addresses[0].ToString());

        _multicast = new MulticastService(nics => nics.Where(FilterLanNetworkInterfaces));
        _discovery = new ServiceDiscovery(_multicast);

        _multicast.Start();
        _discovery.Advertise(_profile);

        _cts = new CancellationTokenSource();
        // Fire-and-forget loop: an Announce failure is swallowed so announcing carries on at the
        // next tick.
        _ = Task.Run(async () =>
        {
            while (!_cts.IsCancellationRequested)
            {
                try
                {
                    _discovery.Announce(_profile);
                }
                catch { /* ignore re-announce errors */ }

                try
                {
                    // Cancelling the token makes the delay throw, which breaks the loop at once
                    // instead of after the full two seconds.
                    await Task.Delay(TimeSpan.FromSeconds(2), _cts.Token);
                }
                catch
                {
                    break;
                }
            }
        });
    }

    /// <summary>Skip Docker, VMs, VPNs, loopback.</summary>
    private static bool FilterLanNetworkInterfaces(System.Net.NetworkInformation.NetworkInterface nic)
    {
        if (nic.OperationalStatus != System.Net.NetworkInformation.OperationalStatus.Up)
            return false;
        if (nic.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Loopback)
            return false;

        // Name and description are joined and lowercased so a keyword in either matches regardless
        // of case; these are substring tests, so any name merely containing "tun" or "tap" is
        // rejected.
        var name = (nic.Name + " " + nic.Description).ToLowerInvariant();
        if (name.Contains("docker") ||
            name.Contains("veth") ||
            name.Contains("virbr") ||
            name.Contains("vmware") ||
            name.Contains("hyper-v") ||
            name.Contains("wsl") ||
            name.Contains("vpn") ||
            name.Contains("tun") ||
            name.Contains("tap"))
            return false;

        // An interface passes only if it has at least one IPv4 unicast address.
        return nic.GetIPProperties().UnicastAddresses.Any(a => a.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork);
    }

    public void Dispose()
    {
        // Each teardown step is wrapped on its own so one failing step does not skip the rest.
        _cts?.Cancel();
        try { _discovery?.Dispose(); } catch { }
        try { _multicast?.Stop(); } catch { }
        try { _multicast?.Dispose(); } catch { }
    }
}
