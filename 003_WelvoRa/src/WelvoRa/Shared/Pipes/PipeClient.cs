/*
 * Connects to a local named pipe as a client, sends UTF-8 JSON messages framed by
 * PipeMessageFraming, and runs a background read loop that routes each incoming message by its
 * "type" property. ConnectAsync must succeed before any send, because it creates the pipe and
 * starts ReadLoopAsync. An install request places a TaskCompletionSource in a shared field, and
 * the next InstallStatus message completes it. Status messages that arrive while no request is
 * waiting go to OnStatusUpdate instead. Confirm requests run on a pool task and write the
 * handler's reply back, and every outbound write takes the same semaphore. DisconnectAsync and
 * DisposeAsync cancel the loop, wait for it to finish, and then dispose the pipe.
 */
using System.IO.Pipes;
using System.Security.Principal;
using Serilog;
using WelvoRa.Shared.Enums;
using WelvoRa.Shared.Models;
using WelvoRa.Shared.Serialization;
using System.Text.Json;

namespace WelvoRa.Shared.Pipes;

public sealed class PipeClient : IPipeClient, IAsyncDisposable
{
    // How long ConnectAsync waits for the service before it gives up with a TimeoutException.
    private const int ConnectTimeoutMilliseconds = 5000;

    private readonly string _pipeName;
    private readonly ILogger _logger;
    /// <summary>
    /// Null until ConnectAsync creates it, and null again after CleanupPipeAsync. Each method reads
    /// it once into a local and checks IsConnected before using that local.
    /// </summary>
    private NamedPipeClientStream? _pipe;
    /// <summary>
    /// Linked to the token passed to ConnectAsync, so cancelling either that token or this source
    /// stops the read loop.
    /// </summary>
    private CancellationTokenSource? _readLoopCts;
    /// <summary>
    /// Awaited by DisconnectAsync and DisposeAsync, so the pipe is disposed only after the loop has
    /// stopped reading from it.
    /// </summary>
    private Task? _readLoopTask;

    // Serializes outbound writes (install requests, detection requests and
    // confirmation responses) so that frames cannot be torn.
    private readonly SemaphoreSlim _writeLock = new(1, 1);

    // Resolves when the immediate response arrives; cancelled on disconnect.
    private TaskCompletionSource<InstallStatusResponse>? _immediateResponseTcs;

    /// <summary>
    /// Set only by DisposeAsync. After that, ConnectAsync and both send methods throw
    /// ObjectDisposedException, and a second DisposeAsync returns at once.
    /// </summary>
    private bool _disposed;

    /// <summary>
    /// Raised when the service sends a status update (success or error).
    /// </summary>
    public event Action<InstallStatusResponse>? OnStatusUpdate;

    /// <summary>
    /// Raised when the service pushes a <c>ConfirmRequest</c>. The handler is
    /// invoked on a background task; the returned <see cref="ConfirmResponse"/>
    /// is serialized and written back.
    /// </summary>
    public event Func<ConfirmRequest, Task<ConfirmResponse>>? OnConfirmRequest;

    /// <summary>
    /// Raised inline on the read loop, so a slow handler delays reading of the next message.
    /// </summary>
    public event Action<DetectionResults>? OnDetectionResults;

    /// <summary>
    /// Whether the pipe is currently connected.
    /// </summary>
    public bool IsConnected => _pipe?.IsConnected ?? false;

    public PipeClient(string pipeName, ILogger logger)
    {
        _pipeName = pipeName;
        _logger = logger.ForContext<PipeClient>();
    }

