/*
 * Hosts the node controller's loopback HTTP API. ServeCore takes an exclusive lock file on the
 * data directory, recovers work storage, registers the shared stores and hosted background
 * services, fixes Kestrel, JSON and rate-limit settings in code, maps every endpoint, then runs
 * until the stopping token fires. Most write endpoints follow one order: bearer token, content
 * type, idempotency key, size-capped body, parsing against an explicit field list, and then a call
 * into the access or work store with the raw body. Any NodeFault thrown along that path becomes a
 * JSON error with a fresh correlation id. The token, JSON, key and body helpers are shared with
 * other mapping classes.
 */
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.RateLimiting;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Primitives;

namespace CalbeNix.Node;

/// <summary>
/// Marked Windows-only, so platform analyzers warn about callers that are not limited to Windows.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public static class NodeApi
{
    /// <summary>
    /// Production listen port; ServeForRelayTests refuses this value, so test fixtures can never
    /// bind the real controller port.
    /// </summary>
    public const int BusinessPort = 18170;
    public const string BuildVersion = "0.1.0-e5.01";

    /// <summary>
    /// Builds the capability document from the node's identity, the build string, a fixed feature
    /// list in declared order and the current NodeContract.PublicExecutionEnabled value; it needs
    /// no token.
    /// </summary>
    public static NodeCapabilities Capabilities(PrivateNodeRoot root)
        => new
        (
            "1.1",
            root.Identity.NodeId,
            BuildVersion,
            "osn-rest-controlled-alpha",
            [
                "capabilities-read",
                "local-management-cli",
                "per-principal-opaque-token",
                "test-only-grant-probe",
                "controlled-input-objects",
                "fixed-http-and-object-payload-throttle",
                "immutable-free-quotes",
                "durable-orders",
                "own-request-lookup",
                "durable-queue",
                "durable-task-cancel",
                "local-pause-management",
                "controlled-background-dispatch",
                "owner-local-graceful-stop",
                "local-controlled-mode-samples",
                "local-approved-directory-sync",
                "private-local-media-read-grants"
            ],
            NodeContract.PublicExecutionEnabled
        );

    // 真实控制器使用端口 18170；只有测试能通过内部重载改到回环临时端口。
    public static Task Serve(PrivateNodeRoot root)
        => ServeCore(root, null, CancellationToken.None, BusinessPort);

    /// <summary>
    /// Listens on the real port like Serve, but passes a profile factory through to the dispatcher
    /// instead of its default construction.
    /// </summary>
    internal static Task ServeWithProfiles
    (
        PrivateNodeRoot root,
        Func<IReadOnlyList<INodeExecutionProfile>> profiles,
        CancellationToken token
    ) => ServeCore(root, profiles, token, BusinessPort);

    // 中转集成夹具使用临时端口；真实端口仍只能走公开 Serve()。
    internal static Task ServeForRelayTests
    (
        PrivateNodeRoot root,
        Func<IReadOnlyList<INodeExecutionProfile>> profiles,
        int port,
        CancellationToken token,
        Func<HttpMessageHandler>? mediaTransport = null
    )
    {
        // Accepts only unprivileged ports that are not the business port. For example, 80 and
        // 18170 throw ArgumentOutOfRangeException, while 50000 reaches ServeCore.
        if (port < 1024 || port > 65535 || port == BusinessPort)
            throw new ArgumentOutOfRangeException(nameof(port));
        return ServeCore(root, profiles, token, port, mediaTransport);
    }

    /// <summary>
    /// Shared startup path: the lock first, then storage recovery, then host configuration, routes
    /// and run. Disposal happens in the finally block even when RunAsync throws.
    /// </summary>
    private static async Task ServeCore
    (
        PrivateNodeRoot root,
        Func<IReadOnlyList<INodeExecutionProfile>>? profiles,
        CancellationToken stoppingToken,
        int listenPort,
        Func<HttpMessageHandler>? mediaTransport = null
    )
    {
        // The using scope spans RunAsync and disposal, so the lock stays held until the host has
        // fully stopped. A second controller on the same directory fails here with 409 before
        // touching storage.
        using var controllerLock = TakeControllerLock(root);
        var builder = WebApplication.CreateSlimBuilder(new WebApplicationOptions
        {
            Args = [],
            ContentRootPath = AppContext.BaseDirectory,
            ApplicationName = typeof(NodeApi).Assembly.GetName().Name
        });
        // Only an environment named exactly "Test" enables the work store's testing mode and the
        // simulated payment routes below.
        var testingEnvironment = builder.Environment.IsEnvironment("Test");
        var store = new NodeAccessStore(root);
        var work = new NodeWorkStore(root, testing: testingEnvironment);
        var connections = new NodeConnectionStore(root);
        // Both recoveries run after the lock is held and before the host exists, so no request or
        // background dispatch can see storage mid-recovery.
        work.RecoverStorageForOwnedController();
        // 只有拿到控制器锁的一方能释放半写入或读取中的测试队列租约。
        work.RecoverPreparedTestQueue();
        // Clearing configuration sources and logging providers means settings files, environment
        // variables and console logging have no effect; every setting below is fixed in code.
        builder.Configuration.Sources.Clear();
        builder.Logging.ClearProviders();
        builder.Services.AddSingleton(root);
        builder.Services.AddSingleton(work);
        NodeBrowserApi.Configure(builder.Services, root);
        // A single dispatcher instance receives the host lifetime. The profile-taking constructor
        // is used only when a factory was supplied by the internal overloads.
        builder.Services.AddSingleton(services => profiles is null
            ? new NodeExecutionDispatcher(work, root, services.GetRequiredService<IHostApplicationLifetime>())
            : new NodeExecutionDispatcher
            (
                work,
                root,
                services.GetRequiredService<IHostApplicationLifetime>(),
                profiles
            ));
        // 用同一实例服务 HTTP 读取和后台派发，避免第二份队列租约状态。
        builder.Services.AddHostedService(services =>
            services.GetRequiredService<NodeExecutionDispatcher>());
        // The sync store is a singleton, so the hosted sync service and any endpoint resolving it
        // share state.
        builder.Services.AddSingleton<NodeDirectorySyncStore>();
        builder.Services.AddHostedService<NodeDirectorySyncService>();
        // Gives hosted services such as the dispatcher and directory sync up to 90 seconds to stop
        // gracefully before the host gives up.
        builder.Services.Configure<HostOptions>(options =>
            options.ShutdownTimeout = TimeSpan.FromSeconds(90));
        builder.WebHost.ConfigureKestrel(options =>
        {
            // Suppresses the Server response header and binds only the IPv4 loopback address, so
            // nothing off the machine can connect directly.
            options.AddServerHeader = false;
            // Server-wide body ceiling; the tighter per-endpoint limits passed to ReadBody apply
            // inside it.
            options.Limits.MaxRequestBodySize = 1_440_001;
            options.Limits.MaxRequestHeadersTotalSize = 8192;
            options.Limits.RequestHeadersTimeout = TimeSpan.FromSeconds(10);
            options.Listen(IPAddress.Loopback, listenPort);
        });
        builder.Services.ConfigureHttpJsonOptions(options =>
        {
            // Copies the naming policy from NodeJson.Options so framework-serialized JSON uses the
            // same property names, and caps nesting at 32 levels.
            options.SerializerOptions.PropertyNamingPolicy = NodeJson.Options.PropertyNamingPolicy;
            options.SerializerOptions.MaxDepth = 32;
        });
        builder.Services.AddRateLimiter(options =>
        {
            // 本机地址不限速；其他主机名按固定窗口限速。
            options.GlobalLimiter = PartitionedRateLimiter.Create<HttpContext, string>(context =>
            {
                var host = context.Request.Host.Host;
                if (host is not ("127.0.0.1" or "localhost"))
                    return RateLimitPartition.GetFixedWindowLimiter("remote-business", _ =>
                        new FixedWindowRateLimiterOptions
                        {
                            PermitLimit = 200,
                            Window = TimeSpan.FromMinutes(1),
                            QueueLimit = 0,
                            AutoReplenishment = true
                        });
                return RateLimitPartition.GetNoLimiter<string>("local");
            });
            // 连接证明长期公开；这个后端上限用于降低随机数窗口穷举成本。
            options.AddPolicy("identity-proof", _ =>
                RateLimitPartition.GetFixedWindowLimiter("node-proof", _ =>
                    new FixedWindowRateLimiterOptions
                    {
                        PermitLimit = 20,
                        Window = TimeSpan.FromMinutes(1),
                        QueueLimit = 0,
                        AutoReplenishment = true
                    }));
            // Rejections get 429 with Retry-After 60, matching the one-minute windows. The limiter
            // writes this retryable NodeError itself, bypassing Error, so it makes its own
            // correlation id.
            options.RejectionStatusCode = StatusCodes.Status429TooManyRequests;
            options.OnRejected = async (context, token) =>
            {
                context.HttpContext.Response.Headers.RetryAfter = "60";
                await context.HttpContext.Response.WriteAsJsonAsync(new NodeError
                (
                    "node_request_rate_limit",
                    "本次连接请求过多，请稍后重试。",
                    true,
                    "稍后重试原请求或核对本次地址。",
                    Guid.NewGuid().ToString("N")
                ), NodeJson.Options, token);
            };
        });
        var app = builder.Build();
        try
        {
        // Every endpoint's NodeFault becomes its status with the safe JSON error body; each
        // failure gets a fresh correlation id.
        app.Use(async (context, next) =>
        {
            // Registered first so it wraps routing, rate limiting and every endpoint. Only
            // NodeFault is converted here; other exceptions propagate to the server.
            try { await next(context); }
            catch (NodeFault fault) { await Error(context, fault, Guid.NewGuid().ToString("N")); }
        });
        // Rate limiting comes after routing so it can see the endpoint's "identity-proof" policy
        // metadata.
        app.UseRouting();
        app.UseRateLimiter();
        app.UseAuthentication();
        // These groups are mapped before the core routes and receive the same store, work and
        // connection instances used below.
        NodeBrowserApi.Map(app, work, root);
        NodeMediaApi.Map(app, root, store, work, mediaTransport);
        NodeDirectoryPreview.Map(app, root, connections);
        // 必须先有的身份校验和能力声明
        app.MapGet("/node/v1/capabilities", () => Capabilities(root));
        // Needs no bearer token. The query must be well formed, a connection candidate must exist,
        // and the nonce must equal that candidate's; the proof is then built from the candidate's
        // own nonce and base URL.
        app.MapGet("/node/v1/identity-proof", (HttpContext context) =>
        {
            // A malformed query gives 422, while a well-formed query with no candidate or a
            // different nonce gives 409.
            if (!IsIdentityQuery(context.Request))
                throw new NodeFault(422, "invalid_identity_challenge", "身份核对需要准确的本次随机数。", false, "修正请求后再试。");
            var candidate = connections.CurrentCandidate()
                ?? throw new NodeFault(409, "connection_candidate_required", "当前没有待核对连接地址。", false, "修正请求后再试。");
            // Indexing [0] is safe here because IsIdentityQuery already required exactly one nonce
            // value.
            if (context.Request.Query["nonce"][0] != candidate.Nonce)
                throw new NodeFault(409, "identity_nonce_mismatch", "身份核对随机数不属于本次地址。", false, "修正请求后再试。");
            return Results.Json(root.CreateNodeIdentityProof(candidate.Nonce, candidate.BaseUrl), NodeJson.Options);
        }).RequireRateLimiting("identity-proof");
        app.MapGet("/node/v1/services", (HttpContext context) =>
        {
            // Authentication only gates access; the offerings returned do not depend on which
            // caller asked.
            store.Authenticate(BusinessToken(context));
            return Results.Json(NodeServiceOfferings.Read(root), NodeJson.Options);
        });
        // The dispatcher is resolved from DI, so this reads the same singleton instance that runs
        // as the hosted service.
        app.MapGet("/node/v1/runtime", (HttpContext context, NodeExecutionDispatcher dispatcher) =>
        {
            // 只报告调用者自己的控制器状态，不暴露任何原始失败细节。
            store.Authenticate(BusinessToken(context));
            // This endpoint always reports paused as false, whatever the dispatcher state.
            return Results.Json(new
            {
                status = dispatcher.Status,
                failureCode = dispatcher.FailureCode,
                lastAttemptAt = dispatcher.LastAttemptError,
                paused = false
            }, NodeJson.Options);
        });
        app.MapPost("/node/v1/test/authorize", async (HttpContext context) =>
        {
            // The token is read before the content-type check, so a request that has neither gets
            // 401 rather than 415.
            var token = BusinessToken(context);
            RequireJson(context);
            var body = await ReadBody(context, maximumBytes: 16 * 1024);
            var request = NodeJson.Read<ProbeRequest>(body,
                "contract_version",
                "grant_id",
                "service_id",
                "service_version",
                "action",
                "object_id",
                "currency",
                "amount_minor",
                "data_recipients",
                "delegated");
            var decision = store.AuthorizeProbe(token, request);
            // Marks the decision as test-only in a response header; the decision itself comes
            // entirely from AuthorizeProbe.
            context.Response.Headers["X-Node-Test-Only"] = "true";
            return Results.Json(decision, NodeJson.Options);
        });
        app.MapPost("/node/v1/objects", async (HttpContext context) =>
        {
            var token = BusinessToken(context);
            RequireJson(context);
            // Opening the upload ties the token and idempotency key to a metering record before
            // any body byte is read, so the key check fails early.
            var upload = work.OpenObjectUpload(token, RequestKey(context));
            var original = context.Request.Body;
            // 计数只包住真正读取请求体的层，解析和数据库都留在外面。
            using var metered = upload.Wrap(original, leaveOpen: true);
            // The payload slot is held until the handler returns, covering reading, parsing and
            // the idempotent write.
            using var payloadSlot = work.EnterPayload();
            context.Request.Body = metered;
            byte[] body;
            try
            {
                body = await NodeApi.ReadBody(context, maximumBytes: NodeJson.MaximumUploadBodyBytes);
            }
            finally
            {
                // Restores the original stream even when ReadBody throws, so later components
                // never see the metered wrapper.
                context.Request.Body = original;
            }
            // Parsing rechecks the byte limit. The relay assertion runs before the store write, so
            // a rejected relay request leaves no stored object.
            var request = NodeJson.ReadWithinLimit<InputObjectRequest>(body, NodeJson.MaximumUploadBodyBytes,
                "contract_version",
                "media_type",
                "content_base64",
                "sha256");
            NodeRelayScope.AssertAutomaticInput(context, store, token, request);
            var result = work.UploadInputIdempotent(token, RequestKey(context), body, request);
            // Returns 201 even when the upload call replays an earlier request with the same key.
            return Results.Json(result.Object, NodeJson.Options, statusCode: StatusCodes.Status201Created);
        });
        app.MapGet("/node/v1/objects/{objectId}", (HttpContext context, string objectId) =>
        {
            var token = BusinessToken(context);
            var metadata = work.GetObject(token, objectId);
            // The stored media type chooses the download file name; for example, "image/png" gives
            // "output.png". Any other type gives 503 instead of serving the bytes.
            return work.MeterObjectResult(token, objectId, metadata.MediaType, metadata.MediaType switch
            {
                "text/csv" => "output.csv",
                "application/vnd.pelnoro.outline+json" => "output.json",
                "application/json" => "input.json",
                "image/png" => "output.png",
                "image/jpeg" => "output.jpg",
                _ => throw new NodeFault(503, "object_media_unavailable", "私有文件类型无法核对。", false, "修正请求后再试。")
            });
        });
        app.MapPost("/node/v1/quotes", async (HttpContext context) =>
        {
            var token = BusinessToken(context);
            RequireJson(context);
            var body = await NodeApi.ReadBody(context, maximumBytes: 16 * 1024);
            var request = NodeJson.Read<QuoteRequest>(body,
                "contract_version",
                "service_id",
                "service_version",
                "action",
                "input_ref",
                "parameters",
                "requested_cap",
                "required_protection");
            // Under a relay, the quoted service, version and action are checked against the relay
            // scope before any quote is stored.
            NodeRelayScope.AssertBusiness(context, store, token,
                request.ServiceId, request.ServiceVersion, request.Action);
            var result = work.CreateQuoteIdempotent
            (
                token,
                RequestKey(context),
                body,
                request
            );
            return Results.Json(result.Quote, NodeJson.Options, statusCode: StatusCodes.Status201Created);
        });
        // 回显仅来自授权记录；没有独立创建入口，也不参与派发或计量。
        app.MapGet("/node/v1/permissions", (HttpContext context) =>
            Results.Json(store.CallerPermissions(BusinessToken(context)), NodeJson.Options));
        app.MapPost("/node/v1/task-permissions", async (HttpContext context) =>
        {
            var token = BusinessToken(context);
            RequireJson(context);
            var body = await NodeApi.ReadBody(context, maximumBytes: 4 * 1024);
            var request = NodeJson.Read<TaskPermissionRequest>(body,
                "contract_version",
                "permission_id",
                "input_ref");
            // Under a relay, the caller's standing permission is looked up by id. SingleOrDefault
            // throws if two permissions share the id; when none matches, empty strings are passed,
            // leaving rejection to AssertBusiness.
            if (NodeRelayScope.Active(context))
            {
                var standing = store.CallerPermissions(token).SingleOrDefault(p =>
                    p.PermissionId == request.PermissionId);
                NodeRelayScope.AssertBusiness(context, store, token,
                    standing?.ServiceId ?? "", standing?.ServiceVersion ?? "",
                    standing?.Action ?? "", request.PermissionId);
            }
            // A replayed key returns 200 and a first write returns 201.
            var result = work.CreateTaskPermission(token, RequestKey(context), body, request);
            return Results.Json(result, NodeJson.Options,
                statusCode: result.Replayed ? StatusCodes.Status200OK : StatusCodes.Status201Created);
        });
        app.MapPost("/node/v1/orders", async (HttpContext context) =>
        {
            var token = BusinessToken(context);
            RequireJson(context);
            // The key is read before the body, so a missing Idempotency-Key fails without reading
            // the payload.
            var key = RequestKey(context);
            var body = await NodeApi.ReadBody(context, maximumBytes: 16 * 1024);
            var request = NodeJson.Read<AcceptQuoteRequest>(body,
                "contract_version",
                "quote_id",
                "terms_digest",
                "grant_id",
                "budget_reservation_ref",
                "payment_option_id");
            // The relay service id is passed only while a relay is active; the relay scope is
            // always passed.
            var result = work.AcceptQuote
            (
                token,
                key,
                body,
                request,
                serviceId: NodeRelayScope.Active(context) ? NodeRelayScope.ServiceId(context) : null,
                relayScope: NodeRelayScope.ServiceScope(context)
            );
            return Results.Json
            (
                result,
                NodeJson.Options,
                statusCode: result.Replayed
                    ? StatusCodes.Status200OK
                    : StatusCodes.Status202Accepted
            );
        });
        app.MapGet("/node/v1/requests/{requestKey}", (HttpContext context, string requestKey) =>
        {
            // The route already matched, but the query must be exactly operation=accept_quote and
            // nothing else.
            if (!IsRequestLookupQuery(context.Request))
                throw new NodeFault(422, "lookup_operation_required", "原请求查询需要 operation=accept_quote。", false, "修正请求后再试。");
            return Results.Json(work.LookupRequest(BusinessToken(context), requestKey), NodeJson.Options);
        });
        app.MapGet("/node/v1/tasks/{taskId}", (HttpContext context, string taskId) =>
            Results.Json(work.GetTask(BusinessToken(context), taskId), NodeJson.Options));
        app.MapGet("/node/v1/notifications", (HttpContext context)
            => Results.Json(work.GetNotifications(BusinessToken(context)), NodeJson.Options));
        // Acknowledgement needs a JSON body holding only contract_version, and it takes no
        // idempotency key.
        app.MapPost("/node/v1/notifications/{eventId}/ack", async (HttpContext context, string eventId) =>
        {
            var token = BusinessToken(context);
            RequireJson(context);
            var request = NodeJson.Read<NotificationAckRequest>
            (
                await NodeApi.ReadBody(context, 4 * 1024),
                "contract_version"
            );
            return Results.Json(work.AcknowledgeNotification(token, eventId, request), NodeJson.Options);
        });
        app.MapPost("/node/v1/tasks/{taskId}/cancel", async (HttpContext context, string taskId) =>
        {
            var token = BusinessToken(context);
            RequireJson(context);
            var key = RequestKey(context);
            var body = await NodeApi.ReadBody(context, maximumBytes: 4 * 1024);
            var request = NodeJson.Read<CancelRequest>(body,
                "contract_version",
                "reason_code");
            // The first cancel returns 202 and a replay of the same key returns 200, both with the
            // task body.
            var result = work.CancelTask(token, taskId, key, body, request);
            return Results.Json(result.Task, NodeJson.Options,
                statusCode: result.Replayed
                    ? StatusCodes.Status200OK
                    : StatusCodes.Status202Accepted);
        });
        // Both the order route and the receipt route return GetReceipt for the caller and order
        // id.
        app.MapGet("/node/v1/orders/{orderId}", (HttpContext context, string orderId) =>
            Results.Json(work.GetReceipt(BusinessToken(context), orderId), NodeJson.Options));
        app.MapGet("/node/v1/orders/{orderId}/receipt", (HttpContext context, string orderId) =>
            Results.Json(work.GetReceipt(BusinessToken(context), orderId), NodeJson.Options));
        // Mode-sample routes receive the same helpers, so their token, key, JSON and body-size
        // rules match these endpoints. ReadBody is wrapped so the maximum is always passed
        // explicitly.
        NodeModeSampleApi.MapNodeModeSamples
        (
            app,
            root,
            BusinessToken,
            RequestKey,
            (context, maximum) => ReadBody(context, maximum),
            RequireJson
        );
        // 模拟支付只属于测试环境；控制器绝不映射清算变更入口。
        if (testingEnvironment)
            NodeSimulationPaymentApi.Map(app, work);
        // Any unmapped path or method becomes a 404 NodeFault, which the first middleware turns
        // into the JSON error.
        app.MapFallback(_ => throw new NodeFault(404, "not_implemented", "此路由尚未在当前节点阶段提供。", false, "读取 capabilities，使用已声明的测试入口。"));
        await app.RunAsync(stoppingToken);
        }
        finally
        {
            await app.DisposeAsync();
        }
    }

    /// <summary>
    /// FileShare.None makes a second open of the same file fail with IOException while the first
    /// handle lives; only that exception maps to 409. The caller owns the returned stream, and
    /// disposing it releases the lock.
    /// </summary>
    public static FileStream TakeControllerLock(PrivateNodeRoot root)
    {
        try
        {
            return new FileStream
            (
                root.PathOf("controller.lock"),
                FileMode.OpenOrCreate,
                FileAccess.ReadWrite,
                FileShare.None
            );
        }
        catch (IOException)
        {
            throw new NodeFault
            (
                409,
                "controller_already_running",
                "此数据目录已由一个节点控制器占用。",
                false,
                "修正请求后再试。"
            );
        }
    }

    /// <summary>
    /// Rechecks the raw path and query. "/node/v1/requests/abc?operation=accept_quote" passes.
    /// Adding "&amp;x=1", repeating operation, or a key containing '/' fails.
    /// </summary>
    private static bool IsRequestLookupQuery(HttpRequest request)
    {
        if (!HttpMethods.IsGet(request.Method))
            return false;
        var path = request.Path.Value;
        if (path is null || !path.StartsWith("/node/v1/requests/", StringComparison.Ordinal))
            return false;
        var requestKey = path["/node/v1/requests/".Length..];
        return requestKey.Length > 0 && !requestKey.Contains('/')
            && request.Query.Count == 1
            && request.Query.Keys.Single() == "operation"
            && request.Query.TryGetValue("operation", out var operation)
            && operation.Count == 1 && operation[0] == "accept_quote";
    }

    /// <summary>
    /// Requires GET, the exact identity path, and a query with only nonce, holding one value that
    /// NodeConnectionProof.IsNonce accepts.
    /// </summary>
    private static bool IsIdentityQuery(HttpRequest request)
        => request.Method == "GET"
           && request.Path == "/node/v1/identity-proof"
           && request.Query.Count == 1
           && request.Query.TryGetValue("nonce", out var nonce)
           && nonce.Count == 1 && NodeConnectionProof.IsNonce(nonce[0]);

    /// <summary>
    /// Requires one Authorization value that starts with "Bearer " in any case and is exactly 50
    /// characters long, so the token is 43 characters. "Bearer " plus 42 characters gets 401. The
    /// token is then checked against any relay identity before it is returned.
    /// </summary>
    internal static string BusinessToken(HttpContext context)
    {
        var values = context.Request.Headers.Authorization;
        string? result = null;
        if (values.Count == 1 && values[0] is { } header
            && header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)
            && header.Length == 7 + 43)
            result = header[7..];
        if (result is null)
            throw new NodeFault
            (
                401,
                "authentication_required",
                "需要本调用者的有效测试凭据。",
                false,
                "修正请求后再试。"
            );
        NodeRelayScope.AssertAutomaticIdentity(context, result);
        return result;
    }

    /// <summary>
    /// Compares only the media type before the first ';', trimmed and case-insensitive.
    /// "Application/JSON; charset=utf-8" passes, while "application/json-patch" or a missing header
    /// gives 415.
    /// </summary>
    internal static void RequireJson(HttpContext context)
    {
        var header = context.Request.ContentType;
        if (header is null ||
            !header.Split(';', 2)[0].Trim().Equals("application/json", StringComparison.OrdinalIgnoreCase))
        {
            throw new NodeFault(415, "json_required", "请求必须使用 application/json。", false, "修正请求后再试。");
        }
    }

    /// <summary>
    /// Exactly one non-empty Idempotency-Key is required. Repeated headers are rejected with 422,
    /// and any non-empty string is accepted as the key.
    /// </summary>
    internal static string RequestKey(HttpContext context)
    {
        var values = context.Request.Headers["Idempotency-Key"];
        if (values.Count != 1 || string.IsNullOrEmpty(values[0]))
        {
            throw new NodeFault(422, "request_key_required", "写入必须使用唯一的原请求键。", false, "修正请求后再试。");
        }

        return values[0]!;
    }

    // 普通 JSON 仍用小上限；已登记原文必须按 1,000,000 字节边界接收。
    internal static async Task<byte[]> ReadBody(HttpContext context, int maximumBytes = 16 * 1024)
    {
        // The declared Content-Length is rejected up front. The loop below still enforces the cap
        // for chunked bodies or understated lengths.
        if (context.Request.ContentLength > maximumBytes)
            throw new NodeFault(413, "body_limit", "请求超过本阶段允许的大小。", false, "修正请求后再试。");
        using var memory = new MemoryStream();
        var buffer = new byte[4096];
        int read;
        while ((read = await context.Request.Body.ReadAsync(buffer, context.RequestAborted)) > 0)
        {
            // Checked before writing, so with a 4096-byte maximum a 4096-byte body passes, but one
            // extra byte fails on the read that would push the total past the limit.
            if (memory.Length + read > maximumBytes)
                throw new NodeFault(413, "body_limit", "请求超过本阶段允许的大小。", false, "修正请求后再试。");
            memory.Write(buffer, 0, read);
        }
        return memory.ToArray();
    }

    private static async Task Error(HttpContext context, NodeFault fault, string correlation)
    {
        // Once headers are sent the status can no longer change, so a late fault produces no error
        // body.
        if (context.Response.HasStarted)
            return;
        // After an oversized body, the connection is told to close rather than being reused.
        if (fault.Status == StatusCodes.Status413PayloadTooLarge)
            context.Response.Headers.Connection = "close";
        context.Response.StatusCode = fault.Status;
        await context.Response.WriteAsJsonAsync(new NodeError
        (
            fault.Code,
            fault.SafeMessage,
            fault.Retryable,
            fault.NextAction,
            correlation
        ), NodeJson.Options);
    }
}
