/*
 * Decides whether a peer may talk to the service at all: this PC always may, and another PC only
 * when its address is in lanAllow. An IPv4 address that arrives mapped into IPv6 is compared as
 * IPv4, so "192.168.1.20" in the list matches ::ffff:192.168.1.20.
 */
using System.Net;

namespace CALTENIX.MachineService;

public static class NetAllow
{
    public static bool Allowed(IPAddress? peer, IEnumerable<string> allow)
    {
        if (peer is null) return false;
        if (peer.IsIPv4MappedToIPv6) peer = peer.MapToIPv4();
        if (IPAddress.IsLoopback(peer)) return true;
        return allow.Any(a => IPAddress.TryParse(a.Trim(), out var ip) && ip.Equals(peer));
    }
}
