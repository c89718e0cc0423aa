using System.IO.Compression;

namespace DaldeLio;

/// <summary>
/// Packs a sealed delivery into one delivery.zip and describes it in archive.json.
/// </summary>
public static class ProgrammaticArchive
{
    public const string Schema = "pelnoro.programmatic-archive.v1";
    public const string FileName = "delivery.zip";

    /// <summary>
    /// Every delivery file is copied under its relative path after its size and hash are checked
    /// again. The zip is written to a partial file first and moved without overwrite, so the final
    /// name only ever shows a complete archive.
    /// </summary>
    public static ProgrammaticArchiveManifest Create(string run, ProgrammaticDelivery delivery)
    {
        var path = Path.Combine(run, FileName); ServerLandingTrialEnvironment.SafeAncestors(path);
        ProgrammaticBatchContract.Need(!File.Exists(path), "archive_exists");
        var partial = path + ".partial-" + Guid.NewGuid().ToString("N");
        using (var stream = new FileStream(partial, FileMode.CreateNew, FileAccess.Write, FileShare.None))
        {
            using (var zip = new ZipArchive(stream, ZipArchiveMode.Create, true))
                foreach (var file in delivery.Files)
                {
                    var source = Path.Combine(run, file.RelativePath); ServerLandingTrialEnvironment.SafeAncestors(source);
                    ProgrammaticBatchContract.Need(new FileInfo(source).Length == file.Bytes && ProgrammaticBatchDelivery.FileHash(source) == file.Sha256, "batch_file_changed");
                    using var input = File.OpenRead(source); using var output = zip.CreateEntry(file.RelativePath, CompressionLevel.Optimal).Open(); input.CopyTo(output);
                }
            stream.Flush(true);
        }
        ProgrammaticBatchContract.Need(new FileInfo(partial).Length <= ProgrammaticBatchContract.ArchiveCompressedBytes, "archive_size");
        File.Move(partial, path, false);
        var sum = ProgrammaticBatchDelivery.FileHash(path); var rel = FileName;
        var manifest = new ProgrammaticArchiveManifest(Schema, delivery.RunId, ProgrammaticBatchContract.Hash(delivery),
            new ProgrammaticDeliveryFile(ProgrammaticBatchContract.Hash(new { rel, sum }), rel, new FileInfo(path).Length, sum), delivery.Files.Length, delivery.TotalBytes);
        ValidateManifest(manifest, delivery.RunId, ProgrammaticBatchContract.Hash(delivery));
        ProgrammaticBatchDelivery.SaveNew(Path.Combine(run, "archive.json"), Json.String(manifest), 65536);
        return manifest;
    }

    /// <summary>
    /// The manifest must name this run and delivery, point at delivery.zip within the compressed
    /// limit, and carry the file id derived from its path and hash.
    /// </summary>
    public static void ValidateManifest(ProgrammaticArchiveManifest archive, string runId, string deliverySha)
    {
        var rel = archive.File?.RelativePath; var sum = archive.File?.Sha256;
        ProgrammaticBatchContract.Need(archive.SchemaVersion == Schema && archive.RunId == runId && archive.DeliveryManifestSha256 == deliverySha
            && rel == FileName && ServerLandingTrialContract.Sha(sum) && archive.File!.Bytes is > 0 and <= ProgrammaticBatchContract.ArchiveCompressedBytes
            && archive.File.FileId == ProgrammaticBatchContract.Hash(new { rel, sum }) && archive.Entries is >= 1 and <= 2048
            && archive.ExpandedBytes is >= 0 and <= ProgrammaticBatchContract.DeliveryBytes, "archive_manifest_binding");
    }
}
