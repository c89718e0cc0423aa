/*
 * Defines the records that carry a card's public fields, its normalized text, a provider's
 * identity and health, and embedding results, plus the interface every embedding provider
 * implements. A caller normalizes a card into text, then embeds single or batched inputs; query
 * embedding defaults to an unavailable result. UnavailableEmbeddingProvider stands in when no
 * model is installed: it normalizes through EmbeddingContract, validates each input, and answers
 * every embed request with state "unavailable" and code "model_not_installed".
 */
using System.Buffers.Binary;
using System.Security.Cryptography;

namespace DaldeLio;

public sealed record EmbeddingPublicCard(
    string CardId,
    int CardRevision,
    string Title,
    string Summary,
    string Description,
    string[] Categories,
    string[] Tags,
    string[] Capabilities,
    string[] Inputs,
    string[] Outputs,
    string[] Limitations);

public sealed record EmbeddingNormalizedText(
    string CardId,
    int CardRevision,
    string Text,
    string ContentSha256,
    string NormalizationVersion);

public sealed record EmbeddingProviderIdentity(
    string ProviderId,
    string ModelVersion,
    string NormalizationVersion,
    int Dimensions,
    bool UnitNormalized);

public sealed record EmbeddingProviderHealth(
    string State,
    string? ErrorCode = null);

public sealed record EmbeddingVectorResult(
    string State,
    float[]? Vector = null,
    string? ErrorCode = null);

public interface IEmbeddingProvider
{
    EmbeddingProviderIdentity Identity { get; }
    EmbeddingProviderHealth Health { get; }
    EmbeddingNormalizedText Normalize(EmbeddingPublicCard input);
    Task<EmbeddingVectorResult> EmbedAsync(EmbeddingNormalizedText input, CancellationToken cancellationToken = default);

    Task<EmbeddingVectorResult[]> EmbedBatchAsync(
        IReadOnlyList<EmbeddingNormalizedText> inputs,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Default interface method: providers that do not override it report "unavailable" instead of
    /// throwing, so callers must check State.
    /// </summary>
    Task<EmbeddingVectorResult> EmbedQueryAsync(string query, CancellationToken cancellationToken = default)
    {
        return Task.FromResult(new EmbeddingVectorResult("unavailable", null, "query_embedding_not_supported"));
    }
}

/// <summary>
/// Marks a provider that serves the public semantic view only when a request explicitly selects
/// semantic_similarity sorting.
/// </summary>
public interface IExplicitPublicSemanticProvider : IEmbeddingProvider
{
}

public sealed class UnavailableEmbeddingProvider : IEmbeddingProvider
{
    /// <summary>
    /// Dimensions is 0 and UnitNormalized false because no vector is ever produced, yet the
    /// normalization version is still set so inputs can be checked against it.
    /// </summary>
    public EmbeddingProviderIdentity Identity { get; } = new(
        "unavailable",
        "not-installed",
        "pelnoro.public-embedding-text.v1",
        0,
        false);

    public EmbeddingProviderHealth Health { get; } = new("unavailable", "model_not_installed");

    public EmbeddingNormalizedText Normalize(EmbeddingPublicCard input)
    {
        return EmbeddingContract.Normalize(input);
    }

    public Task<EmbeddingVectorResult> EmbedAsync(
        EmbeddingNormalizedText input,
        CancellationToken cancellationToken = default)
    {
        // Cancellation is checked before validation, so a cancelled call throws even when the
        // input is also invalid.
        cancellationToken.ThrowIfCancellationRequested();
        EmbeddingContract.ValidateInput(input, Identity.NormalizationVersion);
        return Task.FromResult(new EmbeddingVectorResult("unavailable", null, "model_not_installed"));
    }

    public Task<EmbeddingVectorResult[]> EmbedBatchAsync(
        IReadOnlyList<EmbeddingNormalizedText> inputs,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (inputs is null)
        {
            // A null list is rejected before the result array is allocated.
            throw EmbeddingContract.Invalid();
        }

        // Results match the inputs by index and count; an empty list yields an empty array.
        var results = new EmbeddingVectorResult[inputs.Count];
        for (var i = 0; i < inputs.Count; i++)
        {
            // If item i fails validation, the exception ends the whole batch and no partial
            // results are returned.
            cancellationToken.ThrowIfCancellationRequested();
            EmbeddingContract.ValidateInput(inputs[i], Identity.NormalizationVersion);
            results[i] = new EmbeddingVectorResult("unavailable", null, "model_not_installed");
        }

        return Task.FromResult(results);
    }
}
