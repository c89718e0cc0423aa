/*
 * Decides, from a read-only SQLite database, which reader capability a target assembly must
 * declare, then checks the assembly's SHA-256 digest and its AssemblyMetadata attributes against
 * that decision. It also maps the research HTTP endpoints. TryRun is the command-line entry: it
 * validates arguments, calls Check and prints one JSON review. Check probes the meta table and
 * each schema domain through the Has*Domain helpers and chooses the highest-ranked capability
 * present. It then rewinds the assembly stream before every Declares call. Map gives each POST
 * route the same Guard and Read steps ahead of its catalog action, and a shared rate-limit policy.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Data.Sqlite;
using System.Text;
using System.Text.Json;

namespace DaldeLio;

public static partial class IntentReaderCompatibility
{
    /// <summary>
    /// Baseline privacy capability; it is also the required value when no newer domain is detected,
    /// and its declaration is paired with the private MetadataKey below.
    /// </summary>
    public const string Capability = "pelnoro.intent-privacy.v1";
    public const string EmailCapability = "pelnoro.intent-privacy.v2";
    public const string EmailMetadataKey = "CalbeNix.Directory.IntentEmailReader";
    public const string PublicationCapability = "pelnoro.intent-publication.v1";
    public const string PublicationMetadataKey = "CalbeNix.Directory.PublicationEligibilityReader";
    public const string ContentCapability = "pelnoro.content-moderation.v1";
    public const string ContentMetadataKey = "CalbeNix.Directory.ContentModerationReader";
    public const string BackfillSelectionCapability = "pelnoro.content-backfill.v2";
    public const string BackfillSelectionMetadataKey = "CalbeNix.Directory.ContentBackfillSelectionReader";
    public const string CatalogSourceCapability = "pelnoro.catalog-source.v1";
    public const string CatalogSourceMetadataKey = "CalbeNix.Directory.CatalogSourceReader";
    public const string CatalogEvidenceCapability = "pelnoro.catalog-evidence.v1";
    public const string CatalogEvidenceMetadataKey = "CalbeNix.Directory.CatalogEvidenceReader";
    public const string CandidateEvidenceCapability = "pelnoro.candidate-evidence.v1";
    public const string CandidateEvidenceMetadataKey = "CalbeNix.Directory.CandidateEvidenceReader";
    private const string MetadataKey = "CalbeNix.Directory.IntentPrivacyReader";

    /// <summary>
    /// Returns true only for the seven listed strings; null, BackfillSelectionCapability and any
    /// other value return false.
    /// </summary>
    public static bool SupportsFloor(string? floor) =>
        floor is Capability or EmailCapability or CatalogSourceCapability or
            PublicationCapability or ContentCapability or CandidateEvidenceCapability or
            CatalogEvidenceCapability;

    /// <summary>
    /// Returns false when neither the meta marker nor any of the four tables exists. It throws when
    /// the marker is not "1", when only some tables exist, or when any listed column is missing. It
    /// returns true only when everything is present; extra columns are tolerated.
    /// </summary>
    internal static bool HasEmailDomain(SqliteConnection db, SqliteTransaction tx)
    {
        // Binds each query to the caller's transaction and folds DBNull into null, so a missing
        // row and a NULL value look the same.
        object? Scalar(string sql, params (string n, object? v)[] p)
        { using var c = Store.Cmd(db, sql, p); c.Transaction = tx; var v = c.ExecuteScalar(); return v is DBNull or null ? null : v; }
        bool Exists(string name) => Scalar(
            "SELECT 1 FROM sqlite_master WHERE type='table' AND name=$name", ("$name", name)) != null;

        // The `as string` cast turns a non-text value, such as an integer 1, into null.
        string? schema = Scalar("SELECT v FROM meta WHERE k='intent_email_login_schema'") as string;
        var tables = new Dictionary<string, string[]>(StringComparer.Ordinal)
        {
            ["intent_email_accounts"] = ["email_key", "account_id", "verification_source", "verified_at", "created_via_otp"],
            ["intent_email_challenges"] = [
                "challenge_id", "email_key", "email", "device_key_pem", "device_key_id",
                "code_mac", "remember_device", "attempts", "state", "created_at", "expires_at",
                "completed_at"
            ],
            ["intent_account_devices"] = [
                "account_id", "device_key_id", "public_key_pem", "created_at", "expires_at",
                "revoked_at"
            ],
            ["intent_email_auth_events"] = [
                "event_id", "account_id", "challenge_id", "device_key_id", "action", "source",
                "recorded_at"
            ]
        };
        int present = tables.Keys.Count(Exists);
        if (schema == null && present == 0) return false;
        // Example: marker "1" with three of the four tables gives present=3, which is not 4, so
        // the call throws instead of returning false.
        if (!Equals(schema, "1") || present != tables.Count)
            throw new InvalidOperationException("reader_email_schema_incomplete");

        foreach (var table in tables)
        {
            var columns = new HashSet<string>(StringComparer.Ordinal);
            using (var c = Store.Cmd(db, "PRAGMA table_info(" + table.Key + ")"))
            {
                c.Transaction = tx;
                using var r = c.ExecuteReader();
                while (r.Read()) columns.Add(r.GetString(1));
                if (table.Value.Any(name => !columns.Contains(name)))
                    throw new InvalidOperationException("reader_email_schema_incomplete");
            }
        }
        return true;
    }

    /// <summary>
    /// Same partial-versus-absent rule as the email check, but the meta key is the capability
    /// string itself and there are two tables; deeper column rules come from CatalogStore.
    /// </summary>
    internal static bool HasCatalogSourceDomain(SqliteConnection db, SqliteTransaction tx)
    {
        object? Scalar(string sql, params (string n, object? v)[] p)
        { using var c = Store.Cmd(db, sql, p); c.Transaction = tx; var v = c.ExecuteScalar(); return v is DBNull or null ? null : v; }
        bool Exists(string name) => Scalar(
            "SELECT 1 FROM sqlite_master WHERE type='table' AND name=$value", ("$value", name)) != null;

        string? schema = Scalar("SELECT v FROM meta WHERE k=$value", ("$value", CatalogSourceCapability)) as string;
        int present = new[] { "intent_catalog_sources", "intent_catalog_dynamic_states" }.Count(Exists);
        if (schema == null && present == 0) return false;
        if (!Equals(schema, "1") || present != 2)
            throw new InvalidOperationException("reader_catalog_source_schema_incomplete");
        // Rewrapping ApiFault lets a failed validation surface with the same reason code as the
        // other incomplete cases.
        try { CatalogStore.ValidateCatalogSourcesSchema(db, tx); }
        catch (ApiFault) { throw new InvalidOperationException("reader_catalog_source_schema_incomplete"); }
        return true;
    }

    internal static bool HasCatalogEvidenceDomain(SqliteConnection db, SqliteTransaction tx)
    {
        object? Scalar(string sql, params (string n, object? v)[] p)
        { using var c = Store.Cmd(db, sql, p); c.Transaction = tx; var v = c.ExecuteScalar(); return v is DBNull or null ? null : v; }

        string? schema = Scalar("SELECT v FROM meta WHERE k=$value", ("$value", CatalogEvidenceCapability)) as string;
        // The lookup does not filter by type, so a view named intent_catalog_evidence yields
        // "view" and throws below rather than reading as absent.
        string? table = Scalar("SELECT type FROM sqlite_master WHERE name=$value", ("$value", "intent_catalog_evidence")) as string;
        if (schema == null && table == null) return false;
        if (!Equals(schema, "1") || !Equals(table, "table"))
            throw new InvalidOperationException("reader_catalog_evidence_schema_incomplete");
        try { CatalogStore.ValidateCatalogEvidenceSchema(db, tx); }
        catch (ApiFault) { throw new InvalidOperationException("reader_catalog_evidence_schema_incomplete"); }
        return true;
    }

    /// <summary>
    /// Only a missing meta row returns false. A NULL value comes back as DBNull and fails the "1"
    /// comparison. A candidate marker without a complete catalog evidence domain also throws, even
    /// when that domain is absent.
    /// </summary>
    internal static bool HasCandidateEvidenceDomain(SqliteConnection db, SqliteTransaction tx)
    {
        using var c = Store.Cmd(db, "SELECT v FROM meta WHERE k=$k",
            ("$k", CandidateEvidenceCapability));
        c.Transaction = tx;
        object? schema = c.ExecuteScalar();
        if (schema == null) return false;
        if (!Equals(schema, "1") || !HasCatalogEvidenceDomain(db, tx))
            throw new InvalidOperationException("reader_candidate_evidence_schema_incomplete");
        return true;
    }

    /// <summary>
    /// Returns false only when the flag appears nowhere, so normal startup continues. Once the flag
    /// is present, it returns true whether or not the check passed.
    /// </summary>
    public static bool TryRun(string[] args)
    {
        if (!args.Contains("--check-intent-reader", StringComparer.Ordinal)) return false;
        try
        {
            // Expected shape: flag, database path, DLL path, expected SHA-256 hex. A flag in any
            // other position is rejected here.
            if (args.Length != 4 || args[0] != "--check-intent-reader")
                throw new InvalidOperationException("invalid_reader_check_arguments");
            var review = Check(args[1], args[2], args[3]);
            Console.WriteLine(Json.String(review));
            // A compatible review leaves the exit code untouched.
            if (!review.Compatible) Environment.ExitCode = 2;
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException or
            Microsoft.Data.Sqlite.SqliteException or UnauthorizedAccessException or ArgumentException)
        {
            // Every caught failure, including a digest mismatch, collapses to the same generic
            // reason, so the specific exception message is not printed. Exceptions outside the
            // filter propagate.
            Console.WriteLine(Json.String(new
            {
                schema = "pelnoro.intent-reader-check.v1", compatible = false,
                reason = "reader_state_unavailable"
            }));
            Environment.ExitCode = 2;
        }
        return true;
    }

    /// <summary>
    /// True when the assembly carries [AssemblyMetadata(key, capability)] with exactly this key and
    /// value; the stream is read from its current position and left open.
    /// </summary>
    static bool Declares(Stream assembly, string key, string capability)
    {
        // LeaveOpen lets Check reuse the same stream for several Declares calls after resetting
        // Position.
        using var pe = new System.Reflection.PortableExecutable.PEReader(assembly, System.Reflection.PortableExecutable.PEStreamOptions.LeaveOpen);
        if (!pe.HasMetadata) return false;
        var md = System.Reflection.Metadata.PEReaderExtensions.GetMetadataReader(pe);
        foreach (var handle in md.GetAssemblyDefinition().GetCustomAttributes())
        {
            var attribute = md.GetCustomAttribute(handle);
            // Only attributes whose constructor is a member reference on a referenced type are
            // examined, which skips attribute types defined inside the inspected assembly itself.
            if (attribute.Constructor.Kind != System.Reflection.Metadata.HandleKind.MemberReference) continue;
            var ctor = md.GetMemberReference((System.Reflection.Metadata.MemberReferenceHandle)attribute.Constructor);
            if (ctor.Parent.Kind != System.Reflection.Metadata.HandleKind.TypeReference) continue;
            var type = md.GetTypeReference((System.Reflection.Metadata.TypeReferenceHandle)ctor.Parent);
            if (md.GetString(type.Namespace) != "System.Reflection" || md.GetString(type.Name) != "AssemblyMetadataAttribute") continue;
            // Custom attribute blobs start with the 0x0001 prolog, then the two string arguments.
            var blob = md.GetBlobReader(attribute.Value);
            if (blob.ReadUInt16() != 1) continue;
            // The && short-circuits, so the value is read only when the key matched.
            if (blob.ReadSerializedString() == key && blob.ReadSerializedString() == capability) return true;
        }
        return false;
    }

    /// <summary>
    /// Returns a review rather than throwing for the floor-related verdicts. Binding, digest and
    /// schema-shape failures throw and are reported by TryRun.
    /// </summary>
    public static IntentReaderReview Check(string database, string targetDll, string expectedDllSha256)
    {
        // Both paths must be absolute and existing files; the digest must be exactly 64 hex
        // characters in either case.
        if (!Path.IsPathFullyQualified(database) || !Path.IsPathFullyQualified(targetDll) ||
            !File.Exists(database) || !File.Exists(targetDll) || expectedDllSha256.Length != 64 ||
            expectedDllSha256.Any(c => !Uri.IsHexDigit(c)))
            throw new InvalidOperationException("reader_check_binding_required");
        using var assembly = new FileStream(targetDll, FileMode.Open, FileAccess.Read, FileShare.Read);
        // Hashing reads the stream to its end, which is why Position is reset before each Declares
        // call.
        string hash = Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(assembly));
        if (!hash.Equals(expectedDllSha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("reader_dll_digest_changed");
        // Read-only mode and no pooling keep the check from writing to the database or holding a
        // pooled handle; the timeout is 10 seconds.
        using var db = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = database, Mode = SqliteOpenMode.ReadOnly, Pooling = false, DefaultTimeout = 10
        }.ToString());
        db.Open();
        // Every probe below runs in this one transaction, so all of them read the same database
        // state.
        using var tx = db.BeginTransaction(true);
        // Exists and Scalar are local functions declared at the end of this method; they capture
        // db and tx.
        if (!Exists("meta") || !Exists("services")) throw new InvalidOperationException("reader_database_unknown");
        string? floor = Scalar("SELECT v FROM meta WHERE k='intent_reader_floor'") as string;
        var serviceColumns = new HashSet<string>(StringComparer.Ordinal);
        using (var c = Store.Cmd(db, "PRAGMA table_info(services)"))
        {
            c.Transaction = tx;
            using var r = c.ExecuteReader();
            while (r.Read()) serviceColumns.Add(r.GetString(1));
        }
        int privacyColumns = new[] { "card_type", "visibility", "status" }.Count(serviceColumns.Contains);
        // The three privacy columns must all exist or all be absent; two of three throws.
        if (privacyColumns is not (0 or 3)) throw new InvalidOperationException("reader_schema_incomplete");
        // True when any row is not a public, published capability card. NULL checks are explicit
        // because `<>` against NULL yields NULL, not true.
        bool hasPrivacy = privacyColumns == 3 && Convert.ToInt64(Scalar(
            "SELECT EXISTS(SELECT 1 FROM services WHERE card_type IS NULL OR card_type<>'capability' " +
            "OR visibility IS NULL OR visibility<>'public' OR status IS NULL OR status<>'published')")) != 0;
        // Snapshot domains have their own selection but the same public-card invariants.
        // If any part of either privacy envelope is unknown, keep the old
        // public-only verdict and let required installers refuse.
        if (Exists("capability_revision_visibility"))
            hasPrivacy |= Convert.ToInt64(Scalar(
                "SELECT EXISTS(SELECT 1 FROM capability_revision_visibility WHERE card_type IS NULL " +
                "OR card_type<>'capability' OR visibility IS NULL OR visibility<>'public' OR " +
                "status IS NULL OR status<>'published')")) != 0;
        // Any owner row at all marks the database as holding private data.
        if (Exists("intent_card_owners")) hasPrivacy |= Convert.ToInt64(Scalar("SELECT EXISTS(SELECT 1 FROM intent_card_owners)")) != 0;
        // A missing floor also returns here, because SupportsFloor(null) is false.
        if (!SupportsFloor(floor))
            return new IntentReaderReview("pelnoro.intent-reader-check.v1", Capability, true, false,
                "unknown_reader_floor", hash);
        string? backfillSchema = Scalar("SELECT v FROM meta WHERE k='content_backfill_schema'") as string;
        // Accepts no marker, the v1 backfill schema or the v2 selection schema; any other text
        // throws.
        if (backfillSchema is not (null or "pelnoro.content-backfill.v1" or BackfillSelectionCapability))
            throw new InvalidOperationException("reader_backfill_schema_unknown");
        bool canonicalBackfillSelection = backfillSchema == BackfillSelectionCapability;

        // A recognized old writer is still upgradeable even when it stores no
        // privacy rows. Table presence is sticky, so migration rollback or manual
        // cleanup cannot clear this historical signal; no schema outranks both.
        bool publicationCandidate = Store.PublicationEligibilityEnabled(db, tx);
        bool contentCandidate = CatalogStore.ContentModerationReady(db, tx);
        bool emailCandidate = HasEmailDomain(db, tx);
        bool catalogSourceCandidate = HasCatalogSourceDomain(db, tx);
        bool catalogEvidenceCandidate = HasCatalogEvidenceDomain(db, tx);
        // A floor that names a domain the database does not fully carry is a hard error, not a
        // verdict.
        if (floor == CatalogSourceCapability && !catalogSourceCandidate)
            throw new InvalidOperationException("reader_catalog_source_schema_incomplete");
        if (floor == CatalogEvidenceCapability && !catalogEvidenceCandidate)
            throw new InvalidOperationException("reader_catalog_evidence_schema_incomplete");
        bool candidateEvidence = HasCandidateEvidenceDomain(db, tx);
        if (floor == CandidateEvidenceCapability && !candidateEvidence)
            throw new InvalidOperationException("reader_candidate_evidence_schema_incomplete");
        // Picks the highest-ranked domain, in order: candidate evidence, catalog evidence, catalog
        // source, content, publication, email, baseline. Example: catalog source plus content
        // gives catalog-source; the content declaration is then required separately below.
        string required = candidateEvidence ? CandidateEvidenceCapability
            : catalogEvidenceCandidate ? CatalogEvidenceCapability
            : catalogSourceCandidate ? CatalogSourceCapability
            : (contentCandidate || floor == ContentCapability) ? ContentCapability
            : (publicationCandidate || floor == PublicationCapability) ? PublicationCapability
            : (emailCandidate || floor == EmailCapability) ? EmailCapability : Capability;

        if (hasPrivacy && floor is null && !emailCandidate)
            return new IntentReaderReview("pelnoro.intent-reader-check.v1", required, true, false,
                "missing_reader_floor", hash);

        // Any non-null floor makes this true, as do private rows or any detected email or catalog
        // domain.
        bool hasCapability = floor is not null || hasPrivacy || emailCandidate ||
            catalogSourceCandidate || catalogEvidenceCandidate;
        assembly.Position = 0;
        // Maps the required capability to its metadata key; the key and the value must both match.
        bool declaresReader = Declares(assembly, required == CandidateEvidenceCapability
            ? CandidateEvidenceMetadataKey : required == CatalogEvidenceCapability
            ? CatalogEvidenceMetadataKey : required == CatalogSourceCapability
            ? CatalogSourceMetadataKey : required == ContentCapability ? ContentMetadataKey
            : required == PublicationCapability ? PublicationMetadataKey :
                required == EmailCapability ? EmailMetadataKey : MetadataKey, required);
        // Each block below rewinds and ANDs in another declaration. One missing attribute makes
        // the reader incompatible even when the primary declaration is present.
        if (candidateEvidence)
        {
            assembly.Position = 0;
            declaresReader &= Declares(assembly, CatalogEvidenceMetadataKey, CatalogEvidenceCapability);
        }
        if (catalogSourceCandidate || catalogEvidenceCandidate)
        {
            assembly.Position = 0;
            declaresReader &= Declares(assembly, MetadataKey, Capability);
        }
        if (catalogEvidenceCandidate && catalogSourceCandidate)
        {
            assembly.Position = 0;
            declaresReader &= Declares(assembly, CatalogSourceMetadataKey, CatalogSourceCapability);
        }
        // An upgraded installer may not erase an older protocol domain from the
        // same shared database. Require every component it knows how to enforce.
        if ((catalogSourceCandidate || catalogEvidenceCandidate) && contentCandidate)
        {
            assembly.Position = 0;
            declaresReader &= Declares(assembly, ContentMetadataKey, ContentCapability);
        }
        // && binds tighter than ||, so content alone, or a catalog domain together with
        // publication, requires the publication declaration.
        if (contentCandidate || (catalogSourceCandidate || catalogEvidenceCandidate) && publicationCandidate)
        {
            assembly.Position = 0;
            declaresReader &= Declares(assembly, PublicationMetadataKey, PublicationCapability);
        }
        if ((publicationCandidate || catalogSourceCandidate || catalogEvidenceCandidate) && emailCandidate)
        {
            assembly.Position = 0;
            declaresReader &= Declares(assembly, EmailMetadataKey, EmailCapability);
        }
        // Only the v2 backfill marker requires this declaration; the v1 marker adds nothing.
        if (canonicalBackfillSelection)
        {
            assembly.Position = 0;
            declaresReader &= Declares(assembly, BackfillSelectionMetadataKey, BackfillSelectionCapability);
        }
        // True when the floor lags the highest domain detected. Example: email tables present with
        // floor v1 gives true.
        bool upgrade = candidateEvidence ? floor != CandidateEvidenceCapability
            : catalogEvidenceCandidate ? floor != CatalogEvidenceCapability
            : catalogSourceCandidate ? floor != CatalogSourceCapability
            : contentCandidate ? floor != ContentCapability
            : publicationCandidate ? floor != PublicationCapability
            : emailCandidate && floor != EmailCapability;
        // Compatible when no capability applies or every required declaration is present. Upgrades
        // outside the three catalog-related domains report the last reason string.
        return new IntentReaderReview("pelnoro.intent-reader-check.v1", required, hasCapability,
            !hasCapability || declaresReader,
            !hasCapability ? "legacy_public_only" : !declaresReader ? "reader_capability_missing" :
                upgrade ? (candidateEvidence ? "compatible_candidate_evidence_floor_upgrade_required"
                    : catalogEvidenceCandidate ? "compatible_catalog_evidence_floor_upgrade_required"
                    : catalogSourceCandidate ? "compatible_catalog_source_floor_upgrade_required"
                    : "compatible_email_floor_upgrade_required") : "compatible", hash);

        // Defined after the return statement; as local functions they are still callable
        // throughout the method.
        object? Scalar(string sql, params (string n, object? v)[] p)
        { using var c = Store.Cmd(db, sql, p); c.Transaction = tx; var v = c.ExecuteScalar(); return v is DBNull or null ? null : v; }
        bool Exists(string name) => Scalar(
            "SELECT 1 FROM sqlite_master WHERE type='table' AND name=$name", ("$name", name)) != null;
    }
}

/// <summary>
/// Registers the research routes. Every POST route authenticates the exact request bytes before a
/// typed object reaches the catalog.
/// </summary>
public static class IntentResearchApi
{
    /// <summary>
    /// Copies the shared JSON options but forces Strict number handling, so numbers sent as JSON
    /// strings fail deserialization.
    /// </summary>
    private static readonly JsonSerializerOptions Wire = new(Json.Options)
    { NumberHandling = System.Text.Json.Serialization.JsonNumberHandling.Strict };

    public static void Map(WebApplication app, IntentAccountStore? accounts, CatalogStore catalog,
        string? origin, bool enabled, Func<HttpContext, int, Task<byte[]>> body)
    {
        // PrivateResponse runs first, so even the 503 "disabled" reply carries its headers;
        // transport and query checks follow.
        void Guard(HttpContext c)
        {
            IntentAccountApi.PrivateResponse(c);
            if (!enabled || accounts is null || catalog is null)
                throw new ApiFault(503, "intent_research_disabled",
                    "Private User AI research contracts are disabled here.");
            IntentAccountApi.SecureTransport(c, origin);
            IntentAccountApi.NoQuery(c);
        }
        async Task<(string Issuer, T Request)> Read<T>(HttpContext c)
        {
            Guard(c);
            if (!c.Request.HasJsonContentType()) throw new ApiFault(415, "json_required", "Use application/json.");
            // 64 KiB cap. The declared length is checked first to reject early, and the bytes
            // actually read are checked again because the header may be absent or wrong.
            const int cap = 64 * 1024;
            long? declaredLength = c.Request.ContentLength;
            if (declaredLength > cap)
                throw new ApiFault(413, "payload_too_large", "The observable record batch exceeds the bounded body limit.");
            var bytes = await body(c, cap);
            if (bytes.Length > cap) throw new ApiFault(413, "payload_too_large",
                "The observable record batch exceeds the bounded body limit.");
            // The body is validated and the proof is verified over the raw bytes before
            // deserialization, so the signature covers exactly what is parsed.
            Json.ValidateBody(bytes);
            var verified = IntentAccountProof.Verify(c, accounts!, bytes, origin);
            string issuer = verified.Issuer;
            // A JSON null literal deserializes to null and becomes a 400.
            var request = JsonSerializer.Deserialize<T>(bytes, Wire) ?? throw new ApiFault(400, "research_request_invalid",
                "A bounded typed research object is required.");
            return (issuer, request);
        }
        void Action<T>(string path, Func<string, T, object> action)
        {
            // Every POST route shares the "intent-card-writes" rate-limit policy, and each action
            // receives the verified issuer rather than anything claimed in the body.
            app.MapPost(path, async Task<IResult> (HttpContext c) =>
            {
                var command = await Read<T>(c);
                return Results.Json(action(command.Issuer, command.Request), Json.Options);
            }).RequireRateLimiting("intent-card-writes");
        }
        Action<ResearchStart>("/api/v1/research/start", (a, q) => catalog.StartIntentResearch(accounts!, a, q));
        Action<ResearchRead>("/api/v1/research/read", (a, q) => catalog.ReadIntentResearch(accounts!, a, q));
        Action<ResearchChange>("/api/v1/research/change", (a, q) => catalog.ChangeIntentResearch(accounts!, a, q));
        Action<ResearchAppend>("/api/v1/research/append", (a, q) => catalog.AppendIntentResearch(accounts!, a, q));
        Action<ResearchRecipeSave>("/api/v1/research/recipe/save", (a, q) => catalog.SaveIntentResearchRecipe(accounts!, a, q));
        // Validates the full read object but passes only TaskId to the catalog.
        Action<ResearchRead>("/api/v1/research/recipes", (a, q) =>
        {
            IntentResearchContract.Validate(q);
            return catalog.ReadIntentResearchRecipes(accounts!, a, q.TaskId);
        });
        app.MapGet("/api/v1/research/me", IResult (HttpContext c) =>
        {
            Guard(c);
            IntentAccountApi.EmptyRead(c);
            // GET requests are verified against an empty body after EmptyRead.
            var verified = IntentAccountProof.Verify(c, accounts!, Array.Empty<byte>(), origin);
            return Results.Json(catalog.ListIntentResearch(accounts!, verified.Issuer), Json.Options);
        });
        // The cursor fact is the sole canonical value. The page limit is requested
        // separately and remains outside the authenticated/bootstrap artifact hash.
        app.MapGet("/api/v1/research/public-facts", IResult (HttpContext c, string? after, int? limit) =>
        {
            // This route skips Guard and proof verification entirely; it needs only the enabled
            // flag and a catalog.
            if (!enabled || catalog is null) throw new ApiFault(503, "intent_research_disabled",
                "Shared source observations are disabled here.");
            // When no limit is given, 50 is used.
            return Results.Json(catalog.ReadSharedResearchFacts(after, limit ?? 50), Json.Options);
        });
    }
}
