/*
 * Builds a read-only sampling report for one run from a SQLite catalog, returned as JSON. It
 * replays the run's events to learn which resource version each resource reached, links committed
 * fetches, E2 jobs and failures to source records and published revisions, sorts them into eight
 * categories, and returns up to two fixed-order samples per category. Read opens the database and
 * a deferred transaction, then hands off to ReadIn. ReadIn's local functions share the versions
 * map, the binding list, the view cache and the per-category choices. The versions map must be
 * complete before any binding is built. Database, JSON and revision-mismatch errors produce an
 * "unavailable" report instead of escaping.
 */
using System.Data.Common;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;

namespace DaldeLio;

internal static class ProgrammaticRunSampling
{
    private const string Schema = "pelnoro.programmatic-run-sampling.v1";
    /// <summary>
    /// The array order sets the order of the output categories. Eight categories with at most two
    /// samples each give the reported maximum of 16.
    /// </summary>
    private static readonly string[] Categories =
    [
        "unorganized", "organized", "E1", "E2", "auth_required", "unknown", "duplicate", "failed"
    ];

    /// <summary>
    /// One programmatic_jobs row. Body is null when body_json does not parse to a JSON object.
    /// </summary>
    private sealed record Job(
        string Id, string Kind, string State, string? SourceId, string? SourceVersion,
        string? RecordKey, string? ResourceId, string Artifact, string? Error, JsonObject? Body);
    private sealed record Event(long Sequence, string JobId, string Kind, JsonObject? Body);
    /// <summary>
    /// Links a job to a source record and a fixed resource revision. Version 0 means no version is
    /// known. Proof is a label recording how the link was derived, and it is copied into each
    /// sample.
    /// </summary>
    private sealed record Binding(
        string JobId, string? RequestId, string? ResourceId, int Version, string? SourceId,
        string? SourceVersion, string? RecordKey, string? MaterialId, string? Artifact,
        string? Sha, long Sequence, string Proof);
    /// <summary>
    /// Fields read from one stored revision body. Raw is the exact JSON text, which is hashed into
    /// fixed_body_sha256.
    /// </summary>
    private sealed record View(
        string? Raw, string? Progress, string? Evidence, string? Access, string? E2Profile,
        string? AuthProfile);

    /// <summary>
    /// Returns a report on every handled path. A bad run id or a failed read gives an all-empty
    /// report, so callers never see the listed exception types.
    /// </summary>
    internal static JsonObject Read(ProgrammaticCatalog catalog, string runId)
    {
        // Ids that are blank or longer than 64 characters are rejected before the database is
        // opened. A null id is reported as an empty string.
        if (string.IsNullOrWhiteSpace(runId) || runId.Length > 64)
            return Empty(runId ?? "", "unavailable", "run_id_invalid");
        try
        {
            // Opened read-only and without pooling, so disposing the connection releases the file.
            using var db = new SqliteConnection(new SqliteConnectionStringBuilder
            {
                DataSource = catalog.Database,
                Mode = SqliteOpenMode.ReadOnly,
                Pooling = false
            }.ToString());
            db.Open();
            // A deferred transaction takes its read snapshot at the first query. Every later query
            // in ReadIn then sees that same state of the catalog.
            using var tx = db.BeginTransaction(deferred: true);
            return ReadIn(db, tx, runId);
        }
        catch (Exception exception) when (exception is SqliteException or JsonException or
            InvalidOperationException or ArgumentException or FormatException or OverflowException)
        {
            // A mismatch thrown by ViewOf also ends up here as InvalidOperationException, so the
            // whole report becomes unavailable rather than partial.
            var result = Empty(runId, "unavailable", "sample_read_unavailable");
            result["error_type"] = exception.GetType().Name;
            return result;
        }
    }

