/*
 * Provides the entry point for a catalog kept in a SQLite store. It also holds URL normalization
 * and the records for counts, protocol jobs and review tasks. The config constructor prepares
 * storage and may take a one-time database backup before running programmatic initialization.
 * Mutating methods hold the writer scope and pass the fixed Origin to the catalog store, while
 * reads call the store directly. A second constructor builds an instance that holds only a seed
 * ledger for writing to a file.
 */
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;
namespace DaldeLio;
public sealed record ProgrammaticResourceCounts(int Resources,int Sources,int Revisions,int Goal,int E1Only,int E2,int IdentityPending,int Packages);
public static class ProgrammaticUrl {
    public static string Normalize(string value) {
        // Control characters are checked on the raw input rather than the parsed Uri, so they are
        // rejected even where parsing would accept or escape them.
        if(!Uri.TryCreate(value,UriKind.Absolute,out var uri)||(uri.Scheme!="http"&&uri.Scheme!="https")||uri.UserInfo.Length>0||value.Any(char.IsControl)) throw new ArgumentException("Public URL without embedded credentials required.");
        return new UriBuilder(uri){Fragment=""}.Uri.AbsoluteUri;
    }
}
public sealed class ProgrammaticCatalog {
    /// <summary>
    /// This fixed origin goes to every catalog call below that takes an origin argument.
    /// </summary>
    public const string Origin="http://127.0.0.1:18250";
    private readonly ProgrammaticRunConfig config;
    public string Database { get; }
    public Store Store { get; }
    public CatalogStore Catalog => Store.Catalog;
    public ProgrammaticWriter Writer { get; }
    /// <summary>
    /// Validate runs before any state is set, and the writer scope covers all setup. A backup is
    /// taken only if public_capabilities has rows and its stored CREATE statement still has the
    /// unique source_url column. It is skipped if the backup file already exists, so the first copy
    /// is kept. InitializeProgrammatic runs only after that copy is made.
    /// </summary>
    public ProgrammaticCatalog(ProgrammaticRunConfig config){config.Validate();this.config=config;Writer=ProgrammaticWriter.For(config);using(Writer.Enter()){Directory.CreateDirectory(config.StorageRoot);Database=Path.Combine(config.StorageRoot,"catalog.sqlite");Store=new Store(Database,100000,true);Catalog.InitializeLibraryMaterials();using(var c=Store.Open()){using var cmd=c.CreateCommand();cmd.CommandText="SELECT count(*) FROM public_capabilities";if(Convert.ToInt64(cmd.ExecuteScalar())>0){cmd.CommandText="SELECT sql FROM sqlite_master WHERE name='public_capabilities'";if((cmd.ExecuteScalar() as string)?.Contains("source_url TEXT NOT NULL UNIQUE",StringComparison.Ordinal)==true){var backup=Path.Combine(config.StorageRoot,"before-programmatic-schema.sqlite");if(!File.Exists(backup)){using var target=new SqliteConnection("Data Source="+backup);target.Open();c.BackupDatabase(target);}}}} Catalog.InitializeProgrammatic();}}
    /// <summary>
    /// Every mutating call enters the writer scope first, so catalog writes never overlap across
    /// these entry points.
    /// </summary>
    /// <summary>
    /// The frozen seed ledger of a campaign run and the origins it opens; such a ledger holds no
    /// database until a runner opens one for its run.
    /// </summary>
    public ProgrammaticSeedLedger? Seeds { get; }
    /// <summary>
    /// Instances built from a config keep this empty array.
    /// </summary>
    public string[] Discovery { get; } = [];
    /// <summary>
    /// Config, Database, Store and Writer are left null here, so members that use the store or
    /// writer need the config constructor.
    /// </summary>
    public ProgrammaticCatalog(ProgrammaticSeedLedger seeds,string[] discovery){Seeds=seeds;Discovery=discovery;config=null!;Database=null!;Store=null!;Writer=null!;}
    /// <summary>
    /// Writes the ledger once; an existing file is never replaced.
    /// </summary>
    public void Write(string path){if(Seeds is null)throw new ProgrammaticPolicyException("seed_ledger_required");using var stream=new FileStream(path,FileMode.CreateNew,FileAccess.Write,FileShare.Read);stream.Write(System.Text.Encoding.UTF8.GetBytes(Json.String(new{seeds=Seeds,discovery=Discovery})));stream.Flush(true);}
    /// <summary>
    /// The storage root and batch lease come from the config, so this overload needs the config
    /// constructor.
    /// </summary>
    public ProgrammaticPublication Submit(ProgrammaticSourceInput source,PublicSourceRead read){using(Writer.Enter())return Catalog.SubmitProgrammatic(source,read,config.StorageRoot,Origin,config.BatchLease);}
    public LibraryOrganizationLease Claim(string id,string requestId){using(Writer.Enter())return Catalog.ClaimLibraryOrganization(requestId,"programmatic-parser",id);}
    public bool Complete(LibraryOrganizationLease lease,ProgrammaticSourceInput source,ProgrammaticParsedData parsed)=>Complete(lease,source,parsed,null);
    /// <summary>
    /// The public overload passes null for recordSuccess. Internal callers may pass a callback that
    /// the catalog hands its connection, transaction and mutation.
    /// </summary>
    internal bool Complete(LibraryOrganizationLease lease,ProgrammaticSourceInput source,ProgrammaticParsedData parsed,Action<SqliteConnection,SqliteTransaction,ProgrammaticResourceMutation>? recordSuccess)
    {
        using(Writer.Enter())return Catalog.CompleteProgrammatic(lease,source,parsed,Origin,recordSuccess);
    }
    /// <summary>
    /// Reads do not enter the writer scope.
    /// </summary>
    public JsonObject ReadResource(string id,int? version=null)=>Catalog.ReadProgrammatic(id,Origin,version);
    /// <summary>
    /// Wraps the serialized resource as a single text item inside a "content" array.
    /// </summary>
    public JsonObject ReadResourceMcp(string id)=>new(){["content"]=new JsonArray(new JsonObject{["type"]="text",["text"]=ReadResource(id).ToJsonString(Json.Options)})};
    public ProgrammaticResourceCounts Counts()=>Catalog.ProgrammaticCounts();
    public string ConfirmIdentity(string id,string strongKey,string ownerEvidence){using(Writer.Enter())return Catalog.ConfirmProgrammaticIdentity(id,strongKey,ownerEvidence,Origin);}
    public bool RevokeAlias(string id,string evidence){using(Writer.Enter())return Catalog.RevokeProgrammaticAlias(id,evidence,Origin);}
    public bool ApplyProtocol(ProgrammaticProtocolJob job,ProgrammaticProtocolResult result){using(Writer.Enter())return Catalog.ApplyProgrammaticProtocol(job,result,Origin);}
}
public sealed record ProgrammaticProtocolJob(string Id,string RunId,int Generation,string SourceVersion,string ResourceId,string Endpoint);
public sealed record PublicationReviewTask(
    string ReviewId,string ServiceId,int Revision,string ContentHash,string PolicyVersion,
    long Generation,int Version,string Decision,string ReasonCode,string TechnicalState,
    DateTimeOffset QueuedAt,DateTimeOffset DeadlineAt,int RetryCount,DateTimeOffset? ValidUntil) {
    public bool Provisional=>ReasonCode is "legacy_provisional" or "provisional_allow";
    /// <summary>
    /// Both conditions must hold, so a "completed" task with reason "provisional_allow" is not
    /// fully reviewed.
    /// </summary>
    public bool FullyReviewed=>TechnicalState=="completed"&&!Provisional;
}
