/*
 * Turns a public card into canonical embedding text with a SHA-256 content hash, derives a cache
 * key from that hash plus the provider identity, and validates embedding vectors. Project places a
 * card in 3D: it scores fixed anchors by cosine similarity, blends the top K anchor positions with
 * softmax weights, and scales the resulting direction by a radius drawn from a hash of the card
 * id. Normalize's output is what ValidateInput and CacheKey re-check, and CacheKey only accepts it
 * when its normalization version matches the provider's. Every rejected input throws the same 400
 * fault from Invalid.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
namespace DaldeLio;
public static class EmbeddingContract
{
    /// <summary>
    /// Serialized into every cache key, so changing it changes all keys.
    /// </summary>
    public const string Version = "pelnoro.embedding.v1";
    public const string NormalizationVersion = "pelnoro.public-embedding-text.v1";
    /// <summary>
    /// In Text the limit is applied to UTF-16 length before normalization; elsewhere it is applied
    /// to UTF-8 byte counts.
    /// </summary>
    public const int MaximumTextBytes = 65536, MaximumDimensions = 65536, MaximumAnchors = 256;
    /// <summary>
    /// UnitTolerance bounds vector length for unit-normalized providers, DirectionEpsilon decides
    /// when a blended direction has collapsed, and MicroJitter sizes the sideways nudge used in
    /// that case.
    /// </summary>
    private const double UnitTolerance = 0.001, DirectionEpsilon = 1e-12, MicroJitter = 1e-5;
    internal static ApiFault Invalid() => new(400, "embedding_contract_invalid", "Use a bounded, versioned public-text embedding contract, a finite nonzero vector of the declared dimension, and valid fixed unit anchors. No model availability or semantic quality is inferred.");
    /// <summary>
    /// Rejects null, whitespace-only, over-long and any value containing a control character.
    /// </summary>
    private static void Label(string value, int maximum = 256) { if (string.IsNullOrWhiteSpace(value) || value.Length > maximum || value.Any(char.IsControl)) throw Invalid(); }
    /// <summary>
    /// Revision must be at least 1.
    /// </summary>
    private static void CardIdentity(string id, int revision) { if (id == null || !Rules.IdRegex().IsMatch(id) || revision < 1) throw Invalid(); }
    private static string Sha(byte[] bytes) => Convert.ToHexStringLower(SHA256.HashData(bytes));
    /// <summary>
    /// Accepts lowercase only, which matches the output of Sha.
    /// </summary>
    private static bool Hex(string value) => value?.Length == 64 && value.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f');
    /// <summary>
    /// Applies NFC, drops leading and trailing whitespace, collapses each inner run of whitespace
    /// to one space, and rejects other control characters; for example "  a\t\tb \n" becomes "a b".
    /// </summary>
    private static string Text(string value)
    {
        if (value == null || value.Length > MaximumTextBytes) throw Invalid();
        // Normalize throws ArgumentException on invalid UTF-16 such as a lone surrogate, which is
        // mapped to the contract fault.
        string normal; try { normal = value.Normalize(NormalizationForm.FormC); } catch (ArgumentException) { throw Invalid(); }
        StringBuilder result = new(normal.Length); bool pending = false;
        foreach (Rune cell in normal.EnumerateRunes())
        {
            // Whitespace is tested before control, so tabs and newlines become separators instead
            // of failing; pending stays false while nothing has been written, which drops leading
            // whitespace.
            if (Rune.IsWhiteSpace(cell)) { pending = result.Length > 0; continue; }
            if (Rune.IsControl(cell)) throw Invalid();
            // A pending space is written only when more content follows, so trailing whitespace
            // never reaches the result.
            if (pending) result.Append(' '); pending = false; result.Append(cell.ToString());
        }
        return result.ToString();
    }
    private static string[] Set(string[] values)
    {
        if (values == null || values.Length > MaximumAnchors) throw Invalid();
        // A null element fails inside Text; values that become empty are dropped, and duplicates
        // after normalization are merged. The ordinal sort makes the text and hash independent of
        // input order.
        return values.Select(Text).Where(text => text.Length > 0).Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal).ToArray();
    }
    public static EmbeddingNormalizedText Normalize(EmbeddingPublicCard input)
    {
        if (input == null) throw Invalid(); CardIdentity(input.CardId, input.CardRevision);
        // These three lines are always present, even when their text is empty, so the result is
        // never empty.
        List<string> lines = ["title: " + Text(input.Title), "summary: " + Text(input.Summary), "description: " + Text(input.Description)];
        // The fixed label order plus the per-set sort makes the output canonical; each distinct
        // value becomes its own line.
        foreach ((string label, string[] values) in new[] { ("categories", input.Categories), ("tags", input.Tags), ("capabilities", input.Capabilities), ("inputs", input.Inputs), ("outputs", input.Outputs), ("limitations", input.Limitations) })
            foreach (string value in Set(values)) lines.Add(label + ": " + value);
        string normalized = string.Join('\n', lines); byte[] bytes = Encoding.UTF8.GetBytes(normalized);
        // Each field may be within the limit while their joined form is not.
        if (bytes.Length > MaximumTextBytes) throw Invalid();
        return new(input.CardId, input.CardRevision, normalized, Sha(bytes), NormalizationVersion);
    }
    public static void ValidateInput(EmbeddingNormalizedText input, string expectedNormalizationVersion = null)
    {
        if (input == null) throw Invalid(); CardIdentity(input.CardId, input.CardRevision); Label(input.NormalizationVersion);
        // Recomputes the hash over the exact text, so any edit to Text without a new hash fails;
        // the version match is only enforced when an expected version is supplied.
        if (string.IsNullOrEmpty(input.Text) || Encoding.UTF8.GetByteCount(input.Text) > MaximumTextBytes || !Hex(input.ContentSha256) || Sha(Encoding.UTF8.GetBytes(input.Text)) != input.ContentSha256 || expectedNormalizationVersion != null && input.NormalizationVersion != expectedNormalizationVersion) throw Invalid();
    }
    private static void Identity(EmbeddingProviderIdentity provider)
    { if (provider == null) throw Invalid(); Label(provider.ProviderId); Label(provider.ModelVersion); Label(provider.NormalizationVersion); if (provider.Dimensions is < 1 or > MaximumDimensions) throw Invalid(); }
    /// <summary>
    /// Identity runs first so provider.NormalizationVersion is known valid before it is used as the
    /// expected version; any field change yields a different key.
    /// </summary>
    public static string CacheKey(EmbeddingNormalizedText input, EmbeddingProviderIdentity provider)
    { Identity(provider); ValidateInput(input, provider.NormalizationVersion); return Sha(JsonSerializer.SerializeToUtf8Bytes(new { version = Version, input.CardId, input.CardRevision, input.ContentSha256, provider.ProviderId, provider.ModelVersion, provider.NormalizationVersion, provider.Dimensions, provider.UnitNormalized }, Json.Options)); }
    private static double Norm(float[] vector, int dimensions)
    {
        if (dimensions is < 1 or > MaximumDimensions || vector == null || vector.Length != dimensions) throw Invalid();
        // Squares accumulate in double so large float components do not overflow; for example [3,
        // 4] gives 5.
        double sum = 0; foreach (float item in vector) { if (!float.IsFinite(item)) throw Invalid(); sum += item * (double)item; }
        // A zero vector is rejected because no direction or cosine can be taken from it.
        double length = Math.Sqrt(sum); if (!double.IsFinite(length) || length <= 0) throw Invalid(); return length;
    }
    /// <summary>
    /// With unit normalization, a length of 1.0005 passes and 1.002 fails.
    /// </summary>
    public static void ValidateVector(float[] vector, int dimensions, bool unitNormalized) { double length = Norm(vector, dimensions); if (unitNormalized && Math.Abs(length - 1) > UnitTolerance) throw Invalid(); }
    public static double Cosine(float[] left, float[] right)
    {
        // Right is checked against left's length, so vectors of different dimensions are rejected.
        if (left == null || right == null) throw Invalid(); double leftLength = Norm(left, left.Length), rightLength = Norm(right, left.Length); double dot = 0;
        for (int index = 0; index < left.Length; index++) dot += left[index] * (double)right[index];
        // The clamp absorbs rounding that can push the ratio slightly past ±1.
        double value = dot / (leftLength * rightLength); if (!double.IsFinite(value)) throw Invalid(); return Math.Clamp(value, -1, 1);
    }
    private static double Unit(string id, string salt)
    { byte[] h = SHA256.HashData(Encoding.UTF8.GetBytes("pelnoro.embedding.v1:" + salt + ":" + id)); return (BinaryPrimitives.ReadUInt64BigEndian(h.AsSpan(0, 8)) >>> 11) * (1.0 / (1UL << 53)); }
    private static (double X, double Y, double Z) Direction(double x, double y, double z)
    { double length = Math.Sqrt(x * x + y * y + z * z); if (!double.IsFinite(length) || length <= 0) throw Invalid(); return (x / length, y / length, z / length); }
    public static EmbeddingPosition Project(string cardId, float[] vector, EmbeddingProviderIdentity provider, IReadOnlyList<EmbeddingAnchor> anchors, EmbeddingLayoutOptions options)
    {
        // Revision 1 is passed only so that the id format is checked.
        CardIdentity(cardId, 1); Identity(provider); ValidateVector(vector, provider.Dimensions, provider.UnitNormalized);
        // TopK cannot exceed the anchor count and must be at least 1, so selected[0] below always
        // exists.
        if (options == null || anchors == null || anchors.Count is < 1 or > MaximumAnchors || options.TopK is < 1 || options.TopK > anchors.Count || !double.IsFinite(options.Temperature) || options.Temperature is < 1e-6 or > 100 || !double.IsFinite(options.MinimumRadius) || !double.IsFinite(options.MaximumRadius) || options.MinimumRadius <= 0 || options.MaximumRadius < options.MinimumRadius || options.MaximumRadius > 1e6) throw Invalid();
        Label(options.AnchorVersion, MaximumAnchors); Label(options.LayoutVersion, MaximumAnchors);
        HashSet<string> ids = new(StringComparer.Ordinal); List<(EmbeddingAnchor Anchor, double Similarity)> scored = [];
        foreach (EmbeddingAnchor anchor in anchors)
        { if (anchor == null) throw Invalid(); Label(anchor.AnchorId, 128); Label(anchor.Description, 4000); if (!ids.Add(anchor.AnchorId) || !double.IsFinite(anchor.X) || !double.IsFinite(anchor.Y) || !double.IsFinite(anchor.Z)) throw Invalid(); double length = Math.Sqrt(anchor.X * anchor.X + anchor.Y * anchor.Y + anchor.Z * anchor.Z); if (!double.IsFinite(length) || Math.Abs(length - 1) > 1e-6) throw Invalid(); ValidateVector(anchor.Vector, provider.Dimensions, provider.UnitNormalized); scored.Add((anchor, Cosine(vector, anchor.Vector))); }
        // Equal similarities are ordered by anchor id so that the selection is deterministic.
        var selected = scored.OrderByDescending(item => item.Similarity).ThenBy(item => item.Anchor.AnchorId, StringComparer.Ordinal).Take(options.TopK).ToArray();
        double peak = selected[0].Similarity, sum = 0, x = 0, y = 0, z = 0;
        // Subtracting the peak keeps every exponent at or below zero, so the largest weight is 1.
        // With similarities 0.9 and 0.7 at temperature 0.1, the weights are 1 and about 0.135,
        // which normalize to about 0.881 and 0.119.
        double[] weights = selected.Select(item => Math.Exp((item.Similarity - peak) / options.Temperature)).ToArray();
        foreach (double weight in weights) sum += weight;
        for (int index = 0; index < selected.Length; index++)
        { double w = weights[index] / sum; EmbeddingAnchor a = selected[index].Anchor; x += w * a.X; y += w * a.Y; z += w * a.Z; }
        // True when the weighted anchor positions cancel, for example two opposite anchors with
        // equal weight.
        bool deterministicJitter = Math.Sqrt(x * x + y * y + z * z) < DirectionEpsilon;
        if (deterministicJitter)
        {
            // Numerically balanced winners leave no defensible semantic direction.
            // Continue along the winning fixed anchor and perturb only exact ties.
            EmbeddingAnchor winner = selected[0].Anchor;
            var preferred = Direction(winner.X, winner.Y, winner.Z);
            string salt = options.LayoutVersion + ":" + options.AnchorVersion;
            double jx = Unit(cardId, salt + ":jitter-x") * 2 - 1, jy = Unit(cardId, salt + ":jitter-y") * 2 - 1, jz = Unit(cardId, salt + ":jitter-z") * 2 - 1;
            double onAxis = jx * preferred.X + jy * preferred.Y + jz * preferred.Z;
            // Removes the component along the preferred axis, leaving a sideways offset.
            jx -= onAxis * preferred.X; jy -= onAxis * preferred.Y; jz -= onAxis * preferred.Z;
            if (Math.Sqrt(jx * jx + jy * jy + jz * jz) < DirectionEpsilon)
            {
                // Each fallback is perpendicular to preferred because its dot product cancels to
                // zero. The 0.9 test keeps it nonzero: y²+z² exceeds 0.19 in the first branch, and
                // |x| is at least 0.9 in the second.
                if (Math.Abs(preferred.X) < 0.9) { jx = 0; jy = preferred.Z; jz = -preferred.Y; }
                else { jx = -preferred.Z; jy = 0; jz = preferred.X; }
            }
            var perturbation = Direction(jx, jy, jz);
            // The result deviates from the winning anchor by about 1e-5 radians, in a per-card
            // direction.
            x = preferred.X + MicroJitter * perturbation.X;
            y = preferred.Y + MicroJitter * perturbation.Y;
            z = preferred.Z + MicroJitter * perturbation.Z;
        }
        var direction = Direction(x, y, z);
        // The radius depends only on the card id, not the vector or versions, and is uniform
        // within the configured range.
        double radius = options.MinimumRadius + Unit(cardId, "shell-radius") * (options.MaximumRadius - options.MinimumRadius);
        double middle = options.MinimumRadius + ((options.MaximumRadius - options.MinimumRadius) / 2);
        // Atan2(X, Z) measures azimuth from +Z toward +X, and Asin(Y) gives elevation, clamped
        // against rounding; radius minus middle is the signed offset from the shell's midpoint.
        return new(cardId, provider.ProviderId, provider.ModelVersion, provider.NormalizationVersion, provider.Dimensions, options.AnchorVersion, options.LayoutVersion, direction.X * radius, direction.Y * radius, direction.Z * radius, Math.Atan2(direction.X, direction.Z), Math.Asin(Math.Clamp(direction.Y, -1, 1)), radius - middle, radius, selected.Select(item => item.Anchor.AnchorId).ToArray(), peak, deterministicJitter, "prototype_unverified");
    }
}
