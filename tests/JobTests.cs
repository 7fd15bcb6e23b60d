/*
 * Integration tests that call ApiClient over real HTTP against a server shared through an xUnit
 * collection fixture. Each test registers its own accounts with a different name, and its asserts
 * look only at those accounts' data. The store asserts depend on the published game list
 * containing a free game with a build, a paid game, and an early-access game without a build.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace TorbeDor.Tests;

/// <summary>
/// One test a job of the window, calling ApiClient as MainWindow does, against the API stand-in.
/// </summary>
[Collection("stand-in")]
public class JobTests(StandInServer server)
{
    /// <summary>
    /// Checks that a saved token restores the session and that an unknown token fails with the
    /// server's message.
    /// </summary>
    [Fact]
    public async Task SavedSessionIsRestoredWithItsToken()
    {
        var (_, session) = await server.RegisterAsync("restore");

        // A new start makes a client from the saved URL and token, and /me gives the same user.
        var me = await new ApiClient(server.Url, session.Token!).MeAsync();
        Assert.Equal(session.User!.Id, me.User!.Id);

        // A token the server does not know is refused with its message for the sign-in overlay.
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => new ApiClient(server.Url, "stale").MeAsync());
        Assert.Equal("Your session has expired. Log in again.", ex.Message);
    }

    [Fact]
    public async Task LogInByUsernameOrEmail()
    {
        var (_, session) = await server.RegisterAsync("login");
        var username = session.User!.Username;
        // An empty token sends no Authorization header, which login does not need.
        var api = new ApiClient(server.Url, "");

        var byName = await api.LoginAsync(username, "secret");
        var byEmail = await api.LoginAsync($"{username}@example.test", "secret");
        Assert.False(string.IsNullOrWhiteSpace(byName.Token));
        Assert.Equal(session.User.Id, byEmail.User!.Id);

        // The server's 401 error text reaches the exception message through EnsureSuccessAsync.
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => api.LoginAsync(username, "wrong"));
        Assert.Equal("Wrong username, e-mail or password.", ex.Message);
    }

    [Fact]
    public async Task StoreAddsAFreeGameToTheLibrary()
    {
        var (api, _) = await server.RegisterAsync("store");

        var store = (await api.StoreAsync()).Games;
        // First throws if no game matches, so these lines fail when the published list lacks such
        // games.
        var free = store.First(g => g.IsFree && g.HasBuild);
        var paid = store.First(g => !g.IsFree);
        Assert.Equal("Free", free.PriceLabel);
        // The server formats prices with the invariant culture "0.00", so 9.99 reads the same on
        // every locale.
        Assert.Equal("9.99 USD", paid.PriceLabel);
        Assert.Contains(store, g => g.EarlyAccess && !g.HasBuild);

        await api.AddToLibraryAsync(free.Id);
        Assert.True((await api.StoreAsync()).Games.Single(g => g.Id == free.Id).Owned);
        // The library contains exactly one id because a fresh account starts with an empty
        // library.
        Assert.Equal([free.Id], (await api.LibraryAsync()).Games.Select(g => g.Id));
    }

    [Fact]
    public async Task CheckoutOpensAPageForAPaidGameAndAddsAFreeOne()
    {
        var (api, _) = await server.RegisterAsync("checkout");
        var store = (await api.StoreAsync()).Games;
        var paid = store.First(g => !g.IsFree);
        var free = store.First(g => g.IsFree);

        // A paid game is not added. Instead the answer carries an absolute page URL built from the
        // request's scheme and host.
        var checkout = await api.StartCheckoutAsync(paid.Id);
        Assert.False(checkout.Added);
        Assert.True(Uri.IsWellFormedUriString(checkout.CheckoutUrl, UriKind.Absolute));
        Assert.True((await api.StartCheckoutAsync(free.Id)).Added);
        // Only the free game is present, which confirms that the paid checkout added nothing.
        Assert.Equal([free.Id], (await api.LibraryAsync()).Games.Select(g => g.Id));
    }

    [Fact]
    public async Task DownloadWritesTheBuildWithProgress()
    {
        var (api, _) = await server.RegisterAsync("download");
        var store = (await api.StoreAsync()).Games;
        var free = store.First(g => g.IsFree && g.HasBuild);
        await api.AddToLibraryAsync(free.Id);

        var info = await api.DownloadInfoAsync(free.Id);
        // The "builds" subfolder does not exist yet, so the download has to create it.
        var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        var destination = Path.Combine(folder, "builds", info.FileName!);
        var progress = new Recorder();
        try
        {
            // DownloadUrl is relative ("games/{id}/build") and resolves against the client's base
            // URI.
            await api.DownloadFileAsync(info.DownloadUrl!, destination, progress);
            using (var zip = ZipFile.OpenRead(destination))
            {
                Assert.Contains(free.Title, new StreamReader(zip.GetEntry("README.txt")!.Open()).ReadToEnd());
            }
            // The final report must be exactly 1, whatever sizes the reads had.
            Assert.Equal(1, progress.Values[^1]);
        }
        finally
        {
            // This runs after the using block has closed the zip. An open file could not be
            // deleted on Windows.
            Directory.Delete(folder, recursive: true);
        }

        // A game not owned is refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() => api.DownloadInfoAsync(store.First(g => !g.IsFree).Id));
    }

    [Fact]
    public async Task CommunityFeedListsThePublishedGames()
    {
        var (api, _) = await server.RegisterAsync("feed");

        var feed = (await api.CommunityAsync()).Feed;
        var store = (await api.StoreAsync()).Games;
        // The feed must list the store's games in reverse order.
        Assert.Equal(store.Select(g => g.Id).Reverse(), feed.Select(item => item.Game!.Id));
        Assert.All(feed, item => Assert.False(string.IsNullOrWhiteSpace(item.Title)));
    }

    [Fact]
    public async Task FriendRequestIsFoundSentAndAcceptedOrRejected()
    {
        var (ann, annSession) = await server.RegisterAsync("ann");
        var (bob, bobSession) = await server.RegisterAsync("bob");
        var bobName = bobSession.User!.Username;

        // An empty query returns no users rather than everyone.
        Assert.Empty((await ann.FriendsSearchAsync("")).Users);
        // The upper-cased name checks case-insensitive matching. Single requires the search to
        // find only bob's account.
        var found = (await ann.FriendsSearchAsync(bobName.ToUpperInvariant())).Users.Single();
        await ann.AddFriendAsync(found.Id);

        var request = (await bob.FriendRequestsAsync()).Requests.Single();
        Assert.Equal(annSession.User!.Username, request.From!.Username);
        // Index 0 is the newest notification.
        Assert.Equal("friend-request", (await bob.NotificationsAsync()).Notifications[0].Type);

        await bob.RespondFriendAsync(request.Id, "accepted");
        Assert.Equal(bobSession.User.Id, (await ann.FriendsAsync()).Friends.Single().Id);
        Assert.Equal(annSession.User.Id, (await bob.FriendsAsync()).Friends.Single().Id);
        Assert.Empty((await bob.FriendRequestsAsync()).Requests);
        Assert.Equal("friend-accepted", (await ann.NotificationsAsync()).Notifications[0].Type);

        // A rejected request leaves no friendship.
        var (carl, carlSession) = await server.RegisterAsync("carl");
        await carl.AddFriendAsync(bobSession.User.Id);
        // Rejecting removes the request without adding either side as a friend.
        await bob.RespondFriendAsync((await bob.FriendRequestsAsync()).Requests.Single().Id, "rejected");
        Assert.Empty((await carl.FriendsAsync()).Friends);
        Assert.DoesNotContain((await bob.FriendsAsync()).Friends, f => f.Id == carlSession.User!.Id);
        Assert.Empty((await bob.FriendRequestsAsync()).Requests);
    }

    [Fact]
    public async Task ProfileIsSavedAndReadBack()
    {
        var (api, _) = await server.RegisterAsync("profile");

        var saved = await api.UpdateProfileAsync("Ann the Bold", "https://example.test/ann.png", "Plays at night.");
        Assert.Equal("Ann the Bold", saved.User!.DisplayName);
        var me = (await api.MeAsync()).User!;
        Assert.Equal("Ann the Bold", me.DisplayName);
        Assert.Equal("https://example.test/ann.png", me.AvatarUrl);
        Assert.Equal("Plays at night.", me.Bio);
    }

    [Fact]
    public async Task ApiUrlWithTrailingSlashAndErrorsWithoutText()
    {
        var (_, session) = await server.RegisterAsync("url");

        // The URL as a user may type it still reaches the routes.
        Assert.Equal(session.User!.Id, (await new ApiClient(server.Url + "/", session.Token!).MeAsync()).User!.Id);

        // An answer with no error text throws with its status instead.
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => new ApiClient(server.Url + "/nowhere", session.Token!).MeAsync());
        // The route becomes "/nowhere/me", which the server does not map. The 404 carries no error
        // text, so the message falls back to the status.
        Assert.Contains("404", ex.Message);
    }

    /// <summary>Keeps every report in order, on the reporting thread.</summary>
    private sealed class Recorder : IProgress<double>
    {
        /// <summary>
        /// Report runs synchronously on the caller's thread, so every value is present when
        /// DownloadFileAsync returns. Progress&lt;T&gt; would post reports to a captured context
        /// and could deliver them late.
        /// </summary>
        public List<double> Values { get; } = new();

        public void Report(double value) => Values.Add(value);
    }
}
