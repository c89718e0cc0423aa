/*
 * Supplies embedding providers that never embed: Create checks the configuration and returns the
 * disabled provider, and ForRequest swaps an explicit public semantic provider for a not-selected
 * one unless the request sorts by semantic similarity. The nested providers reuse the disabled
 * provider's identity, normalization and document embedding, changing only health and error codes.
 */
namespace DaldeLio;

using Microsoft.Extensions.Configuration;

/// <summary>
/// Compiled=false for every run. Type, method surface and result shapes are
/// kept intact; providers are never constructed or executed.
/// </summary>
public static class LocalCpuSemanticProvider
{
    public static bool Compiled => false;

    /// <summary>
    /// Shared instance that both nested providers delegate identity, normalization and embedding
    /// to.
    /// </summary>
    static readonly IEmbeddingProvider Disabled = new UnavailableEmbeddingProvider();

    static readonly IEmbeddingProvider NotSelected = new SemanticViewNotSelectedProvider();
    static readonly IEmbeddingProvider BackendUnavailable = new BackendLoadFailureProvider();

    /// <summary>
    /// Throws on null configuration; whatever PublicSemantic:Provider holds, the disabled provider
    /// is returned.
    /// </summary>
    public static IEmbeddingProvider Create(IConfiguration configuration)
    {
        ArgumentNullException.ThrowIfNull(configuration);
        _ = string.Equals(
            configuration["PublicSemantic:Provider"],
            "bge-m3-function-v1",
            StringComparison.Ordinal);
        // Compiled=false: do not construct, download, prepare or execute any
        // provider.
        return Disabled;
    }

    public static IEmbeddingProvider ForRequest(IEmbeddingProvider provider, PublicSemanticSearchRequest request)
    {
        ArgumentNullException.ThrowIfNull(provider);
        ArgumentNullException.ThrowIfNull(request);
        // Ordinal match: an explicit provider with Sort relevance becomes NotSelected, with
        // semantic_similarity it is returned as is, and any other provider passes through
        // unchanged.
        return provider is IExplicitPublicSemanticProvider && request.Sort != "semantic_similarity"
            ? NotSelected
            : provider;
    }

    sealed class SemanticViewNotSelectedProvider : IEmbeddingProvider
    {
        /// <summary>
        /// Same identity as the disabled provider, so only health and query results tell them
        /// apart.
        /// </summary>
        public EmbeddingProviderIdentity Identity => Disabled.Identity;
        public EmbeddingProviderHealth Health { get; } = new(
            "unavailable",
            "semantic_view_not_selected");
        public EmbeddingNormalizedText Normalize(EmbeddingPublicCard input) => Disabled.Normalize(input);
        public Task<EmbeddingVectorResult> EmbedAsync(
            EmbeddingNormalizedText input,
            CancellationToken cancellationToken = default)
            => Disabled.EmbedAsync(input, cancellationToken);
        public Task<EmbeddingVectorResult[]> EmbedBatchAsync(
            IReadOnlyList<EmbeddingNormalizedText> inputs,
            CancellationToken cancellationToken = default)
            => Disabled.EmbedBatchAsync(inputs, cancellationToken);
        /// <summary>
        /// Answers queries itself with status unavailable, no vector and the not-selected error,
        /// after honoring cancellation.
        /// </summary>
        public Task<EmbeddingVectorResult> EmbedQueryAsync(string query, CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();
            return Task.FromResult(new EmbeddingVectorResult(
                "unavailable",
                null,
                "semantic_view_not_selected"));
        }
    }

    /// <summary>Always reports the optional backend as unavailable.</summary>
    sealed class BackendLoadFailureProvider : IEmbeddingProvider
    {
        const string Error = "optional_backend_load_failed";

        public EmbeddingProviderIdentity Identity => Disabled.Identity;
        public EmbeddingProviderHealth Health { get; } = new(
            "unavailable",
            "optional_backend_load_failed");

        public EmbeddingNormalizedText Normalize(EmbeddingPublicCard input) => Disabled.Normalize(input);

        public async Task<EmbeddingVectorResult> EmbedAsync(
            EmbeddingNormalizedText input,
            CancellationToken cancellationToken = default)
        {
            // The record copy keeps the disabled result's status and vector and replaces only
            // ErrorCode.
            var result = await Disabled.EmbedAsync(input, cancellationToken);
            return result with { ErrorCode = Error };
        }

        public async Task<EmbeddingVectorResult[]> EmbedBatchAsync(
            IReadOnlyList<EmbeddingNormalizedText> inputs,
            CancellationToken cancellationToken = default)
        {
            var results = await Disabled.EmbedBatchAsync(inputs, cancellationToken);
            // Every batch item gets the same error code, in the original order.
            return results.Select(result => result with { ErrorCode = Error }).ToArray();
        }

        public Task<EmbeddingVectorResult> EmbedQueryAsync(
            string query, CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();
            return Task.FromResult(new EmbeddingVectorResult("unavailable", null, Error));
        }
    }
}
