using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Options;
using Serilog;
using WelvoRa.Shared.Configuration;
using WelvoRa.Shared.Detection;
using WelvoRa.Shared.Enums;
using WelvoRa.Shared.Models;
using WelvoRa.Shared.Pipes;
using WelvoRa.Shared.Services;
using WelvoRa.UI.History;
using WelvoRa.UI.Services;
using WelvoRa.UI.Detection;
using WelvoRa.UI.Views;

namespace WelvoRa.UI.ViewModels;

public sealed partial class CatalogViewModel : ObservableObject
{
    private readonly PackageCatalogService _catalogService;
    private readonly IPipeClient _pipeClient;
    private readonly TrayIconService _trayIconService;
    private readonly IInstallHistoryStore _historyStore;
    private readonly IUserConfigStateStore _userConfigStore;
    private readonly IUserScriptExecutor _userScriptExecutor;
    private readonly UiDetectionRunner _detectionRunner;
    private readonly WingetProbe _wingetProbe;
    private readonly KioskOptions _options;
    private readonly ILogger _logger;
    private readonly string _currentUserSid;
    /// <summary>
    /// Cards are cached by package id, ignoring case, and reused every time the filter is
    /// reapplied. History, user-config and detection state set on a card therefore survives a
    /// search rebuilding the category list.
    /// </summary>
    private readonly Dictionary<string, PackageCardViewModel> _cardsById = new(StringComparer.OrdinalIgnoreCase);
    // Last detection result per scope (machine/user) per package. Merged on every
    // ApplyResultsToCards call so a machine-only or user-only batch updates its
    // half without wiping the other.
    private readonly Dictionary<(string, DetectionScope), DetectionResult> _detectionByScope = new();
    private IReadOnlyList<SoftwarePackage> _allPackages = [];

    public ObservableCollection<CategoryGroup> Categories { get; } = [];

    [ObservableProperty]
    private bool _isLoading;

    [ObservableProperty]
    private string? _errorMessage;

