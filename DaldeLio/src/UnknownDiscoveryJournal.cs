using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace DaldeLio;

/// <summary>
/// Per-run limits of one discovery execution, as given on the command line.
/// </summary>
public sealed record DiscoveryRunOptions(int MaxHttp, int MaxDecodedBytes, double MaxWallSeconds, int CooldownHours)
{
    internal UnknownDiscoveryHttpLimits Limits => new() { MaximumHttpAttempts = MaxHttp, MaximumDecodedBytes = MaxDecodedBytes, MaximumWall = TimeSpan.FromSeconds(MaxWallSeconds), Cooldown = TimeSpan.FromHours(CooldownHours) };
}

/// <summary>
/// Command-line face of the maintained discovery queue on one existing local database: enqueue a
/// request file, or claim and run the next eligible task once and keep its receipt in a new file.
/// </summary>
public sealed class UnknownDiscoveryJournal(string database)
{
    /// <summary>
    /// Origin reported in receipts when the command names none (the local site of PelnoRo.Local).
    /// </summary>
    internal const string LocalOrigin = "http://127.0.0.1:18219";

    private Store Open()
    {
        if (AppPath.HasUnsafeSegment(database) || !File.Exists(database)) throw new ArgumentException("An absolute existing database is required.");
        return new Store(database, 100000, true);
    }

    private static string ReadInput(string path, int maximum)
    {
        if (AppPath.HasUnsafeSegment(path)) throw new ArgumentException("An absolute input file is required.");
        using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        if (file.Length is <= 0 || file.Length > maximum) throw new ApiFault(413, "discovery_input_size", "The discovery input is empty or too large.");
        var bytes = new byte[(int)file.Length]; file.ReadExactly(bytes);
        return new UTF8Encoding(false, true).GetString(bytes);
    }

    public async Task<JsonObject> EnqueueRequestFileAsync(string path, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        using var input = JsonDocument.Parse(ReadInput(path, 65536));
        var queue = new UnknownDiscoveryQueue(Open(), LocalOrigin);
        return await Task.FromResult(queue.Enqueue(UnknownDiscoveryQueue.Maintainer, input.RootElement));
    }

    /// <summary>
    /// Claims the next eligible task under a stable request id (a new one when none is given), runs
    /// it over HTTP at most once and writes the receipt to a file that must not exist yet. With no
    /// eligible task nothing is written.
    /// </summary>
    public async Task<JsonObject> RunNextAsync(UnknownDiscoveryHttpAdapter adapter, string receiptPath, DiscoveryRunOptions options, CancellationToken token, string? requestId = null)
    {
        if (AppPath.HasUnsafeSegment(receiptPath) || File.Exists(receiptPath)) throw new ArgumentException("An absolute new receipt file is required.");
        var queue = new UnknownDiscoveryQueue(Open(), adapter.Origin ?? LocalOrigin, null, options.Limits);
        var lease = queue.ClaimNext(UnknownDiscoveryQueue.Maintainer, requestId ?? "run-" + Guid.NewGuid().ToString("N"));
        if (lease is null) return new JsonObject { ["schema_version"] = UnknownDiscoveryContract.Schema, ["status"] = "no_eligible_task", ["dispatched"] = 0 };
        var receipt = await queue.RunHttpAsync(UnknownDiscoveryQueue.Maintainer, lease, adapter, token);
        using (var file = new FileStream(receiptPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
        { file.Write(Encoding.UTF8.GetBytes(receipt.ToJsonString(Json.Options))); file.Flush(true); }
        return receipt;
    }
}

/// <summary>
/// Path checks for operator-supplied file arguments.
/// </summary>
internal static class AppPath
{
    /// <summary>
    /// True for a relative, device or UNC path, or one with "." or ".." segments or a stream
    /// colon, so an argument can never climb out of the folder it names.
    /// </summary>
    internal static bool HasUnsafeSegment(string path) => string.IsNullOrWhiteSpace(path) || !Path.IsPathFullyQualified(path) || path.StartsWith(@"\\", StringComparison.Ordinal)
        || path.Split('/', '\\').Skip(1).Any(s => s is "." or "..") || path.IndexOf(':', Path.GetPathRoot(path)!.Length) >= 0 || path.Any(char.IsControl);
}
