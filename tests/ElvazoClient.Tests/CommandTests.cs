/*
 * Tests ResourceProvider.ExecuteCommand with shell scripts that write their arguments to a file
 * next to themselves. It also covers the SETTINGS and CONSOLE commands, and
 * SecurityTokenServiceProvider when no login server answers.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using ELVAZO.NetworkClient.Exceptions;
using ELVAZO.NetworkClient.Model;
using ELVAZO.NetworkClient.Resources;
using Xunit;

namespace ELVAZO.NetworkClient.Tests
{
    public class CommandTests : ClientTest
    {
        private static string[] WaitForOutput(string file)
        {
            // The started program runs on its own, so the test waits for the trailing newline.
            // Without it, a file that exists but is not yet fully written could be read.
            WaitUntil(() => File.Exists(file) && File.ReadAllText(file).EndsWith("\n"));
            return File.ReadAllLines(file);
        }

        private static string RecordingScript(string path)
        {
            // Writes each argument on its own line into path + ".out". With no arguments, printf
            // still prints one empty line, which is why "ohne.sh" expects { "" }.
            return WriteScript(path, "printf '%s\\n' \"$@\" > \"" + path + ".out\"");
        }

        [Fact]
        public void ExecuteCommandRunsProgramsWithTheirArguments()
        {
            string folder = NewFolder();
            SessionData session = NewSession("server", 4.10M);

            // The quoted path containing a space must arrive as one argument, and the "2" as a
            // second one.
            ResourceProvider.ExecuteCommand(session, RecordingScript(Path.Combine(folder, "liste.sh")) + " \"" + folder + "/mit Leerzeichen.txt\" 2");
            ResourceProvider.ExecuteCommand(session, RecordingScript(Path.Combine(folder, "ohne.sh")));
            // Only the program named ElvazoMail.exe is expected to get the login user id and
            // password appended after its own arguments.
            ResourceProvider.ExecuteCommand(session, RecordingScript(Path.Combine(folder, "ElvazoMail.exe")) + " -senden");

            Assert.Equal(new[] { folder + "/mit Leerzeichen.txt", "2" }, WaitForOutput(Path.Combine(folder, "liste.sh.out")));
            Assert.Equal(new[] { "" }, WaitForOutput(Path.Combine(folder, "ohne.sh.out")));
            Assert.Equal(new[] { "-senden", session.LoginUserId, "geheim" }, WaitForOutput(Path.Combine(folder, "ElvazoMail.exe.out")));
        }

        [Fact]
        public void SettingsShowsTheFileProperties()
        {
            SessionData session = NewSession("server", 4.10M);
            string file = Path.Combine(NewFolder(), "vorhanden.txt");
            File.WriteAllText(file, "");

            // SETTINGS of an existing file is expected to return without error.
            ResourceProvider.ExecuteCommand(session, "SETTINGS " + file);
            Win32Exception ex = Assert.Throws<Win32Exception>(() => ResourceProvider.ExecuteCommand(session, "SETTINGS " + file + ".fehlt"));
            // 2 is the Win32 code for a file that was not found.
            Assert.Equal(2, ex.NativeErrorCode);
            Assert.Throws<NotSupportedException>(() => ResourceProvider.ExecuteCommand(session, "CONSOLE cmd.exe"));
        }

        [Fact]
        public void SingleSignOnWithoutServer()
        {
            SessionData session = NewSession("server", 4.10M);

            // No server answers at "localhost", so integrated security reports false.
            Assert.False(SecurityTokenServiceProvider.CheckIntegratedSecurity("localhost", session.ConfigClient));
            GetTokenResult result = SecurityTokenServiceProvider.GenerateSessionToken(session);
            // Without single sign-on, a missing login server gives a failed result with a message,
            // not an exception.
            Assert.False(result.Success);
            Assert.Equal("Es ist keine Verbindung zum Anmeldeserver verfügbar.", result.Message);

            session.LoginSingleSignOn = true;
            // With single sign-on the same situation throws instead.
            Assert.Throws<LoginFailedException>(() => SecurityTokenServiceProvider.GenerateSessionToken(session));
        }
    }
}
