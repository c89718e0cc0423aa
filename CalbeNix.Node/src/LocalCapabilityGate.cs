/*
 * Keeps a restart-durable record of which local capability slots may run tasks, and under which
 * exact policy. Every public operation takes the root's gate lock, loads the whole state blob,
 * applies a change and writes it back through the root. Slots move through propose, approve and
 * enable, behind a master switch. Revoking or rejecting a prior approval sets a pending-revoke
 * flag, and ConfirmRevoke must clear that flag before the slot can be approved again. TryAcquire
 * issues a lease bound to the current revision, policy digest and node id. IsCurrent and Settle
 * re-check that lease against fresh state, so any administrative change, which bumps the revision,
 * invalidates every outstanding lease.
 */
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CalbeNix.Node;

/// <summary>A small restart-durable capability boundary.</summary>
[SupportedOSPlatform("windows")]
internal sealed class LocalCapabilityGate
{
    /// <summary>
    /// Written into fresh state and required on every load; a stored blob with any other schema
    /// value is rejected as invalid state.
    /// </summary>
    internal const string Schema = "pelnoro.node.local-capability-gate.v1";
    /// <summary>
    /// The only slot of this kind must use this string both as its id and as its action name.
    /// </summary>
    internal const string InboxSlot = "inbox_negotiation";
    /// <summary>
    /// For this kind, the slot id must equal the proposal's card id.
    /// </summary>
    internal const string HttpSlot = "local_http_readonly";
    /// <summary>
    /// Save checks this limit on the serialized JSON. A larger blob is refused with
    /// local_capability_history_full instead of being written.
    /// </summary>
    internal const int MaximumStateBytes = 8 * 1024 * 1024;
    /// <summary>
    /// Also reused as the character limit for slot_kind, and as the cap on schema properties and on
    /// required entries.
    /// </summary>
    private const int MaximumSlots = 32;
    /// <summary>
    /// Lease records are only ever appended, never removed, so once this many exist TryAcquire
    /// refuses every further dispatch.
    /// </summary>
    private const int MaximumLeases = 10000;
    private readonly PrivateNodeRoot root;
    /// <summary>
    /// Supplies lease expiry checks, audit timestamps and UpdatedAt; defaults to UTC now.
    /// </summary>
    private readonly Func<DateTimeOffset> clock;
    internal LocalCapabilityGate(PrivateNodeRoot root, Func<DateTimeOffset>? clock = null)
    {
        this.root = root;
        this.clock = clock ?? (() => DateTimeOffset.UtcNow);
    }

    /// <summary>
    /// Even a read can write: Load saves when it creates fresh state or when it disables slots
    /// whose digest no longer matches.
    /// </summary>
    internal State Read()
    {
        using var _ = root.TakeLocalCapabilityGateLock();
        return Load();
    }

    internal State Propose(string id, JsonElement proposal)
    {
        // The id is validated before the lock is taken, so a malformed id fails without touching
        // stored state.
        RequireId(id);
        CapabilityProposal value = ParseProposal(proposal);
        // Binds the slot id to the proposal. Inbox proposals must use the inbox id; HTTP proposals
        // use their card id, so card "weather.v2" can only live in slot "weather.v2".
        if (value.SlotKind == InboxSlot
            ? id != InboxSlot
            : id != value.CardId)
        {
            throw Invalid();
        }
        // The digest is computed from the parsed, normalized proposal before the lock, and later
        // compared against the approver's expected digest.
        string digest = CanonicalDigest(value);
        return Change("proposed", id, state =>
        {
            SlotState? existing = state.Slots.FirstOrDefault(slot => slot.Id == id);
            // An existing slot id cannot change its kind or card id through a new proposal.
            if (existing is not null && (existing.Slot != value.SlotKind
                || existing.CardId != value.CardId))
            {
                throw Fault("local_capability_identity_conflict");
            }
            // Only new slots are counted against the 32-slot cap and the one-slot-per-card rule.
            if (existing is null
                && (state.Slots.Length >= MaximumSlots
                || (value.CardId is not null && state.Slots.Any(slot =>
                    slot.CardId == value.CardId))))
            {
                throw Invalid();
            }

            // Calls are counted from lease history per slot and digest. Re-proposing an identical
            // policy therefore keeps its used allowance: with three past leases under digest D and
            // MaxCalls 5, two calls remain.
            int callsUsed = state.Leases.Count(record => record.Lease.Slot == id
                && record.Lease.PolicyDigest == digest);
            // A new proposal always lands disabled and pending. It keeps the slot's existing
            // NodeId, or mints a random one for a new slot.
            SlotState next = new(id, value.SlotKind,
                existing?.NodeId ?? "node-" + Guid.NewGuid().ToString("N"),
                value.CardId,
                Enabled: false, ApprovedDigest: null, digest, value, callsUsed,
                ApprovalState: "pending_approval",
                RevokePending: existing?.RevokePending == true
                    || existing?.ApprovedDigest is not null || existing?.Enabled == true);
            return Put(state, next);
        });
    }

