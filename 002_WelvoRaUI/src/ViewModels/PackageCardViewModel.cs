using CommunityToolkit.Mvvm.ComponentModel;
using WelvoRa.Shared.Enums;
using WelvoRa.Shared.Models;
using WelvoRa.UI.History;

namespace WelvoRa.UI.ViewModels;

/// <summary>
/// View-model for a single catalog card.
/// </summary>
public sealed partial class PackageCardViewModel : ObservableObject
{
    /// <summary>
    /// Every property read from LastAttempt must be listed here, or a binding to it keeps a stale
    /// value after a new attempt is recorded.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsLastSuccess))]
    [NotifyPropertyChangedFor(nameof(IsLastFailure))]
    [NotifyPropertyChangedFor(nameof(BadgeText))]
    [NotifyPropertyChangedFor(nameof(ActionLabel))]
    [NotifyPropertyChangedFor(nameof(NeedsSystemInstall))]
    [NotifyPropertyChangedFor(nameof(HasFailure))]
    [NotifyPropertyChangedFor(nameof(ShowFailure))]
    [NotifyPropertyChangedFor(nameof(FailureBadgeText))]
    [NotifyPropertyChangedFor(nameof(FailureTooltip))]
    [NotifyPropertyChangedFor(nameof(CanShowLog))]
    [NotifyPropertyChangedFor(nameof(IsMachineInstalled))]
    private InstallHistoryEntry? _lastAttempt;

    /// <summary>
    /// ActionLabel and NeedsSystemInstall depend on detection through IsInstalled and
    /// IsUpdateAvailable, so they are raised from here as well as from LastAttempt.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasDetection))]
    [NotifyPropertyChangedFor(nameof(ShowDetectionPanel))]
    [NotifyPropertyChangedFor(nameof(IsInstalled))]
    [NotifyPropertyChangedFor(nameof(IsUpdateAvailable))]
    [NotifyPropertyChangedFor(nameof(DetectionFailed))]
    [NotifyPropertyChangedFor(nameof(DetectionBadgeText))]
    [NotifyPropertyChangedFor(nameof(SourcePillText))]
    [NotifyPropertyChangedFor(nameof(SourcePillTooltip))]
    [NotifyPropertyChangedFor(nameof(ActionLabel))]
    [NotifyPropertyChangedFor(nameof(NeedsSystemInstall))]
    [NotifyPropertyChangedFor(nameof(IsMachineInstalled))]
    private DetectionResult? _detection;

    /// <summary>
    /// A user-config failure only counts when the install part has not failed, so the failure
    /// properties must be raised from both this field and LastAttempt.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasUserConfigPart))]
    [NotifyPropertyChangedFor(nameof(IsUserConfigApplied))]
    [NotifyPropertyChangedFor(nameof(IsUserConfigFailed))]
    [NotifyPropertyChangedFor(nameof(ActionLabel))]
    [NotifyPropertyChangedFor(nameof(UserConfigBadgeText))]
    [NotifyPropertyChangedFor(nameof(HasFailure))]
    [NotifyPropertyChangedFor(nameof(ShowFailure))]
    [NotifyPropertyChangedFor(nameof(FailureBadgeText))]
    [NotifyPropertyChangedFor(nameof(FailureTooltip))]
    [NotifyPropertyChangedFor(nameof(CanShowLog))]
    private UserConfigState? _userConfig;

    /// <summary>
    /// ShowFailure hides the failure tile while a new attempt runs; it is the only derived property
    /// here that depends on IsInstalling.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowFailure))]
    private bool _isInstalling;

    /// <summary>Creates a card for a catalog entry.</summary>
    public PackageCardViewModel(SoftwarePackage package) => Package = package;

    /// <summary>Underlying immutable catalog entry.</summary>
    public SoftwarePackage Package { get; }

    /// <summary>Catalog id.</summary>
    public string Id => Package.Id;

    /// <summary>Display title.</summary>
    public string Title => Package.Title;

    /// <summary>Display subtitle.</summary>
    public string Subtitle => Package.Subtitle;

    /// <summary>Display description.</summary>
    public string Description => Package.Description;

    /// <summary>Display category badge.</summary>
    public string Category => Package.Category;

    /// <summary>True when the package has an installer to launch.</summary>
    public bool IsExecutable => Package.IsExecutable;

    /// <summary>True when the last recorded attempt succeeded.</summary>
    public bool IsLastSuccess =>
        LastAttempt?.Status == InstallStatus.Succeeded;

    /// <summary>True when the last recorded attempt failed.</summary>
    public bool IsLastFailure =>
        LastAttempt?.Status == InstallStatus.Failed;

