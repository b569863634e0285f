using System.Threading;
using System.Threading.Tasks;

namespace RalmeDor.App.TuningBridge;

public interface ITuningBridgeServer
{
    /// <summary>
    /// Gets the name of the underlying NamedPipe server.
    /// </summary>
    string PipeName { get; }

    /// <summary>
    /// Returns true if the server is currently listening for connections.
    /// </summary>
    bool IsRunning { get; }

    /// <summary>
    /// Returns true if a client is currently connected.
    /// </summary>
    bool IsClientConnected { get; }

    /// <summary>
    /// Starts the NamedPipe server loop.
    /// </summary>
    void Start();

    /// <summary>
    /// Shuts down the server and disconnects any active clients.
    /// </summary>
    Task StopAsync(CancellationToken ct = default);

    /// <summary>
    /// Sends a push event to the connected client, if any.
    /// </summary>
    Task PublishEventAsync(string eventName, object payload, CancellationToken ct = default);
}