    internal State Approve(string id, string expectedDigest)
    {
        return Change("approved", id, state =>
        {
            SlotState item = Find(state, id);
            // Checked inside the edit after Find, so an unknown id reports not-found before a
            // malformed digest is reported.
            RequireDigest(expectedDigest);
            if (item.ApprovalState != "pending_approval" || item.RevokePending)
            {
                throw Fault("local_capability_approval_not_pending");
            }
            // Both the stored digest and a fresh recomputation of the stored proposal must equal
            // what the approver saw.
            if (item.PolicyDigest != expectedDigest || CanonicalDigest(item.Proposal) != expectedDigest)
            {
                throw Fault("local_capability_digest_mismatch");
            }
            // Recounted under this exact digest so CallsUsed reflects history for the approved
            // policy only.
            int callsUsed = state.Leases.Count(record => record.Lease.Slot == id
                && record.Lease.PolicyDigest == expectedDigest);
            return Put(state, item with
            {
                Enabled = true, ApprovedDigest = expectedDigest,
                ApprovalState = "approved", CallsUsed = callsUsed
            });
        });
    }

    /// <summary>
    /// Usable requires this switch, so turning it off blocks every slot. The revision bump in
    /// Change also voids all outstanding leases.
    /// </summary>
    internal State SetMaster(bool enabled)
    {
        return Change(enabled ? "master_enabled" : "master_disabled", null,
            state => state with { MasterEnabled = enabled });
    }

    internal State SetEnabled(string id, bool enabled)
    {
        return Change(enabled ? "enabled" : "disabled", id, state =>
        {
            SlotState item = Find(state, id);
            // Enabling re-checks the full approval chain. Disabling is allowed in any state.
            if (enabled && (item.ApprovalState != "approved"
                || item.ApprovedDigest != item.PolicyDigest || item.RevokePending
                || CanonicalDigest(item.Proposal) != item.PolicyDigest))
            {
                throw Fault("local_capability_not_approved");
            }
            return Put(state, item with { Enabled = enabled });
        });
    }

    internal State Revoke(string id)
    {
        // Always leaves a pending revoke. Re-enabling then needs ConfirmRevoke, a fresh Propose
        // and Approve, in either order for the first two.
        return Change("revoked", id, state =>
        {
            SlotState item = Find(state, id);
            return Put(state, item with
            {
                Enabled = false, ApprovedDigest = null,
                ApprovalState = "revoked", RevokePending = true
            });
        });
    }

    internal State Reject(string id)
    {
        return Change("rejected", id, state =>
        {
            SlotState item = Find(state, id);
            return Put(state, item with
            {
                Enabled = false, ApprovedDigest = null,
                ApprovalState = "rejected",
                RevokePending = item.RevokePending || item.ApprovedDigest is not null || item.Enabled
            });
        });
    }

    internal State ConfirmRevoke(string id, string? expectedDigest = null)
    {
        return Change("revoke_confirmed", id, state =>
        {
            SlotState item = Find(state, id);
            // When a digest is given, it must match the slot's current policy digest. Without one,
            // any pending revoke is cleared.
            if (expectedDigest is not null
                && expectedDigest != item.PolicyDigest)
            {
                throw Fault("local_capability_digest_mismatch");
            }
            return Put(state, item with { RevokePending = false });
        });
    }

