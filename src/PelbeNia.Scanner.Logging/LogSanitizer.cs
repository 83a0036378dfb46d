using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace PelbeNia.Scanner.Logging;

/// <summary>
/// Shared sanitization rule. Replaces known secret values registered via
/// <see cref="RegisterSecret"/> with <c>[REDACTED]</c>, and additionally redacts any
/// Authorization header value and any long token-shaped string.
/// </summary>
public sealed class LogSanitizer
{
    /// <summary>
    /// Redacts only the value after "Authorization:", keeping the header name via $1; a scheme and
    /// its credential ("Bearer abc", "Basic dXNl") are replaced whole, otherwise just the first
    /// non-space run.
    /// </summary>
    private static readonly Regex AuthorizationHeaderPattern =
        new(@"(?i)(authorization\s*:\s*)([\w-]+\s+\S+|\S+)", RegexOptions.Compiled);

    /// <summary>
    /// Any run of 32 or more letters, digits, '_', '-' or '.' is redacted, so long ids and file
    /// paths segments get masked too.
    /// </summary>
    private static readonly Regex LongTokenShapedStringPattern =
        new(@"\b[A-Za-z0-9_\-\.]{32,}\b", RegexOptions.Compiled);

    private readonly List<string> _registeredSecrets = new();
    private readonly object _lock = new();

    public void RegisterSecret(string secret)
    {
        // Empty strings are ignored, since replacing an empty value would fail or match
        // everywhere.
        if (string.IsNullOrEmpty(secret))
        {
            return;
        }

        lock (_lock)
        {
            _registeredSecrets.Add(secret);
        }
    }

    public string Sanitize(string message)
    {
        string sanitized = message;
        lock (_lock)
        {
            // Secrets are replaced in registration order; a shorter secret contained in a longer
            // one can leave part of the longer one visible if registered first.
            foreach (string secret in _registeredSecrets)
            {
                if (sanitized.Contains(secret, StringComparison.Ordinal))
                {
                    sanitized = sanitized.Replace(secret, "[REDACTED]");
                }
            }
        }

        // Registered secrets are replaced before the patterns, so exact values are masked even
        // when shorter than 32 characters.
        sanitized = AuthorizationHeaderPattern.Replace(sanitized, "$1[REDACTED]");
        sanitized = LongTokenShapedStringPattern.Replace(sanitized, "[REDACTED]");
        return sanitized;
    }
}
