/*
 * Uninstall-dialog tests. Installed performs a real install and writes two older installs into
 * sgin.bin. Each test then runs the installer with "-u" and one choice (Uninstall, Roll back,
 * Repair, Cancel or Close) and checks the root, the links, the registry key and the install record
 * that follow.
 */
using System.IO;
using System.Linq;
using Xunit;
using ZallaDor.Base;

namespace ZallaDor.Tests
{
    public class UninstallTests
    {
        /// <summary>
        /// Installs, then records two older installs in sgin.bin, as the MimeRio application does.
        /// </summary>
        static InstallInfoProto Installed(Sandbox box)
        {
            box.Run();
            InstallInfoProto info = box.Info;
            // Only the last known good folder gets a MimeRio.exe, holding "0.9", so a rollback can
            // be seen in the file's text.
            info.LastKnownGood = Directory.CreateDirectory(Path.Combine(box.Root, "old")).FullName;
            info.LastKnownGoodVersion = "0.9";
            info.PreviousGood = Directory.CreateDirectory(Path.Combine(box.Root, "older")).FullName;
            info.PreviousGoodVersion = "0.8";
            File.WriteAllText(Path.Combine(info.LastKnownGood, "MimeRio.exe"), "0.9");
            // Writing sgin.bin is what makes the next "-u" run see the older installs.
            ProtoSingletonHelper.ProtoSerializer(info, Path.Combine(box.Root, "sgin.bin"));
            return info;
        }

        [Fact]
        public void UninstallRemovesAllButTheStub()
        {
            using (Sandbox box = new Sandbox())
            {
                Installed(box);

                box.Run("-u", "formUninstallChoices.butUninstall");

                // Only the stub is left in the root; the links, the start-menu folder and the
                // registry key are gone.
                Assert.Equal(new[] { "ZallaDor.exe" }, Directory.GetFileSystemEntries(box.Root).Select(Path.GetFileName));
                Assert.False(File.Exists(Path.Combine(box.Home, "Desktop", "MimeRio.lnk")));
                Assert.False(File.Exists("/MimeRio.lnk"));
                Assert.False(Directory.Exists("/MimeRio"));
                Assert.False(Directory.Exists(Path.Combine(box.Key, "mimerio")));
            }
        }

        [Fact]
        public void RollBackMakesTheLastKnownGoodCurrent()
        {
            using (Sandbox box = new Sandbox())
            {
                box.Run();
                InstallInfoProto only = box.Info;
                // With no older install, a rollback keeps the current path and its folder. The
                // Close step then ends the run.
                box.Run("-u", "formUninstallChoices.butRollBack", ".Close");
                Assert.Equal(only.CurrentPath, box.Info.CurrentPath);
                Assert.True(Directory.Exists(Sandbox.Local(only.CurrentPath)));

                InstallInfoProto before = Installed(box);

                box.Run("-u", "formUninstallChoices.butRollBack");

                InstallInfoProto after = box.Info;
                // The records shift up by one: last known good becomes current, previous becomes
                // last known good, and previous becomes empty.
                Assert.Equal(new[] { before.LastKnownGood, "0.9", before.PreviousGood, "0.8", null, null },
                    new[] { after.CurrentPath, after.CurrentPathVersion, after.LastKnownGood, after.LastKnownGoodVersion, after.PreviousGood, after.PreviousGoodVersion });
                Assert.False(Directory.Exists(Sandbox.Local(before.CurrentPath)));
                Assert.Equal("0.9", File.ReadAllText(Path.Combine(after.CurrentPath, "MimeRio.exe")));
                Assert.Equal("0.9", box.Registry("DisplayVersion"));
            }
        }

        [Fact]
        public void RepairInstallsAnewAndKeepsTheOlderInstalls()
        {
            using (Sandbox box = new Sandbox())
            {
                InstallInfoProto before = Installed(box);

                box.Run("-u", "formUninstallChoices.butRepair");

                InstallInfoProto after = box.Info;
                box.AssertInstalled();
                // Repair makes a new current folder and deletes the old one, but the two older
                // installs and their folders stay.
                Assert.False(Directory.Exists(Sandbox.Local(before.CurrentPath)));
                Assert.Equal(new[] { before.LastKnownGood, "0.9", before.PreviousGood, "0.8" },
                    new[] { after.LastKnownGood, after.LastKnownGoodVersion, after.PreviousGood, after.PreviousGoodVersion });
                Assert.True(Directory.Exists(after.LastKnownGood) && Directory.Exists(after.PreviousGood));
            }
        }

        static string Snapshot(Sandbox box)
        {
            // Every entry under home, plus the two start-menu links, becomes a line with its write
            // time in ticks and its size (0 for folders and missing paths). The tmp folder and
            // last-btime are left out.
            return string.Join("\n", Directory.GetFileSystemEntries(box.Home, "*", SearchOption.AllDirectories).Concat(new[] { "/MimeRio.lnk", "/MimeRio/MimeRio.lnk" })
                .Where(f => !f.StartsWith(Path.Combine(box.Home, "tmp")) && !f.EndsWith("last-btime")).OrderBy(f => f)
                .Select(f => f + " " + File.GetLastWriteTimeUtc(f).Ticks + " " + (File.Exists(f) ? new FileInfo(f).Length : 0)));
        }

        [Fact]
        public void CancelOrClosingTheChoicesChangesNothing()
        {
            using (Sandbox box = new Sandbox())
            {
                Installed(box);
                string before = Snapshot(box);

                foreach (string step in new[] { "formUninstallChoices.butCancel", "formUninstallChoices.Close" })
                {
                    box.Run("-u", step);
                    // Both Cancel and Close must leave every path, time and size exactly as
                    // before.
                    Assert.Equal(before, Snapshot(box));
                }
            }
        }
    }
}