    /// <summary>
    /// Checks run in a fixed order, and the first failure is reported through error with a false
    /// return. This path does not bump the revision, so issuing a lease does not invalidate other
    /// leases.
    /// </summary>
    internal bool TryAcquire(string slot, string actionName, string policyDigest,
        string taskId, DateTimeOffset expiresAt,
        out DispatchLease? lease, out string? error)
    {
        RequireId(slot);
        RequireId(taskId);
        RequireDigest(policyDigest);
        using var gateLock = root.TakeLocalCapabilityGateLock();
        State state = Load();
        lease = null;
        error = null;
        DateTimeOffset now = clock();
        SlotState? item = state.Slots.FirstOrDefault(candidate => candidate.Id == slot);
        if (item is null)
        {
            error = "local_capability_not_found";
            return false;
        }
        // The caller's digest and action name must match the stored proposal exactly, not just the
        // slot being usable.
        if (!Usable(state, item) || item.PolicyDigest != policyDigest
            || item.Proposal.ActionName != actionName)
        {
            error = "local_capability_disabled";
            return false;
        }
        if (expiresAt <= now)
        {
            error = "task_expired_before_dispatch";
            return false;
        }
        // Task ids are unique across all lease history, including settled leases, so a task can be
        // dispatched at most once.
        if (state.Leases.Any(record => record.Lease.TaskId == taskId))
        {
            error = "task_already_dispatched";
            return false;
        }
        if (state.Leases.Length >= MaximumLeases)
        {
            error = "local_capability_history_full";
            return false;
        }
        // Counted from history rather than from the stored CallsUsed, so the allowance cannot
        // drift from the recorded leases.
        int callsUsed = state.Leases.Count(record => record.Lease.Slot == slot
            && record.Lease.PolicyDigest == policyDigest);
        if (callsUsed >= item.Proposal.MaxCalls)
        {
            error = "local_capability_allowance_used";
            return false;
        }
        // The lease expires at the earlier of the caller's deadline and now plus the slot TTL.
        // With a TTL of 60 s, a caller deadline of now+30 gives now+30, while now+300 is capped to
        // now+60.
        DateTimeOffset taskExpiry = now.AddSeconds(item.Proposal.TaskTtlSeconds);
        if (expiresAt < taskExpiry) taskExpiry = expiresAt;
        // The lease snapshots the current revision and the proposal, which Current later compares
        // against live state.
        lease = new DispatchLease("lease-" + Guid.NewGuid().ToString("N"),
            state.Revision, slot, policyDigest, taskId, taskExpiry,
            item.Slot, item.NodeId, item.Proposal);
        // Stores the incremented count, the new lease record and the audit entry in one save,
        // leaving Revision unchanged.
        State next = Put(state, item with { CallsUsed = callsUsed + 1 }) with
        {
            Leases = [.. state.Leases, new LeaseRecord(lease, "dispatched")],
            UpdatedAt = now
        };
        Save(AddAudit(next, "dispatched", slot, policyDigest, taskId));
        return true;
    }

    internal bool IsCurrent(DispatchLease lease)
    {
        using var gateLock = root.TakeLocalCapabilityGateLock();
        return Current(Load(), lease);
    }

    /// <summary>
    /// Only these five outcome names are accepted; anything else is a 422.
    /// </summary>
    internal bool Settle(DispatchLease lease, string state)
    {
        if (state is not ("succeeded" or "failed" or "unknown" or "cancelled" or "expired"))
        {
            throw Invalid();
        }
        using var gateLock = root.TakeLocalCapabilityGateLock();
        State current = Load();
        // The lease is matched on all identity fields, so a copy with any altered field is not
        // found and returns false.
        int index = Array.FindIndex(current.Leases, record => SameLease(record.Lease, lease));
        if (index < 0) return false;
        LeaseRecord old = current.Leases[index];
        // Repeating a settlement is idempotent. It returns true only for the same outcome on a
        // lease that would otherwise still be current.
        if (old.SettledAt is not null) return old.State == state && Current(current, lease, true);
        bool ok = Current(current, lease);
        // A lease that is no longer current is recorded as expired when past its expiry, otherwise
        // as cancelled. The caller's outcome is then discarded and false is returned.
        string value = ok ? state : lease.ExpiresAt <= clock() ? "expired" : "cancelled";
        LeaseRecord[] leases = [.. current.Leases];
        leases[index] = old with { State = value, SettledAt = clock() };
        Save(AddAudit(current with { Leases = leases, UpdatedAt = clock() },
            value, lease.Slot, lease.PolicyDigest, lease.TaskId));
        return ok;
    }

    /// <summary>
    /// Every listed condition must hold against fresh state. The revision equality means any
    /// administrative change after acquisition voids the lease.
    /// </summary>
    private bool Current(State state, DispatchLease lease, bool allowSettled = false)
    {
        LeaseRecord? recorded = state.Leases.FirstOrDefault(item => SameLease(item.Lease, lease));
        SlotState? slot = state.Slots.FirstOrDefault(item => item.Id == lease.Slot);
        return recorded is not null && (allowSettled || recorded.SettledAt is null)
            && lease.ExpiresAt > clock() && state.Revision == lease.Revision
            && slot is not null && Usable(state, slot)
            && slot.NodeId == lease.NodeId && slot.Slot == lease.SlotKind
            && slot.PolicyDigest == lease.PolicyDigest
            && lease.Proposal.CardId == slot.CardId
            && CanonicalDigest(lease.Proposal) == lease.PolicyDigest;
    }

