/*
 * Builds the HTML for the intent entry point: a one-line form, and a dialog that walks through a
 * guided draft, advanced tools, site or own-AI help, local exploration checkpoints, and optional
 * sign-in and draft editors. Every visible string is passed to HumanLanguage.Text in both Chinese
 * and English. Two flags decide whether the account sign-in block and the hidden capability draft
 * editor are embedded. The methods only return markup; they read no state beyond HumanLanguage and
 * the two embedded view components.
 */
namespace DaldeLio;

/// <summary>Small, explicit-action front door. It never publishes, contacts or watches on its own.</summary>
public static class IntentEntry
{
    /// <summary>
    /// Returns a form with one text input and a submit button, using the same wording for the
    /// visually labelled text and the placeholder. The form, input and button carry the ids
    /// intent-entry-bar and intent-entry-text, which the panel's markup does not reuse.
    /// </summary>
    public static string Bar() {
        // A static local function captures nothing; it always passes Chinese first and English
        // second.
        static string T(string zh,string en)=>HumanLanguage.Text(zh,en);
        return "<form id='intent-entry-bar' class='intent-entry-bar'><label for='intent-entry-text' class='sr-only'>" + T("我想……","I want to…") + "</label><input id='intent-entry-text' type='text' autocomplete='off' placeholder='" + T("我想……","I want to…") + "'><button type='submit'>" + T("继续","Continue") + "</button></form>";
    }
    /// <summary>
    /// The existingAccount flag defaults to false, so callers that pass only existingDraft get the
    /// sign-in block. When true, IntentAccountViews.Component is never called. When existingDraft
    /// is true, IntentCardViews.Component("capability") is never called and the hidden
    /// intent-entry-draft container is absent too. The rest of the dialog is the same either way.
    /// </summary>
    public static string Panel(bool existingDraft,bool existingAccount=false) {
        // Kept separate from the one in Bar because static local functions are scoped to their
        // method.
        static string T(string zh,string en)=>HumanLanguage.Text(zh,en);
        // This raw interpolated string has a single $, so every brace in it is an interpolation.
        // Literal braces, as inline script or CSS would need, are not allowed without adding a
        // second $. Attribute values use single quotes, letting the C# string literals inside
        // interpolations keep their double quotes. Several elements start hidden: the guided
        // question, the ready section, the route choice, the review section, draft recovery,
        // answer merging, resume and image removal. The send, image-check, AI-prepare and export
        // buttons start disabled, and nothing in this method reveals or enables them. Buttons
        // differ only by ids and data attribute values such as provide, need or manage_card.
        return $"""
<dialog id='intent-entry-panel' class='intent-entry-panel' aria-labelledby='intent-entry-title' data-language='{HumanLanguage.Code}'>
 <header><h2 id='intent-entry-title'>{T("我想……","I want to…")}</h2><button type='button' data-intent-close>{T("关闭","Close")}</button></header>
 <section id='intent-entry-guide' aria-label='{T("一步一步准备","Prepare one step at a time")}'>
  <div id='intent-guide-start'>
   <label for='intent-guide-source'>{T("先说说你想做什么（随时可以修改）","What would you like to do? You can edit this at any time.")}</label><textarea id='intent-guide-source' rows='3' autocomplete='off'></textarea>
   <p>{T("这次更接近哪一种？","Which direction fits this time?")}</p>
   <div class='intent-guide-directions'>
    <button type='button' data-intent-direction='provide'>{T("提供能力、商品或服务","Offer skills, goods or services")}</button>
    <button type='button' data-intent-direction='solution'>{T("找方案","Find a solution")}</button>
    <button type='button' data-intent-direction='people'>{T("找人、合作或机会","Find people, collaboration or opportunities")}</button>
    <button type='button' data-intent-direction='other'>{T("其它","Other")}</button>
   </div>
  </div>
  <section id='intent-guide-question' hidden>
   <p id='intent-guide-progress'></p><label id='intent-guide-label' for='intent-guide-answer'></label><textarea id='intent-guide-answer' rows='3' autocomplete='off'></textarea>
   <p id='intent-guide-help'></p>
   <div id='intent-guide-route' class='intent-guide-directions' hidden><button type='button' data-intent-route='need'>{T("我要寻找","I am looking for something")}</button><button type='button' data-intent-route='capability'>{T("我要提供","I have something to offer")}</button></div>
   <div class='intent-guide-controls'><button type='button' id='intent-guide-back'>{T("返回修改","Back to edit")}</button><button type='button' id='intent-guide-skip'>{T("不知道／以后再说","Not sure / skip for now")}</button><button type='button' id='intent-guide-next'>{T("继续","Continue")}</button></div>
  </section>
  <section id='intent-guide-ready' hidden><h3>{T("先看看这份草稿","Review your draft")}</h3><p id='intent-guide-overview'></p><div class='intent-guide-controls'><button type='button' id='intent-guide-revise'>{T("返回修改","Back to edit")}</button><button type='button' id='intent-guide-prepare'>{T("检查并保存草稿","Review and save draft")}</button></div><details><summary>{T("先查公开资料（无需登录）","Look up public information first (no sign-in)")}</summary><label for='intent-guide-public-query'>{T("另写几个可以公开查询的关键词","Enter a few public-safe search words")}</label><input id='intent-guide-public-query' maxlength='1000' autocomplete='off'><p>{T("只发送这里明确填写的关键词，不发送上面的完整描述和回答。","Only these explicitly entered keywords are sent, without your complete description or answers above.")}</p><button type='button' id='intent-guide-public-search'>{T("查询公开目录","Search the public directory")}</button></details></section>
 </section>
 <details id='intent-entry-advanced'><summary>{T("更多方式／高级","More ways / advanced")}</summary>
 <p id='intent-entry-summary'></p><p>{T("这里保留公开检索、本人管理、OCR和AI等原有工具。只有明确操作才读取或发送；不会因解释而注册、保存或发布。","Existing search, account tools, OCR and AI remain available here. Reading or sending requires an explicit action; interpretation does not register, save or publish.")}</p>
 <div class='intent-entry-actions'>
  <button type='button' data-intent-action='search'>{T("发现能力或方案","Discover capabilities or solutions")}</button>
  <button type='button' data-intent-action='capability'>{T("准备能力草稿","Prepare a capability draft")}</button>
  <button type='button' data-intent-action='need'>{T("准备需求草稿","Prepare a need draft")}</button>
  <button type='button' data-intent-action='manage_card'>{T("管理本人卡片","Manage my cards")}</button>
  <button type='button' data-intent-action='research'>{T("创建或继续研究","Create or continue research")}</button>
  <button type='button' data-intent-action='matches'>{T("查询匹配和新候选","Read matches and new candidates")}</button>
  <button type='button' data-intent-action='metrics'>{T("查看表现和证据反馈","Read activity and evidence feedback")}</button>
  <button type='button' data-intent-other>{T("其它／暂不确定","Other / not sure yet")}</button>
 </div>
 <section id='intent-entry-review' hidden><h3>{T("核对本次整理","Review this interpretation")}</h3><p id='intent-entry-mode'></p><p id='intent-entry-warnings'></p>
  <label for='intent-entry-query'>{T("用于公开目录的关键词（可修改，不含私人资料）","Public-directory keywords (editable; no private information)")}</label><input id='intent-entry-query' maxlength='1000' autocomplete='off'>
  <fieldset id='intent-entry-conditions'><legend>{T("全部条件（AND；可取消）","All conditions (AND; uncheck to omit)")}</legend><div id='intent-entry-condition-items'></div></fieldset>
  <fieldset id='intent-entry-any-conditions'><legend>{T("至少一项条件（OR；与上方全部条件分开）","At least one condition (OR; separate from all conditions above)")}</legend><div id='intent-entry-any-items'></div></fieldset>
 </section>
 <section id='intent-site-assistant'><h3>{T("请本站AI帮我整理","Prepare with site AI")}</h3>
  <p>{T("只有明确点击才将本次文字和回答交给本站配置的302模型；不附送账号、已有卡片、研究或信箱。图片理解默认关闭。提取图片文字优先用独立OCR，失败后可手工输入，不转收费图像模型。","An explicit click sends selected wording and answers to the configured302 model, without account, cards, research or inbox. Image understanding defaults off. Use independent OCR or manual text; OCR failure never falls back to a paid image model.")}</p>
  <label for='intent-assist-image'>{T("可选图片（最多1MiB；图像理解关闭时不会发送，请先用独立OCR或手工提字）","Optional image (up to1MiB; not sent while image understanding is off; use independent OCR or manual text)")}</label><input type='file' id='intent-assist-image' accept='image/png,image/jpeg'>
  <button type='button' data-assist-image-remove hidden>{T("移除所选图片","Remove selected image")}</button>
  <button type='button' data-assist-send disabled>{T("发送本次内容，请本站AI整理","Send this input to site AI")}</button>
  <button type='button' data-assist-image-check disabled>{T("只发送所选图片做内容预检","Send only the image for content precheck")}</button>
  <p>{T("预检只发图片，不发任务文字；它不识图成稿，也不是发布许可。手工操作与本人AI不受本站AI开关影响。","Precheck sends only the image, without task wording; it does not create a draft or grant publication. Manual actions and your own AI remain available independently.")}</p><p role='status' aria-live='polite'></p>
 </section>
 <details id='intent-entry-ai-section'><summary>{T("交给我的AI理解任务与澄清／审阅AI建议","Use my AI to interpret / review AI suggestions")}</summary>
  <p>{T("任务包包含原输入及你的澄清回答，只复制给你授权的AI；本站不自动发送。本站AI和本人AI都按七类任务合同返回建议，不是登录凭据或执行许可。未知保持未知，不要复制浏览器私钥或Feed令牌。","The packet contains your original input and clarification answers: copy only to an AI you authorize. Nothing is sent automatically. Site AI and your AI return seven-task suggestions, not login credentials or execution grants. Keep unknowns unknown; never copy browser private keys or Feed tokens.")}</p>
  <label for='intent-entry-ai-packet'>{T("给本人AI的任务包（含私人输入，请勿公开）","Packet for your AI (may contain private input; do not publish)")}</label><textarea id='intent-entry-ai-packet' rows='5' readonly autocomplete='off'></textarea>
  <label for='intent-entry-ai-return'>{T("粘贴AI回复、草稿或自然文字","Paste an AI reply, draft or natural-language text")}</label><textarea id='intent-entry-ai-return' rows='5' maxlength='65536' autocomplete='off'></textarea>
  <label for='intent-entry-ai-file'>{T("或选择本次AI回复JSON（仅在本页读取）","Or choose this task’s AI reply JSON (read only in this page)")}</label><input type='file' id='intent-entry-ai-file' accept='.json,application/json'>
  <button type='button' id='intent-entry-ai-review'>{T("整理并审阅回复（不调用模型）","Prepare and review reply (no model call)")}</button>
  <section id='intent-draft-recovery' hidden><h4>{T("继续修改已有内容","Continue editing retained content")}</h4>
   <p>{T("格式转换不验证身份、价格、证据或能力。保存和发布仍使用原编辑器，由服务器校验本人归属与授权。","Format recovery verifies no identity, price, evidence or capability. Saving and publication use the original editor and server-side owner authorization.")}</p>
   <label>{T("保留的原回复／原文","Retained original reply / text")}<textarea data-draft-original rows='3' readonly autocomplete='off'></textarea></label>
   <ul data-draft-issues></ul><label>{T("已知字段（可修改；不确定项可保持空白）","Known fields (editable; unknowns may remain blank)")}<textarea data-draft-fields rows='6' maxlength='100000' autocomplete='off'></textarea></label>
   <button type='button' data-draft-recheck>{T("免费重新检查修改后的字段","Recheck edited fields without a model")}</button>
   <button type='button' data-draft-open='need'>{T("在原需求草稿继续修改","Continue in the need draft")}</button><button type='button' data-draft-open='capability'>{T("在原能力草稿继续修改","Continue in the capability draft")}</button><p role='status' aria-live='polite'></p>
  </section>
  <p id='intent-entry-ai-summary' role='status'></p><div id='intent-entry-ai-questions'></div><button type='button' id='intent-entry-ai-answers' hidden>{T("把回答加入下一轮任务包","Add answers to the next task packet")}</button>
  <p>{T("AI提出的条件默认不勾选。明确核对关键词、AND与OR关系后再选择；准备不等于执行。正式发布、暂停、归档及删除仍使用原编辑器的明确按钮。","AI-proposed conditions start unchecked. Review public keywords and AND/OR relationships before choosing them. Preparation is not execution. Publication, pause, archive and deletion still use the existing editor’s explicit controls.")}</p>
  <button type='button' id='intent-entry-ai-prepare' disabled>{T("按已审阅建议准备原有操作","Prepare the existing action from this reviewed suggestion")}</button>
 </details>
 <div id='intent-entry-task-actions'></div>
 <details><summary>{T("保存或恢复本地公开探索","Save or restore local public exploration")}</summary><p>{T("仅下载已用于公开检索的关键词、条件和下一页游标，不另附原始描述、账号或令牌。导入只准备审阅，不自动请求；文件也可能包含敏感关键词，请自行保管。","Download only public-search keywords, conditions and next-page cursor, without added original input, account or token. Import prepares review without requesting data. The file may contain sensitive keywords: keep it appropriately.")}</p>
  <button type='button' id='intent-entry-export' disabled>{T("下载本地探索断点","Download local checkpoint")}</button><label for='intent-entry-import'>{T("选择此前导出的探索JSON（仅在本页读取）","Choose an exported exploration JSON (read only in this page)")}</label><input type='file' id='intent-entry-import' accept='.json,application/json'><button type='button' id='intent-entry-resume' hidden>{T("继续已导入的下一页","Continue the imported next page")}</button>
 </details>
 </details>
 {(existingAccount?"":"<details><summary>"+T("在本页登录，保留当前任务","Sign in here and keep the current task")+"</summary>"+IntentAccountViews.Component()+"</details>")}
 <p id='intent-entry-status' role='status' aria-live='polite'>{T("按明确动作处理；不会自动发布、认领、接洽、删除或开启长期等待。","Use explicit actions. Nothing automatically publishes, claims, inquires, deletes or starts a watch.")}</p><div id='intent-entry-results'></div>
 {(existingDraft ? "" : "<div id='intent-entry-draft' hidden>" + IntentCardViews.Component("capability") + "</div>")}
</dialog>
""";
    }
}
