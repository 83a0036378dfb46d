using System.Net;
using System.Runtime.InteropServices;

namespace PelbeNia.Scanner.Collectors.Network.ArpCache;

/// <summary>Reads the OS's local ARP/neighbor cache via the documented iphlpapi GetIpNetTable API.</summary>
public sealed class ArpCacheReader : IArpCacheReader
{
    /// <summary>
    /// The function returns its Win32 status directly, and that return value is what the code
    /// checks.
    /// </summary>
    [DllImport("iphlpapi.dll", SetLastError = true)]
    private static extern int GetIpNetTable(nint pIpNetTable, ref int pdwSize, [MarshalAs(UnmanagedType.Bool)] bool bOrder);

    /// <summary>
    /// The field order and the 8-byte array mirror the native MIB_IPNETROW: 4+4+8+4+4 = 24 bytes
    /// per row. Reordering the fields or changing SizeConst breaks every row offset.
    /// </summary>
    private struct MIB_IPNETROW
    {
        public int dwIndex;
        public int dwPhysAddrLen;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
        public byte[]? bPhysAddr;
        public int dwAddr;
        public int dwType;
    }

    /// <summary>
    /// Win32 ERROR_INSUFFICIENT_BUFFER and NO_ERROR.
    /// </summary>
    private const int ErrorInsufficientBuffer = 122;
    private const int NoError = 0;

    // MIB_IPNETROW dwType: 1=other, 2=invalid, 3=dynamic, 4=static.
    private const int ArpEntryTypeInvalid = 2;

    public IReadOnlyDictionary<IPAddress, string> Read()
    {
        var result = new Dictionary<IPAddress, string>();
        try
        {
            int size = 0;
            // First call with a zero-size buffer returns ERROR_INSUFFICIENT_BUFFER and sets the
            // required size — standard Win32 two-call pattern for this API.
            int firstResult = GetIpNetTable(nint.Zero, ref size, false);
            // Any other first result, or a size that is not positive, means there is no table to
            // read, and the caller gets an empty dictionary.
            if (firstResult != ErrorInsufficientBuffer || size <= 0)
            {
                return result;
            }

            // Freed in the finally block below, including on the early return after a failed
            // second call.
            nint buffer = Marshal.AllocHGlobal(size);
            try
            {
                // If the table grew between the two calls, this call fails and the run gets an
                // empty result; it is not retried.
                int secondResult = GetIpNetTable(buffer, ref size, false);
                if (secondResult != NoError)
                {
                    return result;
                }

                // MIB_IPNETTABLE is: DWORD dwNumEntries; MIB_IPNETROW table[ANY_SIZE];
                int numEntries = Marshal.ReadInt32(buffer);
                int rowSize = Marshal.SizeOf<MIB_IPNETROW>();
                // Rows start right after the 4-byte entry count.
                nint rowsStart = nint.Add(buffer, sizeof(int));

                for (int i = 0; i < numEntries; i++)
                {
                    var row = Marshal.PtrToStructure<MIB_IPNETROW>(nint.Add(rowsStart, i * rowSize));
                    // Skips invalid entries and any hardware address that is not 6 bytes, which
                    // keeps the MAC format fixed at six octets.
                    if (row.dwType == ArpEntryTypeInvalid || row.dwPhysAddrLen != 6 || row.bPhysAddr is null)
                    {
                        continue;
                    }

                    var ip = new IPAddress(BitConverter.GetBytes(row.dwAddr));
                    var mac = string.Join(":", row.bPhysAddr.Take(6).Select(b => b.ToString("X2")));
                    // If the same IP appears on several interfaces, the last row read wins.
                    result[ip] = mac;
                }
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }
        catch (Exception)
        {
            // A failed native call must never fail the whole Network collector run — ARP/MAC
            // correlation is only one discovery signal, not a requirement.
        }

        return result;
    }
}
