using System.Diagnostics.Eventing.Reader;
using System.Globalization;

namespace PelbeNia.Scanner.Collectors.EventLog;

/// <summary>
/// Reads a bounded lookback window of a single Windows event log (System or Application) and returns an
/// <see cref="EventLogSummary"/> with error/warning counts plus the most recent error's source and a
/// short, truncated message. Reading failures degrade gracefully to a non-fatal
/// <see cref="EventLogSummary.Unavailable"/> result carrying the exception message as the
/// reason rather than throwing or fabricating counts.
/// </summary>
public sealed class EventLogSummaryReader
{
    /// <summary>Default lookback window (24 hours) applied when <see cref="Summarize"/> is called without one.</summary>
    private static readonly TimeSpan DefaultLookback = TimeSpan.FromHours(24);

    /// <summary>Maximum length of the surfaced error message text; longer messages are truncated with an ellipsis.</summary>
    private const int MaxMessageLength = 200;

    /// <summary>Event Level value for Error (2); surfaces under the ErrorCount bucket.</summary>
    private const byte ErrorLevel = 2;

    /// <summary>Event Level value for Warning (3).</summary>
    private const byte WarningLevel = 3;

    /// <summary>
    /// Summarizes <paramref name="logName"/> over the bounded <paramref name="lookback"/> window (defaulted
    /// to <see cref="DefaultLookback"/>).
    /// Returns an unreadable result instead of throwing when the log is missing or access is denied.
    /// </summary>
    public EventLogSummary Summarize(string logName, TimeSpan? lookback = null)
    {
        // A blank or whitespace name throws here, outside the try, so it reaches the caller as an
        // ArgumentException rather than becoming an unavailable summary.
        ArgumentException.ThrowIfNullOrWhiteSpace(logName);

        try
        {
            var now = DateTime.UtcNow;
            // With the 24-hour default, a call at 12:00 UTC keeps records created at or after
            // 12:00 UTC the previous day.
            var since = now - (lookback ?? DefaultLookback);

            // XPath date filter pushes the window down to the event log provider so we stop reading out
            // of range records immediately and avoid loading an unbounded lookback on busy machines.
            var sinceIso = since.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture);
            // The level test is also part of the filter, so the reader only returns errors and
            // warnings; the else-branch below never sees other levels.
            var query = $"*[System[(Level={ErrorLevel} or Level={WarningLevel}) and TimeCreated[@SystemTime >= '{sinceIso}']]]";

            var eventQuery = new EventLogQuery(logName, PathType.LogName, query)
            {
                // Newest first so the first error record we meet is the most recent one; we still tally
                // every record in this window for the counts.
                ReverseDirection = true,
            };

            using var reader = new EventLogReader(eventQuery);
            var errorCount = 0;
            var warningCount = 0;
            string? mostRecentErrorSource = null;
            string? mostRecentErrorMessage = null;
            // A flag is used instead of a null check because the provider name can legitimately be
            // null, and a null must not let a later, older error overwrite the newest one.
            var firstErrorCaptured = false;

            while (true)
            {
                // Each record is disposed at the end of its own iteration, so only one record
                // handle is open at a time however many the window holds.
                using var record = reader.ReadEvent();
                if (record is null)
                {
                    break;
                }

                if (record.Level == ErrorLevel)
                {
                    errorCount++;
                    // This depends on ReverseDirection: with forward reading, the first error met
                    // would be the oldest one in the window.
                    if (!firstErrorCaptured)
                    {
                        firstErrorCaptured = true;
                        mostRecentErrorSource = SafeProviderName(record);
                        mostRecentErrorMessage = Truncate(SafeDescription(record), MaxMessageLength);
                    }
                }
                else if (record.Level == WarningLevel)
                {
                    warningCount++;
                }
            }

            return new EventLogSummary
            {
                LogName = logName,
                Available = true,
                ErrorCount = errorCount,
                WarningCount = warningCount,
                MostRecentErrorSource = mostRecentErrorSource,
                MostRecentErrorMessage = mostRecentErrorMessage,
            };
        }
        catch (EventLogNotFoundException ex)
        {
            // Missing channel (for example an Application log without the provider installed): surface an
            // unreadable result instead of fabricating a zero count.
            return EventLogSummary.Unavailable(logName, ex.Message);
        }
        catch (UnauthorizedAccessException ex)
        {
            // Access denied takes the same non-throwing path, so an unelevated scan still returns
            // the other logs.
            return EventLogSummary.Unavailable(logName, ex.Message);
        }
        catch (EventLogException ex)
        {
            // Other event log errors (for example a Security log requiring elevation for read access)
            // become an unreadable result rather than propagating.
            return EventLogSummary.Unavailable(logName, ex.Message);
        }
        catch (PlatformNotSupportedException ex)
        {
            // The event-log API exists only on Windows.
            return EventLogSummary.Unavailable(logName, ex.Message);
        }
    }

    /// <summary>
    /// Description text for a record, or an empty string when the provider metadata is unavailable.
    /// </summary>
    private static string SafeDescription(EventRecord record)
    {
        try
        {
            // Formatting can fail or give null when the provider's message metadata is missing;
            // both become an empty string so Truncate never receives null.
            return record.FormatDescription() ?? string.Empty;
        }
        catch (EventLogException)
        {
            return string.Empty;
        }
    }

    private static string? SafeProviderName(EventRecord record)
    {
        try
        {
            // The provider name is guarded on its own so a metadata failure loses only this field
            // and never the counts already tallied.
            return record.ProviderName;
        }
        catch (EventLogException)
        {
            return null;
        }
    }

    /// <summary>Caps message text at <paramref name="maxLength"/> chars, appending an ellipsis when cut.</summary>
    private static string Truncate(string value, int maxLength)
        => value.Length <= maxLength ? value : $"{value[..maxLength]}...";
}
