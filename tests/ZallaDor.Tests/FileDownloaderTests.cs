/*
 * Tests for FileDownloader.DownLoadFile, which returns null on success and an error text on
 * failure. Each test fetches a file into an "out" folder, over http from CdnServer, over ftp from
 * a pyftpdlib process, or from a local path. A listener that always answers 503 shows how many
 * times a failing server is asked.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using MimeRioCdn;
using Xunit;

namespace ZallaDor.Tests
{
    public class FileDownloaderTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own folder holding
        /// file.txt.
        /// </summary>
        readonly string _dir = Sandbox.Temp();

        public FileDownloaderTests()
        {
            File.WriteAllText(Path.Combine(_dir, "file.txt"), "payload");
        }

        /// <summary>
        /// The download keeps the source file name under the target folder.
        /// </summary>
        string Saved()
        {
            return File.ReadAllText(Path.Combine(_dir, "out", "file.txt"));
        }

        [Fact]
        public void DownloadsOverHttpAndTriesAFailingServerThreeTimes()
        {
            using (CdnServer server = new CdnServer(_dir, Sandbox.FreePort()))
            {
                Assert.Null(FileDownloader.DownLoadFile(server.Url + "file.txt", Path.Combine(_dir, "out")));
                Assert.Equal("payload", Saved());
            }

            int asked = 0;
            using (HttpListener failing = new HttpListener())
            {
                string url = "http://127.0.0.1:" + Sandbox.FreePort() + "/";
                failing.Prefixes.Add(url);
                failing.Start();
                AsyncCallback answer = null;
                // The callback asks for the next request before it answers, so all three attempts
                // are served. The count is increased with Interlocked because callbacks can run on
                // different pool threads.
                answer = result =>
                {
                    HttpListenerContext context = failing.EndGetContext(result);
                    failing.BeginGetContext(answer, null);
                    Interlocked.Increment(ref asked);
                    context.Response.StatusCode = 503;
                    context.Response.Close();
                };
                failing.BeginGetContext(answer, null);

                // The error text carries the status code, and the server is asked exactly three
                // times before DownLoadFile gives up.
                Assert.Contains("503", FileDownloader.DownLoadFile(url + "file.txt", Path.Combine(_dir, "failed")));
                Assert.Equal(3, asked);
            }
        }

        [Fact]
        public void DownloadsOverFtpWithCredentials()
        {
            int port = Sandbox.FreePort();
            using (Process ftp = Process.Start(new ProcessStartInfo("/usr/bin/python3", "-m pyftpdlib -i 127.0.0.1 -p " + port + " -d " + _dir + " -u mimerio -P s3cret") { UseShellExecute = false, RedirectStandardError = true }))
            {
                // The port is tried up to 100 times at 100 ms apart, about 10 seconds in all,
                // until the ftp server accepts connections.
                for (int i = 0; i < 100; i++)
                {
                    try
                    {
                        new TcpClient("127.0.0.1", port).Close();
                        break;
                    }
                    catch (SocketException)
                    {
                        Thread.Sleep(100);
                    }
                }

                string error = FileDownloader.DownLoadFile("ftp://127.0.0.1:" + port + "/file.txt", Path.Combine(_dir, "out"), null, "mimerio", "s3cret");
                // The server is killed before the asserts, so it does not keep running when an
                // assert fails.
                ftp.Kill();

                Assert.Null(error);
                Assert.Equal("payload", Saved());
            }
        }

        [Fact]
        public void CopiesFromAFolderAndReportsBadPaths()
        {
            Assert.Null(FileDownloader.DownLoadFile(Path.Combine(_dir, "file.txt"), Path.Combine(_dir, "out")));
            Assert.Equal("payload", Saved());
            // A missing source gives an error that names the file. VerifyFilePaths reports an
            // empty source and a null target with separate messages.
            Assert.Contains("missing.txt", FileDownloader.DownLoadFile(Path.Combine(_dir, "missing.txt"), Path.Combine(_dir, "out")));
            Assert.Equal("File to download is null!", FileDownloader.VerifyFilePaths("", "x"));
            Assert.Equal("File to save as is null!", FileDownloader.VerifyFilePaths("x", null));
        }
    }
}
