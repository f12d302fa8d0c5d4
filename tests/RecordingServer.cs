using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace Horizon.Recording.Agent.Registration.Tests
{
    // Runs the recording server stand-in on a free loopback port of its own, so that no
    // connection, and no certificate check, is kept from one test to the next.
    public sealed class RecordingServer : IDisposable
    {
        private readonly Process _process;

        public RecordingServer()
        {
            string server = Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
                "../../../../stubs/RecordingServer/bin/Debug/net10.0/RecordingServer.dll");
            _process = Process.Start(new ProcessStartInfo("dotnet",
                string.Format("\"{0}\" --urls {1} --User {2} --Password {3}", server, Address, Installer.User, Installer.Password))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            Thumbprint = _process.StandardOutput.ReadLine().Substring("Thumbprint: ".Length);
        }

        public string Address { get; } = FreeAddress();

        public string Thumbprint { get; }

        // An https address on loopback where nothing listens yet.
        public static string FreeAddress()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return "https://127.0.0.1:" + port;
        }

        public void Dispose()
        {
            _process.Kill();
            _process.WaitForExit();
        }
    }
}
