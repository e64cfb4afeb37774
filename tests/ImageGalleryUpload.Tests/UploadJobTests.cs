/*
 * Runs end-to-end upload scenarios with a fresh server and a fresh upload program for each test
 * instance. Each test sends JSON requests through the shared IPC proxy and reads the server's log,
 * one line per handled request, to see which calls arrived and how they were answered. It then
 * checks the store folder and the local files.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using RemoteObj;
using Utils;
using Xunit;

namespace ImageGalleryUpload.Tests
{
    /// <summary>
    /// Runs ImageGalleryUpload.exe from the build output against the server stand-in that its
    /// DwgGrillTool.exe.config points at, and sends it requests over IPC as the host does.
    /// One class, so that these tests, which share the IPC name, never run in parallel.
    /// </summary>
    public class UploadJobTests : IDisposable
    {
        /// <summary>
        /// The working folder of every started process, so relative names and the Result folder
        /// resolve against the test output.
        /// </summary>
        static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// Static, so the IPC client channel is registered once per test run rather than once per
        /// instance.
        /// </summary>
        static readonly IRemoteObject Host = Connect();
        readonly string _store = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        readonly Process _server;
        readonly Process _program;
        /// <summary>
        /// Started only by the idle-exit test; it stays null otherwise, which Dispose allows for.
        /// </summary>
        Process _host;

        public UploadJobTests()
        {
            _server = Start("mono", "ImageGalleryServer.exe " + ApiHelper.GetURL("DwgGrillTool.exe.config", "ImageGalleryAPI") + " " + _store);
            // Reading the listening line first keeps the program from starting before the server
            // accepts requests.
            Assert.StartsWith("listening", NextRequest());
            _program = Start("mono", "ImageGalleryUpload.exe");
        }

        public void Dispose()
        {
            foreach (Process p in new[] { _program, _server, _host })
            {
                if (p != null && !p.HasExited)
                {
                    p.Kill();
                }
            }
        }

        [Fact]
        public void ImageIsStoredUnderItsImageId()
        {
            string image = NewImage();
            // Every slash is sent with a backslash before it; the stored bytes must still match,
            // so the program has to read that form as the same path.
            Send("0", image.Replace("/", "\\/"), "img1");
            Assert.Equal("POST imageFiles/uploadFile -> 200 1", NextRequest());
            Assert.Equal(File.ReadAllBytes(image), File.ReadAllBytes(Path.Combine(_store, "img1", Path.GetFileName(image))));
        }

        [Fact]
        public void ResultIsStoredOnceAndDeletedLocallyOnlyWhenAccepted()
        {
            // The filePath "first.txt" sent below is expected to resolve under Bin/Result.
            string first = Path.Combine(Bin, "Result", "first.txt");
            string second = Path.Combine(Bin, "Result", "second.txt");
            Directory.CreateDirectory(Path.GetDirectoryName(first));
            File.WriteAllText(first, "result");
            File.WriteAllText(second, "result");

            Send("1", "first.txt", "img2");
            Assert.Equal("POST result/existsFile -> 200 0", NextRequest());
            Assert.Equal("POST result/insert -> 200 1", NextRequest());
            string[] stored = Directory.GetFiles(Path.Combine(_store, "img2"), "*", SearchOption.AllDirectories);
            Assert.Equal("result", File.ReadAllText(Assert.Single(stored)));
            // Deletion can come after the server has logged the insert, so it is polled up to 100
            // times at 100 ms, about 10 s.
            for (int i = 0; File.Exists(first) && i < 100; i++)
            {
                Thread.Sleep(100);
            }
            Assert.False(File.Exists(first));

            Send("1", "second.txt", "img2");
            // An answer of 1 means no insert follows, so the next log line belongs to the
            // refused.txt request.
            Assert.Equal("POST result/existsFile -> 200 1", NextRequest());
            string refused = Path.Combine(Bin, "Result", "refused.txt");
            File.WriteAllText(refused, "refused");
            Send("1", "refused.txt", "img2", "");
            Assert.Equal("POST result/existsFile -> 200 0", NextRequest());
            Assert.Equal("POST result/insert -> 200 0", NextRequest());
            // Once this upload is logged, the earlier requests have reached the server; the count
            // of 2 is the stored result plus this image.
            Send("0", NewImage(), "img2");
            Assert.Equal("POST imageFiles/uploadFile -> 200 1", NextRequest());
            Assert.Equal(2, Directory.GetFiles(Path.Combine(_store, "img2"), "*", SearchOption.AllDirectories).Length);
            Assert.True(File.Exists(second));
            Assert.True(File.Exists(refused));
            File.Delete(second);
            File.Delete(refused);
        }

        [Fact]
        public void MissingFileIsSkippedAndTheNextRequestServed()
        {
            // No file exists at this path; the program is expected to skip it and serve the next
            // request.
            Send("0", Path.Combine(_store, "missing.png"), "img3");
            Send("0", NewImage(), "img4");
            Assert.Equal("POST imageFiles/uploadFile -> 200 1", NextRequest());
            Assert.False(Directory.Exists(Path.Combine(_store, "img3")));
        }

        [Fact]
        public void ExitsByItselfOnceIdleWithNoHostRunning()
        {
            _host = Start(Path.Combine(Bin, "DwgGrillTool"), "");
            // The program stays up through 35 idle seconds while the host runs.
            Assert.False(_program.WaitForExit(35000));
            // Closing the host's input ends its ReadLine loop, so the host exits.
            _host.StandardInput.Close();
            _host.WaitForExit();

            Send("0", NewImage(), "img5");
            Assert.Equal("POST imageFiles/uploadFile -> 200 1", NextRequest());
            // Idle time counts from the logged upload; the program must exit on its own 25 to 40 s
            // later, with code 0.
            Stopwatch idle = Stopwatch.StartNew();
            Assert.True(_program.WaitForExit(40000));
            Assert.InRange(idle.Elapsed.TotalSeconds, 25, 40);
            Assert.Equal(0, _program.ExitCode);
        }

        static IRemoteObject Connect()
        {
            ChannelServices.RegisterChannel(new IpcClientChannel(), false);
            // Activator.GetObject only builds a proxy, so calls fail until the program publishes
            // this URL; Send retries to cover that.
            return (IRemoteObject)Activator.GetObject(typeof(IRemoteObject), "ipc://channelImgGallery/ImgGalleryRemoteObject.rem");
        }

        static Process Start(string fileName, string arguments)
        {
            ProcessStartInfo info = new ProcessStartInfo(fileName, arguments);
            info.WorkingDirectory = Bin;
            info.UseShellExecute = false;
            info.RedirectStandardInput = true;
            info.RedirectStandardOutput = true;
            return Process.Start(info);
        }

        /// <summary>
        /// Sends one request, retrying while the program has not yet published its object.
        /// </summary>
        static void Send(string fileType, string filePath, string imageId, string ticket = "t")
        {
            var info = new { ticket, fileType, filePath, imageMd5 = "m", fileId = "f", imageId };
            string uploadInfo = JsonConvert.SerializeObject(new { uploadInfo = new[] { info } });
            // Up to 101 attempts: failures with i from 0 to 99 are retried 100 ms apart, about 10
            // s, and the next failure reaches the test.
            for (int i = 0; ; i++)
            {
                try
                {
                    Host.UploadImgGallery(uploadInfo);
                    return;
                }
                catch (Exception) when (i < 100)
                {
                    Thread.Sleep(100);
                }
            }
        }

        /// <summary>
        /// The next line that the server stand-in prints: one for each request that it handles.
        /// </summary>
        string NextRequest()
        {
            Task<string> line = _server.StandardOutput.ReadLineAsync();
            Assert.True(line.Wait(20000), "no request reached the server");
            return line.Result;
        }

        static string NewImage()
        {
            string image = Path.GetTempFileName();
            // Sixteen bytes from a new Guid make every file's content different.
            File.WriteAllBytes(image, Guid.NewGuid().ToByteArray());
            return image;
        }
    }
}