    /// <summary>
    /// Returns "partial" status whenever some evidence could not be linked; the count is reported
    /// as insufficient_linkage_count.
    /// </summary>
    private static JsonObject ReadIn(SqliteConnection db, SqliteTransaction tx, string run)
    {
        // Jobs are keyed by job_id for the event lookups below. Events whose job is missing count
        // as insufficient linkage.
        var jobs = new Dictionary<string, Job>(StringComparer.Ordinal);
        var events = new List<Event>();
        using (var cmd = Query(db, tx, """
SELECT job_id,kind,state,source_id,source_version,record_key,resource_id,
artifact_path,error,body_json FROM programmatic_jobs WHERE run_id=$run ORDER BY job_id
""", ("$run", run)))
        using (var row = cmd.ExecuteReader())
            while (row.Read())
                jobs[row.GetString(0)] = new(
                    row.GetString(0), row.GetString(1), row.GetString(2), Cell(row, 3),
                    Cell(row, 4), Cell(row, 5), Cell(row, 6), row.GetString(7),
                    Cell(row, 8), Object(row.GetString(9)));
        using (var cmd = Query(db, tx, """
SELECT sequence,job_id,kind,body_json FROM programmatic_events
WHERE run_id=$run ORDER BY sequence
""", ("$run", run)))
        using (var row = cmd.ExecuteReader())
            while (row.Read())
                events.Add(new(
                    row.GetInt64(0), row.GetString(1), row.GetString(2), Object(row.GetString(3))));

        // Maps each resource_id to the version the run left it at. Events are replayed in sequence
        // order, so a later mutation overwrites an earlier one. A publication's card_version is
        // used only when nothing has set that resource yet. For example, a publication with
        // card_version 2 followed by a mutation to version 3 leaves 3.
        var versions = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var evt in events)
        {
            ApplyMutation(evt.Body?["mutation"]);
            if (evt.Body?["publications"] is JsonArray published)
                foreach (var publication in published.OfType<JsonObject>())
                {
                    ApplyMutation(publication["mutation"]);
                    var resource = Text(publication, "resource_id");
                    var version = Integer(publication, "card_version");
                    if (resource != null && version > 0) versions.TryAdd(resource, version);
                }
        }

        var bindings = new List<Binding>();
        var duplicates = new List<Binding>();
        var insufficient = 0;
        var legacyProceedings = 0;
        // Each fetch_committed event becomes one binding per publication. An event with no
        // publications array takes the legacy path instead.
        foreach (var evt in events.Where(e => e.Kind == "fetch_committed"))
        {
            if (!jobs.TryGetValue(evt.JobId, out var job)) { insufficient++; continue; }
            if (evt.Body?["publications"] is not JsonArray published)
            {
                legacyProceedings++;
                // On the legacy path the binding has no source identity, so ResolveSourceBinding
                // adds its matches to bindings itself and returns null. Legacy fetches with no
                // match are not counted as insufficient.
                ResolveSourceBinding(Bind(job, null, evt.Sequence, "legacy_fetch"),
                    Text(job.Body?["receipt"], "original_url"));
                continue;
            }
            foreach (var publication in published.OfType<JsonObject>())
            {
                var binding = Bind(job, publication, evt.Sequence, proof: "fetch_committed.publications");
                var resolved = ResolveSourceBinding(binding);
                // Publications that do not resolve to a consistent source row are counted as
                // insufficient and left out of the samples.
                if (resolved == null) { insufficient++; continue; }
                bindings.Add(resolved);
                // Duplicates are copied under their own proof label. They stay in bindings as
                // well, so they can also qualify for other categories.
                if (Flag(publication, "duplicate"))
                    duplicates.Add(resolved with { Proof = "persisted_publication_duplicate" });
            }
        }
        // Each E2 job is bound through a synthetic publication built from its own columns, with
        // sequence 0, which the samples show as no event sequence.
        foreach (var job in jobs.Values.Where(j => j.Kind == "e2"))
        {
            var resolved = Bind(job, new JsonObject
            {
                ["resource_id"] = job.ResourceId,
                ["source_id"] = job.SourceId,
                ["source_version"] = job.SourceVersion,
                ["record_key"] = job.RecordKey
            }, 0, "this_run_e2_job");
            resolved = ResolveSourceBinding(resolved);
            if (resolved == null) insufficient++;
            else bindings.Add(resolved);
        }

        // Caches revision views by (resource, version). A null entry records a lookup that found
        // no usable revision.
        var views = new Dictionary<(string, int), View?>();
        // For each category, maps a dedupe key (see Add) to the chosen binding and its profile,
        // phase and error.
        var choices = Categories.ToDictionary(c => c, _ => new Dictionary<string, (
            Binding Binding, string? Profile, string? Phase, string? Error)>(StringComparer.Ordinal),
            StringComparer.Ordinal);

