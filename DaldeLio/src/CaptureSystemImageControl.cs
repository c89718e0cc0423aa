/*
 * Reads a base64 JSON signature record for a fixed 64-bit System32 executable and checks it
 * against a schema, path, status, publisher, thumbprint form, size bound and artifact hash. Later,
 * it re-hashes the file on disk to confirm it still matches the record. ReadVerified runs the
 * manager check and then Consume inside a named startup step. Consume decodes, parses and calls
 * Validate, while VerifyImage is the separate on-disk check. Every failed condition goes through
 * CaptureWorkerScope.Need with a reason code.
 */
using System;
using System.IO;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using DaldeLio;

namespace DaldeLio;

internal sealed record CaptureSystemImageSignature(
    string Schema, string ImagePath, long Bytes, string Sha256, string Status,
    string SignerSubject, string SignerThumbprint, bool IsOsBinary,
    string SignatureType, string ArtifactSha256, DateTimeOffset ObservedUtc);

internal sealed record CaptureSystemImageContext(
    CaptureSystemImageSignature Signature, CaptureWorkerToken BatchToken,
    CaptureWorkerProcess Manager)
{
    /// <summary>
    /// These members ignore the record's contents: the flag is always false and the argument list
    /// is always empty.
    /// </summary>
    public bool HistoricalTokenReused => false;
    public string[] Arguments => Array.Empty<string>();
}

[SupportedOSPlatform("windows")]
internal static class CaptureSystemImageControl
{
    internal static string ImagePath
    {
        // The 64-bit check runs on every read, so Consume and VerifyImage both enforce it before
        // they use the path.
        get
        {
            CaptureWorkerScope.Need(Environment.Is64BitProcess && Environment.Is64BitOperatingSystem,
                "system_image_64bit_required");
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "System32",
                "whoami.exe");
        }
    }

    /// <summary>
    /// The organization must be a whole comma-separated component. "CN=X, O=Microsoft Corporation,
    /// L=Y" matches, but "O=Microsoft Corporation Ltd" does not.
    /// </summary>
    internal static bool MicrosoftPublisher(string subject) => Regex.IsMatch(
        subject, @"(?:^|,\s*)O=Microsoft Corporation(?:,|$)", RegexOptions.CultureInvariant);
    /// <summary>Invariants: fixed path, Valid status, Microsoft publisher, at most 4 MiB bytes and the exact artifact hash.</summary>
    internal static void Validate(CaptureSystemImageSignature signature, string artifactSha, string expectedPath)
    {
        // 4194304 is 4 MiB, and the thumbprint must be exactly 40 hex characters. The path compare
        // ignores case, but the artifact hash compare is ordinal, so its case must match exactly.
        CaptureWorkerScope.Need(
            signature.Schema == "pelnoro.system-image-signature.v1" && signature.ImagePath.Equals(expectedPath, StringComparison.OrdinalIgnoreCase)
            && signature.Status == "Valid" && MicrosoftPublisher(signature.SignerSubject)
            && Regex.IsMatch(signature.SignerThumbprint, @"^[A-Fa-f0-9]{40}$")
            && signature.Bytes > 0 && signature.Bytes <= 4194304 && ServerLandingTrialContract.Sha(signature.Sha256)
            && signature.ArtifactSha256 == artifactSha && ServerLandingTrialContract.Sha(artifactSha),
            "system_image_signature_binding");
    }

    internal static CaptureSystemImageSignature ReadVerified(string artifactSha, string signatureBase64) =>
        CaptureStartup.Step("system_image_signature", () => { CapturePreparationWindows.CheckManager(); return Consume(signatureBase64, artifactSha); });

    internal static CaptureSystemImageSignature Consume(string signatureBase64, string artifactSha)
    {
        // 10924 is the base64 length of 8192 bytes (ceil(8192/3)=2731 groups × 4), so oversized
        // input is rejected before decoding. Malformed base64 throws from FromBase64String.
        CaptureWorkerScope.Need(signatureBase64.Length is > 0 and <= 10924, "system_image_signature_size");
        byte[] utf8 = Convert.FromBase64String(signatureBase64);
        CaptureWorkerScope.Need(utf8.Length is > 0 and <= 8192, "system_image_signature_size");
        // The decoder is built to throw on invalid UTF-8 instead of substituting replacement
        // characters.
        CaptureSystemImageSignature value = ServerLandingTrialContract.Parse<CaptureSystemImageSignature>(new UTF8Encoding(false, true).GetString(utf8));
        Validate(value, artifactSha, ImagePath);
        return value;
    }

    internal static void VerifyImage(CaptureSystemImageSignature signature)
    {
        ServerLandingTrialEnvironment.SafeAncestors(ImagePath);
        CaptureWorkerScope.Need(signature.ImagePath.Equals(ImagePath, StringComparison.OrdinalIgnoreCase), "system_image_fixed_path");
        // FileShare.Read blocks writers while the stream is open. The size is compared first, then
        // the whole stream is hashed as lowercase hex, so the record's Sha256 must be lowercase to
        // match.
        using var opened = new FileStream(ImagePath, FileMode.Open, FileAccess.Read, FileShare.Read);
        CaptureWorkerScope.Need(opened.Length == signature.Bytes && Convert.ToHexStringLower(SHA256.HashData(opened)) == signature.Sha256,
            "system_image_changed_after_signature");
    }
}
