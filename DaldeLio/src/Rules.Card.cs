namespace DaldeLio;

public static partial class Rules
{
 public sealed record ContentPolicySpec(string PolicyVersion,bool MediaAccepted,bool TextReviewed,string[] ProhibitedCategories,
  bool ManualPrecheck,string Coverage,string Disposition,int ReviewFeeMinor,string OwnerRemedy);

 static readonly string[] EntryKinds=["none","web","api","contact"];
 static readonly string[] PriceModes=["quote","free","fixed","metered"];
 static readonly string[] Currencies=["CNY","USD","EUR","GBP","HKD"];
 static void Lines(string[]? xs,int maxItems,int maxLength,string label)
 { if (xs is null || xs.Length>maxItems) Fail("invalid_list",label+"数量超出限制。");
  foreach (var x in xs) Text(x,1,maxLength,label); }
 /// <summary>
 /// The site's field rules for a human listing card: its id and provider must be the ones being
 /// written, limits follow the publishing form. A signed projection carries its status in the
 /// separate signed availability record, so only legacy cards check the status fields here.
 /// </summary>
 public static void Validate(Card c,string issuer,string id,string baseUrl,bool projection=false)
 {
  if (!IdRegex().IsMatch(id) || c.ServiceId!=id) Fail("invalid_service_id","服务标识不合法或与请求不符。");
  if (!IdRegex().IsMatch(issuer) || c.ProviderId!=issuer) Fail("invalid_provider","提供者标识不合法或与发布身份不符。");
  Text(c.Title,2,80,"标题"); Text(c.Summary,5,260,"简介"); Text(c.Description,0,5000,"说明");
  Text(c.ProviderName,1,100,"提供者名称"); Text(c.ExecutionProvider,1,100,"执行方");
  if (c.AuthorName is not null) Text(c.AuthorName,1,100,"作者");
  if (c.WorkId is not null) Text(c.WorkId,1,120,"作品标识");
  if (c.Category=="all" || !Categories.ContainsKey(c.Category)) Fail("invalid_category","类别不合法。");
  if (!Runtimes.ContainsKey(c.RuntimeKind)) Fail("invalid_runtime","运行方式不合法。");
  Lines(c.Tags,20,60,"标签"); Lines(c.RepresentativeQueries,20,200,"代表性问题");
  Lines(c.Inputs,20,300,"输入"); Lines(c.Outputs,20,300,"输出"); Lines(c.Limitations,20,500,"限制");
  Lines(c.Permissions,20,200,"权限"); Lines(c.PaymentMethods,10,100,"付款方式");
  Text(c.DataPolicy,1,1200,"数据说明"); Text(c.Protection,1,1000,"保障说明"); Text(c.AvailabilityNote,0,500,"状态说明");
  if (!EntryKinds.Contains(c.EntryKind)) Fail("invalid_entry","入口类型不合法。");
  // An entry kind other than none needs its address; none carries no address.
  if ((c.EntryKind=="none")!=string.IsNullOrWhiteSpace(c.EntryUrl)) Fail("invalid_entry","入口类型与入口网址不一致。");
  Url(c.EntryUrl,baseUrl); Url(c.SourceUrl,baseUrl);
  var p=c.Pricing;
  if (p is null || !PriceModes.Contains(p.Mode)) Fail("invalid_price","计价方式不合法。");
  // A fixed price needs a positive amount in a listed currency, free is zero or unstated, a quote
  // states no amount, and a metered rate is either unstated or a positive amount.
  bool priced=p.AmountMinor is > 0 and <= 9_000_000_000_000 && Currencies.Contains(p.Currency);
  if (p.Mode switch { "fixed"=>!priced, "free"=>p.AmountMinor is not (null or 0), "quote"=>p.AmountMinor is not null, _=>p.AmountMinor is not null && !priced })
   Fail("invalid_price","价格与计价方式不一致。");
  Text(p.Unit,1,50,"计价单位"); Text(p.Includes,0,500,"包含"); Text(p.Excludes,0,500,"另计");
  if (p.Formula is not null) Text(p.Formula,1,600,"计价公式");
  if (p.ValidUntil is not null && !DateTimeOffset.TryParse(p.ValidUntil,out _)) Fail("invalid_price","价目有效期不合法。");
  if (!projection) Status(c.Availability,c.StatusTtlSeconds,c.Capacity,c.QueueMinutesMin,c.QueueMinutesMax);
 }
}
