/*
 * End-to-end install tests. Each one builds a Sandbox holding a CDN, a home folder and a registry
 * key, then runs the installer with scripted UI steps or drives it through Driver.exe. The tests
 * check the files under the root, the three links, the registry values, the log, and how failure,
 * cancel, credentials and an older uninstaller are handled.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using ShellLinkPlus;
using Xunit;
using ZallaDor.Base;

namespace ZallaDor.Tests
{
    public class InstallTests
    {
        /// <summary>
        /// This gives the names of the folders directly under the install root; after a rollback
        /// only "download" is left.
        /// </summary>
        static string[] Folders(Sandbox box)
        {
            return Directory.GetDirectories(box.Root).Select(Path.GetFileName).ToArray();
        }

        [Fact]
        public void InstallUnpacksChecksLinksRegistersAndStartsMimeRio()
        {
            using (Sandbox box = new Sandbox())
            {
                box.Run();

                box.AssertInstalled();
                string dir = Sandbox.Local(box.Info.CurrentPath);
                Assert.Equal(File.ReadAllBytes(Path.Combine(box.Source, "MimeRio.exe")), File.ReadAllBytes(Path.Combine(dir, "MimeRio.exe")));
                // The root must hold exactly these three files, in ordinal order.
                Assert.Equal(new[] { "MimeRio.ico", "ZallaDor.exe", "sgin.bin" }, Directory.GetFiles(box.Root).Select(Path.GetFileName).OrderBy(f => f, System.StringComparer.Ordinal));
                Assert.Equal(File.ReadAllBytes(Path.Combine(Sandbox.Bin, "ZallaDor.exe")), File.ReadAllBytes(Path.Combine(box.Root, "ZallaDor.exe")));

                // The desktop link and the two start-menu links all start the stub in the root
                // with "-f".
                foreach (string link in new[] { Path.Combine(box.Home, "Desktop", "MimeRio.lnk"), "/MimeRio.lnk", "/MimeRio/MimeRio.lnk" })
                {
                    ShellLink read = new ShellLink();
                    read.Load(link);
                    Assert.Equal(Path.Combine(box.Root, "ZallaDor.exe"), Sandbox.Local(read.TargetPath));
                    Assert.Equal("-f", read.Arguments);
                }

                Assert.Equal("1.0.0", box.Registry("DisplayVersion"));
                Assert.Equal(Path.Combine(box.Root, "ZallaDor.exe") + " -u", Sandbox.Local(box.Registry("UninstallString")));
                Assert.Contains("STARTING", box.Log);
                Assert.Contains("Done Install", box.Log);
            }
        }

        [Fact]
        public void CoreCloudReadsItsOwnFileList()
        {
            using (Sandbox box = new Sandbox())
            {
                box.Edge = box.Server.Url + "edge/";
                // Two release files are removed, so the -c run succeeds without them and takes its
                // list from the edge URL.
                File.Delete(Path.Combine(box.Cdn, "releases", "tempfile.bin"));
                File.Delete(Path.Combine(box.Cdn, "releases", "spqr.bin"));

                box.Run("-c");

                box.AssertInstalled();
            }
        }

        [Fact]
        public void FailedInstallRollsBackShowsErrorAndBeginRetries()
        {
            using (Sandbox box = new Sandbox())
            {
                // Publishing changed data into another folder and copying its zip over the real
                // one leaves a zip that does not match its hash, so the first attempt fails with
                // SHA HASH MISMATCH.
                string zips = Path.Combine(box.Cdn, "releases", "1.0.0");
                File.WriteAllText(Path.Combine(box.Source, "sub", "data.txt"), "other data");
                MimeRioCdn.Program.Publish(box.Source, Path.Combine(box.Home, "other"), "1.0.0");
                File.Copy(Path.Combine(box.Home, "other", "releases", "1.0.0", "sub_data.txt.zip"), Path.Combine(zips, "sub_data.txt.zip"), true);

                Process p = box.Start(Path.Combine(Sandbox.Bin, "Driver.exe"), Sandbox.Bin,
                    "ZallaDor.lbStatus?ERROR: SHA HASH MISMATCH", "ZallaDor.lblRetryInstall?Install Failed. Click Begin to retry.", "wait",
                    "ZallaDor.butNext", "ZallaDor.lbStatus?Error downloading: ", "ZallaDor.lblRetryInstall?Install Failed", "wait", "ZallaDor.butNext");

                // After each failure only the download folder is left. The test then changes the
                // CDN and writes a line, which lets the script go past its "wait" step to press
                // Begin again. The first retry fails because MimeRio.exe.zip is missing, and the
                // second succeeds after a full publish.
                Sandbox.Await(p, "done 2");
                Assert.Equal(new[] { "download" }, Folders(box));
                MimeRioCdn.Program.Publish(box.Source, box.Cdn, "1.0.0");
                File.Delete(Path.Combine(zips, "MimeRio.exe.zip"));
                p.StandardInput.WriteLine();

                Sandbox.Await(p, "done 6");
                Assert.Equal(new[] { "download" }, Folders(box));
                MimeRioCdn.Program.Publish(box.Source, box.Cdn, "1.0.0");
                p.StandardInput.WriteLine();

                Sandbox.Finish(p);
                box.AssertInstalled();
            }
        }

        [Fact]
        public void CancelRollsBackTheInstallThenClosesTheWindow()
        {
            using (Sandbox box = new Sandbox())
            {
                // Each answer takes a second, so the cancel below lands in the middle of a
                // download.
                box.Server.Delay = 1000;
                string spqr = "ZallaDor.lbStatus?Downloading: " + Path.Combine(box.Home, ".local", "share") + "\\MimeRio\\download\\spqr.bin";

                Process p = box.Start(Path.Combine(Sandbox.Bin, "Driver.exe"), Sandbox.Bin, spqr, "ZallaDor.butCancel", "ZallaDor.lbStatus?Canceled. Ready to Install...",
                    "ZallaDor.butNext", "ZallaDor.lbStatus?Download (1/2)", "ZallaDor.butCancel", "ZallaDor.lbStatus?Canceled. Ready to Install...", "ZallaDor.butCancel");
                Sandbox.Await(p, "done 2");
                Stopwatch canceling = Stopwatch.StartNew();
                Sandbox.Await(p, "done 3");
                // This time is measured from the click on Cancel until "Canceled" is shown, and it
                // must stay under 2500 ms even though the pending answer still takes 1000 ms.
                Assert.True(canceling.ElapsedMilliseconds < 2500, "the window waited " + canceling.ElapsedMilliseconds + " ms for the install to stop");
                Sandbox.Finish(p);

                Assert.Equal(new[] { "download" }, Folders(box));
                // Cancel rolls back everything under the root except the empty download folder.
                Assert.Empty(Directory.GetFiles(box.Root, "*", SearchOption.AllDirectories));
            }
        }

        [Fact]
        public void CredentialsFromTheServerDialogReachTheServer()
        {
            using (Sandbox box = new Sandbox())
            {
                box.Server.User = "mimerio";
                box.Server.Password = "s3cret";

                // The server wants Basic credentials, so the first attempt fails. The user and
                // password entered in FTPForm, opened with ^+S, must then reach the http server
                // for the retry to succeed.
                box.Run("ZallaDor.lbStatus?Error downloading install!", "ZallaDor.^+S", "FTPForm.tbPath=ftp://127.0.0.1/setup.exe",
                    "FTPForm.tbUser=mimerio", "FTPForm.tbPassword=s3cret", "FTPForm.butSave", "ZallaDor.butNext");

                box.AssertInstalled();
            }
        }

        [Fact]
        public void OlderInstallsQuietUninstallRunsFirst()
        {
            using (Sandbox box = new Sandbox())
            {
                string script = Path.Combine(box.Home, "old-uninstall.sh");
                // The script sleeps for a second and then writes its arguments only if the MimeRio
                // folder does not exist yet, so the file appears only when the installer waited
                // for it before installing. echo adds the trailing newline.
                File.WriteAllText(script, "#!/bin/sh\nsleep 1\n[ -d \"$HOME/.local/share/MimeRio\" ] || echo \"$@\" > \"$HOME/old-uninstalled\"\n");
                Process.Start("chmod", "+x " + script).WaitForExit();
                Directory.CreateDirectory(Path.Combine(box.Key, "mimerio"));
                // This registers the script as the QuietUninstallString under the key that the
                // installer reads.
                File.WriteAllText(Path.Combine(box.Key, "mimerio", "values.xml"), "<values><value name=\"QuietUninstallString\" type=\"string\">" + script + " --quiet</value></values>");

                box.Run();

                Assert.Equal("--quiet\n", File.ReadAllText(Path.Combine(box.Home, "old-uninstalled")));
                box.AssertInstalled();
            }
        }

        [Fact]
        public void InstalledStubAloneInstallsAgainAndStays()
        {
            using (Sandbox box = new Sandbox())
            {
                box.Run();
                string first = Sandbox.Local(box.Info.CurrentPath);

                // Running the installed stub with "-f" installs into a new folder and deletes the
                // old one, yet the stub itself stays in the root.
                Sandbox.Finish(box.Start(Path.Combine(box.Root, "ZallaDor.exe"), box.Root, "-f"));

                box.AssertInstalled();
                Assert.NotEqual(first, Sandbox.Local(box.Info.CurrentPath));
                Assert.False(Directory.Exists(first));
                Assert.True(File.Exists(Path.Combine(box.Root, "ZallaDor.exe")));

                // The stub is run without arguments from another working folder, and it must still
                // install and stay.
                Sandbox.Finish(box.Start(Path.Combine(box.Root, "ZallaDor.exe"), box.Home));
                box.AssertInstalled();
                Assert.True(File.Exists(Path.Combine(box.Root, "ZallaDor.exe")));
            }
        }
    }
}
