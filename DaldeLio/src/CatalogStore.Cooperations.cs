/*
 * Keeps a private cooperation record between a service's buyer and its linked provider, with facts
 * each side reports, the other side's responses, and a public summary derived from them. The
 * public methods run their writes through Request with an idempotency key and a transaction, then
 * return a view or the new row. Every accepted change goes through Changed, which raises the
 * record's revision, supersedes summaries still in preview or review, and either narrows the
 * approved public summary to what its recorded basis still supports or withdraws it. SummaryScope
 * and RetainedSummary share that basis: the first snapshots it, and the second checks it later.
 */
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace DaldeLio;

public sealed partial class CatalogStore
{
    /// <summary>
    /// Runs inside the caller's transaction after every mutation. A 'preview' summary becomes
    /// 'superseded_preview' and a 'pending' one becomes 'superseded'; held or disallowed ones also
    /// lose their payload. The approved summary keeps its row, but its public payload is rewritten
    /// to the retained version, or set to NULL and unlinked when RetainedSummary returns null or
    /// withdraw is true. IndependentTrackSummaries runs on both paths.
    /// </summary>
    private static void Changed(SqliteConnection db, SqliteTransaction tx, string id, bool withdraw = false)
    {
        Run(db, tx, "UPDATE catalog_cooperations SET revision=revision+1 WHERE id=$id", ("$id", id));
        Run(db, tx, "UPDATE catalog_public_summaries SET status=CASE WHEN status='preview' THEN 'superseded_preview' ELSE 'superseded' END WHERE cooperation_id=$id AND status IN('preview','pending')", ("$id", id));
        Run(db, tx, "UPDATE catalog_public_summaries SET status='superseded',public_payload=NULL WHERE cooperation_id=$id AND status IN('content_hold','content_disallowed')", ("$id", id));
        var coop = Header(db, tx, id);
        if (coop.ApprovedSummary is null) { IndependentTrackSummaries(db, tx, id); return; }
        string? payload = null, basis = null;
        using (var s = Store.Cmd(db, "SELECT payload,basis_json FROM catalog_public_summaries WHERE id=$id AND status='approved'", ("$id", coop.ApprovedSummary)))
        {
            s.Transaction = tx;
            using var r = s.ExecuteReader();
            if (r.Read()) { payload = r.GetString(0); basis = r.IsDBNull(1) ? null : r.GetString(1); }
        }
        var retained = !withdraw && payload is not null && basis is not null ? RetainedSummary(db, tx, coop, Decode<PublicCooperationSummary>(payload), Decode<SummaryBasis>(basis)) : null;
        Run(db, tx, "UPDATE catalog_public_summaries SET public_payload=$p WHERE id=$id", ("$p", retained is null ? null : Encode(retained)), ("$id", coop.ApprovedSummary));
        if (retained is null) Run(db, tx, "UPDATE catalog_cooperations SET approved_summary=NULL WHERE id=$id", ("$id", id));
        IndependentTrackSummaries(db, tx, id);
    }

    /// <summary>
    /// Reads by column position from a SELECT *, so the indices depend on catalog_facts' column
    /// order; index 3 is not read.
    /// </summary>
    private static CatalogFact Fact(SqliteDataReader r) => new(
        r.GetString(1), r.GetString(2), r.GetString(6), r.IsDBNull(7) ? null : r.GetString(7),
        DateTimeOffset.Parse(r.GetString(8)), DateTimeOffset.Parse(r.GetString(9)),
        r.GetString(10), r.GetString(4), r.GetString(5), r.GetInt32(11), r.GetString(12), r.IsDBNull(13) ? null : r.GetString(13), r.GetInt32(14) == 1);

    private static List<CatalogFact> Facts(SqliteConnection db, SqliteTransaction tx, string id)
    {
        // At most 500 facts, matching the 500-fact cap that AddCooperationEvent enforces on
        // inserts.
        using var state = Store.Cmd(db, "SELECT * FROM catalog_facts WHERE cooperation_id=$id ORDER BY seq LIMIT 500", ("$id", id));
        state.Transaction = tx;
        using var r = state.ExecuteReader();
        var result = new List<CatalogFact>(); while (r.Read()) result.Add(Fact(r)); return result;
    }

