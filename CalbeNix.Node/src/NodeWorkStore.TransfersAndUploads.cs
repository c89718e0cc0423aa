/*
 * Admits new work and meters the bytes that move through the node. CreateTaskPermission issues
 * one-shot task grants under a standing permission, and the Open* methods create metered transfer
 * sessions. Each session's scope is a SHA-256 hash of a kind prefix plus identifiers, and byte
 * reservations are recorded in the transfer ledger in their own transactions. The constructor
 * migrates the SQLite schema to version 2 first, because the steps after it build on those tables,
 * and then builds the transfer control. UploadCore stores an input in three transactions around
 * one file write: replay check, capacity reservation, then metadata insert and capacity commit.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.Data.Sqlite;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Data.Common;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;

namespace CalbeNix.Node;

public sealed partial class NodeWorkStore
{
    /// <summary>
    /// Runs entirely inside one transaction. A repeated requestKey with the same permission, input
    /// and body digest returns the stored grant with replay set to true instead of issuing another
    /// one; the same key with any difference is a 409 conflict.
    /// </summary>
    public TaskPermissionResult CreateTaskPermission(
        string token, string requestKey, byte[] body, TaskPermissionRequest request, DateTimeOffset? now = null)
    {
        return access.Transaction(delegate(SqliteConnection database, SqliteTransaction transaction) {
            DateTimeOffset current = Clock(now);
            AuthenticatedNodePrincipal principal = access.AuthenticateInTransaction(database, transaction, token, current);
            // Task permission request bodies are capped at 4096 bytes, which is far below the
            // upload cap.
            ValidateBody(requestKey, body, request, 4096);
            if (request.ContractVersion != "1.1" || !Id(request.PermissionId) || !Id(request.InputRef))
                throw Invalid("invalid_task_permission", "需要原持续许可和本主体已上传的新输入引用。");
            // Admission, input ownership and the current standing permission are checked before
            // the replay lookup, so a replayed key is still refused once any of them no longer
            // holds.
            RequireAdmissionEnabled(database, transaction);
            ObjectMetadata input = Metadata(database, transaction, principal.PrincipalId, request.InputRef!);
            StandingPermission standing = access.CurrentStanding(database, transaction, request.PermissionId!, principal.PrincipalId, current);
            RequireServiceAdmission(database, transaction, standing.ServiceId);
            // The sealed flag, the accepted media type and the size ceiling all report the same
            // StandingDenied fault, so the caller cannot tell which check failed.
            if (!input.Sealed || !InstalledServiceCatalog.AcceptsInputMedia(standing.ServiceId, input.MediaType) || input.SizeBytes > standing.MaximumInputBytes)
                throw NodeAccessStore.StandingDenied();
            using SqliteCommand command = Sql(database, transaction, "SELECT grant_id,permission_id,input_ref,body_digest FROM standing_grants WHERE principal_id=$p AND request_key=$key", ("$p", principal.PrincipalId), ("$key", requestKey));
            string? grantId = null; bool replay = false;
            using (SqliteDataReader reader = command.ExecuteReader()) if (reader.Read())
            {
                // The body digest is compared as well as the two identifiers, so changing any
                // other field of the body under the same key is also rejected.
                if (reader.GetString(1) != request.PermissionId || reader.GetString(2) != request.InputRef || reader.GetString(3) != Digest(body)) throw new NodeFault(409, "request_key_body_conflict", "同一原请求不能变更输入或许可。", false, "修正请求后再试。");
                grantId = reader.GetString(0); replay = true;
            }
            if (grantId is null) {
                // From here on, only new grants are handled; a replay never reaches the admission
                // assertion or the pending limit.
                InstalledServiceCatalog.AssertNewAdmission(root, standing.ServiceId);
                standing = access.CurrentStanding(database, transaction, request.PermissionId!, principal.PrincipalId, current, true);
                // Counts the grants already issued under this permission that are still usable,
                // meaning not revoked, with uses left and not yet expired at the current time.
                long pending = Number(database, transaction, "SELECT count(*) FROM standing_grants b JOIN grants g ON g.grant_id=b.grant_id WHERE b.permission_id=$id AND g.revoked=0 AND g.remaining_uses>0 AND g.expires_at_ms>$now", ("$id", standing.PermissionId), ("$now", current.ToUnixTimeMilliseconds()));
                // Issued but unaccepted grants may not exceed the calls left. For example,
                // MaximumCalls 10 and AcceptedCalls 7 leave 3, so with 3 grants pending this
                // throws 429 rather than issuing a fourth.
                if (pending >= standing.MaximumCalls - standing.AcceptedCalls)
                    throw new NodeFault(429, "standing_permission_pending_limit", "尚未接受的有效任务许可已占用剩余名额；不能多发许可。", false, "修正请求后再试。");
                grantId = "grant-" + Guid.NewGuid().ToString("N");
                // The grant lives at most five minutes and never beyond the standing permission.
                // If the standing permission ends in 2 minutes, the grant ends then; if it ends in
                // an hour, the grant ends at now plus 5 minutes.
                DateTimeOffset expiresAt = standing.ExpiresAt < current.AddMinutes(5) ? standing.ExpiresAt : current.AddMinutes(5);
                access.IssueGrantInTransaction(database, transaction, new ManagementGrant(grantId, principal.PrincipalId, standing.ServiceId, standing.ServiceVersion, standing.Action, new[] { input.ObjectId }, "USD", 0, 1, expiresAt, NodeAccessStore.StandingRecipients(database, transaction, standing), false), current);
                // Hook point between issuing the grant and recording its request key. Both writes
                // share this transaction, so a throw here leaves neither of them behind.
                faultInjection?.Invoke("task_permission_grant");
                // The stored row is what later replays of this requestKey are matched against.
                Run(database, transaction, "INSERT INTO standing_grants VALUES($g,$policy,$input,$p,$key,$digest)", ("$g", grantId), ("$policy", standing.PermissionId), ("$input", input.ObjectId), ("$p", principal.PrincipalId), ("$key", requestKey), ("$digest", Digest(body)));
            }
            using SqliteCommand time=Sql(database,transaction,"SELECT expires_at_ms FROM grants WHERE grant_id=$g",("$g",grantId)); long expires=Convert.ToInt64(time.ExecuteScalar());
            return new TaskPermissionResult("1.1", grantId, standing.PermissionId, input.ObjectId, standing.ServiceId, standing.ServiceVersion, standing.Action, DateTimeOffset.FromUnixTimeMilliseconds(expires), NodeAccessStore.StandingRecipients(database,transaction,standing), new NodeMoney("USD",0), replay);
        });
    }

    /// <summary>
    /// A single admission gate, shared by EnterPayload and by the AdmittedResult downloads created
    /// below.
    /// </summary>
    internal IDisposable EnterPayload() => payloadAdmission.Enter();
    private readonly NodePayloadAdmission payloadAdmission = new(4);
    internal NodePayloadAdmission PayloadAdmission => payloadAdmission;

    /// <summary>
    /// Ledger setup runs in its own transaction and must run before the NodeTransferControl is
    /// built in the constructor.
    /// </summary>
    private void InitializeTransfers() => access.Transaction(delegate(SqliteConnection db, SqliteTransaction tx) { NodeTransferLedger.Initialize(db, tx); return true; });
    public NodeTransferUsage TransferUsage() => access.Transaction((SqliteConnection db, SqliteTransaction tx) => NodeTransferLedger.Read(db, tx));
    internal NodeTransferSession OpenMediaTransfer(string grantId, Action assertCurrent) => transfers.Open(MediaScope(grantId), assertCurrent);
    /// <summary>
    /// The ledger is read before the scope row. A grant with no reservation row yet yields 0 rather
    /// than failing the conversion.
    /// </summary>
    internal long MediaReservedBytes(string grantId) => access.Transaction((SqliteConnection db, SqliteTransaction tx) => { NodeTransferLedger.Read(db, tx); using SqliteCommand c=Sql(db,tx,"SELECT reserved_bytes FROM node_transfer_scopes WHERE scope_hash=$scope",("$scope",MediaScope(grantId))); return Convert.ToInt64(c.ExecuteScalar()??0L); });
    /// <summary>
    /// The "media" prefix keeps this scope distinct from task, input and object scopes, even when
    /// the identifier strings coincide.
    /// </summary>
    private static string MediaScope(string grantId) => TransferHash("media\n" + grantId);
    public void ConfigureTransfers(NodeTransferLimits limits) => access.Transaction(delegate(SqliteConnection db, SqliteTransaction tx) { NodeTransferLedger.Configure(db, tx, limits); return true; });
    /// <summary>
    /// A task id must be 1 to 200 characters of ASCII letters, digits, '-', '.' or '_'. A
    /// configured rate of 0 bytes per second means transfers are paused; this opener is the only
    /// one here that checks for it.
    /// </summary>
    public NodeTransferSession OpenTaskTransfer(string taskId) { if (string.IsNullOrEmpty(taskId) || taskId.Length > 200 || taskId.Any(c => !(char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '_'))) throw new NodeFault(422, "transfer_scope_invalid", "传输需要原任务引用。", false, "修正请求后再试。"); if(TransferUsage().Limits.BytesPerSecond==0)throw new NodeFault(429,"transfer_paused","机主已暂停受控文件传输。",false,"修正请求后再试。");return transfers.Open(TransferHash("task\n"+taskId)); }
    /// <summary>
    /// The scope binds principal and request key, so retries of the same upload request share one
    /// metered scope.
    /// </summary>
    internal NodeTransferSession OpenObjectUpload(string token, string requestKey) { var principal=access.Authenticate(token);if(string.IsNullOrEmpty(requestKey)||requestKey.Length>200)throw new NodeFault(422,"request_key_required","需要原上传请求键。",false,"修正请求后再试。");return transfers.Open(TransferHash("input\n"+principal.PrincipalId+"\n"+requestKey)); }
    /// <summary>
    /// A fresh GUID gives each browser upload its own scope, so separate uploads never share a
    /// reservation.
    /// </summary>
    internal NodeTransferSession OpenBrowserUpload(string token){var principal=access.Authenticate(token);return transfers.Open(TransferHash("browser-input\n"+principal.PrincipalId+"\n"+Guid.NewGuid().ToString("N")));}
    /// <summary>
    /// Metadata is called only for its ownership checks and its result is discarded. An object
    /// listed in execution_results is metered under its task's scope; otherwise, or if that table
    /// does not exist yet, it is metered under its own object scope. This uses the wall clock, not
    /// Clock.
    /// </summary>
    internal NodeTransferSession OpenObjectDownload(string token, string objectId){var scope=access.Transaction((SqliteConnection db,SqliteTransaction tx)=>{var principal=access.AuthenticateInTransaction(db,tx,token,DateTimeOffset.UtcNow);Metadata(db,tx,principal.PrincipalId,objectId);if(Number(db,tx,"SELECT count(*) FROM sqlite_master WHERE type='table' AND name='execution_results'")==0)return "object\n"+objectId;using var c=Sql(db,tx,"SELECT task_id FROM execution_results WHERE object_id=$id",("$id",objectId));return c.ExecuteScalar() is string task?"task\n"+task:"object\n"+objectId;});return transfers.Open(TransferHash(scope)); }
    /// <summary>
    /// Lowercase hex SHA-256 of the UTF-8 text, always 64 characters.
    /// </summary>
    private static string TransferHash(string text){ return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(text)));}
    internal static IResult MeterResult(IResult result, NodeTransferSession transfer){return new MeteredResult(result,transfer);}
    /// <summary>
    /// The download scope is opened now, but the file is read only when AdmittedResult runs its
    /// factory under the payload gate.
    /// </summary>
    internal IResult MeterObjectResult(string token,string objectId,string mediaType,string filename){var transfer=OpenObjectDownload(token,objectId);return new AdmittedResult(()=>Results.File(ReadObject(token,objectId),mediaType,filename),transfer,payloadAdmission);}
    internal static IResult MeterLazyResult(Func<IResult> create,NodeTransferSession transfer,NodePayloadAdmission admission){return new AdmittedResult(create,transfer,admission);}
    /// <summary>
    /// Defaults to the system clock until simulation setup replaces it.
    /// </summary>
    private TimeProvider simulationTime = TimeProvider.System;

    public NodeWorkStore(PrivateNodeRoot root, Action<string>? faultInjection = null, NodeObjectCapacityLimits? capacityLimits = null, bool testing = false, TimeProvider? simulationClock = null, FakePaymentScenario payments = FakePaymentScenario.Authorized)
    {
        this.root = root; this.faultInjection = faultInjection; access = new NodeAccessStore(root);
        access.Transaction((database, transaction) =>
        {
            // user_version 2 means the schema is already migrated and nothing is created. Only
            // version 1 is migrated; any other value is treated as a storage fault.
            long version = Number(database, transaction, "PRAGMA user_version");
            if (version == 2) return true;
            if (version != 1) throw StorageFault();
            // Objects are limited to 1 byte through 2097152 bytes (2 MiB), and triggers make
            // objects and quotes immutable. Exactly two execution slots are seeded idle with fence
            // 0. Setting user_version inside the same transaction makes the migration all or
            // nothing.
            Run(database, transaction, """
CREATE TABLE objects(
    object_id TEXT PRIMARY KEY,principal_id TEXT NOT NULL REFERENCES principals(principal_id),
    storage_key TEXT NOT NULL UNIQUE,media_type TEXT NOT NULL,
    size_bytes INTEGER NOT NULL CHECK(size_bytes BETWEEN 1 AND 2097152),
    sha256 TEXT NOT NULL CHECK(length(sha256)=64),sealed INTEGER NOT NULL CHECK(sealed=1),
    created_at_ms INTEGER NOT NULL,UNIQUE(object_id,principal_id)) STRICT;
CREATE TRIGGER immutable_object_update BEFORE UPDATE ON objects BEGIN SELECT RAISE(ABORT,'immutable_object'); END;
CREATE TABLE quotes(
    quote_id TEXT PRIMARY KEY,principal_id TEXT NOT NULL REFERENCES principals(principal_id),
    input_ref TEXT NOT NULL,terms_bytes BLOB NOT NULL,terms_digest TEXT NOT NULL CHECK(length(terms_digest)=64),
    valid_until_ms INTEGER NOT NULL,created_at_ms INTEGER NOT NULL,
    UNIQUE(quote_id,principal_id),FOREIGN KEY(input_ref,principal_id) REFERENCES objects(object_id,principal_id)) STRICT;
CREATE TRIGGER immutable_quote_update BEFORE UPDATE ON quotes BEGIN SELECT RAISE(ABORT,'immutable_quote'); END;
CREATE UNIQUE INDEX grants_owned ON grants(grant_id,principal_id);
CREATE TABLE orders(
    order_id TEXT PRIMARY KEY,quote_id TEXT NOT NULL UNIQUE,principal_id TEXT NOT NULL,
    grant_id TEXT NOT NULL REFERENCES grants(grant_id),budget_reservation_ref TEXT NOT NULL,
    terms_digest TEXT NOT NULL,created_at_ms INTEGER NOT NULL,UNIQUE(order_id,principal_id),
    FOREIGN KEY(quote_id,principal_id) REFERENCES quotes(quote_id,principal_id),
    FOREIGN KEY(grant_id,principal_id) REFERENCES grants(grant_id,principal_id)) STRICT;
CREATE TABLE tasks(
    task_id TEXT PRIMARY KEY,order_id TEXT NOT NULL UNIQUE,principal_id TEXT NOT NULL,
    state TEXT NOT NULL CHECK(state IN('received','awaiting_acceptance','awaiting_funding','queued','starting','running','waiting_buyer','waiting_provider','cancel_requested','paused','reconciliation_required','succeeded','failed','canceled','expired','rejected')),
    revision INTEGER NOT NULL CHECK(revision>=1),created_at_ms INTEGER NOT NULL,updated_at_ms INTEGER NOT NULL,
    active_attempt_id TEXT,FOREIGN KEY(order_id,principal_id) REFERENCES orders(order_id,principal_id)) STRICT;
CREATE INDEX task_queue ON tasks(state,principal_id,created_at_ms,task_id);
CREATE TABLE idempotency(
    principal_id TEXT NOT NULL REFERENCES principals(principal_id),operation TEXT NOT NULL,request_key TEXT NOT NULL,
    body_sha256 TEXT NOT NULL CHECK(length(body_sha256)=64),resource_id TEXT NOT NULL,created_at_ms INTEGER NOT NULL,
    PRIMARY KEY(principal_id,operation,request_key)) STRICT;
CREATE TABLE outbox(
    event_id TEXT PRIMARY KEY,kind TEXT NOT NULL,resource_id TEXT NOT NULL,payload_json TEXT NOT NULL CHECK(json_valid(payload_json)),
    status TEXT NOT NULL CHECK(status IN('pending','delivering','delivered','quarantined')),created_at_ms INTEGER NOT NULL) STRICT;
CREATE TABLE grant_reservations(
    order_id TEXT PRIMARY KEY REFERENCES orders(order_id),grant_id TEXT NOT NULL REFERENCES grants(grant_id),
    amount_minor INTEGER NOT NULL CHECK(amount_minor BETWEEN 0 AND 9000000000000),
    state TEXT NOT NULL CHECK(state IN('held','released'))) STRICT;
CREATE TABLE principal_dispatch(
    principal_id TEXT PRIMARY KEY REFERENCES principals(principal_id),last_dispatched_at_ms INTEGER NOT NULL) STRICT;
CREATE TABLE execution_slots(
    slot_id INTEGER PRIMARY KEY CHECK(slot_id IN(1,2)),task_id TEXT UNIQUE REFERENCES tasks(task_id),
    fence INTEGER NOT NULL CHECK(fence>=0),state TEXT NOT NULL CHECK(state IN('idle','active','quarantined')),
    controller_instance TEXT,lease_until_ms INTEGER,
    CHECK((state='idle' AND task_id IS NULL) OR (state!='idle' AND task_id IS NOT NULL))) STRICT;
INSERT INTO execution_slots(slot_id,fence,state) VALUES(1,0,'idle'),(2,0,'idle');
CREATE TABLE execution_attempts(
    attempt_id TEXT PRIMARY KEY,task_id TEXT NOT NULL REFERENCES tasks(task_id),slot_id INTEGER NOT NULL REFERENCES execution_slots(slot_id),
    fence INTEGER NOT NULL CHECK(fence>=1),profile TEXT NOT NULL,state TEXT NOT NULL CHECK(state IN('prepared','started','finished','unknown','stopped')),
    worker_dispatched INTEGER NOT NULL CHECK(worker_dispatched IN(0,1)),created_at_ms INTEGER NOT NULL) STRICT;
PRAGMA user_version=2;
""");
            return true;
        });
        // Runs after the version 2 tables exist, because those tables are what it builds on.
        EnsureLifecycleSchema();
        // Creates the objects and backups directories under the node root. IO and permission
        // errors surface as the store's storage fault rather than as raw exceptions.
        try { foreach (string directory in new[] { "objects", "backups" }) { Directory.CreateDirectory(root.PathOf(directory)); root.PathOf(directory); } } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { throw StorageFault(); }
        objectLimits = EnsureObjectCapacitySchema(capacityLimits);
        InitializeTransfers();
        // The control reads the limits fresh on each call, and each byte reservation commits in
        // its own ledger transaction.
        transfers=new NodeTransferControl(()=>TransferUsage().Limits,(scope,bytes)=>access.Transaction(delegate(SqliteConnection db,SqliteTransaction tx){NodeTransferLedger.Reserve(db,tx,scope,bytes);return true;}));
        ImportUnreferencedLegacyObjects(); InitializeSimulationMode(testing, simulationClock, payments);
    }

    /// <summary>
    /// The same as the idempotent path but with no key, so a retry always stores a new object.
    /// </summary>
    public ObjectMetadata UploadInput(string token, InputObjectRequest request, DateTimeOffset? now = null)
    {
        return UploadCore(token, null, null, request, now).Object;
    }

    public IdempotentObjectResult UploadInputIdempotent(
        string token, string key, byte[] originalBody, InputObjectRequest request, DateTimeOffset? now = null)
    {
        return UploadCore(token, key, originalBody, request, now);
    }

    /// <summary>
    /// The transactions are kept short so that the file write happens outside any database
    /// transaction. Each one re-authenticates and re-checks replay, because another request with
    /// the same key may have finished in between.
    /// </summary>
    private IdempotentObjectResult UploadCore(
        string token, string? key, byte[]? originalBody, InputObjectRequest request, DateTimeOffset? now)
    {
        (string PrincipalId, ObjectMetadata? Replay) first = access.Transaction((database, transaction) =>
        {
            AuthenticatedNodePrincipal principal = access.AuthenticateInTransaction(database, transaction, token, Clock(now));
            if (key is not null)
            {
                // The key is validated against the uploaded body under the upload size cap before
                // the replay lookup.
                ValidateBody(key, originalBody, request, NodeJson.MaximumUploadBodyBytes);
                string? objectId = Replay(database, transaction, principal.PrincipalId, "upload_input", key, Digest(originalBody!));
                if (objectId is not null)
                    return (principal.PrincipalId, Metadata(database, transaction, principal.PrincipalId, objectId));
            }
            return (principal.PrincipalId, null);
        });
        if (first.Replay is not null) return new IdempotentObjectResult(first.Replay, true);
        // The payload is decoded after the first transaction and before any capacity is reserved.
        byte[] bytes = InputBytes(request);
        string prefix = "test-object-";
        // A provisional id. It is replaced at the reservation step when a pending reservation for
        // the same key and digest already exists.
        string id = prefix + Guid.NewGuid().ToString("N");
        string relative = "objects/" + id + InstalledServiceCatalog.InputExtension(request.MediaType);
        ObjectMetadata? completed = null;
        var reservation = access.Transaction((database, transaction) =>
        {
            AuthenticatedNodePrincipal principal = access.AuthenticateInTransaction(database, transaction, token, Clock(now));
            // The token must still resolve to the same principal as in the first transaction;
            // otherwise the request fails as missing.
            if (principal.PrincipalId != first.PrincipalId) throw Missing();
            string? digest = key is null ? null : Digest(originalBody!);
            if (key is not null)
            {
                string? objectId = Replay(database, transaction, principal.PrincipalId, "upload_input", key, digest!);
                if (objectId is not null)
                {
                    completed = Metadata(database, transaction, principal.PrincipalId, objectId);
                    return (ObjectReservation?)null;
                }
            }
            access.AssertAutomaticInputLimit(database, transaction, principal, bytes.Length, Clock(now));
            // A pending reservation with the same key and digest is reused. If it was released,
            // capacity is reserved again under its original id and path.
            ObjectReservation? same = PendingInput(database, transaction, principal.PrincipalId, key, digest);
            if (same is not null)
            {
                if (same.State == "released") ReserveObjectCapacity(database, transaction, principal.PrincipalId, same.Id, same.Relative, bytes.Length, request.Sha256, "input", key, digest, null, Clock(now));
                return same;
            }
            ReserveObjectCapacity(database, transaction, principal.PrincipalId, id, relative, bytes.Length, request.Sha256, "input", key, digest, null, Clock(now));
            return new ObjectReservation(id, principal.PrincipalId, relative, bytes.Length, request.Sha256, "writing");
        });
        if (completed is not null) return new IdempotentObjectResult(completed, true);
        // From here on, the id and path come from the reservation, which may belong to an earlier
        // attempt.
        id = reservation!.Id; relative = reservation.Relative;
        try
        {
            faultInjection?.Invoke("upload_capacity_reserved");
            // A recoverable reservation reuses the file already on disk. It is opened with read
            // sharing only, and its length, reserved size and digest must match this request. It
            // is never overwritten, so a mismatched file stops recovery with 409.
            if (reservation.State == "recoverable") {
                string source = root.PathOf(relative);
                using FileStream pinned = new(source, FileMode.Open, FileAccess.Read, FileShare.Read);
                ExecutionArtifactCollector.ValidatePinnedLocalFile(pinned, source);
                if (pinned.Length != bytes.Length || reservation.Bytes != bytes.Length || reservation.Digest != request.Sha256)
                    throw StorageFault();
                byte[] existing = new byte[bytes.Length];
                pinned.ReadExactly(existing);
                if (Digest(existing) != request.Sha256)
                    throw new NodeFault(409,"input_upload_recovery_mismatch","原预留文件不符合原请求，不能用替换文件恢复。",false,"修正请求后再试。");
            } else {
                // CreateNew fails if the path already exists. Flush(true) forces the bytes to disk
                // before the file is sealed.
                using (FileStream stream = new(root.PathOf(relative), FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    stream.Write(bytes);
                    stream.Flush(true);
                }
                faultInjection?.Invoke("upload_before_seal");
            }
            string file = root.PathOf(relative);
            // The file is sealed by setting the read-only attribute, and the attribute is re-read
            // to confirm it held.
            System.IO.File.SetAttributes(file, System.IO.File.GetAttributes(file) | System.IO.FileAttributes.ReadOnly);
            if ((System.IO.File.GetAttributes(root.PathOf(relative)) & FileAttributes.ReadOnly) == 0) throw StorageFault();
            faultInjection?.Invoke("upload_file_written");
            // The final transaction records the object, binds its relay context, saves the request
            // key and commits capacity. If a concurrent request already completed this key, its
            // object is returned as a replay instead.
            return access.Transaction((database, transaction) =>
            {
                AuthenticatedNodePrincipal principal = access.AuthenticateInTransaction(database, transaction, token, Clock(now));
                if (principal.PrincipalId != first.PrincipalId) throw Missing();
                if (key is not null)
                {
                    string? objectId = Replay(database, transaction, principal.PrincipalId, "upload_input", key, Digest(originalBody!));
                    if (objectId is not null) return new IdempotentObjectResult(Metadata(database, transaction, principal.PrincipalId, objectId), true);
                }
                Run(database, transaction, "INSERT INTO objects VALUES($id,$owner,$storage,$media,$size,$sha,1,$now)",
                    ("$id", id), ("$owner", principal.PrincipalId), ("$storage", relative), ("$media", request.MediaType), ("$size", (long)bytes.Length), ("$sha", request.Sha256), ("$now", Clock(now).ToUnixTimeMilliseconds()));
                NodeRelayBusinessContext.Bind(database,transaction,"object",id,null);
                if (key is not null) SaveRequest(database, transaction, principal.PrincipalId, "upload_input", key, originalBody!, id, Clock(now));
                faultInjection?.Invoke("upload_metadata");
                // Capacity is committed only after the metadata row exists in the same
                // transaction.
                CommitObjectCapacity(database, transaction, id, principal.PrincipalId);
                return new IdempotentObjectResult(new ObjectMetadata(id, principal.PrincipalId, request.MediaType, bytes.Length, request.Sha256, true), false);
            });
        }
        catch (NodeFault)
        {
            PreserveInputReservation(id);
            throw;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { PreserveInputReservation(id); throw StorageFault(); }
    }

    /// <summary>
    /// A read-only lookup that authenticates the token and returns the metadata for the named
    /// object under the caller's principal.
    /// </summary>
    public ObjectMetadata GetObject(string token, string id, DateTimeOffset? now = null)
    {
        return access.Transaction((database, transaction) =>
        {
            AuthenticatedNodePrincipal principal = access.AuthenticateInTransaction(database, transaction, token, Clock(now));
            return Metadata(database, transaction, principal.PrincipalId, id);
        });
    }
}
