/*
 * Builds, stores and serves candidate snapshots: a sorted, frozen view of the public capability
 * catalog matched against either an owned need card's known conditions or explicit conditions.
 * CreateCandidateSnapshot validates the request, resolves the owner principal and scans the pool
 * inside one read transaction. It then sorts and writes the artifact outside any transaction, and
 * re-checks owner and idempotency in a second write transaction before registering the snapshot
 * and its request receipt. Readers go through AuthorizeCandidateSnapshot and then
 * RequireCurrentCandidateScope before any page, path or stream is returned, so an expired,
 * hash-mismatched or no-longer-public view is refused rather than served.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace DaldeLio;

public sealed partial class CatalogStore
{
    /// <summary>
    /// Rejects a malformed request before any database work. The 64-condition cap counts All and
    /// Any together, so 40 All plus 30 Any fails. NeedRef and explicit conditions exclude each
    /// other because a need card supplies its own conditions.
    /// </summary>
    static void ValidateCandidates(CandidateSnapshotRequest input)
    {
        if (input.IdempotencyKey is null)
            throw Fault("invalid_idempotency_key", "A stable request key is required.");
        DirectoryPublications.ValidateKey(input.IdempotencyKey);
        if (input.NeedRef is not null && (input.All is not null || input.Any is not null))
            throw Fault("candidate_filter_invalid", "Use an owned exact need reference OR explicit conditions, not both.");
        if (input.NeedRef is { } r && (!Rules.IdRegex().IsMatch(r.CardId ?? "") || r.Version <= 0))
            throw Fault("candidate_need_invalid", "An exact owned need ID and positive version are required.");
        var conditions = (input.All ?? []).Concat(input.Any ?? []).ToArray();
        if (conditions.Length > 64)
            throw Fault("candidate_filter_invalid", "At most 64 explicit conditions per query.");
        foreach (var c in conditions)
        {
            // A null scope passes here. Otherwise only the named scopes are allowed, and they
            // cover every scope that ScopedNeedConditions produces.
            if (c is not null && c.Scope is not (null or "inputs" or "outputs" or "hard_constraints" or "location_or_service_region" or "availability" or "price_or_budget"))
                throw Fault("candidate_filter_invalid", "Use an explicit input, output, hard-constraint or assessment scope; flexible declarations cannot prove a hard condition.");
            // A null condition fails here after the scope check skipped it. Values must be one
            // non-blank scalar; arrays, objects and null are refused, so an absent value is never
            // read as a false match. The raw JSON text, quotes included, is capped at 2100
            // characters.
            if (c is null || string.IsNullOrWhiteSpace(c.Key) || c.Key.Length > 128 || c.Key.Any(char.IsControl)
                || c.Value.ValueKind is not (JsonValueKind.String or JsonValueKind.Number or JsonValueKind.True or JsonValueKind.False)
                || (c.Value.ValueKind == JsonValueKind.String && string.IsNullOrWhiteSpace(c.Value.GetString())) || c.Value.GetRawText().Length > 2100)
                throw Fault("candidate_filter_invalid", "Conditions require a bounded key and explicit scalar value. Unknown must not become false.");
        }
        var sort = input.Sort ?? [];
        // Up to six sort keys. Comparing the Distinct count to the length catches repeats, such as
        // two title entries even when their directions differ.
        if (sort.Length > 6 || sort.Any(s => s is null || !CandidateSnapshotContract.SortFields.Contains(s.Field) || s.Direction is not ("asc" or "desc")) || sort.Select(s => s.Field).Distinct().Count() != sort.Length)
            throw Fault("candidate_sort_invalid", "Use distinct supported objective sort fields and asc/desc.");
        if (input.RandomSeed is not null && (input.RandomSeed.Length is < 1 or > 128 || input.RandomSeed.Any(char.IsControl)))
            throw Fault("candidate_seed_invalid", "Use a bounded explicit seed.");
        // The random field and RandomSeed must come together: a seed without a random sort fails,
        // and so does a random sort without a seed, since SortCandidates derives the random keys
        // from the seed.
        if (sort.Any(s => s.Field == "random") != (input.RandomSeed is not null))
            throw Fault("candidate_seed_required", "The random view and its explicit stable seed must be requested together.");
    }
    (string OwnerPrincipal, CandidateCondition[] All, CandidateCondition[] Any) CandidateOwnerQuery(Microsoft.Data.Sqlite.SqliteConnection db, Microsoft.Data.Sqlite.SqliteTransaction tx, IntentAccountStore accounts, string actor, CandidateSnapshotRequest input)
    {
        // Resolves the owning principal and the conditions to match. RequireL1 runs on the same
        // transaction as the need lookup below.
        var account = accounts.RequireL1(db, tx, actor);
        if (input.NeedRef is null)
        {
            // Without a need reference the principal is implicit, so it is accepted only when the
            // account has exactly one; an account with two principals must send a NeedRef.
            if (account.Principals.Length != 1) throw Fault("candidate_principal_required", "Use an owned need reference to select the principal.");
            return (account.Principals[0].PrincipalId, input.All ?? [], input.Any ?? []);
        }
        var fixedNeed = input.NeedRef;
        // Matches only a need card whose principal this account holds in the owner role, at the
        // exact requested revision. Another account's card and a missing version both end in the
        // same 404.
        using var owner = Store.Cmd(db, """
            SELECT o.principal_id,r.body_json FROM intent_card_owners o
            JOIN account_principals a ON a.principal_id=o.principal_id AND a.role='owner'
            JOIN services s ON s.id=o.service_id
            JOIN public_capability_revisions r ON r.service_id=s.id
            WHERE a.account_id=$a AND s.id=$id AND s.card_type='need' AND r.version=$v
            """,
            ("$a", actor), ("$id", fixedNeed.CardId), ("$v", fixedNeed.Version));
        owner.Transaction = tx;
        using var reader = owner.ExecuteReader();
        if (!reader.Read()) throw Fault("not_found", "The owned fixed need is unavailable.", 404);
        string principal=reader.GetString(0);
        var body = PublishedBodyObject(reader.GetString(1), fixedNeed.CardId, fixedNeed.Version);
        // The card inside the body must itself declare card_type need; the services row saying
        // need is not enough.
        if (body["intent_card"] is not JsonObject card || card["card_type"]?.GetValue<string>() != "need")
            throw Fault("candidate_need_invalid", "The exact body is not a need card.", 409);
        var scoped = ScopedNeedConditions(card);
        // A saved need may yield up to 128 conditions, twice the explicit cap. All of them go into
        // All, so every known condition is required, and Any is left empty.
        if (scoped.Count > 128)
            throw Fault("candidate_filter_invalid", "This saved need exceeds the bounded schema condition contract.");
        return (principal, scoped.ToArray(), []);
    }
    /// <summary>
    /// Collects only conditions whose state is known and whose value is present; unknown or absent
    /// declarations are dropped rather than becoming negative conditions. Array scopes add one
    /// condition per object item, keyed by the item's key. The three object scopes add at most one
    /// each, keyed by the scope name, so a known availability object gives key availability and
    /// scope availability.
    /// </summary>
    static List<CandidateCondition> ScopedNeedConditions(JsonObject need)
    {
        var result=new List<CandidateCondition>();
        foreach(var scope in new[]{"inputs","outputs","hard_constraints"}) if(need[scope] is JsonArray a) foreach(var item in a.OfType<JsonObject>())
            if(item["state"]?.GetValue<string>()=="known" && item["value"] is {} v) result.Add(new(item["key"]!.GetValue<string>(), JsonSerializer.SerializeToElement(v, Json.Options), scope));
        foreach(var scope in new[]{"location_or_service_region","availability","price_or_budget"}) if(need[scope] is JsonObject o && o["state"]?.GetValue<string>()=="known" && o["value"] is {} v) result.Add(new(scope, JsonSerializer.SerializeToElement(v, Json.Options), scope));
        return result;
    }
    List<CandidateRow> ScanCandidatePool(Microsoft.Data.Sqlite.SqliteConnection db, Microsoft.Data.Sqlite.SqliteTransaction tx, CandidateCondition[] all, CandidateCondition[] any)
    {
        // One timestamp serves the whole scan, so every row's attribute evidence is stamped with
        // the same instant.
        var snapshotTime=DateTimeOffset.UtcNow;
        var rows = new List<CandidateRow>();
        // The eligibility join is appended only when the store reports it enabled. The WHERE
        // clause drops withdrawn, non-public and unpublished cards, disabled publishers, and any
        // service or provider under a site restriction.
        using var command = Store.Cmd(db, "SELECT s.id,s.version,p.body_json,s.body,s.updated,l.provider_subject FROM services s"
            + " LEFT JOIN public_capabilities p ON p.service_id=s.id"
            + " LEFT JOIN catalog_listings l ON l.service_id=s.id" + (Store.PublicationEligibilityEnabled(db,tx) ? Store.PublicationEligibilityJoin(db,tx) : "")
            + " WHERE s.visibility='public' AND s.status='published' AND s.card_type='capability' AND s.withdrawn=0"
            + " AND NOT EXISTS(SELECT 1 FROM publishers b WHERE b.id=s.provider AND b.enabled=0)"
            + " AND NOT EXISTS(SELECT 1 FROM site_restrictions b WHERE (b.scope='service' AND b.subject=s.id) OR (b.scope='provider' AND b.subject=s.provider))"
            + " ORDER BY s.id");
        command.Transaction=tx; using var reader=command.ExecuteReader();
        while(reader.Read())
        {
            var id=reader.GetString(0); var version=reader.GetInt32(1); JsonObject? raw=null;
            JsonObject legacy;
            // The row's own body is the fallback card. Unparseable or non-object text becomes an
            // empty object rather than aborting the scan.
            try{legacy=JsonNode.Parse(reader.GetString(3)) as JsonObject ?? new();}catch(JsonException){legacy=new();}
            // A resolved publication revision overrides the row. An ineligible one removes the
            // card; an eligible one supplies the version, the legacy card and, when present, the
            // raw body.
            var resolved=ResolvePublicationRevision(db,tx,id);
            if(resolved is not null && !resolved.Eligible) continue;
            if(resolved is not null){version=resolved.Revision;legacy=JsonNode.Parse(resolved.LegacyCardJson)!.AsObject();if(resolved.RawBody is not null)raw=PublishedBodyObject(resolved.RawBody,id,version);}
            else if(!reader.IsDBNull(2)) try{raw=PublishedBodyObject(reader.GetString(2),id,version);}catch(JsonException){}catch(ApiFault ex) when(ex.Code is "version_not_found" or "capability_identity_mismatch"){}
            // The current inquiry is attached only when the projected version is the row's own
            // version and the listing has a provider subject. A raw object is created if none was
            // parsed.
            if(resolved is null || resolved.Revision==reader.GetInt32(1)) if(!reader.IsDBNull(5) && CurrentClaimedResourceInquiry(db,tx,id) is {} inquiry){raw??=new();raw["current_inquiry"]=inquiry;}
            // CandidateHardMatcher projects and classifies the card from both bodies and the
            // conditions, then evidence is added using the shared scan time.
            rows.Add(WithCandidateAttributeEvidence(db,tx,CandidateHardMatcher.Project(id,version,raw,legacy,reader.GetString(4),all,any),snapshotTime));
        }
        return rows;
    }
    /// <summary>
    /// Sorts rows in place by the requested fields, defaulting to card id ascending when none are
    /// given. Later fields only break ties left by earlier ones, and a desc field has its
    /// comparison negated.
    /// </summary>
    static void SortCandidates(List<CandidateRow> rows, CandidateSnapshotRequest request)
    {
        var fields = request.Sort is {Length:>0} ? request.Sort : [new CandidateSort("card_id","asc")];
        // Each random key is derived only from the seed, the card id and the contract version, and
        // keys are compared ordinally.
        var random = request.RandomSeed is null ? null : rows.ToDictionary(r => r.CardId, r => Hash(Encode(new {kind="pelnoro.candidate-random-view.v1", seed=request.RandomSeed, r.CardId, schema=CandidateSnapshotContract.Version})), StringComparer.Ordinal);
        static int Text(string x,string y)=>string.CompareOrdinal(x,y);
        // match_class ranks hard_match, then partial_or_unknown, then not_match. Any other value
        // gets index -1 and sorts before all three when ascending. Unlisted field names fall back
        // to card id.
        rows.Sort((a,b)=>{foreach(var f in fields){var result=f.Field switch{
            "match_class" => Array.IndexOf(new[]{"hard_match","partial_or_unknown","not_match"},a.MatchClass).CompareTo(Array.IndexOf(new[]{"hard_match","partial_or_unknown","not_match"},b.MatchClass)),
            "title" => Text(a.Title,b.Title),
            "created_at" => Text(a.CreatedAt,b.CreatedAt),
            "updated_at" => Text(a.UpdatedAt,b.UpdatedAt),
            "evidence_count" => a.Evidence.Count.CompareTo(b.Evidence.Count),
            "inquiry_policy" => Text(a.InquiryPolicy,b.InquiryPolicy),
            "random" => Text(random![a.CardId],random[b.CardId]),
            _ => Text(a.CardId,b.CardId)}; if(f.Direction=="desc") result=-result; if(result!=0)return result;} return 0;});
    }
    /// <summary>
    /// Creation uses two transactions with the sort and the artifact write between them, so no
    /// transaction is held while files are produced.
    /// </summary>
    public CandidateSnapshotReceipt CreateCandidateSnapshot(IntentAccountStore accounts, string actor, CandidateSnapshotRequest input, string artifactRoot)
    {
        // The digest covers the whole validated request, so reusing a key with any changed field
        // is a conflict rather than a replay.
        accounts.RequireStore(store); ValidateCandidates(input); var digest=Hash(Encode(input));
        string owner; List<CandidateRow> rows;
        using (var db=store.Open()){using var tx=db.BeginTransaction(true);var query=CandidateOwnerQuery(db,tx,accounts,actor,input);owner=query.OwnerPrincipal;
            // An existing receipt for this actor and key returns before any scan, so a retry gets
            // the same snapshot.
            var replay=CandidateReplay(db,tx,actor,owner,input.IdempotencyKey!,digest); if(replay is not null)return replay;rows=ScanCandidatePool(db,tx,query.All,query.Any);tx.Commit();}
        // The snapshot id is snap- followed by a fresh GUID as 32 hex digits.
        SortCandidates(rows,input); var snapshotId="snap-"+Guid.NewGuid().ToString("N"); var artifact=CandidateArtifact.Create(artifactRoot,snapshotId,rows);
        var now=DateTimeOffset.UtcNow;var sortJson=Encode(input.Sort is {Length:>0} ? input.Sort : [new CandidateSort("card_id","asc")]);
        // The receipt counts rows per match class, and the view expires 24 hours after creation.
        var receipt=new CandidateSnapshotReceipt(snapshotId,artifact.ArtifactSha256,rows.Count,rows.Count,rows.Count(r=>r.MatchClass=="hard_match"),rows.Count(r=>r.MatchClass=="partial_or_unknown"),rows.Count(r=>r.MatchClass=="not_match"),sortJson,input.RandomSeed,now.ToString("O"),now.AddHours(24).ToString("O"),"pelnoro.candidate-snapshot.v1",["jsonl.gz","sqlite"],accounts.TestOnly);
        // BeginTransaction(false) is not deferred, so the write lock is taken at once and the
        // rechecks below run under it.
        using var writeDb=store.Open();using var writeTx=writeDb.BeginTransaction(false);
        var revalidatedQuery=CandidateOwnerQuery(writeDb,writeTx,accounts,actor,input);
        // The owner is resolved again, and if the principal differs from the one used for the
        // scan, nothing is registered.
        if(revalidatedQuery.OwnerPrincipal!=owner) throw Fault("candidate_owner_changed","Owner association changed; snapshot was not registered.",409);
        // A concurrent request with the same key may have registered first; its receipt is
        // returned instead of a second registration.
        var raced=CandidateReplay(writeDb,writeTx,actor,owner,input.IdempotencyKey!,digest); if(raced is not null) return raced;
        var floor=Scalar(writeDb,writeTx,"SELECT v FROM meta WHERE k='intent_reader_floor'") as string;
        // The stored reader floor, which may be absent, must be one that IntentReaderCompatibility
        // accepts before anything is written.
        if(!IntentReaderCompatibility.SupportsFloor(floor)) throw Fault("intent_reader_incompatible","A different private-data reader is required.",409);
        Run(writeDb,writeTx,"""
            INSERT INTO candidate_snapshots(snapshot_id,owner_principal_id,task_id,query_hash,filter_json,sort_mode,random_seed,candidate_count,schema_version,artifact_key,artifact_sha256,status,created_at,expires_at)
            VALUES($id,$owner,NULL,$hash,$filter,$sort,$seed,$count,$schema,$key,$sha,'ready',$created,$expires)
            """,("$id",snapshotId),("$owner",owner),("$hash",digest),("$filter",Encode(new{rule="pelnoro.hard-match.v2",request=input,receipt})),("$sort",sortJson),("$seed",input.RandomSeed),("$count",rows.Count),("$schema","pelnoro.candidate-snapshot.v1"),("$key",artifact.ArtifactKey),("$sha",artifact.ArtifactSha256),("$created",receipt.CreatedAt),("$expires",receipt.ExpiresAt));
        // The floor is recorded only when no value exists yet; an existing floor is left as it is.
        Run(writeDb,writeTx,"INSERT OR IGNORE INTO meta(k,v) VALUES('intent_reader_floor','pelnoro.intent-privacy.v1')");
        // The receipt is stored under actor, operation and key with the request digest, which is
        // what CandidateReplay later matches.
        Run(writeDb,writeTx,"INSERT INTO catalog_requests(actor,operation,request_key,digest,response) VALUES($a,$o,$k,$d,$r)",("$a",actor),("$o","candidate-snapshot-create-v1"),("$k",input.IdempotencyKey),("$d",digest),("$r",Encode(receipt)));
        writeTx.Commit(); return receipt;
    }
    /// <summary>
    /// Returns null when the key is unused and throws 409 when the key was used with a different
    /// digest. Otherwise it returns the stored receipt, but only if that snapshot still belongs to
    /// the given principal.
    /// </summary>
    static CandidateSnapshotReceipt? CandidateReplay(Microsoft.Data.Sqlite.SqliteConnection db,Microsoft.Data.Sqlite.SqliteTransaction tx,string actor,string principal,string key,string digest)
    {
        using var command=Store.Cmd(db,"SELECT digest,response FROM catalog_requests WHERE actor=$a AND operation='candidate-snapshot-create-v1' AND request_key=$k",("$a",actor),("$k",key));
        command.Transaction=tx;using var reader=command.ExecuteReader();if(!reader.Read())return null;
        if(reader.GetString(0)!=digest)throw Fault("candidate_request_conflict","This key already identifies a different snapshot query.",409);
        var receipt=Decode<CandidateSnapshotReceipt>(reader.GetString(1));
        if(Scalar(db,tx,"SELECT 1 FROM candidate_snapshots WHERE snapshot_id=$id AND owner_principal_id=$p",("$id",receipt.SnapshotId),("$p",principal))is null)throw Fault("not_found","The original snapshot principal is unavailable.",404);
        return receipt;
    }
    (CandidateSnapshotReceipt Receipt,string OwnerPrincipal) AuthorizeCandidateSnapshot(Microsoft.Data.Sqlite.SqliteConnection db,Microsoft.Data.Sqlite.SqliteTransaction tx,IntentAccountStore accounts,string actor,string id,string sha)
    {
        // Checks in order that the snapshot exists and belongs to one of the actor's principals,
        // is ready, is unexpired and matches the caller's hash. An unknown id and another
        // account's snapshot give the same 404.
        accounts.RequireStore(store); var account=accounts.RequireL1(db,tx,actor);
        using var query=Store.Cmd(db,"SELECT owner_principal_id,filter_json,artifact_key,artifact_sha256,status,expires_at FROM candidate_snapshots WHERE snapshot_id=$id",("$id",id));
        query.Transaction=tx;using var row=query.ExecuteReader();if(!row.Read()||!account.Principals.Any(p=>p.PrincipalId==row.GetString(0)))throw Fault("not_found","The snapshot is unavailable.",404);
        if(row.GetString(4)!="ready")throw Fault("candidate_snapshot_unavailable","This snapshot is not ready.",409);
        if(!row.IsDBNull(5)&&DateTimeOffset.Parse(row.GetString(5))<=DateTimeOffset.UtcNow)throw Fault("candidate_snapshot_expired","This snapshot expired; explicitly create a new query.",410);
        if(row.GetString(3)!=sha)throw Fault("candidate_snapshot_hash","Use the exact returned artifact hash.",409);
        // The reader is closed before further queries run on the same connection.
        var filter=JsonNode.Parse(row.GetString(1))!.AsObject(); var artifactKey=row.GetString(2); row.Close();
        // A snapshot built from a need reference becomes unavailable once that need card is
        // deleted. Explicit-condition snapshots carry no need id and skip this check.
        var need=filter["request"]?["need_ref"]?["card_id"]?.GetValue<string>(); if(need is not null&&IsDeletedOwnerCard(db,tx,need))throw Fault("candidate_need_deleted","The source need was deleted; this old candidate view is unavailable.",410);
        var receipt=Decode<CandidateSnapshotReceipt>(filter["receipt"]!.ToJsonString())!;
        // Receipts stored under any other rule name get a note prepended to FilteringScope; the
        // stored artifact is left unchanged.
        if(filter["rule"]?.GetValue<string>()!="pelnoro.hard-match.v2")receipt = receipt with{FilteringScope="Historical classification from an older matching rule; original artifact bytes and labels are retained. New platform inquiry fan-out rechecks the original query with the current rule. "+receipt.FilteringScope};
        // The second element carries the artifact key read from the row, and callers use it as
        // that key.
        return (receipt,artifactKey);
    }
    /// <summary>
    /// Refuses a snapshot unless every identity listed in its artifact is still public at a fitting
    /// revision, then checks the evidence scope. The visibility filters match the pool scan but
    /// leave out the eligibility join.
    /// </summary>
    void RequireCurrentCandidateScope(Microsoft.Data.Sqlite.SqliteConnection db, Microsoft.Data.Sqlite.SqliteTransaction tx, string root, string key, string sha)
    {
        var current=new Dictionary<string,int>(StringComparer.Ordinal);
        using var query=Store.Cmd(db,"SELECT s.id,s.version FROM services s WHERE s.visibility='public' AND s.status='published' AND s.card_type='capability' AND s.withdrawn=0 "+
            "AND NOT EXISTS(SELECT 1 FROM publishers b WHERE b.id=s.provider AND b.enabled=0) "+
            "AND NOT EXISTS(SELECT 1 FROM site_restrictions b WHERE (b.scope='service' AND b.subject=s.id) OR (b.scope='provider' AND b.subject=s.provider))");
        query.Transaction=tx;using var reader=query.ExecuteReader();
        while(reader.Read())current.Add(reader.GetString(0),reader.GetInt32(1));
        foreach(var (id,version) in CandidateArtifact.ReadIdentities(root,key,sha))
        {
            // An entry at version 3 passes if the service is now at version 3 or 4 and revision 3
            // resolves to nothing or to an eligible revision. It fails if the service is gone from
            // the public set or is now at version 2.
            if(current.TryGetValue(id,out var currentVersion)&&currentVersion>=version)
            {
                var resolved=ResolvePublicationRevision(db,tx,id,version);if(resolved is null or {Eligible:true})continue;
            }
            throw Fault("candidate_snapshot_scope_changed","A referenced identity or its exact revision is no longer public; this snapshot is unavailable.",409);
        }
        RequireCandidateEvidenceScope(db,tx,root,key,sha);
    }
    public CandidateSnapshotPage ReadCandidateSnapshot(IntentAccountStore accounts, string actor, CandidateSnapshotPageRequest input, string artifactRoot)
    {
        // After is an ordinal position, where 0 starts at the beginning. Limit bounds one page,
        // not the snapshot.
        if(input.After<0 || input.Limit is < 1 or > 1000)throw Fault("candidate_page_invalid","Use an ordinal cursor and page size 1–1000; this does not cap total candidates.");
        // Authorization and the scope check run in one read transaction before the page is read
        // from the artifact.
        using var db=store.Open();using var tx=db.BeginTransaction(true);var (receipt,key)=AuthorizeCandidateSnapshot(db,tx,accounts,actor,input.SnapshotId,input.ArtifactSha256);
        RequireCurrentCandidateScope(db,tx,artifactRoot,key,input.ArtifactSha256);
        var page=CandidateArtifact.ReadPage(artifactRoot,key,input.ArtifactSha256,input.After,input.Limit);
        // The total comes from the receipt, not from the page.
        return new(receipt,receipt.CandidateCount,page.Items,page.NextAfter,page.Exhausted);
    }
    public string CandidateSnapshotFile(IntentAccountStore accounts, string actor, string id, string sha, string format, string artifactRoot)
    {
        // Returns a path only after the same authorization and scope checks as page reads; format
        // selects the file within the artifact.
        using var db=store.Open();using var tx=db.BeginTransaction(true);var (_,key)=AuthorizeCandidateSnapshot(db,tx,accounts,actor,id,sha);RequireCurrentCandidateScope(db,tx,artifactRoot,key,sha);return CandidateArtifact.FilePath(artifactRoot,key,sha,format);
    }
    public FileStream OpenCandidateSnapshotFile(IntentAccountStore accounts, string actor, string id, string sha, string format, string artifactRoot)
    {
        // FileShare.Read lets other readers open the file but keeps writers out while this stream
        // is open.
        var path=CandidateSnapshotFile(accounts,actor,id,sha,format,artifactRoot);var stream=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read);
        try
        {
            var manifest=CandidateArtifact.ReadManifest(artifactRoot,id,sha);
            // sqlite selects the SQLite hash, and any other format selects the gzip JSON lines
            // hash.
            var expected=format=="sqlite"?manifest.SqliteSha256:manifest.JsonlGzipSha256;
            // The hash is taken over this open stream, so the bytes handed back are the bytes that
            // were checked.
            if(Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(stream))!=expected)throw Fault("candidate_artifact_integrity","The opened download bytes differ from the verified artifact.",409);
            // Hashing leaves the position at the end, so it is reset for the caller.
            stream.Position=0;return stream;
        }
        catch{stream.Dispose();throw;}
    }
    /// <summary>
    /// Accepts cgroup- followed by exactly 64 lowercase hex digits, 71 characters in all. Uppercase
    /// hex or a shorter suffix fails.
    /// </summary>
    static bool CatalogGroupId(string? value) => value is { Length: 71 } && value.StartsWith("cgroup-", StringComparison.Ordinal) && value[7..].All(char.IsAsciiHexDigitLower);
}
