using System;
using System.IO;
using System.Text;

namespace PelbeNia.Scanner.Logging;

/// <summary>
/// File-backed implementation of <see cref="ISanitizedLogger"/>. Every message passes through the
/// shared <see cref="LogSanitizer"/> before it is appended to the log file, so no
/// secrets, bearer tokens or device codes reach the log.
/// </summary>
public sealed class FileSanitizedLogger : ISanitizedLogger, IDisposable
{
    private readonly LogSanitizer _sanitizer;
    private readonly StreamWriter _writer;
    private readonly object _lock = new();

    public FileSanitizedLogger(string logFilePath, LogSanitizer sanitizer)
    {
        _sanitizer = sanitizer;
        // FileMode.Append keeps earlier runs' lines, and FileShare.Read lets other readers open
        // the file while this logger holds it for writing.
        var stream = new FileStream(logFilePath, FileMode.Append, FileAccess.Write, FileShare.Read);
        // AutoFlush pushes each line to disk as it is written, so a crash loses at most the line
        // in progress.
        _writer = new StreamWriter(stream, Encoding.UTF8) { AutoFlush = true };
    }

    public void Log(LogSeverity severity, string component, string eventCode, string message, string? correlationId = null, Exception? exception = null)
    {
        // Only the message is sanitized; component, event code and correlation id are written as
        // given, so they must never carry secrets.
        string sanitized = _sanitizer.Sanitize(message);
        if (exception is not null)
        {
            // Only the exception type name is recorded, never its message.
            sanitized = $"{sanitized} | exception_type={exception.GetType().Name}";
        }

        string line = $"{DateTimeOffset.UtcNow:O}\t{severity}\t{component}\t{eventCode}\t{correlationId ?? "-"}\t{sanitized}";
        // The lock keeps concurrent callers from interleaving partial lines in the shared writer.
        lock (_lock)
        {
            _writer.WriteLine(line);
        }
    }

    public void Dispose() => _writer.Dispose();
}