    /// <summary>
    /// Compares identity fields only; the carried proposal is checked separately by Current through
    /// its digest.
    /// </summary>
    private static bool SameLease(DispatchLease a, DispatchLease b) =>
        a.Id == b.Id && a.Revision == b.Revision && a.Slot == b.Slot
        && a.PolicyDigest == b.PolicyDigest && a.TaskId == b.TaskId
        && a.ExpiresAt == b.ExpiresAt && a.SlotKind == b.SlotKind && a.NodeId == b.NodeId;

    /// <summary>
    /// Usable means master on, slot enabled and approved, no revoke pending, and the approved,
    /// stored and recomputed digests all agreeing.
    /// </summary>
    private static bool Usable(State state, SlotState slot)
    {
        return state.MasterEnabled && slot.Enabled && !slot.RevokePending
            && slot.ApprovalState == "approved"
            && slot.ApprovedDigest == slot.PolicyDigest
            && CanonicalDigest(slot.Proposal) == slot.PolicyDigest;
    }

    /// <summary>
    /// Shared write path for administrative actions. It loads, edits, bumps the revision, audits
    /// and saves under one lock. checked makes a revision overflow throw rather than wrap.
    /// </summary>
    private State Change(string action, string? id, Func<State, State> edit)
    {
        using var gateLock = root.TakeLocalCapabilityGateLock();
        State state = Load();
        State next = edit(state) with
        {
            Revision = checked(state.Revision + 1),
            UpdatedAt = clock()
        };
        // The audit records the slot's digest after the edit; master-switch changes carry no id
        // and no digest.
        string? digest = id is null ? null : next.Slots.FirstOrDefault(slot => slot.Id == id)?.PolicyDigest;
        next = AddAudit(next, action, id, digest);
        Save(next);
        return next;
    }

    private State Load()
    {
        byte[] payload = root.ReadLocalCapabilityGate();
        // With nothing stored, a closed state is created at revision 0 with the master switch off
        // and no slots. It is bound to this root's node id and persisted immediately.
        if (payload is null)
        {
            State fresh = new(Schema, 0, false, [], [], [], clock(), root.Identity.NodeId);
            Save(fresh);
            return fresh;
        }
        State state;
        try
        {
            state = JsonSerializer.Deserialize<State>(payload, NodeJson.Options)
                ?? throw InvalidState();
        }
        catch (JsonException)
        {
            throw InvalidState();
        }
        finally
        {
            // The raw bytes are wiped whether parsing succeeds or throws.
            CryptographicOperations.ZeroMemory(payload);
        }
        // Any structural doubt fails closed with a 503. This covers a foreign schema or node, a
        // negative revision, missing arrays, exceeded caps, duplicate slot ids and duplicate task
        // ids. The audit limit of 50 matches what AddAudit keeps.
        if (state.Schema != Schema || state.RootNodeId != root.Identity.NodeId
            || state.Revision < 0 || state.Slots is null || state.Leases is null
            || state.Audit is null || state.Slots.Length > MaximumSlots
            || state.Leases.Length > MaximumLeases || state.Audit.Length > 50
            || state.Slots.Select(slot => slot.Id).Distinct(StringComparer.Ordinal).Count()
                != state.Slots.Length
            || state.Leases.Select(record => record.Lease.TaskId).Distinct(StringComparer.Ordinal).Count()
                != state.Leases.Length)
        {
            throw InvalidState();
        }
        bool changed = false;
        // Every slot's digest is recomputed from its stored proposal, and CallsUsed is always
        // recounted from the leases.
        SlotState[] slots = [.. state.Slots.Select(slot =>
        {
            string digest = CanonicalDigest(slot.Proposal);
            int calls = state.Leases.Count(record => record.Lease.Slot == slot.Id
                && record.Lease.PolicyDigest == digest);
            // A slot is forced down if its stored digest or its approval no longer matches the
            // recomputed digest, or if it is enabled without a matching approval.
            if (slot.PolicyDigest != digest
                || (slot.ApprovedDigest is not null && slot.ApprovedDigest != digest)
                || (slot.Enabled && (slot.ApprovalState != "approved" || slot.ApprovedDigest != digest)))
            {
                bool revokePending = slot.RevokePending || slot.ApprovedDigest is not null;
                // The change is only flagged when the slot is not already in its normalized
                // mismatch form, so repeated loads of an already-corrected slot do not rewrite or
                // re-audit.
                if (slot.Enabled || slot.PolicyDigest != digest
                    || slot.ApprovalState != "digest_mismatch"
                    || slot.RevokePending != revokePending)
                {
                    changed = true;
                }
                return slot with
                {
                    Enabled = false, PolicyDigest = digest, CallsUsed = calls,
                    // Disabled is not approved. Clear any stranded approval so
                    // the operator cannot thereafter enable executable content.
                    ApprovalState = "digest_mismatch", RevokePending = revokePending
                };
            }
            return slot with { CallsUsed = calls };
        })];
        state = state with { Slots = slots };
        // A correction bumps the revision, which also voids any leases issued before it, then
        // audits and saves.
        if (changed)
        {
            state = AddAudit(state with { Revision = checked(state.Revision + 1),
                UpdatedAt = clock() }, "digest_mismatch", null, null);
            Save(state);
        }
        return state;
    }