        // Bindings are visited in BindingKey order, so the results do not depend on event order.
        foreach (var binding in bindings.OrderBy(BindingKey, StringComparer.Ordinal))
        {
            var view = ViewOf(binding);
            if (view == null) { insufficient++; continue; }
            if (view.Progress is "unorganized" or "organized")
                Add(view.Progress, binding);
            if (view.Evidence is "E1" or "E2")
                Add(view.Evidence, binding, view.Evidence == "E2" ? view.E2Profile : null);
            // A resource is counted as auth_required either by its top-level access status or by
            // any profile that requires auth.
            if (view.Access == "auth_required" || view.AuthProfile != null)
                Add("auth_required", binding, view.AuthProfile);
            if (view.Access == "unknown")
                Add("unknown", binding);
        }
        foreach (var binding in duplicates)
            Add("duplicate", binding);

        var failedJobs = new HashSet<string>(StringComparer.Ordinal);
        // Each failure event is attached to the lowest-keyed binding of the same job. The binding
        // must match the event's resource_id and source_id wherever the event gives them. The
        // event sequence replaces the binding's own.
        foreach (var evt in events.Where(e => e.Kind is "contribution_rejected" or "source_parse_failed" or "source_failed"))
        {
            if (!jobs.TryGetValue(evt.JobId, out var job)) { insufficient++; continue; }
            var bound = bindings.Where(b => b.JobId == job.Id &&
                (Text(evt.Body, "resource_id") is not string r || b.ResourceId == r) &&
                (Text(evt.Body, "source_id") is not string s || b.SourceId == s))
                .OrderBy(BindingKey, StringComparer.Ordinal).ToArray();
            // When no binding matches, the event body itself is treated as the publication, so its
            // resource_id and source_id still appear in the sample.
            var source = bound.FirstOrDefault() ?? Bind(
                job, evt.Body, evt.Sequence, "source_only_failure");
            // Phase and error are passed through Code, so free-form or overlong text becomes null
            // in the output.
            Add("failed", source with { Sequence = evt.Sequence }, null,
                Code(Text(evt.Body, "phase")), Code(Text(evt.Body, "error")));
            failedJobs.Add(job.Id);
        }
        // Blocked jobs with an error but no failure event are still reported, with the job kind in
        // the phase slot. Jobs already reported by an event are skipped so each one appears only
        // once.
        foreach (var job in jobs.Values.Where(j => j.State == "blocked" && j.Error != null && !failedJobs.Contains(j.Id)))
            Add("failed", Bind(job, null, 0, "terminal_blocked_job"), null, job.Kind, Code(job.Error));

        var selected = new JsonArray();
        var selectedTotal = 0;
        foreach (var category in Categories)
        {
            // Takes the two lowest entries by BindingKey. available_count still reports every
            // distinct entry in the category.
            var any = choices[category].Values.OrderBy(v => BindingKey(v.Binding), StringComparer.Ordinal)
                .Take(2).ToArray();
            selectedTotal += any.Length;
            selected.Add(new JsonObject
            {
                ["category"] = category,
                ["available_count"] = choices[category].Count,
                ["samples"] = new JsonArray(any.Select(Sample).ToArray()),
                ["missing_reason"] = any.Length == 0
                    ? category == "duplicate" && legacyProceedings > 0
                        ? "duplicate_evidence_not_persisted"
                        : "no_qualifying_evidence_in_this_run"
                    : null
            });
        }
        // Status is "partial" if any event, binding or view lacked linkage, even when every
        // category has samples.
        return new JsonObject
        {
            ["schema_version"] = Schema,
            ["run_id"] = run,
            ["status"] = insufficient > 0 ? "partial" : "available",
            ["scope"] = "this_run_persisted_evidence; fixed_versions_from_run_mutations_or_publications",
            ["sort_order"] = "resource_id,card_version,source_id,source_version,record_key,job_id,event_sequence",
            ["maximum_samples"] = 16,
            ["selected_total"] = selectedTotal,
            ["categories"] = selected,
            ["insufficient_linkage_count"] = insufficient,
            ["legacy_publication_events"] = legacyProceedings,
            ["unknown_predicate"] = "programmatic.access_status == unknown",
            ["source_requests"] = 0,
            ["business_records_changed"] = false,
            ["is_capability_execution_proof"] = false
        };

