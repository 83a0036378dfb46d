namespace PelbeNia.Scanner.Core;

/// <summary>
/// The scanner's execution modes.
/// <see cref="Interactive"/> is a Host-level-only concept (no flags given) — it's the
/// "prompt me for what I want" path, not a scan-capable mode.
/// </summary>
public enum ExecutionMode
{
    /// <summary>
    /// Declaration order sets the underlying values, so reordering changes any stored or cast
    /// numeric value.
    /// </summary>
    Interactive,
    Technician,
    CustomerSelfScan,
    DeviceScan,
    SiteScan,
    WifiOnly,
    NetworkOnly,
    CommandLine,
    PortableUsb,
    /// <summary>Self-contained local-only mode: no authentication, no server comparison, no scan upload,
    /// optional local export only.</summary>
    DiagnosticTest,
}
