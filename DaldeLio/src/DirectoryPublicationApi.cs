/*
 * Exposes the versioned directory HTTP API on a web application: public reads of signed service
 * records and a change feed, plus three signed write routes. Each route goes through a shared
 * endpoint filter, which turns the typed faults raised by the validation helpers into JSON error
 * bodies. Reads check query names and values, call the store's publication component, then pass
 * the result through WireResult. Writes run in a fixed order: write gate, identifier, idempotency
 * key, body syntax and schema, publisher proof, record signature, and finally the store operation
 * for the chosen purpose. The OpenAPI text is built once in Map from an embedded resource and
 * served unchanged afterwards.
 */
using System.Reflection;
using System.Globalization;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using DaldeLio;

namespace DaldeLio;

public static class DirectoryPublicationApi
{
    /// <summary>
    /// Upper bound for the price filter and for the numeric sync cursor.
    /// </summary>
    private const long MaxInteger = 9_000_000_000_000;

    /// <summary>
    /// Routes are registered on the /api/v1 group. The OpenAPI document is built here once, so a
    /// missing or empty embedded resource makes startup fail, not a request.
    /// </summary>
    public static void Map(Microsoft.AspNetCore.Builder.WebApplication app, Store store, string baseUrl, bool allowWrites, bool allowRemote, Func<Microsoft.AspNetCore.Http.HttpContext, int, Task<byte[]>> bodyReader, bool localEnrollment = false)
    {
        string openApi = OpenApi(baseUrl, localEnrollment);
        var group = app.MapGroup("/api/v1");
        // The catch clauses run in order. Known faults keep their status and code, JSON errors map
        // to 400, and request errors keep their status. Any other exception is logged by type name
        // only and becomes a 500 internal_error.
        group.AddEndpointFilter(async (invocation, next) =>
        {
            try { return await next(invocation); }
            catch (ApiFault fault) { return ErrorResult(invocation.HttpContext, fault.Status, fault.Code); }
            catch (JsonException) { return ErrorResult(invocation.HttpContext, 400, "invalid_json"); }
            catch (BadHttpRequestException ex)
            {
                // The host reports an oversized body as 413, which maps to payload_too_large; any
                // other status maps to invalid_request.
                return ErrorResult(invocation.HttpContext, ex.StatusCode, ex.StatusCode == 413 ? "payload_too_large" : "invalid_request");
            }
            catch (OperationCanceledException) when (invocation.HttpContext.RequestAborted.IsCancellationRequested) { throw; }
            catch (Exception ex)
            {
                app.Logger.LogError("Native directory request failed ({ExceptionType}).", ex.GetType().Name);
                return ErrorResult(invocation.HttpContext, 500, "internal_error");
            }
        });
        // No names are passed to Queries, so any query parameter on this route gives a 400
        // unknown_query.
        group.MapGet("/openapi.json", (Microsoft.AspNetCore.Http.HttpContext ctx) => { Queries(ctx.Request); return Microsoft.AspNetCore.Http.Results.Text(openApi, "application/json", Encoding.UTF8); });
        group.MapGet("/services", (Microsoft.AspNetCore.Http.HttpContext ctx) =>
        {
            Queries(ctx.Request, "query", "category", "currency", "price_max_minor", "limit", "cursor");
            // Each missing filter becomes an empty string, which the search receives as "no
            // filter".
            string query = TextQuery(ctx.Request, "query", 200) ?? "", category = TextQuery(ctx.Request, "category", 100) ?? "", currency = TextQuery(ctx.Request, "currency", 3) ?? "";
            // TextQuery has already capped currency at three characters; only CNY, USD or no
            // filter pass this check.
            if (currency is not ("" or "CNY" or "USD")) throw new ApiFault(400, "invalid_currency", "Unsupported currency filter.");
            long? price = IntegerQuery(ctx.Request, "price_max_minor", 0, MaxInteger);
            // Limit defaults to 20 here and must be between 1 and 50 when given.
            int limit = (int)(IntegerQuery(ctx.Request, "limit", 1, 50) ?? 20);
            // Unlike the sync cursor, this cursor is opaque text of up to 500 characters, handed
            // to the search unparsed.
            string? cursor = TextQuery(ctx.Request, "cursor", 500);
            return WireResult("SearchResult", store.Publications.Search(query, category, currency, price, limit, cursor));
        });
        group.MapGet("/services/{service_id}", (Microsoft.AspNetCore.Http.HttpContext ctx, string service_id) =>
        {
            Queries(ctx.Request);
            ServiceId(service_id);
            // The stored row is checked first, so a withdrawn service answers 410 even when no
            // signed native record exists, where the lookup below would give 404. The row is read
            // itself, as the public read leaves withdrawn rows out; a deleted intent card (private,
            // archived) stays unknown.
            using (var db = store.Open()) using (var row = Store.Cmd(db, "SELECT 1 FROM services WHERE id=$id AND withdrawn=1 AND visibility='public' AND status='published' AND card_type='capability'", ("$id", service_id)))
                if (row.ExecuteScalar() is not null) throw new ApiFault(410, "withdrawn", "The service has been withdrawn.");
            // A service with no complete signed native record is 404, even when a legacy card for
            // it exists.
            var view = store.Publications.Get(service_id) ?? throw new ApiFault(404, "native_record_not_found", "No signed native directory record exists.");
            // The view can also mark itself withdrawn through the suffix of its record source;
            // that case answers 410 as well.
            if (view.RecordSource.EndsWith("; withdrawn", StringComparison.Ordinal)) throw new ApiFault(410, "withdrawn", "The service has been withdrawn.");
            return WireResult("ServiceView", view);
        });
        group.MapGet("/sync/changes", (Microsoft.AspNetCore.Http.HttpContext ctx) =>
        {
            Queries(ctx.Request, "cursor", "limit");
            string? cursorText = TextQuery(ctx.Request, "cursor", 500);
            // This cursor must be plain decimal digits. An absent cursor starts the feed at 0, and
            // the default limit is 50.
            long cursor = cursorText is null ? 0 : UnsignedInteger(cursorText, "invalid_cursor", 0, MaxInteger);
            int limit = (int)(IntegerQuery(ctx.Request, "limit", 1, 50) ?? 50);
            return WireResult("SyncResponse", store.Publications.Changes(cursor, limit));
        });
        // Shared handler for the three write routes. The purpose string selects the request
        // schema, the expected signed record type and the store operation. Cheap checks run before
        // the body is read, and authentication runs after the body is parsed, because the proof is
        // checked against the raw bytes.
        async Task<Microsoft.AspNetCore.Http.IResult> Signed(Microsoft.AspNetCore.Http.HttpContext ctx, string id, string purpose)
        {
            WriteGate(ctx, allowWrites, allowRemote);
            Queries(ctx.Request);
            ServiceId(id);
            // Exactly one Idempotency-Key header value is required. A repeated header, or an
            // absent one, is rejected before its format is checked.
            if (ctx.Request.Headers["Idempotency-Key"].Count != 1 || ctx.Request.Headers["Idempotency-Key"] is not [string key]) throw new ApiFault(400, "invalid_idempotency_key", "A single request key is required.");
            DirectoryPublications.ValidateKey(key);
            // Caps the body at 131072 bytes; the same bytes are later used for the publisher proof
            // and passed to the store.
            var bytes = await bodyReader(ctx, 131_072);
            Json.ValidateBody(bytes);
            using var document = JsonDocument.Parse(bytes, new JsonDocumentOptions { MaxDepth = 32 });
            var root = document.RootElement;
            // Withdraw requests have their own schema; service-card and availability share the
            // signed update schema.
            DirectoryWire.Validate(purpose == "withdraw" ? "WithdrawRequest" : "SignedUpdate", root);
            // The revision is read as a decimal and cast to long, so a fractional value truncates
            // toward zero, for example 3.9 becomes 3.
            long expected = root.GetProperty("expected_revision").GetDecimal() is var decimalRevision ? (long)decimalRevision : 0;
            AuthInfo user = PublisherAuth.Verify(ctx, store, bytes, baseUrl);
            // The record signature is checked against the issuer already authenticated from the
            // request, the purpose and the route identifier.
            var record = SignedDirectoryRecord.Verify(store, user.Issuer, purpose, root.GetProperty("record_jws").GetString()!, id);
            NativeDirectoryAck ack = purpose switch
            {
                "service-card" => store.Publications.Publish(id, user.Issuer, key, bytes, expected, record, projectionOrigin: baseUrl),
                "availability" => store.Publications.UpdateAvailability(id, user.Issuer, key, bytes, expected, record),
                "withdraw" => store.Publications.Withdraw(id, user.Issuer, key, bytes, expected, record, root.GetProperty("reason_code").GetString()!),
                _ => throw new InvalidOperationException("Unknown native publication purpose."),
            };
            return WireResult("DirectoryAck", ack);
        }
        group.MapPut("/services/{service_id}", (Microsoft.AspNetCore.Http.HttpContext ctx, string service_id) => Signed(ctx, service_id, "service-card"));
        group.MapPut("/services/{service_id}/availability", (Microsoft.AspNetCore.Http.HttpContext ctx, string service_id) => Signed(ctx, service_id, "availability"));
        group.MapPost("/services/{service_id}/withdraw", (Microsoft.AspNetCore.Http.HttpContext ctx, string service_id) => Signed(ctx, service_id, "withdraw"));
    }

