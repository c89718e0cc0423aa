// Stand-in for the outside site the node calls, on 127.0.0.1: the directory site's /health that
// `CalbeNix.Node.exe relay-transport-check` reads (the real site is https://pelnoro.example; tests
// point the node at the stand-in with PELNORO_NODE_RELAY_CHECK_ORIGIN). It answers every request
// with one fixed JSON body and records each request line.
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Enterprise.Stubs;

public sealed class LoopbackJsonStub : IDisposable
{
    private readonly TcpListener listener;
    private readonly CancellationTokenSource stop = new();
    private readonly string body;
    public int Port { get; }
    public System.Collections.Concurrent.ConcurrentQueue<string> RequestLines { get; } = new();

    public LoopbackJsonStub(int port = 0, string body =
        "{\"status\":\"ok\",\"scope\":\"directory_only\",\"payments\":false,\"node_execution\":false,\"version\":\"1.0\"}")
    {
        this.body = body;
        listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        Port = ((IPEndPoint)listener.LocalEndpoint).Port;
        _ = Task.Run(ServeAsync);
    }

    private async Task ServeAsync()
    {
        while (!stop.IsCancellationRequested)
        {
            TcpClient client;
            try { client = await listener.AcceptTcpClientAsync(stop.Token); }
            catch (Exception) { return; }
            using (client)
            {
                var stream = client.GetStream();
                var buffer = new byte[4096];
                var seen = new StringBuilder();
                // Reads the request head, then as much body as Content-Length declares.
                while (!seen.ToString().Contains("\r\n\r\n"))
                {
                    var read = await stream.ReadAsync(buffer);
                    if (read == 0) break;
                    seen.Append(Encoding.UTF8.GetString(buffer, 0, read));
                }
                var text = seen.ToString();
                var split = text.IndexOf("\r\n\r\n", StringComparison.Ordinal);
                var length = System.Text.RegularExpressions.Regex.Match(text, @"(?im)^content-length:\s*(\d+)");
                if (split >= 0 && length.Success)
                {
                    var remaining = int.Parse(length.Groups[1].Value) - Encoding.UTF8.GetByteCount(text[(split + 4)..]);
                    while (remaining > 0)
                    {
                        var read = await stream.ReadAsync(buffer.AsMemory(0, Math.Min(buffer.Length, remaining)));
                        if (read == 0) break;
                        remaining -= read;
                    }
                }
                RequestLines.Enqueue(text.Split("\r\n")[0]);
                var payload = Encoding.UTF8.GetBytes(body);
                var head = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Type: application/json\r\nContent-Length: " +
                    payload.Length + "\r\nConnection: close\r\n\r\n");
                await stream.WriteAsync(head);
                await stream.WriteAsync(payload);
            }
        }
    }

    public void Dispose()
    {
        stop.Cancel();
        listener.Stop();
    }
}
