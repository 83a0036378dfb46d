namespace PelbeNia.Scanner.Collectors.Software;

/// <summary>
/// Classifies an installed-software entry into a broad category,
/// by matching fixed keywords against the combined display name and publisher.
/// Matching is case-insensitive substring matching. Categories are evaluated
/// in the order listed in this file.
/// </summary>
internal static class SoftwareCategoryClassifier
{
    public const string Unknown = "Unknown";

    /// <summary>
    /// Order matters because the first matching keyword wins: "Datto RMM" contains "Datto", so Rmm
    /// is evaluated before Backup; "ConnectWise Control" stays RemoteAccess.
    /// </summary>
    private static readonly (string Category, string[] Keywords)[] Categories =
    {
        ("Security", new[]
        {
            "Windows Defender", "SentinelOne", "CrowdStrike", "Sophos", "Bitdefender",
            "Webroot", "Huntress", "Malwarebytes", "ESET", "McAfee", "Norton", "Trend Micro"
        }),
        ("RemoteAccess", new[]
        {
            "TeamViewer", "AnyDesk", "ConnectWise Control", "ScreenConnect",
            "LogMeIn", "Splashtop", "RemotePC"
        }),
        ("Rmm", new[]
        {
            "ConnectWise Automate", "NinjaOne", "NinjaRMM", "Datto RMM",
            "Kaseya VSA", "Atera", "Syncro", "N-able", "N-central"
        }),
        ("Backup", new[] { "Veeam", "Datto", "Acronis", "Carbonite", "Backblaze" }),
        ("Accounting", new[] { "QuickBooks", "Sage", "Xero" }),
        ("Browser", new[] { "Google Chrome", "Mozilla Firefox", "Microsoft Edge", "Opera", "Brave" }),
        ("Database", new[] { "SQL Server", "MySQL", "PostgreSQL", "MongoDB", "Oracle Database" }),
        ("Productivity", new[]
        {
            "Microsoft 365", "Microsoft Office", "Adobe Acrobat", "Zoom", "Slack", "Microsoft Teams"
        }),
    };

    public static string Categorize(string name, string? publisher)
    {
        // Name and publisher are joined with a space, so a keyword can match across the boundary,
        // e.g. a name ending "Trend" plus publisher "Micro..." matches "Trend Micro".
        var haystack = $"{name} {publisher ?? string.Empty}";
        foreach (var (category, keywords) in Categories)
        {
            foreach (var keyword in keywords)
            {
                // Plain substring matching, so short keywords such as "Sage" or "ESET" also match
                // inside longer words.
                if (haystack.Contains(keyword, StringComparison.OrdinalIgnoreCase))
                {
                    return category;
                }
            }
        }
        // Returned when nothing matches, including an empty name with a null publisher.
        return Unknown;
    }
}
