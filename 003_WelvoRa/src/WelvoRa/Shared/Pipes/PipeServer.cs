/*
 * Accepts UI clients on a named pipe, reads length-prefixed JSON frames from each, and routes
 * every frame by its "type" field to the install handler, the detection handler or a waiting
 * confirmation. StartAsync launches an accept loop that creates a fresh pipe instance for each
 * client and starts a ServeAsync read loop for it; each live client stays in _connections until
 * its loop ends. Broadcasts and confirmation prompts write to every connection in that set,
 * through each connection's own write lock. RequestConfirmAsync parks a TaskCompletionSource under
 * the request Id, and the matching ConfirmResponse, read on any client's loop, completes it.
 * StopAsync cancels the shared token, awaits the accept loop and disposes the connections still
 * present.
 */
using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using Serilog;
using WelvoRa.Shared.Enums;
using WelvoRa.Shared.Models;
using WelvoRa.Shared.Serialization;

namespace WelvoRa.Shared.Pipes;

/// <summary>
/// Named-pipe server that serves several clients at once, each on its own read loop.
/// </summary>
public sealed class PipeServer : IPipeServer, IAsyncDisposable
{
    private readonly string _pipeName;
    private readonly ILogger _logger;
    /// <summary>
    /// Used as a concurrent set: the accept loop adds, each ServeAsync removes when it ends, and
    /// broadcasts enumerate at the same time. The byte value is only a placeholder, written as 0.
    /// </summary>
    private readonly ConcurrentDictionary<Connection, byte> _connections = new();
    /// <summary>
    /// Keyed by ConfirmRequest.Id. An entry exists only while RequestConfirmAsync awaits it and is
    /// removed either by the matching response in DispatchAsync or by that method's finally.
    /// </summary>
    private readonly ConcurrentDictionary<string, TaskCompletionSource<ConfirmResult>> _pendingConfirms = new();
    /// <summary>
    /// One source cancels the accept loop and every read loop; it stays null until StartAsync runs.
    /// </summary>
    private CancellationTokenSource? _cts;
    private Task? _acceptLoop;

    public event Func<InstallRequest, Task<InstallRequestResult>>? OnInstallRequest;

    public event Func<DetectionRequest, Task>? OnDetectionRequest;

    public PipeServer(string pipeName, ILogger logger)
    {
        _pipeName = pipeName;
        _logger = logger.ForContext<PipeServer>();
    }

    /// <summary>
    /// Returns at once with the accept loop running in the background. The caller's token is not
    /// passed on, so the loop ends only when StopAsync cancels _cts.
    /// </summary>
    public Task StartAsync(CancellationToken cancellationToken)
    {
        _cts = new CancellationTokenSource();
        _acceptLoop = AcceptLoopAsync(_cts.Token);
        _logger.Information("Pipe server listening on '{PipeName}'", _pipeName);
        return Task.CompletedTask;
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        // Returns early if the server never started or was already stopped, so StopAsync followed
        // by DisposeAsync does the work only once.
        if (_cts is null || _cts.IsCancellationRequested) return;
        await _cts.CancelAsync().ConfigureAwait(false);
        if (_acceptLoop is not null) await _acceptLoop.ConfigureAwait(false);
        // Closes every pipe still in the set. A read loop's finally may dispose the same
        // connection again afterwards.
        foreach (var connection in _connections.Keys)
            await connection.DisposeAsync().ConfigureAwait(false);
        _logger.Information("Pipe server on '{PipeName}' stopped", _pipeName);
    }

    public async ValueTask DisposeAsync()
    {
        // Stops first so the token source is cancelled before it is disposed.
        await StopAsync(CancellationToken.None).ConfigureAwait(false);
        _cts?.Dispose();
    }

    public Task SendStatusAsync(InstallStatusResponse status, CancellationToken cancellationToken) =>
        BroadcastAsync(status, cancellationToken);

    public Task SendDetectionResultsAsync(DetectionResults results, CancellationToken cancellationToken) =>
        BroadcastAsync(results, cancellationToken);