        // Records the version a mutation's "after" state reports. Entries without a resource_id or
        // with a version of 0 or less are ignored.
        void ApplyMutation(JsonNode? mutation)
        {
            var after = mutation?["after"];
            var resource = Text(after, "resource_id");
            var version = Integer(after, "version");
            if (resource != null && version > 0) versions[resource] = version;
        }

        // Builds a binding from job data and an optional publication. Request, artifact and sha
        // come from the job's receipt, with lease and job columns as fallbacks. A version from the
        // run's mutations takes precedence over the publication's card_version.
        Binding Bind(Job job, JsonObject? publication, long sequence, string proof)
        {
            var receipt = job.Body?["receipt"];
            var resource = Text(publication, "resource_id") ?? job.ResourceId;
            var version = resource != null && versions.TryGetValue(resource, out var exact)
                ? exact : Integer(publication, "card_version");
            return new Binding(job.Id, Text(receipt, "request_id") ?? Text(job.Body?["lease"], "request_id"),
                resource, version, Text(publication, "source_id"), Text(publication, "source_version"),
                Text(publication, "record_key"), Text(publication, "material_id"),
                Text(receipt, "artifact_path") ?? (job.Artifact.Length > 0 ? job.Artifact : null),
                Text(receipt, "sha256"), sequence, proof);
        }

        // With a full source identity, checks it against the first programmatic_sources row and
        // fills in the stored fields. A missing row or a conflicting resource, sha or artifact
        // returns null. Without that identity it takes the legacy join below.
        Binding? ResolveSourceBinding(Binding binding, string? originalUrl = null)
        {
            if (binding.SourceId != null && binding.SourceVersion != null && binding.RecordKey != null)
            {
                using var current = Query(db, tx, """
SELECT resource_id,material_id,artifact_path,body_json FROM programmatic_sources
WHERE source_id=$source AND source_version=$version AND record_key=$record
""", ("$source", binding.SourceId), ("$version", binding.SourceVersion),
                    ("$record", binding.RecordKey));
                using var row = current.ExecuteReader();
                if (!row.Read()) return null;
                var body = Object(row.GetString(3));
                var resource = Cell(row, 0);
                var sha = Text(body, "text_utf8_sha256");
                var artifact = row.GetString(2);
                if ((binding.ResourceId != null && binding.ResourceId != resource) ||
                    (binding.Sha != null && binding.Sha != sha) ||
                    (binding.Artifact != null && binding.Artifact != artifact))
                    return null;
                // A version from the run's mutations takes precedence over the one carried in from
                // Bind.
                var version = resource != null && versions.TryGetValue(resource, out var v)
                    ? v : binding.Version;
                return binding with { ResourceId = resource, Version = version,
                    MaterialId = Cell(row, 1), Artifact = artifact, Sha = sha };
            }
            // The legacy join needs the artifact, its sha and the original URL. Without any of
            // them nothing is linked.
            if (binding.Artifact == null || binding.Sha == null || originalUrl == null) return null;
            // Legacy payloads identify the artifact and fetched URL.
            using var rows = Query(db, tx, """
SELECT source_id,source_version,record_key,resource_id,material_id FROM programmatic_sources
WHERE artifact_path=$artifact AND json_extract(body_json,'$.text_utf8_sha256')=$sha
AND json_extract(body_json,'$.url')=$url ORDER BY source_id,source_version,record_key
""", ("$artifact", binding.Artifact), ("$sha", binding.Sha), ("$url", originalUrl));
            using var reader = rows.ExecuteReader();
            // Adds every matching source row, in source order. Resources the run never versioned
            // get version 0, and ViewOf later rejects them.
            while (reader.Read())
            {
                var resource = Cell(reader, 3);
                var version = resource != null && versions.TryGetValue(resource, out var v) ? v : 0;
                bindings.Add(binding with
                {
                    SourceId = reader.GetString(0), SourceVersion = reader.GetString(1),
                    RecordKey = reader.GetString(2), ResourceId = resource, Version = version,
                    MaterialId = Cell(reader, 4),
                    Proof = "legacy_fetch_source_join; run_version_may_be_unavailable"
                });
            }
            // Always null here, because matches were already appended to bindings. The legacy
            // caller discards this value.
            return null;
        }

