// Stand-in for the launcher's API server, which can't be had here. It keeps everything in memory
// for the life of the process and follows shared/api.md. Its checkout page stands for the payment
// service: it takes no payment, and nothing here ever marks a paid game as bought.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;

namespace LauncherApi;

public static class LauncherApiServer
{
    /// <summary>
    /// The published games are read from games.json beside the program, or from the file that the
    /// GamesFile setting names (for example --GamesFile empty.json).
    /// </summary>
    public static WebApplication Create(string[] args)
    {
        var app = WebApplication.CreateBuilder(args).Build();
        var gamesFile = app.Configuration["GamesFile"] ?? Path.Combine(AppContext.BaseDirectory, "games.json");
        var games = JsonSerializer.Deserialize<List<Game>>(File.ReadAllText(gamesFile), new JsonSerializerOptions(JsonSerializerDefaults.Web))!;
        var state = new State(games);

        app.MapPost("/auth/register", (RegisterBody body) => state.Locked(() =>
        {
            if (string.IsNullOrWhiteSpace(body.Username) || string.IsNullOrWhiteSpace(body.Email) || string.IsNullOrWhiteSpace(body.Password))
            {
                return Error(400, "Username, e-mail and password are required.");
            }
            if (state.Accounts.Any(a => Same(a.Username, body.Username) || Same(a.Email, body.Email)))
            {
                return Error(409, "That username or e-mail is already taken.");
            }

            var account = new Account(Guid.NewGuid().ToString("N"), body.Username, body.Email, body.Password);
            state.Accounts.Add(account);
            return Results.Json(new { token = state.NewToken(account), user = Profile(account) });
        }));

        app.MapPost("/auth/login", (LoginBody body) => state.Locked(() =>
        {
            var account = state.Accounts.FirstOrDefault(a =>
                (Same(a.Username, body.Identifier) || Same(a.Email, body.Identifier)) && a.Password == body.Password);
            return account is null
                ? Error(401, "Wrong username, e-mail or password.")
                : Results.Json(new { token = state.NewToken(account), user = Profile(account) });
        }));

        app.MapGet("/me", (HttpContext http) => state.Authed(http, me => Results.Json(new { user = Profile(me) })));

        app.MapPut("/me", (HttpContext http, ProfileBody body) => state.Authed(http, me =>
        {
            me.DisplayName = body.DisplayName ?? "";
            me.AvatarUrl = body.AvatarUrl ?? "";
            me.Bio = body.Bio ?? "";
            return Results.Json(new { user = Profile(me) });
        }));

        app.MapGet("/store", (HttpContext http) => state.Authed(http, me =>
            Results.Json(new { games = state.Games.Select(g => View(g, me)) })));

        app.MapGet("/library", (HttpContext http) => state.Authed(http, me =>
            Results.Json(new { games = state.Games.Where(g => me.Library.Contains(g.Id)).Select(g => View(g, me)) })));

        app.MapPost("/library/{gameId}", (HttpContext http, string gameId) => state.Authed(http, me =>
        {
            var game = state.Find(gameId);
            if (game is null)
            {
                return Error(404, "No such game.");
            }
            if (game.Price > 0)
            {
                return Error(402, $"{game.Title} is paid: buy it through checkout.");
            }

            state.AddToLibrary(me, game);
            return Results.Json(new { added = true });
        }));

        app.MapPost("/checkout/{gameId}", (HttpContext http, string gameId) => state.Authed(http, me =>
        {
            var game = state.Find(gameId);
            if (game is null)
            {
                return Error(404, "No such game.");
            }
            if (game.Price == 0 || me.Library.Contains(game.Id))
            {
                state.AddToLibrary(me, game);
                return Results.Json(new { added = true });
            }

            var request = http.Request;
            var checkoutUrl = $"{request.Scheme}://{request.Host}{request.PathBase}/checkout/{Uri.EscapeDataString(game.Id)}";
            return Results.Json(new { added = false, checkoutUrl });
        }));

        // The page the browser opens. It stands for the payment service and reports no payment.
        app.MapGet("/checkout/{gameId}", (string gameId) => state.Locked(() =>
        {
            var game = state.Find(gameId);
            return game is null
                ? Error(404, "No such game.")
                : Results.Content(
                    $"<!DOCTYPE html><html><body><h1>Checkout: {WebUtility.HtmlEncode(game.Title)} ({PriceLabel(game)})</h1>" +
                    "<p>This page stands in for the payment service. No payment is taken here, and the game is not added to your Library.</p></body></html>",
                    "text/html");
        }));

        app.MapGet("/games/{gameId}/download", (HttpContext http, string gameId) => state.Authed(http, me =>
        {
            var (game, refusal) = state.Downloadable(me, gameId);
            return game is null
                ? refusal!
                : Results.Json(new { downloadUrl = $"games/{Uri.EscapeDataString(game.Id)}/build", fileName = $"{game.Id}.zip" });
        }));

        app.MapGet("/games/{gameId}/build", (HttpContext http, string gameId) => state.Authed(http, me =>
        {
            var (game, refusal) = state.Downloadable(me, gameId);
            return game is null ? refusal! : Results.File(Build(game), "application/zip", $"{game.Id}.zip");
        }));

        // Newest first: games.json lists the games in the order they were published.
        app.MapGet("/community", (HttpContext http) => state.Authed(http, me =>
            Results.Json(new
            {
                feed = Enumerable.Reverse(state.Games).Select(g => new { title = $"{g.Title} is published", text = g.Description, game = View(g, me) })
            })));

        app.MapGet("/friends/requests", (HttpContext http) => state.Authed(http, me =>
            Results.Json(new
            {
                requests = state.Requests.Where(r => r.To == me).Select(r => new { id = r.Id, from = Profile(r.From) })
            })));

        app.MapGet("/friends", (HttpContext http) => state.Authed(http, me =>
            Results.Json(new { friends = me.Friends.Select(Profile) })));

        app.MapGet("/friends/search", (HttpContext http, string? q) => state.Authed(http, me =>
            Results.Json(new
            {
                users = string.IsNullOrWhiteSpace(q)
                    ? []
                    : state.Accounts.Where(a => a != me && (Holds(a.Username, q) || Holds(a.DisplayName, q))).Select(Profile).ToList()
            })));

        app.MapPost("/friends/requests", (HttpContext http, AddFriendBody body) => state.Authed(http, me =>
        {
            var other = state.Accounts.FirstOrDefault(a => a.Id == body.UserId);
            if (other is null)
            {
                return Error(404, "No such user.");
            }
            if (other == me)
            {
                return Error(400, "You can't add yourself.");
            }
            if (me.Friends.Contains(other) || state.Requests.Any(r => (r.From == me && r.To == other) || (r.From == other && r.To == me)))
            {
                return Error(409, $"You and {other.Username} are already friends or have a pending request.");
            }

            state.Requests.Add(new FriendRequest(Guid.NewGuid().ToString("N"), me, other));
            other.Notify("friend-request", $"{me.Username} sent you a friend request.");
            return Results.Json(new { });
        }));

        app.MapPost("/friends/requests/{requestId}", (HttpContext http, string requestId, RespondBody body) => state.Authed(http, me =>
        {
            var request = state.Requests.FirstOrDefault(r => r.Id == requestId && r.To == me);
            if (request is null)
            {
                return Error(404, "No such pending request.");
            }
            if (body.Status is not ("accepted" or "rejected"))
            {
                return Error(400, "The status is accepted or rejected.");
            }

            state.Requests.Remove(request);
            if (body.Status == "accepted")
            {
                me.Friends.Add(request.From);
                request.From.Friends.Add(me);
                request.From.Notify("friend-accepted", $"{me.Username} accepted your friend request.");
            }
            return Results.Json(new { });
        }));

        app.MapGet("/notifications", (HttpContext http) => state.Authed(http, me =>
            Results.Json(new { notifications = me.Notifications.Select(n => new { type = n.Type, message = n.Message }) })));

        return app;
    }

