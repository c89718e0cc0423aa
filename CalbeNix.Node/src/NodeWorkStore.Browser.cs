/*
 * Runs a browser handshake flow on SQLite, plus invitation issuing and code pairing. A pending
 * request, tied to a cookie digest and the current client-access binding, is listed, then prepared
 * into a review digest, then approved by a client presenting that exact digest, and finally
 * completed by the browser holding the cookie. Approval issues client access and records the
 * client, the review JSON and the delivery reference through a conditional update. Completion
 * claims that delivery and pairs a session. Each public entry first calls EnsureBrowserSchema, and
 * each call does all its checks and writes inside one access.Transaction.
 */
using System.Data;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Http;

namespace CalbeNix.Node;

public sealed partial class NodeWorkStore
{
  /// <summary>
  /// Lists at most eight requests for the current binding that are unexpired and not yet delivered,
  /// oldest first, with request_ref breaking ties in created time so the order is stable. Each
  /// reference is reread and turned into a status, and a row missing on that reread within the same
  /// transaction is a storage fault.
  /// </summary>
  internal IReadOnlyList<BrowserHandshakeStatus> ListPendingBrowserHandshakes()
  {
    EnsureBrowserSchema();
    return access.Transaction<IReadOnlyList<BrowserHandshakeStatus>>((db, tx) =>
    {
      var now = DateTimeOffset.UtcNow;
      // The binding and now are taken once, so every listed status is judged against the same
      // clock and binding.
      var binding = ClientAccessBinding(db, tx, now);
      var references = new List<string>();
      using (var command = Sql(db, tx,
        "SELECT request_ref FROM browser_handshake_requests WHERE binding_id=$binding " +
        "AND delivery_ref IS NULL AND expires_at_ms>$now ORDER BY created_at_ms,request_ref LIMIT 8",
        ("$binding", binding.BindingId), ("$now", now.ToUnixTimeMilliseconds())))
      using (var reader = command.ExecuteReader())
        while (reader.Read()) references.Add(reader.GetString(0));
      return references.Select(reference => HandshakeStatus(db, tx, HandshakeRequest(db, tx,
        "request_ref=$value", reference) ?? throw StorageFault(), now)).ToArray();
    });
  }

  /// <summary>
  /// Reads the credential file and checks service admission before opening the transaction. A
  /// request that is already approved returns its stored review after it is re-verified, flagged
  /// AlreadyApproved. Otherwise it builds a fresh review with no permission and no service limit,
  /// and that review's digest is what the approver must send back.
  /// </summary>
  internal BrowserHandshakeReview PrepareBrowserHandshake(string clientId, string reference)
  {
    EnsureBrowserSchema();
    ValidateBrowserHandshakeReference(reference);
    var delivery = OriginalClientDelivery(clientId);
    var credential = ReadBrowserCredential(delivery);
    InstalledServiceCatalog.AssertNewAdmission(root, "fixture.table.csv.v1");
    return access.Transaction<BrowserHandshakeReview>((db, tx) =>
    {
      var now = DateTimeOffset.UtcNow;
      var request = RequireHandshakeRequest(db, tx, reference);
      AssertHandshakeBinding(db, tx, request, now);
      if (request.ApprovedReview is not null)
      {
        var approved = ApprovedHandshakeReview(db, tx, request, clientId, now);
        return approved with { AlreadyApproved = true };
      }
      // A row with a client or delivery set but no approved review is inconsistent, so it is a
      // storage fault rather than a handshake fault.
      if (request.ClientId is not null || request.DeliveryReference is not null)
        throw StorageFault();
      return NewHandshakeReview(request,
        ClientReview(db, tx, delivery, credential, now, null, null), null);
    });
  }

  internal BrowserHandshakeStatus ApproveBrowserHandshake(
    string clientId, string reference, string reviewDigest)
  {
    EnsureBrowserSchema();
    ValidateBrowserHandshakeReference(reference);
    // The digest must be exactly 64 lowercase hex characters, so uppercase is rejected. A
    // malformed digest gets the same review-changed 409 as a mismatched one.
    if (reviewDigest is null || reviewDigest.Length != 64 || reviewDigest.Any(static c =>
      c is not ((>= '0' and <= '9') or (>= 'a' and <= 'f')))) throw HandshakeFault(
      "browser_handshake_review_changed", "需使用这项准确申请的原准备摘要。", 409);
    var delivery = OriginalClientDelivery(clientId);
    var credential = ReadBrowserCredential(delivery);
    InstalledServiceCatalog.AssertNewAdmission(root, "fixture.table.csv.v1");
    return access.Transaction<BrowserHandshakeStatus>((db, tx) =>
    {
      var now = DateTimeOffset.UtcNow;
      var request = RequireHandshakeRequest(db, tx, reference);
      AssertHandshakeBinding(db, tx, request, now);
      return ApproveBrowserHandshakeInTransaction(db, tx, delivery, credential,
        clientId, request, reviewDigest, now);
    });
  }

