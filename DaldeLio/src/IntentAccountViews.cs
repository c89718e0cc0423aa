/*
 * Renders the bilingual account page fragment as a single HTML string. It contains an email-code
 * sign-in flow, a collapsed advanced-key registration form, a collapsed resource-claim and
 * maintenance area, a two-step sign-out confirmation and the data-request component, followed by
 * two module script tags. One language flag, read at the start, picks either the Chinese or the
 * English text for every visible string and for the section's data-language attribute. Many
 * controls are emitted hidden or disabled, and the markup carries data- attributes and fixed form
 * actions under /api/v1/ as hooks. Nothing in this code toggles those controls or submits anything
 * itself.
 */
namespace DaldeLio;

/// <summary>
/// The class holds no fields, so its output depends only on the language flag and on what
/// IntentDataRequestComponent.Render returns at call time. That output is embedded as-is.
/// </summary>
public static class IntentAccountViews
{
    /// <summary>
    /// Builds a new string on every call, with no caching. If HumanLanguage.English changes between
    /// calls, the next call returns markup in the other language.
    /// </summary>
    public static string Component()
    {
        // Reading the flag once keeps the data-language attribute and every Ht choice in step, so
        // one call never mixes languages. True gives data-language='en' and English text; false
        // gives 'zh' and Chinese text.
        var en = HumanLanguage.English;
        // This is a raw interpolated string with a single $, so every brace opens a hole, and
        // literal braces must come through a hole. In the code input, {"{6}"} inserts the text
        // {6}, so the browser sees pattern='[0-9]{6}': exactly six digits, matching maxlength='6'.
        // Translated text is inserted without HTML encoding, and attributes are single-quoted. Any
        // text placed in an attribute, such as the sign-out panel's aria-label, must therefore
        // contain no plain apostrophe or markup characters; the existing English uses the
        // typographic ’ for this reason.
        return $"""
<section class='page-wrap narrow' data-intent-account data-language='{(en ? "en" : "zh")}'>
 <h2>{Ht("邮箱登录／注册", "Email sign-in / sign-up")}</h2>
 <p>{Ht("一个入口即可注册或登录。验证码只验证邮箱控制权，普通发布和接洽无需主体实名审核；身份认证标识单独处理。", "One flow for sign-up and sign-in. A code verifies email control. Ordinary publishing and inquiries do not require identity review; identity badges are separate.")}</p>
 <form data-account-email method='post' action='/api/v1/account/email/begin'>
  <label>{Ht("邮箱", "Email")}<input type='email' name='email' required maxlength='254' autocomplete='email'></label>
  <label><input type='checkbox' name='remember'>{Ht("在私人设备保持登录30天（否则24小时）", "Stay signed in on a private device for 30 days (otherwise 24 hours)")}</label>
  <p class='fine-print'>{Ht("登录状态保存在此浏览器，支持刷新和页面切换；退出会撤销本设备。其他设备可重新验证同一邮箱，回到原账号。不要在共享设备保持登录。", "This browser stores sign-in state across page changes and refreshes. Sign-out revokes this device. Verify the same email on another device to return to your account. Do not stay signed in on a shared device.")}</p>
  <p><a href='/privacy'>{Ht("保存、验证邮件和删除说明", "Storage, verification email and deletion policy")}</a></p>
  <button class='button' type='submit' data-email-send>{Ht("发送验证码", "Send code")}</button>
 </form>
 <form data-account-code hidden method='post' action='/api/v1/account/email/complete'>
  <label>{Ht("6位验证码", "6-digit code")}<input name='code' required pattern='[0-9]{"{6}"}' maxlength='6' inputmode='numeric' autocomplete='one-time-code'></label>
  <button class='button' type='submit'>{Ht("验证并登录", "Verify and sign in")}</button>
 </form>
 <p data-account-current role='status'>{Ht("正在读取本浏览器已完成的登录状态；不会自动发送验证码。", "Checking this browser's completed sign-in state; no code is sent automatically.")}</p>
 <details><summary>{Ht("高级密钥入口／历史账号（不代替邮箱验证）", "Advanced keys / historical accounts (not email verification)")}</summary>
  <div class='actions'><button class='button secondary' type='button' data-account-status>{Ht("检查入口状态", "Check availability")}</button><button class='button secondary' type='button' data-account-resume>{Ht("使用本浏览器已记住的高级密钥", "Use this browser’s remembered advanced key")}</button><button class='button secondary' type='button' data-account-refresh>{Ht("读取本人核验状态", "Read my assurance status")}</button></div>
  <form data-account-registration method='post' action='/api/v1/account/register'>
   <label>{Ht("邮箱（本人私有资料）", "Email (private account data)")}<input type='email' name='email' required maxlength='254' autocomplete='email'></label>
   <label>{Ht("本人或组织显示名", "Your or your organization’s display name")}<input name='display_name' required maxlength='120' autocomplete='organization'></label>
   <label>{Ht("主体类型", "Principal kind")}<select name='principal_kind'><option value='individual'>{Ht("个人", "Individual")}</option><option value='organization'>{Ht("组织", "Organization")}</option></select></label>
   <label><input type='checkbox' name='remember'>{Ht("记住本浏览器（由我明确选择）", "Remember this browser (my explicit choice)")}</label>
   <p class='fine-print'>{Ht("这个高级入口的待核验密钥默认仅存本页；未验证邮箱的历史密钥本身不能跨设备恢复。仅勾选时保存不可导出密钥。普通用户请用上方邮箱验证码登录，刷新和换设备可回到原账号。私钥不上传；请勿提交身份证件、密码或私人文件。", "This advanced pending key stays in page memory unless explicitly remembered as a non-exportable key. An unverified historical key alone has no cross-device recovery. Normal users should use the email-code flow above to return to the same account after navigation or on another device. Private keys are not uploaded. Do not submit documents, passwords or private files.")}</p>
   <p><a href='/privacy'>{Ht("查看保存、更正和删除说明", "Read the storage, correction and deletion policy")}</a></p>
   <button class='button' type='submit' disabled>{Ht("创建／重试同一次待核验注册", "Create / retry the same pending registration")}</button>
  </form>
 </details>
 <p>{Ht("验证邮箱后获得 L1，可保存私人需求、确认发布本人普通名片并自主开启接洽。认领既有资源另验控制权；邮箱验证不等于主体身份认证。实际发信未配置的实例会明确提示，测试验证码不代表真实投递。", "Email verification grants L1 for private needs, confirmed publication of your own ordinary cards and optional inquiries. Claiming existing resources separately requires control proof. Email control is not an identity badge. Instances without email delivery report it; fixture codes do not represent real delivery.")}</p>
 <details><summary>{Ht("认领已有资源（可选，普通新名片不需要）", "Claim an existing resource (optional; not needed for a new ordinary card)")}</summary>
  <p>{Ht("仅支持具有原渠道来源记录的资源；按服务器给出的固定位置放置标记，再由服务器读取。不能用邮箱后缀、截图或自填结果代替控制权，也不会获得实名标识。", "For resources with a supported original-source record, place a marker at the fixed location supplied by the server. The server independently reads it. An email suffix, screenshot or self-report is insufficient and no identity badge is granted.")}</p>
  <form data-resource-claim method='post' action='/api/v1/resource-claims/begin'><label>{Ht("已有资源名片ID", "Existing resource card ID")}<input name='service_id' required maxlength='100'></label><button class='button secondary' type='submit'>{Ht("取得控制权挑战", "Get a control challenge")}</button></form>
  <pre data-resource-proof hidden></pre><button class='button secondary' type='button' data-resource-verify hidden>{Ht("已放置标记，独立核查", "Marker placed; verify independently")}</button>
  <p><button class='button secondary' type='button' data-resource-read disabled>{Ht("读取已认领资料", "Read claimed resource details")}</button></p>
  <form data-resource-maintenance hidden method='post' action='/api/v1/resource-claims/maintenance/save'>
   <p>{Ht("原来源：", "Original source: ")}<span data-resource-source></span></p>
   <p data-resource-versions></p>
   <p data-resource-text-policy class='fine-print'></p>
   <label>{Ht("标题", "Title")}<input name='title' required minlength='2' maxlength='80'></label>
   <label>{Ht("说明", "Description")}<textarea name='description' required minlength='5' maxlength='5000' rows='5'></textarea></label>
   <label>{Ht("公开联系网址", "Public contact URL")}<input name='contact_entry' type='url' required maxlength='2048' autocomplete='off'></label>
   <label>{Ht("本资源的接洽方式", "Inquiry policy for this resource")}<select name='inquiry_policy'><option value='contact_only'>{Ht("仅原联系入口", "Original contact only")}</option><option value='disabled'>{Ht("暂不接洽", "Disabled")}</option><option value='manual_mailbox'>{Ht("手动信箱（无需AI端点，推荐）", "Manual mailbox (no AI endpoint needed, recommended)")}</option><option value='agent_auto'>{Ht("本人授权代理", "My authorized agent")}</option></select></label>
   <label>{Ht("本人收件主体", "My receiving principal")}<select name='inquiry_principal'></select></label>
   <label>{Ht("代理端点（仅自动代理必填）", "Agent endpoint (required only for agent_auto)")}<input name='agent_endpoint' type='url' maxlength='2000' autocomplete='off'></label>
   <p data-resource-inquiry-note class='fine-print'>{Ht("推荐没有AI的发布者选择手动信箱；只有你明确选择并保存才开启。原联系入口和暂不接洽不会自动改写。", "Manual mailbox is recommended when you have no AI endpoint. It opens only after your explicit selection and save. Contact-only and disabled policies are never changed automatically.")}</p>
   <p class='fine-print'>{Ht("只填写准备公开的内容，不放密码、令牌或私人联系方式。按下保存即确认公开本次修改；不会更换原来源或取得身份认证。", "Enter only information you intend to publish, without passwords, tokens or private contact information. Saving confirms this public update; it does not change the original source or certify identity.")}</p>
   <p data-resource-maintenance-status role='status' aria-live='polite'></p>
   <button class='button' type='submit' data-resource-save disabled>{Ht("确认并保存公开修改", "Confirm and save public changes")}</button>
  </form>
 </details>
 <p data-account-result role='status' aria-live='polite'>{Ht("可以先准备草稿。账号、保存或发布入口未开放时会如实提示。", "You can prepare a draft first. Unavailable account, save or publication routes will be reported as unavailable.")}</p>
 <button class='button secondary' type='button' data-account-clear>{Ht("退出此设备", "Sign out this device")}</button>
 <div data-account-clear-panel hidden role='group' aria-label='{Ht("确认退出本页账号", "Confirm leaving this page’s account")}'>
  <p>{Ht("退出会撤销本设备邮箱登录、清除登录状态和本页私人内容。可以用同一邮箱验证码重新登录；不会删除服务器账号、名片或修订。历史高级入口明确保存过的密钥仍保留。", "Sign-out revokes this device’s email session and clears its sign-in state and displayed private content. You can sign in again with an email code. Server accounts, cards and revisions are retained; explicitly saved historical advanced keys are retained.")}</p>
  <div class='actions'><button class='button' type='button' data-account-confirm-clear>{Ht("确认退出并清除本页密钥", "Confirm leaving and clear this page’s key")}</button><button class='button secondary' type='button' data-account-cancel-clear>{Ht("取消", "Cancel")}</button></div>
 </div>
 {IntentDataRequestComponent.Render()}
 <noscript><p>{Ht("此账号入口需要浏览器 JavaScript 与安全加密能力；无脚本不会注册或发送表单。", "This account entry needs JavaScript and secure browser cryptography. Without scripts it does not register or send the form.")}</p></noscript>
</section><script type='module' src='/assets/intent-account-client.mjs?v=v22-ui-complete-20261116'></script><script type='module' src='/assets/intent-data-requests.mjs?v=v22-ui-complete-20261116'></script>
""";

        // C# allows a local function to be declared after the return statement that uses it. Ht
        // captures en and takes the Chinese text first and the English text second. Every call
        // site must keep that order, because swapping the arguments silently shows each language's
        // text on the other language's page.
        string Ht(string zh, string english) => en ? english : zh;
    }
}
