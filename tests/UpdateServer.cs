/*
 * Runs the update server script with python3 for the length of a using block. It passes the build
 * to publish, the port, and optionally --bad-sha. The constructor returns only once the port
 * accepts a TCP connection, and Dispose stops the server.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Threading;

namespace DeskGrid.Tests
{
    /// <summary>Runs stubs/updateserver.py publishing a build on 127.0.0.1, until disposed.</summary>
    sealed class UpdateServer : IDisposable
    {
        readonly Process mServer;

        public UpdateServer(string exe, int port, bool badSha = false)
        {
            string script = Path.Combine(Desk.BinDir, "..", "stubs", "updateserver.py");
            mServer = Process.Start(new ProcessStartInfo("python3", "\"" + script + "\" \"" + exe + "\" " + port + (badSha ? " --bad-sha" : "")) { UseShellExecute = false });
            // Tries up to 100 times, 100 ms apart (about 10 s), and returns on the first
            // connection that succeeds.
            for (int i = 0; i < 100; i++)
            {
                try { using (new TcpClient("127.0.0.1", port)) return; }
                catch (SocketException) { Thread.Sleep(100); }
            }
            throw new Exception("the update server did not start");
        }

        public void Dispose()
        {
            // Kill throws if the server has already exited. That is swallowed so the process
            // handle is still released.
            try { mServer.Kill(); } catch { }
            mServer.Dispose();
        }
    }
}
