/*
 * Adds four pieces to the catalog store: reading and saving resource maintenance, deriving the
 * proof URL for a resource, a one-time migration that adds per-revision visibility, and serving
 * public revisions, bundles and search. Reading and saving both check editor ownership inside the
 * same transaction that renders the view through ResourceEditView. The migration backs up the
 * database and turns foreign keys off. It rebuilds the revision table only while contribution_id
 * is NOT NULL, then creates the visibility table and triggers that RequirePublicRevisionScope
 * later queries. If row hashes taken before and after the rebuild differ, the transaction is not
 * committed.
 */
using System.Collections.Concurrent;
using System.Net.Mail;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.ComponentModel;
using System.Globalization;
using System.IO.Compression;
using System.Security.AccessControl;
using System.Text.Encodings.Web;
using System.ServiceProcess;
using System.Threading.RateLimiting;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Extensions.Primitives;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.HttpOverrides;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.AspNetCore.Antiforgery;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Net.Http.Headers;
using IDN = System.Globalization.IdnMapping;

namespace DaldeLio;

public sealed partial class CatalogStore
{
    // Exact resource-maintenance render input armed atomically with private editor ownership
    // and claimed-source lookup failure already resolved; stores only metadata-derived fields.
    private IntentResourceMaintenanceView ResourceEditView(SqliteConnection db, SqliteTransaction tx,
        IntentAccountStore accounts, string serviceId)
    {
        // The Version and CatalogRevision of the active entry go into the view; these are the
        // values SaveIntentResourceMaintenance expects back as ExpectedVersion and
        // ExpectedRevision.
        var e = Active(db, tx, serviceId);
        // Missing metadata ends the render with a 409 fault instead of a view with empty fields;
        // every text field of the view comes from the decoded CatalogItem.
        var item = Decode<CatalogItem>(e.Metadata ?? throw Fault("resource_claim_source_unavailable", "The original resource metadata is unavailable.", 409));
        // The listing's provider_subject is given to LatestClaimedInquiry in the same argument
        // position the save path fills with the account ID; if the scalar is absent or not a
        // string, the inquiry stays null.
        var originalUrl = Scalar(db, tx, "SELECT provider_subject FROM catalog_listings WHERE service_id=$id", ("$id", serviceId)) as string;
        return new IntentResourceMaintenanceView(serviceId, e.Version, e.CatalogRevision,
            item.SourceUrl, item.Title, item.Description, item.ContactEntry,
            EditorOwned(e), accounts.TestOnly,
            originalUrl == null ? null : LatestClaimedInquiry(db, tx, serviceId, originalUrl));
    }

    // Method/account/card/mode validation is atomically linked to ownership; both failure and
    // success complete the same root transaction as ordinary maintenance.
    public IntentResourceMaintenanceView ReadIntentResourceMaintenance(IntentAccountStore accounts,
        string accountId, string serviceId)
    {
        // Checks the account store against this catalog's store before any connection is opened.
        accounts.RequireStore(store);
        using var db = store.Open(); using var tx = db.BeginTransaction(deferred: true);
        // Ownership is checked before rendering, so a caller who is not the owner gets a fault
        // before any resource data is read.
        RequireResourceEditOwner(db, tx, accounts, accountId, serviceId);
        var rendered = ResourceEditView(db, tx, accounts, serviceId);
        // The view is already built inside the transaction; the commit only closes it.
        tx.Commit();
        return rendered;
    }