    /// <summary>Human-readable install state from the ledger.</summary>
    public string? BadgeText =>
        LastAttempt?.Status == InstallStatus.Succeeded
            ? $"Installed {LastAttempt.TimestampUtc.ToLocalTime():yyyy-MM-dd}"
            : null;

    /// <summary>
    /// Human-readable user-config state, shown beside the install
    /// badge on a mixed card. Null until the package applied.
    /// </summary>
    public string? UserConfigBadgeText =>
        UserConfig?.Status == UserConfigStatus.Applied
            ? $"Configured {UserConfig.AppliedAtUtc.ToLocalTime():yyyy-MM-dd}"
            : null;

    /// <summary>True when a detection result arrived and says installed.</summary>
    public bool HasDetection => Detection?.Installed == true;

    /// <summary>True when the confirmation panel has anything to show.</summary>
    public bool ShowDetectionPanel => HasDetection || DetectionFailed;

    /// <summary>True when detection confirmed an installation.</summary>
    public bool IsInstalled => Detection?.Installed == true;

    /// <summary>True when detection found an older version.</summary>
    public bool IsUpdateAvailable =>
        Detection is { Installed: true, UpdateAvailable: true };

    /// <summary>True when detection found nothing and reported an error.</summary>
    public bool DetectionFailed =>
        Detection is { Installed: false, ErrorMessage: not null };

    /// <summary>Badge reflecting what detection actually observed.</summary>
    public string? DetectionBadgeText =>
        Detection is null
            ? null
            : Detection.Installed
              ? Detection.UpdateAvailable ? "Update Available" : "Installed"
              : null;

    /// <summary>Lower-case detection kind shown on the confirmation pill.</summary>
    public string? SourcePillText =>
        Detection is null || (!Detection.Installed && Detection.ErrorMessage is null)
            ? null
            : Detection.Kind.ToString().ToLowerInvariant();

    /// <summary>Multi-line tooltip detailing the underlying
    /// detection result and the catalog version it verified against.</summary>
    public string? SourcePillTooltip
    {
        get
        {
            // With no detection result yet there is nothing to verify against, so the pill shows
            // no tooltip at all.
            if (Detection is null)
            {
                return null;
            }

            // Labels are padded to the same width so the values line up when the tooltip uses a
            // fixed-width font.
            var lines = new List<string>
            {
                "Catalog:    " + Package.Identity.Version,
                "Installed:  " + (Detection.InstalledVersion ?? "-"),
                $"Detected:   via {Detection.Kind.ToString().ToLowerInvariant()} " +
                    $"at {Detection.DetectedAtUtc:yyyy-MM-dd HH:mm} UTC",
                $"Scope:      {Detection.Scope}",
            };

            // A blank line separates the error from the detail rows, and it is added only when
            // there is text to show.
            if (!string.IsNullOrEmpty(Detection.ErrorMessage))
            {
                lines.Add(string.Empty);
                lines.Add("Error: " + Detection.ErrorMessage);
            }

            // For example, four rows plus an error give six lines, including the blank one.
            return string.Join(Environment.NewLine, lines);
        }
    }

    /// <summary>Catalog advertises an installer part.</summary>
    public bool HasInstallPart => Package.Install is not null;

    /// <summary>Catalog advertises a user-configuration part.</summary>
    public bool HasUserConfigPart => Package.UserConfig is not null;

    /// <summary>True when the configuration part was applied.</summary>
    public bool IsUserConfigApplied =>
        UserConfig?.Status == UserConfigStatus.Applied;

    /// <summary>True when the configuration part ended in failure.</summary>
    public bool IsUserConfigFailed =>
        UserConfig?.Status == UserConfigStatus.Failed;

    /// <summary>
    /// True once the machine-part of the package is known to be on the
    /// machine -- either positively detected, or the last attempt came
    /// back with success. The latter keeps the verdict correct before
    /// detection has run.
    /// </summary>
    public bool IsMachineInstalled => IsInstalled || IsLastSuccess;

    /// <summary>True when the install (machine) part last failed -- the failure worth retrying.</summary>
    private bool ReportsInstallFailure => IsLastFailure;

    /// <summary>True only when the user-config part failed and the machine part did not, so a failure is reported once.</summary>
    private bool ReportsUserConfigFailure => IsUserConfigFailed && !IsLastFailure;

    /// <summary>True when whichever part the card reports on failed its most recent attempt.</summary>
    public bool HasFailure => ReportsInstallFailure || ReportsUserConfigFailure;

