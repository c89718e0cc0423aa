/*
 * Runs a local connector web app that listens only on loopback and links a private node data root
 * to a remote site. It first parses strict command-line options, then opens or creates the data
 * root and builds the count bridge and the site client around it. A slim Kestrel host serves one
 * HTML page and a small JSON API. A middleware checks loopback, host/origin and a bearer session
 * on each request before the route runs. The page swaps a one-time URL fragment for a session
 * token at /api/bootstrap, and routes then hand binding, activation, pause, revoke and status to
 * the bridge and client. After startup the real port is read back, the bootstrap address is
 * printed and optionally opened, and the client transport runs until the host stops.
 */
using System.Diagnostics;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace CalbeNix.Node;

/// <summary>
/// The platform analyzer flags calls to this class from code that is not guarded for Windows.
/// </summary>
[SupportedOSPlatform("windows")]
public static class H1ConnectorCommand
{
    /// <summary>
    /// Returns 0 after a normal shutdown. Invalid options surface as faults from
    /// H1ConnectorProtocol.Fault, thrown before the data root is touched or the host is built.
    /// </summary>
    public static async Task<int> RunAsync(string[] args)
    {
        // Ordinal comparison makes option names case-sensitive, so "--Listen-Port" is not
        // recognised.
        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        var allowed = new[] {
            "--data-root", "--site-origin", "--listen-port",
            "--isolated-development", "--open-browser", "--test-root-certificate",
            "--test-bootstrap-output",
            "--capability", "--upscale-runtime"
        };
        // Arguments are read strictly as name/value pairs. For
        // ["--open-browser","false","--listen-port"], the trailing name has no value and the call
        // fails. An unknown name fails, and so does a repeated name, because TryAdd returns false.
        for (var index = 0; index < args.Length; index += 2)
        {
            if (index + 1 >= args.Length || !allowed.Contains(args[index], StringComparer.Ordinal) ||
                !values.TryAdd(args[index], args[index + 1]))
                throw H1ConnectorProtocol.Fault("connector_arguments_invalid");
        }

        // Only the exact strings "true" and "false" are accepted. Values such as "True" or "1"
        // fail instead of falling back to a default.
        var isolated = values.GetValueOrDefault("--isolated-development", "false") switch
        {
            "true" => true,
            "false" => false,
            _ => throw H1ConnectorProtocol.Fault("connector_arguments_invalid")
        };
        // With no --capability option the connector runs as table_count.
        var capabilityKind = values.GetValueOrDefault("--capability", "table_count");
        var isCount = capabilityKind == "table_count";
        var isImage = capabilityKind == "image_upscale";
        var upscaleRuntime = values.GetValueOrDefault("--upscale-runtime");
        // Three rules: the capability must be one of the two known kinds, --upscale-runtime must
        // be given exactly when the kind is image_upscale, and that path must be fully qualified.
        // For example, table_count with a runtime path fails, and image_upscale with a relative
        // path such as "rt\bin" fails.
        if (!isCount && !isImage ||
            isImage != (upscaleRuntime is not null) ||
            upscaleRuntime is not null && !Path.IsPathFullyQualified(upscaleRuntime))
            throw H1ConnectorProtocol.Fault("connector_arguments_invalid");
        // Runtime paths that begin with two backslashes, such as UNC share paths, are rejected
        // even though they count as fully qualified.
        if (upscaleRuntime?.StartsWith(@"\\", StringComparison.Ordinal) == true)
            throw H1ConnectorProtocol.Fault("connector_arguments_invalid");
        // The path is normalised so the bridge gets one canonical form. For example,
        // "C:\rt\bin\..\" becomes "C:\rt\" after GetFullPath and "C:\rt" after trimming.
        if (upscaleRuntime is not null)
            upscaleRuntime = Path.TrimEndingDirectorySeparator(Path.GetFullPath(upscaleRuntime));
        var site = H1ConnectorProtocol.SiteOrigin(
            values.GetValueOrDefault("--site-origin", "https://pelnoro.com"), isolated);
        // The test-only options are refused outside isolated development just for being present.
        // Passing "--test-bootstrap-output false" without isolation still fails.
        if (!isolated && (values.ContainsKey("--test-root-certificate") ||
                values.ContainsKey("--test-bootstrap-output")))
            throw H1ConnectorProtocol.Fault("connector_test_options_invalid");
        var bootstrapOutput = values.GetValueOrDefault("--test-bootstrap-output", "false") switch
        {
            "true" => true,
            "false" => false,
            _ => throw H1ConnectorProtocol.Fault("connector_arguments_invalid")
        };
        // The default port 0 asks Kestrel for an ephemeral port. The port must parse as an int in
        // 0–65535 and must not be NodeApi.BusinessPort or one of the three other listed ports.
        if (!int.TryParse(values.GetValueOrDefault("--listen-port", "0"), out var port) ||
            port is < 0 or > 65535 or NodeApi.BusinessPort or 18171 or 18248 or 18250)
            throw H1ConnectorProtocol.Fault("connector_port_invalid");
        var openBrowser = values.GetValueOrDefault("--open-browser", "true") switch
        {
            "true" => true,
            "false" => false,
            _ => throw H1ConnectorProtocol.Fault("connector_arguments_invalid")
        };
        // By default the two capability kinds use separate folders under local application data,
        // so they never share a data root unless --data-root points them at the same place.
        var rootPath = values.GetValueOrDefault("--data-root", Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "PelnoRo", isCount ? "Connector" : "ImageConnector"));
        // An existing directory is opened as a node root; otherwise a new root is initialised at
        // that path.
        var root = Directory.Exists(rootPath)
            ? PrivateNodeRoot.Open(rootPath)
            : PrivateNodeRoot.Initialize(rootPath);
        // The using declarations dispose in reverse order, so the client, which is built on the
        // bridge, is disposed before the bridge.
        using var bridge = new H1CountBridge(root, upscaleRuntime);
        using var client = new H1ConnectorClient(
            bridge, site, isolated,
            values.GetValueOrDefault("--test-root-certificate"));
        // This one authority instance is shared by the middleware (Authorize), the bootstrap route
        // (Exchange) and the startup code, which reads BootstrapFragment from it.
        var authority = new H1LocalAuthority();
        // Args are empty and the configuration sources are cleared on the next line, so no
        // command-line, environment or settings-file configuration reaches the host. Only the
        // explicit Kestrel setup below applies.
        var builder = WebApplication.CreateSlimBuilder(new WebApplicationOptions {
            Args = [], ContentRootPath = AppContext.BaseDirectory
        });
        builder.Configuration.Sources.Clear();
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(k => {
            k.AddServerHeader = false;
            // Request bodies are capped at 4096 bytes, the same limit Body passes to
            // NodeApi.ReadBody.
            k.Limits.MaxRequestBodySize = 4096;
            // Binds only the IPv4 loopback address, on the requested port or an ephemeral one when
            // port is 0.
            k.Listen(System.Net.IPAddress.Loopback, port);
        });
        // Kept nullable so the finally block disposes the app only if Build succeeded.
        WebApplication? app = null;
        try
        {
            app = builder.Build();
            // The middleware closure captures this variable and reads it on each request. It
            // starts as the requested port and is overwritten after StartAsync, so host checks use
            // the port actually bound.
            var actualPort = port;
            // The security headers are set before any check, so 403 and 401 responses carry them
            // too. Order of checks: loopback and exact host/origin, then a bearer session for
            // protected paths, then mapping of route exceptions to JSON errors.
            app.Use(async (context, next) => {
                context.Response.Headers.CacheControl = "no-store";
                context.Response.Headers["Referrer-Policy"] = "no-referrer";
                context.Response.Headers["X-Content-Type-Options"] = "nosniff";
                // Every method other than GET counts as a write for the host/origin check.
                var write = context.Request.Method != "GET";
                var originHeaders = context.Request.Headers.Origin;
                // No Origin header gives null and exactly one gives its value. Several Origin
                // headers collapse to the literal "invalid" rather than a joined string.
                var origin = originHeaders.Count == 0 ? null :
                    originHeaders.Count == 1 ? originHeaders.ToString() : "invalid";
                // Requests fail with an empty 403 if they come from a non-loopback or unknown
                // address, carry any query string, or do not pass ExactLocalRequest for the
                // current port.
                if (context.Connection.RemoteIpAddress is null ||
                    !System.Net.IPAddress.IsLoopback(context.Connection.RemoteIpAddress) ||
                    context.Request.QueryString.HasValue ||
                    !H1LocalAuthority.ExactLocalRequest(
                        context.Request.Host.ToString(), origin, actualPort, write))
                {
                    context.Response.StatusCode = StatusCodes.Status403Forbidden;
                    return;
                }
                // The page and the bootstrap exchange are exempt because the browser holds no
                // session token until /api/bootstrap returns one. Every other path, including
                // unknown ones, needs a valid bearer token.
                if (context.Request.Path != "/" && context.Request.Path != "/api/bootstrap")
                {
                    var authorization = context.Request.Headers.Authorization.ToString();
                    // The "Bearer " prefix is matched case-sensitively, and the token is
                    // everything after its 7 characters.
                    if (!authorization.StartsWith("Bearer ", StringComparison.Ordinal) ||
                        !authority.Authorize(authorization[7..]))
                    {
                        context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                        return;
                    }
                }
                // A NodeFault becomes its own status with {"error": code}. A JsonException, which
                // includes duplicate keys reported by Body, becomes 422 "connector_json_invalid".
                // Other exception types are not handled here.
                try { await next(); }
                catch (NodeFault fault)
                {
                    context.Response.StatusCode = fault.Status;
                    await context.Response.WriteAsJsonAsync(new { error = fault.Code });
                }
                catch (System.Text.Json.JsonException)
                {
                    context.Response.StatusCode = StatusCodes.Status422UnprocessableEntity;
                    await context.Response.WriteAsJsonAsync(new { error = "connector_json_invalid" });
                }
            });
            // Each page load gets a fresh nonce, and the policy allows only the inline script
            // carrying it. The script has no session until bootstrap succeeds.
            app.MapGet("/", (HttpContext context) => {
                // 24 random bytes encode to exactly 32 Base64 characters with no padding.
                var nonce = Convert.ToBase64String(RandomNumberGenerator.GetBytes(24));
                context.Response.Headers.ContentSecurityPolicy =
                    "default-src 'none'; script-src 'nonce-" + nonce + @"'; style-src 'unsafe-inline'; " +
                    "connect-src 'self'; frame-ancestors 'none'; base-uri 'none'; form-action 'none'";
                // The "{{nonce}}" placeholder is swapped for this load's nonce. The script reads
                // the one-time token from the fragment and clears it from the address bar with
                // history.replaceState. It keeps the returned session only in memory and sends it
                // as a Bearer header, with credentials omitted.
                return Results.Content(("<!doctype html><html lang=\"zh-CN\"><meta charset=\"utf-8\"><meta name=\"viewport\" content=\"width=device-width,initial-scale=1\">\n" +
                    "<title>PELNORO Local Node</title><style>body{font:16px system-ui;max-width:46rem;margin:3rem auto;padding:1rem;color:#172d3d;background:#f4f7fa}section{background:white;border-radius:1rem;padding:1.5rem;margin:1rem 0}button,input{font:inherit;padding:.7rem;margin:.3rem 0}input{width:95%}button{cursor:pointer}pre{white-space:pre-wrap;word-break:break-word}#message{min-height:2em}</style>\n" +
                    "<h1>PELNORO Local Node</h1><p id=\"intro\">固定表格分组计数 · 私有输入和结果 · 无模型及付费调用</p>\n" +
                    "<section><h2>1. 绑定提供者账户</h2><p>在 PELNORO 本人账户的节点绑定入口核对下方 Node ID，只允许指定买方和此固定能力。将一次返回的绑定凭证粘贴在此；不会在地址或日志中保存。</p><a id=\"setup\" hidden target=\"_blank\" rel=\"noopener noreferrer\">打开网站节点绑定页</a><pre id=\"node\"></pre><input id=\"binding\" type=\"password\" autocomplete=\"off\" placeholder=\"本人账户签发的绑定凭证\"><button id=\"bind\">导入绑定，保持暂停</button></section>\n" +
                    "<section><h2 id=\"scope-heading\">2. 核对并开放一次调用</h2>\n" +
                    "<h3>能力卡草稿</h3><pre id=\"draft\">正在读取草稿</pre>\n" +
                    "<p id=\"capability-scope\">只接受单列 CSV，转换后的 JSON 也受输入上限约束。本轮仅 1 次、最长 55 分钟；暂停和恢复不会补充已用次数。</p>\n" +
                    "<button id=\"activate\">我允许此范围，开放／恢复</button> <button id=\"pause\">暂停</button> <button id=\"revoke\">撤销绑定和执行授权</button><pre id=\"status\"></pre>\n" +
                    "<h3 id=\"backend-heading\">本机统计程序</h3><p><code id=\"backend-target\">127.0.0.1:18171/fixture/v1/count</code><span id=\"backend-help\">。需运行原 ReferenceTool 统计程序。</span></p>\n" +
                    "<button id=\"check-backend\" type=\"button\" disabled>检查本机统计入口</button><p id=\"backend-state\" role=\"status\">尚未检查。</p>\n" +
                    "<h3>最近调用</h3><p id=\"no-calls\">暂无统计调用记录。</p><ul id=\"recent-calls\"></ul>\n</section>\n" +
                    "<p id=\"message\" role=\"status\"></p><button id=\"refresh\">刷新状态</button> <button id=\"exit\">退出，保留身份和历史</button>\n" +
                    "<p>如需卸载，先退出再移除这个便携程序。保留本机数据目录可保留身份和历史。</p>\n" +
                    "<p>本页只监听本机。一次性凭证及来源校验防止跨站滥用，不能防御已控制本机的恶意软件或浏览器扩展。</p>\n" +
                    "<script nonce=\"{{nonce}}\">\n" +
                    "let session=null;const fragment=location.hash.slice(1);history.replaceState(null,'',location.pathname);const message=document.querySelector('#message');\n" +
                    "async function request(path,body){const response=await fetch(path,{method:body===undefined?'GET':'POST',headers:{...(session?{'Authorization':'Bearer '+session}:{}),...(body===undefined?{}:{'Content-Type':'application/json'})},...(body===undefined?{}:{body:JSON.stringify(body)}),credentials:'omit',cache:'no-store'});const value=await response.json();if(!response.ok)throw new Error(value.error||'本机请求未完成');return value;}\n" +
                    "const labels={paused:'已暂停',connecting:'正在连接网站',online:'已连接网站',reconnecting:'连接中断，正在重连',revoked:'已撤销，可重新绑定',binding_rejected:'网站已拒绝此绑定，请重新绑定',authorization_expired:'授权已到期，请重新绑定',unavailable:'连接配置不可用',stopped:'已退出'};\n" +
                    "const errors={connector_site_authorization_rejected:'网站已明确拒绝旧凭证。本地执行许可已撤销，不会继续重连；请在网站重新绑定。',connector_permission_expired:'本轮授权已到期，本地执行许可已撤销。重新绑定后仍需本人明确开放。',connector_connection_unavailable:'暂未连接成功，原许可和任务历史保留。请检查网络或网站状态。'};\n" +
                    "const backendMessages={\n" +
                    "  route_detected:'固定入口已响应受保护的检查。尚未执行统计。',\n" +
                    "  not_configured:'本机尚未设置固定统计范围。',\n" +
                    "  configuration_mismatch:'现有本机配置和固定统计范围不一致。',\n" +
                    "  local_count_backend_incompatible:'本机程序已响应，但未确认固定统计入口。请核对 ReferenceTool 版本。',\n" +
                    "  local_count_backend_unavailable:'未收到本机统计程序响应。请检查 ReferenceTool 是否已启动。',\n" +
                    "  engine_verified:'原版程序与固定权重哈希均匹配。尚未启动图像放大。',\n" +
                    "  local_engine_integrity_failed:'原版程序、权重或运行库哈希不匹配。此配置禁止启动放大。'\n" +
                    "};\n" +
                    "const taskLabels={queued:'待执行',claimed:'已领取',starting:'正在启动',running:'执行中',succeeded:'已完成',failed:'失败',rejected:'已拒绝',canceled:'已取消',expired:'已到期',unknown:'结果待核对',reconciliation_required:'结果待核对',cancel_requested:'已申请取消'};\n" +
                    "function renderCapability(provider){\n" +
                    "  const draft=provider.capability_draft;\n" +
                    "  if(draft.action==='image_upscale'){\n" +
                    "    document.querySelector('#intro').textContent='本机图像放大 2× / 4× · 私有输入和结果 · 免费试点';\n" +
                    "    document.querySelector('#scope-heading').textContent='2. 核对并开放图像放大';\n" +
                    "    document.querySelector('#capability-scope').textContent='按站端绑定额度执行，最多 10 次。本机授权最长 55 分钟，暂停或恢复不会补充次数。';\n" +
                    "    document.querySelector('#backend-heading').textContent='本机图像引擎';\n" +
                    "    document.querySelector('#backend-help').textContent='。仅使用哈希核验通过的官方原版程序和 x4plus 权重。';\n" +
                    "    document.querySelector('#backend-target').textContent=provider.backend;\n" +
                    "    document.querySelector('#check-backend').textContent='检查程序和权重';\n" +
                    "    document.querySelector('#no-calls').textContent='暂无图像放大记录。';\n" +
                    "    document.querySelector('#draft').textContent=[\n" +
                    "      draft.title,'输入：PNG/JPEG，最多 2 MiB，最长边 1024 像素',\n" +
                    "      '结果：2× / 4×，PNG/JPEG，最多 5 MiB',\n" +
                    "      '模式：标准 / TTA。细重复织纹可能变平，不做人脸修复。',\n" +
                    "      '费用：0 USD（免费试点，不启用支付）'\n" +
                    "    ].join('\\n');\n" +
                    "    return;\n" +
                    "  }\n" +
                    "  document.querySelector('#draft').textContent=[\n" +
                    "    draft.action==='count'?'单列分组计数':draft.title,\n" +
                    "    '输入：单列 UTF-8 CSV，最多 '+provider.input_limit+' 字节',\n" +
                    "    '结果：私有分组计数 CSV，最多 '+provider.output_limit+' 字节',\n" +
                    "    '费用：'+draft.price_minor/100+' '+draft.price_currency,\n" +
                    "    '由供方在网站绑定后开放'\n" +
                    "  ].join('\\n');\n" +
                    "  document.querySelector('#backend-target').textContent=provider.backend;\n" +
                    "}\n" +
                    "function renderRecent(calls){\n" +
                    "  const list=document.querySelector('#recent-calls');\n" +
                    "  list.replaceChildren();\n" +
                    "  for(const call of calls){\n" +
                    "    const item=document.createElement('li'),time=document.createElement('time');\n" +
                    "    time.dateTime=call.updated_at;\n" +
                    "    time.textContent=new Date(call.updated_at).toLocaleString();\n" +
                    "    item.append((taskLabels[call.state]||'状态未知')+' · ',time);\n" +
                    "    list.append(item);\n" +
                    "  }\n" +
                    "  document.querySelector('#no-calls').hidden=calls.length!==0;\n" +
                    "}\n" +
                    "async function refresh(){\n" +
                    "  const state=await request('/api/status'),p=state.provider;\n" +
                    "  document.querySelector('#node').textContent=p.node_id;\n" +
                    "  const binding=p.revoke_pending?'本地已撤销，等待网站确认':p.revoked?'已撤销，可重新绑定':p.bound?'已导入本人绑定':'尚未绑定';\n" +
                    "  document.querySelector('#status').textContent=[\n" +
                    "    '连接：'+(labels[state.connection]||state.connection),'绑定：'+binding,\n" +
                    "    '执行：'+(p.paused?'暂停接收新任务':p.capability_kind==='image_upscale'?'允许本轮图像放大':'允许本轮固定统计'),\n" +
                    "    p.expires_at?'到期：'+new Date(p.expires_at).toLocaleString():'尚未开放执行',\n" +
                    "    state.error?(errors[state.error]||'当前连接未完成，请核对配置后刷新。'):''\n" +
                    "  ].filter(Boolean).join('\\n');\n" +
                    "  renderCapability(p);\n" +
                    "  renderRecent(p.recent_calls);\n" +
                    "  document.querySelector('#activate').disabled=!p.bound||p.revoked||p.revoke_pending;\n" +
                    "  document.querySelector('#bind').disabled=p.bound&&!p.revoked;\n" +
                    "  const setup=document.querySelector('#setup');\n" +
                    "  try{const origin=new URL(state.site_origin);if(origin.protocol!=='https:'||origin.username||origin.password||origin.search||origin.hash||origin.pathname!=='/')throw new Error();setup.href=new URL('/api/v1/node-connector/setup',origin.origin).href;setup.hidden=false;}catch{setup.hidden=true;setup.removeAttribute('href');}\n" +
                    "}\n" +
                    "const actionMessages={'/api/bind':'绑定凭证已导入，当前保持暂停。','/api/activate':'已按显示的范围开放；点击刷新可查看连接状态。','/api/pause':'已暂停，不再接收新任务。','/api/revoke':'本地执行许可已撤销，正在确认网站撤销状态。','/api/exit':'正在退出，身份和历史记录已保留。'};\n" +
                    "const backendState=document.querySelector('#backend-state'),checkBackend=document.querySelector('#check-backend');\n" +
                    "async function action(path,body={}){try{await request(path,body);message.textContent=actionMessages[path]||'操作已完成。';if(path==='/api/activate')backendState.textContent='尚未检查。';if(path!='/api/exit')await refresh();}catch(error){message.textContent=errors[error.message]||error.message;}}\n" +
                    "checkBackend.onclick=async()=>{\n" +
                    "  checkBackend.disabled=true;\n" +
                    "  backendState.textContent='正在检查本机能力。';\n" +
                    "  try{\n" +
                    "    const result=await request('/api/check-backend');\n" +
                    "    backendState.textContent=backendMessages[result.state]||'未能确认本机统计入口。';\n" +
                    "  }catch{backendState.textContent='无法完成检查。请在有效的本机配置页重试。';}\n" +
                    "  finally{checkBackend.disabled=false;}\n" +
                    "};\n" +
                    "document.querySelector('#bind').onclick=()=>{const input=document.querySelector('#binding'),token=input.value;input.value='';action('/api/bind',{binding_token:token});};\n" +
                    "for(const name of ['activate','pause','revoke','exit'])document.querySelector('#'+name).onclick=()=>action('/api/'+name);\n" +
                    "document.querySelector('#refresh').onclick=()=>refresh().catch(error=>message.textContent=error.message);\n" +
                    "(async()=>{try{if(!fragment)throw new Error('请从 Local Node 打开的完整一次性地址进入；过期后重新打开程序。');const result=await request('/api/bootstrap',{token:fragment});session=result.session_token;checkBackend.disabled=false;await refresh();}catch(error){message.textContent=error.message;}})();\n" +
                    "</script></html>").Replace("{{nonce}}", nonce, StringComparison.Ordinal), "text/html; charset=utf-8");
            });
            // Trades the one-time token for a session token; a missing or null "token" string is
            // passed on as "". In bootstrap-output test mode, the file written at startup is
            // deleted once the exchange succeeds.
            app.MapPost("/api/bootstrap", async (HttpContext context) => {
                using var body = await Body(context);
                var result = authority.Exchange(body.RootElement.GetProperty("token").GetString() ?? "");
                if (bootstrapOutput)
                    File.Delete(root.PathOf("h1-bootstrap.txt"));
                return Results.Json(new { session_token = result });
            });
            // Combines the bridge's provider status with the client's connection state and error.
            // The site is reduced to scheme and authority so the page can build its setup link.
            app.MapGet("/api/status", () => Results.Json(new {
                provider = bridge.Status(), connection = client.State,
                error = client.Error, site_origin = site.GetLeftPart(UriPartial.Authority)
            }));
            // The request-abort token is passed through, so a backend check stops when the page's
            // request is cancelled.
            app.MapGet("/api/check-backend", async (CancellationToken stopping) => Results.Json(new {
                state = await bridge.CheckBackendAsync(stopping)
            }));
            // Imports the binding token against the configured site. The reply always reports
            // paused, and activation is a separate call.
            app.MapPost("/api/bind", async (HttpContext context) => {
                using var body = await Body(context);
                bridge.ImportBinding(site, body.RootElement.GetProperty("binding_token").GetString() ?? "");
                return Results.Json(new { imported = true, paused = true });
            });
            app.MapPost("/api/activate", () => { bridge.Activate(); return Results.Json(new { active = true }); });
            // Pausing also drops the site connection, so no new work arrives until activation.
            app.MapPost("/api/pause", () => { bridge.Pause(); client.Disconnect(); return Results.Json(new { paused = true }); });
            // Revoke takes effect locally and disconnects at once. The response flags local_only,
            // and the page's status shows whether site confirmation is still pending.
            app.MapPost("/api/revoke", () => {
                bridge.RequestRevoke(); client.Disconnect();
                return Results.Json(new { revoked = true, local_only = true });
            });
            // Exit pauses and disconnects before stopping the host, so the saved binding is left
            // paused. The data root is kept.
            app.MapPost("/api/exit", () => {
                bridge.Pause(); client.Disconnect();
                app.Lifetime.StopApplication();
                return Results.Json(new { stopping = true, identity_retained = true });
            });
            // After StartAsync the server reports its bound address. Single() relies on the one
            // Listen call above producing exactly one address.
            await app.StartAsync();
            var address = app.Services.GetRequiredService<IServer>()
                .Features.Get<IServerAddressesFeature>()!.Addresses.Single();
            actualPort = new Uri(address).Port;
            // The bootstrap token goes in the URL fragment, which browsers do not send in HTTP
            // requests. Only the page script reads it.
            var firstAddress = "http://127.0.0.1:" + actualPort + "/#" + authority.BootstrapFragment;
            // Test mode also writes the address into the data root; the bootstrap route deletes
            // that file once the token is exchanged.
            if (bootstrapOutput) root.WriteH1Bootstrap(firstAddress);
            // Prints a single JSON line to standard output. The bootstrap address is left out, and
            // paused reads true when no binding exists yet.
            Console.WriteLine(System.Text.Json.JsonSerializer.Serialize(new {
                status = "ready", node_id = bridge.NodeId,
                listen = "http://127.0.0.1:" + actualPort,
                bootstrap_channel = "one-time fragment opened only in the local browser",
                paused = bridge.Binding?.Paused ?? true
            }));
            // UseShellExecute opens the address with the system's default handler for http URLs.
            if (openBrowser)
                Process.Start(new ProcessStartInfo(firstAddress) { UseShellExecute = true });
            // The client transport starts only after the local page is reachable and stops through
            // ApplicationStopping. Its cancellation is swallowed after shutdown, but any other
            // failure propagates out of RunAsync.
            var transport = client.RunAsync(app.Lifetime.ApplicationStopping);
            await app.WaitForShutdownAsync();
            try { await transport; }
            catch (OperationCanceledException) { }
        }
        finally
        {
            // Disposal runs even when startup or the transport throws.
            if (app is not null)
                await app.DisposeAsync();
        }
        return 0;
    }

    /// <summary>
    /// Parses a JSON request body for the POST routes; the caller must dispose the returned
    /// document.
    /// </summary>
    static async Task<System.Text.Json.JsonDocument> Body(HttpContext context)
    {
        // Only the media type before ";" is compared, case-sensitively. "application/json;
        // charset=utf-8" passes, while "Application/JSON" or a missing Content-Type raises
        // connector_json_required.
        if (context.Request.ContentType?.Split(';')[0] != "application/json")
            throw H1ConnectorProtocol.Fault("connector_json_required");
        var bytes = await NodeApi.ReadBody(context, 4096);
        // The body is limited to 4096 bytes, and MaxDepth 3 rejects deeper nesting with a
        // JsonException, which the middleware turns into 422.
        var document = System.Text.Json.JsonDocument.Parse(
            bytes, new System.Text.Json.JsonDocumentOptions { MaxDepth = 3 });
        // Duplicate property names also raise a JsonException, so {"token":"a","token":"b"} is
        // rejected instead of one value silently winning.
        NodeJson.CheckDuplicates(document.RootElement,
            () => new System.Text.Json.JsonException());
        return document;
    }
}