    private void Save(State state)
    {
        // Serialized with the archive options, the same ones CanonicalDigest uses. The buffer is
        // wiped after writing or after the size refusal.
        byte[] payload = JsonSerializer.SerializeToUtf8Bytes(state, NodeJson.ArchiveOptions);
        try
        {
            if (payload.Length > MaximumStateBytes)
            {
                throw Fault("local_capability_history_full");
            }
            root.WriteLocalCapabilityGate(payload);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(payload);
        }
    }

    private State AddAudit(State state, string action, string? id, string? digest,
        string? task = null)
    {
        // Each entry records the revision of the state it is attached to. In Change that is
        // already the new revision, while in TryAcquire it is unchanged.
        AuditEntry[] audit = [.. state.Audit, new AuditEntry(clock(), action, id,
            digest, state.Revision, task)];
        // Only the newest 50 entries are kept, so older events silently drop off.
        return state with { Audit = audit.TakeLast(50).ToArray() };
    }

    private static SlotState Find(State state, string id) =>
        state.Slots.FirstOrDefault(slot => slot.Id == id) ?? throw Fault("local_capability_not_found");

    /// <summary>
    /// Replaces a slot by id and keeps the slots sorted by ordinal id, so the serialized order is
    /// stable.
    /// </summary>
    private static State Put(State state, SlotState slot)
    {
        return state with
        {
            Slots = state.Slots.Where(value => value.Id != slot.Id).Append(slot)
                .OrderBy(value => value.Id, StringComparer.Ordinal).ToArray()
        };
    }