  /// <summary>
  /// Repeating an approval with the same digest, and the same scope when one is given, just returns
  /// the current status. Any other digest or scope is a 409, so an approval never widens. Within
  /// this method the local access declared below shadows the store's access field.
  /// </summary>
  private BrowserHandshakeStatus ApproveBrowserHandshakeInTransaction(
    SqliteConnection db, SqliteTransaction tx, CredentialDelivery delivery,
    string credential, string clientId, BrowserHandshakeRow request,
    string reviewDigest, DateTimeOffset now, ClientScopeReview? approvedScope = null,
    DateTimeOffset? serviceUntil = null, string? originalPermission = null)
  {
    // serviceUntil counts as the expiry only while the request has no approved review.
    AssertHandshakeBinding(db, tx, request, now, serviceUntil);
    var reference = request.Reference;
    if (request.ApprovedReview is not null)
    {
      var approved = ApprovedHandshakeReview(db, tx, request, clientId, now);
      if (approved.ReviewDigest != reviewDigest || (approvedScope is not null
        && approved.ApprovedScope != approvedScope)) throw HandshakeFault(
        "browser_handshake_review_changed", "原批准摘要不同，不复用或扩大授权。", 409);
      return HandshakeStatus(db, tx, request, now);
    }
    if (request.ClientId is not null || request.DeliveryReference is not null)
      throw StorageFault();
    // The scope's permission wins over originalPermission. If both are null, ClientReview gets
    // null, as in prepare.
    var permission = approvedScope?.PermissionId ?? originalPermission;
    var original = ClientReview(db, tx, delivery, credential, now, permission, serviceUntil);
    var review = NewHandshakeReview(request, original, approvedScope, serviceUntil);
    // The digest is recomputed from current state. If the request, client review, scope or service
    // limit differ from what was prepared, the digests differ and nothing is issued.
    if (review.ReviewDigest != reviewDigest) throw HandshakeFault(
      "browser_handshake_review_changed", "申请、原客户、许可或连接已变化；不静默批准新范围。", 409);
    // The access expiry argument is serviceUntil when given, else the request's own expiry.
    var access = IssueClientAccessInTransaction(db, tx, delivery, credential, clientId,
      review.Access.ReviewDigest, "handshake-" + reference, now,
      serviceUntil ?? request.ExpiresAt, permission, serviceUntil);
    // The update only matches a row that is still unapproved and undelivered, so of two concurrent
    // approvals only one can record. The other sees zero rows changed and faults.
    if (Run(db, tx,
      "UPDATE browser_handshake_requests SET client_id=$client,approved_review_json=$review,delivery_ref=$delivery " +
      "WHERE request_ref=$ref AND approved_review_json IS NULL AND delivery_ref IS NULL",
      ("$client", clientId), ("$review", JsonSerializer.Serialize(review, NodeJson.Options)),
      ("$delivery", access.DeliveryReference), ("$ref", reference)) != 1)
      throw HandshakeFault("browser_handshake_review_changed", "这项原申请已经变化，不重复签发。", 409);
    // The row is reread so the returned status reflects the values just written.
    return HandshakeStatus(db, tx, RequireHandshakeRequest(db, tx, reference), now);
  }

