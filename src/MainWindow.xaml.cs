/*
 * Drives the launcher's single window. It either restores a saved API address and token or shows
 * the sign-in layer, then switches between four content sections whose panels are filled from
 * ApiClient calls. Three fields hold the session state that every handler reads: _api is the
 * client, _user the signed-in profile, and _settings what SettingsStore persists. Each section
 * load goes through LoadSectionAsync, which shows only the chosen panel and hands off to a loader
 * that clears its container and rebuilds blocks from the response. The buttons on cards and rows
 * capture their game or user and call back into the action methods here, which reload the affected
 * lists after a successful call.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Threading.Tasks;
using System;

namespace TorbeDor;

public partial class MainWindow : Window
{
    /// <summary>
    /// Persists the API address and token. Save is called only after a successful login or
    /// registration, and Clear only on logout.
    /// </summary>
    private readonly SettingsStore _settingsStore = new();
    /// <summary>
    /// Starts as defaults and is replaced by the loaded settings in Window_Loaded; its ApiUrl seeds
    /// the address box.
    /// </summary>
    private LauncherSettings _settings = new();
    /// <summary>
    /// Null means signed out. LoadSectionAsync and the search and profile-save handlers test it
    /// before any call. The card and block handlers use it with ! because those blocks are built
    /// only by loaders reached after that test.
    /// </summary>
    private ApiClient? _api;
    /// <summary>
    /// Shown in the sidebar and the profile editor by ShowApp; null shows "Offline" and empty
    /// fields.
    /// </summary>
    private UserProfile? _user;
    /// <summary>
    /// Last section passed to LoadSectionAsync, reused by the Refresh button. Any value other than
    /// "store", "library" or "community" takes the profile branch there.
    /// </summary>
    private string _section = "store";

    public MainWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// With a stored token, MeAsync checks it before the app is shown, and the return skips
    /// ShowAuth. Any exception leaves its message on the auth screen and falls through to ShowAuth.
    /// The saved settings are kept, so the next start tries the same token again.
    /// </summary>
    private async void Window_Loaded(object sender, RoutedEventArgs e)
    {
        _settings = _settingsStore.Load();
        ApiUrlText.Text = _settings.ApiUrl;

        if (!string.IsNullOrWhiteSpace(_settings.Token))
        {
            _api = new ApiClient(_settings.ApiUrl, _settings.Token);
            try
            {
                var me = await _api.MeAsync();
                _user = me.User;
                ShowApp();
                await LoadSectionAsync("store");
                return;
            }
            catch (Exception ex)
            {
                AuthStatusText.Text = ex.Message;
            }
        }

        ShowAuth();
    }

    private async void LoginButton_Click(object sender, RoutedEventArgs e)
    {
        await AuthenticateAsync(register: false);
    }

    private async void RegisterButton_Click(object sender, RoutedEventArgs e)
    {
        await AuthenticateAsync(register: true);
    }

    /// <summary>
    /// Login and registration share one path. A client with an empty token is built from the
    /// address box. On a reply carrying both a token and a user, the token is set on that client,
    /// the settings are saved and the Store opens. A reply missing either is turned into an
    /// exception, so it reaches AuthStatusText like a network error.
    /// </summary>
    private async Task AuthenticateAsync(bool register)
    {
        try
        {
            AuthStatusText.Text = register ? "Registering..." : "Logging in...";
            _api = new ApiClient(ApiUrlText.Text.Trim(), "");
            // Registration sends the identifier box, the email box and the password; login sends
            // only the identifier and password. The password is never trimmed.
            ApiEnvelope response = register
                ? await _api.RegisterAsync(LoginIdentifierText.Text.Trim(), RegisterEmailText.Text.Trim(), PasswordText.Password)
                : await _api.LoginAsync(LoginIdentifierText.Text.Trim(), PasswordText.Password);

            if (string.IsNullOrWhiteSpace(response.Token) || response.User is null)
            {
                throw new InvalidOperationException("Missing token from API.");
            }

            _api.Token = response.Token;
            _user = response.User;
            // A fresh LauncherSettings is built rather than _settings being edited, so only ApiUrl
            // and Token are carried into what is saved.
            _settings = new LauncherSettings { ApiUrl = ApiUrlText.Text.Trim(), Token = response.Token };
            _settingsStore.Save(_settings);
            ShowApp();
            await LoadSectionAsync("store");
        }
        catch (Exception ex)
        {
            AuthStatusText.Text = ex.Message;
        }
    }

    /// <summary>
    /// The auth layer is shown over the app, and AppLayer is disabled rather than hidden, so its
    /// content stays rendered but takes no input.
    /// </summary>
    private void ShowAuth()
    {
        AuthLayer.Visibility = Visibility.Visible;
        AppLayer.IsEnabled = false;
    }

    /// <summary>
    /// Also refreshes the sidebar name and the profile editor boxes from _user, which is why the
    /// profile save calls it again.
    /// </summary>
    private void ShowApp()
    {
        AuthLayer.Visibility = Visibility.Collapsed;
        AppLayer.IsEnabled = true;
        CurrentUserText.Text = _user is null ? "Offline" : $"{_user.DisplayName}\n@{_user.Username}";
        ProfileDisplayNameText.Text = _user?.DisplayName ?? "";
        ProfileAvatarText.Text = _user?.AvatarUrl ?? "";
        ProfileBioText.Text = _user?.Bio ?? "";
    }

    private async void StoreNavButton_Click(object sender, RoutedEventArgs e) => await LoadSectionAsync("store");
    private async void LibraryNavButton_Click(object sender, RoutedEventArgs e) => await LoadSectionAsync("library");
    private async void CommunityNavButton_Click(object sender, RoutedEventArgs e) => await LoadSectionAsync("community");
    private async void ProfileNavButton_Click(object sender, RoutedEventArgs e) => await LoadSectionAsync("profile");
    /// <summary>
    /// Because _section is set before the fetch, Refresh retries the last requested section even
    /// when its load failed.
    /// </summary>
    private async void RefreshButton_Click(object sender, RoutedEventArgs e) => await LoadSectionAsync(_section);

    /// <summary>
    /// Logout is local only: the stored settings are cleared and the client dropped, with no server
    /// call. The panels keep their contents behind the disabled layer.
    /// </summary>
    private void LogoutButton_Click(object sender, RoutedEventArgs e)
    {
        _settingsStore.Clear();
        _settings = new LauncherSettings();
        _api = null;
        _user = null;
        PasswordText.Password = "";
        ShowAuth();
        SetStatus("Logged out.");
    }

    /// <summary>
    /// Without a client it shows the sign-in layer instead. Visibility and _section change before
    /// the fetch, so a failed fetch still switches to the section, keeps its old contents and puts
    /// the error on the status line.
    /// </summary>
    private async Task LoadSectionAsync(string section)
    {
        if (_api is null)
        {
            ShowAuth();
            return;
        }

        _section = section;
        StorePanel.Visibility = section == "store" ? Visibility.Visible : Visibility.Collapsed;
        LibraryPanel.Visibility = section == "library" ? Visibility.Visible : Visibility.Collapsed;
        CommunityPanel.Visibility = section == "community" ? Visibility.Visible : Visibility.Collapsed;
        ProfilePanel.Visibility = section == "profile" ? Visibility.Visible : Visibility.Collapsed;

        try
        {
            // Any unrecognised name takes the default branch and loads the profile. Every panel is
            // then collapsed, because none of the four visibility tests matched.
            switch (section)
            {
                case "store":
                    SectionTitle.Text = "Store";
                    SectionSubtitle.Text = "Approved games from the developer portal.";
                    await LoadStoreAsync();
                    break;
                case "library":
                    SectionTitle.Text = "Library";
                    SectionSubtitle.Text = "Games you own or added from the Store.";
                    await LoadLibraryAsync();
                    break;
                case "community":
                    SectionTitle.Text = "Community";
                    SectionSubtitle.Text = "Friend requests, friend list and published game feed.";
                    await LoadCommunityAsync();
                    break;
                default:
                    SectionTitle.Text = "Profile";
                    SectionSubtitle.Text = "Edit your public launcher profile.";
                    await LoadProfileAsync();
                    break;
            }
        }
        catch (Exception ex)
        {
            SetStatus(ex.Message);
        }
    }

    /// <summary>
    /// The container is cleared only after the response arrives, so a failed request leaves the
    /// previous cards in place. An empty list gets a placeholder block instead of cards.
    /// </summary>
    private async Task LoadStoreAsync()
    {
        SetStatus("Loading Store...");
        var response = await _api!.StoreAsync();
        StoreWrap.Children.Clear();
        foreach (var game in response.Games)
        {
            StoreWrap.Children.Add(CreateGameCard(game, libraryMode: false));
        }

        if (response.Games.Count == 0)
        {
            StoreWrap.Children.Add(EmptyBlock("No published games yet. Approve a submitted game from Discord first."));
        }

        SetStatus($"Store loaded: {response.Games.Count} games.");
    }

    /// <summary>
    /// Follows the same order as the Store, but cards are built in library mode, so every game gets
    /// the Download button.
    /// </summary>
    private async Task LoadLibraryAsync()
    {
        SetStatus("Loading Library...");
        var response = await _api!.LibraryAsync();
        LibraryWrap.Children.Clear();
        foreach (var game in response.Games)
        {
            LibraryWrap.Children.Add(CreateGameCard(game, libraryMode: true));
        }

        if (response.Games.Count == 0)
        {
            LibraryWrap.Children.Add(EmptyBlock("Your Library is empty. Add a free game or buy a paid one from Store."));
        }

        SetStatus($"Library loaded: {response.Games.Count} games.");
    }

    /// <summary>
    /// The feed is rendered first; RenderFriendDataAsync then makes two more requests. "Community
    /// loaded." appears only if all three calls succeed.
    /// </summary>
    private async Task LoadCommunityAsync()
    {
        SetStatus("Loading Community...");
        var response = await _api!.CommunityAsync();
        CommunityStack.Children.Clear();
        foreach (var item in response.Feed)
        {
            CommunityStack.Children.Add(FeedBlock(item));
        }

        if (response.Feed.Count == 0)
        {
            CommunityStack.Children.Add(EmptyBlock("No community activity yet."));
        }

        await RenderFriendDataAsync();
        SetStatus("Community loaded.");
    }

    /// <summary>
    /// Only notifications are fetched here; the editor boxes were already filled by ShowApp from
    /// _user.
    /// </summary>
    private async Task LoadProfileAsync()
    {
        SetStatus("Loading Profile...");
        var response = await _api!.NotificationsAsync();
        NotificationsStack.Children.Clear();
        foreach (var notification in response.Notifications)
        {
            NotificationsStack.Children.Add(NotificationBlock(notification));
        }

        if (response.Notifications.Count == 0)
        {
            NotificationsStack.Children.Add(EmptyBlock("No notifications yet."));
        }

        SetStatus("Profile loaded.");
    }

    /// <summary>
    /// Builds a fixed-width card with a cover, the title, the description cut to 110 characters,
    /// the chips and one action button whose handler captures this game.
    /// </summary>
    private Border CreateGameCard(GameInfo game, bool libraryMode)
    {
        var card = new Border
        {
            Width = 248,
            Margin = new Thickness(0, 0, 14, 14),
            CornerRadius = new CornerRadius(20),
            Background = Brush("#AA101A2C"),
            BorderBrush = Brush("#243D5C"),
            BorderThickness = new Thickness(1),
            ClipToBounds = true
        };

        var stack = new StackPanel();
        var image = new Border
        {
            Height = 132,
            Background = Brush("#071426"),
            Child = new Image
            {
                Source = TryImage(game.CoverUrl),
                Stretch = Stretch.UniformToFill
            }
        };
        stack.Children.Add(image);

        var content = new StackPanel { Margin = new Thickness(14) };
        content.Children.Add(new TextBlock { Text = game.Title, FontSize = 18, FontWeight = FontWeights.Bold, TextWrapping = TextWrapping.Wrap });
        content.Children.Add(new TextBlock { Text = Shorten(game.Description, 110), Foreground = Brush("#9FB4CC"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 8) });

        var chips = new WrapPanel { Margin = new Thickness(0, 0, 0, 10) };
        chips.Children.Add(Chip(game.PriceLabel));
        if (game.EarlyAccess)
        {
            chips.Children.Add(Chip("Early access"));
        }
        chips.Children.Add(Chip(game.HasBuild ? "Build ready" : "Coming soon"));
        content.Children.Add(chips);

        var button = new Button { HorizontalAlignment = HorizontalAlignment.Stretch };
        // The button is chosen in order. Library mode or an owned game gives Download, disabled
        // until a build exists. Otherwise a free game gets Add to Library, and any other game
        // starts a checkout. So a paid game with Owned true shows Download even in the Store.
        if (libraryMode || game.Owned)
        {
            button.Content = game.HasBuild ? "Download" : "Coming soon";
            button.IsEnabled = game.HasBuild;
            button.Click += async (_, _) => await DownloadGameAsync(game);
        }
        else if (game.IsFree)
        {
            button.Content = "Add to Library";
            button.Click += async (_, _) => await AddToLibraryAsync(game);
        }
        else
        {
            button.Content = "Buy with Stripe";
            button.Click += async (_, _) => await StartCheckoutAsync(game);
        }

        content.Children.Add(button);
        stack.Children.Add(content);
        card.Child = stack;
        return card;
    }

    /// <summary>
    /// The Store is reloaded so this game's card now shows Download. The success message is set
    /// after the reload, replacing its "Store loaded" status.
    /// </summary>
    private async Task AddToLibraryAsync(GameInfo game)
    {
        try
        {
            SetStatus($"Adding {game.Title}...");
            await _api!.AddToLibraryAsync(game.Id);
            await LoadSectionAsync("store");
            SetStatus($"{game.Title} added to Library.");
        }
        catch (Exception ex)
        {
            SetStatus(ex.Message);
        }
    }

    /// <summary>
    /// When the server reports Added, no payment page opens and the Library is shown. Otherwise the
    /// checkout URL opens in the browser, and ownership appears only after the user refreshes.
    /// </summary>
    private async Task StartCheckoutAsync(GameInfo game)
    {
        try
        {
            SetStatus("Starting Stripe checkout...");
            var response = await _api!.StartCheckoutAsync(game.Id);
            if (response.Added)
            {
                await LoadSectionAsync("library");
                return;
            }

            if (string.IsNullOrWhiteSpace(response.CheckoutUrl))
            {
                throw new InvalidOperationException("Missing Stripe checkout URL.");
            }

            ApiClient.OpenUrl(response.CheckoutUrl);
            SetStatus("Stripe checkout opened in your browser. After payment, refresh Library.");
        }
        catch (Exception ex)
        {
            SetStatus(ex.Message);
        }
    }

    private async Task DownloadGameAsync(GameInfo game)
    {
        try
        {
            var info = await _api!.DownloadInfoAsync(game.Id);
            if (string.IsNullOrWhiteSpace(info.DownloadUrl))
            {
                throw new InvalidOperationException("Missing download URL.");
            }

            // Builds go to a fixed folder under the user's profile, Downloads\MidaVik; each file
            // is written straight into that folder under the server's name, or the title with
            // ".zip" when the server gives none.
            var downloads = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads", "MidaVik");
            var fileName = string.IsNullOrWhiteSpace(info.FileName) ? $"{game.Title}.zip" : info.FileName;
            // Each character Windows forbids in file names becomes an underscore. For example, the
            // title "A/B: C" with no server name gives "A_B_ C.zip".
            foreach (var invalid in Path.GetInvalidFileNameChars())
            {
                fileName = fileName.Replace(invalid, '_');
            }

            var destination = Path.Combine(downloads, fileName);
            // Progress<T> captures the UI context when created here, so reports from
            // DownloadFileAsync update the status on the UI thread. P0 prints a fraction such as
            // 0.5 as a whole percentage.
            var progress = new Progress<double>(p => SetStatus($"Downloading {game.Title}: {p:P0}"));
            await _api.DownloadFileAsync(info.DownloadUrl, destination, progress);
            SetStatus($"Downloaded to {destination}");
        }
        catch (Exception ex)
        {
            SetStatus(ex.Message);
        }
    }

    /// <summary>
    /// Fetches pending requests, then the friend list, rebuilding each container in turn. Friend
    /// rows get no action, so no Add button. Exceptions are left to the caller, which is why every
    /// caller wraps this call.
    /// </summary>
    private async Task RenderFriendDataAsync()
    {
        var req = await _api!.FriendRequestsAsync();
        RequestsStack.Children.Clear();
        foreach (var request in req.Requests)
        {
            RequestsStack.Children.Add(RequestBlock(request));
        }
        if (req.Requests.Count == 0)
        {
            RequestsStack.Children.Add(SmallMuted("No pending requests."));
        }

        var friends = await _api.FriendsAsync();
        FriendsStack.Children.Clear();
        foreach (var friend in friends.Friends)
        {
            FriendsStack.Children.Add(UserRow(friend, null));
        }
        if (friends.Friends.Count == 0)
        {
            FriendsStack.Children.Add(SmallMuted("No friends yet."));
        }
    }

    /// <summary>
    /// Results are written into the requests container and replace the pending requests there. Each
    /// Add button sends a friend request and then calls RenderFriendDataAsync, which restores the
    /// pending list. The trimmed query is sent even when empty.
    /// </summary>
    private async void SearchFriendsButton_Click(object sender, RoutedEventArgs e)
    {
        if (_api is null)
        {
            return;
        }

        try
        {
            var q = FriendSearchText.Text.Trim();
            var response = await _api.FriendsSearchAsync(q);
            RequestsStack.Children.Clear();
            RequestsStack.Children.Add(SmallMuted(response.Users.Count == 0 ? "No users found." : "Search results:"));
            foreach (var found in response.Users)
            {
                RequestsStack.Children.Add(UserRow(found, async () =>
                {
                    await _api.AddFriendAsync(found.Id);
                    SetStatus($"Friend request sent to {found.Username}.");
                    await RenderFriendDataAsync();
                }));
            }
        }
        catch (Exception ex)
        {
            SetStatus(ex.Message);
        }
    }

    /// <summary>
    /// The three boxes are sent untrimmed. The returned user replaces _user, and ShowApp rewrites
    /// the boxes with the values from that response.
    /// </summary>
    private async void SaveProfileButton_Click(object sender, RoutedEventArgs e)
    {
        if (_api is null)
        {
            return;
        }

        try
        {
            var response = await _api.UpdateProfileAsync(
                ProfileDisplayNameText.Text,
                ProfileAvatarText.Text,
                ProfileBioText.Text);

            _user = response.User;
            ShowApp();
            SetStatus("Profile saved.");
        }
        catch (Exception ex)
        {
            SetStatus(ex.Message);
        }
    }

    /// <summary>
    /// A request with no sender still renders, labelled "Unknown user". Accept and Reject send the
    /// request id with the status string "accepted" or "rejected".
    /// </summary>
    private Border RequestBlock(FriendRequestInfo request)
    {
        var block = PanelBlock();
        var stack = new StackPanel();
        stack.Children.Add(new TextBlock { Text = request.From is null ? "Unknown user" : $"{request.From.DisplayName} (@{request.From.Username})", FontWeight = FontWeights.SemiBold });
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 10, 0, 0) };
        var accept = new Button { Content = "Accept", Width = 92, Margin = new Thickness(0, 0, 8, 0) };
        var reject = new Button { Content = "Reject", Width = 92, Style = (Style)FindResource("GhostButton") };
        // A failed response goes to the status line. The lists are re-rendered only after the
        // server call succeeds.
        accept.Click += async (_, _) => { try { await _api!.RespondFriendAsync(request.Id, "accepted"); await RenderFriendDataAsync(); } catch (Exception ex) { SetStatus(ex.Message); } };
        reject.Click += async (_, _) => { try { await _api!.RespondFriendAsync(request.Id, "rejected"); await RenderFriendDataAsync(); } catch (Exception ex) { SetStatus(ex.Message); } };
        buttons.Children.Add(accept);
        buttons.Children.Add(reject);
        stack.Children.Add(buttons);
        block.Child = stack;
        return block;
    }

    /// <summary>
    /// A null action gives a plain name row, as in the friend list. A non-null one adds an Add
    /// button that runs it and shows any exception on the status line.
    /// </summary>
    private Border UserRow(UserProfile user, Func<Task>? action)
    {
        var block = PanelBlock();
        var dock = new DockPanel();
        var left = new StackPanel();
        left.Children.Add(new TextBlock { Text = user.DisplayName, FontWeight = FontWeights.SemiBold });
        left.Children.Add(new TextBlock { Text = $"@{user.Username}", Foreground = Brush("#9FB4CC") });

        if (action is not null)
        {
            var add = new Button { Content = "Add", Width = 70 };
            // The dock must be set before the button is added. The label panel is added after it,
            // as the last child, so it fills the space left of the button.
            DockPanel.SetDock(add, Dock.Right);
            add.Click += async (_, _) => { try { await action(); } catch (Exception ex) { SetStatus(ex.Message); } };
            dock.Children.Add(add);
        }

        dock.Children.Add(left);
        block.Child = dock;
        return block;
    }

    /// <summary>
    /// The price chip appears only when the feed item carries a game.
    /// </summary>
    private Border FeedBlock(CommunityFeedItem item)
    {
        var block = PanelBlock();
        block.Margin = new Thickness(0, 0, 0, 12);
        var stack = new StackPanel();
        stack.Children.Add(new TextBlock { Text = item.Title, FontSize = 18, FontWeight = FontWeights.Bold });
        stack.Children.Add(new TextBlock { Text = item.Text, Foreground = Brush("#9FB4CC"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 8) });
        if (item.Game is not null)
        {
            stack.Children.Add(Chip(item.Game.PriceLabel));
        }
        block.Child = stack;
        return block;
    }

    /// <summary>
    /// The notification type appears as a chip above the message text.
    /// </summary>
    private Border NotificationBlock(NotificationInfo note)
    {
        var block = PanelBlock();
        block.Margin = new Thickness(0, 0, 0, 10);
        var stack = new StackPanel();
        stack.Children.Add(Chip(note.Type));
        stack.Children.Add(new TextBlock { Text = note.Message, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) });
        block.Child = stack;
        return block;
    }

    /// <summary>
    /// Placeholder shown by all four loaders when their list is empty; its width is fixed at 420.
    /// </summary>
    private Border EmptyBlock(string text)
    {
        var block = PanelBlock();
        block.Width = 420;
        block.Child = new TextBlock { Text = text, Foreground = Brush("#9FB4CC"), TextWrapping = TextWrapping.Wrap };
        return block;
    }

    private TextBlock SmallMuted(string text) => new() { Text = text, Foreground = Brush("#9FB4CC"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 8) };

    /// <summary>
    /// Shared frame for list blocks. Callers overwrite Margin or Width after creating it when they
    /// need other spacing.
    /// </summary>
    private Border PanelBlock()
    {
        return new Border
        {
            CornerRadius = new CornerRadius(16),
            Background = Brush("#AA101A2C"),
            BorderBrush = Brush("#243D5C"),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(14),
            Margin = new Thickness(0, 0, 0, 10)
        };
    }

    /// <summary>
    /// A small rounded label used for price, early-access, build and notification-type tags.
    /// </summary>
    private Border Chip(string text)
    {
        var chip = new Border
        {
            CornerRadius = new CornerRadius(12),
            BorderBrush = Brush("#315F83"),
            BorderThickness = new Thickness(1),
            Background = Brush("#1B3A56"),
            Padding = new Thickness(9, 4, 9, 4),
            Margin = new Thickness(0, 0, 6, 6)
        };
        chip.Child = new TextBlock { Text = text, FontSize = 12, Foreground = Brush("#DBF5FF") };
        return chip;
    }

    /// <summary>
    /// Returns null, giving an empty cover, for blank or relative strings and for any exception
    /// while the bitmap is set up. OnLoad reads the image fully when it loads, and IgnoreImageCache
    /// skips WPF's image cache, so a changed cover at the same address is fetched again.
    /// </summary>
    private static ImageSource? TryImage(string url)
    {
        if (string.IsNullOrWhiteSpace(url) || !Uri.TryCreate(url, UriKind.Absolute, out var uri))
        {
            return null;
        }

        try
        {
            var image = new BitmapImage();
            image.BeginInit();
            image.UriSource = uri;
            image.CacheOption = BitmapCacheOption.OnLoad;
            image.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
            image.EndInit();
            return image;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Parses a colour string such as "#243D5C" or "#AA101A2C", where the first pair is alpha. A
    /// new brush is made on every call.
    /// </summary>
    private static SolidColorBrush Brush(string hex)
    {
        return (SolidColorBrush)new BrushConverter().ConvertFromString(hex)!;
    }

    /// <summary>
    /// Null, empty, whitespace or short values come back unchanged. Longer ones are cut to length
    /// characters, trailing whitespace is trimmed and "..." is added. For a 150-character text
    /// whose 110th character is a space, 109 characters remain before the "...".
    /// </summary>
    private static string Shorten(string value, int length)
    {
        if (string.IsNullOrWhiteSpace(value) || value.Length <= length)
        {
            return value;
        }
        return value[..length].TrimEnd() + "...";
    }

    /// <summary>
    /// One status line is shared by every load and action, so the most recent message replaces any
    /// earlier one.
    /// </summary>
    private void SetStatus(string message)
    {
        StatusText.Text = message;
    }
}
