/*
 * Validates and normalizes the inputs of an offline discovery flow: requests, registered topics, a
 * fixed four-query plan per topic, leads and fixtures. Each entry point deserializes through Parse
 * with strict wire options and then applies field checks, turning every failure into an ApiFault,
 * mostly 400 with one 409. Request and Plan share Topic normalization, and Lead relies on Url for
 * both of its URLs. The trailing records hold HTTP resource limits and per-page results.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.RegularExpressions;
namespace DaldeLio;
/// <summary>Private wire and pure execution invariants for an automatically planned offline fixture.</summary>
public static class UnknownDiscoveryContract
{
    public const string Schema = "pelnoro.unknown-discovery.v1";
    public const string Planner = "registered-bilingual-discovery.v1";
    /// <summary>
    /// Copies the settings of DeepCardContract.Wire and additionally makes non-optional constructor
    /// parameters required, so a record missing a field fails deserialization.
    /// </summary>
    internal static readonly JsonSerializerOptions Wire = new(DeepCardContract.Wire)
    { RespectRequiredConstructorParameters = true };
    internal static void Id(string value)
    {
        // Allows 8 to 128 characters with an alphanumeric first character: "req-0001" passes,
        // "abc" fails, and null is treated as empty and fails.
        if (!Regex.IsMatch(value ?? "", "^[A-Za-z0-9][A-Za-z0-9._:-]{7,127}$")) throw new ApiFault(400, "discovery_id_invalid", "Use a bounded stable identifier, not free text.");
    }
    public static T Parse<T>(JsonElement input)
    {
        // Raw JSON is re-encoded as UTF-8 and passed to Json.ValidateBody before typed
        // deserialization; a null result is turned into a JsonException so it yields the same 400
        // fault.
        try { Json.ValidateBody(System.Text.Encoding.UTF8.GetBytes(input.GetRawText())); return JsonSerializer.Deserialize<T>(input, Wire) ?? throw new JsonException(); }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or ArgumentException) { throw new ApiFault(400, "discovery_input_invalid", "Only the fixed public minimal schema is accepted; no text, secret, private task or extra fields."); }
    }
    public static UnknownDiscoveryRequest Request(JsonElement input)
    {
        // The ID check runs before the kind checks, so a malformed ID is reported first.
        var r = Parse<UnknownDiscoveryRequest>(input); Id(r.RequestId);
        if (r.SchemaVersion != Schema || r.TaskKind is not ("unknown_discovery" or "known_url_evidence" or "maintenance_review")) throw new ApiFault(400, "discovery_task_kind", "Explicit supported work type required.");
        // Recognized but unsupported kinds get 409 rather than 400, which separates a wrong lane
        // from a malformed request.
        if (r.TaskKind != "unknown_discovery") throw new ApiFault(409, "discovery_wrong_lane", "Known-URL evidence and maintenance use the existing fixed-scope inspection lane, not unknown discovery.");
        if (r.KnownUrl != null) throw new ApiFault(400, "discovery_known_url", "Unknown discovery does not accept known source URLs.");
        // A gap trigger needs a GapId matching Rules.IdRegex, while exploration must carry no
        // GapId.
        if (r.Trigger is not ("gap" or "exploration") || (r.Trigger == "gap" && (r.GapId == null || !Rules.IdRegex().IsMatch(r.GapId))) || (r.Trigger == "exploration" && r.GapId != null)) throw new ApiFault(400, "discovery_trigger_invalid", "Use an existing public Gap or a registered exploration topic.");
        // Replaces the alias with its canonical topic, for example "scanned-text" becomes
        // "document-ocr".
        return r with { TopicId = Topic(r.TopicId) };
    }
    /// <summary>Registered taxonomy only: public Gap/topic never supplies search query, locale or keyword text.</summary>
    public static string Topic(string id) => id switch { "pdf-tables" or "document-tables" or "tables-from-pdf" => "pdf-tables", "document-ocr" or "scanned-text" => "document-ocr", "image-resize" or "image-delivery" or "image-conversion" => "image-delivery", _ => throw new ApiFault(400, "discovery_topic_unknown", "Only registered topics are accepted, never arbitrary queries or condition values.") };
    /// <summary>
    /// Topic throws on unknown input, so the final branch is reached only for "document-ocr". Every
    /// plan has query-0 through query-3 with the same final value 5, which matches the IDs and the
    /// five-lead cap that Fixture accepts.
    /// </summary>
    public static UnknownDiscoveryQuery[] Plan(string topic) => Topic(topic) == "image-delivery" ? [
        new("query-0", "public_web_catalog", "en", "image", 5), new("query-1", "package_registry_catalog", "en", "image resize convert", 5),
        new("query-2", "public_web_catalog", "zh", "图像处理", 5), new("query-3", "package_registry_catalog", "zh", "图像 尺寸 转换", 5)] : (Topic(topic) == "pdf-tables" ? [
        new("query-0", "public_web_catalog", "zh", "PDF 表格提取 本地工具", 5), new("query-1", "package_registry_catalog", "en", "PDF table extraction CLI SDK", 5),
        new("query-2", "public_web_catalog", "en", "extract tables PDF API online", 5), new("query-3", "package_registry_catalog", "zh", "PDF 转表格 软件包", 5)] : [
        new("query-0", "public_web_catalog", "zh", "扫描文档 OCR 本地工具", 5), new("query-1", "package_registry_catalog", "en", "document OCR CLI SDK", 5),
        new("query-2", "public_web_catalog", "en", "scanned document OCR API online", 5), new("query-3", "package_registry_catalog", "zh", "扫描文本识别 软件包", 5)]);
    public static string Url(string? value)
    {
        // Null is rejected before PublicUrl runs. Names under ".localhost" are refused
        // case-insensitively, and the absolute URI is then normalized through CatalogStore.
        if (value == null) throw new ApiFault(400, "discovery_url_invalid", "A public source URL is required.");
        var u = PublicContributionValidation.PublicUrl(value);
        if (u.DnsSafeHost.EndsWith(".localhost", StringComparison.OrdinalIgnoreCase)) throw new ApiFault(400, "discovery_local_host", "Localhost names are not public source syntax.");
        return CatalogStore.NormalizeUrl(u.AbsoluteUri);
    }
    public static DiscoveryLead Lead(JsonElement input)
    {
        var r = Parse<DiscoveryLead>(input);
        // Maps registered aliases to a canonical capability, for example "table-extraction"
        // becomes "extract_tables"; any other value throws.
        string cap = r.Capability switch { "extract_tables" or "table-extraction" or "表格提取" => "extract_tables", "ocr" or "text-recognition" or "文字识别" => "ocr", "image_transform" or "image-delivery" or "image-resize" => "image_transform", _ => throw new ApiFault(400, "discovery_capability_unknown", "Only registered capability aliases may be normalized.") };
        // Component must be 1 to 64 characters and SourceVersion 1 to 40 characters, and only the
        // version allows '+'. Null counts as empty and fails.
        if (!Regex.IsMatch(r.Component ?? "", "^[A-Za-z0-9][A-Za-z0-9._-]{0,63}$") || !Regex.IsMatch(r.SourceVersion ?? "", "^[A-Za-z0-9][A-Za-z0-9._+-]{0,39}$")) throw new ApiFault(400, "discovery_scope_invalid", "Explicit bounded component and version or unresolved marker required.");
        // The literal "unresolved" passes through unchanged; any other supplier value goes through
        // Url, so null throws.
        return r with { Url = Url(r.Url), SupplierUrl = r.SupplierUrl == "unresolved" ? "unresolved" : Url(r.SupplierUrl), Capability = cap };
    }
    public static DiscoveryFixture Fixture(JsonElement input)
    {
        // Size is checked on the raw text before parsing; 131,072 bytes is 128 KiB.
        if (System.Text.Encoding.UTF8.GetByteCount(input.GetRawText()) > 131_072) throw new ApiFault(400, "discovery_fixture_budget", "Offline fixture exceeds128KiB.");
        var f = Parse<DiscoveryFixture>(input);
        // Allows at most four queries with distinct IDs, at most five leads each, and
        // "unavailable" only with zero leads; an empty Queries array passes.
        if (f.SchemaVersion != "pelnoro.discovery-fixture.v1" || f.Queries == null || f.Queries.Length > 4 || f.Queries.Any(q => q == null || q.QueryId is not ("query-0" or "query-1" or "query-2" or "query-3") || q.Leads == null || q.Leads.Length > 5 || q.Outcome is not ("ok" or "unavailable") || (q.Outcome == "unavailable" && q.Leads.Length != 0)) || f.Queries.Select(q => q.QueryId).Distinct().Count() != f.Queries.Length) throw new ApiFault(400, "discovery_fixture_invalid", "Fixture must obey the4-query/5-raw-leads adapter contract; no real transport is configured.");
        return f;
    }
}
/// <summary>
/// Defaults are 5 attempts, 2 MiB decoded, 20 seconds wall time and 24 hours cooldown. Validate
/// requires positive limits and a wall time that fits in int milliseconds, while a zero cooldown is
/// allowed.
/// </summary>
public sealed record UnknownDiscoveryHttpLimits { public int MaximumHttpAttempts { get; init; } = 5; public int MaximumDecodedBytes { get; init; } = 2_097_152; public TimeSpan MaximumWall { get; init; } = TimeSpan.FromSeconds(20); public TimeSpan Cooldown { get; init; } = TimeSpan.FromHours(24); internal void Validate() { if (MaximumHttpAttempts < 1 || MaximumDecodedBytes < 1 || MaximumWall <= TimeSpan.Zero || MaximumWall.TotalMilliseconds > int.MaxValue || Cooldown < TimeSpan.Zero) throw new ArgumentException("Positive discovery resource limits and nonnegative cooldown required."); } }
public sealed record DiscoveryHttpItem(string RawSha256, DiscoveryLead Lead, string Rejection);
/// <summary>
/// UnprocessedRaw defaults to 0 when it is not supplied.
/// </summary>
public sealed record DiscoveryHttpPage(PublicSourceRead Read, DiscoveryHttpItem[] Items, string NextUrl, bool Complete, string Reason, int UnprocessedRaw = 0);
