using System.ComponentModel.DataAnnotations;
using System.Diagnostics.CodeAnalysis;

namespace WelvoRa.Shared.Models;

/// <summary>
/// Process-name blocker evaluated by the orchestrator before the install
/// plan runs. Names match <c>System.Diagnostics.Process.ProcessName</c>
/// (no extension, no path) and are compared case-insensitively.
/// </summary>
public sealed record PackageProcessCheck
{
    /// <summary>Process name to look for (e.g. "msedge"). Case-insensitive.</summary>
    [Required(AllowEmptyStrings = false)]
    [MaxLength(256)]
    public required string ProcessName { get; init; }

    /// <summary>Title shown in the operator prompt. Required, non-empty.</summary>
    [Required(AllowEmptyStrings = false)]
    [MaxLength(128)]
    public required string Title { get; init; }

    /// <summary>Body text shown alongside <see cref="Title"/>. Required, non-empty.</summary>
    [Required(AllowEmptyStrings = false)]
    [MaxLength(1024)]
    public required string Message { get; init; }
}
