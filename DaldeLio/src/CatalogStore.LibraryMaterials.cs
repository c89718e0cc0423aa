/*
 * Stores captured public text documents as library materials tied to published capability cards,
 * and runs a lease-based workflow for organizing them. Ingest checks the read, derives a material
 * id from URL and content hash, and, in one transaction, returns an existing material, attaches to
 * an existing card through a correction, or creates a new card through the public-source path. It
 * then writes the material row and upserts the card's organization row. Claiming picks the oldest
 * organizable row, stamps a token, generation and expected version, and stores the lease per
 * request id for replay. Completion checks each submission against those stamped fields before
 * publishing a correction that marks the card organized.
 */
using Microsoft.Data.Sqlite;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace DaldeLio;

public sealed partial class CatalogStore
{
    public JsonObject IngestLibraryMaterial(string captureRequestId, PublicSourceRead read, string origin, string? resourceKey = null, string? existingServiceId = null)
    {
        // The capture request id must be 4 to 128 characters; it is stored on the material row.
        Rules.Text(captureRequestId, 4, 128, "capture_request_id");
        string url = PublicUrl(read.Document.Url);
        // Without an explicit key, the normalized URL is the resource key, so later captures of
        // the same URL find the same card through the lookup below.
        string resource = PublicUrl(resourceKey ?? url);
        // These UTF-8 bytes are what gets stored, counted and size-checked, not the decoded source
        // bytes.
        var bytes = Encoding.UTF8.GetBytes(read.Text);
        // The read must be untruncated with a 2xx status, 1 byte to 5 MiB decoded (5,242,880
        // bytes), 1 byte to 15 MiB as UTF-8 text, and its SHA-256 string must pass the Sha check.
        MaterialNeed(!read.Truncated && read.Document.StatusCode is >= 200 and < 300 && read.DecodedBytes is > 0 and <= 5 * 1024 * 1024 && bytes.Length is > 0 and <= 15 * 1024 * 1024 && ServerLandingTrialContract.Sha(read.Sha256),
            "library_material_incomplete");
        MaterialNeed(read.ContentType.StartsWith("text/", StringComparison.OrdinalIgnoreCase) || read.ContentType.Contains("json", StringComparison.OrdinalIgnoreCase) || read.ContentType.Contains("xml", StringComparison.OrdinalIgnoreCase), "library_material_type");
        // The id depends on both URL and content hash, so identical bytes fetched from another URL
        // get a different material id, and a changed document at the same URL gets a new one.
        string materialId = "material-" + Hash(url + "\n" + read.Sha256)[..32];
        using var db = store.Open();
        using var tx = db.BeginTransaction();
        var existingMaterial = Scalar(db, tx, "SELECT service_id FROM library_materials WHERE material_id=$id", ("$id", materialId)) as string;
        var existingResource = Scalar(db, tx, "SELECT service_id FROM library_materials WHERE resource_key=$key ORDER BY material_id LIMIT 1", ("$key", resource)) as string;
        // A caller-supplied service id must agree with whatever card the resource key already
        // belongs to.
        MaterialNeed(existingServiceId is null || existingResource is null || existingServiceId == existingResource, "library_resource_identity_conflict");
        if (existingMaterial is not null)
        {
            // For a material already stored, the card it would be routed to must be the card
            // holding it; the receipt then reports created false and duplicate true, and no rows
            // are written.
            MaterialNeed((existingServiceId ?? existingResource ?? existingMaterial) == existingMaterial, "library_resource_identity_conflict");
            var current = Active(db, tx, existingMaterial);
            tx.Commit();
            return MaterialReceipt(existingMaterial, materialId, current.Version, false, true, origin);
        }
        // The target card is, in order, the explicit service id, the owner of the resource key,
        // then, only when no resource key was passed, any card already holding the same content
        // hash. With an explicit key, identical content under a new key makes a new card.
        var duplicateSource = existingServiceId ?? existingResource ?? (resourceKey is null ? Scalar(db, tx, "SELECT service_id FROM library_materials WHERE content_sha256=$sha ORDER BY material_id LIMIT 1", ("$sha", read.Sha256)) as string : null);
        bool created = false;
        string serviceId;
        int currentVersion;
        if (duplicateSource is not null) { serviceId = duplicateSource; currentVersion = Active(db, tx, serviceId).Version; }
        else
        {
            var source = new JsonObject
            {
                ["schema_version"] = "pelnoro.public-source.v1",
                ["request_id"] = "library-source-" + Hash(url)[..32],
                ["public_intake"] = true,
                ["submitted_by"] = new JsonObject { ["kind"] = "importer", ["name"] = "PELNORO public material importer" },
                ["source_url"] = url,
                ["proposed_card"] = new JsonObject { ["summary"] = "未整理：已保存公开来源正文；用途、语义归类、调用条件和费用仍待整理，尚未实测。", ["tags"] = new JsonArray("未整理"), ["unknowns"] = new JsonArray("整理进度：未整理；语义分类：未知；证据等级：公开文档，未实测。") }
            };
            // A blank title, or one under 2 characters after trimming, is replaced by the URL
            // host, capped at 80 characters.
            if (string.IsNullOrWhiteSpace(read.Document.Title) || read.Document.Title.Trim().Length < 2) source["proposed_card"]!["title"] = TrimPublicText(new Uri(url).Host, 80);
            source["proposed_card"] = PreparePublicCard(source, read.Document, PublicContributionPolicy.Strict);
            var input = PublicInput(JsonSerializer.SerializeToElement(source, Json.Options), "source", PublicContributionPolicy.Strict);
            // Begin and complete run on the same connection and transaction, so a later failure in
            // this method also undoes the new card.
            var begun = BeginPublicSourceIn(db, tx, input, origin);
            var result = CompletePublicSourceIn(db, tx, begun.Body["contribution_id"]!.GetValue<string>(), input,
                read.Document, origin, false, body =>
                {
                    // The first attachment is recorded against version 1, the version of the newly
                    // created card.
                    body["library_material"] = new JsonObject
                    {
                        ["organization"] = "unorganized",
                        ["semantic_state"] = "unknown",
                        ["semantic_category"] = null,
                        ["evidence_grade"] = "documentation_only",
                        ["attachments"] = new JsonArray(MaterialMetadata(materialId, read, body["service_id"]!.GetValue<string>(), 1))
                    };
                }, null, PublicContributionPolicy.Strict);
            // Any status other than 201 leaves created false, which sends the flow through the
            // attachment branch below.
            created = begun.HttpStatus == 201;
            serviceId = result.Body["service_id"]!.GetValue<string>();
            currentVersion = result.Body["version"]!.GetValue<int>();
        }
        string progress = "unorganized";
        if (!created)
        {
            var oldRow = Scalar(db, tx, "SELECT body_json FROM public_capabilities WHERE service_id=$id", ("$id", serviceId)) as string;
            var oldBody = JsonNode.Parse(oldRow!)!.AsObject();
            var oldMaterial = oldBody["library_material"] as JsonObject;
            // Progress stays unorganized only when the card's material block says so; an organized
            // card, or one without a block, becomes partially_organized once it gains an
            // attachment.
            progress = oldMaterial?["organization"]?.GetValue<string>() == "unorganized" ? "unorganized" : "partially_organized";
            var unknowns = (JsonArray)oldBody["unknowns"]!.DeepClone();
            // With 30 unknowns already present the attachment is refused with 409; throwing before
            // commit discards the transaction, so nothing from this ingest is kept.
            if (unknowns.Count >= 30)
                throw new ApiFault(409, "library_unknown_limit", "Existing facts retained; attachment note exceeds the bounded public contract.");
            unknowns.Add("已保存公开来源补充附件（SHA256 " + read.Sha256 + "）；补充资料待整理，原有资料与调用结论保留。");
            // The request id is derived from the material id, and expected_version pins the
            // correction to the version just read.
            var correction = JsonSerializer.SerializeToElement(new
            {
                request_id = "library-attachment-" + Hash(materialId)[..32],
                public_intake = true,
                service_id = serviceId,
                expected_version = currentVersion,
                capability = new { unknowns },
                source_urls = new[] { url },
                narrative = "Attach a complete public document; preserve current usable content and version history."
            }, Json.Options);
            var corrected = WritePublicCorrectionIn(db, tx, correction, origin, body =>
            {
                // A card with no material block gets one built from its state: a deep_card means
                // it counts as classified, with its category copied.
                var material = oldMaterial?.DeepClone() as JsonObject ?? new JsonObject
                {
                    ["semantic_state"] = oldBody["deep_card"] is null ? "unknown" : "classified",
                    ["semantic_category"] = oldBody["deep_card"] is null ? null : oldBody["category"]!.DeepClone(),
                    ["evidence_grade"] = "documentation_only",
                    ["attachments"] = new JsonArray()
                };
                material["organization"] = progress;
                ((JsonArray)material["attachments"]!).Add(MaterialMetadata(materialId, read, serviceId, currentVersion + 1));
                body["library_material"] = material;
            }, PublicContributionPolicy.Strict);
            // Any outcome other than published aborts the whole ingest.
            MaterialNeed(corrected.Body["status"]!.GetValue<string>() == "published", "library_attachment_conflict");
            currentVersion = corrected.Body["version"]!.GetValue<int>();
        }
        // The text is stored as UTF-8 bytes with its own hash and byte count; the title falls back
        // to the host and is capped at 250 characters.
        Run(db, tx, "INSERT INTO library_materials(material_id,service_id,source_url,resource_key,content_sha256,title,content_type,decoded_bytes,text_utf8,text_utf8_sha256,text_utf8_bytes,captured_at,capture_request_id) VALUES($id,$service,$url,$key,$sha,$title,$type,$bytes,$text,$textsha,$textbytes,$at,$request)",
            ("$id", materialId), ("$service", serviceId), ("$url", url), ("$key", resource), ("$sha", read.Sha256), ("$title", TrimPublicText(read.Document.Title ?? new Uri(url).Host, 250)), ("$type", read.ContentType), ("$bytes", read.DecodedBytes), ("$text", bytes), ("$textsha", Hash(read.Text)), ("$textbytes", bytes.Length), ("$at", read.Document.CheckedAt.ToString("O")), ("$request", captureRequestId));
        var now = DateTimeOffset.UtcNow.ToString("O");
        // The card body is re-read after the writes so the semantic state comes from the card as
        // now published.
        var materialMeta = JsonNode.Parse((string)Scalar(db, tx, "SELECT body_json FROM public_capabilities WHERE service_id=$id", ("$id", serviceId))!)!["library_material"]!;
        // On an existing row this switches to the new material, resets progress, bumps generation
        // and clears token, worker, claim and lease, so an outstanding lease no longer matches at
        // completion. The semantic columns are written only on insert.
        Run(db, tx, "INSERT INTO library_organization(service_id,material_id,progress,semantic_state,semantic_category,evidence_grade,updated_at) VALUES($service,$material,$progress,$semantic,$category,'documentation_only',$now) ON CONFLICT(service_id) DO UPDATE SET material_id=$material,progress=$progress,generation=generation+1,token=NULL,worker=NULL,claim_request_id=NULL,lease_until_ms=NULL,updated_at=$now",
            ("$service", serviceId), ("$material", materialId), ("$progress", progress), ("$semantic", materialMeta["semantic_state"]!.GetValue<string>()), ("$category", materialMeta["semantic_category"]?.GetValue<string>()), ("$now", now));
        // This runs against the version just reached and before commit, so a failure there undoes
        // the whole ingest.
        CheckReferencedLibraryMedia(db, tx, serviceId, currentVersion);
        tx.Commit();
        return MaterialReceipt(serviceId, materialId, currentVersion, created, duplicateSource is not null, origin);
    }
    /// <summary>
    /// Both URLs pin the receipt to the returned version; trimming trailing slashes from origin
    /// avoids a doubled slash before the path.
    /// </summary>
    private static JsonObject MaterialReceipt(string id, string material, int version, bool created, bool duplicate, string origin) => new()
    {
        ["status"] = "published", ["service_id"] = id, ["material_id"] = material, ["version"] = version, ["new_card"] = created, ["duplicate_material"] = duplicate,
        ["source_requests"] = 0, ["capability_executed"] = false,
        ["read_url"] = origin.TrimEnd('/') + "/api/v1/capabilities/" + id + "?version=" + version, ["page_url"] = origin.TrimEnd('/') + "/capabilities/" + id + "?version=" + version
    };
    /// <summary>
    /// Inner joins leave out materials lacking an organization row or a services row; the optional
    /// filter compares against the normalized URL, and rows come in capture order with material id
    /// as tiebreak.
    /// </summary>
    public JsonObject[] LibraryMaterials(string? sourceUrl = null)
    {
        using var db = store.Open();
        using var command = Store.Cmd(db, "SELECT m.material_id,m.service_id,m.source_url,m.content_sha256,m.title,m.content_type,m.decoded_bytes,m.captured_at,o.progress,o.semantic_state,o.semantic_category,o.evidence_grade,s.version,m.resource_key FROM library_materials m JOIN library_organization o ON o.service_id=m.service_id JOIN services s ON s.id=m.service_id WHERE ($url IS NULL OR m.source_url=$url) ORDER BY m.captured_at,m.material_id",
            ("$url", sourceUrl is null ? null : PublicUrl(sourceUrl)));
        using var reader = command.ExecuteReader();
        var rows = new List<JsonObject>();
        while (reader.Read()) rows.Add(new JsonObject { ["material_id"] = reader.GetString(0), ["service_id"] = reader.GetString(1), ["source_url"] = reader.GetString(2), ["content_sha256"] = reader.GetString(3), ["original_title"] = reader.GetString(4), ["content_type"] = reader.GetString(5), ["decoded_bytes"] = reader.GetInt32(6), ["captured_at"] = reader.GetString(7), ["organization"] = reader.GetString(8), ["semantic_state"] = reader.GetString(9), ["semantic_category"] = reader.IsDBNull(10) ? null : reader.GetString(10), ["evidence_grade"] = reader.GetString(11), ["version"] = reader.GetInt32(12), ["resource_key"] = reader.GetString(13) });
        return rows.ToArray();
    }
    public string LibraryMaterialText(string materialId)
    {
        using var db = store.Open();
        // A database without the table gives the same 404 as an unknown id instead of a SQL error.
        if (Scalar(db, null, "SELECT 1 FROM sqlite_master WHERE type='table' AND name='library_materials'") is null) throw new ApiFault(404, "material_not_found", "Material not found.");
        using var command = Store.Cmd(db, "SELECT text_utf8 FROM library_materials WHERE material_id=$id", ("$id", materialId));
        if (command.ExecuteScalar() is not byte[] bytes) throw new ApiFault(404, "material_not_found", "Material not found.");
        // Decoding is strict: invalid UTF-8 throws rather than producing replacement characters.
        return new UTF8Encoding(false, true).GetString(bytes);
    }
    public LibraryOrganizationLease? ClaimLibraryOrganization(string requestId, string worker, string? serviceId = null, TimeSpan? duration = null, TimeProvider? clock = null)
    {
        // Request id must be 8 to 128 characters, worker 1 to 100.
        Rules.Text(requestId, 8, 128, "claim_request_id"); Rules.Text(worker, 1, 100, "worker");
        var now = (clock ?? TimeProvider.System).GetUtcNow();
        // The lease defaults to 10 minutes and must lie between 1 second and 1 hour.
        var leaseLength = duration ?? TimeSpan.FromMinutes(10); MaterialNeed(leaseLength >= TimeSpan.FromSeconds(1) && leaseLength <= TimeSpan.FromHours(1), "library_lease_duration");
        using var db = store.Open(); using var tx = db.BeginTransaction();
        var existing = Scalar(db, tx, "SELECT lease_json FROM library_material_claims WHERE request_id=$request", ("$request", requestId)) as string;
        LibraryOrganizationLease? replay = existing is null ? null : JsonSerializer.Deserialize<LibraryOrganizationLease>(existing, Json.Options);
        // A repeated request id returns the stored lease unchanged, even if it has since expired,
        // provided the worker and any requested service id match.
        if (replay is not null) { MaterialNeed(replay.Worker == worker && (serviceId is null || replay.ServiceId == serviceId), "library_claim_conflict"); tx.Commit(); return replay; }
        // AND binds tighter than OR, so the expiry test applies only to organizing rows. A lease
        // ending at 1000 ms is reclaimable when now is 1000 ms. Oldest updated_at wins, with
        // service id breaking ties.
        var id = Scalar(db, tx, "SELECT service_id FROM library_organization WHERE ($id IS NULL OR service_id=$id) AND (progress IN('unorganized','partially_organized') OR progress='organizing' AND lease_until_ms<=$now) ORDER BY updated_at,service_id LIMIT 1",
            ("$id", serviceId), ("$now", now.ToUnixTimeMilliseconds())) as string;
        // With nothing eligible, nothing is written and no lease is returned.
        if (id is null) { tx.Commit(); return null; }
        var meta = Active(db, tx, id); var token = Guid.NewGuid().ToString("N"); var until = now + leaseLength;
        // The generation bump and new token make any earlier holder of this row fail the
        // completion check; expected_version pins the card version the worker must correct.
        Run(db, tx, "UPDATE library_organization SET progress='organizing',token=$token,worker=$worker,claim_request_id=$request,generation=generation+1,expected_version=$version,lease_until_ms=$until,updated_at=$now WHERE service_id=$id",
            ("$token", token), ("$worker", worker), ("$request", requestId), ("$version", meta.Version), ("$until", until.ToUnixTimeMilliseconds()), ("$now", now.ToString("O")), ("$id", id));
        // One row onto the record's constructor, column by parameter; a time column holds Unix
        // milliseconds or round-trip text.
        T Read<T>(string sql, params (string, object?)[] values)
        {
            using var c = Store.Cmd(db, sql, values); c.Transaction = tx; using var r = c.ExecuteReader(); r.Read();
            // The record must have exactly one constructor, and the query's column order must
            // match its parameter order.
            var parameters = typeof(T).GetConstructors().Single().GetParameters();
            return (T)Activator.CreateInstance(typeof(T), parameters.Select((p, i) => r.IsDBNull(i) ? null : p.ParameterType == typeof(DateTimeOffset)
                ? r.GetFieldType(i) == typeof(long) ? DateTimeOffset.FromUnixTimeMilliseconds(r.GetInt64(i)) : DateTimeOffset.Parse(r.GetString(i), System.Globalization.CultureInfo.InvariantCulture)
                : Convert.ChangeType(r.GetValue(i), p.ParameterType, System.Globalization.CultureInfo.InvariantCulture)).ToArray())!;
        }
        // The lease is read back from the stamped row so it carries exactly what completion will
        // compare against.
        var lease = Read<LibraryOrganizationLease>("SELECT service_id,material_id,token,generation,expected_version,lease_until_ms,claim_request_id,worker FROM library_organization WHERE service_id=$id", ("$id", id));
        // Stored under the request id so a retried claim replays this lease instead of claiming
        // another row.
        Run(db, tx, "INSERT INTO library_material_claims(request_id,lease_json) VALUES($request,$json)", ("$request", requestId), ("$json", Json.String(lease)));
        tx.Commit(); return lease;
    }
    public JsonObject[] CompleteLibraryOrganization(LibraryOrganizationSubmission[] submissions, string origin, TimeProvider? clock = null) => CompleteLibraryOrganizationIn(submissions, origin, clock, false);
    /// <summary>
    /// All submissions share one transaction; validateOnly runs every check and write, then rolls
    /// them back.
    /// </summary>
    private JsonObject[] CompleteLibraryOrganizationIn(LibraryOrganizationSubmission[] submissions, string origin, TimeProvider? clock, bool validateOnly)
    {
        // A batch holds 1 to 20 submissions.
        int count = submissions.Length; MaterialNeed(count > 0 && count <= 20, "library_submission_limit");
        var now = (clock ?? TimeProvider.System).GetUtcNow();
        using var db = store.Open(); using var tx = db.BeginTransaction();
        var receipts = new List<JsonObject>();
        foreach (var submission in submissions)
        {
            var lease = submission.Lease;
            var correction = PublicInput(submission.Correction, "correction", PublicContributionPolicy.Strict);
            // The correction must target the leased card at the leased version.
            MaterialNeed(PublicText(correction, "service_id", 1, 2000) == lease.ServiceId && correction["expected_version"]!.GetValue<int>() == lease.ExpectedVersion, "library_submission_identity");
            Rules.Text(submission.SemanticCategory, 1, 100, "semantic_category");
            // An already recorded correction returns its stored receipt without the lease check,
            // so a retry still succeeds after the lease expires, but only with the same category.
            if (PublicReplay(db, tx, "correction", correction) is {} replay)
            {
                MaterialNeed(replay.Body["library_semantic_category"]?.GetValue<string>() == submission.SemanticCategory, "library_organization_replay_conflict");
                receipts.Add(replay.Body); continue;
            }
            // Every stamped field must still match and the lease must not have expired; the test
            // is strict, so a lease ending at 1000 ms is fenced at exactly 1000 ms.
            long current = Convert.ToInt64(Scalar(db, tx, "SELECT count(*) FROM library_organization WHERE service_id=$id AND material_id=$material AND progress='organizing' AND token=$token AND generation=$generation AND worker=$worker AND lease_until_ms>$now AND expected_version=$version",
                ("$id", lease.ServiceId), ("$material", lease.MaterialId), ("$token", lease.Token), ("$generation", lease.Generation), ("$worker", lease.Worker), ("$now", now.ToUnixTimeMilliseconds()), ("$version", lease.ExpectedVersion)));
            // The card's active version must also still equal the leased version.
            MaterialNeed(current == 1 && Active(db, tx, lease.ServiceId).Version == lease.ExpectedVersion, "library_lease_fenced");
            var corrected = WritePublicCorrectionIn(db, tx, submission.Correction, origin, body =>
            {
                // Existing material fields such as attachments are kept; only the four
                // classification fields are overwritten.
                var material = body["library_material"] as JsonObject ?? new JsonObject();
                material["organization"] = "organized"; material["semantic_state"] = "classified";
                material["semantic_category"] = submission.SemanticCategory; material["evidence_grade"] = "documentation_only";
                body["library_material"] = material;
            }, PublicContributionPolicy.Strict);
            MaterialNeed(corrected.Body["status"]?.GetValue<string>() == "published", "library_correction_conflict");
            // The category is added to the receipt so a later replay can be compared against it.
            corrected.Body["library_semantic_category"] = submission.SemanticCategory;
            SavePublicReceipt(db, tx, corrected.Body["contribution_id"]!.GetValue<string>(), corrected.Body);
            // Token, worker and lease columns are left set; progress organized keeps the row out
            // of the claim query.
            Run(db, tx, "UPDATE library_organization SET progress='organized',semantic_state='classified',semantic_category=$category,updated_at=$now WHERE service_id=$id", ("$category", submission.SemanticCategory), ("$now", now.ToString("O")), ("$id", lease.ServiceId));
            receipts.Add(corrected.Body);
        }
        // A failed check in any submission throws before this point, discarding the whole batch.
        if (validateOnly) tx.Rollback(); else tx.Commit();
        return receipts.ToArray();
    }
}
