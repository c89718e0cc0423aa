/*
 * Keeps a SQLite-backed crawl frontier of candidate URLs grouped by source family, hands them out
 * one at a time and records what each fetch found. Enqueue dedupes rows by a hash of the
 * normalized URL and logs every discovery edge. Take rotates across families, applies per-root
 * depth limits and per-host page budgets for the current round, and marks the row running under a
 * new generation; Complete or Fail must then be called with that same generation. Complete dedupes
 * cursors and content hashes, enqueues up to 40 children and parks the rest for ExpandDeferred.
 * Each public method that writes holds writer.Enter() and a single transaction; the singleton
 * state row carries round, slot, family cursor and sequence counter.
 */
using Microsoft.Data.Sqlite;
using System.Security.Cryptography;
using System.Text;

namespace DaldeLio;

public sealed class ProgrammaticFrontier
{
    private readonly Store store; private readonly ProgrammaticRunConfig config; private readonly ProgrammaticWriter writer;
    public ProgrammaticFrontier(ProgrammaticCatalog catalog,ProgrammaticRunConfig config)
    {
        // Schema creation and the seed state row (round 1, slot 0, family 0, sequence 0) run under
        // the writer lock in one transaction; INSERT OR IGNORE keeps an existing state row, so
        // reopening a catalog never resets its round or counters.
        store=catalog.Store;this.config=config;writer=catalog.Writer;using var _=writer.Enter();config.Validate();using var db=store.Open();using var tx=db.BeginTransaction();CatalogStore.Run(db,tx,"""
CREATE TABLE IF NOT EXISTS programmatic_frontier(candidate_id TEXT PRIMARY KEY,url TEXT NOT NULL UNIQUE,family TEXT NOT NULL,root_seed_id TEXT NOT NULL,parent_source_id TEXT,depth INTEGER NOT NULL,sequence INTEGER NOT NULL,next_eligible_at INTEGER NOT NULL,state TEXT NOT NULL,round_id INTEGER NOT NULL,generation INTEGER NOT NULL,retries INTEGER NOT NULL,body_json TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS programmatic_frontier_edges(edge_id TEXT PRIMARY KEY,candidate_id TEXT NOT NULL,parent_source_id TEXT,evidence_span TEXT NOT NULL,rule TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS programmatic_frontier_state(id INTEGER PRIMARY KEY CHECK(id=1),round_id INTEGER NOT NULL,slot INTEGER NOT NULL,family_index INTEGER NOT NULL,sequence INTEGER NOT NULL);
INSERT OR IGNORE INTO programmatic_frontier_state VALUES(1,1,0,0,0);
CREATE TABLE IF NOT EXISTS programmatic_root_rounds(root_seed_id TEXT NOT NULL,round_id INTEGER NOT NULL,depth_limit INTEGER NOT NULL,PRIMARY KEY(root_seed_id,round_id));
CREATE TABLE IF NOT EXISTS programmatic_host_rounds(host TEXT NOT NULL,round_id INTEGER NOT NULL,pages INTEGER NOT NULL,probed INTEGER NOT NULL DEFAULT 0,PRIMARY KEY(host,round_id));
CREATE TABLE IF NOT EXISTS programmatic_cursor_seen(branch TEXT NOT NULL,cursor TEXT NOT NULL,PRIMARY KEY(branch,cursor));
CREATE TABLE IF NOT EXISTS programmatic_content_seen(sha TEXT PRIMARY KEY,candidate_id TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS programmatic_unexpanded(parent_id TEXT NOT NULL,ordinal INTEGER NOT NULL,body_json TEXT NOT NULL,PRIMARY KEY(parent_id,ordinal));
""");tx.Commit();
    }
    /// <summary>
    /// Lowercase hex SHA-256 of the UTF-8 bytes; used for candidate ids and edge ids.
    /// </summary>
    static string Hash(string value)=>Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(value)));
    /// <summary>
    /// A null scalar, such as no matching row, reads as 0, so the budget and limit checks below
    /// treat a missing row as zero pages or no prior limit.
    /// </summary>
    long N(SqliteConnection db,SqliteTransaction? tx,string sql,params (string,object?)[]values)=>Convert.ToInt64(CatalogStore.Scalar(db,tx,sql,values)??0);
    long N(string sql){using var db=store.Open();return N(db,null,sql);}
    public int Round=>(int)N("SELECT round_id FROM programmatic_frontier_state WHERE id=1");
    public long Slot=>N("SELECT slot FROM programmatic_frontier_state WHERE id=1");
    public int Pending=>(int)N("SELECT count(*) FROM programmatic_frontier WHERE state IN('pending','deferred_round')");
    public int DeferredLinks=>(int)N("SELECT count(*) FROM programmatic_unexpanded");
    public int EdgeCount=>(int)N("SELECT count(*) FROM programmatic_frontier_edges");
    /// <summary>
    /// Minimum next_eligible_at over pending and round-deferred rows of enabled families only,
    /// ignoring depth and host budgets; null when none remain.
    /// </summary>
    public long? NextEligibleAt(){using var db=store.Open();long? earliest=null;foreach(var family in config.SourceFamilies){var value=CatalogStore.Scalar(db,null,"SELECT min(next_eligible_at) FROM programmatic_frontier WHERE family=$family AND state IN('pending','deferred_round')",("$family",family));if(value is long timestamp)earliest=earliest is long current?Math.Min(current,timestamp):timestamp;}return earliest;}
    /// <summary>
    /// Family is read from the stored JSON body, so parked links of disabled families are not
    /// counted.
    /// </summary>
    public int EnabledDeferredLinks{get{using var db=store.Open();return config.SourceFamilies.Sum(family=>(int)N(db,null,"SELECT count(*) FROM programmatic_unexpanded WHERE json_extract(body_json,'$.family')=$family",("$family",family)));}}
    internal bool HasEligible(DateTimeOffset now)=>NextExecutableAtMilliseconds()is{} value&&value<=now.ToUnixTimeMilliseconds();
    /// <summary>
    /// Read-only twin of Take's filter: it returns the earliest time a candidate could actually be
    /// handed out, or null. Unlike Take it neither writes root limits nor marks rows deferred.
    /// </summary>
    internal long? NextExecutableAtMilliseconds(Func<string,bool>? hostAvailable=null)
    {
        using var db=store.Open();
        var round=(int)N(db,null,"SELECT round_id FROM programmatic_frontier_state WHERE id=1");
        long? earliest=null;
        foreach(var family in config.SourceFamilies)
        {
            var pending=new List<ProgrammaticCandidate>();
            using(var command=Store.Cmd(db,"SELECT body_json,retries,next_eligible_at FROM programmatic_frontier WHERE family=$family AND state IN('pending','deferred_round')",("$family",family)))
            using(var reader=command.ExecuteReader())while(reader.Read())pending.Add(System.Text.Json.JsonSerializer.Deserialize<ProgrammaticCandidate>(reader.GetString(0),Json.Options)!with{Retries=reader.GetInt32(1),NextEligibleAt=reader.GetInt64(2)});
            foreach(var candidate in pending)
            {
                // Hosts the caller reports as unavailable are excluded without touching their
                // rows.
                if(hostAvailable!=null&&!hostAvailable(new Uri(candidate.Url).Host))continue;
                var roundLimit=CatalogStore.Scalar(db,null,"SELECT depth_limit FROM programmatic_root_rounds WHERE root_seed_id=$root AND round_id=$round",("$root",candidate.RootSeedId),("$round",round));
                // When this round has no stored limit yet, it computes what Limit would insert:
                // the highest earlier limit plus 3, for example prior 6 gives 9, and no prior
                // rounds give 3.
                var limit=roundLimit==null?(int)N(db,null,"SELECT coalesce(max(depth_limit),0)+3 FROM programmatic_root_rounds WHERE root_seed_id=$root AND round_id<$round",("$root",candidate.RootSeedId),("$round",round)):Convert.ToInt32(roundLimit);
                // Retries bypass the host budget; only first attempts stop once a host has 8 pages
                // counted this round.
                if(candidate.AbsoluteDepth>limit||(candidate.Retries==0&&N(db,null,"SELECT pages FROM programmatic_host_rounds WHERE host=$host AND round_id=$round",("$host",new Uri(candidate.Url).Host),("$round",round))>=8))continue;
                earliest=earliest is long value?Math.Min(value,candidate.NextEligibleAt):candidate.NextEligibleAt;
            }
        }
        return earliest;
    }
    /// <summary>
    /// Requires an open transaction from the caller. Throws for a disabled family, which leaves the
    /// caller's transaction uncommitted.
    /// </summary>
    string Enqueue(SqliteConnection db,SqliteTransaction tx,ProgrammaticCandidate candidate)
    {
        if(!config.SourceFamilies.Contains(candidate.Family,StringComparer.Ordinal))throw new ProgrammaticPolicyException("source_family_disabled");
        // The id is the hash of the normalized URL, so two spellings that normalize the same
        // collapse into one row.
        var url=ProgrammaticSafety.RequireUrl(candidate.Url);var id=Hash(url);var sequence=N(db,tx,"SELECT sequence+1 FROM programmatic_frontier_state WHERE id=1");
        // OriginalUrl keeps the pre-normalization URL when the caller did not supply one; the
        // round is stamped from the current state.
        var stored=candidate with{Id=id,Url=url,OriginalUrl=candidate.OriginalUrl.Length==0?candidate.Url:candidate.OriginalUrl,EnqueueSequence=sequence,RoundId=(int)N(db,tx,"SELECT round_id FROM programmatic_frontier_state WHERE id=1")};
        // On a duplicate URL the existing row, state and retries are kept unchanged, yet the
        // sequence counter still advances and the edge is still recorded.
        CatalogStore.Run(db,tx,"INSERT OR IGNORE INTO programmatic_frontier VALUES($id,$url,$family,$root,$parent,$depth,$seq,$next,'pending',$round,0,0,$body)",
            ("$id",id),("$url",url),("$family",stored.Family),("$root",stored.RootSeedId),("$parent",stored.ParentSourceId),("$depth",stored.AbsoluteDepth),("$seq",sequence),("$next",stored.NextEligibleAt),("$round",stored.RoundId),("$body",Json.String(stored)));
        CatalogStore.Run(db,tx,"UPDATE programmatic_frontier_state SET sequence=$seq WHERE id=1",("$seq",sequence));
        // The edge id hashes candidate, parent, span and rule, so the same link found again from
        // the same place is stored once, while a new parent or rule adds another edge to the same
        // candidate.
        CatalogStore.Run(db,tx,"INSERT OR IGNORE INTO programmatic_frontier_edges VALUES($edge,$id,$parent,$span,$rule)",
            ("$edge",Hash(id+"\n"+stored.ParentSourceId+"\n"+stored.EvidenceSpan+"\n"+stored.DiscoveryRule)),("$id",id),("$parent",stored.ParentSourceId),("$span",stored.EvidenceSpan),("$rule",stored.DiscoveryRule));
        // Returns the id even if the row already existed.
        return id;
    }
    public string Enqueue(ProgrammaticCandidate candidate){using var _=writer.Enter();using var db=store.Open();using var tx=db.BeginTransaction();var id=Enqueue(db,tx,candidate);tx.Commit();return id;}
    /// <summary>
    /// Fixes a root's depth limit for a round the first time it is asked: highest limit from
    /// earlier rounds plus 3. INSERT OR IGNORE makes later calls in that round return the stored
    /// value. Round 1 gets 3, round 2 gets 6.
    /// </summary>
    int Limit(SqliteConnection db,SqliteTransaction tx,string root,int round)
    {
        var prior=N(db,tx,"SELECT coalesce(max(depth_limit),0) FROM programmatic_root_rounds WHERE root_seed_id=$root AND round_id<$round",("$root",root),("$round",round));
        CatalogStore.Run(db,tx,"INSERT OR IGNORE INTO programmatic_root_rounds VALUES($root,$round,$limit)",("$root",root),("$round",round),("$limit",prior+3));
        return(int)N(db,tx,"SELECT depth_limit FROM programmatic_root_rounds WHERE root_seed_id=$root AND round_id=$round",("$root",root),("$round",round));
    }
    public ProgrammaticCandidate? Take(DateTimeOffset now)
    {
        // The slot is incremented here but only persisted if a candidate is selected, so empty
        // calls do not advance the exploration cadence.
        using var _=writer.Enter();using var db=store.Open();using var tx=db.BeginTransaction();var round=(int)N(db,tx,"SELECT round_id FROM programmatic_frontier_state WHERE id=1");var slot=N(db,tx,"SELECT slot FROM programmatic_frontier_state WHERE id=1")+1;var family=(int)N(db,tx,"SELECT family_index FROM programmatic_frontier_state WHERE id=1");
        // One pass over all families, starting at the stored family index and wrapping; the first
        // family with an acceptable candidate wins.
        ProgrammaticCandidate? Select(bool exploration)
        {
            for(var offset=0;offset<config.SourceFamilies.Length;offset++)
            {
                var index=(family+offset)%config.SourceFamilies.Length;var pending=new List<ProgrammaticCandidate>();
                        // Eligible rows are those due by now, oldest enqueue sequence first with
                        // candidate id as tiebreak.
                        using(var command=Store.Cmd(db,"SELECT body_json,generation,retries,next_eligible_at FROM programmatic_frontier WHERE family=$family AND state IN('pending','deferred_round') AND next_eligible_at<=$now ORDER BY sequence,candidate_id",("$family",config.SourceFamilies[index]),("$now",now.ToUnixTimeMilliseconds())))
                        {
                            command.Transaction=tx;using var reader=command.ExecuteReader();while(reader.Read())
                            {
                                var candidate=System.Text.Json.JsonSerializer.Deserialize<ProgrammaticCandidate>(reader.GetString(0),Json.Options)!with{AttemptGeneration=reader.GetInt32(1),Retries=reader.GetInt32(2),NextEligibleAt=reader.GetInt64(3)};pending.Add(candidate);
                            }
                        }
                        // OrderByDescending is stable, so index pages come first while keeping
                        // sequence order within each group.
                        foreach(var selected in pending.OrderByDescending(c=>c.IsIndex))
                        {
                            var host=new Uri(selected.Url).Host;var pages=N(db,tx,"SELECT pages FROM programmatic_host_rounds WHERE host=$host AND round_id=$round",("$host",host),("$round",round));var limit=Limit(db,tx,selected.RootSeedId,round);
                            // Over-deep or over-budget first attempts are marked deferred_round;
                            // that state stays in the pending set, so they are reconsidered on
                            // every later call and in later rounds once limits rise and host
                            // counts reset.
                            if(selected.AbsoluteDepth>limit||selected.Retries==0&&pages>=8){CatalogStore.Run(db,tx,"UPDATE programmatic_frontier SET state='deferred_round' WHERE candidate_id=$id",("$id",selected.Id));continue;}
                            // In exploration mode it skips candidates not flagged NavigationOnly
                            // whose scheme and authority already have a done row, steering the
                            // pass toward origins not yet fetched.
                            if(exploration&&!selected.NavigationOnly&&N(db,tx,"SELECT count(*) FROM programmatic_frontier WHERE state='done' AND url LIKE $prefix",("$prefix",new Uri(selected.Url).GetLeftPart(UriPartial.Authority)+"/%"))>0)continue;
                            // The family index moves to the family after the chosen one, giving
                            // round-robin fairness; the returned copy carries the bumped
                            // generation that Complete and Fail must match.
                            CatalogStore.Run(db,tx,"UPDATE programmatic_frontier_state SET slot=$slot,family_index=$next WHERE id=1",("$slot",slot),("$next",(index+1)%config.SourceFamilies.Length));return selected with{RoundId=round,AttemptGeneration=selected.AttemptGeneration+1};
                        }
                    }
                    return null;
        }
        // Every tenth slot tries exploration first and falls back to a normal pass; for example a
        // stored slot of 9 becomes 10 and triggers exploration.
        var selection=slot%10==0?Select(true)??Select(false):Select(false);
        if(selection is{})
        {
            CatalogStore.Run(db,tx,"UPDATE programmatic_frontier SET state='running',round_id=$round,generation=$generation WHERE candidate_id=$id",("$round",round),("$generation",selection.AttemptGeneration),("$id",selection.Id));
            // Only first attempts count against the host's page budget, matching the retry
            // exemption in the filters.
            if(selection.Retries==0)CatalogStore.Run(db,tx,"INSERT INTO programmatic_host_rounds(host,round_id,pages) VALUES($host,$round,1) ON CONFLICT(host,round_id) DO UPDATE SET pages=pages+1",("$host",new Uri(selection.Url).Host),("$round",round));
        }
        tx.Commit();return selection;
    }
    public bool Complete(ProgrammaticCandidate c,string sha,ProgrammaticLinkCandidate[] links,string?probeOrigin=null)=>Complete(c,sha,links,probeOrigin,null,null,null,null);
    internal bool Complete(ProgrammaticCandidate c,string sha,ProgrammaticLinkCandidate[] links,string? probeOrigin,ProgrammaticJobLease? lease,string? cursorBranch,string? cursor,Action<SqliteConnection,SqliteTransaction,bool>? progress)
    {
        using var _=writer.Enter();using var db=store.Open();using var tx=db.BeginTransaction();
        // A stale or duplicate completion, where the row is not running under this generation, is
        // rejected without any write.
        if(N(db,tx,"SELECT count(*) FROM programmatic_frontier WHERE candidate_id=$id AND state='running' AND generation=$generation",("$id",c.Id),("$generation",c.AttemptGeneration))!=1)return false;
        // With a lease, the job must be in the fetched state for this run, generation and version,
        // and its receipt hash must equal sha.
        if(lease!=null&&N(db,tx,"SELECT count(*) FROM programmatic_jobs WHERE job_id=$id AND run_id=$run AND attempt_generation=$generation AND source_version=$version AND state='fetched' AND json_extract(body_json,'$.receipt.sha256')=$sha",
            ("$id",lease.Id),("$run",lease.RunId),("$generation",lease.Generation),("$version",lease.SourceVersion),("$sha",sha))!=1)return false;
        // No cursor counts as new; a cursor without a branch counts as old; otherwise AcceptCursor
        // records it. The first candidate to produce a content hash is kept as its owner.
        var newCursor=cursor==null||cursorBranch!=null&&AcceptCursor(db,tx,cursorBranch,cursor);var newContent=N(db,tx,"SELECT count(*) FROM programmatic_content_seen WHERE sha=$sha",("$sha",sha))==0;CatalogStore.Run(db,tx,"INSERT OR IGNORE INTO programmatic_content_seen VALUES($sha,$id)",("$sha",sha),("$id",c.Id));
        CatalogStore.Run(db,tx,"UPDATE programmatic_frontier SET state='done' WHERE candidate_id=$id",("$id",c.Id));
        // A repeated cursor drops pagination links; repeated content keeps only pagination links.
        // So a page whose body was seen before but whose cursor is new still follows its cursor.
        var selected=newCursor?links:links.Where(l=>l.Rule!="source_cursor").ToArray();
        var rediscovered=newContent?selected:selected.Where(l=>l.Rule=="source_cursor").ToArray();
        if(probeOrigin!=null)
        {
            // The probe budget is keyed to the round the candidate was taken in, not the current
            // round.
            var probe=RootProbe(db,tx,probeOrigin,(int)N(db,tx,"SELECT round_id FROM programmatic_frontier WHERE candidate_id=$id",("$id",c.Id)));
            // The llms.txt link is added only if it differs from the origin itself and was not
            // already discovered; its ordinal is one past the highest link ordinal, or 0 when
            // there are no links.
            if(probe!=null&&probe!=ProgrammaticSafety.RequireUrl(probeOrigin)&&!rediscovered.Any(l=>l.Url==probe))
                rediscovered=[..rediscovered,new(probe,"llms.txt","root_probe","root:/llms.txt",links.Select(l=>l.Ordinal).DefaultIfEmpty(-1).Max()+1,"index")];
        }
        // The first 40 children are enqueued now; the rest are parked by parent and ordinal for
        // ExpandDeferred. A disabled family makes Enqueue throw, and nothing in this completion is
        // committed.
        foreach(var child in rediscovered.Take(40))Enqueue(db,tx,Child(c,child));
        foreach(var child in rediscovered.Skip(40))CatalogStore.Run(db,tx,"INSERT OR IGNORE INTO programmatic_unexpanded VALUES($id,$ordinal,$body)",("$id",c.Id),("$ordinal",child.Ordinal),("$body",Json.String(Child(c,child))));
        // The callback runs inside the same transaction, so its writes commit or roll back with
        // the completion.
        progress?.Invoke(db,tx,newCursor);
        if(lease!=null)CatalogStore.Run(db,tx,"UPDATE programmatic_jobs SET state='done',error=NULL WHERE job_id=$id",("$id",lease.Id));
        tx.Commit();return true;
    }
    /// <summary>
    /// Children inherit family and root, sit one level deeper and record the link's selector as
    /// evidence.
    /// </summary>
    static ProgrammaticCandidate Child(ProgrammaticCandidate c,ProgrammaticLinkCandidate link)=>new(link.Url,c.Family,c.RootSeedId)
    {ParentSourceId=c.Id,AbsoluteDepth=c.AbsoluteDepth+1,DiscoveryRule=link.Rule,EvidenceSpan=link.Selector,IsIndex=link.Kind=="index",NavigationOnly=link.Kind=="document"};
    public void ExpandDeferred()
    {
        using var _=writer.Enter();using var db=store.Open();using var tx=db.BeginTransaction();var deferred=new List<(string,int,ProgrammaticCandidate)>();
        using(var c=Store.Cmd(db,"SELECT parent_id,ordinal,body_json FROM programmatic_unexpanded ORDER BY parent_id,ordinal"))
        {
            c.Transaction=tx;using var r=c.ExecuteReader();while(r.Read()){var child=System.Text.Json.JsonSerializer.Deserialize<ProgrammaticCandidate>(r.GetString(2),Json.Options)!;if(config.SourceFamilies.Contains(child.Family,StringComparer.Ordinal))deferred.Add((r.GetString(0),r.GetInt32(1),child));}
        }
        // Moves at most 40 parked links per parent per call, lowest ordinals first, deleting each
        // as it is enqueued; rows of disabled families stay parked.
        foreach(var group in deferred.GroupBy(r=>r.Item1))foreach(var row in group.Take(40)){Enqueue(db,tx,row.Item3);CatalogStore.Run(db,tx,"DELETE FROM programmatic_unexpanded WHERE parent_id=$id AND ordinal=$ordinal",("$id",row.Item1),("$ordinal",row.Item2));}
        tx.Commit();
    }
    /// <summary>
    /// Advancing the round resets per-host page counts and gives each root a fresh depth limit,
    /// three levels past its highest earlier one.
    /// </summary>
    public void NextRound(){using var _=writer.Enter();using var db=store.Open();using var tx=db.BeginTransaction();CatalogStore.Run(db,tx,"UPDATE programmatic_frontier_state SET round_id=round_id+1 WHERE id=1");tx.Commit();}
    /// <summary>
    /// Returns true only the first time a branch and cursor pair is seen, recording it in the same
    /// transaction.
    /// </summary>
    bool AcceptCursor(SqliteConnection db,SqliteTransaction tx,string branch,string cursor)
    {var seen=N(db,tx,"SELECT count(*) FROM programmatic_cursor_seen WHERE branch=$branch AND cursor=$cursor",("$branch",branch),("$cursor",cursor))>0;if(!seen)CatalogStore.Run(db,tx,"INSERT INTO programmatic_cursor_seen VALUES($branch,$cursor)",("$branch",branch),("$cursor",cursor));return!seen;}
    public bool AcceptCursor(string branch,string cursor){using var _=writer.Enter();using var db=store.Open();using var tx=db.BeginTransaction();var accepted=AcceptCursor(db,tx,branch,cursor);tx.Commit();return accepted;}
    public void Fail(ProgrammaticCandidate c,string state,DateTimeOffset? next=null)
    {
        // Applies only to the attempt still running under this generation. A retry time sets
        // next_eligible_at and adds one retry; without it next_eligible_at becomes 0 and retries
        // are unchanged.
        using var _=writer.Enter();using var db=store.Open();using var tx=db.BeginTransaction();CatalogStore.Run(db,tx,"UPDATE programmatic_frontier SET state=$state,next_eligible_at=$next,retries=retries+$retry WHERE candidate_id=$id AND generation=$generation AND state='running'",("$state",state),("$next",next?.ToUnixTimeMilliseconds()??0),("$retry",next==null?0:1),("$id",c.Id),("$generation",c.AttemptGeneration));tx.Commit();
    }
    string? RootProbe(SqliteConnection db,SqliteTransaction tx,string origin,int round)
    {
        // Returns the origin's /llms.txt URL at most once per host per round, and only when
        // probing is enabled.
        if(!config.ProbeRootIndexes)return null;var uri=new Uri(ProgrammaticSafety.RequireUrl(origin));var host=uri.Host;
        if(N(db,tx,"SELECT probed FROM programmatic_host_rounds WHERE host=$host AND round_id=$round",("$host",host),("$round",round))>0)return null;
        // Creates the host row with zero pages if missing; an existing row keeps its page count
        // and only gets probed set.
        CatalogStore.Run(db,tx,"INSERT INTO programmatic_host_rounds VALUES($host,$round,0,1) ON CONFLICT(host,round_id) DO UPDATE SET probed=1",("$host",host),("$round",round));return new Uri(uri,"/llms.txt").AbsoluteUri;
    }
    /// <summary>
    /// Uses the current state round, unlike Complete, which uses the candidate's stored round.
    /// </summary>
    public string? RootProbe(string origin){using var _=writer.Enter();using var db=store.Open();using var tx=db.BeginTransaction();var probe=RootProbe(db,tx,origin,(int)N(db,tx,"SELECT round_id FROM programmatic_frontier_state WHERE id=1"));tx.Commit();return probe;}
}
