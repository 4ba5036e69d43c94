/*
 * Fetches the package catalog as JSON through a named HTTP client, removes entries that have
 * neither install nor userConfig via FilterValid, and returns the catalog while logging timing and
 * drop counts. GetCatalogAsync is the only instance entry point. FilterValid is static and touches
 * no instance state, returning new lists instead of changing its input. Failures other than
 * cancellation are logged with the elapsed time and rethrown unchanged.
 */
using System.Diagnostics;
using System.Net.Http.Json;
using Microsoft.Extensions.Options;
using Serilog;
using WelvoRa.Shared.Configuration;
using WelvoRa.Shared.Models;
using WelvoRa.Shared.Serialization;

namespace WelvoRa.Shared.Services;

public sealed class PackageCatalogService
{
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly KioskOptions _options;
    private readonly ILogger _logger;

    public PackageCatalogService(IHttpClientFactory httpClientFactory, IOptions<KioskOptions> options, ILogger logger)
    {
        _httpClientFactory = httpClientFactory;
        // The options value is captured once here, and every fetch reads PackagesUrl from this
        // captured object.
        _options = options.Value;
        _logger = logger.ForContext<PackageCatalogService>();
    }

    /// <summary>
    /// Drops packages that have neither an <c>install</c> nor a <c>userConfig</c> block —
    /// without either, there is nothing the kiosk can do with the entry.
    /// Returns the clean package list together with the IDs of the dropped entries
    /// so the caller can log the drop count.
    /// </summary>
    public static (IReadOnlyList<SoftwarePackage> Clean, IReadOnlyList<string> DroppedIds) FilterValid(
        IReadOnlyList<SoftwarePackage> packages)
    {
        // Capacity is the input count, the most clean entries there can be, and survivors keep
        // their input order. Example: A (install), B (neither) and C (userConfig) give Clean [A,
        // C] and DroppedIds [B]. An empty input gives two empty lists.
        var clean = new List<SoftwarePackage>(packages.Count);
        var dropped = new List<string>();

        foreach (var p in packages)
        {
            if (p.Install is null && p.UserConfig is null)
            {
                dropped.Add(p.Id);
            }
            else
            {
                clean.Add(p);
            }
        }

        return (clean, dropped);
    }

    public async Task<PackageCatalog> GetCatalogAsync(CancellationToken cancellationToken)
    {
        var url = _options.PackagesUrl;
        _logger.Information("Fetching package catalog from {Url}", url);

        var client = _httpClientFactory.CreateClient("MileroApi");
        // Sets a 10-second limit on the request made through this client instance.
        client.Timeout = TimeSpan.FromSeconds(10);

        var sw = Stopwatch.StartNew();
        try
        {
            var catalog = await client.GetFromJsonAsync<PackageCatalog>(url, KioskJsonOptions.Default, cancellationToken)
                .ConfigureAwait(false);
            sw.Stop();

            // GetFromJsonAsync returns null when the body is the JSON literal null. Throwing here
            // means a caller never receives a null catalog.
            if (catalog is null)
            {
                _logger.Warning("Received null catalog from {Url} after {ElapsedMs}ms", url, sw.ElapsedMilliseconds);
                throw new InvalidOperationException("Received empty catalog from server.");
            }

            var (cleanPackages, droppedIds) = FilterValid(catalog.Packages);

            if (droppedIds.Count > 0)
            {
                _logger.Warning(
                    "Dropped {DroppedCount} catalog package(s) with neither install nor userConfig: {DroppedIds}",
                    droppedIds.Count,
                    string.Join(", ", droppedIds));
                // The with-expression copies the catalog with only Packages replaced. When nothing
                // was dropped, the deserialized instance is returned as is.
                catalog = catalog with { Packages = cleanPackages };
            }

            _logger.Information(
                "Fetched catalog with {PackageCount} packages (schemaVersion {SchemaVersion}) from {Url} in {ElapsedMs}ms",
                catalog.Packages.Count, catalog.SchemaVersion, url, sw.ElapsedMilliseconds);

            return catalog;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // The filter keeps cancellation out of this block, so a cancelled fetch propagates
            // with no error log. Any other exception is logged with the elapsed time, and the bare
            // throw rethrows it with its original stack.
            sw.Stop();
            _logger.Error(ex, "Failed to fetch package catalog from {Url} after {ElapsedMs}ms", url, sw.ElapsedMilliseconds);
            throw;
        }
    }
}
