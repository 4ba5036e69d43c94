using Microsoft.Extensions.Options;

namespace WelvoRa.Shared.Configuration;

/// <summary>
/// Rejects a Kiosk section that the service or the UI cannot work with, naming the setting.
/// </summary>
public sealed class KioskOptionsValidator : IValidateOptions<KioskOptions>
{
    public ValidateOptionsResult Validate(string? name, KioskOptions options)
    {
        var failures = new List<string>();

        if (string.IsNullOrWhiteSpace(options.PipeName))
            failures.Add("Kiosk:PipeName must be set.");
        if (!Uri.TryCreate(options.BaseUrl, UriKind.Absolute, out var baseUri) || baseUri.Scheme != Uri.UriSchemeHttps)
            failures.Add("Kiosk:BaseUrl must be an absolute https URL.");
        if (!Uri.TryCreate(options.PackagesUrl, UriKind.Absolute, out _))
            failures.Add("Kiosk:PackagesUrl must be an absolute URL.");
        if (options.ScriptTimeoutMinutes < 1)
            failures.Add("Kiosk:ScriptTimeoutMinutes must be at least 1.");
        if (options.DetectionIntervalMinutes < 0)
            failures.Add("Kiosk:DetectionIntervalMinutes must not be negative.");

        return failures.Count == 0 ? ValidateOptionsResult.Success : ValidateOptionsResult.Fail(failures);
    }
}
