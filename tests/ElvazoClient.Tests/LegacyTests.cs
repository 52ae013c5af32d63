/*
 * Tests the settings kept for VB6: the environment folder named by HKLM SOFTWARE\ELVAZO
 * EnvironmentPath with its ELVAZO.ini, the VB6 presentation settings under HKCU, the OSP install
 * path and INI section, and finding Office through the registry. xUnit creates a new instance for
 * each test, so each test gets its own environment folder and configuration name. Every registry
 * key a test writes, or may cause the client to write, is first recorded in createdKeys. Dispose
 * deletes each recorded key after the test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using ELVAZO.NetworkClient.Exceptions;
using ELVAZO.NetworkClient.Model;
using ELVAZO.NetworkClient.Model.Enums;
using ELVAZO.NetworkClient.Resources;
using ELVAZO.Stubs;
using Microsoft.Win32;
using Xunit;

namespace ELVAZO.NetworkClient.Tests
{
    /// <summary>
    /// The VB6 environment folder (with its INI) is a temp folder; registry keys written here are removed again.
    /// </summary>
    public class LegacyTests : ClientTest, IDisposable
    {
        /// <summary>
        /// The key under which VB6 SaveSetting keeps its values. Section names under it are built
        /// from the configuration name.
        /// </summary>
        private const string VB6Settings = @"Software\VB and VBA Program Settings\ELVAZO\";
        private readonly string environment = NewFolder();
        private readonly string configName = "Test" + Guid.NewGuid().ToString("N");
        /// <summary>
        /// Pairs of root key and subkey path to delete in Dispose.
        /// </summary>
        private readonly List<KeyValuePair<RegistryKey, string>> createdKeys = new List<KeyValuePair<RegistryKey, string>>();

        public LegacyTests()
        {
            // Points EnvironmentPath at this test's folder. The INI then defines "VB" and
            // "DOPPELT". "DOPPELT" has the same server and library as the XML entry used later.
            SetRegistry(Registry.LocalMachine, @"SOFTWARE\ELVAZO", "EnvironmentPath", environment);
            File.WriteAllLines(Path.Combine(environment, "ELVAZO.ini"), new[]
            {
                "[Instanz VB]", "Server=vbserver", "Bibliothek=VBLIB", "Port=311",
                "[Instanz DOPPELT]", "Server=xmlserver", "Bibliothek=XMLLIB", "Port=310"
            });
        }

        public void Dispose()
        {
            foreach (var key in createdKeys)
            {
                // false means a key that was recorded but never created does not throw.
                key.Key.DeleteSubKeyTree(key.Value, false);
            }
        }

        private void SetRegistry(RegistryKey root, string path, string name, string value, string keyToRemove = null)
        {
            // Recorded before writing, so the key is removed even if a later step fails.
            // keyToRemove lets a test delete a parent of the written key, such as the whole Office
            // 16.0 tree, so the parent keys that CreateSubKey made are removed as well.
            createdKeys.Add(new KeyValuePair<RegistryKey, string>(root, keyToRemove ?? path));
            using (RegistryKey key = root.CreateSubKey(path))
            {
                key.SetValue(name, value);
            }
        }

        private SessionData NewLegacySession()
        {
            // Registers the three VB6 sections that the presentation write methods can create for
            // this configuration and program.
            SessionData session = NewSession("server", 4.0M);
            session.ConfigClient.Name = configName;
            session.LoginProgram = "PGM0000001";
            createdKeys.Add(new KeyValuePair<RegistryKey, string>(Registry.CurrentUser, VB6Settings + configName));
            createdKeys.Add(new KeyValuePair<RegistryKey, string>(Registry.CurrentUser, VB6Settings + configName + "_PGM0000001"));
            createdKeys.Add(new KeyValuePair<RegistryKey, string>(Registry.CurrentUser, VB6Settings + configName + "_Menu"));
            return session;
        }

        [Fact]
        public void LoginInformationMergesLogininfoXmlAndVB6()
        {
            LoginInformation saved = new LoginInformation();
            // Port 0 here. The assembled entry is expected to take port 310 from "DOPPELT", the
            // INI instance with the same server and library.
            saved.Configurations.Add(new ConfigClient { Name = "XML", ServerAddress = "xmlserver", Library = "XMLLIB", Port = 0 });
            ResourceProvider.SaveLoginInformation(saved);

            LoginInformation info = ResourceProvider.AssembleLoginInformation();

            // "DOPPELT" does not appear as an entry of its own. It is merged into "XML", and "VB"
            // is added from the INI.
            Assert.Equal(new[] { "XML", "VB" }, info.Configurations.Select(x => x.Name));
            Assert.Equal(new[] { 310, 311 }, info.Configurations.Select(x => x.Port));
            Assert.Empty(info.ActiveSessions);

            info.Configurations.Add(new ConfigClient { Name = "Kopie", ServerAddress = "xmlserver", Library = "XMLLIB", Port = 310 });
            info.Configurations.Add(new ConfigClient { Name = "Kopie VB", ServerAddress = "vbserver", Library = "VBLIB", Port = 311 });
            // Saves two copies that match existing entries in server, library and port.
            ResourceProvider.SaveLoginInformation(info);

            // The copies are not expected back, so duplicates are dropped on save or on assembly.
            Assert.Equal(new[] { "XML", "VB" }, ResourceProvider.AssembleLoginInformation().Configurations.Select(x => x.Name));
        }

        [Fact]
        public void CommandLinePTakesTheVB6Configuration()
        {
            // /P carries user id, password and INI instance name, separated by hyphens. The
            // instance "VB" supplies server and library.
            SessionData session = ResourceProvider.ParseCommandLine("PGM0000001-300- /P=MAIER-geheim-VB");

            Assert.Equal("MAIER", session.LoginUserId);
            Assert.Equal("geheim", session.LoginPassword);
            Assert.Equal("VB", session.ConfigClient.Name);
            Assert.Equal("vbserver", session.ConfigClient.ServerAddress);
            Assert.Equal("VBLIB", session.ConfigClient.Library);
        }

        [Fact]
        public void PresentationSettingsAreWrittenOnlyWhenChanged()
        {
            SessionData session = NewLegacySession();

            // Writing back exactly what was read must not create the registry key, because nothing
            // was changed.
            ResourceProvider.VB6WritePresentationConfig(session, ResourceProvider.VB6ReadPresentationConfiguration(session));
            Assert.Null(Registry.CurrentUser.OpenSubKey(VB6Settings + configName));

            ConfigPresentation presentation = ResourceProvider.VB6ReadPresentationConfiguration(session);
            ConfigPresentationMask mask = ResourceProvider.VB6ReadMaskPresentationConfig(session);
            ConfigPresentationMask menu = ResourceProvider.VB6ReadMenuMaskPresentationConfig(session);
            // One change each in the general, mask and menu settings, so all three write paths are
            // exercised.
            presentation.LegacyPresentationConfiguration["Schrift"] = "Arial";
            mask.LegacyPresentationConfiguration["Breite"] = "800";
            menu.LegacyPresentationConfiguration["Breite"] = "300";
            session.ConfigClient.PresentationConfig = presentation;
            ResourceProvider.VB6WritePresentationConfig(session, presentation);
            ResourceProvider.VB6WriteMaskPresentationConfig(session, mask);
            ResourceProvider.VB6WriteMenuMaskPresentationConfig(session, menu);

            ConfigPresentation read = ResourceProvider.VB6ReadPresentationConfiguration(session);
            Assert.Equal("Arial", read.LegacyPresentationConfiguration["Schrift"]);
            // A freshly read configuration counts as unchanged.
            Assert.False(read.HasModified());
            Assert.Equal("800", ResourceProvider.VB6ReadMaskPresentationConfig(session).LegacyPresentationConfiguration["Breite"]);
            Assert.Equal("300", ResourceProvider.VB6ReadMenuMaskPresentationConfig(session).LegacyPresentationConfiguration["Breite"]);

            // A server with the VB6RegistrySettings feature is expected to make the registry read
            // return null.
            session.ServerFeatures.Add(ServerFeature.VB6RegistrySettings);
            Assert.Null(ResourceProvider.VB6ReadPresentationConfiguration(session));
        }

        [Fact]
        public void MenuRecentsAreFoundAgainInTheMenu()
        {
            string serverFolder = NewFolder();
            // A menu "Verkauf" with two items. The second item has mode 312 and index 77.
            File.WriteAllLines(Path.Combine(serverFolder, "menufile"), new[]
            {
                "VER;4.00",
                "MNU;Verkauf;1",
                "ITM;Angebote;2;PGR0000001;300",
                "ITM;Auftrag;3;PGR0000002;312;77"
            });
            int port = FreePort();
            // The stub server serves /menufile from serverFolder, and the URL built for the
            // session is expected to hit it.
            HttpListener server = ElvazoWebServer.Start(serverFolder, port);
            try
            {
                SessionData session = NewLegacySession();
                session.ConfigClient.ServerAddress = "localhost:" + port;
                session.ConfigClient.PresentationConfig = new ConfigPresentation();
                // Stores one recent item through the menu mask settings. Replacing
                // PresentationConfig afterwards means the recent item can only come back from
                // storage.
                session.ConfigClient.PresentationConfig.MenuRecents.Add(new MenufileItem { Program = "PGR0000002", ProgramMode = "312", Ubidx = "77" });
                ResourceProvider.VB6WriteMenuMaskPresentationConfig(session, new ConfigPresentationMask());
                session.ConfigClient.PresentationConfig = new ConfigPresentation();

                Menufile menu = ResourceProvider.GetMenuFile(session, ResourceProvider.GetMenufileUrl(session));

                // Same, not Equal: the stored recent item must be replaced by the very item object
                // from the menu. The recent group is at index 0, so Verkauf moves to index 1, and
                // its index 1 is "Auftrag".
                Assert.Same(menu.Entries[1].Entries[1], session.ConfigClient.PresentationConfig.MenuRecents.Single());
                Assert.IsType<MenufileGroupRecent>(menu.Entries[0]);
            }
            finally
            {
                // Closing the listener ends the stub's serving loop.
                server.Close();
            }
        }

        [Fact]
        public void OSPInstallPath()
        {
            // Without an OSP registry key, the path is expected to be the OSP folder inside the
            // environment folder.
            Assert.Equal(Path.Combine(environment, "OSP"), ResourceProvider.GetOSPInstallPath());

            SetRegistry(Registry.LocalMachine, @"SOFTWARE\ELVAZO Office Solution Pack", "InstallPath", "/opt/osp");
            Assert.Equal("/opt/osp", ResourceProvider.GetOSPInstallPath());

            // Deletes every key written so far, including EnvironmentPath. The list is then
            // cleared so the final Dispose has nothing left to do.
            Dispose();
            createdKeys.Clear();
            // With neither key present, no path can be found and the call throws.
            Assert.Throws<NetworkClientException>(() => ResourceProvider.GetOSPInstallPath());
        }

        [Fact]
        public void OSPConfigIsWrittenToTheIni()
        {
            SessionData session = NewSession("ospserver", 4.0M);

            ResourceProvider.VB6WriteOSPConfig(session);

            string[] ini = File.ReadAllLines(Path.Combine(environment, "ELVAZO.ini"));
            // The [OSP] section is expected with Name, Server and Bibliothek in this order. The
            // existing sections stay in place.
            Assert.Equal(new[] { "[OSP]", "Name=Test", "Server=ospserver", "Bibliothek=LIB" }, ini.SkipWhile(x => x != "[OSP]").Take(4));
            Assert.Contains("[Instanz VB]", ini);
        }

        [Fact]
        public void OfficeIsFoundInTheRegistry()
        {
            SessionData session = NewSession("server", 4.0M);
            string office = NewFolder();
            string output = Path.Combine(office, "aufruf.txt");
            // A script named like the Word executable writes its arguments to aufruf.txt, which
            // shows that it was started.
            WriteScript(Path.Combine(office, "WINWORD.EXE"), "echo \"$@\" > \"" + output + "\"");
            // OfficeVersion keeps its results in static fields. Clearing them forces a new
            // registry lookup, so results from other tests do not leak in.
            ResetOfficeCache();

            // With no Office keys, %OFFICEPATH% cannot be resolved.
            Assert.Throws<NoOfficeInstalledException>(() => ResourceProvider.ExecuteCommand(session, "%OFFICEPATH%WINWORD.EXE /n"));

            // The install root of Office 16.0 for Word. The whole 16.0 key is removed again
            // afterwards.
            SetRegistry(Registry.LocalMachine, @"SOFTWARE\Microsoft\Office\16.0\Word\InstallRoot", "Path", office, @"SOFTWARE\Microsoft\Office\16.0");
            SetRegistry(Registry.LocalMachine, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\Office16.PROPLUS", "DisplayName", "Microsoft Office Professional Plus 2016");
            SetRegistry(Registry.LocalMachine, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\Office16.PROPLUS", "DisplayVersion", "16.0.4266.1001");
            // The empty name sets the default value of CurVer. The whole Word.Application key is
            // removed afterwards.
            SetRegistry(Registry.ClassesRoot, @"Word.Application\CurVer", "", "Word.Application.16", "Word.Application");
            ResetOfficeCache();

            Assert.Equal(16M, OfficeVersion.GetCurrentOfficeVersionInformation().Version);
            Assert.Equal(office, OfficeVersion.GetCurrentOfficeApplicationVersionInformation(OfficeApplicationType.Word).Path);
            // %OFFICEPATH% now expands to the folder with the script.
            ResourceProvider.ExecuteCommand(session, "%OFFICEPATH%WINWORD.EXE /n");
            WaitUntil(() => File.Exists(output));

            // Cleared again so later tests do not see cached data for keys that Dispose deletes.
            ResetOfficeCache();
        }

        private static void ResetOfficeCache()
        {
            typeof(OfficeVersion).GetField("cachedOfficeAppInfo", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            typeof(OfficeVersion).GetField("cachedOfficeSuiteInfo", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
        }
    }
}