    private static List<CatalogConfirmation> Confirmations(SqliteConnection db, SqliteTransaction tx, string id)
    {
        // The last column computes Active: the target fact is still active and this row is the
        // actor's latest response to it. For example, if one actor responds at seq 3 and again at
        // seq 7, only the seq 7 row is active.
        using var state = Store.Cmd(db, "SELECT c.id,c.target,c.role,c.target_revision,c.target_digest,c.agree,f.active=1 AND c.seq=(SELECT max(n.seq) FROM catalog_confirmations n WHERE n.target=c.target AND n.actor=c.actor) FROM catalog_confirmations c JOIN catalog_facts f ON f.id=c.target WHERE c.cooperation_id=$id ORDER BY c.seq LIMIT 500", ("$id", id));
        state.Transaction = tx;
        using var r = state.ExecuteReader();
        var result = new List<CatalogConfirmation>(); while (r.Read()) result.Add(new(r.GetString(0), r.GetString(1), r.GetString(2), r.GetInt32(3), r.GetString(4), r.GetInt32(5) == 1, r.GetInt32(6) == 1)); return result;
    }

    /// <summary>
    /// Status is 'published_summary' when a summary is approved, otherwise 'summary_pending_review'
    /// when a pending summary exists for the current revision, otherwise 'private'. The viewer role
    /// is 'buyer' when no actor is passed.
    /// </summary>
    private static CooperationView View(SqliteConnection db, SqliteTransaction? tx, Cooperation coop, string? actor = null) =>
        new(coop.Id, coop.ServiceId, coop.ServiceRevision, coop.Context, coop.Need, coop.Created, coop.Revision,
            coop.Provider is not null, Facts(db, tx, coop.Id), Confirmations(db, tx, coop.Id),
            coop.ApprovedSummary is not null ? "published_summary" : Convert.ToInt64(Scalar(db, tx, "SELECT count(*) FROM catalog_public_summaries WHERE cooperation_id=$id AND revision=$v AND status='pending'", ("$id", coop.Id), ("$v", coop.Revision))) > 0 ? "summary_pending_review" : "private",
            actor is not null && actor != coop.Owner ? "provider" : "buyer");

    /// <summary>
    /// The context is 'self_use' when the creator is the listing's provider and 'operator_test'
    /// otherwise. The service version is pinned at creation, and the revision starts at 1.
    /// </summary>
    public CooperationView CreateCooperation(string actor, CooperationCreate input) => Request(actor, "cooperation-create", input.IdempotencyKey, input, (db, tx) =>
    {
        var service = Active(db, tx, input.ServiceId);
        Rules.Text(input.NeedSummary ?? "", 0, 1200, "私人需求说明");
        var linked = Scalar(db, tx, "SELECT provider_subject FROM catalog_listings WHERE service_id=$s", ("$s", input.ServiceId)) as string == actor;
        var id = Id("cooperation-"); var now = DateTimeOffset.UtcNow;
        // Timestamps are stored in round-trip "O" format. public_id is separate from id and is the
        // only identifier SafeSummary exposes.
        Run(db, tx, "INSERT INTO catalog_cooperations(id,service_id,service_revision,owner,context,need_summary,created_at,revision,public_id) VALUES($id,$s,$v,$a,$context,$need,$now,1,$public)",
            ("$id", id), ("$s", input.ServiceId), ("$v", service.Version), ("$a", actor), ("$context", linked ? "self_use" : "operator_test"), ("$need", input.NeedSummary ?? ""), ("$now", now.ToString("O")), ("$public", Id("public-")));
        return View(db, tx, Header(db, tx, id, actor));
    });

    /// <summary>
    /// Reads without a transaction and passes the actor, so the returned view reports the caller's
    /// own role.
    /// </summary>
    public CooperationView ReadCooperation(string actor, string id)
    {
        Subject(actor);
        using var db = store.Open();
        return View(db, null, Header(db, null, id, actor), actor);
    }

