/*
 * Keeps the node's work database checkable and backed up, and holds the helpers that the other
 * NodeWorkStore parts use to read rows and validate requests. Inspect and the backup pair report
 * row counts, and BackupForTest copies the live database into a file named after a random GUID
 * under backups/, which VerifyBackupForTest then reopens read-only and checks. The row loaders
 * Metadata, Quote and Work read a row for one principal and check it against its stored digest and
 * the service catalog before returning it. The request checks and the idempotency pair
 * Replay/SaveRequest guard writes. Storage errors are turned into one 503 NodeFault, while
 * NodeFaults already raised pass through unchanged.
 */
namespace CalbeNix.Node;

using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO.Compression;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Microsoft.Win32.SafeHandles;

public sealed partial class NodeWorkStore
{
    /// <summary>
    /// Serializer options shared by every JSON read and write here, so stored quote terms, request
    /// round-trips and outbox payloads all use one format.
    /// </summary>
    private static readonly JsonSerializerOptions Wire = NodeJson.ArchiveOptions;

    /// <summary>
    /// Builds a summary of row counts for the main tables plus three state counts and the held
    /// grant total.
    /// </summary>
    public NodeWorkSummary Inspect()
    {
        // All counts run inside the one transaction passed by access.Transaction, so they are read
        // together.
        return access.Transaction((database, transaction) => new NodeWorkSummary(
            Count(database, transaction, "objects"),
            Count(database, transaction, "quotes"),
            Count(database, transaction, "orders"),
            Count(database, transaction, "tasks"),
            Count(database, transaction, "idempotency"),
            Count(database, transaction, "outbox"),
            Number(database, transaction,
                "SELECT count(*) FROM execution_slots WHERE state!='idle'"),
            Number(database, transaction,
                "SELECT count(*) FROM tasks WHERE state='queued'"),
            Number(database, transaction,
                "SELECT count(*) FROM tasks WHERE state='starting'"),
            Number(database, transaction,
                "SELECT coalesce(sum(amount_minor),0) FROM grant_reservations" +
                " WHERE state='held'")));
    }

    /// <summary>
    /// Writes a full copy of the database under the controller lock and returns the verified
    /// summary of that copy.
    /// </summary>
    public NodeBackupSummary BackupForTest()
    {
        using var lifecycleLock = NodeApi.TakeControllerLock(root);
        const string directoryName = "backups/";
        // "backups/" plus 32 hex characters plus ".db" gives the 43-character reference that
        // VerifyBackupForTest requires.
        var relative = directoryName + Guid.NewGuid().ToString("N") + ".db";
        try
        {
            using var database = access.Open(false);
            using var transaction = database.BeginTransaction(true);
            // Logical size is page_count × page_size. For example, 250 pages of 4096 bytes gives
            // 1,024,000 bytes. checked makes an overflow throw instead of wrapping.
            long logicalBytes = checked(Number(database, transaction, "PRAGMA page_count") *
                Number(database, transaction, "PRAGMA page_size"));
            // Checks free capacity against the logical size before any file is created.
            NodeBackupCapacity.EnsureAvailable(root, objectLimits, logicalBytes);
            var path = root.PathOf(relative);
            // FileMode.CreateNew throws IOException if the file already exists, so an existing
            // file is never overwritten. The stream is closed at once, leaving an empty file for
            // SQLite to open.
            using (var file = new FileStream(path, FileMode.CreateNew,
                FileAccess.Write, FileShare.None))
            {
            }

            var builder = new SqliteConnectionStringBuilder
            {
                DataSource = path,
                Mode = SqliteOpenMode.ReadWriteCreate,
                Cache = SqliteCacheMode.Private,
                Pooling = false
            };
            using (var target = new SqliteConnection(builder.ToString()))
            {
                target.Open();
                // Copies every page of the source connection into the empty target file.
                database.BackupDatabase(target);
                using var journal = Sql(target, null, "PRAGMA journal_mode=DELETE");
                if (!string.Equals(journal.ExecuteScalar() as string,
                        "delete", StringComparison.OrdinalIgnoreCase))
                {
                    throw StorageFault();
                }
            }

            transaction.Commit();
            // A copy larger than the logical size measured earlier is rejected as inconsistent.
            if (new FileInfo(root.PathOf(relative)).Length > logicalBytes)
            {
                throw StorageFault();
            }
            return VerifyBackupForTest(root, relative);
        }
        catch (NodeFault)
        {
            throw;
        }
        catch (Exception ex) when (ex is SqliteException or IOException or UnauthorizedAccessException)
        {
            throw StorageFault();
        }
    }

