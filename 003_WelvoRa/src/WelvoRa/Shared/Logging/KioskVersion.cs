using System.Reflection;

namespace WelvoRa.Shared.Logging;

/// <summary>
/// Single source of truth for the kiosk binaries' released version, rendered at startup
/// by <see cref="StartupBanner"/>.
/// </summary>
public static class KioskVersion
{
    /// <summary>
    /// The entry assembly's baked-in <c>InformationalVersion</c>, stripped of any <c>+metadata</c>
    /// suffix. Falls back to the assembly version if the attribute is missing, so an unstamped
    /// build still renders something sensible. Resolved once, lazily — the value never changes
    /// for the life of the process.
    /// </summary>
    public static string Value => _value.Value;

    /// <summary>
    /// Called only through the Lazy field, so it runs at most once per process.
    /// </summary>
    private static string Resolve()
    {
        // Assembly.GetEntryAssembly() is null under some test hosts; the executing assembly is
        // close enough there.
        var assembly = Assembly.GetEntryAssembly() ?? typeof(KioskVersion).Assembly;

        // The attribute is missing on builds that don't stamp it, which leads to the fallback
        // below.
        var informational = assembly
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion;

        if (!string.IsNullOrWhiteSpace(informational))
        {
            // SemVer 2.0.0 build-metadata ("+metadata") is irrelevant here — strip it.
            var plus = informational.IndexOf('+');
            // E.g. "1.4.2+abc123" becomes "1.4.2". Text before the plus, such as a prerelease tag,
            // is kept.
            return plus >= 0 ? informational[..plus] : informational;
        }

        // "unknown" appears only when the assembly version is also missing.
        return assembly.GetName().Version?.ToString() ?? "unknown";
    }

    /// <summary>
    /// Declared after Resolve; that order is harmless because the delegate is not invoked until
    /// Value is read.
    /// </summary>
    private static readonly Lazy<string> _value = new(Resolve);
}
