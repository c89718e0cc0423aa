/*
 * Records and aggregates per-service activity in SQLite: daily directory read counts, call
 * receipts reported by providers with optional revenue, revenue corrections kept as revisions, and
 * a moderated feedback queue. The constructor creates every table and index it uses, so it must
 * run before any other method. The write paths (RecordDirectoryRead, Report, CorrectRevenue) check
 * their input before opening a connection. They then run the ownership checks and writes inside
 * one transaction. Report and CorrectRevenue also return a summary read in that same transaction.
 * Event and correction identifiers act as per-publisher idempotency keys: a repeat with the same
 * SHA-256 digest is a replay, and a different digest is a conflict.
 */
using System.Data.Common;
using System.Collections.Concurrent;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Data.Sqlite;
namespace DaldeLio;

/// <summary>
/// Holds no mutable state besides the store reference. Each public method opens its own connection
/// and transaction and disposes them before returning.
/// </summary>
public sealed class ActivityStore
{
    private readonly Store store;
    /// <summary>
    /// Upper bound, in minor units, for each gross, refund and fee amount in both Report and
    /// CorrectRevenue. For the accepted two-decimal currencies, 100_000_000 minor units is
    /// 1,000,000.00 in major units.
    /// </summary>
    private const long MaxAmountMinor = 100_000_000;
    /// <summary>
    /// The first character must be a letter or digit, followed by 7 to 127 characters from letters,
    /// digits and ._:-, for a total length of 8 to 128. For example, "order-01" passes, while
    /// "-order01" and "order01" fail. NonBacktracking keeps matching linear in the input length.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex EventIdPattern = new(
        @"^[A-Za-z0-9][A-Za-z0-9._:-]{7,127}$",
        System.Text.RegularExpressions.RegexOptions.CultureInvariant |
        System.Text.RegularExpressions.RegexOptions.NonBacktracking);
    /// <summary>
    /// Every statement uses IF NOT EXISTS, so constructing the store again against an existing
    /// database changes nothing. All statements run in one transaction, so a failure leaves no
    /// partial schema committed.
    /// </summary>
    public ActivityStore(Store store)
    {
        this.store = store;
        using var db = store.Open(); using var tx = db.BeginTransaction();
        // Receipts, context and sources are keyed by (publisher_id,event_id), so two publishers
        // may use the same event id. UNIQUE(publisher_id,event_id,revision) makes a second
        // correction row with the same revision fail at insert. The site_feedback index matches
        // the status filter and the created_at DESC,id ordering used by the paging queries.
        using var cmd = Store.Cmd(db, """
            CREATE TABLE IF NOT EXISTS activity_reads(service_id TEXT NOT NULL,day TEXT NOT NULL,reads INTEGER NOT NULL CHECK(reads>=0),PRIMARY KEY(service_id,day));
            CREATE TABLE IF NOT EXISTS activity_receipts(
             publisher_id TEXT NOT NULL,event_id TEXT NOT NULL,service_id TEXT NOT NULL,digest TEXT NOT NULL,
             occurred_at TEXT NOT NULL,outcome TEXT NOT NULL CHECK(outcome IN ('succeeded','failed','cancelled')),
             currency TEXT,gross_minor INTEGER,refund_minor INTEGER,fees_minor INTEGER,
             PRIMARY KEY(publisher_id,event_id));
            CREATE INDEX IF NOT EXISTS ix_activity_receipts_service ON activity_receipts(service_id,occurred_at);
            CREATE TABLE IF NOT EXISTS activity_context(publisher_id TEXT NOT NULL,event_id TEXT NOT NULL,service_version TEXT,task_category TEXT,PRIMARY KEY(publisher_id,event_id));
            CREATE TABLE IF NOT EXISTS activity_sources(publisher_id TEXT NOT NULL,event_id TEXT NOT NULL,usage_source TEXT NOT NULL,PRIMARY KEY(publisher_id,event_id));
            CREATE TABLE IF NOT EXISTS activity_revenue_corrections(
             publisher_id TEXT NOT NULL,correction_id TEXT NOT NULL,event_id TEXT NOT NULL,service_id TEXT NOT NULL,
             digest TEXT NOT NULL,revision INTEGER NOT NULL,before_json TEXT NOT NULL,after_json TEXT NOT NULL,updated_at TEXT NOT NULL,
             PRIMARY KEY(publisher_id,correction_id),UNIQUE(publisher_id,event_id,revision));
            CREATE TABLE IF NOT EXISTS site_feedback(
             id TEXT PRIMARY KEY,content TEXT NOT NULL,created_at TEXT NOT NULL,
             status TEXT NOT NULL CHECK(status IN ('pending','approved','rejected')),moderated_at TEXT);
            CREATE INDEX IF NOT EXISTS ix_site_feedback_public ON site_feedback(status,created_at DESC,id);
            """); cmd.Transaction = tx; cmd.ExecuteNonQuery(); tx.Commit();
    }
    /// <summary>
    /// An id with no rows yields zero reads, null completed and failed counts, status "none" and an
    /// empty scope, not an error. The transaction gives the aggregate queries one consistent view.
    /// </summary>
    public UsageSummary Summary(string id)
    {
        ValidateServiceId(id); using var db = store.Open(); using var tx = db.BeginTransaction();
        var result = Summary(db, tx, id); tx.Commit(); return result;
    }
    public IReadOnlyDictionary<string, UsageSummary> Summaries(IEnumerable<string> ids)
    {
        // Each id is checked while the input is enumerated, so one invalid id rejects the whole
        // request. Duplicate ids collapse under ordinal comparison.
        if (ids is null) throw new ApiFault(400, "invalid_service_ids", "需要服务标识列表。");
        var requested = new Dictionary<string, SummaryAccumulator>(StringComparer.Ordinal);
        foreach (var id in ids)
        {
            ValidateServiceId(id);
            requested.TryAdd(id, new SummaryAccumulator());
            // The limit counts distinct ids and is checked inside the loop. Enumeration stops at
            // the 10001st distinct id instead of consuming the rest of the input.
            if (requested.Count > 10000) throw new ApiFault(400, "too_many_service_ids", "一次最多汇总10000个服务。");
        }
        // Returns an empty result without opening a connection.
        if (requested.Count == 0) return new Dictionary<string, UsageSummary>(StringComparer.Ordinal);
        // The true argument starts a deferred transaction, so this read-only batch takes no write
        // lock up front.
        using var db = store.Open(); using var tx = db.BeginTransaction(true);
        // Reads grouped totals for every service and keeps only the requested ones. Requested ids
        // with no read rows keep Reads at 0.
        using (var cmd = Store.Cmd(db, "SELECT service_id,SUM(reads) FROM activity_reads GROUP BY service_id"))
        { cmd.Transaction = tx; using var reader = cmd.ExecuteReader(); while (reader.Read()) if (requested.TryGetValue(reader.GetString(0), out var item)) item.Reads = reader.GetInt64(1); }
        // COUNT(*) includes cancelled receipts, but the latest time counts only succeeded and
        // failed ones. A service with only cancelled receipts therefore has Reports above 0 and
        // Last null.
        using (var cmd = Store.Cmd(db, """
            SELECT service_id,COUNT(*),COALESCE(SUM(CASE WHEN outcome='succeeded' THEN 1 ELSE 0 END),0),
             COALESCE(SUM(CASE WHEN outcome='failed' THEN 1 ELSE 0 END),0),MAX(CASE WHEN outcome IN ('succeeded','failed') THEN occurred_at ELSE NULL END)
            FROM activity_receipts GROUP BY service_id
            """))
        { cmd.Transaction = tx; using var reader = cmd.ExecuteReader(); while (reader.Read()) if (requested.TryGetValue(reader.GetString(0), out var item)) { item.Reports = reader.GetInt64(1); item.Completed = reader.GetInt64(2); item.Failed = reader.GetInt64(3); item.Last = reader.IsDBNull(4) ? null : DateTimeOffset.Parse(reader.GetString(4), CultureInfo.InvariantCulture); } }
        // Produces one row per service and currency, ordered by currency, so each Revenue list
        // comes out in currency order. Net is computed with checked arithmetic and throws on
        // overflow. For example, gross 10000, refund 2000 and fees 500 give net 7500.
        using (var cmd = Store.Cmd(db, """
            SELECT service_id,currency,SUM(gross_minor),SUM(refund_minor),SUM(fees_minor)
            FROM activity_receipts WHERE currency IS NOT NULL GROUP BY service_id,currency ORDER BY service_id,currency
            """))
        { cmd.Transaction = tx; using var reader = cmd.ExecuteReader(); while (reader.Read()) if (requested.TryGetValue(reader.GetString(0), out var item)) { var gross = reader.GetInt64(2); var refund = reader.GetInt64(3); var fee = reader.GetInt64(4); item.Revenue.Add(new RevenueTotal(reader.GetString(1), gross, refund, fee, checked(gross - refund - fee))); } }
        // A null id makes ReadScopes cover every service in one query. Requested services without
        // receipts get the empty scope below.
        var scopes = ReadScopes(db, tx);
        tx.Commit();
        // When no receipts exist, the completed and failed counts become null and the status
        // becomes "none". Any receipt switches the status to "provider_reported_unverified".
        return requested.ToDictionary(pair => pair.Key, pair => { var usage = new UsageSummary(pair.Value.Reads, pair.Value.Reports == 0 ? null : pair.Value.Completed, pair.Value.Reports == 0 ? null : pair.Value.Failed, pair.Value.Last, pair.Value.Revenue, pair.Value.Reports == 0 ? "none" : "provider_reported_unverified"); usage.Scope = scopes.GetValueOrDefault(pair.Key) ?? new ActivityScope(null, null, null, 0, 0, Array.Empty<ActivityGroup>()); return usage; }, StringComparer.Ordinal);
    }
    /// <summary>
    /// Per-id holder that the three batch queries fill in turn. Fields they never touch stay at
    /// zero, null or an empty list.
    /// </summary>
    private sealed class SummaryAccumulator
    {
        public long Reads, Reports, Completed, Failed;
        public DateTimeOffset? Last;
        public readonly List<RevenueTotal> Revenue = [];
    }
    /// <summary>
    /// Gives the same result as one entry of Summaries, but filtered in SQL by $id. It takes the
    /// caller's connection and transaction so that Report and CorrectRevenue see their own
    /// uncommitted writes.
    /// </summary>
    private static UsageSummary Summary(SqliteConnection db, SqliteTransaction tx, string id)
    {
        long reads, reports, completed, failed;
        DateTimeOffset? last;
        // COALESCE turns "no rows" into 0, because the cast needs a non-null integer.
        using (var cmd = Store.Cmd(db, "SELECT COALESCE(SUM(reads),0) FROM activity_reads WHERE service_id=$id", ("$id", id)))
        { cmd.Transaction = tx; reads = (long)cmd.ExecuteScalar()!; }
        // An aggregate without GROUP BY always returns exactly one row, with COUNT 0 and MAX null
        // when there are no receipts. That is why the single Read() is not checked.
        using (var cmd = Store.Cmd(db, """
            SELECT COUNT(*),COALESCE(SUM(CASE WHEN outcome='succeeded' THEN 1 ELSE 0 END),0),
             COALESCE(SUM(CASE WHEN outcome='failed' THEN 1 ELSE 0 END),0),MAX(CASE WHEN outcome IN ('succeeded','failed') THEN occurred_at ELSE NULL END)
            FROM activity_receipts WHERE service_id=$id
            """, ("$id", id)))
        { cmd.Transaction = tx; using var reader = cmd.ExecuteReader(); reader.Read(); reports = reader.GetInt64(0); completed = reader.GetInt64(1); failed = reader.GetInt64(2); last = reader.IsDBNull(3) ? null : DateTimeOffset.Parse(reader.GetString(3), CultureInfo.InvariantCulture); }
        var revenue = new List<RevenueTotal>();
        using (var cmd = Store.Cmd(db, """
            SELECT currency,SUM(gross_minor),SUM(refund_minor),SUM(fees_minor)
            FROM activity_receipts WHERE service_id=$id AND currency IS NOT NULL GROUP BY currency ORDER BY currency
            """, ("$id", id)))
        { cmd.Transaction = tx; using var reader = cmd.ExecuteReader(); while (reader.Read()) { var gross = reader.GetInt64(1); var refund = reader.GetInt64(2); var fee = reader.GetInt64(3); revenue.Add(new RevenueTotal(reader.GetString(0), gross, refund, fee, checked(gross - refund - fee))); } }
        var summary = new UsageSummary(reads, reports==0?null:completed, reports==0?null:failed, last, revenue, reports==0?"none":"provider_reported_unverified");
        // With an id, ReadScopes returns at most that one entry. Otherwise an empty scope is used.
        summary.Scope = ReadScopes(db, tx, id).GetValueOrDefault(id) ?? new(null,null,null,0,0,[]);
        return summary;
    }
    /// <summary>
    /// Groups receipts by service, version, category and usage source, then folds the rows into one
    /// ActivityScope per service. Example: rows (v1, no category, 3 succeeded, 1 failed, 0
    /// cancelled) and (no version, no category, 2, 0, 1) give 3 reports without version and 7
    /// without category. They also give CancelledCalls 1 and two groups.
    /// </summary>
    private static Dictionary<string, ActivityScope> ReadScopes(SqliteConnection db, SqliteTransaction tx, string? id = null)
    {
        // The LEFT JOINs keep receipts that have no context or source row, placing them in groups
        // with null keys. "$id IS NULL OR" lets one query serve both the single-service and
        // all-services callers. MIN and MAX here include cancelled receipts, unlike the latest
        // time in Summary.
        using var cmd = Store.Cmd(db, """
            SELECT r.service_id,c.service_version,c.task_category,MIN(r.occurred_at),MAX(r.occurred_at),
             SUM(CASE WHEN r.outcome='succeeded' THEN 1 ELSE 0 END),SUM(CASE WHEN r.outcome='failed' THEN 1 ELSE 0 END),SUM(CASE WHEN r.outcome='cancelled' THEN 1 ELSE 0 END),s.usage_source
            FROM activity_receipts r LEFT JOIN activity_context c ON c.publisher_id=r.publisher_id AND c.event_id=r.event_id
            LEFT JOIN activity_sources s ON s.publisher_id=r.publisher_id AND s.event_id=r.event_id
            WHERE ($id IS NULL OR r.service_id=$id) GROUP BY r.service_id,c.service_version,c.task_category,s.usage_source ORDER BY r.service_id,c.service_version,c.task_category,s.usage_source
            """, ("$id", id));
        cmd.Transaction = tx;
        using var reader = cmd.ExecuteReader();
        var result = new Dictionary<string, ActivityScope>(StringComparer.Ordinal);
        while (reader.Read())
        {
            var serviceId = reader.GetString(0);
            var version = reader.IsDBNull(1) ? null : reader.GetString(1);
            var category = reader.IsDBNull(2) ? null : reader.GetString(2);
            // Every group holds at least one receipt, so MIN and MAX are never null here.
            var firstAt = DateTimeOffset.Parse(reader.GetString(3), CultureInfo.InvariantCulture);
            var lastAt = DateTimeOffset.Parse(reader.GetString(4), CultureInfo.InvariantCulture);
            var successes = reader.GetInt64(5); var failures = reader.GetInt64(6); var cancelled = reader.GetInt64(7);
            var reports = successes + failures + cancelled;
            // The starting accumulator has null dates, so the first row sets both ends of the
            // range.
            var current = result.GetValueOrDefault(serviceId) ?? new ActivityScope(null, null, 0, 0, 0, []);
            var from = current.OccurredFrom is DateTimeOffset existing && existing < firstAt ? existing : firstAt;
            var through = current.OccurredThrough is DateTimeOffset latest && latest > lastAt ? latest : lastAt;
            // The scope is rebuilt on each row. Groups are appended in the query's ORDER BY order.
            result[serviceId] = new ActivityScope(from, through,
                (current.CancelledCalls ?? 0) + cancelled,
                current.ReportsWithoutVersion + (version is null ? reports : 0),
                current.ReportsWithoutCategory + (category is null ? reports : 0),
                current.Groups.Append(new(version, category, successes, failures, cancelled) { UsageSource = reader.IsDBNull(8) ? null : reader.GetString(8) }).ToArray());
        }
        return result;
    }
    /// <summary>
    /// Counts a read only for a service that exists and is not withdrawn. Unknown or withdrawn ids
    /// return silently.
    /// </summary>
    public void RecordDirectoryRead(string id)
    {
        // In archive snapshot mode this returns before validation, so even invalid ids are not
        // rejected.
        if (store.ArchiveSnapshot) return;
        ValidateServiceId(id); using var db = store.Open(); using var tx = db.BeginTransaction();
        using (var cmd = Store.Cmd(db, "SELECT 1 FROM services WHERE id=$id AND withdrawn=0", ("$id", id)))
        { cmd.Transaction = tx; if (cmd.ExecuteScalar() is null) { tx.Commit(); return; } }
        // The first read of a UTC day inserts 1, and each later read that day adds 1 to the same
        // row.
        using (var cmd = Store.Cmd(db, """
            INSERT INTO activity_reads(service_id,day,reads) VALUES($id,$day,1)
            ON CONFLICT(service_id,day) DO UPDATE SET reads=reads+1
            """, ("$id", id), ("$day", DateTimeOffset.UtcNow.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)))) { cmd.Transaction = tx; cmd.ExecuteNonQuery(); }
        tx.Commit();
    }
    /// <summary>
    /// Validates all input before touching the database. It then writes the receipt once per
    /// publisher and event id and returns the service summary, including this receipt.
    /// </summary>
    public ActivityReportResult Report(Record record, string publisher, ActivityReceipt receipt)
    {
        if (record is null || receipt is null) throw new ApiFault(400, "invalid_activity", "需要服务及调用结果。");
        ValidateServiceId(record.Card.ServiceId);
        // Checks ownership against the record here. It is checked again against services.provider
        // inside the transaction.
        if (publisher is null || !Rules.IdRegex().IsMatch(publisher) || record.Card.ProviderId != publisher)
            throw new ApiFault(403, "not_owner", "无权上报其他提供者服务的调用结果。");
        if (receipt.EventId is null || !EventIdPattern.IsMatch(receipt.EventId))
            throw new ApiFault(400, "invalid_event_id", "调用事件标识需为8至128位字母、数字及._:-，且首位为字母或数字。");
        var outcome = receipt.Outcome switch
        {
            "succeeded" => receipt.Outcome,
            "failed" => receipt.Outcome,
            "cancelled" => receipt.Outcome,
            _ => throw new ApiFault(400, "invalid_outcome", "结果必须为 succeeded、failed 或 cancelled。")
        };
        // Null is allowed and stores no source row.
        if (receipt.UsageSource is not null and not "self_test" and not "invited_free" and not "independent_call" and not "paid_reported")
            throw new ApiFault(400, "invalid_usage_source", "使用来源只能为自测、受邀免费、独立调用或提供者上报付费；上报不是独立核实。");
        var version = receipt.ServiceVersion;
        if (version is not null) Rules.Text(version, 1, 80, "服务版本");
        var category = receipt.TaskCategory;
        // "all" is rejected even if Rules.Categories contains it.
        if (category is not null && (category == "all" || !Rules.Categories.ContainsKey(category)))
            throw new ApiFault(400, "invalid_task_category", "任务类别需使用公开具体类别标识，未知时省略。");
        var occurred = receipt.OccurredAt.ToUniversalTime();
        // Accepts times from the Unix epoch up to five minutes past the server clock, compared in
        // UTC.
        if (occurred < DateTimeOffset.UnixEpoch || occurred > DateTimeOffset.UtcNow.AddMinutes(5))
            throw new ApiFault(400, "invalid_activity_time", "事件时间需为有效历史时间，不可提前超过5分钟。");
        var revenue = receipt.Revenue;
        if (revenue is not null)
        {
            if (revenue.Currency is not ("CNY" or "USD" or "EUR" or "GBP" or "HKD"))
                throw new ApiFault(400, "invalid_currency", "上报仅支持 CNY/USD/EUR/GBP/HKD，两位小数币种以整分表示。");
            // Refund may not exceed gross, but fees may push net below zero. For example, gross
            // 1000, refund 1000 and fees 50 give net -50.
            if (revenue.GrossMinor is < 0 or > MaxAmountMinor || revenue.RefundMinor is < 0 or > MaxAmountMinor ||
                revenue.FeesMinor is < 0 or > MaxAmountMinor || revenue.RefundMinor > revenue.GrossMinor)
                throw new ApiFault(400, "invalid_revenue", "金额需为0至100000000整分，退款不可超过毛额；费用可导致负净额。");
            // A fresh object with only these four fields feeds both the digest and the insert.
            revenue = new RevenueReceipt { Currency = revenue.Currency, GrossMinor = revenue.GrossMinor, RefundMinor = revenue.RefundMinor, FeesMinor = revenue.FeesMinor };
        }
        var serviceId = record.Card.ServiceId; var eventId = receipt.EventId;
        var at = occurred.ToString("O", CultureInfo.InvariantCulture);
        // The digest covers service, time, outcome and revenue, plus version and category when
        // either is set. The publisher and event id are not in it because they are the lookup key.
        // Reusing an event id for another service or another time therefore produces a 409.
        var identicalPayload = version is null && category is null ? Json.String(new { serviceId, at, outcome, revenue }) : Json.String(new { serviceId, at, outcome, revenue, serviceVersion = version, taskCategory = category });
        var digest = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(identicalPayload))).ToLowerInvariant();
        // When a source is given, the digest is rehashed with it. The same event reported with and
        // without a source gives different digests.
        if (receipt.UsageSource is not null) digest = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Json.String(new { digest, source = receipt.UsageSource })))).ToLowerInvariant();
        using var db = store.Open(); using var tx = db.BeginTransaction();
        store.AssertSiteAllowed(db, tx, serviceId, publisher);
        Store.AssertPublisherControl(db, tx, serviceId, publisher);
        // These checks run for replays too. A repeat of an accepted event after withdrawal gets
        // 410.
        using (var check = Store.Cmd(db, "SELECT provider,withdrawn FROM services WHERE id=$id", ("$id", serviceId)))
        { check.Transaction = tx; using var reader = check.ExecuteReader(); if (!reader.Read()) throw new ApiFault(404, "not_found", "服务不存在。"); if (reader.GetString(0) != publisher) throw new ApiFault(403, "not_owner", "无权上报其他提供者服务的调用结果。"); if (reader.GetInt32(1) != 0) throw new ApiFault(410, "withdrawn", "已撤回的服务不接受新调用上报。"); }
        var duplicate = false;
        // A matching digest marks the call as a replay, writes nothing, and still returns the
        // current summary.
        using (var existing = Store.Cmd(db, "SELECT digest FROM activity_receipts WHERE publisher_id=$publisher AND event_id=$event", ("$publisher", publisher), ("$event", eventId)))
        { existing.Transaction = tx; if (existing.ExecuteScalar() is string old) { if (old != digest) throw new ApiFault(409, "activity_event_conflict", "同一发布者的调用事件标识已用于其他服务或不同内容。"); duplicate = true; } }
        if (!duplicate)
        {
            // The three inserts share the transaction. If any one fails, disposal without commit
            // rolls back all of them.
            using (var cmd = Store.Cmd(db, "INSERT INTO activity_receipts(publisher_id,event_id,service_id,digest,occurred_at,outcome,currency,gross_minor,refund_minor,fees_minor) VALUES($publisher,$event,$service,$digest,$at,$outcome,$currency,$gross,$refund,$fees)",
                ("$publisher", publisher), ("$event", eventId), ("$service", serviceId), ("$digest", digest), ("$at", at), ("$outcome", outcome), ("$currency", revenue?.Currency), ("$gross", revenue?.GrossMinor), ("$refund", revenue?.RefundMinor), ("$fees", revenue?.FeesMinor))) { cmd.Transaction = tx; cmd.ExecuteNonQuery(); }
            // A context row is always written, with nulls when fields are absent. A source row is
            // written only when a source is given.
            using (var cmd = Store.Cmd(db, "INSERT INTO activity_context(publisher_id,event_id,service_version,task_category) VALUES($publisher,$event,$version,$category)", ("$publisher", publisher), ("$event", eventId), ("$version", receipt.ServiceVersion), ("$category", receipt.TaskCategory))) { cmd.Transaction = tx; cmd.ExecuteNonQuery(); }
            if (receipt.UsageSource is not null) using (var cmd = Store.Cmd(db, "INSERT INTO activity_sources VALUES($publisher,$event,$source)", ("$publisher", publisher), ("$event", eventId), ("$source", receipt.UsageSource))) { cmd.Transaction = tx; cmd.ExecuteNonQuery(); }
        }
        // Read before commit, so the summary includes this receipt.
        var summary = Summary(db, tx, serviceId);
        tx.Commit();
        return new(eventId, duplicate, summary);
    }
    /// <summary>
    /// Replaces a receipt's revenue with a full cumulative target. Concurrent changes are guarded
    /// by a per-event revision counter, and retries are made idempotent by the correction id.
    /// </summary>
    public RevenueCorrectionResult CorrectRevenue(Record record, string publisher, string eventId, RevenueCorrection correction)
    {
        if (record is null || correction is null || correction.Revenue is null) throw new ApiFault(400, "invalid_revenue_correction", "需要原事件与完整累计金额。");
        var serviceId = record.Card.ServiceId; ValidateServiceId(serviceId);
        if (publisher is null || record.Card.ProviderId != publisher) throw new ApiFault(403, "not_owner", "无权更正其他提供者的收益。");
        if (eventId is null || !EventIdPattern.IsMatch(eventId) || correction.CorrectionId is null || !EventIdPattern.IsMatch(correction.CorrectionId))
            throw new ApiFault(400, "invalid_event_id", "需要有效的原事件及更正标识。");
        // Revision 0 means no correction has been applied to the event yet.
        if (correction.ExpectedRevision is < 0 or >= 1000000) throw new ApiFault(400, "invalid_revenue_revision", "金额版本需为0至999999。");
        var target = correction.Revenue;
        if (target.Currency is not ("CNY" or "USD" or "EUR" or "GBP" or "HKD"))
            throw new ApiFault(400, "invalid_currency", "需要公开支持的两位小数币种。");
        if (target.GrossMinor is < 0 or > MaxAmountMinor ||
            target.RefundMinor is < 0 or > MaxAmountMinor || target.FeesMinor is < 0 or > MaxAmountMinor || target.RefundMinor > target.GrossMinor)
            throw new ApiFault(400, "invalid_revenue", "金额需为0至100000000整分，累计退款不可超过毛额；费用可导致负净额。");
        var newJson = Json.String(target);
        // The digest covers service, event, expected revision and target. Resending the same
        // correction id with the same body reproduces it exactly.
        var expectedDigest = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Json.String(new { serviceId, eventId, revision = correction.ExpectedRevision, revenue = target })))).ToLowerInvariant();
        using var db = store.Open(); using var tx = db.BeginTransaction();
        store.AssertSiteAllowed(db, tx, serviceId, publisher); Store.AssertPublisherControl(db, tx, serviceId, publisher);
        string? owner;
        using (var cmd = Store.Cmd(db, "SELECT provider FROM services WHERE id=$id", ("$id", serviceId))) { cmd.Transaction = tx; owner = cmd.ExecuteScalar() as string; if (owner is null) throw new ApiFault(404, "not_found", "服务不存在。"); if (owner != publisher) throw new ApiFault(403, "not_owner", "无权更正其他提供者收益。"); }
        // The replay check runs before the receipt lookup and the revision check. A retried
        // correction therefore still succeeds after later corrections have raised the revision,
        // and it returns its stored revision with the replay flag set.
        using (var cmd = Store.Cmd(db, "SELECT digest,revision FROM activity_revenue_corrections WHERE publisher_id=$p AND correction_id=$c", ("$p", publisher), ("$c", correction.CorrectionId)))
        { cmd.Transaction = tx; using var reader = cmd.ExecuteReader(); if (reader.Read()) { if (reader.GetString(0) != expectedDigest) throw new ApiFault(409, "revenue_correction_conflict", "同一更正标识已用于不同内容。"); var replayRevision = reader.GetInt32(1); reader.Close(); var replay = Summary(db, tx, serviceId); tx.Commit(); return new(eventId, correction.CorrectionId, replayRevision, true, replay); } }
        RevenueReceipt? before = null;
        // The receipt must exist for this publisher, event and service, so a correction cannot
        // create a call. "before" stays null when the receipt had no revenue, and then any
        // supported currency may be set.
        using (var cmd = Store.Cmd(db, "SELECT currency,gross_minor,refund_minor,fees_minor FROM activity_receipts WHERE publisher_id=$p AND event_id=$e AND service_id=$s", ("$p", publisher), ("$e", eventId), ("$s", serviceId)))
        { cmd.Transaction = tx; using var reader = cmd.ExecuteReader(); if (!reader.Read()) throw new ApiFault(404, "activity_not_found", "原调用结果不存在，不能凭金额制造调用。"); if (!reader.IsDBNull(0)) before = new RevenueReceipt { Currency = reader.GetString(0), GrossMinor = reader.GetInt64(1), RefundMinor = reader.GetInt64(2), FeesMinor = reader.GetInt64(3) }; }
        // Once a receipt has a currency, corrections cannot change it.
        if (before is not null && before.Currency != target.Currency) throw new ApiFault(409, "revenue_currency_conflict", "原事件币种不可改换。");
        int current;
        // With two earlier corrections, current is 2. The caller must send ExpectedRevision 2 and
        // the new row gets revision 3. On a mismatch the fault carries the current value so the
        // caller can retry.
        using (var cmd = Store.Cmd(db, "SELECT COALESCE(MAX(revision),0) FROM activity_revenue_corrections WHERE publisher_id=$p AND event_id=$e", ("$p", publisher), ("$e", eventId))) { cmd.Transaction = tx; current = Convert.ToInt32(cmd.ExecuteScalar(), CultureInfo.InvariantCulture); }
        if (current != correction.ExpectedRevision) throw new ApiFault(409, "revenue_revision_conflict", "金额已被更新，请先读取当前金额版本。") { CurrentRevenueRevision = current };
        current++;
        // The audit row keeps the prior amounts (serialized null when there were none) and the new
        // ones. The unique revision constraint backs up the check above.
        using (var cmd = Store.Cmd(db, "INSERT INTO activity_revenue_corrections(publisher_id,correction_id,event_id,service_id,digest,revision,before_json,after_json,updated_at) VALUES($p,$c,$e,$s,$d,$r,$b,$a,$at)",
            ("$p", publisher), ("$c", correction.CorrectionId), ("$e", eventId), ("$s", serviceId), ("$d", expectedDigest), ("$r", current), ("$b", Json.String(before)), ("$a", newJson), ("$at", DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture)))) { cmd.Transaction = tx; cmd.ExecuteNonQuery(); }
        // Overwrites the amounts rather than adding to them, so summaries reflect the target
        // totals.
        using (var cmd = Store.Cmd(db, "UPDATE activity_receipts SET currency=$currency,gross_minor=$gross,refund_minor=$refund,fees_minor=$fees WHERE publisher_id=$p AND event_id=$e AND service_id=$s",
            ("$currency", target.Currency), ("$gross", target.GrossMinor), ("$refund", target.RefundMinor), ("$fees", target.FeesMinor), ("$p", publisher), ("$e", eventId), ("$s", serviceId)))
        { cmd.Transaction = tx; cmd.ExecuteNonQuery(); }
        var summary = Summary(db, tx, serviceId); tx.Commit();
        return new(eventId, correction.CorrectionId, current, false, summary);
    }
    /// <summary>
    /// Returns the current amounts of one receipt and its latest correction revision, which is 0
    /// when none exists. Clients use it to get the value for ExpectedRevision.
    /// </summary>
    public ActivityRevenueState RevenueState(Record record, string publisher, string eventId)
    {
        if (record.Card.ProviderId != publisher) throw new ApiFault(403, "not_owner", "仅提供者可读取自己的逐笔金额。");
        if (eventId is null || !EventIdPattern.IsMatch(eventId)) throw new ApiFault(400, "invalid_event_id", "原事件标识无效。");
        using var db = store.Open(); using var tx = db.BeginTransaction();
        Store.AssertPublisherControl(db, tx, record.Card.ServiceId, publisher);
        using var cmd = Store.Cmd(db, """
            SELECT currency,gross_minor,refund_minor,fees_minor,(SELECT COALESCE(MAX(revision),0) FROM activity_revenue_corrections WHERE publisher_id=$p AND event_id=$e)
            FROM activity_receipts WHERE publisher_id=$p AND event_id=$e AND service_id=$s
            """, ("$p", publisher), ("$e", eventId), ("$s", record.Card.ServiceId));
        cmd.Transaction = tx; using var reader = cmd.ExecuteReader();
        if (!reader.Read()) throw new ApiFault(404, "activity_not_found", "原调用结果不存在。");
        RevenueReceipt? revenue = reader.IsDBNull(0) ? null : new()
        {
            Currency = reader.GetString(0),
            GrossMinor = reader.GetInt64(1),
            RefundMinor = reader.GetInt64(2),
            FeesMinor = reader.GetInt64(3)
        };
        // Revenue is null when the receipt has no currency. The revision comes from the subquery.
        var state = new ActivityRevenueState(eventId, reader.GetInt32(4), revenue);
        reader.Close(); tx.Commit(); return state;
    }
    /// <summary>
    /// Trims the text, then passes it to Rules.Text with bounds 2 and 1000. Every new entry starts
    /// as pending with a GUID in "N" format, the format ModerateFeedback requires.
    /// </summary>
    public FeedbackSubmission SubmitFeedback(FeedbackRequest request)
    {
        if (request is null || request.Content is null)
            throw new ApiFault(400, "invalid_feedback", "需要留言正文。");
        var content = request.Content.Trim();
        Rules.Text(content, 2, 1000, "留言");
        var created = DateTimeOffset.UtcNow;
        var id = Guid.NewGuid().ToString("N");
        using var db = store.Open(); using var tx = db.BeginTransaction();
        using var cmd = Store.Cmd(db, """
            INSERT INTO site_feedback(id,content,created_at,status) VALUES($id,$content,$at,'pending')
            """, ("$id", id), ("$content", content), ("$at", created.ToString("O", CultureInfo.InvariantCulture)));
        cmd.Transaction = tx; cmd.ExecuteNonQuery(); tx.Commit();
        return new FeedbackSubmission(id, "pending", created);
    }
    /// <summary>
    /// Lists only approved entries, newest first, with id breaking ties so pages stay stable. The
    /// total counts all approved entries, and a page past the end returns an empty list.
    /// </summary>
    public FeedbackPage Feedback(int page, int limit)
    {
        if (page is < 1 or > 1000000 || limit is < 1 or > 50)
            throw new ApiFault(400, "invalid_feedback_page", "留言页码需为1至1000000，每页1至50条。");
        using var db = store.Open(); using var tx = db.BeginTransaction();
        long total;
        using (var count = Store.Cmd(db, "SELECT COUNT(*) FROM site_feedback WHERE status='approved'"))
        { count.Transaction = tx; total = (long)count.ExecuteScalar()!; }
        var items = new List<FeedbackItem>();
        using (var query = Store.Cmd(db, """
            SELECT id,content,created_at FROM site_feedback WHERE status='approved'
            ORDER BY created_at DESC,id LIMIT $limit OFFSET $offset
            """, ("$limit", limit), ("$offset", (long)(page - 1) * limit)))
        {
            query.Transaction = tx; using var reader = query.ExecuteReader();
            while (reader.Read()) items.Add(new FeedbackItem(
                reader.GetString(0), reader.GetString(1),
                DateTimeOffset.Parse(reader.GetString(2), CultureInfo.InvariantCulture)));
        }
        tx.Commit();
        return new FeedbackPage(total, items, page, limit);
    }
    /// <summary>
    /// Same paging as Feedback, but over pending entries and in a deferred transaction.
    /// </summary>
    public FeedbackPage PendingFeedback(int page = 1, int limit = 20)
    {
        if (page is < 1 or > 1000000 || limit is < 1 or > 50)
            throw new ApiFault(400, "invalid_feedback_page", "留言页码需为1至1000000，每页1至50条。");
        using var db = store.Open(); using var tx = db.BeginTransaction(true);
        long total;
        using (var count = Store.Cmd(db, "SELECT COUNT(*) FROM site_feedback WHERE status='pending'"))
        { count.Transaction = tx; total = (long)count.ExecuteScalar()!; }
        var items = new List<FeedbackItem>();
        using (var query = Store.Cmd(db, """
            SELECT id,content,created_at FROM site_feedback WHERE status='pending'
            ORDER BY created_at DESC,id LIMIT $limit OFFSET $offset
            """, ("$limit", limit), ("$offset", (long)(page - 1) * limit)))
        {
            query.Transaction = tx; using var reader = query.ExecuteReader();
            while (reader.Read()) items.Add(new FeedbackItem(
                reader.GetString(0), reader.GetString(1),
                DateTimeOffset.Parse(reader.GetString(2), CultureInfo.InvariantCulture)));
        }
        tx.Commit();
        return new FeedbackPage(total, items, page, limit);
    }
    /// <summary>
    /// Sets the decision on any entry, including one already approved or rejected, and stamps the
    /// moderation time.
    /// </summary>
    public FeedbackModeration ModerateFeedback(string id, string decision)
    {
        // Only the 32-digit "N" format is accepted, matching the ids SubmitFeedback creates.
        if (id is null || !Guid.TryParseExact(id, "N", out _))
            throw new ApiFault(400, "invalid_feedback_id", "留言标识无效。");
        if (decision is not ("approved" or "rejected"))
            throw new ApiFault(400, "invalid_feedback_decision", "审核决定仅支持 approved 或 rejected。");
        var moderated = DateTimeOffset.UtcNow;
        using var db = store.Open(); using var tx = db.BeginTransaction();
        using var cmd = Store.Cmd(db, """
            UPDATE site_feedback SET status=$status,moderated_at=$at WHERE id=$id
            """, ("$status", decision), ("$at", moderated.ToString("O", CultureInfo.InvariantCulture)), ("$id", id));
        cmd.Transaction = tx;
        // id is the primary key, so the count is 0 or 1. A count of 0 means no entry matched.
        if (cmd.ExecuteNonQuery() != 1)
            throw new ApiFault(404, "feedback_not_found", "留言不存在。");
        tx.Commit();
        return new FeedbackModeration(id, decision, moderated);
    }
    /// <summary>
    /// Shared id check. A null or non-matching id becomes a 400 fault before any connection is
    /// opened.
    /// </summary>
    private static void ValidateServiceId(string id)
    {
        if (id is null || !Rules.IdRegex().IsMatch(id)) throw new ApiFault(400, "invalid_service_id", "服务标识无效。");
    }
}
