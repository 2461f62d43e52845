/*
 * Backs the main WPF window. It switches between three pages, shows one tile per enabled camera,
 * installs dependencies and walks through Cloudflare sign-in and tunnel setup, and starts or stops
 * the cloudflared and MediaMTX processes while showing their logs. Settings are loaded once in the
 * constructor into `_settings`, which the setup, scan and save commands all read or edit. Save
 * writes the config and mediamtx.yml, then rebuilds the tiles. Process events and progress reports
 * are passed through `Dispatch` before they set bound properties. Setup runs in `InitializeAsync`,
 * which the constructor starts without awaiting.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Text;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZentaZo.Models;
using ZentaZo.Services;

namespace ZentaZo.ViewModels;

public partial class MainViewModel : ObservableObject, IDisposable
{
    private readonly AppConfigService _configService;
    private readonly ProcessManagerService _processManager;
    private readonly MediaMtxConfigWriter _mediaMtxConfig;
    private readonly CameraDiscoveryService _discoveryService = new();
    private readonly DependencyInstallerService _dependencyInstaller = new();
    private readonly CloudflareTunnelSetupService _tunnelSetup = new();
    /// <summary>
    /// The single settings object read by every command. `LoadSettings` replaces it, and camera
    /// add, remove and scan edit its `Cameras` list in place.
    /// </summary>
    private AppSettings _settings = new();

    public AppSettings Settings
    {
        get => _settings;
        set => SetProperty(ref _settings, value);
    }

    // ── Navigation ───────────────────────────────────────────
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowCameras), nameof(ShowServices), nameof(ShowSettings))]
    private string _currentPage = "Cameras";

    /// <summary>
    /// `CurrentPage` notifies these three flags through `NotifyPropertyChangedFor`. Any page string
    /// other than these three makes all of them false.
    /// </summary>
    public bool ShowCameras => CurrentPage == "Cameras";
    public bool ShowServices => CurrentPage == "Services";
    public bool ShowSettings => CurrentPage == "Settings";

    [RelayCommand] private void NavCameras() => CurrentPage = "Cameras";
    [RelayCommand] private void NavServices() => CurrentPage = "Services";
    [RelayCommand] private void NavSettings() => CurrentPage = "Settings";

    // ── Camera tiles ─────────────────────────────────────────
    public ObservableCollection<CameraTileViewModel> Cameras { get; } = new();
    /// <summary>
    /// Mirrors `_settings.GridColumns`: copied in by `LoadSettings` and written back by
    /// `SaveSettings`.
    /// </summary>
    [ObservableProperty] private int _gridColumns = 2;

    /// <summary>
    /// `Cameras` changes do not notify this computed property, so `RebuildCameraViewModels` raises
    /// it by hand.
    /// </summary>
    public bool HasNoCameras => Cameras.Count == 0;

    [RelayCommand] private void ConnectAll() { foreach (var c in Cameras) c.ConnectCommand.Execute(null); }
    [RelayCommand] private void DisconnectAll() { foreach (var c in Cameras) c.DisconnectCommand.Execute(null); }

    // ── Setup (dependency download + Cloudflare login) ───────
    [ObservableProperty] private bool _dependenciesReady;
    [ObservableProperty] private string _dependencyStatusText = "Preparing camera streaming engine…";

    /// <summary>
    /// Both flags notify all three panel properties. For any pair of values exactly one panel is
    /// shown: login, then tunnel setup, then tunnel controls.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowCloudflareLogin), nameof(ShowTunnelSetup), nameof(ShowTunnelControls))]
    private bool _isCloudflareLoggedIn;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowCloudflareLogin), nameof(ShowTunnelSetup), nameof(ShowTunnelControls))]
    private bool _isTunnelConfigured;

    [ObservableProperty] private bool _isSetupBusy;
    [ObservableProperty] private string _setupStatusText = "";

    public bool ShowCloudflareLogin => !IsCloudflareLoggedIn;
    public bool ShowTunnelSetup => IsCloudflareLoggedIn && !IsTunnelConfigured;
    public bool ShowTunnelControls => IsCloudflareLoggedIn && IsTunnelConfigured;

    [RelayCommand]
    private async Task LoginToCloudflareAsync()
    {
        IsSetupBusy = true;
        SetupStatusText = "Waiting for you to finish signing in in your browser…";
        try
        {
            // Each progress line from the setup service is marshalled to the UI thread and
            // replaces the status text.
            var progress = new Progress<string>(line => Dispatch(() => SetupStatusText = line));
            var ok = await _tunnelSetup.LoginAsync(_settings.CloudflaredExePath, progress);
            // A false result keeps the login panel visible so the user can retry.
            IsCloudflareLoggedIn = ok;
            SetupStatusText = ok ? "✓  Signed in to Cloudflare." : "Sign-in didn't complete. Try again.";
        }
        catch (Exception ex) { SetupStatusText = "✗  " + ex.Message; }
        finally { IsSetupBusy = false; }
    }

    [RelayCommand]
    private async Task SetupTunnelAsync()
    {
        IsSetupBusy = true;
        try
        {
            var progress = new Progress<string>(line => Dispatch(() => SetupStatusText = line));
            // Steps must run in order: the tunnel id from step one feeds DNS routing, and the
            // config file ties the tunnel to the MediaMTX HTTP port. If any step throws,
            // `IsTunnelConfigured` keeps its old value.
            var tunnel = await _tunnelSetup.CreateOrReuseTunnelAsync(_settings.CloudflaredExePath, _settings.TunnelName, progress);
            await _tunnelSetup.RouteDnsAsync(_settings.CloudflaredExePath, tunnel.Id, _settings.TunnelHostname, progress);
            _tunnelSetup.WriteConfig(_settings.CloudflaredConfigPath, tunnel, _settings.TunnelHostname, _settings.MediaMtxHttpPort);
            IsTunnelConfigured = true;
            SetupStatusText = $"✓  Tunnel ready. Your cameras will be public at https://{_settings.TunnelHostname}";
        }
        catch (Exception ex) { SetupStatusText = "✗  " + ex.Message; }
        finally { IsSetupBusy = false; }
    }

    // ── Services page ────────────────────────────────────────
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CloudflaredStatusText), nameof(CloudflaredStatusColor), nameof(CloudflaredRunning), nameof(CloudflaredStopped))]
    private ServiceState _cloudflaredState = ServiceState.Stopped;

    public bool CloudflaredRunning => CloudflaredState == ServiceState.Running;
    /// <summary>
    /// `Error` counts as stopped so Start stays usable after a failure. `Starting` makes both flags
    /// false.
    /// </summary>
    public bool CloudflaredStopped => CloudflaredState == ServiceState.Stopped || CloudflaredState == ServiceState.Error;
    public string CloudflaredStatusText => StateToText(CloudflaredState);
    public string CloudflaredStatusColor => StateToColor(CloudflaredState);
    /// <summary>
    /// Rebuilt from the current hostname on every read.
    /// </summary>
    public string TunnelPublicUrl => $"https://{_settings.TunnelHostname}";

    [ObservableProperty] private string _cloudflaredLogText = "";
    /// <summary>
    /// Holds the whole cloudflared log. `AppendLog` copies its text into `CloudflaredLogText` after
    /// each line.
    /// </summary>
    private readonly StringBuilder _cloudflaredLog = new();

    /// <summary>
    /// The task returned by `StartCloudflaredAsync` is not awaited here. State changes arrive
    /// through the `CloudflaredStatusChanged` handler wired in the constructor.
    /// </summary>
    [RelayCommand] private void StartCloudflared() => _processManager.StartCloudflaredAsync(_settings);
    [RelayCommand] private void StopCloudflared() => _processManager.StopCloudflared();

    [ObservableProperty, NotifyPropertyChangedFor(nameof(MediaMtxStatusText), nameof(MediaMtxStatusColor), nameof(MediaMtxRunning), nameof(MediaMtxStopped))]
    private ServiceState _mediaMtxState = ServiceState.Stopped;

    public bool MediaMtxRunning => MediaMtxState == ServiceState.Running;
    public bool MediaMtxStopped => MediaMtxState == ServiceState.Stopped || MediaMtxState == ServiceState.Error;
    public string MediaMtxStatusText => StateToText(MediaMtxState);
    public string MediaMtxStatusColor => StateToColor(MediaMtxState);

    [ObservableProperty] private string _mediaMtxLogText = "";
    private readonly StringBuilder _mediaMtxLog = new();

    [RelayCommand] private void StartMediaMtx() => _processManager.StartMediaMtxAsync(_settings);
    [RelayCommand] private void StopMediaMtx() => _processManager.StopMediaMtx();

    // ── Settings + scanner ───────────────────────────────────
    [ObservableProperty] private string _settingsStatus = "";
    /// <summary>
    /// Each change re-queries `CanScan`, so the scan button is disabled while a scan runs.
    /// </summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(ScanNetworkCommand))] private bool _isScanning;
    [ObservableProperty] private string _scanStatus = "";

    [RelayCommand]
    private void SaveSettings()
    {
        try
        {
            _settings.GridColumns = GridColumns;
            _configService.Save(_settings);
            _mediaMtxConfig.WriteMediaMtxConfig(_settings);
            // Tiles are rebuilt right away, but MediaMTX only picks up the rewritten yml after a
            // restart.
            RebuildCameraViewModels();
            SettingsStatus = $"✓  Saved — mediamtx.yml updated at {DateTime.Now:HH:mm:ss}. Restart MediaMTX to apply.";
        }
        catch (Exception ex) { SettingsStatus = "✗  Error: " + ex.Message; }
    }

    [RelayCommand]
    private void AddCamera()
    {
        // Numbering follows the current count, not existing names. With three entries the new one
        // is cam4, "Camera 4", 192.168.100.104.
        int n = _settings.Cameras.Count + 1;
        _settings.Cameras.Add(new CameraEntry
        {
            Name = $"cam{n}",
            DisplayName = $"Camera {n}",
            IpAddress = $"192.168.100.{100 + n}"
        });
    }

    [RelayCommand]
    private void RemoveCamera(CameraEntry cam)
    {
        // A null parameter is ignored.
        if (cam != null) _settings.Cameras.Remove(cam);
    }

    [RelayCommand(CanExecute = nameof(CanScan))]
    private async Task ScanNetworkAsync()
    {
        IsScanning = true;
        ScanStatus = "Scanning…";
        var progress = new Progress<string>(msg => Dispatch(() => ScanStatus = msg));
        try
        {
            // Waits up to 4 seconds and also probes ONVIF. Progress text goes to `ScanStatus`
            // through the dispatcher.
            var found = await _discoveryService.DiscoverAsync(timeout: TimeSpan.FromSeconds(4), probeOnvif: true, progress: progress);

            // Add anything new to _settings.Cameras, skip entries whose IP is already known.
            var existingIps = new HashSet<string>(_settings.Cameras.Select(c => c.IpAddress), StringComparer.OrdinalIgnoreCase);
            int added = 0;
            foreach (var cam in found)
            {
                if (existingIps.Contains(cam.IpAddress)) continue;
                // Same count-based numbering as `AddCamera`, so each added camera bumps `n` for
                // the next.
                int n = _settings.Cameras.Count + 1;
                _settings.Cameras.Add(new CameraEntry
                {
                    Name = $"cam{n}",
                    DisplayName = string.IsNullOrWhiteSpace(cam.SuggestedLabel) ? $"Camera {n}" : cam.SuggestedLabel,
                    IpAddress = cam.IpAddress,
                    RtspPort = cam.RtspPort
                });
                // Recording the IP also skips duplicates within the same scan result. The set
                // compares case-insensitively.
                existingIps.Add(cam.IpAddress);
                added++;
            }

            // Three outcomes: some added, found but all already known, or nothing found at all.
            ScanStatus = added > 0
                ? $"✓  Added {added} new camera(s). Review the rows, then Save & Apply."
                : found.Count > 0 ? "All discovered cameras are already in the list." : "No cameras found. Check they're powered on and on this network.";
        }
        catch (Exception ex) { ScanStatus = "✗  Scan failed: " + ex.Message; }
        finally { IsScanning = false; }
    }

    private bool CanScan() => !IsScanning;

    // ── Init ─────────────────────────────────────────────────

    public MainViewModel(AppConfigService configService, ProcessManagerService processManager, MediaMtxConfigWriter mediaMtxConfig)
    {
        _configService = configService;
        _processManager = processManager;
        _mediaMtxConfig = mediaMtxConfig;

        // Handlers are attached before anything starts. Each one marshals to the UI thread before
        // setting state or log text.
        _processManager.CloudflaredStatusChanged += (_, e) => Dispatch(() => CloudflaredState = e.State);
        _processManager.CloudflaredOutput += (_, line) => Dispatch(() => AppendLog(_cloudflaredLog, line, v => CloudflaredLogText = v));
        _processManager.MediaMtxStatusChanged += (_, e) => Dispatch(() => MediaMtxState = e.State);
        _processManager.MediaMtxOutput += (_, line) => Dispatch(() => AppendLog(_mediaMtxLog, line, v => MediaMtxLogText = v));

        // Must run before `InitializeAsync`, which reads executable and config paths from
        // `_settings`.
        LoadSettings();
        // Not awaited, so the constructor returns before dependencies are ready.
        // `DependenciesReady` stays false until the install completes.
        _ = InitializeAsync();
    }

    private async Task InitializeAsync()
    {
        var progress = new Progress<string>(line => Dispatch(() => DependencyStatusText = line));
        await _dependencyInstaller.EnsureAllAsync(_settings.CloudflaredExePath, _settings.MediaMtxExePath, progress);
        // Reached only if `EnsureAllAsync` completes without throwing. Otherwise the status keeps
        // the last progress line and the flags keep their defaults.
        DependenciesReady = true;
        DependencyStatusText = "✓  Ready.";
        // Sign-in comes from the setup service. The tunnel counts as configured merely because the
        // cloudflared config file exists.
        IsCloudflareLoggedIn = _tunnelSetup.IsLoggedIn;
        IsTunnelConfigured = File.Exists(_settings.CloudflaredConfigPath);
    }

    private void LoadSettings()
    {
        _settings = _configService.Load();
        GridColumns = _settings.GridColumns;
        RebuildCameraViewModels();
    }

    private void RebuildCameraViewModels()
    {
        // Old tiles are disposed before the clear drops them. Only enabled entries get a tile,
        // each given the MediaMTX HTTP port.
        foreach (var c in Cameras) c.Dispose();
        Cameras.Clear();
        foreach (var cam in _settings.Cameras.Where(c => c.IsEnabled))
            Cameras.Add(new CameraTileViewModel(cam, _settings.MediaMtxHttpPort));
        OnPropertyChanged(nameof(HasNoCameras));
    }

    // ── Helpers ──────────────────────────────────────────────
    private static void AppendLog(StringBuilder sb, string line, Action<string> setter)
    {
        sb.AppendLine($"[{DateTime.Now:HH:mm:ss}] {line}");
        // Keep the log bounded so the UI stays snappy
        if (sb.Length > 40_000)
        {
            var text = sb.ToString();
            sb.Clear();
            int cut = text.IndexOf('\n', text.Length - 30_000);
            if (cut > 0)
                sb.Append(text.Substring(cut));
        }
        setter(sb.ToString());
    }

    private static void Dispatch(Action action)
    {
        // `Invoke` blocks until the action runs on the UI thread. When `Application.Current` is
        // null the action is skipped.
        System.Windows.Application.Current?.Dispatcher.Invoke(action);
    }

    /// <summary>
    /// `Stopped` and any value not listed both show as "Stopped".
    /// </summary>
    private static string StateToText(ServiceState s) => s switch
    {
        ServiceState.Starting => "Starting…",
        ServiceState.Running => "Running",
        ServiceState.Error => "Error",
        _ => "Stopped"
    };

    /// <summary>
    /// Hex color strings for bindings: green for running, amber for starting, red for error, grey
    /// otherwise.
    /// </summary>
    private static string StateToColor(ServiceState s) => s switch
    {
        ServiceState.Running => "#30D9A8",
        ServiceState.Starting => "#FFB454",
        ServiceState.Error => "#FF5C7A",
        _ => "#6B7280"
    };

    /// <summary>
    /// Disposes every tile and also the process manager, even though the process manager was passed
    /// in through the constructor.
    /// </summary>
    public void Dispose()
    {
        foreach (var cam in Cameras) cam.Dispose();
        _processManager.Dispose();
        GC.SuppressFinalize(this);
    }
}
