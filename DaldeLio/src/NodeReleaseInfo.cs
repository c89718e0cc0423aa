/*
 * Describes the node release as a status record and renders the portal page for it. Render shows a
 * fixed bilingual notice unless the status says "available". Otherwise it builds a download page
 * with the ZIP hash, the publisher key fingerprint, links to the signed assets, and permission and
 * recovery guidance. Both branches hand their HTML to Views.Layout.
 */
using System.Collections.Generic;

namespace DaldeLio;

/// <summary>
/// Product-release state shown by the portal.  A development build is not
/// a public install package, so the portal does not publish its local path or
/// invent a hash: without a complete signed release, only non-executable
/// preview and evidence guidance is shown.
/// </summary>
public sealed record NodeReleaseStatus(
    string ComponentId,
    string ReleaseStatus,
    string Version,
    string DownloadUrl,
    string Sha256,
    long SizeBytes,
    IReadOnlyList<string> PermissionsDelta);

public static class NodeReleaseInfo
{
    /// <summary>
    /// Builds a new instance on each read: version, URL and hash are null, size is 0 and the
    /// permission list is empty.
    /// </summary>
    public static NodeReleaseStatus Current => new(
        "osn-node", "not_available", null, null, null, 0L, System.Array.Empty<string>());

    /// <summary>
    /// release defaults to null, which is treated the same as a not-available status.
    /// </summary>
    public static string Render(
        string baseUrl,
        bool indexing,
        NodeReleaseStatus? release = null)
    {
        // A null release or a null ReleaseStatus makes the comparison true, so only an exact
        // "available" reaches the download page.
        if (release?.ReleaseStatus != "available")
        {
            // The raw string literal keeps the HTML verbatim. It uses single-quoted attributes and
            // inserts no release values, so this page never shows a version, hash or URL.
            return Views.Layout("接入组件尚未发行", """
<section class='page-wrap narrow'><h1 class='page-title'>接入组件尚未发行</h1>
<p>The public node package is not available. 本机已有开发测试组件，尚未公开发行；当前没有公众下载文件或可执行安装操作。</p>
<p>查找服务无需安装提供方组件。已有 HTTP/API 优先复用；本地工具需要运行接单组件；人工和商品可先提供询价入口。先选择能力和范围，再由本人确认；不会自动扫描或公开电脑。</p>
<p>发行后，安装前需核对真实版本、平台、体积、权限变化和回退方法。文件哈希只能检查完整性；还须核对可信来源的签名（signature），不能只凭下载页给出的哈希信任程序。</p>
<p>网站查询不授予电脑、任务、数据或支付权限。不会下载后自动管理员运行，也不会开启自启动、公开端口或整机访问。</p>
<a href='/ai'>接入说明</a></section>
""", "about", baseUrl, indexing, true);
        }

        return Available(baseUrl, indexing, release);
    }

