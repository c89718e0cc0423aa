/*
 * Prepares, issues and redeems one-time browser invitations for a fixed set of clients, and
 * records browser handshake requests that may be approved automatically. The client access flow
 * runs in order. PrepareClientAccess builds a review of the client's scope and the current relay
 * binding, with a digest. IssueClientAccess rebuilds that review, requires the caller's digest to
 * match, and stores a new invitation encrypted through root in browser_client_access under the
 * request id. ClaimClientAccess decrypts that delivery once and returns the pairing code, while
 * the invitation and session checks re-run AssertClientAccessScope against the stored review.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace CalbeNix.Node;

public sealed partial class NodeWorkStore
{
    /// <summary>
    /// True when the claim has an original cancellation, or when the buyer does not match exactly
    /// one unrevoked principal row; a missing principal and a revoked one both give a count other
    /// than 1.
    /// </summary>
    private static bool HttpDeliveryRefused(SqliteConnection db, SqliteTransaction tx, ExecutionClaim claim)
        => HasOriginalCancellation(db, tx, claim)
           || Number(db, tx, "SELECT count(*) FROM principals WHERE principal_id=$buyer AND revoked=0", ("$buyer", claim.PrincipalId)) != 1;

    /// <summary>
    /// The Codex profile is handed off completely, and only there are the result bytes used. Any
    /// other profile passes only if it is HTTP, its service supports the original HTTP receipt and
    /// delivery is not refused; otherwise an execution conflict is thrown.
    /// </summary>
    private void AssertReconciledResult(SqliteConnection db, SqliteTransaction tx, ExecutionRow current, ExecutionClaim claim, byte[] bytes)
    {
        if (current.Profile == CodexProfile)
        {
            AssertReconciledCodexResult(db, tx, claim, bytes);
            return;
        }
        if (current.Profile != HttpProfile
            || !InstalledServiceCatalog.SupportsOriginalHttpReceipt(current.Work.Terms.ServiceId)
            || HttpDeliveryRefused(db, tx, claim))
            throw ExecutionConflict("http_reconciliation_delivery_refused");
    }

    /// <summary>
    /// Inserts nothing. The delivery and credential are resolved outside the transaction, and the
    /// review is computed inside it. The returned ReviewDigest is the value IssueClientAccess later
    /// requires.
    /// </summary>
    internal ClientAccessReview PrepareClientAccess(string clientId)
    {
        EnsureBrowserSchema();
        var delivery = OriginalClientDelivery(clientId);
        var credential = ReadBrowserCredential(delivery);
        InstalledServiceCatalog.AssertNewAdmission(root, "fixture.table.csv.v1");
        return access.Transaction<ClientAccessReview>((db, tx) =>
            ClientReview(db, tx, delivery, credential, DateTimeOffset.UtcNow));
    }

    internal ClientAccessDelivery IssueClientAccess(string clientId, string reviewDigest, string requestId)
    {
        EnsureBrowserSchema();
        // The request id must follow the same character and length rules as client ids.
        ClientAccessIdentifier(requestId);
        // Only exactly 64 lowercase hex characters are accepted; uppercase hex or a wrong length
        // gets the same review_changed code as a digest that does not match.
        if (reviewDigest is null || reviewDigest.Length != 64
            || reviewDigest.Any(c => c is not (>= '0' and <= '9' or >= 'a' and <= 'f')))
            throw ClientAccessFault("client_access_review_changed", "需要原准备摘要，不自动批准不同范围。");
        var delivery = OriginalClientDelivery(clientId);
        var credential = ReadBrowserCredential(delivery);
        InstalledServiceCatalog.AssertNewAdmission(root, "fixture.table.csv.v1");
        return access.Transaction<ClientAccessDelivery>((db, tx) =>
            IssueClientAccessInTransaction(db, tx, delivery, credential, clientId, reviewDigest, requestId, DateTimeOffset.UtcNow));
    }

    private ClientAccessDelivery IssueClientAccessInTransaction(
        SqliteConnection db,
        SqliteTransaction tx,
        CredentialDelivery delivery,
        string credential,
        string clientId,
        string reviewDigest,
        string requestId,
        DateTimeOffset now,
        DateTimeOffset? invitationUntil = null,
        string? originalPermission = null,
        DateTimeOffset? maximumUntil = null)
    {
        // The review is rebuilt before the replay lookup, so a replayed request also fails when
        // the current scope or binding is no longer valid.
        var review = ClientReview(db, tx, delivery, credential, now, originalPermission, maximumUntil);
        // A request id seen before is treated as a replay. It must name the same client and
        // digest, it creates no new invitation, and it returns the stored metadata with replay set
        // to true.
        var existing = ClientDelivery(db, tx, "a.request_id=$value", requestId);
        if (existing is not null)
        {
            if (existing.Principal != clientId || existing.Digest != reviewDigest)
                throw ClientAccessFault("client_access_request_conflict", "同一原请求不能更换客户或范围。");
            AssertClientAccessScope(db, tx, existing.Review, now, true);
            return DeliveryMetadata(existing, true, now);
        }
        // For a new request, the caller's digest must equal the freshly computed one. Any change
        // in scope, binding, limits or the earliest expiry changes the digest and refuses the
        // request.
        if (review.ReviewDigest != reviewDigest)
            throw ClientAccessFault("client_access_review_changed", "原客户、许可或连接已变化，请重新准备；不会增加范围。");

        // A client may have only one unexpired delivery that has not yet become a session. For
        // example, a row expiring at now+10 minutes with session_id NULL blocks a new issue until
        // its expires_at_ms is no longer after now.
        using (var pending = Sql(db, tx,
                   "SELECT count(*) FROM browser_client_access WHERE principal_id=$p AND session_id IS NULL AND expires_at_ms>$now",
                   ("$p", clientId),
                   ("$now", now.ToUnixTimeMilliseconds())))
        {
            if (Convert.ToInt64(pending.ExecuteScalar()) != 0)
                throw ClientAccessFault("client_access_original_delivery_pending", "原邀请交付仍未决；查询同一请求，不盲目重新签发。");
        }

        // The invitation's lifetime is capped by the review expiry and by the optional
        // invitationUntil.
        var invitation = InsertBrowserInvitation(db, tx, delivery, credential, now, review.ExpiresAt, invitationUntil);
        // "client-access-" is 14 characters, and a GUID in "N" format adds 32 hex characters,
        // giving the 46 characters that ClientAccessReference requires.
        var reference = "client-access-" + Guid.NewGuid().ToString("N");
        // The serialized secret holds the plain invitation code and exists only until it is
        // protected.
        var secret = JsonSerializer.SerializeToUtf8Bytes(
            new ClientInvitationSecret(reference, clientId, review.BindingId, invitation.Code, invitation.ExpiresAt),
            NodeJson.Options);
        byte[] protectedDelivery;
        try
        {
            protectedDelivery = root.ProtectClientInvitation(secret);
        }
        finally
        {
            // The plaintext buffer is zeroed in finally, so it is cleared whether protection
            // succeeds or throws.
            CryptographicOperations.ZeroMemory(secret);
        }
        // Positional columns: request, reference, principal, review digest, review JSON, code
        // digest, protected blob, expiry, claimed=0, session NULL. The code itself is stored only
        // inside the protected blob; the clear column holds its digest.
        Run(db, tx,
            "INSERT INTO browser_client_access VALUES($request,$ref,$p,$digest,$review,$code,$secret,$expires,0,NULL)",
            ("$request", requestId),
            ("$ref", reference),
            ("$p", clientId),
            ("$digest", reviewDigest),
            ("$review", JsonSerializer.Serialize(review, NodeJson.Options)),
            ("$code", Digest(Encoding.ASCII.GetBytes(invitation.Code))),
            ("$secret", protectedDelivery),
            ("$expires", invitation.ExpiresAt.ToUnixTimeMilliseconds()));
        // A fresh issue reports protected_delivery_ready with replay false and no active session.
        return new ClientAccessDelivery(requestId, reference, clientId, review.BindingId, invitation.ExpiresAt, "protected_delivery_ready", false, false, false);
    }

    internal ClientPairingPayload ClaimClientAccess(string reference, string clientId, string bindingId)
    {
        EnsureBrowserSchema();
        // The reference format and client id are checked before any database lookup.
        ClientAccessReference(reference);
        ClientAccessIdentifier(clientId);
        return access.Transaction<ClientPairingPayload>((db, tx) =>
        {
            var now = DateTimeOffset.UtcNow;
            var row = ClientDelivery(db, tx, "a.delivery_ref=$value", reference)
                      ?? throw ClientAccessFault("client_access_delivery_missing", "没有这份原交付。");
            return ClaimClientAccessInTransaction(db, tx, row, reference, clientId, bindingId, now);
        });
    }

    private ClientPairingPayload ClaimClientAccessInTransaction(
        SqliteConnection db,
        SqliteTransaction tx,
        ClientDeliveryRow row,
        string reference,
        string clientId,
        string bindingId,
        DateTimeOffset now)
    {
        // The delivery must belong to the same client and the same binding recorded in its review.
        if (row.Principal != clientId || row.Review.BindingId != bindingId)
            throw ClientAccessFault("client_access_delivery_mismatch", "交付只属于原客户和原连接。");
        // The stored review is checked again against the live binding, credential and standing,
        // with calls required.
        AssertClientAccessScope(db, tx, row.Review, now, true);
        // The claimed flag is tested before used or expired, so a delivery that was already handed
        // out reports an unknown outcome and is never handed out again.
        if (row.Claimed)
            throw ClientAccessFault("client_access_delivery_outcome_unknown", "本份交付已被领取，不重发；核对原网页会话或原请求。");
        if (row.Used || row.Expires <= now)
            throw ClientAccessFault("client_access_invitation_unavailable", "原邀请已使用、撤回或到期，不自动新发。");

        byte[] plain;
        try
        {
            // A decryption failure becomes a client access fault, and no new invitation is issued.
            plain = root.UnprotectClientInvitation(row.Protected);
        }
        catch (CryptographicException)
        {
            throw ClientAccessFault("client_access_delivery_unavailable", "当前用户无法读取原受保护交付；不重新签发。");
        }

        ClientInvitationSecret secret;
        try
        {
            // The decrypted bytes are zeroed after deserialization, even when deserialization
            // throws.
            secret = JsonSerializer.Deserialize<ClientInvitationSecret>(plain, NodeJson.Options)
                     ?? throw ClientAccessFault("client_access_delivery_unavailable", "原受保护交付无法核对。");
        }
        finally
        {
            CryptographicOperations.ZeroMemory(plain);
        }

        // The decrypted secret must agree with the row on every field, including a 24-character
        // code whose digest equals the stored code_digest.
        if (secret.DeliveryReference != reference
            || secret.ClientId != clientId
            || secret.BindingId != bindingId
            || secret.ExpiresAt != row.Expires
            || secret.Code.Length != 24
            || Digest(Encoding.ASCII.GetBytes(secret.Code)) != row.CodeDigest)
            throw ClientAccessFault("client_access_delivery_mismatch", "原交付内容与当前记录不一致。");
        // The claimed=0 condition makes claiming single-shot: if the row is already claimed, no
        // row changes and the call throws instead of returning the code a second time.
        if (Run(db, tx, "UPDATE browser_client_access SET claimed=1 WHERE delivery_ref=$ref AND claimed=0", ("$ref", reference)) != 1)
            throw ClientAccessFault("client_access_delivery_outcome_unknown", "原交付已被领取，不重新交付。");
        // The pairing entry comes from the stored review, not from the current binding;
        // AssertClientAccessScope has already confirmed that the two match.
        return new ClientPairingPayload(row.Review.PairingEntry, secret.Code, clientId, row.Expires);
    }

    /// <summary>
    /// An automatic delivery from the access store takes precedence. Otherwise the local setup must
    /// list exactly two clients with distinct principal ids, and clientId must be one of them.
    /// LocalJourneySetup.Read runs before the automatic lookup.
    /// </summary>
    private CredentialDelivery OriginalClientDelivery(string clientId)
    {
        ClientAccessIdentifier(clientId);
        var setup = LocalJourneySetup.Read(root);
        var automatic = access.ReadAutomaticClientDelivery(clientId);
        if (automatic is not null)
            return automatic;
        if (setup.Clients.Length != 2
            || setup.Clients.Select(c => c.PrincipalId).Distinct(StringComparer.Ordinal).Count() != 2)
            throw ClientAccessFault("client_access_original_clients_unavailable", "原两位受邀客户无法核对，不新建身份。");
        // Because both ids were checked as distinct, at most one client can match here.
        return setup.Clients.SingleOrDefault(c => c.PrincipalId == clientId)
               ?? throw ClientAccessFault("client_access_client_unavailable", "只能为原已获准客户准备交付，不增加客户。");
    }

    private ClientAccessReview ClientReview(
        SqliteConnection db,
        SqliteTransaction tx,
        CredentialDelivery delivery,
        string credential,
        DateTimeOffset clock,
        string? originalPermission = null,
        DateTimeOffset? maximumUntil = null)
    {
        var scope = ReadClientScope(db, tx, delivery, credential, clock, originalPermission, true, null, null);
        var binding = ClientAccessBinding(db, tx, clock);
        // The earliest of scope expiry, binding expiry and the optional maximum wins. For example,
        // a scope ending at 12:00, a binding ending at 11:30 and no maximum give 11:30.
        var expiresAt = new[] { scope.ExpiresAt, binding.ExpiresAt, maximumUntil ?? DateTimeOffset.MaxValue }.Min();
        // ReviewDigest starts as an empty string, so the digest computed below covers every other
        // field and never covers itself.
        var review = new ClientAccessReview(
            scope.NodeId,
            scope.ClientId,
            scope.CredentialEpoch,
            scope.PermissionId,
            scope.ServiceId,
            scope.ServiceVersion,
            scope.Action,
            scope.ExposureId,
            scope.ExposureDigest,
            binding.BindingId,
            binding.EndpointRevision,
            binding.BaseUrl + "/use/pair",
            expiresAt,
            scope.MaximumCalls,
            scope.RemainingCalls,
            scope.MaximumInputBytes,
            "");
        // The freshly built review must pass the same live checks used later for claims and
        // sessions before a digest is produced.
        AssertClientAccessScope(db, tx, review, clock, true);
        // The review is serialized with the empty digest field, then returned with the digest
        // filled in; rebuilding the same state yields the same digest for comparison.
        return review with { ReviewDigest = Digest(JsonSerializer.SerializeToUtf8Bytes(review, NodeJson.Options)) };
    }

    /// <summary>
    /// Reads the single node_connection row, which must have binding JSON, a verified state and no
    /// stop requested.
    /// </summary>
    private EndpointBinding ClientAccessBinding(SqliteConnection db, SqliteTransaction tx, DateTimeOffset clock)
    {
        using var command = Sql(db, tx, "SELECT binding_json,state,stop_requested FROM node_connection WHERE singleton=1");
        using var reader = command.ExecuteReader();
        if (!reader.Read() || reader.IsDBNull(0) || reader.GetString(1) != "verified" || reader.GetInt64(2) != 0)
            throw ClientAccessFault("client_access_binding_unavailable", "当前没有已核对的原中继连接。");
        var binding = JsonSerializer.Deserialize<EndpointBinding>(reader.GetString(0), NodeJson.Options);
        // The binding must be this node's self_relay binding, still unexpired, and its base URL
        // must parse to an endpoint naming this node.
        if (binding is null
            || binding.NodeId != root.Identity.NodeId
            || binding.Mode != "self_relay"
            || binding.ExpiresAt <= clock
            || !CalbeNix.Shared.RelayAddress.ParseEndpoint(binding.BaseUrl, out _, out var endpointNode, out _)
            || endpointNode != root.Identity.NodeId)
            throw ClientAccessFault("client_access_binding_unavailable", "交付只允许当前已核对的本节点自有中继。");
        return binding;
    }

    private void AssertClientAccessScope(SqliteConnection db, SqliteTransaction tx, ClientAccessReview review, DateTimeOffset clock, bool requireCalls)
    {
        var binding = ClientAccessBinding(db, tx, clock);
        // The review must still fit the current binding: same id, revision and pairing URL, and a
        // binding expiry no earlier than the review expiry.
        if (review.NodeId != root.Identity.NodeId
            || review.ExpiresAt <= clock
            || binding.BindingId != review.BindingId
            || binding.EndpointRevision != review.EndpointRevision
            || binding.BaseUrl + "/use/pair" != review.PairingEntry
            || binding.ExpiresAt < review.ExpiresAt)
            throw ClientAccessFault("client_access_binding_changed", "原连接已结束或变更，不把旧邀请交给新连接。");

        // Exactly one row must match: an unrevoked principal at the reviewed epoch, with an
        // unrevoked node-access credential for this node at that epoch, valid through the review
        // expiry. Zero rows or several rows both fail.
        using (var command = Sql(db, tx,
                   "SELECT count(*) FROM principals p JOIN credentials c ON c.principal_id=p.principal_id WHERE p.principal_id=$p AND p.revoked=0 AND p.credential_epoch=$epoch AND c.credential_epoch=p.credential_epoch AND c.revoked=0 AND c.purpose='node-access' AND c.node_audience=$node AND c.expires_at_ms>=$until",
                   ("$p", review.ClientId),
                   ("$epoch", review.CredentialEpoch),
                   ("$node", root.Identity.NodeId),
                   ("$until", review.ExpiresAt.ToUnixTimeMilliseconds())))
        {
            if (Convert.ToInt64(command.ExecuteScalar()) != 1)
                throw BrowserFault();
        }

        // The current standing must still match every reviewed term: service, version, action,
        // exposure, expiry, call limit and input size. requireCalls is passed straight through.
        var standing = access.CurrentStanding(db, tx, review.PermissionId, review.ClientId, clock, requireCalls);
        AssertReviewedStanding(
            standing,
            review.ServiceId,
            review.ServiceVersion,
            review.Action,
            review.ExposureId,
            review.ExposureDigest,
            review.ExpiresAt,
            review.MaximumCalls,
            review.MaximumInputBytes);
    }

    /// <summary>
    /// Looks up the delivery by invitation code digest. With no row, an origin that is set and
    /// differs from the literal relay origin is rejected, and any other origin returns without
    /// further checks. With a row, the delivery must be the principal's, already claimed, unexpired
    /// and still in scope with calls required.
    /// </summary>
    private void AssertClientAccessInvitation(SqliteConnection db, SqliteTransaction tx, string codeDigest, string principal, DateTimeOffset clock)
    {
        var row = ClientDelivery(db, tx, "a.code_digest=$value", codeDigest);
        if (row is null)
        {
            var origin = NodeRelayBusinessContext.Origin;
            if (origin is not null && origin != "https://relay.example")
                throw BrowserFault();
            return;
        }
        if (row.Principal != principal || !row.Claimed || row.Expires <= clock)
            throw BrowserFault();
        AssertClientAccessScope(db, tx, row.Review, clock, true);
    }

    /// <summary>
    /// The session check works like the invitation check, keyed by session id. It does not require
    /// the claimed flag and passes false for requireCalls.
    /// </summary>
    private void AssertClientAccessSession(SqliteConnection db, SqliteTransaction tx, string session, string principal, DateTimeOffset clock)
    {
        var row = ClientDelivery(db, tx, "a.session_id=$value", session);
        if (row is null)
        {
            var origin = NodeRelayBusinessContext.Origin;
            if (origin is not null && origin != "https://relay.example")
                throw BrowserFault();
            return;
        }
        if (row.Principal != principal)
            throw BrowserFault();
        AssertClientAccessScope(db, tx, row.Review, clock, false);
    }

    /// <summary>
    /// Callers pass a fixed SQL condition from this file and the value as a bound parameter. The
    /// inner join drops rows without an invitation, the left join leaves session columns null when
    /// there is no session, and only the first row is read.
    /// </summary>
    private static ClientDeliveryRow? ClientDelivery(SqliteConnection db, SqliteTransaction tx, string condition, string value)
    {
        using var command = Sql(db, tx,
            "SELECT a.request_id,a.delivery_ref,a.principal_id,a.review_digest,a.review_json,a.code_digest,a.protected_delivery,a.expires_at_ms,a.claimed,a.session_id,i.used,s.revoked,s.expires_at_ms FROM browser_client_access a JOIN browser_invitations i ON i.code_digest=a.code_digest LEFT JOIN browser_sessions s ON s.session_id=a.session_id WHERE " + condition,
            ("$value", value));
        using var reader = command.ExecuteReader();
        if (!reader.Read())
            return null;
        var request = reader.GetString(0);
        var reference = reader.GetString(1);
        var principal = reader.GetString(2);
        var digest = reader.GetString(3);
        var review = JsonSerializer.Deserialize<ClientAccessReview>(reader.GetString(4), NodeJson.Options)
                     ?? throw StorageFault();
        var codeDigest = reader.GetString(5);
        var protectedDelivery = (byte[])reader.GetValue(6);
        var expires = DateTimeOffset.FromUnixTimeMilliseconds(reader.GetInt64(7));
        var claimed = reader.GetInt64(8) != 0;
        var session = reader.IsDBNull(9) ? null : reader.GetString(9);
        var used = reader.GetInt64(10) != 0;
        // With no session row this is false, and sessionExpires below is null.
        var sessionRevoked = !reader.IsDBNull(11) && reader.GetInt64(11) != 0;
        DateTimeOffset? sessionExpires = reader.IsDBNull(12)
            ? null
            : DateTimeOffset.FromUnixTimeMilliseconds(reader.GetInt64(12));
        return new ClientDeliveryRow(request, reference, principal, digest, review, codeDigest, protectedDelivery, expires, claimed, session, used, sessionRevoked, sessionExpires);
    }

    private static ClientAccessDelivery DeliveryMetadata(ClientDeliveryRow row, bool replay, DateTimeOffset clock)
    {
        // Without a session, the order is used, then expired, then claimed, then ready; for
        // example, an unused, claimed and unexpired row gives delivery_outcome_pending. With a
        // session, a missing session row comes first, then revoked, then expired, then
        // established.
        var status = row.Session is null
            ? row.Used ? "invitation_retired_or_consumed"
              : row.Expires <= clock ? "invitation_expired"
              : row.Claimed ? "delivery_outcome_pending"
              : "protected_delivery_ready"
            : row.SessionExpires is not { } sessionExpires ? "session_unavailable"
            : row.SessionRevoked ? "session_revoked"
            : sessionExpires <= clock ? "session_expired"
            : "session_established";
        // A session counts as active only if it exists, is not revoked and expires after the
        // clock.
        var sessionActive = row.Session is not null
                            && !row.SessionRevoked
                            && row.SessionExpires is { } until
                            && until > clock;
        return new ClientAccessDelivery(row.Request, row.Reference, row.Principal, row.Review.BindingId, row.Expires, status, replay, false, sessionActive);
    }

    private static void ClientAccessIdentifier(string value)
    {
        // Accepts 1 to 100 characters drawn from ASCII letters, digits, '-', '.' and '_', and
        // rejects "." and "..".
        if (value is null
            || value.Length is < 1 or > 100
            || value.Any(c => !char.IsAsciiLetterOrDigit(c) && c is not ('-' or '.' or '_'))
            || value is "." or "..")
            throw ClientAccessFault("client_access_fixed_field_invalid", "只能使用原客户标识或固定请求标识，不能指定路径、URL或命令。");
    }

    private static void ClientAccessReference(string value)
    {
        // The reference must be the 14-character prefix plus a 32-character tail that
        // NodeConnectionProof.IsNonce accepts, for 46 characters in total.
        if (value is null
            || !value.StartsWith("client-access-", StringComparison.Ordinal)
            || value.Length != 46
            || !NodeConnectionProof.IsNonce(value.Substring(14)))
            throw ClientAccessFault("client_access_delivery_missing", "需使用原受保护交付引用，不能指定文件路径。");
    }

    private static NodeFault ClientAccessFault(string code, string message)
        => new(409, code, message, false, "修正请求后再试。", null);

    internal BrowserHandshakeStatus RequestBrowserHandshake(string cookie)
    {
        EnsureBrowserSchema();
        // The cookie is stored and looked up only as a digest.
        var digest = BrowserHandshakeCookieDigest(cookie);
        return access.Transaction<BrowserHandshakeStatus>((db, tx) =>
        {
            var now = DateTimeOffset.UtcNow;
            var existing = HandshakeRequest(db, tx, "cookie_digest=$value", digest);
            // A cookie that already has a request reuses it instead of inserting a second one.
            if (existing is not null)
                return TryAutomaticHandshake(db, tx, existing, now);
            var binding = ClientAccessBinding(db, tx, now);
            using (var pending = Sql(db, tx,
                       "SELECT count(*) FROM browser_handshake_requests WHERE binding_id=$binding AND delivery_ref IS NULL AND expires_at_ms>$now",
                       ("$binding", binding.BindingId),
                       ("$now", now.ToUnixTimeMilliseconds())))
            {
                // Each binding may have at most 8 unexpired requests without a delivery. A ninth
                // is refused with status 429.
                if (Convert.ToInt64(pending.ExecuteScalar()) >= 8)
                    throw HandshakeFault("browser_handshake_pending_limit", "本轮待批准连接已满；不创建额外身份或许可。", 429);
            }
            // The expiry is the earlier of now+5 minutes and the binding expiry, truncated to
            // whole milliseconds so the returned value equals the stored one. For example, a
            // binding ending 2 minutes from now wins.
            var expires = DateTimeOffset.FromUnixTimeMilliseconds(new[] { now.AddMinutes(5), binding.ExpiresAt }.Min().ToUnixTimeMilliseconds());
            var created = DateTimeOffset.FromUnixTimeMilliseconds(now.ToUnixTimeMilliseconds());
            var reference = "request-" + Guid.NewGuid().ToString("N");
            Run(db, tx,
                "INSERT INTO browser_handshake_requests VALUES($ref,$cookie,$binding,$revision,$created,$expires,NULL,NULL,NULL)",
                ("$ref", reference),
                ("$cookie", digest),
                ("$binding", binding.BindingId),
                ("$revision", binding.EndpointRevision),
                ("$created", created.ToUnixTimeMilliseconds()),
                ("$expires", expires.ToUnixTimeMilliseconds()));
            // The inserted row is read back, so the automatic path works on the stored form of the
            // request.
            return TryAutomaticHandshake(db, tx, RequireHandshakeRequest(db, tx, reference), now);
        });
    }

    private BrowserHandshakeStatus TryAutomaticHandshake(SqliteConnection db, SqliteTransaction tx, BrowserHandshakeRow request, DateTimeOffset now)
    {
        // A request that is already approved, assigned or delivered, or a node that is paused or
        // draining, gets its current status without any approval attempt.
        if (request.ApprovedReview is not null
            || request.ClientId is not null
            || request.DeliveryReference is not null
            || IsPaused(db, tx)
            || IsDraining(db, tx))
            return HandshakeStatus(db, tx, request, now);
        AssertHandshakeBinding(db, tx, request, now, null);
        // If the access store finds no automatic client for this request, the request stays
        // pending and only its status is returned.
        var delivery = access.AutomaticClientForRequestInTransaction(db, tx, request.Reference, request.BindingId, now);
        if (delivery is null)
            return HandshakeStatus(db, tx, request, now);
        var credential = ReadBrowserCredential(delivery);
        var scope = NodeConnectionStore.AutomaticScopeForCurrentBindingInTransaction(db, tx, root, request.BindingId, now)
                    ?? throw NodeAccessStore.StandingDenied();
        var principal = access.AuthenticateInTransaction(db, tx, credential, now);
        // The principal is authenticated and its automatic standing checked in the same
        // transaction that builds the review.
        var standing = access.AssertAutomaticClientInTransaction(db, tx, scope, principal, now, true, null);
        var review = ClientReview(db, tx, delivery, credential, now, standing.PermissionId);
        // The handshake review digest is computed here and passed to approval, which ties the
        // approval to this exact review and expiry.
        var handshake = NewHandshakeReview(request, review, null, review.ExpiresAt);
        return ApproveBrowserHandshakeInTransaction(db, tx, delivery, credential, delivery.PrincipalId, request, handshake.ReviewDigest, now, null, review.ExpiresAt, standing.PermissionId);
    }

    /// <summary>
    /// Read-only: returns null when no request exists for the cookie's digest, and never creates or
    /// approves one.
    /// </summary>
    internal BrowserHandshakeStatus? ReadBrowserHandshake(string cookie)
    {
        EnsureBrowserSchema();
        var digest = BrowserHandshakeCookieDigest(cookie);
        return access.Transaction<BrowserHandshakeStatus?>((db, tx) =>
        {
            var request = HandshakeRequest(db, tx, "cookie_digest=$value", digest);
            return request is not null
                ? HandshakeStatus(db, tx, request, DateTimeOffset.UtcNow)
                : null;
        });
    }
}
