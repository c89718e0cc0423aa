using System.Text.Json;
using DaldeLio;
using Microsoft.Data.Sqlite;
using Xunit;

namespace Enterprise.Tests;

/// <summary>
/// Rules of directory store members, on a real store over a temp SQLite
/// file: the embedding pump and the public semantic search.
/// </summary>
public sealed class DirectoryStoreTests : IDisposable
{
    readonly string root = Directory.CreateTempSubdirectory("dir-store-").FullName;
    readonly string database;
    readonly Store store;

    public DirectoryStoreTests()
    {
        database = Path.Combine(root, "directory.sqlite");
        store = new Store(database, 3000, catalogEnabled: true);
    }

    public void Dispose()
    {
        SqliteConnection.ClearAllPools();
        try { Directory.Delete(root, true); } catch (IOException) { }
    }

    /// <summary>A public, published capability card written straight into the services table.</summary>
    void PublicCard(string id, string title, string category = "development")
    {
        var card = new Card { ServiceId = id, ProviderId = "provider-test-1", Title = title, Summary = title + " summary", Description = title + " description", Category = category, ProviderName = "Test", ExecutionProvider = "Test" };
        using var db = new SqliteConnection("Data Source=" + database);
        db.Open();
        using var c = db.CreateCommand();
        c.CommandText = "INSERT INTO services(id,provider,body,version,status_version,updated,status_at,withdrawn,card_type,visibility,status) VALUES($id,'provider-test-1',$body,1,1,$at,$at,0,'capability','public','published')";
        c.Parameters.AddWithValue("$id", id);
        c.Parameters.AddWithValue("$body", Json.String(card));
        c.Parameters.AddWithValue("$at", DateTimeOffset.UtcNow.ToString("O"));
        c.ExecuteNonQuery();
    }

    sealed class CountingProvider(string state) : IEmbeddingProvider
    {
        public int Calls;
        public EmbeddingProviderIdentity Identity { get; } = new("test-provider", "m1", EmbeddingContract.NormalizationVersion, 2, true);
        public EmbeddingProviderHealth Health => new(state);
        public EmbeddingNormalizedText Normalize(EmbeddingPublicCard input) => EmbeddingContract.Normalize(input);
        public Task<EmbeddingVectorResult> EmbedAsync(EmbeddingNormalizedText input, CancellationToken cancellationToken = default)
            => Task.FromResult(new EmbeddingVectorResult("ready", [0.6f, 0.8f]));
        public Task<EmbeddingVectorResult[]> EmbedBatchAsync(IReadOnlyList<EmbeddingNormalizedText> inputs, CancellationToken cancellationToken = default)
        {
            Calls++;
            return Task.FromResult(inputs.Select(_ => new EmbeddingVectorResult("ready", [0.6f, 0.8f])).ToArray());
        }
    }

    [Fact]
    public async Task EmbeddingPump_RefusesWithoutReadyProviderOrSchema_ThenComputesOnceAndReuses()
    {
        PublicCard("svc-embed-a", "Alpha converter");
        PublicCard("svc-embed-b", "Beta converter");

        var idle = new CountingProvider("unavailable");
        var refused = await store.PumpPublicEmbeddings(idle);
        Assert.Equal("provider_unavailable", refused.State);
        Assert.Equal(0, idle.Calls);

        var ready = new CountingProvider("ready");
        Assert.Equal("semantic_schema_missing", (await store.PumpPublicEmbeddings(ready)).State);

        store.InitializeSemanticNavigation(Path.Combine(root, "before-semantic.sqlite"));
        var first = await store.PumpPublicEmbeddings(ready, limit: 1);
        Assert.Equal(("partial", 1, 1, 0), (first.State, first.Examined, first.Computed, first.Reused));
        Assert.Equal("svc-embed-a", first.After);
        var second = await store.PumpPublicEmbeddings(ready, limit: 1);
        Assert.Equal(("complete", 1, 1, ""), (second.State, second.Computed, second.Examined, second.After));

        // A new pass finds both vectors cached and asks the provider for nothing.
        var again = await store.PumpPublicEmbeddings(ready);
        Assert.Equal(("complete", 0, 2), (again.State, again.Computed, again.Reused));
        Assert.Equal(2, ready.Calls);
    }