    // Editor ownership is rechecked inside the same idempotent transaction as the public
    // maintenance revision.
    public IntentResourceMaintenanceView SaveIntentResourceMaintenance(IntentAccountStore accounts,
        string accountId, IntentResourceMaintenanceEdit input)
    {
        accounts.RequireStore(store);
        // Confirmation is checked before Request runs, so an unconfirmed save fails with 400
        // without touching the database.
        if (!input.ConfirmPublicUpdate)
            throw Fault("resource_update_confirmation_required", "Explicitly confirm the visible public changes before saving.", 400);
        // Versions start at 1, so zero or negative expected values are rejected; only null text
        // fields are refused, while empty strings for Title, Description or ContactEntry pass.
        if (string.IsNullOrEmpty(input.ServiceId) || input.ExpectedVersion < 1 || input.ExpectedRevision < 1 || input.Title == null || input.Description == null || input.ContactEntry == null)
            throw Fault("resource_update_invalid", "Use the loaded resource ID, current versions and documented text fields.", 400);
        // Request receives the account, an operation name built from the service ID, the
        // idempotency key and the input, plus the save lambda and a separate ownership-check
        // lambda.
        return Request<IntentResourceMaintenanceView>(accountId, "intent-resource-edit:" + input.ServiceId, input.IdempotencyKey, input,
            (db, tx) => {
                // The inquiry command is validated first and kept for SaveClaimedInquiry, which is
                // called only when Inquiry is set.
                var inquiryCommand = input.Inquiry == null ? null : ValidateResourceInquiry(db, tx, accounts, accountId, input.Inquiry);
                if (input.Inquiry != null)
                {
                    // A resource with no claimed inquiry counts as policy version 0, so a first
                    // inquiry must send ExpectedPolicyVersion 0; for example, current 2 with
                    // expected 1 gives a 409 conflict.
                    var current = LatestClaimedInquiry(db, tx, input.ServiceId, accountId)?.PolicyVersion ?? 0;
                    if (current != input.Inquiry.ExpectedPolicyVersion)
                        throw Fault("resource_inquiry_version_conflict", "The resource inquiry policy changed; read it before confirming this update.", 409);
                }
                // The active entry is read only after the inquiry checks, so an inquiry conflict
                // fails before any catalog work.
                var e = Active(db, tx, input.ServiceId);
                var item = Decode<CatalogItem>(e.Metadata ?? throw Fault("resource_claim_source_unavailable", "Original source metadata is unavailable.", 409));
                // Only ExpectedVersion and the three edited text fields change; SourceUrl and all
                // other metadata carry over through the record's with-copy.
                var next = item with { ExpectedVersion = input.ExpectedVersion, Title = input.Title, Description = input.Description, ContactEntry = input.ContactEntry };
                // A missing confirmed_fields_json value is treated as an empty array.
                var existing = Decode<string[]>(Scalar(db, tx, "SELECT confirmed_fields_json FROM catalog_listings WHERE service_id=$id", ("$id", input.ServiceId)) as string ?? "[]");
                // Merges earlier confirmed fields with the three edited ones, removing duplicates
                // with ordinal comparison and keeping first order; for example, title,tags becomes
                // title,tags,description,contact_entry.
                var fields = existing.Concat(new[] { "title", "description", "contact_entry" }).Distinct(StringComparer.Ordinal).ToArray();
                // The catalog revision is written inside the same transaction, with
                // ExpectedRevision passed along in the maintenance command.
                MaintainInTransaction(db, tx, accountId, input.ServiceId, new CatalogMaintenance(input.IdempotencyKey, input.ExpectedRevision, next, fields));
                // The inquiry is stored only after the catalog update, and within the same
                // transaction.
                if (input.Inquiry != null) SaveClaimedInquiry(db, tx, accounts, accountId, input.ServiceId, input.IdempotencyKey, input.Inquiry, inquiryCommand!);
                // The view is rendered after both writes, so it shows the new version and
                // revision.
                return ResourceEditView(db, tx, accounts, input.ServiceId);
            },
            (db, tx) => RequireResourceEditOwner(db, tx, accounts, accountId, input.ServiceId));
    }

