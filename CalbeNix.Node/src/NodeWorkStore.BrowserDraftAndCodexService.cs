/*
 * Holds two separate pieces of node work: the per-request state that turns a browser request into
 * a stored, expiring plan draft, and the gatekeeping profile for a dedicated-account Codex
 * execution service. Draft preparation runs in two transactions on one captured object.
 * FindOrCreateDraft reserves or reuses a row keyed by principal and request key, and StorePlan
 * later fills in its plan JSON once. The Codex profile reads its settings file and checks it
 * against the approved exposure manifest and binding in its constructor, and only then builds
 * adapters. AssertReady repeats the live checks before each run, and every mismatch surfaces as
 * the same 503 fault.
 */
using System.Data;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Microsoft.Data.Sqlite;
using System.Text.Json;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
namespace CalbeNix.Node;
public sealed partial class NodeWorkStore
{
    private sealed partial class BrowserPlanPreparation
    {
        // Captured state of one PrepareBrowserPlan call, shared by its two transactions.
        internal NodeWorkStore store = null!;
        internal BrowserSession identity = null!;
        /// <summary>
        /// Caller-supplied request key; together with the principal id it identifies one draft row.
        /// </summary>
        internal string key = null!;
        /// <summary>
        /// Digest of the request body, compared against the stored body_digest when the same key is
        /// reused.
        /// </summary>
        internal string hash = null!;
        internal string serviceId = null!;
        internal StandingPermission policy = null!;
        internal BrowserPlan plan = null!;
        /// <summary>
        /// Must be set from FindOrCreateDraft's result before StorePlan runs, since StorePlan
        /// targets draft.PlanId.
        /// </summary>
        internal (string PlanId, string PermissionId, DateTimeOffset ExpiresAt, string PlanJson) draft;

        /// <summary>
        /// Reuses the draft for the same principal and request key if one exists, otherwise inserts
        /// a new one. Authentication is re-checked inside the transaction first, so a credential
        /// that is no longer valid fails before any row is read or written.
        /// </summary>
        internal (string PlanId, string PermissionId, DateTimeOffset ExpiresAt, string PlanJson) FindOrCreateDraft(SqliteConnection db, SqliteTransaction tx)
        {
            store.access.AuthenticateInTransaction(db, tx, identity.Credential, DateTimeOffset.UtcNow);
            using SqliteCommand existing = Sql(db, tx, "SELECT plan_id,body_digest,permission_id,expires_at_ms,plan_json FROM browser_drafts WHERE principal_id=$p AND request_key=$key", ("$p", identity.PrincipalId), ("$key", key));
            using (SqliteDataReader reader = existing.ExecuteReader())
            {
                if (reader.Read())
                {
                    NodeRelayBusinessContext.Assert(db,tx,"plan",reader.GetString(0));
                    // A retry with the same request key but a different body digest is refused
                    // with 409 instead of returning the old plan.
                    if (reader.GetString(1) != hash) throw new NodeFault(409, "browser_plan_changed", "原请求的服务或输入已改变，请重新查看新计划。", false, "修正请求后再试。", null);
                    // plan_json is null until StorePlan has stored the plan, so callers must accept a
                    // null fourth item.
                    return (reader.GetString(0), reader.GetString(2), DateTimeOffset.FromUnixTimeMilliseconds(reader.GetInt64(3)), reader.IsDBNull(4) ? null : reader.GetString(4));
                }
            }
            // Caps unexpired drafts per principal at 12: with 12 live drafts, a 13th new key gets
            // 429, while expired rows no longer count. An existing key is answered above before
            // this check, so retries of a known key never hit the cap.
            if (Number(db, tx, "SELECT count(*) FROM browser_drafts WHERE principal_id=$p AND expires_at_ms>$now", ("$p", identity.PrincipalId), ("$now", DateTimeOffset.UtcNow.ToUnixTimeMilliseconds())) >= 12) throw new NodeFault(429, "browser_plan_limit", "尚有未过期计划，请查看原计划。", false, "修正请求后再试。", null);
            string planId = "plan-" + Guid.NewGuid().ToString("N");
            // Worked example: if now is 10:00, the policy expires at 10:02 and the session at
            // 11:00, the draft expires at 10:02. A draft never outlives either authority and lives
            // at most four minutes.
            DateTimeOffset planExpiry = new[] { DateTimeOffset.UtcNow.AddMinutes(4), policy.ExpiresAt, identity.ExpiresAt }.Min();
            // The insert is positional, so the value order must match the table's column order.
            // Input is stored as an empty blob and plan_json as NULL until StorePlan fills it.
            Run(db, tx, "INSERT INTO browser_drafts VALUES($id,$p,$key,$hash,$input,$service,$permission,$expiry,NULL,0)", ("$id", planId), ("$p", identity.PrincipalId), ("$key", key), ("$hash", hash), ("$input", Array.Empty<byte>()), ("$service", serviceId), ("$permission", policy.PermissionId), ("$expiry", planExpiry.ToUnixTimeMilliseconds()));
            NodeRelayBusinessContext.Bind(db,tx,"plan",planId,null);
            return (planId, policy.PermissionId, planExpiry, null);
        }

