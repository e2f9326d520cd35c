/*
 * Logs an error with an exception and checks the line's timestamp, severity, source, message and
 * appended exception text.
 */
using System;
using System.IO;
using System.Linq;
using WDMyCloudOnboarder.InstallSoftware;
using Xunit;

namespace WDMyCloudOnboarder.Tests
{
    public class LoggerTests
    {
        [Fact]
        public void LogAppendsLineWithException()
        {
            Logger.Log("LoggerTests", Logger.Severity.ERROR, "Something failed", new InvalidOperationException("boom"));

            // Last is used because the temp log keeps lines from earlier runs.
            string line = File.ReadAllLines(Logger.LogFile).Last(l => l.Contains("LoggerTests"));
            Assert.Matches(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d\.\d{3} ERROR LoggerTests: Something failed System.InvalidOperationException: boom$", line);
        }
    }
}
