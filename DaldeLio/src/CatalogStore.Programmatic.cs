/*
 * Applies the results of programmatic extraction to catalog resources inside SQLite transactions,
 * and exposes the live processing state and identity merging for those resources.
 * CompleteProgrammatic and RejectProgrammaticValidation first re-check that the caller still holds
 * a live organization lease and that the source record is the latest one bound to the resource;
 * only then do they write, and otherwise they return false. Public changes go through
 * WritePublicCorrectionIn as correction envelopes built from the Ed record. ReadProgrammatic
 * overlays the live lease state on a stored card. ConfirmProgrammaticIdentity either confirms a
 * strong identity key or merges the resource into the one already holding that key.
 */
using Microsoft.Data.Sqlite;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace DaldeLio;

public sealed partial class CatalogStore
{
    /// <summary>
    /// Returns true only when the parsed data was published and the lease and job rows were updated
    /// in the same transaction. recordSuccess, when given, runs inside that transaction with before
    /// and after snapshots from ProgrammaticMarkIn, so it commits or rolls back together with the
    /// update.
    /// </summary>
    internal bool CompleteProgrammatic(
        LibraryOrganizationLease lease, ProgrammaticSourceInput source, ProgrammaticParsedData parsed,
        string origin, Action<SqliteConnection, SqliteTransaction, ProgrammaticResourceMutation>? recordSuccess = null)
    {
        using var db = store.Open();
        // deferred: false begins an immediate transaction, so the lease checks and the writes
        // below run without another writer committing in between.
        using var tx = db.BeginTransaction(deferred: false);
        var id = lease.ServiceId;
        // The lease counts only when exactly one row matches every lease field, progress is still
        // organizing, and lease_until_ms lies in the future; an expired or reassigned lease gives
        // 0.
        var accepted = Convert.ToInt64(Scalar(db, tx,
            "SELECT count(*) FROM library_organization WHERE service_id=$id AND material_id=$material AND progress='organizing' AND token=$token AND generation=$generation AND worker=$worker AND lease_until_ms>$now AND expected_version=$version",
            ("$id", id), ("$material", lease.MaterialId), ("$token", lease.Token), ("$generation", lease.Generation), ("$worker", lease.Worker),
            ("$now", DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()), ("$version", lease.ExpectedVersion)));
        // The active card version must still equal the version the lease expected, and the source
        // record must be the latest one linked to this resource and material; any mismatch returns
        // false before anything is written.
        if (accepted != 1 || Active(db, tx, id).Version != lease.ExpectedVersion ||
            Convert.ToInt64(Scalar(db, tx, "SELECT count(*) FROM programmatic_sources WHERE source_id=$source AND source_version=$version AND record_key=$record AND resource_id=$id AND material_id=$material AND latest=1",
                ("$source", source.SourceId), ("$version", source.SourceVersion), ("$record", source.RecordKey), ("$id", id), ("$material", lease.MaterialId))) != 1)
            return false;
        // Data judged not organizable sends the resource back to unorganized and clears its token,
        // and that change is committed even though the method returns false.
        if (!parsed.Organizable)
        {
            Run(db, tx, "UPDATE library_organization SET progress='unorganized',token=NULL WHERE service_id=$id", ("$id", id));
            tx.Commit();
            return false;
        }

        // The before snapshot is taken only when a callback will consume it.
        var beforeResource = recordSuccess is null ? null : ProgrammaticMarkIn(db, tx, id);
        // metadata is a deep copy of the stored programmatic object, so body stays unchanged and
        // still supplies the stored title, summary, description and unknowns below.
        var body = JsonNode.Parse((string)Scalar(db, tx, "SELECT body_json FROM public_capabilities WHERE service_id=$id", ("$id", id))!)!;
        var metadata = body["programmatic"]!.DeepClone().AsObject();
        var sourceBody = JsonNode.Parse((string)Scalar(db, tx, "SELECT body_json FROM programmatic_sources WHERE source_id=$source AND source_version=$version AND record_key=$record",
            ("$source", source.SourceId), ("$version", source.SourceVersion), ("$record", source.RecordKey))!)!;
        // Evidence from an incomplete source is capped at E0. The level replaces the stored one
        // only when it compares ordinally greater or equal, so with E1 stored, E2 applies; with E2
        // stored, E1 leaves both the level and access status as they were.
        var level = sourceBody["completeness"]!.GetValue<string>() == "complete" ? parsed.EvidenceLevel : "E0";
        if (string.CompareOrdinal(level, metadata["evidence_level"]!.GetValue<string>()) >= 0)
        {
            metadata["evidence_level"] = level;
            // An unknown access status never overwrites a stored one.
            if (parsed.AccessStatus != "unknown") metadata["access_status"] = parsed.AccessStatus;
        }
        // An unknown type is ignored, and a stored remote_mcp is kept rather than replaced by
        // packaged_mcp_server.
        if (parsed.ResourceType != "unknown" && !(metadata["resource_type"]?.GetValue<string>() == "remote_mcp" && parsed.ResourceType == "packaged_mcp_server"))
            metadata["resource_type"] = parsed.ResourceType;
        // Claims are merged by structural equality, so re-running the same parse adds no
        // duplicates while new claims are appended.
        var claims = (metadata["claims"] as JsonArray ?? []).DeepClone().AsArray();
        foreach (var claim in parsed.Claims) if (!claims.Any(c => JsonNode.DeepEquals(c, claim))) claims.Add(claim?.DeepClone());
        metadata["claims"] = claims;
        // Auth methods are unioned and deduplicated with unknown removed, and unknown is written
        // back only when the union is empty; for example, stored [unknown] plus parsed [oauth]
        // gives [oauth].
        var methods = (metadata["auth_methods"] as JsonArray ?? [])
            .Select(n => n!.GetValue<string>()).Concat(parsed.AuthMethods).Where(x => x != "unknown").Distinct().ToArray();
        metadata["auth_methods"] = JsonSerializer.SerializeToNode(methods.Length == 0 ? new[] { "unknown" } : methods, Json.Options);
        // Pricing claims, except pricing_excerpt claims from explicit_pricing_text, become (scope,
        // field, value) triples. Plan feature tables give a feature:NAME field with the inner
        // value, price tables give price with the inner price when present, and anything else
        // gives price with the raw value as JSON text.
        var pricingClaims = claims.OfType<JsonObject>().Where(
            c => c["field"]?.GetValue<string>() is "pricing" or "pricing_excerpt").Where(c => c["field"]?.GetValue<string>() != "pricing_excerpt" || c["extraction_rule"]?.GetValue<string>() != "explicit_pricing_text").Select(c =>
            {
                var rule = c["extraction_rule"]?.GetValue<string>();
                var raw = c["value"];
                string? feature = rule == "explicit_plan_feature_table" && raw is JsonObject rawObject ? rawObject["feature"]?.GetValue<string>() : null;
                var value = feature is null
                    ? (rule == "explicit_plan_price_table" && raw is JsonObject p ? p["price"] ?? raw : raw)
                    : (raw as JsonObject)?["value"];
                // A missing scope becomes unspecified and a missing value becomes the text null,
                // so claims without values still take part in the comparison.
                return (Scope: c["scope"]?.GetValue<string>() ?? "unspecified",
                    Field: feature is null ? "price" : "feature:" + feature.ToUpperInvariant(),
                    Value: value?.ToJsonString() ?? "null");
            }).ToArray();
        // Two claims with the same scope and field but different serialized values set pricing to
        // conflict, which takes precedence over the parsed pricing; for example, two price claims
        // for one scope with values 10 and 12 give conflict.
        if (pricingClaims.GroupBy(c => (c.Scope, c.Field)).Any(g => g.Select(c => c.Value).Distinct().Count() > 1))
            metadata["pricing"] = "conflict";
        else if (parsed.Pricing != "unknown") metadata["pricing"] = parsed.Pricing;
        // This is set to the version after the one the lease expected, and it is written inside
        // the metadata that the correction below publishes.
        metadata["last_good_version"] = lease.ExpectedVersion + 1;
        AddProfile(metadata, parsed.Endpoint, level, parsed.AccessStatus,
            parsed.Capabilities, parsed.MetadataComplete);
        // When baseline_identity is set, the stored title and summary win over parsed ones, and a
        // parsed description only fills a stored description that is blank.
        var overriddenIdentity = metadata["baseline_identity"]?.GetValue<bool>() ?? false;
        var unknowns = body["unknowns"]!.DeepClone().AsArray();
        // The fixed note is added once, and only while fewer than 30 unknowns are stored, so
        // repeated runs do not grow the list.
        if (unknowns.Count < 30 && !unknowns.Any(n => n?.GetValue<string>() == "业务调用未运行；未明确声明的认证、价格、输入输出保持 unknown。"))
            unknowns.Add("业务调用未运行；未明确声明的认证、价格、输入输出保持 unknown。");
        // Title and summary go through TrimPublicText with limits 80 and 260, and description with
        // 5000; a null parsed title or summary falls back to the stored text.
        var publicFields = new JsonObject
        {
            ["title"] = TrimPublicText(overriddenIdentity ? body["title"]!.GetValue<string>() : parsed.Title ?? body["title"]!.GetValue<string>(), 80),
            ["summary"] = TrimPublicText(overriddenIdentity ? body["summary"]!.GetValue<string>() : parsed.Summary ?? body["summary"]!.GetValue<string>(), 260),
            ["unknowns"] = unknowns
        };
        if (parsed.Description is not null && (!overriddenIdentity || string.IsNullOrWhiteSpace(body["description"]?.GetValue<string>())))
            publicFields["description"] = TrimPublicText(parsed.Description, 5000);
        // The request id is derived from the source id, version and record key together with the
        // serialized parsed data, so any change in the parse yields a different id.
        var envelope = JsonSerializer.SerializeToElement(new Ed(
            "programmatic-organize-" + Hash(source.SourceId + source.SourceVersion + source.RecordKey + Json.String(parsed)),
            true, id, lease.ExpectedVersion, publicFields,
            [source.Url],
            "Deterministic extraction from captured evidence; no model or capability execution."), Json.Options);
        // The callback edits the body being published: it swaps in the merged metadata and marks
        // library_material organized, with semantic_state set to classified unless the category is
        // unknown.
        var result = WritePublicCorrectionIn(db, tx, envelope, origin, b => { b["programmatic"] = metadata; b["library_material"] ??= new JsonObject(); b["library_material"]!["organization"] = "organized";
            b["library_material"]!["semantic_state"] = parsed.SemanticCategory == "unknown" ? "unknown" : "classified";
            b["library_material"]!["semantic_category"] = parsed.SemanticCategory; }, PublicContributionPolicy.CapturedPublic);
        // The correction must have ended published, checked under
        // programmatic_correction_conflict, before the lease and job rows are touched.
        MaterialNeed(result.Body["status"]!.GetValue<string>() == "published", "programmatic_correction_conflict");
        // Only progress, semantic state, category and timestamp change here; the token, worker and
        // lease columns keep their values.
        Run(db, tx, "UPDATE library_organization SET progress='organized',semantic_state=$semantic,semantic_category=$category,updated_at=$at WHERE service_id=$id",
            ("$semantic", parsed.SemanticCategory == "unknown" ? "unknown" : "classified"), ("$category", parsed.SemanticCategory),
            ("$at", DateTimeOffset.UtcNow.ToString("O")), ("$id", id));
        // Every parse job for this source key is marked done, with no filter on resource_id.
        Run(db, tx, "UPDATE programmatic_jobs SET state='done' WHERE kind='parse' AND source_id=$source AND source_version=$version AND record_key=$record",
            ("$source", source.SourceId), ("$version", source.SourceVersion), ("$record", source.RecordKey));
        // The after snapshot is taken once all writes are done, so the callback sees both sides of
        // the change.
        if (recordSuccess is not null)
            recordSuccess(db, tx, new("organization", beforeResource, ProgrammaticMarkIn(db, tx, id)));
        tx.Commit();
        return true;
    }

