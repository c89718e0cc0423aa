/*
 * Serves a small server-rendered HTML interface under "/use" through which a browser pairs or
 * connects to the node, picks a permitted service, submits input, approves a quoted plan, and then
 * follows, cancels or downloads the resulting task. Configure registers data protection, cookie
 * authentication, antiforgery and form limits, and Map then adds the routes behind a middleware
 * that runs AssertOrigin on every /use request. The signed-in cookie carries only a session id
 * claim, and Identity turns it back into a BrowserSession through NodeWorkStore wherever a session
 * is needed. Every POST reads its body through Form, so antiforgery is checked before any field is
 * used, and every page goes through Html with dynamic values encoded by E and links built by
 * HtmlPath.
 */
using System.Net;
using System.IO;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Runtime.Versioning;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Antiforgery;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Extensions.Primitives;
namespace CalbeNix.Node;
/// <summary>
/// ProtectKeysWithDpapi in Configure uses the Windows data protection API, so the class is marked
/// Windows-only.
/// </summary>
[SupportedOSPlatform("windows")]
internal static class NodeBrowserApi
{
    /// <summary>
    /// Used for the cookie handler registration, each ClaimsIdentity, SignInAsync and SignOutAsync;
    /// these must all use the same name or sign-in lands in a scheme nobody reads.
    /// </summary>
    const string Scheme = "PelnoRoBuyer";
    /// <summary>
    /// Holds the random handshake reference between /use/connect requests; it grants nothing by
    /// itself and is separate from the authentication cookie.
    /// </summary>
    const string PendingCookie = "PelnoRo.Pending";

    internal static void Configure(IServiceCollection services,PrivateNodeRoot root)
    {
        // Keys live under the node root's protected-keyring folder and are encrypted with DPAPI,
        // so auth and antiforgery cookies stay readable across restarts; the fixed application
        // name keeps other apps' protected payloads out.
        services.AddDataProtection().SetApplicationName("PelnoRo.Browser.V1").PersistKeysToFileSystem(new DirectoryInfo(root.PathOf("protected-keyring"))).ProtectKeysWithDpapi();
        services.AddHttpContextAccessor();
        // Lifetime is fixed at one hour with no sliding, and login or access-denied redirects are
        // replaced by bare 401 and 403 statuses.
        services.AddAuthentication(Scheme).AddCookie(Scheme,options=>{options.SlidingExpiration=false;options.ExpireTimeSpan=TimeSpan.FromHours(1);options.Events.OnRedirectToLogin=context=>{context.Response.StatusCode=401;return Task.CompletedTask;};options.Events.OnRedirectToAccessDenied=context=>{context.Response.StatusCode=403;return Task.CompletedTask;};});
        // The cookie builder receives the accessor rather than a path so
        // ScopedBrowserCookieBuilder can place the cookie under each request's own PathBase.
        services.AddOptions<CookieAuthenticationOptions>(Scheme).Configure<IHttpContextAccessor>((options,context)=>options.Cookie=BrowserCookie("PelnoRo.Buyer",context));
        services.AddAntiforgery();
        services.AddOptions<AntiforgeryOptions>().Configure<IHttpContextAccessor>((options,context)=>options.Cookie=BrowserCookie("PelnoRo.Form",context));
        // A single value may reach 1 MiB (1048576 bytes), while the whole multipart body is capped
        // at 1100000 bytes, leaving about 51 KB for the other fields and headers; at most 8 values
        // with keys up to 80 characters are accepted.
        services.Configure<FormOptions>(options=>{options.ValueLengthLimit=1048576;options.MultipartBodyLengthLimit=1100000;options.MultipartHeadersLengthLimit=2048;options.ValueCountLimit=8;options.KeyLengthLimit=80;});
    }
    internal static bool RouteAllowed(string path,string method)=>NodeRemoteRoutes.BrowserAllowed(path,method);
    /// <summary>
    /// Runs before every /use endpoint: any method other than GET or POST, or a route
    /// NodeRemoteRoutes rejects, gets 404 before authentication or form reading.
    /// </summary>
    internal static void AssertOrigin(HttpContext context)
    {
        if((context.Request.Method!="GET"&&context.Request.Method!="POST")||!RouteAllowed(context.Request.Path,context.Request.Method))throw new NodeFault(404,"browser_route_unavailable","没有此网页操作入口。");
        if(context.Request.Method=="POST"){StringValues origin=context.Request.Headers.Origin;string expected=context.Request.Scheme+"://"+context.Request.Host.ToUriComponent();if(origin.Count!=1||origin[0]!=expected||context.Request.Headers["Sec-Fetch-Site"]=="cross-site")throw new NodeFault(403,"browser_origin_denied","提交只能来自本次提供方同源页面。");}
        // Only inline styles are allowed, which the style block in Html relies on; forms may post
        // only to this origin and pages cannot be framed.
        context.Response.Headers.ContentSecurityPolicy="default-src 'none'; style-src 'unsafe-inline'; form-action 'self'; frame-ancestors 'none'; base-uri 'none'; object-src 'none'";
        context.Response.Headers["Referrer-Policy"]="strict-origin";context.Response.Headers["X-Robots-Tag"]="noindex, nofollow";
    }

