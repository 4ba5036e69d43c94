using Microsoft.Extensions.Options;
using Serilog;
using WelvoRa.Shared.Configuration;
using System.IO;
using System.Net.Http;
using System.Windows.Media.Imaging;

namespace WelvoRa.UI.Services;

/// <summary>
/// Loads the customer logo shown in the header from the URL in
/// <see cref="KioskOptions.LogoUrl"/>.
/// </summary>
public sealed class BrandingService
{
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly KioskOptions _options;
    private readonly ILogger _logger;

    /// <summary>Constructs a BrandingService.</summary>
    public BrandingService(
        IHttpClientFactory httpClientFactory,
        IOptions<KioskOptions> options,
        ILogger logger)
    {
        _httpClientFactory = httpClientFactory;
        _options = options.Value;
        // Scoping the logger to this type tags every entry from this service with its source
        // context.
        _logger = logger.ForContext<BrandingService>();
    }

    /// <summary>
    /// Downloads and decodes the customer logo. Any failure resolves to
    /// null rather than throwing, so a missing logo never stops the
    /// header from drawing.
    /// </summary>
    public async Task<BitmapImage?> GetLogoAsync()
    {
        var url = _options.LogoUrl;
        _logger.Information(
            "Fetching customer logo from {Url}",
            url);
        try
        {
            // A short dedicated timeout keeps a slow logo from holding
            // the header's loading state.
            var client = _httpClientFactory.CreateClient("MileroApi");
            // Timeout must be set before the first request is sent on the client, so it comes
            // before GetAsync.
            client.Timeout = TimeSpan.FromSeconds(5);
            var response = await client.GetAsync(url).ConfigureAwait(false);
            // A non-success status throws here and ends up in the catch block, so an error page is
            // never decoded as an image.
            response.EnsureSuccessStatusCode();
            var bytes = await response.Content
                .ReadAsByteArrayAsync()
                .ConfigureAwait(false);

            // Decode fully and freeze before returning, so the bitmap is
            // usable from the UI thread.
            var image = new BitmapImage();
            using (var stream = new MemoryStream(bytes))
            {
                image.BeginInit();
                // OnLoad reads the whole stream during EndInit, which allows the stream to be
                // disposed when the using block ends.
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.StreamSource = stream;
                image.EndInit();
            }
            // A frozen bitmap can be used from a thread other than the one that created it, and
            // after ConfigureAwait(false) the image may have been created on a pool thread.
            image.Freeze();
            _logger.Information(
                "Successfully loaded customer logo from {Url}",
                url);
            return image;
        }
        catch (Exception ex)
        {
            // The catch covers every step: network, timeout, HTTP status and decoding. The caller
            // only ever gets an image or null.
            _logger.Warning(
                ex,
                "Customer logo unavailable at {Url} -- header will show no logo",
                url);
            return null;
        }
    }
}
