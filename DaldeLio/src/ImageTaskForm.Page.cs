/*
 * Builds the bilingual HTML fragment for a client-side image task form, with its stylesheet and
 * deferred script references. The two helpers wrap every visible phrase in a span or option that
 * carries a data-image-i18n key and the HTML-encoded result of HumanLanguage.Text. Render
 * assembles the form in three steps (choose a file, set output and usage constraints, then review
 * and query). It also emits hidden preview and result regions whose data-image-* attributes are
 * the hooks the deferred script addresses. No state is kept between calls, so each Render call
 * builds the markup afresh from HumanLanguage at that moment.
 */
namespace DaldeLio;

/// <summary>
/// Static and stateless: the only output is the string from Render, and the text it shows depends
/// only on what HumanLanguage returns at call time.
/// </summary>
public static class ImageTaskForm
{
    /// <summary>
    /// Passes both the Chinese and English texts to HumanLanguage.Text and HTML-encodes its result,
    /// so characters such as &lt; or &amp; in either text cannot break the markup. The key is
    /// inserted into the attribute as-is, so it must be plain text without quotes; every call in
    /// Render passes a fixed literal. For example, T("heading", ...) yields a span with
    /// data-image-i18n="heading" around the encoded heading text.
    /// </summary>
    static string T(string key, string zh, string en) => $"<span data-image-i18n=\"{key}\">{System.Net.WebUtility.HtmlEncode(HumanLanguage.Text(zh, en))}</span>";
    /// <summary>
    /// Builds one select option the same way as T. Value and key go into attributes unencoded,
    /// while only the display text is encoded. The selected flag adds a bare selected attribute, so
    /// at most one call per select should pass true to fix that select's initial choice. For
    /// example, O("cover", "fit_cover", ...) gives an unselected option with value="cover", and the
    /// contain option is the one marked selected.
    /// </summary>
    static string O(string value, string key, string zh, string en, bool selected = false) => $"<option value=\"{value}\" data-image-i18n=\"{key}\"{(selected ? " selected" : "")}>{System.Net.WebUtility.HtmlEncode(HumanLanguage.Text(zh, en))}</option>";
    /// <summary>
    /// A single-$ raw interpolated literal, so each {...} is an interpolation. The lang and
    /// data-language attributes come from HumanLanguage.Code. Defaults are 1200x630, a 307,200-byte
    /// (300 KiB) output budget and 16,777,216 output pixels, the same number as the stated input
    /// limit. All four policy checkboxes start checked. The anchor label starts hidden, matching
    /// the default contain fit. Both action buttons start disabled. Region, cost and currency have
    /// no default value. The preview pre element starts empty.
    /// </summary>
    public static string Render() => $"""
<link rel="stylesheet" href="/assets/image-task-form.css?v=image-form-20261105-4">
<section id="image-task-form" class="image-task-form" lang="{HumanLanguage.Code}" data-language="{HumanLanguage.Code}" aria-labelledby="image-task-heading">
 <div class="image-task-heading"><h2 id="image-task-heading">{T("heading", "用一张图片说明你的任务", "Describe your task with an image")}</h2><nav aria-label="Image form language / 图像表单语言"><button type="button" data-image-language="zh" lang="zh">中文</button><button type="button" data-image-language="en" lang="en">English</button></nav></div>
 <p>{T("intro", "先在本页核实图片，再审阅约束并查询现有资料。这里不执行转换，也不自动安装或调用服务。", "Check an image locally, review your constraints, then search existing records. This form does not convert images, install software or invoke a service.")}</p>
 <p class="image-task-note">{T("privacy", "图片正文只留在当前页面内存。查询仅发送实际格式、大小、SHA-256和任务约束，不发送文件名、路径或图片正文；这些元数据会进入本站查询请求。请只选你有权描述的图片。", "Image bytes stay in this page's memory. A query sends the detected format, byte count, SHA-256 and task constraints, never the filename, path or image bytes. This metadata is part of the request to this site. Choose an image you are authorized to describe.")}</p>
 <p id="image-task-language-note" class="image-task-note" hidden></p>
 <form novalidate>
  <fieldset><legend>{T("step1", "1. 选择并核实图片", "1. Choose and check an image")}</legend>
   <label for="image-task-file">{T("file_label", "本机PNG或JPEG图片", "Local PNG or JPEG image")}</label><input id="image-task-file" name="image_file" type="file" accept=".png,.jpg,.jpeg,image/png,image/jpeg" aria-describedby="image-task-input-limit image-task-file-status">
   <p id="image-task-input-limit" class="image-task-note">{T("input_limit", "本页输入上限16 MiB、16,777,216像素；先查签名和头部尺寸，再由浏览器实际解码核对。该上限独立于下方的输出预算。", "Local input limit: 16 MiB and 16,777,216 pixels. Signature and header dimensions are checked before browser decoding. This is separate from the output budget below.")}</p>
   <p id="image-task-file-status" role="status" aria-live="polite">{T("no_file", "尚未选择图片。", "No image selected.")}</p><dl id="image-task-file-metadata" hidden></dl>
  </fieldset>
  <fieldset><legend>{T("step2", "2. 明确输出与使用条件", "2. Set the output and usage constraints")}</legend>
   <div class="image-task-grid">
    <label for="image-task-width">{T("width", "目标宽度（像素）", "Target width (pixels)")}<input id="image-task-width" name="width" type="number" min="1" max="2147483647" step="1" value="1200" required></label>
    <label for="image-task-height">{T("height", "目标高度（像素）", "Target height (pixels)")}<input id="image-task-height" name="height" type="number" min="1" max="2147483647" step="1" value="630" required></label>
    <label for="image-task-format">{T("output_format", "输出格式", "Output format")}<select id="image-task-format" name="output_format"><option value="jpeg">JPEG</option><option value="png">PNG</option></select></label>
    <label for="image-task-fit">{T("fit", "尺寸适配", "Fit")}<select id="image-task-fit" name="fit">{O("contain", "fit_contain", "完整保留并留边", "Contain: keep the whole image", true)}{O("cover", "fit_cover", "填满并裁切", "Cover: fill and crop")}{O("stretch", "fit_stretch", "拉伸到目标尺寸", "Stretch to target dimensions")}</select></label>
    <label for="image-task-anchor" data-image-cover hidden>{T("anchor", "裁切锚点", "Crop anchor")}<select id="image-task-anchor" name="crop_anchor">{O("center", "center", "居中", "Center", true)}{O("top", "top", "顶部", "Top")}{O("bottom", "bottom", "底部", "Bottom")}{O("left", "left", "左侧", "Left")}{O("right", "right", "右侧", "Right")}</select></label>
    <label for="image-task-padding" data-image-contain>{T("padding", "留边颜色（十六进制）", "Padding color (hex)")}<input id="image-task-padding" name="padding_color" type="text" value="#FFFFFF" maxlength="9" spellcheck="false" autocomplete="off"></label>
    <label for="image-task-transparency">{T("transparency", "透明度要求", "Transparency")}<select id="image-task-transparency" name="transparency">{O("opaque", "opaque", "不透明", "Opaque", true)}{O("preserve", "preserve", "保留原样", "Preserve")}{O("allow", "allow", "允许透明", "Allow transparency")}</select></label>
    <label for="image-task-color">{T("color", "颜色空间", "Color space")}<select id="image-task-color" name="color_space">{O("preserve", "preserve", "保留原样", "Preserve", true)}{O("srgb", "srgb", "转为sRGB", "Convert to sRGB")}</select></label>
    <label for="image-task-orientation">{T("orientation", "方向要求", "Orientation")}<select id="image-task-orientation" name="orientation">{O("preserve", "preserve", "保留原样", "Preserve", true)}{O("normalize", "normalize", "规范化方向", "Normalize orientation")}</select></label>
    <label for="image-task-output-bytes">{T("output_bytes", "输出字节上限", "Maximum output bytes")}<input id="image-task-output-bytes" name="maximum_output_bytes" type="number" min="1" step="1" value="307200" required></label>
    <label for="image-task-output-pixels">{T("output_pixels", "输出解码像素上限", "Maximum decoded output pixels")}<input id="image-task-output-pixels" name="maximum_decoded_pixels" type="number" min="1" step="1" value="16777216" required></label>
   </div>
   <label class="image-task-check"><input type="checkbox" name="no_upscale" checked>{T("no_upscale", "禁止放大原图", "Do not enlarge the source")}</label>
   <p class="image-task-note">{T("semantic_note", "sRGB、方向规范化、透明度等都是实际约束，可能与已有配方冲突。本页解码只核对输入尺寸，不证明颜色、方向或输出质量。", "sRGB, orientation normalization and transparency are real constraints and may conflict with existing recipes. Local decoding checks input dimensions, not color, orientation or output quality.")}</p>
   <div class="image-task-checks">
    <label><input type="checkbox" name="local_only" checked>{T("local_only", "必须本地执行", "Local execution only")}</label>
    <label><input type="checkbox" name="no_upload" checked>{T("no_upload", "禁止上传图片", "No image upload")}</label>
    <label><input type="checkbox" name="no_retention" checked>{T("no_retention", "禁止服务留存", "No service retention")}</label>
    <label><input type="checkbox" name="no_install" checked>{T("no_install", "禁止安装新软件", "No new installation")}</label>
   </div>
   <div class="image-task-grid">
    <label for="image-task-tools">{T("tools", "已有调用工具（逗号分隔）", "Available caller tools (comma separated)")}<input id="image-task-tools" name="available_tools" type="text" value="local_process" maxlength="1000" spellcheck="false" autocomplete="off"></label>
    <label for="image-task-recipients">{T("recipients", "允许接收方（逗号分隔）", "Allowed recipients (comma separated)")}<input id="image-task-recipients" name="allowed_recipients" type="text" value="self" maxlength="1000" spellcheck="false" autocomplete="off"></label>
    <label for="image-task-data-class">{T("data_class", "数据分类", "Data classification")}<select id="image-task-data-class" name="data_class">{O("public", "public", "公开", "Public", true)}{O("private", "private", "私密", "Private")}</select></label>
    <label for="image-task-region">{T("region", "地区（留空为未知）", "Region (blank means unknown)")}<input id="image-task-region" name="region" type="text" maxlength="300" autocomplete="off"></label>
    <label for="image-task-cost">{T("cost", "费用上限（最小货币单位；留空未知）", "Cost limit (minor units; blank means unknown)")}<input id="image-task-cost" name="maximum_cost_minor" type="number" min="0" max="100000000000" step="1"></label>
    <label for="image-task-currency">{T("currency", "币种（三位大写代码；留空未知）", "Currency (three uppercase letters; blank means unknown)")}<input id="image-task-currency" name="currency" type="text" maxlength="3" spellcheck="false" autocomplete="off"></label>
   </div>
   <p class="image-task-note">{T("policy_note", "这些条件仅用于查询，不授予安装、上传或执行权限。留空的地区、费用和币种将明确发送null；不会猜成免费或已满足。", "These constraints are for matching and do not authorize installation, upload or execution. Blank region, cost and currency are sent as null; they are not assumed free or satisfied.")}</p>
  </fieldset>
  <div class="image-task-actions"><button type="submit" data-image-review disabled>{T("review", "3. 审阅请求", "3. Review request")}</button><button type="button" data-image-query disabled>{T("query", "4. 查询已有资料", "4. Search existing records")}</button></div>
 </form>
 <p id="image-task-status" role="status" aria-live="polite">{T("initial", "选择并核实图片后才能审阅请求。", "Choose and check an image before reviewing the request.")}</p>
 <section data-image-preview hidden aria-labelledby="image-task-preview-heading"><h3 id="image-task-preview-heading">{T("preview_heading", "将发送的完整请求", "Complete request to be sent")}</h3><p>{T("preview_note", "审阅下方JSON；确认后再点击查询。文件正文与原文件名不在请求中。修改任一条件后必须重新审阅。", "Review the JSON below, then explicitly click Search. It contains no image bytes or original filename. Any changed constraint requires another review.")}</p><pre data-image-request></pre></section>
 <section data-image-results hidden aria-labelledby="image-task-results-heading"><h3 id="image-task-results-heading">{T("results_heading", "已有资料中的匹配结果", "Matches in existing records")}</h3><p class="image-task-note">{T("result_caveat", "符合约束仅指公开声明与本次条件相符，不证明执行成功或实时可用；部分符合、冲突与未知会分开显示。", "A full match means the published declarations meet these constraints. It does not prove execution success or current availability. Partial matches, conflicts and unknowns are shown separately.")}</p><div data-image-result-body></div></section>
 <noscript><p>{T("no_script", "需要启用本站脚本才能在页面内校验图片。未校验时不会生成或发送图像查询。", "This site's script is required for local image checks. No image query is generated or sent without validation.")}</p></noscript>
</section>
<script src="/assets/image-task-form.js?v=image-form-20261105-4" defer></script>
""";
}
