using System.Security.Cryptography.X509Certificates;
using SyriVan.Compatibility;
using SyriVan.Relay;

namespace SyriVan.Tests;

/// <summary>Starts the relay stand-in on a free loopback port with the test certificate.</summary>
internal static class TestRelay
{
    internal static (RelayServer Server, RelayProfile Profile) Start()
    {
        // The certificate is loaded from the test output directory.
        var certificate = new X509Certificate2(
            Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "relay-test.pfx"), "syrivan");
        var key = Protocol.Secret(16);
        var server = new RelayServer(key, certificate);
        server.Start();
        // The profile pins this certificate's SHA-256, so the client accepts only this server's
        // certificate.
        return (server, new RelayProfile("127.0.0.1", server.Port, key, Compat.ToHex(Compat.Sha256(certificate.GetRawCertData()))));
    }
}
