/*
 * Stores this node's access state in the SQLite database node.db under the private root:
 * principals with a credential epoch, SHA-256 hashes of bearer tokens, finite grants, standing
 * permissions tied to approved exposures, and automatic-admission policies with their clients.
 * Every operation opens a fresh connection through Open, which requires an active identity and
 * schema version 1 or 2, and then runs inside an immediate transaction. Authentication hashes the
 * presented token and accepts it only if the credential's epoch equals the principal's current
 * epoch, so rotation and revocation invalidate older tokens by bumping that epoch. Grant checks
 * then go on to any linked standing permission and automatic policy, and consumption raises each
 * counter with a guarded UPDATE. Failures surface as NodeFault values with HTTP-style status
 * codes, and storage errors become a 503.
 */
using Microsoft.Data.Sqlite;
using System.Security.Cryptography;
using System.Text.Json;

namespace CalbeNix.Node;

/// <summary>同一状态数据库保存的精确授权和许可；缺失或损坏时拒绝。</summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class NodeAccessStore
{
    /// <summary>
    /// Written into credentials.purpose and required on every lookup, so a credential row carrying
    /// any other purpose never authenticates or backs a grant here.
    /// </summary>
    const string Purpose = "node-access";
    /// <summary>
    /// Inclusive upper bound, in minor currency units, for a grant's MaxAmountMinor and a probe's
    /// AmountMinor; both validators also reject negative values.
    /// </summary>
    const long MaxAmount = 9_000_000_000_000L;
    /// <summary>
    /// Supplies the node identity used as credential audience and first data recipient, the
    /// database paths, and credential delivery; Open calls RequireActiveIdentity on it for every
    /// connection.
    /// </summary>
    readonly PrivateNodeRoot root;
    /// <summary>已发布的自动接入策略与客户绑定。</summary>
    public const string AutomaticAdmissionPolicyTable = "automatic_admissions";
    /// <summary>每个请求最多保存一个自动接入客户。</summary>
    public const string AutomaticAdmissionClientTable = "automatic_clients";

    /// <summary>打开同一状态数据库；首次使用时建立主体、凭据、授权和持续许可表（版本 1）。</summary>
    public NodeAccessStore(PrivateNodeRoot root)
    {
        this.root = root;
        // create: true lets Open create the file and skips its schema-version check, because a new
        // database still has user_version 0 at that point.
        SqliteStoreInfrastructure.ImmediateTransaction(() => Open(create: true), (database, transaction) =>
        {
            // A blank database gets schema version 1; versions 1 and 2 are kept as they are, and
            // Open rejects any other version later.
            if (Scalar(database, transaction, "PRAGMA user_version") == 0)
                Execute(database, transaction, """
                    CREATE TABLE principals(
                        principal_id TEXT PRIMARY KEY,credential_epoch INTEGER NOT NULL CHECK(credential_epoch>=1),
                        revoked INTEGER NOT NULL CHECK(revoked IN(0,1))) STRICT;
                    CREATE TABLE credentials(
                        credential_id TEXT PRIMARY KEY,principal_id TEXT NOT NULL REFERENCES principals(principal_id),
                        token_sha256 TEXT NOT NULL UNIQUE CHECK(length(token_sha256)=64),purpose TEXT NOT NULL,
                        node_audience TEXT NOT NULL,credential_epoch INTEGER NOT NULL,expires_at_ms INTEGER NOT NULL,
                        revoked INTEGER NOT NULL CHECK(revoked IN(0,1))) STRICT;
                    CREATE TABLE grants(
                        grant_id TEXT PRIMARY KEY,principal_id TEXT NOT NULL REFERENCES principals(principal_id),
                        service_id TEXT NOT NULL,service_version TEXT NOT NULL,action TEXT NOT NULL,
                        object_scope_json TEXT NOT NULL CHECK(json_valid(object_scope_json)),currency TEXT NOT NULL,
                        max_amount_minor INTEGER NOT NULL,remaining_uses INTEGER NOT NULL,expires_at_ms INTEGER NOT NULL,
                        data_recipients_json TEXT NOT NULL CHECK(json_valid(data_recipients_json)),
                        allow_delegation INTEGER NOT NULL CHECK(allow_delegation IN(0,1)),
                        revoked INTEGER NOT NULL CHECK(revoked IN(0,1))) STRICT;
                    PRAGMA user_version=1;
                    """);
            // Runs on every construction; CREATE TABLE IF NOT EXISTS adds the standing tables to
            // any existing version 1 or 2 database that lacks them and leaves user_version as it
            // is.
            EnsureStandingSchema(database, transaction);
            return true;
        }, Unavailable);
    }

    /// <summary>仅供测试取得新鲜主体凭据。</summary>
    public CredentialDelivery PairTestPrincipal(string principalId, TimeSpan ttl, DateTimeOffset? now = null) =>
        IssueCredential(principalId, ttl, now ?? DateTimeOffset.UtcNow, false);

    /// <summary>仅供测试轮换主体凭据。</summary>
    public CredentialDelivery RotateTestPrincipal(string principalId, TimeSpan ttl, DateTimeOffset? now = null) =>
        IssueCredential(principalId, ttl, now ?? DateTimeOffset.UtcNow, true);

    /// <summary>
    /// Creates a 32-byte random token and stores only its SHA-256 hex digest; the raw bytes go only
    /// to root.DeliverCredential, and the finally block zeroes them whether the transaction
    /// succeeds or throws. rotate selects between first pairing and replacing an existing
    /// principal's credential.
    /// </summary>
    CredentialDelivery IssueCredential(
        string principalId,
        TimeSpan ttl,
        DateTimeOffset now,
        bool rotate)
    {
        Identifier(principalId);
        // The lifetime must lie in (0, 60 minutes]: a 30-minute ttl is accepted, while zero, a
        // negative value or 61 minutes is rejected with a 422.
        if (ttl <= TimeSpan.Zero || ttl > TimeSpan.FromHours(1))
            throw Invalid("invalid_credential_ttl", "测试凭据期限必须大于零且最多 60 分钟。");
        var expires = now.Add(ttl);
        var token = RandomNumberGenerator.GetBytes(32);
        var hash = Hash(token);
        try
        {
            return Transaction(
                (database, transaction) =>
                {
                    // A null epoch means no principals row exists yet; the value decides which of
                    // the two mode checks below fails.
                    long? epoch = null;
                    using (var command = Command(database, transaction,
                        "SELECT credential_epoch FROM principals WHERE principal_id=$id",
                        ("$id", principalId)))
                        if (command.ExecuteScalar() is long value) epoch = value;
                    // Pairing refuses a principal that already exists and rotation refuses one
                    // that doesn't, so pairing always produces epoch 1 (0 + 1) and rotation moves,
                    // for example, epoch 3 to epoch 4.
                    if (!rotate && epoch is not null)
                        throw new NodeFault(409, "principal_exists",
                            "测试调用主体已经登记，不能覆盖原凭据。");
                    if (rotate && epoch is null)
                        throw new NodeFault(404, "principal_not_found",
                            "没有此已登记的测试调用主体。");
                    // checked makes an epoch at long.MaxValue throw instead of wrapping to a
                    // negative value that could collide with earlier epochs.
                    var next = checked(epoch.GetValueOrDefault() + 1);
                    if (rotate)
                    {
                        // Rotation revokes every earlier credential of the principal and then
                        // clears the principal's revoked flag, so rotating a principal that
                        // RevokePrincipal had revoked makes it usable again with the new epoch.
                        Execute(database, transaction,
                            "UPDATE credentials SET revoked=1 WHERE principal_id=$id",
                            ("$id", principalId));
                        Execute(database, transaction,
                            "UPDATE principals SET credential_epoch=$epoch,revoked=0 WHERE principal_id=$id",
                            ("$epoch", next), ("$id", principalId));
                    }
                    else
                    {
                        Execute(database, transaction, "INSERT INTO principals VALUES($id,$epoch,0)",
                            ("$id", principalId), ("$epoch", next));
                    }
                    // The delivered value is what the caller receives; only the hash computed
                    // above is written to the database.
                    var delivery = root.DeliverCredential(token);
                    // The new row binds the token hash to this principal, the node-access purpose,
                    // this node as audience, the new epoch, and an expiry in Unix milliseconds;
                    // AuthenticateInTransaction checks each of these.
                    Execute(database, transaction,
                        "INSERT INTO credentials VALUES($credential,$principal,$hash,$purpose,$audience,$epoch,$expiry,0)",
                        ("$credential", Guid.NewGuid().ToString("N")),
                        ("$principal", principalId), ("$hash", hash), ("$purpose", Purpose),
                        ("$audience", root.Identity.NodeId),
                        ("$epoch", next), ("$expiry", expires.ToUnixTimeMilliseconds()));
                    return new CredentialDelivery(principalId, next, expires, delivery);
                });
        }
        finally { CryptographicOperations.ZeroMemory(token); }
    }

    /// <summary>撤回一个已登记的非本人既有主体。</summary>
    public void RevokePrincipal(string principalId)
    {
        // Fails with 404 unless exactly one principals row matches, then revokes everything held
        // by that principal in one transaction.
        Identifier(principalId);
        Transaction(
            (database, transaction) =>
            {
                if (Scalar(database, transaction,
                        "SELECT count(*) FROM principals WHERE principal_id=$id",
                        ("$id", principalId)) != 1)
                    throw new NodeFault(404, "principal_not_found",
                        "没有此已登记的测试调用主体。");
                // Bumping the epoch is enough on its own to make the principal's older credentials
                // fail the epoch comparison in AuthenticateInTransaction; the revoked flags below
                // mark the rows themselves.
                Execute(database, transaction,
                    "UPDATE principals SET revoked=1,credential_epoch=credential_epoch+1 WHERE principal_id=$id",
                    ("$id", principalId));
                Execute(database, transaction, "UPDATE credentials SET revoked=1 WHERE principal_id=$id", ("$id", principalId));
                // Standing permissions are revoked too, but automatic-admission policy rows are
                // left unchanged.
                Execute(database, transaction, "UPDATE grants SET revoked=1 WHERE principal_id=$id", ("$id", principalId));
                Execute(database, transaction,
                    "UPDATE standing_permissions SET revoked=1 WHERE principal_id=$id",
                    ("$id", principalId));
                return true;
            });
    }

    /// <summary>仅供测试加入一个完整 Grant；管理响应仍不得聚合授权。</summary>
    public void IssueGrant(ManagementGrant request, DateTimeOffset? now = null)
    {
        // The clock is read once, before the transaction, and the same instant is used for every
        // expiry comparison in the insert.
        var clock = now ?? DateTimeOffset.UtcNow;
        if (request is null) throw Invalid("invalid_grant", "需要完整的有限授权。");
        // The scope arrays are cloned so that later changes by the caller to its own arrays cannot
        // alter what is validated and stored.
        request = request with
        {
            ObjectScope = request.ObjectScope is null ? null : (string[])request.ObjectScope.Clone(),
            DataRecipients = request.DataRecipients is null
                ? null
                : (string[])request.DataRecipients.Clone()
        };
        Transaction((database, transaction) =>
        {
            IssueGrantInTransaction(database, transaction, request, clock);
            return true;
        });
    }

    /// <summary>
    /// Validates the grant's shape, then requires a live credential for the principal: principal
    /// and credential both unrevoked, credential at the current epoch, with this purpose and
    /// audience. The grant may not outlive that credential. For example, a credential ending at
    /// 10:30 rejects a grant ending at 10:45.
    /// </summary>
    internal void IssueGrantInTransaction(
        SqliteConnection database,
        SqliteTransaction transaction,
        ManagementGrant request,
        DateTimeOffset clock)
    {
        ValidateGrant(request, clock);
        using var credential = Command(database, transaction, """
            SELECT c.expires_at_ms FROM principals p JOIN credentials c ON c.principal_id=p.principal_id
            WHERE p.principal_id=$id AND p.revoked=0 AND c.revoked=0
            AND c.credential_epoch=p.credential_epoch AND c.purpose=$purpose AND c.node_audience=$audience
            """, ("$id", request.PrincipalId),
            ("$purpose", Purpose), ("$audience", root.Identity.NodeId));
        // A principal with no matching credential yields null, which fails the pattern; an already
        // expired credential also fails, as does a grant expiring after the credential.
        if (credential.ExecuteScalar() is not long expiry || expiry <= clock.ToUnixTimeMilliseconds() ||
            request.ExpiresAt.ToUnixTimeMilliseconds() > expiry)
            throw new NodeFault(403, "grant_credential_invalid",
                "Grant 只能关联仍有效的本节点凭据，且不得超出其期限。");
        // Revoked and exhausted grants keep their rows, so this count also blocks reusing the id
        // of any earlier grant.
        if (Scalar(database, transaction, "SELECT count(*) FROM grants WHERE grant_id=$id",
                ("$id", request.GrantId)) != 0)
            throw new NodeFault(409, "grant_exists",
                "此 Grant 标识已存在，不能覆盖或复活历史授权。");
        // allow_delegation and revoked are always written as 0; ValidateGrant already refused
        // delegation, and both arrays are stored as JSON text that the table's json_valid checks
        // accept.
        Execute(database, transaction, "INSERT INTO grants VALUES($id,$principal,$service,$version,$action,$objects,$currency,$amount,$uses,$expiry,$recipients,0,0)",
            ("$id", request.GrantId), ("$principal", request.PrincipalId),
            ("$service", request.ServiceId), ("$version", request.ServiceVersion),
            ("$action", request.Action), ("$objects", JsonSerializer.Serialize(request.ObjectScope)),
            ("$currency", request.Currency), ("$amount", request.MaxAmountMinor),
            ("$uses", request.RemainingUses), ("$expiry", request.ExpiresAt.ToUnixTimeMilliseconds()),
            ("$recipients", JsonSerializer.Serialize(request.DataRecipients)));
    }

    /// <summary>撤回本节点登记的易失 Grant。</summary>
    public void RevokeGrant(string grantId)
    {
        // Returns 404 only when no row has this id; revoking an already revoked grant still
        // matches one row and succeeds.
        Identifier(grantId);
        Transaction((database, transaction) =>
        {
            if (Execute(database, transaction, "UPDATE grants SET revoked=1 WHERE grant_id=$id", ("$id", grantId)) == 0)
                throw new NodeFault(404, "grant_not_found", "没有此已登记的 Grant。");
            return true;
        });
    }

    /// <summary>以新鲜凭据、Grant 和完整权限请求做权限测试，不接收任何载荷。</summary>
    public ProbeDecision AuthorizeProbe(string token, ProbeRequest request, DateTimeOffset? now = null)
    {
        // Authentication and grant validation share one transaction, so both see the same state;
        // with requireUses left at true, the grant must have a use left, but no use is consumed
        // here.
        var clock = now ?? DateTimeOffset.UtcNow;
        return Transaction((database, transaction) =>
        {
            var caller = AuthenticateInTransaction(database, transaction, token, clock);
            return ValidateGrantInTransaction(database, transaction, caller, request, clock);
        });
    }

    /// <summary>
    /// Uses the current UTC time and a transaction of its own, for callers that only need the
    /// identity.
    /// </summary>
    internal AuthenticatedNodePrincipal Authenticate(string token) =>
        Transaction((database, transaction) => AuthenticateInTransaction(database, transaction, token,
            DateTimeOffset.UtcNow));

    /// <summary>
    /// TokenHash checks the token's format before any query, and the hash is looked up in the
    /// unique token_sha256 column. Every failing condition produces the same 401, so a caller
    /// cannot tell an unknown token from a revoked, expired or stale one.
    /// </summary>
    internal AuthenticatedNodePrincipal AuthenticateInTransaction(
        SqliteConnection database,
        SqliteTransaction transaction,
        string token,
        DateTimeOffset clock)
    {
        var hash = TokenHash(token);
        using (var command = Command(database, transaction, """
            SELECT p.principal_id,p.credential_epoch,p.revoked,c.credential_epoch,c.revoked,
                   c.purpose,c.node_audience,c.expires_at_ms
            FROM credentials c JOIN principals p ON c.principal_id=p.principal_id WHERE c.token_sha256=$hash
            """, ("$hash", hash)))
        using (var reader = command.ExecuteReader())
        {
            // Column checks in order: principal not revoked (2), credential not revoked (4),
            // credential epoch equal to the principal's (1 vs 3), purpose, node audience, and
            // expiry strictly after now. A credential expiring exactly at the clock instant is
            // rejected.
            if (!reader.Read() || reader.GetInt64(2) != 0 || reader.GetInt64(4) != 0 ||
                reader.GetInt64(1) != reader.GetInt64(3) || reader.GetString(5) != Purpose ||
                reader.GetString(6) != root.Identity.NodeId || reader.GetInt64(7) <= clock.ToUnixTimeMilliseconds())
                throw Authentication();
            return new AuthenticatedNodePrincipal(reader.GetString(0), reader.GetInt64(1));
        }
    }

    /// <summary>
    /// Checks a probe request against one stored grant for the authenticated caller, then against
    /// any linked standing permission. requireUses = false lets callers inspect a grant whose
    /// remaining_uses has reached 0, while revocation, expiry and scope are still enforced.
    /// </summary>
    internal ProbeDecision ValidateGrantInTransaction(
        SqliteConnection database,
        SqliteTransaction transaction,
        AuthenticatedNodePrincipal identity,
        ProbeRequest? request,
        DateTimeOffset clock,
        bool requireUses = true)
    {
        var caller = identity.PrincipalId;
        if (request is null) throw Invalid("invalid_probe", "需要完整的有限权限请求。");
        // The recipient list is cloned before validation so that the caller's array cannot change
        // between the checks and the subset comparison below.
        if (request.DataRecipients is not null)
            request = request with { DataRecipients = (string[])request.DataRecipients.Clone() };
        ValidateProbe(request);
        // BuyerId is optional, but when it is present it must name the authenticated caller.
        if (request.BuyerId is not null && request.BuyerId != caller) throw Denied("buyer_identity_mismatch");
        using var command = Command(database, transaction, """
            SELECT principal_id,service_id,service_version,action,object_scope_json,currency,max_amount_minor,
                   remaining_uses,expires_at_ms,data_recipients_json,allow_delegation,revoked
            FROM grants WHERE grant_id=$id
            """, ("$id", request.GrantId));
        using var row = command.ExecuteReader();
        // The grant must belong to the caller, be unrevoked and unexpired and, when requireUses is
        // set, have at least one use left; all of these failures share the code grant_unavailable.
        if (!row.Read() || row.GetString(0) != caller || row.GetInt64(11) != 0 || row.GetInt64(8) <= clock.ToUnixTimeMilliseconds() ||
            (requireUses && row.GetInt64(7) <= 0))
            throw Denied("grant_unavailable");
        var objects = StoredArray(row.GetString(4));
        var recipients = StoredArray(row.GetString(9));
        // Service, version, action and currency must match exactly, the object must be in the
        // stored scope (ordinal), and the amount may not exceed the maximum: with a maximum of
        // 500, 500 passes and 501 is denied. Delegation is refused on either side, and the
        // requested recipients must be a valid scope that is a subset of the stored ones.
        if (row.GetString(1) != request.ServiceId || row.GetString(2) != request.ServiceVersion ||
            row.GetString(3) != request.Action || !objects.Contains(request.ObjectId, StringComparer.Ordinal) ||
            row.GetString(5) != request.Currency || row.GetInt64(6) < request.AmountMinor ||
            request.Delegated || row.GetInt64(10) != 0 || !RecipientScope(recipients) ||
            request.DataRecipients is null || !RecipientScope(request.DataRecipients) ||
            request.DataRecipients.Any(value => !recipients.Contains(value, StringComparer.Ordinal)))
            throw Denied("grant_scope_mismatch");
        // remaining is the use count as read before any consumption; checked turns a stored value
        // beyond int into an exception instead of truncating it.
        var remaining = checked((int)row.GetInt64(7));
        // The reader is closed so that the standing-grant queries that follow run without this
        // reader still open on the connection.
        row.Close();
        ValidateStandingGrant(database, transaction, request.GrantId, caller, clock, requireUses);
        // The decision carries the caller's credential epoch and the remaining uses read above.
        return new ProbeDecision("1.1", caller, request.GrantId,
            identity.CredentialEpoch, true, false, remaining);
    }

    /// <summary>列出主体及其最长访问期限，不返回令牌或证明材料。</summary>
    public IReadOnlyList<PrincipalSummary> ListPrincipals() =>
        Transaction((database, transaction) =>
        {
            // The subquery takes the latest expiry among the principal's unrevoked credentials at
            // the current epoch; NULL means none exists and becomes a null expiry. Expired
            // credentials are still counted.
            using var command = Command(database, transaction, """
                SELECT p.principal_id,p.credential_epoch,p.revoked,
                    (SELECT max(c.expires_at_ms) FROM credentials c WHERE c.principal_id=p.principal_id
                     AND c.credential_epoch=p.credential_epoch AND c.revoked=0)
                FROM principals p ORDER BY p.principal_id
                """);
            using var reader = command.ExecuteReader();
            var result = new List<PrincipalSummary>();
            while (reader.Read())
                result.Add(new PrincipalSummary(reader.GetString(0), reader.GetInt64(1),
                    reader.GetInt64(2) != 0,
                    reader.IsDBNull(3) ? null : DateTimeOffset.FromUnixTimeMilliseconds(reader.GetInt64(3))));
            return result;
        });

    /// <summary>列出所有本地授权状态，含已耗竭或撤回记录。</summary>
    public IReadOnlyList<GrantSummary> ListGrants() =>
        Transaction((database, transaction) =>
        {
            // SELECT * relies on the column order of CREATE TABLE grants: index 11 is
            // allow_delegation and 12 is revoked, which becomes the summary's second argument.
            using var command = Command(database, transaction, "SELECT * FROM grants ORDER BY grant_id");
            using var reader = command.ExecuteReader();
            var result = new List<GrantSummary>();
            while (reader.Read())
            {
                result.Add(new GrantSummary(new ManagementGrant(reader.GetString(0),
                    reader.GetString(1), reader.GetString(2), reader.GetString(3), reader.GetString(4),
                    StoredArray(reader.GetString(5)), reader.GetString(6), reader.GetInt64(7),
                    checked((int)reader.GetInt64(8)),
                    DateTimeOffset.FromUnixTimeMilliseconds(reader.GetInt64(9)),
                    StoredArray(reader.GetString(10)), reader.GetInt64(11) != 0), reader.GetInt64(12) != 0));
            }
            return result;
        });

    /// <summary>查看并验证本机授权数据库的耐久设置；损坏时关闭。</summary>
    public NodeStorageSummary InspectStorage()
    {
        try
        {
            using var database = Open();
            using var journal = Command(database, null, "PRAGMA journal_mode");
            return new NodeStorageSummary(
                Convert.ToString(journal.ExecuteScalar(), System.Globalization.CultureInfo.InvariantCulture) ?? "",
                Scalar(database, null, "PRAGMA synchronous"),
                Scalar(database, null, "PRAGMA foreign_keys") == 1,
                Scalar(database, null, "PRAGMA busy_timeout"), "private");
        }
        catch (NodeFault) { throw; }
        catch (Exception exception) when (exception is SqliteException or IOException or UnauthorizedAccessException)
        { throw Unavailable(); }
    }

    /// <summary>
    /// Accepts two kinds of grant: reads under the media contract, and actions that the installed
    /// service catalog supports. &amp;&amp; binds tighter than ||, so the catalog check applies
    /// only to non-media grants. Common limits are CNY or USD, an amount from 0 to MaxAmount, 1 to
    /// 100 uses, expiry within the next hour, no delegation, and 1 to 100 distinct objects of the
    /// right format. Media grants also need at most 32 objects, USD, amount 0 and exactly one
    /// recipient.
    /// </summary>
    void ValidateGrant(ManagementGrant request, DateTimeOffset now)
    {
        if (request is null) throw Invalid("invalid_grant", "需要完整的有限授权。");
        Identifier(request.GrantId);
        Identifier(request.PrincipalId);
        var media = NodeMediaContract.IsRead(request.ServiceId, request.ServiceVersion, request.Action);
        if (!media && !InstalledServiceCatalog.SupportsAction(request.ServiceId, request.ServiceVersion, request.Action) ||
            request.Currency is not ("CNY" or "USD") || request.MaxAmountMinor is < 0 or > MaxAmount ||
            request.RemainingUses is < 1 or > 100 || request.ExpiresAt <= now ||
            request.ExpiresAt > now.AddSeconds(3_600) || request.AllowDelegation ||
            request.ObjectScope is null || request.ObjectScope.Length is < 1 or > 100 ||
            request.ObjectScope.Any(value => !(media ? NodeMediaContract.ResourceId(value) : ObjectIdentifier(value))) ||
            (media &&
             (request.ObjectScope.Length > 32 || request.Currency != "USD" || request.MaxAmountMinor != 0 ||
              request.DataRecipients?.Length != 1)) ||
            request.ObjectScope.Distinct(StringComparer.Ordinal).Count() != request.ObjectScope.Length ||
            !RecipientScope(request.DataRecipients))
            throw Invalid("invalid_grant", "需要已安装工具或独立媒体读取的精确对象、有限次数、接收方和期限。");
    }

    /// <summary>
    /// A valid recipient list holds one or two safe identifiers, the first being this node and any
    /// second one something else. For example, [node] and [node, "openai"] pass, while [node, node]
    /// and ["openai", node] fail.
    /// </summary>
    bool RecipientScope(string[]? recipients) =>
        recipients is { Length: 1 or 2 } && recipients[0] == root.Identity.NodeId &&
        recipients.All(SafeIdentifier) && (recipients.Length == 1 || recipients[1] != root.Identity.NodeId);

    /// <summary>
    /// Checks the probe's format only; the grant comparison happens later. Probes may list up to 10
    /// recipients, but ValidateGrantInTransaction still applies RecipientScope to them, which
    /// allows at most 2.
    /// </summary>
    static void ValidateProbe(ProbeRequest request)
    {
        if (request is null || request.ContractVersion != "1.1" ||
            !SafeIdentifier(request.GrantId) || !SafeIdentifier(request.ServiceId) ||
            !SafeIdentifier(request.ServiceVersion) || !SafeIdentifier(request.Action) ||
            !(NodeMediaContract.IsRead(request.ServiceId, request.ServiceVersion, request.Action)
                ? NodeMediaContract.ResourceId(request.ObjectId)
                : ObjectIdentifier(request.ObjectId)) ||
            request.AmountMinor is < 0 or > MaxAmount || request.Currency is not ("CNY" or "USD") ||
            request.DataRecipients is null || request.DataRecipients.Length is < 1 or > 10 ||
            request.DataRecipients.Any(value => !SafeIdentifier(value)) ||
            request.BuyerId is not null && !SafeIdentifier(request.BuyerId))
            throw Invalid("invalid_probe", "权限测试请求的版本、字段或对象格式不符合限定契约。");
    }

    /// <summary>
    /// 1 to 100 characters, beginning with an ASCII letter or digit and followed only by letters,
    /// digits, '-', '.' or '_'. No slash or backslash can appear, and a value cannot start with
    /// '.'.
    /// </summary>
    static bool SafeIdentifier(string? value) =>
        value is { Length: >= 1 and <= 100 } && char.IsAsciiLetterOrDigit(value[0]) &&
        value.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '_');

    /// <summary>
    /// The prefix is the 12 characters "test-object-"; the minimum length of 13 forces at least one
    /// suffix character, and the suffix allows only lowercase letters, digits, '-' and '_'. For
    /// example, "test-object-a1" passes and "test-object-A1" fails.
    /// </summary>
    static bool ObjectIdentifier(string? value) =>
        value is { Length: >= 13 and <= 128 } && value.StartsWith("test-object-", StringComparison.Ordinal) &&
        value[12..].All(c => c is >= 'a' and <= 'z' or >= '0' and <= '9' or '-' or '_');

    static void Identifier(string value)
    {
        if (!SafeIdentifier(value))
            throw Invalid("invalid_identifier", "标识只能使用限定 ASCII 字符，不能使用文件路径。");
    }

    /// <summary>
    /// Stored JSON that is malformed or deserializes to null is treated as damaged storage and
    /// reported as a 503, not as a request error.
    /// </summary>
    static string[] StoredArray(string json)
    {
        try { return JsonSerializer.Deserialize<string[]>(json) ?? throw Unavailable(); }
        catch (JsonException) { throw Unavailable(); }
    }

    /// <summary>
    /// Produces 64 lowercase hex characters, the exact length the credentials table's CHECK
    /// requires.
    /// </summary>
    static string Hash(byte[] value) => Convert.ToHexString(SHA256.HashData(value)).ToLowerInvariant();

    /// <summary>
    /// Accepts only the canonical unpadded base64url form of exactly 32 bytes. 32 bytes encode to
    /// 44 base64 characters ending in one '=', so the 43-character token gets that '=' appended
    /// before decoding.
    /// </summary>
    static string TokenHash(string token)
    {
        if (token is not { Length: 43 } || token.Any(c =>
                !char.IsAsciiLetterOrDigit(c) && c is not ('-' or '_'))) throw Authentication();
        byte[] raw;
        try
        {
            raw = Convert.FromBase64String(token.Replace('-', '+').Replace('_', '/') + "=");
        }
        catch (FormatException) { throw Authentication(); }
        try
        {
            // Re-encoding and comparing rejects tokens whose final character carries nonzero
            // unused bits; such strings decode to the same bytes as the canonical token. The
            // decoded bytes are zeroed after hashing, even when this check throws.
            if (raw.Length != 32 || Convert.ToBase64String(raw).TrimEnd('=').Replace('+', '-')
                    .Replace('/', '_') != token) throw Authentication();
            return Hash(raw);
        }
        finally { CryptographicOperations.ZeroMemory(raw); }
    }

    /// <summary>
    /// Every connection first requires an active node identity; the connection is disposed if
    /// opening, applying the live policy or the version check fails.
    /// </summary>
    internal SqliteConnection Open(bool create = false)
    {
        root.RequireActiveIdentity();
        var database = root.PathOf("node.db");
        root.PathOf("node.db-wal");
        root.PathOf("node.db-shm");
        root.PathOf("node.db-journal");
        var connection = SqliteStoreInfrastructure.LiveConnection(database, create);
        try
        {
            connection.Open();
            SqliteStoreInfrastructure.ApplyLivePolicy(connection, Unavailable);
            // Outside creation, only schema versions 1 and 2 are accepted; any other user_version,
            // including 0 on a never-initialized file, fails with a 503.
            if (!create && Scalar(connection, null, "PRAGMA user_version") is not (1 or 2))
                throw Unavailable();
            return connection;
        }
        catch { connection.Dispose(); throw; }
    }

    /// <summary>
    /// Each call opens its own connection through Open, so every transaction repeats the identity
    /// and schema-version checks.
    /// </summary>
    internal T Transaction<T>(Func<SqliteConnection, SqliteTransaction, T> operation) =>
        SqliteStoreInfrastructure.ImmediateTransaction(() => Open(), operation, Unavailable);

    static SqliteCommand Command(SqliteConnection database, SqliteTransaction? transaction,
        string sql, params (string Name, object Value)[] parameters)
    {
        var command = database.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = sql;
        foreach (var parameter in parameters) command.Parameters.AddWithValue(parameter.Name, parameter.Value);
        return command;
    }

    /// <summary>
    /// Returns the affected-row count, which callers compare with 0 or 1 to produce 404, conflict
    /// or denial faults.
    /// </summary>
    static int Execute(SqliteConnection database, SqliteTransaction transaction, string sql,
        params (string Name, object Value)[] parameters)
    {
        using var command = Command(database, transaction, sql, parameters);
        return command.ExecuteNonQuery();
    }

    /// <summary>
    /// Convert.ToInt64 maps a null result to 0, so a missing row or a NULL aggregate reads as zero.
    /// </summary>
    static long Scalar(SqliteConnection database, SqliteTransaction? transaction, string sql,
        params (string Name, object Value)[] parameters)
    {
        using var command = Command(database, transaction, sql, parameters);
        return Convert.ToInt64(command.ExecuteScalar(), System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// The one 401 fault used for every authentication failure, so callers learn nothing about why
    /// the token was refused.
    /// </summary>
    static NodeFault Authentication() => new(401, "invalid_node_credential",
        "节点访问凭据无效、已过期或已撤销。",
        false, "通过已授权的本机管理命令核对凭据，不要在对话中发送令牌。");
    /// <summary>
    /// 403 fault for grant and scope mismatches; the code varies while the message stays generic.
    /// </summary>
    static NodeFault Denied(string code) => new(403, code,
        "当前调用主体没有此项服务、对象或金额范围的有效许可。",
        false, "保留现有授权边界，由本机持有者核对有限 Grant。");
    /// <summary>
    /// 422 fault for malformed input, carrying a code and message chosen by the caller.
    /// </summary>
    static NodeFault Invalid(string code, string message) => new(422, code, message, false,
        "修正请求后再试。");
    /// <summary>
    /// 503 fault used whenever storage cannot be opened or read, or holds data that fails
    /// validation.
    /// </summary>
    static NodeFault Unavailable() => new(503, "authorization_store_unavailable",
        "无法取得新鲜的本机授权状态，已停止授权判断。", false,
        "保留现有数据库并检查本机状态，不要绕过授权或自动重发执行。");

    /// <summary>准备在本机持久化的自动接入审阅；仅规范化传入的精确契约范围。</summary>
    public AutomaticAdmissionReview PrepareAutomaticAdmission(AutomaticAdmissionChoice choice)
    {
        // Builds and validates the review outside the transaction, then checks inside it that the
        // exposure and relay scope are still configured. Nothing is written: an already stored
        // review for the same request is returned when its digest matches, any other stored review
        // gives a 409, and otherwise the new unsaved review is returned.
        var review = BuildAutomaticReview(choice, DateTimeOffset.UtcNow);
        return Transaction((db, tx) =>
        {
            AssertAutomaticConfigured(db, tx, review);
            var existing = ReadAutomaticReviewByRequest(db, tx, choice.RequestId);
            if (existing is not null)
            {
                if (existing.ReviewDigest != review.ReviewDigest) throw AutomaticConflict();
                return existing;
            }
            return review;
        });
    }

    /// <summary>在事务内重新校验哈希，不信任调用方传入的审阅对象。</summary>
    public AutomaticAdmissionReview ApproveAutomaticAdmission(
        AutomaticAdmissionChoice choice,
        string digest)
    {
        // Approval runs in two phases. An already stored review for the request is returned only
        // if the choice fields and the supplied digest both match it. Otherwise the review is
        // rebuilt from the choice, and the digest the caller received from
        // PrepareAutomaticAdmission must equal the rebuilt one, so approval covers exactly what
        // was reviewed.
        ArgumentNullException.ThrowIfNull(choice);
        Identifier(choice.RequestId);
        var existing = Transaction((db, tx) =>
            ReadAutomaticReviewByRequest(db, tx, choice.RequestId));
        if (existing is not null)
        {
            if (!AutomaticChoiceMatches(existing, choice) || existing.ReviewDigest != digest)
                throw AutomaticConflict();
            return existing;
        }
        var review = BuildAutomaticReview(choice, DateTimeOffset.UtcNow);
        // The review is rebuilt from current configuration; a change to the profile or exposure
        // since preparation changes the digest and gives a 409.
        if (review.ReviewDigest != digest) throw AutomaticConflict();
        return Transaction((db, tx) =>
        {
            // The automatic tables are created here, on the first approval; before that,
            // HasAutomaticSchema is false and the readers return empty or null.
            EnsureAutomaticSchema(db, tx);
            // A concurrent approval of the same request may have committed between the two
            // transactions, so the store is read again under the write lock.
            var concurrent = ReadAutomaticReviewByRequest(db, tx, choice.RequestId);
            if (concurrent is not null)
            {
                if (concurrent.ReviewDigest != digest) throw AutomaticConflict();
                return concurrent;
            }
            var now = DateTimeOffset.UtcNow;
            // The expiry is checked again with a fresh clock, because time has passed since the
            // review was built.
            if (review.ExpiresAt <= now) throw StandingDenied();
            AssertAutomaticConfigured(db, tx, review);
            // Every active policy is revoked before the insert, so at most one unrevoked
            // automatic-admission policy exists afterwards.
            Execute(db, tx, $"UPDATE {AutomaticAdmissionPolicyTable} SET revoked=1 WHERE revoked=0");
            Execute(db, tx,
                $"INSERT INTO {AutomaticAdmissionPolicyTable}(policy_id,request_id,service_id,expires_at_ms,maximum_calls,review_json,accepted_calls,revoked)\nVALUES($id,$request,$service,$until,$calls,$review,0,0)",
                ("$id", review.PolicyId), ("$request", review.RequestId), ("$service", review.ServiceId),
                ("$until", review.ExpiresAt.ToUnixTimeMilliseconds()),
                ("$calls", review.MaximumCalls), ("$review", JsonSerializer.Serialize(review, NodeJson.Options)));
            return review;
        });
    }

    /// <summary>撤回一个已发布的自动接入策略；新请求会用新的哈希条件再次确认。</summary>
    public void RevokeAutomaticAdmission(string id)
    {
        // 404 when the automatic tables don't exist yet or no policy has this id. Clients already
        // admitted keep their rows, but AssertAutomaticAvailable refuses their new calls once the
        // policy is revoked.
        Identifier(id);
        Transaction((db, tx) =>
        {
            if (!HasAutomaticSchema(db, tx) ||
                Execute(db, tx,
                    $"UPDATE {AutomaticAdmissionPolicyTable} SET revoked=1 WHERE policy_id=$id", ("$id", id)) != 1)
                throw new NodeFault(404, "automatic_admission_not_found", "没有此自动接入范围。");
            return true;
        });
    }

    /// <summary>返回本节点保存的全部自动接入审阅和撤回状态。</summary>
    public AutomaticAdmissionReview[] ListAutomaticAdmissions() =>
        Transaction((db, tx) =>
        {
            // Before the first approval the tables don't exist, and the result is an empty array
            // instead of an error.
            if (!HasAutomaticSchema(db, tx)) return [];
            using var c = Command(db, tx,
                $"SELECT review_json,accepted_calls,revoked FROM {AutomaticAdmissionPolicyTable} ORDER BY policy_id");
            using var r = c.ExecuteReader();
            var items = new List<AutomaticAdmissionReview>();
            while (r.Read()) items.Add(ReadAutomaticReview(r));
            return items.ToArray();
        });

    /// <summary>同一已登记 Relay 绑定与请求的自动身份必须一对一重复读取。</summary>
    internal CredentialDelivery AutomaticClientForRequestInTransaction(
        SqliteConnection db, SqliteTransaction tx, string requestRef, string bindingId,
        DateTimeOffset now)
    {
        // Gives each relay request at most one automatic client: request_ref is the client table's
        // primary key, and a repeated call returns the stored delivery rather than a new identity.
        // Returns null when the automatic tables don't exist or the binding has no current
        // automatic scope.
        Identifier(requestRef); Identifier(bindingId);
        if (!HasAutomaticSchema(db, tx)) return null;
        var scope = NodeConnectionStore.AutomaticScopeForCurrentBindingInTransaction(
            db, tx, root, bindingId, now);
        if (scope is null) return null;
        using (var c = Command(db, tx,
            $"SELECT binding_id,policy_id,permission_id,delivery_json FROM {AutomaticAdmissionClientTable} WHERE request_ref=$request",
            ("$request", requestRef)))
        using (var r = c.ExecuteReader()) if (r.Read())
            {
                // The stored client must belong to the same binding and policy, and the policy's
                // digest must equal the scope's, or the call fails with 409.
                if (r.GetString(0) != bindingId) throw AutomaticConflict();
                var policyId = r.GetString(1); var permission = r.GetString(2);
                var stored = ReadAutomaticDelivery(r.GetString(3)); r.Close();
                if (policyId != scope.PolicyId) throw AutomaticConflict();
                var storedPolicy = ReadAutomaticReviewById(db, tx, policyId) ?? throw StandingDenied();
                if (storedPolicy.ReviewDigest != scope.ReviewDigest) throw AutomaticConflict();
                AssertAutomaticAvailable(db, tx, storedPolicy, now);
                // Passing the stored principal lets a handshake row already claimed by this client
                // still count as valid.
                AssertAutomaticRequest(db, tx, requestRef, bindingId, storedPolicy.ServiceId, now, stored.PrincipalId);
                // With newCall set, this throws when the client's standing permission is revoked,
                // expired or used up, so a repeat read cannot outlast its allowance.
                CurrentStanding(db, tx, permission, stored.PrincipalId, now, true);
                return stored;
            }

        // New clients need an available policy and a live request; the count below caps clients
        // per policy at MaximumClients and returns 429 once that number is reached.
        var current = AssertAutomaticScopeInTransaction(db, tx, scope, true, now);
        AssertAutomaticAvailable(db, tx, current, now);
        AssertAutomaticRequest(db, tx, requestRef, bindingId, current.ServiceId, now);
        if (Scalar(db, tx,
            $"SELECT count(*) FROM {AutomaticAdmissionClientTable} WHERE policy_id=$id",
            ("$id", current.PolicyId)) >= current.MaximumClients)
            throw new NodeFault(429, "automatic_admission_clients_exhausted",
                "本轮明确批准的新客户数量已用完；不自动新增身份或续期。");
        // The principal id is derived from the node id and request reference, so the same request
        // always maps to the same principal; the principals primary key prevents a second client
        // for it.
        var principalCode = "auto-client-" + Hash(System.Text.Encoding.UTF8.GetBytes(
            root.Identity.NodeId + "\n" + requestRef));
        var permissionId = "auto-permit-" + Guid.NewGuid().ToString("N");
        var token = RandomNumberGenerator.GetBytes(32);
        try
        {
            // The new principal and credential both start at epoch 1, and the credential expires
            // with the policy.
            Execute(db, tx, "INSERT INTO principals VALUES($id,1,0)", ("$id", principalCode));
            var local = root.DeliverCredential(token);
            Execute(db, tx,
                "INSERT INTO credentials VALUES($id,$p,$hash,$purpose,$node,1,$until,0)",
                ("$id", Guid.NewGuid().ToString("N")), ("$p", principalCode),
                ("$hash", Hash(token)), ("$purpose", Purpose), ("$node", root.Identity.NodeId),
                ("$until", current.ExpiresAt.ToUnixTimeMilliseconds()));
            // The standing permission copies the policy's exposure, service, expiry and call and
            // byte limits; AssertAutomaticStanding later requires all of them to still match.
            Execute(db, tx,
                "INSERT INTO standing_permissions VALUES($id,$p,$e,$d,$s,$v,$a,$until,$calls,$bytes,0,0)",
                ("$id", permissionId), ("$p", principalCode), ("$e", current.ExposureId),
                ("$d", current.ExposureDigest), ("$s", current.ServiceId),
                ("$v", current.ServiceVersion), ("$a", current.Action),
                ("$until", current.ExpiresAt.ToUnixTimeMilliseconds()),
                ("$calls", current.MaximumCalls), ("$bytes", current.MaximumInputBytes));
            var delivery = new CredentialDelivery(principalCode, 1, current.ExpiresAt, local);
            // The delivery is stored as JSON so that repeated calls for the same request return
            // the same credential delivery.
            Execute(db, tx,
                $"INSERT INTO {AutomaticAdmissionClientTable} VALUES($request,$binding,$policy,$p,$permission,$delivery)",
                ("$request", requestRef), ("$binding", bindingId), ("$policy", current.PolicyId),
                ("$p", principalCode), ("$permission", permissionId),
                ("$delivery", JsonSerializer.Serialize(delivery, NodeJson.Options)));
            return delivery;
        }
        finally { CryptographicOperations.ZeroMemory(token); }
    }

    /// <summary>
    /// Looks up by principal id; returns null when the automatic tables don't exist or the
    /// principal is not an automatic client.
    /// </summary>
    internal CredentialDelivery ReadAutomaticClientDelivery(string clientId)
    {
        Identifier(clientId);
        return Transaction((db, tx) =>
        {
            if (!HasAutomaticSchema(db, tx)) return null;
            using var c = Command(db, tx,
                $"SELECT delivery_json FROM {AutomaticAdmissionClientTable} WHERE principal_id=$p",
                ("$p", clientId));
            return c.ExecuteScalar() is string raw ? ReadAutomaticDelivery(raw) : null;
        });
    }

    /// <summary>
    /// When a relay automatic scope is active, the standing permission must belong to that exact
    /// policy and digest; permissions not linked to a policy are allowed only when no scope is
    /// active. Linked permissions must equal the policy field by field, and the policy must still
    /// be available.
    /// </summary>
    void AssertAutomaticStanding(
        SqliteConnection db, SqliteTransaction tx, StandingPermission standing, DateTimeOffset now)
    {
        var policy = AutomaticPolicyForStanding(db, tx, standing.PermissionId);
        var scope = NodeRelayScope.CurrentAutomaticScope;
        if (scope != null && (policy is null || policy.PolicyId != scope.PolicyId ||
            policy.ReviewDigest != scope.ReviewDigest)) throw NodeRelayScope.Denied();
        if (policy is null) return;
        if (standing.ExposureId != policy.ExposureId ||
            standing.ExposureDigest != policy.ExposureDigest ||
            standing.ServiceId != policy.ServiceId ||
            standing.ServiceVersion != policy.ServiceVersion ||
            standing.Action != policy.Action ||
            standing.MaximumCalls != policy.MaximumCalls ||
            standing.MaximumInputBytes != policy.MaximumInputBytes ||
            standing.ExpiresAt != policy.ExpiresAt) throw StandingDenied();
        AssertAutomaticAvailable(db, tx, policy, now);
    }

    /// <summary>
    /// Raises the policy's shared counter, which caps the total across all of its clients. For
    /// example, with maximum_calls 12 and accepted_calls 12, the guarded UPDATE matches no row and
    /// the call is denied, even if this client's own standing counter still has room.
    /// </summary>
    void ConsumeAutomaticStanding(
        SqliteConnection db, SqliteTransaction tx, string permissionId, DateTimeOffset now)
    {
        var policy = AutomaticPolicyForStanding(db, tx, permissionId);
        if (policy is null) return;
        if (Execute(db, tx,
            $"UPDATE {AutomaticAdmissionPolicyTable} SET accepted_calls=accepted_calls+1 WHERE policy_id=$id AND revoked=0 AND expires_at_ms>$now AND accepted_calls<maximum_calls",
            ("$id", policy.PolicyId), ("$now", now.ToUnixTimeMilliseconds())) != 1)
            throw StandingDenied();
    }

    /// <summary>
    /// Joins from the client row to its policy by permission id; a permission not created through
    /// automatic admission returns null.
    /// </summary>
    AutomaticAdmissionReview AutomaticPolicyForStanding(
        SqliteConnection db, SqliteTransaction tx, string permissionId)
    {
        if (!HasAutomaticSchema(db, tx)) return null;
        using var c = Command(db, tx,
            $"SELECT a.review_json,a.accepted_calls,a.revoked FROM {AutomaticAdmissionClientTable} c JOIN {AutomaticAdmissionPolicyTable} a ON a.policy_id=c.policy_id WHERE c.permission_id=$id",
            ("$id", permissionId));
        using var r = c.ExecuteReader();
        return r.Read() ? ReadAutomaticReview(r) : null;
    }

    /// <summary>
    /// Accepts only the two fixture services, 1 to 12 calls, 1 byte to 1 MiB of input, and an
    /// expiry within the next hour. The execution profile must be ready and configured for the same
    /// service, and the approved exposure must be a loopback fixture whose actions equal the
    /// catalog's, with no input or output roots, only this node as recipient, and no extra spend.
    /// </summary>
    AutomaticAdmissionReview BuildAutomaticReview(AutomaticAdmissionChoice choice, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(choice);
        Identifier(choice.RequestId);
        if (choice.ServiceId is not ("fixture.table.csv.v1" or "fixture.table.count.v1") ||
            choice.MaximumCalls is < 1 or > 12 ||
            choice.MaximumInputBytes is < 1 or > 1_048_576 ||
            choice.ExpiresAt <= now || choice.ExpiresAt > now.AddHours(1))
            throw StandingDenied();
        var service = InstalledServiceCatalog.Find(choice.ServiceId, "1")
            ?? throw StandingDenied();
        var profile = NodeExecutionProfile.Load(root) ?? throw StandingDenied();
        // 已配置服务必须可执行；发布审阅永远不执行服务。
        profile.AssertReady();
        if (profile.ServiceId != choice.ServiceId) throw StandingDenied();
        var store = new ExposureManifestStore(root);
        var exposure = store.AssertCurrent(store.LoadApproved(
            profile.ConfiguredExposureId, profile.ConfiguredExposureDigest));
        var manifest = exposure.Manifest;
        if (exposure.Binding.Kind != "loopback_http_fixture" ||
            manifest.ServiceId != choice.ServiceId ||
            !manifest.AllowedActions.SequenceEqual(service.Actions, StringComparer.Ordinal) ||
            manifest.InputRoots.Length != 0 || manifest.OutputRoots.Length != 0 ||
            !manifest.DataRecipients.SequenceEqual([root.Identity.NodeId],
                StringComparer.Ordinal) || manifest.Limits.ExtraSpendBudget.AmountMinor != 0 ||
            choice.MaximumInputBytes > manifest.Limits.MaxInputBytes ||
            manifest.Limits.MaxOutputBytes is < 1 or > 2 * 1024 * 1024) throw StandingDenied();
        // The policy id is derived from the node id and request id, so rebuilding a review for the
        // same request gives the same id. service.Actions.Single() throws unless the catalog lists
        // exactly one action.
        var review = new AutomaticAdmissionReview(
            "auto-policy-" + Hash(System.Text.Encoding.UTF8.GetBytes(
                root.Identity.NodeId + "\n" + choice.RequestId)),
            choice.RequestId, profile.ConfiguredExposureId,
            profile.ConfiguredExposureDigest, choice.ServiceId, service.ServiceVersion,
            service.Actions.Single(), choice.MaximumCalls, choice.MaximumInputBytes,
            manifest.Limits.MaxOutputBytes,
            DateTimeOffset.FromUnixTimeMilliseconds(choice.ExpiresAt.ToUnixTimeMilliseconds()),
            0, false, "");
        // The digest is computed with ReviewDigest still empty and is then stored on the returned
        // copy.
        return review with { ReviewDigest = AutomaticDigest(review) };
    }

    /// <summary>
    /// A policy is available only if it is unrevoked, unexpired and has calls left, and its
    /// exposure and relay service scope are still configured.
    /// </summary>
    void AssertAutomaticAvailable(
        SqliteConnection db, SqliteTransaction tx, AutomaticAdmissionReview policy,
        DateTimeOffset now)
    {
        if (policy.Revoked || policy.ExpiresAt <= now || policy.AcceptedCalls >= policy.MaximumCalls)
            throw StandingDenied();
        AssertAutomaticConfigured(db, tx, policy);
    }

    void AssertAutomaticConfigured(
        SqliteConnection db, SqliteTransaction tx, AutomaticAdmissionReview policy)
    {
        AssertStandingExposure(db, tx, policy.ExposureId, policy.ExposureDigest);
        // The remaining calls passed to the scope check are MaximumCalls minus AcceptedCalls; for
        // example, 12 and 5 give 7.
        var scope = new ClientScopeReview(root.Identity.NodeId, "automatic-review", 1,
            "automatic-review", policy.ServiceId, policy.ServiceVersion, policy.Action,
            policy.ExposureId, policy.ExposureDigest, policy.ExpiresAt, policy.MaximumCalls,
            policy.MaximumCalls - policy.AcceptedCalls, policy.MaximumInputBytes, "");
        if (!NodeExecutionProfile.StoredRelayServiceScopeMatches(root, scope))
            throw StandingDenied();
    }

    /// <summary>
    /// Admission requires every condition below at once: the node lifecycle singleton row is
    /// neither paused nor draining, the service is neither paused nor withdrawn, the handshake
    /// request for this binding is unexpired and unclaimed or claimed by existingClient, and the
    /// verified connection binding matches.
    /// </summary>
    void AssertAutomaticRequest(
        SqliteConnection db, SqliteTransaction tx, string requestRef, string bindingId,
        string serviceId, DateTimeOffset now, string existingClient = null)
    {
        if (Scalar(db, tx,
            "SELECT count(*) FROM node_lifecycle WHERE singleton=1 AND paused=0 AND draining=0") != 1)
            throw new NodeFault(503, "node_paused",
                "节点已暂停；不自动接入新客户，原订单仍可查询。");
        if (Scalar(db, tx,
            "SELECT count(*) FROM node_service_controls WHERE service_id=$s AND (paused=1 OR withdrawn=1)",
            ("$s", serviceId)) != 0) throw StandingDenied();
        // For a new client, existingClient is null and is bound as an empty string, so only a
        // handshake row with a NULL client_id satisfies the condition.
        if (Scalar(db, tx,
            "SELECT count(*) FROM browser_handshake_requests WHERE request_ref=$request AND binding_id=$binding AND expires_at_ms>$now AND (client_id IS NULL OR client_id=$client)",
            ("$request", requestRef), ("$binding", bindingId),
            ("$now", now.ToUnixTimeMilliseconds()), ("$client", existingClient ?? "")) != 1)
            throw AutomaticConflict();
        using var c = Command(db, tx,
            "SELECT binding_json FROM node_connection WHERE singleton=1 AND state='verified' AND stop_requested=0");
        // A connection that is not verified, or whose stop was requested, has no row here and is
        // refused.
        if (c.ExecuteScalar() is not string raw) throw StandingDenied();
        var binding = JsonSerializer.Deserialize<EndpointBinding>(raw, NodeJson.Options);
        if (binding is null || binding.BindingId != bindingId ||
            binding.NodeId != root.Identity.NodeId || binding.Mode != "self_relay" ||
            binding.ExpiresAt <= now) throw StandingDenied();
    }

    /// <summary>
    /// With requireApproved, the scope must match a stored policy and pass the availability checks.
    /// Otherwise the review is rebuilt from current configuration, and the scope must be unrevoked,
    /// carry a digest of its own content, and equal the rebuilt digest.
    /// </summary>
    internal void AssertAutomaticReviewForRelay(AutomaticAdmissionReview scope, bool requireApproved = false)
    {
        ArgumentNullException.ThrowIfNull(scope);
        if (requireApproved)
        {
            Transaction((db, tx) => AssertAutomaticScopeInTransaction(
                db, tx, scope, true, DateTimeOffset.UtcNow));
            return;
        }
        var canonical = BuildAutomaticReview(new AutomaticAdmissionChoice(
            scope.RequestId, scope.ServiceId, scope.MaximumCalls, scope.MaximumInputBytes,
            scope.ExpiresAt), DateTimeOffset.UtcNow);
        // Revoked is excluded from the digest, so it is checked separately here.
        if (scope.Revoked || scope.ReviewDigest != AutomaticDigest(scope) ||
            scope.ReviewDigest != canonical.ReviewDigest) throw AutomaticConflict();
    }

    /// <summary>
    /// Checks that the scope's digest matches its own content and the stored policy's digest;
    /// newCall adds the availability checks. Returns the stored policy, whose counters come from
    /// the database.
    /// </summary>
    internal AutomaticAdmissionReview AssertAutomaticScopeInTransaction(
        SqliteConnection db, SqliteTransaction tx, AutomaticAdmissionReview scope,
        bool newCall, DateTimeOffset now)
    {
        if (!HasAutomaticSchema(db, tx) || scope.ReviewDigest != AutomaticDigest(scope))
            throw StandingDenied();
        var policy = ReadAutomaticReviewById(db, tx, scope.PolicyId) ?? throw StandingDenied();
        if (policy.ReviewDigest != scope.ReviewDigest) throw StandingDenied();
        if (newCall) AssertAutomaticAvailable(db, tx, policy, now);
        return policy;
    }

    /// <summary>
    /// Checks that the authenticated principal is a client of this policy and that its credential
    /// epoch equals the one recorded at admission; an optional permissionId must also match. New
    /// calls go through CurrentStanding's full checks, while otherwise the row is only read,
    /// without its revoked, expiry or exposure checks.
    /// </summary>
    internal StandingPermission AssertAutomaticClientInTransaction(
        SqliteConnection db, SqliteTransaction tx, AutomaticAdmissionReview scope,
        AuthenticatedNodePrincipal identity, DateTimeOffset now, bool newCall,
        string permissionId = null)
    {
        AssertAutomaticScopeInTransaction(db, tx, scope, newCall, now);
        using var c = Command(db, tx,
            $"SELECT permission_id,delivery_json FROM {AutomaticAdmissionClientTable} WHERE principal_id=$p AND policy_id=$policy",
            ("$p", identity.PrincipalId), ("$policy", scope.PolicyId));
        string id;
        CredentialDelivery delivery;
        using (var r = c.ExecuteReader())
        {
            if (!r.Read()) throw NodeRelayScope.Denied();
            id = r.GetString(0);
            delivery = ReadAutomaticDelivery(r.GetString(1));
        }
        if (delivery.PrincipalId != identity.PrincipalId ||
            delivery.CredentialEpoch != identity.CredentialEpoch ||
            (permissionId != null && permissionId != id)) throw NodeRelayScope.Denied();
        if (newCall) return CurrentStanding(db, tx, id, identity.PrincipalId, now, true);
        using var p = Command(db, tx,
            "SELECT * FROM standing_permissions WHERE permission_id=$id AND principal_id=$p",
            ("$id", id), ("$p", identity.PrincipalId));
        using var row = p.ExecuteReader();
        if (!row.Read()) throw NodeRelayScope.Denied();
        return ReadStanding(row);
    }

    /// <summary>
    /// Principals without an automatic client row pass unchecked, unless a relay automatic scope is
    /// active. Clients must have a usable standing permission and stay within its byte limit: with
    /// a limit of 1_048_576, an input of 1_048_577 bytes gets a 413.
    /// </summary>
    internal void AssertAutomaticInputLimit(
        SqliteConnection db, SqliteTransaction tx, AuthenticatedNodePrincipal identity,
        long bytes, DateTimeOffset now)
    {
        string permissionId = null;
        if (HasAutomaticSchema(db, tx))
        {
            using var c = Command(db, tx,
                $"SELECT permission_id FROM {AutomaticAdmissionClientTable} WHERE principal_id=$p",
                ("$p", identity.PrincipalId));
            permissionId = c.ExecuteScalar() as string;
        }
        if (permissionId is null)
        {
            // 自动接入 Token 不得借用未暴露的标准许可。
            if (NodeRelayScope.CurrentAutomaticScope is not null) throw NodeRelayScope.Denied();
            return;
        }
        var standing = CurrentStanding(db, tx, permissionId, identity.PrincipalId, now, true);
        if (bytes > standing.MaximumInputBytes)
            throw new NodeFault(413, "automatic_admission_input_limit",
                "输入超过本轮机主明确批准的文件上限。", false, "修正请求后再试。");
    }

    /// <summary>
    /// Hashes the node id together with the review with its counters, revoked flag and digest
    /// cleared, so usage and revocation never change the digest, and the same review yields a
    /// different digest on another node.
    /// </summary>
    string AutomaticDigest(AutomaticAdmissionReview review) => Hash(JsonSerializer.SerializeToUtf8Bytes(
        new { node_id = root.Identity.NodeId, review = review with { AcceptedCalls = 0, Revoked = false, ReviewDigest = "" } }, NodeJson.Options));

    /// <summary>
    /// Expiries are compared in whole milliseconds, matching the truncation in
    /// BuildAutomaticReview.
    /// </summary>
    static bool AutomaticChoiceMatches(AutomaticAdmissionReview review, AutomaticAdmissionChoice choice) =>
        review.RequestId == choice.RequestId && review.ServiceId == choice.ServiceId &&
        review.MaximumCalls == choice.MaximumCalls &&
        review.MaximumInputBytes == choice.MaximumInputBytes &&
        review.ExpiresAt.ToUnixTimeMilliseconds() == choice.ExpiresAt.ToUnixTimeMilliseconds();

    /// <summary>
    /// The stored JSON must reproduce its own digest or the store reports a 503. Counters and the
    /// revoked flag come from the table columns, because the JSON keeps its initial values.
    /// </summary>
    AutomaticAdmissionReview ReadAutomaticReview(SqliteDataReader row)
    {
        var review = JsonSerializer.Deserialize<AutomaticAdmissionReview>(row.GetString(0),
            NodeJson.Options) ?? throw Unavailable();
        if (review.ReviewDigest != AutomaticDigest(review)) throw Unavailable();
        return review with { AcceptedCalls = row.GetInt32(1), Revoked = row.GetInt64(2) != 0 };
    }

    AutomaticAdmissionReview ReadAutomaticReviewByRequest(
        SqliteConnection db, SqliteTransaction tx, string requestId)
    {
        // Returns null before the first approval creates the tables.
        if (!HasAutomaticSchema(db, tx)) return null;
        using var c = Command(db, tx,
            $"SELECT review_json,accepted_calls,revoked FROM {AutomaticAdmissionPolicyTable} WHERE request_id=$id",
            ("$id", requestId));
        using var r = c.ExecuteReader();
        return r.Read() ? ReadAutomaticReview(r) : null;
    }

    AutomaticAdmissionReview ReadAutomaticReviewById(
        SqliteConnection db, SqliteTransaction tx, string policyId)
    {
        using var c = Command(db, tx,
            $"SELECT review_json,accepted_calls,revoked FROM {AutomaticAdmissionPolicyTable} WHERE policy_id=$id",
            ("$id", policyId));
        using var r = c.ExecuteReader();
        return r.Read() ? ReadAutomaticReview(r) : null;
    }

    /// <summary>
    /// A stored delivery that deserializes to null is treated as damaged storage.
    /// </summary>
    static CredentialDelivery ReadAutomaticDelivery(string json) =>
        JsonSerializer.Deserialize<CredentialDelivery>(json, NodeJson.Options)
            ?? throw Unavailable();

    /// <summary>
    /// Only the policy table is checked; EnsureAutomaticSchema creates it together with the client
    /// table.
    /// </summary>
    static bool HasAutomaticSchema(SqliteConnection db, SqliteTransaction tx) =>
        Scalar(db, tx,
            $"SELECT count(*) FROM sqlite_master WHERE type='table' AND name='{AutomaticAdmissionPolicyTable}'") == 1;

    /// <summary>
    /// The CHECK constraints mirror the code's limits: 1 to 12 calls, and accepted_calls never
    /// above maximum_calls. The UNIQUE columns give each principal and each standing permission at
    /// most one client row.
    /// </summary>
    static void EnsureAutomaticSchema(SqliteConnection db, SqliteTransaction tx) => Execute(db, tx,
        $"CREATE TABLE IF NOT EXISTS {AutomaticAdmissionPolicyTable}(\n    policy_id TEXT PRIMARY KEY,request_id TEXT NOT NULL UNIQUE,service_id TEXT NOT NULL,expires_at_ms INTEGER NOT NULL,\n    maximum_calls INTEGER NOT NULL CHECK(maximum_calls BETWEEN 1 AND 12),review_json TEXT NOT NULL CHECK(json_valid(review_json)),\n    accepted_calls INTEGER NOT NULL CHECK(accepted_calls>=0 AND accepted_calls<=maximum_calls),revoked INTEGER NOT NULL CHECK(revoked IN(0,1))) STRICT;\nCREATE TABLE IF NOT EXISTS {AutomaticAdmissionClientTable}(\n    request_ref TEXT PRIMARY KEY,binding_id TEXT NOT NULL,policy_id TEXT NOT NULL REFERENCES {AutomaticAdmissionPolicyTable}(policy_id),\n    principal_id TEXT NOT NULL UNIQUE REFERENCES principals(principal_id),permission_id TEXT NOT NULL UNIQUE REFERENCES standing_permissions(permission_id),\n    delivery_json TEXT NOT NULL CHECK(json_valid(delivery_json))) STRICT;");

    /// <summary>
    /// 409 fault for any mismatch between a request, binding or stored review and what is
    /// presented.
    /// </summary>
    static NodeFault AutomaticConflict() => new(409, "automatic_admission_changed",
        "原请求、连接或已审阅自动接入范围不一致；不更换身份、增加总量或自动续期。");

    /// <summary>
    /// No principal filter is applied, so this reads any owner's media grant, still subject to the
    /// revoked, expiry and media-shape checks.
    /// </summary>
    internal ManagementGrant MediaGrantForOwner(string id) =>
        Transaction((db, tx) => MediaGrantRow(db, tx, id, DateTimeOffset.UtcNow));

    /// <summary>
    /// Authenticates, loads the caller's media grant and validates it as a fixed media-read probe
    /// for the requested resource, or the first object when resource is null. Uses must remain when
    /// consuming or when requireUses is set. For example, consuming a grant with 1 use leaves 0,
    /// and the next consuming call fails validation.
    /// </summary>
    internal ManagementGrant AuthorizeMedia(string token, string id, string resource = null,
        bool consume = false, bool requireUses = false) => Transaction((db, tx) =>
    {
        var now = DateTimeOffset.UtcNow;
        var identity = AuthenticateInTransaction(db, tx, token, now);
        var grant = MediaGrantRow(db, tx, id, now, identity.PrincipalId);
        var requested = resource ?? grant.ObjectScope[0];
        ValidateGrantInTransaction(db, tx, identity,
            new ProbeRequest("1.1", id, identity.PrincipalId, "reference.media.read.v1", "1", "read",
                requested, "USD", 0, [root.Identity.NodeId], false), now, consume || requireUses);
        if (consume)
        {
            // The guard remaining_uses>0 means the UPDATE changes no row rather than going
            // negative, and that is reported as grant_unavailable.
            if (Execute(db, tx,
                    "UPDATE grants SET remaining_uses=remaining_uses-1 WHERE grant_id=$id AND remaining_uses>0",
                    ("$id", id)) != 1)
                throw Denied("grant_unavailable");
            // The returned copy reflects the decrement made in the same transaction.
            grant = grant with { RemainingUses = grant.RemainingUses - 1 };
        }
        return grant;
    });

    /// <summary>
    /// Keyset pagination by grant_id: an empty after starts from the beginning, because any id
    /// compares greater. 33 ids are fetched, so a 33rd id signals another page, and the next cursor
    /// is the last of the 32 returned. Grants with 0 remaining uses are still listed.
    /// </summary>
    internal NodeMediaGrantPage DiscoverMedia(string token, string after = null) =>
        Transaction((db, tx) =>
        {
            if (after != null) Identifier(after);
            var now = DateTimeOffset.UtcNow;
            var identity = AuthenticateInTransaction(db, tx, token, now);
            var ids = new List<string>();
            using (var c = Command(db, tx, """
                SELECT grant_id FROM grants WHERE principal_id=$principal AND service_id=$service AND service_version='1'
                AND action='read' AND revoked=0 AND expires_at_ms>$now AND grant_id>$after ORDER BY grant_id LIMIT 33
                """, ("$principal", identity.PrincipalId), ("$service", "reference.media.read.v1"),
                ("$now", now.ToUnixTimeMilliseconds()), ("$after", after ?? "")))
            using (var row = c.ExecuteReader()) while (row.Read()) ids.Add(row.GetString(0));
            var grants = ids.Take(32).Select(id =>
            {
                // Each listed grant goes through MediaGrantRow, so one row failing its media-shape
                // checks makes the whole page fail with 403.
                var grant = MediaGrantRow(db, tx, id, now);
                return new NodeMediaGrantInfo(grant.GrantId, grant.RemainingUses, grant.ExpiresAt);
            }).ToArray();
            return new NodeMediaGrantPage("reference.media.read.v1", "1", "read",
                grants, ids.Count > 32 ? grants[^1].GrantId : null);
        });

    /// <summary>
    /// A null principal is bound as DBNull, which makes the principal condition true and removes
    /// the filter. Unlike issuance, which requires 1 to 100, 0 remaining uses is accepted here so
    /// that exhausted grants can still be read.
    /// </summary>
    ManagementGrant MediaGrantRow(
        SqliteConnection db, SqliteTransaction tx, string id, DateTimeOffset now,
        string principal = null)
    {
        Identifier(id);
        using var c = Command(db, tx, """
            SELECT principal_id,service_id,service_version,action,object_scope_json,currency,max_amount_minor,
            remaining_uses,expires_at_ms,data_recipients_json,allow_delegation,revoked FROM grants WHERE grant_id=$id
            AND ($principal IS NULL OR principal_id=$principal)
            """, ("$id", id), ("$principal", (object)principal ?? DBNull.Value));
        using var r = c.ExecuteReader();
        if (!r.Read() || r.GetInt64(11) != 0 || r.GetInt64(8) <= now.ToUnixTimeMilliseconds())
            throw Denied("grant_unavailable");
        var grant = new ManagementGrant(id, r.GetString(0), r.GetString(1), r.GetString(2),
            r.GetString(3), StoredArray(r.GetString(4)), r.GetString(5), r.GetInt64(6),
            checked((int)r.GetInt64(7)), DateTimeOffset.FromUnixTimeMilliseconds(r.GetInt64(8)),
            StoredArray(r.GetString(9)), r.GetInt64(10) != 0);
        if (!NodeMediaContract.IsRead(grant.ServiceId, grant.ServiceVersion, grant.Action) ||
            grant.Currency != "USD" || grant.MaxAmountMinor != 0 || grant.AllowDelegation ||
            grant.RemainingUses is < 0 or > 100 || grant.ObjectScope.Length is < 1 or > 32 ||
            grant.ObjectScope.Any(x => !NodeMediaContract.ResourceId(x)) ||
            grant.ObjectScope.Distinct(StringComparer.Ordinal).Count() != grant.ObjectScope.Length ||
            grant.DataRecipients.Length != 1 || grant.DataRecipients[0] != root.Identity.NodeId)
            throw Denied("media_grant_invalid");
        return grant;
    }

    /// <summary>
    /// standing_grants links a grant to a standing permission, and UNIQUE(principal_id,
    /// request_key) lets each principal use a request key only once.
    /// </summary>
    static void EnsureStandingSchema(SqliteConnection db, SqliteTransaction tx) => Execute(db, tx, """
        CREATE TABLE IF NOT EXISTS standing_permissions(
            permission_id TEXT PRIMARY KEY,principal_id TEXT NOT NULL REFERENCES principals(principal_id),
            exposure_id TEXT NOT NULL,exposure_digest TEXT NOT NULL,service_id TEXT NOT NULL,service_version TEXT NOT NULL,
            action TEXT NOT NULL,expires_at_ms INTEGER NOT NULL,maximum_calls INTEGER NOT NULL CHECK(maximum_calls BETWEEN 1 AND 12),
            maximum_input_bytes INTEGER NOT NULL CHECK(maximum_input_bytes BETWEEN 1 AND 1048576),
            accepted_calls INTEGER NOT NULL CHECK(accepted_calls>=0 AND accepted_calls<=maximum_calls),revoked INTEGER NOT NULL CHECK(revoked IN(0,1))) STRICT;
        CREATE TABLE IF NOT EXISTS standing_grants(
            grant_id TEXT PRIMARY KEY REFERENCES grants(grant_id),permission_id TEXT NOT NULL REFERENCES standing_permissions(permission_id),
            input_ref TEXT NOT NULL,principal_id TEXT NOT NULL REFERENCES principals(principal_id),request_key TEXT NOT NULL,
            body_digest TEXT NOT NULL,UNIQUE(principal_id,request_key)) STRICT;
        """);

    /// <summary>创建持续最终许可；不会批准未知服务或扩大输入/次数上限。</summary>
    public StandingPermission ConfigureStandingPermission(
        string principalId,
        ApprovedExposureHandle handle,
        DateTimeOffset expiresAt,
        int maximumJobs = 6,
        long maximumInputBytes = 1_048_576,
        DateTimeOffset? now = null)
    {
        // Requires a current exposure belonging to this node and owner, an expiry within the next
        // hour, 1 to 12 jobs, and input bytes up to the manifest's limit, which the table CHECK
        // also caps at 1_048_576. Recipients must be exactly this node, or this node followed by
        // "openai" for the two codex binding kinds, and there must be a single allowed action.
        var clock = now ?? DateTimeOffset.UtcNow;
        Identifier(principalId);
        var exposure = new ExposureManifestStore(root).AssertCurrent(handle);
        if (handle.NodeId != root.Identity.NodeId || handle.OwnerId != root.Identity.OwnerId ||
            expiresAt <= clock || expiresAt > clock.AddHours(1) ||
            maximumJobs is < 1 or > 12 || maximumInputBytes < 1 ||
            maximumInputBytes > exposure.Manifest.Limits.MaxInputBytes ||
            exposure.Manifest.Limits.ExtraSpendBudget.AmountMinor != 0)
            throw StandingDenied();
        if (exposure.Manifest.DataRecipients
                .SequenceEqual(exposure.Binding.Kind is "dedicated_codex" or "native_codex_no_environment"
                        ? [root.Identity.NodeId, "openai"]
                        : [root.Identity.NodeId], StringComparer.Ordinal) is false)
            throw StandingDenied();
        if (exposure.Manifest.AllowedActions.Length != 1) throw StandingDenied();
        return Transaction((db, tx) =>
        {
            AssertStandingExposure(db, tx, handle.ExposureId, handle.Digest);
            // The principal's latest live credential at the current epoch must last at least until
            // the permission expires. For example, a credential ending at 10:30 refuses a
            // permission ending at 10:45.
            using var check = Command(db, tx, """
                SELECT max(c.expires_at_ms) FROM credentials c JOIN principals p ON p.principal_id=c.principal_id
                WHERE p.principal_id=$principal AND p.revoked=0 AND c.revoked=0 AND p.credential_epoch=c.credential_epoch
                AND c.purpose=$purpose AND c.node_audience=$node
                """, ("$principal", principalId), ("$purpose", Purpose), ("$node", root.Identity.NodeId));
            if (check.ExecuteScalar() is not long expiry || expiry < expiresAt.ToUnixTimeMilliseconds())
                throw StandingDenied();
            // Permission ids are random, and the service version is always stored as "1".
            var permission = new StandingPermission("permit-" + Guid.NewGuid().ToString("N"), principalId,
                handle.ExposureId, handle.Digest, exposure.Manifest.ServiceId, "1",
                exposure.Manifest.AllowedActions[0], expiresAt, maximumJobs, maximumInputBytes, 0, false);
            Execute(db, tx, """
                INSERT INTO standing_permissions VALUES($id,$p,$e,$d,$s,$v,$a,$expiry,$calls,$bytes,0,0)
                """, ("$id", permission.PermissionId), ("$p", principalId), ("$e", handle.ExposureId),
                ("$d", handle.Digest), ("$s", permission.ServiceId), ("$v", permission.ServiceVersion),
                ("$a", permission.Action), ("$expiry", expiresAt.ToUnixTimeMilliseconds()),
                ("$calls", maximumJobs), ("$bytes", maximumInputBytes));
            return permission;
        });
    }

    /// <summary>立即撤回持续许可；不恢复任何内下载许可。</summary>
    public void RevokeStandingPermission(string id)
    {
        // 404 when no row matches; revoked counters are not reset, and linked grants keep their
        // rows.
        Identifier(id);
        Transaction((db, tx) =>
        {
            if (Execute(db, tx, "UPDATE standing_permissions SET revoked=1 WHERE permission_id=$id",
                    ("$id", id)) != 1) throw new NodeFault(404, "permission_not_found", "没有此持续许可。");
            return true;
        });
    }

    /// <summary>列出持续许可状态，不返回凭据或 Grant 引用。</summary>
    public IReadOnlyList<StandingPermission> ListStandingPermissions() => Transaction((db, tx) =>
    {
        // Lists every standing permission, including revoked, expired and used-up ones.
        using var c = Command(db, tx, "SELECT * FROM standing_permissions ORDER BY permission_id");
        using var r = c.ExecuteReader();
        var result = new List<StandingPermission>();
        while (r.Read()) result.Add(ReadStanding(r));
        return result;
    });

    /// <summary>
    /// Reads by column position, so it depends on the column order in CREATE TABLE
    /// standing_permissions.
    /// </summary>
    internal static StandingPermission ReadStanding(SqliteDataReader row) => new(row.GetString(0),
        row.GetString(1), row.GetString(2), row.GetString(3), row.GetString(4), row.GetString(5),
        row.GetString(6), DateTimeOffset.FromUnixTimeMilliseconds(row.GetInt64(7)),
        row.GetInt32(8), row.GetInt64(9), row.GetInt32(10), row.GetInt64(11) != 0);

    /// <summary>
    /// Exactly one active approval with this id and digest must exist; a replaced digest or an
    /// inactive state gives a 403.
    /// </summary>
    internal static void AssertStandingExposure(SqliteConnection db, SqliteTransaction tx,
        string id, string digest)
    {
        using var c = Command(db, tx,
            "SELECT count(*) FROM exposure_approvals WHERE exposure_id=$id AND digest=$digest AND state='active'",
            ("$id", id), ("$digest", digest));
        if (Convert.ToInt64(c.ExecuteScalar()) != 1) throw StandingDenied();
    }

    /// <summary>
    /// Returns the recipients of the manifest behind the active approval's current draft, after
    /// checking that the manifest's service still matches the permission.
    /// </summary>
    internal static string[] StandingRecipients(SqliteConnection db, SqliteTransaction tx,
        StandingPermission policy)
    {
        AssertStandingExposure(db, tx, policy.ExposureId, policy.ExposureDigest);
        using var c = Command(db, tx, """
            SELECT d.manifest_bytes FROM exposure_approvals a JOIN exposure_drafts d ON d.draft_id=a.current_draft_id
            WHERE a.exposure_id=$id AND a.digest=$digest AND a.state='active'
            """, ("$id", policy.ExposureId), ("$digest", policy.ExposureDigest));
        if (c.ExecuteScalar() is not byte[] raw) throw StandingDenied();
        var manifest = JsonSerializer.Deserialize<ExposureManifest>(raw, NodeJson.Options)
            ?? throw StandingDenied();
        if (manifest.ServiceId != policy.ServiceId) throw StandingDenied();
        return manifest.DataRecipients;
    }

    internal static NodeFault StandingDenied() => new(403, "standing_permission_unavailable",
        "持续许可已失效、撤回或不符合获准范围；不能自动扩权。");

    /// <summary>已认证调用主体可列出自己的持续许可余量，不返回内部授权引用。</summary>
    public IReadOnlyList<CallerStandingPermission> CallerPermissions(string token) =>
        Transaction((db, tx) =>
        {
            // Only the caller's own permissions are returned, including revoked and expired ones,
            // each with a fixed zero USD amount.
            var caller = AuthenticateInTransaction(db, tx, token, DateTimeOffset.UtcNow);
            using var c = Command(db, tx,
                "SELECT * FROM standing_permissions WHERE principal_id=$p ORDER BY permission_id",
                ("$p", caller.PrincipalId));
            using var r = c.ExecuteReader();
            var result = new List<CallerStandingPermission>();
            while (r.Read())
            {
                var p = ReadStanding(r);
                result.Add(new CallerStandingPermission(p.PermissionId, p.ServiceId,
                    p.ServiceVersion, p.Action, p.ExpiresAt, p.MaximumCalls, p.AcceptedCalls,
                    p.MaximumInputBytes, p.Revoked, new NodeMoney("USD", 0)));
            }
            return result;
        });

    /// <summary>
    /// The permission must belong to the principal, be unrevoked and unexpired, have an active
    /// exposure, and for new calls have calls left and pass the automatic-policy checks. The reader
    /// is closed before those checks issue more queries.
    /// </summary>
    internal StandingPermission CurrentStanding(SqliteConnection db, SqliteTransaction tx, string id,
        string principal, DateTimeOffset clock, bool newCall = false)
    {
        using var c = Command(db, tx,
            "SELECT * FROM standing_permissions WHERE permission_id=$id AND principal_id=$p",
            ("$id", id), ("$p", principal));
        using var r = c.ExecuteReader();
        if (!r.Read()) throw StandingDenied();
        var p = ReadStanding(r);
        r.Close();
        if (p.Revoked || p.ExpiresAt <= clock || (newCall && p.AcceptedCalls >= p.MaximumCalls))
            throw StandingDenied();
        AssertStandingExposure(db, tx, p.ExposureId, p.ExposureDigest);
        if (newCall) AssertAutomaticStanding(db, tx, p, clock);
        return p;
    }

    /// <summary>
    /// Grants with no standing_grants row are plain grants; when uses are required under an active
    /// relay automatic scope they are refused. A linked grant must name the same principal as its
    /// link.
    /// </summary>
    void ValidateStandingGrant(SqliteConnection db, SqliteTransaction tx, string grant,
        string principal, DateTimeOffset clock, bool requireUses)
    {
        using var c = Command(db, tx,
            "SELECT permission_id,principal_id FROM standing_grants WHERE grant_id=$g", ("$g", grant));
        using var r = c.ExecuteReader();
        if (!r.Read())
        {
            // 内下载许可不得借用未暴露的持续许可。
            if (requireUses && NodeRelayScope.CurrentAutomaticScope is not null)
                throw NodeRelayScope.Denied();
            return;
        }
        var id = r.GetString(0);
        if (r.GetString(1) != principal) throw StandingDenied();
        r.Close();
        CurrentStanding(db, tx, id, principal, clock, requireUses);
    }

    /// <summary>
    /// Only grants linked to the principal count. The permission is checked again, and its counter
    /// is raised only while calls remain and it is unrevoked and unexpired; the policy counter is
    /// then raised in the same transaction.
    /// </summary>
    internal void ConsumeStandingGrant(SqliteConnection db, SqliteTransaction tx, string grant,
        string principal, DateTimeOffset clock)
    {
        using var c = Command(db, tx,
            "SELECT permission_id FROM standing_grants WHERE grant_id=$g AND principal_id=$p",
            ("$g", grant), ("$p", principal));
        if (c.ExecuteScalar() is not string id)
        {
            if (NodeRelayScope.CurrentAutomaticScope is not null) throw NodeRelayScope.Denied();
            return;
        }
        CurrentStanding(db, tx, id, principal, clock, true);
        if (Execute(db, tx, "UPDATE standing_permissions SET accepted_calls=accepted_calls+1 WHERE permission_id=$id AND accepted_calls<maximum_calls AND revoked=0 AND expires_at_ms>$now",
            ("$id", id), ("$now", clock.ToUnixTimeMilliseconds())) != 1) throw StandingDenied();
        ConsumeAutomaticStanding(db, tx, id, clock);
    }
}
