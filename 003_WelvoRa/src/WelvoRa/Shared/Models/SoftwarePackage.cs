using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using WelvoRa.Shared.Enums;

namespace WelvoRa.Shared.Models;

/// <summary>
/// One manifest entry — a piece of approved software, plus everything the agent needs to
/// detect, install, and report on it (identity / install / detection / constraints / display).
/// </summary>
public sealed record SoftwarePackage
{
    /// <summary>Stable in-profile identifier (unique within a device profile).</summary>
    public required string Id { get; init; }

    /// <summary>Catalog identity: product/publisher/version.</summary>
    public required PackageIdentity Identity { get; init; }

    /// <summary>Human-facing strings — what the user actually sees (name/description/icon/category).</summary>
    public PackageDisplay? Display { get; init; }

    /// <summary>Menu-driven install.</summary>
    public PackageInstall? Install { get; init; }

    /// <summary>Per-profile one-time user-context integration step; <see langword="null"/> = none.</summary>
    public PackageInstall? UserConfig { get; init; }

    /// <summary>System-context pre-install prep.</summary>
    public PackagePreInstall? PreInstall { get; init; }

    /// <summary>Remove an app.</summary>
    public PackageInstall? Uninstall { get; init; }

    /// <summary>Detection probe. Optional in the wire format.</summary>
    public PackageDetection? Detection { get; init; }

    /// <summary>
    /// Prerequisites for this package. Their shape and how they are enforced are defined by
    /// PackageDependencies.
    /// </summary>
    public PackageDependencies? Dependencies { get; init; }

    /// <summary>
    /// Optional limits on where the package applies; null means the entry carries no constraints.
    /// </summary>
    public PackageConstraints? Constraints { get; init; }

    /// <summary>
    /// Optional lifecycle data; null leaves it unset in the manifest.
    /// </summary>
    public PackageLifecycle? Lifecycle { get; init; }

    /// <summary>
    /// Forward-compatibility bag — unknown keys land here verbatim.
    /// </summary>
    public IReadOnlyDictionary<string, JsonElement>? Metadata { get; init; }

    // --- Convenience projections for UIs/logs (not serialized) ---

    /// <summary>
    /// UI title — Display.Name preferred, falling back to "Product Version".
    /// </summary>
    [JsonIgnore]
    public string Title =>
        string.IsNullOrWhiteSpace(Display?.Name) ? $"{Identity.Product} {Identity.Version}".Trim() :
        Display.Name;

    /// <summary>Subdued second line — Publisher plus Kind/Edition when present.</summary>
    [JsonIgnore]
    public string Subtitle
    {
        get
        {
            // Publisher always leads the line, so an empty Publisher yields a leading separator
            // whenever Kind or Edition is added.
            var parts = new List<string>(3) { Identity.Publisher };
            // The default App kind is left out so the common case shows only the publisher; e.g.
            // "Contoso · Driver".
            if (Identity.Kind != PackageKind.App) parts.Add(Identity.Kind.ToString());
            // An Edition that is null, empty or whitespace is skipped rather than rendered as a
            // blank segment.
            if (!string.IsNullOrWhiteSpace(Identity.Edition)) parts.Add(Identity.Edition!);
            return string.Join(" · ", parts);
        }
    }

    /// <summary>
    /// Null when there is no Display block or it has no description; no fallback is applied.
    /// </summary>
    [JsonIgnore]
    public string? Description => Display?.Description;

    /// <summary>Display.Category, defaulting to "Other".</summary>
    [JsonIgnore]
    public string Category => string.IsNullOrWhiteSpace(Display?.Category) ? "Other" : Display.Category!;

    /// <summary>
    /// True only for script installs; a null Install or any other kind counts as not executable.
    /// </summary>
    [JsonIgnore]
    public bool IsExecutable => this.Install?.Kind == InstallKind.Script;
}
