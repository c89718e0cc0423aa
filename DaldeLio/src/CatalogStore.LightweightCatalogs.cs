/*
 * Stores one lightweight catalog per owned capability card in SQLite. It covers a guarded schema
 * migration, versioned owner saves with idempotent replay, owner reads of the draft, and paged
 * public reads of the published snapshot. A save validates input and evaluates publication policy
 * before opening a transaction. Inside it, the save checks ownership, replays or rejects repeated
 * request keys, enforces optimistic version checks, upserts the draft and public columns, and
 * records the receipt. Public pages carry cursors bound to the catalog version, card revision,
 * hash and a query hash. The file also sets up programmatic-source tables and writes
 * content-addressed artifact files.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Microsoft.Net.Http.Headers;

namespace DaldeLio;

public sealed partial class CatalogStore
{
    /// <summary>
    /// Checks first on a short-lived connection and refuses unknown or partial states, then takes
    /// the backup. It rechecks inside a write transaction, because another initializer may have
    /// finished between the check and the backup.
    /// </summary>
    public object InitializeLightweightCatalog(string absoluteNewBackup)
    {
        using (var connection = store.Open())
        {
            if (LightweightCatalogReady(connection, null))
            {
                ValidateLightweightCatalogSchema(connection, null);
                return new { migrated = false }; // Idempotent and byte-for-byte no-op.
            }
            // A schema marker or catalog table without a ready catalog is an unrecognized state,
            // so the method stops with 409 instead of creating or replacing anything.
            if (Scalar(connection,null,"SELECT v FROM meta WHERE k=$key",("$key",LightweightCatalogSchema))!=null||IndependentTableExists(connection,null,LightweightCatalogTable))
                throw Fault("catalog_schema_incompatible",
                    "Unknown catalog structures were preserved.",409);
            if(!IndependentTableExists(connection,null,"intent_card_owners"))
                throw Fault("catalog_owner_storage_required",
                    "Initialize the existing owner-card domain first.",409);
        }
        // Relative backup paths are rejected with 400 before any backup or write happens.
        if (!Path.IsPathFullyQualified(absoluteNewBackup))
            throw Fault("catalog_backup_required",
                "A new absolute backup is required.",400);
        // The backup runs before the write transaction opens, so it captures the store as it was
        // before migration.
        store.Backup(absoluteNewBackup);
        using var writer = store.Open();
        using var transaction = writer.BeginTransaction();
        if (LightweightCatalogReady(writer, transaction))
        {
            // Another initializer won after the pre-backup check.
            ValidateLightweightCatalogSchema(writer, transaction);
            transaction.Commit();
            return new { migrated = false };
        }
        // The table exists inside the transaction but is not ready, so a concurrent or partial
        // migration left it; nothing is overwritten.
        if (IndependentTableExists(writer, transaction, LightweightCatalogTable))
            throw Fault("catalog_schema_incompatible",
                "Catalog structures changed; no overwrite was made.",409);
        // The draft columns hold the latest save. The nullable public_* columns hold the last
        // published snapshot, which can lag behind the draft or be cleared.
        Run(writer,transaction,"""
            CREATE TABLE intent_lightweight_catalogs(
             service_id TEXT PRIMARY KEY REFERENCES services(id), version INTEGER NOT NULL,
             card_revision INTEGER NOT NULL, document_json TEXT NOT NULL CHECK(json_valid(document_json)),
             document_hash TEXT NOT NULL, public_document_json TEXT CHECK(public_document_json IS NULL OR json_valid(public_document_json)),
             public_hash TEXT, public_version INTEGER, public_card_revision INTEGER,
             decision TEXT NOT NULL, reason_code TEXT NOT NULL, updated_at TEXT NOT NULL);
            """);
        // The marker is written in the same transaction as the table, so the table and its schema
        // marker commit or roll back together.
        Run(writer,transaction,"INSERT INTO meta(k,v) VALUES($key,'1')",
            ("$key",LightweightCatalogSchema));
        ValidateLightweightCatalogSchema(writer, transaction);
        // Runs before commit, so a broken reference aborts the migration and the transaction is
        // not committed.
        RequireMigrationForeignKeys(writer,transaction);
        transaction.Commit();
        return new { migrated = true, schemaVersion = LightweightCatalogSchema };
    }

    /// <summary>
    /// The catalog ID is deterministic: the same card ID always yields the same "catalog-" prefix
    /// plus the first 24 characters of its hash.
    /// </summary>
    static string LightweightCatalogId(string cardId) =>
        "catalog-" + Hash(cardId)[..24];

    /// <summary>
    /// Only a "/services/" path whose remainder matches IdRegex is returned unchanged, e.g.
    /// "/services/abc" when "abc" matches. Any other value, including null, goes through
    /// NormalizeUrl.
    /// </summary>
    public static string NormalizeCatalogSourceUrl(string? value)
    {
        // A catalog's validly authored `/services/...` parent reference is not
        // an independent public capability URL.
        return value is not null
            && value.StartsWith("/services/",StringComparison.Ordinal)
            && Rules.IdRegex().IsMatch(value["/services/".Length..])
                ? value
                : NormalizeUrl(value);
    }

    /// <summary>
    /// Writes resolve the account through RequireL1 and reads through OwnerAccount. The card's
    /// recorded principal must belong to that account, and the card must be a non-withdrawn
    /// capability. The card's version is returned and used as the card revision. Both failures give
    /// the same 404 text, so the response does not show which check failed.
    /// </summary>
    static int LightweightCatalogOwner(SqliteConnection db,SqliteTransaction? tx,
        IntentAccountStore accounts,string actor,string id,bool writing)
    {
        var owner=writing?accounts.RequireL1(db,tx,actor):accounts.OwnerAccount(db,tx,actor);
        var principal=Scalar(db,tx,"SELECT principal_id FROM intent_card_owners WHERE service_id=$id",
            ("$id",id)) as string;
        if(principal is null||!owner.Principals.Any(p=>p.PrincipalId==principal))
            throw Fault("not_found","This owned capability card is unavailable.",404);
        using var command=Store.Cmd(db,"SELECT version FROM services WHERE id=$id AND card_type='capability' AND withdrawn=0",("$id",id));
        command.Transaction=tx;
        return Convert.ToInt32(command.ExecuteScalar()??throw Fault("not_found","This owned capability card is unavailable.",404));
    }

    /// <summary>
    /// Returns the reason code of the first policy text evaluated as "disallow" or "hold". Null
    /// means every text passed.
    /// </summary>
    static string? LightweightCatalogPolicy(LightweightCatalogDocument document)
    {
        foreach (var text in document.PolicyTexts())
        {
            var policy = PublicationContentPolicy.Evaluate(text, null, "unavailable");
            if (policy.Decision is "disallow" or "hold") return policy.ReasonCode;
        }
        return null;
    }

    public LightweightCatalogReceipt SaveLightweightCatalog(
        IntentAccountStore accounts,string actor,LightweightCatalogSave input)
    {
        accounts.RequireStore(store);
        DirectoryPublications.ValidateKey(input.IdempotencyKey);
        // Card versions start at 1. An expected catalog version of 0 means the caller expects no
        // catalog yet.
        if(string.IsNullOrEmpty(input.CardId)||!Rules.IdRegex().IsMatch(input.CardId)
            ||input.ExpectedCardVersion<1||input.ExpectedCatalogVersion<0)
            throw Fault("catalog_version_required",
                "Select your current capability card and catalog versions.",400);
        var document=LightweightCatalogContract.Normalize(input.Document);
        // Relative references (starting with '/') in offer sources or ContinueUrl must equal this
        // card's own path. For card "x1", "/services/x1" passes, while "/services/x2" or "/other"
        // fail. Absolute URLs are not checked here.
        if(document.Offers.Select(o=>o.SourceUrl).Append(document.ContinueUrl)
            .Any(url=>url is not null&&url.StartsWith('/')
                &&url!="/services/"+input.CardId))
            throw Fault("catalog_source_reference_invalid",
                "A relative source reference must point to this exact owned parent card.",400);
        // Policy is evaluated only when publishing is requested, and outside the transaction.
        var policyReason=input.Publish?LightweightCatalogPolicy(document):null;
        using var db=store.Open();using var tx=db.BeginTransaction();
        // The save, the idempotency record and the catalog row all commit together in this one
        // transaction.
        var result=SaveLightweightCatalogInTransaction(db,tx,accounts,actor,input,document,policyReason);
        tx.Commit();return result;
    }

    /// <summary>
    /// Callers supply the open transaction. fromSource lets a caller skip revoking the catalog
    /// source.
    /// </summary>
    LightweightCatalogReceipt SaveLightweightCatalogInTransaction(
        SqliteConnection db,SqliteTransaction tx,IntentAccountStore accounts,string actor,
        LightweightCatalogSave input,LightweightCatalogDocument document,
        string? policyReason,bool fromSource=false)
    {
        var cardRevision=LightweightCatalogOwner(db,tx,accounts,actor,input.CardId,true);
        if(!LightweightCatalogReady(db,tx))
            throw Fault("catalog_storage_unavailable","Catalog storage is not initialized.",503);
        // The digest covers the whole input, including the Publish flag and expected versions, so
        // reusing a key with any changed field conflicts.
        var digest=Hash(Encode(input));
        using(var command=Store.Cmd(db,"SELECT digest,response FROM catalog_requests WHERE actor=$a AND operation=$o AND request_key=$k",
            ("$a",actor),("$o","lightweight-catalog-save-v1"),("$k",input.IdempotencyKey)))
        {command.Transaction=tx;using var reader=command.ExecuteReader();
            // A replay returns the stored receipt before the version checks. A retried save that
            // already succeeded therefore does not fail against the version its own first attempt
            // created.
            if(reader.Read()){if(reader.GetString(0)!=digest)throw Fault("catalog_request_conflict","The request key already identifies different content.",409);return Decode<LightweightCatalogReceipt>(reader.GetString(1));}}
        if(cardRevision!=input.ExpectedCardVersion)
            throw Fault("catalog_card_changed","Read your current card before attaching this catalog.",409);
        // A missing row reads as version 0, which matches an expected catalog version of 0 on the
        // first save.
        var current=Convert.ToInt32(Scalar(
            db,tx,"SELECT version FROM intent_lightweight_catalogs WHERE service_id=$id",
            ("$id",input.CardId))??0);
        if(current!=input.ExpectedCatalogVersion)
            throw Fault("catalog_version_conflict",
                "Read the current catalog and merge your changes; nothing was overwritten.",409);
        // checked makes an overflowing version throw instead of wrapping to a negative number.
        var body=Encode(document);var hash=Hash(body);var version=checked(current+1);
        var reason=policyReason;
        // The save is published only when publishing was requested and no policy reason blocked
        // it.
        var published=input.Publish&&reason is null;
        if(!fromSource)RevokeCatalogSource(db,tx,input.CardId,false);
        // Public columns on update: a successful publish replaces the snapshot, a private save
        // ($requested=0) clears it, and a held publish keeps the previous snapshot. On first
        // insert, unpublished saves write nulls.
        Run(db,tx,"""
            INSERT INTO intent_lightweight_catalogs(service_id,version,card_revision,document_json,document_hash,
             public_document_json,public_hash,public_version,public_card_revision,decision,reason_code,updated_at)
            VALUES($id,$v,$cv,$body,$hash,$public,$ph,$pv,$pc,$decision,$reason,$at)
            ON CONFLICT(service_id) DO UPDATE SET version=$v,card_revision=$cv,document_json=$body,document_hash=$hash,
             public_document_json=CASE WHEN $publish=1 THEN $public WHEN $requested=0 THEN NULL ELSE public_document_json END,
             public_hash=CASE WHEN $publish=1 THEN $ph WHEN $requested=0 THEN NULL ELSE public_hash END,
             public_version=CASE WHEN $publish=1 THEN $pv WHEN $requested=0 THEN NULL ELSE public_version END,
             public_card_revision=CASE WHEN $publish=1 THEN $pc WHEN $requested=0 THEN NULL ELSE public_card_revision END,
             decision=$decision,reason_code=$reason,updated_at=$at
            """,("$id",input.CardId),("$v",version),("$cv",cardRevision),("$body",body),("$hash",hash),
            ("$public",published?body:null),("$ph",published?hash:null),("$pv",published?version:null),
            ("$pc",published?cardRevision:null),("$decision",published?"allow_with_notice":(input.Publish?"hold":"private")),
            ("$reason",reason??(published?"bounded_text_provisional":"owner_private")),("$at",DateTimeOffset.UtcNow.ToString("O")),
            ("$publish",published?1:0),("$requested",input.Publish?1:0));
        // Read back because a held publish keeps an older public_version, which the local
        // variables do not know.
        var publicVersion=Scalar(db,tx,"SELECT public_version FROM intent_lightweight_catalogs WHERE service_id=$id",("$id",input.CardId));
        // Example: Publish true with a held policy gives "needs_correction" plus that reason code.
        // Publish false gives "private" with "owner_private".
        var result=new LightweightCatalogReceipt(LightweightCatalogId(input.CardId),input.CardId,version,
            cardRevision,hash,
            publicVersion is null?null:Convert.ToInt32(publicVersion),
            published?"public_candidate":(input.Publish?"needs_correction":"private"),
            reason??(published?"bounded_text_provisional_not_fully_reviewed":"owner_private"));
        // The receipt is stored under the request key in the same transaction, so later replays
        // return an identical response.
        Run(db,tx,"INSERT INTO catalog_requests(actor,operation,request_key,digest,response) VALUES($a,$o,$k,$d,$r)",
            ("$a",actor),("$o","lightweight-catalog-save-v1"),("$k",input.IdempotencyKey),
            ("$d",digest),("$r",Encode(result)));
        return result;
    }

    /// <summary>
    /// Returns the owner's draft, not the public snapshot, after the read-path ownership check.
    /// </summary>
    public LightweightCatalogOwned ReadOwnedLightweightCatalog(
        IntentAccountStore accounts,string actor,string cardId)
    {
        accounts.RequireStore(store);using var db=store.Open();using var tx=db.BeginTransaction(true);
        _=LightweightCatalogOwner(db,tx,accounts,actor,cardId,false);
        if(!LightweightCatalogReady(db,tx))throw Fault("not_found","This catalog is unavailable.",404);
        using var command=Store.Cmd(db,"SELECT version,card_revision,document_json,document_hash,public_version,decision,reason_code FROM intent_lightweight_catalogs WHERE service_id=$id",
            ("$id",cardId));
        command.Transaction=tx;using var r=command.ExecuteReader();
        if(!r.Read())throw Fault("not_found","This catalog is unavailable.",404);
        // The receipt is built from the stored draft columns, including the decision and reason
        // code written at save time.
        return new LightweightCatalogOwned(new LightweightCatalogReceipt(LightweightCatalogId(cardId),
            cardId,r.GetInt32(0),r.GetInt32(1),r.GetString(3),r.IsDBNull(4)?null:r.GetInt32(4),
            r.GetString(5),r.GetString(6)),Decode<LightweightCatalogDocument>(r.GetString(2)));
    }

    public LightweightCatalogPage ReadPublicLightweightCatalog(
        string cardId,string? color=null,string? size=null,string? material=null,
        string? after=null,int limit=25,string? dateFrom=null,string? dateTo=null)
    {
        // Only well-formed card IDs and page sizes from 1 to 100 are accepted. The current time is
        // fixed once for the whole read.
        if(!Rules.IdRegex().IsMatch(cardId)||limit<1||limit>100)
            throw Fault("catalog_query_invalid","Use a card ID and page size 1–100.",400);
        using var db=store.Open();using var tx=db.BeginTransaction(true);
        return ReadPublicLightweightCatalogAt(db,tx,cardId,color,size,material,after,limit,
            dateFrom,dateTo,DateTimeOffset.UtcNow,out _);
    }

    /// <summary>
    /// Takes the time as a parameter and returns the decoded public document, so callers can
    /// evaluate the page at a fixed instant and reuse the declaration.
    /// </summary>
    LightweightCatalogPage ReadPublicLightweightCatalogAt(
        SqliteConnection db,SqliteTransaction tx,string cardId,string? color,
        string? size,string? material,string? after,int limit,string? dateFrom,
        string? dateTo,DateTimeOffset now,out LightweightCatalogDocument declaration)
    {
        if(!LightweightCatalogReady(db,tx)||!IndependentParentAvailable(db,tx,cardId))
            throw Fault("not_found","This public catalog is unavailable.",404);
        // The card revision comes from a resolved publication revision when there is one, and
        // otherwise from the live services.version.
        var revision=ResolvePublicationRevision(db,tx,cardId);
        var cardRevision=revision?.Revision??Convert.ToInt32(
            Scalar(db,tx,"SELECT version FROM services WHERE id=$id",("$id",cardId)));
        using var command=Store.Cmd(db,"SELECT public_document_json,public_hash,public_version,public_card_revision FROM intent_lightweight_catalogs WHERE service_id=$id",
            ("$id",cardId));
        command.Transaction=tx;using var r=command.ExecuteReader();
        // A null public document means the catalog was never published or its snapshot was cleared
        // by a private save.
        if(!r.Read()||r.IsDBNull(0))throw Fault("not_found","This public catalog is unavailable.",404);
        var document=Decode<LightweightCatalogDocument>(r.GetString(0));var hash=r.GetString(1);
        declaration=document;
        var state=ReadSourcePublicState(db,tx,cardId,r.GetInt32(2),now);
        // When the source state is Unknown, the document is treated as having ValidUntil at the
        // Unix epoch, so it counts as expired at any current time.
        var evidence=EvidenceViews(db,tx,cardId,
            state.Unknown?document with{ValidUntil=DateTimeOffset.UnixEpoch}:document,
            r.GetInt32(2),hash,now,false);
        var evidenceToken=EvidenceToken(evidence);
        // With evidence present, the token hashes both the state token and the evidence token, so
        // a change in either invalidates cursors.
        var token=evidenceToken is null?state.Token
            :Hash(Encode(new[]{state.Token,evidenceToken}));
        dateFrom=SourceDate(dateFrom,"date_from");dateTo=SourceDate(dateTo,"date_to");
        // Both dates must be given or both omitted, and date_from must not sort after date_to by
        // ordinal comparison.
        CatalogSourceMappingContract.Check((dateFrom is null)==(dateTo is null)
            &&(dateFrom is null||string.CompareOrdinal(dateFrom,dateTo)<=0),
            "date_from/date_to","a complete date condition or both omitted");
        var querySubject=state.Unknown
            ?document with{ValidUntil=DateTimeOffset.UnixEpoch}:document;
        var querySubjectHash=state.Unknown ? Hash(Encode(querySubject)) : hash;
        // Filters are NFKC-normalized and lowercased before hashing, so "Red" and "red" share a
        // query hash. Adding the subject hash and token ties cursors to one snapshot.
        var queryHash=Hash(Encode(new[]{(color??"").Normalize(NormalizationForm.FormKC).ToLowerInvariant(),
            (size??"").Normalize(NormalizationForm.FormKC).ToLowerInvariant(),
            (material??"").Normalize(NormalizationForm.FormKC).ToLowerInvariant(),
            dateFrom,dateTo,
            querySubjectHash,token}));
        var offset=0;
        if(after!=null){
            // Cursors longer than 1024 characters are rejected before any decoding is attempted.
            if(after.Length>1024)throw Fault("catalog_cursor_invalid","Use the returned catalog cursor.",400);
            try{var cursor=Decode<LightweightCatalogCursor>(Encoding.UTF8.GetString(Convert.FromBase64String(after)));
                // Any mismatch in version, card revision, hash or query means the snapshot or
                // filters changed since the cursor was issued, so the read must restart.
                if(cursor.Version!=r.GetInt32(2)||cursor.CardRevision!=cardRevision||cursor.Hash!=hash||cursor.Query!=queryHash)
                    throw Fault("catalog_snapshot_changed","The catalog or query changed. Restart this read; no old and new pages were mixed.",409);
                // A negative offset is turned into a FormatException, so it is reported as an
                // invalid cursor.
                if(cursor.Offset<0)throw new FormatException();
                offset=cursor.Offset;
            }catch(Exception ex) when(ex is FormatException or JsonException or ArgumentException)
            {throw Fault("catalog_cursor_invalid","Use the returned catalog cursor.",400);}
        }
        var queryDocument=state.Unknown?document with{ValidUntil=DateTimeOffset.UnixEpoch}:document;
        var all=LightweightCatalogQuery.SelectAt(queryDocument,now,color,size,material);
        var rows=all.Skip(offset).Take(limit).Select(row=>EvidenceProjectRow(SourceProjectRow(cardId,row,state,dateFrom,dateTo),evidence)).ToArray();
        // Example: with 60 matches and a limit of 25, offset 25 returns 25 rows and a cursor at
        // 50. Offset 50 returns 10 rows, and since 60 is not below 60, no cursor is returned.
        var next=offset+rows.Length<all.Length?Convert.ToBase64String(Encoding.UTF8.GetBytes(Encode(
            new LightweightCatalogCursor(r.GetInt32(2),cardRevision,hash,queryHash,offset+rows.Length))))
            :null;
        return new LightweightCatalogPage("pelnoro.catalog.page.v1",LightweightCatalogId(cardId),cardId,
            "card:"+cardId,cardRevision,r.GetInt32(3),r.GetInt32(2),document.SourceVersion,
            document.SourceUpdatedAt,document.ValidUntil,
            state.Source is null?(document.ValidUntil is {} until&&until<=now?"source_expired":"within_declared_validity"):state.Validity,
            document.CoverageState,document.CoveredFields,
            document.ContinueUrl,document.Items.Length,document.Items.Sum(i=>i.Variants.Length),
            document.Offers.Length,all.Length,limit,next,rows,
            "seller_declarations_not_platform_verification;bounded_text_provisional",false,
            state.Version,evidenceToken);
    }

    /// <summary>
    /// The unique source_url constraint is relaxed by rebuilding the table, and only when the
    /// stored definition still contains it. The programmatic tables are then created if absent.
    /// </summary>
    internal void InitializeProgrammatic()
    {
        InitializeLibraryMaterials();
        using var connection = store.Open();
        var capabilityDefinition = Scalar(connection, null, "SELECT sql FROM sqlite_master WHERE name='public_capabilities'") as string;
        if (capabilityDefinition?.Contains("source_url TEXT NOT NULL UNIQUE", StringComparison.Ordinal) == true)
        {
            using (var off = connection.CreateCommand())
            {
                off.CommandText = "PRAGMA foreign_keys=OFF";
                off.ExecuteNonQuery();
            }
            try
            {
                using var tx = connection.BeginTransaction();
                var localDefinition = Scalar(connection, tx, "SELECT sql FROM sqlite_master WHERE name='public_capabilities'") as string;
                // The definition is reread inside the transaction and must contain the constraint
                // exactly once. Any other shape is left untouched.
                if (localDefinition is null || localDefinition.Split("source_url TEXT NOT NULL UNIQUE").Length != 2)
                    throw new InvalidOperationException("Unknown public capability source constraint; existing schema preserved.");
                var relaxed = localDefinition.Replace("source_url TEXT NOT NULL UNIQUE", "source_url TEXT NOT NULL", StringComparison.Ordinal);
                RebuildIntentCompatibleTable(connection, tx, "public_capabilities", "public_capabilities_programmatic", relaxed!);
                // Replaces the lookup that the dropped unique constraint's index used to provide.
                Run(connection, tx, "CREATE INDEX IF NOT EXISTS public_capability_source_lookup ON public_capabilities(source_url)");
                using (var check = Store.Cmd(connection, "PRAGMA foreign_key_check"))
                {
                    check.Transaction = tx;
                    using var reader = check.ExecuteReader();
                    // Any row from foreign_key_check is a violation, so a false result is passed
                    // when the rebuild broke a reference.
                    MaterialNeed(!reader.Read(), "programmatic_migration_foreign_key_failure");
                }
                tx.Commit();
            }
            finally
            {
                // The finally block turns foreign keys back on even when the rebuild throws.
                using var on = connection.CreateCommand();
                on.CommandText = "PRAGMA foreign_keys=ON";
                on.ExecuteNonQuery();
            }
        }
        using var transaction = connection.BeginTransaction();
        // Every statement uses IF NOT EXISTS, so repeated initialization leaves existing tables
        // and their data in place.
        Run(connection, transaction, """
        CREATE TABLE IF NOT EXISTS programmatic_sources(source_id TEXT NOT NULL,source_version TEXT NOT NULL,record_key TEXT NOT NULL,resource_id TEXT REFERENCES services(id),material_id TEXT REFERENCES library_materials(material_id),artifact_path TEXT NOT NULL,body_json TEXT NOT NULL,latest INTEGER NOT NULL,created_at TEXT NOT NULL,PRIMARY KEY(source_id,source_version,record_key));
        CREATE TABLE IF NOT EXISTS programmatic_legacy_documents(url TEXT NOT NULL,resource_id TEXT NOT NULL REFERENCES services(id),baseline_version INTEGER NOT NULL,PRIMARY KEY(url,resource_id));
        CREATE TABLE IF NOT EXISTS programmatic_identity_keys(identity_key TEXT PRIMARY KEY,resource_id TEXT NOT NULL REFERENCES services(id),rule_id TEXT NOT NULL,evidence_ref TEXT NOT NULL);
        CREATE TABLE IF NOT EXISTS programmatic_identity_aliases(alias_id TEXT NOT NULL REFERENCES services(id),target_id TEXT NOT NULL REFERENCES services(id),rule_id TEXT NOT NULL,evidence_ref TEXT NOT NULL,previous_version INTEGER NOT NULL,created_at TEXT NOT NULL,revoked INTEGER NOT NULL DEFAULT 0,target_previous_version INTEGER NOT NULL DEFAULT -1,PRIMARY KEY(alias_id,created_at));
        CREATE TABLE IF NOT EXISTS programmatic_jobs(job_id TEXT PRIMARY KEY,kind TEXT NOT NULL,state TEXT NOT NULL,run_id TEXT,attempt_generation INTEGER NOT NULL DEFAULT 0,source_id TEXT NOT NULL,source_version TEXT NOT NULL,record_key TEXT NOT NULL,resource_id TEXT,artifact_path TEXT NOT NULL,next_eligible_at INTEGER NOT NULL DEFAULT 0,error TEXT,body_json TEXT NOT NULL DEFAULT '{}');
        """);
        // Pre-existing stores cannot rely on CREATE TABLE IF NOT EXISTS to add a
        // newly required lineage column.
        if (Convert.ToInt64(Scalar(connection, transaction, "SELECT count(*) FROM pragma_table_info('programmatic_identity_aliases') WHERE name='target_previous_version'")) == 0)
            Run(connection, transaction, "ALTER TABLE programmatic_identity_aliases ADD COLUMN target_previous_version INTEGER NOT NULL DEFAULT -1");
        // The created tables and the optional column addition commit together.
        transaction.Commit();
    }

    /// <summary>
    /// A live lease requires the root to resolve to the lease's storage root. Without one, the root
    /// must pass the isolated-path check.
    /// </summary>
    internal static string ArtifactFile(string root,PublicSourceRead read,ProgrammaticBatchLease? lease)
    {
        if (lease?.Live == true) {
            MaterialNeed(Path.GetFullPath(root)==Path.GetFullPath(lease.StorageRoot),"programmatic_bound_artifact_root");
            ServerLandingTrialEnvironment.SafeAncestors(root);
        } else ProgrammaticRunConfig.IsolatedPath(root);
        // Files are named by the hash of their text, so identical text always maps to the same
        // artifact path.
        var bytes=Encoding.UTF8.GetBytes(read.Text);var hash=Hash(read.Text);var directory=Path.Combine(root,"artifacts");Directory.CreateDirectory(directory);
        var path=Path.Combine(directory,hash+".txt");
        // An existing file must match the bytes exactly. Differing content under the same hash
        // name is reported as a conflict.
        if(File.Exists(path)){MaterialNeed(File.ReadAllBytes(path).SequenceEqual(bytes),"programmatic_artifact_conflict");return path;}
        // The bytes are written to a uniquely named temporary file and flushed to disk, then moved
        // into place. Readers never see a half-written artifact at the final path.
        var temporary = path + ".partial-" + Guid.NewGuid().ToString("N");
        using(var f=new FileStream(temporary,FileMode.CreateNew,FileAccess.Write,FileShare.None)){f.Write(bytes);f.Flush(true);}
        // With overwrite false, the move throws if another writer placed the file first.
        File.Move(temporary, path, false);
        return path;
    }
    internal static string ProgrammaticSourceKey(string source, string record) =>
        Json.String(source, record);
}
