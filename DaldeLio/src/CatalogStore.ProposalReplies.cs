/*
 * Handles the write side of a two-party proposal mailbox in SQLite: posting replies into a
 * broadcast thread, acknowledging a pending inquiry, and changing a message's status, plus reading
 * the feed and target rows these rely on. Each public method validates its input, opens a
 * connection and one transaction, loads the broadcast and target rows, applies access, expiry and
 * version checks, then writes. Every write is guarded by an expected row version in its WHERE
 * clause, and each change is journaled before commit. Opaque inbox cursors are encoded and decoded
 * here too.
 */
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace DaldeLio;
public sealed partial class CatalogStore {
  /// <summary>
  /// Returns up to limit feed hints whose seq is strictly greater than after, in ascending seq
  /// order, so the last returned seq can serve as the next after value. Without the proposal schema
  /// it returns an empty list rather than failing. The owner and target filtering lives in the SQL
  /// that ProposalFeedSource builds; this method only wraps it with the cursor and limit
  /// parameters.
  /// </summary>
  List<(long seq, WatchFeedItem item)> ProposalMailboxHints(SqliteConnection db, SqliteTransaction tx, IntentAccountStore accounts, string owner, string target, long after, int limit) {
    var hints = new List<(long, WatchFeedItem)>();
    if (!ProposalSchema(db, tx)) return hints;
    var source = ProposalFeedSource(db, tx, accounts, owner, target);
    using var cmd = Store.Cmd(db, "SELECT seq,id,at,state,version,kind FROM (" + source.Sql + ") WHERE seq>$after ORDER BY seq LIMIT $limit", source.Values.Concat(new (string, object?)[] { ("$after", after), ("$limit", limit) }).ToArray());
    cmd.Transaction = tx; using var reader = cmd.ExecuteReader();
    while (reader.Read()) hints.Add((reader.GetInt64(0), new(reader.GetString(1), reader.GetString(5), reader.GetString(2), reader.GetString(3), reader.GetInt32(4))));
    return hints;
  }

  /// <summary>
  /// Loads one target row keyed by broadcast and thread, or throws a 404 not_found fault.
  /// HasResponded is derived solely from responded_at being non-null. Card versions are decoded
  /// from JSON into a sorted map.
  /// </summary>
  static StoredProposalTarget ProposalTarget(SqliteConnection db, SqliteTransaction tx, string broadcast, string thread) {
    using var read = Store.Cmd(db, "SELECT recipient_principal_id,related_service_ids_json,delivery_status,version,event_id,thread_id,last_message_id,responded_at,card_versions_json FROM proposal_broadcast_targets WHERE broadcast_id=$b AND thread_id=$thread",("$b",broadcast),("$thread",thread));
    read.Transaction=tx;using var reader=read.ExecuteReader();if(!reader.Read())throw Fault("not_found","This authorized proposal target is unavailable.",404);
    return new(reader.GetString(0),Decode<string[]>(reader.GetString(1)),reader.GetString(2),reader.GetInt32(3),reader.GetString(4),reader.GetString(5),reader.IsDBNull(6)?null:reader.GetString(6),!reader.IsDBNull(7),Decode<SortedDictionary<string,int>>(reader.GetString(8)));
  }
  /// <summary>
  /// True when at least one stored card, resolved through ProposalRecipient, still maps to the
  /// target's principal. Before the first supplier response the stored card version is passed
  /// along. Afterwards null is passed instead. With only the target, this checks whether the
  /// channel is still open at all. With sender, type, payload and broadcast, it also tests whether
  /// this particular message would be admitted.
  /// </summary>
  bool ProposalTargetOpen(SqliteConnection db, SqliteTransaction tx, IntentAccountStore accounts, StoredProposalTarget t, string? sender=null, string type="inquiry", ProposalPayload? payload=null, string? broadcast=null) =>
    t.CardVersions.Any(p=>ProposalRecipient(db,tx,accounts,p.Key,t.HasResponded?null:p.Value,sender,type,payload,broadcast)==t.Principal);
  /// <summary>
  /// Loads one message together with its target's current version (the last field), or throws a 404
  /// not_found fault.
  /// </summary>
  static ProposalInboxItem ProposalMessage(SqliteConnection db,SqliteTransaction tx,string id)
  {using var read=Store.Cmd(db,"SELECT m.message_id,m.broadcast_id,m.thread_id,m.sender_principal_id,m.recipient_principal_id,m.related_service_ids_json,m.message_type,m.payload_json,m.created_at,m.expires_at,m.delivery_status,m.version,m.created_sequence,t.version FROM proposal_mailbox_messages m JOIN proposal_broadcast_targets t ON t.broadcast_id=m.broadcast_id AND t.thread_id=m.thread_id WHERE m.message_id=$id",("$id",id));read.Transaction=tx;using var reader=read.ExecuteReader();if(!reader.Read())throw Fault("not_found","This message is unavailable.",404);
   return new ProposalInboxItem("message",reader.GetString(0),reader.GetString(1),reader.GetString(2),reader.GetString(3),reader.GetString(4),Decode<string[]>(reader.GetString(5)),reader.GetString(6),Decode<ProposalPayload>(reader.GetString(7)),reader.GetString(8),reader.IsDBNull(9)?null:reader.GetString(9),reader.GetString(10),reader.GetInt32(11),reader.GetInt64(12),reader.GetInt32(13));}

