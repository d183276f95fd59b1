/*
 * Checks that both Log.LogString overloads write their category, prefixed with #, and their
 * message to the log file in the temp folder.
 */
using System;
using System.IO;
using Symenex.Coordinator.Library;
using Xunit;

namespace Symenex.Coordinator.Tests
{
    public sealed class LogTests
    {
        [Fact]
        public void ExceptionAndMessageOverloadsLeaveTheirLines()
        {
            // A fresh GUID makes each line unique, so lines left in the same file by earlier runs
            // cannot satisfy the assertions.
            string stringMark = Guid.NewGuid().ToString();

            Log.LogString(new InvalidOperationException("exception " + stringMark), "ExceptionCategory" + stringMark);
            Log.LogString("message " + stringMark, "MessageCategory" + stringMark);

            string stringLog = File.ReadAllText(Path.Combine(Path.GetTempPath(), "MCSL_02052014.txt"));
            Assert.Contains("#ExceptionCategory" + stringMark, stringLog);
            Assert.Contains("exception " + stringMark, stringLog);
            Assert.Contains("#MessageCategory" + stringMark, stringLog);
            Assert.Contains("message " + stringMark, stringLog);
        }
    }
}
