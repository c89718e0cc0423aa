using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace DaldeLio;
/// <summary>Explicit confirmed deletion of one actor-owned card's current/history bodies. Nothing is deleted automatically.</summary>
public sealed record IntentCardDelete(string CardId, int ExpectedVersion, string IdempotencyKey, bool ConfirmDeletion = false);
/// <summary>Safe receipt. It deliberately omits the deleted private body, dialogue, token and capability.</summary>
public sealed record IntentCardDeletionReceipt(string SchemaVersion, string DeletionId, string CardId, int PreviousVersion, int Version, string DeletedAt, string Scope, bool TestOnly);
/// <summary>Audit cursor request.</summary>
public sealed record IntentCardDeletionList(string After = null, int Limit = 20);
/// <summary>Bounded safe page.</summary>
public sealed record IntentCardDeletionPage(IntentCardDeletionReceipt[] Items, long Total, string NextAfter, bool End);
/// <summary>Deletion contract.</summary>
public static class IntentCardDeletionContract
{
    /// <summary>Versioned API/ledger contract.</summary>
    public const string Version = "pelnoro.intent-card-deletion.v1";
    /// <summary>Exact database claim; no filesystem or operating-system secure-delete claim.</summary>
    public const string Scope = "current_business_database_card_current_and_revision_bodies";
    public const int BodyLimit = 4096;
    /// <summary>
    /// Shared id check: null or a value failing Rules.IdRegex gives a 400 naming the field, never
    /// echoing the value.
    /// </summary>
    internal static void Id(string value, string field) { if (value is null || !Rules.IdRegex().IsMatch(value)) throw new ApiFault(400, "intent_card_deletion_invalid", $"Invalid deletion field: {field}.");}
    /// <summary>Fails closed; absent explicit confirmation is not deletion consent.</summary>
    public static void Validate(IntentCardDelete input)
    {
        // A null body is refused outright rather than read as a request with default fields.
        if (input is null) throw new ApiFault(400, "intent_card_deletion_invalid", "An explicit owned-card deletion request is required.");
        Id(input.CardId, "card_id");
        // int.MaxValue is refused as well as values below 1, so a later ExpectedVersion + 1 can
        // never overflow.
        if (input.ExpectedVersion < 1 || input.ExpectedVersion == int.MaxValue)
            throw new ApiFault(400, "intent_card_deletion_invalid", "Use the current positive card version.");
        // Null is rejected here with this message before ValidateKey sees the key.
        if (input.IdempotencyKey is null) throw new ApiFault(400, "intent_card_deletion_invalid", "A bounded idempotency key is required.");
        DirectoryPublications.ValidateKey(input.IdempotencyKey);
        // Checked last, so a malformed id, version or key is reported before the missing
        // confirmation; the default false means an omitted flag never deletes.
        if (!input.ConfirmDeletion)
            throw new ApiFault(400, "intent_card_deletion_confirmation_required", "Explicitly confirm removal of this owned card's current and historical database bodies. Independent research, messages, public evidence, backups and downloaded copies are outside this operation.");
    }
}
/// <summary>
/// Applied, NotPresent and AlreadyDeleted hold separate outcome counts, with LedgerSha256 carrying
/// a SHA-256 text value alongside them.
/// </summary>
internal sealed record IntentCardDeletionReconciliation(string State, int Applied, int NotPresent, int AlreadyDeleted, string LedgerSha256);