        // Loads and caches the fixed revision for a binding. Null means no usable view.
        View? ViewOf(Binding b)
        {
            // Returns early without caching, because such bindings can never match a revision.
            if (b.ResourceId == null || b.Version <= 0) return null;
            var key = (b.ResourceId, b.Version);
            if (views.TryGetValue(key, out var cached)) return cached;
            using var current = Query(db, tx, "SELECT body_json FROM public_capability_revisions WHERE service_id=$id AND version=$version",
                ("$id", b.ResourceId), ("$version", b.Version));
            if (current.ExecuteScalar() is not string raw) { views[key] = null; return null; }
            var body = Object(raw);
            // The stored body must name the same service and version it was fetched under.
            // Otherwise the read is aborted instead of sampling a mismatched revision.
            if (Text(body, "service_id") != b.ResourceId || Integer(body, "version") != b.Version)
                throw new InvalidOperationException("Fixed sample revision binding mismatch.");
            var p = body?["programmatic"];
            // Bodies without the expected programmatic schema are cached as unusable, the same as
            // missing rows.
            if (Text(p, "schema_version") != "pelnoro.programmatic-resource.v1")
            {
                views[key] = null;
                return null;
            }
            string? e2 = null, auth = null;
            // Only the first E2 profile and the first auth_required profile are kept, in array
            // order.
            if (p?["profiles"] is JsonArray profiles)
                foreach (var profile in profiles.OfType<JsonObject>())
                {
                    if (Text(profile, "evidence_level") == "E2" && e2 == null) e2 = Text(profile, "profile_id");
                    if (Text(profile, "access_status") == "auth_required" && auth == null)
                        auth = Text(profile, "profile_id");
                }
            var value = new View(raw, Text(body?["library_material"], "organization"),
                Text(p, "evidence_level"), Text(p, "access_status"), e2, auth);
            views[key] = value;
            return value;
        }

        void Add(string category, Binding b, string? profile = null, string? phase = null, string? error = null)
        {
            // Duplicates and failures are kept per binding, phase and error. Other categories keep
            // one entry per fixed revision. For example, two jobs binding resource "a" at version
            // 3 leave a single "organized" entry.
            var key = category is "duplicate" or "failed"
                ? BindingKey(b) + "\n" + phase + "\n" + error
                : b.ResourceId + "\n" + b.Version;
            // On a key collision the binding with the lower BindingKey wins, so the choice does
            // not depend on insertion order.
            if (!choices[category].TryGetValue(key, out var existing) ||
                string.CompareOrdinal(BindingKey(b), BindingKey(existing.Binding)) < 0)
                choices[category][key] = (b, profile, phase, error);
        }