  /// <summary>
  /// The cookie is validated and digested before the transaction, and the request is found by that
  /// digest, so only the browser holding the cookie can complete. The delivery must belong to the
  /// approved client and carry the approved access digest. An existing session is returned as-is,
  /// which makes completion repeatable. Otherwise it checks scope with calls required, claims the
  /// access and pairs a new session.
  /// </summary>
  internal BrowserSession CompleteBrowserHandshake(string cookie)
  {
    EnsureBrowserSchema();
    var digest = BrowserHandshakeCookieDigest(cookie);
    return access.Transaction<BrowserSession>((db, tx) =>
    {
      var now = DateTimeOffset.UtcNow;
      var request = HandshakeRequest(db, tx, "cookie_digest=$value", digest)
        ?? throw HandshakeFault("browser_handshake_unavailable", "当前浏览器没有这项原连接申请。", 403);
      AssertHandshakeBinding(db, tx, request, now);
      if (request.ClientId is null || request.ApprovedReview is null || request.DeliveryReference is null)
        throw HandshakeFault("browser_handshake_not_approved", "这项浏览器申请尚未得到本人准确批准。", 403);
      var review = ApprovedHandshakeReview(db, tx, request, request.ClientId, now);
      var delivery = ClientDelivery(db, tx, "a.delivery_ref=$value", request.DeliveryReference)
        ?? throw StorageFault();
      if (delivery.Principal != request.ClientId || delivery.Digest != review.Access.ReviewDigest)
        throw StorageFault();
      if (delivery.Session is not null)
      {
        var existing = BrowserIdentityInTransaction(db, tx, delivery.Session, now);
        if (existing.PrincipalId != request.ClientId) throw BrowserFault();
        return existing;
      }
      AssertClientAccessScope(db, tx, review.Access, now, true);
      var claim = ClaimClientAccessInTransaction(db, tx, delivery, delivery.Reference, request.ClientId, request.BindingId, now);
      var session = PairBrowserInTransaction(db, tx, claim.Code, now);
      if (session.PrincipalId != request.ClientId) throw BrowserFault();
      return session;
    });
  }

  /// <summary>
  /// Checks run in a fixed order: expiry, then binding, then pending, then review validity, then
  /// delivery state. Binding or review failures become states instead of faults, so listing does
  /// not abort on one bad row. For example, an approved request whose access has expired reports
  /// expired even if the binding also changed.
  /// </summary>
  private BrowserHandshakeStatus HandshakeStatus(
    SqliteConnection db, SqliteTransaction tx, BrowserHandshakeRow request, DateTimeOffset now)
  {
    // An approved request expires with its issued access rather than with the request row.
    var expiry = request.ApprovedReview?.Access.ExpiresAt ?? request.ExpiresAt;
    if (expiry <= now) return Status("expired");
    try { AssertHandshakeBinding(db, tx, request, now); }
    catch (NodeFault) { return Status("binding_unavailable"); }
    if (request.ApprovedReview is null)
    {
      if (request.ClientId is not null || request.DeliveryReference is not null) throw StorageFault();
      return Status("pending");
    }
    try { ApprovedHandshakeReview(db, tx, request, request.ClientId ?? throw StorageFault(), now); }
    catch (NodeFault) { return Status("authorization_unavailable"); }
    var delivery = ClientDelivery(db, tx, "a.delivery_ref=$value",
      request.DeliveryReference ?? throw StorageFault()) ?? throw StorageFault();
    var access = DeliveryMetadata(delivery, replay: true, now);
    // Delivery states this switch does not know map to delivery_outcome_unknown.
    return access.State switch
    {
      "protected_delivery_ready" => Status("approved"),
      "session_established" => Status("session_established", true, delivery.SessionExpires),
      "session_revoked" => Status("session_revoked"),
      "session_expired" or "invitation_expired" => Status("expired"),
      "invitation_retired_or_consumed" => Status("revoked"),
      _ => Status("delivery_outcome_unknown")
    };
    // Local helper so every branch builds its status from the same request.
    BrowserHandshakeStatus Status(string state, bool session = false, DateTimeOffset? until = null)
      => BuildHandshakeStatus(request, state, session, until);
  }

  /// <summary>
  /// Recomputes the digest from the stored access, scope and service expiry and compares it, along
  /// with client, reference and expiry, to the stored review. Any stored JSON that no longer hashes
  /// the same, or a different client, is a 403. The access scope is then rechecked without
  /// requiring calls.
  /// </summary>
  private BrowserHandshakeReview ApprovedHandshakeReview(
    SqliteConnection db, SqliteTransaction tx, BrowserHandshakeRow request,
    string clientId, DateTimeOffset now)
  {
    var approved = request.ApprovedReview ?? throw StorageFault();
    var computed = NewHandshakeReview(request, approved.Access,
      approved.ApprovedScope, approved.ServiceExpiresAt);
    if (request.ClientId != clientId || approved.Access.ClientId != clientId
      || approved.RequestRef != request.Reference
      || approved.ExpiresAt != computed.ExpiresAt || approved.ReviewDigest != computed.ReviewDigest)
      throw HandshakeFault("browser_handshake_client_mismatch", "原申请只属于已经批准的准确客户。", 403);
    AssertClientAccessScope(db, tx, approved.Access, now, requireCalls: false);
    return approved;
  }

