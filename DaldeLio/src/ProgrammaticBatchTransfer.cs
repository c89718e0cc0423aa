/*
 * Builds a manifest of a run's delivery files (the final catalog first, then the sorted artifact
 * text files), recording each file's length and SHA-256. It then serves those files in fixed-size
 * base64 chunks checked against that manifest. It also assembles a receipt wire payload whose
 * delivery text must hash to the value the receipt records. ReadText is the bounded, strict-UTF-8
 * reader shared with ProgrammaticBatchUsage, and SaveNew writes a value once, after which it only
 * accepts a byte-identical rewrite. Chunk looks files up in Build's output, so the recorded paths,
 * lengths and hashes must still match the disk when chunks are served.
 */
using System.Text.Json;
using System.Linq;
using System.Text.RegularExpressions;

namespace DaldeLio;

public sealed record ProgrammaticDeliveryFile(string FileId, string RelativePath, long Bytes, string Sha256);

public sealed record ProgrammaticDelivery(string SchemaVersion, string RunId, ProgrammaticDeliveryFile[] Files, long TotalBytes, string[] Missing);

internal sealed class ProgrammaticScheduledBindingAuthority : IProgrammaticBatchBindingAuthority
{
    /// <summary>
    /// Forwards every argument unchanged to ProgrammaticBatchTrust.Scheduled and adds no checks of
    /// its own.
    /// </summary>
    public ProgrammaticBatchLease Bind(string requestRaw, string policyRaw, string requestSha, string policySha, string authoritySha)
        => ProgrammaticBatchTrust.Scheduled(requestRaw, policyRaw, requestSha, policySha, authoritySha);
}

public static class ProgrammaticBatchDelivery
{
    /// <summary>
    /// Reads a whole file as text only when its size is between 1 and maximum bytes. Decoding uses
    /// UTF-8 that throws on invalid bytes instead of substituting replacement characters.
    /// </summary>
    internal static string ReadText(string path, int maximum)
    {
        ServerLandingTrialEnvironment.SafeAncestors(path);
        using var stream = File.OpenRead(path);
        ProgrammaticBatchContract.Need(stream.Length is > 0 and <= int.MaxValue && stream.Length <= maximum, "batch_input_size");
        // The cast cannot overflow because the check above caps Length at int.MaxValue.
        byte[] bytes = new byte[(int)stream.Length];
        stream.ReadExactly(bytes);
        // One more read must hit end of stream, so a file that grew after its length was taken
        // fails with batch_input_changed instead of being silently truncated.
        ProgrammaticBatchContract.Need(stream.ReadByte() == -1, "batch_input_changed");
        return new System.Text.UTF8Encoding(false, true).GetString(bytes);
    }

