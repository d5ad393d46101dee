/*
 * Checks how ErrorLog writes, dates and caps its log file. Each test starts from an emptied file
 * at the path ErrorLog reports and then reads back the text its calls left there. The log path
 * sits in a static field, so every test resets it through FreshLog before writing.
 */
using System;
using System.IO;
using BeldaRex;
using Xunit;

namespace Tests
{
    // ErrorLog keeps its log path in a static field, so its tests run one at a time.
    [Collection("ErrorLog")]
    public class ErrorLogTests
    {
        static string FreshLog()
        {
            // The static path is cleared before GetLogFilePath is asked, and the file there is
            // then emptied, so a test reads only the entries it writes itself.
            ErrorLog.strLogFilePath = string.Empty;
            string path = ErrorLog.GetLogFilePath();
            File.WriteAllText(path, "");
            return path;
        }

        [Fact]
        public void LogErrorWritesAnEntryAndLaterCallsAppend()
        {
            string path = FreshLog();
            ErrorLog.LogError(new InvalidOperationException("first failure"), "info one");
            ErrorLog.LogErrorToFile(new ArgumentException("second failure"), "info two");

            string text = File.ReadAllText(path);
            Assert.Contains("Info          : info one", text);
            Assert.Contains("Source        : ", text);
            Assert.Contains("Error        : first failure", text);
            Assert.Contains("Error        : second failure", text);
            // LogError and LogErrorToFile write to the same file, and the second entry lands after
            // the first.
            Assert.True(text.IndexOf("first failure") < text.IndexOf("second failure"));
        }

        [Fact]
        public void EntryDateLineHoldsTheDateAndTimeLineTheTime()
        {
            string path = FreshLog();
            // The time is read before and after the call, so the entry matches one of them even
            // when the clock passes a second boundary during the write.
            string before = DateTime.Now.ToLongTimeString();
            ErrorLog.LogErrorToFile(new Exception("dated"), "when");
            string after = DateTime.Now.ToLongTimeString();

            string[] lines = File.ReadAllLines(path);
            Assert.Contains("Date        : " + DateTime.Now.ToShortDateString(), lines);
            Assert.Contains(lines, l => l == "Time        : " + before || l == "Time        : " + after);
        }

        [Fact]
        public void LogPastItsSizeCapIsStartedAfresh()
        {
            string path = FreshLog();
            // The first entry makes the path in use, so the 190000 characters of filler that
            // follow go into the file the next call checks against its cap.
            ErrorLog.LogErrorToFile(new Exception("sets the path"), "start");
            File.AppendAllText(path, new string('x', 190000));

            ErrorLog.LogErrorToFile(new Exception("after the cap"), "fresh");

            string text = File.ReadAllText(path);
            // The run of filler being gone shows the file was started over, not trimmed or
            // appended to.
            Assert.DoesNotContain("xxxx", text);
            Assert.Contains("after the cap", text);
        }
    }
}
