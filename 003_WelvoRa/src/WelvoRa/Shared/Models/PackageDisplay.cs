using System.ComponentModel.DataAnnotations;

namespace WelvoRa.Shared.Models;

/// <summary>
/// User-visible metadata for a package: what the kiosk shows on cards,
/// what search matches against, etc.
/// </summary>
public sealed record PackageDisplay
{
    /// <summary>Human-readable display name; required, non-empty.</summary>
    [Required(AllowEmptyStrings = false)]
    public string Name { get; init; }

    /// <summary>Card-level description shown in Software Centre.</summary>
    public string? Description { get; init; }

    /// <summary>
    /// UI grouping (e.g. "Runtimes", "Browsers", "Edge AI"). Free-form
    /// rather than an enum because the catalog owner needs flexibility;
    /// the kiosk presents values verbatim.
    /// </summary>
    public string? Category { get; init; }

    /// <summary>Free-form tags used by Software Centre search.</summary>
    public IReadOnlyList<string> Tags { get; init; }

    /// <summary>HTTPS URL to a 96 px square PNG. Optional; the kiosk shows a fallback initial when unset.</summary>
    public string? IconUrl { get; init; }

    /// <summary>HTTPS URL to the vendor's product page. Optional.</summary>
    public string? VendorUrl { get; init; }
}
