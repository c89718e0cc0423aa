/*
 * Builds the server-side HTML shell of the focus space page. Every visible string comes through T
 * in the current language, and user-supplied values are escaped through E. Render puts together
 * the body: a central node, empty elements marked with data-focus-* attributes, a hidden rail, a
 * bottom bar holding Navigation's output, and a detail dialog. It then wraps the body in a head
 * with robots and canonical metadata. Finally it passes the whole document through
 * HumanLanguage.RewriteLinks. The focus-space.mjs module and stylesheet load with the same version
 * query string.
 */
namespace DaldeLio;

// Its visual breathing is decorative only and never crosses into a server fact.
public static class FocusSpaceViews
{
    /// <summary>
    /// Returns the Chinese or English text chosen by HumanLanguage.Text, so each label is written
    /// once as a pair and resolved at render time.
    /// </summary>
    private static string T(string zh, string en) => HumanLanguage.Text(zh, en);

    /// <summary>
    /// Delegates to Views.E. Here it is used for the page title, link names and the canonical href,
    /// the values that do not come from fixed literals.
    /// </summary>
    private static string E(object? value) => Views.E(value);

    /// <summary>
    /// Wraps a single path's d data in a 24x24 SVG that is hidden from assistive technology. The
    /// path is concatenated without escaping, so callers in this class pass only literal path
    /// strings.
    /// </summary>
    private static string Icon(string path) => "<svg viewBox='0 0 24 24' aria-hidden='true' focusable='false'><path d='" + path + "'/></svg>";

    /// <summary>
    /// Returns the bottom navigation markup: three icon-only links followed by two details
    /// disclosures. One disclosure holds HumanLanguage.SwitchHtml, and the other holds the tasks,
    /// AI, privacy and about links. The string is inserted unchanged inside the nav element in
    /// Render.
    /// </summary>
    public static string Navigation()
    {
        // Icon-only links have no visible text, so the escaped name is written into both
        // aria-label and title to give screen readers and hover a name.
        string Link(string path, string name, string icon) => "<a href='" + path + "' aria-label='" + E(name) + "' title='" + E(name) + "'>" + Icon(icon) + "</a>";
        // Keep this bottom rail minimal. Language and rare information actions
        // live behind details disclosures.
        return
            Link("/capabilities", T("发现公开能力", "Discover public capabilities"), "M10.5 4a6.5 6.5 0 1 0 0 13 6.5 6.5 0 0 0 0-13M15.5 15.5 21 21")
            + Link("/space?tab=cards#space-signin", T("我的节点／邮箱登录", "My nodes / email sign-in"), "M4 4h6v6H4zM14 4h6v6h-6zM4 14h6v6H4zM14 14h6v6h-6z")
            + Link("/space?tab=needs#intent-entry-text", T("新增需求或名片", "Add a need or capability"), "M12 4v16M4 12h16")
            + "<details class='focus-nav-menu'><summary aria-label='" + T("切换语言", "Change language") + "' title='" + T("切换语言", "Change language") + "'>" + Icon("M21 12a9 9 0 1 0-18 0 9 9 0 0 0 18 0M3 12h18M12 3c-5 5-5 13 0 18M12 3c5 5 5 13 0 18") + "</summary><div class='focus-menu-body'>" + HumanLanguage.SwitchHtml() + "</div></details>"
            + "<details class='focus-nav-menu'><summary aria-label='" + T("说明与其它入口", "Information and other entries") + "' title='" + T("说明与其它入口", "Information and other entries") + "'>" + Icon("M12 10v7M12 6v1M21 12a9 9 0 1 0-18 0 9 9 0 0 0 18 0") + "</summary><div class='focus-menu-body focus-info'><a href='/tasks'>" + T("任务入口", "Tasks") + "</a><a href='/ai'>" + T("AI接入", "AI integration") + "</a><a href='/privacy'>" + T("隐私与范围", "Privacy and scope") + "</a><a href='/about'>" + T("关于", "About") + "</a></div></details>";
    }

