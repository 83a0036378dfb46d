/*
 * Enumerates scan profiles, whether a scan covers a device or a location, who gave consent, and
 * which device collected the data.
 */
namespace PelbeNia.Scanner.Contracts.Session;

public enum ScanProfile
{
    WorkstationStandard,
    ServerStandard,
    NetworkDiscovery,
    WifiSnapshot,
    WifiWalkthrough,
    ExternalIpDetection,
    PiiFilenameDiscovery,
    Custom
}

public enum ScanScope
{
    Device,
    Location
}

public enum ConsentProvidedBy
{
    Technician,
    Customer
}

public enum CollectionSource
{
    CustomerDevice,
    TechnicianDevice
}
