/*
 * Stores private exposure drafts and one approval per exposure in SQLite. Each draft pairs a
 * manifest JSON document with an adapter binding JSON document, kept as the exact bytes and keyed
 * by a domain-separated SHA-256 digest. CreateDraft copies both documents, checks their exact
 * shape and validates them before it inserts or reuses a draft. ConfirmOwnerDraft points the
 * exposure's approval row at a draft only when the digest matches and the grant revision is
 * strictly higher, and Revoke marks that row revoked. LoadApproved and AssertCurrent load the
 * approved draft again, recompute its digest and re-run validation before returning anything. All
 * public operations run their reads and writes through access.Transaction on one connection and
 * transaction.
 */
using System.Buffers.Binary;
using System.Data.Common;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace CalbeNix.Node;

/// <summary>
/// Stores immutable private-grant drafts and current non-secret approval state.
/// The approval record is supplied only by the native management confirmation
/// ceremony. A digest confirmation cannot create a second effective grant.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed partial class ExposureManifestStore
{
    /// <summary>
    /// Cap applied by CopyDocument to each of the two documents separately: 64 * 1024 = 65,536
    /// bytes.
    /// </summary>
    public const int MaximumDocumentBytes = 64 * 1024;
    /// <summary>
    /// Inclusive upper bound for GrantRevision in Validate, so valid revisions run from 1 to
    /// 9,000,000,000,000.
    /// </summary>
    private const long MaximumRevision = 9_000_000_000_000L;
    /// <summary>
    /// Strict UTF-8 encoding: it emits no byte-order mark and throws on invalid byte sequences
    /// instead of substituting them.
    /// </summary>
    private static readonly UTF8Encoding Utf8 = new(false, true);
    /// <summary>
    /// Serializer options shared by the manifest and binding deserialization in ReadManifest and
    /// ReadBinding.
    /// </summary>
    private static readonly JsonSerializerOptions Wire = NodeJson.Options;

    /// <summary>
    /// Supplies the owner and node identity that every stored row, handle and manifest is compared
    /// against.
    /// </summary>
    private readonly PrivateNodeRoot root;
    /// <summary>
    /// Supplies the transactions inside which every query in this class runs.
    /// </summary>
    private readonly NodeAccessStore access;

    /// <summary>
    /// Creating the store also creates the schema if it does not exist, so every later call can
    /// assume both tables and both triggers are present.
    /// </summary>
    public ExposureManifestStore(PrivateNodeRoot root)
    {
        this.root = root;
        access = new NodeAccessStore(root);
        // A draft is unique per (exposure_id, digest). The five-column UNIQUE key lets the
        // approval's composite foreign key name a draft's owner, digest and revision together, so
        // an approval cannot pair a draft id with another draft's digest or revision. Approvals
        // have one row per exposure_id. Their state is limited to 'active' or 'revoked' and their
        // source to a single literal. The two triggers abort any UPDATE or DELETE on drafts, so
        // drafts can only be appended. STRICT makes SQLite enforce the declared column types.
        access.Transaction(
            (database, transaction) =>
            {
                Run(
                    database,
                    transaction,
                    @"CREATE TABLE IF NOT EXISTS exposure_drafts(
    draft_id TEXT PRIMARY KEY,exposure_id TEXT NOT NULL,owner_id TEXT NOT NULL,
    digest TEXT NOT NULL CHECK(length(digest)=64),grant_revision INTEGER NOT NULL CHECK(grant_revision>=1),
    manifest_bytes BLOB NOT NULL,binding_bytes BLOB NOT NULL,created_at_ms INTEGER NOT NULL,
    UNIQUE(exposure_id,digest),UNIQUE(draft_id,exposure_id,owner_id,digest,grant_revision)) STRICT;
CREATE TABLE IF NOT EXISTS exposure_approvals(
    exposure_id TEXT PRIMARY KEY,owner_id TEXT NOT NULL,current_draft_id TEXT NOT NULL,
    digest TEXT NOT NULL CHECK(length(digest)=64),grant_revision INTEGER NOT NULL CHECK(grant_revision>=1),
    state TEXT NOT NULL CHECK(state IN('active','revoked')),
    confirmation_source TEXT NOT NULL CHECK(confirmation_source='localmanagementconfirmation_record'),updated_at_ms INTEGER NOT NULL,
    FOREIGN KEY(current_draft_id,exposure_id,owner_id,digest,grant_revision)
        REFERENCES exposure_drafts(draft_id,exposure_id,owner_id,digest,grant_revision)) STRICT;
CREATE TRIGGER IF NOT EXISTS immutable_exposure_draft_update BEFORE UPDATE ON exposure_drafts
    BEGIN SELECT RAISE(ABORT,'immutable_exposure_draft'); END;
CREATE TRIGGER IF NOT EXISTS immutable_exposure_draft_delete BEFORE DELETE ON exposure_drafts
    BEGIN SELECT RAISE(ABORT,'immutable_exposure_draft'); END;"
                );
                // The transaction callback has to return a value; nothing reads this one.
                return true;
            });
    }

    /// <summary>
    /// Parses and validates both documents before opening the transaction, so malformed input never
    /// reaches the database.
    /// </summary>
    public ExposureDraftSummary CreateDraft(byte[] manifestBytes, byte[] bindingBytes)
    {
        // Clones the caller's arrays, so the caller cannot change the bytes between validation,
        // hashing and insert.
        byte[] originalManifest = CopyDocument(manifestBytes);
        byte[] originalBinding = CopyDocument(bindingBytes);
        ExposureManifest manifest = ReadManifest(originalManifest);
        PrivateAdapterBinding binding = ReadBinding(originalBinding);
        Validate(manifest, binding);
        // The digest covers the exact original bytes, so two documents that differ only in
        // whitespace or key order produce different digests and separate drafts.
        string digest = BoundDigest(originalManifest, originalBinding);
        return access.Transaction((database, transaction) =>
        {
            using SqliteCommand existing = Sql(
                database,
                transaction,
                "SELECT draft_id FROM exposure_drafts WHERE exposure_id=$exposure AND digest=$digest",
                ("$exposure", manifest.ExposureId),
                ("$digest", digest));
            // Reuses a draft with the same exposure and digest instead of inserting a duplicate.
            // Its summary status comes from the current approval row, so a repeat call may report
            // approved, revoked or superseded.
            if (existing.ExecuteScalar() is string duplicate)
            {
                return Summary(database, transaction, ReadDraft(database, transaction, duplicate));
            }
            // Gives ids of 15 + 32 = 47 characters made of letters, digits and hyphens, which
            // ReadDraft's Opaque check accepts.
            string id = "exposure-draft-" + Guid.NewGuid().ToString("N");
            // The values follow the table's column order. The owner comes from the node identity,
            // which Validate has already required the manifest's owner to equal.
            Run(
                database,
                transaction,
                "INSERT INTO exposure_drafts VALUES($id,$exposure,$owner,$digest,$revision,$manifest,$binding,$now)",
                ("$id", id),
                ("$exposure", manifest.ExposureId),
                ("$owner", root.Identity.OwnerId),
                ("$digest", digest),
                ("$revision", manifest.GrantRevision),
                ("$manifest", originalManifest),
                ("$binding", originalBinding),
                ("$now", DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()));
            // A freshly inserted draft is reported with the literal status "draft", without
            // reading the approval row.
            return new ExposureDraftSummary(
                id,
                manifest.ExposureId,
                digest,
                "draft",
                manifest.GrantRevision
            );
        });
    }

    /// <summary>Reads the exact private UTF-8/binding buffers for local rendering.</summary>
    public PrivateExposureDraft ReadDraftPrivate(string id) =>
        access.Transaction((database, transaction) =>
        {
            // ReadDraft recomputes the digest and re-validates, so the bytes returned here have
            // passed the same checks as at creation.
            DraftRow draft = ReadDraft(database, transaction, id);
            // Returns both the parsed objects and the exact stored byte arrays, so local rendering
            // can show precisely what was hashed.
            return new PrivateExposureDraft(
                Summary(database, transaction, draft),
                draft.Manifest,
                draft.Binding,
                draft.ManifestBytes,
                draft.BindingBytes
            );
        });

    /// <summary>
    /// Called only by the isolated native management host/presentation after it
    /// owns the current principal, exact digest view, assurance, freshness, and
    /// durable one-time state.
    /// </summary>
    public ApprovedExposureHandle ConfirmOwnerDraft(
        string id,
        string digest,
        string ownerId
    )
    {
        // Checks the owner before any database access. A different owner is refused with status
        // 403.
        if (ownerId != root.Identity.OwnerId)
        {
            throw Denied("exposure_owner_mismatch");
        }
        // The digest must be 64 lowercase hex characters. An uppercase copy of a valid digest is
        // refused with status 422.
        if (!Hash(digest))
        {
            throw Invalid("invalid_exposure_digest");
        }
        return access.Transaction((database, transaction) =>
        {
            DraftRow draft = ReadDraft(database, transaction, id);
            // The digest the confirming host presents must equal the stored digest of this draft.
            // Otherwise the host confirmed a different view and the call fails with 409.
            if (draft.Digest != digest)
            {
                throw Conflict("exposure_digest_mismatch");
            }
            ApprovalRow? current = Approval(database, transaction, draft.Manifest.ExposureId);
            if (current is not null)
            {
                // Confirming the draft that is already active again returns a handle and writes
                // nothing, which makes a repeated confirmation harmless.
                if (
                    current.State == "active"
                    && current.DraftId == draft.DraftId
                    && current.Digest == digest
                )
                {
                    return Handle(draft);
                }
                // In every other case the revision must strictly increase. Example: if the current
                // approval is at revision 3, a draft at revision 3 is refused and one at revision
                // 4 is accepted. The same draft at revision 3 cannot be reactivated after a revoke
                // either, because the active check above fails and 3 <= 3.
                if (draft.Manifest.GrantRevision <= current.Revision)
                {
                    throw Conflict("exposure_revision_not_increasing");
                }
            }
            // Upsert on exposure_id. The composite foreign key requires the referenced draft tuple
            // to exist, and the update resets state to active and rewrites the fixed source
            // literal.
            Run(
                database,
                transaction,
                @"INSERT INTO exposure_approvals VALUES($exposure,$owner,$draft,$digest,$revision,'active','localmanagementconfirmation_record',$now)
ON CONFLICT(exposure_id) DO UPDATE SET owner_id=excluded.owner_id,current_draft_id=excluded.current_draft_id,
    digest=excluded.digest,grant_revision=excluded.grant_revision,state='active',
    confirmation_source='localmanagementconfirmation_record',updated_at_ms=excluded.updated_at_ms",
                ("$exposure", draft.Manifest.ExposureId),
                ("$owner", root.Identity.OwnerId),
                ("$draft", draft.DraftId),
                ("$digest", digest),
                ("$revision", draft.Manifest.GrantRevision),
                ("$now", DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()));
            return Handle(draft);
        });
    }

    /// <summary>
    /// Refuses references that are not well formed with 422 before touching the database.
    /// </summary>
    public ApprovedExposureHandle LoadApproved(string exposureId, string digest)
    {
        if (!Opaque(exposureId) || !Hash(digest))
        {
            throw Invalid("invalid_exposure_reference");
        }
        return access.Transaction((database, transaction) =>
        {
            // A missing approval and a revoked one give the same 403 code, so callers cannot tell
            // the two apart.
            ApprovalRow approval = Approval(database, transaction, exposureId)
                                   ?? throw Denied("exposure_not_approved");
            if (approval.State != "active")
            {
                throw Denied("exposure_not_approved");
            }
            // An active approval for a different digest is reported as a 409 conflict rather than
            // 403.
            if (approval.Digest != digest)
            {
                throw Conflict("approval_digest_mismatch");
            }
            // Loads the approved draft from its stored bytes and ties it back to the approval, so
            // a handle is built only from a draft that still verifies.
            DraftRow draft = ReadDraft(database, transaction, approval.DraftId);
            CheckApproval(draft, approval, exposureId);
            return Handle(draft);
        });
    }

    public void Revoke(string exposureId)
    {
        if (!Opaque(exposureId))
        {
            throw Invalid("invalid_exposure_reference");
        }
        access.Transaction((database, transaction) =>
        {
            // Revoking an exposure that has never been approved fails with 404. Revoking one that
            // is already revoked only refreshes updated_at_ms.
            if (Approval(database, transaction, exposureId) is null)
            {
                throw Missing();
            }
            // The owner filter restricts the update to this node's owner. Approval has already
            // thrown 503 for a row with any other owner. The affected-row count is discarded.
            _ = Run(
                database,
                transaction,
                "UPDATE exposure_approvals SET state='revoked',updated_at_ms=$now WHERE exposure_id=$id AND owner_id=$owner",
                ("$now", DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()),
                ("$id", exposureId),
                ("$owner", root.Identity.OwnerId));
            return true;
        });
    }

    /// <summary>
    /// Request admission calls this inside the same SQLite transaction that
    /// creates the job. No prior draft summary or digest is trusted by itself.
    /// </summary>
    public ApprovedExposure AssertCurrent(ApprovedExposureHandle handle)
    {
        // Checks the handle's fields before opening the transaction. Any failure, including a null
        // handle, gives the same 403 code.
        if (
            handle is null
            || handle.OwnerId != root.Identity.OwnerId
            || handle.NodeId != root.Identity.NodeId
            || !Opaque(handle.ExposureId)
            || !Hash(handle.Digest)
        )
        {
            throw Denied("exposure_handle_not_current");
        }
        return access.Transaction((database, transaction) =>
        {
            ApprovalRow approval = Approval(database, transaction, handle.ExposureId)
                                   ?? throw Denied("exposure_handle_not_current");
            // Compares state, digest and revision with the approval row as it is now. A handle
            // issued before a revoke or a later confirmation fails here.
            if (
                approval.State != "active"
                || approval.Digest != handle.Digest
                || approval.Revision != handle.GrantRevision
            )
            {
                throw Denied("exposure_handle_not_current");
            }
            DraftRow draft = ReadDraft(database, transaction, approval.DraftId);
            CheckApproval(draft, approval, handle.ExposureId);
            // The returned manifest and binding are parsed from the stored bytes, never taken from
            // the handle.
            return new ApprovedExposure(draft.Manifest, draft.Binding);
        });
    }

    /// <summary>
    /// The handle records exposure, digest, revision and both identity values; AssertCurrent checks
    /// all five of them later.
    /// </summary>
    private ApprovedExposureHandle Handle(DraftRow draft) => new(
        draft.Manifest.ExposureId,
        draft.Digest,
        draft.Manifest.GrantRevision,
        root.Identity.OwnerId,
        root.Identity.NodeId
    );

    /// <summary>
    /// Returns a draft only if its stored columns, its recomputed digest and its reparsed documents
    /// all agree.
    /// </summary>
    private DraftRow ReadDraft(SqliteConnection database, SqliteTransaction transaction, string id)
    {
        // An id that Opaque rejects is treated as not found (404) without running a query.
        if (!Opaque(id))
        {
            throw Missing();
        }
        using SqliteCommand command = Sql(
            database,
            transaction,
            "SELECT exposure_id,owner_id,digest,grant_revision,manifest_bytes,binding_bytes FROM exposure_drafts WHERE draft_id=$id",
            ("$id", id));
        using SqliteDataReader reader = command.ExecuteReader();
        if (!reader.Read())
        {
            throw Missing();
        }
        string exposureId = reader.GetString(0);
        string ownerId = reader.GetString(1);
        string digest = reader.GetString(2);
        long revision = reader.GetInt64(3);
        var manifestBytes = (byte[])reader.GetValue(4);
        var bindingBytes = (byte[])reader.GetValue(5);
        // Closes the reader before hashing and parsing; the using declaration still disposes it
        // when the method ends.
        reader.Close();
        // A row owned by someone else, or whose bytes no longer hash to the stored digest, is
        // refused with 503.
        if (ownerId != root.Identity.OwnerId || BoundDigest(manifestBytes, bindingBytes) != digest)
        {
            throw Unavailable();
        }
        // Full validation runs again on every read. A stored draft that no longer passes fails
        // with that check's own 422 or 403 instead of loading.
        ExposureManifest manifest = ReadManifest(manifestBytes);
        PrivateAdapterBinding binding = ReadBinding(bindingBytes);
        Validate(manifest, binding);
        // The indexed columns must match the values inside the manifest, so a row whose columns
        // disagree with its document is refused.
        if (manifest.ExposureId != exposureId || manifest.GrantRevision != revision)
        {
            throw Unavailable();
        }
        return new DraftRow(id, manifest, binding, digest, manifestBytes, bindingBytes);
    }

    /// <summary>
    /// Returns null when the exposure has no approval row. A row with another owner or another
    /// confirmation source is refused with 503 rather than ignored.
    /// </summary>
    private ApprovalRow? Approval(SqliteConnection database, SqliteTransaction transaction, string exposureId)
    {
        using SqliteCommand command = Sql(
            database,
            transaction,
            "SELECT owner_id,current_draft_id,digest,grant_revision,state,confirmation_source FROM exposure_approvals WHERE exposure_id=$id",
            ("$id", exposureId));
        using SqliteDataReader reader = command.ExecuteReader();
        if (!reader.Read())
        {
            return null;
        }
        if (
            reader.GetString(0) != root.Identity.OwnerId
            || reader.GetString(5) != "localmanagementconfirmation_record"
        )
        {
            throw Unavailable();
        }
        // Owner and source are already checked above, so the record keeps only draft id, digest,
        // revision and state.
        return new ApprovalRow(
            reader.GetString(1),
            reader.GetString(2),
            reader.GetInt64(3),
            reader.GetString(4)
        );
    }

    /// <summary>
    /// Works out a display status for one draft against the exposure's current approval.
    /// </summary>
    private ExposureDraftSummary Summary(SqliteConnection database, SqliteTransaction transaction, DraftRow draft)
    {
        ApprovalRow? approval = Approval(database, transaction, draft.Manifest.ExposureId);
        // No approval gives "draft". With a different digest, a revision at or below the
        // approval's gives "superseded" and a higher one gives "draft". Example: approval at
        // revision 5, a draft at 2 is superseded and one at 6 is a draft. With the same digest the
        // status follows the approval state: "approved" or "revoked".
        string display = approval is null
            ? "draft"
            : approval.Digest != draft.Digest
                ? draft.Manifest.GrantRevision <= approval.Revision
                    ? "superseded"
                    : "draft"
                : approval.State == "active"
                    ? "approved"
                    : "revoked";
        return new ExposureDraftSummary(
            draft.DraftId,
            draft.Manifest.ExposureId,
            draft.Digest,
            display,
            draft.Manifest.GrantRevision
        );
    }

    /// <summary>
    /// Ties a loaded draft to the approval row through exposure id, digest and revision; any
    /// difference gives 503.
    /// </summary>
    private static void CheckApproval(
        DraftRow draft,
        ApprovalRow approval,
        string exposureId
    )
    {
        if (
            draft.Manifest.ExposureId != exposureId
            || draft.Digest != approval.Digest
            || draft.Manifest.GrantRevision != approval.Revision
        )
        {
            throw Unavailable();
        }
    }

    /// <summary>
    /// Checks the exact key sets before typed deserialization, so unknown keys are refused and
    /// missing keys are not quietly given default values.
    /// </summary>
    private ExposureManifest ReadManifest(byte[] bytes)
    {
        using JsonDocument document = Document(bytes);
        // This local root is a JsonElement and shadows the root field within this method.
        JsonElement root = document.RootElement;
        Exact(
            root,
            "exposure_id",
            "owner_id",
            "service_id",
            "adapter_id",
            "adapter_version",
            "allowed_actions",
            "input_roots",
            "output_roots",
            "allowed_network",
            "secret_refs",
            "data_recipients",
            "limits",
            "granted_by",
            "grant_revision",
            "visibility"
        );
        // Applies the same exact-key rule to the nested limits object and its extra_spend_budget
        // object.
        JsonElement limits = root.GetProperty("limits");
        Exact(
            limits,
            "max_concurrency",
            "queue_limit",
            "max_input_bytes",
            "max_output_bytes",
            "extra_spend_budget"
        );
        Exact(limits.GetProperty("extra_spend_budget"), "currency", "amount_minor");
        try
        {
            // A JSON null document or a type mismatch during deserialization both become the same
            // 422 code.
            return JsonSerializer.Deserialize<ExposureManifest>(
                bytes,
                Wire
            ) ?? throw Invalid("invalid_exposure_manifest");
        }
        catch (JsonException)
        {
            throw Invalid("invalid_exposure_manifest");
        }
    }

    /// <summary>
    /// The binding shape is chosen by whether a local_http_proxy key is present: nine keys if it
    /// is, eight if not. The kind value is not checked here; Validate pairs kind and proxy later.
    /// </summary>
    private static PrivateAdapterBinding ReadBinding(byte[] bytes)
    {
        using JsonDocument document = Document(bytes);
        if (document.RootElement.TryGetProperty("local_http_proxy", out _))
        {
            Exact(
                document.RootElement,
                "kind",
                "executable_path",
                "executable_sha256",
                "worker_dll_sha256",
                "worker_identity_sid",
                "http_endpoint",
                "adapter_sha256",
                "discovery_files",
                "local_http_proxy"
            );
        }
        else
        {
            Exact(
                document.RootElement,
                "kind",
                "executable_path",
                "executable_sha256",
                "worker_dll_sha256",
                "worker_identity_sid",
                "http_endpoint",
                "adapter_sha256",
                "discovery_files"
            );
        }
        try
        {
            return JsonSerializer.Deserialize<PrivateAdapterBinding>(
                bytes,
                Wire
            ) ?? throw Invalid("invalid_exposure_binding");
        }
        catch (JsonException)
        {
            throw Invalid("invalid_exposure_binding");
        }
    }

    /// <summary>
    /// Enforces the fixed contract: shared rules first, then owner scope, paths, list scopes,
    /// discovery files, and finally one branch per binding kind. Every rejection throws, and status
    /// 403 is used only for owner mismatch.
    /// </summary>
    private void Validate(
        ExposureManifest manifest,
        PrivateAdapterBinding binding
    )
    {
        // Identifiers must be opaque tokens. The service must exist in the installed catalog.
        // Visibility must be "private". AllowedActions must hold exactly one action the service
        // supports, and limits with a spend budget must be present.
        bool contractInvalid =
            !Opaque(manifest.ExposureId)
            || !Opaque(manifest.OwnerId)
            || !Opaque(manifest.GrantedBy)
            || !Opaque(manifest.AdapterId)
            || !Opaque(manifest.AdapterVersion)
            || InstalledServiceCatalog.Find(manifest.ServiceId, "1") is null
            || manifest.GrantRevision is < 1 or > MaximumRevision
            || manifest.Visibility != "private"
            || manifest.AllowedActions is not [var action]
            || !InstalledServiceCatalog.SupportsAction(
                manifest.ServiceId,
                "1",
                action
            )
            || manifest.Limits is null
            || manifest.Limits.ExtraSpendBudget is null;
        // The first operand short-circuits on contractInvalid, so Limits is never dereferenced
        // when it is null. Ranges: concurrency 1–2, queue 0–100, input up to 1,048,576 bytes,
        // output up to 2,097,152 bytes. The extra spend amount must be exactly 0, and the currency
        // must be three uppercase ASCII letters, such as "USD".
        bool invalidLimits = contractInvalid
                             || manifest.Limits.MaxConcurrency is < 1 or > 2
                             || manifest.Limits.QueueLimit is < 0 or > 100
                             || manifest.Limits.MaxInputBytes is < 1 or > 1_048_576
                             || manifest.Limits.MaxOutputBytes is < 1 or > 2_097_152
                             || manifest.Limits.ExtraSpendBudget?.AmountMinor != 0
                             || manifest.Limits.ExtraSpendBudget?.Currency is not
                                { Length: 3 } currency
                             || !currency.All(c => c is >= 'A' and <= 'Z');
        if (contractInvalid || invalidLimits)
        {
            throw Invalid("unsupported_exposure_manifest");
        }
        // Both the manifest owner and the granter must be this node's owner.
        if (
            manifest.OwnerId != root.Identity.OwnerId
            || manifest.GrantedBy != root.Identity.OwnerId
        )
        {
            throw Denied("owner_scope_mismatch");
        }
        ValidatePaths(manifest.InputRoots);
        ValidatePaths(manifest.OutputRoots);
        // Recipients: one to eight distinct opaque ids. Secret refs: at most eight, with a format
        // that depends on the kind. AllowedNetwork: at most one entry. A proxy kind needs an
        // approved proxy endpoint. The two fixed-adapter kinds need their single fixed URL. Any
        // other kind needs the service's loopback endpoint or an approved HTTPS endpoint.
        if (
            !ArrayOf(manifest.DataRecipients, 8, Opaque)
            || manifest.DataRecipients.Length == 0
            || !ArrayOf(
                manifest.SecretRefs,
                8,
                binding.Kind == "dedicated_codex" ? IsolationSecretReference : SecretReference
            )
            || !ArrayOf(
                manifest.AllowedNetwork,
                1,
                value => binding.Kind == "local_http_proxy"
                    ? ApprovedLocalHttpProxyConfig.IsEndpoint(value)
                    : binding.Kind is "dedicated_codex" or "native_codex_no_environment"
                        ? value == "https://chatgpt.com/backend-api/codex"
                        : value == InstalledServiceCatalog.LoopbackEndpoint(
                              manifest.ServiceId
                          )
                          || ApprovedHttpsEndpointPolicy.TryEndpoint(value, out _)
            )
        )
        {
            throw Invalid("invalid_exposure_scope");
        }
        // At most four discovery files; an empty array is allowed.
        if (binding.DiscoveryFiles is null || binding.DiscoveryFiles.Length > 4)
        {
            throw Invalid("invalid_exposure_discovery_files");
        }
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (string file in binding.DiscoveryFiles)
        {
            string path = LocalPath(file);
            string name = Path.GetFileName(path);
            // Each file must be named exactly README.md, with case-sensitive matching, or end in
            // ".csproj". Its name must pass the sensitive-name check, and its normalized path must
            // not repeat another entry, ignoring case.
            if (
                (!name.Equals("README.md", StringComparison.Ordinal)
                 && !name.EndsWith(".csproj", StringComparison.Ordinal))
                || Sensitive(name)
                || !names.Add(path)
            )
            {
                throw Invalid("invalid_exposure_discovery_files");
            }
        }
        // A proxy contract may appear only in a binding of the local_http_proxy kind.
        if (binding.Kind != "local_http_proxy" && binding.LocalHttpProxy is not null)
        {
            throw Invalid("invalid_exposure_http_binding");
        }
        if (binding.Kind == "local_http_proxy")
        {
            // The proxy kind is accepted only for image.delivery.v1. It carries no executable or
            // worker fields, an approved endpoint and contract, and a valid adapter hash. It has
            // no discovery files or roots, network exactly equal to its endpoint, and at most one
            // secret ref.
            if (
                manifest.ServiceId == "image.delivery.v1"
                && binding.ExecutablePath is null
                && binding.ExecutableSha256 is null
                && binding.WorkerDllSha256 is null
                && binding.WorkerIdentitySid is null
                && ApprovedLocalHttpProxyConfig.IsEndpoint(binding.HttpEndpoint)
                && ApprovedLocalHttpProxyConfig.IsContract(binding.LocalHttpProxy)
                && Hash(binding.AdapterSha256)
                && binding.DiscoveryFiles.Length == 0
                && manifest.InputRoots.Length == 0
                && manifest.OutputRoots.Length == 0
                && manifest.AllowedNetwork.AsSpan().SequenceEqual(
                    [binding.HttpEndpoint],
                    StringComparer.Ordinal
                )
                && manifest.SecretRefs.Length <= 1
            ) { }
            else
            {
                throw Invalid("invalid_exposure_http_binding");
            }
        }
        else if (binding.Kind == "fixed_cli")
        {
            // The CLI kind is accepted only for this one catalog service.
            if (manifest.ServiceId != "fixture.table.csv.v1")
            {
                throw Invalid("unsupported_exposure_binding");
            }
            // Called only for its checks: LocalPath throws if the executable path is not an
            // acceptable local path.
            _ = LocalPath(binding.ExecutablePath);
            // Needs both executable and worker hashes and a local worker SID, and allows no HTTP
            // endpoint, adapter hash or network entries.
            if (
                !Hash(binding.ExecutableSha256)
                || !Hash(binding.WorkerDllSha256)
                || !LocalWorkerSid(binding.WorkerIdentitySid)
                || binding.HttpEndpoint is not null
                || binding.AdapterSha256 is not null
                || manifest.AllowedNetwork.Length != 0
            )
            {
                throw Invalid("invalid_exposure_cli_binding");
            }
        }
        else if (binding.Kind == "loopback_http_fixture")
        {
            // No executable or worker fields are allowed. The endpoint must be the catalog's
            // loopback endpoint for this service, and AllowedNetwork must contain only that
            // endpoint.
            if (
                binding.ExecutablePath is null
                && binding.ExecutableSha256 is null
                && binding.WorkerDllSha256 is null
                && binding.WorkerIdentitySid is null
                && binding.HttpEndpoint == InstalledServiceCatalog.LoopbackEndpoint(
                    manifest.ServiceId
                )
                && Hash(binding.AdapterSha256)
                && manifest.AllowedNetwork.AsSpan().SequenceEqual(
                    [binding.HttpEndpoint],
                    StringComparer.Ordinal
                )
            ) { }
            else
            {
                throw Invalid("invalid_exposure_http_binding");
            }
        }
        else if (binding.Kind == "native_codex_no_environment")
        {
            // Pins service, adapter id, adapter version and executable hash to fixed values, and
            // requires the adapter hash to equal NativeCodexHost.PolicyDigest. It allows no worker
            // SID, secrets, roots or discovery files. Recipients must be exactly this node's id
            // followed by one fixed name, and both byte limits must be exactly 8192.
            if (manifest.ServiceId == "text.organize.v1"
                && manifest.AdapterId == "codex.app-server.stdio"
                && manifest.AdapterVersion == "0.133.0"
                && binding.ExecutablePath is not null
                && binding.ExecutableSha256 == "ac1462d39b8f2ecdb24e37c752b45b1765ae9d3bbd0eb1d0e086ee28d7834b84"
                && binding.WorkerIdentitySid is null
                && binding.AdapterSha256 == NativeCodexHost.PolicyDigest
                && binding.WorkerDllSha256 is null
                && binding.HttpEndpoint is null
                && binding.DiscoveryFiles.Length == 0
                && manifest.InputRoots.Length == 0
                && manifest.OutputRoots.Length == 0
                && manifest.SecretRefs.Length == 0
                && manifest.DataRecipients.AsSpan().SequenceEqual(
                    new[] { root.Identity.NodeId, "openai" }
                )
                && manifest.AllowedNetwork.AsSpan().SequenceEqual(
                    ["https://chatgpt.com/backend-api/codex"]
                )
                && manifest.Limits.MaxInputBytes == 8192
                && manifest.Limits.MaxOutputBytes == 8192
            )
            {
                // The executable path is checked only after every other condition holds; a bad
                // path still throws 422.
                _ = LocalPath(binding.ExecutablePath);
            }
            else
            {
                throw Invalid("invalid_exposure_native_codex_binding");
            }
        }
        else if (binding.Kind == "dedicated_codex")
        {
            // Same pins as the previous kind, except that it requires a local worker SID, accepts
            // any well-formed adapter hash, and needs exactly one isolation-format secret ref.
            if (
                manifest.ServiceId == "text.organize.v1"
                && manifest.AdapterId == "codex.app-server.stdio"
                && manifest.AdapterVersion == "0.133.0"
                && binding.ExecutablePath is not null
                && binding.ExecutableSha256 == "ac1462d39b8f2ecdb24e37c752b45b1765ae9d3bbd0eb1d0e086ee28d7834b84"
                && LocalWorkerSid(binding.WorkerIdentitySid)
                && Hash(binding.AdapterSha256)
                && binding.WorkerDllSha256 is null
                && binding.HttpEndpoint is null
                && binding.DiscoveryFiles.Length == 0
                && manifest.InputRoots.Length == 0
                && manifest.OutputRoots.Length == 0
                && manifest.SecretRefs.Length == 1
                && manifest.DataRecipients.AsSpan().SequenceEqual(
                    new[] { root.Identity.NodeId, "openai" }
                )
                && manifest.AllowedNetwork.AsSpan().SequenceEqual(
                    ["https://chatgpt.com/backend-api/codex"]
                )
                && manifest.Limits.MaxInputBytes == 8192
                && manifest.Limits.MaxOutputBytes == 8192
            )
            {
                _ = LocalPath(binding.ExecutablePath);
            }
            else
            {
                throw Invalid("invalid_exposure_codex_binding");
            }
        }
        else if (binding.Kind == "existing_https")
        {
            // The existing-HTTPS kind is accepted only for this one catalog service.
            if (manifest.ServiceId != "fixture.table.csv.v1")
            {
                throw Invalid("unsupported_exposure_binding");
            }
            // The endpoint must pass the HTTPS policy and be the only network entry. Recipients
            // must be exactly two: this node's id first, then a different name of at most 100
            // characters that starts with an ASCII letter or digit. The earlier Opaque check has
            // already made that second name non-empty, so reading its first character is in range.
            bool invalidHttps = binding.ExecutablePath is not null
                                || binding.ExecutableSha256 is not null
                                || binding.WorkerDllSha256 is not null
                                || binding.WorkerIdentitySid is not null
                                || !ApprovedHttpsEndpointPolicy.TryEndpoint(
                                    binding.HttpEndpoint,
                                    out _
                                )
                                || !Hash(binding.AdapterSha256)
                                || manifest.AllowedNetwork is not
                                   [var allowed]
                                || allowed != binding.HttpEndpoint
                                || manifest.InputRoots.Length != 0
                                || manifest.OutputRoots.Length != 0
                                || binding.DiscoveryFiles.Length != 0
                                || manifest.SecretRefs.Length > 1
                                || manifest.DataRecipients is not
                                   [var owner, var operatorName]
                                || owner != root.Identity.NodeId
                                || operatorName == root.Identity.NodeId
                                || operatorName.Length > 100
                                || !char.IsAsciiLetterOrDigit(operatorName[0]);
            if (invalidHttps)
            {
                throw Invalid("invalid_exposure_existing_https_binding");
            }
        }
        else
        {
            // Any other kind string is refused.
            throw Invalid("unsupported_exposure_binding");
        }
    }

    /// <summary>
    /// Allows up to four roots, with an empty array accepted. Each root goes through LocalPath, and
    /// normalized duplicates are refused ignoring case. For example, "C:\Data\" and "c:\data"
    /// normalize to "C:\Data" and "c:\data", which compare equal.
    /// </summary>
    private static void ValidatePaths(string[] paths)
    {
        if (paths is null || paths.Length > 4)
        {
            throw Invalid("invalid_exposure_roots");
        }
        var normalized = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (string alias in paths)
        {
            if (!normalized.Add(LocalPath(alias)))
            {
                throw Invalid("invalid_exposure_roots");
            }
        }
    }

    /// <summary>
    /// Works on the invariant-lowercased segment. A leading dot or any listed substring marks a
    /// segment anywhere in its text, so "MyTokens" is refused. The listed whole names match only a
    /// complete segment, so "bin" is refused but "binaries" passes.
    /// </summary>
    private static bool Sensitive(string segment)
    {
        string lowered = segment.ToLowerInvariant();
        return lowered.StartsWith(".", StringComparison.Ordinal)
               || lowered.Contains("secret", StringComparison.Ordinal)
               || lowered.Contains("credential", StringComparison.Ordinal)
               || lowered.Contains("password", StringComparison.Ordinal)
               || lowered.Contains("token", StringComparison.Ordinal)
               || lowered.Contains("customer", StringComparison.Ordinal)
               || lowered.Contains("密钥", StringComparison.Ordinal)
               || lowered.Contains("凭据", StringComparison.Ordinal)
               || lowered.Contains("口令", StringComparison.Ordinal)
               || lowered.Contains("密码", StringComparison.Ordinal)
               || lowered is "bin"
                   or "obj"
                   or "private"
                   or "backups"
                   or "history"
                   or "clients"
                   or "backup"
                   or "client"
                   or "chat"
                   or "客户资料"
                   or "chats"
                   or "客户"
                   or "聊天"
                   or "历史"
                   or "备份";
    }

    /// <summary>
    /// Accepts only a domain or machine SID of the form S-1-5-21 followed by four numeric parts of
    /// up to ten digits each.
    /// </summary>
    private static bool LocalWorkerSid(string? value)
    {
        if (
            value is null
            || !System.Text.RegularExpressions.Regex.IsMatch(
                value,
                @"\AS-1-5-21-(?:[0-9]{1,10}-){3}[0-9]{1,10}\z",
                System.Text.RegularExpressions.RegexOptions.CultureInvariant
            )
        )
        {
            return false;
        }
        try
        {
            // The parsed SID must print back to exactly the same string. The final relative
            // identifier must be at least 1000, which excludes the built-in accounts below that
            // value.
            return new System.Security.Principal.SecurityIdentifier(value).Value == value
                   && uint.TryParse(value[(value.LastIndexOf('-') + 1)..], out uint rid)
                   && rid >= 1000;
        }
        catch (ArgumentException)
        {
            return false;
        }
    }

    /// <summary>
    /// Null fails. Empty passes. Otherwise it checks the length cap, checks every element against
    /// the predicate, and refuses ordinal duplicates.
    /// </summary>
    private static bool ArrayOf(
        string[] values,
        int maximum,
        Func<string, bool> predicate
    ) => values is not null
         && values.Length <= maximum
         && values.All(predicate)
         && values.Distinct(StringComparer.Ordinal).Count() == values.Length;

    /// <summary>
    /// 1 to 200 characters, each an ASCII letter, an ASCII digit, '-', '.' or '_'.
    /// </summary>
    private static bool Opaque(string? value) =>
        value is { Length: >= 1 and <= 200 }
        && value.All(c => char.IsAsciiLetterOrDigit(c) || c == '-' || c == '.' || c == '_');

    /// <summary>
    /// 43 = 11 prefix characters + 32 hex digits of a Guid in "N" format.
    /// </summary>
    private static bool SecretReference(string? value) =>
        value is { Length: 43 }
        && value.StartsWith("secret-ref-", StringComparison.Ordinal)
        && Guid.TryParseExact(value[11..], "N", out _);

    /// <summary>
    /// No explicit length check is needed here, because the "N" format requires exactly 32 hex
    /// digits after the 21-character prefix.
    /// </summary>
    private static bool IsolationSecretReference(string? value) =>
        value is not null
        && value.StartsWith("secret-ref-isolation-", StringComparison.Ordinal)
        && Guid.TryParseExact(value["secret-ref-isolation-".Length..], "N", out _);

    /// <summary>
    /// Exactly 64 lowercase hex characters, which matches the output of BoundDigest and the
    /// schema's length check.
    /// </summary>
    private static bool Hash(string? value) =>
        value is { Length: 64 } && value.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f');

    /// <summary>
    /// Null, empty and oversized documents are refused with 413. Otherwise a private clone is
    /// returned.
    /// </summary>
    private static byte[] CopyDocument(byte[] bytes) =>
        bytes is null || bytes.Length is < 1 or > MaximumDocumentBytes
            ? throw new NodeFault(
                413,
                "exposure_document_limit",
                "私有接入草案超出限定体积。",
                false,
                "修正请求后再试。"
            )
            : (byte[])bytes.Clone();

    /// <summary>
    /// Parses a copied draft document with a bounded depth and refuses repeated names at any depth.
    /// </summary>
    private static JsonDocument Document(byte[] bytes)
    {
        // A depth limit of 16 bounds nesting, and malformed JSON becomes 422.
        JsonDocument document;
        try { document = JsonDocument.Parse(bytes, new JsonDocumentOptions { MaxDepth = 16 }); }
        catch (JsonException) { throw Invalid("invalid_exposure_json"); }
        // On a duplicate-name failure the document is disposed here, because the caller's using
        // block only ever receives documents that passed.
        try { CheckDuplicates(document.RootElement); }
        catch { document.Dispose(); throw; }
        return document;
    }

    /// <summary>
    /// An approved path is an absolute path on a local drive letter, already in its full form, with
    /// no sensitive segment. UNC, device and relative paths are refused; the full path is returned.
    /// </summary>
    private static string LocalPath(string? value)
    {
        // Requires a drive letter, a colon and a separator, a length of at most 260 and no control
        // characters. UNC or device prefixes are refused.
        if (string.IsNullOrWhiteSpace(value) || value.Length > 260 || value.Any(char.IsControl)
            || value.StartsWith(@"\\", StringComparison.Ordinal) || value.StartsWith("//", StringComparison.Ordinal)
            || value.Length < 3 || !char.IsAsciiLetter(value[0]) || value[1] != ':' || value[2] is not ('\\' or '/'))
        {
            throw Invalid("invalid_exposure_path");
        }
        // The input must already be its own full path, ignoring case and trailing backslashes. So
        // "C:\a\..\b" is refused, and because GetFullPath rewrites '/' to '\' on Windows,
        // forward-slash inputs are refused too. Every segment after the three-character drive
        // prefix must pass the sensitive-name check.
        string full = Path.GetFullPath(value);
        if (!string.Equals(full.TrimEnd('\\'), value.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)
            || full[3..].Split('\\', StringSplitOptions.RemoveEmptyEntries).Any(Sensitive))
        {
            throw Invalid("invalid_exposure_path");
        }
        // A drive root such as "C:\" keeps its separator; any other path loses its trailing
        // backslashes.
        return full.Length > 3 ? full.TrimEnd('\\') : full;
    }

    /// <summary>
    /// Walks objects and arrays recursively and throws on the first name that repeats within one
    /// object. Names are compared ordinally, so "a" and "A" count as different names.
    /// </summary>
    private static void CheckDuplicates(JsonElement element)
    {
        if (element.ValueKind == JsonValueKind.Object)
        {
            var names = new HashSet<string>(StringComparer.Ordinal);
            foreach (JsonProperty property in element.EnumerateObject())
            {
                if (!names.Add(property.Name))
                {
                    throw Invalid("duplicate_exposure_field");
                }
                CheckDuplicates(property.Value);
            }
        }
        else if (element.ValueKind == JsonValueKind.Array)
        {
            foreach (JsonElement item in element.EnumerateArray())
            {
                CheckDuplicates(item);
            }
        }
    }

    /// <summary>
    /// Because CheckDuplicates has already run, equal counts plus every expected name present means
    /// the object's keys are exactly this set. The final clause also refuses any extra name.
    /// </summary>
    private static void Exact(JsonElement value, params string[] names)
    {
        if (
            value.ValueKind != JsonValueKind.Object
            || value.EnumerateObject().Count() != names.Length
            || names.Any(name => !value.TryGetProperty(name, out _))
            || value.EnumerateObject().Any(
                property => !Array.Exists(
                    names,
                    name => StringComparer.Ordinal.Equals(name, property.Name)
                )
            )
        )
        {
            throw Invalid("invalid_exposure_shape");
        }
    }

    /// <summary>
    /// SHA-256 over a fixed ASCII tag ending in a NUL, then each document preceded by its 4-byte
    /// big-endian length. A manifest of 300 bytes is prefixed with 00 00 01 2C. The length prefixes
    /// stop bytes moving from one document to the other without changing the digest.
    /// </summary>
    private static string BoundDigest(byte[] manifest, byte[] binding)
    {
        using IncrementalHash hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        hash.AppendData(Encoding.ASCII.GetBytes("OSN-PRIVATE-EXPOSURE-V1\0"));
        Span<byte> length = stackalloc byte[4];
        BinaryPrimitives.WriteInt32BigEndian(length, manifest.Length);
        hash.AppendData(length);
        hash.AppendData(manifest);
        BinaryPrimitives.WriteInt32BigEndian(length, binding.Length);
        hash.AppendData(length);
        hash.AppendData(binding);
        // Lowercased to match the Hash check and the 64-character column constraint.
        return Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant();
    }

    /// <summary>
    /// Every value is bound as a parameter, and each command is enlisted in the caller's
    /// transaction.
    /// </summary>
    private static SqliteCommand Sql(
        SqliteConnection database,
        SqliteTransaction transaction,
        string text,
        params (string Name, object Value)[] parameters
    )
    {
        var command = database.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = text;
        foreach ((string name, object? value) in parameters)
        {
            _ = command.Parameters.AddWithValue(name, value);
        }
        return command;
    }

    /// <summary>
    /// Returns the affected row count; Revoke discards it.
    /// </summary>
    private static int Run(
        SqliteConnection database,
        SqliteTransaction transaction,
        string text,
        params (string Name, object Value)[] parameters
    )
    {
        using SqliteCommand command = Sql(database, transaction, text, parameters);
        return command.ExecuteNonQuery();
    }

    /// <summary>
    /// Status 422 for documents or references that break the fixed contract.
    /// </summary>
    private static NodeFault Invalid(string code) => new(
        422,
        code,
        "私有接入草案字段或范围不符合固定 fixture 契约。",
        false,
        "修正请求后再试。"
    );

    /// <summary>
    /// Status 403 when there is no current valid approval or the owner scope does not match.
    /// </summary>
    private static NodeFault Denied(string code) => new(
        403,
        code,
        "没有当前持有者对这份确切私有范围的有效批准。",
        false,
        "通过本机管理入口核对原草案和批准版本，不从外部请求扩权。"
    );

    /// <summary>
    /// A draft that has passed every ReadDraft check, carrying its parsed documents together with
    /// the exact stored bytes.
    /// </summary>
    private sealed record DraftRow(
        string DraftId,
        ExposureManifest Manifest,
        PrivateAdapterBinding Binding,
        string Digest,
        byte[] ManifestBytes,
        byte[] BindingBytes
    );

    /// <summary>
    /// The parts of an approval row used for comparison after Approval has checked owner and
    /// source.
    /// </summary>
    private sealed record ApprovalRow(
        string DraftId,
        string Digest,
        long Revision,
        string State
    );

    /// <summary>
    /// Status 409 when a digest or revision does not match the draft or approval it is checked
    /// against.
    /// </summary>
    private static NodeFault Conflict(string code) => new(
        409,
        code,
        "草案摘要或批准版本不一致；旧确认不能沿用到变更范围。",
        false,
        "核对原草案；变更范围需新的明确确认。"
    );

    /// <summary>
    /// Status 404 for draft ids that are malformed or absent.
    /// </summary>
    private static NodeFault Missing() => new(
        404,
        "private_exposure_not_found",
        "没有此节点可读取的私有接入草案。",
        false,
        "修正请求后再试。"
    );

    /// <summary>
    /// Status 503 when stored rows fail the owner, source, digest or consistency checks.
    /// </summary>
    private static NodeFault Unavailable() => new(
        503,
        "private_exposure_unavailable",
        "私有接入记录无法核对，已停止批准和启用。",
        false,
        "修正请求后再试。"
    );
}
