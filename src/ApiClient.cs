/*
 * Wraps the launcher's HTTP API for the window. Each route method names a verb, a path and an
 * optional anonymous body, and passes them to SendAsync. SendAsync builds the request with
 * NewRequest, sends it on the one static HttpClient, turns a failed status into an
 * InvalidOperationException through EnsureSuccessAsync, and reads the JSON answer into an
 * ApiEnvelope. DownloadFileAsync builds its request the same way but copies the body to a file
 * while reporting progress. OpenUrl hands a URL to the operating system's shell.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;

namespace TorbeDor;

/// <summary>
/// Speaks the launcher's API. Routes are relative to the API URL the user typed, and the token is
/// read at each request, because a login sets it after the client is made.
/// </summary>
public sealed class ApiClient
{
    /// <summary>
    /// Every instance shares this one HttpClient. Because of that, the base URI and token belong to
    /// each request and are never set as defaults on the client, where they would leak between
    /// instances.
    /// </summary>
    private static readonly HttpClient Http = new();
    /// <summary>
    /// Web defaults use camelCase names and match properties case-insensitively. So anonymous
    /// bodies go out as {"username": …}, and "checkoutUrl" in an answer fills CheckoutUrl.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly Uri _baseUri;

    public ApiClient(string apiUrl, string token)
    {
        // Without the trailing slash a relative route would replace the last segment of the URL.
        _baseUri = new Uri(apiUrl.TrimEnd('/') + "/");
        Token = token;
    }

    /// <summary>
    /// If this is empty or whitespace, no Authorization header is sent, which is how register and
    /// login go out before a session exists.
    /// </summary>
    public string Token { get; set; }

    public Task<ApiEnvelope> RegisterAsync(string username, string email, string password) =>
        SendAsync(HttpMethod.Post, "auth/register", new { username, email, password });

    public Task<ApiEnvelope> LoginAsync(string identifier, string password) =>
        SendAsync(HttpMethod.Post, "auth/login", new { identifier, password });

    public Task<ApiEnvelope> MeAsync() => SendAsync(HttpMethod.Get, "me");

    public Task<ApiEnvelope> UpdateProfileAsync(string displayName, string avatarUrl, string bio) =>
        SendAsync(HttpMethod.Put, "me", new { displayName, avatarUrl, bio });

    public Task<ApiEnvelope> StoreAsync() => SendAsync(HttpMethod.Get, "store");

    public Task<ApiEnvelope> LibraryAsync() => SendAsync(HttpMethod.Get, "library");

    /// <summary>
    /// Escaping keeps the id inside one path segment; for example, "a/b" is sent as "a%2Fb".
    /// </summary>
    public Task<ApiEnvelope> AddToLibraryAsync(string gameId) =>
        SendAsync(HttpMethod.Post, $"library/{Uri.EscapeDataString(gameId)}");

    public Task<ApiEnvelope> StartCheckoutAsync(string gameId) =>
        SendAsync(HttpMethod.Post, $"checkout/{Uri.EscapeDataString(gameId)}");

    public Task<ApiEnvelope> DownloadInfoAsync(string gameId) =>
        SendAsync(HttpMethod.Get, $"games/{Uri.EscapeDataString(gameId)}/download");

    public Task<ApiEnvelope> CommunityAsync() => SendAsync(HttpMethod.Get, "community");

    public Task<ApiEnvelope> FriendRequestsAsync() => SendAsync(HttpMethod.Get, "friends/requests");

    public Task<ApiEnvelope> FriendsAsync() => SendAsync(HttpMethod.Get, "friends");

    /// <summary>
    /// Escaping keeps '&amp;', '#' or spaces in the search text from breaking the query; for
    /// example, "a&amp;b" is sent as "a%26b".
    /// </summary>
    public Task<ApiEnvelope> FriendsSearchAsync(string q) =>
        SendAsync(HttpMethod.Get, $"friends/search?q={Uri.EscapeDataString(q)}");

    public Task<ApiEnvelope> AddFriendAsync(string userId) =>
        SendAsync(HttpMethod.Post, "friends/requests", new { userId });

    /// <summary>
    /// The client passes the status through unchecked, so any value the server refuses comes back
    /// as an exception.
    /// </summary>
    public Task<ApiEnvelope> RespondFriendAsync(string requestId, string status) =>
        SendAsync(HttpMethod.Post, $"friends/requests/{Uri.EscapeDataString(requestId)}", new { status });

    public Task<ApiEnvelope> NotificationsAsync() => SendAsync(HttpMethod.Get, "notifications");

    /// <summary>
    /// The URL may be absolute or relative to the API URL. The destination's folder is made first,
    /// and progress is reported as a fraction of the announced length; the last report is 1.
    /// </summary>
    public async Task DownloadFileAsync(string url, string destination, IProgress<double> progress)
    {
        // An absolute url replaces the base URI entirely, while a relative one such as
        // "games/x/build" resolves under it.
        using var request = NewRequest(HttpMethod.Get, url);
        // Reading only the headers first keeps a large body out of memory. The response stays open
        // until it is disposed after the copy loop.
        using var response = await Http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead);
        await EnsureSuccessAsync(response);

        // GetFullPath makes a bare file name resolve to the current directory, where
        // GetDirectoryName would otherwise return an empty string.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(destination))!);
        // This is null when the server announces no length. In that case no fraction is reported,
        // only the final 1.
        var total = response.Content.Headers.ContentLength;
        await using var source = await response.Content.ReadAsStreamAsync();
        // File.Create overwrites an existing file. A failure partway through leaves the part
        // already written.
        await using var target = File.Create(destination);
        var buffer = new byte[81920];
        long done = 0;
        int read;
        while ((read = await source.ReadAsync(buffer)) > 0)
        {
            await target.WriteAsync(buffer.AsMemory(0, read));
            done += read;
            // The done < total test keeps every fraction below 1 and leaves 1 to the final report.
            // For example, with 100000 bytes read as 81920 and then 18080, the reports are 0.8192
            // and then 1.
            if (total > 0 && done < total)
            {
                progress.Report((double)done / total.Value);
            }
        }

        // This runs even when the length is unknown or zero, so the caller always sees completion.
        progress.Report(1);
    }

    public static void OpenUrl(string url)
    {
        // UseShellExecute must be true for a URL to open in the default browser, because .NET
        // defaults it to false and would try to run the URL as a program.
        Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
    }

    private async Task<ApiEnvelope> SendAsync(HttpMethod method, string route, object? body = null)
    {
        using var request = NewRequest(method, route);
        if (body is not null)
        {
            // Without a body the request has no content at all, so GET requests carry none.
            request.Content = JsonContent.Create(body, options: Json);
        }

        using var response = await Http.SendAsync(request);
        await EnsureSuccessAsync(response);
        // A JSON null answer becomes an empty envelope. An empty body is not valid JSON and throws
        // JsonException instead.
        return await response.Content.ReadFromJsonAsync<ApiEnvelope>(Json) ?? new ApiEnvelope();
    }

    private HttpRequestMessage NewRequest(HttpMethod method, string url)
    {
        var request = new HttpRequestMessage(method, new Uri(_baseUri, url));
        if (!string.IsNullOrWhiteSpace(Token))
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Token);
        }
        return request;
    }

    /// <summary>
    /// A failed answer throws with the server's error text, so the window can show it; an answer
    /// with no such text throws with the status.
    /// </summary>
    private static async Task EnsureSuccessAsync(HttpResponseMessage response)
    {
        if (response.IsSuccessStatusCode)
        {
            return;
        }

        string? error = null;
        try
        {
            // An empty or non-JSON body, such as an HTML error page, throws JsonException here. It
            // is swallowed so that the status message is used instead.
            using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
            if (document.RootElement.ValueKind == JsonValueKind.Object
                && document.RootElement.TryGetProperty("error", out var text)
                && text.ValueKind == JsonValueKind.String)
            {
                error = text.GetString();
            }
        }
        catch (JsonException)
        {
        }

        // For example, an unknown route gives "Request failed: 404 Not Found".
        throw new InvalidOperationException(string.IsNullOrWhiteSpace(error)
            ? $"Request failed: {(int)response.StatusCode} {response.ReasonPhrase}"
            : error);
    }
}