    public static NodeBackupSummary VerifyBackupForTest(PrivateNodeRoot root, string relativeFile)
    {
        // Backslashes become forward slashes so a Windows-style path is checked in the same form.
        string? reference = relativeFile?.Replace('\\', '/');
        // Accepts only "backups/<32 hex>.db". The slice [8..^3] removes the 8-character prefix and
        // the 3-character suffix, leaving the GUID to parse.
        if (reference is null || !reference.StartsWith("backups/", StringComparison.Ordinal) ||
            !reference.EndsWith(".db", StringComparison.Ordinal) || reference.Length != 43 ||
            !Guid.TryParseExact(reference[8..^3], "N", out _))
        {
            throw Invalid("invalid_backup_reference",
                "只能核验本节点固定备份目录中的随机备份引用。");
        }
        try
        {
            // Opens read-only with no pooling, so the check cannot change the file or reuse a
            // cached connection.
            var builder = new SqliteConnectionStringBuilder
            {
                DataSource = root.PathOf(reference),
                Mode = SqliteOpenMode.ReadOnly,
                Cache = SqliteCacheMode.Private,
                Pooling = false,
                DefaultTimeout = 5
            };
            using var database = new SqliteConnection(builder.ToString());
            database.Open();
            // Turns on foreign-key enforcement and sets a 5000 ms busy wait for this connection
            // before the checks run.
            Run(database, null, "PRAGMA foreign_keys=ON; PRAGMA busy_timeout=5000;");
            using (var integrity = Sql(database, null, "PRAGMA integrity_check"))
            {
                // integrity_check returns the single text "ok" only when no problem is found; any
                // other first row fails.
                if (!string.Equals(integrity.ExecuteScalar() as string, "ok", StringComparison.Ordinal))
                {
                    throw StorageFault();
                }
            }

            using (var keys = Sql(database, null, "PRAGMA foreign_key_check"))
            using (var reader = keys.ExecuteReader())
            {
                // foreign_key_check returns one row per violation, so any row at all fails the
                // backup.
                if (reader.Read())
                {
                    throw StorageFault();
                }
            }

            // The copy must carry schema user_version 2, or it is rejected.
            if (Number(database, null, "PRAGMA user_version") != 2)
            {
                throw StorageFault();
            }
            return new NodeBackupSummary(reference,
                Count(database, null, "objects"), Count(database, null, "quotes"),
                Count(database, null, "orders"), Count(database, null, "tasks"),
                Count(database, null, "outbox"));
        }
        catch (NodeFault)
        {
            throw;
        }
        catch (Exception ex) when (ex is SqliteException or IOException or UnauthorizedAccessException)
        {
            throw StorageFault();
        }
    }

