using System;

namespace PelbeNia.Scanner.Logging;

/// <summary>
/// Structured, diagnostics-only log abstraction. Every implementation passes log output through
/// <see cref="LogSanitizer"/> before anything is persisted.
/// </summary>
public interface ISanitizedLogger
{
    void Log(LogSeverity severity, string component, string eventCode, string message, string? correlationId = null, Exception? exception = null);
}

/// <summary>
/// Written to the log by name, so renaming a member changes the log format.
/// </summary>
public enum LogSeverity
{
    Debug,
    Info,
    Warning,
    Error
}
