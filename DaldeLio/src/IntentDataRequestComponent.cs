/*
 * Builds one static HTML fragment of owner-only controls for data-handling requests, with no
 * script of its own. Its flow runs top to bottom: pick a data kind (and card column), read the
 * owner's objects, choose one target, choose delete or correct, add an optional description of up
 * to 1000 characters, review, then confirm. The target list, its next-page button, review and
 * confirm start disabled, and the review, pending and next-page sections start hidden. A separate
 * list button reads the owner's requests with its own next-page button. Each visible string pairs
 * Chinese and English through Text, and the details element records HumanLanguage.Code as
 * data-language.
 */
namespace DaldeLio;

/// <summary>
/// Owner-only controls for the data-request API. The client sends only a
/// selected object and reviewed request type; the request description must
/// never contain a credential, identity document, private file body or any
/// other person's data.
/// </summary>
public static class IntentDataRequestComponent
{
    /// <summary>Static, non-scripting private controls.</summary>
    public static string Render()
        =>
            "<details id='intent-data-requests' data-language='" + HumanLanguage.Code
            + "'>\r\n <summary>" + Text("申请处理本人特定资料", "Request handling of specific personal data") + "</summary>\r\n <p>" +
            Text("这里提交删除或更正申请，不会立即删除、更正或注销账号，也不是“删除卡片”操作。当前处理状态仅为待处理、需要补充或拒绝；历史、必要审计及既有备份的限制会另行说明。", "This submits a deletion or correction request. It does not immediately erase, correct or close an account and is not the direct Delete card action. Current request states are pending, needs information or rejected. History, necessary audit and existing backup limitations are handled separately.") + "</p>\r\n <p>" +
            Text("仅在你点击时读取本人对象。说明只写需要处理的范围，不放密码、密钥、身份证件、私人文件内容或他人资料。申请和回执只留在本人私有入口。", "Your objects are read only when you click. Describe the requested scope without passwords, keys, identity documents, private file contents or other people's information. Requests and receipts stay in the private owner interface.") + "</p>\r\n <label>" + Text("资料类型", "Data type") + "<select data-data-kind><option value='card'>" + Text("本人名片或需求", "My capability or need") + "</option><option value='research_task'>" + Text("本人研究任务", "My research task") + "</option><option value='account'>" + Text("本人账号资料（仅申请，不注销）", "My account data (request only; no account closure)") + "</option></select></label>\r\n <label data-data-card-kind-label>" + Text("卡片栏目", "Card column") + "<select data-data-card-kind><option value='capability'>" + Text("名片", "Capabilities") + "</option><option value='need'>" + Text("需求", "Needs") + "</option></select></label>\r\n <button type='button' data-data-load>" + Text("读取此类本人资料", "Read my objects of this type") + "</button>\r\n <label>" + Text("选择本次具体对象", "Choose the specific object") + "<select data-data-target disabled><option value=''>" + Text("请先读取本人资料", "Read your objects first") + "</option></select></label>\r\n <button type='button' data-data-target-more hidden disabled>" + Text("读取下一页本人卡片", "Read the next page of my cards") + "</button>\r\n <p data-data-target-state role='status'></p>\r\n <label>" + Text("申请事项", "Requested action") + "<select data-data-action><option value='delete'>" + Text("申请删除", "Request deletion") + "</option><option value='correct'>" + Text("申请更正", "Request correction") + "</option></select></label>\r\n <label>" + Text("处理范围说明（可空，最多1000字；不要粘贴私人正文）", "Scope description (optional, up to 1000 characters; do not paste private content)") + "<textarea data-data-description rows='3' maxlength='1000' autocomplete='off'></textarea></label>\r\n <button type='button' data-data-review disabled>" + Text("核对本次申请范围", "Review this request scope") + "</button>\r\n <section data-data-review-panel hidden><p data-data-review-text></p><p>" +
            Text("确认仅提交以上对象的处理申请；不删除全部账号、共享事实、他人提案或既有备份。收到申请不等于处理完成。", "Confirm only this object's handling request. This does not delete the whole account, shared facts, other people's proposals or existing backups. Receipt is not completion.") + "</p><button type='button' data-data-confirm disabled>" + Text("确认提交这项申请", "Confirm and submit this request") + "</button><button type='button' data-data-cancel>" + Text("取消", "Cancel") + "</button></section>\r\n <section data-data-pending hidden><p data-data-pending-text></p><button type='button' data-data-retry disabled>" + Text("核对或重试同一次申请", "Reconcile or retry the same request") + "</button></section>\r\n <p data-data-status role='status' aria-live='polite'>" + Text("尚未读取或提交任何申请。", "No object or request has been read or submitted.") + "</p>\r\n <section data-data-receipt aria-live='polite'></section>\r\n <button type='button' data-data-list>" + Text("读取本人申请及处理状态", "Read my requests and handling status") + "</button>\r\n <div data-data-list-results></div><button type='button' data-data-list-more hidden disabled>" + Text("读取下一页申请", "Read the next request page") + "</button>\r\n <p><a href='/privacy'>" + Text("保存、更正、删除与备份限制", "Storage, correction, deletion and backup limitations") + "</a></p>\r\n</details>";

    /// <summary>
    /// Forwards each Chinese and English pair to HumanLanguage.Text, so every label in Render uses
    /// the same language choice. Being internal, it can also be reached from other code in the
    /// assembly.
    /// </summary>
    internal static string Text(string zh, string en) => HumanLanguage.Text(zh, en);
}
