/*
 * Checks a script URL against fixed rules in order and returns (true, null) only when every rule
 * passes. Otherwise it logs a warning and returns false with a message for the first rule that
 * failed. The rules require an absolute HTTPS URL with no user info and no ".." after unescaping.
 * The URL must also match the configured BaseUrl on host, port and path prefix.
 */
using Microsoft.Extensions.Options;
using Serilog;
using WelvoRa.Shared.Configuration;

namespace WelvoRa.Shared.Security;

public sealed class ScriptValidator : IScriptValidator
{
    /// <summary>
    /// Captured once at construction, so every Validate call uses the BaseUrl read then.
    /// </summary>
    private readonly KioskOptions _options;
    private readonly ILogger _logger;

    public ScriptValidator(IOptions<KioskOptions> options, ILogger logger)
    {
        _options = options.Value;
        _logger = logger.ForContext<ScriptValidator>();
    }

    public (bool IsValid, string? ErrorMessage) Validate(string scriptUrl)
    {
        if (!Uri.TryCreate(scriptUrl, UriKind.Absolute, out var parsedUri))
        {
            _logger.Warning("Script URL rejected — not a valid absolute URI: {ScriptUrl}", scriptUrl);
            return (false, "Script URL is not a valid absolute URI.");
        }

        // 1. Force HTTPS
        if (!string.Equals(parsedUri.Scheme, "https", StringComparison.OrdinalIgnoreCase))
        {
            _logger.Warning("Script URL rejected — scheme is not HTTPS: {ScriptUrl}", scriptUrl);
            return (false, "Script URL must use HTTPS.");
        }

        // 2. Prevent embedded credentials
        if (!string.IsNullOrEmpty(parsedUri.UserInfo))
        {
            _logger.Warning("Script URL rejected — contains UserInfo: {ScriptUrl}", scriptUrl);
            return (false, "Script URL must not contain user information.");
        }

        // 3. Prevent path traversal
        var unescapedUrl = Uri.UnescapeDataString(scriptUrl);
        if (unescapedUrl.Contains("..", StringComparison.Ordinal))
        {
            _logger.Warning("Script URL rejected — contains path traversal: {ScriptUrl}", scriptUrl);
            return (false, "Script URL must not contain path traversal sequences.");
        }

        // Also reject double-encoded path traversal
        if (scriptUrl.Contains("%2e%2e", StringComparison.OrdinalIgnoreCase))
        {
            _logger.Warning("Script URL rejected — contains encoded path traversal: {ScriptUrl}", scriptUrl);
            return (false, "Script URL must not contain encoded path traversal sequences.");
        }

        // 4. Verify base URL
        var baseUrl = _options.BaseUrl.TrimEnd('/');
        // BaseUrl has trailing slashes removed before parsing. A value that is not an absolute URI
        // rejects every script URL.
        if (!Uri.TryCreate(baseUrl, UriKind.Absolute, out var parsedBaseUri))
        {
            _logger.Warning("Script URL rejected — configured BaseUrl is invalid: {BaseUrl}", baseUrl);
            return (false, "Configured BaseUrl is invalid.");
        }

        if (!string.Equals(parsedUri.Host, parsedBaseUri.Host, StringComparison.OrdinalIgnoreCase) ||
            parsedUri.Port != parsedBaseUri.Port ||
            !parsedUri.AbsolutePath.StartsWith(parsedBaseUri.AbsolutePath.TrimEnd('/') + "/", StringComparison.Ordinal))
        {
            _logger.Warning(
                "Script URL rejected — does not start with BaseUrl. ScriptUrl: {ScriptUrl}, BaseUrl: {BaseUrl}",
                scriptUrl, baseUrl);
            return (false, $"Script URL must start with the configured BaseUrl '{baseUrl}'.");
        }

        return (true, null);
    }
}