    /// <summary>
    /// Loads one sealed object row owned by the principal; an unknown id, another owner or an
    /// unsealed row all raise the same 404.
    /// </summary>
    private static ObjectMetadata Metadata(SqliteConnection database, SqliteTransaction transaction,
        string principal, string id)
    {
        // Ids that do not have the fixed object shape are rejected before any query runs.
        if (!ObjectId(id))
        {
            throw Missing();
        }
        NodeRelayBusinessContext.Assert(database, transaction, "object", id);
        using var command = Sql(database, transaction, "SELECT object_id,principal_id," +
            "media_type,size_bytes,sha256,sealed FROM objects WHERE object_id=$id AND " +
            "principal_id=$owner", ("$id", id), ("$owner", principal));
        using var reader = command.ExecuteReader();
        // Column 5 is the sealed flag; only the value 1 counts as sealed.
        if (!reader.Read() || reader.GetInt64(5) != 1)
        {
            throw Missing();
        }
        var metadata = new ObjectMetadata(reader.GetString(0), reader.GetString(1),
            reader.GetString(2), reader.GetInt64(3), reader.GetString(4), true);
        // Closes the row reader before AssertReleasedCsv runs its own checks on the same
        // connection and transaction.
        reader.Close();
        AssertReleasedCsv(database, transaction, metadata);
        return metadata;
    }

    /// <summary>
    /// Loads an archived quote for its owner and re-checks it before use. The stored bytes must
    /// hash to the stored digest, deserialize to terms for this buyer and quote id, and name an
    /// action the installed catalog still supports.
    /// </summary>
    private static QuoteArchive Quote(SqliteConnection database, SqliteTransaction transaction,
        string principal, string id)
    {
        NodeRelayBusinessContext.Assert(database, transaction, "quote", id);
        using var command = Sql(database, transaction, "SELECT principal_id,terms_bytes,terms_digest," +
            "valid_until_ms FROM quotes WHERE quote_id=$id AND principal_id=$owner",
            ("$id", id), ("$owner", principal));
        using var reader = command.ExecuteReader();
        if (!reader.Read())
        {
            throw Missing();
        }

        var bytes = (byte[])reader.GetValue(1);
        var digest = reader.GetString(2);
        // A digest mismatch means the stored terms changed after they were archived, so this is a
        // storage fault, not a client error.
        if (Digest(bytes) != digest)
        {
            throw StorageFault();
        }
        QuoteTerms terms;
        try
        {
            // A null result or malformed JSON in stored terms is also treated as a storage fault.
            terms = JsonSerializer.Deserialize<QuoteTerms>(bytes, Wire) ?? throw StorageFault();
        }
        catch (JsonException)
        {
            throw StorageFault();
        }
        if (terms.BuyerId != principal || terms.QuoteId != id ||
            !InstalledServiceCatalog.SupportsAction(terms.ServiceId,
                terms.ServiceVersion, terms.Action))
        {
            throw StorageFault();
        }
        // Column 3, valid_until_ms, is read only after the checks pass.
        return new QuoteArchive(principal, bytes, digest, reader.GetInt64(3), terms);
    }

    private static QuoteResponse Response(QuoteArchive quote) =>
        new(quote.Terms, quote.Digest, Base64Url(quote.Bytes), null);

    private static WorkRow WorkByOrder(SqliteConnection database, SqliteTransaction transaction, string principal, string id) =>
        Work(database, transaction, principal, id, true);

    /// <summary>
    /// Loads a task joined to its order for one principal. byOrder picks whether $id matches
    /// task_id or order_id.
    /// </summary>
    private static WorkRow Work(SqliteConnection database, SqliteTransaction transaction,
        string principal, string id, bool byOrder = false)
    {
        using var command = Sql(database, transaction, "SELECT t.task_id,t.order_id,t.principal_id," +
            "t.state,t.revision,t.updated_at_ms,o.quote_id FROM tasks t JOIN orders o ON " +
            "o.order_id=t.order_id WHERE t.principal_id=$owner AND " +
            (byOrder ? "t.order_id=$id" : "t.task_id=$id"),
            ("$owner", principal), ("$id", id));
        using var reader = command.ExecuteReader();
        if (!reader.Read())
        {
            throw Missing();
        }

        // Goes through Quote, so a task whose quote fails any integrity check also fails here. The
        // currency comes from the quoted total.
        var quote = Quote(database, transaction, principal, reader.GetString(6));
        return new WorkRow(reader.GetString(0), reader.GetString(1), reader.GetString(2),
            reader.GetString(3), reader.GetInt64(4), reader.GetInt64(5), quote.Terms.QuotedTotal.Currency,
            quote.Terms);
    }

