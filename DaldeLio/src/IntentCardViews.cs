namespace DaldeLio;

public static class IntentCardViews
{
    public static string Component(string cardType = "capability")
    {
        var en = HumanLanguage.English;
        string L(string zh, string english) =>
            en ? english : zh;
        return $@"<section class='page-wrap narrow' id='intent-draft' data-language='{(en ? "en" : "zh")}'>

 <h2>{L("准备一张名片或需求", "Prepare a capability or need")}</h2>
 <p>{L("先准备本页草稿；检查、保存及公开各自需要你明确点击。保存和普通公开能力须本人 L1、对应名片控制权及完整内容确认；身份认证标识单独处理。未开放的入口会如实提示。", "Prepare a page-local draft first. Checking, saving and publishing each require your explicit click. Saving and ordinary publishing require your L1 account, card ownership and complete-payload confirmation. Identity badges are separate. Unavailable actions are reported as unavailable.")}</p>
 <p>{L("请勿填写密码、身份材料、私人文件内容或商业秘密。", "Do not enter passwords, identity documents, private file contents or business secrets.")}</p>
 <p data-intent-draft-overview hidden></p><button type='submit' form='intent-draft-form' data-intent-check-shortcut hidden>{L("核对当前草稿", "Check this draft")}</button>
 <details data-intent-manual-fields open><summary>{L("手工调整内容与条件（可跳过未知项）", "Edit content and conditions (unknowns can be skipped)")}</summary>
 <form id='intent-draft-form' method='post' action='/api/v1/intent-card/validate'>
  <label for='intent-type'>{L("我想……", "I want to…")}</label>
  <select id='intent-type' name='card_type'><option value='capability'{(cardType == "need" ? "" : " selected")}>{L("介绍我能提供的能力", "Describe a capability I can offer")}</option><option value='need'{(cardType == "need" ? " selected" : "")}>{L("整理我正在寻找的需求", "Describe something I need")}</option></select>
  <label for='intent-title'>{L("标题", "Title")}</label><input id='intent-title' name='title' maxlength='200' required autocomplete='off'>
  <label for='intent-description'>{L("说明", "Description")}</label><textarea id='intent-description' name='description' maxlength='4000' rows='4' required></textarea>
  <label for='intent-category'>{L("分类（可留空，每行一项）", "Categories (optional, one per line)")}</label><textarea id='intent-category' rows='2' maxlength='1600'></textarea>
  <label for='intent-region'>{L("服务范围（未填为未知）", "Service region (blank means unknown)")}</label><input id='intent-region' maxlength='2000' autocomplete='off'>
  <label for='intent-inputs'>{L("输入声明（可留空，每行一项）", "Declared inputs (optional, one per line)")}</label><textarea id='intent-inputs' rows='2' maxlength='6000'></textarea>
  <label for='intent-outputs'>{L("输出声明（可留空，每行一项）", "Declared outputs (optional, one per line)")}</label><textarea id='intent-outputs' rows='2' maxlength='6000'></textarea>
  <label for='intent-price-state'>{L("价格或预算", "Price or budget")}</label><select id='intent-price-state'><option value='unknown'>{L("未知", "Unknown")}</option><option value='known'>{L("我明确填写说明", "I will supply explicit wording")}</option></select>
  <label for='intent-price'>{L("本人价格说明（请写明货币、单位及条件）", "Your price wording (include currency, unit and conditions)")}</label><input id='intent-price' maxlength='2000' autocomplete='off' disabled>
  <label for='intent-contact'>{L("允许公开的联系说明（未填为未知）", "Approved public contact instructions (blank means unknown)")}</label><textarea id='intent-contact' rows='2' maxlength='2000'></textarea>
  <label for='intent-inquiry'>{L("接洽偏好（能力卡按实际开关收件；需求卡仅声明联系偏好）", "Inquiry preference (capability receiving follows actual switches; needs declare contact preferences only)")}</label><select id='intent-inquiry'><option value='disabled'>{L("关闭接洽（默认）", "Disabled (default)")}</option><option value='manual_mailbox'>{L("人工信箱（须本人启用，以实例开关为准）", "Manual mailbox (explicit opt-in; follows instance switch)")}</option><option value='contact_only'>{L("仅按联系说明联系", "Contact instructions only")}</option><option value='agent_auto'>{L("自有代理端点（仅声明）", "My agent endpoint (declaration only)")}</option></select>
  <details id='intent-rules-panel'><summary>{L("自选收件规则（可选）", "Optional receiving rules")}</summary>
   <p>{L("不设置时沿用原接洽方式；以下仅限制同一发起方发来的结构化内容，不是平台接单配额。新初询需允许“初询”。规则随名片版本发布，仍须原来的完整公开确认。", "Omitting rules preserves your receiving policy. These are your own per-sender controls, not platform capacity quotas. Enable Inquiry to receive new inquiries. Rules publish with the card under its existing full-payload confirmation.")}</p>
   <label><input id='intent-rules-enabled' type='checkbox'>{L("使用以下自选规则", "Use these optional rules")}</label>
   <label for='intent-rules-types'>{L("允许接收的类型（可多选；空选为全部拒收）", "Allowed message types (multiple; empty refuses all)")}</label>
   <select id='intent-rules-types' multiple size='4'><option value='inquiry' selected>{L("初询", "Inquiry")}</option><option value='proposal' selected>{L("提案", "Proposal")}</option><option value='counter_proposal' selected>{L("反提案", "Counter-proposal")}</option><option value='acceptance' selected>{L("探索性接受", "Exploratory acceptance")}</option><option value='decline' selected>{L("拒绝", "Decline")}</option><option value='clarification' selected>{L("澄清", "Clarification")}</option><option value='status' selected>{L("状态说明", "Status")}</option></select>
   <label for='intent-rules-inquiry-seconds'>{L("同一发起方两次初询最短间隔（秒；0不限制）", "Minimum seconds between this sender's inquiries (0: unrestricted)")}</label><input id='intent-rules-inquiry-seconds' type='number' min='0' max='86400' step='1' value='0'>
   <label for='intent-rules-message-seconds'>{L("同一发起方后续消息最短间隔（秒；0不限制）", "Minimum seconds between this sender's follow-ups (0: unrestricted)")}</label><input id='intent-rules-message-seconds' type='number' min='0' max='86400' step='1' value='0'>
   <label for='intent-rules-bytes'>{L("接收内容大小上限（字节，含结构）", "Maximum incoming structured bytes")}</label><input id='intent-rules-bytes' type='number' min='256' max='16384' step='1' value='16384'>
  </details>
  <details><summary>{L("按公开资料自动答复（可选）", "Automatic replies from public facts (optional)")}</summary>
   <p>{L("本人能力卡的人工信箱或代理接洽开启后，可一次选定允许程序回传的公开字段。只答复已公开的同版本声明；未知仍走原信箱，不解析私人询问、不报价或承诺、不运行模型。点击原“检查草稿”预览，原完整公开确认后才生效。", "For your own capability card with mailbox or agent receiving enabled, choose which public declarations the program may return. Only the selected public version is used. Unknown questions stay in the original inbox; no private-question analysis, quote, commitment or model. Use Check this draft to preview; the existing complete-publication confirmation activates it.")}</p>
   <label><input id='intent-facts-enabled' type='checkbox'>{L("允许下列公开资料的规则答复", "Allow factual replies for these public fields")}</label>
   <label><input id='intent-facts-region' type='checkbox' data-public-fact='service_region'>{L("服务范围", "Service region")}</label>
   <label><input id='intent-facts-price' type='checkbox' data-public-fact='price_wording'>{L("价格说明原文（不是报价）", "Original price wording (not a quote)")}</label>
   <label><input id='intent-facts-availability' type='checkbox' data-public-fact='availability'>{L("已声明可用性（不保证档期）", "Declared availability (no schedule promise)")}</label>
   <label><input id='intent-facts-contact' type='checkbox' data-public-fact='contact_instructions'>{L("公开联系说明", "Public contact instructions")}</label>
  </details>
  <pre id='intent-facts-preview' hidden role='status'></pre>
  <label id='intent-endpoint-label' for='intent-endpoint' hidden>{L("自有 HTTPS 端点（不填写凭据，不会连接或核验）", "Your HTTPS endpoint (no credentials; not connected or verified)")}</label><input id='intent-endpoint' type='url' maxlength='2000' autocomplete='off' hidden disabled>
  <p class='fine-print'>{L("人工信箱须本人主动启用，并以实例实际开关和核验为准；研究、长期匹配及门铃在工作台分别管理，保存草稿不会自动开启，也不表示已经通知外部AI。", "Manual mailbox requires explicit opt-in and the actual instance switch and assurance. Research, watches and feeds are managed separately in the workspace; saving a draft does not start them or notify an external AI.")}</p>
  <p class='fine-print'>{L("这里只按你的明确文字形成声明；未填写的格式、费用、环境等条件保持未知。声明不等于实测。", "Only your explicit words form the declaration. Unspecified formats, pricing and environment remain unknown. A declaration is not a test result.")}</p>
  <button class='button' type='submit' disabled id='intent-check'>{L("检查草稿", "Check draft")}</button>
 </form></details>
 <p id='intent-result' role='status' aria-live='polite'>{L("填写标题和说明后可检查；草稿仅在当前页面中。", "Enter a title and description to check the draft. It stays in this page only.")}</p>
 <ul id='intent-errors'></ul>
 <section id='intent-readable-preview' hidden aria-labelledby='intent-readable-title'><h3 id='intent-readable-title'>{L("核对这张卡的全部内容", "Review the complete card")}</h3><div id='intent-readable-content'></div></section>
 <div class='intent-save-actions'>
  <button class='button secondary' type='button' id='intent-signin-to-save'>{L("登录邮箱后保存，保留这份草稿", "Sign in with email to save this draft")}</button>
  <p id='intent-principal-summary' hidden></p><div id='intent-principal-choice'><label for='intent-principal'>{L("这张卡属于谁", "Who this card belongs to")}</label><select id='intent-principal' disabled><option value=''>{L("先登录本人邮箱", "Sign in with your email first")}</option></select></div>
  <p id='intent-save-state' role='status' aria-live='polite'>{L("尚未保存。本页草稿刷新后丢失。JSON 不能更换账号、主体选择或保存版本。", "Not saved. This page-local draft is lost on refresh. JSON edits cannot change the account, selected principal or saved version.")}</p>
  <button class='button' type='button' id='intent-save' disabled>{L("保存为私人草稿", "Save as a private draft")}</button>
  <button class='button secondary' type='button' id='intent-prepare-public' disabled>{L("准备公开完整内容", "Prepare the complete public payload")}</button>
  <p><a id='intent-return-space' href='/{(en ? "en" : "zh")}' hidden>{L("返回本人主屏，查看这张已保存的节点", "Return to my space and see this saved node")}</a></p>
  <details><summary>{L("已保存卡片的更多操作", "More actions for a saved card")}</summary>
  <div class='actions'><button class='button secondary' type='button' id='intent-pause' disabled>{L("暂停此卡", "Pause this card")}</button><button class='button secondary' type='button' id='intent-archive' disabled>{L("归档此卡", "Archive this card")}</button><button class='button secondary' type='button' id='intent-delete' disabled>{L("删除此卡", "Delete this card")}</button></div>
  <p class='fine-print'>{L("暂停或归档会按当前编辑内容保存一个新版本，保留本卡原有可见性并隐藏公开入口；正文、修订和备份继续保留，归档不等于删除。恢复普通公开须 L1、名片控制权并重新确认完整内容。", "Pausing or archiving saves the current edits as a new version, retains the card’s existing visibility and hides its public entry. Bodies, revisions and backups are retained; archiving is not deletion. Returning to ordinary public publication requires L1, card ownership and a new complete-payload confirmation.")}</p>
  <section id='intent-delete-review' hidden><p id='intent-delete-target'></p><p>{L("确认后，清除此卡在当前业务数据库中的当前及历次正文，停止展示、新匹配和新接洽，保留原ID及必要权限、幂等和删除证明。这不是归档，不能从编辑器恢复正文；未保存修改不会先保存。", "Confirmation removes this card’s current and historical bodies from the current business database, stops display, new matching and new inquiries, and retains its ID and necessary authorization, idempotency and deletion proof. This is not archiving. The editor cannot restore the bodies; unsaved changes are not saved first.")}</p><p>{L("独立研究、既有消息、公共事实和既有备份不级联删除；不承诺安全擦除旧页、WAL或召回已下载副本。需要处理其它本人资料，可使用账号中的特定资料申请。", "Independent research, existing messages, public facts and existing backups are not deleted with this card. Secure erasure of old pages/WAL or recall of downloaded copies is not promised. Use the account’s specific-data request for other owned data.")}</p><button class='button' type='button' id='intent-delete-confirm' disabled>{L("确认删除这张卡", "Confirm deletion of this card")}</button><button class='button secondary' type='button' id='intent-delete-cancel'>{L("取消", "Cancel")}</button></section>
  <section id='intent-delete-pending' hidden><p id='intent-delete-pending-text'></p><button class='button' type='button' id='intent-delete-retry' disabled>{L("重试同一次删除", "Retry the same deletion")}</button></section>
  <p id='intent-delete-result' role='status' aria-live='polite'></p><button class='button secondary' type='button' id='intent-delete-read' disabled>{L("读取此卡删除凭据", "Read this card’s deletion receipt")}</button>
  <button class='button secondary' type='button' id='intent-delete-list' disabled>{L("读取本人删除凭据", "Read my deletion receipts")}</button><p id='intent-delete-list-state' role='status' aria-live='polite'></p><div id='intent-delete-list-results'></div><button class='button secondary' type='button' id='intent-delete-list-next' hidden disabled>{L("读取下一页删除凭据", "Read the next deletion receipt page")}</button>
  </details>
  <div id='intent-public-review' hidden><p>{L("请核对上方这一版本的完整人话预览，尤其公开范围、价格单位、联系和接洽选择。结构化JSON仍可在高级内容中选看，不需要会编程。没有确认就不会公开；声明不是实测或认证。", "Review the complete readable preview above, especially visibility, price units, contact and inquiry choices. The advanced JSON is optional. Publication requires your confirmation; declarations are not tests or certification.")}</p><label><input type='checkbox' id='intent-public-confirm'>{L("我已检查完整内容，明确同意公开这一版本", "I reviewed the complete payload and explicitly approve publishing this version")}</label><button class='button' type='button' id='intent-publish' disabled>{L("确认公开发布这张卡", "Confirm public card publication")}</button></div>
  <div id='intent-save-pending' hidden><p>{L("本次保存结果未确认。请保持页面并重试同一请求；期间不改草稿、不新建请求，以免重复创建。", "This save has no confirmed result. Keep the page and retry the same request. Do not edit or start a new request meanwhile, to avoid duplicate cards.")}</p><button class='button' type='button' id='intent-save-retry' disabled>{L("重试同一次保存", "Retry the same save")}</button></div>
 </div>
 <details><summary>{L("高级：查看或编辑完整JSON（可选）", "Advanced: view or edit complete JSON (optional)")}</summary>
  <p>{L("编辑 JSON 后，检查将以此内容为准。未知字段保持 unknown；保存时主体、原 ID 和版本仍以本页受控选择为准。修改后需重新准备并确认公开内容。", "After editing JSON, checks use its contents. Unknown fields remain unknown. Saving still binds the controlled principal, original ID and version. Any edit requires a new publication review and confirmation.")}</p>
  <label for='intent-json'>JSON</label><textarea id='intent-json' rows='18' spellcheck='false' aria-label='Intent card JSON'></textarea>
 </details>
 <details><summary>{L("目录与AI接入（可选）", "Catalog and AI integration (optional)")}</summary><p><a href='/{(en ? "en" : "zh")}/catalog-editor'>{L("管理本人商品目录", "Manage my item catalog")}</a></p><p><a class='text-link' href='/api/v1/intent-card/schema'>{L("供 AI 使用的版本化 Schema", "Versioned schema for your AI")}</a> · <a href='/skills/intent-cards.txt'>{L("外部 AI 简明接入说明", "Brief protocol guide for your AI")}</a></p></details>
 <noscript><p>{L("检查草稿需要 JavaScript；本页不会保存或发布表单。", "Draft checking needs JavaScript. This page does not save or publish the form.")}</p></noscript>
</section>";
    }

    public static string Render(string origin, bool indexing, string cardType = "capability")
    {
        var body = Component(cardType) +
            "<details><summary>" + HumanLanguage.Text("在本页登录本人账号", "Sign in to your account on this page") + "</summary>" + IntentAccountViews.Component() + "</details>" +
            "<script src='/assets/intent-card-draft.js?v=v22-first-use-20261117' defer></script>";
        return Views.Layout(HumanLanguage.Text("准备意向卡草稿", "Prepare an intent-card draft"), body, "intent-cards", origin, indexing, true);
    }
}