    public static string FileHash(string path)
    {
        using var s = File.OpenRead(path);
        return Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(s));
    }

    public static ProgrammaticDelivery Build(string run, string runId)
    {
        var files = new List<ProgrammaticDeliveryFile>();
        string catalog = Path.Combine(run, "catalog-final.sqlite");
        ServerLandingTrialEnvironment.SafeAncestors(catalog);
        ProgrammaticBatchContract.Need(File.Exists(catalog) && new FileInfo(catalog).Length > 0, "delivery_snapshot_missing");
        foreach (string file in new[] { catalog }.Concat(Directory.Exists(Path.Combine(run, "artifacts")) ? Directory.EnumerateFiles(Path.Combine(run, "artifacts"), "*.txt").Order(StringComparer.Ordinal) : []))
        {
            ServerLandingTrialEnvironment.SafeAncestors(file); long length = new FileInfo(file).Length;
            // Separators are normalised to forward slashes so that ids and Chunk's path pattern do
            // not depend on the host's separator.
            string rel = Path.GetRelativePath(run, file).Replace('\\', '/'); string sum = FileHash(file);
            // Length is re-read after hashing, so a file whose size changed while it was hashed is
            // refused instead of pairing one length with another content's hash.
            ProgrammaticBatchContract.Need(new FileInfo(file).Length == length, "batch_file_changed");
            // FileId is the contract hash of the relative path together with the content hash, so
            // renaming or editing a file changes its id.
            files.Add(new ProgrammaticDeliveryFile(ProgrammaticBatchContract.Hash(new { rel, sum }), rel, length, sum));
        }
        // The limit covers the catalog too, and exceeding it fails the whole build.
        ProgrammaticBatchContract.Need(files.Count <= 2048, "delivery_file_count");
        // Missing stays empty for a successful build, unlike FailedDelivery.
        return new ProgrammaticDelivery("pelnoro.programmatic-delivery.v1", runId, [.. files], ProgrammaticTransferCapacity.Sum(files.Select(static f => f.Bytes)), []);
    }

    /// <summary>
    /// The offset must be a multiple of ChunkBytes inside the file. For example, if ChunkBytes were
    /// 1,000,000 and the file had 2,500,000 bytes, offsets 0, 1,000,000 and 2,000,000 would be
    /// accepted, and the last would return 500,000 bytes with complete set to true.
    /// </summary>
    public static object Chunk(string root, ProgrammaticDelivery delivery, string fileId, long offset)
    {
        // SingleOrDefault throws InvalidOperationException if two entries share the id.
        var file = delivery.Files.SingleOrDefault(f => f.FileId == fileId) ?? throw new ProgrammaticPolicyException("batch_file_id");
        ProgrammaticBatchContract.Need(offset >= 0 && offset < file.Bytes && offset % ProgrammaticBatchContract.ChunkBytes == 0, "batch_file_offset");
        string rootFull = Path.GetFullPath(root);
        string path = Path.GetFullPath(Path.Combine(root, file.RelativePath));
        string trusted = file.RelativePath;
        // The resolved path must lie strictly below the root, compared case-insensitively. The
        // relative path must also be the catalog, delivery.zip, or artifacts/ followed by 64
        // lowercase hex characters and .txt.
        ProgrammaticBatchContract.Need(path.StartsWith(rootFull + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) &&
            (trusted == "catalog-final.sqlite" || trusted == "delivery.zip" || Regex.IsMatch(file.RelativePath, "\\Aartifacts/[a-f0-9]{64}\\.txt\\z")), "batch_delivery_path");
        ServerLandingTrialEnvironment.SafeAncestors(path);
        using var read = File.OpenRead(path);
        // The on-disk length must still equal the manifest length, so a file replaced since Build
        // fails instead of returning mixed data.
        ProgrammaticBatchContract.Need(read.Length == file.Bytes, "batch_file_changed");
        read.Position = offset;
        // The last chunk is shortened to the bytes that remain, and the value never exceeds
        // ChunkBytes.
        byte[] bytes = new byte[(int)Math.Min(ProgrammaticBatchContract.ChunkBytes, file.Bytes - offset)];
        read.ReadExactly(bytes);
        return new
        {
            schemaVersion = "pelnoro.programmatic-chunk.v1",
            runId = delivery.RunId,
            fileId,
            offset,
            fileBytes = file.Bytes,
            fileSha256 = file.Sha256,
            chunkSha256 = Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(bytes)),
            contentBase64 = Convert.ToBase64String(bytes),
            complete = offset + bytes.Length == file.Bytes
        };
    }

    /// <summary>
    /// The fixed manifest for a failed run, which ReadReceiptWire hashes to recognise a failed
    /// receipt without reading delivery.json.
    /// </summary>
    internal static ProgrammaticDelivery FailedDelivery(string runId) => new("pelnoro.programmatic-delivery.v1", runId, [], 0, ["run_failed_not_importable"]);

    /// <summary>
    /// The receipt must name this run and schema. The delivery text, taken from disk or regenerated
    /// for a failed run, must hash to the receipt's DeliveryManifestSha256 and parse to the same
    /// RunId.
    /// </summary>
    internal static string ReadReceiptWire(string run, string runId)
    {
        string receiptPath = Path.Combine(run, "receipt.json");
        string receipt = ReadText(receiptPath, ProgrammaticBatchContract.ReceiptBytes);
        ProgrammaticBatchReceipt receiptRecord = JsonSerializer.Deserialize<ProgrammaticBatchReceipt>(receipt, Json.Options)!;
        ProgrammaticBatchContract.Need(receiptRecord.RunId == runId && receiptRecord.SchemaVersion == "pelnoro.programmatic-batch-receipt.v1", "batch_receipt_binding");
        string delivery;
        string? archive = null;
        if (receiptRecord.State == "failed")
        {
            // A failed receipt must carry no archive hash, be unpublished, have not executed the
            // capability, and list run_failed_not_importable.
            ProgrammaticBatchContract.Need(receiptRecord.ArchiveManifestSha256 is null && !receiptRecord.Published && !receiptRecord.CapabilityExecuted && receiptRecord.Missing.Contains("run_failed_not_importable"), "batch_failed_receipt_shape");
            var exact = FailedDelivery(runId);
            // When the recorded hash equals the hash of the regenerated failed manifest, that
            // manifest's serialised text is used. Otherwise delivery.json is read, and it still
            // has to pass the binding check below.
            delivery = receiptRecord.DeliveryManifestSha256 == ProgrammaticBatchContract.Hash(exact) ? Json.String(exact) : ReadText(Path.Combine(run, "delivery.json"), 1048576);
        }
        else { delivery = ReadText(Path.Combine(run, "delivery.json"), 1048576); string archivePath = Path.Combine(run, "archive.json"); archive = File.Exists(archivePath) ? ReadText(archivePath, 65536) : null; }
        ProgrammaticBatchContract.Need(ServerLandingTrialContract.BytesHash(System.Text.Encoding.UTF8.GetBytes(delivery)) == receiptRecord.DeliveryManifestSha256, "batch_delivery_binding");
        var parsedDelivery = JsonSerializer.Deserialize<ProgrammaticDelivery>(delivery, Json.Options)!;
        ProgrammaticBatchContract.Need(parsedDelivery.RunId == runId, "batch_delivery_binding");
        string wire = Json.String(new
        {
            archive,
            receipt = System.Text.Json.Nodes.JsonNode.Parse(receipt),
            deliveryText = delivery
        });
        // The whole payload is capped at 2,097,152 UTF-8 bytes (2 MiB).
        ProgrammaticBatchContract.Need(System.Text.Encoding.UTF8.GetByteCount(wire) <= 2097152, "batch_wire_limit");
        return wire;
    }

    /// <summary>
    /// Acts as a write-once save: if the file exists, its bytes must equal the new encoding, so
    /// repeating the same save succeeds and a different value fails with batch_receipt_conflict.
    /// CreateNew refuses to overwrite a file that appears in the meantime, and flushToDisk pushes
    /// the bytes to storage before returning.
    /// </summary>
    internal static void SaveNew(string path, string value, int cap)
    {
        byte[] encoded = System.Text.Encoding.UTF8.GetBytes(value); ProgrammaticBatchContract.Need(encoded.Length <= cap, "batch_wire_limit"); ServerLandingTrialEnvironment.SafeAncestors(path);
        if (File.Exists(path)) { ProgrammaticBatchContract.Need(File.ReadAllBytes(path).AsSpan().SequenceEqual(encoded), "batch_receipt_conflict"); return; }
        using var output = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.Read); output.Write(encoded); output.Flush(flushToDisk: true);
    }
}
