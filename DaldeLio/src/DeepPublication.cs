/*
 * Either copies a read-only SQLite snapshot into a new database (bootstrap) or validates and
 * publishes a bounded JSON plan of deep cards (maintain), depending on the flags given. Both paths
 * need absolute paths and an http loopback origin, and both write their JSON report to the report
 * directory and to the console. Without --apply, each path only validates and reports a dry run.
 * With it, bootstrap backs up the snapshot and checks its integrity, while maintain publishes each
 * item through the catalog store, first creating a source contribution for items that have no
 * service id.
 */
using System.Buffers.Binary;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;
namespace DaldeLio;
public sealed record DeepPublicationPlan(string SchemaVersion,DeepPublicationItem[] Items);
public sealed record DeepPublicationItem(string RequestId,string? ServiceId,int ExpectedVersion,JsonElement? SourceRequest,PublicSourceDocument? Source,DeepCard DeepCard)
{
[System.Text.Json.Serialization.JsonIgnore(Condition=System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]public RecipeContractSet? RecipeContracts{get;init;}
[System.Text.Json.Serialization.JsonIgnore(Condition=System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]public RecipeScenarioSet? RecipeScenarios{get;init;}
}
public static class DeepCardCommand
{
 /// <summary>
 /// Returns the argument after the flag, so ["--limit","5"] gives "5"; throws if the flag is absent
 /// or is the last argument.
 /// </summary>
 static string Option(string[] args,string name){int i=Array.IndexOf(args,name);if(i<0||i+1>=args.Length)throw new ArgumentException("Missing "+name);return args[i+1];}
 /// <summary>
 /// Relative paths are rejected rather than resolved against the working directory; GetFullPath
 /// then normalizes segments such as "..".
 /// </summary>
 static string Absolute(string value){if(!Path.IsPathFullyQualified(value))throw new ArgumentException("An explicit absolute path is required.");return Path.GetFullPath(value);}
 public static async Task<bool> TryRunAsync(string[] args)
 {
 // Returning false lets the caller try other commands when neither mode flag is present.
 if(!args.Contains("--deep-maintain")&&!args.Contains("--deep-bootstrap"))return false;
 string db=Absolute(Option(args,"--database"));
 string origin=Option(args,"--base-url").TrimEnd('/');
 if(!Uri.TryCreate(origin,UriKind.Absolute,out Uri? uri)||!uri.IsLoopback||uri.Scheme!="http"||uri.AbsolutePath!="/"||uri.Query.Length>0||uri.UserInfo.Length>0)throw new ArgumentException("This local-only command requires an explicit loopback origin.");
 string report=Absolute(Option(args,"--report-dir"));Directory.CreateDirectory(report);
 bool apply=args.Contains("--apply");
 if(args.Contains("--deep-bootstrap"))
 {
 string source=Absolute(Option(args,"--from-snapshot"));
 // The destination must not exist even for a dry run, and the path comparison ignores case.
 if(source.Equals(db,StringComparison.OrdinalIgnoreCase)||File.Exists(db)) throw new InvalidOperationException("Bootstrap only accepts a new destination database; existing data is preserved.");
 var input=new SqliteConnectionStringBuilder{DataSource=source,Mode=SqliteOpenMode.ReadOnly}; using var connection=new SqliteConnection(input.ToString()); connection.Open();
 // The count of non-withdrawn services only feeds the report.
 using var count=connection.CreateCommand(); count.CommandText="SELECT count(*) FROM services WHERE withdrawn=0"; int accepted=Convert.ToInt32(count.ExecuteScalar());
 using var synthetic=connection.CreateCommand(); synthetic.CommandText="SELECT count(*) FROM catalog_listings WHERE json_extract(body_json,'$.data_origin') IN('synthetic_fixture','operator_test')";
 if(Convert.ToInt32(synthetic.ExecuteScalar())!=0) throw new InvalidOperationException("Synthetic/test sources cannot bootstrap the real collection.");
 if(apply)
 {
 Directory.CreateDirectory(Path.GetDirectoryName(db)!);
 var output=new SqliteConnectionStringBuilder{DataSource=db}; using var target=new SqliteConnection(output.ToString()); target.Open(); connection.BackupDatabase(target);
 using var integrity=target.CreateCommand(); integrity.CommandText="PRAGMA integrity_check"; if((string?)integrity.ExecuteScalar()!="ok")throw new InvalidOperationException("Snapshot backup integrity failure.");
 }
 var result=new{mode=apply?"applied":"dry_run",source,destination=db,accepted_services=accepted,pending_declarations=0,runtime_touched="SQLite Mode=ReadOnly; original runtime untouched"};
 await File.WriteAllTextAsync(Path.Combine(report,"bootstrap.json"),Json.String(result));Console.WriteLine(Json.String(result));return true;
 }
 // The limit must parse and lie within 1..50, so "0" or "abc" throws.
 string plan=Absolute(Option(args,"--deep-maintain")); int limit=!int.TryParse(Option(args,"--limit"),out limit)||limit<1||limit>50?throw new ArgumentException("limit is 1..50"):limit;
 string raw=await File.ReadAllTextAsync(plan); DeepPublicationPlan parsed=JsonSerializer.Deserialize<DeepPublicationPlan>(raw,DeepCardContract.Wire)??throw new JsonException("Missing plan");
 // A plan longer than the limit is rejected whole, not truncated.
 if(parsed.SchemaVersion!="pelnoro.deep-publication.v1"||parsed.Items is null||parsed.Items.Length>limit)throw new ArgumentException("Invalid schema or bounded plan count.");
 foreach(DeepPublicationItem item in parsed.Items)
 {
 // Every item is validated before anything is written, so one bad item stops the whole plan.
 DeepCardContract.Validate(item.DeepCard);
 if(item.ServiceId is null){if(item.SourceRequest is not JsonElement source||item.Source is null)throw new ArgumentException("New identity requires actual inspected source report.");PublicContributionValidation.Validate("source",source);}
 else if(!Rules.IdRegex().IsMatch(item.ServiceId)||item.ExpectedVersion<1) throw new ArgumentException("Existing identity needs exact expected version.");
 }
 // Recipes and scenarios are checked against ExpectedVersion+1, the version the published card
 // will carry; checked arithmetic throws at int.MaxValue.
 foreach(DeepPublicationItem item in parsed.Items)if(item.RecipeContracts is not null){if(item.ServiceId is null)throw new ArgumentException("Structured recipes need an existing exact card identity; do not guess generated IDs.");RecipeContract.Validate(item.RecipeContracts,item.ServiceId,checked(item.ExpectedVersion+1),item.DeepCard);}
 foreach(DeepPublicationItem item in parsed.Items)if(item.RecipeScenarios is not null){if(item.ServiceId is null)throw new ArgumentException("Scenario receipts need an existing exact card identity.");RecipeScenarioContract.Validate(item.RecipeScenarios,checked(item.ExpectedVersion+1));}
  if(!apply){var dry=new{mode="dry_run",accepted_count=parsed.Items.Length,limit,destination=db,items=parsed.Items.Select(i=>new{request_id=i.RequestId,service_id=i.ServiceId,expected_card_version=i.ExpectedVersion,profiles=i.DeepCard.Profiles.Length,evidence=i.DeepCard.Evidence.Length,structured_recipes=i.RecipeContracts?.Recipes.Length??0})};await File.WriteAllTextAsync(Path.Combine(report,"publication-dry-run.json"),Json.String(dry));Console.WriteLine(Json.String(dry));return true;}
 // Public contribution storage is initialized before the first read below.
 Store store=new(db,10000,true);CatalogStore catalog=store.Catalog;catalog.InitializePublicContributions();
 var receipts=new List<JsonObject>();
 foreach(DeepPublicationItem item in parsed.Items)
 {
  // A 404 means no earlier contribution exists for this request id; any other fault propagates.
  JsonObject? existing=null;try{existing=catalog.ReadPublicContribution(null,item.RequestId,origin);}catch(ApiFault e) when(e.Status==404){}
  // Replaying a new-identity request reuses its earlier receipt instead of creating a second
  // source; existing-identity items are published again under the expected-version guard.
  if(existing is not null&&item.ServiceId is null){receipts.Add(existing);continue;}
  string serviceId=item.ServiceId!;int expected=item.ExpectedVersion;
  // For a new identity, the source contribution is begun and completed, then the new service id
  // and its current capability version replace the plan values.
  if(serviceId is null)
  {
   JsonElement sourceRequest=item.SourceRequest!.Value;
   PublicContributionResult source=catalog.BeginPublicSource(sourceRequest,origin);PublicContributionResult completed=catalog.CompletePublicSource(source.Body["contribution_id"]!.GetValue<string>(),sourceRequest,item.Source!,origin);serviceId=completed.Body["service_id"]!.GetValue<string>();expected=catalog.ReadCapabilityVersion(serviceId,origin)["version"]!.GetValue<int>();
  }
  // The card version is stamped as expected+1, matching the version used in recipe and scenario
  // validation.
  DeepCard stampedCard=item.DeepCard with {CardVersion=expected+1};
  JsonObject receipt=catalog.PublishDeepCard(item.RequestId,"pelnoro-deep-maintainer",serviceId,expected,stampedCard,origin,item.RecipeContracts,item.RecipeScenarios).Body;receipts.Add(receipt);
  // Receipt files are named by service id, so two items for the same service write the same file.
  await File.WriteAllTextAsync(Path.Combine(report,"receipt-"+serviceId+".json"),receipt.ToJsonString(Json.Options));
 }
 var summary=new{mode="applied",completed_count=receipts.Count,destination=db,base_url=origin,receipts};
 await File.WriteAllTextAsync(Path.Combine(report,"publication.json"),Json.String(summary));Console.WriteLine(Json.String(summary));return true;
 }
}