    /// <summary>Parse one proposal without retaining unknown fields.</summary>
    internal static CapabilityProposal ParseProposal(JsonElement json)
    {
        // The raw object is limited to 16 KiB, duplicate names are rejected, and any field outside
        // the fixed list is rejected rather than ignored.
        if (json.ValueKind != JsonValueKind.Object
            || Encoding.UTF8.GetByteCount(json.GetRawText()) > 16 * 1024)
        {
            throw Invalid();
        }
        NodeJson.CheckDuplicates(json, Invalid);
        foreach (JsonProperty property in json.EnumerateObject())
        {
            if (property.Name is not ("slot_kind" or "action_name" or "target_url"
                or "http_method" or "input_schema" or "max_calls"
                or "timeout_seconds" or "task_ttl_seconds" or "buyer_account_id"
                or "read_only" or "title" or "description" or "card_id" or "trial_summary"))
            {
                throw Invalid();
            }
        }
        // slot_kind is read with the 32-character limit taken from MaximumSlots.
        string slot = Text(json, "slot_kind", MaximumSlots);
        string action = Text(json, "action_name", 64);
        string buyer = Text(json, "buyer_account_id", 160);
        // buyer_account_id is either the literal "*" or an identifier. read_only must be a JSON
        // boolean, and input_schema an object of at most 4096 bytes.
        if ((slot is not InboxSlot and not HttpSlot)
            || !Identifier(action, 64)
            || (buyer != "*" && !Identifier(buyer, 160))
            || !json.TryGetProperty("read_only", out JsonElement readOnly)
            || readOnly.ValueKind is not (JsonValueKind.True or JsonValueKind.False)
            || !json.TryGetProperty("input_schema", out JsonElement schema)
            || schema.ValueKind != JsonValueKind.Object
            || Encoding.UTF8.GetByteCount(schema.GetRawText()) > 4096)
        {
            throw Invalid();
        }
        string? target = OptionalText(json, "target_url", 2048);
        string? cardId = OptionalText(json, "card_id", 160);
        // When http_method is absent, inbox slots default to POST and HTTP slots to GET.
        string method = OptionalText(json, "http_method", 8)
            ?? (slot == InboxSlot ? "POST" : "GET");
        // Absent numbers take defaults: 1 call, 10 s timeout, 60 s TTL. Present values must be
        // integers within 1–1000, 1–15 and 10–120.
        int maxCalls = Integer(json, "max_calls", 1, 1000, 1);
        int timeout = Integer(json, "timeout_seconds", 1, 15, 10);
        int ttl = Integer(json, "task_ttl_seconds", 10, 120, 60);
        string title = Text(json, "title", 120);
        string description = Text(json, "description", 500, allowEmpty: true);
        string? trial = OptionalText(json, "trial_summary", 480);
        // trial_summary is bounded twice: at most 480 UTF-16 units and at most 240 Unicode scalar
        // values.
        if (trial is not null && trial.EnumerateRunes().Count() > 240)
        {
            throw Invalid();
        }
        if (slot == InboxSlot)
        {
            // An inbox proposal must name itself as the action and carry no target, no card and no
            // trial summary, and must use POST.
            if (action != InboxSlot || target is not null
                || cardId is not null || method != "POST" || trial is not null)
            {
                throw Invalid();
            }
            ValidateSchema(schema);
        }
        else
        {
            // An HTTP slot must be read-only, have an identifier card id, use GET or POST, and
            // give an absolute target URI.
            if (!readOnly.GetBoolean() || cardId is null || !Identifier(cardId, 160)
                || method is not ("GET" or "POST")
                || target is null || !Uri.TryCreate(target, UriKind.Absolute, out Uri? targetUri))
            {
                throw Invalid();
            }
            // The generic schema check runs only for GET. POST schemas are only passed on to the
            // endpoint validation below.
            if (method == "GET")
            {
                ValidateSchema(schema);
            }
            // A URI is destination metadata only. Resolve and pin separately
            // at the single guard that has custody of the socket.
            LocalHttpReadonlySlot.ValidateApproved(new LocalReadonlyEndpoint(
                targetUri, method, schema, timeout));
            // The normalized absolute form is stored, so it is what the digest covers.
            target = targetUri.AbsoluteUri;
        }
        // The schema is cloned so the proposal does not depend on the caller's JSON document
        // staying alive.
        return new CapabilityProposal(slot, action, target, method, schema.Clone(), maxCalls,
            timeout, ttl, buyer, readOnly.GetBoolean(), title, description, cardId, trial);
    }

    /// <summary>
    /// Produces 64 lowercase hex characters, the form RequireDigest accepts. Title, description and
    /// card id are left out, so editing only those does not change the digest.
    /// </summary>
    internal static string CanonicalDigest(CapabilityProposal proposal)
    {
        JsonElement value = JsonSerializer.SerializeToElement(new
        {
            proposal.SlotKind, proposal.ActionName, proposal.TargetUrl,
            proposal.HttpMethod, proposal.InputSchema, proposal.MaxCalls,
            proposal.TimeoutSeconds, proposal.TaskTtlSeconds,
            proposal.BuyerAccountId, proposal.ReadOnly, proposal.TrialSummary
        }, NodeJson.ArchiveOptions);
        using var stream = new MemoryStream();
        using (var writer = new Utf8JsonWriter(stream, new JsonWriterOptions
        {
            Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping
        }))
        {
            // Only the top level may drop a null trial_summary; nested objects are written in
            // full.
            Canonical(writer, value, true);
        }
        return Convert.ToHexStringLower(SHA256.HashData(stream.ToArray()));
    }

    /// <summary>
    /// Writes a canonical form: object keys in ordinal order, arrays in order, and scalars other
    /// than numbers copied as they are.
    /// </summary>
    private static void Canonical(Utf8JsonWriter writer, JsonElement value,
        bool omitAbsentTrialSummary = false)
    {
        switch (value.ValueKind)
        {
            case JsonValueKind.Object:
                writer.WriteStartObject();
                foreach (JsonProperty field in value.EnumerateObject().OrderBy(
                    field => field.Name, StringComparer.Ordinal))
                {
                    if (omitAbsentTrialSummary && field.Name == "trial_summary"
                        && field.Value.ValueKind == JsonValueKind.Null)
                    {
                        continue;
                    }
                    writer.WritePropertyName(field.Name);
                    Canonical(writer, field.Value);
                }
                writer.WriteEndObject();
                break;
            case JsonValueKind.Array:
                writer.WriteStartArray();
                foreach (JsonElement element in value.EnumerateArray()) Canonical(writer, element);
                writer.WriteEndArray();
                break;
            case JsonValueKind.Number:
                // Numbers are normalized so equal values hash alike: 1.0 and 1 both become "1"
                // through decimal G29. Values outside decimal range use the round-trip double
                // form.
                string number = value.TryGetDecimal(out decimal decimalValue)
                    ? decimalValue.ToString("G29", CultureInfo.InvariantCulture)
                    : value.GetDouble().ToString("R", CultureInfo.InvariantCulture);
                writer.WriteRawValue(number);
                break;
            default:
                value.WriteTo(writer);
                break;
        }
    }