    public string[] MyCooperations(string actor)
    {
        Subject(actor);
        using var db = store.Open();
        // Newest first by created_at string; UTC "O" timestamps sort in time order as text.
        using var i = Store.Cmd(db, "SELECT id FROM catalog_cooperations WHERE owner=$a OR provider=$a ORDER BY created_at DESC LIMIT 100", ("$a", actor));
        using var r = i.ExecuteReader(); var result = new List<string>(); while (r.Read()) result.Add(r.GetString(0)); return [.. result];
    }

    /// <summary>
    /// Only the owner can link, and only to the provider of a claimed listing who is not the owner.
    /// Relinking the same provider changes nothing and does not call Changed. A different provider
    /// is refused rather than swapped in.
    /// </summary>
    public CooperationView LinkProvider(string actor, string id, CooperationLink input) => Request(actor, "cooperation-link:" + id, input.IdempotencyKey, input, (db, tx) =>
    {
        var coop = Header(db, tx, id, actor);
        Owner(coop, actor);
        Active(db, tx, coop.ServiceId);
        var provider = Scalar(db, tx, "SELECT provider_subject FROM catalog_listings WHERE service_id=$id AND ownership_state='claimed'", ("$id", coop.ServiceId)) as string;
        if (provider is null || provider == actor) throw Fault("catalog_provider_not_linkable", "没有可连接的另一位已认领维护者；买方报告仍可单独保留。", 409);
        if (coop.Provider is not null && coop.Provider != provider) throw Fault("catalog_participant_changed", "原记录的参与者不能隐式替换。", 409);
        if (coop.Provider is null) { Run(db, tx, "UPDATE catalog_cooperations SET provider=$p WHERE id=$id", ("$p", provider), ("$id", id)); Changed(db, tx, id); }
        return View(db, tx, Header(db, tx, id, actor));
    });