    /// <summary>
    /// Returns false instead of throwing on cancellation, timeout or any other connect failure,
    /// after disposing the half-built pipe. It throws only when the client is already disposed.
    /// </summary>
    public async Task<bool> ConnectAsync(CancellationToken cancellationToken)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);

        try
        {
            // Server name "." means the local machine. Identification lets the server learn the
            // client's identity without being able to impersonate it.
            _pipe = new NamedPipeClientStream(
                serverName: ".",
                pipeName: _pipeName,
                direction: PipeDirection.InOut,
                options: PipeOptions.Asynchronous,
                impersonationLevel: TokenImpersonationLevel.Identification);

            _logger.Information("Connecting to pipe '{PipeName}'...", _pipeName);

            // Waits at most ConnectTimeoutMilliseconds (5000 ms). On expiry a TimeoutException is
            // thrown, which the second catch handles.
            await _pipe.ConnectAsync(ConnectTimeoutMilliseconds, cancellationToken).ConfigureAwait(false);

            _logger.Information("Connected to pipe '{PipeName}'", _pipeName);

            // Start the read loop to listen for service responses
            _readLoopCts?.Dispose();
            // The loop task is stored but not awaited, so ConnectAsync returns true while reading
            // continues in the background.
            _readLoopCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            _readLoopTask = ReadLoopAsync(_readLoopCts.Token);

            return true;
        }
        catch (OperationCanceledException)
        {
            _logger.Warning("Connection to pipe '{PipeName}' was cancelled", _pipeName);
            await CleanupPipeAsync().ConfigureAwait(false);
            return false;
        }
        catch (TimeoutException)
        {
            _logger.Warning("Connection to pipe '{PipeName}' timed out — service may not be running", _pipeName);
            await CleanupPipeAsync().ConfigureAwait(false);
            return false;
        }
        catch (Exception ex)
        {
            _logger.Warning(ex, "Failed to connect to pipe '{PipeName}'", _pipeName);
            await CleanupPipeAsync().ConfigureAwait(false);
            return false;
        }
    }

    /// <summary>
    /// Returns the first InstallStatus message handled after this request registers its completion
    /// source. It throws InvalidOperationException when not connected, and
    /// OperationCanceledException when the token fires. It throws IOException when the read loop
    /// ends before any reply arrives.
    /// </summary>
    public async Task<InstallStatusResponse> SendInstallRequestAsync(
        InstallRequest request, CancellationToken cancellationToken)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);

        var pipe = _pipe;
        if (pipe is not { IsConnected: true })
        {
            throw new InvalidOperationException("Not connected to the pipe server.");
        }

        // RunContinuationsAsynchronously keeps the caller's continuation off the read loop when
        // HandleInstallStatusMessage calls TrySetResult. Otherwise the caller's continuation could
        // run inline on the read loop and stall reading.
        var tcs = new TaskCompletionSource<InstallStatusResponse>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        // Publishing the source before the write means a reply that arrives right after the frame
        // is sent always finds it. Only one pending install request is tracked at a time.
        Interlocked.Exchange(ref _immediateResponseTcs, tcs);

        try
        {
            var json = JsonSerializer.Serialize(request, KioskJsonOptions.Default);
            var data = System.Text.Encoding.UTF8.GetBytes(json);

            // Serialization happens before the lock is taken, so the lock is held only for the
            // frame write itself.
            await _writeLock.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                await PipeMessageFraming.WriteMessageAsync(pipe, data, cancellationToken)
                    .ConfigureAwait(false);
            }
            finally
            {
                _writeLock.Release();
            }

            _logger.Information(
                "Sent InstallRequest for package '{PackageId}' (PreInstall: {HasPreInstall})",
                request.PackageId, request.PreInstall is not null);

            // Cancelling the token faults the task with TaskCanceledException, which reaches the
            // catch below. Disposing the registration on return removes the callback.
            using var registration = cancellationToken.Register(() =>
                tcs.TrySetCanceled(cancellationToken));

            // Completes from HandleInstallStatusMessage with a response, or from the end of
            // ReadLoopAsync with an IOException.
            return await tcs.Task.ConfigureAwait(false);
        }
        catch
        {
            // Clear stale TCS on send failure so a following install's
            // final status doesn't land on a request that already gave up.
            Interlocked.CompareExchange(ref _immediateResponseTcs, null, tcs);
            // The compare-exchange clears the field only if it still holds this request's source,
            // so a newer request's source is left in place.
            throw;
        }
    }

    /// <summary>
    /// Completes once the frame is written. The service's answer arrives later and separately
    /// through OnDetectionResults. It throws InvalidOperationException when not connected.
    /// </summary>
    public async Task SendDetectionRequestAsync(DetectionRequest request, CancellationToken cancellationToken)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);

        var pipe = _pipe;
        if (pipe is not { IsConnected: true })
        {
            throw new InvalidOperationException("Not connected to the pipe server.");
        }

        var json = JsonSerializer.Serialize(request, KioskJsonOptions.Default);
        var data = System.Text.Encoding.UTF8.GetBytes(json);

        await _writeLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await PipeMessageFraming.WriteMessageAsync(pipe, data, cancellationToken)
                .ConfigureAwait(false);
        }
        finally
        {
            _writeLock.Release();
        }

        // A null PackageId is logged as "<all>".
        _logger.Information("Sent DetectionRequest (packageId={PackageId})", request.PackageId ?? "<all>");
    }

    /// <summary>
    /// Cancels first so the loop's pending read returns, then waits for the loop to exit, and only
    /// then disposes the pipe. Unlike the send methods, it does not check _disposed.
    /// </summary>
    public async Task DisconnectAsync()
    {
        _logger.Information("Disconnecting from pipe '{PipeName}'", _pipeName);

        if (_readLoopCts is not null)
        {
            await _readLoopCts.CancelAsync().ConfigureAwait(false);
        }

        if (_readLoopTask is not null)
        {
            try
            {
                await _readLoopTask.ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Expected during disconnect
            }
        }

        // Setting _pipe to null makes IsConnected false. The loop's exit path has already failed
        // any pending install request with IOException.
        await CleanupPipeAsync().ConfigureAwait(false);

        _logger.Information("Disconnected from pipe '{PipeName}'", _pipeName);
    }

    /// <summary>
    /// Follows the same cancel, await and cleanup order as DisconnectAsync, then disposes the
    /// semaphore and the token source.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (_disposed) return;
        _disposed = true;

        if (_readLoopCts is not null)
        {
            await _readLoopCts.CancelAsync().ConfigureAwait(false);
        }

        if (_readLoopTask is not null)
        {
            try
            {
                await _readLoopTask.ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Expected during disposal
            }
        }

        await CleanupPipeAsync().ConfigureAwait(false);

        _writeLock.Dispose();
        _readLoopCts?.Dispose();
    }

    // ---- Private methods ---------------------------------------------------

    private async Task ReadLoopAsync(CancellationToken cancellationToken)
    {
        // Reads and handles one message per iteration before reading the next. The loop ends on
        // cancellation, a disconnected pipe, a null message, or any exception, and each exception
        // is logged, not rethrown. After any exit, a pending install request is failed with
        // IOException so its caller does not wait forever.
        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                // Re-read on every pass because CleanupPipeAsync may have cleared the field since
                // the last message.
                var pipe = _pipe;
                if (pipe is not { IsConnected: true })
                {
                    break;
                }

                var data = await PipeMessageFraming.ReadMessageAsync(pipe, cancellationToken)
                    .ConfigureAwait(false);

                if (data is null)
                {
                    // Pipe disconnected gracefully
                    _logger.Information("Pipe server disconnected");
                    break;
                }

                var json = System.Text.Encoding.UTF8.GetString(data);
                _logger.Debug("Received message: {MessageJson}", json);

                // Install status and detection results are handled on this loop before the next
                // read; only confirm requests are handed off.
                ProcessReceivedMessage(json, cancellationToken);
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Expected during disconnect
        }
        catch (IOException ioEx)
        {
            _logger.Error(ioEx, "Pipe I/O error in read loop — server likely disconnected");
        }
        catch (InvalidOperationException invEx)
        {
            _logger.Error(invEx, "Invalid message received in read loop — discarding");
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Unexpected error in read loop");
        }

        // Signal any pending request that the connection was lost
        Interlocked.Exchange(ref _immediateResponseTcs, null)
            ?.TrySetException(new IOException("Disconnected from pipe server."));
    }

    /// <summary>
    /// Parses the JSON once only to read "type", which is compared case-insensitively. The matching
    /// handler then deserializes the full text again. A missing "type" gives null and falls to the
    /// unknown-type branch. A "type" that is not a JSON string makes GetString throw
    /// InvalidOperationException, which is not caught here and reaches ReadLoopAsync.
    /// </summary>
    private void ProcessReceivedMessage(string json, CancellationToken cancellationToken)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var type = doc.RootElement.TryGetProperty("type", out var typeProp)
                ? typeProp.GetString()
                : null;

            if (string.Equals(type, PipeMessageTypes.InstallStatus, StringComparison.OrdinalIgnoreCase))
            {
                HandleInstallStatusMessage(json);
            }
            else if (string.Equals(type, PipeMessageTypes.ConfirmRequest, StringComparison.OrdinalIgnoreCase))
            {
                // Handed to the thread pool so a handler that waits, for example on user input,
                // does not block the read loop. The returned task is discarded, and
                // HandleConfirmRequestMessageAsync catches its own send errors.
                _ = Task.Run(() => HandleConfirmRequestMessageAsync(json, cancellationToken), cancellationToken);
            }
            else if (string.Equals(type, PipeMessageTypes.DetectionResults, StringComparison.OrdinalIgnoreCase))
            {
                HandleDetectionResultsMessage(json);
            }
            else
            {
                _logger.Warning("Received message with unknown type '{MessageType}'", type);
            }
        }
        catch (JsonException ex)
        {
            // Malformed JSON is logged and dropped, and the read loop goes on to the next message.
            _logger.Error(ex, "Failed to parse pipe message");
        }
    }

    /// <summary>
    /// Each status goes to exactly one place. It goes to the pending install request if one is
    /// waiting, and otherwise to OnStatusUpdate. So with one request outstanding, the first status
    /// completes that request and every later status is raised as an event.
    /// </summary>
    private void HandleInstallStatusMessage(string json)
    {
        try
        {
            var response = JsonSerializer.Deserialize<InstallStatusResponse>(json, KioskJsonOptions.Default);
            if (response is null)
            {
                _logger.Warning("Failed to deserialize InstallStatus response");
                return;
            }

            _logger.Debug(
                "Received status {Status} for package '{PackageId}'",
                response.Status, response.PackageId);

            // Dispatch: immediate response first, then status callback
            var tcs = Interlocked.Exchange(ref _immediateResponseTcs, null);
            if (tcs is not null)
            {
                tcs.TrySetResult(response);
            }
            else
            {
                OnStatusUpdate?.Invoke(response);
            }
        }
        catch (JsonException ex)
        {
            _logger.Error(ex, "Failed to deserialize InstallStatus");
        }
    }

    private void HandleDetectionResultsMessage(string json)
    {
        try
        {
            // Deserialization is separate from the type check, so a message whose body lacks
            // Results only fails here and is logged below.
            var results = JsonSerializer.Deserialize<DetectionResults>(json, KioskJsonOptions.Default);
            if (results is null)
            {
                _logger.Warning("Failed to deserialize DetectionResults");
                return;
            }

            _logger.Debug(
                "Received DetectionResults: {Count} entries (detectedAtUtc={DetectedAtUtc:o})",
                results.Results.Count, results.DetectedAtUtc);

            OnDetectionResults?.Invoke(results);
        }
        catch (JsonException ex)
        {
            _logger.Error(ex, "Failed to deserialize DetectionResults");
        }
    }

    /// <summary>
    /// Handles an incoming <c>ConfirmRequest</c>: deserializes the payload,
    /// dispatches to the registered <see cref="OnConfirmRequest"/> handler,
    /// and writes the handler's <see cref="ConfirmResponse"/> back on the
    /// same pipe stream.
    /// </summary>
    private async Task HandleConfirmRequestMessageAsync(
        string json, CancellationToken cancellationToken)
    {
        // A reply is sent in every case except when the payload fails to deserialize or
        // deserializes to null. With no handler registered, or when the handler throws, the reply
        // is No.
        ConfirmRequest? request;
        try
        {
            request = JsonSerializer.Deserialize<ConfirmRequest>(json, KioskJsonOptions.Default);
        }
        catch (JsonException ex)
        {
            _logger.Error(ex, "Failed to deserialize ConfirmRequest");
            return;
        }

        if (request is null)
        {
            _logger.Warning("ConfirmRequest deserialized to null");
            return;
        }

        _logger.Information(
            "Received ConfirmRequest {Id} for package '{PackageId}': title='{Title}'",
            request.Id, request.PackageId, request.Title);

        // Copying the event to a local means an unsubscribe between the null check and the call
        // cannot cause a null invocation.
        var handler = OnConfirmRequest;
        if (handler is null)
        {
            _logger.Warning(
                "ConfirmRequest {Id} arrived but no handler is registered — replying No",
                request.Id);
            await SendConfirmResponseInternalAsync(
                new ConfirmResponse(
                    Type: PipeMessageTypes.ConfirmResponse,
                    Id: request.Id,
                    Result: ConfirmResult.No,
                    Timestamp: DateTime.UtcNow),
                cancellationToken).ConfigureAwait(false);
            return;
        }

        ConfirmResponse response;
        try
        {
            // The handler's response is sent as returned; its Id is not compared with request.Id.
            response = await handler(request).ConfigureAwait(false);
            _logger.Information(
                "Handler answered ConfirmRequest {Id} with {Result}",
                response.Id, response.Result);
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "ConfirmRequest handler threw — replying No for id {Id}", request.Id);
            response = new ConfirmResponse(
                Type: PipeMessageTypes.ConfirmResponse,
                Id: request.Id,
                Result: ConfirmResult.No,
                Timestamp: DateTime.UtcNow);
        }

        await SendConfirmResponseInternalAsync(response, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Writes a <see cref="ConfirmResponse"/> to the pipe. Serialized under
    /// <see cref="_writeLock"/> so it cannot interleave with an install request
    /// being written from a concurrent caller.
    /// </summary>
    private async Task SendConfirmResponseInternalAsync(
        ConfirmResponse response, CancellationToken cancellationToken)
    {
        // Errors, including cancellation while waiting for the lock, are logged and never
        // rethrown. This runs on a discarded Task.Run task, where a thrown exception would go
        // unobserved.
        var pipe = _pipe;
        if (pipe is not { IsConnected: true })
        {
            _logger.Warning("Cannot send ConfirmResponse {Id} — pipe is not connected", response.Id);
            return;
        }

        var json = JsonSerializer.Serialize(response, KioskJsonOptions.Default);
        var data = System.Text.Encoding.UTF8.GetBytes(json);

        try
        {
            await _writeLock.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                await PipeMessageFraming.WriteMessageAsync(pipe, data, cancellationToken)
                    .ConfigureAwait(false);
            }
            finally
            {
                _writeLock.Release();
            }

            _logger.Information(
                "Sent ConfirmResponse {Id} ({Result}) back to service",
                response.Id, response.Result);
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Failed to send ConfirmResponse {Id} — service may have disconnected", response.Id);
        }
    }

    /// <summary>
    /// Clears the field before disposing, so concurrent readers of _pipe see null and report not
    /// connected instead of using a stream being disposed.
    /// </summary>
    private async Task CleanupPipeAsync()
    {
        var pipe = _pipe;
        if (pipe is not null)
        {
            _pipe = null;
            await pipe.DisposeAsync().ConfigureAwait(false);
        }
    }
}
