using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace Zennerix.Tests;

/// <summary>
/// Points Zennerix:FreeRenewal:Url (appsettings.json in <c>dir</c>) at 127.0.0.1: the vendor stand-in
/// (stubs/vendor-server) when started, else a closed port. Returns the started server or null.
/// </summary>
internal static class VendorStandIn
{
    public static Process? Point(string dir, bool start)
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        File.WriteAllText(Path.Combine(dir, "appsettings.json"),
            "{\"Zennerix\":{\"FreeRenewal\":{\"Url\":\"http://127.0.0.1:" + port + "/\"}}}");
        if (!start) return null;
        var root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "stubs", "vendor-server", "server.py"))) root = Path.GetDirectoryName(root.TrimEnd('/', '\\'))!;
        var server = Process.Start(new ProcessStartInfo("python3", $"\"{Path.Combine(root, "stubs", "vendor-server", "server.py")}\" {port}")
        { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true })!;
        Assert.StartsWith("vendor stand-in on", server.StandardOutput.ReadLine());
        return server;
    }
}
