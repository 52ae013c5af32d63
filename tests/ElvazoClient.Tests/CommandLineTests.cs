/*
 * Tests for ResourceProvider.ParseCommandLine: a program string with mode and index, a .elvazo400
 * file followed by more options, an .ncm mask file, an empty command line, and a missing file.
 * GetLicenseKey is tested too. Each case checks the SessionData fields it expects.
 */
using System;
using System.IO;
using ELVAZO.NetworkClient.Exceptions;
using ELVAZO.NetworkClient.Model;
using ELVAZO.NetworkClient.Resources;
using Xunit;

namespace ELVAZO.NetworkClient.Tests
{
    public class CommandLineTests : ClientTest
    {
        [Fact]
        public void ProgramWithIndexAndExtendedIndex()
        {
            // 30 characters, two more than the 28 that LoginIdx is expected to keep.
            string extendedIndex = new string('A', 28) + "BC";
            // The mode "312" is expected to split into function 3, "1" for LoginLsf and "2" for
            // LoginRes.
            SessionData session = ResourceProvider.ParseCommandLine("PGM0000001-312-" + extendedIndex + "-");

            Assert.Equal("PGM0000001", session.LoginProgram);
            Assert.Equal("3", session.LoginFkt);
            Assert.Equal("1", session.LoginLsf);
            Assert.Equal("2", session.LoginRes);
            // The index is cut to 28 characters, while ExtendedIndex keeps all 30.
            Assert.Equal(new string('A', 28), session.LoginIdx);
            Assert.Equal(extendedIndex, session.ExtendedIndex);
            Assert.False(session.LoginAlwaysPrompt);
            // Without /LOGIN there is no prompt, but the session still counts as a first sign-on.
            Assert.True(session.LoginFirstSignon);
        }

        [Fact]
        public void Elvazo400FileKeepsTheRestOfTheCommandLine()
        {
            string file = Path.Combine(NewFolder(), "Kunde.elvazo400");
            // The file holds only the program string. The options stay on the command line after
            // the file name.
            File.WriteAllLines(file, new[] { "PGM0000002-300-4711-" });

            // The quotes around the path keep it as one token. /CONFIG is expected to fill
            // LoginConfig and /LOGIN to set LoginAlwaysPrompt.
            SessionData session = ResourceProvider.ParseCommandLine("\"" + file + "\" /CONFIG=LIB@server /LOGIN");

            Assert.Equal("PGM0000002", session.LoginProgram);
            Assert.Equal("4711", session.LoginIdx);
            Assert.Equal("LIB@server", session.LoginConfig);
            Assert.True(session.LoginAlwaysPrompt);
        }

        [Fact]
        public void NcmFileOpensItsMask()
        {
            MaskFile mask = new MaskFile { ProgramName = "PGM0000003", MaskName = "KUNDE" };
            // Umlauts in the values check that WriteNcm and ReadNcm round-trip non-ASCII text.
            mask.FieldData.Add("NAME", "Müller");
            mask.FieldData.Add("ORT", "Köln");
            string file = Path.Combine(NewFolder(), "kunde.ncm");
            MaskFileProvider.WriteNcm(mask, file);

            SessionData session = ResourceProvider.ParseCommandLine(file);

            Assert.Equal("PGM0000003", session.LoginProgram);
            // The .ncm file gives no mode, yet function 3 is expected.
            Assert.Equal("3", session.LoginFkt);
            Assert.Equal("KUNDE", session.LoginNcm.MaskName);
            Assert.Equal(mask.FieldData, session.LoginNcm.FieldData);
        }

        [Fact]
        public void InvalidNcmHeaderThrowsWithRow()
        {
            string file = Path.Combine(NewFolder(), "kaputt.ncm");
            // A header whose program name does not have the expected form.
            File.WriteAllLines(file, new[] { "[XX0000003/KUNDE]", "NAME=Müller" });

            // Assert.Throws matches the exact type, so this expects a plain Exception and not a
            // subclass. "Zeile: 1" points at the bad header line.
            Exception ex = Assert.Throws<Exception>(() => MaskFileProvider.ReadNcm(file));
            Assert.Contains("Zeile: 1", ex.Message);
        }

        [Fact]
        public void NoProgramStartsTheMenu()
        {
            // With no program the menu program is used. The empty line also forces a prompt, while
            // a given /CONFIG does not.
            SessionData prompted = ResourceProvider.ParseCommandLine("");
            SessionData configured = ResourceProvider.ParseCommandLine("/CONFIG=LIB@server");

            Assert.Equal("PGZAGNMENU", prompted.LoginProgram);
            Assert.True(prompted.LoginAlwaysPrompt);
            Assert.Equal("PGZAGNMENU", configured.LoginProgram);
            Assert.Equal("LIB@server", configured.LoginConfig);
            Assert.False(configured.LoginAlwaysPrompt);
        }

        [Fact]
        public void MissingFileThrowsParseCommandLineException()
        {
            // The file is never created. The .elvazo400 name alone makes it be read as a file.
            string file = Path.Combine(NewFolder(), "fehlt.elvazo400");

            ParseCommandLineException ex = Assert.Throws<ParseCommandLineException>(() => ResourceProvider.ParseCommandLine(file));
            // The parser is expected to wrap the I/O error rather than let FileNotFoundException
            // escape.
            Assert.IsType<FileNotFoundException>(ex.InnerException);
        }

        [Fact]
        public void LicenseKeyHasTwentyCharacters()
        {
            string key = ResourceProvider.GetLicenseKey();

            // 20 characters in all. The first 10 are the upper-case user name, padded with '*' or
            // cut, so a user "max" gives "MAX*******".
            Assert.Equal(20, key.Length);
            Assert.Equal(Environment.UserName.ToUpper().PadRight(10, '*').Substring(0, 10), key.Substring(0, 10));
        }
    }
}
