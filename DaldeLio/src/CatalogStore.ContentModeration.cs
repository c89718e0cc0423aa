/*
 * Handles user reports, owner appeals and outside review requests against exact revisions of
 * public content, plus operator resolution and schema setup for content moderation. Each request
 * resolves a target through BoundContent, which checks kind, ID, revision and SHA256 against the
 * live source. The request then runs in one SQLite transaction: idempotent replay first, then the
 * rate check, then duplicate or limit checks, then policy evaluation. EvaluateContent and
 * DecideContent produce a decision, and StoreIssue records the receipt. ContentDecision reads the
 * current decision through content_object_state joined on a matching generation. These paths need
 * the tables created by InitializeContentModeration.
 */
using System;
using System.IO;
using System.Linq;
using System.Data.Common;
using Microsoft.Data.Sqlite;
namespace DaldeLio;
public sealed partial class CatalogStore
{
/// <summary>
/// Input is validated before any connection opens, so malformed target, key, category or a quote
/// outside 4 to 1000 characters fails with 400 and no transaction.
/// </summary>
ContentIssueReceipt WriteContentReport(string actorKind,string actor,ContentReport input)
{
ContentTargetValid(input.Target);IssueKey(actorKind,actor,input.IdempotencyKey);if(input.Category is not ("severe_abuse" or "sexual_distribution" or "gambling_business" or "criminal_facilitation" or "other_content"))throw Fault("content_report_category_invalid","Choose a specific site content category.",400);Rules.Text(input.EvidenceQuote,4,1000,"public evidence quote");using var db=store.Open();using var tx=db.BeginTransaction();RequireContentEnabled(db,tx);
// Replay is looked up before IssueRate, so resending the same idempotency key and request hash
// returns the stored receipt without reaching the rate check; the commit keeps the transaction
// from being left open.
var source=BoundContent(db,tx,input.Target);var request=Hash(Encode(input));if(ReplayIssue(db,tx,actorKind,actor,input.IdempotencyKey,request) is {} replay){tx.Commit();return replay;}
// The quote is searched ordinally in the policy text extracted from the public JSON, so case and
// exact characters must match; at is -1 when absent. The duplicate check uses the quote's hash and
// matches on object, revision, content hash and category.
IssueRate(db,tx,actorKind,actor);var policy=PublicationPolicyText(source.PublicJson).Text;int at=policy.IndexOf(input.EvidenceQuote,StringComparison.Ordinal);var evidenceHash=Hash(input.EvidenceQuote);bool duplicate=Scalar(db,tx,"SELECT 1 FROM content_issues WHERE kind='report' AND object_kind=$kind AND object_id=$id AND revision=$v AND content_hash=$hash AND category=$category AND evidence_hash=$evidence LIMIT 1",("$kind",source.Kind),("$id",source.ObjectId),("$v",source.Revision),("$hash",source.ContentHash),("$category",input.Category),("$evidence",evidenceHash))is not null;
string status="not_actionable",reason="public_evidence_not_located";ContentDisposition? disposition=null;
// Duplicate wins over quote location, so a repeated report of the same revision and evidence is
// never re-evaluated even if the quote is found. A located quote only restricts when the
// evaluation says hold or disallow; the earlier decision ID is passed along as the one being
// corrected.
if(duplicate){status="duplicate";reason="same_revision_evidence_already_checked";}
else if(at>=0){var evaluation=EvaluateContent(source);if(evaluation.Decision is "hold" or "disallow"){var current=ContentDecision(db,tx,source);disposition=DecideContent(db,tx,source,evaluation,current?.DecisionId,true,null,"bounded_local_rules");status="restricted_specific_revision";reason=evaluation.ReasonCode;}else{status="no_content_restriction";reason="no_concrete_risk_in_public_context";}}
// Anchor offset and length are stored only when the quote was found; for a quote at offset 12 of
// length 20 they are 12 and 20, otherwise both are null.
var result=StoreIssue(db,tx,actorKind,actor,"report",source.Target,input.Category,input.EvidenceQuote,"public_quote",status,reason,disposition?.DecisionId,input.IdempotencyKey,request,at>=0?at:null,at>=0?input.EvidenceQuote.Length:null);tx.Commit();return result;
}
/// <summary>
/// Account path: the actor must pass RequireL1, and ownership is judged against all principal IDs
/// of the actor's owner account. A card is owned when its owner is one of those principals; other
/// kinds are checked by IndependentContentOwnedByPrincipal.
/// </summary>
public ContentIssueReceipt SubmitContentAppeal(IntentAccountStore accounts,string actor,ContentAppeal input)
{
accounts.RequireStore(store);using var db=store.Open();using var tx=db.BeginTransaction();accounts.RequireL1(db,tx,actor);
string[] principals=accounts.OwnerAccount(db,tx,actor).Principals.Select(p=>p.PrincipalId).ToArray();
var receipt=AppealIn(db,tx,"account",actor,input,s=>s.Kind=="card"?s.OwnerKind=="principal"&&principals.Contains(s.OwnerId,StringComparer.Ordinal):IndependentContentOwnedByPrincipal(db,tx,s,principals));tx.Commit();return receipt;
}
/// <summary>
/// Catalog actors own content only when the source's owner kind is catalog_actor and its owner ID
/// equals the actor exactly.
/// </summary>
public ContentIssueReceipt SubmitCatalogContentAppeal(string actor,ContentAppeal input)
{
Subject(actor);using var db=store.Open();using var tx=db.BeginTransaction();var receipt=AppealIn(db,tx,"catalog_actor",actor,input,s=>s.OwnerKind=="catalog_actor"&&s.OwnerId==actor);tx.Commit();return receipt;
}
/// <summary>
/// Runs inside the caller's transaction and never commits; each caller commits after it returns,
/// including on the replay and early-receipt paths. Owners file an appeal and everyone else a
/// review_request, through the same checks.
/// </summary>
static ContentIssueReceipt AppealIn(SqliteConnection db,SqliteTransaction tx,string actorKind,string actor,ContentAppeal input,Func<ContentObjectSource,bool> owns)
{
// Context kind must come from the fixed list and the explanation must be 4 to 2000 characters.
RequireContentEnabled(db,tx);ContentTargetValid(input.Target);IssueKey(actorKind,actor,input.IdempotencyKey);if(input.ContextKind is not ("creation" or "research" or "medical" or "legal" or "defensive_security" or "ordinary_purpose"))throw Fault("content_context_kind_invalid","Use a bounded context category.",400);Rules.Text(input.Explanation,4,2000,"context explanation");
var source=BoundContent(db,tx,input.Target);var request=Hash(Encode(input));if(ReplayIssue(db,tx,actorKind,actor,input.IdempotencyKey,request) is {} replay)return replay;IssueRate(db,tx,actorKind,actor);
bool own=owns(source);string operation=own?"appeal":"review_request";
// Non-card objects are registered for tracking before their decision is read.
if(source.Kind!="card")TrackIndependentContentObject(db,tx,source.Kind,source.ObjectId);var current=ContentDecision(db,tx,source);
// Content already allowed returns an already_allowed receipt without evaluation. Cards ask the
// publication revision's eligibility; other kinds use the current content decision, and a missing
// decision counts as not allowed.
if(source.Kind=="card"?(ResolvePublicationRevision(db,tx,source.ObjectId,source.Revision)?.Eligible??false):(current?.Eligible??false))return StoreIssue(db,tx,actorKind,actor,operation,source.Target,"context",input.Explanation,input.ContextKind,"already_allowed","current_public_text_allowed",current?.DecisionId,input.IdempotencyKey,request);
// Duplicate detection spans both appeal and review_request for this actor and exact revision,
// keyed by the explanation's hash and ignoring status, so rewording the explanation is needed to
// be rechecked.
if(Scalar(db,tx,"SELECT 1 FROM content_issues WHERE actor_kind=$actor_kind AND actor_id=$actor AND object_kind=$kind AND object_id=$id AND revision=$v AND content_hash=$hash AND kind IN('appeal','review_request') AND evidence_hash=$evidence",("$actor_kind",actorKind),("$actor",actor),("$kind",source.Kind),("$id",source.ObjectId),("$v",source.Revision),("$hash",source.ContentHash),("$evidence",Hash(input.Explanation)))is not null)return StoreIssue(db,tx,actorKind,actor,operation,source.Target,"context",input.Explanation,input.ContextKind,"duplicate","same_context_already_reviewed",current?.DecisionId,input.IdempotencyKey,request);
// Only earlier corrected or unresolved issues of the same operation count; with three of them, a
// fourth request gets limit_reached instead of another evaluation.
long prior=Convert.ToInt64(Scalar(db,tx,"SELECT count(*) FROM content_issues WHERE actor_kind=$actor_kind AND actor_id=$actor AND object_kind=$kind AND object_id=$id AND revision=$v AND content_hash=$hash AND kind=$operation AND status IN('corrected','unresolved')",("$actor_kind",actorKind),("$actor",actor),("$kind",source.Kind),("$id",source.ObjectId),("$v",source.Revision),("$hash",source.ContentHash),("$operation",operation)));if(prior>=3)return StoreIssue(db,tx,actorKind,actor,operation,source.Target,"context",input.Explanation,input.ContextKind,"limit_reached","bounded_recheck_exhausted_edit_or_request_scoped_help",current?.DecisionId,input.IdempotencyKey,request);
// The decision being corrected is the current content decision, or for a card without one, the
// latest publication review of that revision.
var evaluation=EvaluateContent(source);string? cardReview=current?.DecisionId;if(cardReview is null&&source.Kind=="card")cardReview=PublicationLatestReview(db,tx,source.ObjectId,source.Revision,false)?.ReviewId;var disposition=DecideContent(db,tx,source,evaluation,cardReview,true,null,"bounded_context_recheck");
// Corrected means the recheck allowed the text; otherwise the receipt carries the evaluation's
// reason code and stays unresolved, which makes it eligible for operator resolution.
bool corrected=evaluation.Decision is "allow" or "allow_with_notice";return StoreIssue(db,tx,actorKind,actor,operation,source.Target,"context",input.Explanation,input.ContextKind,corrected?"corrected":"unresolved",corrected?"context_recheck_allowed":evaluation.ReasonCode,disposition.DecisionId,input.IdempotencyKey,request);
}
/// <summary>
/// The lookup is scoped to the requesting actor kind and ID, so another actor's receipt gives the
/// same 404 as a missing one.
/// </summary>
public ContentIssueReceipt ReadContentIssue(string actorKind,string actor,string issueId)
{PublicationId(issueId);using var db=store.Open();using var cmd=Store.Cmd(db,"SELECT issue_id,kind,object_kind,object_id,revision,content_hash,status,reason_code,version,decision_id FROM content_issues WHERE issue_id=$id AND actor_kind=$kind AND actor_id=$actor",("$id",issueId),("$kind",actorKind),("$actor",actor));using var reader=cmd.ExecuteReader();return reader.Read()?IssueRow(reader):throw Fault("not_found","This receipt is unavailable.",404);}
/// <summary>
/// Uses optimistic concurrency: the caller must send the version it read, and only unresolved
/// issues can be resolved. A stale version or settled issue fails with 409. The decision must be
/// one of three scoped values, and the issue must still point at the current decision, so an older
/// review cannot overwrite a newer one. The UPDATE repeats the version guard, and the returned
/// receipt has its version raised by one.
/// </summary>
internal ContentIssueReceipt ResolveContentIssueForOperator(string editor,string issueId,ContentIssueResolution input)
{
Subject(editor);using var db=store.Open();using var tx=db.BeginTransaction();RequireContentEnabled(db,tx);using var cmd=Store.Cmd(db,"SELECT issue_id,kind,object_kind,object_id,revision,content_hash,status,reason_code,version,decision_id FROM content_issues WHERE issue_id=$id",("$id",issueId));cmd.Transaction=tx;using var reader=cmd.ExecuteReader();if(!reader.Read())throw Fault("not_found","Issue unavailable.",404);var issue=IssueRow(reader);reader.Dispose();if(issue.Version!=input.ExpectedVersion||issue.Status!="unresolved")throw Fault("content_issue_version_conflict","Read an unresolved current receipt before correcting it.",409);
if(input.Decision is not ("allow_with_notice" or "hold" or "disallow")||input.ReasonCode is not ("context_correction" or "confirmed_content_risk" or "insufficient_context"))throw Fault("content_resolution_invalid","Use a scoped content resolution.",400);var source=BoundContent(db,tx,issue.Target);var current=ContentDecision(db,tx,source);if(current?.DecisionId!=issue.DecisionId)throw Fault("content_decision_superseded","A newer decision exists; this old review cannot replace it.",409);var policy=new PublicationPolicyDecision(input.Decision,input.ReasonCode,"unavailable","scoped_operator_context",Array.Empty<string>(),1,false,false);var disposition=DecideContent(db,tx,source,policy,current?.DecisionId,true,null,"scoped_operator_context");string status=input.Decision=="allow_with_notice"?"corrected":"resolved_restricted";
Run(db,tx,"UPDATE content_issues SET status=$status,reason_code=$reason,decision_id=$decision,version=version+1 WHERE issue_id=$id AND version=$version",("$status",status),("$reason",input.ReasonCode),("$decision",disposition.DecisionId),("$id",issueId),("$version",issue.Version));tx.Commit();return issue with{Status=status,ReasonCode=input.ReasonCode,DecisionId=disposition.DecisionId,Version=issue.Version+1};}
/// <summary>
/// Returns false when no schema marker exists and true only when it equals ContentSchema; any other
/// stored value throws 409 rather than being treated as absent.
/// </summary>
internal static bool ContentModerationReady(SqliteConnection db,SqliteTransaction? tx)
{var version=Scalar(db,tx,"SELECT v FROM meta WHERE k='content_moderation_schema'")as string;if(version is not null&&version!=ContentSchema)throw Fault("content_schema_unknown","Unknown content schema preserved.",409);return version==ContentSchema;}
/// <summary>
/// Setup is a no-op when the schema is already recorded, and refuses when content_object_state
/// exists without the marker. The backup is taken before the transaction that creates tables. The
/// intent_reader_floor upsert keeps an existing value only when it is one of the three listed
/// identifiers; any other value is replaced by ContentSchema. Foreign keys are verified before
/// commit.
/// </summary>
public void InitializeContentModeration(string absoluteBackupPath)
{if(!Path.IsPathFullyQualified(absoluteBackupPath))throw Fault("publication_backup_required","Use a new absolute backup path.",400);using var db=store.Open();if(!PublicationPolicyReady(db,null))throw Fault("content_policy_required","Initialize the existing text policy first.",409);if(ContentModerationReady(db,null))return;if(PublicationTable(db,null,"content_object_state"))throw Fault("content_schema_incomplete","Unrecognized metadata preserved.",409);store.Backup(absoluteBackupPath);using var tx=db.BeginTransaction();Run(db,tx,"""
CREATE TABLE content_object_state(
 kind TEXT NOT NULL,object_id TEXT NOT NULL,revision INTEGER NOT NULL,content_hash TEXT NOT NULL,
 public_scope INTEGER NOT NULL,generation INTEGER NOT NULL,version INTEGER NOT NULL,decision_id TEXT,
 first_seen_at TEXT NOT NULL,deadline_at TEXT NOT NULL,appeal_count INTEGER NOT NULL DEFAULT 0,
 PRIMARY KEY(kind,object_id,revision));
CREATE TABLE content_object_decisions(
 decision_id TEXT PRIMARY KEY,kind TEXT NOT NULL,object_id TEXT NOT NULL,revision INTEGER NOT NULL,content_hash TEXT NOT NULL,
 generation INTEGER NOT NULL,decision TEXT NOT NULL,reason_code TEXT NOT NULL,technical_state TEXT NOT NULL,policy_version TEXT NOT NULL,
 scope TEXT NOT NULL,source TEXT NOT NULL,locations_json TEXT NOT NULL,needs_supplement INTEGER NOT NULL,deadline_at TEXT,
 corrects_decision_id TEXT,card_review_id TEXT,created_at TEXT NOT NULL);
CREATE INDEX content_decision_target ON content_object_decisions(kind,object_id,revision,content_hash);
CREATE TABLE content_issues(
 issue_id TEXT PRIMARY KEY,actor_kind TEXT NOT NULL,actor_id TEXT NOT NULL,kind TEXT NOT NULL,
 object_kind TEXT NOT NULL,object_id TEXT NOT NULL,revision INTEGER NOT NULL,content_hash TEXT NOT NULL,
 category TEXT NOT NULL,evidence_hash TEXT NOT NULL,anchor_offset INTEGER,anchor_length INTEGER,context_kind TEXT,
 status TEXT NOT NULL,reason_code TEXT NOT NULL,decision_id TEXT,version INTEGER NOT NULL,
 idempotency_key TEXT NOT NULL,request_hash TEXT NOT NULL,created_at TEXT NOT NULL,
 UNIQUE(actor_kind,actor_id,idempotency_key));
CREATE INDEX content_issue_target ON content_issues(object_kind,object_id,revision,content_hash,kind);
CREATE INDEX content_issue_rate ON content_issues(actor_kind,actor_id,created_at);
""");Run(db,tx,"INSERT INTO meta(k,v) VALUES('content_moderation_schema',$schema)",("$schema",ContentSchema));Run(db,tx,"INSERT INTO meta(k,v) VALUES('intent_reader_floor',$floor) ON CONFLICT(k) DO UPDATE SET v=CASE WHEN meta.v IN('pelnoro.catalog-source.v1','pelnoro.catalog-evidence.v1','pelnoro.candidate-evidence.v1') THEN meta.v ELSE excluded.v END",("$floor",ContentSchema));SpatialReadIndex.InstallInvalidation(db,tx,"content_object_state","content_object_decisions");RequireMigrationForeignKeys(db,tx);tx.Commit();}
/// <summary>
/// The hash must be exactly 64 hex digits in either case; BoundContent lowercases it before
/// comparing.
/// </summary>
static void ContentTargetValid(ContentTarget? target){if(target is null||target.Kind is not ("card" or "observation" or "correction" or "bundle" or "summary" or "public_fact")||target.ObjectId is null||!Rules.IdRegex().IsMatch(target.ObjectId)||target.Revision<1||target.ContentHash is null||target.ContentHash.Length!=64||target.ContentHash.Any(c=>!Uri.IsHexDigit(c)))throw Fault("content_target_invalid","Use an exact object kind, ID, revision and SHA256.",400);}
/// <summary>
/// Resolves the public body for a target and returns null when it cannot be found. For cards,
/// revision defaults to the current one and the owner comes from intent_card_owners when that table
/// exists. Other kinds go to ReadIndependentContentSource.
/// </summary>
static ContentObjectSource? ContentSource(SqliteConnection db,SqliteTransaction? tx,string kind,string id,int? revision=null)
{
if(kind=="card")
{
var current=PublicationReadCurrent(db,tx,id);if(current is null)return null;int rev=revision??current.Revision;var bound=PublicationPolicyBound(db,tx,id,rev);string? owner=PublicationTable(db,tx,"intent_card_owners")?Scalar(db,tx,"SELECT principal_id FROM intent_card_owners WHERE service_id=$id",("$id",id))as string:null;
if(bound is null)
{
// An unbound card revision is served from archive only when it is older than the current one and
// the current card is public with a valid source. No regular revision row may exist, and the
// archive scope and capability table must be present.
if(rev>=current.Revision||!current.PublicScope||!current.SourceValid||PublicationReadRevision(db,tx,id,rev)is not null||!PublicationHistoricalScope(db,tx,id,rev,current.CardType,"archive")||!PublicationTable(db,tx,"public_capability_revisions"))return null;
var exactBody=Scalar(db,tx,"SELECT body_json FROM public_capability_revisions WHERE service_id=$id AND version=$v",("$id",id),("$v",rev))as string;if(exactBody is null)return null;
// The archived body is parsed only to reject it; listed parse failures make the revision
// unavailable instead of throwing.
try{PublishedBodyObject(exactBody,id,rev);}catch(Exception exception)when(exception is System.Text.Json.JsonException or ApiFault or InvalidOperationException or ArgumentException or FormatException){return null;}
return new ContentObjectSource(kind,id,rev,Hash(exactBody),exactBody,true,owner is null?null:"principal",owner);
}
return new ContentObjectSource(kind,id,rev,bound.Hash,bound.RawBody,bound.PublicScope,owner is null?null:"principal",owner);
}
// A summary ID is replaced by its approved summary when one exists; otherwise the ID is used
// unchanged.
if(kind=="summary")id=Scalar(db,tx,"SELECT approved_summary FROM catalog_cooperations WHERE public_id=$id AND approved_summary IS NOT NULL",("$id",id))as string??id;
return ReadIndependentContentSource(db,tx,kind,id,revision);
}
/// <summary>
/// A source that is missing or not public gives 404. A hash that differs from the current content
/// gives 409, telling the caller to reread the target rather than retry blindly.
/// </summary>
static ContentObjectSource BoundContent(SqliteConnection db,SqliteTransaction? tx,ContentTarget target){ContentTargetValid(target);var source=ContentSource(db,tx,target.Kind,target.ObjectId,target.Revision);if(source is null||!source.PublicScope)throw Fault("not_found","This public object is unavailable.",404);if(source.ContentHash!=target.ContentHash.ToLowerInvariant())throw Fault("content_revision_changed","The exact public content changed; read its current target.",409);return source;}
/// <summary>
/// Returns null unless the state row is public and its decision has the same content hash and
/// generation, so decisions from older generations are ignored. The returned version is the state
/// row's. Eligible needs a public source, an allow or allow_with_notice decision, and no deadline
/// or one still ahead: a 10:00 deadline read at 10:05 is not eligible.
/// </summary>
static ContentDisposition? ContentDecision(SqliteConnection db,SqliteTransaction? tx,ContentObjectSource source,DateTimeOffset? now=null)
{using var cmd=Store.Cmd(db,"""
SELECT d.decision_id,s.version,d.decision,d.reason_code,d.technical_state,d.policy_version,d.scope,d.corrects_decision_id,d.locations_json,d.needs_supplement,d.deadline_at
FROM content_object_state s JOIN content_object_decisions d ON d.decision_id=s.decision_id
WHERE s.kind=$kind AND s.object_id=$id AND s.revision=$v AND s.content_hash=$hash AND s.public_scope=1
 AND d.content_hash=s.content_hash AND d.generation=s.generation
""",("$kind",source.Kind),("$id",source.ObjectId),("$v",source.Revision),("$hash",source.ContentHash));cmd.Transaction=tx;using var reader=cmd.ExecuteReader();if(!reader.Read())return null;DateTimeOffset? deadline=reader.IsDBNull(10)?null:PublicationDate(reader.GetString(10));var decision=reader.GetString(2);return new ContentDisposition(reader.GetString(0),source.Target,reader.GetInt32(1),decision,reader.GetString(3),reader.GetString(4),reader.GetString(5),reader.GetString(6),source.PublicScope&&decision is "allow" or "allow_with_notice"&&(deadline is null||deadline.Value>PublicationNow(now)),reader.IsDBNull(7)?null:reader.GetString(7),Decode<string[]>(reader.GetString(8)),reader.GetInt32(9)!=0,deadline);}
/// <summary>
/// When the text allows but the body holds unsupported media, the result is downgraded to a
/// provisional allow_with_notice that needs a supplement; hold and disallow pass through unchanged.
/// </summary>
static PublicationPolicyDecision EvaluateContent(ContentObjectSource source)
{var input=PublicationPolicyText(source.PublicJson);var result=PublicationContentPolicy.Evaluate(input.Text,null,"unavailable");if(input.UnsupportedMedia&&result.Decision is "allow" or "allow_with_notice")result=result with{Decision="allow_with_notice",ReasonCode="provisional_allow",TechnicalState="unsupported",Provisional=true,NeedsSupplement=true};return result;}
}
