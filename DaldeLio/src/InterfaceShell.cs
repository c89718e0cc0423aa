/*
 * Builds every full HTML page the site serves, plus its error pages. Render picks a page mode from
 * the active route, panelOpen and whether the read-only preview directory is active: a separate
 * focus home, a normal panel page, a world-style header, or a first-use sheet. Each later mode
 * overwrites the header, panel or footer fragments built earlier, so the order of assignments
 * decides the result. The finished markup goes through HumanLanguage.RewriteLinks and then
 * PreviewDirectoryRead.HtmlLinks. WantsHtml decides whether a request gets such a page, and Error
 * builds a localized failure page through Views.Layout.
 */
using System.Security;

namespace DaldeLio;

public static class InterfaceShell
{
    /// <summary>
    /// Static and settable, so one value is shared by every render in the process. When it is null,
    /// no notice paragraph is emitted. When it is set, it is encoded through E before it goes into
    /// the header, the world header or the first-use sheet.
    /// </summary>
    internal static string? LocalPreviewNotice { get; set; }

    /// <summary>
    /// Title, notice, preview prefix, canonical URL and error code all pass through this encoder,
    /// but the body HTML handed to Render is inserted as is.
    /// </summary>
    static string E(object? value) => Views.E(value);

    /// <summary>
    /// The body is trusted markup. The active value is either the route key "discover" or a path
    /// with or without a leading slash. When panelOpen is false, the body is emitted without the
    /// panel wrapper.
    /// </summary>
    public static string Render(string title, string body, string active, string baseUrl, bool indexable, bool panelOpen = true)
    {
        // The context link is appended before any other step, so the later body.Contains checks
        // for intent markers also see its markup.
        body = body + ContentReviewViews.ContextLink(active);
        baseUrl = PreviewDirectoryRead.Base(baseUrl);
        // Canonical path examples: "discover" becomes "/", "intent-cards" becomes "/intent-cards",
        // and "/space" stays "/space".
        var canonicalPath = active == "discover" ? "/" : active.StartsWith('/') ? active : "/" + active;
        var workspaceHome = active == "/space" || active == "/catalog";
        // Home means the discover route with the panel closed. First use needs the preview to be
        // inactive and matches intent-cards with or without a slash.
        var home = active == "discover" && !panelOpen;
        var firstUse = !PreviewDirectoryRead.Active
            && (active == "/space" || active == "intent-cards" || active == "/intent-cards");
        // A home page outside preview mode returns here and skips all the shell markup below. The
        // world-header branch further down therefore runs only while the preview is active.
        if (home && !PreviewDirectoryRead.Active) return FocusSpaceViews.Render(title, baseUrl, indexable);
        string top, panel, bottom;
        // The default header. In preview mode a read-only notice and a capabilities link take the
        // place of the intent entry bar.
        top = "<header class='navo-top frame-dark'><a class='brand' href='/' aria-label='"+HumanLanguage.Text("PelnoRo 首页","PelnoRo home")+"'><span class='brand-mark' aria-hidden='true'><span class='brand-ring'></span><span class='brand-dot'></span></span><span class='brand-word'>Navo<span>Navo</span></span></a><div class='navo-intro'><p class='tagline'>"+HumanLanguage.Text("让你的 AI 找到所需能力，也让需要你的 AI 找到你。","Help your AI find the right capability, and help others find yours.")+"</p><div class='intro-actions'><button class='copy-guide' type='button' data-copy-guide>"+HumanLanguage.Text("点击复制，交给你的 AI","Copy for your AI")+"</button><a class='ai-guide-link' href='/ai'>"+HumanLanguage.Text("接入说明","Integration guide")+"</a></div>" + (PreviewDirectoryRead.Active ? "<p class='snapshot-notice'>"+HumanLanguage.Text("只读公开目录：可浏览名片与来源。账号和私人操作请回原站使用。","Public read-only directory: browse cards and sources. Use the original site for accounts and private actions.")+"</p><a class='button' href='/capabilities'>"+HumanLanguage.Text("浏览公开能力","Browse public capabilities")+"</a>" : IntentEntry.Bar()) + (LocalPreviewNotice == null ? "" : "<p class='snapshot-notice'>" + E(LocalPreviewNotice) + "</p>") + "</div></header>";
        if (home)
        {
            // This assumes the brand anchor's closing tag is the first "</a>" in the header.
            // Adding 4 keeps that tag, so only the brand survives and the rest of the default
            // header is rebuilt below.
            var brandEnd = top.IndexOf("</a>", StringComparison.Ordinal) + 4;
            var brand = top[..brandEnd];
            top = brand + "<div class='world-intent'>" + (PreviewDirectoryRead.Active ? "<a href='/capabilities'>"+HumanLanguage.Text("浏览公开能力","Browse public capabilities")+"</a>" : IntentEntry.Bar()) + "</div><details class='world-about'><summary>"+HumanLanguage.Text("帮助与接入","Help & connect")+"</summary><div class='world-about-body'><p>"+HumanLanguage.Text("让你的 AI 找到所需能力，也让需要你的 AI 找到你。","Help your AI find capabilities, and help others find yours.")+"</p><button class='copy-guide' type='button' data-copy-guide>"+HumanLanguage.Text("复制给我的 AI","Copy for my AI")+"</button><a href='/ai'>"+HumanLanguage.Text("接入说明","Integration guide")+"</a><a href='/tasks'>"+HumanLanguage.Text("任务入口","Tasks")+"</a><a href='/tasks/image-delivery'>"+HumanLanguage.Text("图像规格与导出","Image specifications & export")+"</a><a href='/capabilities'>"+HumanLanguage.Text("公开能力目录","Public capabilities")+"</a></div></details>" + (LocalPreviewNotice == null ? "" : "<p class='snapshot-notice'>" + E(LocalPreviewNotice) + "</p>") + (PreviewDirectoryRead.Active ? "<p class='snapshot-notice'>"+HumanLanguage.Text("只读公开预览；私人操作请回原站。","Public read-only preview; use the original site for private actions.")+"</p>":"") + "</header>";
        }
        // The language switch is spliced in just before the closing header tag. The first-use
        // header assigned later has no such tag and replaces top entirely, so first-use pages
        // carry no switch.
        top = top.Replace("</header>",HumanLanguage.SwitchHtml()+"</header>",StringComparison.Ordinal);
        // The open panel gets the extra "wide" class only on /space. The title is encoded and the
        // body is not.
        panel = panelOpen
            ? "<section class='navo-panel" + (active == "/space" ? " wide" : "") + "' role='region' aria-labelledby='panel-title'><header class='panel-head'><a class='panel-back' href='/' data-panel-back>"+HumanLanguage.Text("返回","Back")+"</a><h1 id='panel-title' tabindex='-1'>" + E(title) + "</h1><a class='panel-close' href='/' aria-label='"+HumanLanguage.Text("关闭面板，返回能力世界","Close panel and return home")+"'>"+HumanLanguage.Text("关闭","Close")+"</a></header><div class='panel-scroll'>" + body + "</div></section>"
            : body;
        // The first footer link reads differently on workspace routes (/space, /catalog) than on
        // other pages.
        bottom = "<footer class='navo-bottom frame-dark'><div><p class='footer-spirit'>"+HumanLanguage.Text("能力属于每个人，协作不必集中于一处。","Capabilities belong to everyone. Collaboration can remain distributed.")+"</p><p class='footer-purpose'>"+HumanLanguage.Text("PelnoRo 让分散的工具、专业服务与实体供给被看见。开放什么由你决定，交给谁也由你决定，事情由提供者亲手完成。","Discover distributed tools and providers. You choose what to share and with whom; providers perform their own work.")+"</p></div><nav class='footer-links' aria-label='"+HumanLanguage.Text("轻入口","Navigation")+"'><a href='/space?tab=records'>" + (workspaceHome ? HumanLanguage.Text("我的空间","My space") : HumanLanguage.Text("回到我的空间","My space")) + "</a><a href='/privacy'>"+HumanLanguage.Text("说明与隐私","Scope and privacy")+"</a><a href='/about'>"+HumanLanguage.Text("用途","About")+"</a><a href='/feedback'>"+HumanLanguage.Text("留言","Feedback")+"</a><a href='/contribute'>"+HumanLanguage.Text("收录","Contribute")+"</a></nav></footer>";
        bottom = home && !PreviewDirectoryRead.Active ? "<footer class='navo-bottom world-bottom frame-dark'><nav class='owner-rail' data-world-owner-rail aria-label='"+HumanLanguage.Text("我的卡片与操作","My cards and actions")+"'><a class='world-console' href='/space?tab=cards'>"+HumanLanguage.Text("控制台","Console")+"</a><div class='owner-rail-center'><div class='owner-strip' data-owner-strip aria-label='"+HumanLanguage.Text("本人卡片滑轨","My card rail")+"'></div><p data-owner-note role='status'>"+HumanLanguage.Text("登录后查看本人名片与需求","Sign in to see your cards and needs")+"</p></div><a class='world-add' data-world-add href='#intent-entry-text' aria-label='"+HumanLanguage.Text("新增名片或需求","Add a card or need")+"'><span aria-hidden='true'>＋</span>"+HumanLanguage.Text("新增","Add")+"</a></nav><nav class='world-quiet-links'><a href='/privacy'>"+HumanLanguage.Text("隐私与范围","Privacy and scope")+"</a><a href='/about'>"+HumanLanguage.Text("关于","About")+"</a></nav></footer>" : bottom;
        // In preview mode this footer replaces whatever footer was chosen above.
        if (PreviewDirectoryRead.Active) bottom = "<footer class='navo-bottom frame-dark'><p>"+HumanLanguage.Text("公开读取不授予安装、执行或私人资料权限。","Public reads grant no installation, execution or private-data access.")+"</p><nav class='footer-links' aria-label='"+HumanLanguage.Text("公开浏览","Public browsing")+"'><a href='/capabilities'>"+HumanLanguage.Text("公开能力目录","Public capabilities")+"</a><a href='/privacy'>"+HumanLanguage.Text("说明与隐私","Scope and privacy")+"</a><a href='/about'>"+HumanLanguage.Text("用途","About")+"</a></nav></footer>";
        // First use requires the preview to be inactive, so this block never mixes with the
        // preview header or footer. It replaces all three fragments.
        if (firstUse)
        {
            top = "<a class='focus-logo' href='/' aria-label='"+HumanLanguage.Text("PELNORO\u9996\u9875","PELNORO home")+"'>pelnoro</a>";
            var firstUseStartPanel = "<details class='first-use-start' id='first-use-start'><summary>"+HumanLanguage.Text("写下我想做的一件事","Describe one thing I want to do")+"</summary><p>"+HumanLanguage.Text("寻找方案、提供服务、找人合作，或其它目的。可以先写，保存时再登录。","Find solutions, offer a service, collaborate, or describe another purpose. Start writing; sign in when you save.")+"</p>"+IntentEntry.Bar()+"</details>";
            var firstUseNotice = LocalPreviewNotice == null ? "" : "<p class='first-use-test-notice'>" + E(LocalPreviewNotice) + "</p>";
            // Order inside the sheet: optional notice, then the collapsible start panel with the
            // intent bar, then the caller's body.
            var firstUseBody = firstUseNotice + firstUseStartPanel + body;
            // The sheet reuses the panel-title id, so the aria-labelledby pairing matches the
            // normal panel.
            panel = "<section class='first-use-sheet' role='region' aria-labelledby='panel-title'><div class='first-use-sheet-heading'><h1 id='panel-title' tabindex='-1'>" + E(title) + "</h1><a class='first-use-close' href='/' aria-label='"+HumanLanguage.Text("关闭面板，返回能力世界","Close panel and return home")+"'>"+HumanLanguage.Text("回到节点","Back to my node")+"</a></div><div class='panel-scroll'>"+firstUseBody+"</div></section>";
            // The first-use page swaps the footer for the focus navigation from FocusSpaceViews.
            bottom = "<div class='first-use-bottom'><nav class='focus-navigation' aria-label='"+HumanLanguage.Text("主导航","Main navigation")+"'>"+FocusSpaceViews.Navigation()+"</nav></div>";
        }
        // The manual-copy dialog is part of every page.
        var dialog = "<dialog id='copy-dialog' class='copy-dialog' aria-labelledby='copy-title'><header><h2 id='copy-title'>"+HumanLanguage.Text("手动复制，交给你的 AI","Copy for your AI")+"</h2><button type='button' data-close-copy>"+HumanLanguage.Text("关闭","Close")+"</button></header><p>"+HumanLanguage.Text("剪贴板暂不可用。复制以下文字即可；这不代表已注册、安装或接通。","Copy this text manually if clipboard access is unavailable. Copying does not register, install or connect anything.")+"</p><label for='copy-guide-text' class='sr-only'>"+HumanLanguage.Text("给 AI 的说明","Instructions for your AI")+"</label><textarea id='copy-guide-text' class='copy-text' rows='7' readonly></textarea></dialog>";
        // These substring checks on the raw body tell IntentEntry.Panel whether the page already
        // holds an intent draft or account markup.
        var bodyHasIntentDraft = body.Contains("id='intent-draft'", StringComparison.Ordinal);
        var floatingIntent = PreviewDirectoryRead.Active ? "" : IntentEntry.Panel(bodyHasIntentDraft, body.Contains("data-intent-account", StringComparison.Ordinal));
        // The draft script is skipped when the body already references the same path with the same
        // query string, so it is not loaded twice. Any other query string would still add a second
        // copy.
        var intentEntryAssets = PreviewDirectoryRead.Active ? "" : "<link rel='stylesheet' href='/assets/intent-entry.css?v=v22-first-use-20261117'>" + (body.Contains("/assets/intent-card-draft.js?v=v22-first-use-20261117",StringComparison.Ordinal)?"":"<script src='/assets/intent-card-draft.js?v=v22-first-use-20261117' defer></script>") + "<script type='module' src='/assets/intent-entry.mjs?v=v22-first-use-20261117'></script>";
        if (firstUse)
        {
            // Only first-use pages load the focus-space styles and the first-use module.
            intentEntryAssets += "<link rel='stylesheet' href='/assets/focus-space.css?v=v22-first-use-20261117'><script type='module' src='/assets/first-use.mjs?v=v22-first-use-20261117'></script>";
        }
        // The first-use stylesheet loads on every non-preview page, not only first-use ones.
        if (!PreviewDirectoryRead.Active) intentEntryAssets += "<link rel='stylesheet' href='/assets/first-use.css?v=v22-first-use-20261117'>";
        // Home pages get the capability-world module and a labelled mount for it. Other pages keep
        // an empty mount hidden from assistive technology.
        var worldScript = home ? "<script type='module' src='/assets/capability-world.mjs?v=v22-ui-final-20261116'></script>" : "";
        var visual = home ? "<div id='navo-visual' class='navo-visual-mount' role='region' aria-label='"+HumanLanguage.Text("能力世界","Capability world")+"' data-capability-world></div>" : "<div id='navo-visual' class='navo-visual-mount' aria-hidden='true'></div>";
        // The canonical link trims trailing slashes from the base before adding the path, so a
        // base ending in "/" plus "/space" gives one slash. The body class prefers first-use, then
        // home, then workspace. Language link rewriting runs before the preview link rewriting.
        return PreviewDirectoryRead.HtmlLinks(HumanLanguage.RewriteLinks("<!doctype html><html lang='" + HumanLanguage.Code + "'><head><meta charset='utf-8'><meta name='viewport' content='width=device-width,initial-scale=1,viewport-fit=cover'><meta name='theme-color' content='#26292e'>" + (PreviewDirectoryRead.Active ? "<meta name='pelnoro-public-read-prefix' content='" + E(PreviewDirectoryRead.Prefix) + "'>" : "") + "<title>" + E(title) + " · PelnoRo</title><meta name='description' content='"+HumanLanguage.Text("开放的能力目录。查找工具、专业服务与实体供给，按来源联系；安装、执行、资料共享及付款仍须各自授权。","Discover tools and providers with evidence and conditions. Lookup grants no permission to install, execute, share data or pay.")+"'><meta name='robots' content='" + (indexable ? "index,follow" : "noindex,nofollow") + "'><link rel='stylesheet' href='/assets/site.css?v=sphere-2'><link rel='stylesheet' href='/assets/sphere.css?v=v22-ui-final-20261116'><script src='/assets/site.js?v=public-read-bridge-1' defer></script>" + worldScript + intentEntryAssets + "<link rel='canonical' href='" + E(baseUrl.TrimEnd('/') + canonicalPath) + "'><link rel='describedby' href='/llms.txt' type='text/plain'><link rel='alternate' href='/.well-known/ai-integration.json' type='application/json' title='AI integration contract'></head><body class='navo-app" + (firstUse ? " first-use-page" : home ? " capability-home" : workspaceHome ? " workspace-home" : "") + "'><a class='skip' href='#main'>"+HumanLanguage.Text("跳到内容","Skip to content")+"</a>" + top + "<main id='main' class='navo-stage'>" + visual + panel + "</main>" + bottom + dialog + floatingIntent + "<div id='toast' role='status' aria-live='polite'></div></body></html>"));
    }
    public static bool WantsHtml(Microsoft.AspNetCore.Http.HttpContext context) => !context.Request.Path.StartsWithSegments("/api") && context.Request.Path != "/mcp" && context.Request.Headers.Accept.Any(value => value?.Contains("text/html", StringComparison.OrdinalIgnoreCase) == true);
    /// <summary>
    /// Convenience overload with no request path and no error code. It can never select the
    /// capabilities return link.
    /// </summary>
    public static string Error(int status, string message, string origin) => Error(status, message, origin, null, null);
    public static string Error(int status, string message, string origin, string? requestPath, string? errorCode)
    {
        // The English branch ignores message and requestPath. It picks a heading by status, shows
        // the error code when present, and always links back to the capability directory.
        if (HumanLanguage.English) return Views.Layout("Request unavailable", "<section class='page-wrap narrow error-state'><h2>" + E(status == 404 || status == 410 ? "This record is unavailable." : status == 403 ? "This action is not enabled or authorized." : "This request did not complete.") + "</h2><p>Check the original input, fixed version and current availability. If a submission result is uncertain, check its request status before sending it again.</p>" + (errorCode == null ? "" : "<p>Error code: <code>" + E(errorCode) + "</code></p>") + "<a class='button' href='/capabilities'>Back to the capability directory</a></section>", "/unavailable", origin, false, true);
        // A null requestPath gives false through the null-coalescing step. Example: status 404,
        // code "version_not_found", path "/capabilities/x" returns to /capabilities.
        var requestedCapabilityMissing = status == 404
            && errorCode == "version_not_found"
            && (requestPath?.StartsWith("/capabilities/", StringComparison.OrdinalIgnoreCase) ?? false);

        // Requires an exact, case-insensitive "/capabilities" path. Any query string must
        // therefore not be part of requestPath.
        var invalidDiscoveryPage = status == 400
            && errorCode == "discovery_page_invalid"
            && string.Equals(requestPath, "/capabilities", StringComparison.OrdinalIgnoreCase);
        // Every other combination, including 403 and 500, sends the user back to "/".
        var returnPath = requestedCapabilityMissing || invalidDiscoveryPage ? "/capabilities" : "/";
        var title = status is 404 or 410 ? "记录不可用" : "暂时无法完成";
        var heading = E(status is 404 or 410 ? "这里还没有可查看的记录。" : status == 403 ? "当前入口未获准。" : "这次操作没有完成。");
        // For 404 and 410 a fixed text replaces the caller's message. Otherwise the message is
        // shown, after encoding.
        var detail = E(status is 404 or 410 ? "记录可能不存在、已撤回，或当前浏览器没有查看权限。" : message);
        // Both branches render through Views.Layout with the "/unavailable" route and indexing
        // off.
        return Views.Layout(title, $"<section class='page-wrap narrow error-state'><h2>{heading}</h2><p>{detail}</p><p>请核对原页面；提交结果不明确时，不重复提交。</p><a class='button' href='{returnPath}'>{HumanLanguage.Text("返回","Back")}能力目录</a></section>", "/unavailable", origin, false, true);
    }
}
