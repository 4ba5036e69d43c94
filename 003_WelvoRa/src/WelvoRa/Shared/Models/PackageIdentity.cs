using System.ComponentModel.DataAnnotations;
using System.Diagnostics.CodeAnalysis;
using WelvoRa.Shared.Enums;

namespace WelvoRa.Shared.Models;

/// <summary>
/// Identifies a package across catalog and inventory. The seven-tuple
/// (Publisher, Product, Version, Kind, Edition, Architecture, Locale) is
/// the cache key — see Architecture.md §9.
/// </summary>
public sealed record PackageIdentity
{
    /// <summary>Stable slug-style identifier for the vendor (e.g. "Microsoft"). Required.</summary>
    [Required(AllowEmptyStrings = false)]
    public required string Publisher { get; init; }

    /// <summary>Stable slug-style identifier for the product (e.g. "EdgeWebView2"). Required.</summary>
    [Required(AllowEmptyStrings = false)]
    public required string Product { get; init; }

    /// <summary>Version of the package payload. Required, non-empty.</summary>
    [Required(AllowEmptyStrings = false)]
    public required string Version { get; init; }

    /// <summary>How this entry is delivered to the device.</summary>
    public PackageKind Kind { get; init; }

    /// <summary>Optional product-edition discriminator (e.g. "Stable", "Evergreen" for browsers).</summary>
    public string? Edition { get; init; }

    /// <summary>
    /// Target CPU architecture. Defaults to <see cref="Architecture.X64"/>;
    /// future ARM64 kiosks would ship a corresponding catalog entry.
    /// </summary>
    public Architecture Architecture { get; init; } = Architecture.X64;

    /// <summary>Optional locale used for region-specific installers.</summary>
    public string? Locale { get; init; }
}