        /// <summary>
        /// Fills plan_json only while it is still NULL, so a repeated or concurrent call cannot
        /// overwrite a plan that is already stored. The principal condition limits the write to the
        /// owner's draft, and the method returns true whether or not a row changed.
        /// </summary>
        internal bool StorePlan(SqliteConnection db, SqliteTransaction tx)
        {
            store.access.AuthenticateInTransaction(db, tx, identity.Credential, DateTimeOffset.UtcNow);
            Run(db, tx, "UPDATE browser_drafts SET plan_json=$plan WHERE plan_id=$id AND principal_id=$p AND plan_json IS NULL", ("$plan", JsonSerializer.Serialize(plan, Wire)), ("$id", draft.PlanId), ("$p", identity.PrincipalId));
            return true;
        }
    }

    [StructLayout(LayoutKind.Auto)]
    private struct CapturedHandshakeRequest
    { public BrowserHandshakeRow request; }
}
/// <summary>Permission snapshot of one service node choosing to pay for one bounded Codex call on a named model.  It carries no prompt or data-recipient authority.</summary>
public sealed record CodexCallPermit(string PermitId, string Model, int MaximumCalls, int ReservedCalls, DateTimeOffset ExpiresAt, bool Revoked);
/// <summary>Reports the fixed invocation policy accepted by native Codex app-server 0.133.0.</summary>
public static class CodexHostModelRequests
{
    /// <summary>
    /// The workspace becomes cwd, the sandbox is read-only, approvals go to the user on request,
    /// raw events are off and no extra permissions are granted.
    /// </summary>
    public static object StartThread(string workspace, string instructions)
    {
        return new
        {
            cwd = workspace,
            sandboxPolicy = "read-only",
            approvalPolicy = "on-request",
            approvalsReviewer = "user",
            experimentalRawEvents = false,
            developerInstructions = instructions,
            permissions = Array.Empty<object>()
        };
    }
    /// <summary>
    /// Sends one text input whose text is itself a JSON string carrying the task id, input digest,
    /// the text and the required marker. outputSchema passes through unchanged and may be null.
    /// </summary>
    public static object StartTurn(string threadId, string taskId, string inputDigest, string text, string marker, object? outputSchema)
    {
        return new
        {
            threadId,
            input = new[] { new
            {
                type = "text",
                text = JsonSerializer.Serialize(new
                {
                    task_id = taskId,
                    input_digest = inputDigest,
                    text,
                    required_marker = marker
                }),
                text_elements = Array.Empty<object>()
            } },
            outputSchema
        };
    }
}
/// <summary>Non-secret locally attested settings. They are deliberately outside ExposureId; exact settings are bound to the caller through permit_id/digest.</summary>
public sealed record CodexServiceSettings(
    string ExposureId,
    string Digest,
    string IsolationDigest,
    string PermitId,
    string Model,
    int TimeoutSeconds,
    string HostKind = "retired",
    string? ExecutablePath = null);