    /// <summary>
    /// Under the same three checks as CompleteProgrammatic, this blocks the parse job with
    /// contribution_invalid and fully releases the lease. recordRejection runs in every case and is
    /// told whether the checks passed, so its record commits even when nothing was released.
    /// </summary>
    internal bool RejectProgrammaticValidation(
        LibraryOrganizationLease lease, ProgrammaticSourceInput source,
        Action<SqliteConnection, SqliteTransaction, bool> recordRejection)
    {
        using var db = store.Open();
        using var tx = db.BeginTransaction(deferred: false);
        var id = lease.ServiceId;
        var accepted = Convert.ToInt64(Scalar(db, tx,
            "SELECT count(*) FROM library_organization WHERE service_id=$id AND material_id=$material AND progress='organizing' AND token=$token AND generation=$generation AND worker=$worker AND lease_until_ms>$now AND expected_version=$version",
            ("$id", id), ("$material", lease.MaterialId), ("$token", lease.Token), ("$generation", lease.Generation),
            ("$worker", lease.Worker), ("$now", DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()), ("$version", lease.ExpectedVersion))) == 1
            && Active(db, tx, id).Version == lease.ExpectedVersion
            && Convert.ToInt64(Scalar(db, tx,
                "SELECT count(*) FROM programmatic_sources WHERE source_id=$source AND source_version=$version AND record_key=$record AND resource_id=$id AND material_id=$material AND latest=1",
                ("$source", source.SourceId), ("$version", source.SourceVersion), ("$record", source.RecordKey), ("$id", id),
                ("$material", lease.MaterialId))) == 1;
        if (accepted)
        {
            Run(db, tx,
                "UPDATE programmatic_jobs SET state='blocked',error='contribution_invalid' WHERE kind='parse' AND source_id=$source AND source_version=$version AND record_key=$record AND resource_id=$id",
                ("$source", source.SourceId), ("$version", source.SourceVersion), ("$record", source.RecordKey), ("$id", id));
            // Unlike the not-organizable branch of CompleteProgrammatic, this also clears the
            // worker, claim request id and expiry.
            Run(db, tx,
                "UPDATE library_organization SET progress='unorganized',token=NULL,worker=NULL,claim_request_id=NULL,lease_until_ms=NULL,updated_at=$at WHERE service_id=$id",
                ("$at", DateTimeOffset.UtcNow.ToString("O")), ("$id", id));
        }
        recordRejection(db, tx, accepted);
        tx.Commit();
        return accepted;
    }

