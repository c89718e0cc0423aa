/*
 * Builds, checks and reads fixed search pages from two public catalogues (the MCP server registry
 * name search and the npm package search), then turns each returned entry into a hashed, validated
 * discovery lead. InitialUrl defines the only allowed URL for a query and topic. RequireSearchUrl
 * holds every requested, redirected or continuation URL to that shape. ReadPageAsync checks the
 * URL, reads it through the shared reader, checks the final URL again, parses the body and derives
 * the next page URL. NextCompletedNpmPage advances the npm offset, and DiscoveryHttpAttempt
 * records one reserved request's byte budget and outcome.
 */
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace DaldeLio;

/// <summary>
/// One request slot: the byte allowance is reserved up front, and later copies made with init fill
/// in the status, confirmed bytes, hash and outcome, which starts as "reserved".
/// </summary>
public sealed record DiscoveryHttpAttempt(
    int Ordinal, string QueryId, string Url, int ByteAllowance, DateTimeOffset ReservedAt)
{
    public int DecodedBytes { get; init; }
    public int? HttpStatus { get; init; }
    public string Outcome { get; init; } = "reserved";
    public string? Error { get; init; }
    public bool BytesConfirmed { get; init; }
    public string? RedirectUrl { get; init; }
    public string? DocumentSha256 { get; init; }
    public DateTimeOffset? CompletedAt { get; init; }
    /// <summary>
    /// These three fields are left out of serialized JSON while null, so attempts that are not
    /// search pages keep their plain shape.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public bool? SearchPageConsumed { get; init; }
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public string? NextSearchUrl { get; init; }
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public PublicSourceFailureDiagnostic? FailureDiagnostic { get; init; }
    /// <summary>Confirmed decoded bytes, else the whole reserved allowance.</summary>
    public long DecodedBytesCharged => BytesConfirmed ? DecodedBytes : ByteAllowance;
    public bool DecodedDataboxVerified => BytesConfirmed;
    /// <summary>A status arrived only through a connection whose address passed the public check.</summary>
    public bool PublicIpVerified => HttpStatus is not null;
}

/// <summary>Deliberately unscored capture of two independent public web-search
/// catalogues.</summary>
public sealed class UnknownDiscoveryHttpAdapter : IDisposable
{
    /// <summary>
    /// The only network path; Dispose releases it when it is disposable.
    /// </summary>
    private readonly IPublicDetailedSourceReader reader;
    public bool SocketFreeFixture { get; }
    /// <summary>
    /// The site origin reported in receipts, when the command names one.
    /// </summary>
    public string? Origin { get; }

    public UnknownDiscoveryHttpAdapter()
    {
        reader = new PublicSourceReader();
    }
    public UnknownDiscoveryHttpAdapter(Uri origin, DiscoveryRunOptions options) : this()
    {
        Origin = origin.GetLeftPart(UriPartial.Authority);
    }
    public void Dispose() => (reader as IDisposable)?.Dispose();
    /// <summary>
    /// Uses a caller-supplied transport over the socket handler and marks the adapter as a fixture;
    /// Origin stays null here.
    /// </summary>
    public UnknownDiscoveryHttpAdapter(Func<SocketsHttpHandler, HttpMessageHandler> transportFactory)
    {
        reader = new PublicSourceReader(transportFactory);
        SocketFreeFixture = true;
    }

