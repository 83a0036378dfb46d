/*
 * Records a Wi-Fi walkthrough by taking readings from a WifiSampler whenever the caller asks,
 * tagging each with the latest location label, and comparing each reading's connection with the
 * one before it. StartSampleAsync captures one reading, classifies the change since the previous
 * sample as a disconnect, reconnect or same-SSID BSSID roam, then stores the record.
 * AddLocationMarker sets the label applied to later samples. StopAndGetResults marks the session
 * stopped and copies every accumulated list into a result. After that, sampling and marking throw;
 * after Dispose, sampling, marking and stopping throw.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace PelbeNia.Scanner.Collectors.Wifi;

/// <summary>
/// One in-progress, timestamped Wi-Fi Walkthrough: an explicit start → periodic captures + marked locations → an
/// explicit stop (produces a <see cref="WifiWalkthroughResult"/>). This class itself has no background timer.
/// Owns its <see cref="WifiSampler"/>.
/// </summary>
public sealed class WifiWalkthroughSession : IDisposable
{
    // An explicit packet-loss burst uses 5 pings by default.
    public const int DefaultPacketLossPingCount = 5;

    /// <summary>
    /// Owned by the session and disposed in Dispose, including when it was passed in through the
    /// constructor.
    /// </summary>
    private readonly WifiSampler _sampler;
    private readonly List<WifiWalkthroughSampleRecord> _samples = new();
    private readonly List<WifiLocationMarkerEvent> _markers = new();
    private readonly List<WifiRoamingTransition> _roamingTransitions = new();
    private readonly List<WifiConnectionEvent> _disconnectEvents = new();
    private readonly List<WifiConnectionEvent> _reconnectEvents = new();
    /// <summary>
    /// Set at construction, not at the first sample, so DurationSeconds includes any wait before
    /// sampling began.
    /// </summary>
    private readonly DateTimeOffset _startedAt = DateTimeOffset.UtcNow;
    /// <summary>
    /// Stays in effect for every later sample until another marker replaces it.
    /// </summary>
    private string? _currentLocationMarker;
    private WifiSignalSample? _previousSignal;
    /// <summary>
    /// Blocks sampling and marking but not StopAndGetResults itself, so stopping again returns a
    /// fresh snapshot with a later StoppedAt.
    /// </summary>
    private bool _stopped;
    private bool _disposed;

    public WifiWalkthroughSession() : this(new WifiSampler()) { }

    public WifiWalkthroughSession(WifiSampler sampler) => _sampler = sampler;

    public int SampleCount => _samples.Count;
    public string? CurrentLocationMarker => _currentLocationMarker;

    /// <summary>Captures one sample, tagged with the most-recent location marker (if any), and detects BSSID
    /// transitions / connectivity changes vs the previous sample.</summary>
    /// <param name="includePacketLossBurst">Defaults to false for walkthrough samples — a ping burst on every
    /// sample would dominate the session's network load.</param>
    /// <param name="packetLossPingCount">Defaults to <see cref="DefaultPacketLossPingCount"/>; callers tune the
    /// overall burst runtime without changing the per-ping timeout semantics.</param>
    public async Task<WifiWalkthroughSampleRecord> StartSampleAsync(
        bool includePacketLossBurst = false,
        int packetLossPingCount = DefaultPacketLossPingCount,
        CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();
        ThrowIfStopped();
        var capture = await _sampler.CaptureAsync(includePacketLossBurst, packetLossPingCount, _currentLocationMarker, cancellationToken).ConfigureAwait(false);
        var current = capture.CurrentConnection;
        // Must run before the record is added and before _previousSignal is updated, because
        // DetectTransitions relies on the sample count and the previous signal still describing
        // the earlier sample.
        DetectTransitions(current);
        var record = new WifiWalkthroughSampleRecord
        {
            SampleIndex = _samples.Count,
            Timestamp = capture.CapturedAt,
            LocationMarker = _currentLocationMarker,
            Signal = current,
            GatewayLatency = capture.GatewayLatency,
            PacketLoss = capture.PacketLoss,
            VisibleNetworkCount = capture.VisibleNetworks.Count,
            VisibleBssidCount = capture.VisibleBssids.Count,
        };
        _samples.Add(record);
        _previousSignal = current;
        return record;
    }

    public void AddLocationMarker(string label)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(label);
        ThrowIfDisposed();
        ThrowIfStopped();
        _currentLocationMarker = label;
        // Stores the index the next sample will get. For example, after three samples the marker
        // records 3, and sample 3 is the first to carry the label.
        _markers.Add(new WifiLocationMarkerEvent { Timestamp = DateTimeOffset.UtcNow, Label = label, SampleIndexWhenAdded = _samples.Count });
    }

    public WifiWalkthroughResult StopAndGetResults()
    {
        ThrowIfDisposed();
        _stopped = true;
        var stopped = DateTimeOffset.UtcNow;
        return new WifiWalkthroughResult
        {
            StartedAt = _startedAt,
            StoppedAt = stopped,
            DurationSeconds = (stopped - _startedAt).TotalSeconds,
            Samples = _samples.ToArray(),
            LocationMarkers = _markers.ToArray(),
            RoamingTransitions = _roamingTransitions.ToArray(),
            DisconnectEvents = _disconnectEvents.ToArray(),
            ReconnectEvents = _reconnectEvents.ToArray(),
            NativeNotificationCount = TryGetNativeNotificationCount(),
        };
    }

    private int TryGetNativeNotificationCount()
    {
        // Any exception from the sampler is swallowed and reported as zero notifications.
        try { return _sampler.NativeNotificationCount; }
        catch { return 0; }
    }

    private void DetectTransitions(WifiSignalSample? current)
    {
        // The first sample only sets the baseline, so a session that starts disconnected never
        // logs a reconnect for it.
        if (_samples.Count == 0) return; // nothing to compare against yet
        var previous = _previousSignal;
        // A null sample counts as disconnected.
        var wasConnected = previous?.IsConnected == true;
        var isConnected = current?.IsConnected == true;
        var timestamp = current?.Timestamp ?? DateTimeOffset.UtcNow;

        if (wasConnected && !isConnected)
        {
            // A disconnect reports the network that was lost, taken from the previous sample.
            _disconnectEvents.Add(new WifiConnectionEvent { Timestamp = timestamp, Ssid = previous?.Ssid, Bssid = previous?.Bssid });
            return;
        }

        if (!wasConnected && isConnected)
        {
            _reconnectEvents.Add(new WifiConnectionEvent { Timestamp = timestamp, Ssid = current?.Ssid, Bssid = current?.Bssid });
            return;
        }

        // A roam needs both samples connected with non-null BSSIDs, the same SSID ignoring case,
        // and different BSSIDs. A move to a different SSID without a disconnect in between is not
        // recorded.
        if (wasConnected && isConnected
            && previous is not null && current is not null
            && previous.Bssid is not null && current.Bssid is not null
            && string.Equals(previous.Ssid, current.Ssid, StringComparison.OrdinalIgnoreCase)
            && !string.Equals(previous.Bssid, current.Bssid, StringComparison.OrdinalIgnoreCase))
        {
            _roamingTransitions.Add(new WifiRoamingTransition { Timestamp = timestamp, Ssid = current.Ssid!, FromBssid = previous.Bssid, ToBssid = current.Bssid });
        }
    }

    private void ThrowIfStopped()
    {
        if (_stopped) throw new InvalidOperationException("This walkthrough session has already been stopped (StopAndGetResults was called) — construct a new session to record further samples.");
    }

    private void ThrowIfDisposed() => ObjectDisposedException.ThrowIf(_disposed, this);

    public void Dispose()
    {
        // Repeat calls do nothing, so the sampler is disposed only once.
        if (_disposed) return;
        _disposed = true;
        _sampler.Dispose();
    }
}