    /// <summary>
    /// The checks run in a fixed order, so a disabled instance always answers publishing_disabled
    /// first. A connection with no remote address counts as non-loopback. Loopback callers need
    /// neither remote permission nor HTTPS.
    /// </summary>
    private static void WriteGate(Microsoft.AspNetCore.Http.HttpContext ctx, bool allowWrites, bool allowRemote)
    {
        if (!allowWrites) throw new ApiFault(403, "publishing_disabled", "Publication is disabled.");
        bool loopback = ctx.Connection.RemoteIpAddress is { } address && System.Net.IPAddress.IsLoopback(address);
        if (!loopback && !allowRemote) throw new ApiFault(403, "remote_publishing_disabled", "Remote publication is disabled.");
        if (!loopback && !ctx.Request.IsHttps) throw new ApiFault(403, "https_required", "Remote publication requires HTTPS.");
    }

    /// <summary>
    /// Length is counted in Unicode code points, so a character outside the Basic Multilingual
    /// Plane counts once. Any control character, including a tab, is rejected.
    /// </summary>
    private static void ServiceId(string id)
    {
        int length = id.EnumerateRunes().Count();
        if (length < 1 || length > 200 || id.Any(char.IsControl)) throw new ApiFault(400, "invalid_service_id", "Invalid service identifier.");
    }

