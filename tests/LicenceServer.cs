/*
 * Starts a Python licence stub on a free loopback port, waits until it accepts connections, and
 * points MIRILIA_LICENSE_SERVER at it until disposed.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace MiriLia.Tests;

// Runs stubs/license_server.py on a free port of this machine and points the program at it.
sealed class LicenceServer : IDisposable
{
    Process process = null!;

    public static LicenceServer Start()
    {
        // Port 0 lets the system pick a free port. The probe is stopped so the script can bind it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        string script = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/license_server.py");
        var server = new LicenceServer { process = Process.Start("python3", $"\"{script}\" {port}") };
        // Polls up to 100 times, 100 ms apart (about 10 s), and carries on even if the stub never
        // answers.
        for (int i = 0; i < 100; i++)
            try { new TcpClient("127.0.0.1", port).Close(); break; }
            catch (SocketException) { Thread.Sleep(100); }
        Environment.SetEnvironmentVariable("MIRILIA_LICENSE_SERVER", "http://127.0.0.1:" + port);
        return server;
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("MIRILIA_LICENSE_SERVER", null);
        process.Kill();
    }
}
