/*
 * Validates public-source catalog drafts, reduces them to a canonical form and stages per-actor
 * import previews in SQLite. The constructor builds the schema in one transaction, so a version
 * mismatch or a failed claims or cooperation setup commits nothing. Preview checks the caller and
 * batch limits, then either replays the stored preview for the same actor and batch key or
 * normalizes each item. Each normalized item is matched to a listing by its source locator,
 * compared with stored metadata and checked against ownership and version rules. Item faults
 * become rejected entries, and the preview is saved for 24 hours in the same transaction.
 */
using System.Data.Common;
using System.Globalization;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;
namespace DaldeLio;
public sealed partial class CatalogStore
{
    readonly object matchPumpGate=new();
    readonly object proposalPumpLock=new();
    /// <summary>
    /// Every statement uses the constructor's single transaction, and disposing it without Commit
    /// undoes all of them.
    /// </summary>
    public CatalogStore(Store store,int maxServices){this.store=store;this.maxServices=maxServices;using var c=store.Open();using var t=c.BeginTransaction();
         Run(c,t,"CREATE TABLE IF NOT EXISTS catalog_meta(version INTEGER NOT NULL)");
         var version=Scalar(c,t,"SELECT version FROM catalog_meta LIMIT 1");
         // A null version means the meta table was just created or is empty; any stored value
         // other than 1 aborts before a row is written.
         if(version is not null && Convert.ToInt32(version)!=1)throw new InvalidOperationException("Unsupported catalog schema; original database preserved.");
         // Inserts the version row only when the table is empty, so repeated construction keeps
         // exactly one row.
         Run(c,t,"INSERT INTO catalog_meta SELECT 1 WHERE NOT EXISTS(SELECT 1 FROM catalog_meta)");
         // The unique locator_key gives one listing per source item, and UNIQUE(actor,batch_key)
         // backs the replay check in Preview.
         Run(c,t,"""
CREATE TABLE IF NOT EXISTS catalog_listings(service_id TEXT PRIMARY KEY REFERENCES services(id),locator_key TEXT NOT NULL UNIQUE,
 body_json TEXT NOT NULL CHECK(json_valid(body_json)),record_owner TEXT NOT NULL,provider_subject TEXT,
 ownership_state TEXT NOT NULL DEFAULT 'unclaimed' CHECK(ownership_state IN('unclaimed','pending','claimed')),
 confirmed_fields_json TEXT NOT NULL DEFAULT '[]',revision INTEGER NOT NULL);
CREATE TABLE IF NOT EXISTS catalog_revisions(service_id TEXT NOT NULL REFERENCES catalog_listings(service_id),revision INTEGER NOT NULL,
 body_json TEXT NOT NULL,editor TEXT NOT NULL,at TEXT NOT NULL,PRIMARY KEY(service_id,revision));
CREATE TABLE IF NOT EXISTS catalog_imports(preview_id TEXT PRIMARY KEY,actor TEXT NOT NULL,batch_key TEXT NOT NULL,digest TEXT NOT NULL,
 preview_json TEXT NOT NULL,expires_ms INTEGER NOT NULL,applied_json TEXT,selection_digest TEXT,UNIQUE(actor,batch_key));
""");InitializeClaims(c,t);InitializeCooperations(c,t);t.Commit();}
    /// <summary>
    /// Lowercase hex SHA-256 of the UTF-8 text, always 64 characters, so callers can slice fixed
    /// prefixes such as [..24].
    /// </summary>
    static string Hash(string text)=>Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();
    internal static string Id(string prefix)=>prefix+Guid.NewGuid().ToString("N");
    internal static string Encode(object value)=>Json.String(value);
    /// <summary>
    /// Throws when the JSON deserializes to null, for example the literal "null", instead of
    /// returning null.
    /// </summary>
    internal static T Decode<T>(string value)=>System.Text.Json.JsonSerializer.Deserialize<T>(value,Json.Options)??throw new InvalidOperationException("Invalid catalog storage.");
    /// <summary>
    /// Commands must carry the open transaction; Microsoft.Data.Sqlite rejects a command without it
    /// while the connection has a pending transaction.
    /// </summary>
    internal static void Run(SqliteConnection db,SqliteTransaction tx,string sql,params(string name,object value)[] values){using var c=Store.Cmd(db,sql,values);c.Transaction=tx;c.ExecuteNonQuery();}
    /// <summary>
    /// ExecuteScalar gives null when no row matches, and DBNull is mapped to null too, so callers
    /// test a single null case.
    /// </summary>
    internal static object? Scalar(SqliteConnection db,SqliteTransaction tx,string sql,params(string name,object value)[] values){using var c=Store.Cmd(db,sql,values);c.Transaction=tx;var v=c.ExecuteScalar();return v is DBNull?null:v;}
    internal static ApiFault Fault(string code,string message,int status=400)=>new(status,code,message);
    /// <summary>
    /// Accepts 16 to 100 characters of ASCII letters, digits or hyphens; anything else is a 401.
    /// </summary>
    internal static void Subject(string actor){if(actor.Length<16||actor.Length>100||actor.Any(c=>!char.IsAsciiLetterOrDigit(c)&&c!='-'))throw Fault("catalog_subject_required","需要当前浏览器受保护会话。",401);}
    public static string NormalizeUrl(string? value)
    {
        if(value is null||value.Length<8||value.Length>2000||value.Any(char.IsControl)||!Uri.TryCreate(value,UriKind.Absolute,out var uri)||uri.Scheme is not("https"or"http")||uri.UserInfo.Length!=0||uri.Fragment.Length!=0||uri.IsLoopback||!uri.Host.Contains('.')||uri.Host.EndsWith(".local",StringComparison.OrdinalIgnoreCase)||IPAddressLike(uri.Host))
             throw Fault("catalog_url_invalid","只接受不含凭据的公开HTTP(S)原营业链接；网站不代取网页。");
        // Names are unescaped and lowercased before matching, so "Token" and "token" match alike;
        // a secret name or signing prefix rejects the whole URL, names in Tracking are dropped,
        // and other pairs keep their order and encoding.
        var kept=new List<string>();foreach(var pair in uri.Query.TrimStart('?').Split('&',StringSplitOptions.RemoveEmptyEntries)){var name=Uri.UnescapeDataString(pair.Split('=',2)[0]).ToLowerInvariant();if(SecretParameters.Contains(name)||name.StartsWith("x-amz-",StringComparison.Ordinal)||name.StartsWith("x-goog-",StringComparison.Ordinal))throw Fault("catalog_secret_url","请移除带私人凭据或签名的链接。");if(!Tracking.Contains(name))kept.Add(pair);}
        // Rebuilds scheme, host, non-default port and path, plus only the kept query pairs; the
        // "?" is omitted when none remain.
        return uri.GetLeftPart(UriPartial.Authority)+uri.AbsolutePath+(kept.Count==0?"":"?"+string.Join('&',kept));
    }
    static bool IPAddressLike(string host)=>System.Net.IPAddress.TryParse(host,out _);
    /// <summary>
    /// Null or more than count entries fails; the result is deduplicated and ordinally sorted, so
    /// ["b","a","b"] becomes ["a","b"].
    /// </summary>
    static string[] Texts(string[]?values,int count,int length){if(values is null||values.Length>count)throw Fault("catalog_list_limit","公开列表超出范围。");foreach(var value in values)Rules.Text(value,1,length,"公开字段");return values.Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal).ToArray();}
    /// <summary>
    /// AllowDecimalPoint admits no sign, grouping or exponent; "12.5" becomes "12.50", while
    /// "1.234" fails the two-decimal round trip.
    /// </summary>
    static string? Amount(string? value){if(value is null)return null;if(!decimal.TryParse(value,NumberStyles.AllowDecimalPoint,CultureInfo.InvariantCulture,out var parsed)||parsed<0||parsed>100000000||decimal.Round(parsed,2)!=parsed)throw Fault("catalog_price_invalid","参考价格需要不超过两位小数的非负金额。");return parsed.ToString("0.00",CultureInfo.InvariantCulture);}    
    static CatalogPrice Price(CatalogPrice p)
    {
        if(p is null||p.Type is not("unknown"or"needs_quote"or"source_reference"or"provider_quote"))throw Fault("catalog_price_invalid","价格口径不支持。");
        var amount=Amount(p.Amount);var minimum=Amount(p.Minimum);var maximum=Amount(p.Maximum);
        // Unknown or quoted prices carry no amounts; the other types need a listed currency, a
        // unit, and either one amount or a full minimum-maximum range, so "5.00" to "3.00" fails.
        if(p.Type is "unknown"or"needs_quote"){if(amount!=null||minimum!=null||maximum!=null)throw Fault("catalog_unknown_price","未知或询价不能填零或伪金额。");}
        else{if(p.Currency is not("CNY"or"USD"or"EUR"or"GBP"or"HKD")||string.IsNullOrWhiteSpace(p.Unit)||(amount is null&&(minimum is null||maximum is null))||(amount is not null&&(minimum!=null||maximum!=null))||(minimum!=null&&decimal.Parse(minimum,CultureInfo.InvariantCulture)>decimal.Parse(maximum!,CultureInfo.InvariantCulture)))throw Fault("catalog_price_invalid","参考价格需匹配的币种、单位和金额或范围。");}
        // A null unit or condition is checked as empty text.
        Rules.Text(p.Unit??"",0,50,"价格单位");Rules.Text(p.Conditions??"",0,500,"价格条件");
        if(p.ValidUntil is {}until&&p.ObservedAt is {}observed&&until<=observed)throw Fault("catalog_price_expiry","价格期限必须晚于观察时间。");
        // Stores the canonical two-decimal strings in place of the caller's text.
        return p with{Amount=amount,Minimum=minimum,Maximum=maximum};
    }
    static CatalogItem Normalize(CatalogItem item)
    {
        if(item is null)throw Fault("catalog_item_invalid","草稿不能为空。");
        // Measures the serialized draft before any field checks, with a limit of 32768 bytes.
        if(Encoding.UTF8.GetByteCount(Encode(item))>32768)throw Fault("catalog_item_limit","每张草稿最多32KiB。",413);
        Rules.Text(item.SourceItemKey,1,180,"来源项键");Rules.Text(item.Title,2,80,"标题");Rules.Text(item.Description,5,5000,"说明");Rules.Text(item.DisplayName,1,100,"显示名称");
        if(item.ObservedAt==default||item.ExpectedVersion<0)throw Fault("catalog_source_date","需要明确来源观察日期和正确版本。");
        if(item.AccessMode is not("contact_only"or"existing_node")||item.DataOrigin is not("synthetic_fixture"or"operator_test"or"real"))throw Fault("catalog_access_mode","需要明确资料来源范围。");
        var source=NormalizeUrl(item.SourceUrl);var contact=NormalizeUrl(item.ContactEntry);
        // Fallback source id: "source-" plus the first 24 hex digits of the normalized source
        // URL's hash.
        var derived="source-"+Hash(source)[..24];
        // Allowlist of field paths that a provenance entry may claim.
        string[]fields=["title","description","categories","regions","contact_entry","price_info","availability","stock_info","declared_constraints"];
        if(item.Provenance is null||item.PriceInfo is null)throw Fault("catalog_item_invalid","来源和价目字段不能为null。");
        // An empty provenance list becomes one not_checked source covering every allowed field at
        // the item's observation time.
        var provenance=item.Provenance.Length==0?new CatalogSource[]{new(derived,source,item.ObservedAt,fields,"not_checked")}:item.Provenance;
        if(provenance.Length>8)throw Fault("catalog_source_limit","来源过多。");
        if(provenance.Any(p=>p is null)||provenance.Select(p=>p.SourceId).Distinct(StringComparer.Ordinal).Count()!=provenance.Length)throw Fault("catalog_source_invalid","来源标识须唯一。");
        // The NormalizeUrl result is discarded here; the stored URL is normalized again when the
        // item is rebuilt.
        foreach(var p in provenance){Rules.Text(p.SourceId,1,100,"来源标识");if(p.ObservedAt==default||p.LastCheckResult is not("not_checked"or"available"or"changed"or"unavailable")||p.FieldPaths is null||p.FieldPaths.Length>fields.Length||p.FieldPaths.Any(f=>!fields.Contains(f)))throw Fault("catalog_source_invalid","来源只能覆盖已允许的公开字段。");NormalizeUrl(p.Url);}
        var availability=item.Availability??throw Fault("catalog_availability","状态资料无效。");var stock=item.StockInfo??throw Fault("catalog_stock","库存资料无效。");
        // Status must be a Statuses key; "unknown" requires at least one of ObservedAt, ValidUntil
        // or SourceId to be missing, and every other status requires all three.
        if(!Rules.Statuses.ContainsKey(availability.Status)||availability.Status=="unknown"!=(availability.ObservedAt is null||availability.ValidUntil is null||availability.SourceId is null))throw Fault("catalog_availability","非未知状态需要独立来源和有效期。");
        // Quantity must be 0 to 1000000000; an absent quantity forbids date, source and unit, and
        // a present one requires all four.
        if(stock.Quantity is {} q&&(q<0||q>1000000000)||(stock.Quantity is null?stock.ObservedAt!=null||stock.ValidUntil!=null||stock.SourceId!=null||!string.IsNullOrWhiteSpace(stock.Unit):stock.ObservedAt is null||stock.ValidUntil is null||stock.SourceId is null||string.IsNullOrWhiteSpace(stock.Unit)))throw Fault("catalog_stock","已知库存需要独立来源、单位和期限。");
        if(availability.ValidUntil is {}availableUntil&&availability.ObservedAt is {}availableObserved&&availableUntil<=availableObserved||stock.ValidUntil is {}stockUntil&&stock.ObservedAt is {}stockObserved&&stockUntil<=stockObserved)throw Fault("catalog_dynamic_expiry","状态及库存有效期须晚于各自观察日期。");
        // A source_reference price without its own source or date inherits the first provenance
        // entry, in caller order, and the item's ObservedAt.
        var price=Price(item.PriceInfo);if(price.Type=="source_reference")price=price with{SourceId=price.SourceId??provenance[0].SourceId,ObservedAt=price.ObservedAt??item.ObservedAt};
        // Every source id referenced by availability, stock or price must exist in provenance.
        foreach(var sourceRef in new[]{availability.SourceId,stock.SourceId,price.SourceId})if(sourceRef is not null&&!provenance.Any(p=>p.SourceId==sourceRef))throw Fault("catalog_source_reference","动态事实或价格引用了不存在的来源。");
        var constraints=item.DeclaredConstraints??throw Fault("catalog_constraints","条件格式无效。");
        // Allows at most 12 constraints with the listed keys, and values must be JSON scalars.
        if(constraints.Count>12||constraints.Any(p=>p.Key is not("region"or"minimum_order_quantity"or"delivery_days"or"material"or"format"or"delivery_mode")||p.Value.ValueKind is JsonValueKind.Array or JsonValueKind.Object or JsonValueKind.Null))throw Fault("catalog_constraints","只接受本轮公开条件，不接受任意代码或对象。");
        // Measures the raw JSON text, so string quotes count towards the 250 characters.
        foreach(var value in constraints.Values){if(value.GetRawText().Length>250)throw Fault("catalog_constraints","条件内容过长。");}
        // Quantity keys need whole numbers 0 to 1000000000, so a delivery_days value of 3.5 fails
        // TryGetInt64; the other keys need strings, so true is rejected.
        foreach(var cell in constraints){if(cell.Value.ValueKind!=JsonValueKind.Null&&(cell.Key is "minimum_order_quantity"or"delivery_days"?cell.Value.ValueKind!=JsonValueKind.Number||!cell.Value.TryGetInt64(out var quantity)||quantity<0||quantity>1000000000:cell.Value.ValueKind!=JsonValueKind.String))throw Fault("catalog_constraints","数量和交期需非负整数，其余条件需文本或未知。");}
        // Canonical ordering here lets Preview decide no_change by comparing encoded JSON with
        // stored metadata.
        return item with{SourceUrl=source,ContactEntry=contact,Categories=Texts(item.Categories,12,60),Regions=Texts(item.Regions,12,80),PriceInfo=price,Provenance=provenance.Select(p=>p with{Url=NormalizeUrl(p.Url),FieldPaths=p.FieldPaths.Distinct().Order(StringComparer.Ordinal).ToArray()}).OrderBy(p=>p.SourceId,StringComparer.Ordinal).ToArray(),DeclaredConstraints=new(constraints,StringComparer.Ordinal)};
    }
    /// <summary>
    /// The newline keeps the boundary between URL and item key, so differently split pairs hash
    /// differently.
    /// </summary>
    static string Locator(CatalogItem item)=>Hash(item.SourceUrl+'\n'+item.SourceItemKey);
    public CatalogPreview Preview(string actor,CatalogImport batch)
    {
        Subject(actor);Rules.Text(batch.BatchKey,1,100,"批次键");
        if(batch.Items is null||batch.Items.Length is<1 or>50||Encoding.UTF8.GetByteCount(Encode(batch))>1048576)throw Fault("catalog_batch_limit","每批1—50张，总计最多1MiB。",413);
        // The digest covers the raw batch before normalization, so any byte-level change in the
        // request counts as different content.
        var digest=Hash(Encode(batch));using var db=store.Open();using var tx=db.BeginTransaction();
        // The same actor and key returns the stored preview without re-evaluating; different
        // content is 409, and an expired row keeps blocking the key with a 409.
        using(var existing=Store.Cmd(db,"SELECT digest,preview_json,expires_ms FROM catalog_imports WHERE actor=$a AND batch_key=$k",("$a",actor),("$k",batch.BatchKey))){existing.Transaction=tx;using var r=existing.ExecuteReader();if(r.Read()){if(r.GetString(0)!=digest)throw Fault("catalog_idempotency_conflict","同一批次键内容不同。",409);if(r.GetInt64(2)<=DateTimeOffset.UtcNow.ToUnixTimeMilliseconds())throw Fault("catalog_preview_expired","草稿过期，请重新预览。",409);return Decode<CatalogPreview>(r.GetString(1));}}
        var items=new List<CatalogPreviewItem>();var locators=new HashSet<string>(StringComparer.Ordinal);var services=new HashSet<string>(StringComparer.Ordinal);
        // ApiFaults become rejected entries so one bad item does not sink the batch; other
        // exceptions escape and roll back.
        for(var i=0;i<batch.Items.Length;i++)try{
            var item=Normalize(batch.Items[i]);var locator=Locator(item);if(!locators.Add(locator))throw Fault("catalog_duplicate_source","同批重复来源项。");
            // Service id comes from the existing locator mapping, then the item's own id, then
            // "lead-" plus 24 locator hex digits; a supplied id must match the mapping.
            var service=Scalar(db,tx,"SELECT service_id FROM catalog_listings WHERE locator_key=$l",("$l",locator)) as string??item.ServiceId??"lead-"+locator[..24];if(item.ServiceId is not null&&item.ServiceId!=service||!Rules.IdRegex().IsMatch(service))throw Fault("catalog_identity_conflict","来源项与服务编号不一致。",409);if(!services.Add(service))throw Fault("catalog_duplicate_service","同批不能重复变更一张名片。");
            var old=ReadExisting(db,tx,service);var version=old?.Version??0;var rev=old?.CatalogRevision??0;
            // For a new listing the restriction check uses EditorProvider as provider.
            if(old is not null&&old.Withdrawn||Store.IsRestricted(db,tx,service,old?.Provider??EditorProvider))throw Fault("catalog_listing_unavailable","已撤下或受限制的名片不会由导入复活。",409);
            if(old?.Metadata is {} oldMetadata&&Locator(Decode<CatalogItem>(oldMetadata))!=locator)throw Fault("catalog_source_identity_changed","修改原来源项标识需单独核对，不能隐式合并另一商家。",409);
            // ExpectedVersion is zeroed so the caller's version cannot cause a diff; unchanged
            // items skip the version check, and new ones must expect 0.
            var normalized=item with{ServiceId=service,ExpectedVersion=0};var noop=old?.Metadata==Encode(normalized);if(old is not null&&!noop&&item.ExpectedVersion!=version)throw new ApiFault(409,"version_conflict","请先读取当前名片版本。",version,null);if(old is null&&item.ExpectedVersion!=0)throw Fault("version_conflict","新名片期望版本须为零。",409);
            // A listing not owned by the editor keeps its card title and description; imports may
            // only match them.
            if(old is not null&&!EditorOwned(old)&&Decode<Card>(old.Card).Title!=item.Title||old is not null&&!EditorOwned(old)&&Decode<Card>(old.Card).Description!=item.Description)throw Fault("catalog_signed_body_preserved","已有提供者名片正文须由原发布者修订；这里仅添加来源旁挂。",400);
            if(item.AccessMode=="existing_node"&&!NativeExecutable(db,tx,service))throw Fault("catalog_no_node","需要原登记中的机器入口和执行方式；签名或联系网址本身不是执行接口。",400);
            // Price accepts provider_quote, but imports always reject it.
            if(item.PriceInfo.Type=="provider_quote")throw Fault("catalog_provider_quote_unconfirmed","公开整理不能冒称提供者当前报价。",400);
            var change=old is null?"create":noop?"no_change":"update";var oldItem=old?.Metadata is {} m?Decode<CatalogItem>(m):null;
            // Lists top-level properties whose raw JSON differs; for a new listing every property
            // is listed, and the null check stops probing the null old element.
            var oldArray=JsonSerializer.SerializeToElement(oldItem,Json.Options);var newArray=JsonSerializer.SerializeToElement(normalized,Json.Options);var fieldChanges=newArray.EnumerateObject().Where(p=>oldItem is null||!oldArray.TryGetProperty(p.Name,out var before)||before.GetRawText()!=p.Value.GetRawText()).Select(p=>p.Name).ToArray();
            items.Add(new(i,change,service,version,rev,fieldChanges,item.DataOrigin=="real"?["真实来源尚未获准发布，只保留草稿。"]:["明确虚构/运营测试资料，不计真实成交。"],null,normalized,oldItem));
        }catch(ApiFault fault){items.Add(new(i,"rejected","",0,0,[],[],fault.Code+": "+fault.Message,null,null));}
        // Expiry is 24 hours after creation, matching the millisecond column checked on replay.
        var preview=new CatalogPreview(Id("preview-"),digest,DateTimeOffset.UtcNow.AddHours(24),items.ToArray());
        // applied_json and selection_digest stay null at this stage.
        Run(db,tx,"INSERT INTO catalog_imports(preview_id,actor,batch_key,digest,preview_json,expires_ms) VALUES($id,$actor,$key,$digest,$json,$expires)",("$id",preview.PreviewId),("$actor",actor),("$key",batch.BatchKey),("$digest",digest),("$json",Encode(preview)),("$expires",preview.ExpiresAt.ToUnixTimeMilliseconds()));
        tx.Commit();return preview;
    }
    /// <summary>
    /// Editor-owned means non-native, provided by EditorProvider, with catalog metadata and a
    /// public_lead card origin.
    /// </summary>
    static bool EditorOwned(Existing current)=>!current.Native&&current.Provider==EditorProvider&&current.Metadata is not null&&Decode<Card>(current.Card).OriginKind=="public_lead";
}
