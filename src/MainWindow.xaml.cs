/*
 * Main window of a WPF VPN client: it lists catalog servers by country, per-country auto entries
 * and imported profiles as selectable rows, and connects the chosen one through either a stealth
 * engine or a WireGuard tunnel service. Every entry is addressed by a string key held in
 * selectedKey, and Choices() rebuilds the full entry list from the catalog and stored profiles on
 * each call. Connects and disconnects run inside Work, which sets busy, repaints, turns exceptions
 * into messages and then refreshes status. A two-second timer drives RefreshStatus, which detects
 * dropped tunnels through the shared active and mode fields. A language change replaces the whole
 * window with a new instance exposed as Successor.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace ValsaZo;

public partial class MainWindow : Window
{
    /// <summary>
    /// Brushes for rows and labels built in code: Accent for highlights and warnings, Muted for
    /// secondary text, Chosen for selected backgrounds, Line for card borders and Body for titles.
    /// They are static, so all window instances share them, including successors.
    /// </summary>
    private static readonly Brush Accent = new SolidColorBrush(Color.FromRgb(197, 178, 237)), Muted = new SolidColorBrush(Color.FromRgb(170, 168, 184)), Chosen = new SolidColorBrush(Color.FromRgb(53, 45, 69)), Line = new SolidColorBrush(Color.FromRgb(61, 64, 78)), Body = new SolidColorBrush(Color.FromRgb(232, 231, 239));
    private readonly ProfileStore store;
    private readonly ServerCatalog catalog;
    private readonly TunnelManager tunnels = new();
    private readonly StealthTunnel stealth = new();
    /// <summary>
    /// Values of mode; the empty string means no connection, and mode only has meaning while active
    /// is non-null.
    /// </summary>
    private const string StealthMode = "stealth", WireGuardMode = "wireguard";
    private string mode = "";
    /// <summary>
    /// Poll interval for RefreshStatus; the timer starts only outside preview and is stopped before
    /// this window closes or hands over.
    /// </summary>
    private readonly DispatcherTimer timer = new() { Interval = TimeSpan.FromSeconds(2) };
    private const string ConnectPageKey = "connect", ServersPageKey = "servers", SettingsPageKey = "settings";
    /// <summary>
    /// In preview the window uses a temporary profile store and has no timer, selection file or
    /// tray tip, and ShowError shows no dialog.
    /// </summary>
    private readonly bool preview;
    /// <summary>
    /// Null in preview, which makes Select skip persisting the key.
    /// </summary>
    private readonly string? selectionFile;
    private List<Profile> profiles = [];
    /// <summary>
    /// Holds "auto:&lt;country&gt;", "server:&lt;id&gt;" or "profile:&lt;id&gt;", matching
    /// Choice.Key; a key that matches no current choice just makes Selected() return null.
    /// </summary>
    private string selectedKey = "";
    /// <summary>
    /// Set before a tunnel starts, so a failed start can still be cleaned up by Disconnect; null
    /// means disconnected.
    /// </summary>
    private Profile? active;
    /// <summary>
    /// busy blocks user actions during Work or a delete; refreshing stops overlapping timer
    /// refreshes; closing stops refreshes and repeated Quit calls; cleanupPending stays true when a
    /// Disconnect threw partway, and RefreshStatus then reports it.
    /// </summary>
    private bool busy, refreshing, closing, cleanupPending;
    /// <summary>
    /// Static, so the hide-to-tray balloon appears once per process rather than once per window.
    /// </summary>
    private static bool toldTray;

    /// <summary>
    /// When true, WindowClosing lets the close proceed without hiding to tray or prompting.
    /// </summary>
    public bool SkipClosePrompt { get; set; }
    /// <summary>
    /// Set only by ChooseLanguage, to the window that replaces this one.
    /// </summary>
    internal MainWindow? Successor { get; private set; }

    public MainWindow(bool preview = false, ServerCatalog? catalog = null)
    {
        InitializeComponent();
        this.preview = preview;
        // A language switch passes in a catalog it already has; otherwise the catalog is loaded
        // here.
        this.catalog = catalog ?? ServerCatalog.Load();
        // Preview points the store at a folder under the temp path, so the user's real profiles
        // are not listed.
        store = new ProfileStore(preview ? Path.Combine(Path.GetTempPath(), "ValsaZoPreviewEmpty") : null);
        var version = typeof(MainWindow).Assembly.GetName().Version!;
        VersionText.Text = $"VALSAZO {version.Major}.{version.Minor}.{version.Build}";
        AboutTitle.Text = $"ValsaZo {version.Major}.{version.Minor}.{version.Build}";
        CountryBadge.Text = string.Join(" · ", this.catalog.Countries);
        SelectedHeading.Text = L.SelectedServer + "   ›";
        if (!preview)
        {
            selectionFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ValsaZo", "selected.txt");
            // A missing or unreadable file leaves selectedKey empty, and the fallback further down
            // then picks the first choice.
            try { selectedKey = File.ReadAllText(selectionFile).Trim(); } catch { }
            // One-time conversion guarded by a marker file. It runs only when some country has
            // several servers, and it turns a saved pick of a specific server in such a country
            // into that country's auto entry. For example, a saved "server:x" whose country has
            // three servers becomes "auto:" plus that country. Reload has not run yet, so a saved
            // profile key matches nothing here and is left as it is. If the writes fail, the
            // marker is missing and the check repeats on the next start.
            var marker = Path.Combine(Path.GetDirectoryName(selectionFile)!, "auto-selection-v1.txt");
            if (!File.Exists(marker) && this.catalog.Countries.Any(c => this.catalog.In(c).Count() > 1))
            {
                var choice = Selected()?.Server;
                if (choice is not null && this.catalog.In(choice.Country).Count() > 1)
                    selectedKey = "auto:" + choice.Country;
                try { Directory.CreateDirectory(Path.GetDirectoryName(selectionFile)!); File.WriteAllText(selectionFile, selectedKey); File.WriteAllText(marker, "1"); } catch { }
            }
            Reload();
            // Adopts a tunnel still running from an earlier session and assumes WireGuard mode,
            // because only the tunnel service is queried here.
            active = profiles.FirstOrDefault(p => tunnels.IsRunning(p.Id));
            if (active is not null) mode = WireGuardMode;
            timer.Tick += async (_, _) => await RefreshStatus();
            timer.Start();
            // The update check waits until the window has loaded, because OfferUpdate does nothing
            // before IsLoaded.
            Loaded += async (_, _) => await AskLatest();
        }
        // Falls back to the first entry in Choices order: the first multi-server country's auto
        // entry, or else that country's first server.
        if (Selected() is null && Choices().FirstOrDefault() is { } first) selectedKey = first.Key;
        RenderServers();
        UpdateSelection();
        UpdateEngine();
        RenderLanguages();
        UpdateAccount();
        Page(ConnectPageKey);
    }

        /// <summary>
        /// Copies the Account state into the code card and account lines. The card is visible when
        /// a code is needed or a problem is reported. The input box is not overwritten while it has
        /// keyboard focus, so a refresh during typing keeps the user's text.
        /// </summary>
        internal void UpdateAccount()
    {
        var problem = Account.Problem; var until = Account.Until; var data = Account.DataLine;
        var needsCode = Account.NeedsCode || problem.Length > 0;
        CodeCard.Visibility = needsCode ? Visibility.Visible : Visibility.Collapsed;
        CodeMessage.Text = problem.Length > 0 ? Account.Message(problem) : L.CodeBody;
        CodeMessage.Foreground = problem.Length > 0 ? Accent : Muted;
        if (needsCode && !CodeInput.IsKeyboardFocusWithin) CodeInput.Text = Account.Format(Account.Code);
        AccountUntil.Text = until; AccountUntil.Visibility = until.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        AccountData.Text = data; AccountData.Visibility = data.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        AccountData.Foreground = Account.DataLow ? Accent : Muted;
        AccountCode.Text = Account.Code.Length > 0 ? Account.Format(Account.Code) : L.CodeNone;
        // Only non-empty lines are joined, so a missing expiry or data line leaves no blank line
        // behind.
        AccountDetail.Text = string.Join("\n", new[] { until, data }.Where(text => text.Length > 0));
    }

    /// <summary>
    /// An empty result from Normalize means the input had the wrong format. A valid code is stored
    /// and then connects at once, unless in preview or already connected.
    /// </summary>
    private async void UseCode(object sender, RoutedEventArgs e)
    {
        if (busy) return;
        var normalized = Account.Normalize(CodeInput.Text);
        if (normalized.Length == 0) { ShowError(L.CodeFormat); return; }
        Account.SetCode(normalized); UpdateAccount();
        if (!preview && active is null) await Work(Connect);
    }

    /// <summary>
    /// Forces the card open even when no code is needed; the next UpdateAccount call sets its
    /// visibility again from the Account state.
    /// </summary>
    private void ChangeCode(object sender, RoutedEventArgs e)
    {
        Page(ConnectPageKey);
        CodeCard.Visibility = Visibility.Visible;
        CodeInput.Text = Account.Format(Account.Code);
        CodeInput.Focus(); CodeInput.SelectAll();
    }

    /// <summary>
    /// Replaces the profile list from outside this window and moves to the first choice if the
    /// current key no longer matches anything.
    /// </summary>
    internal void UseProfiles(List<Profile> list)
    {
        profiles = list;
        if (Selected() is null && Choices().FirstOrDefault() is { } first) selectedKey = first.Key;
        RenderServers(); UpdateSelection();
    }

    internal IReadOnlyList<Choice> AllChoices => Choices();
    internal void Pick(string key) => Select(key);

    /// <summary>
    /// On a read failure the previous list is kept and only a notice is shown.
    /// </summary>
    private void Reload()
    {
        try { profiles = store.Load(); }
        catch { Notice.Text = L.StoreReadFailed; }
    }

    /// <summary>
    /// Builds a new list on every call, in this order per catalog country: the auto entry, but only
    /// when the country has more than one server, then each server. For example, servers a and b in
    /// country C give "auto:C", "server:a", "server:b"; a country with one server gets no auto
    /// entry, and an empty country adds nothing. Profiles bound to a catalog server are reached
    /// through that server's row, so only unbound profiles are appended at the end.
    /// </summary>
    private List<Choice> Choices()
    {
        var result = new List<Choice>();
        foreach (var country in catalog.Countries)
        {
            var group = catalog.In(country).ToList();
            if (group.Count > 1) result.Add(new Choice("auto:" + country, L.AutoServer(L.CountryName(country)), L.AutoServerDetail, country, null, null));
            result.AddRange(group.Select(s => new Choice("server:" + s.Id, s.Name, s.Place, s.Country, s, null)));
        }
        result.AddRange(profiles.Where(p => p.Server.Length == 0).Select(p => new Choice("profile:" + p.Id, p.Name, p.Endpoint + " · " + p.Routing, "", null, p)));
        return result;
    }

    /// <summary>
    /// Each lookup rebuilds Choices and scans it linearly.
    /// </summary>
    private Choice? Find(string key) => Choices().FirstOrDefault(c => c.Key == key);
    private Choice? Selected() => Find(selectedKey);
    /// <summary>
    /// If the profile's row no longer exists, for example because its server left the catalog, a
    /// profile choice is built on the spot, so callers can rely on a non-null result.
    /// </summary>
    private Choice? ChoiceFor(Profile profile) => Find(profile.Server.Length == 0 ? "profile:" + profile.Id : "server:" + profile.Server) ?? new("profile:" + profile.Id, profile.Name, profile.Endpoint, "", null, profile);

    /// <summary>
    /// Persists the key whenever a selection file exists, ignoring write errors, and then repaints
    /// the list and the connection panel.
    /// </summary>
    private void Select(string key)
    {
        selectedKey = key;
        if (selectionFile is not null) try { File.WriteAllText(selectionFile, key); } catch { }
        RenderServers(); UpdateSelection();
    }

    /// <summary>
    /// The server list stays visible on the connect page as well, next to the 370-wide connection
    /// column; only settings hides it. Opening settings also refreshes the engine status line.
    /// </summary>
    private void Page(string page)
    {
        var selected = new SolidColorBrush(Color.FromRgb(70, 59, 91));
        ConnectNav.Background = page == ConnectPageKey ? selected : Brushes.Transparent;
        ServersNav.Background = page == ServersPageKey ? selected : Brushes.Transparent;
        SettingsNav.Background = page == SettingsPageKey ? selected : Brushes.Transparent;
        ConnectPage.Visibility = page == ConnectPageKey ? Visibility.Visible : Visibility.Collapsed;
        ServersPage.Visibility = page != SettingsPageKey ? Visibility.Visible : Visibility.Collapsed;
        SettingsPage.Visibility = page == SettingsPageKey ? Visibility.Visible : Visibility.Collapsed;
        ConnectionColumn.Width = new GridLength(page == ConnectPageKey ? 370 : 0);
        PageTitle.Text = page == ServersPageKey ? L.TabServers : page == SettingsPageKey ? L.TabSettings : L.TitleConnect;
        PageSubtitle.Text = page == ServersPageKey ? L.SubtitleServersWin : page == SettingsPageKey ? L.SubtitleSettingsWin : L.SubtitleConnect;
        if (page == SettingsPageKey) UpdateEngine();
    }

    private void ShowConnect(object sender, RoutedEventArgs e) => Page(ConnectPageKey);
    private void ShowServers(object sender, RoutedEventArgs e) => Page(ServersPageKey);
    private void ShowSettings(object sender, RoutedEventArgs e) => Page(SettingsPageKey);

    private void UpdateEngine()
    {
        // Reports both engines, so the user can see which connection methods are possible.
        EngineStatus.Text = (StealthTunnel.EnginePath is null ? L.EngineMissing : L.EngineOk) + " " + (tunnels.EnginePath is null ? L.WgMissing : L.WgOk);
    }

    /// <summary>
    /// The leading empty code stands for automatic language choice. The button whose code equals
    /// L.Picked gets the chosen styling.
    /// </summary>
    private void RenderLanguages()
    {
        LanguageChoices.Children.Clear();
        foreach (var code in new[] { "" }.Concat(L.Codes))
        {
            var label = new TextBlock { Text = code.Length == 0 ? L.LanguageAuto : L.NameOf(code) };
            if (code.Length > 0) { label.FontFamily = L.FontFor(code); label.Language = L.LanguageFor(code); }
            var button = new Button { Content = label, Padding = new Thickness(14, 8, 14, 8), Margin = new Thickness(0, 0, 8, 8) };
            if (code == L.Picked) { button.Background = Chosen; button.BorderBrush = Accent; }
            button.Click += (_, _) => ChooseLanguage(code);
            LanguageChoices.Children.Add(button);
        }
    }

    /// <summary>
    /// Refused while connected, because the connection state lives in this window, which is about
    /// to close. The new window gets the catalog in the new language, the same bounds
    /// (RestoreBounds when not in the normal state), the same selection when its key still exists,
    /// and the settings page. It is shown only if this window is visible.
    /// </summary>
    private void ChooseLanguage(string code)
    {
        if (busy || code == L.Picked) return;
        if (active is not null) { Notice.Text = L.LanguageDisconnectFirst; return; }
        L.Choose(code, !preview);
        var fresh = new MainWindow(preview, catalog.InCurrentLanguage());
        if (IsVisible)
        {
            // Carry the current position and size over to the new window.
            var bounds = WindowState == WindowState.Normal
                ? new Rect(Left, Top, Width, Height) : RestoreBounds;
            fresh.WindowStartupLocation = WindowStartupLocation.Manual;
            fresh.Left = bounds.Left; fresh.Top = bounds.Top;
            fresh.Width = bounds.Width; fresh.Height = bounds.Height;
            if (WindowState == WindowState.Maximized) fresh.WindowState = WindowState.Maximized;
        }
        // Select also rewrites the selection file, so the carried key stays persisted.
        if (fresh.Find(selectedKey) is not null) fresh.Select(selectedKey);
        fresh.Page(SettingsPageKey);
        Successor = fresh;
        // Hand the application's main window over before this one closes.
        if (Application.Current is { } app && app.MainWindow == this) app.MainWindow = fresh;
        if (IsVisible) fresh.Show();
        // closing and SkipClosePrompt are set before Close, so WindowClosing returns at once
        // instead of hiding to tray, and the timer cannot refresh a window that is going away.
        timer.Stop(); closing = true; SkipClosePrompt = true; stealth.Dispose(); Close();
    }

    /// <summary>
    /// Rebuilds every row from scratch. A country with no servers still gets its heading plus a
    /// coming-soon card. A server row's detail says whether a profile is already registered for
    /// that server.
    /// </summary>
    private void RenderServers()
    {
        ServerRows.Children.Clear();
        foreach (var country in catalog.Countries)
        {
            ServerRows.Children.Add(Heading(country, L.CountryName(country)));
            var group = catalog.In(country).ToList();
            if (group.Count == 0)
            {
                var soon = new StackPanel();
                soon.Children.Add(Label(L.ComingSoon, 14, Muted, true));
                soon.Children.Add(Label(L.ComingSoonDetail, 11, Muted, false, 4));
                ServerRows.Children.Add(new Border { Background = new SolidColorBrush(Color.FromRgb(32, 34, 42)), BorderBrush = Line, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(12), Padding = new Thickness(16, 13, 16, 13), Margin = new Thickness(0, 0, 0, 10), Child = soon });
            }
            if (Find("auto:" + country) is { } auto) ServerRows.Children.Add(Row(auto, L.AutoServerDetail));
            foreach (var server in group)
                ServerRows.Children.Add(Row(Find("server:" + server.Id)!, profiles.Any(p => p.Server == server.Id) ? L.RegisteredHere : L.AutoRegister));
        }
        // Only profile choices reach this point, which are the imported profiles not bound to a
        // catalog server.
        var extra = Choices().Where(c => c.Profile is not null).ToList();
        if (extra.Count > 0) ServerRows.Children.Add(Heading("", L.ImportedServers));
        foreach (var choice in extra) ServerRows.Children.Add(Row(choice, choice.Detail));
        ServerCount.Text = catalog.Servers.Count == 0 ? L.ServersNone : L.ServersCount(catalog.Servers.Count);
        // Rename and delete apply only to imported profiles, so the bar is hidden for catalog
        // entries.
        ManageBar.Visibility = Selected()?.Profile is null ? Visibility.Collapsed : Visibility.Visible;
        RenameButton.IsEnabled = DeleteButton.IsEnabled = !busy;
    }

    private static TextBlock Label(string text, double size, Brush color, bool bold, double top = 0)
        => new() { Text = text, FontSize = size, Foreground = color, FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal, Margin = new Thickness(0, top, 0, 0), TextTrimming = TextTrimming.CharacterEllipsis };

    /// <summary>
    /// An empty code omits the badge, as in the imported-servers heading.
    /// </summary>
    private static UIElement Heading(string code, string title)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 10) };
        if (code.Length > 0) panel.Children.Add(new Border { Background = Chosen, CornerRadius = new CornerRadius(7), Padding = new Thickness(7, 2, 7, 3), Margin = new Thickness(0, 0, 9, 0), VerticalAlignment = VerticalAlignment.Center, Child = Label(code, 11, Accent, true) });
        panel.Children.Add(Label(title, 15, Body, true));
        return panel;
    }

    /// <summary>
    /// When the connection came through an auto entry, the actual server's row shows the connected
    /// mark and the auto row shows the selected mark and background.
    /// </summary>
    private Button Row(Choice choice, string detail)
    {
        var selectedNow = choice.Key == selectedKey;
        var connectedNow = active is not null && ChoiceFor(active)!.Key == choice.Key;
        // Selection marks its row, never the switch.
        var content = new Grid();
        content.ColumnDefinitions.Add(new ColumnDefinition());
        content.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var text = new StackPanel();
        text.Children.Add(Label(choice.Title, 15, Body, true));
        text.Children.Add(Label(detail, 11, Muted, false, 5));
        content.Children.Add(text);
        var mark = Label(connectedNow ? L.MarkConnected : selectedNow ? L.MarkSelected : "", 11, Accent, true);
        mark.VerticalAlignment = VerticalAlignment.Center; mark.Margin = new Thickness(12, 0, 0, 0);
        Grid.SetColumn(mark, 1); content.Children.Add(mark);
        var button = new Button { Style = (Style)FindResource("Row"), Content = content, IsEnabled = !busy, ToolTip = L.SelectNamed(choice.Title) };
        System.Windows.Automation.AutomationProperties.SetName(button, choice.Title);
        if (selectedNow) { button.Background = Chosen; button.BorderBrush = Accent; }
        button.Click += (_, _) => Choose(choice);
        return button;
    }

    /// <summary>
    /// The list is disabled while busy, and a click during that time is ignored.
    /// </summary>
    private async void Choose(Choice choice)
    {
        if (busy) return;
        // Connected through a country's auto entry, that entry is still the selection, so picking
        // it again is picking the same row as the connected server's own.
        var again = active is not null && choice.Key == selectedKey && choice.Key == "auto:" + ChoiceFor(active)!.Country;
        Select(choice.Key); Page(ConnectPageKey);
        // A reconnect happens only for a different target. For example, while connected to
        // server:a through auto:C, clicking auto:C or server:a keeps the tunnel, and clicking
        // server:b disconnects and then connects.
        if (active is not null && !again && ChoiceFor(active)!.Key != choice.Key)
            await Work(async () => { await Disconnect(); await Connect(); });
    }

    private void Status(string badge, string title, string detail)
    {
        StatusBadge.Text = badge; StatusTitle.Text = title; StatusDetail.Text = detail;
    }

    /// <summary>
    /// While connected, the panel describes the active connection rather than the selection.
    /// </summary>
    private void UpdateSelection()
    {
        var shown = active is null ? Selected() : ChoiceFor(active);
        SelectedName.Text = shown?.Title ?? L.ServerPreparing;
        SelectedRoute.Text = shown?.Detail ?? L.ServerListHint;
        // An imported profile has an empty country and shows "VPN". With nothing shown, the first
        // catalog country is used, and "KR" only when the catalog is empty.
        var code = shown?.Country ?? catalog.Countries.FirstOrDefault() ?? "KR";
        RouteCode.Text = code.Length > 0 ? code : "VPN";
        RouteLabel.Text = code.Length > 0 ? L.RouteTarget(L.CountryName(code)) : L.ImportedServers;
        var hasServer = shown is not null;
        PowerIcon.IsEnabled = PowerButton.IsEnabled = !busy && hasServer;
        UpdateTray();
        // While busy only the button label changes, and the status text set by the running action
        // is left alone.
        if (busy) { PowerButton.Content = L.BusyAction; return; }
        if (active is not null)
        {
            PowerButton.Content = L.DisconnectAction;
            // Only the offline and connecting badges are replaced, so the connected or waiting
            // state written by RefreshStatus survives repaints.
            if (StatusBadge.Text == L.BadgeOffline || StatusBadge.Text == L.BadgeConnecting)
                Status(L.BadgeWaiting, L.ReplyWaiting, L.TunnelChecking(shown!.Title));
        }
        else
        {
            Status(L.BadgeOffline, L.StatusOffline, shown is null ? L.NoServerYet : L.ConnectTo(shown.Title));
            PowerButton.Content = shown is null ? L.ServerPreparing : L.ConnectAction;
            ReceivedText.Text = SentText.Text = HandshakeText.Text = "—";
        }
    }

    private async void ToggleConnection(object sender, RoutedEventArgs e)
    {
        if (busy) return;
        if (active is not null) await Work(Disconnect);
        else await Work(Connect);
    }

    internal bool Connected => active is not null;
    internal bool CanToggle => !busy && (active is not null || Selected() is not null);

    /// <summary>
    /// Does nothing while closing. Switching Topmost on and off brings the window in front of
    /// others without pinning it there.
    /// </summary>
    internal void Reveal()
    {
        if (closing) return;
        Show(); if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate(); Topmost = true; Topmost = false; Focus();
    }

    /// <summary>
    /// The window is shown before connecting so that progress and errors are visible; disconnecting
    /// happens silently from the tray.
    /// </summary>
    internal async void ToggleFromTray()
    {
        if (busy || closing) return;
        if (active is not null) await Work(Disconnect);
        else { Reveal(); await Work(Connect); }
    }

    /// <summary>
    /// With a connection open, the user must confirm before it is torn down.
    /// </summary>
    internal async void Quit()
    {
        if (closing) return;
        if (busy) { Reveal(); Notice.Text = L.FinishBeforeExit; return; }
        if (active is not null)
        {
            Reveal();
            if (MessageBox.Show(this, L.QuitConfirm, L.QuitTitle, MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;
            // A second Quit enqueued while the modal was up must not disconnect twice.
            if (busy || closing) return;
        }
        // closing is set before the await, so timer refreshes and further Quit calls stop. If the
        // disconnect throws, both changes are undone and the window stays usable with the error
        // shown.
        closing = true; timer.Stop();
        try { if (active is not null) await Disconnect(); SkipClosePrompt = true; Close(); }
        catch (Exception exception) { closing = false; timer.Start(); ShowError(exception.Message); }
    }

    private static App? Host => Application.Current as App;

    /// <summary>
    /// Only the application's main window writes the tray tip, so a window that was replaced cannot
    /// overwrite it.
    /// </summary>
    private void UpdateTray()
    {
        if (preview || Host?.MainWindow != this) return;
        Host.Tray?.SetTip("ValsaZo · " + (active is null ? L.StatusOffline : mode == StealthMode ? L.ConnectedStealth(ChoiceFor(active)!.Title) : L.ConnectedWireguard(ChoiceFor(active)!.Title)));
    }

    /// <summary>
    /// The balloon appears only while the window is hidden, because a visible window already shows
    /// the notice.
    /// </summary>
    private void Dropped(string message)
    {
        Notice.Text = message;
        if (!IsVisible && !closing) Host?.Tray?.Balloon("ValsaZo", message);
    }

    /// <summary>
    /// busy plus the repaint disables rows and the power button before the action starts.
    /// Provisioner, validation and operation errors show their own message; any other exception
    /// shows a generic one. In finally busy is cleared before RefreshStatus, which would otherwise
    /// return at once.
    /// </summary>
    private async Task Work(Func<Task> action)
    {
        busy = true; RenderServers(); UpdateSelection();
        StatusBadge.Text = L.BadgeConnecting;
        try { await action(); }
        catch (Exception exception) { ShowError(exception is Provisioner.Failure or InvalidOperationException or FormatException ? exception.Message : L.ErrPrepare); }
        finally
        {
            busy = false; RenderServers(); UpdateSelection(); UpdateAccount(); await RefreshStatus();
            OfferUpdate();
        }
    }

    private static string AppVersion
    {
        // Uses the same three-part format as the version label.
        get { var v = typeof(MainWindow).Assembly.GetName().Version!; return $"{v.Major}.{v.Minor}.{v.Build}"; }
    }

    /// <summary>
    /// Asks the first catalog server; with no servers there is no check. Failures are ignored, and
    /// OfferUpdate still runs.
    /// </summary>
    private async Task AskLatest()
    {
        var server = catalog.Servers.FirstOrDefault(); if (server is null) return;
        try { await Provisioner.Latest(server); } catch { }
        OfferUpdate();
    }

    /// <summary>
    /// Only a loaded, visible, real window prompts. The offer is recorded with the current Unix
    /// time before the dialog, whatever the user answers.
    /// </summary>
    private void OfferUpdate()
    {
        if (preview || closing || !IsLoaded || !IsVisible) return;
        var due = Updates.Due(AppVersion, DateTimeOffset.UtcNow.ToUnixTimeSeconds());
        if (due.Length == 0) return;
        Updates.Asked(due, DateTimeOffset.UtcNow.ToUnixTimeSeconds());
        if (MessageBox.Show(this, L.UpdateBodyWin(due, AppVersion), L.UpdateTitle, MessageBoxButton.YesNo, MessageBoxImage.Information) != MessageBoxResult.Yes) return;
        var address = Updates.Page(L.Code);
        // The address goes through explorer.exe as a single argument. If the process cannot start,
        // the address is copied to the clipboard and shown in the notice instead.
        try { if (address.Length > 0) Process.Start(new ProcessStartInfo("explorer.exe") { ArgumentList = { address }, UseShellExecute = false }); }
        catch (Exception exception) when (exception is System.ComponentModel.Win32Exception or InvalidOperationException) { Clipboard.SetText(address); Notice.Text = address; }
    }

    private async Task Connect()
    {
        var choice = Selected();
        if (choice is null) { Notice.Text = L.NoServerYet; return; }
        // An auto entry hands all of the country's servers to ServerFailover, with handshake
        // checking, so a server that never answers counts as failed; a direct pick skips that
        // check.
        if (choice.Key.StartsWith("auto:", StringComparison.Ordinal))
        {
            await ServerFailover.Connect(catalog.In(choice.Country), server => ConnectOne(Find("server:" + server.Id)!, verifyHandshake: true));
            return;
        }
        await ConnectOne(choice, verifyHandshake: false);
    }

    /// <summary>
    /// Opens one tunnel and leaves active and mode describing it, or throws after cleaning up.
    /// </summary>
    private async Task ConnectOne(Choice choice, bool verifyHandshake)
    {
        // Stealth needs both the server's stealth settings and the stealth engine.
        bool stealthReady = choice.Server?.Stealth is not null && StealthTunnel.EnginePath is not null;
        // The settings page is opened before the check throws, so the install button is on screen
        // when the error appears.
        if (!stealthReady && tunnels.EnginePath is null) Page(SettingsPageKey);
        RequireAvailableEngine(stealthReady, tunnels.EnginePath is not null);
        Profile profile;
        if (choice.Server is { } server)
        {
            Status(L.BadgeConnecting, L.Registering, L.RegisteringDetail);
            // Catalog servers go through Provisioner.Prepare on each connect, and Reload then
            // picks up the profile it saved. A failure here happens before active is set, so no
            // cleanup is needed.
            profile = await Provisioner.Prepare(server, store); Reload();
        }
        else profile = choice.Profile!;
        try {
        if (stealthReady && profile.StealthId.Length > 0)
        {
            Status(L.BadgeConnecting, L.StealthChecking, L.StealthCheckingDetail);
            active = profile; mode = StealthMode;
            if (await stealth.Start(choice.Server!, profile))
            {
                Notice.Text = L.StealthOkNotice;
                return;
            }
            // A failed stealth start falls back to WireGuard, or ends the attempt if the WireGuard
            // engine is missing.
            active = null; mode = "";
            if (tunnels.EnginePath is null) throw new InvalidOperationException(L.StealthFailedNoWg);
            Notice.Text = L.StealthFallback;
        }
        Status(L.BadgeConnecting, L.TunnelStarting, L.ConnectTo(choice.Title));
        active = profile; mode = WireGuardMode;
        await tunnels.Start(profile);
        Notice.Text = L.WgHandshakeNotice;
        if (verifyHandshake)
        {
            // Polls up to 15 times, one second apart. A handshake counts only if it is no older
            // than one second before the start, which rejects a stale handshake from an earlier
            // session. For example, with started = 1000, a handshake at 999 passes and one at 998
            // does not. A service that stops running ends the wait early, and both outcomes throw.
            var started = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            for (int i = 0; i < 15; i++)
            {
                var status = await tunnels.Status(profile.Id);
                if (status.Running && status.Handshake >= started - 1) return;
                if (!status.Running) break;
                await Task.Delay(1000);
            }
            throw new InvalidOperationException(L.AutoServerNoReply);
        }
        } catch (Exception failure) {
            // A cleanup failure here, with still-sensitive configuration in
            // play, takes precedence. Never discard it in favor of the
            // connection failure that preceded it.
            try { await Disconnect(); }
            catch (Exception cleanup) { throw new ServerFailover.CleanupFailure(new AggregateException(failure, cleanup)); }
            // After a successful cleanup the original connection error propagates unchanged.
            throw;
        }
    }

    /// <summary>
    /// Shared check: connecting fails only when neither engine can be used.
    /// </summary>
    internal static void RequireAvailableEngine(bool stealthReady, bool wireguardReady)
    {
        if (!stealthReady && !wireguardReady)
            throw new InvalidOperationException(L.InstallWgFirst);
    }

    private async Task Disconnect()
    {
        if (active is null) return;
        Status(L.BadgeConnecting, L.Disconnecting, L.PleaseWait);
        // The flag is cleared only after the stop succeeds. If the stop throws, active stays set
        // and RefreshStatus keeps reporting the cleanup failure on each tick.
        cleanupPending = true;
        if (mode == StealthMode) stealth.Stop(); else await tunnels.Stop(active.Id);
        active = null; mode = ""; cleanupPending = false;
        Notice.Text = L.DisconnectedNotice;
    }

    private async Task RefreshStatus()
    {
        // Skips the tick while another read, an action or a close is in progress.
        if (refreshing || busy || closing) return;
        refreshing = true;
        try
        {
            if (active is null) { UpdateSelection(); return; }
            if (cleanupPending) { ShowError(L.AutoServerCleanupFailed); return; }
            TunnelStatus shown;
            if (mode == StealthMode)
            {
                if (!stealth.Running)
                {
                    // The engine died behind the page's back. The WireGuard
                    // service was never involved; do not ask it.
                    stealth.Stop(); active = null; mode = "";
                    Dropped(L.StealthDropped); RenderServers(); UpdateSelection(); return;
                }
                // The stealth path checks that the engine process is alive before reading its
                // counters.
                var status = await stealth.Status();
                // Disconnect may have begun during the status read, which awaits
                // a subprocess. Writing UI now would repaint the off state as "waiting".
                if (active is null || mode != StealthMode) return;
                shown = new TunnelStatus(true, status.Received, status.Sent, status.Handshake);
            }
            else shown = await tunnels.Status(active.Id);
            // A disconnect may also have begun or ended during the service read. Its stopped
            // service is then no drop, and its cleared connection must not be read below.
            if (active is null || busy || closing) return;
            if (!shown.Running) { active = null; mode = ""; Dropped(L.TunnelServiceEnded); RenderServers(); UpdateSelection(); return; }
            // Counts as connected when a handshake happened within the last 180 seconds. For
            // example, at now = 10000 a handshake at 9900 is 100 seconds old and connected, while
            // one at 9800 is 200 seconds old and shown as waiting. Zero means no handshake yet.
            var connected = shown.Handshake > 0 && DateTimeOffset.UtcNow.ToUnixTimeSeconds() - shown.Handshake < 180;
            var title = ChoiceFor(active)!.Title;
            Status(connected ? L.BadgeConnected : L.BadgeWaiting, connected ? L.ReplyOk : L.ReplyWaiting, connected ? mode == StealthMode ? L.ConnectedStealth(title) : L.ConnectedWireguard(title) : L.ReplyWaitingDetail);
            ReceivedText.Text = Bytes(shown.Received); SentText.Text = Bytes(shown.Sent);
            HandshakeText.Text = shown.Handshake <= 0 ? L.WaitingShort : DateTimeOffset.FromUnixTimeSeconds(shown.Handshake).ToLocalTime().ToString("HH:mm:ss");
            UpdateSelection();
        }
        catch { Notice.Text = L.StatusReadFailed; }
        finally { refreshing = false; }
    }

    /// <summary>
    /// Uses binary thresholds with one decimal: 500 gives "500 B", 1536 gives "1.5 KB", and 1048576
    /// gives "1.0 MB".
    /// </summary>
    private static string Bytes(long bytes) => bytes < 1024 ? bytes + " B" : bytes < 1048576 ? $"{bytes / 1024.0:0.0} KB" : bytes < 1073741824 ? $"{bytes / 1048576.0:0.0} MB" : $"{bytes / 1073741824.0:0.0} GB";

    /// <summary>
    /// Each chosen file is handled separately, so one bad file shows its error without stopping the
    /// rest. Files over 131072 bytes are rejected before parsing. The selection moves to the last
    /// profile imported, and it is saved and repainted once at the end, only if something was
    /// imported.
    /// </summary>
    private void ImportProfile(object sender, RoutedEventArgs e)
    {
        if (busy) return;
        var dialog = new Microsoft.Win32.OpenFileDialog { Title = L.ImportDialogTitle, Filter = L.ImportFilterName + " (*.conf)|*.conf", Multiselect = true };
        if (dialog.ShowDialog(this) != true) return;
        int imported = 0;
        foreach (var file in dialog.FileNames)
        {
            try
            {
                if (new FileInfo(file).Length > 131072) throw new FormatException(L.ErrConfigSize);
                var profile = ConfigValidator.Parse(File.ReadAllText(file), Path.GetFileNameWithoutExtension(file), null);
                store.Save(profile); profiles.Add(profile); selectedKey = "profile:" + profile.Id; imported++;
            }
            catch (Exception exception) { ShowError(exception is FormatException ? exception.Message : L.ImportFailed); }
        }
        if (imported == 0) return;
        Select(selectedKey); Page(ConnectPageKey); Notice.Text = L.ImportSavedCount(imported, L.ImportedServers);
    }

    /// <summary>
    /// Builds a small modal dialog in code that inherits this window's background, font and
    /// language. The stored config is parsed again under the new name while keeping its id, server
    /// and stealth id. Then the list entry, and active if it is the same profile, are replaced.
    /// Blank names are ignored.
    /// </summary>
    private void RenameProfile(object sender, RoutedEventArgs e)
    {
        if (Selected()?.Profile is not { } profile || busy) return;
        var input = new System.Windows.Controls.TextBox { Text = profile.Name, Margin = new Thickness(0, 0, 0, 18), MaxLength = 64 };
        var ok = new Button { Content = L.Save, IsDefault = true, Background = new SolidColorBrush(Color.FromRgb(118, 86, 161)), Foreground = Brushes.White };
        var panel = new StackPanel { Margin = new Thickness(24) };
        panel.Children.Add(input); panel.Children.Add(ok);
        var dialog = new Window { Owner = this, Title = L.RenameTitle, Width = 360, Height = 190, ResizeMode = ResizeMode.NoResize, WindowStartupLocation = WindowStartupLocation.CenterOwner, Background = Background, FontFamily = FontFamily, Language = Language, Content = panel };
        ok.Click += (_, _) => dialog.DialogResult = true;
        if (dialog.ShowDialog() == true && !string.IsNullOrWhiteSpace(input.Text))
        {
            try { var renamed = ConfigValidator.Parse(profile.Config, input.Text, profile.Id, profile.Server, profile.StealthId); store.Save(renamed); profiles[profiles.IndexOf(profile)] = renamed; if (active?.Id == renamed.Id) active = renamed; RenderServers(); UpdateSelection(); }
            catch { ShowError(L.RenameFailed); }
        }
    }

    /// <summary>
    /// The profile's tunnel is stopped before the stored file is removed, whether or not it was
    /// active. busy is set by hand here instead of through Work. The finally block repaints and
    /// persists the selection even when the delete fails.
    /// </summary>
    private async void DeleteProfile(object sender, RoutedEventArgs e)
    {
        if (Selected()?.Profile is not { } profile || busy) return;
        if (MessageBox.Show(this, L.DeleteConfirmNamed(profile.Name), L.DeleteServer, MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        busy = true;
        try { await tunnels.Stop(profile.Id); if (active?.Id == profile.Id) active = null; store.Delete(profile); profiles.Remove(profile); selectedKey = Choices().FirstOrDefault()?.Key ?? ""; }
        catch (Exception exception) { ShowError(exception.Message); }
        finally { busy = false; Select(selectedKey); }
    }

    /// <summary>
    /// Runs the bundled installer through msiexec with DO_NOT_LAUNCH=1 when it is present;
    /// otherwise it opens the project's download page through the shell.
    /// </summary>
    private void InstallEngine(object sender, RoutedEventArgs e)
    {
        try
        {
            var installer = Path.Combine(AppContext.BaseDirectory, "engine", "wireguard-amd64-0.5.3.msi");
            if (File.Exists(installer)) Process.Start(new ProcessStartInfo("msiexec.exe") { Arguments = "/i \"" + installer + "\" DO_NOT_LAUNCH=1", UseShellExecute = true });
            else Process.Start(new ProcessStartInfo("https://www.wireguard.com/install/") { UseShellExecute = true });
        }
        catch { ShowError(L.InstallerFailed); }
    }

    /// <summary>
    /// Without the notices file, a short built-in license summary is shown instead.
    /// </summary>
    private void ShowLicenses(object sender, RoutedEventArgs e)
    {
        var file = Path.Combine(AppContext.BaseDirectory, "THIRD-PARTY-NOTICES.txt");
        if (File.Exists(file)) Process.Start(new ProcessStartInfo(file) { UseShellExecute = true });
        else MessageBox.Show(this, "WireGuard for Windows: MIT license\n.NET: MIT license\nhttps://www.wireguard.com/", L.Licenses);
    }

    /// <summary>
    /// The notice is always updated, and preview stops there. Outside preview a hidden window is
    /// shown first, so the modal has an owner the user can see.
    /// </summary>
    internal void ShowError(string message)
    {
        Notice.Text = message;
        if (preview) return;
        // A background tunnel drop must still get the user's attention rather
        // than only changing the hidden notice text.
        if (!IsVisible) Reveal();
        MessageBox.Show(this, message, "ValsaZo", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    /// <summary>
    /// Checks run in order. Explicit or app-wide closes pass straight through. With a tray icon
    /// present, the window hides instead. Without a tray, a busy window refuses to close, a
    /// connected one hands over to Quit, which confirms, disconnects and then closes, and a
    /// disconnected one simply closes.
    /// </summary>
    private void WindowClosing(object sender, System.ComponentModel.CancelEventArgs e)
    {
        if (SkipClosePrompt || closing || App.Ending) return;
        var tray = Host?.Tray;
        if (tray is not null)
        {
            // A lone × or Alt+F4 hides to tray, keeping any connection alive.
            e.Cancel = true; Hide();
            if (!toldTray) { toldTray = true; tray.Balloon(L.TrayRunningTitle, L.TrayRunningBody); }
            return;
        }
        if (busy) { e.Cancel = true; Notice.Text = L.FinishBeforeExit; return; }
        if (active is null) return;
        e.Cancel = true; Quit();
    }

    /// <summary>
    /// Auto entries carry neither Server nor Profile, server entries carry only Server, and profile
    /// entries carry only Profile and an empty Country.
    /// </summary>
    internal sealed record Choice(string Key, string Title, string Detail, string Country, CatalogServer? Server, Profile? Profile);
}