  private static BrowserHandshakeReview NewHandshakeReview(
    BrowserHandshakeRow request, ClientAccessReview original,
    ClientScopeReview? approvedScope = null, DateTimeOffset? serviceUntil = null)
  {
    // The expiry is the earlier of the service limit (or request expiry) and the access expiry.
    // For example, a request ending at 10:30 with access ending at 10:20 gives 10:20.
    var expiry = new[] { serviceUntil ?? request.ExpiresAt, original.ExpiresAt }.Min();
    // The payload shape depends on which optional values exist, so absent ones add no fields. With
    // no scope, serviceUntil is left out of the digest even if given. The digest always binds the
    // reference, original review, expiry and cookie digest.
    var payload = approvedScope is null ? JsonSerializer.SerializeToUtf8Bytes(
      new { request.Reference, original, expiresAt = expiry, request.CookieDigest }, NodeJson.Options)
      : serviceUntil is null ? JsonSerializer.SerializeToUtf8Bytes(new
      { request.Reference, original, expiresAt = expiry, request.CookieDigest, approvedScope },
      NodeJson.Options) : JsonSerializer.SerializeToUtf8Bytes(new
      { request.Reference, original, expiresAt = expiry, request.CookieDigest, approvedScope, serviceUntil },
      NodeJson.Options);
    return new(request.Reference, original, expiry, Digest(payload), false, approvedScope, serviceUntil);
  }

  /// <summary>
  /// Expiry precedence is approved access, then serviceUntil, then the request. The binding must
  /// keep the same id and revision and last at least until that expiry, and equal times pass.
  /// </summary>
  private void AssertHandshakeBinding(
    SqliteConnection db, SqliteTransaction tx, BrowserHandshakeRow request,
    DateTimeOffset now, DateTimeOffset? serviceUntil = null)
  {
    var expiry = request.ApprovedReview?.Access.ExpiresAt ?? serviceUntil ?? request.ExpiresAt;
    if (expiry <= now) throw HandshakeFault("browser_handshake_expired", "原浏览器申请已到期，不自动续期或换身份。", 409);
    var binding = ClientAccessBinding(db, tx, now);
    if (binding.BindingId != request.BindingId || binding.EndpointRevision != request.Revision
      || binding.ExpiresAt < expiry) throw HandshakeFault(
      "browser_handshake_binding_changed", "原连接已改变，不把旧申请交给新连接。", 409);
  }

  /// <summary>
  /// The condition text is spliced into the SQL, and only the value is bound as a parameter. Stored
  /// review JSON that deserializes to null is a storage fault.
  /// </summary>
  private static BrowserHandshakeRow? HandshakeRequest(
    SqliteConnection db, SqliteTransaction tx, string condition, string value)
  {
    using var command = Sql(db, tx,
      "SELECT request_ref,cookie_digest,binding_id,endpoint_revision,created_at_ms,expires_at_ms,client_id,approved_review_json,delivery_ref " +
      $"FROM browser_handshake_requests WHERE {condition}", ("$value", value));
    using var reader = command.ExecuteReader();
    return !reader.Read() ? null : new(reader.GetString(0), reader.GetString(1), reader.GetString(2),
      reader.GetInt64(3), DateTimeOffset.FromUnixTimeMilliseconds(reader.GetInt64(4)),
      DateTimeOffset.FromUnixTimeMilliseconds(reader.GetInt64(5)),
      reader.IsDBNull(6) ? null : reader.GetString(6),
      reader.IsDBNull(7) ? null : JsonSerializer.Deserialize<BrowserHandshakeReview>(reader.GetString(7), NodeJson.Options) ?? throw StorageFault(),
      reader.IsDBNull(8) ? null : reader.GetString(8));
  }

  private static BrowserHandshakeRow RequireHandshakeRequest(
    SqliteConnection db, SqliteTransaction tx, string reference) => HandshakeRequest(db, tx,
    "request_ref=$value", reference) ?? throw HandshakeFault(
    "browser_handshake_unavailable", "没有这项准确的原浏览器申请。", 404);

