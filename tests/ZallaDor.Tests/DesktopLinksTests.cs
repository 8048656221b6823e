/*
 * Tests for DesktopLinks: making, checking and deleting the desktop and start-menu links, and
 * writing the icon. A static constructor points the user folders into a sandbox before
 * DesktopLinks is first used. Each link is read back through ShellLink, and its target, arguments,
 * working folder, icon and app id are compared with the values that DesktopLinks exposes.
 */
using System;
using System.Drawing;
using System.IO;
using ShellLinkPlus;
using Xunit;

namespace ZallaDor.Tests
{
    /// <summary>
    /// DesktopLinks keeps its folders for the process: this class points them into a folder of its own.
    /// </summary>
    public class DesktopLinksTests
    {
        static readonly string Desktop;

        /// <summary>
        /// The environment variables are set before DesktopLinks.RootDirectory is first read, so
        /// the folders it keeps for the process fall inside the sandbox. The root folder is made
        /// here because the links and the icon are written under it.
        /// </summary>
        static DesktopLinksTests()
        {
            string home = Sandbox.Temp();
            Desktop = Path.Combine(home, "Desktop");
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", home);
            Environment.SetEnvironmentVariable("XDG_DESKTOP_DIR", Desktop);
            Directory.CreateDirectory(Desktop);
            Directory.CreateDirectory(DesktopLinks.RootDirectory);
        }

        static ShellLink Read(string path)
        {
            ShellLink link = new ShellLink();
            link.Load(path);
            return link;
        }

        /// <summary>
        /// All three links must carry the same five values, with "-f" as the arguments.
        /// </summary>
        [Fact]
        public void MakesAndDeletesTheThreeLinksAndKeepsTheLastError()
        {
            Assert.True(DesktopLinks.CreateDesktopLink() && DesktopLinks.CreateStartMenuLink() && DesktopLinks.CreateStartMenuSubLinks());
            Assert.StartsWith(Desktop, DesktopLinks.DesktopLink);
            foreach (string path in new[] { DesktopLinks.DesktopLink, DesktopLinks.StartMenuLink, DesktopLinks.StartMenuSubLink })
            {
                ShellLink link = Read(path);
                Assert.Equal(new[] { DesktopLinks.InstallerStub, "-f", DesktopLinks.RootDirectory, DesktopLinks.IconPath, DesktopLinks.c_MimeRioUserModelID },
                    new[] { link.TargetPath, link.Arguments, link.WorkingDirectory, link.IconPath, link.AppUserModelID });
            }

            Assert.True(DesktopLinks.DeleteDesktopLink() && DesktopLinks.DeleteStartMenuLink() && DesktopLinks.DeleteSubMenuLinks());
            Assert.False(File.Exists(DesktopLinks.DesktopLink) || File.Exists(DesktopLinks.StartMenuLink) || Directory.Exists(DesktopLinks.StartMenuSubDirectory));

            // Removing the Desktop folder makes CreateDesktopLink fail and set Error. After a
            // later success, Error still holds the old text, so a success never clears it.
            Directory.Delete(Desktop);
            Assert.False(DesktopLinks.CreateDesktopLink());
            string error = DesktopLinks.Error;
            Assert.NotEqual("", error);
            Directory.CreateDirectory(Desktop);
            Assert.True(DesktopLinks.CreateDesktopLink());
            Assert.Equal(error, DesktopLinks.Error);
        }

        [Fact]
        public void CheckLinkAppIdsRemakesOutdatedLinksAndNoMissingOnes()
        {
            // This stale desktop link has another target and no app id, and the start-menu links
            // are removed, so the check sees one outdated link and two missing ones.
            new ShellLink { TargetPath = "old.exe" }.Save(DesktopLinks.DesktopLink);
            DesktopLinks.DeleteStartMenuLink();
            DesktopLinks.DeleteSubMenuLinks();

            Assert.True(DesktopLinks.CheckLinkAppIds());

            ShellLink link = Read(DesktopLinks.DesktopLink);
            Assert.Equal(DesktopLinks.c_MimeRioUserModelID, link.AppUserModelID);
            Assert.Equal(DesktopLinks.InstallerStub, link.TargetPath);
            // The missing start-menu links stay missing: only links that already exist are remade.
            Assert.False(File.Exists(DesktopLinks.StartMenuLink) || File.Exists(DesktopLinks.StartMenuSubLink));
        }

        [Fact]
        public void CreateIconWritesTheEmbeddedIconAndKeepsAnExistingOne()
        {
            // The icon is deleted first, so the first CreateIcon writes a fresh file whatever
            // earlier tests left behind.
            DesktopLinks.DeleteIcon();
            Assert.True(DesktopLinks.CreateIcon());
            byte[] icon = File.ReadAllBytes(DesktopLinks.IconPath);
            using (Icon read = new Icon(DesktopLinks.IconPath))
                Assert.Equal(32, read.Width);

            File.WriteAllText(DesktopLinks.IconPath, "kept");
            // With false, an existing file is kept as it is, even when it is not an icon. With
            // true, it is overwritten with the same bytes as the first write.
            Assert.True(DesktopLinks.CreateIcon(false));
            Assert.Equal("kept", File.ReadAllText(DesktopLinks.IconPath));
            Assert.True(DesktopLinks.CreateIcon(true));
            Assert.Equal(icon, File.ReadAllBytes(DesktopLinks.IconPath));
        }
    }
}