    /// <summary>
    /// A read without a version replaces the stored processing_status of a card with programmatic
    /// data by the live one; a versioned read returns the stored state unchanged.
    /// </summary>
    internal JsonObject ReadProgrammatic(string id, string? origin, int? version)
    {
        var result = CapabilityReadProjection.Programmatic(ReadCapabilityVersion(id, origin, version));
        if (!version.HasValue && result["programmatic"] is JsonObject)
        {
            var current = ReadCurrentProgrammaticProcessing(
                id, result["version"]!.GetValue<int>(),
                result["processing_status"]!.GetValue<string>());
            result["current_processing"] = current;
            result["processing_status"] = current["processing_status"]!.DeepClone();
            result["processing_scope"] = "current_live_state";
        }
        return result;
    }

    /// <summary>
    /// Runs without a transaction and handles a database lacking library_organization by reporting
    /// fixedStatus with no active lease.
    /// </summary>
    internal JsonObject ReadCurrentProgrammaticProcessing(
        string id, int version, string fixedStatus)
    {
        using var db = store.Open();
        var organizationTable = Convert.ToInt64(Scalar(
            db, null,
            "SELECT count(*) FROM sqlite_master WHERE type='table' AND name='library_organization'")) > 0;
        // Processing is reported only when an unexpired organizing lease expects this exact
        // version and the service row is still at it; a lease for version 4 while the card is at 5
        // reports fixedStatus.
        var active = organizationTable && Convert.ToInt64(Scalar(
            db, null,
            "SELECT count(*) FROM library_organization o JOIN services s ON s.id=o.service_id WHERE o.service_id=$id AND o.progress='organizing' AND o.lease_until_ms>$now AND o.expected_version=$version AND s.version=$version",
            ("$id", id), ("$version", version),
            ("$now", DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()))) == 1;
        return new()
        {
            ["card_version"] = version,
            ["processing_status"] = active ? "processing" : fixedStatus,
            ["active_lease"] = active,
            ["scope"] = "current_editing_lease_not_fixed_version_evidence"
        };
    }