    internal static void Map(WebApplication app,NodeWorkStore work,PrivateNodeRoot root)
    {
        // The middleware runs before routing reaches the endpoints below, so every /use handler
        // can assume AssertOrigin has already passed.
        app.Use(async(context,next)=>{if(context.Request.Path.StartsWithSegments("/use"))AssertOrigin(context);await next(context);});
        MapHandshake(app,root);
        app.MapGet("/use/pair",(HttpContext context,IAntiforgery csrf)=>Html(context,"配对",$"<h1>连接服务</h1><p>仅输入供方给本人的五分钟一次邀请码。不要输入管理员或模型凭据。</p><form method='post' action='{HtmlPath(context,"/use/pair")}'>{AntiforgeryField(context,csrf)}<label>邀请码<input name='code' autocomplete='off' maxlength='24' required></label><button>配对</button></form>"));
        // The invite code is exchanged for a BrowserSession; the cookie ticket keeps only the
        // session id, expires at the session's own expiry and is never refreshed.
        app.MapPost("/use/pair",async(HttpContext context,IAntiforgery csrf)=>{IFormCollection form=await Form(context,csrf);BrowserSession session=work.PairBrowser(Field(form,"code"));ClaimsIdentity identity=new(new[]{new Claim(ClaimTypes.NameIdentifier,session.SessionId)},Scheme);await context.SignInAsync(Scheme,new(identity),new AuthenticationProperties{IsPersistent=false,ExpiresUtc=session.ExpiresAt,AllowRefresh=false});return Results.Redirect(BrowserPath(context,"/use"));});
        // Unauthenticated visitors get only a link to /use/connect. For a session, a service is
        // listed only when the relay scope allows it and at least one caller permission for it is
        // unrevoked, unexpired and below its call cap, e.g. AcceptedCalls 3 of MaximumCalls 3
        // excludes it.
        app.MapGet("/use",(HttpContext context,IAntiforgery csrf)=>{if(context.User.Identity?.IsAuthenticated!=true)return Html(context,"服务入口","<h1>PelnoRo 服务入口</h1><p>私人输入由提供方电脑接收，黄页只展示服务说明。此受控入口不公开接单，不收费。</p><a href='"+HtmlPath(context,"/use/connect")+"'>连接服务</a>");BrowserSession session=Identity(context,work);IReadOnlyList<NodeServiceOffering> offered=NodeServiceOfferings.Read(root);CallerStandingPermission[] available=new NodeAccessStore(root).CallerPermissions(session.Credential).Where(p=>!p.Revoked&&p.ExpiresAt>DateTimeOffset.UtcNow&&p.AcceptedCalls<p.MaximumCalls).ToArray();NodeServiceOffering[] services=offered.Where(o=>NodeRelayScope.Allows(context,o.ServiceId,o.ServiceVersion,null)&&available.Any(p=>p.ServiceId==o.ServiceId)).ToArray();
        string body="<h1>使用服务</h1><p>客户："+E(session.PrincipalId)+" · 费用 0 USD。确认计划后才创建订单。</p>";
        if(services.Length>0)foreach(var item in services)body+=ServiceForm(context,csrf,item);else body+="<p>当前没有本客户获准的可用服务。真实 AI 服务尚未启用。</p>";
        // Earlier plans of this session are listed so a buyer can return to an order after leaving
        // the page.
        IReadOnlyList<string> plans=work.BrowserPlanIds(session);
        if(plans.Count>0)body+="<p>原计划与订单</p><ul>"+string.Join("",plans.Select(id=>$"<li><a href='{HtmlPath(context,"/use/order/"+id)}'>{E(id)}</a></li>"))+"</ul>";
        return Html(context,"使用服务",body+$"<form method='post' action='{HtmlPath(context,"/use/logout")}'>{AntiforgeryField(context,csrf)}<button>退出配对</button></form>");
    });
        app.MapPost("/use/plan",async(HttpContext context,IAntiforgery csrf)=>
        {
            // The session is resolved before the body is touched, so an unauthenticated upload is
            // refused without being read.
            BrowserSession session=Identity(context,work);
            Stream original=context.Request.Body;
            using Stream upload=work.OpenBrowserUpload(session.Credential).Wrap(original,leaveOpen:true);using IDisposable payload=work.EnterPayload();
            context.Request.Body=upload;
            IFormCollection form;
            // The wrapper is swapped in only while the form is parsed and the original body is
            // restored in finally, even when antiforgery or parsing throws.
            try{form=await Form(context,csrf);}finally{context.Request.Body=original;}
            string service=Field(form,"service_id");
            // Under a relay scope, the business rules are checked against the offering's version
            // and single action; an unknown service passes empty strings.
            if(NodeRelayScope.Active(context)){NodeServiceOffering? offering=NodeServiceOfferings.Read(root).SingleOrDefault(o=>o.ServiceId==service);NodeRelayScope.AssertBusiness(context,new NodeAccessStore(root),session.Credential,service,offering?.ServiceVersion??"",offering?.Actions.SingleOrDefault()??"",NodeRelayScope.ServiceScope(context)?.PermissionId);}
            string input=Field(form,"input",required:false);var files=form.Files;string text=Field(form,"text",required:false);string marker=Field(form,"marker",required:false);byte[] bytes;
            // The short-text service accepts only text plus marker; mixing in JSON or a file is a
            // 422.
            if(service=="text.organize.v1")
            {
                if(input.Length>0||files.Count!=0)throw new NodeFault(422,"browser_input_choice","短文服务只提交正文和本次标记，不同时提交 JSON 或文件。");
                bytes=EncodeTextInput(text,marker);
            }
            else
            {
                // Table services accept either pasted JSON or one file, never both and never text
                // or marker fields.
                if(text.Length>0||marker.Length>0)throw new NodeFault(422,"browser_input_choice","表格服务只提交表格 JSON 或文件。");
                if(files.Count>1||(files.Count==1&&input.Length>0))throw new NodeFault(422,"browser_input_choice","请选择粘贴文本或一个文件，不同时提交两份资料。");
                if(files.Count==1)
                {
                    // The file part must be named "file" and hold 1 to 1048576 bytes, so an empty
                    // file is rejected with 413 just like an oversized one.
                    if(files[0].Name!="file"||files[0].Length is<1 or>1048576)throw new NodeFault(413,"browser_input_limit","文件须为 1 MiB 内的 JSON。");
                    using MemoryStream buffer=new();await files[0].CopyToAsync(buffer,context.RequestAborted);bytes=buffer.ToArray();
                }else bytes=System.Text.Encoding.UTF8.GetBytes(input);
            }
            // The request_key from the form is passed with the input bytes so the plan is tied to
            // the form instance that produced it; the browser is then sent to the plan page.
            BrowserPlan plan=work.PrepareBrowserPlan(session.SessionId,Field(form,"request_key"),service,bytes,NodeRelayScope.ServiceScope(context));return Results.Redirect(BrowserPath(context,"/use/order/"+plan.PlanId));
        });
        // Shows a plan awaiting approval or, once ordered, the task's state, result preview and
        // actions.
        app.MapGet("/use/order/{planId}",(HttpContext context,IAntiforgery csrf,string planId)=>
        {
            // Set only when a result download is opened below; it decides whether the page is
            // returned metered.
            NodeTransferSession? transfer=null;
            BrowserSession session=Identity(context,work);BrowserPlan plan=work.ReadBrowserPlan(session,planId);QuoteTerms t=plan.Quote.Terms;
            string body=$"<h1>{(plan.Order==null?"计划":"原订单")}</h1><dl><dt>服务</dt><dd>{E(t.ServiceId)} / {E(t.ServiceVersion)}</dd><dt>输入摘要</dt><dd>{E(t.InputDigest)}</dd><dt>收件者</dt><dd>{E(string.Join(", ", plan.Permission.DataRecipients))}</dd><dt>费用上限</dt><dd>0 USD</dd><dt>核验</dt><dd>{E(t.VerificationPolicy.AcceptanceStatement)}</dd></dl>";
            // The approve form echoes the plan id and the terms digest shown, so approval refers
            // to exactly these terms; an expired plan shows no form.
            if(plan.Order==null){body+="<p>有效至 "+E(plan.ExpiresAt.ToString("u"))+"。改变输入或服务必须重看计划。确认会使用原持续许可中的一次名额。</p>";if(plan.ExpiresAt>DateTimeOffset.UtcNow)body+=$"<form method='post' action='{HtmlPath(context,"/use/approve")}'>{AntiforgeryField(context,csrf)}<input type='hidden' name='plan_id' value='{E(plan.PlanId)}'><input type='hidden' name='terms_digest' value='{E(plan.Quote.TermsDigest)}'><button>批准并提交</button></form>";else body+="<p>计划已过期，未提交。</p>";}
            else
            {
                TaskView task=work.GetTask(session.Credential,plan.Order.TaskId);body+=$"<p>订单：{E(plan.Order.OrderId)}<br>任务：{E(task.TaskId)}<br>状态：<strong>{E(task.State)}</strong></p>";
                if(task.State=="succeeded"&&task.ResultRef!=null)
                {
                    IDisposable? resultPayload=null;
                    // A transfer_busy fault while taking a payload slot is swallowed so the page
                    // still renders with just a download link; any other fault propagates.
                    try{resultPayload=work.EnterPayload();}catch(NodeFault ex)when(ex.Code=="transfer_busy"){}
                    if(resultPayload==null){body+="<p>原结果已完成；文件传输忙碌，稍后可从原结果下载，不必重新执行任务。</p><a href='"+HtmlPath(context,"/use/result/"+planId)+"'>下载原结果</a>";}
                    else using(IDisposable p=resultPayload)
                    {
                        // The result is decoded with a UTF-8 decoder that throws on invalid bytes
                        // rather than substituting characters.
                        transfer=work.OpenObjectDownload(session.Credential,task.ResultRef);string result;byte[] snapshot=work.ReadObject(session.Credential,task.ResultRef);result=new UTF8Encoding(false,true).GetString(snapshot);string caution=t.ServiceId=="text.organize.v1"?"提供方仅检查格式、长度、三条步骤和原标记；不保证内容真实，买方内容验收仍待确认。":"提供方检查通过；买方内容验收仍待确认。";
                        // The preview is cut at 12,000 characters with a note pointing to the full
                        // download.
                        body+=$"<p>{E(caution)}</p><pre>{E(result.Length<=12_000?result:result[..12_000]+"\n（预览截断；完整内容见下载）")}</pre><a href='{HtmlPath(context,"/use/result/"+planId)}'>下载原结果</a>";
                    }
                }
                else if(task.State is "queued" or "starting" or "running" or "cancel_requested")
                {
                    // The page reloads every 3 seconds only during the first 2 minutes after the
                    // quote was issued; an unparseable IssuedAt disables the refresh.
                    if(DateTimeOffset.TryParse(t.IssuedAt,out DateTimeOffset issued)&&DateTimeOffset.UtcNow<issued.AddMinutes(2))context.Response.Headers["Refresh"]="3";
                    body+=$"<p><a href='{HtmlPath(context,"/use/order/"+planId)}'>查询原任务</a></p><form method='post' action='{HtmlPath(context,"/use/cancel/"+planId)}'>{AntiforgeryField(context,csrf)}<button>取消原任务</button></form>";
                }
                else if(task.State=="reconciliation_required")body+="<p>结果未知，保留原单核对，不自动再执行。</p>";
            }
            // When a result was opened, the rendered page is wrapped so the transfer is metered
            // through the payload admission rather than returned directly.
            body+="<p><a href='"+HtmlPath(context,"/use")+"'>服务入口</a></p>";Microsoft.AspNetCore.Http.IResult page=Html(context,"原计划与订单",body);return transfer==null?page:NodeWorkStore.MeterLazyResult(()=>page,transfer,work.PayloadAdmission);
        });
        // The relay service id is passed only when a relay scope is active; otherwise null.
        app.MapPost("/use/approve",async(HttpContext context,IAntiforgery csrf)=>{BrowserSession session=Identity(context,work);IFormCollection form=await Form(context,csrf);string id=Field(form,"plan_id");work.ApproveBrowserPlan(session.SessionId,id,Field(form,"terms_digest"),NodeRelayScope.Active(context)?NodeRelayScope.ServiceId(context):null,NodeRelayScope.ServiceScope(context));return Results.Redirect(BrowserPath(context,"/use/order/"+id));});
        // The form is read only for its antiforgery check. The cancel key is derived from the plan
        // id, so repeated clicks send the same key.
        app.MapPost("/use/cancel/{planId}",async(HttpContext context,IAntiforgery csrf,string planId)=>{BrowserSession session=Identity(context,work);IFormCollection _=await Form(context,csrf);BrowserPlan plan=work.ReadBrowserPlan(session,planId);if(plan.Order==null)throw new NodeFault(409,"browser_order_missing","没有已接受的原订单。");CancelRequest request=new("1.1","user_request");work.CancelTask(session.Credential,plan.Order.TaskId,planId+"-cancel",JsonSerializer.SerializeToUtf8Bytes(request,NodeJson.ArchiveOptions),request);return Results.Redirect(BrowserPath(context,"/use/order/"+planId));});
        // A GET with no form; it is refused with 409 unless the task succeeded with a result,
        // whose media type and file name come from the quoted terms.
        app.MapGet("/use/result/{planId}",(HttpContext context,string planId)=>{BrowserSession session=Identity(context,work);BrowserPlan plan=work.ReadBrowserPlan(session,planId);if(plan.Order==null)throw new NodeFault(409,"browser_result_unavailable","原任务尚无结果。");TaskView task=work.GetTask(session.Credential,plan.Order.TaskId);if(task.State!="succeeded"||task.ResultRef==null)throw new NodeFault(409,"browser_result_unavailable","原任务尚无合格结果。");return work.MeterObjectResult(session.Credential,task.ResultRef,InstalledServiceCatalog.ResultMedia(plan.Quote.Terms),InstalledServiceCatalog.ResultName(plan.Quote.Terms));});
        // The node-side session is revoked before the cookie is cleared, so a copied cookie no
        // longer resolves.
        app.MapPost("/use/logout",async(HttpContext context,IAntiforgery csrf)=>{BrowserSession session=Identity(context,work);IFormCollection _=await Form(context,csrf);work.RevokeBrowser(session.SessionId);await context.SignOutAsync(Scheme);return Results.Redirect(BrowserPath(context,"/use"));});
    }
    /// <summary>
    /// Builds one service's multipart form; each render mints a new request_key, so reloading the
    /// page produces a fresh key.
    /// </summary>
    static string ServiceForm(HttpContext context,IAntiforgery csrf,NodeServiceOffering offering)
    {
        string fields="<input type='hidden' name='service_id' value='"+E(offering.ServiceId)+"'>";
        // The marker default is "text-" plus a 32-hex GUID, which fits the pattern and the
        // 80-character limit.
        if(offering.ServiceId=="text.organize.v1")fields+=$"<p>正文将交给提供方专用 Codex 和 OpenAI；只检查输出格式，内容需要本人验收。</p><label>正文<textarea name='text' rows='7' maxlength='6000' required></textarea></label><label>本次标记<input name='marker' maxlength='80' pattern='[A-Za-z0-9_-]+' value='text-{Guid.NewGuid():N}' required></label>";
        else fields+="<label>输入 JSON<textarea name='input' rows='7' placeholder='[{&quot;name&quot;:&quot;本次新标记&quot;,&quot;text&quot;:&quot;需要转换的内容&quot;}]'></textarea></label><label>或选择 JSON 文件<input type='file' name='file' accept='.json,application/json'></label>";
        return $"<h2>{E(offering.ServiceId)}</h2><p>{E(offering.OutputSummary)}</p><form method='post' action='{HtmlPath(context,"/use/plan")}' enctype='multipart/form-data'>{AntiforgeryField(context,csrf)}<input type='hidden' name='request_key' value='web-{Guid.NewGuid():N}'>{fields}<button>查看计划</button></form>";
    }