    // Derives the exact domain-root standard-path proof URL, rejecting HTTP, non-default ports
    // and GitHub surfaces other than the repository root.
    private static string ResourceProofUrl(string source)
    {
        // PublicUrl parses and validates the source first; only the Uri it returns is examined
        // here.
        var uri = PublicContributionValidation.PublicUrl(source);
        // The port check also rejects an HTTPS URL on a port other than the default, such as 8443.
        if (uri.Scheme != "https" || uri.Port != 443)
            throw Fault("resource_claim_https_required", "Automatic resource proof requires an HTTPS original source.", 409);
        // The host match ignores case; every other host falls through to the domain-root claim
        // path.
        if (uri.Host.Equals("github.com", StringComparison.OrdinalIgnoreCase))
        {
            // Trimming slashes lets a trailing slash pass; a path such as owner/name/issues/5
            // yields four segments and is refused.
            var parts = uri.AbsolutePath.Trim('/').Split('/');
            // Each of the two segments may contain only letters, digits, underscore, dot or
            // hyphen; the 100 ms timeout bounds each regex match.
            if (parts.Length != 2 || parts.Any(p => !Regex.IsMatch(p, "^[A-Za-z0-9_.-]+$", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100))))
                throw Fault("resource_claim_locator_unsupported", "Use the authoritative repository root, not an issue, profile or comment URL.", 409);
            // A repository root maps to the claim file at HEAD on the raw-content host for that
            // owner and name.
            return "https://raw.githubusercontent.com/" + parts[0] + "/" + parts[1] + "/HEAD/.well-known/pelnoro-claim.txt";
        }
        // Keeps only scheme and authority and drops path, query and fragment, so every page of a
        // site resolves to the same root claim file.
        return uri.GetLeftPart(UriPartial.Authority) + "/.well-known/pelnoro-claim.txt";
    }

    // Backs up the database first, then ensures schema readiness and backfills the visibility of
    // every existing revision without changing row identifiers or timestamps.
    public void InitializeIntentRevisionVisibility()
    {
        using var db = store.Open();
        // Once the migration is complete, later starts only revalidate the schema and take no new
        // backup.
        if (IntentRevisionVisibilityMigrated(null, db))
        {
            ValidateIntentRevisionSchema(db, null);
            return;
        }
        // The backup sits beside the database file with a random suffix, so repeated attempts
        // never overwrite an earlier backup.
        var source = Path.GetFullPath(db.DataSource);
        var backup = source + ".before-intent-revisions-v1-" + Guid.NewGuid().ToString("N") + ".sqlite";
        store.Backup(backup);
        using (var disableForeignKeys = Store.Cmd(db, "PRAGMA foreign_keys=OFF")) disableForeignKeys.ExecuteNonQuery();
        try
        {
            // An immediate transaction takes the write lock at once, and the migration check is
            // repeated under it, so a process that finished first is only validated.
            using var tx = db.BeginTransaction(deferred: false);
            if (IntentRevisionVisibilityMigrated(tx, db)) { ValidateIntentRevisionSchema(db, tx); tx.Commit(); return; }
            var columns = TableColumnsForIntentMigration(db, tx, "public_capability_revisions");
            // Column names must match exactly and in this order, with no hidden columns; anything
            // else aborts before any rebuild.
            if (!columns.Select(c => c.Name).SequenceEqual(new[] { "service_id", "version", "body_json", "contribution_id", "created_at" }, StringComparer.Ordinal)
                || columns.Any(c => c.Hidden != 0))
                throw new InvalidOperationException("Unknown revision columns; no history was rebuilt.");
            // The stored CREATE TABLE text is needed to edit the constraint; if the table is
            // missing, the migration aborts.
            var createSql = Scalar(db, tx, "SELECT sql FROM sqlite_master WHERE type='table' AND name='public_capability_revisions'") as string
                ?? throw new InvalidOperationException("Revision table is missing.");
            // Index 3 is contribution_id; the table is rebuilt only while that column is still NOT
            // NULL.
            if (columns[3].NotNull)
            {
                var constraint = new Regex("\\bcontribution_id\\s+TEXT\\s+NOT\\s+NULL\\s+REFERENCES\\s+public_contributions\\s*\\(\\s*id\\s*\\)",
                    RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
                // The constraint must appear exactly once; it is rewritten to drop NOT NULL and
                // keep the reference to public_contributions.
                if (constraint.Matches(createSql).Count != 1) throw new InvalidOperationException("Unknown revision constraint; no history was rebuilt.");
                createSql = constraint.Replace(createSql, "contribution_id TEXT REFERENCES public_contributions(id)", 1);
                // SQLite cannot drop a NOT NULL constraint in place, so the table is recreated
                // from the edited definition.
                RebuildIntentCompatibleTable(db, tx, "public_capability_revisions", "public_capability_revisions_intent", createSql);
            }
            // Backfills one visibility row per existing revision from its service's current
            // card_type, visibility and status; the inner join gives revisions without a service
            // row none. Later duplicate inserts, updates and deletes on visibility rows abort. A
            // new revision must get a visibility row: either it is the service's current version,
            // or it is a public_source contribution whose body JSON names the same service and
            // integer version, on a published public capability with no intent owner. Otherwise
            // the revision insert aborts.
            Run(db, tx, """
CREATE TABLE IF NOT EXISTS intent_card_owners(service_id TEXT PRIMARY KEY REFERENCES services(id),principal_id TEXT NOT NULL REFERENCES principals(principal_id));
CREATE TABLE capability_revision_visibility(
 service_id TEXT NOT NULL,version INTEGER NOT NULL,
 card_type TEXT NOT NULL CHECK(card_type IN('capability','need')),
 visibility TEXT NOT NULL CHECK(visibility IN('public','private')),
 status TEXT NOT NULL CHECK(status IN('draft','published','paused','expired','archived')),
 PRIMARY KEY(service_id,version),
 FOREIGN KEY(service_id,version) REFERENCES public_capability_revisions(service_id,version));
INSERT INTO capability_revision_visibility(service_id,version,card_type,visibility,status)
 SELECT r.service_id,r.version,s.card_type,s.visibility,s.status
 FROM public_capability_revisions r JOIN services s ON s.id=r.service_id;
CREATE TRIGGER intent_revision_scope_no_replace BEFORE INSERT ON capability_revision_visibility
 WHEN EXISTS(SELECT 1 FROM capability_revision_visibility WHERE service_id=NEW.service_id AND version=NEW.version)
 BEGIN SELECT RAISE(ABORT,'intent_revision_scope_immutable'); END;
CREATE TRIGGER intent_revision_scope_no_update BEFORE UPDATE ON capability_revision_visibility
 BEGIN SELECT RAISE(ABORT,'intent_revision_scope_immutable'); END;
CREATE TRIGGER intent_revision_scope_no_delete BEFORE DELETE ON capability_revision_visibility
 BEGIN SELECT RAISE(ABORT,'intent_revision_scope_immutable'); END;
CREATE TRIGGER intent_revision_scope_insert AFTER INSERT ON public_capability_revisions BEGIN
 INSERT INTO capability_revision_visibility(service_id,version,card_type,visibility,status)
  SELECT NEW.service_id,NEW.version,s.card_type,s.visibility,s.status FROM services s
  WHERE s.id=NEW.service_id AND (s.version=NEW.version OR (
   NEW.contribution_id IS NOT NULL
   AND EXISTS(SELECT 1 FROM public_contributions c WHERE c.id=NEW.contribution_id)
   AND json_extract(NEW.body_json,'$.record_kind')='public_source'
   AND json_extract(NEW.body_json,'$.service_id')=NEW.service_id
   AND json_type(NEW.body_json,'$.version')='integer'
   AND json_extract(NEW.body_json,'$.version')=NEW.version
   AND s.card_type='capability' AND s.visibility='public' AND s.status='published'
   AND NOT EXISTS(SELECT 1 FROM intent_card_owners o WHERE o.service_id=NEW.service_id)));
 SELECT CASE WHEN NOT EXISTS(SELECT 1 FROM capability_revision_visibility WHERE service_id=NEW.service_id AND version=NEW.version)
  THEN RAISE(ABORT,'intent_revision_scope_unproven') END;
END;
""");
            // The schema is validated and the whole database checked for foreign-key violations
            // before the migration row is written; any failure leaves the transaction uncommitted.
            ValidateIntentRevisionSchema(db, tx);
            RequireMigrationForeignKeys(db, tx);
            // The migration row stores the backup path and a UTC timestamp in round-trip format.
            Run(db, tx, "INSERT INTO intent_schema_migrations(migration_id,applied_at,backup_path) VALUES($id,$at,$backup)",
                ("$id", IntentRevisionVisibilityMigration), ("$at", DateTimeOffset.UtcNow.ToString("O")), ("$backup", backup));
            tx.Commit();
        }
        finally { using var enableForeignKeys = Store.Cmd(db, "PRAGMA foreign_keys=ON"); enableForeignKeys.ExecuteNonQuery(); }
    }

    // Requires the exact schemas; an unknown table identity fails closed without exposing history.
    private static void ValidateIntentRevisionSchema(SqliteConnection db, SqliteTransaction? tx)
    {
        // Only column names, their order and a nullable contribution_id are checked here; unlike
        // the migration step, hidden columns are not examined.
        var columns = TableColumnsForIntentMigration(db, tx, "public_capability_revisions");
        if (!columns.Select(c => c.Name).SequenceEqual(new[] { "service_id", "version", "body_json", "contribution_id", "created_at" }, StringComparer.Ordinal) || columns[3].NotNull)
            throw new InvalidOperationException("Revision visibility migration is incomplete; archive preserved.");
        // The visibility table and the insert trigger named by RevisionScopeInsertTrigger must
        // both exist; the three immutability triggers are not checked.
        if (Scalar(db, tx, "SELECT 1 FROM sqlite_master WHERE type='table' AND name='capability_revision_visibility'") == null
            || Scalar(db, tx, "SELECT 1 FROM sqlite_master WHERE type='trigger' AND name=$name", ("$name", RevisionScopeInsertTrigger)) == null)
            throw new InvalidOperationException("Revision visibility metadata is incomplete; no history was exposed.");
        // The owner table must have exactly these two columns, in this order.
        if (!TableColumnsForIntentMigration(db, tx, "intent_card_owners").Select(c => c.Name).SequenceEqual(new[] { "service_id", "principal_id" }, StringComparer.Ordinal))
            throw new InvalidOperationException("Unknown intent ownership schema; existing data preserved.");
    }

    // Requires exact eligible lineage and historical metadata that remained public/published for
    // that exact revision, even when the current card has since gone private or expired.
    internal static void RequirePublicRevisionScope(SqliteConnection db, SqliteTransaction? tx, string serviceId, int version, string cardType = "capability")
    {
        // A publication record that exists but is not eligible ends the check; a null result
        // leaves the decision to the visibility table alone.
        var historical = ResolvePublicationRevision(db, tx, serviceId, version);
        if (historical != null && !historical.Eligible) throw Fault("version_not_found", "This exact revision is not eligible for public distribution.", 404);
        // Card types other than capability and need get the same 404 as a missing revision.
        if (cardType != "capability" && cardType != "need") throw Fault("version_not_found", "This historical card type is unavailable.", 404);
        // Without the visibility table, no historical version counts as public, so every
        // historical read returns 404 until the migration has run.
        if (Scalar(db, tx, "SELECT 1 FROM sqlite_master WHERE type='table' AND name='capability_revision_visibility'") == null
            || Scalar(db, tx, """
SELECT 1 FROM capability_revision_visibility
WHERE service_id=$id AND version=$v AND card_type=$type AND visibility='public' AND status='published'
""", ("$id", serviceId), ("$v", version), ("$type", cardType)) == null)
            throw Fault("version_not_found", "This historical card version is not publicly available.", 404);
    }

    // Reads every column of a table, including hidden ones, with its NOT NULL flag.
    internal static IntentMigrationColumn[] TableColumnsForIntentMigration(SqliteConnection db, SqliteTransaction? tx, string table)
    {
        using var cmd = Store.Cmd(db, "PRAGMA table_xinfo(" + IntentQuote(table) + ")");
        cmd.Transaction = tx;
        using var reader = cmd.ExecuteReader();
        // In table_xinfo output, column 1 is the name, column 3 the NOT NULL flag and column 6 the
        // hidden marker, where 0 means an ordinary column.
        var columns = new List<IntentMigrationColumn>();
        while (reader.Read()) columns.Add(new IntentMigrationColumn(reader.GetString(1), reader.GetInt64(3) != 0, reader.GetInt32(6)));
        return columns.ToArray();
    }

    /// <summary>
    /// Doubles any embedded double quote and wraps the result in double quotes; for example, a"b
    /// becomes "a""b".
    /// </summary>
    internal static string IntentQuote(string name) =>
        "\"" + name.Replace("\"", "\"\"", StringComparison.Ordinal) + "\"";

    // Order-independent SHA-256 over the JSON form of every row of a table.
    internal static string IntentMigrationRowsHash(SqliteConnection db, SqliteTransaction? tx, string table)
    {
        using var cmd = Store.Cmd(db, "SELECT * FROM " + IntentQuote(table));
        cmd.Transaction = tx;
        using var reader = cmd.ExecuteReader();
        var rows = new List<string>();
        while (reader.Read())
        {
            // Each row becomes a JSON array of its values in column order, with database nulls
            // written as JSON null.
            var values = new object?[reader.FieldCount];
            for (var i = 0; i < values.Length; i++) values[i] = reader.IsDBNull(i) ? null : reader.GetValue(i);
            rows.Add(JsonSerializer.Serialize(values, Json.Options));
        }
        // Sorting the serialized rows ordinally makes the hash independent of the order in which
        // the query returns them.
        rows.Sort(StringComparer.Ordinal);
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        // A newline after each row keeps row boundaries distinct in the hashed stream.
        foreach (var row in rows) hash.AppendData(Encoding.UTF8.GetBytes(row + "\n"));
        // The 32-byte digest becomes 64 lowercase hex characters.
        return Convert.ToHexStringLower(hash.GetHashAndReset());
    }

    // Copies a table into a staging table with the changed definition, verifies identical row
    // hashes, swaps it in and restores its indexes and triggers.
    internal static void RebuildIntentCompatibleTable(SqliteConnection db, SqliteTransaction? tx, string table, string temporary, string changedDefinition)
    {
        // Any existing schema object with the staging name stops the rebuild before anything is
        // copied.
        if (Scalar(db, tx, "SELECT 1 FROM sqlite_master WHERE name=$name", ("$name", temporary)) != null)
            throw new InvalidOperationException("Migration staging table already exists; no table was replaced.");
        // Accepts the table name bare or quoted with double quotes, brackets or backticks, each
        // escaped for use in the regex.
        var names = string.Join('|', new[] { table, "\"" + table + "\"", "[" + table + "]", "`" + table + "`" }.Select(Regex.Escape));
        // The \A anchor means only a leading CREATE TABLE header for this table matches, and only
        // that header is replaced.
        var header = new Regex("\\ACREATE\\s+TABLE\\s+(?:IF\\s+NOT\\s+EXISTS\\s+)?(?:" + names + ")\\s*\\(",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        if (!header.IsMatch(changedDefinition))
            throw new InvalidOperationException("Unknown table definition; no table was rebuilt.");
        var dependents = new List<string>();
        // Index and trigger SQL is captured before the drop; automatic indexes have NULL sql and
        // are skipped, since the new definition creates them again.
        using (var cmd = Store.Cmd(db, "SELECT sql FROM sqlite_master WHERE tbl_name=$table AND type IN('index','trigger') AND sql IS NOT NULL ORDER BY type,name", ("$table", table)))
        {
            cmd.Transaction = tx;
            using var reader = cmd.ExecuteReader();
            while (reader.Read()) dependents.Add(reader.GetString(0));
        }
        // The hash is taken before copying and compared after staging and again after the swap.
        var rowsHash = IntentMigrationRowsHash(db, tx, table);
        // Hidden columns are left out of the copy, and a table with no ordinary columns cannot be
        // rebuilt.
        var columns = TableColumnsForIntentMigration(db, tx, table).Where(c => c.Hidden == 0).Select(c => IntentQuote(c.Name)).ToArray();
        if (columns.Length == 0)
            throw new InvalidOperationException("Cannot rebuild a table without explicit writable columns.");
        // Only the header changes, to the staging name; columns and constraints come from
        // changedDefinition.
        Run(db, tx, header.Replace(changedDefinition, "CREATE TABLE " + IntentQuote(temporary) + "(", 1));
        var columnList = string.Join(',', columns);
        Run(db, tx, "INSERT INTO " + IntentQuote(temporary) + "(" + columnList + ") SELECT " + columnList + " FROM " + IntentQuote(table));
        if (IntentMigrationRowsHash(db, tx, temporary) != rowsHash)
            throw new InvalidOperationException("Migration staging row hashes differ; original history preserved.");
        // The original table is dropped and the staging table renamed into its place; with foreign
        // keys off, as the migration sets them, the drop does not check references.
        Run(db, tx, "DROP TABLE " + IntentQuote(table));
        Run(db, tx, "ALTER TABLE " + IntentQuote(temporary) + " RENAME TO " + IntentQuote(table));
        // Dependent indexes and triggers are recreated from their saved SQL, in type then name
        // order.
        foreach (var sql in dependents) Run(db, tx, sql);
        if (IntentMigrationRowsHash(db, tx, table) != rowsHash)
            throw new InvalidOperationException("Migration row hashes differ; transaction rolled back.");
    }

    internal static void RequireMigrationForeignKeys(SqliteConnection db, SqliteTransaction? tx)
    {
        // foreign_key_check returns one row per violation, so any row fails the migration.
        using var cmd = Store.Cmd(db, "PRAGMA foreign_key_check");
        cmd.Transaction = tx;
        using var reader = cmd.ExecuteReader();
        if (reader.Read())
            throw new InvalidOperationException("Migration foreign-key check failed; original data preserved.");
    }

    // Enumerates bundle locators; a bundle is listed only when every member version still
    // resolves publicly. Callers may restrict members to card IDs already visible to them.
    public string[] PublicBundleSitemap(string origin, HashSet<string>? visibleIds = null)
    {
        // IDs are collected and the connection closed before the per-bundle reads, newest first by
        // rowid and capped at 10000.
        List<string> ids = new();
        using (var db = store.Open())
        using (var cmd = Store.Cmd(db, "SELECT id FROM public_capability_bundles ORDER BY rowid DESC LIMIT 10000"))
        using (var reader = cmd.ExecuteReader()) while (reader.Read()) ids.Add(reader.GetString(0));
        var output = new List<string>();
        foreach (var id in ids)
            try
            {
                // The bundle and version reads serve as checks; a 404 or 409 from either drops the
                // bundle without output, while any other fault propagates.
                var bundle = ReadPublicBundle(id, origin);
                var itemsForSitemap = bundle["items"]!.AsArray();
                // With a visibility set, a single member outside it drops the whole bundle.
                if (visibleIds != null && itemsForSitemap.Any(i => !visibleIds.Contains(i!["service_id"]!.GetValue<string>())))
                    continue;
                foreach (var item in itemsForSitemap)
                    ReadCapabilityVersion(item!["service_id"]!.GetValue<string>(), origin, item["version"]!.GetValue<int>());
                // Trailing slashes on the origin are trimmed, the ID is percent-encoded and the
                // whole URL is XML-escaped for the loc element.
                output.Add("<url><loc>" + System.Security.SecurityElement.Escape(origin.TrimEnd('/') + "/bundles/" + Uri.EscapeDataString(id)) + "</loc></url>");
            }
            catch (ApiFault a) when (a.Status == 404 || a.Status == 409) { }
        return output.ToArray();
    }

    // Normalization only applies NFKC and performs no network, generation or vector work;
    // malformed Unicode query input fails closed.
    private static string KeywordSearchText(string value, bool query = false)
    {
        // NFKC folds compatibility forms, such as a full-width letter into its ASCII form; when
        // normalization throws, non-query text is returned unchanged.
        try { return value.Normalize(NormalizationForm.FormKC); }
        catch (ArgumentException) { if (query) throw Fault("semantic_query_invalid", "Use valid Unicode query text.", 400); return value; }
    }

    /// <summary>
    /// On the lexical path the result is returned synchronously, and the provider and cancellation
    /// token go unused.
    /// </summary>
    public async Task<PublicSemanticSearchPage> SearchPublicSemantic(IEmbeddingProvider provider, PublicSemanticSearchRequest request, CancellationToken stop = default)
    {
        // The first page of a card_id search is answered by the lexical path without calling the
        // provider; semantic_similarity and later pages go through the provider path.
        if (request.Cursor == null && request.Sort != "semantic_similarity") return SearchPublicLexicalCore(request);
        return await SearchPublicSemanticCore(provider, request, stop);
    }

    private static readonly string[] EvidenceColumns = { "evidence_id", "revision", "service_id", "actor_account_id", "body_hash", "body_json", "created_at" };
    /// <summary>
    /// Being static, this lock object is shared by every store instance, so code that locks on it
    /// is serialized across the whole process.
    /// </summary>
    private static readonly object BackfillGate = new();
    private static readonly string[] BackfillKinds = { "bundle", "card", "correction", "observation", "public_fact", "summary" };
    private static readonly string[] ContentActions = { "edit_and_resubmit", "provide_bounded_context", "pause_or_withdraw", "delete_own_content" };
    private static readonly string[] FactKinds = { "inquiry_reported_sent", "quote_reported_received", "engagement_reported_agreed", "delivery_reported", "result_reported", "stopped_reported" };
    private static readonly string[] Outcomes = { "completed_as_agreed", "completed_with_rework", "not_completed", "ended_without_engagement", "unknown" };
    /// <summary>
    /// Holds the same kinds as BackfillKinds minus card.
    /// </summary>
    private static readonly string[] IndependentKinds = { "bundle", "correction", "observation", "public_fact", "summary" };
    private static readonly string ResearchColumns = "task_id,owner_principal_id,criteria_json,status,version,goal_summary,sharing_mode,budget_json,checkpoint_json,created_at,updated_at,expires_at";
    private static readonly string[] LightweightCatalogColumns = { "service_id", "version", "card_revision", "document_json", "document_hash", "public_document_json", "public_hash", "public_version", "public_card_revision", "decision", "reason_code", "updated_at" };
    private static readonly TimeSpan PublicationProcessingWindow = TimeSpan.FromDays(7);
    private static readonly TimeSpan PublicationMaximumValidity = TimeSpan.FromDays(365);
    private static readonly string[] PublicationTables = { "publication_eligibility_state", "publication_eligibility_revisions", "publication_eligibility_reviews" };
    private static readonly string[] PublicCardFields = { "slug", "record_kind", "provider_claimed", "title", "summary", "description", "category", "author_name", "tags", "representative_queries", "invocation", "inputs", "outputs", "limitations", "pricing", "data_handling", "terms_url", "availability", "callability", "sources", "verification", "unknowns" };
    /// <summary>
    /// A subset of PublicCardFields that leaves out slug, record_kind, provider_claimed,
    /// availability and verification.
    /// </summary>
    private static readonly string[] CorrectableFields = { "title", "summary", "description", "category", "author_name", "tags", "representative_queries", "invocation", "inputs", "outputs", "limitations", "pricing", "data_handling", "terms_url", "callability", "sources", "unknowns" };
    private static readonly string[] SourceColumns = { "service_id", "mapping_id", "approved_json", "approved_hash", "mapping_revision", "sync_version", "source_sequence", "state", "publish", "snapshot_hash", "static_hash", "catalog_version", "public_catalog_version", "last_received_at", "last_error", "preview_hash", "preview_json", "preview_at" };
    private static readonly string[] Tracking = { "utm_source", "utm_medium", "utm_campaign", "utm_term", "utm_content", "gclid", "fbclid" };
    private static readonly string[] SecretParameters = { "token", "access_token", "api_key", "apikey", "password", "secret", "signature", "sig", "authorization", "auth", "x-amz-signature", "x-goog-signature" };
    /// <summary>
    /// Matches wf- followed by exactly 43 characters from letters, digits, underscore and hyphen;
    /// \A and \z also reject a trailing newline, which $ would let through.
    /// </summary>
    private static readonly Regex WatchTokenPattern = new("\\Awf-[A-Za-z0-9_-]{43}\\z", RegexOptions.CultureInvariant);
}
