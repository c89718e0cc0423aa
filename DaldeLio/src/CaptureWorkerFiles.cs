using System.Text;

namespace DaldeLio;

/// <summary>
/// How one managed worker run ended, as the manager records it.
/// </summary>
internal sealed record CaptureWorkerResult(string State, string Reason, bool WorkerStarted, bool WorkerExitConfirmed, int? WorkerExitCode, ServerLandingReceipt? Receipt);

/// <summary>
/// The fixed grant and receipt files of the managed worker run.
/// </summary>
internal static class CaptureWorkerFiles
{
    internal static string ReceiptPath => Path.Combine(ServerLandingTrialContract.RemoteRoot, "work", ServerLandingTrialContract.RunDirectoryName, "receipt.json");

    internal static ServerLandingGrant ReadGrant()
    {
        var path = ServerLandingTrialEnvironment.GrantPath; ServerLandingTrialEnvironment.SafeAncestors(path);
        using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        CaptureWorkerScope.Need(file.Length is > 0 and <= 32768, "capture_worker_input_size");
        var bytes = new byte[(int)file.Length]; file.ReadExactly(bytes);
        CaptureWorkerScope.Need(file.ReadByte() == -1, "capture_worker_input_changed");
        return ServerLandingTrialContract.Parse<ServerLandingGrant>(new UTF8Encoding(false, true).GetString(bytes));
    }

    internal static async Task<ServerLandingReceipt> ReadReceipt(CancellationToken token)
    {
        var path = ReceiptPath; ServerLandingTrialEnvironment.SafeAncestors(path);
        await using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        return await ServerTrialReceiptWire.ReadAsync(file, token);
    }
}

/// <summary>
/// Wire form of a landing receipt: strict UTF-8 JSON of at most 4 MiB.
/// </summary>
internal static class ServerTrialReceiptWire
{
    internal const int WireBytes = 4194304;

    /// <summary>
    /// Reads at most one byte past the limit, so an oversize stream is refused without being read
    /// in full; an empty stream is refused too.
    /// </summary>
    internal static async Task<ServerLandingReceipt> ReadAsync(Stream input, CancellationToken token)
    {
        using var buffer = new MemoryStream(); var chunk = new byte[8192];
        while (true)
        {
            var n = await input.ReadAsync(chunk.AsMemory(0, (int)Math.Min(chunk.Length, WireBytes + 1 - buffer.Length)), token);
            if (n == 0) break; buffer.Write(chunk, 0, n);
            ServerLandingTrialContract.Need(buffer.Length <= WireBytes, "server_trial_receipt_limit");
        }
        ServerLandingTrialContract.Need(buffer.Length > 0, "server_trial_receipt_limit");
        return ServerLandingTrialContract.Parse<ServerLandingReceipt>(new UTF8Encoding(false, true).GetString(buffer.ToArray()));
    }
}