    /// <summary>
    /// Builds the public task view with verification still pending and ResultRef set to null. The
    /// mode is "simulation" or "free" depending on the quote terms.
    /// </summary>
    private static TaskView View(WorkRow work) =>
        new("1.1", work.TaskId, work.OrderId, work.State, work.Revision, PendingVerification(work.Terms), null,
            2, Stamp(DateTimeOffset.FromUnixTimeMilliseconds(work.UpdatedAt)),
            IsSimulationTerms(work.Terms) ? "simulation" : "free");

    /// <summary>
    /// Simulation tasks use their own view; other tasks copy View and fill ResultRef from the
    /// execution record.
    /// </summary>
    private TaskView CurrentTaskView(SqliteConnection database,
        SqliteTransaction transaction, WorkRow work) =>
        IsSimulationTerms(work.Terms)
            ? SimulationTaskView(database, transaction, work)
            : View(work) with { ResultRef = ExecutionResultRef(database, transaction, work) };

    /// <summary>
    /// Builds the order acknowledgement with task and receipt paths. replayed tells the caller
    /// whether an earlier idempotent result was returned.
    /// </summary>
    private static OrderAck Ack(WorkRow work, bool replayed) =>
        new("1.1", work.OrderId, work.TaskId, work.State, "/node/v1/tasks/" + work.TaskId,
            "/node/v1/orders/" + work.OrderId + "/receipt",
            IsSimulationTerms(work.Terms) ? "simulation" : "free", replayed);

    /// <summary>
    /// Copies policy id, revision and scope from the quote terms, with status "pending" and every
    /// verdict field empty.
    /// </summary>
    private static VerificationResult PendingVerification(QuoteTerms terms) =>
        new(terms.VerificationPolicy.PolicyId,
            terms.VerificationPolicy.Revision, "pending",
            terms.VerificationPolicy.Scope, null, null, null,
            Array.Empty<string>(), null);

    /// <summary>
    /// Builds a probe request that names only this node, by default for the fixture CSV transform
    /// service.
    /// </summary>
    private ProbeRequest Probe(string grant, string input, NodeMoney cap,
        string serviceId = "fixture.table.csv.v1", string action = "transform") =>
        new("1.1", grant, null, serviceId, "1", action, input,
            cap.Currency,
            cap.AmountMinor, [root.Identity.NodeId], false);

    private static ProtectionDescriptor NoProtection() => FixtureServiceDefinition.NoProtection();

    /// <summary>
    /// Decodes and validates an inline input, returning its bytes only after size, encoding, digest
    /// and content all check out.
    /// </summary>
    private static byte[] InputBytes(InputObjectRequest request)
    {
        if (request is null || request.ContractVersion != "1.1" ||
            request.MediaType is not ("application/json" or "image/png" or "image/jpeg") ||
            !HashText(request.Sha256) || request.ContentBase64 is null ||
            request.ContentBase64.Length is 0 or > (InputLimit + 2) / 3 * 4)
        {
            throw Invalid("invalid_input", "需要有限 JSON 输入、准确摘要和固定媒体类型。");
        }

        byte[] bytes;
        try
        {
            bytes = Convert.FromBase64String(request.ContentBase64);
        }
        catch (FormatException)
        {
            throw Invalid("invalid_input", "输入 base64 格式不合法。");
        }
        // Re-encoding must reproduce the exact text, which rejects non-canonical base64 such as
        // text with whitespace. The SHA-256 must also match the declared lowercase hex.
        if (bytes.Length is < 1 or > InputLimit ||
            Convert.ToBase64String(bytes) != request.ContentBase64 ||
            Digest(bytes) != request.Sha256)
        {
            throw Invalid("invalid_input", "输入体积、base64 或 SHA256 摘要不符合约定。");
        }

        if (request.MediaType != "application/json")
        {
            // For images, the media type detected from the bytes must match the declared type.
            if (ImageDeliveryServiceDefinition.Media(bytes) != request.MediaType)
            {
                throw Invalid("invalid_input_image",
                    "Input image media does not match its bytes.");
            }
            return bytes;
        }
        try
        {
            using var document = JsonDocument.Parse(bytes,
                new JsonDocumentOptions { MaxDepth = 32 });
            CheckDuplicateKeys(document.RootElement);
            // Rejects an empty JSON root: null, [], {} or "". Other scalars such as 0 or false are
            // accepted.
            if (document.RootElement.ValueKind == JsonValueKind.Null ||
                document.RootElement.ValueKind == JsonValueKind.Array &&
                document.RootElement.GetArrayLength() == 0 ||
                document.RootElement.ValueKind == JsonValueKind.Object &&
                !document.RootElement.EnumerateObject().Any() ||
                document.RootElement.ValueKind == JsonValueKind.String &&
                document.RootElement.GetString()!.Length == 0)
            {
                throw Invalid("empty_input", "JSON 输入不能为空。");
            }
        }
        catch (JsonException)
        {
            throw Invalid("invalid_input_json", "输入必须是非空且深度有限的有效 JSON。");
        }
        return bytes;
    }