        // Builds one sample. insufficient_evidence lists which parts of the link are missing.
        JsonObject Sample((Binding Binding, string? Profile, string? Phase, string? Error) value)
        {
            var b = value.Binding;
            // Served from the view cache for bindings already seen. Duplicate and failure bindings
            // may query the revision here for the first time.
            var view = ViewOf(b);
            var missing = new JsonArray();
            if (b.ResourceId == null) missing.Add("no_published_resource");
            else if (view == null) missing.Add("fixed_revision_unavailable");
            if (b.SourceId == null || b.SourceVersion == null || b.RecordKey == null)
                missing.Add("source_identity_unavailable");
            if (b.Artifact == null || b.Sha == null) missing.Add("artifact_receipt_unavailable");
            return new JsonObject
            {
                ["resource_id"] = b.ResourceId,
                ["card_version"] = view == null ? null : (JsonNode)b.Version,
                ["profile_id"] = value.Profile,
                ["source_id"] = b.SourceId,
                ["source_version"] = b.SourceVersion,
                ["record_key"] = b.RecordKey,
                ["material_id"] = b.MaterialId,
                ["job_id"] = b.JobId,
                ["request_id"] = b.RequestId,
                ["artifact_path"] = b.Artifact,
                ["artifact_sha256"] = b.Sha,
                ["artifact_verification"] = "persisted_metadata_binding_only; file_not_reread",
                ["fixed_body_sha256"] = view == null ? null
                    : Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(view.Raw!))),
                ["processing_status"] = view?.Progress,
                ["evidence_level"] = view?.Evidence,
                ["access_status"] = view?.Access,
                ["phase"] = value.Phase,
                ["error_code"] = value.Error,
                ["evidence_event_sequence"] = b.Sequence > 0 ? (JsonNode)b.Sequence : null,
                ["binding_proof"] = b.Proof,
                ["insufficient_evidence"] = missing
            };
        }
    }

    /// <summary>
    /// Version and sequence are zero-padded so that ordinal string order matches numeric order. For
    /// example, version 7 becomes "0000000007" and sorts before "0000000012", whereas unpadded "12"
    /// would sort before "7".
    /// </summary>
    private static string BindingKey(Binding b)
        => string.Join('\n',
            b.ResourceId ?? "", b.Version.ToString("D10", CultureInfo.InvariantCulture),
            b.SourceId ?? "", b.SourceVersion ?? "", b.RecordKey ?? "",
            b.JobId, b.Sequence.ToString("D20", CultureInfo.InvariantCulture));

    /// <summary>
    /// Binds the parameters and enlists the command in the read transaction. The caller disposes
    /// the command.
    /// </summary>
    private static SqliteCommand Query(SqliteConnection db, SqliteTransaction tx, string sql,
        params (string Name, object? Value)[] args)
    {
        var cmd = db.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = sql;
        // Null values are sent as DBNull.Value, because the provider does not accept a bare null
        // parameter value.
        foreach (var (name, value) in args) cmd.Parameters.AddWithValue(name, value ?? DBNull.Value);
        return cmd;
    }

    /// <summary>
    /// The same shape as a normal report, with every category empty and carrying the given reason.
    /// </summary>
    private static JsonObject Empty(string run, string state, string reason)
        => new()
        {
            ["schema_version"] = Schema,
            ["run_id"] = run,
            ["status"] = state,
            ["reason_code"] = reason,
            ["scope"] = "this_run_persisted_evidence",
            ["maximum_samples"] = 16,
            ["selected_total"] = 0,
            ["source_requests"] = 0,
            ["business_records_changed"] = false,
            ["categories"] = new JsonArray(Categories.Select(c => new JsonObject
            {
                ["category"] = c,
                ["available_count"] = 0,
                ["samples"] = new JsonArray(),
                ["missing_reason"] = reason
            }).ToArray())
        };

    /// <summary>
    /// True only for a JSON boolean true. Strings and numbers count as false.
    /// </summary>
    private static bool Flag(JsonNode? node, string key)
        => node?[key] is JsonValue value && value.TryGetValue<bool>(out var active) && active;

    /// <summary>
    /// Non-string values and blank strings both read as null.
    /// </summary>
    private static string? Text(JsonNode? node, string key)
        => node?[key] is JsonValue value && value.TryGetValue<string>(out var text) && !string.IsNullOrWhiteSpace(text)
            ? text : null;

    /// <summary>
    /// Values that are missing, not an int, or not positive all read as 0. Callers therefore treat
    /// 0 as "no version".
    /// </summary>
    private static int Integer(JsonNode? node, string key)
        => node?[key] is JsonValue value && value.TryGetValue<int>(out var number) && number > 0
            ? number : 0;

    /// <summary>
    /// Non-null cells that are not strings also read as null.
    /// </summary>
    private static string? Cell(SqliteDataReader row, int index)
        => row.IsDBNull(index) ? null : row.GetValue(index) as string;

    /// <summary>
    /// Unparseable text and JSON that is not an object both give null.
    /// </summary>
    private static JsonObject? Object(string raw)
    {
        try { return JsonNode.Parse(raw) as JsonObject; }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// Accepts 1 to 160 characters drawn from ASCII letters, digits and the characters _ - . : and
    /// returns null for anything else.
    /// </summary>
    private static string? Code(string? text)
        => text is { Length: > 0 and <= 160 }
           && text.All(c => char.IsAsciiLetterOrDigit(c) || c is '_' or '-' or '.' or ':')
            ? text : null;
}
