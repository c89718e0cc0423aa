/*
 * Serves read-only HTTP endpoints that place public cards on a navigation sphere: per-region
 * counts, per-region 4x4 block counts, paged node lists for a region or block, keyword search and
 * single-card lookup. Each listing first asks the store's spatial index and, when that query
 * yields null, falls back to scanning all public records in 512-row pages. Both paths page with an
 * exclusive ServiceId cursor and collect one row past the limit to decide whether a next cursor
 * exists. Position derives repeatable coordinates from hashes of a card's first tag and ServiceId
 * around fixed region centers. Map wires the routes, and a facts=1 query sends each route to an
 * optional fact projection instead.
 */
using System.Text;using System.Text.Json.Serialization;using Microsoft.Data.Sqlite;
namespace DaldeLio;
public static class SphereReadProjection{
 public const int RegionNodeLimit=192,BlockNodeLimit=96,SearchLimit=24;
 public const string Version="shell-regions-v2",LayoutVersion="capability-sphere-v1";
 /// <summary>
 /// Fixed longitude/latitude centers per region key; any category not listed here is placed under
 /// "unknown".
 /// </summary>
 static readonly Dictionary<string,(double X,double Y)> Centers=new(){["images"]=(-.34,.14),["development"]=(.18,.13),["games"]=(.43,-.15),["physical"]=(-.07,-.15),["unknown"]=(-.55,-.14)};
 /// <summary>
 /// With a store, the region comes from the stored public layout, and [7..] drops the
 /// seven-character "region-" prefix; without one, it falls back to the card category.
 /// </summary>
 static string Region(Record r,Store? store=null)=>store is not null ? store.PublicLayoutFor(r).RegionId[7..] : Centers.ContainsKey(r.Card.Category)?r.Card.Category:"unknown";
 internal static string Region(SpatialReadIndex.Entry e)=>e.Spatial.RegionId is {} id?id[7..]:Centers.ContainsKey(e.Category)?e.Category:"unknown";
 /// <summary>
 /// FNV-1a over the UTF-16 chars of "LayoutVersion:salt:value", then folds the high half into the
 /// low bits and divides by 2^32, giving a repeatable value in [0,1); changing LayoutVersion moves
 /// every position.
 /// </summary>
 static double Hash(string value,string salt){uint h=0x811c9dc5;foreach(var ch in $"{LayoutVersion}:{salt}:{value}"){h=(h^ch)*16777619;}h^=h>>16;return h/4294967296.0;}
 /// <summary>
 /// Cards sharing their ordinally first tag cluster at a tag offset of radius .018 to .043 from the
 /// region center, then spread by up to .065 per ServiceId, with Sqrt keeping that spread even over
 /// the disk's area. Cells split ±.12 around the center into four .06 bands per axis; e.g. lon-c.X
 /// = .03 gives floor(.15/.06) = 2, so col 2. Depth lies in [-.8, .8).
 /// </summary>
 public static Spatial Position(Record r){var c=Centers[Region(r)];var tag=r.Card.Tags.Order(StringComparer.Ordinal).FirstOrDefault()??r.Card.Category;var localAngle=Hash(tag,"tag-angle")*Math.PI*2;var localRadius=.018+(Hash(tag,"tag-radius")*.025);var angle=Hash(r.Card.ServiceId,"angle")*Math.PI*2;var distance=Math.Sqrt(Hash(r.Card.ServiceId,"distance"))*.065;var lon=c.X+Math.Cos(localAngle)*localRadius+Math.Cos(angle)*distance;var lat=c.Y+Math.Sin(localAngle)*localRadius+Math.Sin(angle)*distance;var col=Math.Clamp((int)Math.Floor((lon-c.X+.12)/.06),0,3);var row=Math.Clamp((int)Math.Floor((lat-c.Y+.12)/.06),0,3);return new(lon,lat,(Hash(r.Card.ServiceId,"shell-depth")*2-1)*.8,$"cell-{col}-{row}",LayoutVersion);}
 static object Node(Store store,Record r,UsageSummary usage)=>new{Card=new{r.Card.ServiceId,r.Card.Title,r.Card.Category,r.Card.Tags,r.Card.OriginKind},r.Version,r.StatusVersion,r.UpdatedAt,r.EffectiveStatus,LocationHint=false,Usage=usage,Source=new{Catalog=new{DataOrigin=r.Catalog?.DataOrigin,OwnershipState=r.Catalog?.OwnershipState}},RegionId=store.PublicLayoutFor(r).RegionId,BlockId=store.PublicLayoutFor(r).Spatial.BlockId,Spatial=store.PublicLayoutFor(r).Spatial};
 /// <summary>
 /// Keyset paging by ServiceId: a page shorter than 512 ends the loop, so a final page of exactly
 /// 512 costs one more, empty fetch.
 /// </summary>
 static IEnumerable<Record> PublicRecords(Store store){string? after=null;while(true){var page=store.PublicPage(after,512);foreach(var r in page){yield return r;}if(page.Count<512){break;}after=page[^1].Card.ServiceId;}}
 /// <summary>
 /// Only "region-" followed by a key of Centers is accepted; anything else is a 404, not a 400.
 /// </summary>
 static string Category(string regionId){if(!regionId.StartsWith("region-",StringComparison.Ordinal)||!Centers.ContainsKey(regionId[7..])){throw new ApiFault(404,"sphere_region_not_found","没有这个公开区域。");}return regionId[7..];}
 static void Cursor(string? after){if(after is not null&&!Rules.IdRegex().IsMatch(after)){throw new ApiFault(400,"invalid_cursor","需要原公开ID游标。");}}
 /// <summary>
 /// Accepts exactly "cell-C-R" with C and R in 0..3, matching the 4x4 grid Position produces.
 /// </summary>
 static bool ValidBlock(string block)=>block.Length==8&&block.StartsWith("cell-",StringComparison.Ordinal)&&block[5] is>='0'and<='3'&&block[6]=='-'&&block[7] is >='0'and<='3';
 /// <summary>
 /// RegionId is left out of the JSON whenever it is null.
 /// </summary>
 public sealed record Spatial(double Longitude,double Latitude,double ShellDepth,string BlockId,string LayoutVersion){[JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)]public string? RegionId{get;init;}}
 sealed record Selection(List<Record> Rows,int Total,int Offset,string? Next);
 /// <summary>
 /// Only regions with at least one public node appear, ordered ordinally by key. A null result from
 /// the index query triggers the full scan, which reads regions from each record's stored layout.
 /// </summary>
 public static object Regions(Store store,string? previewLabel=null,bool useIndex=true){var counts=useIndex?store.SpatialIndex.Query(static (entries,_,_)=>entries.GroupBy(Region).ToDictionary(group=>group.Key,group=>group.Count()),false):null;if(counts is null){counts=new();foreach(var r in PublicRecords(store)){var id=Region(r,store);counts[id]=counts.GetValueOrDefault(id)+1;}}return new{Version,Source="category_tags_stable_id_not_semantic_embedding",GeneratedAt=DateTimeOffset.UtcNow,NodeCount=(int?)null,Limited=false,VisibleNodes=counts.Values.Sum(),Incomplete=false,PreviewLabel=previewLabel,Regions=counts.OrderBy(p=>p.Key,StringComparer.Ordinal).Select(p=>new{RegionId="region-"+p.Key,RegionLabel=p.Key,VisibleNodes=p.Value,OriginKind="navigation_region",Scaled=false}).ToArray()};}
 /// <summary>
 /// Counts nodes per BlockId for one validated region, via the index when it answers and otherwise
 /// by scanning records whose layout region matches.
 /// </summary>
 public static object Blocks(Store store,string regionId,bool useIndex=true){var region=Category(regionId);var center=Centers[region];var counts=useIndex?store.SpatialIndex.Query((entries,_,_)=>{var selected=entries.Where(entry=>Region(entry)==region);return selected.GroupBy(entry=>entry.Spatial.BlockId).ToDictionary(group=>group.Key,group=>group.Count());},false):null;if(counts is null){counts=new();foreach(var r in PublicRecords(store).Where(r=>Region(r,store)==region)){var id=store.PublicLayoutFor(r).Spatial.BlockId;counts[id]=counts.GetValueOrDefault(id)+1;}}return new{Version,RegionId=regionId,VisibleNodes=counts.Values.Sum(),Layout="fixed_4x4_cells_of_existing_coordinates",Blocks=BlockGeometry(regionId,counts)};}
 /// <summary>
 /// Rebuilds each block's center from its id digits, the inverse of Position's cell banding: for
 /// "cell-2-1", longitude is X-.12+2.5*.06 = X+.03 and latitude Y-.12+1.5*.06 = Y-.03.
 /// </summary>
 internal static object[] BlockGeometry(string regionId,Dictionary<string,int> counts){var region=Category(regionId);var center=Centers[region];return counts.OrderBy(p=>p.Key,StringComparer.Ordinal).Select(p=>(object)new{BlockId=p.Key,RegionId=regionId,Category=region,VisibleNodes=p.Value,OriginKind="navigation_block",Scaled=false,CenterDegrees=0.045,CenterLongitude=center.X-.12+(p.Key[5]-'0'+.5)*.06,CenterLatitude=center.Y-.12+(p.Key[7]-'0'+.5)*.06}).ToArray();}
 /// <summary>
 /// Total counts every matching record; offset counts those at or before the cursor, which assumes
 /// ascending ordinal ServiceId order as PublicRecords' keyset paging uses. Up to limit+1 rows are
 /// kept so an extra row signals a next page, and that row is then dropped; the next cursor is the
 /// last returned ServiceId.
 /// </summary>
 static object Page(Store store,IEnumerable<Record> records,string? after,int limit,string? regionId,string? block,string? query){Cursor(after);var rows=new List<Record>();var total=0;var offset=0;foreach(var r in records){total++;if(after is not null&&string.CompareOrdinal(r.Card.ServiceId,after)<=0){offset++;continue;}if(rows.Count<=limit){rows.Add(r);}}var next=rows.Count>limit;if(next){rows.RemoveAt(limit);}var usage=store.Activity.Summaries(rows.Select(r=>r.Card.ServiceId));return new{Version,RegionId=regionId,BlockId=block,Query=query,VisibleNodes=total,Offset=offset,Limit=limit,NextOffset=next?rows[^1].Card.ServiceId:null,Nodes=rows.Select(r=>Node(store,r,usage[r.Card.ServiceId])).ToArray(),Limited=false};}
 /// <summary>
 /// An ill-formed block is reported as not found. Region pages hold up to 192 nodes and block pages
 /// up to 96; the scan path runs only when the indexed page is null.
 /// </summary>
 public static object Nodes(Store store,string regionId,string? after,string? block=null,bool useIndex=true){var category=Category(regionId);if(block is not null&&!ValidBlock(block)){throw new ApiFault(404,"sphere_block_not_found","没有这个公开分块。");}var indexed=useIndex?IndexedPage(store,entry=>Region(entry)==category&&(block is null||entry.Spatial.BlockId==block),after,block is null?RegionNodeLimit:BlockNodeLimit,regionId,block,null):null;return indexed??Page(store,PublicRecords(store).Where(r=>Region(r,store)==category&&(block is null||store.PublicLayoutFor(r).Spatial.BlockId==block)),after,block is null?RegionNodeLimit:BlockNodeLimit,regionId,block,null);}
 /// <summary>
 /// The query must pass Rules.Text for 1 to 200 characters and split on spaces into 1 to 12
 /// non-empty terms.
 /// </summary>
 public static object Search(Store store,string query,string? after,bool useIndex=true){Rules.Text(query,1,200,"关键词");var terms=query.Split(' ',StringSplitOptions.RemoveEmptyEntries);if(terms.Length>12||terms.Length==0){throw new ApiFault(400,"invalid_query","请输入有效关键词。");}var indexed=useIndex?IndexedPage(store,entry=>entry.Matches(terms),after,SearchLimit,null,null,query):null;return indexed??Page(store,PublicRecords(store).Where(r=>Store.MatchSearchTerms(r,terms,true)is not null),after,SearchLimit,null,null,query);}
 /// <summary>
 /// Same counting and limit+1 scheme as Page, but over index entries, and the chosen rows are read
 /// inside the index query's own db and transaction. Enrichment and usage lookup happen after the
 /// query returns; a null selection makes the caller fall back to the scan.
 /// </summary>
 static object? IndexedPage(Store store,Func<SpatialReadIndex.Entry,bool> predicate,string? after,int limit,string? regionId,string? block,string? query){Cursor(after);var selection=store.SpatialIndex.Query((entries,db,tx)=>{var total=0;var offset=0;var ids=new List<string>();foreach(var entry in entries){if(!predicate(entry)){continue;}total++;if(after is not null&&string.CompareOrdinal(entry.Id,after)<=0){offset++;continue;}if(ids.Count<=limit){ids.Add(entry.Id);}}var next=ids.Count>limit;if(next){ids.RemoveAt(limit);}var rows=store.ReadPublicSelected(db,tx,ids.ToArray());return new Selection(rows,total,offset,next?ids[^1]:null);},false);if(selection is null){return null;}var rows=store.EnrichSelected(selection.Rows);var usage=store.Activity.Summaries(rows.Select(row=>row.Card.ServiceId));return new{Version,RegionId=regionId,BlockId=block,Query=query,VisibleNodes=selection.Total,Offset=selection.Offset,Limit=limit,NextOffset=selection.Next,Nodes=rows.Select(row=>Node(store,row,usage[row.Card.ServiceId])).ToArray(),Limited=false};}
 /// <summary>
 /// Withdrawn cards are reported as not found, the same as missing ones.
 /// </summary>
 public static object Locate(Store store,string id){if(!Rules.IdRegex().IsMatch(id)){throw new ApiFault(400,"invalid_id","名片ID格式不正确。");}var r=store.Get(id);if(r is null||r.Withdrawn){throw new ApiFault(404,"not_found","没有这份公开名片。");}return Node(store,r,store.Activity.Summary(id));}
 /// <summary>
 /// Rejects any parameter not in the allowed list and any parameter given more than once; with an
 /// empty list, every query parameter is rejected.
 /// </summary>
 internal static void AllowQuery(HttpContext c,params string[] allowed){if(c.Request.Query.Any(p=>!allowed.Contains(p.Key,StringComparer.Ordinal)||p.Value.Count!=1)){throw new ApiFault(400,"unknown_query","查询参数不支持或重复。");}}
 internal static void NoStore(HttpContext c){c.Response.Headers.CacheControl="no-store";}
 public static void Map(WebApplication app,Store store,string? previewLabel=null,SphereFactProjection? facts=null){
  // No facts parameter means the index/scan path (null); facts=1 requires a configured projection,
  // otherwise 404; any other facts value is a 400.
  SphereFactProjection? Facts(HttpContext c)=>c.Request.Query.ContainsKey("facts") ? c.Request.Query["facts"]=="1" ? facts??throw new ApiFault(404,"public_records_unavailable","固定事实读取未启用。") : throw new ApiFault(400,"invalid_projection","facts只接受1。") : null;
  // Fact responses are marked no-store and serialized with Json.Options, while the default path
  // uses the default JSON settings.
  app.MapGet("/api/v1/sphere/regions",(HttpContext c)=>{var f=Facts(c);SphereReadProjection.AllowQuery(c,f is null?[]:["facts"]);if(f is null){return Results.Json(Regions(store,previewLabel));}SphereReadProjection.NoStore(c);return Results.Json(f.Read("regions",null,c.Request,previewLabel),Json.Options);});
  app.MapGet("/api/v1/sphere/regions/{regionId}/blocks",(HttpContext c,string regionId)=>{var f=Facts(c);SphereReadProjection.AllowQuery(c,f is null?[]:["facts"]);if(f is null){return Results.Json(Blocks(store,regionId));}SphereReadProjection.NoStore(c);return Results.Json(f.Read("blocks",regionId,c.Request),Json.Options);});
  // The fact path also accepts a snapshot parameter; after and block are passed through as the
  // cursor and block filter.
  app.MapGet("/api/v1/sphere/regions/{regionId}",(HttpContext c,string regionId)=>{var f=Facts(c);SphereReadProjection.AllowQuery(c,f is null?["after","block"]:["facts","after","block","snapshot"]);if(f is null){return Results.Json(Nodes(store,regionId,c.Request.Query["after"].FirstOrDefault(),c.Request.Query["block"].FirstOrDefault()));}SphereReadProjection.NoStore(c);return Results.Json(f.Read("nodes",regionId,c.Request),Json.Options);});
  app.MapGet("/api/v1/sphere/search",(HttpContext c)=>{var f=Facts(c);SphereReadProjection.AllowQuery(c,f is null?["q","after"]:["facts","q","after","snapshot"]);if(f is null){return Results.Json(Search(store,c.Request.Query["q"].ToString(),c.Request.Query["after"].FirstOrDefault()));}SphereReadProjection.NoStore(c);return Results.Json(f.Read("search",null,c.Request),Json.Options);});
  // Locate validates the id itself; the fact path additionally allows card_version and profile_id.
  app.MapGet("/api/v1/sphere/nodes/{id}",(HttpContext c,string id)=>{var f=Facts(c);SphereReadProjection.AllowQuery(c,f is null?[]:["facts","card_version","profile_id"]);if(f is null){return Results.Json(Locate(store,id));}SphereReadProjection.NoStore(c);return Results.Json(f.Read("locate",id,c.Request),Json.Options);});
 }
}
