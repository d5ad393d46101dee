using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using BeldaRex;
using TalvoVioStandIn;
using Xunit;

namespace Tests
{
    // The web service's calls go to the stand-in, which the default proxy points at (as http_proxy
    // does for a whole process). They share ErrorLog's log file, so they run in its collection.
    [Collection("ErrorLog")]
    public class TalvoVioTests : IDisposable
    {
        readonly string folder = Path.Combine(Path.GetTempPath(), "talvovio-" + Guid.NewGuid());
        readonly IWebProxy oldProxy = WebRequest.DefaultWebProxy;
        readonly TalvoVioService service;

        public TalvoVioTests()
        {
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + port + "/", true);
            service = new TalvoVioService(port, folder);
            service.Start();
        }

        public void Dispose()
        {
            service.Stop();
            WebRequest.DefaultWebProxy = oldProxy;
            Directory.Delete(folder, true);
        }

        static string LogWith(string text)
        {
            ErrorLog.strLogFilePath = string.Empty;
            string path = ErrorLog.GetLogFilePath();
            File.WriteAllText(path, text);
            return path;
        }

        // Polls for up to 10 s; a file still being written counts as not there yet.
        static T WaitFor<T>(Func<T> found) where T : class
        {
            for (int i = 0; i < 200; i++, Thread.Sleep(50))
            {
                try
                {
                    T t = found();
                    if (t != null)
                        return t;
                }
                catch (IOException)
                {
                }
            }
            return null;
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void SendEmailUploadsTheLogFile(bool async)
        {
            string log = LogWith("Info          : an entry to upload\r\n");

            ErrorLog.SendEmail("the subject", "the message", async);

            // The stand-in writes the upload's bytes, then its names and texts beside them.
            string text = WaitFor(() => Directory.GetFiles(folder, "errorReport*.txt")
                .FirstOrDefault(f => File.ReadAllLines(f).Contains("subject: the subject")));
            Assert.NotNull(text);
            Assert.Contains("message: the message", File.ReadAllLines(text));
            Assert.Equal(File.ReadAllBytes(log), File.ReadAllBytes(text.Substring(0, text.Length - 4)));
        }

        [Fact]
        public void FailedAsyncSendIsLoggedBack()
        {
            string log = LogWith("");
            service.Stop();

            ErrorLog.SendEmail("the subject", "the message", true);

            // Read with no sharing, so the entry counts only once the log's writer has closed it;
            // the next test writes the log afresh.
            Assert.NotNull(WaitFor(() =>
            {
                using (var reader = new StreamReader(new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.None)))
                    return reader.ReadToEnd().Contains("Info          : Error sending error log") ? "" : null;
            }));
        }

        [Fact]
        public void FailedSyncSendThrowsAndLeavesTheLogWritable()
        {
            string log = LogWith("");
            service.Stop();

            Assert.Throws<WebException>(() => ErrorLog.SendEmail("the subject", "the message", false));

            ErrorLog.LogError(new Exception("after the failed send"), "next entry");
            Assert.Contains("after the failed send", File.ReadAllText(log));
        }

        [Fact]
        public void ActivationIsRefused()
        {
            Assert.False(new TalvoVio().ActivateProduct("REG-CODE", "HARDWARE", out string code, out string product));
            Assert.Null(code);
            Assert.Null(product);
        }
    }
}
