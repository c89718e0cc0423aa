/*
 * Fills the public embedding cache for one provider, in three steps. A read transaction walks
 * cards after the provider's cursor and separates cached texts from pending ones. The provider
 * embeds the pending texts with no database transaction open. A second transaction stores the
 * valid vectors and upserts the provider's row in public_embedding_progress, which holds the
 * cursor, an epoch counter, the state and an attempt count.
 */
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace DaldeLio;

public sealed partial class Store
{
    /// <summary>
    /// Embeds the next public cards after this provider's cursor. Cards whose exact vector is
    /// already cached are reused; a card that cannot be normalized or whose vector fails
    /// validation is counted as failed and passed. The provider is called outside any
    /// transaction, and the cursor moves only when the vectors are stored. When the scan reaches
    /// the last card the cursor restarts and the epoch advances.
    /// </summary>
    private async Task<SemanticBatchResult> PumpPublicEmbeddingsCore(IEmbeddingProvider provider, int limit, CancellationToken cancellation)
    {
        // One batch examines between 1 and 1000 cards.
        if (limit is < 1 or > 1000) throw new ArgumentOutOfRangeException(nameof(limit));
        var providerKey = ProviderKey(provider.Identity);
        // A provider that is not ready returns before the database is opened, so its cursor and
        // attempt count stay unchanged.
        if (provider.Health.State != "ready") return new("provider_unavailable", 0, 0, 0, 0, "", provider.Health.ErrorCode ?? "provider_not_ready");
        string after, start; var pending = new List<EmbeddingNormalizedText>(); int examined = 0, reused = 0, failed = 0; bool end;
        using (var db = Open()) using (var tx = db.BeginTransaction(true))
        {
            if (!SemanticSchema(db, tx)) return new("semantic_schema_missing", 0, 0, 0, 0, "", "semantic_schema_missing");
            // With no progress row, the cursor is the empty string, which sorts before every id,
            // so the scan starts at the first card.
            using (var progress = Cmd(db, "SELECT after_id FROM public_embedding_progress WHERE provider_key=$p", ("$p", providerKey))) { progress.Transaction = tx; after = progress.ExecuteScalar() as string ?? ""; }
            // Reads one card more than the limit to learn whether more remain. For example, with
            // limit 2, three matching cards set end to false and the third is dropped, while two
            // cards set end to true.
            var batch = ReadIndexSource(db, tx).Where(r => StringComparer.Ordinal.Compare(r.Card.ServiceId, after) > 0).Take(limit + 1).ToList();
            start = after; end = batch.Count <= limit; if (!end) batch.RemoveAt(batch.Count - 1);
            foreach (var record in batch)
            {
                // The cursor moves past every examined card, including one that later fails, so
                // failed cards are not retried.
                cancellation.ThrowIfCancellationRequested(); examined++; after = record.Card.ServiceId;
                try
                {
                    var normalized = provider.Normalize(EmbeddingInput(db, tx, record));
                    using var cached = Cmd(db, "SELECT 1 FROM public_embedding_cache WHERE cache_key=$k", ("$k", EmbeddingContract.CacheKey(normalized, provider.Identity))); cached.Transaction = tx;
                    // A cache hit is counted as reused and not sent to the provider.
                    if (cached.ExecuteScalar() is not null) reused++; else pending.Add(normalized);
                }
                catch (Exception ex) when (ex is ApiFault or JsonException or ArgumentException or InvalidOperationException) { failed++; }
            }
        }
        EmbeddingVectorResult[] vectors; string? error = null;
        // With nothing pending, the provider is not called.
        try { vectors = pending.Count == 0 ? [] : await provider.EmbedBatchAsync(pending, cancellation); }
        catch (Exception ex) when (ex is HttpRequestException or TimeoutException or IOException)
        {
            // A provider failure keeps the cursor, so the same cards are tried again next time.
            vectors = []; error = ex.GetType().Name;
        }
        int computed = 0;
        using (var db = Open()) using (var tx = db.BeginTransaction(false))
        {
            var now = DateTimeOffset.UtcNow.ToString("O");
            if (error is null)
            {
                for (var i = 0; i < pending.Count; i++)
                {
                    // A result slot that is missing or not "ready" yields no vector. That card is
                    // then counted as failed, with the slot's error code as the exception message.
                    var vector = i < vectors.Length && vectors[i].State == "ready" ? vectors[i].Vector : null;
                    try { if (vector is null) throw new ArgumentException(vectors.ElementAtOrDefault(i)?.ErrorCode ?? "embedding_missing"); EmbeddingContract.ValidateVector(vector, provider.Identity.Dimensions, provider.Identity.UnitNormalized); }
                    catch (Exception ex) when (ex is ApiFault or ArgumentException) { failed++; continue; }
                    // INSERT OR IGNORE affects 0 rows for a key that is already present, so
                    // computed counts only newly stored vectors.
                    using var save = Cmd(db, "INSERT OR IGNORE INTO public_embedding_cache(cache_key,card_id,card_revision,content_sha256,provider_key,dimensions,vector_json,created_at) VALUES($k,$id,$rev,$sha,$p,$d,$v,$at)",
                        ("$k", EmbeddingContract.CacheKey(pending[i], provider.Identity)), ("$id", pending[i].CardId), ("$rev", pending[i].CardRevision), ("$sha", pending[i].ContentSha256), ("$p", providerKey), ("$d", vector!.Length), ("$v", JsonSerializer.Serialize(vector, Json.Options)), ("$at", now));
                    save.Transaction = tx; computed += save.ExecuteNonQuery();
                }
            }
            var state = error is not null ? "provider_failed" : end ? "complete" : "partial";
            // A new row starts with 1 attempt. On conflict, after_id is kept when there was an
            // error, and target_epoch rises by 1 at the end of a scan. At the end, $after is null,
            // so the next run reads the empty cursor and starts over.
            using var write = Cmd(db, "INSERT INTO public_embedding_progress(provider_key,after_id,target_epoch,state,attempts,last_error,updated_at) VALUES($p,$after,$epoch,$state,1,$error,$at) ON CONFLICT(provider_key) DO UPDATE SET after_id=CASE WHEN $error IS NULL THEN $after ELSE after_id END,target_epoch=target_epoch+$epoch,state=$state,attempts=attempts+1,last_error=$error,updated_at=$at",
                ("$p", providerKey), ("$after", error is null && !end ? after : null), ("$epoch", error is null && end ? 1 : 0), ("$state", state), ("$error", error), ("$at", now));
            write.Transaction = tx; write.ExecuteNonQuery(); tx.Commit();
            // The returned cursor is the batch's starting cursor after a provider error, empty at
            // the end of the scan, and otherwise the last examined id.
            return new(state, examined, computed, reused, failed, error is not null ? start : end ? "" : after, error);
        }
    }
}