    public object AddCooperationEvent(string actor, string id, CooperationEventRequest input) => Request<object>(actor, "cooperation-event:" + id, input.IdempotencyKey, input, (db, tx) =>
    {
        var coop = Header(db, tx, id, actor);
        // Any actor other than the owner is treated as the provider.
        var role = coop.Owner == actor ? "buyer" : "provider";
        if (input.Kind == "fact_confirmation")
        {
            // A confirmation must carry all four target fields, no outcome and no supersedes
            // reference, and an empty (not null) summary.
            if (input.TargetEventId is null || input.TargetRevision is null || input.TargetDigest is null || input.Agree is null || input.Outcome is not null || input.SupersedesEventId is not null || input.Summary != "") throw Fault("catalog_confirmation_invalid", "确认只引用准确的原事实和版本。");
            CatalogFact target;
            using (var tc = Store.Cmd(db, "SELECT * FROM catalog_facts WHERE id=$id AND cooperation_id=$coop AND active=1", ("$id", input.TargetEventId), ("$coop", id)))
            { tc.Transaction = tx; using var r = tc.ExecuteReader(); if (!r.Read()) throw Fault("version_conflict", "原事实已变化。", 409); target = Fact(r); }
            // The response must come from the opposite role and match the fact's current revision
            // and digest, so a stale view is rejected.
            if (target.ReporterRole == role || target.Revision != input.TargetRevision || target.Digest != input.TargetDigest) throw Fault("catalog_confirmation_scope", "只能由已连接的另一方回应准确原命题。", 403);
            // This counts inactive responses too, so repeated responses still use up the 500
            // slots.
            if (Convert.ToInt64(Scalar(db, tx, "SELECT count(*) FROM catalog_confirmations WHERE cooperation_id=$id", ("$id", id))) >= 500) throw Fault("catalog_fact_limit", "本记录回应数量已到上限。", 429);
            var claim = new CatalogConfirmation(Id("confirmation-"), target.EventId, role, target.Revision, target.Digest, input.Agree == true, true);
            Run(db, tx, "INSERT INTO catalog_confirmations(id,cooperation_id,target,actor,role,target_revision,target_digest,agree,at) VALUES($id,$coop,$target,$a,$role,$v,$d,$agree,$now)", ("$id", claim.ConfirmationId), ("$coop", id), ("$target", target.EventId), ("$a", actor), ("$role", role), ("$v", target.Revision), ("$d", target.Digest), ("$agree", claim.Agree ? 1 : 0), ("$now", DateTimeOffset.UtcNow.ToString("O")));
            Changed(db, tx, id);
            return claim;
        }
        // For a plain fact, none of the confirmation fields may be set.
        if (!FactKinds.Contains(input.Kind) || input.TargetEventId is not null || input.TargetRevision is not null || input.TargetDigest is not null || input.Agree is not null) throw Fault("catalog_fact_kind", "不支持的事实种类或越权确认字段。");
        // Up to five minutes of future OccurredAt is allowed. Only result_reported carries an
        // outcome, and its outcome must be in Outcomes.
        if (input.OccurredAt == default || input.OccurredAt > DateTimeOffset.UtcNow.AddMinutes(5) || (input.Kind == "result_reported" && !Outcomes.Contains(input.Outcome ?? "")) || (input.Kind != "result_reported" && input.Outcome is not null)) throw Fault("catalog_fact_outcome", "结果和发生时间不符合事实种类。");
        Rules.Text(input.Summary, 0, 1200, "私人事实说明");
        // The actor's one active result. A first result_reported must pass a null
        // SupersedesEventId, and a correction must name exactly this id. This keeps at most one
        // active result per actor, which the SingleOrDefault calls below depend on.
        var current = Scalar(db, tx, "SELECT id FROM catalog_facts WHERE cooperation_id=$coop AND actor=$a AND kind='result_reported' AND active=1", ("$coop", id), ("$a", actor)) as string;
        if (input.Kind == "result_reported" && current != input.SupersedesEventId) throw Fault("version_conflict", "更正须引用本人当前结果。", 409);
        var revision = 1;
        // A correction must point at the same actor's active fact of the same kind. It takes that
        // fact's revision plus one, in checked arithmetic, and deactivates the older row.
        if (input.SupersedesEventId is { } prior)
        {
            using var pc = Store.Cmd(db, "SELECT revision FROM catalog_facts WHERE id=$old AND cooperation_id=$coop AND actor=$a AND kind=$kind AND active=1", ("$old", prior), ("$coop", id), ("$a", actor), ("$kind", input.Kind));
            pc.Transaction = tx; if (pc.ExecuteScalar() is long prev) revision = checked((int)prev + 1); else throw Fault("version_conflict", "只能更正本人当前有效事实。", 409);
            Run(db, tx, "UPDATE catalog_facts SET active=0 WHERE id=$old", ("$old", prior));
        }
        // Inactive rows are counted too, so corrections use up the 500-fact limit.
        if (Convert.ToInt64(Scalar(db, tx, "SELECT count(*) FROM catalog_facts WHERE cooperation_id=$id", ("$id", id))) >= 500) throw Fault("catalog_fact_limit", "本记录事实数量已到上限。", 429);
        // The digest covers the content and revision but not the actor or receive time.
        // Confirmations pin this value.
        var digest = Hash(Encode(new { cooperationId = id, input.Kind, input.Outcome, input.OccurredAt, input.Summary, input.SupersedesEventId, revision }));
        var fact = new CatalogFact(Id("fact-"), id, input.Kind, input.Outcome, input.OccurredAt, DateTimeOffset.UtcNow, input.Summary, role, role == "buyer" ? "buyer_report" : "provider_report", revision, digest, input.SupersedesEventId, true);
        Run(db, tx, "INSERT INTO catalog_facts(id,cooperation_id,actor,role,source,kind,outcome,occurred_at,received_at,summary,revision,digest,supersedes,active) VALUES($id,$coop,$a,$role,$source,$kind,$outcome,$occurred,$received,$summary,$v,$digest,$previous,1)", ("$id", fact.EventId), ("$coop", id), ("$a", actor), ("$role", role), ("$source", fact.SourceKind), ("$kind", input.Kind), ("$outcome", input.Outcome), ("$occurred", input.OccurredAt.ToString("O")), ("$received", fact.ReceivedAt.ToString("O")), ("$summary", input.Summary), ("$v", revision), ("$digest", digest), ("$previous", input.SupersedesEventId));
        Changed(db, tx, id);
        return fact;
    });

