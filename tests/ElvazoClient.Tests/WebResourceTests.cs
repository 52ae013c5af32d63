/*
 * Tests for loading resources over HTTP and from the local cache. Each test instance serves its
 * own new folder on a free port through a stub web server and closes it in `Dispose`. Tests write
 * files into that folder, build a session pointing at the server, and poll resources until loading
 * finishes. A separate test uses an unanswered port, and another only reads and writes cache
 * files.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using ELVAZO.NetworkClient.Exceptions;
using ELVAZO.NetworkClient.Model;
using ELVAZO.NetworkClient.Model.Enums;
using ELVAZO.NetworkClient.Resources;
using ELVAZO.Stubs;
using Xunit;

namespace ELVAZO.NetworkClient.Tests
{
    public class WebResourceTests : ClientTest, IDisposable
    {
        private readonly string serverFolder = NewFolder();
        private readonly int port = FreePort();
        private readonly HttpListener server;

        public WebResourceTests()
        {
            server = ElvazoWebServer.Start(serverFolder, port);
        }

        public void Dispose()
        {
            server.Close();
        }

        /// <summary>
        /// Polls until the resource has left both `Queued` and `Loading`, then returns the state it
        /// settled in, such as `Loaded`, `Cached` or `LoadingFailed`.
        /// </summary>
        private static AsyncResourceStatus WaitForLoad(Resource resource)
        {
            WaitUntil(() => resource.Status != AsyncResourceStatus.Queued && resource.Status != AsyncResourceStatus.Loading);
            return resource.Status;
        }

        [Fact]
        public void MenuFileFromTheServer()
        {
            Directory.CreateDirectory(Path.Combine(serverFolder, "LIB"));
            // A fixed menufile: "Stammdaten" contains the submenu "Kunden", which contains the
            // divider "Listen" with two items. "Leer" has no entries, and only the second item has
            // a sixth field.
            File.WriteAllLines(Path.Combine(serverFolder, "LIB", "menufile"), new[]
            {
                "VER;4.10",
                "MNU;Stammdaten;1;Mnu-stamm",
                "SUB;Kunden;2",
                "DIV;Listen;3",
                "ITM;Kundenliste;4;PGW0000001;300",
                "ITM;Kunde;5;PGW0000002;312;4711",
                "MNU;Leer;6"
            });
            // An icon is served for the first program only, so the second item's icon load is
            // expected to fail.
            File.WriteAllBytes(Path.Combine(serverFolder, "LIB", "PGW0000001.ico"), new byte[] { 1, 2, 3 });
            SessionData session = NewSession("localhost:" + port, 4.10M);
            // This feature is what puts the "Favoriten" and "Recent" groups at indexes 0 and 1,
            // ahead of the file's own menus.
            session.ServerFeatures.Add(ServerFeature.MenufileRecentAndFavorites);

            Menufile menu = ResourceProvider.GetMenuFile(session, ResourceProvider.GetMenufileUrl(session));

            Assert.Equal(4.10M, menu.Version.Version);
            Assert.IsType<MenufileGroupFavoriten>(menu.Entries[0]);
            Assert.IsType<MenufileGroupRecent>(menu.Entries[1]);
            // Only "Stammdaten" follows the two added groups, so the empty "Leer" menu is expected
            // to be dropped.
            Assert.Equal(new[] { "Stammdaten" }, menu.Entries.Skip(2).Select(x => x.Beschreibung));
            MenufileGroup listen = (MenufileGroup)menu.Entries[2].Entries.Single().Entries.Single();
            Assert.Equal("Listen", listen.Beschreibung);
            MenufileItem[] items = listen.Entries.Cast<MenufileItem>().ToArray();
            Assert.Equal(new[] { "PGW0000001", "PGW0000002" }, items.Select(x => x.Program));
            // An item line without a sixth field yields a null `Ubidx`, not an empty string.
            Assert.Equal(new[] { null, "4711" }, items.Select(x => x.Ubidx));

            Assert.Equal(AsyncResourceStatus.Loaded, WaitForLoad(items[0].Icon));
            // A loaded icon is stored under the session's temp directory with the same file name
            // and unchanged bytes.
            Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(Path.Combine(ResourceProvider.GetSessionTempDir(session), "PGW0000001.ico")));
            Assert.Equal(AsyncResourceStatus.LoadingFailed, WaitForLoad(items[1].Icon));

            ResourceProvider.UpdateResource(session, items[0].Icon);
            // Updating an icon that is already loaded is expected to end as `Cached`, not
            // `Loaded`.
            Assert.Equal(AsyncResourceStatus.Cached, WaitForLoad(items[0].Icon));

            server.Close();
            // The server is closed here, yet the same number of entries is expected, so this read
            // must not depend on the server.
            Assert.Equal(menu.Entries.Count, ResourceProvider.GetMenuFile(session, ResourceProvider.GetMenufileUrl(session)).Entries.Count);
        }

        [Fact]
        public void ServerThatDoesNotAnswer()
        {
            // A fresh free port has nothing listening, so every request to it fails.
            SessionData session = NewSession("localhost:" + FreePort(), 4.0M);
            ResourceIcon icon = ResourceIcon.GetResoure("Niemand.ico");

            ResourceProvider.UpdateResource(session, icon);

            Assert.Equal(AsyncResourceStatus.LoadingFailed, WaitForLoad(icon));
            Assert.False(icon.Exists);
        }

        [Fact]
        public void CacheFilesAreReadBack()
        {
            // The host "server" is never contacted; this test only uses the session's cache.
            SessionData session = NewSession("server", 4.10M);

            Assert.Throws<NotInCacheException>(() => ResourceProvider.LoadInvalidCharSetMask(session));
            Assert.Null(ResourceProvider.LoadStreamFromCache(session, "Masken/KUNDE.dat"));
            // Before anything is written, the mask throws, the stream is null and the policy is an
            // empty list, so each read handles a missing cache differently.
            Assert.Empty(ResourceProvider.ReadPolicy(session));

            using (Stream stream = ResourceProvider.SaveStreamToCache(session, "Masken/KUNDE.dat"))
            {
                stream.WriteByte(42);
            }
            // A 256-entry mask where every multiple of three is true (0, 3, 6 … 255), which makes
            // a wrong bit order or length visible.
            bool[] mask = Enumerable.Range(0, 256).Select(x => x % 3 == 0).ToArray();
            ResourceProvider.SaveInvalidCharSetMask(session, mask);
            ResourceProvider.WritePolicy(session, new[] { "DRUCKEN=0", "EXPORT=1" });

            using (Stream stream = ResourceProvider.LoadStreamFromCache(session, "Masken/KUNDE.dat"))
            {
                Assert.Equal(42, stream.ReadByte());
            }
            Assert.Equal(mask, ResourceProvider.LoadInvalidCharSetMask(session));
            // Reading the policy back is expected to add one empty line after the two written
            // lines.
            Assert.Equal(new[] { "DRUCKEN=0", "EXPORT=1", "" }, ResourceProvider.ReadPolicy(session));
        }
    }
}
