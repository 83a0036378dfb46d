using System.Net;

namespace PelbeNia.Scanner.Collectors.Network.ArpCache;

/// <summary>
/// Reads the OS's local ARP/neighbor cache — addresses the OS already knows about on the attached
/// network without this collector having to probe them itself.
///
/// This is strictly a cache READ. It does not send ARP requests, does not modify the cache, and
/// requires nothing more than ordinary (not elevated) read access to the documented iphlpapi.dll
/// GetIpNetTable API.
/// </summary>
public interface IArpCacheReader
{
    /// <summary>
    /// Every non-invalid IPv4 entry currently in the OS ARP cache, keyed by IP address, with the
    /// matching MAC address formatted "AA:BB:CC:DD:EE:FF". Returns an empty dictionary on any failure
    /// (native error, unexpected format, unsupported platform) — ARP lookups are an optimization, so a
    /// cache read that cannot be trusted must never fail the whole collector run.
    /// </summary>
    IReadOnlyDictionary<IPAddress, string> Read();
}
