/*
 * Runs as a console tool: it sets up log4net's basic console configuration, joins the arguments
 * into one command line, has ResourceProvider parse it into SessionData and prints the login
 * fields. Exit code 0 means the line was parsed, and 1 means parsing raised
 * ParseCommandLineException; other exceptions propagate.
 */
using System;
using ELVAZO.NetworkClient.Exceptions;
using ELVAZO.NetworkClient.Model;
using ELVAZO.NetworkClient.Resources;
using log4net.Config;

namespace ELVAZO.ElvazoClient
{
    /// <summary>
    /// Der Start: liest die Befehlszeile und zeigt die Session, die der Client öffnen würde.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            BasicConfigurator.Configure();

            try
            {
                // Arguments are joined with single spaces, so "a b" passed as one argument arrives
                // the same as a and b passed separately.
                SessionData session = ResourceProvider.ParseCommandLine(String.Join(" ", args));

                Console.WriteLine("Programm: {0} Fkt {1} Lsf {2} Res {3}", session.LoginProgram, session.LoginFkt, session.LoginLsf, session.LoginRes);
                Console.WriteLine("Index: {0}", session.LoginIdx);
                Console.WriteLine("Erweiterter Index: {0}", session.ExtendedIndex);
                Console.WriteLine("Konfiguration: {0}", session.LoginConfig);
                // ConfigClient and LoginNcm may be null, hence the checks before their members are
                // read.
                if (session.ConfigClient != null)
                {
                    Console.WriteLine("Konfigurationsname: {0}, Server: {1}, Bibliothek: {2}", session.ConfigClient.Name, session.ConfigClient.ServerAddress, session.ConfigClient.Library);
                }
                Console.WriteLine("Benutzer: {0}", session.LoginUserId);
                Console.WriteLine("Anmeldung: {0}", session.LoginAlwaysPrompt ? "wird abgefragt" : "automatisch");
                if (session.LoginNcm != null)
                {
                    Console.WriteLine("Maske: {0}/{1}", session.LoginNcm.ProgramName, session.LoginNcm.MaskName);
                }

                return 0;
            }
            catch (ParseCommandLineException ex)
            {
                Console.WriteLine(ex.Message);
                return 1;
            }
        }
    }
}