    /// <summary>
    /// Accepts a small JSON-Schema subset: a known type on every node, only listed keywords, and
    /// nesting no deeper than 7 levels (depth 0 to 6).
    /// </summary>
    private static void ValidateSchema(JsonElement schema, int depth = 0)
    {
        if (depth > 6 || schema.ValueKind != JsonValueKind.Object
            || !schema.TryGetProperty("type", out JsonElement type)
            || type.ValueKind != JsonValueKind.String
            || type.GetString() is not ("object" or "string" or "number" or "array"
                or "integer" or "boolean" or "null"))
        {
            throw Invalid();
        }
        foreach (JsonProperty property in schema.EnumerateObject())
        {
            if (property.Name is not ("type" or "enum" or "properties" or "required"
                or "maxItems" or "minItems" or "additionalProperties" or "items"
                or "maxLength" or "minLength" or "minimum" or "maximum" or "description"))
            {
                throw Invalid();
            }
            if (property.Name == "properties")
            {
                // At most 32 properties are allowed, each named by an identifier and each
                // validated one level deeper.
                if (property.Value.ValueKind != JsonValueKind.Object
                    || property.Value.EnumerateObject().Count() > MaximumSlots)
                {
                    throw Invalid();
                }
                foreach (JsonProperty child in property.Value.EnumerateObject())
                {
                    if (!Identifier(child.Name, 64)) throw Invalid();
                    ValidateSchema(child.Value, depth + 1);
                }
            }
            else if (property.Name == "items")
            {
                ValidateSchema(property.Value, depth + 1);
            }
            else if (property.Name == "additionalProperties")
            {
                // Only false is accepted, so a schema can never allow extra properties.
                if (property.Value.ValueKind != JsonValueKind.False) throw Invalid();
            }
            else if (property.Name == "required")
            {
                if (property.Value.ValueKind != JsonValueKind.Array
                    || property.Value.GetArrayLength() > MaximumSlots
                    || property.Value.EnumerateArray().Any(item =>
                        item.ValueKind != JsonValueKind.String || !Identifier(item.GetString()!, 64)))
                {
                    throw Invalid();
                }
            }
            else if (property.Name == "enum")
            {
                // An enum needs 1 to 64 entries, and each entry must be a scalar.
                if (property.Value.ValueKind != JsonValueKind.Array
                    || property.Value.GetArrayLength() is < 1 or > 64
                    || property.Value.EnumerateArray().Any(item =>
                        item.ValueKind is JsonValueKind.Object or JsonValueKind.Array))
                {
                    throw Invalid();
                }
            }
            else if (property.Name is "maxLength" or "minLength" or "maxItems" or "minItems")
            {
                // Length and item bounds must be integers from 0 to 16384.
                if (property.Value.ValueKind != JsonValueKind.Number
                    || !property.Value.TryGetInt32(out int number) || number is < 0 or > 16384)
                {
                    throw Invalid();
                }
            }
            else if (property.Name is "minimum" or "maximum")
            {
                // NaN and infinities are rejected.
                if (property.Value.ValueKind != JsonValueKind.Number
                    || !property.Value.TryGetDouble(out double numeric)
                    || !double.IsFinite(numeric))
                {
                    throw Invalid();
                }
            }
            else if (property.Name == "description")
            {
                if (property.Value.ValueKind != JsonValueKind.String
                    || property.Value.GetString()!.Length > 500)
                {
                    throw Invalid();
                }
            }
        }
        // Checked after the keywords, so the root schema must describe an object.
        if (depth == 0 && type.GetString() != "object") throw Invalid();
    }

    private static string Text(JsonElement value, string name, int limit,
        bool allowEmpty = false)
    {
        // The field is required and must be a string; null or a missing field is invalid.
        if (!value.TryGetProperty(name, out JsonElement item) || item.ValueKind != JsonValueKind.String)
        {
            throw Invalid();
        }
        string text = item.GetString()!;
        // Length is counted in UTF-16 units. With allowEmpty, an empty or blank value passes, but
        // the field must still be present.
        if (text.Length > limit || text.Any(char.IsControl)
            || (!allowEmpty && string.IsNullOrWhiteSpace(text)))
        {
            throw Invalid();
        }
        return text;
    }

