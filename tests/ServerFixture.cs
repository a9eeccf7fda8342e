/*
 * Starts one local update server for every test class in the collection, on a free loopback port
 * with a fresh temp root, and exports its origin in CYVIVAN_SERVER_URL. Dispose stops the server
 * before deleting the root.
 */
using System.Net;
using System.Net.Sockets;
using UpdateServer;

namespace Tests;

[CollectionDefinition(Name)]
public sealed class ServerCollection : ICollectionFixture<ServerFixture>
{
    public const string Name = "server stand-in";
}

/// <summary>The server stand-in on a free loopback port, with CYVIVAN_SERVER_URL pointing at it.</summary>
public sealed class ServerFixture : IDisposable
{
    private readonly StandInServer _server;

    public TempDir Root { get; } = new();
    public string Origin { get; }

    public ServerFixture()
    {
        Origin = $"http://127.0.0.1:{FreePort()}";
        _server = new StandInServer(Root.Path, new Uri(Origin).Port);
        _server.Start();
        Environment.SetEnvironmentVariable("CYVIVAN_SERVER_URL", Origin);
    }

    /// <summary>
    /// Binds port 0 so the OS assigns a port, then releases it for the caller to use.
    /// </summary>
    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public void Dispose()
    {
        _server.Dispose();
        Root.Dispose();
    }
}
