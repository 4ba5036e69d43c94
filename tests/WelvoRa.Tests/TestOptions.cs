/*
 * Builds KioskOptions that pass validation, each with its own pipe name, and wraps them as
 * IOptions for the services under test.
 */
using Microsoft.Extensions.Options;
using WelvoRa.Shared.Configuration;

namespace WelvoRa.Tests;

internal static class TestOptions
{
    public const string BaseUrl = "https://kiosk.test/scripts";

    /// <summary>
    /// Eight hex characters of a new GUID keep pipe names apart between calls.
    /// </summary>
    public static KioskOptions Valid() => new()
    {
        PipeName = "welvora-test-" + Guid.NewGuid().ToString("N")[..8],
        BaseUrl = BaseUrl,
        PackagesUrl = "https://kiosk.test/catalog.json",
        ScriptTimeoutMinutes = 1,
        DetectionIntervalMinutes = 0,
    };

    public static IOptions<KioskOptions> Wrap(KioskOptions options) => Options.Create(options);
}
