/*
 * Plain data classes that System.Text.Json fills from the API's answers through ApiClient's
 * web-style options, which match camelCase JSON names to these properties. The envelope carries
 * whichever parts an answer has, and the smaller classes describe one user, game, feed item,
 * notification or friend request each.
 */
using System.Collections.Generic;

namespace TorbeDor;

/// <summary>
/// Every answer of the launcher's API reads into this one shape. A field that an answer leaves out
/// keeps its default, so the lists are never null.
/// </summary>
public sealed class ApiEnvelope
{
    public string? Token { get; set; }
    public UserProfile? User { get; set; }
    public List<GameInfo> Games { get; set; } = new();
    public List<CommunityFeedItem> Feed { get; set; } = new();
    public List<NotificationInfo> Notifications { get; set; } = new();
    public List<FriendRequestInfo> Requests { get; set; } = new();
    public List<UserProfile> Friends { get; set; } = new();
    public List<UserProfile> Users { get; set; } = new();
    /// <summary>
    /// This stays false when an answer omits it. After StartCheckoutAsync, false means the game was
    /// not added and CheckoutUrl is the page to open.
    /// </summary>
    public bool Added { get; set; }
    public string? CheckoutUrl { get; set; }
    public string? DownloadUrl { get; set; }
    public string? FileName { get; set; }
}

/// <summary>
/// Strings start as "" so an absent field never reads as null. An explicit JSON null would still
/// set null.
/// </summary>
public sealed class UserProfile
{
    public string Id { get; set; } = "";
    public string Username { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string AvatarUrl { get; set; } = "";
    public string Bio { get; set; } = "";
}

public sealed class GameInfo
{
    public string Id { get; set; } = "";
    public string Title { get; set; } = "";
    public string Description { get; set; } = "";
    public string CoverUrl { get; set; } = "";
    public string PriceLabel { get; set; } = "";
    public bool IsFree { get; set; }
    public bool EarlyAccess { get; set; }
    public bool HasBuild { get; set; }
    public bool Owned { get; set; }
}

public sealed class CommunityFeedItem
{
    public string Title { get; set; } = "";
    public string Text { get; set; } = "";
    public GameInfo? Game { get; set; }
}

public sealed class NotificationInfo
{
    public string Type { get; set; } = "";
    public string Message { get; set; } = "";
}

public sealed class FriendRequestInfo
{
    public string Id { get; set; } = "";
    /// <summary>
    /// From stays null if the answer leaves out the sender.
    /// </summary>
    public UserProfile? From { get; set; }
}