    /// <summary>
    /// The caller has already checked that the status is available. This method reads Version,
    /// SizeBytes and Sha256 from the release.
    /// </summary>
    private static string Available(string baseUrl, bool indexing, NodeReleaseStatus release)
    {
        // Same fingerprint text as NodeReleaseDistribution.PublisherKeyId, repeated here and shown
        // on the page.
        const string key = "c2e5aeee099c8b236d173856d118b59cde05903b97f81a8b008faba186f01e38";
        // Picks the English or Chinese wording for each paragraph. The version line and the hash
        // labels are the same in both languages.
        var english = HumanLanguage.English;
        var title = english ? "Local Node download" : "下载本地接单组件";
        // The links are absolute to this origin, not built from baseUrl, so they point at the
        // canonical asset routes whichever host renders the page.
        const string canonicalOrigin = "https://node-portal.example";
        // SizeBytes uses N0, which adds group separators in the current culture; for example,
        // 171576882 renders as "171,576,882" under en-US. Release values and static text go in
        // without HTML encoding.
        var body =
            $"<section class='page-wrap narrow'><h1 class='page-title'>{title}</h1>\r\n" +
            $"<p>{(english ? "Search does not require installation. This optional Windows x64 component opens only capabilities you select and authorize." : "查找服务无需安装。这个可选的 Windows x64 组件只开放你选定并授权的能力。")}</p>\r\n" +
            $"<p>Version {release.Version} · Windows x64 · {release.SizeBytes:N0} bytes · .NET 10.0.12 included</p>\r\n" +
            $"<p><a class='button' href='{canonicalOrigin}/node/download' download>{(english ? "Download ZIP" : "下载 ZIP")}</a></p>\r\n" +
            $"<p>{(english ? "Download does not install or execute. After verification, extract and open owner/PelnoRo.Local.exe; review the capability, data directory and permissions before confirming. No administrator or automatic startup is requested." : "下载不会安装或执行。核验后解压，打开 owner/PelnoRo.Local.exe；确认前查看能力、数据目录和权限。不要求管理员运行，不设置自动启动。")}</p>\r\n" +
            $"<p>{(english ? "The standard menu offers bounded CSV sample processing. This package also includes the reference frequency-counting and interrupted-request recovery interfaces; frequency counting is not yet selectable in the standard menu." : "标准菜单可选有界 CSV 样例处理。本包也包含参考端频数统计及中断请求恢复接口；统计目前尚未在标准菜单开放选择。")}</p>\r\n" +
            $"<p>{(english ? "PNG/JPEG media reading requires an explicit grant for selected resources, versions and limits. Read access does not publish images or authorize execution, and is not image interpretation. AI and automatic public execution remain off. New installations start paused without client authorization. An owner may explicitly enable one bounded round of automatic admission, without reviewing each client within that scope." : "PNG／JPEG 媒体读取须明确授权选定资源、版本和额度；读取不等于公开图片或授权执行，也不是图片理解。AI 与自动公网执行保持关闭。首次安装默认暂停，不带客户授权；机主可明确开启一轮有总次数、文件上限及期限的自动接入，范围内无需逐人审核。")}</p>\r\n" +
            $"<h2>{(english ? "Verify before running" : "运行前核验")}</h2>\r\n" +
            $"<p>ZIP SHA256: <code>{release.Sha256}</code></p>\r\n" +
            $"<p>Publisher SPKI SHA256: <code>{key}</code></p>\r\n" +
            $"<p><a href='{canonicalOrigin}/node/publisher-key'>{(english ? "Publisher public key" : "发布公钥")}</a> · <a href='{canonicalOrigin}/node/manifest'>{(english ? "Manifest" : "文件清单")}</a> · <a href='{canonicalOrigin}/node/signature'>{(english ? "Detached signature" : "分离签名")}</a> · <a href='{canonicalOrigin}/node/verification'>{(english ? "Verification record" : "核验记录")}</a></p>\r\n" +
            $"<p>{(english ? "The ZIP hash checks integrity only. Compare this public-key fingerprint using a trusted source independent of the ZIP, verify the ECDSA P-256 SHA256 manifest signature, then check the extracted files. This is a project package signature, not Windows Authenticode, a verified personal identity, or permission to run tasks." : "哈希只能检查完整性。请通过独立于 ZIP 的可信来源核对公钥指纹，验证文件清单的 ECDSA P-256 SHA256 签名，再核对解压文件。此为项目包签名，不是 Windows 代码签名证书、主体认证或执行任务的授权。")}</p>\r\n" +
            $"<h2>{(english ? "Permissions and recovery" : "权限与回退")}</h2>\r\n" +
            $"<p>{(english ? "Uses a private node data directory, the fixed worker, a loopback API and local owner controls. A short-lived relay connection requires separate explicit permission. It does not scan or expose the whole computer, open public ports or grant payment permission." : "权限包括独立私有 Node 数据目录、固定工作程序、回环 API 和机主本地控制。短期中继连接须另行明确授权；不会扫描或公开整机、开放公网端口或授予支付权限。")}</p>\r\n" +
            $"<p>{(english ? "Stop first and preserve identity, configuration and the latest data. Check data compatibility before switching code. Keep new history; do not overwrite it with an older database or blindly downgrade." : "升级或回退前先停止，保留身份、配置与最新数据，并核对数据兼容。保留新历史，不用旧库覆盖，不盲目降级。")}</p>\r\n" +
            $"<p>{(english ? "Controlled migration is supported while the original device is available: the owner enters the migration passphrase locally, retires the old location, and keeps the same Node identity, history and spent limits. The new location starts paused and disconnected and needs a local review before new authorization. This does not remotely revoke a lost device or copied backups, and does not claim a verified real cross-machine workflow." : "原设备仍可操作时，可由本人在本机输入迁移口令，退役原位置，并保留同一 Node 身份、历史和已用额度。新位置默认暂停、断开，核对本机程序后再授权；这不能远程吊销丢失设备或复制的旧备份，也不代表真实跨机整单已验证。")}</p>\r\n" +
            $"<a href='/ai'>{(english ? "Connection guide" : "接入说明")}</a></section>";
        // The title follows the chosen language, so the page heading and the layout title match.
        return Views.Layout(title, body, "about", baseUrl, indexing, true);
    }
}
