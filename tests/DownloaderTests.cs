/*
 * Runs the Downloader against a local HTTP server that each test instance builds for itself. The
 * constructor finds a free loopback port and starts an HttpListener with its Serve loop. It also
 * hooks Completed and ProgressChanged to two events, which the tests wait on with 20-second
 * bounds. Queue adds a file inside a fresh temporary directory, and Dispose removes that directory
 * and closes the listener. The four facts cover a whole run, failing files, pause and resume, and
 * stop while paused.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using IXRARIX.Update;
using Xunit;

namespace IXRARIX.Update.Tests
{
    // Drives the downloader against an HttpListener of the tests' own on 127.0.0.1.
    public class DownloaderTests : IDisposable
    {
        /// <summary>
        /// Small is 3000 bytes counting 0 to 255 and wrapping; Large is 102400 bytes of i / 7 cast
        /// to byte. With different contents, a swapped or truncated file fails the byte
        /// comparisons.
        /// </summary>
        private static readonly byte[] Small = Enumerable.Range(0, 3000).Select(i => (byte)i).ToArray();
        private static readonly byte[] Large = Enumerable.Range(0, 100 * 1024).Select(i => (byte)(i / 7)).ToArray();

        private readonly HttpListener m_listener = new HttpListener();
        private readonly string m_url;
        private readonly string m_dir = Directory.CreateTempSubdirectory().FullName;
        private readonly Downloader m_downloader = new Downloader();
        private readonly ManualResetEventSlim m_completed = new ManualResetEventSlim();
        private readonly ManualResetEventSlim m_progressed = new ManualResetEventSlim();

        public DownloaderTests()
        {
            // Binding to port 0 lets the system choose a free port. The probe is stopped so that
            // the HttpListener can take that port.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            m_url = "http://127.0.0.1:" + port + "/";
            m_listener.Prefixes.Add(m_url);
            m_listener.Start();
            // The serve loop runs in the background until Dispose closes the listener.
            // GetContextAsync then throws, and the loop returns.
            Task.Run(Serve);
            m_downloader.Completed += (s, e) => m_completed.Set();
            m_downloader.ProgressChanged += (s, e) => m_progressed.Set();
        }

        public void Dispose()
        {
            m_listener.Close();
            Directory.Delete(m_dir, true);
        }

        // /small and /large are sent whole, /slow is the large one in 1 KB pieces, /broken breaks off
        // after its first 1 KB, anything else is a 404.
        private async Task Serve()
        {
            while (m_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await m_listener.GetContextAsync(); }
                catch (Exception) { return; }
                // Each request gets its own task, so a slow response does not hold up the next
                // request.
                _ = Task.Run(() =>
                {
                    try
                    {
                        string name = context.Request.Url.AbsolutePath;
                        // Only /missing maps to null and gets a 404; /small gets Small, and every
                        // other path, including /large, /slow and /broken, gets Large.
                        byte[] body = name == "/small" ? Small : name != "/missing" ? Large : null;
                        if (body == null)
                        {
                            context.Response.StatusCode = 404;
                            context.Response.Close();
                            return;
                        }
                        // The declared length makes the downloader's ContentLength positive, so
                        // percentages advance. For /broken it promises 102400 bytes but sends only
                        // 1024.
                        context.Response.ContentLength64 = body.Length;
                        // 1024 divides 102400 exactly (100 pieces), so Write never runs past the
                        // body. Whole responses go out as a single piece.
                        int piece = (name == "/slow" || name == "/broken") ? 1024 : body.Length;
                        for (int at = 0; at < body.Length; at += piece)
                        {
                            context.Response.OutputStream.Write(body, at, piece);
                            context.Response.OutputStream.Flush();
                            // 100 pieces with a 10 ms pause each keep /slow running for at least a
                            // second, which leaves time to pause it.
                            if (name == "/slow") Thread.Sleep(10);
                            if (name == "/broken")
                            {
                                // Abort resets the connection after the first piece, so the
                                // download breaks off partway through.
                                context.Response.Abort();
                                return;
                            }
                        }
                        context.Response.Close();
                    }
                    catch (Exception) { }
                });
            }
        }

        private DownloadFile Queue(string name)
        {
            DownloadFile file = new DownloadFile(m_url + name, Path.Combine(m_dir, name + ".exe"));
            m_downloader.Files.Add(file);
            return file;
        }

        [Fact]
        public void RunDownloadsEveryQueuedFileWhole()
        {
            DownloadFile small = Queue("small");
            DownloadFile large = Queue("large");

            m_downloader.Start();

            // RunWorkerAsync marks the worker busy before Start returns, so this holds even if the
            // transfer is quick.
            Assert.True(m_downloader.IsBusy);
            Assert.True(m_completed.Wait(TimeSpan.FromSeconds(20)));
            Assert.Equal(Small, File.ReadAllBytes(small.Path));
            Assert.Equal(Large, File.ReadAllBytes(large.Path));
            // Both files end at 100, so their mean is 100.
            Assert.Equal(100, m_downloader.TotalPercentage());
            Assert.False(m_downloader.IsBusy);
        }

        [Fact]
        public void FailedFileIsReportedDoneWithoutFileAndRunGoesOn()
        {
            // The order checks that the run goes on: /missing fails at the request before any file
            // is created, /broken fails after writing part of its file, and small still arrives
            // whole.
            DownloadFile missing = Queue("missing");
            DownloadFile broken = Queue("broken");
            DownloadFile small = Queue("small");

            m_downloader.Start();

            Assert.True(m_completed.Wait(TimeSpan.FromSeconds(20)));
            Assert.Equal(100, missing.Percentage);
            Assert.False(File.Exists(missing.Path));
            Assert.Equal(100, broken.Percentage);
            Assert.False(File.Exists(broken.Path));
            Assert.Equal(Small, File.ReadAllBytes(small.Path));
        }

        [Fact]
        public void PauseHoldsTheTransferAndResumeFinishesIt()
        {
            DownloadFile slow = Queue("slow");
            m_downloader.Start();
            // Waiting for the first progress report makes sure the transfer is under way before
            // Pause.
            Assert.True(m_progressed.Wait(TimeSpan.FromSeconds(20)));

            m_downloader.Pause();
            Assert.True(m_downloader.IsPaused);
            // The first sleep lets the chunk in flight finish so the worker is blocked on the
            // gate. The second shows the exact percentage then stays the same.
            Thread.Sleep(200);
            double held = slow.Percentage;
            Thread.Sleep(300);
            Assert.Equal(held, slow.Percentage);
            Assert.True(held < 100);

            m_downloader.Resume();
            Assert.False(m_downloader.IsPaused);
            Assert.True(m_completed.Wait(TimeSpan.FromSeconds(20)));
            // A whole file after resuming shows that pausing lost no bytes.
            Assert.Equal(Large, File.ReadAllBytes(slow.Path));
        }

        [Fact]
        public async Task StopEndsAPausedRunWithItsFileClosedAndNoCompleted()
        {
            DownloadFile slow = Queue("slow");
            Queue("small");
            m_downloader.Start();
            Assert.True(m_progressed.Wait(TimeSpan.FromSeconds(20)));
            m_downloader.Pause();

            // Stop blocks until the worker leaves its loop, so it runs on another task, and
            // WhenAny bounds the wait at 20 seconds.
            Task stop = Task.Run(m_downloader.Stop);
            Assert.Same(stop, await Task.WhenAny(stop, Task.Delay(TimeSpan.FromSeconds(20))));

            // The writer's handle is closed: the file opens unshared and can be deleted.
            new FileStream(slow.Path, FileMode.Open, FileAccess.ReadWrite, FileShare.None).Dispose();
            // Deleting the partial file is left to the caller, since Stop keeps it.
            File.Delete(slow.Path);
            // The 500 ms wait also gives RunWorkerCompleted time to run, so IsBusy reads false on
            // the next line.
            Assert.False(m_completed.Wait(TimeSpan.FromMilliseconds(500)));
            Assert.False(m_downloader.IsBusy);
            // The loop broke before the second queued file, so small.exe was never created.
            Assert.False(File.Exists(Path.Combine(m_dir, "small.exe")));
        }
    }
}