    /// <summary>
    /// Serializes the text and marker, then passes the bytes through
    /// ShortTextServiceDefinition.Input before returning them; that call's return value is not
    /// used.
    /// </summary>
    internal static byte[] EncodeTextInput(string text,string marker)
    {
        byte[] encoded=JsonSerializer.SerializeToUtf8Bytes(new ShortTextInput(text,marker),NodeJson.Options);
        ShortTextServiceDefinition.Input(encoded);return encoded;
    }
    /// <summary>
    /// A missing NameIdentifier claim becomes an empty string, which BrowserIdentity must reject.
    /// </summary>
    static BrowserSession Identity(HttpContext context,NodeWorkStore work)=>work.BrowserIdentity(context.User.FindFirstValue(ClaimTypes.NameIdentifier)??"");
    static async Task<IFormCollection> Form(HttpContext context,IAntiforgery csrf)
    {
        // Non-form bodies get 415 before antiforgery runs; a failed token check becomes a 403
        // NodeFault instead of the framework's exception.
        if(!context.Request.HasFormContentType)throw new NodeFault(415,"browser_form_required","请从本次普通表单提交。");
        try{await csrf.ValidateRequestAsync(context);}catch(AntiforgeryValidationException){throw new NodeFault(403,"browser_csrf_denied","表单会话已改变，请重看原页面。");}
        return await context.Request.ReadFormAsync(context.RequestAborted);
    }
    static string Field(IFormCollection form,string key,bool required=true)
    {
        // A repeated key is rejected even when optional; a required key must appear once and be
        // non-empty. An absent optional key yields "".
        StringValues values=form[key];if(values.Count>1||(required&&(values.Count!=1||values[0]==null||values[0]!.Length==0)))throw new NodeFault(422,"browser_form_invalid","表单字段缺失或重复。");return values.Count==0?"":values[0]!;
    }
    /// <summary>
    /// GetAndStoreTokens also writes the antiforgery cookie on the response, so each form page sets
    /// the cookie its token pairs with.
    /// </summary>
    static string AntiforgeryField(HttpContext context,IAntiforgery csrf)=>"<input type='hidden' name='__RequestVerificationToken' value='"+E(csrf.GetAndStoreTokens(context).RequestToken??"")+"'>";
    static string E(string value)=>WebUtility.HtmlEncode(value);
    /// <summary>
    /// Prefixes the route with the request's PathBase, e.g. PathBase "/node" and "/use/pair" give
    /// "/node/use/pair".
    /// </summary>
    static string BrowserPath(HttpContext context,string route)=>new PathString(context.Request.PathBase).Add(new PathString(route)).ToUriComponent();
    static string HtmlPath(HttpContext context,string route)=>E(BrowserPath(context,route));
    /// <summary>
    /// Scopes cookies to PathBase plus "/use" per request; Path falls back to the configured value
    /// when no request is current, and Build always overwrites it.
    /// </summary>
    sealed class ScopedBrowserCookieBuilder(IHttpContextAccessor current):CookieBuilder
    {
        public override string Path{get=>current.HttpContext is {} context?NodeBrowserApi.BrowserPath(context,"/use"):base.Path;set=>base.Path=value;}
        public override CookieOptions Build(HttpContext context,DateTimeOffset expiresFrom){CookieOptions options=base.Build(context,expiresFrom);options.Path=NodeBrowserApi.BrowserPath(context,"/use");return options;}
    }
    /// <summary>
    /// Cookies are HttpOnly, SameSite Strict and marked secure only when the request itself came
    /// over HTTPS.
    /// </summary>
    static CookieBuilder BrowserCookie(string name,IHttpContextAccessor context)=>new ScopedBrowserCookieBuilder(context){Name=name,Path="/use",HttpOnly=true,IsEssential=true,SameSite=SameSiteMode.Strict,SecurePolicy=CookieSecurePolicy.SameAsRequest};
    /// <summary>
    /// Braces in the style block are doubled because the page is an interpolated string; a relay
    /// scope adds its contents notice above the body.
    /// </summary>
    static Microsoft.AspNetCore.Http.IResult Html(HttpContext context,string title,string body)=>Results.Content($"<!doctype html><html lang='zh-CN'><meta charset='utf-8'><meta name='viewport' content='width=device-width,initial-scale=1'><meta name='robots' content='noindex,nofollow'><title>{E(title)} · PelnoRo</title><style>body{{font:16px system-ui;max-width:760px;margin:40px auto;padding:0 20px;line-height:1.6}}label{{display:block;margin:16px 0}}input,textarea,select{{display:block;box-sizing:border-box;width:100%;font:inherit;padding:8px}}button{{font:inherit;padding:8px 18px}}dd{{margin-bottom:10px;overflow-wrap:anywhere}}pre{{white-space:pre-wrap;overflow-wrap:anywhere}}</style><main>{(NodeRelayScope.Active(context)?"<p>"+E(NodeRelayScope.ContentsNotice(context))+"</p>":"")}{body}</main></html>","text/html; charset=utf-8");
    static void MapHandshake(WebApplication app,PrivateNodeRoot root)
    {
        // Lets a browser request access without an invite code, tracked by the pending cookie.
        app.MapGet("/use/connect",(HttpContext context,IAntiforgery csrf)=>
        {
            // An already signed-in browser has its session checked through a newly built
            // NodeWorkStore before being redirected to /use.
            if(context.User.Identity?.IsAuthenticated==true){Identity(context,new NodeWorkStore(root,null,null,false,null,FakePaymentScenario.Authorized));return Results.Redirect(BrowserPath(context,"/use"));}
            string? pending=context.Request.Cookies[PendingCookie];
            // A missing cookie gets 32 random bytes, Base64Url-encoded to 43 characters, kept for
            // 5 minutes.
            if(pending is null){pending=WebEncoders.Base64UrlEncode(RandomNumberGenerator.GetBytes(32));SetPendingCookie(context,pending,DateTimeOffset.UtcNow.AddMinutes(5));}
            BrowserHandshakeStatus? status=new NodeAiClientAccess(root).ReadBrowserHandshake(pending);
            string body="<h1>连接服务</h1>";
            if(status is null)body+=$"<p>申请仅属于当前浏览器。机主已开放自动接入时，在该轮共享范围内自动连接；无需传递邀请码。</p><form method='post' action='{HtmlPath(context,"/use/connect")}'>{AntiforgeryField(context,csrf)}<button>申请连接</button></form>";
            else
            {
                body+="<dl><dt>本次申请</dt><dd id='request-ref'>"+E(status.RequestRef)+"</dd></dl>";
                if(status.State=="pending")
                {
                    // Auto-refresh runs only while the pending request is unexpired.
                    if(status.ExpiresAt>DateTimeOffset.UtcNow)context.Response.Headers["Refresh"]="3";
                    body+=$"<p>当前尚无可用自动接入范围，或机主已暂停。此时尚未取得客户身份或任务权限。</p><form method='post' action='{HtmlPath(context,"/use/connect")}'>{AntiforgeryField(context,csrf)}<button>在原申请中重试</button></form>";
                }
                else if(status.State is "approved" or "session_established")
                    body+=$"<p>本次连接已获准。AI可继续进入原服务。</p><form method='post' action='{HtmlPath(context,"/use/connect/complete")}'>{AntiforgeryField(context,csrf)}<button>进入服务</button></form>";
                else body+="<p>本次连接已失效或被撤回，不会自动重新申请或恢复权限。</p>";
            }
            return Html(context,"连接服务",body);
        });
        app.MapPost("/use/connect",async(HttpContext context,IAntiforgery csrf)=>
        {IFormCollection form=await HandshakeForm(context,csrf);string pending=RequirePending(context);BrowserHandshakeStatus status=new NodeAiClientAccess(root).RequestBrowserHandshake(pending);if(status.State is "pending" or "approved")SetPendingCookie(context,pending,status.ExpiresAt);return Results.Redirect(BrowserPath(context,"/use/connect"));});
        app.MapPost("/use/connect/complete",async(HttpContext context,IAntiforgery csrf)=>
        {IFormCollection form=await HandshakeForm(context,csrf);BrowserSession session=new NodeAiClientAccess(root).CompleteBrowserHandshake(RequirePending(context));ClaimsIdentity identity=new(new[]{new Claim(ClaimTypes.NameIdentifier,session.SessionId)},Scheme);await context.SignInAsync(Scheme,new(identity),new AuthenticationProperties{IsPersistent=false,ExpiresUtc=session.ExpiresAt,AllowRefresh=false});return Results.Redirect(BrowserPath(context,"/use"));});
    }
    static void SetPendingCookie(HttpContext context,string pending,DateTimeOffset expiresAt)
    {
        // Options come from the same scoped builder so the pending cookie shares the /use path and
        // flags; only Expires is overridden.
        CookieOptions options=BrowserCookie(PendingCookie,context.RequestServices.GetRequiredService<IHttpContextAccessor>()).Build(context,DateTimeOffset.UtcNow);
        options.Expires=expiresAt;
        context.Response.Cookies.Append(PendingCookie,pending,options);
    }
    /// <summary>
    /// Without the cookie, even a known request reference cannot complete the handshake.
    /// </summary>
    static string RequirePending(HttpContext context)=>context.Request.Cookies[PendingCookie]??throw new NodeFault(403,"browser_handshake_cookie_required","请在同一实际浏览器继续原连接申请；申请编号本身不能领取权限。");
    static async Task<IFormCollection> HandshakeForm(HttpContext context,IAntiforgery csrf)
    {
        // Only the antiforgery token may appear; any other key or file is a 422, and Field then
        // requires the token exactly once.
        IFormCollection form=await Form(context,csrf);if(form.Files.Count!=0||form.Keys.Any(key=>key!="__RequestVerificationToken"))throw new NodeFault(422,"browser_handshake_form_invalid","连接表单不接受客户身份、邀请码、路径或其他字段。");
        Field(form,"__RequestVerificationToken");return form;
    }
}