  /// <summary>
  /// 32 bytes encode to 43 unpadded base64url characters. Adding one '=' and mapping '-' and '_'
  /// back lets standard base64 decode it. Re-encoding must reproduce the cookie exactly, which
  /// rejects non-canonical final characters. Only a digest of the cookie is returned.
  /// </summary>
  private static string BrowserHandshakeCookieDigest(string cookie)
  {
    if (cookie is null || cookie.Length != 43 || cookie.Any(static c =>
      !char.IsAsciiLetterOrDigit(c) && c is not ('-' or '_'))) throw HandshakeFault(
      "browser_handshake_cookie_invalid", "需使用当前正式网页会话，不能用公开申请标识领取。", 403);
    try
    {
      var bytes = Convert.FromBase64String(cookie.Replace('-', '+').Replace('_', '/') + "=");
      if (bytes.Length != 32 || NodeConnectionProof.Encode(bytes) != cookie)
        throw new FormatException();
    }
    catch (FormatException) { throw HandshakeFault("browser_handshake_cookie_invalid", "当前网页请求凭据无效。", 403); }
    return Digest(System.Text.Encoding.ASCII.GetBytes(cookie));
  }

  private static void ValidateBrowserHandshakeReference(string reference)
  {
    // The prefix takes 8 characters, so the nonce after it must be the remaining 32.
    if (reference is null || reference.Length != 40 || !reference.StartsWith("request-", StringComparison.Ordinal)
      || !NodeConnectionProof.IsNonce(reference[8..])) throw HandshakeFault(
      "browser_handshake_reference_invalid", "需使用AI交换的准确非秘密申请标识，不能用URL、路径或客户自报名。", 400);
  }

  /// <summary>
  /// Every handshake fault is marked not retryable and defaults to 409.
  /// </summary>
  private static NodeFault HandshakeFault(
    string code, string message, int status = StatusCodes.Status409Conflict)
    => new(status, code, message, retryable: false, "修正请求后再试。");

  /// <summary>
  /// Creates the tables on every call in its own transaction. They are created in reference order:
  /// handshake requests point at client access delivery refs, which point at invitations and
  /// sessions. The STRICT tables and CHECKs keep flags at 0 or 1.
  /// </summary>
  private void EnsureBrowserSchema() => access.Transaction(static (db, tx) => Run(db, tx,
"""
CREATE TABLE IF NOT EXISTS browser_invitations(
    code_digest TEXT PRIMARY KEY,principal_id TEXT NOT NULL REFERENCES principals(principal_id),
    credential BLOB NOT NULL,expires_at_ms INTEGER NOT NULL,session_until_ms INTEGER NOT NULL,used INTEGER NOT NULL CHECK(used IN(0,1))) STRICT;
CREATE TABLE IF NOT EXISTS browser_sessions(
    session_id TEXT PRIMARY KEY,principal_id TEXT NOT NULL REFERENCES principals(principal_id),credential BLOB NOT NULL,
    expires_at_ms INTEGER NOT NULL,revoked INTEGER NOT NULL CHECK(revoked IN(0,1))) STRICT;
CREATE TABLE IF NOT EXISTS browser_drafts(
    plan_id TEXT PRIMARY KEY,principal_id TEXT NOT NULL REFERENCES principals(principal_id),request_key TEXT NOT NULL,
    body_digest TEXT NOT NULL,input_bytes BLOB NOT NULL,service_id TEXT NOT NULL,permission_id TEXT NOT NULL,
    expires_at_ms INTEGER NOT NULL,plan_json TEXT,approved INTEGER NOT NULL CHECK(approved IN(0,1)),
    UNIQUE(principal_id,request_key)) STRICT;
CREATE TABLE IF NOT EXISTS browser_client_access(
    request_id TEXT PRIMARY KEY,delivery_ref TEXT NOT NULL UNIQUE,principal_id TEXT NOT NULL REFERENCES principals(principal_id),
    review_digest TEXT NOT NULL,review_json TEXT NOT NULL,code_digest TEXT NOT NULL UNIQUE REFERENCES browser_invitations(code_digest),
    protected_delivery BLOB NOT NULL,expires_at_ms INTEGER NOT NULL,claimed INTEGER NOT NULL CHECK(claimed IN(0,1)),
    session_id TEXT UNIQUE REFERENCES browser_sessions(session_id)) STRICT;
CREATE TABLE IF NOT EXISTS browser_handshake_requests(
    request_ref TEXT PRIMARY KEY,cookie_digest TEXT NOT NULL UNIQUE,binding_id TEXT NOT NULL,endpoint_revision INTEGER NOT NULL,
    created_at_ms INTEGER NOT NULL,expires_at_ms INTEGER NOT NULL,client_id TEXT REFERENCES principals(principal_id),
    approved_review_json TEXT,delivery_ref TEXT UNIQUE REFERENCES browser_client_access(delivery_ref)) STRICT;
""", Array.Empty<(string, object?)>()));