    public async Task<ConfirmResult> RequestConfirmAsync(ConfirmRequest request, CancellationToken cancellationToken)
    {
        // Fails fast when no client could answer, instead of waiting until cancellation.
        if (_connections.IsEmpty)
            throw new InvalidOperationException("No kiosk client is connected to answer the confirmation.");

        // Without RunContinuationsAsynchronously, TrySetResult in DispatchAsync would run the
        // awaiting install code inline on that client's read loop, which would stop the loop from
        // reading further frames until that code yields.
        var tcs = new TaskCompletionSource<ConfirmResult>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Registered before the broadcast, so a response that arrives quickly still finds its
        // entry.
        _pendingConfirms[request.Id] = tcs;
        try
        {
            await BroadcastAsync(request, cancellationToken).ConfigureAwait(false);
            // The first matching response from any client wins; cancellation ends the wait with
            // OperationCanceledException, and the finally drops the entry either way.
            return await tcs.Task.WaitAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _pendingConfirms.TryRemove(request.Id, out _);
        }
    }

    /// <summary>
    /// Each pass creates one pipe instance, waits for a client, hands the connected instance to its
    /// own read loop and loops to create the next; MaxAllowedServerInstances lets these instances
    /// coexist under one name.
    /// </summary>
    private async Task AcceptLoopAsync(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            NamedPipeServerStream? pipe = null;
            try
            {
                pipe = CreatePipe();
                await pipe.WaitForConnectionAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Cancelled while waiting: the unconnected instance is disposed and the loop ends.
                pipe?.Dispose();
                break;
            }
            catch (Exception ex)
            {
                pipe?.Dispose();
                _logger.Error(ex, "Pipe server failed to accept a connection on '{PipeName}'", _pipeName);
                // Any other failure, including one in CreatePipe, is retried after a one-second
                // pause so a persistent error cannot spin the loop; cancellation during the pause
                // ends it.
                try { await Task.Delay(TimeSpan.FromSeconds(1), cancellationToken).ConfigureAwait(false); }
                catch (OperationCanceledException) { break; }
                continue;
            }

            var connection = new Connection(pipe);
            _connections[connection] = 0;
            _logger.Information("Pipe client connected ({Count} connected)", _connections.Count);
            // The task is discarded because ServeAsync catches its own exceptions and removes the
            // connection itself.
            _ = ServeAsync(connection, cancellationToken);
        }
    }

    private NamedPipeServerStream CreatePipe()
    {
        if (OperatingSystem.IsWindows())
        {
            // The service runs as LocalSystem; the UI runs as the signed-in user.
            var security = new PipeSecurity();
            // Any authenticated user may read and write, so the UI under the signed-in user's
            // account can connect.
            security.AddAccessRule(new PipeAccessRule(
                new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null),
                PipeAccessRights.ReadWrite, AccessControlType.Allow));
            // The process's own account keeps full control, which lets it create further instances
            // of the same pipe name.
            security.AddAccessRule(new PipeAccessRule(
                WindowsIdentity.GetCurrent().User!, PipeAccessRights.FullControl, AccessControlType.Allow));
            return NamedPipeServerStreamAcl.Create(_pipeName, PipeDirection.InOut,
                NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte,
                PipeOptions.Asynchronous, 0, 0, security);
        }

        // Outside Windows the instance is created with default access rules.
        return new NamedPipeServerStream(_pipeName, PipeDirection.InOut,
            NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
    }

    private async Task ServeAsync(Connection connection, CancellationToken cancellationToken)
    {
        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                var data = await PipeMessageFraming.ReadMessageAsync(connection.Pipe, cancellationToken).ConfigureAwait(false);
                // Null means the client closed cleanly between frames, so the loop ends without a
                // warning. Frames are handled one at a time per client, so a slow dispatch delays
                // this client's next frame.
                if (data is null) break;
                await DispatchAsync(connection, Encoding.UTF8.GetString(data), cancellationToken).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Server stopping
        }
        catch (Exception ex)
        {
            // Bad frame lengths, frames cut short and I/O errors end only this client's
            // connection.
            _logger.Warning(ex, "Pipe client connection ended with an error");
        }
        finally
        {
            // Removed before disposal so broadcasts stop choosing this connection.
            _connections.TryRemove(connection, out _);
            await connection.DisposeAsync().ConfigureAwait(false);
            _logger.Information("Pipe client disconnected ({Count} connected)", _connections.Count);
        }
    }

    /// <summary>
    /// The JSON is parsed once to read "type", then deserialized again into the concrete record.
    /// Only JsonException is caught here; an exception from a handler reaches ServeAsync and ends
    /// this client's connection.
    /// </summary>
    private async Task DispatchAsync(Connection connection, string json, CancellationToken cancellationToken)
    {
        try
        {
            string? type;
            using (var doc = JsonDocument.Parse(json))
                type = doc.RootElement.TryGetProperty("type", out var typeProp) ? typeProp.GetString() : null;

            switch (type)
            {
                case PipeMessageTypes.InstallRequest:
                // Both message types share the InstallRequest record and one handler.
                case PipeMessageTypes.WingetUpgradeRequest:
                    var request = JsonSerializer.Deserialize<InstallRequest>(json, KioskJsonOptions.Default)!;
                    // With no handler, the request is logged and dropped, and no reply is written.
                    if (OnInstallRequest is not { } onInstall)
                    {
                        _logger.Warning("{Type} for '{PackageId}' arrived but no handler is registered", type, request.PackageId);
                        return;
                    }
                    // Awaited on the read loop, so the handler should return its Immediate reply
                    // quickly and leave long work to AfterResponseAsync.
                    var result = await onInstall(request).ConfigureAwait(false);
                    try
                    {
                        // The reply goes only to the requesting connection, not to every client.
                        await connection.WriteAsync(Serialize(result.Immediate), cancellationToken).ConfigureAwait(false);
                    }
                    finally
                    {
                        // Off the read loop: the callback may wait for a ConfirmResponse read by this loop.
                        // It runs even when the reply could not be written, so accepted work always ends.
                        if (result.AfterResponseAsync is { } afterResponse)
                            _ = Task.Run(() => afterResponse(cancellationToken), CancellationToken.None);
                    }
                    break;

                case PipeMessageTypes.DetectionRequest:
                    var detectionRequest = JsonSerializer.Deserialize<DetectionRequest>(json, KioskJsonOptions.Default)!;
                    if (OnDetectionRequest is { } onDetection)
                        _ = Task.Run(() => onDetection(detectionRequest), CancellationToken.None);
                    break;

                case PipeMessageTypes.ConfirmResponse:
                    var response = JsonSerializer.Deserialize<ConfirmResponse>(json, KioskJsonOptions.Default)!;
                    // TryRemove lets only the first response for an Id count. A second client's
                    // answer, or one that arrives after the wait ended, finds no entry and is
                    // ignored.
                    if (_pendingConfirms.TryRemove(response.Id, out var pending))
                        pending.TrySetResult(response.Result);
                    break;

                default:
                    _logger.Warning("Received pipe message with unknown type '{MessageType}'", type);
                    break;
            }
        }
        catch (JsonException ex)
        {
            _logger.Error(ex, "Failed to parse pipe message");
        }
    }

    /// <summary>
    /// Serializes once and writes to each connection in turn, so a slow client delays the rest. A
    /// failing client is logged and skipped, while cancellation stops the whole broadcast.
    /// </summary>
    private async Task BroadcastAsync<T>(T message, CancellationToken cancellationToken)
    {
        var data = Serialize(message);
        foreach (var connection in _connections.Keys)
        {
            try
            {
                await connection.WriteAsync(data, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.Warning(ex, "Failed to send {MessageType} to a pipe client", typeof(T).Name);
            }
        }
    }

    /// <summary>
    /// Uses the same options as deserialization, so property names match in both directions.
    /// </summary>
    private static byte[] Serialize<T>(T message) => JsonSerializer.SerializeToUtf8Bytes(message, KioskJsonOptions.Default);

    /// <summary>One connected client; writes are serialized so frames cannot interleave.</summary>
    private sealed class Connection(NamedPipeServerStream pipe) : IAsyncDisposable
    {
        /// <summary>
        /// A single permit keeps a broadcast and a direct reply on the same pipe from interleaving
        /// header and body bytes.
        /// </summary>
        private readonly SemaphoreSlim _writeLock = new(1, 1);

        public NamedPipeServerStream Pipe { get; } = pipe;

        public async Task WriteAsync(byte[] data, CancellationToken cancellationToken)
        {
            await _writeLock.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                await PipeMessageFraming.WriteMessageAsync(Pipe, data, cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                _writeLock.Release();
            }
        }

        public ValueTask DisposeAsync() => Pipe.DisposeAsync();
    }
}
