/*
 * Keeps signed directory publications in SQLite and mirrors them into the existing services and
 * changes tables. Publish, UpdateAvailability and Withdraw each open their own connection and
 * transaction and run Start first, which checks the request key, the publisher identity, replays
 * and ownership. Each then writes its rows and ends in Finish, which appends a sync-feed row,
 * stores the idempotency response and commits. Get and Search read through ReadSelected and GetIn.
 * These may swap in a revision chosen by CatalogStore, rebuilt from the signed sync history, and
 * attach availability that is still current. Changes pages the directory_sync feed by its
 * autoincrement cursor.
 */
namespace DaldeLio;
using Microsoft.Data.Sqlite;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

/// <summary>
/// Holds no mutable state besides its two readonly fields, so the SQLite transactions opened per
/// call are what keep concurrent writes consistent.
/// </summary>
public sealed class DirectoryPublications
{
  /// <summary>
  /// Source of connections and of the shared ownership and site checks used by the write and read
  /// paths.
  /// </summary>
  private readonly Store store;
  /// <summary>
  /// Upper bound on the total row count of services; it is checked only in Publish, and only when a
  /// brand-new services row would be created.
  /// </summary>
  private readonly int maxServices;
  /// <summary>
  /// Creates the publication tables in one transaction and refuses to start unless the stored
  /// schema marker equals "1". The availability CHECK caps effective expiry at the source expiry
  /// and at 180000 ms after receipt, the same 180 s cap computed in UpdateAvailability.
  /// </summary>
  public DirectoryPublications(Store store, int maxServices)
  {
    this.store = store;
    this.maxServices = maxServices;
    using SqliteConnection d = store.Open();
    using SqliteTransaction tx = d.BeginTransaction();
    using SqliteCommand c = Store.Cmd(d, @"CREATE TABLE IF NOT EXISTS directory_records(
 id TEXT PRIMARY KEY REFERENCES services(id),publisher TEXT NOT NULL,
 revision INTEGER NOT NULL CHECK(revision>=1),service_version TEXT NOT NULL,
 card_json TEXT NOT NULL CHECK(json_valid(card_json)),record_jws TEXT NOT NULL,
 pricing_revision INTEGER NOT NULL,pricing_json TEXT NOT NULL,
 withdrawn INTEGER NOT NULL DEFAULT 0 CHECK(withdrawn IN(0,1)));
CREATE TABLE IF NOT EXISTS directory_availability(
 id TEXT PRIMARY KEY REFERENCES directory_records(id),epoch TEXT NOT NULL,seq INTEGER NOT NULL CHECK(seq>=1),
 observed_ms INTEGER NOT NULL,source_expiry_ms INTEGER NOT NULL,received_ms INTEGER NOT NULL,
 effective_expiry_ms INTEGER NOT NULL,state TEXT NOT NULL,payload_hash TEXT NOT NULL,
 payload_json TEXT NOT NULL CHECK(json_valid(payload_json)),record_jws TEXT NOT NULL,
 CHECK(effective_expiry_ms<=source_expiry_ms AND effective_expiry_ms<=received_ms+180000));
CREATE TABLE IF NOT EXISTS directory_retired_epochs(id TEXT NOT NULL REFERENCES directory_records(id),epoch TEXT NOT NULL,PRIMARY KEY(id,epoch));
CREATE TABLE IF NOT EXISTS directory_price_history(id TEXT NOT NULL REFERENCES directory_records(id),revision INTEGER NOT NULL,pricing_json TEXT NOT NULL,record_jws TEXT NOT NULL,PRIMARY KEY(id,revision));
CREATE TABLE IF NOT EXISTS directory_requests(issuer TEXT NOT NULL,operation TEXT NOT NULL,request_key TEXT NOT NULL,digest TEXT NOT NULL,response TEXT NOT NULL,PRIMARY KEY(issuer,operation,request_key));
CREATE TABLE IF NOT EXISTS directory_sync(cursor INTEGER PRIMARY KEY AUTOINCREMENT,id TEXT NOT NULL REFERENCES directory_records(id),kind TEXT NOT NULL,revision INTEGER NOT NULL,record_jws TEXT NOT NULL,received_at TEXT NOT NULL);
INSERT OR IGNORE INTO meta VALUES('directory_publication_schema','1');");
    // Microsoft.Data.Sqlite requires a command on a connection with an open transaction to carry
    // that transaction, which is why every command in this class sets Transaction before
    // executing.
    c.Transaction = tx; c.ExecuteNonQuery();
    using SqliteCommand version = Store.Cmd(d, "SELECT v FROM meta WHERE k='directory_publication_schema'"); version.Transaction = tx;
    // INSERT OR IGNORE leaves an existing marker untouched, so a database already marked with
    // another value fails here, and the uncommitted DDL is rolled back when tx is disposed.
    if ((string?)version.ExecuteScalar() != "1") throw new InvalidOperationException("Unsupported publication schema.");
    tx.Commit();
  }
  /// <summary>
  /// Throws KeyNotFoundException when the property is absent and InvalidOperationException when it
  /// is not a string or null; a JSON null yields null despite the suppression.
  /// </summary>
  private static string Text(JsonElement e, string name) => e.GetProperty(name).GetString()!;
  /// <summary>
  /// Reads the number as decimal and truncates toward zero, so 2.9 becomes 2; values outside the
  /// long range throw OverflowException.
  /// </summary>
  private static long Num(JsonElement e, string name) => (long)e.GetProperty(name).GetDecimal();
  /// <summary>
  /// Parses with the invariant culture; an offset in the text is honoured, so comparisons against
  /// now are instant-based.
  /// </summary>
  private static DateTimeOffset Time(JsonElement e, string name) => DateTimeOffset.Parse(Text(e, name), CultureInfo.InvariantCulture);
  /// <summary>
  /// Round-trip ISO form of the UTC instant, ending in Z, used for every text timestamp this class
  /// writes.
  /// </summary>
  private static string Stamp(DateTimeOffset now) => now.UtcDateTime.ToString("O", CultureInfo.InvariantCulture);
  /// <summary>
  /// Builds, and does not throw, a 409 fault; callers write throw Conflict(code), with
  /// version_conflict as the default code.
  /// </summary>
  private static ApiFault Conflict(string code = "version_conflict") => new(409, code, "签名公告或状态已变化，请先读取当前版本。");
  /// <summary>
  /// Snapshot of a directory_records row; Revision counts signed publications and withdrawals and
  /// is distinct from services.version. Card is cloned so it outlives the reader.
  /// </summary>
  private sealed record Current(string Publisher, long Revision, string ServiceVersion, string PriceJson, long PriceRevision, bool Withdrawn, JsonElement Card);
  /// <summary>
  /// Scopes idempotency rows per kind and service, for example "availability:svc1", so one key can
  /// be reused across different services or kinds.
  /// </summary>
  private static string Operation(string kind, string id) => $"{kind}:{id}";
  /// <summary>
  /// Accepts 8 to 128 characters drawn from ASCII letters, digits and - . : _; for example
  /// "req-0001" passes, "abc" fails on length and "req 0001" fails on the space.
  /// </summary>
  public static void ValidateKey(string key) { if (key.Length is < 8 or > 128 || key.Any(c => !char.IsAsciiLetterOrDigit(c) && c is not ('-' or '.' or ':' or '_'))) throw new ApiFault(400, "invalid_idempotency_key", "需要 8–128 位安全 ASCII 请求标识。"); }
  /// <summary>
  /// Returns null when the service has no native record yet; Start relies on that to tell first
  /// publications apart.
  /// </summary>
  private Current? Read(SqliteConnection d, SqliteTransaction tx, string id)
  {
    using SqliteCommand c = Store.Cmd(d, "SELECT publisher,revision,service_version,pricing_json,pricing_revision,withdrawn,card_json FROM directory_records WHERE id=$id", ("$id", id));
    c.Transaction = tx; using SqliteDataReader r = c.ExecuteReader();
    // withdrawn is stored as 0 or 1 and read back as a bool.
    return !r.Read() ? null : new Current(r.GetString(0), r.GetInt64(1), r.GetString(2), r.GetString(3), r.GetInt64(4), r.GetInt32(5) != 0, JsonDocument.Parse(r.GetString(6)).RootElement.Clone());
  }
  /// <summary>
  /// Shared preflight for all three writes. A non-null return is a stored response for a repeated
  /// request; null means proceed, with current and digest handed back through the out parameters.
  /// Identity and publisher-key checks run before the replay lookup, so a revoked publisher cannot
  /// replay either. Ownership and revision checks run after it, so a genuine replay still succeeds
  /// after later state changes.
  /// </summary>
  private NativeDirectoryAck? Start(SqliteConnection d, SqliteTransaction tx, string id, string issuer, string kind, string key, byte[] body, VerifiedDirectoryRecord record, long expected, out Current? current, out string digest)
  {
    ValidateKey(key);
    // The signed record must name the calling issuer, and its purpose must equal the operation
    // kind: service-card, availability or withdraw.
    if (record.Issuer != issuer || record.Purpose != kind) throw new ApiFault(403, "identity_mismatch", "声明身份或用途不匹配。");
    using SqliteCommand pk = Store.Cmd(d, "SELECT public_key FROM publishers WHERE id=$id AND enabled=1", ("$id", issuer)); pk.Transaction = tx;
    // The publisher must be enabled, and the lowercase hex SHA-256 of its stored public_key text
    // (UTF-8) must equal the hash bound into the verified record; otherwise the call fails with
    // 401.
    if (pk.ExecuteScalar() is not string stored || Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(stored))).ToLowerInvariant() != record.PublicKeySha256) throw new ApiFault(401, "publisher_revoked", "发布身份已撤销。");
    // Hashing the exact request bytes means reusing a key with a body that differs by even one
    // byte is reported as replay_mismatch.
    digest = Convert.ToHexString(SHA256.HashData(body)).ToLowerInvariant();
    current = Read(d, tx, id);
    using (SqliteCommand replay = Store.Cmd(d, "SELECT digest,response FROM directory_requests WHERE issuer=$issuer AND operation=$operation AND request_key=$key", ("$issuer", issuer), ("$operation", Operation(kind, id)), ("$key", key)))
    {
      replay.Transaction = tx; using SqliteDataReader row = replay.ExecuteReader();
      // Returns the response stored by Finish, flagged Replayed, without writing anything; the
      // transaction is disposed uncommitted.
      if (row.Read()) { if (row.GetString(0) != digest) throw Conflict("replay_mismatch"); return JsonSerializer.Deserialize<NativeDirectoryAck>(row.GetString(1), Json.Options)! with { Replayed = true }; }
    }
    Store.AssertPublisherControl(d, tx, id, issuer, true);
    // An existing services row must belong to the issuer and must not be withdrawn.
    using (SqliteCommand owner = Store.Cmd(d, "SELECT provider,version,withdrawn FROM services WHERE id=$id", ("$id", id)))
    {
      owner.Transaction = tx; using SqliteDataReader row = owner.ExecuteReader();
      if (row.Read())
      {
        if (row.GetString(0) != issuer) throw new ApiFault(403, "not_owner", "无权修改其他发布者的公告。");
        if (row.GetInt32(2) != 0) throw new ApiFault(410, "withdrawn", "公告已撤回。");
        // When a service exists without a native record yet, the first signed card must name the
        // services version as expected, for example expected 3 when services.version is 3.
        if (current is null && kind == "service-card" && expected != row.GetInt64(1)) throw Conflict("version_conflict");
      }
      else if (kind != "service-card") throw new ApiFault(404, "not_found", "没有此签名公告。");
    }
    // Runs after the ownership checks and before the checks against the native record.
    store.AssertSiteAllowed(d, tx, id, issuer);
    // These checks apply to the native record itself; its publisher is fixed at first insert and
    // never updated.
    if (current is not null && current.Publisher != issuer) throw new ApiFault(403, "not_owner", "公告控制权不匹配。");
    if (current?.Withdrawn == true) throw new ApiFault(410, "withdrawn", "公告已撤回。");
    // Expected must equal the stored revision; with revision 3, a caller must send expected 3, and
    // Publish then requires record_revision 4.
    if (current is not null && current.Revision != expected) throw Conflict("version_conflict");
    // Availability and withdraw are only possible once a signed card has created the native
    // record.
    if (current is null && kind != "service-card") throw new ApiFault(409, "native_record_required", "请先明确发布完整签名公告。");
    return null;
  }
  /// <summary>
  /// Completes every non-replayed write: it optionally appends to the sync feed, stores the
  /// response under the idempotency key, and commits. Callers must finish all of their own writes
  /// first. The sync kind for a card is recorded as "upsert", which is what ReadSelected and its
  /// history lookup search for.
  /// </summary>
  private NativeDirectoryAck Finish(SqliteConnection d, SqliteTransaction tx, string id, string issuer, string kind, string key, string digest, long revision, string jws, DateTimeOffset now, bool addChange = true, bool replayed = false)
  {
    if (addChange)
    {
      using SqliteCommand change = Store.Cmd(d, "INSERT INTO directory_sync(id,kind,revision,record_jws,received_at) VALUES($id,$kind,$revision,$jws,$at)",
        ("$id", id), ("$kind", kind == "service-card" ? "upsert" : kind), ("$revision", revision), ("$jws", jws), ("$at", Stamp(now))); change.Transaction = tx; change.ExecuteNonQuery();
    }
    // This ack, serialized, is exactly what a later request with the same key and body gets back
    // from Start.
    NativeDirectoryAck ack = new(id, revision, true, replayed);
    using SqliteCommand c = Store.Cmd(d, "INSERT INTO directory_requests VALUES($issuer,$operation,$key,$digest,$response)", ("$issuer", issuer), ("$operation", Operation(kind, id)), ("$key", key), ("$digest", digest), ("$response", Json.String(ack)));
    c.Transaction = tx; c.ExecuteNonQuery(); tx.Commit(); return ack;
  }
  /// <summary>
  /// Reads a JSON array of strings; a non-array property throws InvalidOperationException.
  /// </summary>
  private static string[] Strings(JsonElement e, string key) => e.GetProperty(key).EnumerateArray().Select(x => x.GetString()!).ToArray();
  /// <summary>
  /// Maps a signed record onto the legacy Card fields and validates it with Rules. Any validation
  /// fault becomes 422 legacy_projection_limit, so records that cannot fit the legacy limits are
  /// refused before any database work.
  /// </summary>
  private static Card HumanCard(JsonElement c, string issuer, string id, string projectionOrigin)
  {
    JsonElement p = c.GetProperty("pricing"); JsonElement amount = p.GetProperty("amount");
    // quote_required becomes "quote". A null amount gives an empty currency and a null
    // AmountMinor, and includes and excludes are joined one entry per line.
    Price price = new() { Mode = Text(p, "mode") == "quote_required" ? "quote" : Text(p, "mode"), Unit = Text(p, "unit"), Currency = amount.ValueKind == JsonValueKind.Null ? "" : Text(amount, "currency"), AmountMinor = amount.ValueKind == JsonValueKind.Null ? null : Num(amount, "amount_minor"), Includes = string.Join("\n", Strings(p, "includes")), Excludes = string.Join("\n", Strings(p, "excludes")), Formula = p.GetProperty("formula_ref").ValueKind == JsonValueKind.Null ? null : Text(p, "formula_ref"), ValidUntil = p.GetProperty("valid_until").ValueKind == JsonValueKind.Null ? null : Text(p, "valid_until") };
    // Summary and the single Inputs entry both come from input_summary, Tags come from actions,
    // and availability starts as "unknown" with a 180 s status TTL.
    Card card = new()
    { ServiceId = id, ProviderId = issuer, ProviderName = Text(c, "provider_id"), ExecutionProvider = Text(c, "execution_provider_id"),
      WorkId = c.GetProperty("work_id").ValueKind == JsonValueKind.Null ? null : Text(c, "work_id"), Title = Text(c, "title"),
      Summary = Text(c, "input_summary"), Description = Text(c, "description"), Category = Text(c, "category"), RuntimeKind = Text(c, "execution_mode"),
      Tags = Strings(c, "actions"), Inputs = [Text(c, "input_summary")], Outputs = [Text(c, "output_summary")], Limitations = Strings(c, "limitations"),
      Pricing = price, Availability = "unknown", StatusTtlSeconds = 180, SourceUrl = Text(c, "public_page_url"),
      DataPolicy = "声明的数据接收方：" + string.Join("、", Strings(c, "data_recipients")),
      Protection = "提供者自报核验说明：" + Text(c, "verification_summary"),
      AvailabilityNote = "签名证明公告控制权；不证明实名、资质、履约或交易担保。" };
    try { Rules.Validate(card, issuer, id, projectionOrigin, true); } catch (ApiFault e) { throw new ApiFault(422, "legacy_projection_limit", "公告不能无损映射到现站字段限制：" + e.Message); }
    return card;
  }
  /// <summary>
  /// Validates the record and builds the legacy card before opening the database, then runs Start.
  /// New and existing records follow separate capacity and pricing rules, and the services,
  /// directory_records, price-history, availability-expiry, change and sync rows are all written in
  /// one transaction.
  /// </summary>
  public NativeDirectoryAck Publish(string id, string issuer, string key, byte[] requestBytes, long expected, VerifiedDirectoryRecord record, DateTimeOffset? clock = null, string? projectionOrigin = null)
  {
    DateTimeOffset now = clock ?? DateTimeOffset.UtcNow;
    JsonElement p = record.Payload, c = p.GetProperty("record");
    // The id must satisfy the legacy short-id pattern because the same id keys the services row.
    if (!Rules.IdRegex().IsMatch(id)) throw new ApiFault(422, "legacy_projection_limit", "现站服务标识须符合既有短标识规则。");
    // Each publication advances the revision by exactly one: expected 0 for a first card means
    // record_revision must be 1.
    if (Num(c, "record_revision") != expected + 1) throw Conflict("version_conflict");
    // Allows up to 30 s of clock skew; an issued_at at now plus 31 s is rejected.
    if (Time(p, "issued_at") > now.AddSeconds(30) || Time(c, "updated_at") > now.AddSeconds(30)) throw new ApiFault(400, "future_record", "来源时间超过容差。");
    // The default origin applies when no projection origin is configured.
    string origin = projectionOrigin ?? "https://directory-projection.invalid";
    // The origin must be absolute http or https with no user info, query or fragment and a root
    // path; plain http is accepted only for loopback hosts. A failure here is an
    // ArgumentException, not an API fault.
    if (!Uri.TryCreate(origin, UriKind.Absolute, out Uri? projectionUri) || projectionUri.Scheme is not ("http" or "https") || projectionUri.UserInfo.Length != 0 || projectionUri.AbsolutePath != "/" || projectionUri.Query.Length != 0 || projectionUri.Fragment.Length != 0 || (projectionUri.Scheme == "http" && !projectionUri.IsLoopback))
      throw new ArgumentException("Projection requires the configured HTTP loopback or HTTPS origin.", nameof(projectionOrigin));
    Card card = HumanCard(c, issuer, id, origin);
    JsonElement pr = c.GetProperty("pricing");
    // The raw pricing JSON is stored verbatim so that later comparisons and history keep the
    // signed text.
    long priceRevision = Num(pr, "revision"); string priceJson = pr.GetRawText();
    using SqliteConnection d = store.Open(); using SqliteTransaction tx = d.BeginTransaction();
    NativeDirectoryAck? duplicate = Start(d, tx, id, issuer, "service-card", key, requestBytes, record, expected, out Current? old, out string digest);
    // A replay returns before any row is touched.
    if (duplicate is not null) return duplicate;
    if (old is null)
    {
      using SqliteCommand current = Store.Cmd(d, "SELECT version FROM services WHERE id=$id", ("$id", id)); current.Transaction = tx;
      // ExecuteScalar returns null when no services row exists, and a brand-new service must be
      // published with expected 0.
      object? version = current.ExecuteScalar(); if (version is null && expected != 0) throw Conflict("version_conflict");
      using SqliteCommand capacity = Store.Cmd(d, "SELECT COUNT(*) FROM services"); capacity.Transaction = tx;
      // The count includes withdrawn services; with maxServices 100 and 100 rows present, a new id
      // is refused with 429.
      if (version is null && (long)capacity.ExecuteScalar()! >= maxServices) throw new ApiFault(429, "capacity_limit", "公告数量达到上限。");
      // A first native record must start its pricing at revision 1.
      if (priceRevision != 1) throw Conflict("pricing_revision_conflict");
    }
    else
    {
      // The pricing objects are compared with their revision fields removed. Unchanged pricing
      // must keep the old revision and changed pricing must advance it by one: from revision 2, an
      // identical price sends 2 and a new amount sends 3.
      JsonObject oldPrice = JsonNode.Parse(old.PriceJson)!.AsObject(), newPrice = JsonNode.Parse(priceJson)!.AsObject(); oldPrice.Remove("revision"); newPrice.Remove("revision");
      bool same = JsonNode.DeepEquals(oldPrice, newPrice);
      if (priceRevision != (same ? old.PriceRevision : old.PriceRevision + 1)) throw Conflict("pricing_revision_conflict");
    }
    Store.PreservePublicLayout(d, tx, id);
    // A new row starts at version 1 and status_version 0. On conflict only body, version and
    // updated change, so the provider and withdrawn columns stay as they were.
    using (SqliteCommand service = Store.Cmd(d, "INSERT INTO services(id,provider,body,version,status_version,updated,status_at,withdrawn) VALUES($id,$issuer,$body,1,0,$now,$now,0) ON CONFLICT(id) DO UPDATE SET body=$body,version=version+1,updated=$now",
      ("$id", id), ("$issuer", issuer), ("$body", Json.String(card)), ("$now", Stamp(now)))) { service.Transaction = tx; service.ExecuteNonQuery(); }
    // publisher is written only on insert, and withdrawn keeps its default 0 on insert and is not
    // touched on update.
    using (SqliteCommand rec = Store.Cmd(d, "INSERT INTO directory_records(id,publisher,revision,service_version,card_json,record_jws,pricing_revision,pricing_json) VALUES($id,$publisher,$revision,$version,$json,$jws,$pr,$price) ON CONFLICT(id) DO UPDATE SET revision=$revision,service_version=$version,card_json=$json,record_jws=$jws,pricing_revision=$pr,pricing_json=$price",
      ("$id", id), ("$publisher", issuer), ("$revision", expected + 1), ("$version", Text(c, "service_version")), ("$json", c.GetRawText()), ("$jws", record.Jws), ("$pr", priceRevision), ("$price", priceJson))) { rec.Transaction = tx; rec.ExecuteNonQuery(); }
    // INSERT OR IGNORE keeps the first row for each pricing revision, so republishing unchanged
    // pricing adds no history.
    using (SqliteCommand price = Store.Cmd(d, "INSERT OR IGNORE INTO directory_price_history VALUES($id,$revision,$json,$jws)", ("$id", id), ("$revision", priceRevision), ("$json", priceJson), ("$jws", record.Jws))) { price.Transaction = tx; price.ExecuteNonQuery(); }
    // A new service_version cuts short any stored availability by clamping its effective expiry to
    // now, so status signed for the old version stops counting at once.
    if (old is not null && old.ServiceVersion != Text(c, "service_version"))
    {
      using SqliteCommand expire = Store.Cmd(d, "UPDATE directory_availability SET effective_expiry_ms=MIN(effective_expiry_ms,$now) WHERE id=$id",
        ("$id", id), ("$now", now.ToUnixTimeMilliseconds())); expire.Transaction = tx; expire.ExecuteNonQuery();
    }
    Store.PreservePublicLayout(d, tx, id);
    CatalogStore.TrackPublicationRevision(d, tx, id);
    // Runs after the services update so that the changes row captures the new version.
    LegacyChange(d, tx, id, "signed_card_updated", now);
    // The ack carries the new revision, expected + 1.
    return Finish(d, tx, id, issuer, "service-card", key, digest, expected + 1, record.Jws, now);
  }
  /// <summary>
  /// Validates the availability payload, runs Start, then applies the epoch and sequence rules. It
  /// replaces the single availability row for the service and bumps services.status_version. The
  /// native record's revision is not advanced, so expected stays valid across status updates.
  /// </summary>
  public NativeDirectoryAck UpdateAvailability(string id, string issuer, string key, byte[] requestBytes, long expected, VerifiedDirectoryRecord record, DateTimeOffset? clock = null)
  {
    DateTimeOffset now = clock ?? DateTimeOffset.UtcNow;
    JsonElement p = record.Payload;
    DateTimeOffset observed = Time(p, "observed_at"), expires = Time(p, "expires_at");
    string epoch = Text(p, "node_epoch"); long sequence = Num(p, "seq");
    // observed_at may be at most 30 s ahead, and expires_at must be strictly later than
    // observed_at.
    if (observed > now.AddSeconds(30) || expires <= observed) throw new ApiFault(400, "invalid_source_time", "状态来源时间或有效期不合法。");
    JsonElement tot = p.GetProperty("capacity_total"), av = p.GetProperty("capacity_available");
    // Capacity is compared only when both values are present; available 5 with total 3 is
    // rejected.
    if (tot.ValueKind != JsonValueKind.Null && av.ValueKind != JsonValueKind.Null && Num(p, "capacity_available") > Num(p, "capacity_total")) throw new ApiFault(400, "invalid_capacity", "可用容量不能超过总量。");
    JsonElement min = p.GetProperty("queue_min_seconds"), max = p.GetProperty("queue_max_seconds");
    // The queue range is checked the same way, only when both bounds are present.
    if (min.ValueKind != JsonValueKind.Null && max.ValueKind != JsonValueKind.Null && Num(p, "queue_min_seconds") > Num(p, "queue_max_seconds")) throw new ApiFault(400, "invalid_queue", "排队时间范围不合法。");
    using SqliteConnection d = store.Open(); using SqliteTransaction tx = d.BeginTransaction();
    NativeDirectoryAck? duplicate = Start(d, tx, id, issuer, "availability", key, requestBytes, record, expected, out Current? current, out string digest);
    if (duplicate is not null) return duplicate;
    // current is non-null here because Start refuses availability when no native record exists.
    // The status must be signed for the service version currently stored.
    if (Text(p, "service_version") != current!.ServiceVersion) throw Conflict("service_version_conflict");
    // Once an epoch has been replaced it can never be used again for this service.
    using (SqliteCommand retired = Store.Cmd(d, "SELECT 1 FROM directory_retired_epochs WHERE id=$id AND epoch=$epoch", ("$id", id), ("$epoch", epoch)))
    { retired.Transaction = tx; if (retired.ExecuteScalar() is not null) throw Conflict("retired_epoch"); }
    // When no availability row exists, currentEpoch stays null and the new-epoch branch runs.
    string? currentEpoch = null, currentHash = null, currentState = null; long currentSeq = 0, observedLast = 0, expiryLast = 0;
    using (SqliteCommand previous = Store.Cmd(d, "SELECT epoch,seq,observed_ms,effective_expiry_ms,payload_hash,state FROM directory_availability WHERE id=$id", ("$id", id)))
    { previous.Transaction = tx; using SqliteDataReader row = previous.ExecuteReader(); if (row.Read()) { currentEpoch = row.GetString(0); currentSeq = row.GetInt64(1); observedLast = row.GetInt64(2); expiryLast = row.GetInt64(3); currentHash = row.GetString(4); currentState = row.GetString(5); } }
    if (currentEpoch == epoch)
    {
      // Resending the current sequence is accepted only with the same payload hash. It commits
      // without a sync row, records the ack as replayed under the new key, and leaves the stored
      // status as is.
      if (sequence == currentSeq) { if (record.PayloadSha256 != currentHash) throw Conflict("sequence_mismatch"); return Finish(d, tx, id, issuer, "availability", key, digest, expected, record.Jws, now, false, true); }
      // Gaps are allowed, for example seq 3 then 7, but the sequence and the observed time may
      // never go backwards.
      if (sequence < currentSeq || observed.ToUnixTimeMilliseconds() < observedLast) throw Conflict("stale_sequence");
    }
    else
    {
      // A new epoch must start at sequence 1.
      if (sequence != 1) throw Conflict("epoch_initial_sequence");
      // Switching epochs needs an observed time strictly after the last one. It also needs the old
      // status to have expired, or to have been paused or offline: an old status still valid for
      // 60 s and in any other state blocks the switch.
      if (currentEpoch is not null && (observed.ToUnixTimeMilliseconds() <= observedLast || expiryLast > now.ToUnixTimeMilliseconds() && currentState is not ("paused" or "offline"))) throw Conflict("epoch_transition_not_ready");
      // The replaced epoch is recorded so that later payloads from it fail as retired_epoch.
      if (currentEpoch is not null) { using SqliteCommand retire = Store.Cmd(d, "INSERT INTO directory_retired_epochs VALUES($id,$epoch)", ("$id", id), ("$epoch", currentEpoch)); retire.Transaction = tx; retire.ExecuteNonQuery(); }
    }
    // The effective expiry is the earlier of the source expiry and now plus 180 s: a source expiry
    // 10 minutes out is cut to 180000 ms, while one 60 s out is kept.
    long effective = Math.Min(expires.ToUnixTimeMilliseconds(), now.AddSeconds(180).ToUnixTimeMilliseconds());
    using (SqliteCommand write = Store.Cmd(d, "INSERT INTO directory_availability VALUES($id,$epoch,$seq,$observed,$expires,$received,$effective,$state,$hash,$json,$jws) ON CONFLICT(id) DO UPDATE SET epoch=$epoch,seq=$seq,observed_ms=$observed,source_expiry_ms=$expires,received_ms=$received,effective_expiry_ms=$effective,state=$state,payload_hash=$hash,payload_json=$json,record_jws=$jws",
      ("$id", id), ("$epoch", epoch), ("$seq", sequence), ("$observed", observed.ToUnixTimeMilliseconds()), ("$expires", expires.ToUnixTimeMilliseconds()), ("$received", now.ToUnixTimeMilliseconds()), ("$effective", effective), ("$state", Text(p, "state")), ("$hash", record.PayloadSha256), ("$json", p.GetRawText()), ("$jws", record.Jws)))
    { write.Transaction = tx; write.ExecuteNonQuery(); }
    // The bump lets LegacyChange record a status-only change in the changes table.
    using (SqliteCommand status = Store.Cmd(d, "UPDATE services SET status_version=status_version+1 WHERE id=$id", ("$id", id))) { status.Transaction = tx; status.ExecuteNonQuery(); }
    LegacyChange(d, tx, id, "signed_availability_updated", now);
    // The ack repeats expected because availability leaves the record revision unchanged.
    return Finish(d, tx, id, issuer, "availability", key, digest, expected, record.Jws, now);
  }
  /// <summary>
  /// Withdrawal is itself a signed revision: it advances the native revision by one, marks both the
  /// native record and the services row withdrawn, and leaves card_json in place.
  /// </summary>
  public NativeDirectoryAck Withdraw(string id, string issuer, string key, byte[] requestBytes, long expected, VerifiedDirectoryRecord record, string reasonCode, DateTimeOffset? clock = null)
  {
    DateTimeOffset now = clock ?? DateTimeOffset.UtcNow;
    JsonElement p = record.Payload;
    // The payload must chain from the current revision and repeat the caller's reason code; with
    // expected 4, previous_revision must be 4 and record_revision 5.
    if (Num(p, "previous_revision") != expected || Num(p, "record_revision") != expected + 1 || Text(p, "reason_code") != reasonCode) throw Conflict("version_conflict");
    if (Time(p, "issued_at") > now.AddSeconds(30)) throw new ApiFault(400, "future_record", "撤回时间超过容差。");
    using SqliteConnection d = store.Open(); using SqliteTransaction tx = d.BeginTransaction();
    // Start already refuses a missing or already withdrawn record, so the snapshot is not needed
    // here.
    NativeDirectoryAck? duplicate = Start(d, tx, id, issuer, "withdraw", key, requestBytes, record, expected, out Current? _, out string digest);
    if (duplicate is not null) return duplicate;
    using (SqliteCommand rec = Store.Cmd(d, "UPDATE directory_records SET withdrawn=1,revision=$next,record_jws=$jws WHERE id=$id", ("$id", id), ("$next", expected + 1), ("$jws", record.Jws))) { rec.Transaction = tx; rec.ExecuteNonQuery(); }
    // Bumping the services version lets the changes row and the publication tracking see the
    // withdrawal as a new version.
    using (SqliteCommand service = Store.Cmd(d, "UPDATE services SET withdrawn=1,version=version+1,updated=$at WHERE id=$id", ("$id", id), ("$at", Stamp(now)))) { service.Transaction = tx; service.ExecuteNonQuery(); }
    CatalogStore.TrackPublicationRevision(d, tx, id);
    LegacyChange(d, tx, id, "signed_withdrawn", now);
    // The sync row is recorded with kind "withdraw" and the new revision.
    return Finish(d, tx, id, issuer, "withdraw", key, digest, expected + 1, record.Jws, now);
  }
  /// <summary>
  /// Copies the service's current version and status_version into the changes table through
  /// INSERT…SELECT; if no services row exists, nothing is inserted.
  /// </summary>
  private static void LegacyChange(SqliteConnection d, SqliteTransaction tx, string id, string kind, DateTimeOffset now)
  {
    using SqliteCommand c = Store.Cmd(d, "INSERT INTO changes(service,version,status_version,event,at) SELECT id,version,status_version,$kind,$now FROM services WHERE id=$id", ("$id", id), ("$kind", kind), ("$now", Stamp(now)));
    c.Transaction = tx; c.ExecuteNonQuery();
  }

  /// <summary>
  /// True only when the service belongs to the publisher and is public, published and of card type
  /// capability; ReadSelected hides anything else.
  /// </summary>
  private static bool PublicNativeScope(SqliteConnection d, SqliteTransaction tx, string id, string publisher)
  {
    using SqliteCommand c = Store.Cmd(d, "SELECT 1 FROM services WHERE id=$id AND provider=$publisher AND visibility='public' AND status='published' AND card_type='capability'", ("$id", id), ("$publisher", publisher));
    c.Transaction = tx; return c.ExecuteScalar() is not null;
  }

  /// <summary>
  /// Strict unpadded base64url decoding. The length pre-check is a loose bound: for a maximum of 64
  /// it allows 88 characters, while 64 bytes take 86. The exact limit is applied after decoding.
  /// The round-trip comparison rejects non-canonical text such as nonzero trailing bits.
  /// </summary>
  private static byte[] StoredSegment(string text, int maximum)
  {
    if (text.Length == 0 || text.Length > (maximum + 2) / 3 * 4 || text.Any(c => !char.IsAsciiLetterOrDigit(c) && c is not ('-' or '_'))) throw new FormatException();
    // Padding is added back to a multiple of four; a single leftover character cannot decode and
    // throws FormatException.
    byte[] data = Convert.FromBase64String(text.Replace('-', '+').Replace('_', '/').PadRight((text.Length + 3) / 4 * 4, '='));
    if (data.Length > maximum || Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_') != text) throw new FormatException();
    return data;
  }

  /// <summary>
  /// Re-reads a stored compact JWS into its payload for display. It checks the segment sizes, a
  /// 64-byte signature segment, a header of exactly the three members alg ES256, typ equal to
  /// purpose and kid equal to publisher, and the body schema. Any of the listed exceptions yields
  /// null instead of an error.
  /// </summary>
  private static JsonElement? StoredPayload(string jws, string purpose, string publisher)
  {
    try
    {
      // Caps the stored text at 131072 characters before any splitting.
      if (string.IsNullOrEmpty(jws) || jws.Length > 131072) return null;
      string[] parts = jws.Split('.');
      if (parts.Length != 3) return null;
      byte[] header = StoredSegment(parts[0], 2048), body = StoredSegment(parts[1], 65536);
      // 64 bytes is the size of an ES256 signature in JWS form, r and s of 32 bytes each.
      if (StoredSegment(parts[2], 64).Length != 64) return null;
      Json.ValidateBody(header); Json.ValidateBody(body);
      using JsonDocument headerJson = JsonDocument.Parse(header);
      using JsonDocument bodyJson = JsonDocument.Parse(body);
      JsonElement h = headerJson.RootElement;
      // A header with any fourth member, for example cty, is rejected.
      if (h.ValueKind != JsonValueKind.Object || h.EnumerateObject().Count() != 3 || Text(h, "alg") != "ES256" || Text(h, "typ") != purpose || Text(h, "kid") != publisher) return null;
      // Only the service-card and availability purposes get a schema check here.
      if (purpose == "service-card") DirectoryWire.Validate("ServicePublication", bodyJson.RootElement);
      else if (purpose == "availability") DirectoryWire.Validate("Availability", bodyJson.RootElement);
      // Cloned because both JSON documents are disposed on return.
      return bodyJson.RootElement.Clone();
    }
    catch (Exception e) when (e is FormatException or System.Text.Json.JsonException or InvalidOperationException or KeyNotFoundException or ApiFault or OverflowException or ArgumentException) { return null; }
  }

  /// <summary>
  /// Returns the inner record of a stored card JWS only when the issuer, service id, publisher id
  /// and record revision all match what the caller expects.
  /// </summary>
  private static JsonElement? StoredCard(string jws, string id, string publisher, long revision)
  {
    JsonElement? payload = StoredPayload(jws, "service-card", publisher);
    if (!payload.HasValue) return null;
    try
    {
      JsonElement record = payload.Value.GetProperty("record");
      return Text(payload.Value, "issuer") != publisher || Text(record, "service_id") != id || Text(record, "publisher_id") != publisher || Num(record, "record_revision") != revision ? null : record.Clone();
    }
    catch (Exception e) when (e is InvalidOperationException or KeyNotFoundException or FormatException or OverflowException) { return null; }
  }

  /// <summary>
  /// Decides which revision of a service is shown. The native record must still be in public native
  /// scope. When CatalogStore picks no revision, the latest record is used. An ineligible pick
  /// hides the service. Otherwise that revision's card is rebuilt from the newest matching upsert
  /// in the sync feed, keeping the current Publisher and Withdrawn flag.
  /// </summary>
  private Current? ReadSelected(SqliteConnection d, SqliteTransaction tx, string id, DateTimeOffset? now)
  {
    Current? current = Read(d, tx, id);
    if (current is null || !PublicNativeScope(d, tx, id, current.Publisher)) return null;
    store.AssertSiteAllowed(d, tx, id, current.Publisher);
    PublicationPublicRevision? selected = CatalogStore.ResolvePublicationRevision(d, tx, id, null, now);
    if (selected is null) return current;
    if (!selected.Eligible) return null;
    using SqliteCommand history = Store.Cmd(d, "SELECT record_jws FROM directory_sync WHERE id=$id AND kind='upsert' AND revision=$revision ORDER BY cursor DESC LIMIT 1",
      ("$id", id), ("$revision", selected.Revision));
    history.Transaction = tx;
    // A missing or malformed history entry yields no card, so the service is hidden rather than
    // shown at a revision other than the selected one.
    JsonElement? card = history.ExecuteScalar() is string jws ? StoredCard(jws, id, current.Publisher, selected.Revision) : null;
    if (!card.HasValue) return null;
    JsonElement price = card.Value.GetProperty("pricing");
    // Service version and pricing come from the selected card, so availability is later matched
    // against that revision's service version.
    return current with { Revision = selected.Revision, ServiceVersion = Text(card.Value, "service_version"), Card = card.Value, PriceJson = price.GetRawText(), PriceRevision = Num(price, "revision") };
  }

  /// <summary>
  /// Builds the public view: the selected card, the stored availability payload when it was signed
  /// for this service and service version, and a provenance string. The state stays "unknown" when
  /// the record is withdrawn or the effective expiry has passed.
  /// </summary>
  private NativeServiceView? GetIn(SqliteConnection d, SqliteTransaction tx, string id, DateTimeOffset? now)
  {
    Current? current = ReadSelected(d, tx, id, now);
    if (current is null) return null;
    JsonElement? status = null; string state = "unknown";
    using (SqliteCommand availability = Store.Cmd(d, "SELECT payload_json,effective_expiry_ms,state FROM directory_availability WHERE id=$id", ("$id", id)))
    {
      availability.Transaction = tx; using SqliteDataReader row = availability.ExecuteReader();
      if (row.Read())
      {
        using JsonDocument document = JsonDocument.Parse(row.GetString(0));
        JsonElement raw = document.RootElement;
        // An expired status is still returned as data; only the state falls back, for example to
        // "unknown" when the effective expiry was one second ago.
        if (Text(raw, "service_id") == id && Text(raw, "service_version") == current.ServiceVersion) { status = raw.Clone(); if (!current.Withdrawn && row.GetInt64(1) > (now ?? DateTimeOffset.UtcNow).ToUnixTimeMilliseconds()) state = row.GetString(2); }
      }
    }
    JsonElement card = current.Card; bool projected = false;
    // When the publication policy is ready and the card or status contains unsupported media, that
    // part is replaced by a text projection and the provenance says the signature does not cover
    // the projection.
    if (CatalogStore.PublicationPolicyReady(d, tx))
    {
      if (CatalogStore.PublicationPolicyText(card.GetRawText()).UnsupportedMedia)
      { using JsonDocument text = JsonDocument.Parse(CatalogStore.PublicationTextProjection(card.GetRawText(), false)); card = text.RootElement.Clone(); projected = true; }
      if (status.HasValue && CatalogStore.PublicationPolicyText(status.Value.GetRawText()).UnsupportedMedia)
      { using JsonDocument text = JsonDocument.Parse(CatalogStore.PublicationTextProjection(status.Value.GetRawText(), false)); status = text.RootElement.Clone(); projected = true; }
    }
    // The provenance always ends with the provider-report note and adds "withdrawn" for withdrawn
    // records.
    return new(card, status, state, (projected ? "publisher_signed_source_text_projection; unsupported_media_hidden; original_signature_not_a_signature_of_this_projection" : "publisher_es256_signed") + "; provider_report; business_truth_unverified" + (current.Withdrawn ? "; withdrawn" : ""));
  }
  public NativeServiceView? Get(string id, DateTimeOffset? now = null)
  {
    using SqliteConnection d = store.Open(); using SqliteTransaction tx = d.BeginTransaction(true);
    // A deferred transaction takes no write lock up front. It is never committed, which is
    // harmless because this path only reads.
    return GetIn(d, tx, id, now);
  }
  /// <summary>
  /// The replication feed after a numeric cursor, oldest first; NextCursor is given only when more
  /// changes remain past this page.
  /// </summary>
  public NativeSyncResponse Changes(long after, int limit)
  {
    using SqliteConnection d = store.Open(); using SqliteTransaction tx = d.BeginTransaction(true);
    // Reading one row past the limit tells whether another page exists without a second query.
    List<NativeSyncChange> changes = [];
    using SqliteCommand c = Store.Cmd(d, "SELECT cursor,kind,id,revision,record_jws,received_at FROM directory_sync WHERE cursor>$after ORDER BY cursor LIMIT $limit", ("$after", after), ("$limit", limit + 1));
    c.Transaction = tx; using SqliteDataReader r = c.ExecuteReader();
    while (r.Read()) changes.Add(new(r.GetInt64(0), r.GetString(1), r.GetString(2), r.GetInt64(3), r.GetString(4), r.GetString(5)));
    bool more = changes.Count > limit;
    if (more) changes.RemoveAt(limit);
    // With limit 2 and cursors 5, 6 and 7 after the position, the page holds 5 and 6 and the next
    // cursor is "6".
    return new(changes, more ? changes[^1].Cursor.ToString(CultureInfo.InvariantCulture) : null);
  }
  /// <summary>
  /// Validates the filters, then loads every candidate id after the cursor in id order and builds
  /// each view with GetIn, so that results reflect the revision actually shown. It applies
  /// category, text, currency and price filters in memory, and stops once one more match than the
  /// limit is found.
  /// </summary>
  public NativeSearchResult Search(string query, string category, string currency, long? priceMax, int limit, string? cursor, DateTimeOffset? now = null)
  {
    // Bounds: query up to 200 characters, category up to 100, limit from 1 to 50, currency empty,
    // CNY or USD, and priceMax from 0 to 9000000000000 minor units.
    if (query.Length > 200 || category.Length > 100 || limit is < 1 or > 50 || currency is not ("" or "CNY" or "USD") || priceMax is < 0 or > 9_000_000_000_000) throw new ApiFault(400, "invalid_query", "查询条件超出契约限制。");
    string after = "";
    // The cursor is base64 of the last returned id; undecodable base64 or text that fails the id
    // pattern becomes 400 invalid_cursor.
    if (cursor is not null) { try { after = Encoding.UTF8.GetString(Convert.FromBase64String(cursor)); if (!Rules.IdRegex().IsMatch(after)) throw new FormatException(); } catch (FormatException) { throw new ApiFault(400, "invalid_cursor", "游标无效。"); } }
    using SqliteConnection d = store.Open(); using SqliteTransaction tx = d.BeginTransaction(true);
    List<string> ids = [];
    // The SQL excludes withdrawn records, non-public services, disabled publishers and services or
    // providers under a site restriction. It applies no limit because the remaining filters run on
    // the selected card.
    using (SqliteCommand c = Store.Cmd(d, "SELECT n.id FROM directory_records n JOIN services s ON s.id=n.id WHERE n.withdrawn=0 AND n.id>$after AND s.visibility='public' AND s.status='published' AND s.card_type='capability' AND s.withdrawn=0 AND NOT EXISTS(SELECT 1 FROM publishers b WHERE b.id=s.provider AND b.enabled=0) AND NOT EXISTS(SELECT 1 FROM site_restrictions b WHERE (b.scope='service' AND b.subject=s.id) OR (b.scope='provider' AND b.subject=s.provider)) ORDER BY n.id", ("$after", after)))
    { c.Transaction = tx; using SqliteDataReader r = c.ExecuteReader(); while (r.Read()) ids.Add(r.GetString(0)); }
    List<NativeServiceView> services = [];
    string? last = null; bool more = false;
    foreach (string sid in ids)
    {
      // GetIn may still drop a candidate, for example when its selected revision is ineligible or
      // its history cannot be read.
      NativeServiceView? view = GetIn(d, tx, sid, now); if (view is null) continue;
      JsonElement c = view.Card;
      if (category != "" && Text(c, "category") != category) continue;
      // The text filter is a case-insensitive substring match over the title, description, input
      // and output summaries joined with spaces.
      if (query != "" && !(Text(c, "title") + " " + Text(c, "description") + " " + Text(c, "input_summary") + " " + Text(c, "output_summary")).Contains(query, StringComparison.OrdinalIgnoreCase)) continue;
      JsonElement p = c.GetProperty("pricing"), amount = p.GetProperty("amount");
      if (currency != "" && (amount.ValueKind == JsonValueKind.Null || Text(amount, "currency") != currency)) continue;
      // A priceMax filter compares amount_minor whatever the currency, unless a currency filter is
      // also given; a null amount fails either filter.
      if (priceMax.HasValue && (amount.ValueKind == JsonValueKind.Null || Num(amount, "amount_minor") > priceMax.Value)) continue;
      // The next cursor is produced only when a further match exists. With limit 2 and matches a,
      // b and c, the page returns a and b and the cursor encodes "b".
      if (services.Count == limit) { more = true; break; }
      services.Add(view); last = sid;
    }
    return new(services, more ? Convert.ToBase64String(Encoding.UTF8.GetBytes(last!)) : null);
  }
}