    /// <summary>
    /// A quote request passes only with contract 1.1, a catalog-supported service and action, a
    /// well-formed input object id, a CNY or USD cap between 0 and MaxMoney, no protection, and
    /// parameters the catalog accepts.
    /// </summary>
    private static void ValidateQuote(QuoteRequest request)
    {
        if (request is null || request.ContractVersion != "1.1" ||
            !InstalledServiceCatalog.SupportsAction(request.ServiceId,
                request.ServiceVersion, request.Action) ||
            !ObjectId(request.InputRef) || request.RequestedCap is null ||
            request.RequestedCap.Currency is not ("CNY" or "USD") ||
            request.RequestedCap.AmountMinor is < 0 or > MaxMoney ||
            request.RequiredProtection != "none_disclosed" ||
            !InstalledServiceCatalog.SupportsParameters(request.ServiceId, request.Parameters))
        {
            throw Invalid("unsupported_quote", "只接受固定 fixture、已授权输入、有效上限及不含交易担保的免费报价。");
        }
    }

    /// <summary>
    /// Checks that the raw body matches the already-bound request: the key is validated first, then
    /// the size, then a strict parse.
    /// </summary>
    private static void ValidateBody<T>(string key, byte[] bytes, T? request, int limit)
    {
        Key(key);
        if (bytes is null || bytes.Length < 1 || bytes.Length > limit)
        {
            throw new NodeFault(413, "payload_too_large", "请求正文超出此端点限定范围。", false,
                "修正请求后再试。");
        }

        try
        {
            using var document = JsonDocument.Parse(bytes,
                new JsonDocumentOptions { MaxDepth = 32 });
            CheckDuplicateKeys(document.RootElement);
            T? parsed = JsonSerializer.Deserialize<T>(bytes, Wire);
            // Deserializes the raw bytes again and compares the two serializations, so any field
            // the binder changed or dropped shows up as a mismatch.
            if (parsed is null || JsonSerializer.Serialize(parsed, Wire) !=
                JsonSerializer.Serialize(request, Wire))
            {
                // This NodeFault is not a JsonException, so it passes out of the catch below
                // unchanged.
                throw Invalid("body_request_mismatch", "原始请求正文与已核对的请求字段不一致。");
            }
        }
        catch (JsonException)
        {
            throw Invalid("invalid_request_json", "请求 JSON 包含未知字段、重复字段或无效结构。");
        }
    }

    private static void CheckDuplicateKeys(JsonElement element) =>
        NodeJson.CheckDuplicates(element, () => new JsonException());

