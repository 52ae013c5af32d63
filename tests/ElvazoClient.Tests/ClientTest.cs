/*
 * Base class for the client tests. Its static constructor points TEMP and APPDATA at a fresh
 * folder under the system temp path, so files the client writes land there. The helpers make
 * subfolders, sessions, free ports, executable shell scripts and polling loops. Parallel test runs
 * are disabled for the whole assembly because environment variables, registry keys and static
 * caches are shared by every test in the process.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using ELVAZO.NetworkClient.Model;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ELVAZO.NetworkClient.Tests
{
    /// <summary>
    /// TEMP and APPDATA point at a new folder before ResourceProvider reads them.
    /// </summary>
    public abstract class ClientTest
    {
        /// <summary>
        /// The 32 hex digits of a new GUID make the root unique per run.
        /// </summary>
        protected static readonly string Root = Path.Combine(Path.GetTempPath(), "elvazo-tests-" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// Runs once, before the first use of any ClientTest member. That includes field
        /// initializers in derived classes that call NewFolder.
        /// </summary>
        static ClientTest()
        {
            Directory.CreateDirectory(Root);
            Environment.SetEnvironmentVariable("TEMP", Root);
            Environment.SetEnvironmentVariable("APPDATA", Root);
        }

        protected static string NewFolder()
        {
            return Directory.CreateDirectory(Path.Combine(Root, Guid.NewGuid().ToString("N"))).FullName;
        }

        protected static SessionData NewSession(string server, decimal version)
        {
            // The random suffix gives every session its own user id, so per-user names and folders
            // do not collide between tests.
            return new SessionData
            {
                ConfigClient = new ConfigClient { Name = "Test", ServerAddress = server, Library = "LIB", AuthenticationServiceUrl = "localhost" },
                SessionLibrary = "LIB",
                LoginUserId = "USER" + Guid.NewGuid().ToString("N").Substring(0, 6),
                LoginPassword = "geheim",
                SessionVersionElvazo = version
            };
        }

        protected static int FreePort()
        {
            // Port 0 lets the system pick a free port. It is free only at this moment, once the
            // listener stops.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        protected static string WriteScript(string path, string body)
        {
            // The shebang and execute bit let the client start the script directly. WaitForExit
            // makes sure chmod has finished before the script is used.
            File.WriteAllText(path, "#!/bin/sh\n" + body + "\n");
            Process.Start("chmod", "+x \"" + path + "\"").WaitForExit();
            return path;
        }

        protected static void WaitUntil(Func<bool> condition)
        {
            // Polls up to 200 times at 50 ms, which is about 10 s.
            for (int i = 0; i < 200 && !condition(); i++)
            {
                Thread.Sleep(50);
            }
            // Checked once more after the loop, so a timeout fails the test and a condition met on
            // the last poll still passes.
            Assert.True(condition());
        }
    }
}
