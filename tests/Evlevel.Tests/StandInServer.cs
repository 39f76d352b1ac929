using System.Net;
using System.Net.Sockets;
using Evlevel.Core;
using Evlevel.Server;
using Microsoft.AspNetCore.Builder;

namespace Evlevel.Tests;

/// The stand-in server started in-process on a free loopback port, with its own seeded store.
public sealed class StandInServer : IAsyncDisposable
{
    private readonly WebApplication app;
    public Store Store { get; }
    public Uri Base { get; }
    public EvlevelConfig Config => new(new Uri(Base, "api/"), new Uri(Base, "web/"), new Uri(Base, "chat/"));

    private StandInServer(WebApplication app, Store store, Uri baseUri) { this.app = app; Store = store; Base = baseUri; }

    public static async Task<StandInServer> Start()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        var store = Store.Seeded();
        var url = $"http://127.0.0.1:{port}/";
        var app = StandIn.Create(["--urls", url], store);
        await app.StartAsync();
        return new StandInServer(app, store, new Uri(url));
    }

    /// An ApiClient signed in as a seeded user, for tests that are not about signing in.
    public ApiClient Client(string userId) => new(Config, Store.IssueToken(userId));

    public async ValueTask DisposeAsync()
    {
        await app.StopAsync();
        await app.DisposeAsync();
    }
}
