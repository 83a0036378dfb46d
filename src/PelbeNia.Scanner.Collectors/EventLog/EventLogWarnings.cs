using PelbeNia.Scanner.Contracts.Collectors;

namespace PelbeNia.Scanner.Collectors.EventLog;

/// <summary>Event-log reading for collectors that record an unavailable log as a warning.</summary>
public static class EventLogWarnings
{
    /// <summary>Summarizes one log; an unavailable log also becomes a warning.</summary>
    public static EventLogSummary SummarizeOrWarn(this EventLogSummaryReader reader, string logName, List<CollectorWarning> warnings)
    {
        var summary = reader.Summarize(logName);
        if (!summary.Available)
        {
            warnings.Add(new CollectorWarning { Code = "event_log_unavailable", Message = $"{logName} event log: {summary.UnavailableReason}" });
        }

        return summary;
    }
}
