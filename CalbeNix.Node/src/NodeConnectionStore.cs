/*
 * Keeps a single-row connection table in the access store's SQLite database. The row moves through
 * closed, starting, candidate, verified and unknown as an owned connection process is begun,
 * recorded, given an address, verified and ended. Each public method runs in one access
 * transaction through Use, which reads the row first, so each check and update sees the same
 * snapshot. A quick tunnel goes BeginOwnedProcess, RecordOwnedProcess, RegisterCandidate, then
 * VerifyCandidateAsync. A relay goes BeginOwnedProcess and RecordOwnedProcess, has its worker
 * checked by AssertOwnedRelayWorker, and ends with CommitRelay. Beginning, ending and reconciling
 * move the current binding into previous_json.
 */
using System.Diagnostics;
using System.Globalization;
using System.Net.Http.Json;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Text.Json.Serialization;
using CalbeNix.Shared;
using Microsoft.Data.Sqlite;

namespace CalbeNix.Node;

/// <summary>
/// The node's one connection (quick tunnel or owned relay) in the same state database as access:
/// the owned process, the candidate address, the verified binding and the scope it serves, and
/// the stop request that ends it.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class NodeConnectionStore
{
    readonly PrivateNodeRoot root;
    /// <summary>
    /// The access store owns the database and its transactions; this class only adds its own table
    /// and row.
    /// </summary>
    readonly NodeAccessStore access;

    public NodeConnectionStore(PrivateNodeRoot root)
    {
        this.root = root;
        access = new NodeAccessStore(root);
        // The schema is ensured once, when the store is constructed, inside a normal access
        // transaction.
        access.Transaction((db, tx) => { EnsureSchema(db, tx); return true; });
    }

    static void EnsureSchema(SqliteConnection db, SqliteTransaction tx)
    {
        // The CHECK on singleton allows only row 1, and INSERT OR IGNORE seeds that row as closed
        // exactly once, so Read can always expect it.
        Run(db, tx, """
            CREATE TABLE IF NOT EXISTS node_connection(
                singleton INTEGER PRIMARY KEY CHECK(singleton=1),state TEXT NOT NULL,
                origin_host TEXT,process_id INTEGER,process_exe TEXT,process_started_ms INTEGER,
                stop_requested INTEGER NOT NULL CHECK(stop_requested IN(0,1)),
                candidate_json TEXT,binding_json TEXT,previous_json TEXT,
                relay_scope_json TEXT,automatic_scope_json TEXT,revision INTEGER NOT NULL DEFAULT 1,updated_at_ms INTEGER NOT NULL) STRICT;
            INSERT OR IGNORE INTO node_connection(singleton,state,stop_requested,updated_at_ms) VALUES(1,'closed',0,0);
            """);
    }

    sealed record Row(string State, string? OriginHost, long? ProcessId, string? ProcessPath, long? ProcessStartedMs,
        bool StopRequested, ConnectionCandidate? Candidate, EndpointBinding? Binding, EndpointBinding? Previous,
        string? AutomaticScopeJson);

    /// <summary>
    /// A missing row or stored JSON that deserializes to null raises the 503 Unavailable fault
    /// instead of returning partial state.
    /// </summary>
    static Row Read(SqliteConnection db, SqliteTransaction tx)
    {
        using var command = Command(db, tx, "SELECT state,origin_host,process_id,process_exe,process_started_ms,stop_requested,candidate_json,binding_json,previous_json,automatic_scope_json FROM node_connection WHERE singleton=1");
        using var r = command.ExecuteReader();
        if (!r.Read()) throw Unavailable();
        return new Row(r.GetString(0), r.IsDBNull(1) ? null : r.GetString(1), r.IsDBNull(2) ? null : r.GetInt64(2),
            r.IsDBNull(3) ? null : r.GetString(3), r.IsDBNull(4) ? null : r.GetInt64(4), r.GetInt64(5) != 0,
            Json<ConnectionCandidate>(r, 6), Json<EndpointBinding>(r, 7), Json<EndpointBinding>(r, 8),
            r.IsDBNull(9) ? null : r.GetString(9));
    }

    /// <summary>
    /// Every caller gets a fresh row read inside the same transaction that runs its action, so a
    /// check and the update that follows it cannot interleave with another caller's.
    /// </summary>
    T Use<T>(Func<SqliteConnection, SqliteTransaction, Row, T> action) =>
        access.Transaction((db, tx) => action(db, tx, Read(db, tx)));

    /// <summary>
    /// A live binding reports connected whatever the stored state, even while a stop is requested.
    /// Stored verified with no live binding reports closed without a process id, or starting with
    /// one; any other stored state is reported as it is.
    /// </summary>
    public ConnectionHealth Health(DateTimeOffset? now = null) => Use((_, _, row) =>
    {
        var clock = now ?? DateTimeOffset.UtcNow;
        var binding = Live(row.Binding, clock);
        var state = binding is not null ? "connected" : row.State is "verified" ? (row.ProcessId is null ? "closed" : "starting") : row.State;
        return new ConnectionHealth(state, binding is not null, row.StopRequested, binding?.Mode, binding?.ExpiresAt, row.ProcessId is not null);
    });

    /// <summary>
    /// A stop request hides the binding at once, even before it expires.
    /// </summary>
    public EndpointBinding? CurrentBinding(DateTimeOffset? now = null) =>
        Use((_, _, row) => row.StopRequested ? null : Live(row.Binding, now ?? DateTimeOffset.UtcNow));

    /// <summary>
    /// A candidate counts only before its ExpiresAt, ten minutes after registration, and never once
    /// a stop is requested.
    /// </summary>
    public ConnectionCandidate? CurrentCandidate(DateTimeOffset? now = null) =>
        Use((_, _, row) => row.Candidate is { } c && !row.StopRequested && c.ExpiresAt > (now ?? DateTimeOffset.UtcNow) ? c : null);

    /// <summary>
    /// Returned without any expiry or stop check.
    /// </summary>
    public EndpointBinding? PreviousBinding() => Use((_, _, row) => row.Previous);

    /// <summary>The Host header the local node expects from the current owned connection process.</summary>
    public string? CurrentOriginHost(DateTimeOffset? now = null) =>
        Use((_, _, row) => row.StopRequested || row.ProcessId is null && Live(row.Binding, now ?? DateTimeOffset.UtcNow) is null ? null : row.OriginHost);

    /// <summary>
    /// True only for a live, unstopped self_relay binding with the same binding id, so a relay
    /// worker can tell when its binding has been replaced or ended.
    /// </summary>
    public bool RelayStillCurrent(EndpointBinding binding) => Use((_, _, row) =>
        !row.StopRequested && Live(row.Binding, DateTimeOffset.UtcNow) is { } current && current.BindingId == binding.BindingId &&
        current.Mode == "self_relay");

    /// <summary>
    /// Starts a new owned connection: any earlier candidate and binding are closed (the binding is
    /// kept as the previous one), and a fresh origin host is returned for the process to present.
    /// </summary>
    public string BeginOwnedProcess() => Use((db, tx, row) =>
    {
        // Refused when a process id is recorded, or when the state is starting, candidate or
        // verified with a live binding and no stop request. For example, starting with no process
        // and no binding is allowed and simply starts over.
        if (row.ProcessId is not null || row.State is "starting" or "candidate" or "verified" && Live(row.Binding, DateTimeOffset.UtcNow) is not null && !row.StopRequested)
            throw new NodeFault(409, "connection_already_running", "已有一个本机连接进程；先停止原连接。");
        // A fresh 32-hex nonce under the reserved .invalid name, which never resolves in DNS, so
        // each start gets a distinct host.
        var host = "node-" + NodeConnectionProof.NewNonce() + ".connection.invalid";
        // Everything from the earlier connection is cleared, including stop_requested.
        // previous_json takes the old binding when there was one and otherwise keeps its earlier
        // value.
        Run(db, tx, """
            UPDATE node_connection SET state='starting',origin_host=$host,process_id=NULL,process_exe=NULL,process_started_ms=NULL,
            stop_requested=0,candidate_json=NULL,binding_json=NULL,previous_json=coalesce($previous,previous_json),
            relay_scope_json=NULL,automatic_scope_json=NULL,updated_at_ms=$now WHERE singleton=1
            """, ("$host", host), ("$previous", (object?)Serialize(row.Binding) ?? DBNull.Value), ("$now", Now()));
        return host;
    });

    /// <summary>Records the process that was started for the current connection: id, executable path and start time.</summary>
    public void RecordOwnedProcess(int processId, string executable, long startedAtMs) => Use((db, tx, row) =>
    {
        // A process can be recorded once per start, and only while the state is still starting.
        if (row.State != "starting" || row.ProcessId is not null) throw NotOwned();
        // The path is stored in full form so AssertOwnedRelayWorker can compare it
        // case-insensitively against another full path.
        Run(db, tx, "UPDATE node_connection SET process_id=$id,process_exe=$path,process_started_ms=$started,updated_at_ms=$now WHERE singleton=1",
            ("$id", (long)processId), ("$path", Path.GetFullPath(executable)), ("$started", startedAtMs), ("$now", Now()));
        return true;
    });

    /// <summary>Closes the owned connection. A stop that was not confirmed leaves the state unknown.</summary>
    public void EndOwnedProcess(bool stopped) => Use((db, tx, row) =>
    {
        // Runs in any state. With stopped false, the state becomes unknown and process_id is kept,
        // so Health still reports a process and ReconcileForLocalOwner can check it later.
        // stop_requested is left as it was.
        Run(db, tx, """
            UPDATE node_connection SET state=$state,process_id=CASE WHEN $stopped THEN NULL ELSE process_id END,
            candidate_json=NULL,binding_json=NULL,previous_json=coalesce($previous,previous_json),
            relay_scope_json=NULL,automatic_scope_json=NULL,updated_at_ms=$now WHERE singleton=1
            """, ("$state", stopped ? "closed" : "unknown"), ("$stopped", stopped),
            ("$previous", (object?)Serialize(row.Binding) ?? DBNull.Value), ("$now", Now()));
        return true;
    });

    /// <summary>Asks the owned connection to stop; readers stop serving the binding at once.</summary>
    public void RequestStop() => Use((db, tx, _) =>
    {
        // Only the flag changes; the process, candidate and binding columns stay until the process
        // is ended or reconciled.
        Run(db, tx, "UPDATE node_connection SET stop_requested=1,updated_at_ms=$now WHERE singleton=1", ("$now", Now()));
        return true;
    });

    /// <summary>Registers the one quick tunnel address the owned process reported; a fresh nonce is made for its identity check.</summary>
    public ConnectionCandidate RegisterCandidate(string baseUrl) => Use((db, tx, row) =>
    {
        // The address shape is checked before any state, so a malformed URL is a 422 whatever the
        // connection is doing.
        if (!NodeConnectionProof.IsQuickTunnelUrl(baseUrl)) throw new NodeFault(422, "connection_candidate_invalid", "连接地址不是准确的临时 HTTPS 地址。");
        if (row.State is not ("starting" or "candidate") || row.StopRequested) throw NotOwned();
        // Reporting the same address again returns the stored candidate and nonce unchanged, so
        // repeated reports are harmless.
        if (row.Candidate is { } existing && existing.BaseUrl == baseUrl) return existing;
        if (row.Candidate is not null) throw new NodeFault(409, "connection_address_changed", "连接报告了不同地址；须重新核对。");
        var now = DateTimeOffset.UtcNow;
        // The candidate lives ten minutes and starts unverified; its nonce is what the identity
        // proof must sign.
        var candidate = new ConnectionCandidate(root.Identity.NodeId, baseUrl, NodeConnectionProof.NewNonce(), now, now.AddMinutes(10), "unverified");
        Run(db, tx, "UPDATE node_connection SET state='candidate',candidate_json=$c,updated_at_ms=$now WHERE singleton=1",
            ("$c", Serialize(candidate)!), ("$now", Now()));
        return candidate;
    });

    /// <summary>
    /// Fetches the candidate's identity proof over HTTPS (no credentials) and, when it is this
    /// node's signature over the candidate's nonce and address, makes it the current binding. The
    /// binding lasts no longer than the candidate and the owner's approved lifetime.
    /// </summary>
    public Task<EndpointBinding> VerifyCandidateAsync(CancellationToken cancellationToken) =>
        VerifyCandidateAsync(DateTimeOffset.MaxValue, cancellationToken);

    public async Task<EndpointBinding> VerifyCandidateAsync(DateTimeOffset approvedUntil, CancellationToken cancellationToken)
    {
        // CurrentCandidate is null once the candidate has expired or a stop is requested, so
        // verification cannot start in either case.
        var candidate = CurrentCandidate() ?? throw new NodeFault(409, "connection_candidate_required", "当前没有待核对连接地址。");
        using var http = new HttpClient(NodeDirectoryTransport.CreateHandler()) { Timeout = TimeSpan.FromSeconds(15) };
        NodeIdentityProof? proof;
        try
        {
            // The fetch runs outside any transaction. A timeout and the caller's own cancellation
            // both arrive as TaskCanceledException and become the same retryable 502.
            proof = await http.GetFromJsonAsync<NodeIdentityProof>(candidate.BaseUrl + "/node/v1/identity-proof?nonce=" + candidate.Nonce,
                NodeJson.Options, cancellationToken);
        }
        catch (Exception ex) when (ex is HttpRequestException or JsonException or TaskCanceledException or NotSupportedException)
        { throw new NodeFault(502, "connection_identity_unreachable", "未能从候选地址取得身份核对。", true, "稍后再试。"); }
        if (!NodeConnectionProof.Verify(proof, root.Identity, candidate.Nonce, candidate.BaseUrl))
            throw new NodeFault(409, "connection_identity_mismatch", "候选地址返回的身份与本节点不符。");
        // The row is read again after the network wait. The nonce must still match and no stop may
        // have been requested, otherwise a replaced or abandoned candidate could be bound.
        return Use((db, tx, row) =>
        {
            if (row.Candidate?.Nonce != candidate.Nonce || row.StopRequested) throw NotOwned();
            // The earlier expiry wins. A candidate registered at T expires at T+10 min, so
            // approvedUntil T+5 min gives a binding that ends at T+5 min; the overload without
            // approvedUntil passes MaxValue, leaving the candidate's expiry.
            var expires = new[] { candidate.ExpiresAt, approvedUntil }.Min();
            if (expires <= DateTimeOffset.UtcNow) throw NotOwned();
            // Quick tunnel bindings are always marked test-only and visible to cloudflare.
            var binding = Bind("quick_tunnel", candidate.BaseUrl, expires, true, ["cloudflare"]);
            Run(db, tx, "UPDATE node_connection SET state='verified',binding_json=$b,updated_at_ms=$now WHERE singleton=1",
                ("$b", Serialize(binding)!), ("$now", Now()));
            return binding;
        });
    }

    /// <summary>Commits the relay binding after the relay acknowledged the signed echo.</summary>
    public EndpointBinding CommitRelay(RelayOpenReply session, DateTimeOffset approvedUntil, bool fixture,
        ClientScopeReview? serviceScope, string operatorOrigin, AutomaticAdmissionReview? automaticScope) => Use((db, tx, row) =>
    {
        // The relay session must name this node, and the connection must still be starting or
        // candidate with no stop requested.
        if (row.State is not ("starting" or "candidate") || row.StopRequested || session.NodeId != root.Identity.NodeId) throw NotOwned();
        // The relay's expiry arrives in Unix milliseconds and is capped by the owner's
        // approvedUntil.
        var expires = new[] { approvedUntil, DateTimeOffset.FromUnixTimeMilliseconds(session.ExpiresAtMs) }.Min();
        if (expires <= DateTimeOffset.UtcNow) throw NotOwned();
        // The validated operator origin both forms the base address, with the node id and
        // generation, and is the only party the binding is visible to; the fixture flag becomes
        // test-only.
        var binding = Bind("self_relay", RelayAddress.Base(RelayAddress.ValidateOrigin(operatorOrigin), session.NodeId, session.Generation),
            expires, fixture, [RelayAddress.ValidateOrigin(operatorOrigin)]);
        // Both scopes are stored with the binding and are cleared whenever the connection begins,
        // ends or is reconciled.
        Run(db, tx, """
            UPDATE node_connection SET state='verified',binding_json=$b,relay_scope_json=$s,automatic_scope_json=$a,updated_at_ms=$now
            WHERE singleton=1
            """, ("$b", Serialize(binding)!), ("$s", (object?)Serialize(serviceScope) ?? DBNull.Value),
            ("$a", (object?)Serialize(automaticScope) ?? DBNull.Value), ("$now", Now()));
        return binding;
    });

    /// <summary>
    /// The record is serialized with an empty BindingJws, signed, and the signature is set
    /// afterwards, so the signature covers every field except itself.
    /// </summary>
    EndpointBinding Bind(string mode, string baseUrl, DateTimeOffset expires, bool testOnly, string[] visibleTo)
    {
        var now = DateTimeOffset.UtcNow;
        var unsigned = new EndpointBinding("binding-" + Guid.NewGuid().ToString("N"), root.Identity.NodeId, 1, baseUrl, mode, true,
            testOnly, visibleTo, now, expires, root.Identity.NodeId, "");
        return unsigned with { BindingJws = root.SignEndpointBinding(JsonSerializer.SerializeToUtf8Bytes(unsigned, NodeJson.Options)) };
    }

    /// <summary>The relay worker must be the process recorded for this connection: same id, executable and start time.</summary>
    public void AssertOwnedRelayWorker(int processId, string? executable, long startedAtMs) => Use((_, _, row) =>
    {
        // The worker must match the recorded process exactly while the state is still starting;
        // after CommitRelay sets verified, this check refuses. Start times may differ by up to
        // 1000 ms: recorded 5000 passes for 5800 but fails for 6200.
        if (row.StopRequested || row.State != "starting" || row.ProcessId != processId || executable is null ||
            !string.Equals(row.ProcessPath, Path.GetFullPath(executable), StringComparison.OrdinalIgnoreCase) ||
            row.ProcessStartedMs is not { } started || Math.Abs(started - startedAtMs) > 1000)
            throw NotOwned();
        return true;
    });

    /// <summary>
    /// Clears a connection whose owned process is gone (or whose binding expired), so a crashed
    /// worker never leaves a live-looking address behind.
    /// </summary>
    public object ReconcileForLocalOwner() => Use((db, tx, row) =>
    {
        // A row with no process id counts as not running without any process lookup.
        var running = row.ProcessId is { } id && Running((int)id, row.ProcessStartedMs);
        var expired = row.Binding is not null && Live(row.Binding, DateTimeOffset.UtcNow) is null;
        // Clears when no matching process runs and the state is not closed, or whenever the
        // binding has expired. A running process with an expired binding keeps its state and
        // process id but loses the candidate, binding and scopes.
        var cleared = !running && row.State != "closed" || expired;
        if (cleared)
            Run(db, tx, """
                UPDATE node_connection SET state=CASE WHEN $running THEN state ELSE 'closed' END,
                process_id=CASE WHEN $running THEN process_id ELSE NULL END,candidate_json=NULL,binding_json=NULL,
                previous_json=coalesce($previous,previous_json),relay_scope_json=NULL,automatic_scope_json=NULL,updated_at_ms=$now
                WHERE singleton=1
                """, ("$running", running), ("$previous", (object?)Serialize(row.Binding) ?? DBNull.Value), ("$now", Now()));
        // The reported state is closed only when this call closed the row; otherwise the state as
        // read is returned.
        return new { reconciled = cleared, connection_process_exists = running, state = cleared && !running ? "closed" : row.State };
    });

    /// <summary>
    /// The process id alone could match an unrelated process, so its start time must also be within
    /// 1000 ms of the recorded one. A missing recorded time, an exited process, or a failed lookup
    /// all count as not running.
    /// </summary>
    static bool Running(int processId, long? startedMs)
    {
        try
        {
            using var process = Process.GetProcessById(processId);
            return !process.HasExited && startedMs is { } started &&
                Math.Abs(new DateTimeOffset(process.StartTime.ToUniversalTime()).ToUnixTimeMilliseconds() - started) <= 1000;
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or System.ComponentModel.Win32Exception) { return false; }
    }

    /// <summary>
    /// The automatic admission scope that the current relay binding was started with, when the
    /// binding id matches and the binding is live; otherwise null.
    /// </summary>
    internal static AutomaticAdmissionReview? AutomaticScopeForCurrentBindingInTransaction(
        SqliteConnection db, SqliteTransaction tx, PrivateNodeRoot root, string bindingId, DateTimeOffset now)
    {
        // Works on the caller's connection and transaction, so it creates the table if absent
        // instead of relying on a constructed store.
        EnsureSchema(db, tx);
        var row = Read(db, tx);
        if (row.StopRequested || Live(row.Binding, now) is not { } binding || binding.BindingId != bindingId ||
            binding.NodeId != root.Identity.NodeId || binding.Mode != "self_relay" || row.AutomaticScopeJson is null)
            return null;
        // The binding must be live, unstopped, a self_relay binding of this node with the same id,
        // and it must have a stored automatic scope.
        return JsonSerializer.Deserialize<AutomaticAdmissionReview>(row.AutomaticScopeJson, NodeJson.Options);
    }

    /// <summary>
    /// The comparison is strict, so a binding expiring exactly at now already counts as gone.
    /// </summary>
    static EndpointBinding? Live(EndpointBinding? binding, DateTimeOffset now) => binding is not null && binding.ExpiresAt > now ? binding : null;

    static string? Serialize<T>(T? value) where T : class => value is null ? null : JsonSerializer.Serialize(value, NodeJson.Options);

    /// <summary>
    /// A non-null column that deserializes to null raises Unavailable rather than being read as
    /// absent.
    /// </summary>
    static T? Json<T>(SqliteDataReader r, int column) where T : class =>
        r.IsDBNull(column) ? null : JsonSerializer.Deserialize<T>(r.GetString(column), NodeJson.Options) ?? throw Unavailable();

    static long Now() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    /// <summary>
    /// Every command is bound to the caller's transaction; the caller disposes the returned
    /// command.
    /// </summary>
    static SqliteCommand Command(SqliteConnection db, SqliteTransaction tx, string sql, params (string Name, object Value)[] parameters)
    {
        var command = db.CreateCommand();
        command.Transaction = tx;
        command.CommandText = sql;
        foreach (var (name, value) in parameters) command.Parameters.AddWithValue(name, value);
        return command;
    }

    static void Run(SqliteConnection db, SqliteTransaction tx, string sql, params (string Name, object Value)[] parameters)
    {
        using var command = Command(db, tx, sql, parameters);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// The same 409 serves every ownership and state mismatch in this store.
    /// </summary>
    static NodeFault NotOwned() => new(409, "relay_worker_not_owned", "此连接进程不是本数据目录当前记录的连接。");

    /// <summary>
    /// Retryable 503, used when the singleton row or its JSON cannot be read.
    /// </summary>
    static NodeFault Unavailable() => new(503, "connection_state_unavailable", "本机连接状态不可用。", true, "稍后再试。");
}
