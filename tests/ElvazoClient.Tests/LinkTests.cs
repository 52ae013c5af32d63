/*
 * Tests that create shell links through ShellLink, whose Save writes "Name=Value" lines, so Field
 * can read a link's target, arguments and icon back. CachedIcon puts a one-byte icon file into the
 * session temp folder. A link's icon is then proved by reading that byte from the path stored in
 * the link.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using ELVAZO.NetworkClient.Model;
using ELVAZO.NetworkClient.Resources;
using Xunit;

namespace ELVAZO.NetworkClient.Tests
{
    public class LinkTests : ClientTest
    {
        private static string Field(string link, string name)
        {
            // Single makes a missing or repeated field fail the test. The Substring skips "name=".
            return File.ReadAllLines(link).Single(x => x.StartsWith(name + "=")).Substring(name.Length + 1);
        }

        private static ResourceIcon CachedIcon(SessionData session, string name)
        {
            ResourceIcon icon = ResourceIcon.GetResoure(name);
            icon.TempPath = ResourceProvider.GetSessionTempDir(session);
            // The single byte 7 marks this file, so a link's IconPath can be checked to point at
            // it.
            File.WriteAllBytes(icon.FullPath, new byte[] { 7 });
            return icon;
        }

        [Fact]
        public void MultimediaLinkInAClearedFolder()
        {
            SessionData session = NewSession("server", 4.10M);
            string folder = Path.Combine(ResourceProvider.GetSessionTempDir(session), "Multimedia");
            Directory.CreateDirectory(folder);
            // A stale link in the folder. It is expected to be gone afterwards.
            File.WriteAllText(Path.Combine(folder, "alt.txt.lnk"), "");

            if (Type.GetType("Mono.Runtime") != null)
            {
                // Mono's shell execute runs executables only: START of the folder fails before the link is written
                Assert.Throws<Win32Exception>(() => ResourceProvider.CreateMultimediaShellLink(session, "/srv/bilder/foto.jpg"));
                // The old link is already removed even though START failed, so the folder is
                // cleared before the folder is opened.
                Assert.Empty(Directory.GetFiles(folder));
                return;
            }

            ResourceProvider.CreateMultimediaShellLink(session, "/srv/bilder/foto.jpg");
            // Only the new link remains, named after the target file plus ".lnk".
            Assert.Equal(new[] { Path.Combine(folder, "foto.jpg.lnk") }, Directory.GetFiles(folder));
            Assert.Equal("/srv/bilder/foto.jpg", Field(Path.Combine(folder, "foto.jpg.lnk"), "Target"));
        }

        [Fact]
        public void MenufileItemLinkOpensItsProgram()
        {
            SessionData session = NewSession("server", 4.10M);
            MenufileItem item = new MenufileItem { Beschreibung = "Kunde: Stamm", Program = "PGL0000001", ProgramMode = "312", Ubidx = "4711", Icon = CachedIcon(session, "PGL0000001.ico") };

            string link = ResourceProvider.CreateShellLinkFromMenufileItemInTemp(session, item);

            Assert.Equal("Kunde: Stamm", Field(link, "Description"));
            // Built from "ELVAZO.", server, library and user id joined by "_".
            Assert.Equal("ELVAZO.server_LIB_" + session.LoginUserId, Field(link, "AppUserModelID"));
            Assert.Equal(new byte[] { 7 }, File.ReadAllBytes(Field(link, "IconPath")));
            // The link targets a file that the client itself parses. Mode 312 is expected to give
            // LoginRes "2", and Ubidx the index.
            SessionData opened = ResourceProvider.ParseCommandLine("\"" + Field(link, "Target") + "\"");
            Assert.Equal("PGL0000001", opened.LoginProgram);
            Assert.Equal("2", opened.LoginRes);
            Assert.Equal("4711", opened.LoginIdx);
            Assert.Equal("LIB@server", opened.LoginConfig);
        }

        [Fact]
        public void SsoLinkStartsTheMenu()
        {
            SessionData session = NewSession("server", 4.0M);
            // A screen with its own icon. The SSO link is expected to use it.
            session.Screens.Add(new ScreenStructure { CustomIcon = CachedIcon(session, "Eigenes.ico") });

            string link = ResourceProvider.CreateSsoShellLink(session, "ELVAZO auf server");

            Assert.EndsWith("ElvazoClient.exe", Field(link, "Target"));
            // The link starts the menu program with mode 300 and the session's library and server
            // as /CONFIG.
            Assert.Equal("PGZAGNMENU-300- /CONFIG=LIB@server", Field(link, "Arguments"));
            Assert.Equal(new byte[] { 7 }, File.ReadAllBytes(Field(link, "IconPath")));

            session.Screens.Add(new ScreenStructure());
            CachedIcon(session, "ELVAZO-iS.ico");
            // Deleting the first icon file keeps the second link from passing by pointing at that
            // file. Its icon must be another existing file with the marker byte.
            File.Delete(Field(link, "IconPath"));
            Assert.Equal(new byte[] { 7 }, File.ReadAllBytes(Field(ResourceProvider.CreateSsoShellLink(session, "ELVAZO"), "IconPath")));
        }
    }
}
