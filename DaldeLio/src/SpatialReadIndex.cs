/*
 * Keeps an in-memory snapshot of searchable spatial entries built from the store and invalidates
 * it through a revision counter in the meta table. SQLite triggers bump that counter on every
 * insert, update or delete of the watched tables. Query reads the counter inside a transaction and
 * reuses the cached snapshot when the revision matches and no publication deadline has passed;
 * otherwise it rebuilds the snapshot under the lock. A build that exceeds the entry or text limits
 * keeps no entries, so callers then get null or, if they ask for it, a fresh scan from the
 * database.
 */
using System.Diagnostics;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace DaldeLio;

/// <summary>Bounded immutable spatial read model; concurrent queries do not serialize against one another.</summary>
public sealed record SpatialIndexStatistics(long Revision,int Entries,long TextCharacters,long Builds,double LastBuildMs,bool CapacityFallback);
internal sealed class SpatialReadIndex
{
    private const int MaximumEntries=20_000;
    private const long MaximumTextCharacters=16_000_000;
    internal sealed record Entry(string Id,string Category,SphereReadProjection.Spatial Spatial,string[] SearchFields)
    {
        /// <summary>
        /// Each term must appear in at least one field, ignoring case; an empty terms array matches
        /// every entry.
        /// </summary>
        internal bool Matches(string[]terms)=>terms.All(term=>SearchFields.Any(field=>field.Contains(term,StringComparison.OrdinalIgnoreCase)));
    }
    /// <summary>
    /// PublicationUntil is the earliest expiry of a currently allowed review; null means the
    /// snapshot never expires by time.
    /// </summary>
    private sealed record Snapshot(long Revision,Entry[]Entries,long Characters,bool Overflow,DateTimeOffset?PublicationUntil);
    private readonly Store store;private Snapshot cached;private long builds;private double lastBuildMs;private readonly object sync=new();
    internal SpatialReadIndex(Store store)
    {
        // The immediate transaction seeds the counter row and creates all triggers as one unit.
        this.store=store;using var db=store.Open();using var tx=db.BeginTransaction(deferred:false);using var cmd=db.CreateCommand();cmd.Transaction=tx;
        cmd.CommandText="INSERT OR IGNORE INTO meta(k,v) VALUES('sphere_read_revision','0')";cmd.ExecuteNonQuery();
        InstallInvalidation(db,tx,new[]{"services","service_details","service_io","service_verification","directory_records","publishers","site_restrictions"});
        // These tables are optional, so they get triggers only when sqlite_master shows that they
        // exist.
        foreach(var table in new[]{"catalog_listings","public_capabilities","public_capability_revisions"})
        {
            cmd.CommandText="SELECT 1 FROM sqlite_master WHERE type='table' AND name=$table";cmd.Parameters.Clear();cmd.Parameters.AddWithValue("$table",table);
            if(cmd.ExecuteScalar()is not null)InstallInvalidation(db,tx,new[]{table});
        }
        tx.Commit();
    }
    internal static void InstallInvalidation(Microsoft.Data.Sqlite.SqliteConnection db,Microsoft.Data.Sqlite.SqliteTransaction tx,params string[] tables)
    {
        // The counter row is seeded here too, so the triggers always have a row to increment.
        using var cmd=db.CreateCommand();cmd.Transaction=tx;cmd.CommandText="INSERT OR IGNORE INTO meta(k,v) VALUES('sphere_read_revision','0')";cmd.ExecuteNonQuery();
        foreach(var table in tables)foreach(var operation in new[]{"INSERT","UPDATE","DELETE"})
        {
            // IF NOT EXISTS makes repeated construction harmless; for example, table services with
            // UPDATE yields trigger sphere_read_services_update.
            cmd.CommandText=$"CREATE TRIGGER IF NOT EXISTS sphere_read_{table}_{operation.ToLowerInvariant()} AFTER {operation} ON {table} BEGIN UPDATE meta SET v=CAST(v AS INTEGER)+1 WHERE k='sphere_read_revision'; END";
            cmd.ExecuteNonQuery();
        }
    }
    /// <summary>
    /// A revision of -1 means no snapshot has been built yet.
    /// </summary>
    internal SpatialIndexStatistics Statistics{get{lock(sync)return new(cached?.Revision??-1,cached?.Entries.Length??0,cached?.Characters??0,builds,lastBuildMs,cached?.Overflow??false);}}
    private IEnumerable<Entry> Entries(Microsoft.Data.Sqlite.SqliteConnection db,Microsoft.Data.Sqlite.SqliteTransaction tx)
    {
        bool persisted=Store.SemanticSchema(db,tx);
        // Batches of 512 cap how many $i parameters go into each IN list.
        foreach(var batch in store.ReadIndexSource(db,tx).Chunk(512))
        {
            var layouts=new Dictionary<string,PublicLayout>(StringComparer.Ordinal);
            if(persisted)
            {
                using var sql=Store.Cmd(db,"SELECT card_id,region_id,spatial_json FROM public_sphere_layouts WHERE layout_version=$v AND card_id IN("+string.Join(',',batch.Select((_,i)=>"$i"+i))+")",("$v","capability-sphere-v1"));sql.Transaction=tx;
                // Each card id is bound as $i0, $i1 and so on; a duplicate card_id row would make
                // Add throw.
                for(int i=0;i<batch.Length;i++)sql.Parameters.AddWithValue("$i"+i,batch[i].Card.ServiceId);using var r=sql.ExecuteReader();
                while(r.Read())layouts.Add(r.GetString(0),new(r.GetString(1),JsonSerializer.Deserialize<SphereReadProjection.Spatial>(r.GetString(2),Json.Options)));
            }
            foreach(var record in batch)
            {
                // Cards without a persisted layout row, or any card when the schema is absent,
                // fall back to the default layout.
                var layout=layouts.TryGetValue(record.Card.ServiceId,out var found)?found:Store.DefaultLayout(record);
                yield return new(record.Card.ServiceId,record.Card.Category,layout.Spatial,Store.SearchTextFields(record,true).Values.ToArray());
            }
        }
    }
    /// <summary>Build outside any Store lock, retain only an immutable snapshot, then run the selector against the borrowed indexed source.</summary>
    internal T Query<T>(Func<IEnumerable<Entry>,Microsoft.Data.Sqlite.SqliteConnection,Microsoft.Data.Sqlite.SqliteTransaction,T> select,bool scanOnOverflow=false)where T:class
    {
        // The revision read, the rebuild and the selector all run in this one transaction, so they
        // see the same database state.
        using var db=store.Open();using var tx=db.BeginTransaction(deferred:true);using var revision=Store.Cmd(db,"SELECT CAST(v AS INTEGER) FROM meta WHERE k='sphere_read_revision'");revision.Transaction=tx;
        long observed=Convert.ToInt64(revision.ExecuteScalar());Snapshot snapshot;
        lock(sync)
        {
            if(cached?.Revision==observed&&(cached.PublicationUntil is not {} publication||publication>DateTimeOffset.UtcNow))snapshot=cached;
            else
            {
                var clock=Stopwatch.StartNew();var entries=new List<Entry>();long characters=0;bool overflow=false;
                foreach(var entry in Entries(db,tx))
                {
                    characters+=entry.SearchFields.Sum(field=>(long)field.Length);
                    // The check runs before adding, so 20,000 entries fit and the 20,001st sets
                    // overflow; characters already include the current entry.
                    if(entries.Count==MaximumEntries||characters>MaximumTextCharacters){overflow=true;entries.Clear();break;}
                    entries.Add(entry);
                }
                DateTimeOffset?until=null;
                if(Store.PublicationEligibilityEnabled(db,tx))
                {
                    // Taking the minimum valid_until makes the snapshot expire when the first
                    // allowed review lapses, which forces a rebuild.
                    using var eligibility=Store.Cmd(db,"SELECT min(q.valid_until) FROM publication_eligibility_state e JOIN publication_eligibility_reviews q ON q.review_id=e.published_review_id WHERE q.decision IN('allow','allow_with_notice') AND julianday(q.valid_until)>julianday('now')");
                    eligibility.Transaction=tx;
                    if(eligibility.ExecuteScalar()is string value)until=DateTimeOffset.Parse(value,CultureInfo.InvariantCulture);
                }
                snapshot=new(observed,entries.ToArray(),characters,overflow,until);builds++;lastBuildMs=clock.Elapsed.TotalMilliseconds;
                // A snapshot built for an older revision never replaces a newer cached one.
                if(cached is null||cached.Revision<=observed)cached=snapshot;
            }
        }
        // On overflow, the selector gets a streaming scan only when scanOnOverflow is set;
        // otherwise the result is null.
        var result=snapshot.Overflow?!scanOnOverflow?null:select(Entries(db,tx),db,tx):select(snapshot.Entries,db,tx);tx.Commit();return result;
    }
}