    /// <summary>
    /// Checks every query key against the allowed names by ordinal, case-sensitive comparison, for
    /// example Limit is unknown where limit is allowed. Each key must carry exactly one value.
    /// </summary>
    private static void Queries(Microsoft.AspNetCore.Http.HttpRequest request, params string[] allowed)
    {
        foreach (var pair in request.Query)
        {
            if (!allowed.Contains(pair.Key, StringComparer.Ordinal)) throw new ApiFault(400, "unknown_query", "An unknown query parameter was supplied.");
            if (pair.Value.Count != 1) throw new ApiFault(400, "multiple_query_values", "Each query parameter requires one value.");
        }
    }

    /// <summary>
    /// Returns null only when the parameter is absent. A present but empty value, for example
    /// ?query=, is rejected because at least one code point is required.
    /// </summary>
    private static string? TextQuery(Microsoft.AspNetCore.Http.HttpRequest request, string name, int max)
    {
        if (!request.Query.TryGetValue(name, out var value)) return null;
        string result = value[0] ?? "";
        if (result.EnumerateRunes().Count() < 1 || result.EnumerateRunes().Count() > max || result.Any(char.IsControl))
            throw new ApiFault(400, "invalid_query", "A query value is outside its limits.");
        return result;
    }

    private static long? IntegerQuery(Microsoft.AspNetCore.Http.HttpRequest request, string name, long min, long max)
    {
        if (!request.Query.TryGetValue(name, out var value)) return null;
        return UnsignedInteger(value[0] ?? "", "invalid_query", min, max);
    }

