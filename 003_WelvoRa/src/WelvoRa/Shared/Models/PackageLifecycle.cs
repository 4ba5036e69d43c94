namespace WelvoRa.Shared.Models;

/// <summary>Release-cycle hints used by Software Centre to flag stale entries.</summary>
public sealed record PackageLifecycle
{
    /// <summary>ISO-8601 release date of the underlying payload (e.g. "2026-01-22"). Optional.</summary>
    public string? ReleaseDate { get; init; }

    /// <summary>True when a newer version exists upstream and this entry is kept for rollback only.</summary>
    public bool Deprecated { get; init; }
}