    private static IResult Error(int status, string message) => Results.Json(new { error = message }, statusCode: status);

    private static bool Same(string a, string? b) => string.Equals(a, b?.Trim(), StringComparison.OrdinalIgnoreCase);

    private static bool Holds(string value, string q) => value.Contains(q.Trim(), StringComparison.OrdinalIgnoreCase);

    private static object Profile(Account a) =>
        new { id = a.Id, username = a.Username, displayName = a.DisplayName, avatarUrl = a.AvatarUrl, bio = a.Bio };

    private static string PriceLabel(Game g) =>
        g.Price == 0 ? "Free" : g.Price.ToString("0.00", CultureInfo.InvariantCulture) + " USD";

    private static object View(Game g, Account me) => new
    {
        id = g.Id,
        title = g.Title,
        description = g.Description,
        coverUrl = g.CoverUrl,
        priceLabel = PriceLabel(g),
        isFree = g.Price == 0,
        earlyAccess = g.EarlyAccess,
        hasBuild = g.HasBuild,
        owned = me.Library.Contains(g.Id)
    };

    /// <summary>A small zip made in memory stands for the game's build.</summary>
    private static byte[] Build(Game game)
    {
        using var memory = new MemoryStream();
        using (var zip = new ZipArchive(memory, ZipArchiveMode.Create))
        {
            using var writer = new StreamWriter(zip.CreateEntry("README.txt").Open(), Encoding.UTF8);
            writer.Write($"{game.Title}\n{game.Description}\n");
        }
        return memory.ToArray();
    }

