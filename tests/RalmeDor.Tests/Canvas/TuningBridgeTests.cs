using System.IO.Pipes;
using System.Text.Json;
using RalmeDor.App.TuningBridge;
using Xunit;

namespace RalmeDor.Tests.Canvas;

public class TuningBridgeTests
{
    /// <summary>
    /// Builds a router whose snapshot builder and preview handler share one runtime state and one
    /// diagnostics publisher. The pipe name is passed through to the router.
    /// </summary>
    private static TuningCommandRouter Router(string pipe = "test-pipe")
    {
        var state = new RuntimeTuningState();
        var diagnostics = new DiagnosticEventPublisher();
        return new TuningCommandRouter(state, diagnostics, new ActiveCardSnapshotBuilder(state, diagnostics), new PreviewRequestHandler(diagnostics), pipe);
    }

    private static JsonElement Json(object? payload) => JsonSerializer.SerializeToElement(payload, TuningBridgeJson.Options);

    [Fact]
    public async Task A_tuning_value_update_is_answered_with_the_new_runtime_state()
    {
        var router = Router();

        // The reply echoes the request's name and requestId, and its payload is the full runtime
        // state after the update.
        var reply = await router.RouteAsync("{\"name\":\"UpdateTuningValue\",\"requestId\":\"7\",\"payload\":{\"path\":\"motion.zoom\",\"valueType\":\"number\",\"numberValue\":0.04}}", CancellationToken.None);

        Assert.True(reply.Success);
        Assert.Equal("UpdateTuningValue", reply.Name);
        Assert.Equal("7", reply.RequestId);
        var state = Json(reply.Payload);
        Assert.Equal("runtime-default", state.GetProperty("activeProfileId").GetString());
        // After the update, the zoom value is the first entry of the values list.
        Assert.Equal(0.04, state.GetProperty("values")[0].GetProperty("numberValue").GetDouble());
    }

    /// <summary>
    /// Empty and unparsable lines carry no requestId, so the error reply has null. Once the JSON
    /// parses, the id is echoed even when the command fails. A missing path gives BAD_TUNING_VALUE;
    /// a number type without numberValue gives COMMAND_FAIL.
    /// </summary>
    [Theory]
    [InlineData("", null, "EMPTY_COMMAND")]
    [InlineData("{not json", null, "BAD_JSON")]
    [InlineData("{\"name\":\"Fly\",\"requestId\":\"2\"}", "2", "UNKNOWN_COMMAND")]
    [InlineData("{\"name\":\"UpdateTuningValue\",\"requestId\":\"3\",\"payload\":{\"valueType\":\"number\",\"numberValue\":1}}", "3", "BAD_TUNING_VALUE")]
    [InlineData("{\"name\":\"UpdateTuningValue\",\"requestId\":\"4\",\"payload\":{\"path\":\"a\",\"valueType\":\"number\"}}", "4", "COMMAND_FAIL")]
    public async Task Bad_commands_come_back_as_coded_errors(string line, string? requestId, string code)
    {
        var reply = await Router().RouteAsync(line, CancellationToken.None);

        Assert.False(reply.Success);
        Assert.Equal("Error", reply.Name);
        Assert.Equal(requestId, reply.RequestId);
        Assert.Equal(code, reply.ErrorCode);
    }

    [Fact]
    public async Task Ping_is_answered_over_the_named_pipe()
    {
        // A fresh pipe name per run, so a leftover or parallel server cannot answer this client.
        var pipe = "ralmedor-test-" + Guid.NewGuid().ToString("N");
        var diagnostics = new DiagnosticEventPublisher();
        var state = new RuntimeTuningState();
        var router = new TuningCommandRouter(state, diagnostics, new ActiveCardSnapshotBuilder(state, diagnostics), new PreviewRequestHandler(diagnostics), pipe);
        var server = new TuningBridgeServer(pipe, router, diagnostics);
        server.Start();
        try
        {
            using var client = new NamedPipeClientStream(".", pipe, PipeDirection.InOut, PipeOptions.Asynchronous);
            await client.ConnectAsync(5000);
            // The bridge reads line by line. AutoFlush sends the request before the read starts,
            // and leaveOpen keeps disposing the writer from closing the shared pipe stream.
            using var writer = new StreamWriter(client, leaveOpen: true) { AutoFlush = true, NewLine = "\n" };
            using var reader = new StreamReader(client, leaveOpen: true);

            await writer.WriteLineAsync("{\"name\":\"Ping\",\"requestId\":\"p1\"}");
            // Bounds the wait so a silent server fails the test instead of hanging it.
            var line = await reader.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(5));

            using var doc = JsonDocument.Parse(line!);
            Assert.True(doc.RootElement.GetProperty("success").GetBoolean());
            Assert.Equal("p1", doc.RootElement.GetProperty("requestId").GetString());
            Assert.Equal(pipe, doc.RootElement.GetProperty("payload").GetProperty("pipeName").GetString());
        }
        finally
        {
            // Stopped in finally so the pipe is released even when an assertion fails.
            await server.StopAsync();
        }
    }
}
