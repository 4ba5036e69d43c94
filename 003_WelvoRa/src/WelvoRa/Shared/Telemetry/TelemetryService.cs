/*
 * Sends a startup event and then periodic heartbeat events as JSON POSTs to the configured
 * telemetry endpoint while the host runs. StartAsync does nothing when TelemetryUrl is blank.
 * Otherwise it creates one linked cancellation source, shared by the unawaited startup send and
 * the heartbeat loop. StopAsync cancels that source and waits up to 2 seconds for the loop.
 * DisposeAsync calls StopAsync once before disposing the source. HTTP failures inside SendAsync
 * are logged as warnings rather than thrown.
 */
using System.Net.Http.Json;
using System.Runtime;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using Serilog;
using WelvoRa.Shared.Configuration;
using WelvoRa.Shared.Logging;

namespace WelvoRa.Shared.Telemetry;

public sealed class TelemetryService : IHostedService, IAsyncDisposable
{
    private static readonly TimeSpan PostTimeout = TimeSpan.FromSeconds(10);
    /// <summary>
    /// Settings for the outgoing payload: camelCase names and no null properties. No enum converter
    /// is set, because the architecture values are turned into strings with ToString before
    /// serialization.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
    };

    private readonly KioskOptions _options;
    private readonly string _applicationName;
    private readonly IHttpClientFactory _httpFactory;
    private readonly ILogger _logger;
    /// <summary>
    /// Set once when the service is constructed and sent as startedAtUtc in every payload, so it
    /// marks service creation, not the current event.
    /// </summary>
    private readonly DateTime _startedAtUtc = DateTime.UtcNow;

    /// <summary>
    /// _cts and _heartbeatTask stay null when telemetry is disabled, and StopAsync takes a null
    /// _cts to mean nothing was started.
    /// </summary>
    private CancellationTokenSource? _cts;
    private Task? _heartbeatTask;
    /// <summary>
    /// Makes a second DisposeAsync call return without stopping or disposing again.
    /// </summary>
    private bool _disposed;

    public TelemetryService(
        IOptions<KioskOptions> options,
        string applicationName,
        IHttpClientFactory httpFactory,
        ILogger logger)
    {
        _options = options.Value;
        _applicationName = applicationName;
        _httpFactory = httpFactory;
        _logger = logger.ForContext<TelemetryService>();
    }

    public async Task StartAsync(CancellationToken cancellationToken)
    {
        // Only the URL is checked here. If TelemetryToken is missing, the loop still starts, but
        // each SendAsync returns without posting.
        if (string.IsNullOrWhiteSpace(_options.TelemetryUrl))
        {
            _logger.Information("Telemetry disabled — Kiosk:TelemetryUrl not configured");
            return;
        }

        _cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        _logger.Information("Telemetry starting — endpoint={Url}, application={App}, interval={Interval}min",
            _options.TelemetryUrl, _applicationName, _options.HeartbeatIntervalMinutes);

        // The startup post runs on the thread pool and is not awaited, so host startup does not
        // wait on the network. CancellationToken.None only keeps Task.Run from skipping the work;
        // the send itself still observes _cts.Token.
        _ = Task.Run(() => SendAsync("startup", _cts.Token), CancellationToken.None);
        // The task is kept so StopAsync can wait on it. The first heartbeat goes out only after
        // one full interval, because PeriodicTimer does not tick immediately.
        _heartbeatTask = HeartbeatLoopAsync(_cts.Token);
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        if (_cts is null)
        {
            return;
        }

        _logger.Information("Telemetry stopping");
        try
        {
            // Cancelling the shared source ends the heartbeat wait and any in-flight send.
            // Exceptions from cancel callbacks are swallowed so shutdown goes on.
            await _cts.CancelAsync().ConfigureAwait(false);
        }
        catch
        {
            // ignore
        }

        if (_heartbeatTask is not null)
        {
            try
            {
                // Waits at most 2 seconds and ignores the host token, so a slow loop delays
                // shutdown by no more than that. The loop catches its own cancellation, so it
                // normally finishes without throwing.
                await _heartbeatTask.WaitAsync(TimeSpan.FromSeconds(2), CancellationToken.None).ConfigureAwait(false);
            }
            catch (TimeoutException)
            {
                _logger.Warning("Telemetry heartbeat task did not finish within 2s during shutdown");
            }
            catch (OperationCanceledException)
            {
                // expected
            }
        }
    }

    public async ValueTask DisposeAsync()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        // Order matters: StopAsync cancels _cts and waits for the loop, which needs the source
        // still undisposed.
        await StopAsync(CancellationToken.None).ConfigureAwait(false);
        _cts?.Dispose();
    }

    private async Task HeartbeatLoopAsync(CancellationToken ct)
    {
        // Math.Max clamps the interval to at least one minute, so 0 or a negative setting gives a
        // 1-minute heartbeat, while 15 gives 15 minutes.
        var interval = TimeSpan.FromMinutes(Math.Max(1, _options.HeartbeatIntervalMinutes));
        using var timer = new PeriodicTimer(interval);

        try
        {
            // Cancelling ct makes WaitForNextTickAsync throw OperationCanceledException, which is
            // how the loop normally exits. Sends are awaited one at a time, so a slow post delays
            // the next tick rather than overlapping it.
            while (await timer.WaitForNextTickAsync(ct).ConfigureAwait(false))
            {
                await SendAsync("heartbeat", ct).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
            // shutting down
        }
        catch (Exception ex)
        {
            // Any other exception ends the loop for good, with no more heartbeats. It is logged
            // rather than rethrown, so the wait in StopAsync completes normally.
            _logger.Error(ex, "Telemetry heartbeat loop crashed");
        }
    }

    private async Task SendAsync(string eventType, CancellationToken ct)
    {
        var url = _options.TelemetryUrl;
        var token = _options.TelemetryToken;
        // URL and token are read again on every send. If either is blank, the event is skipped
        // silently.
        if (string.IsNullOrWhiteSpace(url) || string.IsNullOrWhiteSpace(token))
        {
            return;
        }

        var payload = BuildPayload(eventType);
        var body = JsonSerializer.Serialize(payload, JsonOpts);

        try
        {
            // A client is taken from the factory on each call; disposing it does not dispose the
            // factory's pooled handler.
            using var client = _httpFactory.CreateClient();
            client.Timeout = PostTimeout;

            using var req = new HttpRequestMessage(HttpMethod.Post, url);
            // TryAddWithoutValidation adds the token as given, with no header format checks.
            req.Headers.TryAddWithoutValidation("X-Kiosk-Token", token);
            // ParseAdd throws a FormatException if the version or application name makes the value
            // unparseable. That exception is inside the try and ends up as a warning below.
            req.Headers.UserAgent.ParseAdd($"WelvoRa-Telemetry/{KioskVersion.Value} ({_applicationName})");
            req.Content = new StringContent(body, Encoding.UTF8, "application/json");

            // ResponseHeadersRead returns once the headers arrive. The body is read only on a
            // non-success status, so it can be logged.
            using var response = await client.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);

            if (response.IsSuccessStatusCode)
            {
                _logger.Information("Telemetry {EventType} accepted ({Status}) by {Url} for {App}",
                    eventType, (int)response.StatusCode, url, _applicationName);
            }
            else
            {
                // The response body is cut to 200 characters to keep the warning bounded.
                var respBody = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                _logger.Warning("Telemetry {EventType} rejected ({Status}) by {Url}: {Body}",
                    eventType, (int)response.StatusCode, url, Truncate(respBody, 200));
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // shutdown
        }
        catch (Exception ex)
        {
            // A cancellation that is not a shutdown lands here as a warning, for example the
            // 10-second PostTimeout expiring. The earlier filter only swallows cancellation caused
            // by ct.
            _logger.Warning(ex, "Telemetry {EventType} POST to {Url} failed", eventType, url);
        }
    }

    /// <summary>
    /// Each property name is already camelCase, and JsonOpts leaves out null values such as an
    /// unset Customer. Both timestamps use whole seconds with T and Z as literal characters, which
    /// holds because both values are UTC.
    /// </summary>
    private object BuildPayload(string eventType) => new
    {
        eventType,
        customer = _options.Customer,
        machineName = Environment.MachineName,
        application = _applicationName,
        kioskVersion = KioskVersion.Value,
        user = new
        {
            domain = Environment.UserDomainName,
            username = Environment.UserName,
        },
        os = Environment.OSVersion.ToString(),
        clrVersion = RuntimeInformation.FrameworkDescription,
        architecture = new
        {
            process = RuntimeInformation.ProcessArchitecture.ToString(),
            os = RuntimeInformation.OSArchitecture.ToString(),
        },
        config = new
        {
            baseUrl = _options.BaseUrl,
            pipeName = _options.PipeName,
            scriptTimeoutMinutes = _options.ScriptTimeoutMinutes,
            pollIntervalMinutes = _options.PollIntervalMinutes,
        },
        processId = Environment.ProcessId,
        startedAtUtc = _startedAtUtc.ToString("yyyy-MM-ddTHH:mm:ssZ"),
        timestampUtc = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ"),
    };

    /// <summary>
    /// Example: a 250-character body becomes its first 200 characters plus an ellipsis, and 200
    /// characters or fewer come back unchanged.
    /// </summary>
    private static string Truncate(string s, int max) =>
        s.Length <= max ? s : s.Substring(0, max) + "…";
}