/// <summary>
/// Construction validates everything and throws the 503 fault instead of yielding a partly valid
/// profile.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
/// <summary>The inactive R2 dedicated-account Codex execution profile.  The request/result contract remains authority; Codex stdout is never parsed as the final answer protocol.</summary>
public sealed class CodexServiceProfile : INodeExecutionProfile
{
    /// <summary>
    /// Resolved under the node root by PathOf when reading, and written by Configure.
    /// </summary>
    public const string SettingsFile = "codex-service-settings.json";
    /// <summary>
    /// Must be exactly the manifest's second data recipient, after this node's id; the constructor
    /// checks this.
    /// </summary>
    public const string Recipient = "openai";
    /// <summary>
    /// Must be the manifest's only allowed network entry.
    /// </summary>
    public const string Endpoint = "https://chatgpt.com/backend-api/codex";
    private readonly PrivateNodeRoot root;
    private readonly ExposureManifestStore exposures;
    private readonly ApprovedExposureHandle handle;
    private readonly CodexServiceSettings settings;
    /// <summary>
    /// Optional transport factory; when it is null, CreateAdapter falls back to launching the
    /// native executable.
    /// </summary>
    private readonly Func<CancellationToken, Task<CodexAppServerTransport>>? protocolPeer;
    public string Profile => "r2-dedicated-codex";
    public string? Principal => null;
    public string ServiceId => "text.organize.v1";
    private CodexServiceProfile(PrivateNodeRoot root, CodexServiceSettings settings, Func<CancellationToken, Task<CodexAppServerTransport>>? protocolPeer = null)
    {
        this.protocolPeer = protocolPeer;
        this.root = root; this.settings = settings;
        exposures = new ExposureManifestStore(root);
        // LoadApproved finds the exposure by id and digest, then AssertCurrent confirms it is
        // still current and yields its manifest and binding.
        handle = exposures.LoadApproved(settings.ExposureId, settings.Digest);
        var approved = exposures.AssertCurrent(handle); var current = approved.Manifest; var binding = approved.Binding;
        // Every setting, manifest field and binding field must match fixed values. These include a
        // timeout of 1 to 60 seconds, model "host-configured", 8192-byte input and output limits,
        // concurrency 2 and queue 20. Recipients must be exactly this node then Recipient, in that
        // order, and the binding's executable path and hashes must match. Any single mismatch
        // throws.
        if (settings.TimeoutSeconds < 1 || settings.TimeoutSeconds > 60 || settings.Model != "host-configured" || settings.HostKind != "native_codex_no_environment" || settings.ExecutablePath is null || settings.IsolationDigest != NativeCodexHost.PolicyDigest || current.ServiceId != ServiceId || current.AdapterId != "codex.app-server.stdio" || current.AdapterVersion != "0.133.0" || binding.Kind != "native_codex_no_environment" || binding.ExecutablePath != settings.ExecutablePath || binding.ExecutableSha256 != "ac1462d39b8f2ecdb24e37c752b45b1765ae9d3bbd0eb1d0e086ee28d7834b84" || binding.AdapterSha256 != settings.IsolationDigest || current.Limits.MaxInputBytes != 8192 || current.Limits.MaxOutputBytes != 8192 || current.Limits.MaxConcurrency != 2 || current.Limits.QueueLimit != 20 || !current.DataRecipients.AsSpan().SequenceEqual([root.Identity.NodeId, Recipient]) || !current.AllowedNetwork.AsSpan().SequenceEqual([Endpoint]))
            throw Unavailable();
    }
    /// <summary>
    /// Returns null when no settings file exists or its host kind is "retired"; settings that fail
    /// validation throw instead.
    /// </summary>
    public static CodexServiceProfile? Load(PrivateNodeRoot root)
    {
        CodexServiceSettings? native = ReadNativeSettings(root);
        return native is not null ? new CodexServiceProfile(root, native) : null;
    }
    /// <summary>
    /// Validates by constructing a profile and checking the executable before writing, so a
    /// rejected configuration never reaches the control document.
    /// </summary>
    public static void Configure(PrivateNodeRoot root, CodexServiceSettings settings) { new CodexServiceProfile(root, settings); NativeCodexHost.ValidateExecutable(settings.ExecutablePath); root.StoreControlDocument(SettingsFile, JsonSerializer.SerializeToUtf8Bytes(settings, NodeJson.Options)); }
    /// <summary>
    /// Checks that the exposure is still current, the executable exists, new Codex calls are
    /// allowed, and the permit is unrevoked, unexpired and below its maximum. For example,
    /// MaximumCalls 5 with ReservedCalls 5 fails.
    /// </summary>
    public void AssertReady() { exposures.AssertCurrent(handle); if (!File.Exists(settings.ExecutablePath)) throw Unavailable(); var work = new NodeWorkStore(root, null, null, false, null, FakePaymentScenario.Authorized); work.AssertNewCodexCallsAvailable(); CodexCallPermit permit = work.ReadCodexPermit(settings.PermitId); if (permit.Model != "host-configured" || permit.Revoked || permit.ExpiresAt <= DateTimeOffset.UtcNow || permit.ReservedCalls >= permit.MaximumCalls) throw Unavailable(); }
    public ExposurePublicProjection PublicProjection() { return new ExposureExecutionGate(exposures).Projection(handle); }
    public async Task RunAsync(NodeWorkStore work, ExecutionClaim claim, CancellationToken token)
    { AssertReady(); var permit = work.ReadCodexPermit(settings.PermitId); await CreateAdapter(work, permit).RunAsync(claim, token); }
    /// <summary>Rebuilds the exact dedicated-account adapter stored on a raw ambiguous execution.  No customer text or output body crosses this boundary; only the durable opaque public result key is consulted.</summary>
    public DedicatedCodexAdapter CreateReconciliationAdapter(NodeWorkStore work)
    {
        // Does not call AssertReady, so an adapter can still be rebuilt after the permit has
        // expired or been used up.
        var permit = work.ReadCodexPermit(settings.PermitId);
        return CreateAdapter(work, permit);
    }
    private DedicatedCodexAdapter CreateAdapter(NodeWorkStore work, CodexCallPermit permit)
    {
        // The call cap comes from the permit's MaximumCalls; model, timeout, permit id and
        // isolation digest come from settings.
        var config = new DedicatedCodexConfig(settings.Model, settings.TimeoutSeconds, permit.MaximumCalls, settings.PermitId, settings.IsolationDigest);
        // An injected protocol peer replaces the native transport; otherwise the executable path
        // from settings is launched.
        return new DedicatedCodexAdapter(work, root, config, protocolPeer ?? ((ct) => CodexAppServerTransport.CreateNativeAsync(root, settings.ExecutablePath!, ct)), handle);
    }
    internal static CodexServiceProfile WithProtocolPeer(PrivateNodeRoot root, CodexServiceSettings settings, Func<CancellationToken, Task<CodexAppServerTransport>> peer) => new(root, settings, peer);
    internal static CodexServiceSettings? ReadNativeSettings(PrivateNodeRoot root)
    {
        string path = root.PathOf(SettingsFile);
        if (!File.Exists(path)) return null;
        byte[] raw; CodexServiceSettings settings;
        // The open handle is validated as a pinned local file before reading. The length must be 1
        // to 8192 bytes, and the JSON is read with the listed property names.
        using (FileStream file = new(path, FileMode.Open, FileAccess.Read, FileShare.Read)) { ExecutionArtifactCollector.ValidatePinnedLocalFile(file, path); if (file.Length < 1 || file.Length > 8192) throw Unavailable(); raw = new byte[(int)file.Length]; file.ReadExactly(raw); settings = NodeJson.Read<CodexServiceSettings>(raw, "exposure_id", "digest", "isolation_digest", "permit_id", "model", "timeout_seconds", "host_kind", "executable_path"); }
        // Returns null before the validity checks, so a retired file need not otherwise be valid.
        if (settings.HostKind == "retired") return null;
        // Path.IsPathFullyQualified rejects relative paths, so the executable cannot resolve
        // against the current directory.
        bool valid = settings.HostKind == "native_codex_no_environment" && settings.Model == "host-configured" && settings.IsolationDigest == NativeCodexHost.PolicyDigest && settings.ExecutablePath is not null && Path.IsPathFullyQualified(settings.ExecutablePath) && settings.TimeoutSeconds is >= 1 and <= 60;
        if (!valid) throw Unavailable();
        return settings;
    }
    /// <summary>
    /// Every rejection uses this one fault code, so callers cannot tell which check failed.
    /// </summary>
    internal static NodeFault Unavailable() => new(503, "dedicated_codex_disabled_r3", "原专用账户Codex接头已停用；未证明事前工具限制，固定服务独立运行。", false, "修正请求后再试。", null);
}
