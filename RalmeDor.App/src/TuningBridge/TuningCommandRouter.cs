/*
 * Turns one raw JSON line from the bridge into one response envelope. RouteAsync parses the
 * envelope, switches on the command name and decodes the payload where a command needs one. It
 * then calls the runtime tuning state, snapshot builder, diagnostics publisher or preview handler,
 * and wraps the result with Ok or Fail. Blank input, bad JSON, a missing name, an unknown command
 * and handler exceptions all come back as Fail envelopes. Commands that change tuning state also
 * publish an info diagnostic and answer with a fresh state snapshot.
 */
using System.Text.Json;
using Serilog;
using RalmeDor.App.TuningBridge.Contracts;

namespace RalmeDor.App.TuningBridge;

/// <summary>
/// Routes tuning client commands into the existing app runtime state.
/// </summary>
public sealed class TuningCommandRouter
{
    private static readonly ILogger Log = Serilog.Log.ForContext<TuningCommandRouter>();

    private readonly RuntimeTuningState _runtimeState;
    private readonly DiagnosticEventPublisher _diagnostics;
    private readonly ActiveCardSnapshotBuilder _snapshotBuilder;
    private readonly PreviewRequestHandler _previewHandler;
    private readonly BridgeCapabilitiesDto _capabilities;

    public TuningCommandRouter(
        RuntimeTuningState runtimeState,
        DiagnosticEventPublisher diagnostics,
        ActiveCardSnapshotBuilder snapshotBuilder,
        PreviewRequestHandler previewHandler,
        string pipeName)
    {
        _runtimeState = runtimeState ?? throw new ArgumentNullException(nameof(runtimeState));
        _diagnostics = diagnostics ?? throw new ArgumentNullException(nameof(diagnostics));
        _snapshotBuilder = snapshotBuilder ?? throw new ArgumentNullException(nameof(snapshotBuilder));
        _previewHandler = previewHandler ?? throw new ArgumentNullException(nameof(previewHandler));
        // Built once here. Only SupportsFullRenderTrigger is false, and no command in the switch
        // triggers a full render; ApiVersion and Runtime keep the DTO defaults.
        _capabilities = new BridgeCapabilitiesDto
        {
            PipeName = pipeName,
            SupportsDiagnosticsStream = true,
            SupportsActiveCardSnapshot = true,
            SupportsPreview = true,
            SupportsRuntimeOverrides = true,
            SupportsProfiles = true,
            SupportsFullRenderTrigger = false
        };
    }

