/*
 * Runs the main window of a VPN client that offers four map regions, each with a free and a
 * premium gateway. Select is the single path for changing the chosen gateway: it redraws labels,
 * chips, map ring and halos and saves the choice. FindBestRouteAsync pings every live gateway of
 * one tier in parallel and auto-selects the lowest score. Connect_Click checks the license,
 * prepares device keys, takes a latency baseline, creates and waits on a control-plane session,
 * then brings up a WireGuard tunnel from the returned values. _busy, _routeScanning and _probing
 * stop overlapping work, and _connectedGatewayId decides whether the app counts as connected.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using QuateNo.Pw.Models;
using QuateNo.Pw.Services;

namespace QuateNo.Pw;

public partial class MainWindow : Window
{
    /// <summary>
    /// True only between a successful ConnectConfigAsync in Connect_Click and a disconnect. Control
    /// enabling, tray text and the close prompt all read this one flag.
    /// </summary>
    private bool IsConnected => _connectedGatewayId != null;

    // Control plane (session create / renew / disconnect) used by the connect button
    private readonly ControlPlaneService _controlPlane = new();
    /// <summary>
    /// Supplies the DeviceId sent with CreateSessionAsync and is also handed to LicenseService.
    /// </summary>
    private readonly DeviceIdentityService _deviceIdentity = new();
    /// <summary>
    /// Assigned in the constructor, not inline, because it needs _controlPlane and _deviceIdentity,
    /// and a field initializer cannot read other instance fields.
    /// </summary>
    private readonly LicenseService _license;
    /// <summary>
    /// Only LastGatewayId is read and written here: it is loaded once at startup and saved by every
    /// Select call.
    /// </summary>
    private readonly SettingsService _settings = new();
    private readonly WireGuardService _wg = new();
    private readonly NetworkProbeService _probe = new();
    /// <summary>
    /// DispatcherTimer ticks on the UI thread, so RunProbeAsync can update controls directly. Until
    /// a tunnel is up to the selected gateway, each tick only clears the metrics.
    /// </summary>
    private readonly DispatcherTimer _probeTimer = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// Runs only while a tunnel is up. Connect_Click starts it after a successful connect, and
    /// every disconnect or failure path stops it.
    /// </summary>
    private readonly DispatcherTimer _sessionRenewTimer = new() { Interval = TimeSpan.FromMinutes(3) };
    /// <summary>
    /// Keyed by region code with case-insensitive comparison, so a region holds one entry whatever
    /// the tier. Filled by Smart Route and read by Connect_Click as a baseline when it is less than
    /// 20 seconds old.
    /// </summary>
    private readonly Dictionary<string, ProbeResult> _routeProbeCache = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// MinValue makes the 20-second freshness test in Connect_Click fail until a scan has finished.
    /// </summary>
    private DateTime _lastRouteScanUtc = DateTime.MinValue;
    /// <summary>
    /// Stops RunProbeAsync from overlapping. An 8-ping probe with a 1000 ms timeout can outlast the
    /// 1-second tick.
    /// </summary>
    private bool _probing;
    /// <summary>
    /// While set, FindBestRouteAsync refuses a second scan, and SetBusy disables connect,
    /// auto-route, chips and map dots.
    /// </summary>
    private bool _routeScanning;
    /// <summary>
    /// Pre-connection probe for the selected gateway, used for the live-versus-baseline delta. It
    /// is null when the baseline got no reply.
    /// </summary>
    private ProbeResult? _baselineProbe;
    /// <summary>
    /// Moving average of packet loss. Null after ClearMetrics, so the next sample starts it fresh.
    /// </summary>
    private double? _smoothedLossPct;
    /// <summary>
    /// Oldest-first latency samples, at most LatencyHistoryCap of them, drawn by
    /// UpdateLatencySparkline.
    /// </summary>
    private readonly List<double> _latencyHistory = new();
    private const int LatencyHistoryCap = 30;
    /// <summary>
    /// Latency that fills the gauge arc and reaches the top of the sparkline. For example, 75 ms
    /// gives a half arc.
    /// </summary>
    private const double LatencySparkMaxMs = 150.0;
    /// <summary>
    /// Gauge ring size in device-independent units. With thickness 6 the ring radius is (56 − 6) /
    /// 2 = 25.
    /// </summary>
    private const double GaugeSize = 56;
    private const double GaugeThickness = 6;

    // Freemium gateways (primary routing pool)
    private readonly Gateway _canadaFree = new(
        Id: "ca-free", Country: "Canada", City: "Montréal", CountryCode: "CA",
        Host: "203.0.113.10", PublicKey: "uj5T4yZIAPvqEZ5lUruWxQSO8T0hN8314SUcNgc7USE=", Port: 51820,
        X: 355, Y: 146,
        ConfigFile: "ca-free", TunnelName: "canada-free", RegionCode: "ca",
        Tier: NetworkTier.Free, ThroughputMbps: 61, ConfigDownloads: 340, Online: true);

    /// <summary>
    /// Same host, key, port, map position and region code as the Canada free gateway. It differs
    /// only in Id, config file, tunnel name, tier and the two figures. _regionPairs links the two.
    /// </summary>
    private readonly Gateway _canadaPremium = new(
        Id: "ca-premium", Country: "Canada", City: "Montréal", CountryCode: "CA",
        Host: "203.0.113.10", PublicKey: "uj5T4yZIAPvqEZ5lUruWxQSO8T0hN8314SUcNgc7USE=", Port: 51820,
        X: 355, Y: 146,
        ConfigFile: "ca-premium", TunnelName: "canada-premium", RegionCode: "ca",
        Tier: NetworkTier.Premium, ThroughputMbps: 19, ConfigDownloads: 54, Online: true);

    /// <summary>
    /// The free gateways are the default selection pool: TrySelect always accepts them, and
    /// SelectRegionDefault falls back to them.
    /// </summary>
    private readonly Gateway _singaporeFree = new(
        Id: "sg-free", Country: "Singapore", City: "Singapore", CountryCode: "SG",
        Host: "203.0.113.20", PublicKey: "Ym3PW+SCFOVIa0SxhRKhBPRR9RXMRZcupj0g7+VzrjE=", Port: 51820,
        X: 946, Y: 323,
        ConfigFile: "sg-free", TunnelName: "singapore-free", RegionCode: "sg",
        Tier: NetworkTier.Free, ThroughputMbps: 57, ConfigDownloads: 288, Online: true);

    /// <summary>
    /// Premium gateways can be selected only while PremiumUnlocked holds. RefreshTierChipStates
    /// moves an idle premium selection back to its free twin when the license is lost.
    /// </summary>
    private readonly Gateway _singaporePremium = new(
        Id: "sg-premium", Country: "Singapore", City: "Singapore", CountryCode: "SG",
        Host: "203.0.113.20", PublicKey: "Ym3PW+SCFOVIa0SxhRKhBPRR9RXMRZcupj0g7+VzrjE=", Port: 51820,
        X: 946, Y: 323,
        ConfigFile: "sg-premium", TunnelName: "singapore-premium", RegionCode: "sg",
        Tier: NetworkTier.Premium, ThroughputMbps: 23, ConfigDownloads: 61, Online: true);

    private readonly Gateway _franceFree = new(
        Id: "fr-free", Country: "France", City: "Paris", CountryCode: "FR",
        Host: "203.0.113.30", PublicKey: "BjmHNQca+ZjZ7XwgCovR0IndvtB4wppaHY17d12NFlk=", Port: 51820,
        X: 608, Y: 133,
        ConfigFile: "fr-free", TunnelName: "france-free", RegionCode: "fr",
        Tier: NetworkTier.Free, ThroughputMbps: 66, ConfigDownloads: 410, Online: true);

    private readonly Gateway _francePremium = new(
        Id: "fr-premium", Country: "France", City: "Paris", CountryCode: "FR",
        Host: "203.0.113.30", PublicKey: "BjmHNQca+ZjZ7XwgCovR0IndvtB4wppaHY17d12NFlk=", Port: 51820,
        X: 608, Y: 133,
        ConfigFile: "fr-premium", TunnelName: "france-premium", RegionCode: "fr",
        Tier: NetworkTier.Premium, ThroughputMbps: 21, ConfigDownloads: 58, Online: true);

    /// <summary>
    /// Online is true, so Sydney is animated by StartHaloPulse, scanned by Smart Route and labelled
    /// ONLINE at startup.
    /// </summary>
    private readonly Gateway _sydneyFree = new(
        Id: "au-free", Country: "Australia", City: "Sydney", CountryCode: "AU",
        Host: "203.0.113.40", PublicKey: "s2s5cpxi2kKjVzKqWFObtCjR+JYP3JOwcx+oaowJJwE=", Port: 51820,
        X: 1104, Y: 463,
        ConfigFile: "au-free", TunnelName: "sydney-free", RegionCode: "au",
        Tier: NetworkTier.Free, ThroughputMbps: 0, ConfigDownloads: 0, Online: true);

    private readonly Gateway _sydneyPremium = new(
        Id: "au-premium", Country: "Australia", City: "Sydney", CountryCode: "AU",
        Host: "203.0.113.40", PublicKey: "s2s5cpxi2kKjVzKqWFObtCjR+JYP3JOwcx+oaowJJwE=", Port: 51820,
        X: 1104, Y: 463,
        ConfigFile: "au-premium", TunnelName: "sydney-premium", RegionCode: "au",
        Tier: NetworkTier.Premium, ThroughputMbps: 0, ConfigDownloads: 0, Online: true);

    /// <summary>
    /// These maps are assigned in the constructor before Select runs, so every handler sees them
    /// filled. The order of _gateways sets chip iteration order and breaks full ties in Smart
    /// Route.
    /// </summary>
    private List<Gateway> _gateways = null!;
    /// <summary>
    /// Region code to (free, premium). StartHaloPulse takes each halo's stagger index from this
    /// dictionary's enumeration order.
    /// </summary>
    private Dictionary<string, (Gateway free, Gateway premium)> _regionPairs = null!;
    /// <summary>
    /// Keyed by gateway Id. The other element maps below are keyed by region code, because each
    /// region has one dot, halo and status line.
    /// </summary>
    private Dictionary<string, Button> _tierChips = null!;
    private Dictionary<string, System.Windows.Shapes.Ellipse> _dots = null!;
    private Dictionary<string, System.Windows.Shapes.Ellipse> _halos = null!;
    private Dictionary<string, ScaleTransform> _haloScales = null!;
    private Dictionary<string, TextBlock> _statusTexts = null!;
    private Dictionary<string, System.Windows.Shapes.Ellipse> _statusDots = null!;

    /// <summary>
    /// Always a member of _gateways. Select is its only writer after construction.
    /// </summary>
    private Gateway _selected = null!;
    /// <summary>
    /// Holds a gateway Id, not a region code, so a premium tunnel and its free twin count as
    /// different connections.
    /// </summary>
    private string? _connectedGatewayId;
    /// <summary>
    /// The trimmed key that last validated. Connect_Click sends it as the access key for premium
    /// sessions. It is cleared when the license text is edited after authorization.
    /// </summary>
    private string? _authorizedLicenseKey;
    /// <summary>
    /// Session id and token are set together after CreateSessionAsync succeeds and cleared
    /// together. The renew timer and all disconnect paths need both.
    /// </summary>
    private string? _activeSessionId;
    private string? _activeSessionToken;
    /// <summary>
    /// Read only by LicenseBox_TextChanged, to decide whether an edit must revoke the unlock.
    /// </summary>
    private bool _authorized;
    private LicenseTier _licenseTier = LicenseTier.None;
    /// <summary>
    /// Set through SetBusy. While true, Select ignores calls, so the selection cannot change during
    /// connect or disconnect.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// The running halo storyboard, kept so StartHaloPulse can stop it before building the next
    /// one.
    /// </summary>
    private System.Windows.Media.Animation.Storyboard? _haloPulse;

    /// <summary>
    /// Windows Forms tray icon: hidden until the window is minimized, disposed in Window_Closed.
    /// </summary>
    private System.Windows.Forms.NotifyIcon? _trayIcon;
    private static readonly Color SignalOnColor = Color.FromRgb(0xB2, 0x3B, 0xFF);
    private static readonly Color SignalOffColor = Color.FromRgb(0x2A, 0x2E, 0x52);
    /// <summary>
    /// Only these four tiers unlock premium. LicenseTier.None and any other value keep premium
    /// chips locked.
    /// </summary>
    private bool PremiumUnlocked => _licenseTier is LicenseTier.AnonymousPremium or LicenseTier.Monthly or LicenseTier.Semiannual or LicenseTier.Annual;

    /// <summary>
    /// First throws if no Id matches. Callers pass either the connected Id or a saved Id already
    /// checked with Any.
    /// </summary>
    private Gateway GatewayById(string id) => _gateways.First(g => g.Id == id);

    public MainWindow()
    {
        // Must run before any handler, because license validation uses both the control-plane and
        // device-identity services.
        _license = new LicenseService(_controlPlane, _deviceIdentity);

        // Creates the XAML-named elements, so it must come before any line below that touches
        // cards, dots, chips or labels.
        InitializeComponent();

        // A centred origin makes the hover skew pivot around each card's middle. Card_MouseMove
        // and Card_MouseLeave do nothing unless RenderTransform is a SkewTransform, so these three
        // assignments enable the tilt.
        LeftCard.RenderTransformOrigin = new Point(0.5, 0.5);
        MapCard.RenderTransformOrigin = new Point(0.5, 0.5);
        RightCard.RenderTransformOrigin = new Point(0.5, 0.5);
        LeftCard.RenderTransform = new SkewTransform();
        MapCard.RenderTransform = new SkewTransform();
        RightCard.RenderTransform = new SkewTransform();

        // Created before the first UpdateTrayStatus call below, which returns early when the icon
        // is null.
        InitializeTrayIcon();

        // List order matters: chip loops follow it, and Smart Route's stable sort keeps it for
        // full ties.
        _gateways = new List<Gateway> { _canadaFree, _canadaPremium, _singaporeFree, _singaporePremium, _franceFree, _francePremium, _sydneyFree, _sydneyPremium };
        _regionPairs = new Dictionary<string, (Gateway, Gateway)>
        {
            ["ca"] = (_canadaFree, _canadaPremium),
            ["sg"] = (_singaporeFree, _singaporePremium),
            ["fr"] = (_franceFree, _francePremium),
            ["au"] = (_sydneyFree, _sydneyPremium)
        };
        // Every gateway Id needs an entry here, because Select and SetBusy index this map for all
        // of _gateways.
        _tierChips = new Dictionary<string, Button>
        {
            [_canadaFree.Id] = CanadaFreeChip, [_canadaPremium.Id] = CanadaPremiumChip,
            [_singaporeFree.Id] = SingaporeFreeChip, [_singaporePremium.Id] = SingaporePremiumChip,
            [_franceFree.Id] = FranceFreeChip, [_francePremium.Id] = FrancePremiumChip,
            [_sydneyFree.Id] = SydneyFreeChip, [_sydneyPremium.Id] = SydneyPremiumChip
        };
        // Every region code in _regionPairs must appear in each of these five maps, or the startup
        // loop and StartHaloPulse throw KeyNotFoundException.
        _dots = new Dictionary<string, System.Windows.Shapes.Ellipse> { ["ca"] = CanadaDot, ["sg"] = SingaporeDot, ["fr"] = FranceDot, ["au"] = SydneyDot };
        _halos = new Dictionary<string, System.Windows.Shapes.Ellipse> { ["ca"] = CanadaHalo, ["sg"] = SingaporeHalo, ["fr"] = FranceHalo, ["au"] = SydneyHalo };
        _haloScales = new Dictionary<string, ScaleTransform> { ["ca"] = CanadaHaloScale, ["sg"] = SingaporeHaloScale, ["fr"] = FranceHaloScale, ["au"] = SydneyHaloScale };
        _statusTexts = new Dictionary<string, TextBlock> { ["ca"] = CanadaStatusText, ["sg"] = SingaporeStatusText, ["fr"] = FranceStatusText, ["au"] = SydneyStatusText };
        _statusDots = new Dictionary<string, System.Windows.Shapes.Ellipse> { ["ca"] = CanadaStatusDot, ["sg"] = SingaporeStatusDot, ["fr"] = FranceStatusDot, ["au"] = SydneyStatusDot };

        // Builds each region's status line from the free gateway, for example "MONTRÉAL  ·
        // ONLINE". Smart Route later replaces it with a latency reading.
        foreach (var (regionCode, pair) in _regionPairs)
        {
            _statusTexts[regionCode].Text = pair.free.City.ToUpperInvariant() + "  ·  " + (pair.free.Online ? "ONLINE" : "COMING SOON");
            // Only offline regions get the dimmed fill and 0.55 opacity. Online regions keep their
            // XAML styling.
            if (!pair.free.Online)
            {
                var soon = new SolidColorBrush(Color.FromRgb(0x4C, 0x55, 0x80));
                _statusDots[regionCode].Fill = soon;
                _dots[regionCode].Fill = soon;
                _dots[regionCode].Opacity = 0.55;
            }
        }
        // Counts online regions through their free gateway. With all four online this reads "4
        // CORE NODES ONLINE".
        MapNodeHealth.Text = $"{_regionPairs.Values.Count(pair => pair.free.Online)} CORE NODES ONLINE";

        // Gives _selected a value before anything can read it. Select below replaces it with the
        // restored gateway.
        _selected = _canadaFree;
        LicenseBox.Text = string.Empty;
        _authorized = false;
        _authorizedLicenseKey = null;
        _licenseTier = LicenseTier.None;
        // Starts unauthorized, showing whatever status text LicenseService reports, in green.
        LicenseStatus.Text = _license.Status;
        LicenseStatus.Foreground = new SolidColorBrush(Color.FromRgb(0x3D, 0xDC, 0x84));
        AuthorizeButton.Content = "UNLOCK PREMIUM";

        // Restores the last gateway only if its saved Id is still known, otherwise Canada free. A
        // license is never authorized at startup, so a saved premium Id falls back to the same
        // region's free gateway: "fr-premium" becomes "fr-free".
        var saved = _settings.Load();
        var initial = saved.LastGatewayId is { } id && _gateways.Any(g => g.Id == id) ? GatewayById(id) : _canadaFree;
        if (initial.Tier == NetworkTier.Premium && !PremiumUnlocked) initial = _regionPairs[initial.RegionCode].free;
        Select(initial);
        // Locks the premium chips, since no license has been validated yet.
        RefreshTierChipStates();
        UpdateTrayStatus();

        // Every second. RunProbeAsync itself decides whether there is anything to measure.
        _probeTimer.Tick += async (_, _) => await RunProbeAsync();
        _probeTimer.Start();

        // Keep an active connect session alive through silent renewals while the tunnel is open.
        _sessionRenewTimer.Tick += async (_, _) =>
        {
            // A no-op when there is no session. A failed renewal only warns in the footer and
            // leaves the tunnel up.
            if (_activeSessionId == null || _activeSessionToken == null) return;
            if (!await _controlPlane.RenewSessionAsync(_activeSessionId, _activeSessionToken))
                FooterStatus.Text = "Could not renew the active network session. The tunnel may expire if the control plane remains unreachable.";
        };

        this.Loaded += async (_, _) =>
        {
            // Short delay after Loaded before the first Smart Route scan. FindBestRouteAsync
            // returns at once if the app is already busy, scanning or connected.
            await System.Threading.Tasks.Task.Delay(220);
            await FindBestRouteAsync(autoSelect: true);
        };
    }

    // ---------------------------------------------------------------- tray ----
    private void InitializeTrayIcon()
    {
        System.Drawing.Icon icon;
        try
        {
            // Loads the packaged icon. A missing resource or an icon that fails to decode falls
            // back to the default application icon.
            var stream = Application.GetResourceStream(new Uri("pack://application:,,,/Assets/icon.ico"));
            icon = stream != null ? new System.Drawing.Icon(stream.Stream) : System.Drawing.SystemIcons.Application;
        }
        catch
        {
            icon = System.Drawing.SystemIcons.Application;
        }

        var menu = new System.Windows.Forms.ContextMenuStrip();
        // Both this item and a double-click on the icon restore the window.
        menu.Items.Add("Open quateno.pw", null, (_, _) => RestoreFromTray());
        menu.Items.Add(new System.Windows.Forms.ToolStripSeparator());
        // Exit calls Close, so an open tunnel still triggers the disconnect prompt in
        // Window_Closing.
        menu.Items.Add("Exit", null, (_, _) => Close());

        _trayIcon = new System.Windows.Forms.NotifyIcon
        {
            Icon = icon,
            Text = "quateno.pw",
            Visible = false,
            ContextMenuStrip = menu
        };
        // Double-click restores the window the same way the menu item does.
        _trayIcon.DoubleClick += (_, _) => RestoreFromTray();
    }

    private void RestoreFromTray()
    {
        // Show comes first, because minimizing used Hide. The tray icon is then hidden so the
        // window is the only visible surface.
        Show();
        ShowInTaskbar = true;
        WindowState = WindowState.Normal;
        Activate();
        if (_trayIcon != null) _trayIcon.Visible = false;
    }

    /// Auto-minimize to tray: the window hides and the tray icon takes over.
    private void Window_StateChanged(object? sender, EventArgs e)
    {
        // Reacts only to Minimized. Hide and ShowInTaskbar = false leave the tray icon as the only
        // way back in.
        if (WindowState != WindowState.Minimized) return;
        Hide();
        ShowInTaskbar = false;
        if (_trayIcon != null)
        {
            _trayIcon.Visible = true;
            // 1500 ms balloon that names the connected country when a tunnel is up.
            _trayIcon.ShowBalloonTip(
                1500,
                "quateno.pw",
                IsConnected
                    ? $"Still connected to {GatewayById(_connectedGatewayId!).Country}. Running in the background."
                    : "Running in the background.",
                System.Windows.Forms.ToolTipIcon.None);
        }
    }

    private void Window_Closed(object? sender, EventArgs e)
    {
        // Disposing removes the notification-area icon as the window closes.
        _trayIcon?.Dispose();
        _trayIcon = null;
    }

    private void UpdateTrayStatus()
    {
        // Tooltip text follows the connection state. It is called after startup and at the end of
        // each connect or disconnect.
        if (_trayIcon == null) return;
        _trayIcon.Text = IsConnected
            ? $"quateno.pw — Connected ({GatewayById(_connectedGatewayId!).Country})"
            : "quateno.pw — Not connected";
    }

    // ---------------------------------------------------------- selection ----
    private void Select(Gateway gateway)
    {
        // Silently ignored while busy. Callers still run their own steps after it, such as
        // FocusMapOnGateway.
        if (_busy) return;
        _selected = gateway;

        var tier = gateway.Tier == NetworkTier.Premium ? "PREMIUM" : "FREE";
        SelectedName.Text = gateway.Country.ToUpperInvariant();
        SelectedCity.Text = gateway.City.ToUpperInvariant() + "  ·  " + tier;

        // Returning to the connected gateway probes at once instead of waiting for the next tick.
        // Any other choice clears the metrics and baseline, because they describe the connected
        // route.
        if (IsConnected && gateway.Id == _connectedGatewayId) _ = RunProbeAsync();
        else { ClearMetrics(); ResetRouteComparison(); }

        NodeStatus.Text = gateway.Online ? "AVAILABLE" : "COMING SOON";
        NodeStatus.Foreground = gateway.Online
            ? new SolidColorBrush(Color.FromRgb(0x3D, 0xDC, 0x84))
            : new SolidColorBrush(Color.FromRgb(0x8B, 0x93, 0xC7));
        MapSelection.Text = gateway.Country.ToUpperInvariant();
        FooterStatus.Text = IsConnected ? $"Connected to {GatewayById(_connectedGatewayId!).Country}." : $"Gateway selected: {gateway.Country} ({tier.ToLowerInvariant()})";

        // While a tunnel is up, the status always names the connected gateway, whichever gateway
        // is selected.
        SetConnectStatus(IsConnected ? $"Connected to {GatewayById(_connectedGatewayId!).Country}." : "Ready to connect.", IsConnected ? "ok" : "info");

        // Tier chips: active tier (the selected gateway's tier) highlighted for its own region.
        foreach (var g in _gateways)
        {
            // Exactly one chip, the one whose Id matches, gets the highlight colours. Every other
            // chip is reset, so no stale highlight survives.
            var active = g.Id == gateway.Id;
            _tierChips[g.Id].Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(active ? "#1B1440" : "#10132C"));
            _tierChips[g.Id].BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(active ? "#FF3CAC" : "#242850"));
        }

        // Centres the ring on the gateway's map coordinates. For Paris at (608, 133), a 40-wide
        // ring gets Left 588.
        Canvas.SetLeft(SelectionRing, gateway.X - SelectionRing.Width / 2);
        Canvas.SetTop(SelectionRing, gateway.Y - SelectionRing.Height / 2);
        // Rebuilt on each selection, so the selected region's halo gets stronger values, and
        // faster ones if its tunnel is connected.
        StartHaloPulse(gateway.RegionCode, connected: gateway.Id == _connectedGatewayId);

        RefreshConnectionDisplay();
        // Builds the mixed-case tier from the upper-case label: "FREE" becomes "Free" and
        // "PREMIUM" becomes "Premium".
        TunnelDetail.Text = gateway.Online
            ? (IsConnected ? $"Encrypted connection active via {(_connectedGatewayId == gateway.Id ? gateway.Country : GatewayById(_connectedGatewayId!).Country)}."
                           : $"{gateway.Country} {tier[0]}{tier.Substring(1).ToLowerInvariant()} node selected. Ready to initialize.")
            : $"{gateway.Country} node is coming soon - not live yet.";

        // Runs for every selection, including startup and Smart Route picks, so the next launch
        // restores the latest gateway.
        _settings.Save(new AppSettings { LastGatewayId = gateway.Id });
    }

    /// Each online node's halo breathes with its own staggered pacing; the selected node pulses
    /// stronger, and faster still while its tunnel is connected.
    private void StartHaloPulse(string regionCode, bool connected)
    {
        // Stops the old storyboard and zeroes every halo. Offline regions get no animation and
        // stay invisible.
        _haloPulse?.Stop();

        foreach (var halo in _halos.Values) halo.Opacity = 0;

        var storyboard = new System.Windows.Media.Animation.Storyboard();
        // Only regions whose free gateway is online are animated. Their position in this array
        // sets the stagger.
        var regionCodes = _regionPairs.Where(pair => pair.Value.free.Online)
            .Select(pair => pair.Key)
            .ToArray();

        for (var i = 0; i < regionCodes.Length; i++)
        {
            var code = regionCodes[i];
            var halo = _halos[code];
            var scale = _haloScales[code];
            var isSelected = code == regionCode;
            var connectedActive = isSelected && connected;

            // Opacity ranges: connected and selected 0.18–0.62, selected only 0.14–0.48, others
            // 0.09–0.36.
            var minOpacity = connectedActive ? 0.18 : isSelected ? 0.14 : 0.09;
            var maxOpacity = connectedActive ? 0.62 : isSelected ? 0.48 : 0.36;
            var minScale = 0.78;
            var maxScale = connectedActive ? 1.24 : isSelected ? 1.18 : 1.12;
            // The conditional binds looser than +, so a connected selection gets a flat 1.15 s.
            // Otherwise the period is 1.75 + i × 0.12 s, for example 1.99 s for i = 2.
            var period = TimeSpan.FromSeconds(connectedActive ? 1.15 : 1.75 + i * 0.12);
            // Start times are staggered by 280 ms: the fourth region (i = 3) begins at 840 ms.
            var begin = TimeSpan.FromMilliseconds(i * 280);
            var easing = new System.Windows.Media.Animation.SineEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseInOut };

            // AutoReverse makes each full breath last twice the period, and the shared SineEase
            // softens both turns.
            var opacityAnim = new System.Windows.Media.Animation.DoubleAnimation(minOpacity, maxOpacity, period)
            {
                AutoReverse = true,
                RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever,
                BeginTime = begin,
                EasingFunction = easing
            };
            System.Windows.Media.Animation.Storyboard.SetTarget(opacityAnim, halo);
            System.Windows.Media.Animation.Storyboard.SetTargetProperty(
                opacityAnim, new PropertyPath(System.Windows.UIElement.OpacityProperty));

            // ScaleX and ScaleY use identical values, so the halo grows evenly. SetTarget points
            // at the transform object itself, so no element names are needed.
            var scaleXAnim = new System.Windows.Media.Animation.DoubleAnimation(minScale, maxScale, period)
            {
                AutoReverse = true,
                RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever,
                BeginTime = begin,
                EasingFunction = easing
            };
            System.Windows.Media.Animation.Storyboard.SetTarget(scaleXAnim, scale);
            System.Windows.Media.Animation.Storyboard.SetTargetProperty(
                scaleXAnim, new PropertyPath(ScaleTransform.ScaleXProperty));

            var scaleYAnim = new System.Windows.Media.Animation.DoubleAnimation(minScale, maxScale, period)
            {
                AutoReverse = true,
                RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever,
                BeginTime = begin,
                EasingFunction = easing
            };
            System.Windows.Media.Animation.Storyboard.SetTarget(scaleYAnim, scale);
            System.Windows.Media.Animation.Storyboard.SetTargetProperty(
                scaleYAnim, new PropertyPath(ScaleTransform.ScaleYProperty));

            storyboard.Children.Add(opacityAnim);
            storyboard.Children.Add(scaleXAnim);
            storyboard.Children.Add(scaleYAnim);
        }

        _haloPulse = storyboard;
        // Only one halo storyboard runs at a time, because the next call stops this one first.
        storyboard.Begin();
    }

    /// <summary>
    /// A map dot click goes through SelectRegionDefault, which picks the tier itself.
    /// </summary>
    private void Canada_Click(object sender, RoutedEventArgs e) => SelectRegionDefault("ca");
    private void Singapore_Click(object sender, RoutedEventArgs e) => SelectRegionDefault("sg");
    private void France_Click(object sender, RoutedEventArgs e) => SelectRegionDefault("fr");
    private void Sydney_Click(object sender, RoutedEventArgs e) => SelectRegionDefault("au");

    private void SelectRegionDefault(string regionCode)
    {
        var (free, premium) = _regionPairs[regionCode];
        // Stays on premium only when premium is already selected in this same region and still
        // unlocked. With sg-premium selected, clicking Singapore keeps sg-premium, while clicking
        // France selects fr-free.
        var target = (_selected.RegionCode == regionCode && _selected.Tier == NetworkTier.Premium && PremiumUnlocked) ? premium : free;
        Select(target);
        FocusMapOnGateway(target);
    }

    private void CanadaFree_Click(object sender, RoutedEventArgs e) => TrySelect(_canadaFree);
    private void CanadaPremium_Click(object sender, RoutedEventArgs e) => TrySelect(_canadaPremium);
    private void SingaporeFree_Click(object sender, RoutedEventArgs e) => TrySelect(_singaporeFree);
    private void SingaporePremium_Click(object sender, RoutedEventArgs e) => TrySelect(_singaporePremium);
    private void FranceFree_Click(object sender, RoutedEventArgs e) => TrySelect(_franceFree);
    private void FrancePremium_Click(object sender, RoutedEventArgs e) => TrySelect(_francePremium);
    private void SydneyFree_Click(object sender, RoutedEventArgs e) => TrySelect(_sydneyFree);
    private void SydneyPremium_Click(object sender, RoutedEventArgs e) => TrySelect(_sydneyPremium);

    private void TrySelect(Gateway gateway)
    {
        // Selecting a Premium gateway requires an active Premium license.
        if (gateway.Tier == NetworkTier.Premium && !PremiumUnlocked)
        {
            // Only the footer changes. The current selection and the map focus are left as they
            // are.
            FooterStatus.Text = "Premium networks require an active Premium license.";
            return;
        }
        Select(gateway);
        FocusMapOnGateway(gateway);
    }

    /// Focus the map closer on the chosen gateway — zooms toward it and recentres it.
    /// Recalculated each time, so it follows whichever node you select.
    private void FocusMapOnGateway(Gateway gateway)
    {
        // Zoom factor and map size in the canvas's own units. They have to match the XAML map
        // layout for the centring to land.
        const double focusScale = 1.82;                       // zoom factor when focused on a node
        const double mapWidth = 1200, mapHeight = 560;        // design space of the map

        // ScaleTransform sits in the MapCanvas's local coordinate space, so chain our pivot math onto its own origin.
        var targetX = (mapWidth / 2.0) - gateway.X * focusScale;
        var targetY = (mapHeight / 2.0) - gateway.Y * focusScale;

        var easing = new System.Windows.Media.Animation.CubicEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseInOut };
        var duration = TimeSpan.FromMilliseconds(560);
        // Each animation starts from the current value and replaces the previous one, so quick
        // re-selections pan smoothly from wherever the map was.
        MapZoomScale.BeginAnimation(ScaleTransform.ScaleXProperty, new System.Windows.Media.Animation.DoubleAnimation(MapZoomScale.ScaleX, focusScale, duration) { EasingFunction = easing });
        MapZoomScale.BeginAnimation(ScaleTransform.ScaleYProperty, new System.Windows.Media.Animation.DoubleAnimation(MapZoomScale.ScaleY, focusScale, duration) { EasingFunction = easing });
        MapZoomTranslate.BeginAnimation(TranslateTransform.XProperty, new System.Windows.Media.Animation.DoubleAnimation(MapZoomTranslate.X, targetX, duration) { EasingFunction = easing });
        MapZoomTranslate.BeginAnimation(TranslateTransform.YProperty, new System.Windows.Media.Animation.DoubleAnimation(MapZoomTranslate.Y, targetY, duration) { EasingFunction = easing });
    }

    // ------------------------------------------------------ license ----------
    private void LicenseBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Edits before authorization change nothing. The first edit after it revokes the unlock,
        // the stored key and the tier.
        if (!_authorized) return;
        _authorized = false;
        _authorizedLicenseKey = null;
        _licenseTier = LicenseTier.None;
        LicenseStatus.Text = _license.Status;
        LicenseStatus.Foreground = new SolidColorBrush(Color.FromRgb(0x3D, 0xDC, 0x84));
        AuthorizeButton.Content = "UNLOCK PREMIUM";
        // Relocks the premium chips, and moves an idle premium selection back to its free twin.
        RefreshTierChipStates();
    }

    private async void Authorize_Click(object sender, RoutedEventArgs e)
    {
        // The same trimmed string that is validated is stored as the access key.
        var rawKey = LicenseBox.Text.Trim();
        // Disabled while the request runs, so only one validation can be in flight. finally
        // re-enables it whatever the outcome.
        AuthorizeButton.IsEnabled = false;
        AuthorizeButton.Content = "CHECKING…";
        LicenseStatus.Text = "CONTACTING LICENSE SERVER";
        LicenseStatus.Foreground = new SolidColorBrush(Color.FromRgb(0x8B, 0x93, 0xC7));

        try
        {
            // The tier and key are set only when the check is valid. An invalid check resets the
            // tier to None and the key to null.
            var check = await _license.ValidateAsync(rawKey);
            _authorized = check.Valid;
            _authorizedLicenseKey = check.Valid ? rawKey : null;
            _licenseTier = check.Valid ? check.Tier : LicenseTier.None;
            LicenseStatus.Text = check.Headline;
            LicenseStatus.Foreground = new SolidColorBrush(check.Valid ? Color.FromRgb(0x3D, 0xDC, 0x84) : Color.FromRgb(0xFF, 0x3C, 0xAC));
            FooterStatus.Text = check.Detail;
            AuthorizeButton.Content = check.Valid ? "PREMIUM UNLOCKED" : "UNLOCK PREMIUM";
            // Applies the new tier to the chips at once, and may move a premium selection to free.
            RefreshTierChipStates();
        }
        finally
        {
            AuthorizeButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Only premium chips are updated here. SetBusy manages enabling for all chips.
    /// </summary>
    private void RefreshTierChipStates()
    {
        foreach (var gateway in _gateways)
        {
            // Premium chips lock/unlock based on license; Free chips are always available.
            if (gateway.Tier == NetworkTier.Premium)
            {
                var locked = !PremiumUnlocked;
                var chip = _tierChips[gateway.Id];
                // A premium chip is clickable only when the app is idle, not scanning, not
                // connected and unlocked.
                chip.IsEnabled = !_busy && !_routeScanning && !IsConnected && !locked;
                chip.Content = locked ? "PREMIUM 🔒" : "PREMIUM";
            }
        }
        // Keeps the rule that while disconnected the selection is premium only when unlocked.
        if (!IsConnected && _selected.Tier == NetworkTier.Premium && !PremiumUnlocked)
            Select(_regionPairs[_selected.RegionCode].free);
    }

    // ------------------------------------------------------- connection ----
    private void SetConnectStatus(string text, string kind)
    {
        ConnectStatus.Text = text;
        // "ok" is green and "error" is pink. Any other kind, such as "info", is grey.
        ConnectStatus.Foreground = new SolidColorBrush(kind switch
        {
            "ok" => Color.FromRgb(0x3D, 0xDC, 0x84),
            "error" => Color.FromRgb(0xFF, 0x3C, 0xAC),
            _ => Color.FromRgb(0x8B, 0x93, 0xC7)
        });
    }

    /// <summary>
    /// Recomputes enabling from _busy, _routeScanning and IsConnected together. Smart Route calls
    /// it with busy = false just to apply the scan flag.
    /// </summary>
    private void SetBusy(bool busy, string connectingLabel)
    {
        _busy = busy;
        // Stays enabled while connected, so the tunnel can always be disconnected, but is disabled
        // during a scan.
        ConnectButton.IsEnabled = !busy && !_routeScanning;
        AutoRouteButton.IsEnabled = !busy && !_routeScanning && !IsConnected;
        foreach (var gateway in _gateways)
        {
            var locked = gateway.Tier == NetworkTier.Premium && !PremiumUnlocked;
            // Chips and map dots are also disabled while connected, so the selection is frozen
            // during a tunnel session.
            _tierChips[gateway.Id].IsEnabled = !busy && !_routeScanning && !IsConnected && !locked;
        }
        foreach (var dot in _dots.Values)
            dot.IsHitTestVisible = !busy && !_routeScanning && !IsConnected;
        ConnectSpinner.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
        TunnelDot.Visibility = busy ? Visibility.Collapsed : Visibility.Visible;
        // The label is applied only when entering busy. Leaving busy keeps whatever text the
        // caller last set.
        if (busy) ConnectButtonText.Text = connectingLabel;
    }

    // -------------------------------------------------------- probe / HUD ----
    private void ClearMetrics()
    {
        // Resets the loss average and the latency history, so a new connection does not blend with
        // old samples.
        _smoothedLossPct = null;
        _latencyHistory.Clear();
        LatencyHistoryLine.Points = new PointCollection();
        LatencyReading.Text = "—"; LossReading.Text = "—"; JitterReading.Text = "—";
        // Empty mini-gauges — no reading yet, so each ring stays dashed.
        SetGaugeArc(LatencyArc, GaugeSize, GaugeThickness, 0);
        SetGaugeArc(LossArc, GaugeSize, GaugeThickness, 0);
        SetGaugeArc(JitterArc, GaugeSize, GaugeThickness, 0);
    }

    private void ResetRouteComparison()
    {
        // Clears the baseline and its readouts, used when the selection moves away from the
        // connected route.
        _baselineProbe = null;
        BaselineReading.Text = "—";
        LiveRouteReading.Text = "—";
        RouteDeltaReading.Text = "—";
        RouteDeltaReading.Foreground = new SolidColorBrush(Color.FromRgb(0x8B, 0x93, 0xC7));
    }

    private void SetBaseline(ProbeResult result)
    {
        // Only a probe with replies is kept as a baseline. A full timeout shows "timeout" and
        // leaves the delta blank.
        _baselineProbe = result.AnyReply ? result : null;
        BaselineReading.Text = result.AnyReply ? $"{result.LatencyMs:F0} ms" : "timeout";
        LiveRouteReading.Text = "—"; RouteDeltaReading.Text = "—";
        RouteDeltaReading.Foreground = new SolidColorBrush(Color.FromRgb(0x8B, 0x93, 0xC7));
    }

    private void UpdateRouteComparison(ProbeResult live)
    {
        LiveRouteReading.Text = live.AnyReply ? $"{live.LatencyMs:F0} ms" : "timeout";
        var baseline = _baselineProbe;
        // A missing baseline or a timeout on either side leaves no delta to show.
        if (baseline == null || !baseline.AnyReply || !live.AnyReply)
        {
            RouteDeltaReading.Text = "—";
            RouteDeltaReading.Foreground = new SolidColorBrush(Color.FromRgb(0x8B, 0x93, 0xC7));
            return;
        }
        var delta = live.LatencyMs - baseline.LatencyMs;
        // Signed whole milliseconds: live 42 against baseline 55 shows "-13 ms". A delta of 0.4
        // rounds to zero and shows "0".
        RouteDeltaReading.Text = $"{delta:+0;-0;0} ms";
        // Faster by more than 1 ms is green, slower by more than 1 ms is pink, and anything
        // between is grey.
        RouteDeltaReading.Foreground = new SolidColorBrush(delta < -1 ? Color.FromRgb(0x3D, 0xDC, 0x84)
            : delta > 1 ? Color.FromRgb(0xFF, 0x3C, 0xAC) : Color.FromRgb(0x8B, 0x93, 0xC7));
    }

    private async System.Threading.Tasks.Task RunProbeAsync()
    {
        // Captures the selection so the result can be dropped if the user moves on before the
        // probe returns.
        var target = _selected;
        // Metrics only make sense once actually connected to this gateway.
        if (!IsConnected || target.Id != _connectedGatewayId || !target.Online || string.IsNullOrWhiteSpace(target.Host)) { ClearMetrics(); return; }
        // Placed after the connection guard, so disconnected ticks still clear metrics while a
        // probe is running.
        if (_probing) return;
        _probing = true;
        ProbeResult result;
        // 8 pings, 1000 ms timeout, 40 ms gap. finally clears the flag even if the probe throws.
        try { result = await _probe.ProbeAsync(target.Host, count: 8, timeoutMs: 1000, gapMs: 40); }
        finally { _probing = false; }
        // Select has already cleared the metrics for the new choice, so a late result is dropped.
        if (target.Id != _selected.Id) return; // selection changed while probing

        if (!result.AnyReply)
        {
            // Every ping timed out: loss is pinned at 100, so the next good sample blends down
            // from 100.
            _smoothedLossPct = 100;
            LatencyReading.Text = "timeout"; LossReading.Text = "100%"; JitterReading.Text = "—";
            SetGaugeArc(LatencyArc, GaugeSize, GaugeThickness, 0);
            SetGaugeArc(LossArc, GaugeSize, GaugeThickness, 1);
            SetGaugeArc(JitterArc, GaugeSize, GaugeThickness, 0);
            UpdateRouteComparison(result);
            return;
        }

        // Moving average weighting the old value 0.6 and the new 0.4: after 100%, a 0% sample
        // gives 60%. The first sample after a reset is used as is.
        _smoothedLossPct = (_smoothedLossPct ?? result.PacketLossPct) * 0.6 + result.PacketLossPct * 0.4;
        LatencyReading.Text = $"{result.LatencyMs:F0} ms";
        LossReading.Text = $"{_smoothedLossPct:F0}%";
        JitterReading.Text = $"{result.JitterMs:F1} ms";
        // The latency arc fills at 150 ms and the jitter arc at 40 ms, so 10 ms of jitter gives a
        // quarter arc.
        SetGaugeArc(LatencyArc, GaugeSize, GaugeThickness, result.LatencyMs / LatencySparkMaxMs);
        SetGaugeArc(LossArc, GaugeSize, GaugeThickness, _smoothedLossPct.Value / 100);
        SetGaugeArc(JitterArc, GaugeSize, GaugeThickness, result.JitterMs / 40);
        _latencyHistory.Add(result.LatencyMs);
        // Drops the oldest sample once a 31st arrives, keeping 30.
        if (_latencyHistory.Count > LatencyHistoryCap) _latencyHistory.RemoveAt(0);
        UpdateLatencySparkline();
        UpdateRouteComparison(result);
    }

    /// Redraws the LATENCY mini-card's line graph from the recent one-second probe samples:
    /// the full card width spans up to the last 30 samples, and each dot's height (lower = faster)
    /// is that sample's latency scaled against LatencySparkMaxMs.
    private void UpdateLatencySparkline()
    {
        // A single point draws no line, and the step width below would divide by zero.
        if (_latencyHistory.Count < 2)
        {
            LatencyHistoryLine.Points = new PointCollection();
            return;
        }

        var points = new PointCollection();
        var count = _latencyHistory.Count;
        for (var i = 0; i < count; i++)
        {
            // Spreads the samples over 96 units: 30 samples are 96 / 29 ≈ 3.31 apart, and 2
            // samples sit at 0 and 96.
            var x = i * (96.0 / (count - 1));
            var fraction = Math.Clamp(_latencyHistory[i] / LatencySparkMaxMs, 0.0, 1.0);
            // Inverted over a 15-unit height: 0 ms sits at the bottom (15), 150 ms or more at the
            // top (0), and 60 ms at 9.
            var y = 15 - fraction * 15;
            points.Add(new Point(x, y));
        }
        LatencyHistoryLine.Points = points;
    }

    /// Each mini-gauge starts empty (0) — a dashed ring, no arc — until a real reading arrives,
    /// then the arc "fills" to that metric's own maximum, so LATENCY, LOSS and JITTER all share
    /// the same convention: more arc = worse. Fraction is clamped 0..1 against the metric's max.
    private static void SetGaugeArc(System.Windows.Shapes.Path arc, double size, double thickness, double fraction)
    {
        fraction = Math.Clamp(fraction, 0, 1);
        // Fractions of 0.003 or less count as no reading and remove the arc.
        if (fraction <= 0.003)
        {
            arc.Data = null;
            return;
        }

        // Keep a visible tick even for very small non-zero readings (LOSS 1–3%, JITTER ~0.1 ms),
        // so presence/absence of the ring clearly signals "no reading yet" vs "some reading".
        var display = Math.Max(fraction, 0.035);
        arc.Data = BuildRingArc(size, thickness, display);
    }

    private static System.Windows.Media.Geometry BuildRingArc(double size, double thickness, double fraction)
    {
        // With size 56 and thickness 6 the radius is 25, centred on (28, 28), so the stroke sits
        // inside the box.
        var radius = (size - thickness) / 2;
        var center = new Point(size / 2, size / 2);
        // Capped at 0.9985 (about 359.46°), because an arc whose start and end points coincide
        // draws nothing.
        var sweepDegrees = Math.Min(fraction, 0.9985) * 360.0;

        // Start at the top (-90°) and sweep clockwise proportionally to the value.
        var endAngle = -90 + sweepDegrees;
        var start = PointOnCircle(center, radius, -90);
        var end = PointOnCircle(center, radius, endAngle);
        // Two endpoints fit two possible arcs. For a 270° sweep (fraction 0.75) the large-arc flag
        // picks the long one.
        var largeArc = sweepDegrees > 180;

        var figure = new System.Windows.Media.PathFigure { StartPoint = start, IsClosed = false };
        figure.Segments.Add(new System.Windows.Media.ArcSegment(
            end, new Size(radius, radius), 0, largeArc, System.Windows.Media.SweepDirection.Clockwise, true));

        var geometry = new System.Windows.Media.PathGeometry();
        geometry.Figures.Add(figure);
        return geometry;
    }

    private static Point PointOnCircle(Point center, double radius, double angleDegrees)
    {
        // WPF's y axis points down, so −90° is the top and growing angles go clockwise. Centre
        // (28, 28) with radius 25 at −90° gives (28, 3).
        var radians = angleDegrees * Math.PI / 180.0;
        return new Point(center.X + radius * Math.Cos(radians), center.Y + radius * Math.Sin(radians));
    }

    /// <summary>
    /// Lower is better. 40 ms, 4 ms jitter and 0% loss scores 46, while 30 ms, 2 ms jitter and 20%
    /// loss scores 113, so loss outweighs lower latency.
    /// </summary>
    private static double RouteScore(ProbeResult result) => result.LatencyMs + result.JitterMs * 1.5 + result.PacketLossPct * 4.0;

    private async void BestRoute_Click(object sender, RoutedEventArgs e) => await FindBestRouteAsync(autoSelect: true);

    private async System.Threading.Tasks.Task FindBestRouteAsync(bool autoSelect)
    {
        // Smart Route respects licensing: only score the Premium pool when the license permits it.
        if (_routeScanning || _busy || IsConnected) return;
        // Scans within one tier only: premium when premium is selected and unlocked, otherwise
        // free.
        var tier = _selected.Tier == NetworkTier.Premium && PremiumUnlocked ? NetworkTier.Premium : NetworkTier.Free;
        // Only online gateways with a host are probed. No candidates ends the scan before any
        // state changes.
        var candidates = _gateways.Where(g => g.Tier == tier && g.Online && !string.IsNullOrWhiteSpace(g.Host)).ToList();
        if (candidates.Count == 0) { BestRouteStatus.Text = "NO LIVE ROUTES"; return; }

        // The flag is set before SetBusy, so the SetBusy call disables connect, auto-route, chips
        // and dots for the whole scan.
        _routeScanning = true;
        AutoRouteButton.Content = "SCANNING…";
        BestRouteStatus.Text = $"TESTING {candidates.Count} ROUTES IN PARALLEL";
        SetBusy(false, "");
        try
        {
            // All candidates in parallel: 5 pings, 650 ms timeout, 30 ms gap each, with results
            // keyed by host.
            var results = await _probe.ProbeManyAsync(candidates.Select(g => g.Host), 5, 650, 30);
            // Stamped as soon as results arrive, before scoring, so Connect_Click measures cache
            // age from here.
            _lastRouteScanUtc = DateTime.UtcNow;

            var scored = new List<(Gateway gateway, ProbeResult result)>();
            foreach (var candidate in candidates)
            {
                // A host missing from the results is skipped, keeping its old status line and
                // cache entry.
                if (!results.TryGetValue(candidate.Host, out var result)) continue;
                _routeProbeCache[candidate.RegionCode] = result;
                // Replaces the region's status line with the result, for example "PARIS  ·  42 MS"
                // or "PARIS  ·  UNREACHABLE".
                _statusTexts[candidate.RegionCode].Text = result.AnyReply ? $"{candidate.City.ToUpperInvariant()}  ·  {result.LatencyMs:F0} MS" : $"{candidate.City.ToUpperInvariant()}  ·  UNREACHABLE";
                if (result.AnyReply) scored.Add((candidate, result));
            }
            if (scored.Count == 0) { BestRouteStatus.Text = "ROUTE CHECK FAILED"; FooterStatus.Text = "No gateway replied to the Smart Route probe."; return; }

            // Sorts by score, then raw latency. The sort is stable, so full ties keep _gateways
            // order.
            var best = scored.OrderBy(x => RouteScore(x.result)).ThenBy(x => x.result.LatencyMs).First();
            BestRouteStatus.Text = $"BEST  {best.gateway.Country.ToUpperInvariant()}  ·  {best.result.LatencyMs:F0} MS";
            // Selects only when asked and still idle. Either way the best route is shown.
            if (autoSelect && !IsConnected && !_busy)
            {
                Select(best.gateway);
                FooterStatus.Text = $"Smart Route selected {best.gateway.Country} · {best.result.LatencyMs:F0} ms · {best.result.JitterMs:F1} ms jitter.";
            }
        }
        catch
        {
            // Any exception from the scan ends up here. Partial status lines already written stay
            // as they are.
            BestRouteStatus.Text = "ROUTE CHECK UNAVAILABLE";
            FooterStatus.Text = "Smart Route could not complete the gateway scan.";
        }
        finally
        {
            // Clears the scan flag first, so SetBusy re-enables controls, and
            // RefreshTierChipStates then reapplies the license locks.
            _routeScanning = false;
            AutoRouteButton.Content = "RESCAN ROUTES";
            SetBusy(false, "");
            RefreshTierChipStates();
        }
    }

    /// Connection state under the globe: green "CONNECTED" + "WIREGUARD" while this node's tunnel is up, grey "—" otherwise.
    private void RefreshConnectionDisplay()
    {
        // Shows connected only when the selected gateway is the connected one. The Ids are
        // compared without regard to case.
        var connectedHere = _connectedGatewayId != null && string.Equals(_connectedGatewayId, _selected.Id, StringComparison.OrdinalIgnoreCase);
        ConnectionReading.Text = connectedHere ? "CONNECTED" : "DISCONNECTED";
        ConnectionReading.Foreground = new SolidColorBrush(connectedHere ? Color.FromRgb(0x3D, 0xDC, 0x84) : Color.FromRgb(0x91, 0x97, 0xBE));
        ProtocolReading.Text = connectedHere ? "WIREGUARD" : "—";
    }

    private void ActivateTunnelVisual(bool active)
    {
        // Five bars fade one after another: durations grow from 220 ms to 400 ms in 45 ms steps.
        var bars = new[] { SignalBar1, SignalBar2, SignalBar3, SignalBar4, SignalBar5 };
        // Engagement is sequential: bars light up one after another (signal rising into strength),
        // not all at once — so the bring-up reads as a signal acquiring lock, then idling.
        for (var i = 0; i < bars.Length; i++)
        {
            // Bars whose Fill is not a SolidColorBrush are skipped, because only a brush colour
            // can be animated here.
            if (bars[i].Fill is not SolidColorBrush brush) continue;
            // With only a To value, each animation starts from the bar's current colour, so a
            // reversal mid-fade has no jump.
            var animation = new System.Windows.Media.Animation.ColorAnimation(
                active ? SignalOnColor : SignalOffColor,
                TimeSpan.FromMilliseconds(220 + i * 45));
            brush.BeginAnimation(SolidColorBrush.ColorProperty, animation);
        }
    }

    /// Real connect engages the local WireGuard tunnel (see WireGuardService).
    /// Real connect provisions a dynamic temporary WireGuard peer and engages it locally.
    private async void Connect_Click(object sender, RoutedEventArgs e)
    {
        // Both entry guards test !IsConnected, so an open tunnel can always be disconnected, even
        // after the license is lost.
        if (!IsConnected && _selected.Tier == NetworkTier.Premium && !PremiumUnlocked) { SetConnectStatus("Premium networks require an active Premium license.", "error"); return; }
        // Block attempting an offline (coming soon) node — no tunnel to bring up yet.
        if (!IsConnected && !_selected.Online)
        {
            SetConnectStatus($"{_selected.Country} is not live yet - coming soon.", "info");
            TunnelDetail.Text = $"{_selected.Country} node is still being brought online.";
            return;
        }

        // Second click while connected = disconnect.
        if (IsConnected)
        {
            // Uses the connected gateway's tunnel name, not the selection's.
            var gw = GatewayById(_connectedGatewayId!);
            SetBusy(true, "DISCONNECTING…"); SetConnectStatus("Disconnecting…", "info");
            TunnelState.Text = "DISCONNECTING";
            // Local state is cleared even if DisconnectAsync fails. ok only chooses the wording
            // and colour of the final status.
            var (ok, detail) = await _wg.DisconnectAsync(gw.TunnelName);
            // The control-plane session is released after the tunnel is down, then the renew timer
            // stops.
            if (_activeSessionId != null && _activeSessionToken != null)
                await _controlPlane.DisconnectSessionAsync(_activeSessionId, _activeSessionToken);
            _sessionRenewTimer.Stop();
            _activeSessionId = null; _activeSessionToken = null;
            _connectedGatewayId = null;
            RefreshConnectionDisplay();
            ActivateTunnelVisual(false);
            StartHaloPulse(_selected.RegionCode, connected: false);
            ClearMetrics();
            ConnectButtonText.Text = "CONNECT"; TunnelState.Text = "OFFLINE"; TunnelDot.Fill = new SolidColorBrush(Color.FromRgb(0x4C, 0x55, 0x80));
            TunnelDetail.Text = $"{_selected.Country} node selected. Ready to connect.";
            SetConnectStatus(ok ? "Tunnel disconnected." : detail, ok ? "ok" : "error");
            UpdateTrayStatus();
            SetBusy(false, "");
            RefreshTierChipStates();
            return;
        }

        // Checked before any keys or sessions are created, so nothing needs undoing.
        if (!_wg.Installed)
        {
            SetConnectStatus("Install the quateno.pw connect engine first.", "error");
            TunnelDetail.Text = "Download the quateno.pw connect engine, then try again.";
            return;
        }

        // Premium also needs an authorized key to send as the access key, which PremiumUnlocked
        // alone does not ensure.
        if (_selected.Tier == NetworkTier.Premium && _authorizedLicenseKey == null)
        {
            SetConnectStatus("Enter and authorize an active Premium license before connecting to Premium.", "error");
            LicenseBox.Focus();
            return;
        }

        WireGuardService.DeviceKeyPair deviceKeys;
        // A failure is reported before SetBusy(true), so there is no busy state to undo.
        try { deviceKeys = await _wg.EnsureDeviceKeyPairAsync(); }
        catch (Exception ex)
        {
            SetConnectStatus("Could not prepare this device's WireGuard identity: " + ex.Message, "error");
            return;
        }

        // From here on, every exit path calls SetBusy(false).
        SetBusy(true, "CONNECTING…"); SetConnectStatus($"Measuring route baseline to {_selected.Country}…", "info");
        TunnelState.Text = "CONNECTING"; TunnelDot.Fill = new SolidColorBrush(Color.FromRgb(0x3E, 0x8E, 0xF7));
        // Reuse the Smart Route scan when fresh; avoid a second sequential probe on every click.
        ProbeResult baselineProbe;
        // Reuses a Smart Route reading less than 20 seconds old that had replies. At 12 s it is
        // reused, while at 25 s a 4-ping, 650 ms probe runs instead.
        if (_routeProbeCache.TryGetValue(_selected.RegionCode, out var cached) && cached.AnyReply && DateTime.UtcNow - _lastRouteScanUtc < TimeSpan.FromSeconds(20))
            baselineProbe = cached;
        else baselineProbe = await _probe.ProbeAsync(_selected.Host, count: 4, timeoutMs: 650, gapMs: 25);
        // Recorded before the tunnel is up, so later probes through the tunnel show the delta
        // against it.
        SetBaseline(baselineProbe);

        SetConnectStatus("Authorizing a temporary " + _selected.Country + " session…", "info");
        // Free sessions send an empty access key. Premium sends the validated key.
        var accessKey = _selected.Tier == NetworkTier.Premium ? (_authorizedLicenseKey ?? string.Empty) : string.Empty;
        var session = await _controlPlane.CreateSessionAsync(accessKey, _deviceIdentity.DeviceId, _selected, deviceKeys.PublicKey);
        // Any missing session field counts as failure. Nothing has been stored yet, so only the UI
        // is reset.
        if (!session.Ok || session.SessionId == null || session.SessionToken == null || session.Endpoint == null || session.ServerPublicKey == null || session.Address == null)
        {
            ConnectButtonText.Text = "CONNECT";
            TunnelState.Text = "OFFLINE";
            TunnelDot.Fill = new SolidColorBrush(Color.FromRgb(0xFF, 0x3C, 0xAC));
            SetConnectStatus(session.Message, "error");
            SetBusy(false, "");
            RefreshTierChipStates();
            return;
        }
        // Stored before the provisioning wait, so the timeout path and the renew timer can refer
        // to them.
        _activeSessionId = session.SessionId;
        _activeSessionToken = session.SessionToken;

        SetConnectStatus("Provisioning your private WireGuard peer…", "info");
        // Waits up to the server-given timeout. If it passes, the session is released and cleared
        // before returning.
        if (!await _controlPlane.WaitUntilReadyAsync(session.SessionId, session.SessionToken, session.ProvisioningTimeoutMs))
        {
            await _controlPlane.DisconnectSessionAsync(session.SessionId, session.SessionToken);
            _activeSessionId = null; _activeSessionToken = null;
            ConnectButtonText.Text = "CONNECT";
            TunnelState.Text = "OFFLINE";
            TunnelDot.Fill = new SolidColorBrush(Color.FromRgb(0xFF, 0x3C, 0xAC));
            SetConnectStatus("The node did not provision the temporary peer in time. Try again.", "error");
            SetBusy(false, "");
            RefreshTierChipStates();
            return;
        }

        // Built only from the device keys and the session's address, endpoint, server key and MTU.
        // The Gateway record supplies only the tunnel name below.
        var dynamicConfig = WireGuardService.BuildDynamicConfig(deviceKeys, session.Address, session.Endpoint, session.ServerPublicKey, session.Mtu);
        SetConnectStatus($"Establishing encrypted connection to {_selected.Country}…", "info");
        var (connected, _, connectDetail) = await _wg.ConnectConfigAsync(_selected.TunnelName, dynamicConfig);
        if (connected)
        {
            // The only place the connected Id is set. Renewal starts here.
            _connectedGatewayId = _selected.Id;
            _sessionRenewTimer.Start();
            RefreshConnectionDisplay();
            ActivateTunnelVisual(true);
            StartHaloPulse(_selected.RegionCode, connected: true);
            ConnectButtonText.Text = "DISCONNECT"; TunnelState.Text = "ONLINE"; TunnelDot.Fill = new SolidColorBrush(Color.FromRgb(0x3D, 0xDC, 0x84));
            TunnelDetail.Text = $"Encrypted tunnel active via {_selected.Country}.";
            SetConnectStatus($"Connected to {_selected.Country}.", "ok");
            // Fire-and-forget probe, so metrics show at once instead of up to a second later.
            _ = RunProbeAsync();
        }
        else
        {
            // The tunnel failed after the session was created, so the session is released to keep
            // nothing open on the control plane.
            if (_activeSessionId != null && _activeSessionToken != null)
                await _controlPlane.DisconnectSessionAsync(_activeSessionId, _activeSessionToken);
            _activeSessionId = null; _activeSessionToken = null;
            _sessionRenewTimer.Stop();
            ConnectButtonText.Text = "CONNECT"; TunnelState.Text = "OFFLINE"; TunnelDot.Fill = new SolidColorBrush(Color.FromRgb(0xFF, 0x3C, 0xAC));
            SetConnectStatus(connectDetail, "error");
        }
        // Both outcomes end here, updating the tray text, leaving busy state and reapplying chip
        // locks.
        UpdateTrayStatus();
        SetBusy(false, "");
        RefreshTierChipStates();
    }

    // ------------------------------------------- subtle card tilt on hover ----
    /// Tilt <= 3.5°, only while the pointer is on the card,
    /// ease back to flat on leave. No overshoot — a plain quadratic ease-out is enough.
    private const double TiltMaxDegrees = 3.5;

    /// <summary>
    /// The pointer at a card edge gives the full 3.5°: relX = 0.5 gives AngleX = 3.5, and the
    /// centre gives 0.
    /// </summary>
    private void Card_MouseMove(object sender, MouseEventArgs e)
    {
        if (sender is not FrameworkElement card) return;
        if (card.RenderTransform is not SkewTransform skew) return;
        if (card.ActualWidth <= 0 || card.ActualHeight <= 0) return;

        // Map the pointer to roughly -0.5..0.5 of the card, then to a soft tilt angle.
        var pos = e.GetPosition(card);
        var relX = (pos.X / card.ActualWidth) - 0.5;
        var relY = (pos.Y / card.ActualHeight) - 0.5;

        // The leave animation holds its zero angle until it is removed, which would hide the writes below.
        skew.BeginAnimation(SkewTransform.AngleXProperty, null);
        skew.BeginAnimation(SkewTransform.AngleYProperty, null);
        // AngleY is negated, so the pointer at the top edge (relY = −0.5) gives +3.5°.
        skew.AngleX = relX * TiltMaxDegrees * 2;
        skew.AngleY = -relY * TiltMaxDegrees * 2;
    }

    /// <summary>
    /// Eases both angles back to 0 over 280 ms, starting from the current angle.
    /// </summary>
    private void Card_MouseLeave(object sender, MouseEventArgs e)
    {
        if (sender is not FrameworkElement card) return;
        if (card.RenderTransform is not SkewTransform skew) return;

        var easing = new System.Windows.Media.Animation.QuadraticEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut };
        var duration = TimeSpan.FromMilliseconds(280);
        skew.BeginAnimation(SkewTransform.AngleXProperty,
            new System.Windows.Media.Animation.DoubleAnimation(0, duration) { EasingFunction = easing });
        skew.BeginAnimation(SkewTransform.AngleYProperty,
            new System.Windows.Media.Animation.DoubleAnimation(0, duration) { EasingFunction = easing });
    }

    private void Settings_Click(object sender, MouseButtonEventArgs e) => FooterStatus.Text = "Settings panel coming soon.";

    // ------------------------------------------------------- graceful exit ----
    private async void Window_Closing(object? sender, CancelEventArgs e)
    {
        // With no tunnel, or mid-operation, the close goes ahead and only the probe timer is
        // stopped.
        if (!IsConnected || _busy) { _probeTimer.Stop(); return; }

        // An engaged gateway session shouldn't vanish silently — tunnel tooling expects an explicit kill.
        var r = System.Windows.MessageBox.Show(
            "The encrypted tunnel is still active. Disconnect before closing quateno.pw?",
            "Tunnel active", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);

        // Cancel keeps the window open. No lets the close go ahead with the tunnel still up.
        if (r == MessageBoxResult.Cancel) { e.Cancel = true; return; }
        if (r == MessageBoxResult.Yes)
        {
            // Shutdown: tear down the connection, then close for real.
            e.Cancel = true;
            var tunnelName = GatewayById(_connectedGatewayId!).TunnelName;
            await _wg.DisconnectAsync(tunnelName);
            if (_activeSessionId != null && _activeSessionToken != null)
                await _controlPlane.DisconnectSessionAsync(_activeSessionId, _activeSessionToken);
            _sessionRenewTimer.Stop();
            _activeSessionId = null; _activeSessionToken = null;
            _connectedGatewayId = null;
            // The connected Id was cleared just above, so this second Close passes straight
            // through the first guard.
            Close();
        }
    }
}
