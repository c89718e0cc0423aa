/*
 * Builds the research-agent workspace as one HTML string, choosing the Chinese or English wording
 * of every visible text from HumanLanguage.English. Render joins the markup, and Localize makes
 * each per-text choice. Both read the flag on every call, so the output follows whatever setting
 * is current when Render runs. Apart from the outer container's id, elements are marked with
 * data-research-* attributes. The limits in the markup, such as textarea maxlength and the number
 * min/max, are browser form attributes only.
 */
namespace DaldeLio;

/// <summary>研究代理工作区的 HTML 片段，按界面语言输出中文或英文。</summary>
public static class IntentResearchComponent
{
    /// <summary>
    /// The root div's data-language is set from the same flag Localize reads, so it is "en" exactly
    /// when the texts are English. The budget inputs default to 200 records, 100 reads and 6 hops,
    /// the same values as the ResearchBudget defaults. Their ranges are 1–10000, 0–10000 and 0–32.
    /// With no selected attribute, the first sharing option, shared_public_facts, is the initial
    /// choice. The reuse note, its clear button, the detail section and the "more" button all start
    /// hidden. The literals are inserted without encoding, so any text added here must already be
    /// valid HTML.
    /// </summary>
    public static string Render() => "<div id='intent-research-workspace' data-language='" + (HumanLanguage.English ? "en" : "zh") + "'>" +
        "<p>" + Localize("由你自己的AI研究，本站保存可观察来源、证据与断点；创建或恢复不会启动本站抓取。不要提交私人文件、聊天或隐藏思维链。", "Your own AI conducts the research. This site keeps observable sources, evidence and checkpoints. Creating or resuming does not start a site crawler. Do not submit private files, conversations or hidden reasoning.") + "</p>" +
        "<label>" + Localize("研究目标（仅本人）", "Research goal (private)") + "<textarea data-research-goal rows='2' maxlength='2000'></textarea></label>" +
        "<p data-research-reuse-note hidden></p>" +
        "<button type='button' data-research-reuse-clear hidden>" + Localize("取消本次路径引用", "Clear this recipe reference") + "</button>" +
        "<details><summary>" + Localize("本次研究预算（仅合同，不会自动执行）", "Budget for this task (contract only; no automatic execution)") + "</summary>" +
        "<label>" + Localize("最多接收记录", "Maximum records") + "<input data-research-budget-items type='number' min='1' max='10000' value='200'></label>" +
        "<label>" + Localize("最多报告阅读", "Maximum reported reads") + "<input data-research-budget-reads type='number' min='0' max='10000' value='100'></label>" +
        "<label>" + Localize("最多来源层级", "Maximum source hops") + "<input data-research-budget-depth type='number' min='0' max='32' value='6'></label>" +
        "</details>" +
        "<label>" + Localize("来源事实的使用范围", "Source-fact use") + "<select data-research-sharing><option value='shared_public_facts'>" +
        Localize("共享脱敏公共来源事实", "Share de-identified public-source facts") + "</option><option value='private_only'>" +
        Localize("本任务全部仅本人", "Keep the entire task private") + "</option></select></label>" +
        "<p>" + Localize("标准共享仅收录回传中明确分开的公共网址、来源状态、版本和hash，供后续研究复用；不共享目标、查询词、身份、私人链路或Recipe。网址路径也可能带秘密，回传方须只放真正公开的来源。敏感任务选“全部仅本人”。", "Standard sharing accepts only separately declared public URLs, source states, versions and hashes for reuse. Goals, searches, identities, private paths and recipes stay private. URL paths can also contain secrets: the reporting party must include only genuinely public sources. Choose private-only for sensitive tasks.") + "</p>" +
        "<button type='button' data-research-create>" + Localize("保存私人研究任务", "Save private research task") + "</button>" +
        "<button type='button' data-research-refresh>" + Localize("读取本人研究与断点", "Read my research and checkpoints") + "</button>" +
        "<p>" + Localize("未提交的回传与路径草稿只在本页按任务分别保留；刷新、关闭页面或退出账号会清空。需要跨会话保留的内容请先明确保存。", "Unsubmitted returns and recipe drafts are kept separately for each task in this page only. Refreshing, closing the page or signing out clears them. Explicitly save anything needed across sessions.") + "</p>" +
        "<p data-research-status role='status'></p><div data-research-list></div>" +
        "<section data-research-detail hidden><h4 data-research-title></h4><p data-research-stats></p>" +
        "<label>" + Localize("当前断点／未解决原因", "Checkpoint / unresolved reason") + "<textarea data-research-checkpoint rows='2' maxlength='4000'></textarea></label>" +
        "<div data-research-actions></div><ul data-research-traces></ul>" +
        "<details><summary>" + Localize("已加载页面的脱敏排除摘要", "De-identified exclusions in loaded pages") + "</summary><p>" +
        Localize("只列已加载的记录；总排除数见上方统计。来源代号与技术理由不代表已经独立核验。", "Only loaded records are listed; the total is shown above. Source codes and technical reasons do not imply independent verification.") + "</p><ul data-research-exclusions></ul></details>" +
        "<button type='button' data-research-more hidden>" + Localize("读取下一批来源", "Read next source batch") + "</button>" +
        "<details><summary>" + Localize("交给我的AI继续／回传研究记录", "Continue with my AI / return observable records") + "</summary>" +
        "<p>" + Localize("只复制给你已授权的AI；本站不自动发送。返回JSON只接收items和checkpoint，最多25项一批，可以多批续传。默认200项记录/100项报告阅读/6层，可在创建前修改；实际以任务包预算为准，不代表已经访问；AI接口可为不同任务明确设置预算。", "Copy only to your authorized AI; the site does not send it. Return JSON contains items and checkpoint, up to 25 records per batch with continued batches. Defaults are 200 records, 100 reported reads and 6 hops; edit before creating a task and read its actual packet budget. These are not visits already performed. The AI API supports explicit per-task budgets.") + "</p>" +
        "<p>" + Localize("任务包不是登录凭据；没有独立授权签名密钥的AI可把可观察记录JSON交回此处，由本页保存。不要复制浏览器私钥或Feed令牌。", "The packet is not a login credential. An AI without a separately authorized signing key can return observable-record JSON for this page to save. Never copy browser private keys or feed tokens.") + "</p>" +
        "<label>" + Localize("私人任务包（含目标，请勿公开）", "Private task packet (contains your goal; do not publish)") + "<textarea data-research-packet rows='6' readonly autocomplete='off'></textarea></label>" +
        "<label>" + Localize("AI回传的可观察记录JSON", "Observable-record JSON returned by your AI") + "<textarea data-research-return rows='6' maxlength='65000' autocomplete='off'></textarea></label>" +
        "<button type='button' data-research-append>" + Localize("保存本批记录和断点", "Save this batch and checkpoint") + "</button></details>" +
        "<details><summary>" + Localize("保存私人解决路径（Recipe）", "Save a private solution recipe") + "</summary>" +
        "<label>" + Localize("每行一个步骤；当前只保存为未验证候选路径", "One step per line; saved as an unverified candidate path") + "<textarea data-research-recipe rows='4' maxlength='6000'></textarea></label>" +
        "<button type='button' data-research-recipe-save>" + Localize("保存私人候选路径", "Save private candidate recipe") + "</button><ul data-research-recipes></ul></details>" +
        "</section></div>";

    /// <summary>
    /// Returns the second argument when HumanLanguage.English is true and the first otherwise. For
    /// example, Localize("最多接收记录", "Maximum records") yields "Maximum records" in English mode.
    /// Being internal, it can be reused by other types in the same assembly.
    /// </summary>
    internal static string Localize(string zh, string en) => HumanLanguage.English ? en : zh;
}
