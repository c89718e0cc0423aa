/*
 * Stores service cards in SQLite and serves public reads, keyword search, a change feed, site
 * restrictions and publisher writes. The constructor creates the base tables, checks that the
 * schema value is "1" and runs the intent-visibility migration before it builds the sub-stores.
 * Public reads share one column order, which Read decodes. They are filtered by
 * PublicRecordVisibility and, when the eligibility flag is set in meta, inner-joined to the
 * eligibility tables so only a reviewed published revision is shown. Semantic features (embedding
 * cache, sphere layouts and layout candidates) stay empty or fall back to defaults until
 * InitializeSemanticNavigation sets the semantic meta flag to "2".
 */
using Microsoft.Data.Sqlite;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using CalbeNix.Node;
namespace DaldeLio;
public sealed partial class Store
{
    /// <summary>
    /// The migration id written into intent_schema_migrations. Once that row exists,
    /// InitializeIntentVisibility only checks that the three columns are present and does not alter
    /// anything.
    /// </summary>
    internal const string IntentVisibilityMigration = "pelnoro.intent-visibility.v1";
    /// <summary>
    /// The connection string is built once in the constructor. Open creates a new connection from
    /// it on each call.
    /// </summary>
    private readonly string connection;
    /// <summary>
    /// The cap on the total number of rows in services. Write refuses a new id once the count
    /// reaches this value, and withdrawn rows are counted too.
    /// </summary>
    private readonly int maxServices;
    /// <summary>
    /// Built lazily, so SpatialIndexStatistics can report a placeholder without forcing the index
    /// to be constructed.
    /// </summary>
    private readonly Lazy<SpatialReadIndex> spatialIndex;
    /// <summary>
    /// The column order is a contract with Read: 0 body, 1 version, 2 status_version, 3 updated, 4
    /// status_at, 5 withdrawn, 6–9 profile and inventory, 10–11 io contracts, 12 n.id (marks a
    /// native record), 13–16 availability, 17 service_version, 18 card_json, 19 policy_json.
    /// PublicReadSelect must emit the same positions.
    /// </summary>
    internal const string PublicRecordSelect = "SELECT s.body,s.version,s.status_version,s.updated,s.status_at,s.withdrawn,p.profile,p.inventory,p.inventory_at,p.inventory_expires_at,io.input_contract,io.output_contract,n.id,a.state,a.effective_expiry_ms,a.received_ms,a.payload_json,n.service_version,n.card_json,v.policy_json FROM services s LEFT JOIN service_details p ON p.id=s.id LEFT JOIN service_io io ON io.id=s.id LEFT JOIN service_verification v ON v.id=s.id LEFT JOIN directory_records n ON n.id=s.id LEFT JOIN directory_availability a ON a.id=s.id";
    /// <summary>
    /// Assumes the services table is aliased s. A card is hidden if it is private, unpublished, not
    /// a capability or withdrawn, if its provider is disabled, or if a restriction exists on either
    /// the service id or the provider.
    /// </summary>
    internal const string PublicRecordVisibility = "s.visibility='public' AND s.status='published' AND s.card_type='capability' AND s.withdrawn=0 AND NOT EXISTS(SELECT 1 FROM publishers b WHERE b.id=s.provider AND b.enabled=0) AND NOT EXISTS(SELECT 1 FROM site_restrictions b WHERE (b.scope='service' AND b.subject=s.id) OR (b.scope='provider' AND b.subject=s.provider))";
    /// <summary>
    /// Adds card_type, visibility and status to services. If the migration is already recorded, it
    /// only verifies those columns. Otherwise it takes a verified backup when there is data, then
    /// alters the table, adds an index, validates the stored values and writes the migration
    /// record, all inside one write transaction.
    /// </summary>
    private static void InitializeIntentVisibility(SqliteConnection db, string databasePath)
    {
        HashSet<string> columns = new(StringComparer.Ordinal);
        // This first column read happens outside any transaction and is used only for the
        // already-migrated check.
        using (var c = Cmd(db, "PRAGMA table_info(services)")) using (var r = c.ExecuteReader()) while (r.Read()) columns.Add(r.GetString(1));
        // The migration counts as done only when both the migration table and this id's row exist.
        using (var c = Cmd(db, "SELECT 1 FROM sqlite_master WHERE type='table' AND name='intent_schema_migrations'")) if (c.ExecuteScalar() != null)
            using (var m = Cmd(db, "SELECT 1 FROM intent_schema_migrations WHERE migration_id=$id", ("$id", IntentVisibilityMigration))) if (m.ExecuteScalar() != null)
                {
                    // A recorded migration with a missing column throws instead of re-adding the
                    // column, so the existing rows are left as they are.
                    if (!new[] { "card_type", "visibility", "status" }.All(columns.Contains)) throw new InvalidOperationException("Intent visibility migration is incomplete; existing data preserved.");
                    return;
                }
        // A backup is made only when services has rows. For an empty database backup stays null,
        // and the migration row stores a NULL backup_path.
        string? backup = null; using (var c = Cmd(db, "SELECT count(*) FROM services")) if (Convert.ToInt64(c.ExecuteScalar()) > 0)
        {
            // The GUID in "N" format (32 hex digits) makes each backup file name unique beside the
            // database, so a rerun never reuses an earlier file.
            backup = databasePath + ".before-intent-v1-" + Guid.NewGuid().ToString("N") + ".sqlite";
            // Pooling is off, so disposing the target connection closes the backup file handle
            // instead of keeping it in a pool.
            using var target = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = backup, Mode = SqliteOpenMode.ReadWriteCreate, Pooling = false }.ToString()); target.Open(); db.BackupDatabase(target);
            // integrity_check returns the single value "ok" on success. Any other value aborts
            // before any schema change has been made.
            using var verify = Cmd(target, "PRAGMA integrity_check"); if ((string?)verify.ExecuteScalar() != "ok") throw new InvalidOperationException("Pre-migration backup failed integrity check; migration not started.");
        }
        // Passing false requests a non-deferred transaction, which takes the write lock before the
        // column list is read again.
        using var tx = db.BeginTransaction(false);
        // A local helper that binds each DDL statement to the migration transaction.
        void Run(string sql) { using var c = Cmd(db, sql); c.Transaction = tx; c.ExecuteNonQuery(); }
        try
        {
            // The columns are read again under the write lock, because another process may have
            // changed services after the first unlocked read.
            columns.Clear(); using (var c = Cmd(db, "PRAGMA table_info(services)")) { c.Transaction = tx; using var r = c.ExecuteReader(); while (r.Read()) columns.Add(r.GetString(1)); }
            // An added NOT NULL column with a DEFAULT fills the existing rows. After these three
            // statements every old service is a public, published capability.
            if (!columns.Contains("card_type")) Run("ALTER TABLE services ADD COLUMN card_type TEXT NOT NULL DEFAULT 'capability' CHECK(card_type IN('capability','need'))");
            if (!columns.Contains("visibility")) Run("ALTER TABLE services ADD COLUMN visibility TEXT NOT NULL DEFAULT 'public' CHECK(visibility IN('public','private'))");
            if (!columns.Contains("status")) Run("ALTER TABLE services ADD COLUMN status TEXT NOT NULL DEFAULT 'published' CHECK(status IN('draft','published','paused','expired','archived'))");
            // The index covers the leading equality terms of PublicRecordVisibility.
            Run("CREATE INDEX IF NOT EXISTS services_public_intent ON services(visibility,status,card_type,id)");
            Run("CREATE TABLE IF NOT EXISTS intent_schema_migrations(migration_id TEXT PRIMARY KEY,applied_at TEXT NOT NULL,backup_path TEXT)");
            // Columns that already existed may hold values the new CHECK clauses would reject. NOT
            // IN yields NULL for NULL values, so the IS NULL checks are listed separately. Any
            // such row aborts the migration without rewriting values.
            using (var c = Cmd(db, "SELECT count(*) FROM services WHERE card_type NOT IN('capability','need') OR visibility NOT IN('public','private') OR status NOT IN('draft','published','paused','expired','archived') OR card_type IS NULL OR visibility IS NULL OR status IS NULL")) { c.Transaction = tx; if (Convert.ToInt64(c.ExecuteScalar()) != 0) throw new InvalidOperationException("Existing intent states require explicit migration; no values overwritten."); }
            // INSERT OR IGNORE keeps an earlier row with the same id. The "O" format stores a
            // round-trippable UTC timestamp.
            using (var c = Cmd(db, "INSERT OR IGNORE INTO intent_schema_migrations(migration_id,applied_at,backup_path) VALUES($id,$at,$backup)", ("$id", IntentVisibilityMigration), ("$at", DateTimeOffset.UtcNow.ToString("O")), ("$backup", backup))) { c.Transaction = tx; c.ExecuteNonQuery(); }
            // foreign_key_check returns one row per violation. Throwing here skips Commit, and
            // disposing the transaction rolls everything back.
            using (var c = Cmd(db, "PRAGMA foreign_key_check")) { c.Transaction = tx; using var r = c.ExecuteReader(); if (r.Read()) throw new InvalidOperationException("Intent migration foreign-key check failed; transaction rolled back."); }
            tx.Commit();
        }
        finally { tx.Dispose(); }
    }
    /// <summary>
    /// Returns true when the row is a public, published capability and, if a publication revision
    /// is tracked, that revision is eligible. No tracked revision (null) counts as available.
    /// Withdrawn state and site restrictions are not checked here.
    /// </summary>
    internal static bool PublicIntentAvailable(SqliteConnection db, SqliteTransaction? tx, string id)
    {
        using var c = Cmd(db, "SELECT 1 FROM services WHERE id=$id AND visibility='public' AND status='published' AND card_type='capability'", ("$id", id)); c.Transaction = tx;
        if (c.ExecuteScalar() == null) return false;
        var revision = CatalogStore.ResolvePublicationRevision(db, tx, id);
        return revision is null || revision.Eligible;
    }
    /// <summary>
    /// Turns unavailability into a 404 fault for callers that must fail instead of returning null.
    /// </summary>
    internal static void RequirePublicIntent(SqliteConnection db, SqliteTransaction? tx, string id)
    { if (!PublicIntentAvailable(db, tx, id)) throw new ApiFault(404, "not_found", "This card is not publicly available."); }
    /// <summary>
    /// Reads the raw row without PublicRecordVisibility, so a publisher can see its own private or
    /// unpublished card. It returns null for an unknown id, 403 for another provider's card, and
    /// 403 when the site restricts the card or the publisher.
    /// </summary>
    internal Record? GetForPublisher(string id, string publisher)
    {
        using var c = Open(); using var tx = c.BeginTransaction(true);
        var record = Get(c, id, tx); if (record is null) return null;
        if (record.Card.ProviderId != publisher) throw new ApiFault(403, "publisher_mismatch", "This publisher does not control the card.");
        AssertSiteAllowed(c, tx, id, publisher); return record;
    }
    /// <summary>
    /// An absent meta value turns eligibility off. Any value other than the known one throws, so
    /// the eligibility joins are never applied to an unknown layout.
    /// </summary>
    internal static bool PublicationEligibilityEnabled(SqliteConnection db, SqliteTransaction? tx)
    {
        using var c = Cmd(db, "SELECT v FROM meta WHERE k='publication_eligibility_schema'"); c.Transaction = tx;
        var value = c.ExecuteScalar(); if (value is null) return false;
        if (value as string != "pelnoro.publication-eligibility.v1") throw new InvalidOperationException("Unknown publication eligibility schema; data preserved.");
        return true;
    }
    /// <summary>
    /// Builds a select with the same column order as PublicRecordSelect. Column 1 becomes the
    /// published revision r.revision instead of s.version. Without the eligibility flag it returns
    /// the plain constant.
    /// </summary>
    internal static string PublicReadSelect(SqliteConnection db, SqliteTransaction? tx)
    {
        // Shows a detail column only when the published revision equals the current card version.
        // Example: s.version=5 and r.revision=4 null out profile, contracts and n.id. Read then
        // treats the row as non-native and shows no newer, unreviewed details.
        string OldStatic(string field) => "CASE WHEN r.revision=s.version THEN " + field + " ELSE NULL END";
        if (!PublicationEligibilityEnabled(db, tx)) return PublicRecordSelect;
        // Native rows keep the reviewed legacy_card_json but overlay five live status keys from
        // s.body. For the key availability, the fragment becomes
        // '$.availability',json_extract(s.body,'$.availability').
        string body = "json_set(r.legacy_card_json," + string.Join(',', new[] { "availability","status_ttl_seconds","capacity","queue_minutes_min","queue_minutes_max" }.Select(key => "'$."+key+"',json_extract(s.body,'$."+key+"')")) + ")";
        return "SELECT CASE WHEN r.content_source='native' THEN " + body + " ELSE r.legacy_card_json END,r.revision,s.status_version,s.updated,s.status_at,s.withdrawn," +
            string.Join(',', new[] { OldStatic("p.profile"), "p.inventory","p.inventory_at","p.inventory_expires_at", OldStatic("io.input_contract"), OldStatic("io.output_contract"), OldStatic("n.id"), "a.state","a.effective_expiry_ms","a.received_ms","a.payload_json", OldStatic("n.service_version"), OldStatic("n.card_json"), OldStatic("v.policy_json") }) + PublicReadFrom(db, tx);
    }
    /// <summary>
    /// The eligibility join is an inner join, so cards without a matching eligible published
    /// revision drop out of every query built on this clause.
    /// </summary>
    internal static string PublicReadFrom(SqliteConnection db, SqliteTransaction? tx)
        => " FROM services s" + (PublicationEligibilityEnabled(db, tx) ? PublicationEligibilityJoin(db, tx) : "") +
        " LEFT JOIN service_details p ON p.id=s.id LEFT JOIN service_io io ON io.id=s.id LEFT JOIN service_verification v ON v.id=s.id LEFT JOIN directory_records n ON n.id=s.id LEFT JOIN directory_availability a ON a.id=s.id";
    /// <summary>
    /// The state row must match the current version, the card type and public scope. The revision
    /// row is the published one. The review must match that revision's content hash, allow
    /// publication and have valid_until in the future. A NULL valid_until fails that comparison, so
    /// NULL-dated reviews pass only through the text-only branches, each added when its tables are
    /// ready. AND binds tighter than OR, so each branch is self-contained inside the closing
    /// parenthesis.
    /// </summary>
    internal static string PublicationEligibilityJoin(SqliteConnection db, SqliteTransaction? tx)
        => " JOIN publication_eligibility_state e ON e.service_id=s.id AND e.current_revision=s.version AND e.current_card_type=s.card_type AND e.public_scope=1 JOIN publication_eligibility_revisions r ON r.service_id=s.id AND r.revision=e.published_revision AND r.card_type=s.card_type JOIN publication_eligibility_reviews q ON q.review_id=e.published_review_id AND q.service_id=s.id AND q.revision=r.revision AND q.content_hash=r.content_hash AND q.decision IN('allow','allow_with_notice') AND (julianday(q.valid_until)>julianday('now')" +
        (CatalogStore.PublicationPolicyReady(db, tx) ? " OR q.reason_code='degraded_text_allow' AND q.valid_until IS NULL AND EXISTS(SELECT 1 FROM publication_policy_checks pc WHERE pc.review_id=q.review_id AND pc.service_id=q.service_id AND pc.revision=q.revision AND pc.content_hash=q.content_hash AND pc.policy_version=q.policy_version AND pc.phase='expiry' AND pc.scope='public_text_only')" : "") +
        (CatalogStore.ContentModerationReady(db, tx) ? " OR q.reason_code='content_recheck_text_allow' AND q.valid_until IS NULL AND EXISTS(SELECT 1 FROM content_object_state ce JOIN content_object_decisions cd ON cd.decision_id=ce.decision_id WHERE ce.kind='card' AND ce.object_id=q.service_id AND ce.revision=q.revision AND ce.content_hash=q.content_hash AND ce.public_scope=1 AND cd.generation=ce.generation AND cd.card_review_id=q.review_id AND cd.content_hash=ce.content_hash AND cd.policy_version=q.policy_version AND cd.decision IN('allow','allow_with_notice') AND (cd.deadline_at IS NULL OR julianday(cd.deadline_at)>julianday('now')) )" : "") + ")";
    /// <summary>
    /// Yields (id, revision) pairs for the identity CTEs. With eligibility on, the revision is the
    /// published one, so the pairs match the card_revision values stored by the embedding and
    /// layout code.
    /// </summary>
    internal static string PublicIdentitySelect(SqliteConnection db, SqliteTransaction? tx)
        => "SELECT s.id," + (PublicationEligibilityEnabled(db, tx) ? "r.revision" : "s.version") + " FROM services s" + (PublicationEligibilityEnabled(db, tx) ? PublicationEligibilityJoin(db, tx) : "");
    /// <summary>
    /// A correlated EXISTS. Rewriting "s." to "ps." keeps the join inside the subquery and leaves
    /// the outer s bound to the caller's row. Without eligibility it returns the always-true 1=1.
    /// </summary>
    internal static string PublicationReadPredicate(SqliteConnection db, SqliteTransaction? tx)
        => PublicationEligibilityEnabled(db, tx) ? "EXISTS(SELECT 1 FROM services ps" + PublicationEligibilityJoin(db, tx).Replace("s.", "ps.") + " WHERE ps.id=s.id)" : "1=1";
    /// <summary>
    /// Reads one card with the public projection and visibility filter. It returns null when the
    /// card is not publicly visible.
    /// </summary>
    internal Record? ReadPublicRecord(SqliteConnection db, SqliteTransaction? tx, string id)
    {
        using var c = Cmd(db, PublicReadSelect(db,tx) + " WHERE " + PublicRecordVisibility + " AND s.id=$id", ("$id", id)); c.Transaction = tx; using var r = c.ExecuteReader();
        return r.Read() ? Read(r) : null;
    }
    /// <summary>
    /// Returns the highest rowid in the embedding cache, or 0 when the semantic schema is off or
    /// the cache is empty. Passing the result as the watermark to CurrentPublicVectors ignores rows
    /// added after this call.
    /// </summary>
    internal long PublicVectorWatermark()
    {
        using var db = Open(); using var tx = db.BeginTransaction(true); if (!SemanticSchema(db, tx)) return 0;
        using var c = Cmd(db, "SELECT COALESCE(max(rowid),0) FROM public_embedding_cache"); c.Transaction = tx;
        return Convert.ToInt64(c.ExecuteScalar());
    }
    /// <summary>
    /// For each current public record, it normalizes the embedding input, looks up the cached
    /// vector by its cache key and validates it. Records with no cached vector, or whose vector
    /// fails validation or parsing, are left out without an error. The createdBefore value is
    /// compared as text against created_at.
    /// </summary>
    internal Dictionary<string,(int version,float[] vector)> CurrentPublicVectors(IEmbeddingProvider provider, long watermark = long.MaxValue, string? createdBefore=null)
    {
        var result = new Dictionary<string,(int,float[])>(StringComparer.Ordinal);
        using var db = Open(); using var tx = db.BeginTransaction(true); if (!SemanticSchema(db,tx)) return result;
        foreach (var record in ReadIndexSource(db,tx))
        {
            // The cache key depends on both the normalized content and the provider identity, so
            // changing either the card text or the provider finds no cached row.
            try{var normalized=provider.Normalize(EmbeddingInput(db,tx,record));
                using var link = Cmd(db,"SELECT vector_json FROM public_embedding_cache WHERE cache_key=$k AND rowid<=$watermark AND ($before IS NULL OR created_at<=$before)",("$k",EmbeddingContract.CacheKey(normalized,provider.Identity)),("$watermark",watermark),("$before",createdBefore)); link.Transaction=tx;
                // The result is keyed by service id and holds the record version used for the
                // lookup, so callers can tell which revision a vector belongs to.
                if(link.ExecuteScalar() is string json) { var vector=JsonSerializer.Deserialize<float[]>(json,Json.Options); EmbeddingContract.ValidateVector(vector,provider.Identity.Dimensions,provider.Identity.UnitNormalized); result.Add(record.Card.ServiceId,(record.Version,vector!)); }
            } catch (Exception ex) when (ex is ApiFault or JsonException or ArgumentException) { }
        }
        return result;
    }
    /// <summary>
    /// Only the value "2" enables the semantic features. A missing value or "1" returns false.
    /// </summary>
    internal static bool SemanticSchema(SqliteConnection db, SqliteTransaction? tx=null)
    { using var c=Cmd(db,"SELECT v FROM meta WHERE k='semantic_navigation_schema'"); c.Transaction=tx; return c.ExecuteScalar() as string=="2"; }
    /// <summary>
    /// Upgrades the semantic schema from missing or "1" to "2". It takes a verified backup at an
    /// absolute new path, then creates the tables, sets the flag and installs spatial-index
    /// invalidation inside one write transaction.
    /// </summary>
    public void InitializeSemanticNavigation(string backup)
    {
        // Returns early if the schema is already "2". An unknown flag value throws, and so do any
        // of the four tables existing without a flag, which avoids reusing tables of unknown
        // shape.
        string? current; using (var c=Open()) { using var q=Cmd(c,"SELECT v FROM meta WHERE k='semantic_navigation_schema'"); current=q.ExecuteScalar() as string; if(current=="2") return; if(current is not null && current!="1") throw new InvalidOperationException("semantic_schema_unknown"); using var preexisting=Cmd(c,"SELECT count(*) FROM sqlite_master WHERE type='table' AND name IN('public_embedding_cache','public_embedding_progress','public_sphere_layouts','public_semantic_layout_candidates')"); if(current is null && Convert.ToInt64(preexisting.ExecuteScalar())!=0) throw new InvalidOperationException("semantic_schema_unknown"); }
        // Only absolute paths are accepted. Backup also refuses to overwrite an existing file.
        if (!Path.IsPathFullyQualified(backup)) throw new ArgumentException("An absolute new backup is required.");
        // The backup is taken before the write transaction opens, so writes made in between are
        // not in the backup.
        Backup(backup);
        // From "1" only the candidates table is added and the flag is raised through a guarded
        // UPDATE. From nothing, all four tables, the index and the flag row are created. The
        // multi-statement text runs as one command inside the transaction.
        using var conn=Open(); using var tx=conn.BeginTransaction(false); using var cmd=Cmd(conn,current=="1"?"CREATE TABLE IF NOT EXISTS public_semantic_layout_candidates(card_id TEXT NOT NULL,card_revision INTEGER NOT NULL,content_sha256 TEXT NOT NULL,layout_version TEXT NOT NULL,position_json TEXT NOT NULL,PRIMARY KEY(card_id,layout_version));\r\nUPDATE meta SET v='2' WHERE k='semantic_navigation_schema' AND v='1';":"CREATE TABLE public_embedding_cache(cache_key TEXT PRIMARY KEY,card_id TEXT NOT NULL,card_revision INTEGER NOT NULL,content_sha256 TEXT NOT NULL,provider_key TEXT NOT NULL,dimensions INTEGER NOT NULL,vector_json TEXT NOT NULL,created_at TEXT NOT NULL);\r\nCREATE INDEX public_embedding_content ON public_embedding_cache(provider_key,card_id,content_sha256);\r\nCREATE TABLE public_embedding_progress(provider_key TEXT PRIMARY KEY,after_id TEXT NULL,target_epoch INTEGER NOT NULL,state TEXT NOT NULL,attempts INTEGER NOT NULL,last_error TEXT NULL,updated_at TEXT NOT NULL);\r\nCREATE TABLE public_sphere_layouts(card_id TEXT NOT NULL,layout_version TEXT NOT NULL,region_id TEXT NOT NULL,spatial_json TEXT NOT NULL,model_version TEXT NOT NULL,anchor_version TEXT NOT NULL,PRIMARY KEY(card_id,layout_version));\r\nCREATE TABLE public_semantic_layout_candidates(card_id TEXT NOT NULL,card_revision INTEGER NOT NULL,content_sha256 TEXT NOT NULL,layout_version TEXT NOT NULL,position_json TEXT NOT NULL,PRIMARY KEY(card_id,layout_version));\r\nINSERT INTO meta(k,v) VALUES('semantic_navigation_schema','2');"); cmd.Transaction=tx; cmd.ExecuteNonQuery(); SpatialReadIndex.InstallInvalidation(conn,tx,"public_sphere_layouts");
        // Invalidation is installed only on source tables that exist in this database. Absent
        // tables are skipped without error.
        foreach (var source in "services service_details service_io service_verification directory_records publishers site_restrictions public_capabilities public_capability_revisions catalog_listings".Split(' '))
        { using var exists=Cmd(conn,"SELECT 1 FROM sqlite_master WHERE type='table' AND name=$t",("$t",source)); exists.Transaction=tx; if(exists.ExecuteScalar()!=null) SpatialReadIndex.InstallInvalidation(conn,tx,source); }
        tx.Commit();
    }
    /// <summary>
    /// Maps card id to the persisted layout of the published version. The primary key (card_id,
    /// layout_version) keeps the ids unique, so Add does not meet a duplicate. The map is empty
    /// when the semantic schema is off.
    /// </summary>
    internal static Dictionary<string,PublicLayout> Layouts(SqliteConnection db,SqliteTransaction? tx=null)
    { var result=new Dictionary<string,PublicLayout>(StringComparer.Ordinal); if(!SemanticSchema(db,tx)) return result; using var c=Cmd(db,"SELECT card_id,region_id,spatial_json FROM public_sphere_layouts WHERE layout_version=$v",("$v","capability-sphere-v1")); c.Transaction=tx; using var r=c.ExecuteReader(); while(r.Read()) result.Add(r.GetString(0),new(r.GetString(1),JsonSerializer.Deserialize<SphereReadProjection.Spatial>(r.GetString(2),Json.Options)!)); return result; }
    /// <summary>
    /// The region is "region-" plus the category for the four listed categories, and
    /// "region-unknown" for any other. Example: "games" gives "region-games", while "music" gives
    /// "region-unknown". The projected position is given the same region id.
    /// </summary>
    internal static PublicLayout DefaultLayout(Record r) => new((r.Card.Category is "images" or "development" or "games" or "physical")?"region-"+r.Card.Category:"region-unknown",SphereReadProjection.Position(r) with {RegionId=(r.Card.Category is "images" or "development" or "games" or "physical")?"region-"+r.Card.Category:"region-unknown"});
    /// <summary>
    /// Returns the persisted layout for the published version when one exists. Otherwise, or when
    /// the semantic schema is off, it computes the default layout from the record.
    /// </summary>
    public PublicLayout PublicLayoutFor(Record r)
    {
        using var db=Open(); if(!SemanticSchema(db)) return DefaultLayout(r);
        using var c=Cmd(db,"SELECT region_id,spatial_json FROM public_sphere_layouts WHERE card_id=$id AND layout_version=$v",("$id",r.Card.ServiceId),("$v","capability-sphere-v1"));
        using var reader=c.ExecuteReader(); return reader.Read()?new(reader.GetString(0),JsonSerializer.Deserialize<SphereReadProjection.Spatial>(reader.GetString(1),Json.Options)!):DefaultLayout(r);
    }
    /// <summary>
    /// Write calls this before and after its changes. The first call persists the layout of the
    /// card as it was publicly visible before the write, so a later category change does not move
    /// an existing card. The second call, which finds no row only for cards that had none, covers
    /// newly visible cards.
    /// </summary>
    internal static void PreservePublicLayout(SqliteConnection db,SqliteTransaction tx,string id)
    {
        if(!SemanticSchema(db,tx)) return;
        using(var existing=Cmd(db,"SELECT 1 FROM public_sphere_layouts WHERE card_id=$id AND layout_version=$v",("$id",id),("$v","capability-sphere-v1"))){existing.Transaction=tx;if(existing.ExecuteScalar()!=null)return;}
        // The read runs inside the caller's transaction, so it sees that transaction's uncommitted
        // changes.
        Record? before; using(var read=Cmd(db,PublicReadSelect(db,tx)+" WHERE " + PublicRecordVisibility + " AND s.id=$id",("$id",id))){read.Transaction=tx;using var reader=read.ExecuteReader();before=reader.Read()?Read(reader):null;}
        if(before is null)return; var layout=DefaultLayout(before);
        // The fallback model and anchor labels mark rows derived from category and tags, not from
        // embeddings.
        using var cmd=Cmd(db,"INSERT OR IGNORE INTO public_sphere_layouts(card_id,layout_version,region_id,spatial_json,model_version,anchor_version) VALUES($id,$v,$r,$s,'none_category_tag_fallback','none')",("$id",id),("$v","capability-sphere-v1"),("$r",layout.RegionId),("$s",Json.String(layout.Spatial)));cmd.Transaction=tx;cmd.ExecuteNonQuery();
    }
    /// <summary>
    /// Backfills default layouts for public cards that have none, at most limit per call (1–1000),
    /// in id order, and returns how many cards were selected. Repeated calls work through the rest
    /// until the call returns 0.
    /// </summary>
    public int PersistPublicLayouts(int limit = 256)
    {
        if(limit<1||limit>1000)throw new ArgumentOutOfRangeException(nameof(limit));
        using var db=Open();using var tx=db.BeginTransaction(false);if(!SemanticSchema(db,tx))return 0;
        // NOT EXISTS keeps only cards without a published-version layout, which lets the batch
        // make progress.
        var before=new List<Record>(); using(var c=Cmd(db,PublicReadSelect(db,tx)+" WHERE " + PublicRecordVisibility + " AND NOT EXISTS(SELECT 1 FROM public_sphere_layouts l WHERE l.card_id=s.id AND l.layout_version=$v) ORDER BY s.id LIMIT $n",("$v","capability-sphere-v1"),("$n",limit))){c.Transaction=tx;using var r=c.ExecuteReader();while(r.Read())before.Add(Read(r));}
        foreach(var record in before){var layout=DefaultLayout(record);using var c=Cmd(db,"INSERT OR IGNORE INTO public_sphere_layouts(card_id,layout_version,region_id,spatial_json,model_version,anchor_version) VALUES($id,$v,$r,$s,'none_category_tag_fallback','none')",("$id",record.Card.ServiceId),("$v","capability-sphere-v1"),("$r",layout.RegionId),("$s",Json.String(layout.Spatial)));c.Transaction=tx;c.ExecuteNonQuery();}
        tx.Commit();return before.Count;
    }
    /// <summary>
    /// Builds the text for embedding from card fields. It adds capability strings from the eligible
    /// publication revision's raw body, or, when there is no such body, from public_capabilities
    /// for the same card version when that table exists.
    /// </summary>
    private static EmbeddingPublicCard EmbeddingInput(SqliteConnection db,SqliteTransaction? tx,Record r)
    {
        var representativeQueries=r.Card.RepresentativeQueries;
        // The existence check is prepared here but only executed in the fallback branch.
        using var catalogTable=Cmd(db,"SELECT 1 FROM sqlite_master WHERE type='table' AND name='public_capabilities'");catalogTable.Transaction=tx;
        var revision=CatalogStore.ResolvePublicationRevision(db,tx,r.Card.ServiceId);
        // The capabilities are read from intent_card.capabilities and appended after the card's
        // own representative queries.
        if(revision is not null&&revision.Eligible&&revision.RawBody is not null){var capabilities=JsonNode.Parse(revision.RawBody)?["intent_card"]?["capabilities"] as JsonArray; if(capabilities!=null)representativeQueries=representativeQueries.Concat(capabilities.Select(v=>v!.GetValue<string>())).ToArray();}
        else if (catalogTable.ExecuteScalar() != null)
        {
            // A pure legacy row has no native revision.
            using var catalog=Cmd(db,"SELECT p.body_json FROM public_capabilities p JOIN services s ON s.id=p.service_id WHERE s.id=$id AND s.version=$v AND " + PublicRecordVisibility,("$id",r.Card.ServiceId),("$v",r.Version));
            // Matching s.version to the record's version ignores a catalog body that belongs to
            // another revision.
            catalog.Transaction=tx; if(catalog.ExecuteScalar() is string cardSource&&JsonNode.Parse(cardSource)?["intent_card"]?["capabilities"] is JsonArray capabilities)representativeQueries=representativeQueries.Concat(capabilities.Select(v=>v!.GetValue<string>())).ToArray();
        }
        // The single category is wrapped in a one-element array for the embedding input.
        return new(r.Card.ServiceId,r.Version,r.Card.Title,r.Card.Summary,r.Card.Description,new[]{r.Card.Category},r.Card.Tags,representativeQueries,r.Card.Inputs,r.Card.Outputs,r.Card.Limitations);
    }
    /// <summary>
    /// A lowercase hex SHA-256 of the serialized provider identity (64 characters). It must match
    /// the provider_key stored with cached vectors for SemanticStatus to count them.
    /// </summary>
    private static string ProviderKey(EmbeddingProviderIdentity i) => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(Json.String(i))));
    /// <summary>
    /// Projects an already cached vector into a candidate position under a non-published layout
    /// version and stores it. Restaging with the same revision, content hash and serialized
    /// position is a no-op. Any difference raises a conflict, so candidates are immutable.
    /// </summary>
    public PublicLayoutCandidate StagePublicSemanticLayout(string cardId,IEmbeddingProvider provider,IReadOnlyList<EmbeddingAnchor> anchors,EmbeddingLayoutOptions options)
    {
        // The published layout version is reserved, so staging cannot overwrite the active layout.
        if(options.LayoutVersion=="capability-sphere-v1")throw new ApiFault(409,"layout_version_conflict","Use a separate candidate layout version; the published layout is immutable.");
        using var db=Open(); using var tx=db.BeginTransaction(false);
        // The card is read with public filtering, so a hidden or unknown id raises 404.
        var record=ReadPublicSelected(db,tx,new[]{cardId}).SingleOrDefault()??throw new ApiFault(404,"not_found","No current public capability.");
        var input=provider.Normalize(EmbeddingInput(db,tx,record)); var key=EmbeddingContract.CacheKey(input,provider.Identity);
        using var link=Cmd(db,"SELECT vector_json FROM public_embedding_cache WHERE cache_key=$k",("$k",key)); link.Transaction=tx;
        // No embedding is computed here. The exact vector must already be in the cache, otherwise
        // the call returns 409.
        if(link.ExecuteScalar() is not string json) throw new ApiFault(409,"embedding_unavailable","No exact current public vector is available.");
        var vector=JsonSerializer.Deserialize<float[]>(json,Json.Options)!;
        var position=EmbeddingContract.Project(cardId,vector,provider.Identity,anchors,options);var positionJson=Json.String(position);
        using var existing=Cmd(db,"SELECT card_revision,content_sha256,position_json FROM public_semantic_layout_candidates WHERE card_id=$id AND layout_version=$v",("$id",cardId),("$v",options.LayoutVersion));existing.Transaction=tx;
        // The comparison uses the serialized position JSON, so restaging matches only if the
        // projection serializes identically.
        using(var reader=existing.ExecuteReader())if(reader.Read()&&(reader.GetInt32(0)!=record.Version||reader.GetString(1)!=input.ContentSha256||reader.GetString(2)!=positionJson))throw new ApiFault(409,"layout_version_conflict","A candidate version is immutable; stage a new version for changed model, anchors or content.");
        // INSERT OR IGNORE leaves an identical existing row alone after the check above.
        using var save=Cmd(db,"INSERT OR IGNORE INTO public_semantic_layout_candidates(card_id,card_revision,content_sha256,layout_version,position_json) VALUES($id,$rev,$h,$v,$p)",("$id",cardId),("$rev",record.Version),("$h",input.ContentSha256),("$v",options.LayoutVersion),("$p",positionJson));save.Transaction=tx;save.ExecuteNonQuery();
        tx.Commit();
        // PublicLayoutFor opens its own connection after the commit and returns the current
        // published layout beside the candidate. The status string marks the candidate as not
        // activated.
        return new(cardId,record.Version,PublicLayoutFor(record),position,"capability-sphere-v1","prototype_unverified_not_activated");
    }
    /// <summary>
    /// Lists candidates of a layout version whose revision equals the card's current public
    /// revision, ordered by id. Candidates for stale revisions, and cards without a persisted
    /// published layout, are left out.
    /// </summary>
    public PublicLayoutCandidate[] PreviewPublicSemanticLayout(string layoutVersion)
    {
        using var db=Open(); using var tx=db.BeginTransaction(true); var result=new List<PublicLayoutCandidate>(); var current=Layouts(db,tx);
        // The CTE reuses PublicRecordVisibility, which relies on the alias s that
        // PublicIdentitySelect defines.
        string ids = "WITH public_ids(card_id,card_revision) AS (" + PublicIdentitySelect(db,tx) + " WHERE " + PublicRecordVisibility + ") ";
        using var c=Cmd(db,ids+"SELECT candidate.card_id,candidate.card_revision,candidate.position_json FROM public_semantic_layout_candidates candidate JOIN public_ids p ON p.card_id=candidate.card_id AND p.card_revision=candidate.card_revision WHERE candidate.layout_version=$v ORDER BY candidate.card_id",("$v",layoutVersion));c.Transaction=tx;using var r=c.ExecuteReader();
        while(r.Read()){var id=r.GetString(0);if(current.TryGetValue(id,out var layout))result.Add(new(id,r.GetInt32(1),layout,JsonSerializer.Deserialize<EmbeddingPosition>(r.GetString(2),Json.Options)!,"capability-sphere-v1","prototype_unverified_not_activated"));}
        return result.ToArray();
    }
    /// <summary>
    /// Reports the public card count and how many of those cards have a cached vector for their
    /// current revision under this provider's key. The fallback mode and browse eligibility depend
    /// on whether the provider health state is "ready".
    /// </summary>
    public object SemanticStatus(IEmbeddingProvider provider)
    {
        using var db=Open(); using var tx=db.BeginTransaction(true);
        string ids = "WITH public_ids(card_id,card_revision) AS (" + PublicIdentitySelect(db,tx) + " WHERE " + PublicRecordVisibility + ") ";
        using var task=Cmd(db,ids+"SELECT count(*) FROM public_ids"); task.Transaction=tx; long total=Convert.ToInt64(task.ExecuteScalar());
        var identity=provider.Identity; var health=provider.Health; long cached=0;
        // Joining on card_revision keeps vectors of older revisions out of the current count.
        if(SemanticSchema(db,tx)){using var c=Cmd(db,ids+"SELECT count(DISTINCT cache.card_id) FROM public_embedding_cache cache JOIN public_ids p ON p.card_id=cache.card_id AND p.card_revision=cache.card_revision WHERE cache.provider_key=$p",("$p",ProviderKey(identity)));c.Transaction=tx;cached=Convert.ToInt64(c.ExecuteScalar());}
        return new{schema="pelnoro.semantic-status.v1",provider=identity,health,publicCount=total,semanticCurrentCount=cached,fallback=health.State=="ready"?"explicit_semantic_similarity_default_keyword_fallback":"structured_keywords_category_tags_fallback",browseSemanticEligible=health.State=="ready",layoutVersion="capability-sphere-v1",layoutModelVersion="persisted_category_tags_stable_id_not_semantic_embedding",availableSemanticLayoutSplat=false};
    }
    /// <summary>
    /// Allows one pump at a time per Store instance.
    /// </summary>
    private readonly SemaphoreSlim semanticPumpLock = new(1, 1);
    /// <summary>
    /// WaitAsync sits outside the try, so a cancelled wait throws without releasing a slot it never
    /// took.
    /// </summary>
    public async Task<SemanticBatchResult> PumpPublicEmbeddings(IEmbeddingProvider provider,int limit = 64,CancellationToken cancellation=default)
    {
        await semanticPumpLock.WaitAsync(cancellation);
        try { return await PumpPublicEmbeddingsCore(provider, limit, cancellation); }
        finally { semanticPumpLock.Release(); }
    }
    /// <summary>
    /// Returns true when every public record with id up to and including after has a valid cached
    /// vector for this provider. It returns false at the first missing, null or invalid vector, and
    /// cancellation throws.
    /// </summary>
    private bool CurrentEmbeddingPrefix(SqliteConnection db,SqliteTransaction tx,IEmbeddingProvider provider,string after,CancellationToken stop)
    {
        foreach(var record in ReadIndexSource(db,tx))
        {
            // ReadIndexSource yields ids in ascending order, so the loop can stop at the first id
            // past after.
            if(StringComparer.Ordinal.Compare(record.Card.ServiceId,after)>0)break;
            stop.ThrowIfCancellationRequested();
            try{var normalized=provider.Normalize(EmbeddingInput(db,tx,record));using var link=Cmd(db,"SELECT vector_json FROM public_embedding_cache WHERE cache_key=$key",("$key",EmbeddingContract.CacheKey(normalized,provider.Identity)));link.Transaction=tx;if(link.ExecuteScalar() is not string json)return false;var vector=JsonSerializer.Deserialize<float[]>(json,Json.Options);if(vector is null)return false;EmbeddingContract.ValidateVector(vector,provider.Identity.Dimensions,provider.Identity.UnitNormalized);}
            catch(Exception ex) when(ex is ApiFault or JsonException or ArgumentException){return false;}
        }
        return true;
    }
    internal bool ArchiveSnapshot
    {
        get;
        set;
    }
    internal SpatialReadIndex SpatialIndex => spatialIndex.Value;
    /// <summary>
    /// A placeholder of -1 and zeros is returned until the index is built, so reading the
    /// statistics does not trigger construction.
    /// </summary>
    public SpatialIndexStatistics SpatialIndexStatistics => spatialIndex.IsValueCreated ? spatialIndex.Value.Statistics : new(-1, 0, 0, 0, 0, false);
    public ActivityStore Activity { get; }
    public DirectoryPublications Publications { get; }
    /// <summary>The intent-card catalog store; <c>null</c> unless it is enabled.</summary>
    public CatalogStore? Catalog { get; }
    /// <summary>
    /// The order matters: the directory and connection string come first, then the base tables, the
    /// schema check and the intent migration, and only then the sub-stores, which see the final
    /// schema.
    /// </summary>
    public Store(string path, int max, bool catalogEnabled = false)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        // DefaultTimeout is the command timeout in seconds.
        connection = new SqliteConnectionStringBuilder { DataSource = Path.GetFullPath(path), Mode = SqliteOpenMode.ReadWriteCreate, DefaultTimeout = 10 }.ToString();
        maxServices = max;
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        // Migrations are additive; the stored schema remains version 1.
        cmd.CommandText = """
        PRAGMA journal_mode=WAL;
        CREATE TABLE IF NOT EXISTS meta(k TEXT PRIMARY KEY,v TEXT NOT NULL);
        INSERT OR IGNORE INTO meta VALUES('schema','1');
        CREATE TABLE IF NOT EXISTS services(id TEXT PRIMARY KEY,provider TEXT NOT NULL,body TEXT NOT NULL,version INTEGER NOT NULL,status_version INTEGER NOT NULL,updated TEXT NOT NULL,status_at TEXT NOT NULL,withdrawn INTEGER NOT NULL DEFAULT 0);
        CREATE TABLE IF NOT EXISTS publishers(id TEXT PRIMARY KEY,public_key TEXT NOT NULL,enabled INTEGER NOT NULL DEFAULT 1);
        CREATE TABLE IF NOT EXISTS requests(issuer TEXT NOT NULL,jti TEXT NOT NULL,digest TEXT NOT NULL,response TEXT NOT NULL,expires INTEGER NOT NULL,PRIMARY KEY(issuer,jti));
        CREATE TABLE IF NOT EXISTS changes(seq INTEGER PRIMARY KEY AUTOINCREMENT,service TEXT NOT NULL,version INTEGER NOT NULL,status_version INTEGER NOT NULL,event TEXT NOT NULL,at TEXT NOT NULL);
        CREATE INDEX IF NOT EXISTS ix_provider ON services(provider);
        CREATE TABLE IF NOT EXISTS service_details(id TEXT PRIMARY KEY,profile TEXT,inventory TEXT,inventory_at TEXT,inventory_expires_at TEXT);
        CREATE TABLE IF NOT EXISTS service_io(id TEXT PRIMARY KEY,input_contract TEXT,output_contract TEXT);
        CREATE TABLE IF NOT EXISTS service_verification(id TEXT PRIMARY KEY,policy_json TEXT);
        CREATE TABLE IF NOT EXISTS site_restrictions(scope TEXT NOT NULL CHECK(scope IN('service','provider')),subject TEXT NOT NULL,reason TEXT NOT NULL,at TEXT NOT NULL,contact TEXT NOT NULL,PRIMARY KEY(scope,subject));
        """;
        // WAL journal mode is stored in the database file, so it persists for later connections.
        cmd.ExecuteNonQuery();
        using var check = conn.CreateCommand();
        check.CommandText = "SELECT v FROM meta WHERE k='schema'";
        // INSERT OR IGNORE keeps an existing schema value, so a database stamped with anything but
        // "1" stops here.
        if ((string?)check.ExecuteScalar() != "1") throw new InvalidOperationException("Unsupported database schema");
        // This runs only after the CREATE script, because it reads the services table.
        InitializeIntentVisibility(conn, Path.GetFullPath(path));
        Activity = new ActivityStore(this);
        Publications = new DirectoryPublications(this, max);
        if (catalogEnabled) Catalog = new CatalogStore(this, max);
        // The factory captures this and does not run until SpatialIndex is first read.
        spatialIndex = new(() => new SpatialReadIndex(this));
    }
    /// <summary>
    /// Each call returns a new open connection that the caller disposes. foreign_keys is a
    /// per-connection setting, so it is set on each one, and busy_timeout waits up to 10 seconds
    /// for locks.
    /// </summary>
    public SqliteConnection Open()
    {
        var c = new SqliteConnection(connection); c.Open();
        using var cmd=c.CreateCommand();cmd.CommandText="PRAGMA foreign_keys=ON; PRAGMA busy_timeout=10000;";cmd.ExecuteNonQuery();return c;
    }
    /// <summary>
    /// Moves the directory-search card's entry and documentation URLs from an old origin to a new
    /// one, directly in an existing database file. It bumps the card version and logs a change. A
    /// card already on the new origin returns "unchanged" without writing anything.
    /// </summary>
    public static object MigrateSiteOrigin(string databasePath, string oldOrigin, string newOrigin)
    {
        // Accepts only https origins, or http on a loopback host, with no credentials, path, query
        // or fragment. A single trailing slash is accepted and removed from the returned value.
        static string Origin(string value)
        {
            if(value!=value.Trim()||!Uri.TryCreate(value,UriKind.Absolute,out var uri)||uri.Scheme is not("http" or "https")||uri.UserInfo.Length!=0||uri.AbsolutePath!="/"||uri.Query.Length!=0||uri.Fragment.Length!=0||uri.Scheme=="http"&&!uri.IsLoopback)throw new ArgumentException("Origins must be HTTPS origins or HTTP loopback origins, without credentials, paths, queries or fragments.");
            // GetLeftPart(Authority) is scheme plus authority without a default port. An input
            // that spells out the default port, or differs from that form in any way other than
            // case, fails this comparison.
            var normalized=value.TrimEnd('/');if(!string.Equals(normalized,uri.GetLeftPart(UriPartial.Authority),StringComparison.OrdinalIgnoreCase))throw new ArgumentException("Origins must contain only the scheme and authority, without normalized path segments or whitespace.");return normalized;
        }
        oldOrigin=Origin(oldOrigin);newOrigin=Origin(newOrigin);if(oldOrigin==newOrigin)throw new ArgumentException("Old and new origins must differ.");
        // The file must already exist, because ReadWrite mode does not create one.
        if(!Path.IsPathFullyQualified(databasePath)||!File.Exists(databasePath))throw new ArgumentException("Migration requires an absolute, existing database file.");
        var connection=new SqliteConnectionStringBuilder{DataSource=Path.GetFullPath(databasePath),Mode=SqliteOpenMode.ReadWrite,DefaultTimeout=10}.ToString();
        using var db=new SqliteConnection(connection);db.Open();using var tx=db.BeginTransaction(false);
        using(var q=Cmd(db,"SELECT v FROM meta WHERE k='schema'")){q.Transaction=tx;if((string?)q.ExecuteScalar()!="1")throw new InvalidOperationException("Unsupported database schema.");}
        string provider;string body;int version,status,withdrawn;
        // When directory_records holds a row for this card, the origin is part of a signed record,
        // so this path refuses it.
        using(var exists=Cmd(db,"SELECT 1 FROM sqlite_master WHERE type='table' AND name='directory_records'"))
        {
            exists.Transaction=tx;
            if(exists.ExecuteScalar() is not null)
            {
                using var native=Cmd(db,"SELECT 1 FROM directory_records WHERE id=$id",("$id","directory-search"));native.Transaction=tx;
                if(native.ExecuteScalar() is not null)throw new InvalidOperationException("Signed origin must be updated through its publisher record.");
            }
        }
        using(var q=Cmd(db,"SELECT provider,body,version,status_version,withdrawn FROM services WHERE id=$id",("$id","directory-search")))
        {
            q.Transaction=tx;using var r=q.ExecuteReader();if(!r.Read())throw new InvalidOperationException("The existing site directory card was not found.");
            provider=r.GetString(0);body=r.GetString(1);version=r.GetInt32(2);status=r.GetInt32(3);withdrawn=r.GetInt32(4);
        }
        var card=JsonNode.Parse(body) as JsonObject??throw new InvalidOperationException("Invalid site directory card.");
        // The service row and the card JSON must both name the site operator and directory-search,
        // and the card must not be withdrawn.
        if(provider!="site-operator"||card["provider_id"]?.GetValue<string>()!="site-operator"||card["service_id"]?.GetValue<string>()!="directory-search"||withdrawn!=0)throw new InvalidOperationException("The site directory card identity or withdrawal state does not match.");
        var entry=card["entry_url"]?.GetValue<string>();var documentation=card["source_url"]?.GetValue<string>();
        // Both URLs already on the new origin counts as done. The transaction is disposed without
        // a commit, and nothing had been written.
        if(entry==newOrigin+"/api/services"&&documentation==newOrigin+"/about")return new{status="unchanged",id= "directory-search",cardVersion=version,statusVersion=status,oldOrigin,newOrigin};
        // Both URLs must match the old origin. A mixed state throws instead of being
        // half-migrated.
        if(entry!=oldOrigin+"/api/services"||documentation!=oldOrigin+"/about")throw new InvalidOperationException("Both existing URLs must match the explicit old origin, or both must already match the new origin.");
        // checked arithmetic throws when the version is already int.MaxValue. Example: version 7
        // becomes 8.
        card["entry_url"]=newOrigin+"/api/services";card["source_url"]=newOrigin+"/about";int next=checked(version+1);var now=DateTimeOffset.UtcNow.ToString("O");
        // No signing keys or public keys are read or changed; only the site directory card is updated.
        using(var u=Cmd(db,"UPDATE services SET body=$body,version=$next,updated=$now WHERE id=$id AND provider=$provider AND version=$previous AND withdrawn=0",("$body",card.ToJsonString(Json.Options)),("$next",next),("$now",now),("$id","directory-search"),("$provider","site-operator"),("$previous",version)))
        {
            // The WHERE clause repeats the version, provider and withdrawn checks, so a concurrent
            // edit updates 0 rows and the whole transaction rolls back.
            u.Transaction=tx;if(u.ExecuteNonQuery()!=1)throw new InvalidOperationException("Site directory card changed during migration.");
        }
        // Only the card version changes, so the change row keeps the existing status_version.
        using(var ch=Cmd(db,"INSERT INTO changes(service,version,status_version,event,at) VALUES($id,$version,$status,'updated',$now)",("$id","directory-search"),("$version",next),("$status",status),("$now",now)))
        {
            ch.Transaction=tx;ch.ExecuteNonQuery();
        }
        // The publication revision is tracked inside the same transaction, so it commits or rolls
        // back with the card update.
        CatalogStore.TrackPublicationRevision(db, tx, "directory-search");
        tx.Commit();return new{status="migrated",id="directory-search",cardVersion=next,statusVersion=status,oldOrigin,newOrigin};
    }
    /// <summary>
    /// Copies the live database with SQLite's online backup into a new file, then runs an integrity
    /// check on the copy. A relative destination resolves against the process's current directory.
    /// </summary>
    public void Backup(string destination)
    {
        var full=Path.GetFullPath(destination);
        if(File.Exists(full))throw new IOException("Backup destination already exists; refusing overwrite.");
        Directory.CreateDirectory(Path.GetDirectoryName(full)!);
        using var source=Open();
        using var target=new SqliteConnection(new SqliteConnectionStringBuilder{DataSource=full,Mode=SqliteOpenMode.ReadWriteCreate,Pooling=false}.ToString());
        target.Open();source.BackupDatabase(target);
        using var verify=target.CreateCommand();verify.CommandText="PRAGMA integrity_check";
        if((string?)verify.ExecuteScalar()!="ok")throw new InvalidOperationException("Backup integrity check failed");
    }
    /// <summary>
    /// A null value becomes DBNull, so it binds as SQL NULL. The command is returned without a
    /// transaction, and callers inside one must set it.
    /// </summary>
    public static SqliteCommand Cmd(SqliteConnection d, string sql, params (string, object?)[] parameters)
    {
        var c = d.CreateCommand(); c.CommandText = sql;
        foreach (var (name, value) in parameters) c.Parameters.AddWithValue(name, value ?? DBNull.Value);
        return c;
    }
    /// <summary>
    /// Decodes one row in the shared column order. For native rows (column 12 not null), the legacy
    /// profile and inventory are dropped and availability, capacity and TTL come from the signed
    /// availability payload.
    /// </summary>
    private static Record Read(SqliteDataReader r)
    {
        var profile=r.IsDBNull(6)?null:JsonSerializer.Deserialize<ServiceProfile>(r.GetString(6),Json.Options);
        // Contracts and the verification policy are attached only when the base profile JSON
        // exists.
        if(profile!=null){profile.InputContract=r.IsDBNull(10)?null:JsonSerializer.Deserialize<ServiceIoContract>(r.GetString(10),Json.Options);profile.OutputContract=r.IsDBNull(11)?null:JsonSerializer.Deserialize<ServiceIoContract>(r.GetString(11),Json.Options);profile.VerificationPolicy=r.IsDBNull(19)?null:JsonSerializer.Deserialize<PublicVerificationPolicy>(r.GetString(19),Json.Options);}
        var card=JsonSerializer.Deserialize<Card>(r.GetString(0),Json.Options)!;
        string? policyReference=null;string? verificationSummary=null;
        // card_json must contain both verification_policy_ref and verification_summary. A JSON
        // null for the reference becomes a null string.
        if(!r.IsDBNull(18)){using var summary=JsonDocument.Parse(r.GetString(18));var root=summary.RootElement;policyReference=root.GetProperty("verification_policy_ref").ValueKind==JsonValueKind.Null?null:root.GetProperty("verification_policy_ref").GetString();verificationSummary=root.GetProperty("verification_summary").GetString();}
        if(!r.IsDBNull(12))profile=null;
        // The TTL is (effective_expiry_ms − received_ms) / 1000, floored at 0. Example: 90 500 and
        // 30 000 give 60 seconds, because integer division drops the remainder. Capacity is cast
        // to int, and a JSON null stays null.
        if(!r.IsDBNull(12)&&!r.IsDBNull(16)){using var payload=JsonDocument.Parse(r.GetString(16));var facts=payload.RootElement;card.Availability=facts.GetProperty("state").GetString()!;card.Capacity=facts.GetProperty("capacity_available").ValueKind!=JsonValueKind.Null?(int)facts.GetProperty("capacity_available").GetDecimal():null;card.StatusTtlSeconds=checked((int)Math.Max(0L,(r.GetInt64(14)-r.GetInt64(15))/1000L));}
        // The status time is received_ms when present, otherwise status_at.
        var record=new Record(card,r.GetInt32(1),r.GetInt32(2),DateTimeOffset.Parse(r.GetString(3)),r.IsDBNull(15)?DateTimeOffset.Parse(r.GetString(4)):DateTimeOffset.FromUnixTimeMilliseconds(r.GetInt64(15)),r.GetInt32(5)!=0){NativePublication=!r.IsDBNull(12)};
        record.NativeServiceVersion=r.IsDBNull(17)?null:r.GetString(17);record.NativeVerificationPolicyRef=policyReference;record.NativeVerificationSummary=verificationSummary;
        record.SignedState=r.IsDBNull(13)?null:r.GetString(13);record.SignedStatusExpiresAt=r.IsDBNull(14)?null:DateTimeOffset.FromUnixTimeMilliseconds(r.GetInt64(14));
        // Inventory and its timestamps are kept only for non-native rows.
        record.Profile=profile;record.Inventory=r.IsDBNull(12)&&!r.IsDBNull(7)?JsonSerializer.Deserialize<InventorySnapshot>(r.GetString(7),Json.Options):null;
        record.InventoryUpdatedAt=r.IsDBNull(12)&&!r.IsDBNull(8)?DateTimeOffset.Parse(r.GetString(8)):null;record.InventoryExpiresAt=r.IsDBNull(12)&&!r.IsDBNull(9)?DateTimeOffset.Parse(r.GetString(9)):null;return record;
    }
    /// <summary>
    /// Returns null unless the card is a public, published capability with an eligible or untracked
    /// revision. With eligibility on, it uses the filtered public read. Otherwise it reads the raw
    /// row, and restrictions then surface as the 403 below instead of as null.
    /// </summary>
    public Record? Get(string id)
    {
        using var d=Open();using var tx=d.BeginTransaction(true);
        if(!PublicIntentAvailable(d,tx,id))return null;
        var record=PublicationEligibilityEnabled(d,tx)?ReadPublicRecord(d,tx,id):Get(d,id,tx);
        if(record is not null)AssertSiteAllowed(d,tx,id,record.Card.ProviderId);
        // When the catalog is enabled, the record is enriched within the same read transaction.
        return record is null?null:Catalog?.Enrich(record,d,tx)??record;
    }
    /// <summary>
    /// A raw read by id without visibility filtering, used by writers and ownership checks.
    /// </summary>
    internal Record? Get(SqliteConnection d, string id, SqliteTransaction? tx = null)
    {
        using var c = Cmd(d, PublicRecordSelect + " WHERE s.id=$id", ("$id", id)); c.Transaction = tx;
        using var r = c.ExecuteReader();
        return r.Read() ? Read(r) : null;
    }
    /// <summary>
    /// Returns up to 10 000 public records, the most recently updated first.
    /// </summary>
    public List<Record> All() => ReadPublicRecords(false, null, 10_000);
    /// <summary>
    /// limit is clamped to 1–512. after is an exclusive id cursor for keyset paging.
    /// </summary>
    public List<Record> PublicPage(string? after, int limit) => ReadPublicRecords(true, after, Math.Clamp(limit, 1, 512));
    private List<Record> ReadPublicRecords(bool byId, string? after, int limit)
    {
        // Only the byId query refers to $after, so that parameter is added only in that case.
        using var conn = Open(); using var tx=conn.BeginTransaction(true); using var c = Cmd(conn, PublicReadSelect(conn,tx) + " WHERE " + PublicRecordVisibility + (byId ? " AND ($after IS NULL OR s.id>$after) ORDER BY s.id" : " ORDER BY s.updated DESC,s.id") + " LIMIT $limit", ("$limit", limit));
        if (byId) c.Parameters.AddWithValue("$after", after ?? (object)DBNull.Value);
        c.Transaction=tx; var result = new List<Record>(); using var r = c.ExecuteReader();
        while (r.Read()) result.Add(Read(r));
        return Catalog?.EnrichMany(result, conn, tx) ?? result;
    }
    /// <summary>
    /// A lazy iterator: nothing runs until it is enumerated, and the caller's connection and
    /// transaction must stay open until enumeration ends.
    /// </summary>
    internal IEnumerable<Record> ReadIndexSource(SqliteConnection db, SqliteTransaction tx)
    {
        using var cmd = Cmd(db, PublicReadSelect(db, tx) + " WHERE " + PublicRecordVisibility + " ORDER BY s.id");
        cmd.Transaction = tx; using var r = cmd.ExecuteReader();
        while (r.Read()) yield return Read(r);
    }
    /// <summary>
    /// Binds ids as $i0…$iN. Results come in id order, not input order, and ids that are not public
    /// are left out. An empty array returns at once without a query.
    /// </summary>
    internal List<Record> ReadPublicSelected(SqliteConnection db, SqliteTransaction tx, string[] ids)
    {
        if (ids.Length == 0) return new();
        using var cmd = Cmd(db, PublicReadSelect(db, tx) + " WHERE " + PublicRecordVisibility + " AND s.id IN(" + string.Join(',', ids.Select((_, i) => "$i" + i)) + ") ORDER BY s.id");
        cmd.Transaction = tx;
        for (int i = 0; i < ids.Length; i++) cmd.Parameters.AddWithValue("$i" + i, ids[i]);
        using var r = cmd.ExecuteReader(); var result = new List<Record>();
        while (r.Read()) result.Add(Read(r));
        return result;
    }
    /// <summary>
    /// Enriches records without passing a connection or transaction.
    /// </summary>
    internal List<Record> EnrichSelected(List<Record> records) => Catalog?.EnrichMany(records, null, null) ?? records;
    /// <summary>
    /// The keys name the fields reported in QueryMatchedFields. aliases joins the English title,
    /// the English summary and the provider name, and a null part contributes only a space.
    /// </summary>
    internal static Dictionary<string, string> SearchTextFields(Record record, bool includeId = false)
    {
        var fields = new Dictionary<string, string>
        {
            ["title"] = record.Card.Title, ["summary"] = record.Card.Summary, ["description"] = record.Card.Description,
            ["aliases"] = record.Profile?.TitleEn + " " + record.Profile?.SummaryEn + " " + record.Card.ProviderName,
            ["tags"] = string.Join(' ', record.Card.Tags), ["representative_queries"] = string.Join(' ', record.Card.RepresentativeQueries),
            ["inputs"] = string.Join(' ', record.Card.Inputs), ["outputs"] = string.Join(' ', record.Card.Outputs), ["limitations"] = string.Join(' ', record.Card.Limitations)
        };
        if (includeId) fields["service_id"] = record.Card.ServiceId;
        return fields;
    }
    /// <summary>
    /// Each term must appear, case-insensitively, as a substring of some field. Example: terms
    /// "image" and "resize" match when the title holds "Image" and a tag holds "resize".
    /// QueryMatchedFields is then [title, tags].
    /// </summary>
    public static Record? MatchSearchTerms(Record record, string[] terms, bool includeId = false)
    {
        var fields = SearchTextFields(record, includeId);
        if (!terms.All(t => fields.Values.Any(v => v.Contains(t, StringComparison.OrdinalIgnoreCase)))) return null;
        return record with { QueryMatchedFields = fields.Where(p => terms.Any(t => p.Value.Contains(t, StringComparison.OrdinalIgnoreCase))).Select(p => p.Key).ToArray() };
    }
    /// <summary>
    /// A compact hit kept in the priority queue in place of the full record.
    /// </summary>
    private readonly record struct LegacySearchHit(
        string Id,
        bool Accepting,
        DateTimeOffset Updated,
        bool CallsKnown,
        long Calls,
        DateTimeOffset? Last,
        string[] Fields,
        CatalogFit? Fit);
    /// <summary>
    /// Streams the public index, filters by category, status, terms and need, counts every match
    /// and keeps only the best page*limit hits. The chosen hits are then read again and enriched.
    /// </summary>
    public (List<Record> Items, int Count) Search(string q, string category, string status, int page, int limit, string sort = "default", CatalogNeed? need = null)
    {
        // The public index is streamed in chunks; only the hits inside the requested page window
        // stay in memory before the selected rows are read again in detail.
        if (sort != "default" && sort != "calls" && sort != "recent") throw new ApiFault(400, "invalid_sort", "不支持的排序。");
        using var conn = Open();
        using var tx = conn.BeginTransaction(true);
        // Terms are split on single spaces, with empty entries removed.
        var terms = q.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Example: page 3 and limit 20 give skip 40 and window 60. Page 0 or less gives skip 0.
        // long arithmetic keeps large pages from overflowing.
        long skip = Math.Max(0, (page - 1L) * limit);
        long window = skip + Math.Max(0, limit);
        int count = 0;

        // A negative result ranks a first. default puts accepting cards first. calls puts cards
        // with known activity first, then more calls. recent puts the later last outcome first,
        // and Nullable.Compare places null last. Ties fall back to the newer update, then to
        // ordinal id, which gives a total order.
        int Compare(LegacySearchHit a, LegacySearchHit b)
        {
            int result = sort == "default" ? b.Accepting.CompareTo(a.Accepting) : sort == "calls" ? b.CallsKnown.CompareTo(a.CallsKnown) : Nullable.Compare(b.Last, a.Last);
            if (result == 0 && sort == "calls") result = b.Calls.CompareTo(a.Calls);
            if (result == 0) result = b.Updated.CompareTo(a.Updated);
            return result == 0 ? StringComparer.Ordinal.Compare(a.Id, b.Id) : result;
        }
        // A reverse comparer lets PriorityQueue retain the highest page-order hits without another
        // collection or sort over the complete population.
        var top = new PriorityQueue<LegacySearchHit, LegacySearchHit>(Comparer<LegacySearchHit>.Create((a, b) => Compare(b, a)));
        // Each chunk materializes at most 512 records before it is filtered.
        foreach (var chunk in ReadIndexSource(conn, tx).Chunk(512))
        {
            var enriched = Catalog?.EnrichMany(chunk.ToList(), conn, tx) ?? chunk.ToList();
            var matched = new List<Record>();
            foreach (var r in enriched)
            {
                if (!string.IsNullOrWhiteSpace(category) && category != "all" && r.Card.Category != category) continue;
                if (!string.IsNullOrWhiteSpace(status) && status != "all" && r.EffectiveStatus != status) continue;
                var withFields = terms.Length == 0 ? r : MatchSearchTerms(r, terms);
                if (withFields is null) continue;
                if (need is not null && !need.Empty)
                {
                    if (!need.Match(withFields, out var catalogFit)) continue;
                    withFields = withFields with { CatalogFit = catalogFit };
                }
                matched.Add(withFields);
            }
            // Activity aggregates are queried only for the calls and recent sorts. For default
            // every card gets the zero tuple.
            var aggregates = new Dictionary<string, (bool known, long calls, DateTimeOffset? last)>(StringComparer.Ordinal);
            if (sort != "default" && matched.Count > 0)
            {
                // count(*) covers any receipt, which sets known. calls and last consider only
                // succeeded and failed outcomes, and max compares occurred_at as text.
                using var metrics = Cmd(conn, "SELECT service_id,count(*),sum(CASE WHEN outcome IN('succeeded','failed') THEN 1 ELSE 0 END),max(CASE WHEN outcome IN('succeeded','failed') THEN occurred_at ELSE NULL END) FROM activity_receipts WHERE service_id IN(" + string.Join(',', matched.Select((_, i) => "$i" + i)) + ") GROUP BY service_id");
                metrics.Transaction = tx;
                for (int i = 0; i < matched.Count; i++) metrics.Parameters.AddWithValue("$i" + i, matched[i].Card.ServiceId);
                using var reader = metrics.ExecuteReader();
                while (reader.Read()) aggregates.Add(reader.GetString(0), (reader.GetInt64(1) > 0, reader.GetInt64(2), reader.IsDBNull(3) ? null : DateTimeOffset.Parse(reader.GetString(3), System.Globalization.CultureInfo.InvariantCulture)));
            }
            foreach (var r in matched)
            {
                // count covers every match, including those beyond the page window, and is
                // returned as the total.
                count++;
                // A limit of 0 or less gives window 0, so no hits are kept.
                if (window <= 0) continue;
                var (known, calls, last) = aggregates.GetValueOrDefault(r.Card.ServiceId);
                var item = new LegacySearchHit(r.Card.ServiceId, r.EffectiveStatus == "accepting", r.UpdatedAt, known, calls, last, r.QueryMatchedFields, r.CatalogFit);
                // With the reversed comparer the queue's root is the worst kept hit. A better new
                // hit replaces it once the window is full.
                if (top.Count < window) top.Enqueue(item, item);
                else if (Compare(item, top.Peek()) < 0) { top.Dequeue(); top.Enqueue(item, item); }
            }
        }
        // The kept hits are sorted into page order and then skip and limit are applied. Example:
        // 60 kept, skip 40, take 20.
        var ranked = top.UnorderedItems.Select(item => item.Element).OrderBy(item => item, Comparer<LegacySearchHit>.Create(Compare)).Skip((int)Math.Min(skip, int.MaxValue)).Take(Math.Max(0, limit)).ToArray();
        var detailed = new Dictionary<string, Record>(StringComparer.Ordinal);
        // Re-reading selected rows in bounded batches preserves public eligibility and nullable-field fidelity.
        foreach (var chunk in ranked.Chunk(512))
        {
            // This runs in the same read transaction with the same visibility filter as the first
            // pass, so every ranked id is found again.
            var rows = ReadPublicSelected(conn, tx, chunk.Select(hit => hit.Id).ToArray());
            foreach (var item in Catalog?.EnrichMany(rows, conn, tx) ?? rows) detailed.Add(item.Card.ServiceId, item);
        }
        // Matched fields and catalog fit come from the first pass, because the fresh records do
        // not carry them.
        var items = ranked.Select(hit => detailed[hit.Id] with { QueryMatchedFields = hit.Fields, CatalogFit = hit.Fit }).ToList();
        tx.Commit();
        return (items, count);
    }
    /// <summary>
    /// Registers a publisher or replaces its key. Registering again does not change the enabled
    /// flag, so a disabled publisher stays disabled.
    /// </summary>
    public void Register(string id, string pem)
    {
        if (!Rules.IdRegex().IsMatch(id)) throw new ArgumentException("Invalid publisher id");
        // The text is checked for a public-key PEM header and the absence of any private-key
        // marker before it is parsed.
        if (!pem.TrimStart().StartsWith("-----BEGIN PUBLIC KEY-----", StringComparison.Ordinal) || pem.Contains("PRIVATE KEY", StringComparison.Ordinal)) throw new ArgumentException("A public key only is required");
        // Malformed input and any key but P-256 throw before anything is stored.
        var key = PemEncoding.WriteString("PUBLIC KEY", NodeIdentityKey.SubjectPublicKeyInfo(pem));
        // The re-encoded PEM produced from the parsed key is stored, not the submitted text.
        using var d = Open(); using var c = Cmd(d, "INSERT INTO publishers(id,public_key,enabled) VALUES($id,$key,1) ON CONFLICT(id) DO UPDATE SET public_key=$key", ("$id", id), ("$key", key)); c.ExecuteNonQuery();
    }
    /// <summary>
    /// Revocation is a provider-scope restriction with a fixed reason and contact, which also
    /// disables the publisher.
    /// </summary>
    public void Revoke(string id) => Restrict("provider", id, "site_operator", "/about");
    /// <summary>
    /// Requires scope provider or service, an id-shaped subject, a non-blank reason of at most 500
    /// characters and a contact of at most 2000. The restriction is upserted, and for provider
    /// scope the publisher is disabled, in one transaction.
    /// </summary>
    public void Restrict(string scope,string subject,string reason,string contact)
    {
        if(scope is not("provider" or "service")||!Rules.IdRegex().IsMatch(subject)||string.IsNullOrWhiteSpace(reason)||reason.Length>500||contact.Length>2000)throw new ArgumentException("Invalid local site restriction.");
        using var c=Open();using var tx=c.BeginTransaction(false);
        using(var r=Cmd(c,"INSERT INTO site_restrictions VALUES($scope,$subject,$reason,$at,$contact) ON CONFLICT(scope,subject) DO UPDATE SET reason=$reason,at=$at,contact=$contact",("$scope",scope),("$subject",subject),("$reason",reason),("$at",DateTimeOffset.UtcNow.ToString("O")),("$contact",contact)))
        {
            r.Transaction=tx;r.ExecuteNonQuery();
        }
        // Disabling the publisher makes Key return null and hides its cards through
        // PublicRecordVisibility. An unknown publisher id updates no rows.
        if(scope is "provider")
        {
            using var p=Cmd(c,"UPDATE publishers SET enabled=0 WHERE id=$id",("$id",subject));p.Transaction=tx;p.ExecuteNonQuery();
        }
        tx.Commit();
    }
    /// <summary>
    /// Opens its own connection and checks without a transaction.
    /// </summary>
    public bool IsRestricted(string id,string issuer){using var c=Open();return IsRestricted(c,null,id,issuer);}
    /// <summary>
    /// True when the service or the issuer is restricted, or the issuer's publisher row is
    /// disabled. The SQL returns 0 or 1 as a long.
    /// </summary>
    internal static bool IsRestricted(SqliteConnection c,SqliteTransaction? tx,string id,string issuer){using var r=Cmd(c,"SELECT EXISTS(SELECT 1 FROM site_restrictions WHERE (scope='service' AND subject=$id) OR (scope='provider' AND subject=$issuer)) OR EXISTS(SELECT 1 FROM publishers WHERE id=$issuer AND enabled=0)",("$id",id),("$issuer",issuer));r.Transaction=tx;return(long)r.ExecuteScalar()!>0;}
    internal void AssertSiteAllowed(SqliteConnection c,SqliteTransaction? tx,string id,string issuer){if(IsRestricted(c,tx,id,issuer))throw new ApiFault(403,"site_restricted","本站限制了此服务或提供者；申诉联系 /about。此处置仅适用于本站。");}
    /// <summary>
    /// Lists every restriction, ordered by scope and then subject.
    /// </summary>
    public object[] Restrictions()
    {
        using var c=Open();using var q=Cmd(c,"SELECT scope,subject,reason,at,contact FROM site_restrictions ORDER BY scope,subject");using var r=q.ExecuteReader();List<object> result=new();
        while(r.Read())result.Add(new{scope=r.GetString(0),subject=r.GetString(1),reason=r.GetString(2),at=r.GetString(3),contact=r.GetString(4)});
        return result.ToArray();
    }
    /// <summary>
    /// The same check on a fresh connection, raising the site-restriction 403.
    /// </summary>
    public void AssertSiteAllowed(string id,string issuer){if(IsRestricted(id,issuer))throw new ApiFault(403,"site_restricted","本站限制了此服务或提供者；申诉联系 /about。此处置仅适用于本站。");}
    /// <summary>
    /// Returns the key only for enabled publishers. It is null for unknown or disabled ids.
    /// </summary>
    public string? Key(string id)
    {
        using var d = Open(); using var c = Cmd(d, "SELECT public_key FROM publishers WHERE id=$id AND enabled=1", ("$id", id)); return c.ExecuteScalar() as string;
    }
    /// <summary>
    /// Missing cards raise 404 unless allowMissing is set. Cards whose origin_kind is public_lead
    /// are refused regardless of issuer. Otherwise the stored provider must equal the issuer.
    /// </summary>
    internal static void AssertPublisherControl(SqliteConnection db,SqliteTransaction tx,string id,string issuer,bool allowMissing=false)
    {
        using var q=Cmd(db,"SELECT provider,body FROM services WHERE id=$id",("$id",id));q.Transaction=tx;using var r=q.ExecuteReader();
        if(!r.Read()){if(allowMissing)return;throw new ApiFault(404,"not_found","服务不存在。");}
        using var card=JsonDocument.Parse(r.GetString(1));
        if(card.RootElement.TryGetProperty("origin_kind",out var origin)&&origin.GetString()=="public_lead")throw new ApiFault(403,"catalog_control_required","公开整理卡须走单卡认领维护，编辑标识不授予发布者控制权。");
        if(r.GetString(0)!=issuer)throw new ApiFault(403,"not_owner","无权修改其他提供者的公告。");
    }
    /// <summary>
    /// Handles a signed legacy write: a full card, a status change or a withdrawal. Inside one
    /// transaction it checks deletion, replay, restrictions, ownership and version, then upserts
    /// the card and its detail tables, logs a change, stores the replay response and tracks the
    /// publication revision.
    /// </summary>
    public string Write(string id, string issuer, string jti, string digest, long expires, int expected, Card? card, StatusRequest? state, bool withdraw, ServiceProfile? profile = null, InventorySnapshot? inventory = null, DateTimeOffset? clock = null)
    {
        using var d = Open(); using var tx = d.BeginTransaction();
        // Persists the pre-write public layout before anything changes, so the card keeps its
        // region after the update.
        PreservePublicLayout(d,tx,id);
        // A deleted owner card answers 410 after the ownership check, so an old request cannot
        // bring it back.
        if (CatalogStore.IsDeletedOwnerCard(d, tx, id))
        {
            AssertPublisherControl(d, tx, id, issuer, true);
            throw new ApiFault(410, "intent_card_deleted", "This card was deleted; an old publication request cannot restore it.");
        }
        // A repeated (issuer, jti) with the same digest returns the stored response and writes
        // nothing: the early return rolls back, including the layout insert above. A different
        // digest raises 409.
        using (var q = Cmd(d, "SELECT digest,response FROM requests WHERE issuer=$i AND jti=$j", ("$i", issuer), ("$j", jti)))
        {
            q.Transaction = tx; using var r = q.ExecuteReader();
            if (r.Read()) { if (r.GetString(0) != digest) throw new ApiFault(409, "replay_mismatch", "同一请求标识对应了不同内容。"); return r.GetString(1); }
        }
        // These checks run after the replay lookup, so a stored response is returned even if the
        // restriction or ownership state has changed since.
        AssertSiteAllowed(d, tx, id, issuer);
        AssertPublisherControl(d, tx, id, issuer, true);
        var existing = Get(d, id, tx);
        if (existing?.Withdrawn == true) throw new ApiFault(410, "withdrawn", "公告已撤回，不接受自动恢复。");
        if (existing?.NativePublication == true) throw new ApiFault(409, "signed_record_required", "此公告已采用签名记录，请使用签名发布接口。");
        // A state request must precisely match the current status revision; a full card must match the current card version.
        if (state is not null)
        {
            // Example: a status request with expected 5 succeeds only when status_version is 5. A
            // full card request compares expected with the card version, and 0 means the card must
            // not exist yet.
            if (existing is null) throw new ApiFault(404, "not_found", "公告不存在。");
            if (existing.StatusVersion != expected) throw new ApiFault(409, "version_conflict", "状态版本冲突，请先读取最新版本。", existing.Version, existing.StatusVersion);
        }
        else if ((existing?.Version ?? 0) != expected)
            throw new ApiFault(409, "version_conflict", "公告版本冲突，请先读取最新版本。", existing?.Version ?? 0, existing?.StatusVersion ?? 0);
        // The cap applies only to new ids and counts all service rows.
        if (existing == null)
            using (var count = Cmd(d, "SELECT COUNT(*) FROM services")) { count.Transaction = tx; if ((long)count.ExecuteScalar()! >= maxServices) throw new ApiFault(429, "capacity_limit", "公告数量达到配置上限。"); }
        var now = clock ?? DateTimeOffset.UtcNow;
        // A status-only request reuses the existing card object and mutates it. With no card and
        // no existing row the result is 404.
        var next = card ?? existing?.Card ?? throw new ApiFault(404, "not_found", "公告不存在。");
        if (state != null) { next.Availability = state.Availability; next.StatusTtlSeconds = state.TtlSeconds; next.Capacity = state.Capacity; next.QueueMinutesMin = state.QueueMinutesMin; next.QueueMinutesMax = state.QueueMinutesMax; }
        // Withdrawal also sets availability to paused in the stored body.
        if (withdraw) next.Availability = "paused";
        // Example: an existing card at v3/sv5 becomes v4/sv6 for a full update and v3/sv6 for a
        // status update. A new card becomes v1/sv1. status_version goes up on every write.
        int ver = state == null ? (existing?.Version ?? 0) + 1 : existing!.Version; int sv = (existing?.StatusVersion ?? 0) + 1;
        // provider is set only on insert. updated keeps its old value for status writes, while
        // status_at is set to now on every write.
        using var upsert = Cmd(d, "INSERT INTO services(id,provider,body,version,status_version,updated,status_at,withdrawn) VALUES($id,$p,$b,$v,$sv,$u,$s,$w) ON CONFLICT(id) DO UPDATE SET body=$b,version=$v,status_version=$sv,updated=$u,status_at=$s,withdrawn=$w",
            ("$id", id), ("$p", issuer), ("$b", Json.String(next)), ("$v", ver), ("$sv", sv), ("$u", (state == null ? now : existing!.UpdatedAt).ToString("O")), ("$s", now.ToString("O")), ("$w", withdraw ? 1 : 0));
        upsert.Transaction = tx; upsert.ExecuteNonQuery();
        var evt = withdraw ? "withdrawn" : state != null ? "availability_updated" : "updated";
        // When a profile is given, both contracts replace the old ones, and a null contract is
        // stored as NULL.
        if (profile != null) { using var io=Cmd(d,"INSERT INTO service_io(id,input_contract,output_contract) VALUES($id,$input,$output) ON CONFLICT(id) DO UPDATE SET input_contract=$input,output_contract=$output",("$id",id),("$input",profile.InputContract==null?null:Json.String(profile.InputContract)),("$output",profile.OutputContract==null?null:Json.String(profile.OutputContract)));io.Transaction=tx;io.ExecuteNonQuery(); }
        if (profile != null) SavePublicVerification(d, tx, id, profile);
        // Inventory from a status request takes precedence over the separate argument.
        var incomingInventory = state?.Inventory ?? inventory; Rules.Inventory(incomingInventory);
        if (profile != null || incomingInventory != null)
        {
            // COALESCE keeps existing columns when a new value is NULL, so a profile-only write
            // keeps the stored inventory. The inventory expiry is now plus the card's status TTL;
            // for example 300 seconds later.
            using var details = Cmd(d, "INSERT INTO service_details(id,profile,inventory,inventory_at,inventory_expires_at) VALUES($id,$profile,$stock,$at,$expiry) ON CONFLICT(id) DO UPDATE SET profile=COALESCE($profile,profile),inventory=COALESCE($stock,inventory),inventory_at=COALESCE($at,inventory_at),inventory_expires_at=COALESCE($expiry,inventory_expires_at)",
                ("$id", id), ("$profile", profile == null ? null : LegacyProfile(profile)), ("$stock", incomingInventory == null ? null : Json.String(incomingInventory)), ("$at", incomingInventory == null ? null : now.ToString("O")), ("$expiry", incomingInventory == null ? null : now.AddSeconds(next.StatusTtlSeconds).ToString("O")));
            details.Transaction = tx; details.ExecuteNonQuery();
        }
        using var change = Cmd(d, "INSERT INTO changes(service,version,status_version,event,at) VALUES($id,$v,$sv,$e,$t)", ("$id", id), ("$v", ver), ("$sv", sv), ("$e", evt), ("$t", now.ToString("O")));
        change.Transaction = tx; change.ExecuteNonQuery();
        var response = Json.String(new { service_id = id, version = ver, status_version = sv, withdrawn = withdraw, updated_at = now });
        // The stored response text is what a replay of the same request returns.
        using (var replay = Cmd(d, "INSERT INTO requests VALUES($i,$j,$d,$r,$e)", ("$i", issuer), ("$j", jti), ("$d", digest), ("$r", response), ("$e", expires))) { replay.Transaction = tx; replay.ExecuteNonQuery(); }
        // Replay rows whose expires value is more than 300 seconds in the past, in Unix seconds,
        // are deleted. Seed writes store expires 0, so the next write removes them.
        using (var old = Cmd(d, "DELETE FROM requests WHERE expires<$now", ("$now", now.ToUnixTimeSeconds() - 300))) { old.Transaction = tx; old.ExecuteNonQuery(); }
        CatalogStore.TrackPublicationRevision(d, tx, id);
        // The second call covers cards that became public through this write and had no layout
        // yet.
        PreservePublicLayout(d,tx,id);
        tx.Commit();
        return response;
    }
    /// <summary>
    /// Returns up to 100 changes after the cursor, keeping only those of currently visible,
    /// unrestricted cards. The cursor moves past hidden rows too, so callers do not read them
    /// again.
    /// </summary>
    public object Changes(long after)
    {
        using var d = Open(); using var tx=d.BeginTransaction(true);
        // Checks whether a table exists, inside the same read transaction.
        bool Table(string name){using var q=Cmd(d,"SELECT 1 FROM sqlite_master WHERE type='table' AND name=$n",("$n",name));q.Transaction=tx;return q.ExecuteScalar()!=null;}
        // With both tables present, an owner-tracked card's change is shown only if that version
        // was recorded as a public published capability. With only the owners table, owner-tracked
        // cards are left out entirely. With neither table there is no extra filter.
        string visibilityPredicate=Table("intent_card_owners")&&Table("capability_revision_visibility")?" AND (NOT EXISTS(SELECT 1 FROM intent_card_owners o WHERE o.service_id=c.service) OR EXISTS(SELECT 1 FROM capability_revision_visibility v WHERE v.service_id=c.service AND v.version=c.version AND v.visibility='public' AND v.status='published' AND v.card_type='capability'))"
            :Table("intent_card_owners")?" AND NOT EXISTS(SELECT 1 FROM intent_card_owners o WHERE o.service_id=c.service)":"";
        // Column 6 is the visibility test. The LEFT JOIN makes it NULL when the service row is
        // gone, and such changes are skipped.
        using var q = Cmd(d, "SELECT c.seq,c.service,c.version,c.status_version,c.event,c.at,s.visibility='public' AND s.status='published' AND s.card_type='capability'" + visibilityPredicate + " FROM changes c LEFT JOIN services s ON s.id=c.service WHERE c.seq>$a ORDER BY c.seq LIMIT 100", ("$a", after)); q.Transaction = tx; using var r = q.ExecuteReader();
        List<object> list = new(); long last = after;
        while (r.Read())
        {
            last = r.GetInt64(0);
            // The provider for the restriction check comes from the current row. A missing row
            // yields an empty issuer.
            if(!r.IsDBNull(6)&&r.GetBoolean(6)&&!IsRestricted(d,tx,r.GetString(1),Get(d,r.GetString(1),tx)?.Card.ProviderId??""))list.Add(new { seq = last, id = r.GetString(1), version = r.GetInt32(2), status_version = r.GetInt32(3), @event = r.GetString(4), at = r.GetString(5) });
        }
        // When no rows follow the cursor, cursor equals after.
        return new { changes = list, cursor = last };
    }
    /// <summary>
    /// Writes each seed card whose id is absent as a new card (expected 0, jti "seed-" plus id).
    /// Existing ids are left untouched. Each Write opens its own connection and transaction.
    /// </summary>
    public void Seed(string baseUrl) { foreach (var c in Seeds.Create(baseUrl)) { bool missing; using (var d = Open()) missing = Get(d, c.ServiceId) == null; if (missing) Write(c.ServiceId, c.ProviderId, "seed-" + c.ServiceId, "seed", 0, 0, c, null, false); } }
    /// <summary>
    /// The contracts and verification policy are stored in their own tables, so they are removed
    /// from the legacy profile JSON.
    /// </summary>
    private static string LegacyProfile(ServiceProfile profile) { var node = JsonNode.Parse(Json.String(profile))!.AsObject();node.Remove("input_contract");node.Remove("output_contract");node.Remove("verification_policy");return node.ToJsonString(Json.Options); }
    /// <summary>
    /// A null policy is stored as NULL, replacing any earlier policy.
    /// </summary>
    private static void SavePublicVerification(SqliteConnection database,SqliteTransaction transaction,string id,ServiceProfile profile)
    {
        using var q=Cmd(database,"INSERT INTO service_verification(id,policy_json) VALUES($id,$policy) ON CONFLICT(id) DO UPDATE SET policy_json=$policy",("$id",id),("$policy",profile.VerificationPolicy==null?null:Json.String(profile.VerificationPolicy)));q.Transaction=transaction;q.ExecuteNonQuery();
    }
    /// <summary>
    /// Rebuilds public profiles for seeded cards, one transaction per card. Native cards and cards
    /// with no profile are skipped, and identical profiles are left alone. Changed cards get new
    /// detail rows, a version bump and a change row. A version conflict stops the run, and cards
    /// committed before it stay committed.
    /// </summary>
    public object RefreshPublicProfiles(string origin)
    {
        List<string> changed=new(), skipped=new();
        foreach (var record in All().Where(r => Seeds.Create(origin).Any(c => c.ServiceId == r.Card.ServiceId)))
        {
            var profile = PublicProfiles.For(record, origin);
            if (profile is null) { skipped.Add(record.Card.ServiceId); continue; }
            using var d = Open(); using var tx=d.BeginTransaction(false);
            var existing=Get(d,record.Card.ServiceId,tx)!;
            if(existing.NativePublication){tx.Commit();skipped.Add(record.Card.ServiceId);continue;}
            // The record comes from the All() snapshot read earlier, so a different version means
            // the card changed in between.
            if (existing.Version != record.Version) throw new ApiFault(409, "version_conflict", "公告同时被更新，停止公共资料补齐。");
            // Profiles are compared by their serialized JSON. An identical profile commits nothing
            // and is not listed as changed.
            if (existing.Profile != null && Json.String(existing.Profile) == Json.String(profile)) { tx.Commit(); continue; }
            using (var q=Cmd(d,"INSERT INTO service_details(id,profile) VALUES($id,$profile) ON CONFLICT(id) DO UPDATE SET profile=$profile",("$id",record.Card.ServiceId),("$profile",LegacyProfile(profile))))
            {
                q.Transaction = tx; q.ExecuteNonQuery();
            }
            using (var q=Cmd(d,"INSERT INTO service_io(id,input_contract,output_contract) VALUES($id,$input,$output) ON CONFLICT(id) DO UPDATE SET input_contract=$input,output_contract=$output",("$id",record.Card.ServiceId),("$input",profile.InputContract==null?null:Json.String(profile.InputContract)),("$output",profile.OutputContract==null?null:Json.String(profile.OutputContract))))
            {
                q.Transaction = tx; q.ExecuteNonQuery();
            }
            SavePublicVerification(d, tx, record.Card.ServiceId, profile);
            var at = DateTimeOffset.UtcNow.ToString("O"); var next = checked(existing.Version + 1);
            // The WHERE clause on the old version turns a concurrent edit into 0 rows and an
            // exception, which rolls back this card.
            using (var q=Cmd(d,"UPDATE services SET version=$next,updated=$at WHERE id=$id AND version=$old",("$next",next),("$at",at),("$id",record.Card.ServiceId),("$old",existing.Version)))
            {
                q.Transaction=tx; if (q.ExecuteNonQuery()!=1) throw new InvalidOperationException("Concurrent card update");
            }
            // The change row keeps the existing status_version, because only the profile changed.
            using (var q=Cmd(d,"INSERT INTO changes(service,version,status_version,event,at) VALUES($id,$v,$sv,'public_profile_updated',$at)",("$id",record.Card.ServiceId),("$v",next),("$sv",existing.StatusVersion),("$at",at)))
            {
                q.Transaction = tx; q.ExecuteNonQuery();
            }
            CatalogStore.TrackPublicationRevision(d, tx, record.Card.ServiceId);
            tx.Commit(); changed.Add(record.Card.ServiceId);
        }
        // dry_run is reported as false.
        return new { changed, skipped, dry_run=false };
    }
}