    /// <summary>
    /// Returns the id that owns strongKey: the given id once confirmed, or the canonical resource
    /// after this id is merged into it as an alias. A repeat call that finds the confirmation or
    /// alias already in place commits without writing.
    /// </summary>
    internal string ConfirmProgrammaticIdentity(
        string id, string strongKey, string ownerEvidence, string origin)
    {
        // Both inputs go through Rules.Text, with bounds 4 and 400 for the key and 4 and 1000 for
        // the evidence, before the database is opened.
        Rules.Text(strongKey, 4, 400, "strong_identity_key");
        Rules.Text(ownerEvidence, 4, 1000, "owner_evidence_ref");
        using var db = store.Open();
        using var tx = db.BeginTransaction(deferred: false);
        // A key not yet registered makes the given id the canonical one.
        var canonical = Scalar(db, tx, "SELECT resource_id FROM programmatic_identity_keys WHERE identity_key=$key",
            ("$key", strongKey)) as string ?? id;
        // Body reads the current public body and fails with a 404 not_found when the resource has
        // no row.
        JsonObject Body(string resource) => JsonNode.Parse((string?)Scalar(db, tx,
            "SELECT body_json FROM public_capabilities WHERE service_id=$id", ("$id", resource))
            ?? throw Fault("not_found", "Resource not found.", 404))!.AsObject();
        // Write publishes a correction that replaces only programmatic, re-sending the current
        // unknowns and source URL, against the resource's active version at the moment it is
        // called.
        void Write(string resource, JsonObject metadata, string reason)
        {
            var current = Body(resource);
            var envelope = JsonSerializer.SerializeToElement(new Ed(
                "programmatic-identity-" + Hash(resource + strongKey + ownerEvidence), true,
                resource, Active(db, tx, resource).Version,
                new JsonObject { ["unknowns"] = current["unknowns"]!.DeepClone() }, [current["source_url"]!.GetValue<string>()], reason), Json.Options);
            var result = WritePublicCorrectionIn(db, tx, envelope, origin, s => s["programmatic"] = metadata, PublicContributionPolicy.CapturedPublic);
            MaterialNeed(result.Body["status"]!.GetValue<string>() == "published", "programmatic_identity_conflict");
        }
        var body = Body(id);
        var metadata = body["programmatic"]!.AsObject();
        if (canonical == id && metadata["identity_status"]?.GetValue<string>() == "confirmed" && metadata["strong_identity_key"]?.GetValue<string>() == strongKey)
        { tx.Commit(); return id; }
        if (canonical != id && metadata["alias_to"]?.GetValue<string>() == canonical)
        { tx.Commit(); return canonical; }
        // When merging into canonical, missing profiles are added, and a profile with the same
        // profile_id replaces the existing one only at a strictly higher evidence level, so E2
        // replaces E1 but E1 never replaces E2.
        if (canonical != id)
        {
            var canonicalVersion = Active(db, tx, canonical).Version;
            var canonicalMetadata = Body(canonical)["programmatic"]!.DeepClone().AsObject();
            foreach (var profile in metadata["profiles"]!.AsArray().OfType<JsonObject>())
            {
                var existing = canonicalMetadata["profiles"]!.AsArray().OfType<JsonObject>().FirstOrDefault(x => x["profile_id"]!.GetValue<string>() == profile["profile_id"]!.GetValue<string>());
                if (existing is null) canonicalMetadata["profiles"]!.AsArray().Add(profile.DeepClone());
                else if (string.CompareOrdinal(profile["evidence_level"]!.GetValue<string>(), existing["evidence_level"]!.GetValue<string>()) > 0)
                    canonicalMetadata["profiles"]!.AsArray()[canonicalMetadata["profiles"]!.AsArray().IndexOf(existing)] = profile.DeepClone();
            }
            // The overall level and access status move over only when this resource's level is
            // strictly higher, and each source id is appended if not already present.
            if (string.CompareOrdinal(metadata["evidence_level"]!.GetValue<string>(), canonicalMetadata["evidence_level"]!.GetValue<string>()) > 0)
            { canonicalMetadata["evidence_level"] = metadata["evidence_level"]!.DeepClone(); canonicalMetadata["access_status"] = metadata["access_status"]!.DeepClone(); }
            foreach (var source in metadata["source_ids"]!.AsArray())
                if (!canonicalMetadata["source_ids"]!.AsArray().Any(x => x?.GetValue<string>() == source?.GetValue<string>())) canonicalMetadata["source_ids"]!.AsArray().Add(source!.DeepClone());
            // canonicalVersion was read before this write, so the alias row records the target
            // version as it stood before the merge.
            Write(canonical, canonicalMetadata, "Verified strong identity mapping; retain source observations and both historical IDs.");
            var alias = metadata.DeepClone().AsObject();
            alias["alias_to"] = canonical; alias["identity_status"] = "alias";
            Write(id, alias, "Preserve this ID as a reversible strong-evidence alias; no history deleted.");
            // The alias version comes from the body read at the start, which is the version before
            // the alias correction.
            Run(db, tx, "INSERT INTO programmatic_identity_aliases VALUES($alias,$target,'verified_owner_service_mapping',$evidence,$version,$at,0,$targetVersion)",
                ("$alias", id), ("$target", canonical), ("$evidence", ownerEvidence), ("$version", body["version"]!.GetValue<int>()),
                ("$at", DateTimeOffset.UtcNow.ToString("O")), ("$targetVersion", canonicalVersion));
        }
        else
        {
            // Confirmation clears possible_same_as and registers the key, so later calls with the
            // same key resolve to this id.
            var updated = metadata.DeepClone().AsObject();
            updated["identity_status"] = "confirmed"; updated["strong_identity_key"] = strongKey; updated["owner_evidence_ref"] = ownerEvidence;
            updated["possible_same_as"] = new JsonArray(); Write(id, updated, "Verified owner/service identity; preserve existing E2 without new observations.");
            Run(db, tx, "INSERT INTO programmatic_identity_keys VALUES($key,$id,'verified_owner_service_mapping',$evidence)",
                ("$key", strongKey), ("$id", id), ("$evidence", ownerEvidence));
        }
        tx.Commit();
        return canonical;
    }
    /// <summary>
    /// The public correction envelope the programmatic paths write; with Json.Options its names are
    /// exactly the correction fields request_id, public_intake, service_id, expected_version,
    /// changes, source_urls and reason.
    /// </summary>
    private sealed record Ed(string RequestId, bool PublicIntake, string ServiceId, int ExpectedVersion, JsonObject Changes, string[] SourceUrls, string Reason);
}
