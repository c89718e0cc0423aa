/*
 * Checks the text attachments that a published catalog card references against the stored library
 * material bytes and the local content policy, records each outcome, and exposes only attachments
 * whose current check passes. InitializeLibraryMediaPolicy creates a check history table, a
 * pointer table naming the current check per card revision, hash and material, and the meta marker
 * that LibraryMediaPolicyReady reads. CheckReferencedLibraryMedia resolves bytes through
 * LibraryBytes, inspects them and evaluates their text, and writes a new check only when the
 * outcome's fingerprint changed. MediaAllowed re-reads the bytes and requires them to match the
 * recorded check before the projection and read methods expose anything. A batch validator for
 * organization submissions and lightweight catalog schema checks sit alongside.
 */
using Microsoft.Data.Sqlite;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using System.Net.Http;
using System.Net.Mail;
using System.Diagnostics.CodeAnalysis;
using System.Linq.Expressions;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.IO.Compression;
using System.Security.Claims;
using System.Security.Cryptography;
using Microsoft.AspNetCore.Antiforgery;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;

namespace DaldeLio;

public sealed partial class CatalogStore
{
    /// <summary>
    /// Accepts 1 to 20 submissions and validates each one on its own, so a bad item yields an
    /// index, valid false and an error code without stopping the others. Exceptions outside the
    /// four caught types still abort the whole batch.
    /// </summary>
    public JsonObject[] ValidateLibraryOrganization(JsonElement[] submissions, string origin, TimeProvider? clock = null)
    {
        MaterialNeed(submissions.Length > 0 && submissions.Length <= 20, "library_submission_limit");
        return submissions.Select((item, index) =>
        {
            try
            {
                var submission = JsonSerializer.Deserialize<LibraryOrganizationSubmission>(item, DeepCardContract.Wire);
                MaterialNeed(submission is not null && submission.Lease is not null, "invalid_organization_input");
                CompleteLibraryOrganizationIn([submission!], origin, clock, validateOnly: false);
                return new JsonObject { ["index"] = index, ["valid"] = true };
            }
            catch (Exception error) when (error is ApiFault or JsonException or ArgumentException or InvalidOperationException)
            {
                // An ApiFault keeps its own code, while JSON, argument and invalid-operation
                // failures all collapse to one generic code.
                return new JsonObject
                {
                    ["index"] = index,
                    ["valid"] = false,
                    ["error_code"] = error is ApiFault fault ? fault.Code : "invalid_organization_input"
                };
            }
        }).ToArray();
    }
    /// <summary>
    /// A missing marker returns false. Any marker string other than the expected schema throws 409,
    /// so a database with different media metadata is neither treated as uninitialized nor
    /// overwritten.
    /// </summary>
    internal static bool LibraryMediaPolicyReady(SqliteConnection db, SqliteTransaction tx)
    {
        object? schema = Scalar(db, tx, "SELECT v FROM meta WHERE k='library_media_policy_schema'");
        if (schema is string value && value != "pelnoro.library-media-policy.v1") throw Fault("media_schema_unknown", "Unknown media metadata preserved.", 409);
        return schema is string;
    }
    /// <summary>
    /// The steps run in this order: the path must be absolute, the content policy must exist, and
    /// an already-initialized store returns early. A checks table without the marker counts as
    /// partial state and is refused. Only then is the store backed up and migrated in one
    /// transaction.
    /// </summary>
    public void InitializeLibraryMediaPolicy(string absoluteBackupPath)
    {
        if (!Path.IsPathFullyQualified(absoluteBackupPath)) throw Fault("publication_backup_required", "Use a new absolute backup path.", 400);
        using SqliteConnection db = store.Open();
        if (!ContentModerationReady(db, null)) throw Fault("content_policy_required", "Initialize the existing content policy first.", 409);
        if (LibraryMediaPolicyReady(db, null)) return;
        if (PublicationTable(db, null, "library_media_checks")) throw Fault("media_schema_incomplete", "Unrecognized media metadata preserved.", 409);
        // The backup is taken before the transaction opens, so a failed migration still leaves a
        // copy at the given path.
        store.Backup(absoluteBackupPath);
        using SqliteTransaction tx = db.BeginTransaction(false);
        // library_media_checks keeps every recorded outcome. library_media_state holds at most one
        // row per service, revision, card hash and material, pointing at the current check.
        Run(db, tx, """
            CREATE TABLE library_media_checks(
             check_id TEXT PRIMARY KEY,service_id TEXT NOT NULL,card_revision INTEGER NOT NULL,card_hash TEXT NOT NULL,
             material_id TEXT NOT NULL,byte_hash TEXT NOT NULL,byte_length INTEGER NOT NULL,metadata_hash TEXT NOT NULL,
             policy_version TEXT NOT NULL,byte_state TEXT NOT NULL,decision TEXT NOT NULL,technical_state TEXT NOT NULL,reason_code TEXT NOT NULL,
             fingerprint TEXT NOT NULL,checked_at TEXT NOT NULL);
            CREATE TABLE library_media_state(
             service_id TEXT NOT NULL,card_revision INTEGER NOT NULL,card_hash TEXT NOT NULL,material_id TEXT NOT NULL,
             check_id TEXT NOT NULL REFERENCES library_media_checks(check_id),
             PRIMARY KEY(service_id,card_revision,card_hash,material_id));
            CREATE INDEX library_media_revision ON library_media_checks(service_id,card_revision,material_id);
            """);
        // The marker is written in the same transaction as the tables, so readiness and schema
        // commit or roll back together.
        Run(db, tx, "INSERT INTO meta(k,v) VALUES('library_media_policy_schema','pelnoro.library-media-policy.v1')");
        SpatialReadIndex.InstallInvalidation(db, tx, "library_media_state", "library_media_checks");
        // Foreign keys are verified before commit. A failure here throws and the transaction is
        // disposed uncommitted.
        RequireMigrationForeignKeys(db, tx);
        tx.Commit();
    }
    /// <summary>
    /// Returns an empty string for a missing, non-string or JSON null value, so callers can
    /// regex-test and compare without null checks.
    /// </summary>
    static string MediaText(JsonObject value, string key) => value[key] is JsonValue node && node.TryGetValue<string>(out string? text) ? text : "";
    /// <summary>
    /// Resolves one attachment reference to verified stored bytes. Each failed step returns a
    /// snapshot with null bytes, a state of unsupported or invalid, and a reason code. The metadata
    /// hash covers the whole reference and is computed before any validation, so failures carry it
    /// too.
    /// </summary>
    static LibraryByteSnapshot LibraryBytes(SqliteConnection db, SqliteTransaction tx, string service, JsonObject reference)
    {
        string? metadataHash = null;
        LibraryByteSnapshot Fail(string state, string reason, int length)
            => new(null, "", length, state, reason, metadataHash!);
        string material = MediaText(reference, "material_id");
        // Lowercasing lets an uppercase reference hash equal the lowercase hex computed from the
        // bytes later.
        string expectedSha = MediaText(reference, "text_utf8_sha256").ToLowerInvariant();
        // A missing or non-integer length becomes -1, which the later positivity check rejects.
        int expectedLength = reference["text_utf8_bytes"] is JsonValue lengthNode && lengthNode.TryGetValue<int>(out int reportedLength) ? reportedLength : -1;
        metadataHash = Hash(reference.ToJsonString(Json.Options));
        // For example, a 63-character hash or a zero length gives unsupported,
        // media_reference_incomplete, length 0.
        if (!Rules.IdRegex().IsMatch(material) || expectedSha.Length != 64 || !expectedSha.All(Uri.IsHexDigit)
            || expectedLength <= 0) return Fail("unsupported", "media_reference_incomplete", 0);
        // An explicit text_complete wins. Only when it is absent is completeness inferred from a
        // programmatic source recording this material as complete with the same hash.
        bool? complete = reference["text_complete"] is JsonValue completeNode && completeNode.TryGetValue<bool>(out bool madeComplete) ? madeComplete : null;
        if (complete is null && PublicationTable(db, tx, "programmatic_sources")
            && Scalar(db, tx, "SELECT 1 FROM programmatic_sources WHERE material_id=$id AND json_extract(body_json,'$.completeness')='complete' AND json_extract(body_json,'$.text_utf8_sha256')=$sha LIMIT 1",
                ("$id", material), ("$sha", expectedSha)) is not null) complete = true;
        // Explicit false reports media_capture_incomplete; still unknown reports
        // media_capture_completeness_unknown. Both stop before any material row is read.
        if (complete != true) return Fail("unsupported", complete is false ? "media_capture_incomplete" : "media_capture_completeness_unknown", 0);
        if (!PublicationTable(db, tx, "library_materials")) return Fail("unsupported", "media_original_unavailable", 0);
        string materialService, rowSha, rowSource, rowContent;
        int rowLength, rowBodyLength;
        // Reads both the actual stored length and the recorded byte count, so the two can be
        // compared with the reference below.
        using (SqliteCommand owner = Store.Cmd(db, "SELECT service_id,length(text_utf8),text_utf8_sha256,text_utf8_bytes,source_url,content_sha256 FROM library_materials WHERE material_id=$id",
            ("$id", material)))
        {
            owner.Transaction = tx;
            using SqliteDataReader ownerRow = owner.ExecuteReader();
            if (!ownerRow.Read()) return Fail("unsupported", "media_original_unavailable", 0);
            materialService = ownerRow.GetString(0);
            rowLength = ownerRow.GetInt32(1); rowBodyLength = ownerRow.GetInt32(3);
            rowSha = ownerRow.GetString(2); rowSource = ownerRow.GetString(4); rowContent = ownerRow.GetString(5);
        }
        // Material owned by another service is used only if its owner's card is public with a
        // valid source and its published state matches the current revision and hash. An
        // independent parent must also exist. Source URL and content hash must match the row, and
        // this service's programmatic source must record the material as complete with the same
        // hash.
        if (materialService != service)
        {
            PublicationCurrent? owningCard = PublicationReadCurrent(db, tx, materialService);
            PublicationState? owningState = PublicationReadState(db, tx, materialService);
            bool completeSource = PublicationTable(db, tx, "programmatic_sources") && Scalar(db, tx,
                "SELECT 1 FROM programmatic_sources WHERE resource_id=$service AND material_id=$material AND json_extract(body_json,'$.completeness')='complete' AND json_extract(body_json,'$.text_utf8_sha256')=$sha LIMIT 1",
                ("$service", service), ("$material", material), ("$sha", expectedSha)) is not null;
            if (owningCard is null || !owningCard.PublicScope || !owningCard.SourceValid || owningState is null || !owningState.PublicScope
                || !owningState.PublishedRevision.HasValue || owningState.Revision != owningCard.Revision || owningState.Hash != owningCard.Hash
                || !IndependentParentAvailable(db, tx, materialService) || MediaText(reference, "source_url") != rowSource || MediaText(reference, "content_sha256") != rowContent || !completeSource)
                return Fail("invalid", "media_owner_mismatch", 0);
        }
        // Stored length, recorded byte count and reported length must all agree, as must the
        // recorded and reported hashes. For example, 498 stored bytes against 500 recorded gives
        // media_reference_changed with length 498.
        if (rowLength != rowBodyLength || rowLength != expectedLength || rowSha != expectedSha) return Fail("invalid", "media_reference_changed", rowLength);
        // The 1 MiB limit is checked after consistency, so an oversized row is reported as
        // unsupported with its real length.
        if (rowLength > 1048576) return Fail("unsupported", "media_byte_limit", rowLength);
        using SqliteCommand body = Store.Cmd(db, "SELECT text_utf8 FROM library_materials WHERE material_id=$id AND service_id=$service",
            ("$id", material), ("$service", materialService));
        body.Transaction = tx;
        // The body is read again, this time filtered by owning service. A null, non-blob or
        // differently sized result means the row changed since the first read.
        if (body.ExecuteScalar() is not byte[] bytes || bytes.Length != rowLength) return Fail("invalid", "media_length_changed", rowLength);
        // Bytes are returned only when the hash of what was actually read equals the reference. A
        // mismatch still records the computed hash.
        string hash = Convert.ToHexStringLower(SHA256.HashData(bytes));
        return hash == expectedSha
            ? new LibraryByteSnapshot(bytes, hash, rowLength, "valid", "media_bytes_bound", metadataHash)
            : new LibraryByteSnapshot(null, hash, rowLength, "invalid", "media_bytes_changed", metadataHash);
    }
    /// <summary>
    /// Yields an empty array when the path is missing or is not an array. Malformed JSON makes
    /// JsonNode.Parse throw.
    /// </summary>
    static JsonArray MediaReferences(string raw) => JsonNode.Parse(raw)?["library_material"]?["attachments"] as JsonArray ?? [];
    /// <summary>
    /// The join repeats every key on the check row, so a state row pointing at a check recorded for
    /// another key yields nothing. PubliclyReadable is true only for valid bytes with an allow or
    /// allow_with_notice decision.
    /// </summary>
    static LibraryMediaCheck? MediaCurrent(SqliteConnection db, SqliteTransaction tx, string service, int revision, string cardHash, string material)
    {
        using SqliteCommand command = Store.Cmd(db, """
            SELECT c.check_id,c.byte_hash,c.byte_length,c.policy_version,c.byte_state,c.decision,c.technical_state,c.reason_code
            FROM library_media_state s JOIN library_media_checks c ON c.check_id=s.check_id
            WHERE s.service_id=$id AND s.card_revision=$v AND s.card_hash=$hash AND s.material_id=$material
             AND c.service_id=s.service_id AND c.card_revision=s.card_revision AND c.card_hash=s.card_hash AND c.material_id=s.material_id
            """, ("$id", service), ("$v", revision), ("$hash", cardHash), ("$material", material));
        command.Transaction = tx;
        using SqliteDataReader row = command.ExecuteReader();
        return !row.Read() ? null : new(row.GetString(0), service, revision, cardHash, material, row.GetString(1), row.GetInt32(2), row.GetString(3), row.GetString(4), row.GetString(5), row.GetString(6), row.GetString(7),
            row.GetString(4) == "valid" && row.GetString(5) is "allow" or "allow_with_notice");
    }
    /// <summary>
    /// Does nothing when the marker or the policy-bound body is missing. Only the first 32
    /// attachments are examined, and ones with malformed material ids are skipped without a record.
    /// </summary>
    internal static void CheckReferencedLibraryMedia(SqliteConnection db, SqliteTransaction tx, string service, int revision)
    {
        if (!LibraryMediaPolicyReady(db, tx)) return;
        PublicationCurrent? current = PublicationPolicyBound(db, tx, service, revision);
        if (current?.RawBody is null) return;
        foreach (JsonObject reference in MediaReferences(current.RawBody).OfType<JsonObject>().Take(32))
        {
            string material = MediaText(reference, "material_id");
            if (!Rules.IdRegex().IsMatch(material)) continue;
            LibraryByteSnapshot snapshot = LibraryBytes(db, tx, service, reference);
            // Defaults to a hold decision. The technical state follows from whether the snapshot
            // was unsupported or otherwise unusable.
            string state = snapshot.State, reason = snapshot.Reason, decision = "hold",
                technical = state == "unsupported" ? "unsupported" : "unavailable";
            if (snapshot.Bytes is not null)
            {
                // The inspector's result replaces the snapshot's state. A hash disagreement with
                // the snapshot forces invalid.
                MediaByteInspection byteResult = MediaByteInspector.Inspect(snapshot.Bytes, "text/plain");
                state = byteResult.ByteState;
                reason = byteResult.ReasonCode;
                if (byteResult.Sha256 != snapshot.Hash) { state = "invalid"; reason = "media_snapshot_changed"; }
                else if (state == "valid" && byteResult.Text is not null)
                {
                    // Only valid bytes with extracted text reach the content policy. A provisional
                    // result keeps its decision but records a distinct reason code.
                    PublicationPolicyDecision result = PublicationContentPolicy.Evaluate(byteResult.Text, null, "unavailable");
                    decision = result.Decision;
                    reason = result.Provisional ? "media_local_text_rules_allowed" : result.ReasonCode;
                    technical = result.TechnicalState;
                }
                else technical = state == "unsupported" ? "unsupported" : "unavailable";
            }
            // The fingerprint covers hashes, length, metadata, state, decision, technical state,
            // reason and policy version, but not the time. A repeated call with the same outcome
            // therefore adds no row.
            string fingerprint = Hash(Encode(new { byte_hash = snapshot.Hash, byte_length = snapshot.Length, metadata = snapshot.MetadataHash, state, decision, technical, reason, policy = "pelnoro.content-policy.v2.2-text.1" }));
            LibraryMediaCheck? existing = MediaCurrent(db, tx, service, revision, current.Hash, material);
            if (existing is not null && Scalar(db, tx, "SELECT 1 FROM library_media_checks WHERE check_id=$id AND fingerprint=$fingerprint",
                ("$id", existing.CheckId), ("$fingerprint", fingerprint)) is not null) continue;
            // A changed outcome gets a fresh check id. The upsert repoints the state row, and
            // earlier check rows remain.
            string checkId = Id("media-check-");
            Run(db, tx, """
                INSERT INTO library_media_checks(check_id,service_id,card_revision,card_hash,material_id,byte_hash,byte_length,metadata_hash,policy_version,byte_state,decision,technical_state,reason_code,fingerprint,checked_at)
                VALUES($check,$id,$v,$card,$material,$bytes,$length,$meta,$policy,$state,$decision,$technical,$reason,$fingerprint,$now)
                """, ("$check", checkId), ("$id", service), ("$v", revision), ("$card", current.Hash), ("$material", material),
                ("$bytes", snapshot.Hash), ("$length", snapshot.Length), ("$meta", snapshot.MetadataHash), ("$policy", "pelnoro.content-policy.v2.2-text.1"),
                ("$state", state), ("$decision", decision), ("$technical", technical), ("$reason", reason), ("$fingerprint", fingerprint), ("$now", PublicationTime(DateTimeOffset.UtcNow)));
            Run(db, tx, """
                INSERT INTO library_media_state(service_id,card_revision,card_hash,material_id,check_id) VALUES($id,$v,$hash,$material,$check)
                ON CONFLICT(service_id,card_revision,card_hash,material_id) DO UPDATE SET check_id=$check
                """, ("$id", service), ("$v", revision), ("$hash", current.Hash), ("$material", material), ("$check", checkId));
        }
    }
    /// <summary>
    /// Both conditions must hold: the recorded check is publicly readable, and a fresh read is
    /// valid with the same hash and length the check recorded. bytes is set only when true is
    /// returned.
    /// </summary>
    static bool MediaAllowed(SqliteConnection db, SqliteTransaction tx, string service, int revision,
        string hash, JsonObject reference, out LibraryMediaCheck? check, out byte[]? bytes)
    {
        bytes = null;
        check = MediaCurrent(db, tx, service, revision, hash, MediaText(reference, "material_id"));
        if (check?.PubliclyReadable != true) return false;
        LibraryByteSnapshot snapshot = LibraryBytes(db, tx, service, reference);
        if (snapshot.State != "valid" || snapshot.Bytes is null || snapshot.Hash != check.ByteHash || snapshot.Length != check.ByteLength) return false;
        bytes = snapshot.Bytes;
        return true;
    }
    internal static string PublicationMediaProjection(SqliteConnection db, SqliteTransaction tx, string service,
        int revision, string hash, string raw)
    {
        // Without the marker, the text projection is returned with no attachment filtering.
        JsonObject value = JsonNode.Parse(PublicationTextProjection(raw, true))!.AsObject();
        if (!LibraryMediaPolicyReady(db, tx)) return value.ToJsonString(Json.Options);
        JsonArray attachments = [];
        foreach (JsonObject reference in MediaReferences(raw).OfType<JsonObject>().Take(32))
        {
            if (!MediaAllowed(db, tx, service, revision, hash, reference, out LibraryMediaCheck? check, out _)) continue;
            JsonObject item = [];
            // Only these keys are copied, and only when they hold scalar values. Nested objects or
            // arrays under them are dropped.
            foreach (string key in new[] { "material_id", "source_url", "content_sha256", "decoded_bytes", "content_type", "captured_at", "text_representation", "text_utf8_sha256", "text_utf8_bytes", "capture_body_reconstructed", "text_complete" })
                if (reference[key] is JsonValue node) item[key] = node.DeepClone();
            // For example, service svc, material m1 and revision 3 give
            // /api/v1/capabilities/svc/materials/m1?version=3&sha256= followed by the checked
            // hash.
            item["read_path"] = "/api/v1/capabilities/" + service + "/materials/" + check!.MaterialId + "?version=" + revision + "&sha256=" + check.ByteHash;
            item["media_check_id"] = check!.CheckId;
            item["checked_byte_hash"] = check.ByteHash;
            item["checked_scope"] = "entire_stored_utf8_text_local_rules";
            item["fully_reviewed"] = false;
            attachments.Add(item);
        }
        // Attachments and the notice are written only when at least one reference passes.
        // Otherwise the projection is returned unchanged.
        if (attachments.Count > 0)
        {
            JsonObject material = value["library_material"] as JsonObject ?? [];
            material["attachments"] = attachments;
            value["library_material"] = material;
            value["publication_media_notice"] = "only_checked_text_attachments_available_other_media_hidden";
        }
        return value.ToJsonString(Json.Options);
    }
    /// <summary>
    /// The revision argument goes to ResolvePublicationRevision, and bytes come back only if
    /// exactly one reference names the material and MediaAllowed passes. When expectedByteHash is
    /// given, it must equal the check's hash. Every failure after initialization throws the same
    /// 404.
    /// </summary>
    public byte[] ReadCheckedLibraryMaterial(string service, string material, int? revision = null, string? expectedByteHash = null)
    {
        PublicationId(service); PublicationId(material);
        using SqliteConnection db = store.Open();
        using SqliteTransaction tx = db.BeginTransaction(deferred: true);
        if (!LibraryMediaPolicyReady(db, tx)) throw Fault("media_not_initialized", "Actual media checking is not enabled.", 409);
        Store.RequirePublicIntent(db, tx, service);
        PublicationPublicRevision? selected = ResolvePublicationRevision(db, tx, service, revision);
        if (selected is null || !selected.Eligible || selected.RawBody is null) throw Fault("material_not_found", "This exact public material is unavailable.", 404);
        // Taking two is enough to detect a duplicated material id, which is rejected.
        JsonObject[] references = MediaReferences(selected.RawBody).OfType<JsonObject>()
            .Where(item => MediaText(item, "material_id") == material).Take(2).ToArray();
        if (references.Length != 1 || !MediaAllowed(db, tx, service, selected.Revision, selected.ContentHash, references[0], out LibraryMediaCheck? check, out byte[]? bytes)
            || (expectedByteHash is not null && expectedByteHash != check!.ByteHash)) throw Fault("material_not_found", "This exact public material is unavailable.", 404);
        return bytes!;
    }
    /// <summary>
    /// Returns nothing when the marker or the policy-bound body is missing, and 404 for an
    /// ineligible revision. References without a recorded check are dropped.
    /// </summary>
    public LibraryMediaCheck[] ReadPublicLibraryMediaChecks(string service, int? revision = null)
    {
        PublicationId(service); using SqliteConnection db = store.Open(); using SqliteTransaction tx = db.BeginTransaction(deferred: true);
        if (!LibraryMediaPolicyReady(db, tx)) return [];
        Store.RequirePublicIntent(db, tx, service);
        PublicationPublicRevision? selected = ResolvePublicationRevision(db, tx, service, revision);
        if (selected is null || !selected.Eligible) throw Fault("not_found", "This public revision is unavailable.", 404);
        PublicationCurrent? current = PublicationPolicyBound(db, tx, service, selected.Revision);
        if (current?.RawBody is null) return [];
        return MediaReferences(current.RawBody).OfType<JsonObject>().Take(32).Select(reference =>
        {
            LibraryMediaCheck? item = MediaCurrent(db, tx, service, selected.Revision, selected.ContentHash, MediaText(reference, "material_id"));
            // PubliclyReadable is replaced by a live MediaAllowed result, so it reflects the
            // current stored bytes, not just the recorded decision.
            return item is null ? null : item with { PubliclyReadable = MediaAllowed(db, tx, service, selected.Revision, selected.ContentHash, reference, out _, out _) };
        }).OfType<LibraryMediaCheck>().ToArray();
    }
    /// <summary>
    /// Ready only when the meta value is exactly "1"; missing or any other value means not ready.
    /// </summary>
    static bool LightweightCatalogReady(SqliteConnection db, SqliteTransaction tx) =>
        Scalar(db, tx, "SELECT v FROM meta WHERE k=$key", ("$key", LightweightCatalogSchema)) as string == "1";
    /// <summary>
    /// Column names must match the expected list exactly and in order, compared ordinally. A
    /// missing, extra or reordered column throws 409.
    /// </summary>
    static void ValidateLightweightCatalogSchema(SqliteConnection db, SqliteTransaction tx)
    {
        if (!TableColumnsForIntentMigration(db, tx, LightweightCatalogTable).Select(c => c.Name)
            .SequenceEqual(LightweightCatalogColumns, StringComparer.Ordinal))
            throw Fault("catalog_schema_incompatible", "The catalog schema is incompatible; existing data was preserved.", 409);
    }
}