    private static string Hash(string value) =>
        Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(value)));
    /// <summary>
    /// Yields a string only for a JSON string value; numbers, objects, arrays and JSON null give
    /// null.
    /// </summary>
    private static string? Text(JsonNode? node) =>
        node is JsonValue value && value.TryGetValue<string>(out var text) ? text : null;
    /// <summary>
    /// "image-delivery" is matched first, so it uses the caller's terms for both sources. Other
    /// registry topics use a fixed keyword by language: for example, "pdf-tables" with "en" gives
    /// "pdf", while other languages get a fixed non-English term.
    /// </summary>
    private static string Term(UnknownDiscoveryQuery query, string topic) =>
        topic switch
        {
            "image-delivery" => query.Terms,
            _ when query.SourceContract != "public_web_catalog" => query.Terms,
            "pdf-tables" => query.Language == "en" ? "pdf" : "表格提取",
            _ => query.Language == "en" ? "ocr" : "文字识别"
        };
    public string InitialUrl(UnknownDiscoveryQuery query, string topic)
    {
        topic = UnknownDiscoveryContract.Topic(topic);
        var term = Term(query, topic);
        // Length is counted in Unicode runes after trimming, so "ab" is rejected and "pdf" passes;
        // npm terms skip this check.
        if (query.SourceContract == "public_web_catalog"
            && (string.IsNullOrWhiteSpace(term) || term.Trim().EnumerateRunes().Count() < 3))
            throw new ApiFault(400, "discovery_registry_search_invalid",
                "Registry name search requires at least three Unicode characters; no unfiltered listing or HTTP request sent.");
        var encoded = Uri.EscapeDataString(term);
        // Both sources ask for five results; npm starts at offset 0, and the registry starts with
        // no cursor.
        return query.SourceContract switch
        {
            "public_web_catalog" => "https://registry.modelcontextprotocol.io/v0.1/servers?search="
                + encoded + "&limit=5&version=latest",
            "package_registry_catalog" => "https://registry.npmjs.org/-/v1/search?text="
                + encoded + "&size=5&from=0",
            _ => throw new ApiFault(400, "discovery_source_contract", "Only the fixed Registry name search and npm package search adapters are configured.")
        };
    }
    /// <summary>
    /// A part without "=" maps to an empty value, and a repeated key such as "a=1&amp;a=2" throws,
    /// so a second copy cannot change a checked value.
    /// </summary>
    private static Dictionary<string, string> Query(Uri uri)
    {
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var part in uri.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var pieces = part.Split('=', 2);
            var key = Uri.UnescapeDataString(pieces[0]);
            var value = Uri.UnescapeDataString(pieces.Length == 2 ? pieces[1] : "");
            if (!result.TryAdd(key, value))
                throw new ApiFault(400, "discovery_search_scope", "Duplicate search parameters are not the fixed source contract.");
        }
        return result;
    }
    public void RequireSearchUrl(UnknownDiscoveryQuery query, string topic, string url)
    {
        var requested = PublicContributionValidation.PublicUrl(url);
        // The expected URL is rebuilt from the query each time, so term, limit and version must
        // match what InitialUrl would send.
        var expected = new Uri(InitialUrl(query, topic));
        var provided = Query(requested);
        var required = Query(expected);
        // A URL passes only if it uses https on port 443 with the same host and path, and adds no
        // keys beyond the expected ones (plus "cursor" for the registry). Every expected value
        // except npm's "from" must match. npm also needs a non-negative integer "from", so from=10
        // passes while from=-5 or size=50 fails, and a registry cursor may be at most 4096
        // characters.
        if (requested.Scheme != "https" || requested.Host != expected.Host || requested.Port != 443
            || requested.AbsolutePath != expected.AbsolutePath
            || provided.Keys.Except(query.SourceContract == "public_web_catalog" ? required.Keys.Append("cursor") : required.Keys, StringComparer.Ordinal).Any()
            || required.Where(p => p.Key is not "from").Any(p => !provided.TryGetValue(p.Key, out var value) || value != p.Value)
            || query.SourceContract == "package_registry_catalog"
            && (!provided.TryGetValue("from", out var fromValue) || !int.TryParse(fromValue, out var from) || from < 0)
            || query.SourceContract == "public_web_catalog" && provided.TryGetValue("cursor", out var cursor) && cursor.Length > 4096)
            throw new ApiFault(400, "discovery_search_scope", "Redirects and pages remain inside the same fixed public search contract; result URLs are never fetched.");
    }
    /// <summary>
    /// Rebuilds the whole query from the parsed map and re-escapes every pair, so a replaced value
    /// cannot bring in raw separators.
    /// </summary>
    private static string ChangeQuery(string url, string key, string value)
    {
        var builder = new UriBuilder(url);
        var values = Query(builder.Uri);
        values[key] = value;
        builder.Query = string.Join('&', values.Select(p => Uri.EscapeDataString(p.Key) + "=" + Uri.EscapeDataString(p.Value)));
        return builder.Uri.AbsoluteUri;
    }
    /// <summary>
    /// Advances only when a npm page used exactly MaximumRawLeads entries. For example, from=0 with
    /// 5 consumed gives from=5, and the guard stops from+consumed from going past int.MaxValue.
    /// </summary>
    internal string NextCompletedNpmPage(UnknownDiscoveryQuery query, string topic, string url, int consumed)
    {
        RequireSearchUrl(query, topic, url);
        if (query.SourceContract != "package_registry_catalog" || consumed != query.MaximumRawLeads)
            throw new ApiFault(400, "discovery_continuation_unknown", "No proven full npm page to advance.");
        // RequireSearchUrl has already proved "from" exists and parses as an int.
        var from = int.Parse(Query(new Uri(url))["from"], System.Globalization.CultureInfo.InvariantCulture);
        if (from > int.MaxValue - consumed)
            throw new ApiFault(400, "discovery_continuation_unknown", "Numeric source offset cannot be advanced safely.");
        var next = from + consumed;
        return ChangeQuery(url, "from", next.ToString(System.Globalization.CultureInfo.InvariantCulture));
    }
    /// <summary>
    /// Keeps 1 to 40 characters starting with a letter or digit, so "1.2.3-beta" stays while "v 1"
    /// or an empty string becomes "unresolved".
    /// </summary>
    private static string Version(string? value) =>
        value is not null && Regex.IsMatch(value, "^[A-Za-z0-9][A-Za-z0-9._+-]{0,39}$", RegexOptions.CultureInvariant)
            ? value : "unresolved";
    /// <summary>
    /// A missing or rejected link becomes "unresolved" rather than failing the item.
    /// </summary>
    private static string Supplier(string? value)
    {
        if (value is null) return "unresolved";
        try { return UnknownDiscoveryContract.Url(value); } catch (ApiFault) { return "unresolved"; }
    }
    public async Task<DiscoveryHttpPage> ReadPageAsync(UnknownDiscoveryQuery query,
        string topic, string url, int maximumRaw, PublicSourceReadOptions options,
        CancellationToken token)
    {
        // Checked before any request, so an out-of-contract URL is never fetched.
        RequireSearchUrl(query, topic, url);
        var read = await reader.ReadDetailedAsync(url, options, token);
        url = read.Document.FinalUrl;
        // Checked again on the final URL, so a redirect must stay inside the same search contract.
        RequireSearchUrl(query, topic, url);
        // A truncated body is not parsed: no items, no next page, not complete.
        if (read.Truncated)
            return new DiscoveryHttpPage(read, Array.Empty<DiscoveryHttpItem>(), null, false,
                "decoded_body_truncated_unknown", 0);
        string? nextUrl = null;
        bool complete = true;
        // Even a complete page carries this reason, marking it as a search result only.
        string? incomplete = "public_search_page_only_not_capability_evidence";
        JsonObject root;
        JsonArray entries;
        try
        {
            // The body is validated first and parsed with a depth limit of 20; any schema breach
            // below becomes the page-level schema result.
            Json.ValidateBody(Encoding.UTF8.GetBytes(read.Text));
            root = JsonNode.Parse(read.Text, new JsonNodeOptions(),
                new JsonDocumentOptions { MaxDepth = 20 }) as JsonObject
                ?? throw new JsonException();
            if (query.SourceContract == "public_web_catalog")
            {
                entries = root["servers"] as JsonArray ?? throw new JsonException();
                // Without metadata, pagination is unknown. A nextCursor, when present, must be a
                // string of at most 4096 characters, and an empty or absent cursor means no next
                // page.
                if (root["metadata"] is not JsonObject metadata) { complete = false; incomplete = "registry_pagination_unknown"; }
                else if (metadata["nextCursor"] is { } cursorNode)
                {
                    var cursor = Text(cursorNode);
                    if (cursor is null || cursor.Length > 4096) throw new JsonException();
                    if (cursor.Length > 0)
                        nextUrl = ChangeQuery(url, "cursor", cursor);
                }
            }
            else
            {
                entries = root["objects"] as JsonArray ?? throw new JsonException();
                // npm must report a non-negative integer total. For example, from 0 with 5 entries
                // and total 12 gives next from=5, total 5 gives no next page, and an empty page
                // never continues.
                if (root["total"] is not JsonValue totalNode || !totalNode.TryGetValue<int>(out var total) || total < 0)
                    throw new JsonException();
                var currentOffset = int.Parse(Query(new Uri(url))["from"], System.Globalization.CultureInfo.InvariantCulture);
                // The sum is computed as a long so a large offset cannot wrap during the
                // comparison.
                if (entries.Count > 0 && currentOffset + (long)entries.Count < total)
                    nextUrl = ChangeQuery(url, "from", (currentOffset + (long)entries.Count).ToString(System.Globalization.CultureInfo.InvariantCulture));
            }
        }
        catch (Exception exception) when (exception is JsonException or InvalidOperationException or FormatException or OverflowException)
        {
            // A malformed body yields no items and an incomplete page instead of an exception.
            return new DiscoveryHttpPage(read, Array.Empty<DiscoveryHttpItem>(), null, false,
                "public_search_schema_unknown", 0);
        }
        var processed = new List<DiscoveryHttpItem>();
        // Every lead on the page is tagged with the same capability, chosen from the topic string
        // as received.
        var need = topic == "image-delivery" ? "image_transform" : topic == "pdf-tables" ? "extract_tables" : "ocr";
        // Only the first maximumRaw entries are examined. Each one is hashed from its serialized
        // JSON (a null entry hashes "null"), so even rejected items keep a stable identity.
        foreach (var entry in entries.Take(maximumRaw))
        {
            var hash = Hash(entry?.ToJsonString(Json.Options) ?? "null");
            DiscoveryLead? relevant = null;
            string? itemFailure = null;
            try
            {
                if (query.SourceContract == "public_web_catalog")
                {
                    var serverNode = entry?["server"] as JsonObject ?? throw new JsonException();
                    var name = Text(serverNode["name"]) ?? "";
                    // Registry names must be a lowercase dotted namespace, a slash and a name, at
                    // most 150 characters.
                    if (name.Length > 150 || !Regex.IsMatch(name, "^[a-z0-9][a-z0-9.-]+/[A-Za-z0-9_.-]+$", RegexOptions.CultureInvariant))
                        throw new JsonException();
                    var versionText = Version(Text(serverNode["version"]));
                    var accessUrl = "https://registry.modelcontextprotocol.io/v0.1/servers/" +
                        Uri.EscapeDataString(name) + "/versions/" + Uri.EscapeDataString(versionText == "unresolved" ? "latest" : versionText);
                    // The supplier comes from websiteUrl, else from the repository URL.
                    var supplierText = Text(serverNode["websiteUrl"])
                        ?? Text((serverNode["repository"] as JsonObject)?["url"]);
                    relevant = new DiscoveryLead(accessUrl, Supplier(supplierText), need, "mcp_server", versionText);
                }
                else
                {
                    var package = entry?["package"] as JsonObject ?? throw new JsonException();
                    var name = Text(package["name"]) ?? "";
                    // npm names are at most 214 characters, with an optional "@scope/" prefix.
                    if (name.Length > 214 || !Regex.IsMatch(name, "^(@[a-z0-9][a-z0-9._-]*/)?[a-z0-9][a-z0-9._-]*$", RegexOptions.CultureInvariant))
                        throw new JsonException();
                    // Segments are escaped separately so the scope slash stays a path separator:
                    // "@scope/pkg" becomes ".../package/%40scope/pkg".
                    var accessUrl = "https://www.npmjs.com/package/" + string.Join('/',
                        name.Split('/').Select(Uri.EscapeDataString));
                    relevant = new DiscoveryLead(accessUrl, Supplier(Text((package["links"] as JsonObject)?["homepage"])),
                        need, "npm_package", Version(Text(package["version"])));
                }
                // The lead is round-tripped through the contract's validator; a rejection there is
                // handled like any other item failure.
                relevant = UnknownDiscoveryContract.Lead(JsonSerializer.SerializeToElement(relevant, Json.Options));
            }
            catch (Exception exception) when (exception is JsonException or InvalidOperationException or ApiFault)
            {
                // A bad entry is recorded with its hash and a failure code, and the rest of the
                // page continues.
                itemFailure = "invalid_public_search_item";
            }
            processed.Add(new(hash, relevant, itemFailure));
        }
        // Entries beyond the limit were never looked at, so the page is marked incomplete and its
        // next URL is dropped, since following it would skip them.
        if (entries.Count > maximumRaw)
        {
            complete = false;
            incomplete = "raw_lead_limit_unprocessed_items";
            nextUrl = null;
        }
        // The last argument counts the unexamined entries; for example, 7 entries with a limit of
        // 5 gives 2.
        return new DiscoveryHttpPage(read, processed.ToArray(), nextUrl, complete, incomplete,
            Math.Max(0, entries.Count - maximumRaw));
    }
}
