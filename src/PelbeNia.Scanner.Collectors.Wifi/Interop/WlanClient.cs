/*
 * Wraps the Windows Native Wifi functions behind IWlanClient. Each public query hands a lambda to
 * Query. On the first call, Query opens the client handle and registers a notification callback
 * that only counts; then it runs the lambda and turns any exception into a failed result. Each
 * lambda checks the native return code, copies the native list or structure into managed objects,
 * and frees the native buffer in a finally block. The private structs mirror native layouts that
 * Marshal.PtrToStructure reads, so their field order and sizes set both what is read and the
 * stride between list items. Dispose unregisters notifications before it closes the handle.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace PelbeNia.Scanner.Collectors.Wifi.Interop;

/// <summary>
/// <see cref="IWlanClient"/> over the Native Wifi API (<c>wlanapi.dll</c>). The handle is opened on
/// first use together with a notification subscription that only counts notifications; Dispose
/// unregisters the subscription before it closes the handle. Every list the API returns is freed
/// with <c>WlanFreeMemory</c>.
/// </summary>
public sealed class WlanClient : IWlanClient
{
    /// <summary>
    /// Client version requested from WlanOpenHandle; the negotiated version it returns is
    /// discarded.
    /// </summary>
    private const uint ClientVersion = 2;
    /// <summary>
    /// Source masks for WlanRegisterNotification: all sources to subscribe, none to unsubscribe in
    /// Dispose.
    /// </summary>
    private const uint NotificationSourceAll = 0xFFFF;
    private const uint NotificationSourceNone = 0;
    /// <summary>
    /// Opcode given to WlanQueryInterface to read the current connection's attributes.
    /// </summary>
    private const int CurrentConnectionOpcode = 7;
    /// <summary>
    /// BSS type given to WlanGetNetworkBssList so it lists entries of any type.
    /// </summary>
    private const int AnyBssType = 3;

    /// <summary>
    /// Zero until the first query opens the handle, and zero again after Dispose.
    /// </summary>
    private IntPtr _handle;
    /// <summary>
    /// Held in a field so the GC cannot collect the delegate while native code still holds it; null
    /// when registration failed or after Dispose.
    /// </summary>
    private WlanNotificationCallback? _callback;
    /// <summary>
    /// Incremented with Interlocked in the callback and read with Volatile.Read, because the
    /// callback and the reader need not share a thread.
    /// </summary>
    private int _notificationCount;

    public int NativeNotificationCount => Volatile.Read(ref _notificationCount);

    public WlanQueryResult<IReadOnlyList<WlanInterfaceInfo>> EnumerateInterfaces() => Query<IReadOnlyList<WlanInterfaceInfo>>(handle =>
    {
        Check(WlanEnumInterfaces(handle, IntPtr.Zero, out var list), nameof(WlanEnumInterfaces));
        try
        {
            // The interface list stores its count at offset 0 and an index field after it, so the
            // items start at offset 8.
            return ReadList<WLAN_INTERFACE_INFO>(list, 8).Select(i => new WlanInterfaceInfo
            {
                InterfaceGuid = i.InterfaceGuid,
                Description = i.strInterfaceDescription,
                StateCode = i.isState,
            }).ToArray();
        }
        finally
        {
            WlanFreeMemory(list);
        }
    });

    public WlanQueryResult<WlanConnectionInfo> GetCurrentConnection(Guid interfaceGuid) => Query(handle =>
    {
        // On success, data points to a buffer allocated by the API; the finally block below frees
        // it.
        var error = WlanQueryInterface(handle, ref interfaceGuid, CurrentConnectionOpcode, IntPtr.Zero, out _, out var data, IntPtr.Zero);
        // ERROR_INVALID_STATE: the interface is not connected.
        if (error == 0x139F)
        {
            // Returning null inside Query gives a succeeded result with a null value, which is the
            // not-connected case that IWlanClient describes.
            return null;
        }

        // Any other nonzero code throws here, before the try, so WlanFreeMemory only ever runs on
        // a buffer the call returned.
        Check(error, nameof(WlanQueryInterface));
        try
        {
            // PtrToStructure copies the native data into a managed struct, so nothing read from it
            // depends on data after the buffer is freed.
            var attributes = Marshal.PtrToStructure<WLAN_CONNECTION_ATTRIBUTES>(data);
            var association = attributes.wlanAssociationAttributes;
            return new WlanConnectionInfo
            {
                Ssid = association.dot11Ssid.ToText(),
                Bssid = FormatMac(association.dot11Bssid),
                SignalQualityPercent = association.wlanSignalQuality,
                PhyTypeCode = association.dot11PhyType,
                AuthAlgorithmCode = attributes.wlanSecurityAttributes.dot11AuthAlgorithm,
                CipherAlgorithmCode = attributes.wlanSecurityAttributes.dot11CipherAlgorithm,
                ReceiveRateKbps = association.ulRxRate,
                TransmitRateKbps = association.ulTxRate,
            };
        }
        finally
        {
            WlanFreeMemory(data);
        }
    });

    public WlanQueryResult<IReadOnlyList<WlanBssEntryInfo>> GetBssEntries(Guid interfaceGuid) => Query<IReadOnlyList<WlanBssEntryInfo>>(handle =>
    {
        // IntPtr.Zero for the SSID asks for the entries of every network, not of one SSID.
        Check(WlanGetNetworkBssList(handle, ref interfaceGuid, IntPtr.Zero, AnyBssType, false, IntPtr.Zero, out var list), nameof(WlanGetNetworkBssList));
        try
        {
            // In the BSS list a total-size field comes before the count, hence countOffset 4; the
            // items start at offset 8.
            return ReadList<WLAN_BSS_ENTRY>(list, 8, countOffset: 4).Select(e => new WlanBssEntryInfo
            {
                Ssid = e.dot11Ssid.ToText(),
                Bssid = FormatMac(e.dot11Bssid),
                RssiDbm = e.lRssi,
                LinkQualityPercent = e.uLinkQuality,
                ChannelCenterFrequencyKHz = e.ulChCenterFrequency,
                PhyTypeCode = e.dot11BssPhyType,
            }).ToArray();
        }
        finally
        {
            WlanFreeMemory(list);
        }
    });

    public WlanQueryResult<IReadOnlyList<WlanAvailableNetworkInfo>> GetAvailableNetworks(Guid interfaceGuid) => Query<IReadOnlyList<WlanAvailableNetworkInfo>>(handle =>
    {
        Check(WlanGetAvailableNetworkList(handle, ref interfaceGuid, 0, IntPtr.Zero, out var list), nameof(WlanGetAvailableNetworkList));
        try
        {
            // The available-network list has its count at 0 and an index field after it, so the
            // items start at offset 8.
            return ReadList<WLAN_AVAILABLE_NETWORK>(list, 8).Select(n => new WlanAvailableNetworkInfo
            {
                Ssid = n.dot11Ssid.ToText(),
                NumberOfBssids = n.uNumberOfBssids,
                Connectable = n.bNetworkConnectable,
                SignalQualityPercent = n.wlanSignalQuality,
                SecurityEnabled = n.bSecurityEnabled,
                AuthAlgorithmCode = n.dot11DefaultAuthAlgorithm,
                CipherAlgorithmCode = n.dot11DefaultCipherAlgorithm,
            }).ToArray();
        }
        finally
        {
            WlanFreeMemory(list);
        }
    });

    /// <summary>
    /// Before any query, or after an earlier Dispose, the handle is zero and this returns at once.
    /// </summary>
    public void Dispose()
    {
        if (_handle == IntPtr.Zero)
        {
            return;
        }

        // Runs only when registration succeeded. Registering with source None and a null callback
        // stops notifications before the handle is closed.
        if (_callback is not null)
        {
            WlanRegisterNotification(_handle, NotificationSourceNone, false, null, IntPtr.Zero, IntPtr.Zero, out _);
            _callback = null;
        }

        WlanCloseHandle(_handle, IntPtr.Zero);
        _handle = IntPtr.Zero;
    }

    /// <summary>Opens the handle on first use and turns every failure into a failed result.</summary>
    private WlanQueryResult<T> Query<T>(Func<IntPtr, T?> query)
    {
        try
        {
            // The first call opens the handle; later calls reuse it until Dispose sets it back to
            // zero.
            if (_handle == IntPtr.Zero)
            {
                Check(WlanOpenHandle(ClientVersion, IntPtr.Zero, out _, out var handle), nameof(WlanOpenHandle));
                _handle = handle;
                // The callback is kept in a field so the GC cannot collect it while native code holds it.
                _callback = (_, _) => Interlocked.Increment(ref _notificationCount);
                // A failed registration does not fail the query: the handle stays open, queries
                // still run, and NativeNotificationCount stays at 0.
                if (WlanRegisterNotification(_handle, NotificationSourceAll, true, _callback, IntPtr.Zero, IntPtr.Zero, out _) != 0)
                {
                    _callback = null;
                }
            }

            // A lambda that returns null still produces a succeeded result whose value is null.
            return WlanQueryResult<T>.Success(query(_handle));
        }
        catch (Exception ex)
        {
            // DllNotFoundException where there is no wlanapi.dll (any machine but Windows).
            return WlanQueryResult<T>.Failure($"{ex.GetType().Name}: {ex.Message}");
        }
    }

    /// <summary>
    /// Turns a nonzero return code into an exception. Query catches it and reports it as the
    /// failure message, in the form "WlanEnumInterfaces failed with error N."
    /// </summary>
    private static void Check(uint error, string function)
    {
        if (error != 0)
        {
            throw new InvalidOperationException($"{function} failed with error {error}.");
        }
    }

    /// <summary>Reads a WLAN list: an item count at <paramref name="countOffset"/>, the items from <paramref name="itemsOffset"/>.</summary>
    private static IEnumerable<T> ReadList<T>(IntPtr list, int itemsOffset, int countOffset = 0)
    {
        // Example: a count of 3 with struct size S reads items at list+8, list+8+S and list+8+2S.
        // ToArray reads them all before returning, so the caller can free list right afterwards.
        var count = Marshal.ReadInt32(list, countOffset);
        var size = Marshal.SizeOf<T>();
        return Enumerable.Range(0, count).Select(i => Marshal.PtrToStructure<T>(list + itemsOffset + i * size)!).ToArray();
    }

    /// <summary>
    /// Each byte becomes two upper-case hex digits, joined by colons; six bytes give a form like
    /// "00:1A:2B:3C:4D:5E".
    /// </summary>
    private static string FormatMac(byte[] mac) => string.Join(":", mac.Select(b => b.ToString("X2")));

    /// <summary>
    /// Native callback signature; the notification data pointer is never read, only counted.
    /// </summary>
    private delegate void WlanNotificationCallback(IntPtr notificationData, IntPtr context);

    [DllImport("wlanapi.dll")]
    private static extern uint WlanOpenHandle(uint dwClientVersion, IntPtr pReserved, out uint pdwNegotiatedVersion, out IntPtr phClientHandle);

    [DllImport("wlanapi.dll")]
    private static extern uint WlanCloseHandle(IntPtr hClientHandle, IntPtr pReserved);

    [DllImport("wlanapi.dll")]
    private static extern uint WlanEnumInterfaces(IntPtr hClientHandle, IntPtr pReserved, out IntPtr ppInterfaceList);

    [DllImport("wlanapi.dll")]
    private static extern uint WlanQueryInterface(IntPtr hClientHandle, ref Guid pInterfaceGuid, int opCode, IntPtr pReserved, out uint pdwDataSize, out IntPtr ppData, IntPtr pWlanOpcodeValueType);

    [DllImport("wlanapi.dll")]
    private static extern uint WlanGetNetworkBssList(IntPtr hClientHandle, ref Guid pInterfaceGuid, IntPtr pDot11Ssid, int dot11BssType, bool bSecurityEnabled, IntPtr pReserved, out IntPtr ppWlanBssList);

    [DllImport("wlanapi.dll")]
    private static extern uint WlanGetAvailableNetworkList(IntPtr hClientHandle, ref Guid pInterfaceGuid, uint dwFlags, IntPtr pReserved, out IntPtr ppAvailableNetworkList);

    [DllImport("wlanapi.dll")]
    private static extern uint WlanRegisterNotification(IntPtr hClientHandle, uint dwNotifSource, bool bIgnoreDuplicate, WlanNotificationCallback? funcCallback, IntPtr pCallbackContext, IntPtr pReserved, out uint pdwPrevNotifSource);

    [DllImport("wlanapi.dll")]
    private static extern void WlanFreeMemory(IntPtr pMemory);

    [StructLayout(LayoutKind.Sequential)]
    private struct DOT11_SSID
    {
        public uint uSSIDLength;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
        public byte[] ucSSID;

        /// <summary>
        /// A length of 0 gives null. A length above 32 is capped at the size of the buffer. The
        /// bytes are decoded as UTF-8.
        /// </summary>
        public readonly string? ToText() =>
            uSSIDLength == 0 ? null : Encoding.UTF8.GetString(ucSSID, 0, (int)Math.Min(uSSIDLength, 32u));
    }

    /// <summary>
    /// CharSet.Unicode makes the ByValTStr field 256 UTF-16 characters, so the description and the
    /// fields after it land at their native offsets.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WLAN_INTERFACE_INFO
    {
        public Guid InterfaceGuid;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string strInterfaceDescription;
        public uint isState;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct WLAN_ASSOCIATION_ATTRIBUTES
    {
        public DOT11_SSID dot11Ssid;
        public int dot11BssType;
        /// <summary>
        /// The six BSSID bytes that FormatMac turns into text.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 6)]
        public byte[] dot11Bssid;
        public uint dot11PhyType;
        public uint uDot11PhyIndex;
        public uint wlanSignalQuality;
        public uint ulRxRate;
        public uint ulTxRate;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct WLAN_SECURITY_ATTRIBUTES
    {
        /// <summary>
        /// MarshalAs Bool marshals each flag as a four-byte Win32 BOOL, which keeps the fields that
        /// follow at their native offsets.
        /// </summary>
        [MarshalAs(UnmanagedType.Bool)]
        public bool bSecurityEnabled;
        [MarshalAs(UnmanagedType.Bool)]
        public bool bOneXEnabled;
        public uint dot11AuthAlgorithm;
        public uint dot11CipherAlgorithm;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WLAN_CONNECTION_ATTRIBUTES
    {
        public uint isState;
        public int wlanConnectionMode;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string strProfileName;
        public WLAN_ASSOCIATION_ATTRIBUTES wlanAssociationAttributes;
        public WLAN_SECURITY_ATTRIBUTES wlanSecurityAttributes;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct WLAN_BSS_ENTRY
    {
        public DOT11_SSID dot11Ssid;
        public uint uPhyId;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 6)]
        public byte[] dot11Bssid;
        public int dot11BssType;
        public uint dot11BssPhyType;
        public int lRssi;
        public uint uLinkQuality;
        /// <summary>
        /// The byte, ushort and ulong fields get alignment padding from the sequential layout.
        /// Marshal.SizeOf includes it, and ReadList uses that size as the stride between entries.
        /// </summary>
        public byte bInRegDomain;
        public ushort usBeaconPeriod;
        public ulong ullTimestamp;
        public ulong ullHostTimestamp;
        public ushort usCapabilityInformation;
        public uint ulChCenterFrequency;
        public uint uRateSetLength;
        /// <summary>
        /// The fixed array size is part of the struct size and so of the stride between list items;
        /// it must equal the native array's size.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 126)]
        public ushort[] usRateSet;
        public uint ulIeOffset;
        public uint ulIeSize;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WLAN_AVAILABLE_NETWORK
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string strProfileName;
        public DOT11_SSID dot11Ssid;
        public int dot11BssType;
        public uint uNumberOfBssids;
        [MarshalAs(UnmanagedType.Bool)]
        public bool bNetworkConnectable;
        public uint wlanNotConnectableReason;
        public uint uNumberOfPhyTypes;
        /// <summary>
        /// Fixed array size here also sets the struct size used as the list stride; only
        /// uNumberOfPhyTypes entries are filled.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
        public uint[] dot11PhyTypes;
        [MarshalAs(UnmanagedType.Bool)]
        public bool bMorePhyTypes;
        public uint wlanSignalQuality;
        [MarshalAs(UnmanagedType.Bool)]
        public bool bSecurityEnabled;
        public uint dot11DefaultAuthAlgorithm;
        public uint dot11DefaultCipherAlgorithm;
        public uint dwFlags;
        public uint dwReserved;
    }
}