    /// <summary>
    /// Looks up an earlier request by owner, operation and key. It returns null when there is none,
    /// the stored resource id when the body digest matches, and a 409 when the same key came with a
    /// different body.
    /// </summary>
    private static string? Replay(SqliteConnection database, SqliteTransaction transaction,
        string owner, string operation, string key, string digest)
    {
        using var command = Sql(database, transaction, "SELECT body_sha256,resource_id FROM " +
            "idempotency WHERE principal_id=$owner AND operation=$operation AND request_key=$key",
            ("$owner", owner), ("$operation", operation), ("$key", key));
        using var reader = command.ExecuteReader();
        if (!reader.Read())
        {
            return null;
        }
        if (reader.GetString(0) != digest)
        {
            throw new NodeFault(409, "idempotency_mismatch", "同一请求键不能用于不同的原始请求正文。",
                false, "修正请求后再试。");
        }
        return reader.GetString(1);
    }

    /// <summary>
    /// Records a request for later Replay with the SHA-256 of the raw body. The VALUES list is
    /// positional, so it relies on the idempotency table's column order.
    /// </summary>
    private static void SaveRequest(SqliteConnection database, SqliteTransaction transaction,
        string owner, string operation, string key, byte[] body, string resource, DateTimeOffset now)
    {
        Run(database, transaction, "INSERT INTO idempotency VALUES($owner,$operation,$key,$digest," +
            "$resource,$now)", ("$owner", owner), ("$operation", operation), ("$key", key),
            ("$digest", Digest(body)), ("$resource", resource), ("$now", now.ToUnixTimeMilliseconds()));
    }

    /// <summary>
    /// Queues an outbox event with a random id and state "pending". The payload carries the
    /// resource, the kind and the task's simulation mode.
    /// </summary>
    private static void Event(SqliteConnection database, SqliteTransaction transaction, string kind,
        string resource, DateTimeOffset now)
    {
        Run(database, transaction, "INSERT INTO outbox VALUES($id,$kind,$resource,$payload,'pending',$now)",
            ("$id", Guid.NewGuid().ToString("N")), ("$kind", kind), ("$resource", resource),
            ("$payload", JsonSerializer.Serialize(new
                {
                    resource_id = resource,
                    kind,
                    mode = TaskSimulationMode(database, transaction, resource)
                }, Wire)), ("$now", now.ToUnixTimeMilliseconds()));
    }

    /// <summary>
    /// Builds a command bound to the optional transaction; the caller owns it and must dispose it.
    /// </summary>
    private static SqliteCommand Sql(SqliteConnection database, SqliteTransaction? transaction,
        string text, params (string Name, object Value)[] parameters)
    {
        var command = database.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = text;
        foreach (var parameter in parameters)
        {
            command.Parameters.AddWithValue(parameter.Name, parameter.Value);
        }
        return command;
    }

    private static int Run(SqliteConnection database, SqliteTransaction? transaction,
        string sql, params (string Name, object Value)[] values)
    {
        using var command = Sql(database, transaction, sql, values);
        return command.ExecuteNonQuery();
    }