    public async Task<TuningBridgeOutgoingEnvelope> RouteAsync(string rawLine, CancellationToken ct)
    {
        // Checked before parsing, so no RequestId can be echoed for blank input.
        if (string.IsNullOrWhiteSpace(rawLine))
            return Fail(null, "EMPTY_COMMAND", "The incoming tuning bridge command was empty.");

        TuningBridgeIncomingEnvelope? incoming;
        try
        {
            incoming = JsonSerializer.Deserialize<TuningBridgeIncomingEnvelope>(rawLine, TuningBridgeJson.Options);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[TUNING_BRIDGE_PARSE_FAIL]");
            return Fail(null, "BAD_JSON", ex.Message);
        }

        // Deserialize returns null for the JSON literal null, so that case lands here with a null
        // RequestId.
        if (incoming is null || string.IsNullOrWhiteSpace(incoming.Name))
            return Fail(incoming?.RequestId, "BAD_COMMAND", "The tuning bridge command was missing a command name.");

        try
        {
            // Matching is exact and case-sensitive, so "ping" falls through to UNKNOWN_COMMAND.
            switch (incoming.Name)
            {
                case "Ping":
                    return Ok(incoming, new
                    {
                        apiVersion = _capabilities.ApiVersion,
                        serverTimeUtc = DateTime.UtcNow,
                        pipeName = _capabilities.PipeName
                    });
                case "GetCapabilities":
                    return Ok(incoming, _capabilities);
                case "RequestActiveCardSnapshot":
                    // A missing payload falls back to the snapshot defaults. A payload of the
                    // wrong shape throws and is reported as COMMAND_FAIL.
                    var snapshotRequest = DeserializePayload<RequestActiveCardSnapshotDto>(incoming.Payload) ?? new RequestActiveCardSnapshotDto();
                    return Ok(incoming, _snapshotBuilder.Build(snapshotRequest));
                case "GetRecentDiagnostics":
                    return Ok(incoming, _diagnostics.GetRecent(200));
                // Answers with the same 200-entry history as GetRecentDiagnostics, plus a
                // subscribed flag.
                case "SubscribeDiagnostics":
                    return Ok(incoming, new
                    {
                        subscribed = true,
                        pipeName = _capabilities.PipeName,
                        recentDiagnostics = _diagnostics.GetRecent(200)
                    });
                case "UpdateTuningValue":
                    var valueDto = DeserializePayload<UpdateTuningValueDto>(incoming.Payload);
                    // Unlike snapshot and preview requests, a missing payload is an error here
                    // because there is no default path to update.
                    if (valueDto is null || string.IsNullOrWhiteSpace(valueDto.Path))
                        return Fail(incoming.RequestId, "BAD_TUNING_VALUE", "The tuning value update payload was missing a valid path.");

                    // The state changes before the snapshot is taken, so the returned snapshot
                    // already includes the update.
                    _runtimeState.Update(valueDto);
                    _diagnostics.PublishInfo(
                        "TB_RUNTIME_VALUE_UPDATED",
                        "RuntimeTuning",
                        "Runtime tuning value updated.",
                        $"Path={valueDto.Path}; Type={valueDto.ValueType}");

                    return Ok(incoming, _runtimeState.Snapshot());
                case "GetRuntimeTuningState":
                    return Ok(incoming, _runtimeState.Snapshot());
                case "ApplyProfile":
                    var profileDto = DeserializePayload<ApplyProfileDto>(incoming.Payload);
                    if (profileDto is null || string.IsNullOrWhiteSpace(profileDto.ProfileId))
                        return Fail(incoming.RequestId, "BAD_PROFILE", "The profile payload was missing a valid profile id.");

                    _runtimeState.ApplyProfile(profileDto.ProfileId);
                    _diagnostics.PublishInfo(
                        "TB_PROFILE_APPLIED",
                        "RuntimeTuning",
                        "Runtime tuning profile applied.",
                        $"ProfileId={profileDto.ProfileId}");

                    return Ok(incoming, _runtimeState.Snapshot());
                case "TriggerPreview":
                    var previewDto = DeserializePayload<PreviewRequestDto>(incoming.Payload) ?? new PreviewRequestDto();
                    // If the token cancels the preview, the exception is caught below and returned
                    // as COMMAND_FAIL instead of reaching the server loop.
                    var result = await _previewHandler.TriggerAsync(previewDto, ct).ConfigureAwait(false);
                    return Ok(incoming, result);
                default:
                    return Fail(incoming.RequestId, "UNKNOWN_COMMAND", $"Unknown tuning bridge command '{incoming.Name}'.");
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "[TUNING_BRIDGE_ROUTE_FAIL] Command={Command}", incoming.Name);
            _diagnostics.PublishError(
                "TB_COMMAND_FAIL",
                "CommandRouter",
                "Tuning bridge command failed.",
                ex.Message,
                "Inspect the failing command payload and the route-specific handler.");
            return Fail(incoming.RequestId, "COMMAND_FAIL", ex.Message);
        }
    }

    /// <summary>
    /// Undefined covers a request that omitted Payload entirely, because the JsonElement property
    /// then keeps its default value.
    /// </summary>
    private static T? DeserializePayload<T>(JsonElement payload) where T : class
    {
        if (payload.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null)
            return null;

        // Writes the element back to text and parses it again with the same shared options used
        // for the envelope.
        return JsonSerializer.Deserialize<T>(payload.GetRawText(), TuningBridgeJson.Options);
    }

    private static TuningBridgeOutgoingEnvelope Ok(TuningBridgeIncomingEnvelope incoming, object payload)
    {
        return new TuningBridgeOutgoingEnvelope
        {
            Kind = "response",
            Name = incoming.Name,
            RequestId = incoming.RequestId,
            Success = true,
            Payload = payload
        };
    }

    /// <summary>
    /// Name is always "Error" for failures, so clients must correlate replies by RequestId or check
    /// Success rather than the command name.
    /// </summary>
    private static TuningBridgeOutgoingEnvelope Fail(string? requestId, string code, string message)
    {
        return new TuningBridgeOutgoingEnvelope
        {
            Kind = "response",
            Name = "Error",
            RequestId = requestId,
            Success = false,
            ErrorCode = code,
            ErrorMessage = message
        };
    }
}