  /// <summary>
  /// Uses the delivery's own expiry as the approved limit.
  /// </summary>
  public BrowserInvitation IssueBrowserInvitation(CredentialDelivery delivery)
  {
    EnsureBrowserSchema();
    var credential = ReadBrowserCredential(delivery);
    return access.Transaction<BrowserInvitation>((db, tx) => InsertBrowserInvitation(
      db, tx, delivery, credential, DateTimeOffset.UtcNow, delivery.ExpiresAt));
  }

  /// <summary>
  /// The path must sit under credential-delivery/ and hold exactly 43 bytes. The byte buffer is
  /// zeroed once the string is made.
  /// </summary>
  private string ReadBrowserCredential(CredentialDelivery delivery)
  {
    var path = root.PathOf(delivery.RelativeDeliveryFile);
    if (!delivery.RelativeDeliveryFile.StartsWith("credential-delivery/", StringComparison.Ordinal)) throw BrowserFault();
    using var read = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
    ExecutionArtifactCollector.ValidatePinnedLocalFile(read, path);
    if (read.Length != 43) throw BrowserFault();
    var bytes = new byte[43];
    read.ReadExactly(bytes);
    try { return System.Text.Encoding.ASCII.GetString(bytes); }
    finally { CryptographicOperations.ZeroMemory(bytes); }
  }

  private BrowserInvitation InsertBrowserInvitation(
    SqliteConnection db, SqliteTransaction tx, CredentialDelivery delivery,
    string credential, DateTimeOffset clock, DateTimeOffset approvedUntil,
    DateTimeOffset? invitationUntil = null)
  {
    // 12 random bytes become 24 lowercase hex characters, which is the length PairBrowser
    // requires.
    var code = Convert.ToHexString(RandomNumberGenerator.GetBytes(12)).ToLowerInvariant();
    // Takes the earliest of five minutes, the delivery, the approval and any invitation limit,
    // truncated to whole milliseconds to match stored values. For example, with the clock at 10:00
    // and a delivery ending at 10:03, the invitation ends at 10:03.
    var expires = DateTimeOffset.FromUnixTimeMilliseconds(new[] { clock.AddMinutes(5),
      delivery.ExpiresAt, approvedUntil, invitationUntil ?? DateTimeOffset.MaxValue }
      .Min().ToUnixTimeMilliseconds());
    if (expires <= clock) throw BrowserFault();
    // The credential must authenticate as the delivery's principal and epoch.
    var identity = access.AuthenticateInTransaction(db, tx, credential, clock);
    if (identity.PrincipalId != delivery.PrincipalId || identity.CredentialEpoch != delivery.CredentialEpoch)
      throw BrowserFault();
    // Retires earlier unused invitations so each principal has at most one open invitation.
    Run(db, tx, "UPDATE browser_invitations SET used=1 WHERE principal_id=$p AND used=0", ("$p", identity.PrincipalId));
    // Stores only a digest of the code and a protected credential. Session length is capped at the
    // earlier of the delivery and approval expiries.
    Run(db, tx, "INSERT INTO browser_invitations VALUES($hash,$p,$credential,$expiry,$session,0)",
      ("$hash", Digest(System.Text.Encoding.ASCII.GetBytes(code))), ("$p", identity.PrincipalId),
      ("$credential", root.ProtectBrowserCredential(credential)),
      ("$expiry", expires.ToUnixTimeMilliseconds()),
      ("$session", new[] { delivery.ExpiresAt, approvedUntil }.Min().ToUnixTimeMilliseconds()));
    return new(code, expires, delivery.PrincipalId);
  }

  /// <summary>
  /// Checks code shape before opening the transaction; 24 hex characters match what
  /// InsertBrowserInvitation issues.
  /// </summary>
  internal BrowserSession PairBrowser(string code)
  {
    EnsureBrowserSchema();
    if (code.Length != 24 || code.Any(static c => !char.IsAsciiHexDigit(c)))
      throw BrowserFault();
    return access.Transaction<BrowserSession>((db, tx) => PairBrowserInTransaction(
      db, tx, code, DateTimeOffset.UtcNow));
  }
}
