/*
 * Two service contracts: a connection provider that starts from an executable, reports health and
 * binding, and stops; and an AI runner exchanging request bytes per attempt.
 */
using System.IO.Pipes;
using System.Text.Json;
using System.Threading.Channels;

namespace CalbeNix.Node;

public interface IConnectionProvider
{
    Task StartAsync(string executable, CancellationToken cancellationToken = default);
    ConnectionHealth Health();
    EndpointBinding CurrentBinding();
    void Stop();
}

public interface IAiRunner
{
    bool Simulated { get; }
    bool Available { get; }
    Task<byte[]> RunAsync(string attemptId, byte[] request, CancellationToken cancellationToken);
}
