namespace PelbeNia.Scanner.Collectors.Wifi.Interop;

/// <summary>
/// The Native Wifi queries the sampler makes. A query that fails, the WLAN service or
/// <c>wlanapi.dll</c> being absent included, is a failed result with its message, never an exception.
/// </summary>
public interface IWlanClient : IDisposable
{
    WlanQueryResult<IReadOnlyList<WlanInterfaceInfo>> EnumerateInterfaces();

    /// <summary>A succeeded result with a null value means the interface is not connected.</summary>
    WlanQueryResult<WlanConnectionInfo> GetCurrentConnection(Guid interfaceGuid);

    WlanQueryResult<IReadOnlyList<WlanBssEntryInfo>> GetBssEntries(Guid interfaceGuid);

    WlanQueryResult<IReadOnlyList<WlanAvailableNetworkInfo>> GetAvailableNetworks(Guid interfaceGuid);

    /// <summary>How many WLAN notifications arrived since the client subscribed.</summary>
    int NativeNotificationCount { get; }
}

/// <summary>The value of one WLAN query, or the message of its failure.</summary>
public sealed class WlanQueryResult<T>
{
    public required bool Succeeded { get; init; }
    public T? Value { get; init; }
    public string? ErrorMessage { get; init; }

    public static WlanQueryResult<T> Success(T? value) => new() { Succeeded = true, Value = value };

    public static WlanQueryResult<T> Failure(string errorMessage) => new() { Succeeded = false, ErrorMessage = errorMessage };
}

/// <summary>One wireless interface; <see cref="StateCode"/> is a WLAN_INTERFACE_STATE (1 = connected).</summary>
public sealed class WlanInterfaceInfo
{
    public required Guid InterfaceGuid { get; init; }
    public required string Description { get; init; }
    public required uint StateCode { get; init; }
}

/// <summary>The association and security attributes of the current connection.</summary>
public sealed class WlanConnectionInfo
{
    public string? Ssid { get; init; }
    /// <summary>Colon-separated, upper-case hex, as <see cref="WlanBssEntryInfo.Bssid"/>.</summary>
    public string? Bssid { get; init; }
    public uint? SignalQualityPercent { get; init; }
    public uint PhyTypeCode { get; init; }
    public uint AuthAlgorithmCode { get; init; }
    public uint CipherAlgorithmCode { get; init; }
    public uint? ReceiveRateKbps { get; init; }
    public uint? TransmitRateKbps { get; init; }
}

/// <summary>One access point heard in the last scan.</summary>
public sealed class WlanBssEntryInfo
{
    public string? Ssid { get; init; }
    public required string Bssid { get; init; }
    public int RssiDbm { get; init; }
    public uint LinkQualityPercent { get; init; }
    public uint ChannelCenterFrequencyKHz { get; init; }
    public uint PhyTypeCode { get; init; }
}

/// <summary>One network (SSID) in the available-network list.</summary>
public sealed class WlanAvailableNetworkInfo
{
    public string? Ssid { get; init; }
    public uint NumberOfBssids { get; init; }
    public bool Connectable { get; init; }
    public uint SignalQualityPercent { get; init; }
    public bool SecurityEnabled { get; init; }
    public uint AuthAlgorithmCode { get; init; }
    public uint CipherAlgorithmCode { get; init; }
}
