/*
 * Checks that errors.Log returns the exception's message and appends a timestamped line for it to
 * the temp-folder log, with a fresh Guid making each run's message unique.
 */
using System;
using System.IO;
using Xunit;

namespace Style.Tests
{
    public class ErrorsTests
    {
        [Fact]
        public void LogAppendsTheExceptionToItsLogFileAndReturnsItsMessage()
        {
            string logFile = Path.Combine(Path.GetTempPath(), "style_errors.log");
            string message = "disk gone " + Guid.NewGuid();

            string shown = errors.Log(new IOException(message));

            Assert.Equal(message, shown);
            // The log is appended to on every call, so this call's entry is its last line.
            string line = File.ReadAllLines(logFile)[^1];
            Assert.Matches(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d System\.IO\.IOException: " + message, line);
        }
    }
}
