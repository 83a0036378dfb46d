using System;
using System.Collections.Generic;

namespace PelbeNia.Scanner.Collectors.MachineFacts;

/// <summary>
/// Pure, OS-agnostic normalization for device identity fields (`serial` / `manufacturer` / `model` / `hostname`).
/// It yields an explicit `null` plus a source when nothing defensible resolves, and never invents or guesses a value.
/// </summary>
public static class IdentityFieldNormalizer
{
    /// <summary>OEM vendor placeholders / OOBE artifacts that are <i>not</i> real values, so they are treated as absent.
    /// Exact-string (trimmed, case-insensitive) match: we never substring-match (a legit serial like "System12345"
    /// must survive).</summary>
    private static readonly HashSet<string> InvalidOemPlaceholders = new(StringComparer.OrdinalIgnoreCase)
    {
        "To Be Filled By O.E.M.", "Default string", "System Product Name", "None", "Unknown",
    };

    /// <summary>Strips SMBIOS OOBE placeholders so an OEM unset slot does not ride through as a real value.
    /// Returns <see langword="null"/> for a missing value or one of the invalid placeholders (so a caller's fallback
    /// chain then tries its next candidate, and ultimately an explicit <i>not-available</i> rather than a placeholder).
    /// Trimmed on a hit.</summary>
    public static string? SanitizeOemValue(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return null;
        }

        var trimmed = raw.Trim();
        // The match is on the whole trimmed value, so "  unknown " is rejected but "Unknown-1" is
        // kept.
        return InvalidOemPlaceholders.Contains(trimmed) ? null : trimmed;
    }

    /// <summary>Computer-name trim: removes newlines/tabs/CRLF and collapses runs of whitespace to a single space
    /// before any further use, so a hostname never carries a stray control character. A whitespace-only or empty
    /// value collapses to <see langword="null"/>; the caller decides whether <i>absent</i> is acceptable.</summary>
    public static string? NormalizeHostname(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return null;
        }

        // Passing a null separator array splits on every whitespace character, including tabs, CR
        // and LF. Dropping empty entries and joining with one space turns " PC\t01\r\n" into "PC
        // 01".
        var collapsed = string.Join(' ', raw.Split((char[])null!, StringSplitOptions.RemoveEmptyEntries));
        // Input with no non-whitespace characters is already caught by the earlier
        // null-or-whitespace check, so this is only a guard that keeps the empty-string-to-null
        // contract.
        return collapsed.Length == 0 ? null : collapsed;
    }

    /// <summary>Evaluates fallback candidates in order and returns the first non-<see langword="null"/> value - a
    /// <see langword="null"/> from any candidate simply tries the next one, never a guess. The first defensible value
    /// wins, with its <c>source</c> attached so the report can show what each field came from.</summary>
    public static NamedCandidate ResolveFirst(params FallbackCandidate[] candidates)
    {
        // The order of the candidates is the priority order. Later resolvers are never invoked
        // once an earlier one yields a value, so a resolver with side effects may not run.
        foreach (var (source, resolve) in candidates)
        {
            string? value;
            try
            {
                value = resolve();
            }
            catch
            {
                // A throwing fallback is just a candidate that didn't resolve.
                value = null;
            }

            // An empty string counts as a resolved value here. A resolver that wants to fall
            // through must return null itself, for example by passing its result through
            // SanitizeOemValue.
            if (value is not null)
            {
                return new NamedCandidate(value, source);
            }
        }

        // With no candidates, or none resolving, the result is the explicit null value labelled
        // "none".
        return new NamedCandidate(null, "none");
    }

    /// <summary>One fallback candidate: a human-readable <paramref name="Source"/> label and a function returning the
    /// raw value or <see langword="null"/>.</summary>
    public readonly record struct FallbackCandidate(string Source, Func<string?> Resolve);

    /// <summary>A normalized field together with its provenance source, or <see langword="null"/>+"none" when
    /// no candidate defensibly resolved - never a guessed placeholder.</summary>
    public readonly record struct NamedCandidate(string? Value, string Source);
}
