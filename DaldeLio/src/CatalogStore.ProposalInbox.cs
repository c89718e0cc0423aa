/*
 * Serves a principal's proposal inbox as keyset-paged SQL over a union of broadcast inquiries and
 * direct mailbox messages, checks whether a receiver's rules admit an incoming proposal, and runs
 * batched retention that expires, purges and summarizes proposal rows. The inbox read ties each
 * page to a cursor holding a hash of the normalized query and a ceiling taken from the changes
 * table, so later pages see the same set of rows and a cursor from another view is rejected.
 * Cleanup runs all of its stages in one transaction, and every update or delete is guarded by the
 * row version it read, so any mismatch aborts the whole batch uncommitted.
 */
using System.Text;

using Microsoft.Data.Sqlite;

namespace DaldeLio;

public sealed partial class CatalogStore
{
    /// <summary>
    /// Builds one page of the caller's inbox. The principal is resolved first, and the filters
    /// become two predicate lists that share one parameter list. The same union text then drives
    /// three queries: overall totals, per-state counts and the page itself. Totals and counts
    /// ignore the seek, so every page reports the whole view up to the ceiling.
    /// </summary>
    ProposalInboxPage ReadProposalInboxInternal
    (
        SqliteConnection db,
        SqliteTransaction tx,
        IntentAccountStore accounts,
        string actor,
        ProposalInboxRead input
    )
    {
        string principal = ProposalPrincipal
        (
            db,
            tx,
            accounts,
            actor,
            input.PrincipalRef,
            true
        )!;
        // The result of ProposalPrincipal is used without a null check. A task filter is accepted
        // only when that task's owner equals the resolved principal; a missing task reads as null,
        // fails the same comparison and gets the same 404.
        if (input.TaskId is not null &&
            Scalar
            (
                db,
                tx,
                "SELECT owner_principal_id FROM discovery_tasks WHERE task_id=$id",
                ("$id", input.TaskId)
            ) as string != principal)
            throw Fault
            (
                "not_found",
                "The private task filter is unavailable.",
                StatusCodes.Status404NotFound
            );
        // The hash covers the request with the resolved principal in place of the supplied
        // reference and without the cursor. Two requests that reach the same principal through
        // different references therefore share cursors, while changing any other field of the
        // request yields a different hash.
        var hashed = input with
        {
            PrincipalRef = principal,
            Cursor = null
        };
        string hash = Hash(Encode(hashed));
        // A first page fixes the ceiling at the current highest change sequence, which is 0 on an
        // empty changes table, and starts with no bookmark. Rows created afterwards stay out of
        // every page that carries this cursor.
        ProposalCursor cursor = input.Cursor is null
            ? new
            (
                hash,
                Convert.ToInt64
                (
                    Scalar(db, tx, "SELECT COALESCE(max(seq),0) FROM changes")!
                ),
                0,
                null,
                null,
                false
            )
            : ProposalCursorRead(input.Cursor);
        if (cursor.QueryHash != hash)
            throw Fault
            (
                "proposal_cursor_invalid",
                "This cursor belongs to a different owner-selected view.",
                StatusCodes.Status400BadRequest
            );
        string now = DateTimeOffset.UtcNow.ToString("O");
        // $limit asks for one row more than requested so the reader can tell whether another page
        // exists. $supplier is 1 when MatchPrincipalActive returns true or null and 0 only on
        // false; the inquiry branch tests it as a constant, so 0 hides every inquiry while
        // messages remain.
        var values = new List<(string, object)>
        {
            ("$p", principal),
            ("$now", now),
            ("$ceiling", cursor.Ceiling),
            ("$limit", input.Limit + 1),
            ("$after", cursor.AfterSequence),
            ("$supplier", MatchPrincipalActive(db, tx, accounts, principal, false) != false ? 1 : 0)
        };
        // An inquiry row must pass both the card rules captured for the target and the card's
        // current rules. Each set must leave allowed_message_types absent or JSON null, or list
        // 'inquiry', and the payload's byte length must not exceed maximum_payload_bytes, which
        // defaults to 16384 when unset; a 20000-byte payload with no limit configured is hidden.
        var inquiries = new List<string>
        {
            "t.recipient_principal_id=$p",
            "$supplier=1",
            "b.status!='cancelled'",
            "b.expires_at>$now",
            "t.delivery_status!='expired'",
            "(t.responded_at IS NOT NULL OR " +
                ProposalBroadcastSourcePredicate(db, tx) + ")",
            "EXISTS(SELECT 1 FROM json_each(t.card_versions_json) j " +
                "JOIN (" + MailboxCardSourceSql(db, tx) + ") mc " +
                "ON mc.service_id=j.key " +
                "AND mc.version=CAST(j.value AS INTEGER) " +
                "WHERE mc.principal_id=t.recipient_principal_id " +
                "AND (json_type(mc.rules_json,'$.allowed_message_types') " +
                "IS NULL OR json_type(mc.rules_json," +
                "'$.allowed_message_types')='null' OR EXISTS" +
                "(SELECT 1 FROM json_each(mc.rules_json," +
                "'$.allowed_message_types') WHERE value='inquiry')) " +
                "AND length(CAST(b.payload_json AS BLOB))<=" +
                "COALESCE(json_extract(mc.rules_json," +
                "'$.maximum_payload_bytes'),16384) " +
                "AND (json_type(mc.current_rules_json," +
                "'$.allowed_message_types') IS NULL OR " +
                "json_type(mc.current_rules_json," +
                "'$.allowed_message_types')='null' OR EXISTS(SELECT 1 FROM " +
                "json_each(mc.current_rules_json," +
                "'$.allowed_message_types') WHERE value='inquiry')) " +
                "AND length(CAST(b.payload_json AS BLOB))<=" +
                "COALESCE(json_extract(mc.current_rules_json," +
                "'$.maximum_payload_bytes'),16384))"
        };
        // In thread mode, messages the principal sent appear next to received ones. A withdrawn
        // message stays visible only to its sender.
        var messages = new List<string>
        {
            input.Direction == "thread"
                ? "(m.recipient_principal_id=$p OR m.sender_principal_id=$p)"
                : "m.recipient_principal_id=$p",
            "(m.expires_at IS NULL OR m.expires_at>$now)",
            "(m.delivery_status!='withdrawn' OR m.sender_principal_id=$p)"
        };
        // One optional equality filter, bound once and applied to both branches of the union.
        void AddEqualityFilter(string name, string? value, string inquiry, string message)
        {
            if (value is null) return;
            values.Add((name, value));
            inquiries.Add(inquiry + name);
            messages.Add(message + name);
        }
        AddEqualityFilter("$bid", input.BroadcastId, "b.broadcast_id=", "m.broadcast_id=");
        // Messages are filtered by task through the joined broadcast, so both branches test
        // b.task_id.
        AddEqualityFilter("$task", input.TaskId, "b.task_id=", "b.task_id=");
        AddEqualityFilter("$thread", input.ThreadId, "t.thread_id=", "m.thread_id=");
        AddEqualityFilter("$state", input.DeliveryStatus, "t.delivery_status=", "m.delivery_status=");
        if (input.TargetServiceId is not null)
        {
            values.Add(("$service", input.TargetServiceId));
            inquiries.Add("EXISTS(SELECT 1 FROM json_each(t.related_service_ids_json) WHERE value=$service)");
            messages.Add("EXISTS(SELECT 1 FROM json_each(m.related_service_ids_json) WHERE value=$service)");
        }
        // Adding the constant predicate 0 empties one branch of the union, which is how a kind
        // filter or an offer-only filter drops inquiries or messages.
        if (input.Kind == "messages") inquiries.Add("0");
        if (input.Kind == "inquiries") messages.Add("0");
        if (input.PriceStatus is not null)
        {
            values.Add(("$priceStatus", input.PriceStatus));
            // Inquiry rows have no price, so they survive a price-status filter only when it asks
            // for 'unknown'. The parameter is still bound for the message branch.
            inquiries.Add(input.PriceStatus == "unknown" ? "1" : "0");
            messages.Add("m.offered_price_status=$priceStatus");
        }
        // Currency, unit and delivery-day filters describe offers, which only message rows carry,
        // so each of them removes inquiries entirely.
        if (input.Currency is not null)
        {
            values.Add(("$currency", input.Currency));
            inquiries.Add("0");
            messages.Add("m.offered_currency=$currency");
        }
        if (input.Unit is not null)
        {
            values.Add(("$unit", input.Unit));
            inquiries.Add("0");
            messages.Add("m.offered_price_unit=$unit");
        }
        if (input.MaximumDeliveryDays.HasValue)
        {
            values.Add(("$days", input.MaximumDeliveryDays.Value));
            inquiries.Add("0");
            messages.Add("m.offered_delivery_days<=$days");
        }
        // Indexed sorted lanes keep their one-index contracts; other modes plan independently.
        string indexedMessages = input.Sort == "price"
            ? input.BroadcastId is null
                ? " INDEXED BY proposal_message_recipient_price"
                : " INDEXED BY proposal_message_price"
            : input.Sort == "delivery"
                ? input.BroadcastId is null
                    ? " INDEXED BY proposal_message_recipient_delivery"
                    : " INDEXED BY proposal_message_delivery"
                : "";
        // Both branches project the same seventeen columns in the same order. Inquiries supply
        // NULL for price and delivery, and target_version comes from the broadcast target in both
        // branches, with the message branch joining it on broadcast and thread. When INDEXED BY is
        // present, SQLite must use that named index for the messages table and fails the statement
        // if it cannot.
        string union = $"WITH inbox AS (SELECT 'inquiry' AS kind,t.event_id AS id,b.broadcast_id,t.thread_id,b.sender_principal_id AS sender,t.recipient_principal_id AS recipient,t.related_service_ids_json AS related,'inquiry' AS message_type,b.payload_json,b.created_at,b.expires_at,t.delivery_status AS state,t.version,t.created_sequence AS sequence,NULL AS price,NULL AS delivery,t.version AS target_version FROM proposal_broadcast_targets t JOIN proposal_broadcasts b ON b.broadcast_id=t.broadcast_id WHERE {string.Join(" AND ", inquiries)} UNION ALL SELECT 'message',m.message_id,m.broadcast_id,m.thread_id,m.sender_principal_id,m.recipient_principal_id,m.related_service_ids_json,m.message_type,m.payload_json,m.created_at,m.expires_at,m.delivery_status,m.version,m.created_sequence,m.offered_price_num,m.offered_delivery_days,t.version FROM proposal_mailbox_messages m{indexedMessages} JOIN proposal_broadcasts b ON b.broadcast_id=m.broadcast_id JOIN proposal_broadcast_targets t ON t.broadcast_id=m.broadcast_id AND t.thread_id=m.thread_id WHERE {string.Join(" AND ", messages)}) ";
        long total = 0, messageTotal = 0;
        // sum(kind='message') yields NULL when no rows match, hence the COALESCE. The aggregate
        // returns one row, so a single Read is enough.
        using (var command = Store.Cmd(db, union + "SELECT count(*),COALESCE(sum(kind='message'),0) FROM inbox WHERE sequence<=$ceiling", values.ToArray()))
        {
            command.Transaction = tx;
            using var reader = command.ExecuteReader();
            reader.Read();
            total = reader.GetInt64(0);
            messageTotal = reader.GetInt64(1);
        }
        var statuses = new Dictionary<string, long>(StringComparer.Ordinal);
        // States are keyed ordinally, and a state with no rows under the ceiling is simply absent
        // from the dictionary.
        using (var command = Store.Cmd(db, union + "SELECT state,count(*) FROM inbox WHERE sequence<=$ceiling GROUP BY state", values.ToArray()))
        {
            command.Transaction = tx;
            using var reader = command.ExecuteReader();
            while (reader.Read()) statuses[reader.GetString(0)] = reader.GetInt64(1);
        }
        string seek = "";
        string order = "sequence";
        // A first page has AfterSequence 0 and therefore no seek. Later pages continue after the
        // bookmark in whichever ordering is active.
        if (cursor.AfterSequence > 0)
        {
            seek = " AND sequence>$after";
            if (input.Sort == "price")
            {
                // This is a keyset seek on (price, sequence) that matches the price ordering. Rows
                // at the bookmark price continue only past the bookmark sequence, so equal prices
                // are neither skipped nor repeated. Null prices sort first, so a bookmark without a
                // price continues with later null rows and then every priced row.
                if (cursor.Price is null)
                    seek = " AND (price IS NOT NULL OR sequence>$after)";
                else
                {
                    values.Add(("$price", cursor.Price));
                    seek = " AND (price>$price OR price=$price AND sequence>$after)";
                }
            }
            else if (input.Sort == "delivery")
            {
                // The delivery ordering puts known days first and null days last. A bookmark on a
                // null delivery stays in the null tail past its sequence. With a bookmark of 3
                // days at sequence 40, the next rows are those at 3 days after sequence 40, then
                // every row above 3 days, then all null rows. $delivery is bound even when it is
                // null.
                values.Add(("$delivery", cursor.Delivery));
                seek = cursor.NullDelivery
                    ? " AND delivery IS NULL AND sequence>$after"
                    : " AND (delivery IS NULL OR delivery>$delivery OR delivery=$delivery AND sequence>$after)";
            }
        }
        // Sequence is the last key of every ordering, matching the seek predicates above. Without
        // it, rows with equal price or delivery could come back in a different order between
        // pages.
        if (input.Sort == "price") order = "price,sequence";
        if (input.Sort == "delivery") order = "delivery IS NULL,delivery,sequence";
        var items = new List<ProposalInboxItem>();
        double? lastPrice = null;
        int? lastDelivery = null;
        bool more = false;
        using (var command = Store.Cmd(db, union + "SELECT kind,id,broadcast_id,thread_id,sender,recipient,related,message_type,payload_json,created_at,expires_at,state,version,sequence,price,delivery,target_version FROM inbox WHERE sequence<=$ceiling" + seek + $" ORDER BY {order} LIMIT $limit", values.ToArray()))
        {
            command.Transaction = tx;
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                // The extra row fetched through $limit is never returned; it only sets more.
                if (items.Count == input.Limit)
                {
                    more = true;
                    break;
                }
                // The item takes target_version from column 16. Price and delivery go only into
                // the bookmark values below.
                items.Add(new(reader.GetString(0), reader.GetString(1), reader.GetString(2), reader.GetString(3), reader.GetString(4), reader.GetString(5), Decode<string[]>(reader.GetString(6)), reader.GetString(7), Decode<ProposalPayload>(reader.GetString(8)), reader.GetString(9), reader.IsDBNull(10) ? null : reader.GetString(10), reader.GetString(11), reader.GetInt32(12), reader.GetInt64(13), reader.GetInt32(16)));
                lastPrice = reader.IsDBNull(14) ? null : reader.GetDouble(14);
                lastDelivery = reader.IsDBNull(15) ? null : reader.GetInt32(15);
            }
        }
        // The next cursor keeps the original hash and ceiling and bookmarks the last returned
        // row's sequence, price and delivery. NullDelivery marks a null delivery so that the next
        // seek stays in the null tail.
        string? next = more
            ? ProposalCursorText(new ProposalCursor(hash, cursor.Ceiling, items[^1].Sequence, lastPrice, lastDelivery, lastDelivery is null))
            : null;
        // Complete is the inverse of more. The test flag comes from the account store, and the
        // disclaimer text is fixed.
        return new ProposalInboxPage(items.ToArray(), total, messageTotal, statuses, next, !more, accounts.TestOnly, "Owner-selected objective view; exploratory proposals, no official ranking or binding transaction");
    }

    /// <summary>
    /// Decides whether a receiver's inquiry rules admit a proposal of the given type from a sender.
    /// Missing rules or a missing payload admit everything. Otherwise the type must be allowed and
    /// the encoded payload must fit the byte limit. Unless the sender is unknown or this type's
    /// interval is zero, enough time must also have passed since the sender's last inquiry or
    /// message to this receiver.
    /// </summary>
    bool ProposalReceivingAllowed
    (
        SqliteConnection db,
        SqliteTransaction tx,
        InquiryReceivingRules? rules,
        string receiver,
        string? sender,
        string type,
        ProposalPayload? payload,
        string? broadcast
    )
    {
        if (rules is null || payload is null) return true;
        if (rules.AllowedMessageTypes is not null && !rules.AllowedMessageTypes.Contains(type, StringComparer.Ordinal))
            return false;
        if (payload is not null && Encoding.UTF8.GetByteCount(Encode(payload)) > rules.MaximumPayloadBytes)
            return false;
        int window = type == "inquiry" ? rules.MinimumInquiryIntervalSeconds : rules.MinimumMessageIntervalSeconds;
        if (sender is null || window == 0) return true;
        // For inquiries, the previous time is the change timestamp of the sender's latest target
        // for this receiver, leaving out the broadcast being checked so it cannot throttle itself.
        // For messages, it is the latest created_at between the pair.
        string? previous = type == "inquiry"
            ? Scalar(db, tx, "SELECT max(c.at) FROM proposal_broadcast_targets t JOIN proposal_broadcasts b ON b.broadcast_id=t.broadcast_id JOIN changes c ON c.seq=t.created_sequence WHERE t.recipient_principal_id=$recipient AND b.sender_principal_id=$sender AND ($broadcast IS NULL OR b.broadcast_id!=$broadcast)", ("$recipient", receiver), ("$sender", sender), ("$broadcast", broadcast)) as string
            : Scalar(db, tx, "SELECT max(created_at) FROM proposal_mailbox_messages WHERE sender_principal_id=$sender AND recipient_principal_id=$recipient", ("$sender", sender), ("$recipient", receiver)) as string;
        // With a 60-second window, a send 59 seconds after the previous one is refused, and a send
        // 60 seconds after it is admitted.
        return previous is null || DateTimeOffset.Parse(previous).AddSeconds(window) <= DateTimeOffset.UtcNow;
    }

    /// <summary>
    /// Runs one bounded retention pass at the given moment, and each stage takes at most batchSize
    /// rows, so a large backlog needs repeated calls. It marks time-expired broadcasts, their
    /// untouched targets and expired messages as expired. It deletes message leaves thirty days
    /// past expiry, and deletes targets seven days after their broadcast ended while keeping a
    /// count on the broadcast. The returned counts cover expired targets, deleted targets and
    /// deleted messages only.
    /// </summary>
    public ProposalCleanupStep CleanupProposals(DateTimeOffset? now = null, int batchSize = 256)
    {
        if (batchSize is < 1 or > 1000)
            throw Fault("proposal_batch_invalid", "Use a bounded retention batch.", StatusCodes.Status400BadRequest);
        // Every threshold is a round-trip UTC string compared as text against stored columns,
        // which follows time order only when those columns use the same format.
        var observedAt = (now ?? DateTimeOffset.UtcNow).ToUniversalTime();
        string moment = observedAt.ToString("O");
        string cutoff = observedAt.AddDays(-7).ToString("O");
        string audit = observedAt.AddDays(-30).ToString("O");
        using var db = store.Open();
        // All stages share this transaction. A thrown conflict leaves it uncommitted, and
        // disposing it rolls back the stages already done.
        using var tx = db.BeginTransaction();
        int expired = 0, summaries = 0, purged = 0;
        var broadcasts = new List<(string Id, int Version)>();
        using (var command = Store.Cmd(db, "SELECT broadcast_id,version FROM proposal_broadcasts WHERE expires_at<=$now AND status NOT IN('expired','cancelled') ORDER BY expires_at,broadcast_id LIMIT $limit", ("$now", moment), ("$limit", batchSize)))
        {
            command.Transaction = tx;
            using var reader = command.ExecuteReader();
            while (reader.Read()) broadcasts.Add((reader.GetString(0), reader.GetInt32(1)));
        }
        foreach (var broadcast in broadcasts)
        {
            using var command = Store.Cmd(db, "UPDATE proposal_broadcasts SET status='expired',version=version+1 WHERE broadcast_id=$id AND version=$v", ("$id", broadcast.Id), ("$v", broadcast.Version));
            command.Transaction = tx;
            if (command.ExecuteNonQuery() != 1) throw Fault("proposal_version_conflict", "Retention broadcast state changed.", StatusCodes.Status409Conflict);
        }
        var pending = new List<(string Broadcast, string Recipient, int Version, string Event)>();
        // A target expires when its broadcast has passed its expiry or was cancelled, it is still
        // pending or pulled, and no mailbox message exists on its thread. A target whose thread
        // has messages is left to the message stages.
        using (var command = Store.Cmd(db, "SELECT t.broadcast_id,t.recipient_principal_id,t.version,t.event_id FROM proposal_broadcast_targets t JOIN proposal_broadcasts b ON b.broadcast_id=t.broadcast_id WHERE (b.expires_at<=$now OR b.status='cancelled') AND t.delivery_status IN('pending','pulled') AND NOT EXISTS(SELECT 1 FROM proposal_mailbox_messages m INDEXED BY proposal_message_thread WHERE m.thread_id=t.thread_id AND m.broadcast_id=t.broadcast_id) ORDER BY t.created_sequence LIMIT $limit", ("$now", moment), ("$limit", batchSize)))
        {
            command.Transaction = tx;
            using var reader = command.ExecuteReader();
            while (reader.Read()) pending.Add((reader.GetString(0), reader.GetString(1), reader.GetInt32(2), reader.GetString(3)));
        }
        foreach (var item in pending)
        {
            using var command = Store.Cmd(db, "UPDATE proposal_broadcast_targets SET delivery_status='expired',version=version+1 WHERE broadcast_id=$b AND recipient_principal_id=$p AND version=$v", ("$b", item.Broadcast), ("$p", item.Recipient), ("$v", item.Version));
            command.Transaction = tx;
            if (command.ExecuteNonQuery() != 1) throw Fault("proposal_version_conflict", "Retention target state changed.", StatusCodes.Status409Conflict);
            // The journal entry carries the bumped version, so it matches the row just written.
            ProposalJournal(db, tx, item.Event, "expired", item.Version + 1, moment);
            expired++;
        }
        var messages = new List<(string Id, int Version)>();
        using (var command = Store.Cmd(db, "SELECT message_id,version FROM proposal_mailbox_messages WHERE expires_at<=$now AND delivery_status NOT IN('expired','withdrawn') ORDER BY created_sequence LIMIT $limit", ("$now", moment), ("$limit", batchSize)))
        {
            command.Transaction = tx;
            using var reader = command.ExecuteReader();
            while (reader.Read()) messages.Add((reader.GetString(0), reader.GetInt32(1)));
        }
        foreach (var message in messages)
        {
            using var command = Store.Cmd(db, "UPDATE proposal_mailbox_messages SET delivery_status='expired',version=version+1 WHERE message_id=$id AND version=$v", ("$id", message.Id), ("$v", message.Version));
            command.Transaction = tx;
            if (command.ExecuteNonQuery() != 1) throw Fault("proposal_version_conflict", "The expiring message changed.", StatusCodes.Status409Conflict);
            ProposalJournal(db, tx, message.Id, "expired", message.Version + 1, moment);
        }
        // Audit deletion never removes a message that still has replies;
        // a complete chain is removed youngest-first by the seek predicate.
        var leaves = new List<(string Id, int Version)>();
        // The leaf list is read before any delete, so a parent whose last reply is deleted in this
        // pass becomes a leaf only on a later call. Messages without an expiry are never purged.
        using (var command = Store.Cmd(db, "SELECT m.message_id,m.version FROM proposal_mailbox_messages m WHERE m.expires_at IS NOT NULL AND m.expires_at<=$audit AND NOT EXISTS(SELECT 1 FROM proposal_mailbox_messages child INDEXED BY proposal_message_thread WHERE child.thread_id=m.thread_id AND child.reply_to_message_id=m.message_id) ORDER BY m.created_sequence DESC LIMIT $limit", ("$audit", audit), ("$limit", batchSize)))
        {
            command.Transaction = tx;
            using var reader = command.ExecuteReader();
            while (reader.Read()) leaves.Add((reader.GetString(0), reader.GetInt32(1)));
        }
        foreach (var leaf in leaves)
        {
            using var command = Store.Cmd(db, "DELETE FROM proposal_mailbox_messages WHERE message_id=$id AND version=$v", ("$id", leaf.Id), ("$v", leaf.Version));
            command.Transaction = tx;
            if (command.ExecuteNonQuery() != 1) throw Fault("proposal_version_conflict", "The audited message changed.", StatusCodes.Status409Conflict);
            purged++;
        }
        pending.Clear();
        // A target is purged seven days after its broadcast expired or was cancelled. If it was
        // responded to, it also waits until the response is thirty days old, and a thread that
        // still has messages keeps its target. Because this runs after the message purge, threads
        // emptied in that stage can already qualify.
        using (var command = Store.Cmd(db, "SELECT t.broadcast_id,t.recipient_principal_id,t.version,t.event_id FROM proposal_broadcast_targets t JOIN proposal_broadcasts b ON b.broadcast_id=t.broadcast_id WHERE (b.expires_at<=$cutoff OR b.cancelled_at IS NOT NULL AND b.cancelled_at<=$cutoff) AND (t.responded_at IS NULL OR t.responded_at<=$audit) AND NOT EXISTS(SELECT 1 FROM proposal_mailbox_messages m INDEXED BY proposal_message_thread WHERE m.thread_id=t.thread_id AND m.broadcast_id=t.broadcast_id) ORDER BY t.created_sequence LIMIT $limit", ("$cutoff", cutoff), ("$audit", audit), ("$limit", batchSize)))
        {
            command.Transaction = tx;
            using var reader = command.ExecuteReader();
            while (reader.Read()) pending.Add((reader.GetString(0), reader.GetString(1), reader.GetInt32(2), reader.GetString(3)));
        }
        foreach (var item in pending)
        {
            using (var command = Store.Cmd(db, "DELETE FROM proposal_broadcast_targets WHERE broadcast_id=$b AND recipient_principal_id=$p AND version=$v", ("$b", item.Broadcast), ("$p", item.Recipient), ("$v", item.Version)))
            {
                command.Transaction = tx;
                if (command.ExecuteNonQuery() != 1) throw Fault("proposal_version_conflict", "The retained target changed.", StatusCodes.Status409Conflict);
                // The broadcast version is read again for each target, because an earlier target
                // of the same broadcast in this batch has already bumped it.
                int summaryVersion = Convert.ToInt32(Scalar(db, tx, "SELECT version FROM proposal_broadcasts WHERE broadcast_id=$b", ("$b", item.Broadcast)));
                using var summary = Store.Cmd(db, "UPDATE proposal_broadcasts SET purged_target_count=purged_target_count+1,version=version+1 WHERE broadcast_id=$b AND version=$v", ("$b", item.Broadcast), ("$v", summaryVersion));
                summary.Transaction = tx;
                if (summary.ExecuteNonQuery() != 1) throw Fault("proposal_version_conflict", "Retention summary changed.", StatusCodes.Status409Conflict);
            }
            summaries++;
        }
        tx.Commit();
        return new ProposalCleanupStep(expired, summaries, purged);
    }

    /// <summary>
    /// True only when the meta row holds exactly the text "1". A missing row reads as null and
    /// gives false.
    /// </summary>
    internal static bool ProposalSchema(SqliteConnection db, SqliteTransaction tx) =>
        Scalar(db, tx, "SELECT v FROM meta WHERE k='proposal_mailbox_schema'") as string == "1";
}
