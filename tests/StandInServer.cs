using System;
using System.Linq;
using System.Threading.Tasks;
using LauncherApi;
using Microsoft.AspNetCore.Builder;
using Xunit;

namespace TorbeDor.Tests;

/// <summary>
/// The API stand-in, started once in the test process on a free loopback port.
/// </summary>
public sealed class StandInServer : IAsyncLifetime
{
    private WebApplication? _app;

    public string Url { get; private set; } = "";

    public async Task InitializeAsync()
    {
        _app = LauncherApiServer.Create(["--urls", "http://127.0.0.1:0"]);
        await _app.StartAsync();
        Url = _app.Urls.First();
    }

    public async Task DisposeAsync() => await _app!.DisposeAsync();

    /// <summary>Registers a user with a name no other test uses, as the sign-in overlay does.</summary>
    public async Task<(ApiClient Api, ApiEnvelope Session)> RegisterAsync(string name)
    {
        var username = $"{name}{Guid.NewGuid():N}"[..16];
        var api = new ApiClient(Url, "");
        var session = await api.RegisterAsync(username, $"{username}@example.test", "secret");
        api.Token = session.Token!;
        return (api, session);
    }
}

[CollectionDefinition("stand-in")]
public sealed class StandInCollection : ICollectionFixture<StandInServer>
{
}