    /// <summary>
    /// Converts the first column of the first row to long. A null scalar becomes 0, while a
    /// database NULL value would fail the conversion.
    /// </summary>
    private static long Number(SqliteConnection database, SqliteTransaction? transaction,
        string sql, params (string Name, object Value)[] values)
    {
        using var command = Sql(database, transaction, sql, values);
        return Convert.ToInt64(command.ExecuteScalar(), CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// The table name is concatenated into the SQL, so it must be a fixed name; every call in this
    /// file passes a literal.
    /// </summary>
    private static long Count(SqliteConnection database, SqliteTransaction? transaction,
        string table) => Number(database, transaction, "SELECT count(*) FROM " + table);

    private static void Key(string? key)
    {
        // Idempotency keys are 8 to 128 ASCII letters, digits, '-', '_', ':' or '.'.
        if (key is null || key.Length is < 8 or > 128 || key.Any(c =>
            !char.IsAsciiLetterOrDigit(c) && c is not '-' and not '_' and not ':' and not '.'))
        {
            throw Invalid("invalid_idempotency_key", "需要限定 ASCII 格式的原请求键。");
        }
    }

    /// <summary>
    /// Generic ids are 1 to 100 characters of ASCII letters, digits, '-', '.' or '_'; unlike keys,
    /// ':' is not allowed.
    /// </summary>
    private static bool Id(string? id) => id is { Length: >= 1 and <= 100 } &&
        id.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '_');

    /// <summary>
    /// 44 characters: the 12-character "test-object-" prefix followed by 32 hex digits of a GUID.
    /// </summary>
    private static bool ObjectId(string? id) => id is { Length: 44 } &&
        id.StartsWith("test-object-", StringComparison.Ordinal) &&
        Guid.TryParseExact(id[12..], "N", out _);

    /// <summary>
    /// Accepts only the lowercase 64-character hex that Digest produces.
    /// </summary>
    private static bool HashText(string? value) => value is { Length: 64 } &&
        value.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f');

    private static string Digest(byte[] bytes) =>
        Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();

    /// <summary>
    /// Unpadded base64url: '=' padding is removed, and '+' and '/' become '-' and '_'.
    /// </summary>
    private static string Base64Url(byte[] bytes) =>
        Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private static DateTimeOffset Clock(DateTimeOffset? value = null) =>
        value ?? DateTimeOffset.UtcNow;

    /// <summary>
    /// Round-trip ISO 8601 text in UTC, independent of the current culture.
    /// </summary>
    private static string Stamp(DateTimeOffset value) => value.UtcDateTime.ToString("O",
        CultureInfo.InvariantCulture);

    private static NodeFault Missing() => new(404, "private_object_not_found",
        "没有此主体可读取的私有对象。", false, "修正请求后再试。");

    private static NodeFault Invalid(string code, string message) =>
        new(422, code, message, false, "修正请求后再试。");

    /// <summary>
    /// The single fault for storage that cannot be checked: status 503, not marked retryable.
    /// </summary>
    private static NodeFault StorageFault() =>
        new(503, "node_work_store_unavailable", "节点文件或持久数据库无法核对，已停止接单和派发。",
            false, "保留原文件与数据库，核对状态；不要退回内存账或盲目重发。");

    /// <summary>
    /// Reduces the requirement list to one flag that says whether relay-resource-origin data is
    /// present.
    /// </summary>
    internal T WithPortableState<T>(Func<NodeLifecycleStatus, bool, T> action) =>
        WithPortableRequirements((state, required) => action(state,
            required.Contains("relay-resource-origin-v1", StringComparer.Ordinal)));

    /// <summary>
    /// Lists the features that the retained data depends on, then calls action with the lifecycle
    /// status and that list, all inside one read transaction.
    /// </summary>
    internal T WithPortableRequirements<T>(Func<NodeLifecycleStatus, string[], T> action)
    {
        try
        {
            using var database = access.Open(false);
            using var transaction = database.BeginTransaction(false);
            var required = new List<string>();
            // Any outbox event of kind relay_resource_origin adds the relay requirement.
            if (Number(database, transaction,
                    "SELECT EXISTS(SELECT 1 FROM outbox WHERE " +
                    "kind='relay_resource_origin')") != 0)
            {
                required.Add("relay-resource-origin-v1");
            }
            // The table's existence is checked in sqlite_master first, so a database without
            // automatic_admissions is not an error; the requirement is added only when the table
            // has rows.
            if (Number(database, transaction,
                    "SELECT EXISTS(SELECT 1 FROM sqlite_master WHERE " +
                    "type='table' AND name='automatic_admissions')") != 0 &&
                Number(database, transaction,
                    "SELECT EXISTS(SELECT 1 FROM automatic_admissions)") != 0)
            {
                required.Add("automatic-shared-admission-v1");
            }
            return action(LifecycleStatus(database, transaction),
                required.ToArray());
        }
        catch (SqliteException ex)
        {
            throw new NodeFault(503, "portable_data_state_unavailable",
                "Cannot establish retained-data compatibility; no automatic retry.", false,
                "修正请求后再试。", ex);
        }
    }
}