    private sealed record Game(string Id, string Title, string Description, string CoverUrl, decimal Price, bool EarlyAccess, bool HasBuild);

    private sealed record RegisterBody(string? Username, string? Email, string? Password);

    private sealed record LoginBody(string? Identifier, string? Password);

    private sealed record ProfileBody(string? DisplayName, string? AvatarUrl, string? Bio);

    private sealed record AddFriendBody(string? UserId);

    private sealed record RespondBody(string? Status);

    private sealed record FriendRequest(string Id, Account From, Account To);

    private sealed class Account(string id, string username, string email, string password)
    {
        public string Id { get; } = id;
        public string Username { get; } = username.Trim();
        public string Email { get; } = email.Trim();
        public string Password { get; } = password;
        public string DisplayName { get; set; } = username.Trim();
        public string AvatarUrl { get; set; } = "";
        public string Bio { get; set; } = "";
        public HashSet<string> Library { get; } = new();
        public HashSet<Account> Friends { get; } = new();
        public List<(string Type, string Message)> Notifications { get; } = new();

        // Newest first.
        public void Notify(string type, string message) => Notifications.Insert(0, (type, message));
    }

    /// <summary>Everything the stand-in keeps. Each request works on it under one lock.</summary>
    private sealed class State(List<Game> games)
    {
        private readonly Dictionary<string, Account> _tokens = new();

        public List<Game> Games { get; } = games;
        public List<Account> Accounts { get; } = new();
        public List<FriendRequest> Requests { get; } = new();

        public IResult Locked(Func<IResult> handler)
        {
            lock (this)
            {
                return handler();
            }
        }

        /// <summary>Every route but register and login needs a known bearer token.</summary>
        public IResult Authed(HttpContext http, Func<Account, IResult> handler) => Locked(() =>
        {
            var header = http.Request.Headers.Authorization.ToString();
            return header.StartsWith("Bearer ", StringComparison.Ordinal) && _tokens.TryGetValue(header["Bearer ".Length..], out var me)
                ? handler(me)
                : Error(401, "Your session has expired. Log in again.");
        });

        public string NewToken(Account account)
        {
            var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
            _tokens[token] = account;
            return token;
        }

        public Game? Find(string gameId) => Games.FirstOrDefault(g => g.Id == gameId);

        public void AddToLibrary(Account me, Game game)
        {
            if (me.Library.Add(game.Id))
            {
                me.Notify("library", $"{game.Title} was added to your Library.");
            }
        }

        public (Game?, IResult?) Downloadable(Account me, string gameId)
        {
            var game = Find(gameId);
            if (game is null)
            {
                return (null, Error(404, "No such game."));
            }
            if (!me.Library.Contains(game.Id))
            {
                return (null, Error(403, $"{game.Title} is not in your Library."));
            }
            return game.HasBuild ? (game, null) : (null, Error(404, $"{game.Title} has no build yet."));
        }
    }
}