    [ObservableProperty]
    private string _statusMessage = "Ready";

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(InstallCommand))]
    private bool _isInstalling;

    [ObservableProperty]
    private string? _installingPackageId;

    [ObservableProperty]
    private string _searchText = string.Empty;

    private PackageCardViewModel? _activeCard;
    private string? _installingPackageName;

    public CatalogViewModel(
        PackageCatalogService catalogService,
        IPipeClient pipeClient,
        TrayIconService trayIconService,
        IInstallHistoryStore historyStore,
        IUserConfigStateStore userConfigStore,
        IUserScriptExecutor userScriptExecutor,
        UiDetectionRunner detectionRunner,
        WingetProbe wingetProbe,
        IOptions<KioskOptions> options,
        ILogger logger)
    {
        _catalogService = catalogService;
        _pipeClient = pipeClient;
        _trayIconService = trayIconService;
        _historyStore = historyStore;
        _userConfigStore = userConfigStore;
        _userScriptExecutor = userScriptExecutor;
        _detectionRunner = detectionRunner;
        _wingetProbe = wingetProbe;
        _options = options.Value;
        _logger = logger.ForContext<CatalogViewModel>();
        // Falls back to the account name when the token carries no SID, so per-user config state
        // still has a key to load and save under.
        _currentUserSid = WindowsIdentity.GetCurrent().User?.Value ?? Environment.UserName;

        // These pipe events can fire off the UI thread, so each handler marshals onto the
        // dispatcher before it touches bound state.
        _pipeClient.OnStatusUpdate += HandleStatusUpdate;
        _pipeClient.OnConfirmRequest += HandleConfirmRequestAsync;
        _pipeClient.OnDetectionResults += HandleDetectionResults;
    }

    partial void OnSearchTextChanged(string value)
    {
        ApplyFilter(value);
    }

    private void ApplyFilter(string filter)
    {
        var packages = _allPackages;
        // Until a catalog has loaded, a filter change does nothing and leaves the current
        // categories as they are.
        if (packages.Count == 0)
            return;

        IReadOnlyList<SoftwarePackage> filtered;
        if (!string.IsNullOrWhiteSpace(filter))
        {
            filtered = packages
                .Where(p => p.Title.Contains(filter, StringComparison.OrdinalIgnoreCase)
                         || p.Identity.Publisher.Contains(filter, StringComparison.OrdinalIgnoreCase)
                         || p.Identity.Product.Contains(filter, StringComparison.OrdinalIgnoreCase)
                         || p.Identity.Version.Contains(filter, StringComparison.OrdinalIgnoreCase)
                         || (p.Description?.Contains(filter, StringComparison.OrdinalIgnoreCase) ?? false)
                         || p.Category.Contains(filter, StringComparison.OrdinalIgnoreCase))
                .ToList();
        }
        else
        {
            filtered = packages;
        }

        // The groups are rebuilt from scratch on each filter change. Only the cards are reused,
        // through GetOrCreateCard.
        Categories.Clear();
        foreach (var group in filtered
            .GroupBy(p => p.Category)
            .OrderBy(g => g.Key))
        {
            Categories.Add(new CategoryGroup(
                group.Key,
                new ObservableCollection<PackageCardViewModel>(
                    group.OrderBy(p => p.Title).Select(GetOrCreateCard))));
        }
    }

    private PackageCardViewModel GetOrCreateCard(SoftwarePackage package)
    {
        // When two packages share an id (ignoring case), the first card created is returned for
        // both.
        if (_cardsById.TryGetValue(package.Id, out var existing))
            return existing;
        var card = new PackageCardViewModel(package);
        _cardsById[package.Id] = card;
        return card;
    }

    [RelayCommand]
    private async Task LoadCatalogAsync()
    {
        IsLoading = true;
        ErrorMessage = null;

        try
        {
            var catalog = await _catalogService.GetCatalogAsync(CancellationToken.None).ConfigureAwait(false);
            _allPackages = catalog.Packages;

            var latest = await _historyStore.GetLatestByPackageAsync(CancellationToken.None).ConfigureAwait(false);
            var userStates = await _userConfigStore.GetForUserAsync(_currentUserSid, CancellationToken.None).ConfigureAwait(false);

            // The awaits above use ConfigureAwait(false), so bound properties and the
            // ObservableCollection have to be touched through the dispatcher.
            Application.Current?.Dispatcher.Invoke(() =>
            {
                // This has to run before the two loops below. They only reach cards that already
                // exist in _cardsById.
                ApplyFilter(SearchText);
                foreach (var (packageId, entry) in latest)
                {
                    if (_cardsById.TryGetValue(packageId, out var card))
                        card.LastAttempt = entry;
                }
                foreach (var (packageId, state) in userStates)
                {
                    if (_cardsById.TryGetValue(packageId, out var card))
                        card.UserConfig = state;
                }
            });

            // Detection starts only after the cards exist, so ApplyResultsToCards has cards to
            // attach results to.
            _ = Task.Run(() => StartDetectionAsync(CancellationToken.None));
        }
        catch (Exception ex)
        {
            Application.Current?.Dispatcher.Invoke(() =>
            {
                // Arms are matched top to bottom. A 404 gets its own message before the catch-all
                // for 5xx codes, and a TaskCanceledException from an HttpClient timeout maps to
                // the timeout text.
                ErrorMessage = ex switch
                {
                    HttpRequestException { StatusCode: HttpStatusCode.NotFound } =>
                        "Software catalog not found. Contact your IT administrator.",

                    HttpRequestException { StatusCode: >= HttpStatusCode.InternalServerError } =>
                        "Server error. Please try again later.",

                    TaskCanceledException =>
                        "Request timed out. Check your network connection.",

                    _ => "Could not load software catalog. Check your network connection."
                };
            });
        }
        finally
        {
            // Runs whether the load succeeded or failed, so the loading indicator always clears.
            Application.Current?.Dispatcher.Invoke(() =>
            {
                IsLoading = false;
            });
        }
    }

    [RelayCommand]
    private async Task RetryAsync()
    {
        await LoadCatalogAsync().ConfigureAwait(false);
    }

    [RelayCommand]
    private void ShowLog(PackageCardViewModel? card)
    {
        var view = card?.ToLogView();
        if (view is null) return;

        try
        {
            // Anchor the log window to the main window when it is showing, so it
            // appears centered on the app.
            var owner = Application.Current?.Windows.OfType<MainWindow>().FirstOrDefault();
            var window = new Views.LogViewerWindow(view) { Owner = owner };
            window.ShowDialog();
        }
        catch (Exception ex)
        {
            // Never let a log-viewer failure crash the kiosk.
            _logger.Warning(ex, "Could not open the log viewer for {PackageId}", card!.Id);
        }
    }

    [RelayCommand(CanExecute = nameof(CanInstall))]
    private async Task InstallAsync(PackageCardViewModel card)
    {
        var package = card.Package;
        var hasSystemPart = package.Install is not null;
        // The user-scope part only counts as pending while it has not yet been applied for this
        // user.
        var hasUserPart   = card.HasUserConfigPart && !card.IsUserConfigApplied;

        // Machine-scope install takes priority: the User-scope part is applied
        // afterwards (RunUserConfig in HandleTerminalStatusAsync). A User-scope-only
        // install goes straight to the user executor.
        if (card.NeedsSystemInstall)
        {
            if (!package.IsExecutable)
            {
                _logger.Warning(
                    "Refusing to install {PackageId}: install kind '{Kind}' is not supported by this client yet",
                    package.Id,
                    package.Install!.Kind);

                StatusMessage = $"Install kind '{package.Install.Kind}' is not supported yet. Contact your IT administrator.";
                return;
            }

            await RunSystemInstallAsync(card).ConfigureAwait(false);
            return;
        }

        // Reached when no machine-scope install is needed. User config runs when the package has
        // no machine part, or when its user part is still unapplied. Otherwise the machine install
        // is sent again and goes through the reinstall prompt.
        if (package.UserConfig is not null && (!hasSystemPart || hasUserPart))
        {
            await RunUserConfigAsync(card).ConfigureAwait(false);
            return;
        }

        await RunSystemInstallAsync(card).ConfigureAwait(false);
    }

    private async Task RunSystemInstallAsync(PackageCardViewModel card)
    {
        var package = card.Package;

        var isInstalledAndCurrent = card.IsInstalled && !card.IsUpdateAvailable;
        // Asks before reinstalling only when the last attempt did not fail, the package is known
        // installed (from history or detection), and no update is pending. A failed last attempt
        // or an available update installs without a prompt.
        if (!card.IsLastFailure && (card.IsLastSuccess || isInstalledAndCurrent) && !card.IsUpdateAvailable)
        {
            // LastAttempt is non-null whenever IsLastSuccess is true, and the date is shown in
            // local time.
            var message = card.IsLastSuccess
                ? $"{package.Title} was installed on {card.LastAttempt!.TimestampUtc.ToLocalTime():yyyy-MM-dd}. Install it again?"
                : $"{package.Title} appears to be installed already. Install it again?";
            var confirm = MessageBox.Show(
                Application.Current?.MainWindow,
                message,
                "Reinstall package",
                MessageBoxButton.OKCancel,
                MessageBoxImage.Question,
                MessageBoxResult.Cancel);

            if (confirm != MessageBoxResult.OK)
            {
                _logger.Information("User cancelled reinstall of {PackageId}", package.Id);
                return;
            }
        }

        // Busy state is set before the connect attempt. IsInstalling also re-evaluates
        // InstallCommand's CanExecute, which blocks a second install while this one is in flight.
        // Every exit path below must call ResetInstallState.
        IsInstalling = true;
        InstallingPackageId = package.Id;
        _installingPackageName = package.Title;
        _activeCard = card;
        card.IsInstalling = true;
        StatusMessage = "Connecting...";

        try
        {
            if (!_pipeClient.IsConnected)
            {
                var connected = await _pipeClient.ConnectAsync(CancellationToken.None).ConfigureAwait(false);
                if (!connected)
                {
                    Application.Current?.Dispatcher.Invoke(() =>
                    {
                        StatusMessage = "Kiosk service is not available. Contact your IT administrator.";
                        ResetInstallState();
                    });
                    return;
                }
            }

            // Source comes from package.Install. This path is only reached for packages that have
            // a machine part.
            var request = new InstallRequest(
                Type: PipeMessageTypes.InstallRequest,
                PackageId: package.Id,
                PackageName: package.Title,
                ScriptUrl: package.Install!.Source,
                RequestedBy: $"{Environment.UserDomainName}\\{Environment.UserName}",
                MachineName: Environment.MachineName,
                Timestamp: DateTime.UtcNow,
                PreInstall: package.PreInstall);

            if (package.PreInstall?.ProcessCheck is not null)
            {
                _logger.Information(
                    "InstallRequest for {PackageId} carries pre-install process check for '{ProcessName}'",
                    package.Id, package.PreInstall.ProcessCheck.ProcessName);
            }

            _logger.Information("Sending install request for {PackageName} ({PackageId})", package.Title, package.Id);

            var response = await _pipeClient.SendInstallRequestAsync(request, CancellationToken.None).ConfigureAwait(false);

            Application.Current?.Dispatcher.Invoke(() =>
            {
                switch (response.Status)
                {
                    // Accepted keeps the busy state. The final Succeeded or Failed status arrives
                    // later through HandleStatusUpdate.
                    case InstallStatus.Accepted:
                        StatusMessage = $"Installing {package.Title}...";
                        _logger.Information("Install request accepted for {PackageName}", package.Title);
                        break;
                    // The service is running another install, so this request is dropped and the
                    // UI unlocked.
                    case InstallStatus.Busy:
                        StatusMessage = "Another installation is in progress. Please wait.";
                        _logger.Information("Install request for {PackageName} returned Busy", package.Title);
                        ResetInstallState();
                        break;
                    default:
                        // Any other status is treated as terminal in the direct reply, with the
                        // same handling as a pushed Succeeded or Failed.
                        _ = HandleTerminalStatusAsync(response);
                        break;
                }
            });
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Failed to send install request for {PackageName}", package.Title);

            Application.Current?.Dispatcher.Invoke(() =>
            {
                StatusMessage = "Kiosk service is not available. Contact your IT administrator.";
                ResetInstallState();
            });
        }
    }

    private bool CanInstall(PackageCardViewModel? card) => !IsInstalling && card is not null;

    private void HandleStatusUpdate(InstallStatusResponse response)
    {
        var dispatcher = Application.Current?.Dispatcher;
        dispatcher?.Invoke(() =>
        {
            // Updates for a package other than the one this client is installing are ignored. Once
            // ResetInstallState clears InstallingPackageId, late updates are ignored too.
            if (response.PackageId != InstallingPackageId)
                return;

            switch (response.Status)
            {
                case InstallStatus.Running:
                    // The service's message is shown when present, otherwise a generic progress
                    // line.
                    StatusMessage = string.IsNullOrWhiteSpace(response.Message)
                        ? $"Installing {_installingPackageName}..."
                        : response.Message!;
                    break;

                case InstallStatus.Succeeded:
                case InstallStatus.Failed:
                    _ = HandleTerminalStatusAsync(response);
                    break;
            }
        });
    }

    // Service-to-client confirm prompt: the service asks the interactive kiosk user to
    // confirm a step, e.g. terminating a third-party process (Teams, Outlook, a browser)
    // before a silent install that would otherwise fail the installer's own
    // processes-running check. Runs off the reader thread — MessageBox blocks for as long
    // as the user takes to answer, and reader-loop events must keep flowing meanwhile.
    private async Task<ConfirmResponse> HandleConfirmRequestAsync(ConfirmRequest request)
    {
        _logger.Information(
            "Received ConfirmRequest {Id} for package '{PackageId}': title='{Title}'",
            request.Id, request.PackageId, request.Title);

        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is null)
        {
            _logger.Warning("ConfirmRequest {Id}: no UI dispatcher — replying No", request.Id);
            // With no dispatcher there is no one to ask, so the answer is No. This defaults to not
            // terminating anything.
            return new ConfirmResponse(PipeMessageTypes.ConfirmResponse, request.Id, ConfirmResult.No, DateTime.UtcNow);
        }

        // InvokeAsync is awaited instead of Invoke, so this handler does not hold the reader
        // thread while the dialog is open.
        var result = await dispatcher.InvokeAsync(() =>
        {
            var owner = Application.Current?.MainWindow;
            // A minimized or hidden main window is restored first so the owned dialog is visible
            // to the user.
            if (owner is not null &&
                (owner.WindowState == WindowState.Minimized || !owner.IsVisible))
            {
                _logger.Debug("ConfirmRequest {Id}: restoring main window for visibility", request.Id);
                owner.Show();
                owner.WindowState = WindowState.Normal;
                owner.Activate();
            }

            var answer = MessageBox.Show(
                owner,
                request.Message,
                request.Title,
                MessageBoxButton.YesNo,
                MessageBoxImage.Question,
                MessageBoxResult.No) == MessageBoxResult.Yes
                    ? ConfirmResult.Yes
                    : ConfirmResult.No;
            _logger.Information("ConfirmRequest {Id} for package '{PackageId}' answered by user: {Answer}",
                request.Id, request.PackageId, answer);
            return answer;
        }).Task.ConfigureAwait(false);

        return new ConfirmResponse(PipeMessageTypes.ConfirmResponse, request.Id, result, DateTime.UtcNow);
    }

    private async Task HandleTerminalStatusAsync(InstallStatusResponse response)
    {
        // Captured once, because RunSystemInstallAsync may start another install and replace
        // _activeCard after the awaits below.
        var card = _activeCard;
        try
        {
            // If the just-finished machine-scope install also has User-scope work pending,
            // hold off clearing the success banner — the throbber is still up and a banner
            // flicker in between would look like a bug.
            var willRunUserConfig =
                response.Status == InstallStatus.Succeeded &&
                card?.Package.UserConfig is not null &&
                !card.IsUserConfigApplied;

            if (response.Status == InstallStatus.Succeeded)
            {
                StatusMessage = $"{_installingPackageName} installed successfully";
                _trayIconService.ShowInstallSuccess(_installingPackageName ?? response.PackageId);
                _logger.Information("{PackageName} installed successfully", _installingPackageName);

                // After a failure the message stays on screen; only a success clears back to
                // Ready.
                if (!willRunUserConfig)
                    _ = ClearStatusAfterDelayAsync();
            }
            else
            {
                StatusMessage = $"{_installingPackageName} installation failed. Contact your IT administrator.";
                _trayIconService.ShowInstallFailure(_installingPackageName ?? response.PackageId);
                _logger.Error("{PackageName} installation failed: {Message}", _installingPackageName, response.Message);
            }

            if (card is not null)
            {
                // ConfigureAwait(true) resumes on the calling context. When this is called from
                // the dispatcher, the code after it stays on the UI thread.
                await RecordAndRefreshAsync(card, response).ConfigureAwait(true);

                // Machine-scope install just landed — re-detect right away so the card flips from
                // "Install" to "Installed version X" without waiting for the next detection cycle.
                // Fire-and-forget so the install-status banner clears promptly: the machine-scope
                // service refresh and the user-scope probe each update the card as their result
                // arrives. The user-scope refresh is not gated on the pipe being connected.
                if (response.Status == InstallStatus.Succeeded)
                {
                    _ = Task.Run(() => RedetectAfterInstallAsync(card.Package, CancellationToken.None));
                }
            }

            // Busy state is handed over to RunUserConfigAsync, which resets it when it finishes.
            // Resetting here as well would briefly unlock the Install command mid-sequence.
            if (willRunUserConfig)
            {
                // Fire-and-forget; RunUserConfigAsync owns its own state (IsInstalling reset,
                // status banner, success/failure clearing) once the user-script finishes.
                _ = RunUserConfigAsync(card!);
            }
            else
            {
                ResetInstallState();
            }
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Unhandled error while processing terminal install status for {PackageId}", response.PackageId);
            // Busy state is released on any error, so the kiosk never stays locked on an install
            // that already ended.
            ResetInstallState();
        }
    }

    private async Task RedetectAfterInstallAsync(SoftwarePackage package, CancellationToken cancellationToken)
    {
        // Post-install re-detection has its own kill switch, mirroring StartDetectionAsync.
        if (_options.DetectionIntervalMinutes == 0)
            return;

        // Machine-scope re-detect via the service: a DetectionRequest for this package makes the
        // service re-probe and reply with DetectionResults, which HandleDetectionResults merges
        // onto the card (flipping "Install" → "Installed version X").
        try
        {
            // Machine-scope re-detect is skipped without reconnecting when the pipe is down. The
            // user-scope probe below still runs.
            if (_pipeClient.IsConnected)
            {
                var request = new DetectionRequest(
                    Type: PipeMessageTypes.DetectionRequest,
                    PackageId: package.Id,
                    Timestamp: DateTime.UtcNow);
                await _pipeClient.SendDetectionRequestAsync(request, cancellationToken).ConfigureAwait(false);
            }
        }
        catch (Exception ex)
        {
            _logger.Warning(ex, "Post-install machine-scope re-detect for {PackageId} failed", package.Id);
        }

        // User-scope probe runs in the UI process (the user's own context) and sets the
        // per-user half of the card directly, so the user-scope "Installed" pill flips as well.
        try
        {
            var results = await _detectionRunner
                .ProbeUserScopeAsync(new[] { package }, cancellationToken)
                .ConfigureAwait(false);
            ApplyResultsToCards(results);
        }
        catch (Exception ex)
        {
            _logger.Warning(ex, "Post-install user-scope re-detect for {PackageId} failed", package.Id);
        }
    }

    private async Task RecordAndRefreshAsync(PackageCardViewModel card, InstallStatusResponse response)
    {
        var entry = new InstallHistoryEntry(
            Id: null,
            PackageId: card.Package.Id,
            Publisher: card.Package.Identity.Publisher,
            Product: card.Package.Identity.Product,
            Version: card.Package.Identity.Version,
            Kind: card.Package.Identity.Kind,
            Status: response.Status,
            ExitCode: response.ExitCode,
            ErrorMessage: response.Message,
            RequestedBy: $"{Environment.UserDomainName}\\{Environment.UserName}",
            MachineName: Environment.MachineName,
            DurationSeconds: response.DurationSeconds ?? 0,
            TimestampUtc: DateTime.UtcNow,
            Output: response.Output,
            LogPath: response.LogPath);

        try
        {
            // A failed write is only logged. The card still shows the in-memory entry, but it will
            // not reappear after a reload.
            await _historyStore.RecordAsync(entry, CancellationToken.None).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            _logger.Warning(ex, "Failed to persist install-history entry for {PackageId}", card.Package.Id);
        }

        Application.Current?.Dispatcher.Invoke(() =>
        {
            card.LastAttempt = entry;
        });
    }

    private async Task StartDetectionAsync(CancellationToken cancellationToken)
    {
        var packages = _allPackages;
        if (packages.Count == 0)
            return;

        // Kill switch: skip all detection when the interval is 0.
        if (_options.DetectionIntervalMinutes == 0)
        {
            // Winget inventory logging, the service request and the user probes are all skipped.
            _logger.Information("Detection disabled via Kiosk:DetectionIntervalMinutes=0 — skipping user-scope probes and DetectionRequest");
            return;
        }

        // Each detection cycle reads the winget list afresh.
        _wingetProbe.InvalidateCache();
        // Winget inventory log; failures are non-fatal.
        try { await _wingetProbe.LogInventoryAsync(cancellationToken).ConfigureAwait(false); }
        catch (Exception ex) { _logger.Warning(ex, "Winget inventory log failed (UI side)"); }

        try
        {
            if (!_pipeClient.IsConnected)
            {
                // The ConnectAsync result is not used. IsConnected is checked again right after.
                await _pipeClient.ConnectAsync(cancellationToken).ConfigureAwait(false);
            }

            if (_pipeClient.IsConnected)
            {
                var request = new DetectionRequest(
                    Type: PipeMessageTypes.DetectionRequest,
                    PackageId: null,
                    Timestamp: DateTime.UtcNow);
                await _pipeClient.SendDetectionRequestAsync(request, cancellationToken).ConfigureAwait(false);
            }
            else
            {
                _logger.Information("Pipe unavailable — skipping machine-scope detection request");
            }
        }
        catch (Exception ex)
        {
            _logger.Warning(ex, "Failed to send DetectionRequest — machine-scope detection unavailable for now");
        }

        // User-scope probes run in the UI process directly: it is the user's own
        // context. The results are merged into the cards via the shared
        // _detectionByScope dictionary.
        try
        {
            var results = await _detectionRunner
                .ProbeUserScopeAsync(packages, cancellationToken)
                .ConfigureAwait(false);
            ApplyResultsToCards(results);
        }
        catch (Exception ex)
        {
            _logger.Warning(ex, "User-scope detection cycle failed");
        }
    }

    // Result for OnDetectionResults arriving from the service (machine-scope).
    private void HandleDetectionResults(DetectionResults results)
    {
        var dispatcher = Application.Current?.Dispatcher;
        dispatcher?.Invoke(() => ApplyResultsToCards(results.Results));
    }

    // Cards can hold at most one Detection; merge per-package per-scope results
    // into a single display value. Fresh data always replaces stale data within
    // the same scope, and the other scope's last value stays in place.
    //
    // Selection rule: the card shows the "best" half — installed beats
    // not-installed, machine beats user when both installed. Errors only
    // surface when neither half is a clean answer.
    private void ApplyResultsToCards(IReadOnlyList<DetectionResult> results)
    {
        if (results.Count == 0)
            return;

        var dispatcher = Application.Current?.Dispatcher;
        // Called both from the UI thread (via HandleDetectionResults) and from background tasks.
        // Running inline when already on the dispatcher avoids a nested Invoke. A null dispatcher
        // (no application) runs inline.
        if (dispatcher is null || dispatcher.CheckAccess())
            Apply();
        else
            dispatcher.Invoke(Apply);

        void Apply()
        {
            foreach (var r in results)
                _detectionByScope[(r.PackageId, r.Scope)] = r;

            // Only the packages in this batch are re-merged. Results for ids without a card are
            // still stored for later.
            foreach (var packageId in results.Select(r => r.PackageId).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                if (!_cardsById.TryGetValue(packageId, out var card)) continue;
                _detectionByScope.TryGetValue((packageId, DetectionScope.Machine), out var machineDr);
                _detectionByScope.TryGetValue((packageId, DetectionScope.User), out var userDr);
                card.Detection = MergeForCard(machineDr, userDr);
            }
        }
    }

    /// <summary>
    /// Pick the more useful of the two per-scope results for a card.
    /// Rules:
    ///   - Both clean → prefer the result that's installed, machine wins on tie.
    ///   - Only one clean → that one.
    ///   - Neither clean → return whichever has the better error message; if both
    ///     are null (probing skipped), null so the card shows "Checking…".
    /// </summary>
    private static DetectionResult? MergeForCard(DetectionResult? machine, DetectionResult? user)
    {
        if (machine is null && user is null) return null;
        var machineClean = machine is not null && machine.ErrorMessage is null;
        var userClean = user is not null && user.ErrorMessage is null;

        if (!machineClean && !userClean)
        {
            // Keep the most informative error
            var firstError = machine ?? user;
            if (machine is not null && user is not null)
                return machine with { ErrorMessage = $"machine: {machine.ErrorMessage}; user: {user.ErrorMessage}" };
            return firstError;
        }

        if (machineClean && !userClean)
            return machine;
        if (!machineClean && userClean)
            return user;

        // Both clean — prefer the installed one; machine wins on a tie.
        if (machine!.Installed && !user!.Installed) return machine;
        if (!machine.Installed && user!.Installed) return user;

        // both installed → keep preferring machine, except empty version on
        // machine (HKLM Uninstall sometimes lacks DisplayVersion) promotes user.
        if (machine.Installed && user!.Installed)
            return machine.InstalledVersion is null && user.InstalledVersion is not null ? user : machine;

        // neither installed → machine wins on the tie.
        return machine;
    }

    private async Task RunUserConfigAsync(PackageCardViewModel card)
    {
        var package = card.Package;
        var userConfig = package.UserConfig;
        if (userConfig is null)
            return;

        // Set directly as well as through ResetInstallState, because when user config runs on its
        // own, _activeCard may not be this card.
        card.IsInstalling = true;
        try
        {
            Application.Current?.Dispatcher.Invoke(() =>
            {
                IsInstalling = true;
                InstallingPackageId = package.Id;
                _installingPackageName = package.Title;
                StatusMessage = $"Configuring {package.Title}...";
            });

            UserScriptResult result;
            try
            {
                result = await _userScriptExecutor
                    .RunAsync(package.Id, userConfig, CancellationToken.None)
                    .ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "User-config run threw for {PackageId}", package.Id);
                // A thrown executor is recorded as a failed run with exit code -1, so a Failed
                // state is still saved and shown.
                result = new UserScriptResult(false, -1, ex.Message, null, null);
            }

            var state = new UserConfigState(
                Sid: _currentUserSid,
                PackageId: package.Id,
                Status: result.Success ? UserConfigStatus.Applied : UserConfigStatus.Failed,
                ExitCode: result.ExitCode,
                AppliedAtUtc: DateTime.UtcNow,
                Output: result.Output,
                LogPath: result.LogPath);

            try
            {
                // When persisting fails, the card still reflects the run, but the state is lost on
                // the next load.
                await _userConfigStore.UpsertAsync(state, CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _logger.Warning(ex, "Failed to persist user-config state for {PackageId}", package.Id);
            }

            Application.Current?.Dispatcher.Invoke(() =>
            {
                card.UserConfig = state;

                if (result.Success)
                {
                    _logger.Information("User-config applied for {PackageId}", package.Id);
                    StatusMessage = $"{package.Title} configured for {Environment.UserName}";
                }
                else
                {
                    _logger.Error("User-config failed for {PackageId}: {Message}", package.Id, result.Message);
                    StatusMessage = $"Configuration of {package.Title} failed. Contact your IT administrator.";
                }

                // This has to come before ClearStatusAfterDelayAsync, which only resets the banner
                // when IsInstalling is false.
                ResetInstallState();

                if (result.Success)
                    _ = ClearStatusAfterDelayAsync();
            });
        }
        finally
        {
            // Always clear the throbber, even if a bug above skipped the dispatch reset.
            card.IsInstalling = false;
        }
    }

    private void ResetInstallState()
    {
        IsInstalling = false;
        InstallingPackageId = null;
        _installingPackageName = null;
        if (_activeCard is not null)
            _activeCard.IsInstalling = false;
        _activeCard = null;
    }

    private async Task ClearStatusAfterDelayAsync()
    {
        // After 5 seconds the banner returns to Ready, but only if no new install or configuration
        // has started since and the banner still shows the message this was armed for.
        var armedFor = StatusMessage;
        await Task.Delay(5000).ConfigureAwait(false);
        Application.Current?.Dispatcher.Invoke(() =>
        {
            if (!IsInstalling && StatusMessage == armedFor)
                StatusMessage = "Ready";
        });
    }
}