    /// <summary>
    /// Produces the complete page. The title is escaped and followed by " · PELNORO". indexable
    /// switches the robots meta between index,follow and noindex,nofollow. For the canonical link,
    /// trailing slashes are trimmed from origin before "/" plus the language code is appended. An
    /// origin ending in "/" with code "en" therefore ends in a single "/en", not "//en".
    /// </summary>
    public static string Render(string title, string origin, bool indexable)
    {
        // Read once so that the html lang attribute, the main element's data-language and the
        // canonical path all carry the same code.
        var language = HumanLanguage.Code;
        var navigation = Navigation();
        // The markup starts in a neutral state. The main element has data-phase='unknown', the
        // status paragraph says no owned need is selected, the rail and detail actions carry
        // hidden, and the dialog's title and field containers are empty. The current-node link
        // points to /space?tab=needs, so it still leads to the owner's needs as plain HTML. The
        // closing note in the dialog states that breathing is only visual and that a match or
        // exploratory acceptance is not contact or fulfillment.
        var body = $"<body class='focus-page'>"
            + $"<a class='sr-only focus-skip' href='#focus-main'>{T("跳到当前节点", "Skip to current node")}</a>\r\n"
            + $" <a class='focus-logo' href='/' aria-label='{T("PELNORO首页", "PELNORO home")}'>pelnoro</a>\r\n"
            + $" <main id='focus-main' class='focus-stage' data-focus-space data-phase='unknown' data-language='{language}'>\r\n"
            + $"  <h1 class='sr-only'>{T("我的当前需求空间", "My current need space")}</h1>\r\n"
            + $"  <svg class='focus-connections' viewBox='0 0 1000 1000' preserveAspectRatio='none' aria-hidden='true' data-focus-lines></svg>\r\n"
            + $"  <div class='focus-neighbors' data-focus-neighbors></div>\r\n"
            + $"  <a class='focus-current' data-focus-open href='/space?tab=needs' aria-label='{T("打开当前节点；尚未选择本人需求", "Open current node; no owned need selected")}'>\r\n"
            + $"   <svg class='focus-node' viewBox='180 180 640 640' role='img' aria-labelledby='focus-node-title'>\r\n"
            + $"    <title id='focus-node-title'>{T("尚未选择本人需求；呼吸效果仅为视觉表现", "No owned need selected; breathing is visual only")}</title>\r\n"
            + "    <defs><radialGradient id='focus-fill' cx='.36' cy='.28' r='.78'><stop offset='0' stop-color='#fff' stop-opacity='.08'/><stop offset='.76' stop-color='#d8dcd3' stop-opacity='.02'/><stop offset='1' stop-color='#8b9486' stop-opacity='.2'/></radialGradient>\r\n"
            + "     <linearGradient id='focus-rim' x1='0' y1='0' x2='1' y2='1'><stop stop-color='#adb2a6' stop-opacity='.2'/><stop offset='.38' stop-color='#687567' stop-opacity='.6'/><stop offset='.68' stop-color='#aab1a2' stop-opacity='.14'/><stop offset='1' stop-color='#788270' stop-opacity='.64'/></linearGradient></defs>\r\n"
            + "    <circle cx='500' cy='500' r='172' class='focus-surface' fill='url(#focus-fill)'/><g class='focus-node-body' data-focus-contours><circle cx='500' cy='500' r='176' class='focus-rim focus-rim-outer' fill='none'/><circle cx='500' cy='500' r='169' class='focus-rim focus-rim-inner' fill='none'/></g>\r\n"
            + "    <circle class='focus-signal' cx='650' cy='412' r='5' aria-hidden='true'/>\r\n"
            + "   </svg>\r\n  </a>\r\n"
            + $"  <p class='sr-only' role='status' aria-live='polite' data-focus-status>{T("尚未选择本人需求。可以从底部导航进入我的空间或新增。", "No owned need selected. Use the bottom navigation to open your space or add one.")}</p>\r\n"
            + " </main>\r\n"
            + " <div class='focus-bottom'>\r\n"
            + $"  <div class='focus-rail' data-focus-rail role='group' aria-label='{T("我的节点；左右滑动选择", "My nodes; scroll horizontally to select")}' hidden><div class='focus-rail-items' data-focus-rail-items></div><button type='button' class='focus-more' data-focus-more hidden aria-label='{T("读取更多本人节点", "Read more owned nodes")}' title='{T("读取更多本人节点", "Read more owned nodes")}'>{Icon("M4 12h16M14 6l6 6-6 6")}</button></div>\r\n"
            + $"  <nav class='focus-navigation' aria-label='{T("主导航", "Main navigation")}'>{navigation}</nav>\r\n"
            + " </div>\r\n"
            + $" <dialog class='focus-details' data-focus-details aria-labelledby='focus-detail-title'>\r\n"
            + $"  <button type='button' class='focus-detail-membrane' data-focus-membrane tabindex='-1' aria-label='{T("触碰外膜返回当前节点", "Touch the membrane to return to the current node")}'></button>\r\n"
            + $"  <article class='focus-detail-content' data-focus-detail-content>\r\n"
            + $"   <button type='button' class='focus-detail-close' data-focus-close aria-label='{T("返回当前节点", "Return to current node")}'>{Icon("M6 6l12 12M18 6 6 18")}</button>\r\n"
            + $"   <h2 id='focus-detail-title' data-focus-detail-title></h2><p data-focus-detail-state></p><p data-focus-detail-publication></p><section class='focus-welcome' data-focus-welcome><p data-focus-welcome-text></p><a href='/space?tab=cards#space-signin' data-focus-signin>{T("邮箱登录／注册，找回我的节点", "Email sign-in / sign-up to find my nodes")}</a></section>\r\n"
            + $"   <nav class='focus-detail-actions' data-focus-actions hidden aria-label='{T("继续当前节点", "Continue this node")}'>\r\n"
            + $"    <a data-focus-matches href='/space?tab=needs#focus-matches'>{T("查看此需求的匹配", "View matches for this need")}</a>\r\n"
            + $"    <a data-focus-messages href='/space?tab=needs#focus-messages'>{T("查看此节点的消息", "View messages for this node")}</a>\r\n"
            + $"    <a data-focus-edit href='/space?tab=needs#focus-edit'>{T("修改此节点", "Edit this node")}</a>\r\n   </nav>\r\n"
            + $"   <p class='focus-truth'>{T("呼吸变化仅为视觉表现，不代表AI或任务正在运行。匹配候选不等于接洽，探索性接受不等于履约。", "Breathing is visual only; it does not mean AI or a task is running. A match is not a contact; exploratory acceptance is not fulfillment.")}</p>\r\n"
            + $"   <section class='focus-supplier-history' data-focus-supplier-history hidden aria-labelledby='focus-supplier-title'><h3 id='focus-supplier-title'>{T("这张服务卡收到的接洽", "Inquiries received by this supply card")}</h3><p data-focus-supplier-summary role='status' aria-live='polite'></p><ul data-focus-supplier-items></ul><div class='focus-supplier-controls'><button type='button' data-focus-supplier-next hidden>{T("下一页记录", "Next records")}</button><button type='button' data-focus-supplier-reload>{T("从头读取", "Read from the start")}</button><a data-focus-supplier-mailbox href='/space?tab=cards#focus-messages'>{T("在原信箱查看完整往来", "View full correspondence in the original mailbox")}</a></div></section>\r\n"
            + $"   <ul data-focus-detail-relations></ul><p data-focus-detail-input></p>\r\n"
            + $"   <section class='focus-relation-evidence' data-focus-relation-evidence hidden></section><div class='focus-detail-fields' data-focus-detail-fields></div>\r\n"
            + $"   <a data-focus-continue href='/space?tab=needs#intent-entry-text'>{T("写下我的需求", "Write down my need")}</a>\r\n  </article>\r\n </dialog>\r\n"
            + " <script type='module' src='/assets/focus-space.mjs?v=v22-supplier-inquiry-20261117'></script>\r\n"
            + "</body>";
        // The head is built after the body and concatenated around it. The llms.txt and
        // ai-integration.json links are exposed as describedby and alternate relations alongside
        // the stylesheet.
        var html = "<!doctype html><html lang='" + language + "'><head><meta charset='utf-8'><meta name='viewport' content='width=device-width,initial-scale=1,viewport-fit=cover'><meta name='theme-color' content='#f3f3ee'><title>" + E(title) + " · PELNORO</title><meta name='description' content='" + T("以真实需求、来源证据和可追溯状态连接能力。", "Connect capabilities through real needs, source evidence and traceable state.") + "'><meta name='robots' content='" + (indexable ? "index,follow" : "noindex,nofollow") + "'><link rel='canonical' href='" + E(origin.TrimEnd('/') + "/" + language) + "'><link rel='describedby' href='/llms.txt' type='text/plain'><link rel='alternate' href='/.well-known/ai-integration.json' type='application/json'><link rel='stylesheet' href='/assets/focus-space.css?v=v22-supplier-inquiry-20261117'></head>" + body + "</html>";
        // Runs over the finished document last, so every href built above, including those from
        // Navigation, passes through the rewrite exactly once.
        return HumanLanguage.RewriteLinks(html);
    }
}
