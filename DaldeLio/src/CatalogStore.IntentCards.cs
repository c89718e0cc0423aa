/*
 * Reads lifecycle counters for an account-owned Intent Card and saves Intent Cards into a SQLite
 * catalog. The metrics read resolves the account, proves ownership through a join and accepts only
 * capability cards. It then fills metric and group lists from each retained-source table inside
 * one deferred transaction, labelling each entry unknown, not_observed, no_retained_records,
 * recorded or unavailable. The save checks the payload, principal and ownership, and replays a
 * stored receipt for a repeated idempotency key. Otherwise it enforces the version and capacity
 * limits, then writes the service row, owner link, public body, revisions, change event and
 * request record in one transaction. Its receipt reports a publication state derived from the
 * revision pointer and latest review.
 */
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;

namespace DaldeLio;
public sealed partial class CatalogStore
{
    /// <summary>Reads one account-owned Intent Card's retained lifecycle counters only. The explicit predicates prevent card existence, stale ownership rows, other principals, other accounts, or exposed private payloads from becoming an oracle.</summary>
    public IntentCardMetrics ReadOwnedIntentCardMetrics(IntentAccountStore accounts, string actor, string id)
    {
        // A malformed id gets the same 404 and message as a missing or foreign card, so the id
        // format cannot be probed separately.
        if (!Rules.IdRegex().IsMatch(id)) throw Fault("not_found", "The owned card is unavailable.", 404);
        accounts.RequireStore(store);
        using var db = store.Open();
        // A deferred transaction keeps every following read on one consistent view. It is
        // committed at the end even though nothing is written.
        using var tx = db.BeginTransaction(deferred: true);
        var owner = accounts.OwnerAccount(db, tx, actor);
        // The account is resolved before the card is looked up, so a paused or revoked account
        // gets 403 whether or not the card exists.
        if (owner.Status is "paused" or "revoked") throw Fault("intent_account_unavailable", "This account cannot read private metrics.", 403);
        string principal, cardType, visibility, status;
        int version;
        // A row is returned only when the card has an ownership link to a principal that this
        // account holds with role 'owner'. A missing card, an unlinked card and a principal held
        // by another account all fall through to the same 404.
        using (var cmd = Store.Cmd(db, "SELECT o.principal_id,s.version,s.card_type,s.visibility,s.status FROM intent_card_owners o JOIN services s ON s.id=o.service_id JOIN account_principals a ON a.principal_id=o.principal_id AND a.role='owner' WHERE s.id=$id AND a.account_id=$a", ("$id", id), ("$a", actor)))
        {
            cmd.Transaction = tx;
            using var reader = cmd.ExecuteReader();
            if (!reader.Read()) throw Fault("not_found", "The owned card is unavailable.", 404);
            principal = reader.GetString(0); version = reader.GetInt32(1); cardType = reader.GetString(2);
            visibility = reader.GetString(3); status = reader.GetString(4);
        }
        // The type check runs only after ownership is proven, so only the owner can learn that a
        // card exists but is not a capability.
        if (cardType != "capability") throw Fault("card_metrics_not_capability", "Capability metrics do not describe private need tasks; use the owned watch/research views.", 400);
        // Entries are appended in call order, so the sequence of Unknown, Count and Group calls
        // below fixes the order of the returned arrays.
        var metrics = new List<IntentCardMetric>(); var groups = new List<IntentCardMetricGroup>();
        // Probing sqlite_master lets a database without a source table report not_observed instead
        // of failing the whole read.
        bool Table(string table) => Scalar(db, tx, "SELECT 1 FROM sqlite_master WHERE type='table' AND name=$t", ("$t", table)) is not null;
        // Unknown entries carry a null value and the unit "events"; no query is run for them.
        void Unknown(string key, string basis) => metrics.Add(new(key, "unknown", null, "events", basis));
        void Count(string key, string table, string sql, string unit, string basis)
        {
            // A missing table is reported with the caller's basis plus a note that storage has no
            // observations table.
            if (!Table(table)) { metrics.Add(new(key, "not_observed", null, unit, basis + " Storage has no observations table.")); return; }
            try
            {
                // Both $id and $p are bound for every query. Each SQL text uses only the ones it
                // names. A count of 0 becomes no_retained_records and a count of 7 becomes
                // recorded with value 7.
                var count = Convert.ToInt64(Scalar(db, tx, sql, ("$id", id), ("$p", principal)));
                metrics.Add(new(key, count == 0 ? "no_retained_records" : "recorded", count, unit, basis));
            }
            catch (SqliteException) { metrics.Add(new(key, "unavailable", null, unit, "This existing source could not be read; no count was invented.")); }
        }
        void Group(string kind, string table, string sql, string basis)
        {
            // Groups use the same three-way outcome as Count. The grouped values are a
            // label-to-count dictionary rather than one number.
            if (!Table(table)) { groups.Add(new(kind, "not_observed", null, basis)); return; }
            try
            {
                // Labels are compared ordinally, so labels that differ only in case stay separate.
                var values = new Dictionary<string, long>(StringComparer.Ordinal);
                using var cmd = Store.Cmd(db, sql, ("$id", id), ("$p", principal)); cmd.Transaction = tx;
                using var reader = cmd.ExecuteReader();
                while (reader.Read()) values.Add(reader.GetString(0), reader.GetInt64(1));
                // A query that returns no rows yields no_retained_records with an empty
                // dictionary, not null.
                groups.Add(new(kind, values.Count == 0 ? "no_retained_records" : "recorded", values, basis));
            }
            catch (SqliteException) { groups.Add(new(kind, "unavailable", null, "This existing source could not be read; no count was invented.")); }
        }
        Unknown("human_views", "No verified-human card-level measurement exists. Unknown user agents, crawlers, API and MCP reads are never converted to human visits.");
        // Legacy route counters are filtered by card id only, not by principal. coalesce turns an
        // empty sum into 0.
        Count("legacy_directory_reads","activity_reads","SELECT coalesce(sum(reads),0) FROM activity_reads WHERE service_id=$id","requests","Retained legacy route counters; HTML/API/MCP mixed, partial coverage, repeats included. Not unique people or calls.");
        // Each label joins confidence, source and evidence status with " / ", one label per
        // distinct combination.
        Group("public_read_request_events","growth_events","SELECT agent_confidence||' / '||source||' / '||evidence_status,count(*) FROM growth_events WHERE target_id=$id AND layer='visit' GROUP BY agent_confidence,source,evidence_status ORDER BY agent_confidence,source,evidence_status","Recorded read attempts only; UA classification is a clue. Some routes record before hydration; errors, chunks and retries can appear. Do not add to legacy reads.");
        Unknown("ai_retrieval_hits","Search/query events generally have no per-card target. Declared-agent read attempts do not prove retrieval hits or distinct AI users.");
        Unknown("candidate_inclusions","Full-pool packages include explicit non-matches and are task-private. Neither their existence nor private match events prove that an AI selected this card.");
        // json_each scans each mapping's related card id list, so a mapping that names several
        // cards is counted once for each of them. Only mappings addressed to the owning principal
        // are counted.
        Count("retained_inquiry_targets","proposal_broadcast_targets","SELECT count(*) FROM proposal_broadcast_targets t WHERE t.recipient_principal_id=$p AND EXISTS(SELECT 1 FROM json_each(t.related_service_ids_json) j WHERE j.value=$id)","mappings","Retained incoming per-principal mappings referencing this card. Multiple cards may share one mapping. Stored/pulled is not human read, use or fulfillment.");
        Group("incoming_inquiry_states","proposal_broadcast_targets","SELECT t.delivery_status,count(*) FROM proposal_broadcast_targets t WHERE t.recipient_principal_id=$p AND EXISTS(SELECT 1 FROM json_each(t.related_service_ids_json) j WHERE j.value=$id) GROUP BY t.delivery_status ORDER BY t.delivery_status","Current retained states; unanswered mappings can be purged after their retention window. Broadcast-wide purged totals are not allocated to this card.");
        // Incoming and outgoing messages use the same card match but filter on recipient and
        // sender principal respectively.
        Count("retained_incoming_proposal_messages","proposal_mailbox_messages","SELECT count(*) FROM proposal_mailbox_messages m WHERE m.recipient_principal_id=$p AND EXISTS(SELECT 1 FROM json_each(m.related_service_ids_json) j WHERE j.value=$id)","messages","Actual retained structured reply records, not chat, execution or unique counterparties. No private payload or counterparty identity is returned.");
        Count("retained_outgoing_proposal_messages","proposal_mailbox_messages","SELECT count(*) FROM proposal_mailbox_messages m WHERE m.sender_principal_id=$p AND EXISTS(SELECT 1 FROM json_each(m.related_service_ids_json) j WHERE j.value=$id)","messages","Actual retained outgoing structured reply records referencing this card, without payloads or counterparties.");
        // Receipts count only when the publisher id equals the owning principal.
        Count("reported_call_receipts","activity_receipts","SELECT count(*) FROM activity_receipts WHERE service_id=$id AND publisher_id=$p","reports","Existing receipts reported under this same principal only; provider-reported and unverified. Legacy publisher/account authority is not inferred or merged.");
        Group("reported_call_outcomes","activity_receipts","SELECT outcome,count(*) FROM activity_receipts WHERE service_id=$id AND publisher_id=$p GROUP BY outcome ORDER BY outcome","Reported succeeded/failed/cancelled, not independently verified execution or customer outcomes; no money or raw event data is exposed.");
        // The LEFT JOIN keeps receipts that have no matching source row; they fall under the label
        // 'unspecified'.
        Group("reported_call_sources","activity_receipts","SELECT coalesce(s.usage_source,'unspecified'),count(*) FROM activity_receipts r LEFT JOIN activity_sources s ON s.publisher_id=r.publisher_id AND s.event_id=r.event_id WHERE r.service_id=$id AND r.publisher_id=$p GROUP BY s.usage_source ORDER BY s.usage_source","Self-test, invited, independent-call and paid labels are reporter declarations, not proof of independent use or payment.");
        Unknown("verified_executions","A read, proposal, success report or evidence label does not establish a real verified call or fulfillment. No independent executor counter exists here.");
        // Observation and correction reports are filtered by card id only, regardless of which
        // principal contributed them.
        Count("public_observation_reports","public_capability_observations","SELECT count(*) FROM public_capability_observations WHERE service_id=$id","reports","Retained contributor observation reports for this card; reported-unverified, not a site verification or general success rate.");
        // Stage and outcome are read from each report's JSON body. A missing field shows as
        // 'unknown', and ORDER BY 1 sorts by the composed label.
        Group("public_observation_outcomes","public_capability_observations","SELECT coalesce(json_extract(body_json,'$.stage'),'unknown')||' / '||coalesce(json_extract(body_json,'$.outcome'),'unknown'),count(*) FROM public_capability_observations WHERE service_id=$id GROUP BY json_extract(body_json,'$.stage'),json_extract(body_json,'$.outcome') ORDER BY 1","All retained report versions and stages; declared outcome never overrides fixed evidence. Raw notes, source URLs or identities are not returned.");
        Count("retained_correction_reports","public_capability_corrections","SELECT count(*) FROM public_capability_corrections WHERE service_id=$id","reports","Retained correction requests, not necessarily accepted changes. Site-wide free-text feedback has no card binding and is excluded.");
        tx.Commit();
        // The response carries a fixed schema tag, the card's current version, type, visibility
        // and status, a UTC read time and the account's test-only flag. The last note is chosen by
        // that flag.
        return new("pelnoro.owner-card-metrics.v1", id, version, cardType, visibility, status, DateTimeOffset.UtcNow.ToString("O"), accounts.TestOnly, metrics.ToArray(), groups.ToArray(), [
            "Counts cover retained records for this stable Card ID across versions, not attribution to the current card revision. A reported service_version string is not a card revision.",
            "No unique-human, customer, independent-AI, adoption, verified-fulfillment or revenue claim is inferred. Unknown is null; zero means no retained matching records in that source, not zero real-world activity.",
            "Sources have different coverage and can overlap; never add read sources, per-card consolidated mappings or message counts into unique people or conversion rates.",
            "This authenticated read writes no events and returns only counts/groups. Historical deletion, TTL purge or missing callbacks can make lifetime totals unknowable.",
            accounts.TestOnly ? "This account domain is explicitly synthetic test-only. Local fixtures are not real users or provider adoption." : "Account-key ownership authorizes this view; statistics are not principal/contact verification or evidence of real adoption."]);
    }
    /// <summary>
    /// Creates a card when card_id is absent or updates an owned card, under an idempotency key and
    /// optimistic versioning. The request record is written in the same transaction as the card, so
    /// a retry either replays the committed receipt or repeats the whole save.
    /// </summary>
    public IntentCardReceipt SaveIntentCard(
        IntentAccountStore accounts,
        string authenticatedAccountId,
        IntentCardSave input)
    {
        accounts.RequireStore(store);
        // Key, version and schema checks all run before any connection is opened, so malformed
        // requests never touch the database.
        DirectoryPublications.ValidateKey(input.IdempotencyKey);
        if (input.ExpectedVersion < 0) throw Fault("intent_version_required", "Expected version must be non-negative.", 400);
        var validation = IntentCardContract.Validate(input.Card);
        if (!validation.Valid) throw Fault("intent_card_invalid", "The intent card does not conform to the published schema.", 400);
        // The validated payload is reparsed into a mutable object, which later becomes the stored
        // intent_card with server-set fields overwritten.
        var draft = JsonNode.Parse(input.Card.GetRawText())!.AsObject();
        var principalId = draft["principal_ref"]?.GetValue<string>() ?? throw Fault("intent_principal_required", "Select one of the authenticated account's principals.", 400);
        var id = draft["card_id"]?.GetValue<string>();
        // The null-forgiving reads rely on contract validation having required these fields.
        var cardType = draft["card_type"]!.GetValue<string>(); var visibility = draft["visibility"]!.GetValue<string>(); var status = draft["status"]!.GetValue<string>();
        var publicPublication = visibility == "public" && status == "published";
        // Only a public and published card needs the confirmation flag; a private or draft save
        // never does.
        if (publicPublication && !input.ConfirmPublicPublication) throw Fault("intent_public_confirmation_required", "Explicitly confirm this complete public payload before publishing.", 400);
        using var db = store.Open(); using var tx = db.BeginTransaction(); var account = accounts.RequireL1(db, tx, authenticatedAccountId);
        // The marker is null when the meta row is absent, and SupportsFloor decides whether that
        // state is acceptable. The first successful save inserts the marker.
        if (!IntentReaderCompatibility.SupportsFloor(Scalar(db,tx,"SELECT v FROM meta WHERE k='intent_reader_floor'") as string))
            throw Fault("intent_reader_incompatible","This database requires a different private-data reader; no card was changed.",409);
        // A principal outside the account gets 404 rather than 403, so its existence is not
        // revealed.
        if (!account.Principals.Any(item => item.PrincipalId == principalId)) throw Fault("not_found","The principal is unavailable.",404);
        if (id is not null) RequireIntentOwner(db, tx, id, principalId);
        else if (input.ExpectedVersion != 0) throw Fault("intent_version_required", "A new card requires expected_version zero.", 400);
        var digest = Hash(Encode(input));
        // The replay check runs after the principal and owner checks but before the version check.
        // A retry with the same key and an identical payload returns the original receipt even if
        // the card has since moved on. Ownership of the replayed card is still rechecked.
        using(var existing = Store.Cmd(db,"SELECT digest,response FROM catalog_requests WHERE actor=$a AND operation=$o AND request_key=$k",("$a",authenticatedAccountId),("$o","intent-card-save-v1"),("$k",input.IdempotencyKey))) { existing.Transaction=tx; using var row=existing.ExecuteReader(); if(row.Read()){ if(row.GetString(0)!=digest) throw Fault("intent_request_conflict","This request key already identifies a different payload.",409); var replay=Decode<IntentCardReceipt>(row.GetString(1)); RequireIntentOwner(db,tx,replay.CardId,principalId); tx.Commit(); return replay; } }
        var serviceId = id ?? Id("intent-"); var current = store.Get(db,serviceId,tx); var currentVersion=current?.Version??0;
        // The conflict carries the stored version. For example, expected 2 against stored 3 fails
        // with 409 and 3, so the client can reread and retry.
        if(currentVersion!=input.ExpectedVersion) throw new ApiFault(409,"version_conflict","The card changed; read its current version before saving.",currentVersion);
        // A card id with no row still passes the version check when 0 is expected, because a
        // missing row counts as version 0; this check then rejects it.
        if(current is null && id is not null) throw Fault("not_found","The card is unavailable.",404);
        // Capacity is checked only for new cards, and the limit is reached once the service count
        // equals maxServices.
        if(current is null && Convert.ToInt64(Scalar(db,tx,"SELECT count(*) FROM services"))>=maxServices) throw Fault("capacity_limit","The directory is at capacity.",429);
        // RevokeCatalogSource runs for every save that is not public and published, before any row
        // is written.
        if(!publicPublication) RevokeCatalogSource(db,tx,serviceId,true);
        // checked makes a version at int.MaxValue throw instead of wrapping to a negative number.
        var now=DateTimeOffset.UtcNow.ToString("O"); var version=checked(currentVersion+1);
        var created = now;
        // Updates keep the original created_at. If the previous version has no revision row, one
        // is inserted from the current body before the new version is added. An existing revision
        // that differs from the current body aborts the save.
        if(current is not null) { var body=Scalar(db,tx,"SELECT body_json FROM public_capabilities WHERE service_id=$id",("$id",serviceId)) as string ?? throw Fault("intent_body_missing","The original card body is unavailable; no overwrite was made.",409); var previous=PublishedBodyObject(body,serviceId,currentVersion); created=previous["created_at"]!.GetValue<string>(); var historical=Scalar(db,tx,"SELECT body_json FROM public_capability_revisions WHERE service_id=$id AND version=$v",("$id",serviceId),("$v",currentVersion)) as string; if(historical is not null && historical!=body) throw Fault("intent_revision_conflict","The previous revision conflicts with its current body.",409); if(historical is null) Run(db,tx,"INSERT INTO public_capability_revisions(service_id,version,body_json,contribution_id,created_at) VALUES($id,$v,$body,NULL,$at)",("$id",serviceId),("$v",currentVersion),("$body",body),("$at",now)); }
        // card_id, principal_ref and both timestamps are always set by the server and overwrite
        // whatever the payload held.
        draft["card_id"]=serviceId; draft["principal_ref"]=principalId; draft["created_at"]=created; draft["updated_at"]=now;
        var publicBody = new JsonObject{
            ["service_id"]=serviceId, ["version"]=version, ["record_kind"]="owner_intent", ["title"]=draft["title"]!.DeepClone(), ["description"]=draft["description"]!.DeepClone(),
            ["created_at"]=created, ["updated_at"]=now, ["intent_card"]=draft
        };
        // Test-only account domains mark the body as synthetic; all other domains mark it as owner
        // declaration.
        publicBody["data_origin"] = accounts.TestOnly ? "synthetic_fixture" : "owner_declaration";
        publicBody["verification"] = new JsonObject{["capability_tested"]=false,["declaration_only"]=true};
        publicBody["unknowns"] = new JsonArray((JsonNode)"Declared conditions have not been independently tested.");
        var tags=draft["category"]!.AsArray().Select(v=>v!.GetValue<string>()).ToArray();
        // The first tag that maps to a legacy category wins. When none maps, category stays null
        // and the basis records unmapped_legacy_default_only.
        var category=tags.Select(LegacyCategoryAlias).FirstOrDefault(c=>c is not null);
        publicBody["legacy_projection"] = new JsonObject{
            ["category_basis"]=category is null ? "unmapped_legacy_default_only" : "explicit_category_alias", ["conditions_basis"]="owner_declarations_not_tests"
        };
        // Legacy fields are truncated to fixed bounds: title 80, summary 260, description 5,000,
        // at most 20 tags of 500 characters each. Category falls back to "development" when no
        // alias maps.
        // A legacy input or output line is the condition key with its known value or its state.
        string[] N(string name)=>draft[name] is JsonArray a?a.OfType<JsonObject>().Take(20).Select(c=>Bounded(c["key"]!.GetValue<string>()+": "+(c["state"]?.GetValue<string>()=="known"&&c["value"] is JsonNode v?(v is JsonValue s&&s.TryGetValue<string>(out var text)?text:v.ToJsonString()):c["state"]?.GetValue<string>()??"unknown"),500)).ToArray():[];
        // Inputs and outputs take the first 20 condition objects. A known string value {key
        // "format", value "pdf"} becomes "format: pdf", a known number 5 becomes "size: 5", and an
        // entry without a state becomes "key: unknown".
        var materialized=new Card{ServiceId=serviceId,ProviderId=principalId,Title=Bounded(draft["title"]!.GetValue<string>(),80),Summary=Bounded(draft["description"]!.GetValue<string>(),260),Description=Bounded(draft["description"]!.GetValue<string>(),5_000),ProviderName="Declared principal",ExecutionProvider="Declared principal",Category=category ?? "development",Tags=tags.Take(20).Select(c=>Bounded(c,500)).ToArray(),Inputs=N("inputs"),Outputs=N("outputs"),Availability="unknown",Pricing=new Price{Mode="quote",Currency="",AmountMinor=null},DataPolicy="Owner declaration; data handling is not independently verified.",OriginKind="provider_declared"};
        // PreservePublicLayout is called here, before any card row is written, and again just
        // before commit.
        Store.PreservePublicLayout(db,tx,serviceId);
        // New rows start at status_version 1 and not withdrawn. An update replaces body, version,
        // time, type, visibility and status but leaves provider, status_version, status_at and
        // withdrawn untouched.
        Run(db,tx,"INSERT INTO services(id,provider,body,version,status_version,updated,status_at,withdrawn,card_type,visibility,status)\r\nVALUES($id,$principal,$body,$v,1,$at,$at,0,$type,$visibility,$status)\r\nON CONFLICT(id) DO UPDATE SET body=$body,version=$v,updated=$at,card_type=$type,visibility=$visibility,status=$status",("$id",serviceId),("$principal",principalId),("$body",Encode(materialized)),("$v",version),("$at",now),("$type",cardType),("$visibility",visibility),("$status",status));
        // The ownership link is created only with a new card; updates reuse the link checked
        // earlier.
        if(current is null) Run(db,tx,"INSERT INTO intent_card_owners(service_id,principal_id) VALUES($id,$p)",("$id",serviceId),("$p",principalId));
        var bodyText=publicBody.ToJsonString(Json.Options);
        // On update, source_url and created_at keep their first values; only the body and
        // updated_at change.
        Run(db,tx,"INSERT INTO public_capabilities(service_id,source_url,body_json,created_at,updated_at) VALUES($id,$locator,$body,$created,$at)\r\nON CONFLICT(service_id) DO UPDATE SET body_json=$body,updated_at=$at",("$id",serviceId),("$locator","urn:pelnoro:owner-intent:"+serviceId),("$body",bodyText),("$created",created),("$at",now));
        // The new version always gets its own revision row, so history holds every saved body.
        Run(db,tx,"INSERT INTO public_capability_revisions(service_id,version,body_json,contribution_id,created_at) VALUES($id,$v,$body,NULL,$at)",("$id",serviceId),("$v",version),("$body",bodyText),("$at",now));
        // INSERT OR IGNORE sets the reader floor marker on the first save and never changes an
        // existing value.
        Run(db,tx,"INSERT OR IGNORE INTO meta(k,v) VALUES('intent_reader_floor','pelnoro.intent-privacy.v1')");
        // The change event reuses the card's existing status_version, or 1 for a new card.
        Run(db,tx,"INSERT INTO changes(service,version,status_version,event,at) VALUES($id,$v,$sv,'intent_updated',$at)",("$id",serviceId),("$v",version),("$sv",current?.StatusVersion??1),("$at",now));
        TrackPublicationRevision(db, tx, serviceId);
        var pointer = ResolvePublicationRevision(db, tx, serviceId);
        var review = PublicationReady(db, tx) ? PublicationLatestReview(db, tx, serviceId, version, false) : null;
        // A review decision counts only when its technical state is completed, unavailable or
        // unsupported. Of those decisions, disallow and hold map to outcomes and all others map to
        // null.
        var outcome = review?.TechnicalState is "completed" or "unavailable" or "unsupported" ? review.Decision switch { "disallow" => "content_disallowed", "hold" => "content_hold", _ => null } : null;
        // With no pointer the state is null, and a non-public save reports not_public. Otherwise
        // an eligible pointer at this version gives provisional_public or public_allowed, at an
        // older version it gives new_revision_pending_old_public, and an ineligible one gives
        // review_pending. An outcome replaces this, with _old_public appended when an older
        // revision is still eligible, e.g. content_hold_old_public.
        var reported = pointer is null ? null : !publicPublication ? "not_public" : outcome is null ? pointer.Eligible ? pointer.Revision==version ? pointer.Provisional ? "provisional_public" : "public_allowed" : "new_revision_pending_old_public" : "review_pending" : outcome + (pointer.Eligible && pointer.Revision!=version?"_old_public":"");
        // The public revision is reported only when the pointer is eligible; otherwise it is null.
        var receipt=new IntentCardReceipt(serviceId,version,cardType,visibility,status,accounts.TestOnly,reported,pointer?.Eligible==true?pointer.Revision:null);
        // The stored digest and encoded receipt let a later request with the same key be replayed
        // or rejected as a conflict.
        Run(db,tx,"INSERT INTO catalog_requests(actor,operation,request_key,digest,response) VALUES($a,$o,$k,$d,$r)",("$a",authenticatedAccountId),("$o","intent-card-save-v1"),("$k",input.IdempotencyKey),("$d",digest),("$r",Encode(receipt)));
        Store.PreservePublicLayout(db,tx,serviceId);
        tx.Commit();
        return receipt;
    }
    /// <summary>
    /// Cuts text to at most max characters, never inside a surrogate pair.
    /// </summary>
    private static string Bounded(string value, int max) => value.Length <= max ? value : value[..(char.IsHighSurrogate(value[max - 1]) ? max - 1 : max)];
    /// <summary>
    /// A tag is an explicit alias only when it names a legacy category by key or label; "all" is a
    /// filter, not a category.
    /// </summary>
    private static string? LegacyCategoryAlias(string tag) => Rules.Categories.FirstOrDefault(c => c.Key != "all" && (string.Equals(c.Key, tag.Trim(), StringComparison.OrdinalIgnoreCase) || c.Value == tag.Trim())).Key;
    /// <summary>
    /// Shared ownership guard for the save path; a card not linked to the given principal is
    /// reported as 404, like a missing card.
    /// </summary>
    private static void RequireIntentOwner(SqliteConnection db, SqliteTransaction tx, string id,string principalId)
    {
        if (Scalar(db, tx, "SELECT 1 FROM intent_card_owners WHERE service_id=$id AND principal_id=$p", ("$id", id), ("$p", principalId)) is null) throw Fault("not_found", "The card is unavailable.", 404);
    }
}
