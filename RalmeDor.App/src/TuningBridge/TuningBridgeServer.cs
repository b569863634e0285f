/*
 * Hosts a single-client named pipe server on a background task and hands each received line to the
 * command router, writing back one response per line. Start creates a cancellation source and
 * launches the accept loop. StopAsync takes the shared state under the lock, cancels, disposes the
 * current session and then waits for the loop. PublishEventAsync reads the same current-session
 * field to push events, and each write of that field goes through _sync. After a disconnect or a
 * non-cancellation error, the loop opens a fresh pipe instance and waits again.
 */
using System.Buffers;
using System.IO.Pipes;
using System.Text.Json;
using Serilog;
using RalmeDor.App.TuningBridge.Contracts;

namespace RalmeDor.App.TuningBridge;

/// <summary>
/// Local named-pipe bridge that exposes the existing app runtime through a small
/// line-based JSON protocol for a tuning client.
/// </summary>
public sealed class TuningBridgeServer : ITuningBridgeServer
{
    private static readonly ILogger Log = Serilog.Log.ForContext<TuningBridgeServer>();

    private readonly TuningCommandRouter _router;
    private readonly DiagnosticEventPublisher _diagnostics;
    private CancellationTokenSource? _cts;
    private Task? _acceptLoop;
    private TuningBridgeClientSession? _currentClient;
    /// <summary>
    /// Lock for swapping _cts, _acceptLoop and _currentClient between callers and the accept loop
    /// task.
    /// </summary>
    private readonly object _sync = new();

    public TuningBridgeServer(
        string pipeName,
        TuningCommandRouter router,
        DiagnosticEventPublisher diagnostics)
    {
        // A blank or whitespace name falls back to a fixed default; any other name is trimmed, so
        // " x " and "x" open the same pipe.
        PipeName = string.IsNullOrWhiteSpace(pipeName)
            ? "ObvovoDirector.LocalBridge.v1"
            : pipeName.Trim();
        _router = router ?? throw new ArgumentNullException(nameof(router));
        _diagnostics = diagnostics ?? throw new ArgumentNullException(nameof(diagnostics));
    }

    public string PipeName { get; }
    /// <summary>
    /// True from Start until StopAsync clears the source; a second Start in that window returns
    /// without launching another loop.
    /// </summary>
    public bool IsRunning => _cts is not null && !_cts.IsCancellationRequested;
    public bool IsClientConnected => _currentClient is not null && _currentClient.IsConnected;

    public void Start()
    {
        lock (_sync)
        {
            if (IsRunning)
                return;

            _cts = new CancellationTokenSource();
            _acceptLoop = Task.Run(() => AcceptLoopAsync(_cts.Token));
        }
    }

    public async Task StopAsync(CancellationToken ct = default)
    {
        CancellationTokenSource? cts;
        Task? acceptLoop;
        TuningBridgeClientSession? client;

        // Taking and nulling all three fields in one locked step means a concurrent stop sees null
        // and returns, and Start can begin a new run at once.
        lock (_sync)
        {
            cts = _cts;
            acceptLoop = _acceptLoop;
            client = _currentClient;
            _cts = null;
            _acceptLoop = null;
            _currentClient = null;
        }

        if (cts is null)
            return;

        // Cancels first so the connection wait ends. Teardown errors are swallowed so shutdown
        // always reaches the final dispose.
        try { cts.Cancel(); } catch { }
        try
        {
            // The read loop calls ReadLineAsync without a token, so cancellation alone cannot end
            // a pending read. For that reason, the session is disposed before the loop is awaited.
            if (client is not null)
                await client.DisposeAsync().ConfigureAwait(false);
        }
        catch { }

        try
        {
            if (acceptLoop is not null)
                await acceptLoop.ConfigureAwait(false);
        }
        catch { }

        cts.Dispose();
    }

    public async Task PublishEventAsync(string eventName, object payload, CancellationToken ct = default)
    {
        TuningBridgeClientSession? client;
        lock (_sync)
        {
            client = _currentClient;
        }

        // With no connected client, the event is dropped; nothing is queued for a later client.
        if (client is null || !client.IsConnected)
            return;

        try
        {
            await client.SendEventAsync(new TuningBridgeEventEnvelope
            {
                Name = eventName,
                Payload = payload
            }, ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Send failures are logged and not rethrown, so a dropped connection does not surface
            // to the code publishing the event.
            Log.Warning(ex, "[TUNING_BRIDGE_EVENT_SEND_FAIL] Event={Event}", eventName);
        }
    }

    private async Task AcceptLoopAsync(CancellationToken ct)
    {
        Log.Information("[TUNING_BRIDGE_START] Pipe={Pipe}", PipeName);

        while (!ct.IsCancellationRequested)
        {
            NamedPipeServerStream? serverStream = null;
            TuningBridgeClientSession? client = null;

            try
            {
                // A maximum of one instance allows only one client at a time. The next client can
                // connect only after this session ends and the loop creates a new instance.
                serverStream = new NamedPipeServerStream(
                    PipeName,
                    PipeDirection.InOut,
                    1,
                    PipeTransmissionMode.Byte,
                    PipeOptions.Asynchronous);

                await serverStream.WaitForConnectionAsync(ct).ConfigureAwait(false);
                client = new TuningBridgeClientSession(serverStream);
                lock (_sync)
                {
                    _currentClient = client;
                }

                _diagnostics.PublishInfo(
                    "TB_CLIENT_CONNECTED",
                    "Bridge",
                    "Director client connected.",
                    $"Pipe={PipeName}");

                // Requests are handled strictly one at a time: each line is routed and its
                // response sent before the next line is read.
                while (!ct.IsCancellationRequested && client.IsConnected)
                {
                    var line = await client.ReadLineAsync().ConfigureAwait(false);
                    if (line is null)
                        break;

                    var outgoing = await _router.RouteAsync(line, ct).ConfigureAwait(false);
                    await client.SendResponseAsync(outgoing, ct).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation leaves the whole loop. Any other exception is logged and published,
                // and then the loop retries with a new pipe.
                break;
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "[TUNING_BRIDGE_ACCEPT_FAIL] Pipe={Pipe}", PipeName);
                _diagnostics.PublishError(
                    "TB_ACCEPT_FAIL",
                    "Bridge",
                    "Bridge accept loop failed.",
                    ex.Message,
                    "Inspect the pipe server lifecycle and the client connection state.");
            }
            finally
            {
                lock (_sync)
                {
                    // Clears the field only if it still points at this session, so a value already
                    // cleared or replaced elsewhere is left alone.
                    if (ReferenceEquals(_currentClient, client))
                        _currentClient = null;
                }

                if (client is not null)
                {
                    // Once a session wraps the stream, the session is disposed instead of the raw
                    // stream.
                    try { await client.DisposeAsync().ConfigureAwait(false); }
                    catch { }
                }
                else
                {
                    try { serverStream?.Dispose(); }
                    catch { }
                }
            }
        }

        Log.Information("[TUNING_BRIDGE_STOP] Pipe={Pipe}", PipeName);
    }
}