  /// <summary>
  /// Public entry point for replies; it never passes a factual binding.
  /// </summary>
  public ProposalInboxItem ReplyProposal(IntentAccountStore accounts, string actor, ProposalReply input)
    => ReplyProposalCore(accounts, actor, input, null);

  /// <summary>
  /// Posts one message into a thread for either party. The supplier is the target principal, and
  /// the other party is the broadcast's sender. The full ladder of checks runs before anything is
  /// written. The message insert and both counter updates happen in a single transaction, so a
  /// version conflict at any step leaves nothing committed.
  /// </summary>
  ProposalInboxItem ReplyProposalCore(IntentAccountStore accounts, string actor, ProposalReply input, PublicFactualBinding? factualBinding) {
    ProposalContract.Validate(input); accounts.RequireStore(store);
    // In Microsoft.Data.Sqlite, passing false asks for a non-deferred transaction, so the write
    // lock is taken at the start.
    using var db=store.Open();using var tx=db.BeginTransaction(false);
    // Anyone who is neither the broadcast sender nor the target principal gets the same 404 as for
    // a missing thread.
    var sender=ProposalPrincipal(db,tx,accounts,actor,input.PrincipalRef,true);var b=Broadcast(db,tx,input.BroadcastId,accounts.TestOnly);var t=ProposalTarget(db,tx,input.BroadcastId,input.ThreadId);if(sender!=b.View.SenderPrincipalId&&sender!=t.Principal)throw Fault("not_found","This is not your proposal thread.",404);
    // The idempotency key is scoped to the sender. Resending the identical request returns the
    // stored message instead of inserting again. The same key with a different request hash is a
    // 409 conflict.
    var requestHash=Hash(Encode(input));using(var existing=Store.Cmd(db,"SELECT message_id,request_hash FROM proposal_mailbox_messages WHERE sender_principal_id=$p AND idempotency_key=$key",("$p",sender),("$key",input.IdempotencyKey))){existing.Transaction=tx;using var reader=existing.ExecuteReader();if(reader.Read()){if(reader.GetString(1)!=requestHash)throw Fault("proposal_request_conflict","This key identifies another outbound message.",409);var existingId=reader.GetString(0);reader.Close();return ProposalMessage(db,tx,existingId);}}
    if(factualBinding!=null)VerifyPublicFactualBinding(db,tx,actor,input,t,factualBinding);
    var needId=Scalar(db,tx,"SELECT need_service_id FROM discovery_tasks WHERE task_id=$id",("$id",b.View.TaskId)) as string;if(needId!=null&&IsDeletedOwnerCard(db,tx,needId))throw Fault("proposal_need_deleted","The source need was deleted; existing messages remain readable but no new inquiry message was sent.",410);
    var now=DateTimeOffset.UtcNow;
    if(b.View.Status=="cancelled")throw Fault("proposal_cancelled","This broadcast was withdrawn; no new message was sent.",409);
    // The broadcaster may not post into a thread until the supplier has responded. Before that,
    // only the original broadcast payload exists.
    bool supplierReply=sender==t.Principal;if(!supplierReply&&!t.HasResponded)throw Fault("proposal_reply_required","Wait for an actual supplier response; initial inquiries use the single broadcast payload.",409);
    // Until the supplier responds, the broadcast's expiry bounds the whole thread.
    if(!t.HasResponded&&DateTimeOffset.Parse(b.View.ExpiresAt)<=now)throw Fault("proposal_expired","This initial inquiry expired.",410);
    if(!ProposalTargetOpen(db,tx,accounts,t))throw Fault("proposal_policy_closed","The supplier no longer authorizes this structured channel.",403);
    // Only the broadcaster's messages are checked against the supplier's receiving rules for type,
    // interval and size. Supplier replies only need the open check above.
    if(!supplierReply&&!ProposalTargetOpen(db,tx,accounts,t,sender,input.MessageType,input.Payload,input.BroadcastId))throw Fault("proposal_receiving_rules","Current supplier receiving types, interval or content-size rule refuses this message.",403);
    if(!t.HasResponded&&!ProposalBroadcastSourceAvailable(db,tx,b.View.BroadcastId))throw Fault("proposal_task_inactive","The source task no longer authorizes a first response; existing bilateral messages remain readable.",410);
    if(t.Version!=input.ExpectedTargetVersion)throw Fault("proposal_version_conflict","Read the target's current version before replying.",409);
    // The recipient is always the other party of the thread.
    var recipient=supplierReply?b.View.SenderPrincipalId:t.Principal;
    // The referenced message must belong to this broadcast and thread, and must be between the
    // same two principals in either direction.
    if(input.ReplyToMessageId!=null){var referenced=ProposalMessage(db,tx,input.ReplyToMessageId);if(referenced.BroadcastId!=input.BroadcastId||referenced.ThreadId!=t.ThreadId||(referenced.SenderPrincipalId!=sender||referenced.RecipientPrincipalId!=recipient)&&(referenced.SenderPrincipalId!=recipient||referenced.RecipientPrincipalId!=sender))throw Fault("not_found","The reply reference is outside this authorized thread.",404);
      if(referenced.DeliveryStatus=="withdrawn"||(referenced.ExpiresAt!=null&&DateTimeOffset.Parse(referenced.ExpiresAt)<=now))throw Fault("proposal_reply_expired","This reply reference is no longer active.",410);}
    else if(t.HasResponded&&DateTimeOffset.Parse(b.View.ExpiresAt)<=now)throw Fault("proposal_reply_expired","After the initial inquiry expires, a live same-thread reply reference is required.",410);
    // The clock is read again because the checks above take time. The expiry test is repeated
    // against this final admission time, which is also the stored created_at.
    now=DateTimeOffset.UtcNow;
    if(!t.HasResponded&&DateTimeOffset.Parse(b.View.ExpiresAt)<=now)throw Fault("proposal_expired","The inquiry expired before message admission.",410);
    // Without an explicit expiry, a message lives seven days from admission.
    var expires = input.ExpiresAt ?? now.AddDays(7); if(expires <= now) throw Fault("proposal_expired","The outbound message already expired.",410);
    // Journaling the new message yields the sequence stored as created_sequence.
    var id=Id("proposal-msg-");var at=now.ToString("O");var sequence=ProposalJournal(db,tx,id,"delivered",1,at);
    // A numeric price is stored only for fixed prices, parsed from the exact text. Any other
    // status leaves the numeric column null.
    var payloadJson=Encode(input.Payload);var priceNp=input.Payload.Price?.Status=="fixed"?(double?)ProposalContract.ParseExact(input.Payload.Price.Exact!):null;
    Run(db,tx,"INSERT INTO proposal_mailbox_messages(message_id,broadcast_id,thread_id,sender_principal_id,recipient_principal_id,related_service_ids_json,message_type,reply_to_message_id,schema_version,payload_json,payload_hash,offered_price_num,offered_price_exact,offered_currency,offered_price_unit,offered_price_status,offered_delivery_days,delivery_status,version,idempotency_key,created_at,expires_at,created_sequence,request_hash) VALUES($id,$b,$thread,$sender,$recipient,$ids,$type,$reply,$schema,$payload,$hash,$num,$exact,$currency,$unit,$priceStatus,$days,'delivered',1,$key,$at,$expires,$seq,$request)",
      ("$id",id),("$b",input.BroadcastId),("$thread",t.ThreadId),("$sender",sender),("$recipient",recipient),("$ids",Encode(t.Ids)),("$type",input.MessageType),("$reply",input.ReplyToMessageId),("$schema","pelnoro.proposals.v1"),("$payload",payloadJson),("$hash",Hash(payloadJson)),("$num",priceNp),("$exact",input.Payload.Price?.Exact),("$currency",input.Payload.Price?.Currency),("$unit",input.Payload.Price?.Unit),("$priceStatus",input.Payload.Price?.Status??"unknown"),("$days",input.Payload.DeliveryDays),("$key",input.IdempotencyKey),("$at",at),("$expires",expires.ToUniversalTime().ToString("O")),("$seq",sequence),("$request",requestHash));
    // A supplier reply sets the target to declined for a decline message and to responded
    // otherwise. A broadcaster message leaves the status unchanged.
    var targetStatus=supplierReply?(input.MessageType=="decline"?"declined":"responded"):t.Status;
    // responded_at is set only by the first supplier reply, and COALESCE keeps that earlier time
    // on later ones. Zero affected rows means the version moved since the checks, so the whole
    // reply fails.
    using(var update=Store.Cmd(db,"UPDATE proposal_broadcast_targets SET delivery_status=$s,responded_at=CASE WHEN $supplier=1 THEN COALESCE(responded_at,$at) ELSE responded_at END,last_message_id=$message,version=version+1 WHERE broadcast_id=$b AND recipient_principal_id=$p AND version=$v",("$s",targetStatus),("$supplier",supplierReply?1:0),("$at",at),("$message",id),("$b",input.BroadcastId),("$p",t.Principal),("$v",input.ExpectedTargetVersion))){update.Transaction=tx;if(update.ExecuteNonQuery()!=1)throw Fault("proposal_version_conflict","The target changed; no reply was committed.",409);}
    // first counts only the supplier's first reply. The decline delta is +1 when entering declined
    // and -1 when leaving it. For example, a declined target that receives an offer becomes
    // responded, giving 0 - 1 = -1, while declined to declined gives 0.
    int first=supplierReply&&!t.HasResponded?1:0,removedDecline=supplierReply?((targetStatus=="declined"?1:0)-(t.Status=="declined"?1:0)):0;
    using(var upd=Store.Cmd(db,"UPDATE proposal_broadcasts SET responded_count=responded_count+$first,declined_count=declined_count+$declined,version=version+1 WHERE broadcast_id=$b AND version=$v",("$first",first),("$declined",removedDecline),("$b",b.View.BroadcastId),("$v",b.View.Version))){upd.Transaction=tx;if(upd.ExecuteNonQuery()!=1)throw Fault("proposal_version_conflict","Broadcast summary changed; no reply was committed.",409);}
    // The message is read back inside the transaction before commit, so the caller sees the stored
    // row, including the target's new version.
    ProposalJournal(db,tx,t.EventId,targetStatus,t.Version+1,at);var result=ProposalMessage(db,tx,id);tx.Commit();return result;
  }
  /// <summary>
  /// Lets a supplier mark a pending inquiry as pulled. The thread is derived from the broadcast and
  /// the caller's own principal, so only the caller's own target can be acknowledged.
  /// </summary>
  public ProposalTargetView AckProposalTarget(IntentAccountStore accounts, string actor, ProposalTargetAck input) {
    ProposalContract.Validate(input);accounts.RequireStore(store);using var db=store.Open();using var tx=db.BeginTransaction(false);
    var sender=ProposalPrincipal(db,tx,accounts,actor,input.PrincipalRef,true);var b=Broadcast(db,tx,input.BroadcastId,accounts.TestOnly);var t=ProposalTarget(db,tx,input.BroadcastId,ProposalThread(input.BroadcastId,sender));
    // Cancelled, expired and closed inquiries all get the same 410 proposal_expired fault.
    if(b.View.Status=="cancelled"||DateTimeOffset.Parse(b.View.ExpiresAt)<=DateTimeOffset.UtcNow||!ProposalTargetOpen(db,tx,accounts,t))throw Fault("proposal_expired","This inquiry is no longer available.",410);
    if(!t.HasResponded&&!ProposalBroadcastSourceAvailable(db,tx,b.View.BroadcastId))throw Fault("proposal_task_inactive","The source task no longer authorizes this initial inquiry action.",410);
    // A target that is no longer pending is returned as it stands, with no write and no version
    // bump. This makes repeated acknowledgements harmless.
    if(t.Version!=input.ExpectedVersion)throw Fault("proposal_version_conflict","Read the target version before acknowledging.",409);if(t.Status!="pending")return new ProposalTargetView(input.BroadcastId,sender,t.Status,t.Version);
    var at=DateTimeOffset.UtcNow.ToString("O");using var cmd=Store.Cmd(db,"UPDATE proposal_broadcast_targets SET delivery_status='pulled',pulled_at=$at,version=version+1 WHERE broadcast_id=$b AND recipient_principal_id=$p AND version=$v",("$at",at),("$b",input.BroadcastId),("$p",sender),("$v",input.ExpectedVersion));cmd.Transaction=tx;if(cmd.ExecuteNonQuery()!=1)throw Fault("proposal_version_conflict","The target changed.",409);ProposalJournal(db,tx,t.EventId,"pulled",t.Version+1,at);tx.Commit();return new(input.BroadcastId,sender,"pulled",t.Version+1);
  }
  /// <summary>
  /// Changes one message's delivery status. Access is decided by whether any principal of the
  /// caller's account is the message's sender or recipient. Only the sender may withdraw, and only
  /// the recipient may mark a message read. Any other status is open to either party.
  /// </summary>
  public ProposalInboxItem ChangeProposalMessage(IntentAccountStore accounts, string actor, ProposalMessageChange input) {
    ProposalContract.Validate(input);accounts.RequireStore(store);using var db=store.Open();using var tx=db.BeginTransaction(false);
    var account=accounts.RequireL1(db,tx,actor);var m=ProposalMessage(db,tx,input.MessageId);bool sender=account.Principals.Any(p=>p.PrincipalId==m.SenderPrincipalId),recipient=account.Principals.Any(p=>p.PrincipalId==m.RecipientPrincipalId);if(!sender&&!recipient||input.Status=="withdrawn"&&!sender||input.Status=="read"&&!recipient)throw Fault("not_found","This message action is unavailable.",404);if(m.Version!=input.ExpectedVersion)throw Fault("proposal_version_conflict","Read the message version before changing status.",409);
    // Withdrawn is terminal. Only a repeated withdraw passes this check, and it then returns
    // unchanged below.
    if(m.DeliveryStatus=="withdrawn"&&input.Status!="withdrawn")throw Fault("proposal_withdrawn","A withdrawn message cannot be restored by another status action.",410);
    // A party who is only the recipient cannot act on an expired message at all. The sender still
    // can, for example to withdraw it.
    if(!sender&&m.ExpiresAt!=null&&DateTimeOffset.Parse(m.ExpiresAt)<=DateTimeOffset.UtcNow)throw Fault("proposal_expired","An expired inbound message cannot be retrieved through a status action.",410);
    if(input.Status=="read"&&(m.DeliveryStatus=="withdrawn"||(m.ExpiresAt!=null&&DateTimeOffset.Parse(m.ExpiresAt)<=DateTimeOffset.UtcNow)))throw Fault("proposal_expired","This message is no longer deliverable.",410);
    // Asking for the current status returns the message without a write or a version bump.
    if(m.DeliveryStatus==input.Status)return m;using var update=Store.Cmd(db,"UPDATE proposal_mailbox_messages SET delivery_status=$s,version=version+1 WHERE message_id=$id AND version=$v",("$s",input.Status),("$id",m.Id),("$v",input.ExpectedVersion));update.Transaction=tx;if(update.ExecuteNonQuery()!=1)throw Fault("proposal_version_conflict","The message changed.",409);
    ProposalJournal(db,tx,m.Id,input.Status,m.Version+1,DateTimeOffset.UtcNow.ToString("O"));var result=ProposalMessage(db,tx,m.Id);tx.Commit();return result;
  }
  /// <summary>
  /// Encodes the cursor as JSON, then as base64url without padding, so it fits in a URL as a single
  /// opaque token.
  /// </summary>
  static string ProposalCursorText(ProposalCursor cursor) => Convert.ToBase64String(Encoding.UTF8.GetBytes(Encode(cursor))).TrimEnd('=').Replace('+','-').Replace('/','_');
  /// <summary>
  /// Reverses the encoding by restoring base64 padding: a 10-character text gets (4 - 10 % 4) % 4 =
  /// 2 '=' signs, and an 8-character one gets none. The decoded cursor must satisfy 0 &lt;=
  /// AfterSequence &lt;= Ceiling and have a finite price when one is present. Any decode or range
  /// failure becomes a 400 proposal_cursor_invalid fault.
  /// </summary>
  static ProposalCursor ProposalCursorRead(string raw){try{var base64=raw.Replace('-','+').Replace('_','/');base64+=new string('=',(4-(base64.Length%4))%4);var result=Decode<ProposalCursor>(Encoding.UTF8.GetString(Convert.FromBase64String(base64)));if(result.Ceiling<0||result.AfterSequence<0||result.AfterSequence>result.Ceiling||result.Price is {}p&&!double.IsFinite(p))throw new FormatException();return result;}catch(Exception ex)when(ex is FormatException or JsonException or InvalidOperationException){throw Fault("proposal_cursor_invalid","Use the opaque cursor from this same owner-selected view.",400);}}
  public ProposalInboxPage ReadProposalInbox(IntentAccountStore accounts, string actor, ProposalInboxRead input) {
    // Passing true asks for a deferred transaction, which suits this read-only path. The actual
    // read is delegated with the same connection and transaction.
    ProposalContract.Validate(input);accounts.RequireStore(store);using var db=store.Open();using var tx=db.BeginTransaction(true);return ReadProposalInboxInternal(db,tx,accounts,actor,input);
  }
}