    /// <summary>
    /// Derives the public summary from active facts only. ProviderConfirmed needs an active
    /// provider 'agree' on the buyer's active result. Disputed is true if any active response
    /// disagrees or if the buyer's and provider's outcomes differ. The corrected flag looks at all
    /// facts, inactive ones included. The creation date is cut to year and month.
    /// </summary>
    private static PublicCooperationSummary SafeSummary(SqliteConnection db, SqliteTransaction? tx, Cooperation coop)
    {
        var facts = Facts(db, tx, coop.Id);
        var active = facts.Where(f => f.Active).ToArray();
        var buyer = active.SingleOrDefault(f => f.ReporterRole == "buyer" && f.Kind == "result_reported");
        var provider = active.SingleOrDefault(f => f.ReporterRole == "provider" && f.Kind == "result_reported");
        var confirmations = Confirmations(db, tx, coop.Id).Where(c => c.Active).ToArray();
        var confirmed = buyer is not null && confirmations.Any(c => c.TargetEventId == buyer.EventId && c.ReporterRole == "provider" && c.Agree);
        var disputed = confirmations.Any(c => !c.Agree) || (buyer is not null && provider is not null && buyer.Outcome != provider.Outcome);
        return new(coop.PublicId, coop.ServiceId, coop.Context, coop.Created.ToString("yyyy-MM"), buyer?.Outcome,
            [.. active.Select(f => f.SourceKind).Distinct().Order()], confirmed, disputed, facts.Any(f => f.SupersedesEventId is not null), "synthetic_fixture", "not_integrated");
    }

    /// <summary>
    /// Snapshots what a summary rests on: the buyer's result id, revision and digest, plus the ids
    /// of the active facts and active confirmations.
    /// </summary>
    private static SummaryBasis SummaryScope(SqliteConnection db, SqliteTransaction tx, Cooperation coop)
    {
        var facts = Facts(db, tx, coop.Id).Where(f => f.Active).ToArray();
        var buyer = facts.SingleOrDefault(f => f.ReporterRole == "buyer" && f.Kind == "result_reported");
        return new(buyer?.EventId, buyer?.Revision, buyer?.Digest, facts.Select(f => f.EventId).ToArray(), Confirmations(db, tx, coop.Id).Where(c => c.Active).Select(c => c.ConfirmationId).ToArray());
    }

    /// <summary>
    /// Returns null when the buyer's active result no longer matches the basis, whether it changed,
    /// appeared or vanished. Otherwise it only removes claims: evidence categories,
    /// ProviderConfirmed and Disputed each stay only while facts or confirmations in the basis
    /// still back them. None can newly become true. For example, if the provider's basis 'agree' is
    /// replaced by a later 'disagree', the old row turns inactive, so ProviderConfirmed drops. The
    /// new row is outside the basis, so it does not raise Disputed.
    /// </summary>
    private static PublicCooperationSummary? RetainedSummary(SqliteConnection db, SqliteTransaction tx, Cooperation coop, PublicCooperationSummary approved, SummaryBasis basis)
    {
        var saved = Facts(db, tx, coop.Id).Where(f => f.Active).ToArray();
        var buyer = saved.SingleOrDefault(f => f.ReporterRole == "buyer" && f.Kind == "result_reported");
        if (buyer?.EventId != basis.BuyerEventId || buyer?.Revision != basis.BuyerRevision || buyer?.Digest != basis.BuyerDigest) return null;
        var facts = saved.Where(f => basis.FactIds.Contains(f.EventId)).ToArray();
        var provider = facts.SingleOrDefault(f => f.ReporterRole == "provider" && f.Kind == "result_reported");
        var confirmations = Confirmations(db, tx, coop.Id).Where(c => c.Active && basis.ConfirmationIds.Contains(c.ConfirmationId)).ToArray();
        return approved with
        {
            EvidenceCategories = [.. approved.EvidenceCategories.Where(source => facts.Any(f => f.SourceKind == source))],
            ProviderConfirmed = approved.ProviderConfirmed && buyer is not null && confirmations.Any(c => c.TargetEventId == buyer.EventId && c.ReporterRole == "provider" && c.Agree),
            Disputed = approved.Disputed && (confirmations.Any(c => !c.Agree) || (buyer is not null && provider is not null && buyer.Outcome != provider.Outcome))
        };
    }
}
