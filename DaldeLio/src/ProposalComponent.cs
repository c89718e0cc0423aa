namespace DaldeLio;

/// <summary>
/// Owner mailbox controls for proposals and replies. Nothing is read until the owner clicks; with
/// compact the explanation paragraphs are left out for the embedded workspace panel.
/// </summary>
public static class ProposalComponent
{
    public static string Render(bool compact = false) =>
        "<div id='intent-proposals' data-language='" + (HumanLanguage.English ? "en" : "zh") + "'>" +
        (compact ? "" : "<p>" + Localize("提案是双方探索性沟通，不是订单、报价承诺或平台排名；接洽与付款由双方另行授权。", "Proposals are exploratory messages between both sides, not orders, binding quotes or platform rankings; engagement and payment need separate authorization.") + "</p>") +
        "<label>" + Localize("查看", "Show") + "<select data-proposal-kind><option value='all'>" + Localize("全部", "All") + "</option><option value='inquiries'>" + Localize("初始询问", "Initial inquiries") + "</option><option value='messages'>" + Localize("回复消息", "Replies") + "</option></select></label>" +
        "<button type='button' data-proposal-refresh>" + Localize("读取本人提案与消息", "Read my proposals and messages") + "</button>" +
        "<p data-proposal-status role='status'></p><ul data-proposal-list></ul>" +
        "<button type='button' data-proposal-more hidden>" + Localize("读取下一批", "Read next batch") + "</button>" +
        "<section data-proposal-thread hidden><h4 data-proposal-title></h4><div data-proposal-messages></div>" +
        "<label>" + Localize("回复（请勿写密码、密钥或私人文件内容）", "Reply (no passwords, keys or private file contents)") + "<textarea data-proposal-reply rows='3' maxlength='4000'></textarea></label>" +
        "<button type='button' data-proposal-send>" + Localize("确认发送回复", "Confirm and send reply") + "</button></section>" +
        "<details><summary>" + Localize("导出全部回复", "Export all replies") + "</summary><p>" + Localize("导出为不可变的JSONL.gz与SQLite文件，24小时内可下载；不含初始询问。", "Exports an immutable JSONL.gz and SQLite copy, downloadable for 24 hours; initial inquiries are not included.") + "</p>" +
        "<button type='button' data-proposal-export>" + Localize("创建导出", "Create export") + "</button><p data-proposal-export-status role='status'></p></details></div>";

    static string Localize(string zh, string en) => HumanLanguage.English ? en : zh;
}
