namespace PelbeNia.Scanner.Collectors.Wifi.Network;

/// <summary>Finds the wireless default gateway and pings it; a null or blank gateway gives a failed sample.</summary>
public interface IGatewayPinger
{
    string? DiscoverDefaultGateway(Guid? preferredInterfaceId);

    Task<GatewayLatencySample> MeasureLatencyAsync(string? gatewayIpAddress, CancellationToken cancellationToken);

    Task<PacketLossSample> MeasurePacketLossAsync(string? gatewayIpAddress, int pingCount, CancellationToken cancellationToken);
}
