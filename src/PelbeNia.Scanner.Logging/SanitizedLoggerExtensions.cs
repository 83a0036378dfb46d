/*
 * Shorthand helpers that call ISanitizedLogger.Log with a fixed severity, so callers give only the
 * component, event code, message and an optional correlation id.
 */
using System;

namespace PelbeNia.Scanner.Logging;

public static class SanitizedLoggerExtensions
{
    public static void Debug(this ISanitizedLogger logger, string component, string eventCode, string message, string? correlationId = null)
        => logger.Log(LogSeverity.Debug, component, eventCode, message, correlationId);

    public static void Info(this ISanitizedLogger logger, string component, string eventCode, string message, string? correlationId = null)
        => logger.Log(LogSeverity.Info, component, eventCode, message, correlationId);

    /// <summary>
    /// Named Warn but logs at LogSeverity.Warning; like Debug and Info, it passes no exception, so
    /// Log receives null.
    /// </summary>
    public static void Warn(this ISanitizedLogger logger, string component, string eventCode, string message, string? correlationId = null)
        => logger.Log(LogSeverity.Warning, component, eventCode, message, correlationId);

    /// <summary>
    /// Only this helper forwards an exception, which FileSanitizedLogger records by its type name
    /// alone.
    /// </summary>
    public static void Error(this ISanitizedLogger logger, string component, string eventCode, string message, string? correlationId = null, Exception? exception = null)
        => logger.Log(LogSeverity.Error, component, eventCode, message, correlationId, exception);
}
