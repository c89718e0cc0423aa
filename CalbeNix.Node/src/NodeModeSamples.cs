/*
 * Keeps a local sample workflow in SQLite, gated by the node owner: a two-party manual case that
 * moves from inquired through quoted, accepted and scheduled to delivered, and shared rooms where
 * an owner invites one principal who then joins and bumps a counter. Each public call runs inside
 * one access.Transaction, authenticates the token and checks the singleton permission row that
 * EnableForLocalOwner fills with an allow-list and an expiry. Mutating calls validate the raw
 * body, consult Replay by principal, operation and request key, then change state and Save the
 * resulting view, so resending a key with the same body returns the stored response. Each change
 * raises a revision and appends an event row that views list.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Data.Sqlite;
namespace CalbeNix.Node;

[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class NodeModeSamples
{
    /// <summary>
    /// Every read and write goes through this store's Transaction, so schema creation, permission
    /// and sample rows share its connection and transaction.
    /// </summary>
    private readonly NodeAccessStore access;
    public NodeModeSamples(PrivateNodeRoot root)
    {
        // The schema is created idempotently on each construction; INSERT OR IGNORE seeds a
        // disabled permission row, and CHECK(singleton=1) keeps it the only row, so Permission can
        // read singleton=1 without a missing-row case.
        access = new NodeAccessStore(root);
        access.Transaction((db, tx) => {
            // Revisions are capped at 10000 and request ExpectedRevision at 9999, so a revision of
            // before+1 still fits the CHECK; shared_value is capped at 1000 in the same way that
            // RoomAction checks.
            Run(db, tx, "CREATE TABLE IF NOT EXISTS mode_sample_permission(singleton INTEGER PRIMARY KEY CHECK(singleton=1),\r\n    enabled INTEGER NOT NULL CHECK(enabled IN(0,1)),principals_json TEXT NOT NULL CHECK(json_valid(principals_json)),expires_ms INTEGER NOT NULL) STRICT;\r\nINSERT OR IGNORE INTO mode_sample_permission VALUES(1,0,'[]',0);\r\nCREATE TABLE IF NOT EXISTS mode_manual_samples(case_id TEXT PRIMARY KEY,\r\n    buyer TEXT NOT NULL REFERENCES principals(principal_id),provider TEXT NOT NULL REFERENCES principals(principal_id),\r\n    state TEXT NOT NULL CHECK(state IN('inquired','quoted','accepted','scheduled','delivered')),\r\n    revision INTEGER NOT NULL CHECK(revision BETWEEN 1 AND 10000),description TEXT NOT NULL,\r\n    quote_summary TEXT,terms_digest TEXT,schedule_summary TEXT,delivery_summary TEXT,expires_ms INTEGER NOT NULL) STRICT;\r\nCREATE TABLE IF NOT EXISTS mode_rooms(room_id TEXT PRIMARY KEY,owner TEXT NOT NULL REFERENCES principals(principal_id),\r\n    label TEXT NOT NULL,state TEXT NOT NULL CHECK(state IN('open','closed')),revision INTEGER NOT NULL CHECK(revision BETWEEN 1 AND 10000),\r\n    shared_value INTEGER NOT NULL CHECK(shared_value BETWEEN 0 AND 1000),expires_ms INTEGER NOT NULL) STRICT;\r\nCREATE TABLE IF NOT EXISTS mode_room_members(room_id TEXT NOT NULL REFERENCES mode_rooms(room_id),\r\n    principal_id TEXT NOT NULL REFERENCES principals(principal_id),state TEXT NOT NULL CHECK(state IN('invited','joined')),\r\n    PRIMARY KEY(room_id,principal_id)) STRICT;\r\nCREATE TABLE IF NOT EXISTS mode_sample_requests(principal_id TEXT NOT NULL REFERENCES principals(principal_id),\r\n    operation TEXT NOT NULL,request_key TEXT NOT NULL,body_sha256 TEXT NOT NULL,response_json TEXT NOT NULL CHECK(json_valid(response_json)),\r\n    PRIMARY KEY(principal_id,operation,request_key)) STRICT;\r\nCREATE TABLE IF NOT EXISTS mode_sample_events(resource_id TEXT NOT NULL,revision INTEGER NOT NULL,\r\n    actor TEXT NOT NULL REFERENCES principals(principal_id),kind TEXT NOT NULL,shared_value INTEGER,at_ms INTEGER NOT NULL,\r\n    PRIMARY KEY(resource_id,revision)) STRICT;");
            return true; });
    }
    public ModeSamplePermission EnableForLocalOwner(string[] principals, TimeSpan ttl, DateTimeOffset? now = null)
    {
        var clock = now ?? DateTimeOffset.UtcNow;
        // Accepts 1 to 8 distinct identifiers and a ttl in (0, 1 hour]; for example, a clock of
        // 12:00 and a ttl of 30 minutes stores an expiry of 12:30 as Unix milliseconds.
        if (principals == null || principals.Length is < 1 or > 8 || principals.Distinct(StringComparer.Ordinal).Count() != principals.Length || principals.Any(p => !Identifier(p)) || ttl <= TimeSpan.Zero || ttl > TimeSpan.FromHours(1))
            throw Invalid();
        // The array is copied before the transaction, so later changes to the caller's array do
        // not alter what is checked and stored.
        var copy = principals.ToArray();
        return access.Transaction((db, tx) => {
            // Any principal that is not paired or is revoked throws 422 here, before the UPDATE
            // runs.
            foreach (var h in copy)
                RequirePaired(db, tx, h);
            Run(db, tx, "UPDATE mode_sample_permission SET enabled=1,principals_json=$p,expires_ms=$e WHERE singleton=1", ("$p", JsonSerializer.Serialize(copy, NodeJson.Options)), ("$e", clock.Add(ttl).ToUnixTimeMilliseconds()));
            return Permission(db, tx); });
    }
    /// <summary>
    /// Only the flag is cleared; the list and the expiry stay, and RequireAllowed rejects with 423
    /// because enabled is 0.
    /// </summary>
    public void DisableForLocalOwner() => access.Transaction((db, tx) => { Run(db, tx, "UPDATE mode_sample_permission SET enabled=0 WHERE singleton=1"); return true; });
    /// <summary>
    /// Returns the row even when it has expired; RequireAllowed is where expiry is enforced.
    /// </summary>
    public ModeSamplePermission InspectPermission() => access.Transaction(Permission);
    public ManualSampleView CreateInquiry(string token, string key, byte[] originalBody, SampleInquiryRequest request, DateTimeOffset? now = null)
    {
        Validate(request.ContractVersion, key, originalBody, request);Text(request.Description, 256);if (!Identifier(request.ProviderPrincipalId)) throw Invalid();var clock=now??DateTimeOffset.UtcNow;
        // Both the caller and the provider must be on the allow-list, the provider must be paired,
        // and the two must differ. Replay runs after these checks, so a resent request still needs
        // current permission.
        return access.Transaction((db,tx)=> { var a=Authorize(db,tx,token,clock);RequireAllowed(db,tx,request.ProviderPrincipalId,clock);RequirePaired(db,tx,request.ProviderPrincipalId);if(a==request.ProviderPrincipalId)throw Invalid();var r=Replay<ManualSampleView>(db,tx,a,"manual-create",key,originalBody);if(r!=null)return r;
            // Limits are 128 cases in total (delivered and expired ones count), 16 live cases
            // node-wide and 4 per buyer; a buyer with four undelivered, unexpired cases gets 413
            // until one is delivered or expires.
            if(Count(db,tx,"SELECT count(*) FROM mode_manual_samples")>=128||Count(db,tx,"SELECT count(*) FROM mode_manual_samples WHERE state!='delivered' AND expires_ms>$n",("$n",clock.ToUnixTimeMilliseconds()))>=16||Count(db,tx,"SELECT count(*) FROM mode_manual_samples WHERE buyer=$a AND state!='delivered' AND expires_ms>$n",("$a",a),("$n",clock.ToUnixTimeMilliseconds()))>=4)throw Capacity();
            // New cases start at revision 1 in state inquired and expire 15 minutes after the
            // clock.
            var id="manual-"+Guid.NewGuid().ToString("N");Run(db,tx,"INSERT INTO mode_manual_samples(case_id,buyer,provider,state,revision,description,expires_ms) VALUES($i,$b,$p,'inquired',1,$d,$e)",("$i",id),("$b",a),("$p",request.ProviderPrincipalId),("$d",request.Description),("$e",clock.AddMinutes(15).ToUnixTimeMilliseconds()));
            Event(db,tx,id,1,a,"inquired",null,clock);var view=Manual(db,tx,id,a);Save(db,tx,a,"manual-create",key,originalBody,view);return view; });
    }
    public ManualSampleView UpdateManual(string token, string caseId, string operation, string key, byte[] originalBody, SampleManualUpdate request, DateTimeOffset? now = null)
    {
        // The case id must be an identifier and the operation one of four; ExpectedRevision of at
        // most 9999 keeps the written revision within the table CHECK.
        Validate(request.ContractVersion, key, originalBody, request);if(!Identifier(caseId)||request.ExpectedRevision is < 1 or >9999||operation is not("quote"or"accept"or"schedule"or"deliver"))throw Invalid();
        // accept must carry an empty summary and a 64-character hex digest; the other operations
        // need summary text and no digest.
        if(operation=="accept"){if(request.Summary!=""||request.TermsDigest is null||request.TermsDigest.Length!=64||request.TermsDigest.Any(c=>!char.IsAsciiHexDigit(c)))throw Invalid();}else {Text(request.Summary,256);if(request.TermsDigest is not(null or""))throw Invalid();}
        var clock=now??DateTimeOffset.UtcNow;
        // Manual gives 404 to anyone who is not a party, then the role check gives 403: only the
        // buyer accepts and only the provider quotes, schedules and delivers. The replay lookup
        // comes before the expiry check, so a completed request can still be replayed after the
        // case expires. The digest comparison is ordinal, and Hash stores lowercase hex, so an
        // uppercase echo of the digest fails with 409.
        return access.Transaction((db,tx)=> { var actor=Authorize(db,tx,token,clock);var before=Manual(db,tx,caseId,actor);var expectedActor=operation=="accept"?before.BuyerPrincipalId:before.ProviderPrincipalId;if(actor!=expectedActor)throw Forbidden();var r=Replay<ManualSampleView>(db,tx,actor,"manual-"+operation+"/"+caseId,key,originalBody);if(r!=null)return r;if(before.ExpiresAt<=clock)throw new NodeFault(410,"sample_expired","本地样例已过期，不能推进其状态。",false,"修正请求后再试。");var required=operation switch{"quote"=>"inquired","accept"=>"quoted","schedule"=>"accepted",_=>"scheduled"};if(before.Revision!=request.ExpectedRevision||before.State!=required)throw Conflict();var next=operation switch{"quote"=>"quoted","accept"=>"accepted","schedule"=>"scheduled",_=>"delivered"};if(operation=="accept"&&request.TermsDigest!=before.TermsDigest)throw new NodeFault(409,"sample_terms_mismatch","接受必须对应原报价摘要。",false,"修正请求后再试。");
            // The quote digest hashes the case id, the new revision and the summary, so accept
            // must echo exactly this value. For example, a quote at revision 1 hashes revision 2,
            // and the accept then expects revision 2 and writes 3.
            var revision=before.Revision+1;if(operation=="quote"){var digest=Hash(JsonSerializer.SerializeToUtf8Bytes(new{caseId,revision,summary=request.Summary,fixedModeSample=true,maximumFundsTransfer=0},NodeJson.Options));Run(db,tx,"UPDATE mode_manual_samples SET quote_summary=$s,terms_digest=$d WHERE case_id=$i",("$s",request.Summary),("$d",digest),("$i",caseId));}if(operation=="schedule")Run(db,tx,"UPDATE mode_manual_samples SET schedule_summary=$s WHERE case_id=$i",("$s",request.Summary),("$i",caseId));if(operation=="deliver")Run(db,tx,"UPDATE mode_manual_samples SET delivery_summary=$s WHERE case_id=$i",("$s",request.Summary),("$i",caseId));
            // State and revision are written last, and the event uses the same new revision, so
            // (case_id, revision) stays unique in the event table.
            Run(db,tx,"UPDATE mode_manual_samples SET state=$s,revision=$r WHERE case_id=$i",("$s",next),("$r",revision),("$i",caseId));Event(db,tx,caseId,revision,actor,next,null,clock);var view=Manual(db,tx,caseId,actor);Save(db,tx,actor,"manual-"+operation+"/"+caseId,key,originalBody,view);return view; });
    }
    /// <summary>
    /// This is a read only, with no replay record; Manual checks the id and filters by party, so a
    /// non-party gets 404.
    /// </summary>
    public ManualSampleView GetManual(string token,string id,DateTimeOffset? now=null)=>access.Transaction((db,tx)=>Manual(db,tx,id,Authorize(db,tx,token,now??DateTimeOffset.UtcNow)));

    public SharedRoomView CreateRoom(string token, string key, byte[] originalBody, SampleRoomCreate request, DateTimeOffset? now = null)
    {
        // The label may be at most 80 characters.
        Validate(request.ContractVersion, key, originalBody, request);Text(request.Label,80);var clock=now??DateTimeOffset.UtcNow;
        // Limits are 128 rooms in total and two open, unexpired rooms node-wide. The creator is
        // inserted as a joined owner, shared_value starts at 0, and the first event records value
        // 0 at revision 1.
        return access.Transaction((db,tx)=> { var a=Authorize(db,tx,token,clock);var r=Replay<SharedRoomView>(db,tx,a,"room-create",key,originalBody);if(r!=null)return r;if(Count(db,tx,"SELECT count(*) FROM mode_rooms")>=128||Count(db,tx,"SELECT count(*) FROM mode_rooms WHERE state='open' AND expires_ms>$n",("$n",clock.ToUnixTimeMilliseconds()))>=2)throw Capacity();var id="room-"+Guid.NewGuid().ToString("N");Run(db,tx,"INSERT INTO mode_rooms VALUES($i,$o,$l,'open',1,0,$e)",("$i",id),("$o",a),("$l",request.Label),("$e",clock.AddMinutes(15).ToUnixTimeMilliseconds()));Run(db,tx,"INSERT INTO mode_room_members VALUES($i,$a,'joined')",("$i",id),("$a",a));Event(db,tx,id,1,a,"created",0,clock);var view=Room(db,tx,id,a);Save(db,tx,a,"room-create",key,originalBody,view);return view; });
    }
    public SharedRoomView Invite(string token,string id,string key,byte[] originalBody,SampleRoomInvite request,DateTimeOffset? now=null)
    {
        Validate(request.ContractVersion, key, originalBody, request);if(!Identifier(id)||!Identifier(request.PrincipalId))throw Invalid();var clock=now??DateTimeOffset.UtcNow;
        // Only the owner may invite, and the invitee must be allowed and paired. Because the owner
        // is already a member, inviting the owner hits the duplicate check (409), and the
        // two-member limit allows the owner plus one invitee.
        return access.Transaction((db,tx)=> { var actor=Authorize(db,tx,token,clock);var before=Room(db,tx,id,actor);if(actor!=before.OwnerPrincipalId)throw Forbidden();RequireAllowed(db,tx,request.PrincipalId,clock);RequirePaired(db,tx,request.PrincipalId);var r=Replay<SharedRoomView>(db,tx,actor,"room-invite/"+id,key,originalBody);if(r!=null)return r;Active(before,request.ExpectedRevision,clock);if(before.Members.Any(m=>m.PrincipalId==request.PrincipalId))throw new NodeFault(409,"sample_member_exists","此主体已在当前房间成员清单中。",false,"修正请求后再试。");if(before.Members.Length>=2)throw Capacity();Run(db,tx,"INSERT INTO mode_room_members VALUES($i,$a,'invited')",("$i",id),("$a",request.PrincipalId));AdvanceRoom(db,tx,before,actor,"invited",false,clock);var view=Room(db,tx,id,actor);Save(db,tx,actor,"room-invite/"+id,key,originalBody,view);return view; });
    }
    public SharedRoomView RoomAction(string token,string id,string key,byte[] originalBody,SampleRoomAction request,DateTimeOffset? now=null)
    {
        Validate(request.ContractVersion, key, originalBody, request);if(!Identifier(id)||request.Action is not("join"or"increment"or"close"))throw Invalid();var clock=now??DateTimeOffset.UtcNow;
        // join loads the room with permitInvited, so an invited member can see it; other actions
        // need a joined member. Single succeeds because the Room query already matched the actor's
        // member row. join is accepted only from the invited state, and increment stops at 1000 to
        // match the column CHECK.
        return access.Transaction((db,tx)=> { var actor=Authorize(db,tx,token,clock);var before=Room(db,tx,id,actor,request.Action=="join");if(request.Action=="close"&&actor!=before.OwnerPrincipalId)throw Forbidden();var r=Replay<SharedRoomView>(db,tx,actor,"room-"+request.Action+"/"+id,key,originalBody);if(r!=null)return r;Active(before,request.ExpectedRevision,clock);if(request.Action=="join"){if(before.Members.Single(m=>m.PrincipalId==actor).State!="invited")throw Conflict();Run(db,tx,"UPDATE mode_room_members SET state='joined' WHERE room_id=$i AND principal_id=$a",("$i",id),("$a",actor));}if(request.Action=="increment"&&before.SharedValue>=1000)throw Capacity();AdvanceRoom(db,tx,before,actor,request.Action,request.Action=="increment",clock);
            var view=Room(db,tx,id,actor);Save(db,tx,actor,"room-"+request.Action+"/"+id,key,originalBody,view);return view; });
    }
    /// <summary>
    /// Only joined members can read; an invited principal gets 404 here until it joins.
    /// </summary>
    public SharedRoomView GetRoom(string token,string id,DateTimeOffset? now=null)=>access.Transaction((db,tx)=>Room(db,tx,id,Authorize(db,tx,token,now??DateTimeOffset.UtcNow)));

    /// <summary>
    /// Expiry is checked first and gives 410; after that a closed room, a stale revision or a
    /// revision outside 1..9999 gives 409.
    /// </summary>
    private static void Active(SharedRoomView room,long revision,DateTimeOffset clock) { if(room.ExpiresAt<=clock)throw new NodeFault(410,"sample_expired","本地样例房间已过期。",false,"修正请求后再试。");if(room.State!="open"||room.Revision!=revision||revision is<1 or>9999)throw Conflict(); }
    /// <summary>
    /// The SQL raises the stored revision while the event uses room.Revision+1; these agree because
    /// Active has just matched the revision. For example, SharedValue 5 with increment records an
    /// event value of 6. close sets the state to closed, so later actions fail Active with 409.
    /// </summary>
    private static void AdvanceRoom(SqliteConnection db,SqliteTransaction tx,SharedRoomView room,string actor,string action,bool increment,DateTimeOffset clock){var next=room.SharedValue+(increment?1:0);Run(db,tx,"UPDATE mode_rooms SET revision=revision+1,shared_value=shared_value+$v,state=$s WHERE room_id=$i",("$v",increment?1:0),("$s",action=="close"?"closed":"open"),("$i",room.RoomId));Event(db,tx,room.RoomId,room.Revision+1,actor,action,next,clock);}
    /// <summary>
    /// Resolves the token to a principal, then requires that principal to be on the current
    /// allow-list.
    /// </summary>
    private string Authorize(SqliteConnection db,SqliteTransaction tx,string token,DateTimeOffset clock){var principal=access.AuthenticateInTransaction(db,tx,token,clock).PrincipalId;RequireAllowed(db,tx,principal,clock);return principal;}
    /// <summary>
    /// 423 covers a disabled or expired permission and is checked before list membership, which
    /// gives 403 and is compared ordinally.
    /// </summary>
    private static void RequireAllowed(SqliteConnection db,SqliteTransaction tx,string principal,DateTimeOffset clock){var p=Permission(db,tx);if(!p.Enabled||p.ExpiresAt<=clock)throw new NodeFault(423,"mode_samples_disabled","机主未启用有效的本机模拟样例。",false,"修正请求后再试。");if(!p.Principals.Contains(principal,StringComparer.Ordinal))throw Forbidden();}
    /// <summary>
    /// Reads the singleton row and rebuilds the allow-list from its JSON; the last two constructor
    /// arguments are fixed literals.
    /// </summary>
    private static ModeSamplePermission Permission(SqliteConnection db,SqliteTransaction tx){using var c=Command(db,tx,"SELECT enabled,principals_json,expires_ms FROM mode_sample_permission WHERE singleton=1");using var r=c.ExecuteReader();r.Read();return new ModeSamplePermission(r.GetInt64(0)!=0,JsonSerializer.Deserialize<string[]>(r.GetString(1),NodeJson.Options),DateTimeOffset.FromUnixTimeMilliseconds(r.GetInt64(2)),true,false);}
    /// <summary>
    /// Requires exactly one non-revoked principals row for the id.
    /// </summary>
    private static void RequirePaired(SqliteConnection db,SqliteTransaction tx,string principal){if(Count(db,tx,"SELECT count(*) FROM principals WHERE principal_id=$a AND revoked=0",("$a",principal))!=1)throw new NodeFault(422,"sample_principal_not_paired","只允许已配对且未撤销的样例主体。",false,"修正请求后再试。");}
    /// <summary>
    /// SELECT * is read by position, so the indexes depend on the CREATE TABLE column order: 1 is
    /// buyer, 3 is state, 6 to 9 are the optional summaries and 10 is the expiry.
    /// </summary>
    private static ManualSampleView Manual(SqliteConnection db,SqliteTransaction tx,string id,string actor){if(!Identifier(id))throw Missing();using var c=Command(db,tx,"SELECT * FROM mode_manual_samples WHERE case_id=$i AND (buyer=$a OR provider=$a)",("$i",id),("$a",actor));using var r=c.ExecuteReader();if(!r.Read())throw Missing();return new("1.1",id,r.GetString(1),r.GetString(2),r.GetString(3),r.GetInt64(4),r.GetString(5),Optional(r,6),Optional(r,7),Optional(r,8),Optional(r,9),DateTimeOffset.FromUnixTimeMilliseconds(r.GetInt64(10)),true,false,false,Events(db,tx,id));}
    /// <summary>
    /// The join limits reads to members of the room. Members are listed by principal_id so that
    /// views and stored replay JSON keep a stable order.
    /// </summary>
    private static SharedRoomView Room(SqliteConnection db,SqliteTransaction tx,string id,string actor,bool permitInvited=false){if(!Identifier(id))throw Missing();using var c=Command(db,tx,"SELECT r.* FROM mode_rooms r JOIN mode_room_members m ON m.room_id=r.room_id WHERE r.room_id=$i AND m.principal_id=$a AND (m.state='joined' OR $j=1)",("$i",id),("$a",actor),("$j",permitInvited?1:0));using var r=c.ExecuteReader();if(!r.Read())throw Missing();var members=new List<SampleRoomMember>();using var m=Command(db,tx,"SELECT principal_id,state FROM mode_room_members WHERE room_id=$i ORDER BY principal_id",("$i",id));using var rs=m.ExecuteReader();while(rs.Read())members.Add(new(rs.GetString(0),rs.GetString(1)));return new("1.1",id,r.GetString(1),r.GetString(2),r.GetString(3),r.GetInt64(4),r.GetInt64(5),DateTimeOffset.FromUnixTimeMilliseconds(r.GetInt64(6)),members.ToArray(),Events(db,tx,id),true,false);}
    /// <summary>
    /// Takes the newest 32 events and reverses them into ascending order; a resource with 40 events
    /// returns revisions 9 through 40.
    /// </summary>
    private static SampleEvent[] Events(SqliteConnection db,SqliteTransaction tx,string id){using var c=Command(db,tx,"SELECT revision,actor,kind,shared_value,at_ms FROM mode_sample_events WHERE resource_id=$i ORDER BY revision DESC LIMIT 32",("$i",id));using var r=c.ExecuteReader();var values=new List<SampleEvent>();while(r.Read())values.Add(new(r.GetInt64(0),r.GetString(1),r.GetString(2),r.IsDBNull(3)?null:r.GetInt64(3),DateTimeOffset.FromUnixTimeMilliseconds(r.GetInt64(4)),true));values.Reverse();return values.ToArray();}
    /// <summary>
    /// The 4096-row cap applies across all rooms and cases together, and once reached every further
    /// state change fails with 413.
    /// </summary>
    private static void Event(SqliteConnection db,SqliteTransaction tx,string id,long revision,string actor,string kind,long? value,DateTimeOffset clock){if(Count(db,tx,"SELECT count(*) FROM mode_sample_events")>=4096)throw Capacity();Run(db,tx,"INSERT INTO mode_sample_events VALUES($i,$r,$a,$k,$v,$t)",("$i",id),("$r",revision),("$a",actor),("$k",kind),("$v",value is null?DBNull.Value:value.Value),("$t",clock.ToUnixTimeMilliseconds()));}
    /// <summary>
    /// A stored entry with the same body hash returns the saved response without running the
    /// operation again; the same key with a different body gives 409.
    /// </summary>
    private static T? Replay<T>(SqliteConnection db,SqliteTransaction tx,string principal,string operation,string key,byte[] bytes)where T:class{using var c=Command(db,tx,"SELECT body_sha256,response_json FROM mode_sample_requests WHERE principal_id=$a AND operation=$o AND request_key=$k",("$a",principal),("$o",operation),("$k",key));using var r=c.ExecuteReader();if(!r.Read())return null;if(r.GetString(0)!=Hash(bytes))throw new NodeFault(409,"sample_idempotency_conflict","原请求键不能用于不同内容。",false,"修正请求后再试。");return JsonSerializer.Deserialize<T>(r.GetString(1),NodeJson.Options);}
    /// <summary>
    /// The primary key (principal, operation, key) means each request key is recorded once per
    /// operation; room and case operations include the resource id in the operation string.
    /// </summary>
    private static void Save<T>(SqliteConnection db,SqliteTransaction tx,string principal,string operation,string key,byte[] bytes,T response)=>Run(db,tx,"INSERT INTO mode_sample_requests VALUES($a,$o,$k,$d,$r)",("$a",principal),("$o",operation),("$k",key),("$d",Hash(bytes)),("$r",JsonSerializer.Serialize(response,NodeJson.Options)));
    /// <summary>
    /// The body must be 1 to 4096 bytes, at most 32 levels deep and free of duplicate properties.
    /// It is then deserialized as T and re-serialized, and the bytes must equal the serialized
    /// typed request, which ties the stored body hash to the request that was acted on.
    /// </summary>
    private static void Validate<T>(string version,string key,byte[]? original,T request){if(version!="1.1"||!Identifier(key)||original is null||original.Length is<1 or>4096)throw Invalid();try{using var doc=JsonDocument.Parse(original,new JsonDocumentOptions{MaxDepth=32});NodeJson.CheckDuplicates(doc.RootElement,Invalid);var parsed=JsonSerializer.Deserialize<T>(original,NodeJson.Options);if(!JsonSerializer.SerializeToUtf8Bytes(parsed,NodeJson.Options).AsSpan().SequenceEqual(JsonSerializer.SerializeToUtf8Bytes(request,NodeJson.Options)))throw Invalid();}catch(JsonException){throw Invalid();}}
    /// <summary>
    /// Rejects blank text, text longer than maximum UTF-16 units or more than four times that in
    /// UTF-8 bytes, and any control character, including newlines and tabs.
    /// </summary>
    private static void Text(string value,int maximum) { if(string.IsNullOrWhiteSpace(value)||value.Length>maximum||Encoding.UTF8.GetByteCount(value)>maximum*4||value.Any(char.IsControl))throw Invalid(); }
    /// <summary>
    /// Allows 1 to 100 ASCII letters, digits, '-', '.' and '_'; null gives false.
    /// </summary>
    private static bool Identifier(string? value)=>value is { Length: >= 1 and <= 100 }&&value.All(c=>char.IsAsciiLetterOrDigit(c)||c=='-'||c=='.'||c=='_');
    /// <summary>
    /// Produces 64 lowercase hex characters, the form that is compared in Replay and when a terms
    /// digest is accepted.
    /// </summary>
    private static string Hash(byte[] bytes)=>Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
    private static string? Optional(SqliteDataReader row,int index)=>row.IsDBNull(index)?null:row.GetString(index);
    /// <summary>
    /// Each factory returns a new NodeFault with the status used above: 422 invalid, 404 missing,
    /// 403 forbidden, 409 conflict and 413 capacity.
    /// </summary>
    private static NodeFault Invalid()=>new(422,"invalid_mode_sample","本机样例请求不符合有限字段、版本或动作。",false,"修正请求后再试。");
    private static NodeFault Missing()=>new(404,"mode_sample_not_found","没有此主体可读取的本机样例。",false,"修正请求后再试。");
    private static NodeFault Forbidden()=>new(403,"mode_sample_forbidden","此主体不具有本次样例动作权限。",false,"修正请求后再试。");
    private static NodeFault Conflict()=>new(409,"mode_sample_revision_conflict","状态或版本已变化，请先读取原样例。",false,"修正请求后再试。");
    private static NodeFault Capacity()=>new(413,"mode_sample_capacity","本机样例的独立资源范围已达到上限。",false,"修正请求后再试。");
    /// <summary>
    /// Binds the command to the caller's transaction; the caller disposes it.
    /// </summary>
    private static SqliteCommand Command(SqliteConnection db,SqliteTransaction tx,string sql,params (string,object)[] values){var c=db.CreateCommand();c.Transaction=tx;c.CommandText=sql;foreach(var (n,v)in values)c.Parameters.AddWithValue(n,v);return c;}
    private static void Run(SqliteConnection db,SqliteTransaction tx,string sql,params (string,object)[] values){using var c=Command(db,tx,sql,values);c.ExecuteNonQuery();}
    /// <summary>
    /// ExecuteScalar's result is converted with the invariant culture, so count queries give a long
    /// whatever the local culture is.
    /// </summary>
    private static long Count(SqliteConnection db,SqliteTransaction tx,string sql,params (string,object)[] values){using var c=Command(db,tx,sql,values);return Convert.ToInt64(c.ExecuteScalar(),CultureInfo.InvariantCulture);}
}
