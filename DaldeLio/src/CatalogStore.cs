/*
 * Creates, checks and fills a SQLite table of catalog attribute evidence, and declares schema keys
 * and SQL text for other catalog features. InitializeCatalogEvidence probes for readiness and
 * dependencies, takes a backup, and then, in one transaction, creates the table and index, sets
 * the meta flag and reader floor, validates the result and commits. A submission goes through
 * EvidenceSubmissionBody: it checks the input, loads the public lightweight catalog with
 * EvidencePublicDocument, binds the target with EvidenceBind and resolves the source with
 * EvidenceResolveSource. EvidenceAppend stores a body as a numbered revision and journals the
 * card. EvidenceRemember records the receipt against the request key.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;
namespace DaldeLio;
public sealed partial class CatalogStore
{
    /// <summary>
    /// Meta key whose value "1" marks evidence storage as initialized; initialization also writes
    /// this same string as the intent_reader_floor value.
    /// </summary>
    private const string CatalogEvidenceSchema="pelnoro.catalog-evidence.v1";
    private const string EvidenceTable="intent_catalog_evidence";
    internal const string CandidateEvidenceSchema="pelnoro.candidate-attribute-evidence.v1";
    private const string CandidateSchemaKey="candidate_snapshots_schema";
    private const string BackfillSchema="pelnoro.content-backfill.v1";
    private const string BackfillBaseline="baseline-v22-text-1";
    /// <summary>
    /// Row filter on alias s: public, published, capability or need, not withdrawn, with no
    /// disabled publisher and no service- or provider-scoped site restriction. The alias p names a
    /// different table in each subquery.
    /// </summary>
    private const string BackfillPublicScope="s.visibility='public' AND s.status='published' AND s.card_type IN('capability','need') AND s.withdrawn=0 AND NOT EXISTS(SELECT 1 FROM publishers p WHERE p.id=s.provider AND p.enabled=0) AND NOT EXISTS(SELECT 1 FROM site_restrictions p WHERE (p.scope='service' AND p.subject=s.id) OR (p.scope='provider' AND p.subject=s.provider))";
    private const string BackfillSelectionSchema="pelnoro.content-backfill.v2";
    private const string IssueColumns="issue_id,kind,object_kind,object_id,revision,content_hash,status,reason_code,version,decision_id";
    private const string ContentSchema="pelnoro.content-moderation.v1";
    private const string IntentCardDeletionSchema="intent_card_deletions_schema";
    /// <summary>
    /// Each service has at most one deletion row because service_id is the primary key, version
    /// must be exactly previous_version+1, and receipt_json must parse as JSON.
    /// </summary>
    private const string IntentCardDeletionTableSql="CREATE TABLE intent_card_deletions(\r\n service_id TEXT PRIMARY KEY REFERENCES services(id),\r\n deletion_id TEXT NOT NULL UNIQUE,\r\n owner_account_id TEXT NOT NULL REFERENCES accounts(account_id),\r\n owner_principal_id TEXT NOT NULL REFERENCES principals(principal_id),\r\n previous_version INTEGER NOT NULL CHECK(previous_version>0),\r\n version INTEGER NOT NULL CHECK(version=previous_version+1),\r\n request_key TEXT NOT NULL,\r\n request_hash TEXT NOT NULL,\r\n deleted_at TEXT NOT NULL,\r\n receipt_json TEXT NOT NULL CHECK(json_valid(receipt_json)),\r\n test_only INTEGER NOT NULL CHECK(test_only IN(0,1))\r\n)";
    /// <summary>
    /// A second deletion with the same owner and request_key fails on this unique index instead of
    /// adding a row.
    /// </summary>
    private const string IntentCardDeletionRequestIndexSql="CREATE UNIQUE INDEX intent_card_deletion_owner_key ON intent_card_deletions(owner_account_id,request_key)";
    private const string IntentCardDeletionColumns="service_id,deletion_id,owner_account_id,owner_principal_id,previous_version,version,request_key,request_hash,deleted_at,receipt_json,test_only";
    private const string IntentDataRequestsSchema="intent_data_requests_schema";
    private const string IntentDataRequestColumns="request_id,object_kind,object_id,action,status,version,target_version,description,outcome,created_at,updated_at,test_only";
    /// <summary>
    /// Only pending, needs_info and rejected statuses are allowed, description and outcome hold at
    /// most 1000 characters, and version starts at 1.
    /// </summary>
    private const string IntentDataRequestTableSql="CREATE TABLE intent_data_requests(\r\n request_id TEXT PRIMARY KEY,\r\n owner_account_id TEXT NOT NULL REFERENCES accounts(account_id),\r\n owner_principal_id TEXT REFERENCES principals(principal_id),\r\n object_kind TEXT NOT NULL CHECK(object_kind IN('card','research_task','account')),\r\n object_id TEXT NOT NULL,\r\n action TEXT NOT NULL CHECK(action IN('delete','correct')),\r\n status TEXT NOT NULL CHECK(status IN('pending','needs_info','rejected')),\r\n version INTEGER NOT NULL DEFAULT 1 CHECK(version>0),\r\n target_version INTEGER NOT NULL CHECK(target_version>0),\r\n description TEXT NOT NULL CHECK(length(description)<=1000),\r\n outcome TEXT NOT NULL CHECK(length(outcome)<=1000),\r\n idempotency_key TEXT NOT NULL,\r\n request_hash TEXT NOT NULL,\r\n created_at TEXT NOT NULL,\r\n updated_at TEXT NOT NULL,\r\n test_only INTEGER NOT NULL CHECK(test_only IN(0,1))\r\n)";
    private const string IntentDataRequestOwnerIndexSql="CREATE INDEX intent_data_request_owner_page ON intent_data_requests(owner_account_id,request_id)";
    /// <summary>
    /// Makes idempotency_key unique per owner, so a replayed key for the same owner cannot insert a
    /// second request.
    /// </summary>
    private const string IntentDataRequestKeyIndexSql="CREATE UNIQUE INDEX intent_data_request_owner_key ON intent_data_requests(owner_account_id,idempotency_key)";
    private string? matchTaskAfter;
    private const string LightweightCatalogSchema="pelnoro.lightweight-catalog.v1";
    private const string LightweightCatalogTable="intent_lightweight_catalogs";
    private const string ProposalExportOperation="proposal-reply-export-v1";
    /// <summary>
    /// An inquiry passes only when both rules_json and current_rules_json allow it:
    /// allowed_message_types must be absent, JSON null, or contain 'inquiry', and the payload must
    /// fit maximum_payload_bytes, which defaults to 16384. The payload is cast to BLOB, so length
    /// counts bytes, not characters.
    /// </summary>
    private const string ProposalInquiryRulePredicate="(json_type(mc.rules_json,'$.allowed_message_types') IS NULL OR json_type(mc.rules_json,'$.allowed_message_types')='null' OR EXISTS(SELECT 1 FROM json_each(mc.rules_json,'$.allowed_message_types') WHERE value='inquiry')) AND length(CAST(b.payload_json AS BLOB))<=COALESCE(json_extract(mc.rules_json,'$.maximum_payload_bytes'),16384) AND (json_type(mc.current_rules_json,'$.allowed_message_types') IS NULL OR json_type(mc.current_rules_json,'$.allowed_message_types')='null' OR EXISTS(SELECT 1 FROM json_each(mc.current_rules_json,'$.allowed_message_types') WHERE value='inquiry')) AND length(CAST(b.payload_json AS BLOB))<=COALESCE(json_extract(mc.current_rules_json,'$.maximum_payload_bytes'),16384)";
    private const string ProposalJournalPrefix="intent_proposal:";
    private string? proposalLastTask;
    private const string ProposalBroadcastColumns="b.broadcast_id,b.sender_principal_id,b.task_id,b.candidate_snapshot_id,b.payload_json,b.status,b.version,b.target_count,b.responded_count,b.declined_count,b.purged_target_count,b.created_at,b.expires_at,b.fanout_json";
    internal const string PublicationEligibilitySchema="pelnoro.publication-eligibility.v1";
    internal const string PublicationBaselinePolicy="pelnoro.content-policy.v2.2-baseline.1";
    private const string PublicationSchemaKey="publication_eligibility_schema";
    private const int PublicationMaximumRetries=3;
    private const string PublicationReviewColumns="review_id,service_id,revision,content_hash,policy_version,generation,version,decision,reason_code,technical_state,queued_at,deadline_at,retry_count,valid_until";
    private const string PublicationPolicyKey="publication_text_policy_schema";
    private const string PublicActor="public-contribution";
    private string? factualLastThread;
    private const string GapChecker="pelnoro.public-gap-review.v1";
    /// <summary>
    /// Same visibility test as BackfillPublicScope, but it admits only 'need' cards.
    /// </summary>
    private const string PublicNeedVisibility="s.visibility='public' AND s.status='published' AND s.card_type='need' AND s.withdrawn=0 AND NOT EXISTS(SELECT 1 FROM publishers b WHERE b.id=s.provider AND b.enabled=0) AND NOT EXISTS(SELECT 1 FROM site_restrictions b WHERE (b.scope='service' AND b.subject=s.id) OR (b.scope='provider' AND b.subject=s.provider))";
    internal const string CatalogSourceSchema="pelnoro.catalog-source.v1";
    private readonly Store store;
    private readonly int maxServices;
    private const string EditorProvider="directory-editor";
    private const string WatchFeedColumns="w.subscription_id,w.owner_principal_id,w.target_service_id,w.feed_scope,w.token_version,w.version,w.status,w.expires_at,w.cursor_json,w.revoked_at";
    /// <summary>
    /// Picks journal rows whose event begins with the 13-character "intent_match:", then joins the
    /// match event on the text from position 14; for example, "intent_match:m1" joins on "m1".
    /// Versions must line up, the owner must be $owner, and a NULL $target means every owned need.
    /// </summary>
    private const string WatchFeedJournal=" FROM changes c JOIN match_events m ON m.match_event_id=substr(c.event,14) JOIN intent_card_owners o ON o.service_id=m.need_service_id WHERE substr(c.event,1,13)='intent_match:' AND c.status_version=m.version AND c.service=m.need_service_id AND c.version=m.need_revision AND o.principal_id=$owner AND ($target IS NULL OR m.need_service_id=$target)";
    private const string ClaimedInquirySchema="pelnoro.claimed-resource-inquiry.v1";
    private const string ClaimedInquiryPrefix="claimed-inquiry-policy:";
    internal const string IntentRevisionVisibilityMigration="pelnoro.intent-revision-visibility.v1";
    private const string RevisionScopeInsertTrigger="intent_revision_scope_insert";
    /// <summary>
    /// Returns true only when the stored value is exactly the string "1"; a missing row gives null,
    /// which counts as not ready.
    /// </summary>
    internal static bool CatalogEvidenceReady(SqliteConnection db,SqliteTransaction? tx)=>Scalar(db,tx,"SELECT v FROM meta WHERE k=$k",("$k",CatalogEvidenceSchema)) is "1";
    internal static void ValidateCatalogEvidenceSchema(SqliteConnection db,SqliteTransaction? tx)
    {
        void Reject()=>throw Fault("catalog_evidence_schema_incompatible","Unknown evidence storage was preserved.",409);
        var columns=TableColumnsForIntentMigration(db,tx,"intent_catalog_evidence");
        // Column names must match EvidenceColumns in the same order, each column must be NOT NULL,
        // and none may be hidden.
        if(!columns.Select(c=>c.Name).SequenceEqual(EvidenceColumns)||columns.Any(c=>!c.NotNull||c.Hidden!=0))Reject();
        using(var c=Store.Cmd(db,"PRAGMA table_info(intent_catalog_evidence)"))
        {
            c.Transaction=tx;using var r=c.ExecuteReader();int i=0;
            while(r.Read())
            {
                var t=i==1?"INTEGER":"TEXT";var pk=i==0?1:i==1?2:0;
                if(r.GetString(2)!=t||r.GetInt32(5)!=pk)Reject();i++;
            }
        }
        using(var c=Store.Cmd(db,"PRAGMA foreign_key_list(intent_catalog_evidence)"))
        {
            c.Transaction=tx;using var r=c.ExecuteReader();var keys=new HashSet<string>(StringComparer.Ordinal);
            while(r.Read())keys.Add(r.GetString(2)+":"+r.GetString(3)+":"+r.GetString(4));
            // The set must contain exactly these two references; a missing or extra foreign key
            // rejects the table.
            if(!keys.SetEquals(["services:service_id:id","accounts:actor_account_id:account_id"]))Reject();
        }
    }
    public object InitializeCatalogEvidence(string absoluteNewBackup)
    {
        // A probe connection without a transaction fails fast, before any backup is written.
        using(var probe=store.Open())
        {
            // If storage is already initialized, the call only validates it and reports
            // initialized=false, so repeating it is harmless.
            if(CatalogEvidenceReady(probe,null)){ValidateCatalogEvidenceSchema(probe,null);return new{initialized=false};}
            // A meta value other than "1", or any object already named intent_catalog_evidence,
            // counts as unknown storage and is left untouched.
            if(Scalar(probe,null,"SELECT v FROM meta WHERE k=$k",("$k",CatalogEvidenceSchema))is not null||Scalar(probe,null,"SELECT type FROM sqlite_master WHERE name=$n",("$n",EvidenceTable))is not null)throw Fault("catalog_evidence_schema_incompatible","Unknown evidence storage was preserved.",409);
            // Requires an initialized lightweight catalog, an accounts table, and a reader floor
            // that IntentReaderCompatibility accepts.
            if(!LightweightCatalogReady(probe,null)||!IndependentTableExists(probe,null,"accounts")||!IntentReaderCompatibility.SupportsFloor(Scalar(probe,null,"SELECT v FROM meta WHERE k='intent_reader_floor'")as string))throw Fault("catalog_evidence_dependency_missing","Initialize the existing account and catalog domains.",409);
        }
        // The path is checked only after the probe, so dependency faults are reported first.
        if(!Path.IsPathFullyQualified(absoluteNewBackup))throw Fault("catalog_evidence_backup_required","A new absolute consistent backup is required.",400);
        store.Backup(absoluteNewBackup);
        // BeginTransaction(false) in Microsoft.Data.Sqlite starts an immediate transaction that
        // holds the write lock. The readiness and table checks are repeated here because another
        // writer may have acted between the probe and this point.
        using var db=store.Open();using var tx=db.BeginTransaction(false);
        if(CatalogEvidenceReady(db,tx)){ValidateCatalogEvidenceSchema(db,tx);tx.Commit();return new{initialized=false};}
        if(Scalar(db,tx,"SELECT type FROM sqlite_master WHERE name=$n",("$n",EvidenceTable))is not null)throw Fault("catalog_evidence_schema_incompatible","Evidence structures changed; no overwrite was made.",409);
        Run(db,tx,"""
CREATE TABLE intent_catalog_evidence(
 evidence_id TEXT NOT NULL,revision INTEGER NOT NULL CHECK(revision>0),
 service_id TEXT NOT NULL REFERENCES services(id),
 actor_account_id TEXT NOT NULL REFERENCES accounts(account_id),
 body_hash TEXT NOT NULL,body_json TEXT NOT NULL CHECK(json_valid(body_json)),created_at TEXT NOT NULL,
 PRIMARY KEY(evidence_id,revision));
CREATE INDEX intent_catalog_evidence_card ON intent_catalog_evidence(service_id,evidence_id,revision);
""");
        Run(db,tx,"INSERT INTO meta(k,v) VALUES($k,'1')",("$k",CatalogEvidenceSchema));
        // Sets the reader floor to the evidence schema id, replacing any earlier floor.
        Run(db,tx,"INSERT INTO meta(k,v) VALUES('intent_reader_floor',$f) ON CONFLICT(k) DO UPDATE SET v=excluded.v",("$f",CatalogEvidenceSchema));
        // The new table is validated and foreign keys are checked before commit; if anything
        // throws, the transaction is disposed uncommitted and rolls back.
        ValidateCatalogEvidenceSchema(db,tx);RequireMigrationForeignKeys(db,tx);tx.Commit();return new{initialized=true,readerFloor=CatalogEvidenceSchema};
    }
    /// <summary>
    /// The DoesNotReturnIf(false) attribute tells the compiler that ok is true after a normal
    /// return, which lets later code skip null checks on values this call has tested.
    /// </summary>
    static void EvidenceCheck([DoesNotReturnIf(false)]bool ok,string field,string expected)
    {if(!ok)throw Fault("catalog_evidence_invalid","Check "+field+": "+expected+". Input was not overwritten.",400);}
    /// <summary>
    /// Text must be non-blank, at most max characters, and free of control characters; for example,
    /// "a\nb" fails because of the newline.
    /// </summary>
    static void EvidenceText(string? value,string field,int max=1000)=>EvidenceCheck(!string.IsNullOrWhiteSpace(value)&&value.Length<=max&&!value.Any(char.IsControl),field,"bounded literal text");
    static void EvidencePolicy(string? text)
    {
        // Only "hold" and "disallow" decisions reject, with status 422; every other decision lets
        // the text through.
        var decision=PublicationContentPolicy.Evaluate(text);
        if(decision.Decision is "hold" or "disallow")
            throw Fault("catalog_evidence_needs_correction","This new evidence text needs correction under the existing public text policy. Other card publishing remains available.",422);
    }
    /// <summary>
    /// Reports 503 instead of 404 when the evidence table is not initialized.
    /// </summary>
    static void EvidenceStorage(SqliteConnection db,SqliteTransaction tx)
    {if(!CatalogEvidenceReady(db,tx))throw Fault("catalog_evidence_unavailable","Evidence storage is not initialized.",503);}
    static (LightweightCatalogDocument Document,int Version,string Hash)EvidencePublicDocument(SqliteConnection db,SqliteTransaction tx,string cardId)
    {
        // Rejects a malformed card ID with 400 before any lookup.
        EvidenceCheck(cardId is not null&&Rules.IdRegex().IsMatch(cardId),"target.card_id","a card ID");
        if(!LightweightCatalogReady(db,tx)||!IndependentParentAvailable(db,tx,cardId))throw Fault("not_found","This public catalog is unavailable.",404);
        using var c=Store.Cmd(db,"SELECT public_document_json,public_version,public_hash FROM intent_lightweight_catalogs WHERE service_id=$id",("$id",cardId));
        c.Transaction=tx;using var r=c.ExecuteReader();
        // A missing row or a null public document gives the same 404 as an unavailable catalog or
        // parent.
        if(!r.Read()||r.IsDBNull(0))throw Fault("not_found","This public catalog is unavailable.",404);
        return(Decode<LightweightCatalogDocument>(r.GetString(0)),r.GetInt32(1),r.GetString(2));
    }
    /// <summary>
    /// When current is true, the target must name the exact current catalog version; otherwise any
    /// version of 1 or more passes.
    /// </summary>
    static EvidenceDeclaration EvidenceBind(CatalogAttributeEvidenceTarget t,LightweightCatalogDocument doc,int version,string hash,bool current)
    {
        EvidenceCheck(t is not null&&t.CatalogVersion>=1&&(!current||t.CatalogVersion==version),"target.catalog_version","the current public catalog version");
        EvidenceText(t.ItemId,"target.item_id",120);
        // SingleOrDefault throws if two items share the ID, so a match is unique.
        var item=doc.Items.SingleOrDefault(i=>i.ItemId==t.ItemId);
        EvidenceCheck(item is not null,"target.item_id","an existing public item");
        var variant=t.VariantId is null?null:item.Variants.SingleOrDefault(v=>v.VariantId==t.VariantId);
        EvidenceCheck(t.VariantId is null||variant is not null,"target.variant_id","a variant of this exact item");
        // The offer must match both the item and the variant; a null VariantId matches only offers
        // whose variant is also null.
        if(t.OfferId is not null)EvidenceCheck(doc.Offers.Any(o=>o.OfferId==t.OfferId&&o.ItemId==t.ItemId&&o.VariantId==t.VariantId),"target.offer_id","an offer of this exact item/variant");
        object value;bool known;
        // Only these four field names pass; EvidenceCheck(true,...) does nothing.
        if(t.Field is "color"or "size"or "material"or "claim")EvidenceCheck(true,"","");else EvidenceCheck(false,"target.field","color, size, material or claim");
        if(t.Field=="claim")
        {
            // A claim target needs exactly one matching ClaimId among the item's highlight
            // features.
            var claim=item.HighlightFeatures.SingleOrDefault(c=>c.ClaimId==t.ClaimId);
            EvidenceCheck(claim is not null,"target.claim_id","one exact existing seller claim, with no implied subclaims");
            value=claim!;known=true;
        }
        else
        {
            // Attribute fields need a resolved variant and must not carry a claim ID.
            EvidenceCheck(t.ClaimId is null&&variant is not null,"target","an exact variant attribute and no claim_id");
            // A missing attribute is stored as an "unknown" attribute rather than null.
            variant!.Attributes.TryGetValue(t.Field,out var a);value=a??new LightweightCatalogAttribute{State="unknown"};
            // An attribute counts as known only if its state is "known", its value is set, and the
            // catalog lists the field in CoveredFields; a known color that is not covered gives
            // false.
            known=a?.State=="known"&&a.Value is not null&&doc.CoveredFields.Contains(t.Field,StringComparer.Ordinal);
        }
        // The hash covers the target coordinates and the asserted value, so it changes whenever
        // the claim or attribute value changes.
        return new(t,hash,doc.SourceVersion,Hash(Encode(new{t.ItemId,t.VariantId,t.OfferId,t.Field,t.ClaimId,asserted=value})),known);
    }
    static EvidenceSource EvidenceResolveSource(SqliteConnection db,SqliteTransaction tx,CatalogEvidenceSourceRef source)
    {
        EvidenceCheck(source is not null&&source.Revision>=1,"source","a versioned public source reference");EvidenceText(source.Id,"source.id",2048);
        // A URL source must use revision 1 and carry no card or evidence ID; the stored ID is the
        // normalized URL, and there is no content hash.
        if(source.Kind=="url_material"){EvidenceCheck(source.Revision==1&&source.CardId is null&&source.EvidenceId is null,"source","a URL reference without invented revision or evidence namespace");var u=NormalizeUrl(source.Id);return new(source with{Id=u},"submitted_material_reference",null);}
        if(source.Kind is "observation"or "summary")
        {
            EvidenceCheck(source.CardId is null&&source.EvidenceId is null,"source","the existing globally scoped contribution ID");
            // Observations and summaries are looked up by kind, ID and revision, and must be
            // publicly scoped and allowed, or the lookup returns 404.
            var c=ReadIndependentContentSource(db,tx,source.Kind,source.Id,source.Revision)??throw Fault("not_found","This public evidence source is unavailable.",404);
            if(!c.PublicScope||!IndependentContentAllowed(db,tx,c))throw Fault("not_found","This public evidence source is unavailable.",404);
            if(source.Kind=="summary")
            {
                // A summary must also be the approved summary of some cooperation, with approved
                // status and a public payload.
                var approved=Scalar(db,tx,"SELECT 1 FROM catalog_public_summaries p JOIN catalog_cooperations c ON c.approved_summary=p.id WHERE p.id=$id AND p.status='approved' AND p.public_payload IS NOT NULL",("$id",source.Id));
                if(approved is null)throw Fault("not_found","This approved public summary is unavailable.",404);
                var s=Decode<PublicCooperationSummary>(c.PublicJson);
                // A summary the provider confirmed becomes mutual_confirmation; any other summary
                // is a single-party report.
                return new(source,s.ProviderConfirmed?"mutual_confirmation":"single_party_report",c.ContentHash);
            }
            return new(source,"single_party_report",c.ContentHash);
        }
        // Every other source must be deep_evidence with both a card ID and an evidence ID.
        EvidenceCheck(source.Kind=="deep_evidence"&&source.CardId is not null&&source.EvidenceId is not null,"source.kind","url_material, observation, summary or namespaced deep_evidence");
        if(!IndependentParentAvailable(db,tx,source.CardId))throw Fault("not_found","This public evidence source is unavailable.",404);
        // Checks that this capability revision is in public scope before its body is read.
        RequirePublicRevisionScope(db,tx,source.CardId,source.Revision,"capability");
        var raw=Scalar(db,tx,"SELECT body_json FROM public_capability_revisions WHERE service_id=$id AND version=$v",("$id",source.CardId),("$v",source.Revision))as string;
        var data=raw is null?null:ReadDepthData(JsonNode.Parse(raw)!.AsObject());
        var evidence=data?.Evidence.SingleOrDefault(e=>e.EvidenceId==source.EvidenceId);
        // The evidence must exist in that exact revision, and its ID must also be the source ID.
        if(evidence is null||source.Id!=source.EvidenceId)throw Fault("not_found","This exact evidence revision is unavailable.",404);
        // Evidence of type pelnoro_test is labeled system_observation, and all other evidence is
        // submitted_material; the hash covers the encoded evidence entry.
        return new(source,evidence.EvidenceType=="pelnoro_test"?"system_observation":"submitted_material",Hash(Encode(evidence)));
    }
    /// <summary>
    /// Returns the highest revision for the ID, or null if none exists.
    /// </summary>
    static EvidenceRow? EvidenceRead(SqliteConnection db,SqliteTransaction? tx,string id)
    {
        using var c=Store.Cmd(db,"SELECT evidence_id,revision,service_id,actor_account_id,body_hash,body_json FROM intent_catalog_evidence WHERE evidence_id=$id ORDER BY revision DESC LIMIT 1",("$id",id));
        c.Transaction=tx;using var r=c.ExecuteReader();
        return r.Read()?new(r.GetString(0),r.GetInt32(1),r.GetString(2),r.GetString(3),r.GetString(4),Decode<EvidenceBody>(r.GetString(5))):null;
    }
    /// <summary>
    /// The caller picks the revision number; a repeated (evidence_id,revision) pair fails on the
    /// primary key. The time is stored as UTC in round-trip "O" format, and the card is journaled
    /// in the same transaction.
    /// </summary>
    static CatalogAttributeEvidenceReceipt EvidenceAppend(SqliteConnection db,SqliteTransaction tx,string id,int revision,string cardId,string actor,EvidenceBody body)
    {
        var json=Encode(body);var hash=Hash(json);
        Run(db,tx,"INSERT INTO intent_catalog_evidence(evidence_id,revision,service_id,actor_account_id,body_hash,body_json,created_at) VALUES($id,$v,$c,$a,$h,$b,$at)",
            ("$id",id),("$v",revision),("$c",cardId),("$a",actor),("$h",hash),("$b",json),("$at",DateTimeOffset.UtcNow.ToString("O")));
        JournalCatalogAttributeEvidence(db,tx,cardId);
        return new(id,revision,hash,cardId,body.State);
    }
    /// <summary>
    /// Stores the encoded receipt under the actor, operation, request key and digest, so it can be
    /// returned again for the same request.
    /// </summary>
    static void EvidenceRemember(SqliteConnection db,SqliteTransaction tx,string actor,string operation,string key,string digest,CatalogAttributeEvidenceReceipt receipt)
        =>Run(db,tx,"INSERT INTO catalog_requests(actor,operation,request_key,digest,response) VALUES($a,$o,$k,$d,$r)",("$a",actor),("$o",operation),("$k",key),("$d",digest),("$r",Encode(receipt)));
    static EvidenceBody EvidenceSubmissionBody(SqliteConnection db,SqliteTransaction tx,CatalogAttributeEvidenceSubmission input)
    {
        // Rejects the submission unless public intake is explicitly true, along with a present
        // target and source.
        EvidenceCheck(input is not null&&input.Target is not null&&input.Source is not null&&input.PublicIntake,"public_intake","explicit consent for the entire submitted evidence report to be public");
        EvidenceCheck(input.Outcome is "supports"or "contradicts"or "unknown","outcome","supports, contradicts or unknown (report only)");
        // The method text must pass both the format check and the public text policy.
        EvidenceText(input.Method,"method",1000);EvidencePolicy(input.Method);
        // The observation time must be after the Unix epoch and no more than 5 minutes in the
        // future: at 12:00, 12:04 passes and 12:06 fails. A given expiry must come strictly after
        // the observation.
        var now=DateTimeOffset.UtcNow;EvidenceCheck(input.ObservedAt>DateTimeOffset.UnixEpoch&&input.ObservedAt<=now.AddMinutes(5)&&(input.ValidUntil is null||input.ValidUntil>input.ObservedAt),"observed_at/valid_until","an actual observation time and optional later expiry");
        var (doc,version,hash)=EvidencePublicDocument(db,tx,input.Target.CardId);
        // Binding with current=true ties the submission to the catalog version read just above.
        var target=EvidenceBind(input.Target,doc,version,hash,true);
        var source=EvidenceResolveSource(db,tx,input.Source);
        // Every new body starts as reported_unverified, with the three remaining fields left null.
        return new(target,source,input.Outcome,input.Method,input.ObservedAt,input.ValidUntil,"reported_unverified",null,null,null);
    }
}
