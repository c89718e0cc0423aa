/*
 * Loads four release files (publisher key, manifest, signature and the ZIP) from a versioned
 * folder under the content root, checks each one's exact size and SHA-256, and serves them over
 * HTTP only if every check passed. Open builds the instance and sets the shared available flag.
 * Map registers the status, asset and verification routes, and each of them reads that flag when a
 * request arrives. Until Open has succeeded, those routes return 404 or the not-available status.
 * Dispose clears the flag and closes the streams Open kept.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.AspNetCore;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Builder;
using Microsoft.Net.Http.Headers;

namespace DaldeLio;

/// <summary>
/// Serves a deployed public package without requiring a development build
/// tree.  The manifest is exact bytes; it is not reserialised by ASP.NET.
/// </summary>
public sealed class NodeReleaseDistribution : System.IDisposable
{
    // Keep these identity values identical to the owner-node build.  They are
    // repeated here (instead of sharing a referenceable constant type) because
    // the public site is a separate entry-point image.
    public const string Version = "0.1.0-r6-release.2";
    /// <summary>
    /// Version is part of the ZIP name, which is also sent as the download filename, so each
    /// release gets a distinct name.
    /// </summary>
    public const string FileName = "pelnoro-node-" + Version + ".zip";
    /// <summary>
    /// Relative to the content root; Open joins it with each asset name.
    /// </summary>
    public const string DistributionDirectory = "node-releases/" + Version;
    public const string CanonicalOrigin = "https://node-portal.example";
    public const string PublisherKeyId = "c2e5aeee099c8b236d173856d118b59cde05903b97f81a8b008faba186f01e38";
    public const string PackageSha256 = "bd586cec983c5c05c94ec2915c2726cfb62d6142f44efc1008e869a4cbf06f3f";
    public const long PackageBytes = 171576882L;

    /// <summary>
    /// Each key is both a route suffix (/node/{key}) and a key into files. Ordinal comparison means
    /// only these exact lowercase keys match. Each entry pins the file name, exact byte length and
    /// lowercase hex SHA-256 that Open requires.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, Asset> Assets =
        new Dictionary<string, Asset>(StringComparer.Ordinal)
        {
            ["publisher-key"] = new("publisher-public-key.txt", 177L,
                "487ec87815e876f86c901dd56ca0cea51c5ec406f7ed6290a8a0172a9e9ac624", "text/plain; charset=utf-8"),
            ["manifest"] = new("portable-manifest.json", 192950L,
                "b4ea994a73ea286055305ed5d8140486a3856df1c21a845ed43384c5250ada1d", "application/json"),
            ["signature"] = new("portable-manifest.signature.json", 308L,
                "61a4dbf52b030b3f5ced9b073bbd9c98fdb5c4138bc94a119b417739f25d57e9", "application/json"),
            ["download"] = new(FileName, PackageBytes,
                PackageSha256, "application/zip")
        };
    /// <summary>
    /// Streams opened by Open and held afterwards. While they are held, FileShare.Read stops other
    /// processes from opening the files for writing. Read uses only their paths.
    /// </summary>
    private readonly Dictionary<string, FileStream> files = new(StringComparer.Ordinal);
    /// <summary>
    /// Becomes true only after all four assets pass their size and hash checks, and goes false
    /// again in Dispose.
    /// </summary>
    private bool available;

    private NodeReleaseDistribution()
    {
    }

    /// <summary>
    /// While unavailable this returns NodeReleaseInfo.Current, so callers always get a status
    /// object and never null.
    /// </summary>
    public NodeReleaseStatus Status => available
        ? new NodeReleaseStatus("osn-node", "available", Version, CanonicalOrigin + "/node/download", PackageSha256, PackageBytes,
        [
            "private_node_data", "fixed_worker_process", "loopback_api",
            "owner_local_controls", "manual_self_relay"
        ])
        : NodeReleaseInfo.Current;

    public static NodeReleaseDistribution Open(string contentRoot)
    {
        var release = new NodeReleaseDistribution();
        try
        {
            foreach (var (id, asset) in Assets)
            {
                var path = Path.Combine(contentRoot, DistributionDirectory, asset.Name);
                var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
                // The stream is added before the check so that Dispose also closes the one that
                // failed.
                release.files.Add(id, stream);
                // Length is compared first, so the hash is computed only when the size already
                // matches. The hex is lowercased to match the lowercase constants. A mismatch
                // disposes the partly built instance and returns it unavailable instead of
                // throwing.
                if (stream.Length != asset.Bytes || Convert.ToHexStringLower(SHA256.HashData(stream)) != asset.Sha256)
                {
                    release.Dispose();
                    return release;
                }
            }
            release.available = true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or CryptographicException)
        {
            // A missing folder or file surfaces as an IOException subclass. That case, denied
            // access and hashing errors all leave an unavailable instance; any other exception
            // still propagates.
            release.Dispose();
        }
        return release;
    }

    public void Map(WebApplication app)
    {
        // Serialises Status on each request, so this route reflects the flag as it stands when the
        // request arrives.
        app.MapGet("/api/v1/releases/node/latest", () => Results.Json(Status));
        foreach (var assetId in Assets.Keys)
        {
            // In C# each foreach iteration binds its own assetId, so each of the four routes reads
            // its own asset.
            app.MapGet("/node/" + assetId, (HttpContext context) => Read(context, assetId));
        }
        app.MapGet("/node/verification", (HttpContext context) =>
        {
            context.Response.Headers[HeaderNames.XContentTypeOptions] = "nosniff";
            context.Response.Headers.CacheControl = "no-store";
            // Any query string gives 404. For example, /node/verification?x=1 is refused even when
            // the release is available.
            return available && !context.Request.QueryString.HasValue
                ? Results.Json(new
                {
                    schema = "pelnoro.node-public-release.v1",
                    version = Version,
                    platform = "win-x64",
                    runtime = "10.0.12",
                    download_url = CanonicalOrigin + "/node/download",
                    package_sha256 = PackageSha256,
                    package_bytes = PackageBytes,
                    publisher_key_id = PublisherKeyId,
                    signature_algorithm = "ecdsa-p256-sha256",
                    publisher_key_url = CanonicalOrigin + "/node/publisher-key",
                    manifest_url = CanonicalOrigin + "/node/manifest",
                    signature_url = CanonicalOrigin + "/node/signature",
                    manifest_sha256 = Assets["manifest"].Sha256,
                    signature_sha256 = Assets["signature"].Sha256,
                    code_signing_state = "publisher_signed",
                    authenticode_signed = false,
                    verified_person_identity = false,
                    remote_task_authorization = false,
                    download_starts_execution = false,
                    signature_context_utf8 = "PELNORO portable-manifest v1",
                    signature_context_separator = "00",
                    verification_method = "Compare the publisher SPKI fingerprint from a trusted source independent of the ZIP. Verify ECDSA P-256 SHA256 over ASCII('PELNORO portable-manifest v1') + one NUL byte + the exact manifest bytes, using the base64-decoded 64-byte IEEE P1363 signature; then verify every manifest file before running. The ZIP hash alone is not publisher trust.",
                    permissions_delta = Status.PermissionsDelta,
                    recovery_note = "Stop and preserve identity, configuration and current data first. Review compatibility with the current data before switching code; never overwrite new history using an older database."
                })
                : Results.NotFound();
        });
    }

    /// <summary>
    /// Shared handler for the four asset routes. It gives 404 when unavailable or when a query
    /// string is present, otherwise it streams the file.
    /// </summary>
    private IResult Read(HttpContext context, string id)
    {
        context.Response.Headers[HeaderNames.XContentTypeOptions] = "nosniff";
        if (!available || context.Request.QueryString.HasValue)
        {
            return Results.NotFound();
        }
        var asset = Assets[id];
        // Opens a fresh stream per request from the verified file's path, so concurrent downloads
        // each keep their own read position.
        var stream = new FileStream(files[id].Name, FileMode.Open, FileAccess.Read, FileShare.Read);
        context.Response.Headers.CacheControl = "public, max-age=300";
        // The ETag is the quoted content hash. Range processing lets clients resume partial
        // downloads. Passing asset.Name sets the attachment filename.
        return Results.File(stream, asset.ContentType, asset.Name,
            entityTag: new EntityTagHeaderValue("\"" + asset.Sha256 + "\""),
            enableRangeProcessing: true);
    }

    public void Dispose()
    {
        // Cleared first, so requests arriving during or after disposal are answered as
        // unavailable.
        available = false;
        foreach (var stream in files.Values)
        {
            stream.Dispose();
        }
        files.Clear();
    }

    private sealed record Asset(string Name, long Bytes, string Sha256, string ContentType);
}
