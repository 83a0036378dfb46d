/*
 * Checks that the file logger sanitizes each message before writing it. A registered secret, the
 * credential after an Authorization scheme and a 40-character run must all be missing from the
 * line. The tab-separated severity, component, event and correlation fields must still be there.
 */
using PelbeNia.Scanner.Logging;

namespace PelbeNia.Scanner.Tests.Logging;

public sealed class FileSanitizedLoggerTests
{
    [Fact]
    public void Secrets_headers_and_long_tokens_never_reach_the_file()
    {
        // A new GUID in the name gives each run its own file, and the finally block deletes it.
        var path = Path.Combine(Path.GetTempPath(), $"scanner-log-{Guid.NewGuid():N}.log");
        var sanitizer = new LogSanitizer();
        sanitizer.RegisterSecret("dc-42-short");
        try
        {
            // The using block ends before the file is read, so the logger is disposed first.
            using (var logger = new FileSanitizedLogger(path, sanitizer))
            {
                logger.Warn("Test", "EVENT", "code dc-42-short; Authorization: Bearer abc.def; Authorization: Basic dXNlcjpwYXNz; token " + new string('x', 40), "session-1");
            }

            var line = Assert.Single(File.ReadAllLines(path));
            Assert.DoesNotContain("dc-42-short", line);
            Assert.DoesNotContain("abc.def", line);
            Assert.DoesNotContain("dXNlcjpwYXNz", line);
            Assert.DoesNotContain(new string('x', 40), line);
            // For both Bearer and Basic, only the credential is replaced; the header name stays.
            Assert.Contains("Authorization: [REDACTED]", line);
            Assert.Contains("\tWarning\tTest\tEVENT\tsession-1\t", line);
        }
        finally
        {
            File.Delete(path);
        }
    }
}
