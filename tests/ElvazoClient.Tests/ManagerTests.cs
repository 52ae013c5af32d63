/*
 * Tests for the session manager, icon conversion and command-line parsing. The first test
 * registers sessions against two `sleep` child processes, checks which sessions are listed and
 * looked up, then kills the processes one at a time and waits for their sessions to disappear. The
 * other tests start and stop the shared manager through `ResourceProvider`, convert a non-square
 * bitmap to a square icon, and parse an autologin command line.
 */
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Threading;
using ELVAZO.NetworkClient.Model;
using ELVAZO.NetworkClient.Resources;
using Xunit;

namespace ELVAZO.NetworkClient.Tests
{
    public class ManagerTests : ClientTest
    {
        /// <summary>
        /// Every session gets a fresh `ConfigClient`, so any session can be registered without
        /// further setup.
        /// </summary>
        private static SessionInfo NewSessionInfo(Process process, bool hidden, string token)
        {
            return new SessionInfo { ProcessId = process.Id, Hidden = hidden, SessionToken = token, ConfigClient = new ConfigClient() };
        }

        [Fact]
        public void ManagerKeepsTheSessionsOfLiveProcesses()
        {
            Manager manager = new Manager();
            using (Process first = Process.Start("sleep", "60"))
            using (Process second = Process.Start("sleep", "60"))
            {
                SessionInfo visible = NewSessionInfo(first, false, "A");
                manager.RegisterInstance(visible);
                // Two hidden sessions share `first`'s process id with the visible "A". Only "A"
                // and "C" are expected in `GetAllInstances`, so hidden sessions are left out of
                // that list.
                manager.RegisterInstance(NewSessionInfo(first, true, "B"));
                manager.RegisterInstance(NewSessionInfo(second, false, "C"));
                manager.RegisterInstance(NewSessionInfo(first, true, "B2"));

                SessionInfo[] shown = manager.GetAllInstances();
                Assert.Equal(new[] { "A", "C" }, new[] { shown[0].SessionToken, shown[1].SessionToken });
                Assert.Null(manager.GetInstanceByPid(-1));

                manager.RemoveInstance(visible);
                // With "A" removed, the lookup by `first`'s id is expected to return "B2", the
                // later of the two hidden registrations, not "B".
                Assert.Equal("B2", manager.GetInstanceByPid(first.Id).SessionToken);

                first.Kill();
                // Killing the process is the only step between these asserts, so the manager is
                // expected to drop a dead process's sessions by itself. The test polls because
                // that happens some time after `Kill`.
                WaitUntil(() => manager.GetInstanceByPid(first.Id) == null);
                Assert.Equal(second.Id, manager.GetAllInstances()[0].ProcessId);

                second.Kill();
                WaitUntil(() => manager.GetInstanceByPid(second.Id) == null);
            }
        }

        [Fact]
        public void SetupAndDestroyManager()
        {
            ResourceProvider.SetupManager();
            // Mono's pipe listener starts in the background: closing it at once waits for its timeout
            Thread.Sleep(500);
            ResourceProvider.DestroyManager();
        }

        [Fact]
        public void ConvertIconKeepsTheAspectRatio()
        {
            string folder = NewFolder();
            string original = Path.Combine(folder, "wide.png");
            string converted = Path.Combine(folder, "icon.png");
            using (Bitmap wide = new Bitmap(40, 20))
            {
                using (Graphics graphics = Graphics.FromImage(wide))
                {
                    graphics.Clear(Color.Red);
                }
                wide.Save(original, ImageFormat.Png);
            }

            // A 40×20 source in a 32×32 target scales by 0.8 to 32×16. If it is centred, rows 8 to
            // 23 are red and the rest are transparent. Pixel (16,2) therefore has alpha 0, and
            // pixel (16,16) is red.
            new Manager().ConvertIcon(original, converted, null, 32, 32, 40, 20);

            using (Bitmap icon = new Bitmap(converted))
            {
                Assert.Equal(new Size(32, 32), icon.Size);
                Assert.Equal(0, icon.GetPixel(16, 2).A);
                Assert.Equal(Color.Red.ToArgb(), icon.GetPixel(16, 16).ToArgb());
            }
        }

        [Fact]
        public void AutologinWithoutManagerShowsTheLogin()
        {
            // The autologin id is this test process's own id, which no manager has registered. The
            // parse is expected to fall back to a first signon for the program before the first
            // dash, with no client configuration.
            SessionData session = ResourceProvider.ParseCommandLine("PGM0000001-300-4711- /AUTOLOGIN=" + Process.GetCurrentProcess().Id);

            Assert.Equal("PGM0000001", session.LoginProgram);
            Assert.True(session.LoginFirstSignon);
            Assert.Null(session.ConfigClient);
        }
    }
}