    private static string? OptionalText(JsonElement value, string name, int limit)
    {
        // An absent or null field yields null; any other value must pass the full Text checks.
        return value.TryGetProperty(name, out JsonElement item) && item.ValueKind != JsonValueKind.Null
            ? Text(value, name, limit) : null;
    }

    private static int Integer(JsonElement value, string name, int minimum, int maximum,
        int fallback)
    {
        if (!value.TryGetProperty(name, out JsonElement item))
        {
            return fallback;
        }
        // An explicit null or a fractional value such as 2.5 is rejected; only a missing field
        // falls back to the default.
        if (item.ValueKind != JsonValueKind.Number || !item.TryGetInt32(out int number)
            || number < minimum || number > maximum)
        {
            throw Invalid();
        }
        return number;
    }

    /// <summary>
    /// ASCII only, starting with a letter or digit, with '-', '_' and '.' allowed after that.
    /// "card-1.v2" passes, while "" and "-x" fail.
    /// </summary>
    private static bool Identifier(string value, int maximum) =>
        value.Length > 0 && value.Length <= maximum
        && char.IsAsciiLetterOrDigit(value[0])
        && value.All(character => char.IsAsciiLetterOrDigit(character)
            || character is '-' or '_' or '.');

    private static void RequireId(string value)
    {
        if (!Identifier(value, 160)) throw Invalid();
    }
    private static void RequireDigest(string value)
    {
        // Uppercase hex is rejected, matching CanonicalDigest's lowercase output.
        if (value.Length != 64 || value.Any(character => !char.IsAsciiHexDigitLower(character)))
            throw Invalid();
    }
    /// <summary>
    /// Malformed input maps to 422, not retryable as sent.
    /// </summary>
    private static NodeFault Invalid() => new(422,
        "local_capability_invalid", "本地能力声明不符合当前限定契约。", false, "修正请求后再试。");
    /// <summary>
    /// Unreadable stored state maps to 503, and the gate stays closed.
    /// </summary>
    private static NodeFault InvalidState() => new(503,
        "local_capability_state_invalid", "本地能力保护状态无法核对，保持关闭。", false,
        "修正请求后再试。");
    /// <summary>
    /// Shared 409 for conflicts with the current slot state; the specific reason travels in the
    /// code.
    /// </summary>
    private static NodeFault Fault(string code) => new(409, code,
        "本地能力状态已变化或尚未明确批准，请重新核对当前声明。", false, "修正请求后再试。");

    internal sealed record CapabilityProposal(string SlotKind, string ActionName,
        string? TargetUrl, string HttpMethod, JsonElement InputSchema,
        int MaxCalls, int TimeoutSeconds, int TaskTtlSeconds, string BuyerAccountId,
        bool ReadOnly, string Title, string Description, string? CardId,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        string? TrialSummary = null);

    /// <summary>
    /// ApprovedDigest is persisted under approved_policy_digest. It holds a value only while an
    /// approval is in force.
    /// </summary>
    internal sealed record SlotState(string Id, string Slot, string NodeId, string? CardId,
        bool Enabled, [property: JsonPropertyName("approved_policy_digest")] string? ApprovedDigest,
        string PolicyDigest, CapabilityProposal Proposal, int CallsUsed,
        string ApprovalState, bool RevokePending);

    internal sealed record AuditEntry(DateTimeOffset At, string Event, string? Id,
        string? PolicyDigest, long Revision, string? TaskId = null);

    /// <summary>
    /// Carries a full proposal snapshot that Current re-hashes against the lease's PolicyDigest.
    /// </summary>
    internal sealed record DispatchLease(string Id, long Revision, string Slot,
        string PolicyDigest, string TaskId, DateTimeOffset ExpiresAt,
        string SlotKind, string NodeId, CapabilityProposal Proposal);

    /// <summary>
    /// SettledAt stays null while the lease is open; Settle fills it in with the final outcome.
    /// </summary>
    internal sealed record LeaseRecord(DispatchLease Lease, string State,
        DateTimeOffset? SettledAt = null);

    /// <summary>
    /// Revision is the lease-validity epoch. RootNodeId ties the blob to one node root, and Load
    /// refuses a mismatch.
    /// </summary>
    internal sealed record State(string Schema, long Revision, bool MasterEnabled,
        SlotState[] Slots, AuditEntry[] Audit, LeaseRecord[] Leases,
        DateTimeOffset UpdatedAt, string RootNodeId);
}
