/*
 * Checks a client-supplied PNG or JPEG snapshot and gets moderation signals for it. Decode checks
 * the Base64 text and the SHA256 hex string, decodes the bytes, compares them with the hash, and
 * inspects their structure. It hands back the bytes only when every check passes. CheckAsync calls
 * Decode, sends the bytes to the moderation classifier and rebuilds a per-category preview. In
 * both methods the decoded bytes are zeroed on every exit except a successful Decode, which passes
 * them to its caller.
 */
using System.Net.Http;
using System.Security.Cryptography;

namespace DaldeLio;

internal static class IntentAssistImages
{
    private const int MaximumBytes = 1048576;
    /// <summary>
    /// Base64 length of exactly MaximumBytes: ceil(1048576 / 3) = 349526 groups, times 4 characters
    /// = 1398104, so longer text cannot decode within the byte limit.
    /// </summary>
    private const int MaximumBase64Length = 1398104;

    private static ApiFault Invalid() => new(400, "intent_assist_image_invalid", "Supply one complete PNG or JPEG snapshot in canonical Base64 with its SHA256. No URL or file reference is accepted.");
    private static ApiFault TooLarge() => new(413, "intent_assist_image_too_large", "The image exceeds the bounded byte or dimension limit.");

    internal static byte[] Decode(IntentAssistImage? image)
    {
        if (image is null || image.Base64 is null || image.Sha256 is null) throw Invalid();
        if (image.Mime is not ("image/png" or "image/jpeg")) throw new ApiFault(400, "intent_assist_image_unsupported", "Only PNG and JPEG snapshots are supported.");
        // The length cap runs before the per-character scan, so oversized input is rejected
        // without being walked.
        if (image.Base64.Length > MaximumBase64Length) throw TooLarge();
        if (image.Base64.Length == 0 || image.Base64.Length % 4 != 0
            || image.Base64.Any(c => !(char.IsAsciiLetterOrDigit(c) || c is '+' or '/' or '='))
            || image.Sha256.Length != 64 || !image.Sha256.All(char.IsAsciiHexDigit)) throw Invalid();
        byte[] bytes; try { bytes = Convert.FromBase64String(image.Base64); } catch (FormatException) { throw Invalid(); }
        try
        {
            if (bytes.Length > MaximumBytes) throw TooLarge();
            // Re-encoding and comparing rejects Base64 that decodes but is not in canonical form.
            if (bytes.Length == 0 || Convert.ToBase64String(bytes) != image.Base64) throw Invalid();
            var expected = Convert.FromHexString(image.Sha256);
            var actual = SHA256.HashData(bytes);
            if (!CryptographicOperations.FixedTimeEquals(expected, actual)) throw new ApiFault(400, "intent_assist_image_hash_mismatch", "The image bytes do not match the supplied SHA256.");
            var inspection = MediaByteInspector.Inspect(bytes, image.Mime);
            if (inspection.ReasonCode == "media_dimension_limit") throw TooLarge();
            if (inspection.ByteState == "unsupported") throw new ApiFault(400, "intent_assist_image_unsupported", "This image structure is not supported.");
            if (inspection.ByteState != "valid" || inspection.DetectedMime != image.Mime) throw Invalid();
            return bytes;
        }
        catch
        {
            // On any fault the partly checked bytes are wiped before the exception propagates; on
            // success the caller owns the array and must wipe it.
            CryptographicOperations.ZeroMemory(bytes);
            throw;
        }
    }

    internal static async Task<ImageContentPreview> CheckAsync(IntentAssistImage image, OpenAiModerationClassifier classifier, Func<string> getKey, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        ArgumentNullException.ThrowIfNull(classifier);
        var bytes = Decode(image);
        try
        {
            // The text part is empty, so only the image is classified.
            var signals = await classifier.ClassifyAsync(new ModerationInput("", bytes, image.Mime), getKey, ct).ConfigureAwait(false);
            var hash = Convert.ToHexStringLower(SHA256.HashData(bytes));
            // The signals must carry this image's lowercase hex hash. Decode compares raw bytes,
            // so the supplied hash may use either case, but this ordinal comparison needs
            // lowercase from the classifier.
            if (signals.ImageHash != hash) throw new ApiFault(409, "intent_assist_image_signal_mismatch", "The classification does not bind this exact image snapshot.");
            var categories = new SortedDictionary<string, string>(StringComparer.Ordinal);
            foreach (var category in signals.Categories)
            {
                // A category counts only if its applied input types include "image" and its value
                // is non-null. For example, types ["text"] with value true, or types ["image"]
                // with a null value, both yield "unknown".
                var directImage = signals.AppliedInputTypes.TryGetValue(category.Key, out var types) && types.Contains("image", StringComparer.Ordinal);
                categories[category.Key] = directImage && category.Value is { } present ? present ? "signal_present" : "no_signal" : "unknown";
            }
            // The overall state is "signals_available" if at least one category is known. With no
            // categories or all unknown, it is "unknown". The sorted ordinal dictionary keeps the
            // output order stable.
            return new ImageContentPreview(categories.Values.Any(value => value != "unknown") ? "signals_available" : "unknown", hash,
                signals.Provider, signals.Model, new System.Collections.ObjectModel.ReadOnlyDictionary<string, string>(categories));
        }
        finally { CryptographicOperations.ZeroMemory(bytes); }
    }
}
