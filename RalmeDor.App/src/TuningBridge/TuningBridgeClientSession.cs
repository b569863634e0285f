using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using RalmeDor.App.TuningBridge.Contracts;

namespace RalmeDor.App.TuningBridge;

/// <summary>
/// One connected tuning client. Reads line-delimited JSON commands and writes responses and
/// events as single JSON lines. Writes are serialized, so an event pushed from another thread
/// never interleaves with a response.
/// </summary>
public sealed class TuningBridgeClientSession : IAsyncDisposable
{
    private readonly Stream _stream;
    private readonly StreamReader _reader;
    private readonly StreamWriter _writer;
    private readonly SemaphoreSlim _writeLock = new(1, 1);
    private volatile bool _disposed;

    public TuningBridgeClientSession(Stream stream)
    {
        _stream = stream ?? throw new ArgumentNullException(nameof(stream));
        var utf8 = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false);
        _reader = new StreamReader(_stream, utf8, detectEncodingFromByteOrderMarks: false, bufferSize: 4096, leaveOpen: true);
        _writer = new StreamWriter(_stream, utf8, bufferSize: 4096, leaveOpen: true) { AutoFlush = true, NewLine = "\n" };
    }

    public bool IsConnected => !_disposed && (_stream is not PipeStream pipe || pipe.IsConnected);

    /// <summary>
    /// Returns null when the client closed its end of the pipe.
    /// </summary>
    public Task<string?> ReadLineAsync() => _reader.ReadLineAsync();

    public Task SendResponseAsync(TuningBridgeOutgoingEnvelope envelope, CancellationToken ct = default)
        => WriteLineAsync(JsonSerializer.Serialize(envelope, TuningBridgeJson.Options), ct);

    public Task SendEventAsync(TuningBridgeEventEnvelope envelope, CancellationToken ct = default)
        => WriteLineAsync(JsonSerializer.Serialize(envelope, TuningBridgeJson.Options), ct);

    private async Task WriteLineAsync(string line, CancellationToken ct)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        await _writeLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await _writer.WriteLineAsync(line.AsMemory(), ct).ConfigureAwait(false);
        }
        finally
        {
            _writeLock.Release();
        }
    }

    public async ValueTask DisposeAsync()
    {
        if (_disposed)
            return;

        _disposed = true;
        try { _reader.Dispose(); } catch { }
        try { await _writer.DisposeAsync().ConfigureAwait(false); } catch { }
        try { await _stream.DisposeAsync().ConfigureAwait(false); } catch { }
    }
}