    private static long UnsignedInteger(string value, string code, long min, long max)
    {
        // Only ASCII digits are accepted, so signs, spaces and exponents fail before parsing,
        // while leading zeros pass. "007" parses to 7. A value too large for a long fails TryParse
        // and gets the same 400 as one outside min and max.
        if (value.Length is < 1 or > 32 || value.Any(c => c is < '0' or > '9') || !long.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out var parsed) || parsed < min || parsed > max)
            throw new ApiFault(400, code, "An integer query value is outside its limits.");
        return parsed;
    }

    /// <summary>
    /// The response is serialized to a JSON element and checked against the named contract
    /// definition before it is sent. A response that fails its own contract becomes an
    /// InvalidOperationException, which the group filter reports as a 500.
    /// </summary>
    private static Microsoft.AspNetCore.Http.IResult WireResult(string definition, object response)
    {
        // The encoder leaves non-ASCII text such as Chinese unescaped in the output.
        var options = new JsonSerializerOptions(Json.Options) { MaxDepth = 32, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
        var element = JsonSerializer.SerializeToElement(response, options);
        try { DirectoryWire.Validate(definition, element); }
        catch (ApiFault) { throw new InvalidOperationException("The directory response violates its embedded contract."); }
        return Microsoft.AspNetCore.Http.Results.Json(element, options);
    }

    public static Microsoft.AspNetCore.Http.IResult ErrorResult(Microsoft.AspNetCore.Http.HttpContext ctx, int status, string code)
    {
        // A code that is empty, longer than 80 characters, or contains anything besides ASCII
        // letters, digits and underscores is replaced with request_failed. That code has no
        // message of its own, so the status fallback below supplies one.
        if (code.Length is < 1 or > 80 || code.Any(c => !char.IsAsciiLetterOrDigit(c) && c != '_')) code = "request_failed";
        // Known codes get a fixed message. Unknown codes take a message chosen by HTTP status, and
        // any other status gets the generic text.
        string message = code switch
        {
            "publishing_disabled" => "此实例尚未开放公告写入。",
            "remote_publishing_disabled" => "此实例尚未开放远程公告写入。",
            "https_required" => "远程公告写入需要 HTTPS。",
            "origin_rejected" => "请求来源不符合此实例的安全要求。",
            "json_required" => "需要 application/json 请求正文。",
            "payload_too_large" => "请求正文超过允许大小。",
            "invalid_json" => "JSON 格式、深度或重复字段不合法。",
            "native_record_not_found" => "没有此完整签名公告；旧展示资料不能代替签名公告。",
            "withdrawn" => "公告已撤回。",
            "legacy_projection_limit" => "该公告超出现有展示页面可无损接收的范围。",
            "invalid_idempotency_key" => "需要一项 8–128 位 ASCII 请求标识，可含字母、数字、点、下划线、冒号和连字符。",
            "invalid_cursor" or "unknown_query" or "invalid_query" or "multiple_query_values" => "查询参数名称、数量、格式或范围不合法。",
            "invalid_service_id" => "服务标识不合法。",
            "publisher_revoked" or "invalid_publisher_proof" or "invalid_record_signature" => "需要已登记且仍有效的发布者请求签名和原始公告签名。",
            "native_record_required" => "请先明确提交完整签名公告。",
            "internal_error" => "本次请求未能完成，请凭关联编号联系维护者。",
            _ => status switch
            {
                400 => "请求不符合公告契约。",
                401 => "发布者身份或签名无效。",
                403 => "此身份无权执行该公告操作。",
                404 => "没有此公告对象。",
                409 => "公告、状态或请求记录已变化，请核对原对象。",
                410 => "公告已撤回。",
                413 => "请求正文超过允许大小。",
                415 => "需要 application/json 请求正文。",
                422 => "此公告内容超出当前支持范围。",
                429 => "请求频率超过允许范围。",
                _ => "本次请求未能完成。",
            },
        };
        // The suggested next action depends only on the status; 402 is grouped with client errors,
        // and every status of 500 or above shares one message.
        string next = status switch
        {
            400 or 402 or 422 => "按接口契约修正请求后再提交。",
            401 => "核对已登记发布身份和签名，不要提交私人密钥。",
            403 => "保持现有授权边界，等待实例开放或取得对象授权。",
            404 or 410 => "重新查询可用公告，不要继续调用此对象。",
            409 => "读取原公告和当前版本；同一请求只用原幂等键核对。",
            >= 500 => "先查原对象和同步记录确认结果，不要盲目重放写入。",
            _ => "按接口契约修正请求后再提交。",
        };
        // Every error is marked not retryable. Each response gets a fresh 32-hex-digit correlation
        // identifier, which this code does not log.
        return Microsoft.AspNetCore.Http.Results.Json(new WireError(code, message, false, next, Guid.NewGuid().ToString("N")), Json.Options, statusCode: status);
    }

    private static string OpenApi(string baseUrl, bool localEnrollment)
    {
        // Reads the contract from the assembly's embedded resource; a missing or empty resource
        // throws at startup.
        using var stream = typeof(DirectoryPublicationApi).Assembly.GetManifestResourceStream("DaldeLio.DirectoryOpenApi")
            ?? throw new InvalidOperationException("The original directory OpenAPI is not embedded.");
        JsonNode document = JsonNode.Parse(stream, documentOptions: new JsonDocumentOptions { MaxDepth = 64 })
            ?? throw new InvalidOperationException("The embedded directory OpenAPI is empty.");
        // The servers list is replaced with a single entry for the configured base URL, with
        // trailing slashes removed.
        document["servers"] = new JsonArray(new JsonObject { ["url"] = baseUrl.TrimEnd('/') });
        // Adds a vendor extension object describing how this implementation differs from the full
        // contract. These are fixed strings and flags, not computed values.
        document["x-implementation-compatibility"] = new JsonObject
        {
            ["full_canonical_implementation"] = false,
            ["profile"] = "signed-directory-subset-with-existing-human-projection",
            ["native_query_scope"] = "Only explicit complete signed native publications; unsigned legacy cards are not migrated or fabricated.",
            ["legacy_projection"] = "Same database and transaction. Existing short service identifiers and lossless human card limits apply; unsupported projections return 422 legacy_projection_limit.",
            ["availability"] = "Native API and sync preserve the original signed availability, including seconds. Effective expiry is bounded by source expiry and receipt plus 180 seconds.",
            ["epoch_concurrency"] = "expected_revision compares the service card revision. A new epoch starts at seq 1, is strictly newer, and requires the old epoch to be expired or explicitly paused/offline. Retired epochs never return; no invented status-CAS field.",
            ["record_jws"] = "ES256 compact JWS over original bytes; exact protected header alg=ES256, typ=service-card|availability|withdraw, kid=enrolled publisher. No remote key discovery.",
            ["request_authentication"] = "Existing enrolled publisher request proof binds the configured origin, method, path and body digest. No public self-enrollment route.",
            ["withdraw_payload"] = "Local signed payload: service_id, previous_revision, record_revision, reason_code, issued_at. This is an explicit implementation profile, not an additional field claimed in the package schema.",
            ["execution_available"] = false,
            ["payments_available"] = false,
            ["public_write_gate"] = "Uses the host's existing publication gate; API mapping does not enable public writing or create a listener.",
        };
        // The enrollment part of the contract depends on whether local enrollment was enabled in
        // Map.
        PublisherEnrollment.AddContract(document, localEnrollment);
        return document.ToJsonString(new JsonSerializerOptions { MaxDepth = 64 });
    }

    /// <summary>
    /// Body of every error response; Retryable is always false where ErrorResult builds it.
    /// </summary>
    private sealed record WireError(string Code, string SafeMessage, bool Retryable, string NextAction, string CorrelationId);
}
