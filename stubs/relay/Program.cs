// Stand-in for the relay server ("RelayServer"): runs RelayServer from the command line so the
// client has a relay on this machine. Not the real relay.
using System.Net;
using System.Security.Cryptography.X509Certificates;

namespace SyriVan.Relay;

internal static class Program
{
    private static int Main(string[] args)
    {
        // "--name value" wins over the environment variable, which wins over the default.
        string Setting(string name, string variable, string fallback)
        {
            var at = Array.IndexOf(args, "--" + name);
            return at >= 0 && at + 1 < args.Length ? args[at + 1] : Environment.GetEnvironmentVariable(variable) ?? fallback;
        }
        var port = int.Parse(Setting("port", "SYRIVAN_RELAY_PORT", "47020"));
        var key = Setting("key", "SYRIVAN_RELAY_KEY", "syrivan-relay-stand-in-key");
        var path = Setting("cert", "SYRIVAN_RELAY_CERT", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "relay-test.pfx"));
        var password = Setting("cert-password", "SYRIVAN_RELAY_CERT_PASSWORD", "syrivan");
        var address = IPAddress.Parse(Setting("address", "SYRIVAN_RELAY_ADDRESS", "127.0.0.1"));
        using var certificate = new X509Certificate2(path, password);
        using var server = new RelayServer(key, certificate, port, address);
        server.Start();
        Console.WriteLine($"Relay stand-in listening on {address}:{server.Port} (TLS and UDP discovery).");
        using var stop = new ManualResetEventSlim();
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Set(); };
        stop.Wait();
        return 0;
    }
}