    /// <summary>True when the card should render its failure tile.</summary>
    public bool ShowFailure => HasFailure && !IsInstalling;

    /// <summary>Human-readable failure caption -- install first, configuration only when install did not fail.</summary>
    public string? FailureBadgeText
    {
        get
        {
            // The install failure takes priority; when both parts failed, only this caption
            // appears, so the failure is reported once.
            if (ReportsInstallFailure)
            {
                // LastAttempt is not null here because ReportsInstallFailure requires its status
                // to be Failed.
                return LastAttempt!.ExitCode is { } code
                    ? $"Failed - exit {code}"
                    : "Failed";
            }

            if (ReportsUserConfigFailure)
            {
                // UserConfig is not null here because ReportsUserConfigFailure requires its status
                // to be Failed.
                return UserConfig!.ExitCode is { } code
                    ? $"Setup failed - exit {code}"
                    : "Setup failed";
            }

            return null;
        }
    }

    /// <summary>Tooltip for the failure tile.</summary>
    public string? FailureTooltip
    {
        get
        {
            if (ReportsInstallFailure)
            {
                var entry = LastAttempt!;
                // A recorded message is preferred; a whitespace-only message falls back to the
                // exit code, and with neither the tooltip is null.
                return !string.IsNullOrWhiteSpace(entry.ErrorMessage)
                    ? entry.ErrorMessage
                    : entry.ExitCode is { } code
                        ? $"Exit code {code}"
                        : null;
            }

            if (ReportsUserConfigFailure)
            {
                return UserConfig!.ExitCode is { } code
                    ? $"Exit code {code}"
                    : null;
            }

            return null;
        }
    }

    /// <summary>True when the failed attempt recorded captured output to show.</summary>
    public bool CanShowLog
    {
        get
        {
            // The log button follows the same priority as the caption, so it opens the log of the
            // failure the card shows.
            if (ReportsInstallFailure)
            {
                return !string.IsNullOrEmpty(LastAttempt!.Output)
                    || !string.IsNullOrEmpty(LastAttempt.LogPath);
            }

            // When neither part reports a failure this is false, so UserConfig is dereferenced
            // only after the check has passed.
            return ReportsUserConfigFailure
                && (!string.IsNullOrEmpty(UserConfig!.Output)
                    || !string.IsNullOrEmpty(UserConfig.LogPath));
        }
    }

    /// <summary>Captured output of whichever part the card reports on failed, for the log dialog.</summary>
    public LogView? ToLogView()
    {
        // This checks in the same order as CanShowLog and FailureBadgeText, so the dialog matches
        // the visible failure.
        if (ReportsInstallFailure)
        {
            return LastAttempt!.ToLogView();
        }

        return ReportsUserConfigFailure
            ? UserConfig!.ToLogView(Title)
            : null;
    }

    /// <summary>
    /// True when the card's own button has work to do on the machine
    /// part: a failed attempt to retry, something not yet on the
    /// machine, or a newer version than the one on it. A card whose
    /// only installer part is done falls through to the user-config
    /// logic in <see cref="ActionLabel"/>.
    /// </summary>
    public bool NeedsSystemInstall =>
        HasInstallPart
            && (IsLastFailure || !IsMachineInstalled || IsUpdateAvailable);

    /// <summary>
    /// What the card's action button says. Determined by the part the
    /// user may still need to act on: install/update/retry while the
    /// machine part is outstanding, configure/reconfigure once it is
    /// done, reinstall when nothing is outstanding.
    /// </summary>
    public string ActionLabel
    {
        get
        {
            // A card with only a configuration part never offers install actions; it always shows
            // one of these two labels.
            if (!HasInstallPart && HasUserConfigPart)
            {
                return IsUserConfigFailed ? "Reconfigure" : "Set up";
            }

            // A failed attempt wins over an available update, so a card that failed while
            // installed reads "Retry install", not "Update".
            if (NeedsSystemInstall)
            {
                if (IsLastFailure)
                {
                    return "Retry install";
                }
                // IsMachineInstalled also counts a past success, so an update found after a
                // successful install reads "Update".
                return IsMachineInstalled ? "Update" : "Install";
            }

            // This point is reached only when the machine part is done, so the configuration state
            // now picks the label.
            if (HasUserConfigPart)
            {
                if (IsUserConfigFailed)
                {
                    return "Reconfigure";
                }
                if (!IsUserConfigApplied)
                {
                    return "Configure";
                }
            }

            // Nothing is outstanding. This also covers a configuration part that is applied, or an
            // install part done with no configuration part.
            return "Reinstall";
        }
    }
}