    [Fact]
    public async Task SemanticSearch_KeywordAnd_FallbackLabels_AndCursorBinding()
    {
        PublicCard("svc-search-a", "Markdown converter");
        PublicCard("svc-search-b", "Image resizer");
        PublicCard("svc-search-c", "Markdown linter");
        var catalog = store.Catalog!;
        catalog.InitializePublicContributions();
        var provider = new CountingProvider("unavailable");

        // Every query word must occur: "markdown converter" keeps one card, "markdown" two.
        var one = await catalog.SearchPublicSemantic(provider, new PublicSemanticSearchRequest("Markdown converter"));
        Assert.Equal(["svc-search-a"], one.Items.Select(i => i.Candidate.CardId));
        var page = await catalog.SearchPublicSemantic(provider, new PublicSemanticSearchRequest("markdown", Limit: 1));
        Assert.Equal(("keyword_fallback", "card_id", 2, false), (page.Mode, page.AppliedSort, page.QueryRelevantCount, page.End));
        Assert.Equal("svc-search-a", page.Items.Single().Candidate.CardId);

        // The continuation reads the next card of the same query and ends there.
        var next = await catalog.SearchPublicSemantic(provider, new PublicSemanticSearchRequest("markdown", Cursor: page.NextCursor, Limit: 1));
        Assert.Equal(("svc-search-c", true), (next.Items.Single().Candidate.CardId, next.End));

        // An explicit similarity sort with no ready provider says it fell back.
        var fallback = await catalog.SearchPublicSemantic(provider, new PublicSemanticSearchRequest("markdown", Sort: "semantic_similarity"));
        Assert.Equal(("keyword_fallback", "card_id"), (fallback.Mode, fallback.AppliedSort));
        Assert.All(fallback.Items, i => Assert.Equal("provider_unavailable_keyword_fallback", i.SemanticState));
        Assert.Equal(0, provider.Calls);

        // A cursor of another query, or a changed pool, is refused with 409.
        var other = await Assert.ThrowsAsync<ApiFault>(() => catalog.SearchPublicSemantic(provider, new PublicSemanticSearchRequest("image", Cursor: page.NextCursor, Limit: 1)));
        Assert.Equal(409, other.Status);
        PublicCard("svc-search-d", "Markdown viewer");
        var changed = await Assert.ThrowsAsync<ApiFault>(() => catalog.SearchPublicSemantic(provider, new PublicSemanticSearchRequest("markdown", Cursor: page.NextCursor, Limit: 1)));
        Assert.Equal(409, changed.Status);

        var invalid = await Assert.ThrowsAsync<ApiFault>(() => catalog.SearchPublicSemantic(provider, new PublicSemanticSearchRequest("markdown", Sort: "price")));
        Assert.Equal(400, invalid.Status);
    }

    [Fact]
    public void CatalogSearch_RefusesBadPagesAndForeignContinuations_BeforeScanning()
    {
        var catalog = store.Catalog!;
        static string Cursor(string query) => Convert.ToBase64String(JsonSerializer.SerializeToUtf8Bytes(
            new { version = 1, query, snapshot = new string('a', 64), offset = 0 }));
        Assert.Equal(400, Assert.Throws<ApiFault>(() => catalog.ReadPublicLightweightCatalogSearch(limit: 0)).Status);
        Assert.Equal(400, Assert.Throws<ApiFault>(() => catalog.ReadPublicLightweightCatalogSearch(after: "not-a-cursor")).Status);
        // A well-formed continuation of another query restarts the read (409), not a repair (400).
        var foreign = Assert.Throws<ApiFault>(() => catalog.ReadPublicLightweightCatalogSearch(color: "red", after: Cursor("other-query")));
        Assert.Equal((409, "catalog_snapshot_changed"), (foreign.Status, foreign.Code));
        // Without initialized public catalogs the scan itself answers 503.
        Assert.Equal(503, Assert.Throws<ApiFault>(() => catalog.ReadPublicLightweightCatalogSearch(color: "red")).Status);
    }
}
