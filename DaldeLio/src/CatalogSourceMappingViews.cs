/*
 * Builds the bilingual HTML section where a user picks a local CSV or XLSX file, its sheet and
 * allowed columns, sets mapping defaults, and triggers preview, confirm, read, sync, automatic
 * checks, stop, revoke and retry. The markup holds no script of its own; each control is marked
 * with a data-source-* attribute, and data-source-config marks the inputs that together form the
 * mapping settings. Every visible string passes through the local function T, which picks the
 * Chinese or English text.
 */
namespace DaldeLio;

/// <summary>Markup for choosing one local CSV or Excel file and its explicit per-column mapping.</summary>
public static class CatalogSourceMappingViews
{
    /// <summary>
    /// lang is written into the data-lang attribute as given, and it also decides the language of
    /// every string.
    /// </summary>
    public static string Component(string lang)
    {
        // A raw interpolated literal, so attributes use single quotes and each {T(...)} is filled
        // in when the string is built. The input limits mirror the contract's checks: category up
        // to 100 characters, unit up to 50, freshness 30–3600 with 300 preset, and the same five
        // currencies, with an empty option for unknown. Confirm, retry and the public link start
        // hidden and Stop starts disabled, so they do not appear active until the page changes
        // them.
        return $"""
        <section data-catalog-source data-lang='{lang}' aria-label='{T("CSV／Excel来源映射","CSV / Excel source mapping")}'>
        <h2>{T("从CSV／Excel接入与更新","Connect and update from CSV / Excel")}</h2>
        <p>{T("先在上方选择本人能力卡。表格只在浏览器本地解析，未选列不上传；不调用AI，不执行公式、宏或外部链接。","Choose your capability card above. Parsing stays in your browser; unselected columns are not uploaded. No AI, formulas, macros or external links are executed.")}</p>
        <p><a href='/assets/catalog-source-template.csv'>{T("下载普通CSV模板（合成样例）","Download the ordinary CSV template (synthetic)")}</a></p>
        <label>{T("1. 选择CSV或普通.xlsx（最多4MiB）","1. Choose CSV or plain .xlsx (up to4MiB)")}<input data-source-file type='file' accept='.csv,.xlsx,text/csv,application/vnd.openxmlformats-officedocument.spreadsheetml.sheet'></label>
        <button type='button' data-source-open hidden>{T("选择文件并允许本页自动读取","Choose a file for current-page automatic reads")}</button>
        <p data-source-name></p>
        <label>{T("Excel工作表（仅选定这一张）","Excel worksheet (only this selected sheet)")}<select data-source-sheet data-source-config><option value=''>{T("读取后选择","Choose after reading")}</option></select></label>
        <details open><summary>{T("2. 选择允许导入的列（其余列不上传）","2. Choose allowed columns (others are not uploaded)")}</summary><div data-source-columns></div></details>
        <label>{T("未映射分类时的默认值（unknown表示未知）","Category default when unmapped (unknown means unknown)")}<input data-source-category data-source-config value='unknown' maxlength='100'></label>
        <label>{T("已知金额采用的币种（未知不猜）","Currency for known amounts (never inferred)")}<select data-source-currency data-source-config><option value=''>{T("未知／无已知金额","Unknown / no known amount")}</option><option>CNY</option><option>USD</option><option>EUR</option><option>GBP</option><option>HKD</option></select></label>
        <label>{T("明确计价／库存单位（如件、pair）","Explicit price / stock unit (for example item or pair)")}<input data-source-unit data-source-config maxlength='50'></label>
        <label>{T("来源说明入口（可用本卡页面，不公开原表）","Source entry (may be this card's page; original table stays local)")}<input data-source-url data-source-config maxlength='2000'></label>
        <label>{T("动态值有效秒数（30—3600）","Dynamic freshness in seconds (30–3600)")}<input data-source-freshness data-source-config type='number' min='30' max='3600' value='300'></label>
        <label><input data-source-public data-source-config type='checkbox'>{T("允许所选字段及本映射范围内的普通行值更新公开","Allow the selected fields and ordinary row updates within this mapping to be public")}</label>
        <p>{T("日期请用YYYY-MM-DD文本；Excel日期序号不猜算。金额须有已确认币种及单位。日期或库存缺项保留未知，来源报价不是预订或平台认证。","Use YYYY-MM-DD date text; spreadsheet date serials are not guessed. Known amounts need approved currency/unit. Missing dates or stock remain unknown. Source quotes are not reservations or platform certification.")}</p>
        <button type='button' data-source-local>{T("仅在本机查看样例","Preview a local sample only")}</button>
        <button type='button' data-source-preview>{T("3. 准备首次映射预览","3. Prepare the first mapping preview")}</button>
        <button type='button' data-source-confirm hidden>{T("确认以上范围并启用映射","Confirm this scope and enable mapping")}</button>
        <button type='button' data-source-read>{T("读取已有映射状态","Read existing mapping status")}</button>
        <button type='button' data-source-sync>{T("同步已授权的同一来源","Sync this same approved source")}</button>
        <button type='button' data-source-auto>{T("本页可见时自动检查","Automatically check while this page is visible")}</button>
        <button type='button' data-source-stop disabled>{T("停止本页自动读取","Stop current-page automatic reads")}</button>
        <button type='button' data-source-revoke>{T("停用此来源映射","Disable this source mapping")}</button>
        <button type='button' data-source-retry hidden>{T("重送同一次来源请求","Resend this exact source request")}</button>
        <p role='status' data-source-status></p><pre data-source-sample></pre>
        <a data-source-public-link hidden>{T("查看当前公开目录与动态值","Read the current public catalog and dynamic values")}</a>
        <p>{T("普通行值变化不重新确认；换来源、字段含义、币种单位或扩大公开范围须重新预览。本页关闭或换账号即停止，不安装常驻服务、不保存文件访问权限；浏览器不支持文件句柄时可重新选择同一文件同步，不承诺后台唤醒。","Ordinary row updates need no new approval. A different source, field meaning, currency/unit or disclosure scope needs a new preview. Closing or switching accounts stops this page; no service or file-access permission is persisted. Without file-handle support, reselect the same file to sync. No background wake-up is promised.")}</p>
        </section>
        """;
        // Only the exact value "en" selects English; "EN", "en-US" or an empty lang all give the
        // Chinese text.
        string T(string zh, string en) => lang == "en" ? en : zh;
    }
}
