/*
 * Serves the public read-only discovery pages: the task hub, the paginated capability and
 * image-task listings, per-version gap help, robots.txt and sitemap.xml, and registers them as GET
 * routes in Map. Each handler first checks the query string and throws ApiFault with an HTTP
 * status when it is wrong. It then reads cards from PublicContributionService, builds an HTML body
 * and passes it to Html, which wraps it in the shared layout and sets X-Robots-Tag. RelatedBasis
 * is the one classifier behind the hub count, the image-task filter, the navigation link and the
 * sitemap's task entry. A snapshot digest ties listing pages together.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Primitives;
using static DaldeLio.Views;

namespace DaldeLio;

public static class PublicDiscoveryPages
{
    /// <summary>
    /// Used as the route, the sitemap entry, the home and hub links, and an allowed index path, so
    /// changing it moves all of them together.
    /// </summary>
    public const string TaskPath = "/tasks/image-delivery";

    static string E(object? value) { return Views.E(value); }
    /// <summary>
    /// Returns "" when the key is missing, null or not a string, so callers never get null and
    /// blank fields render as empty text.
    /// </summary>
    static string S(JsonObject body, string key) { return body[key] is JsonValue value && value.TryGetValue<string>(out var text) ? text : ""; }
    /// <summary>
    /// Builds the canonical per-version card URL; service_id is escaped and version must be an
    /// integer or GetValue throws. Example: service_id "a b", version 3 gives
    /// "/capabilities/a%20b?version=3".
    /// </summary>
    static string Fixed(JsonObject body) { return $"/capabilities/{Uri.EscapeDataString(S(body, "service_id"))}?version={body["version"]!.GetValue<int>()}"; }

    /// <summary>
    /// Returns a short reason string when a card looks related to the image task, otherwise null;
    /// callers only test for null, apart from the listing, which shows the text.
    /// </summary>
    public static string? RelatedBasis(JsonObject body)
    {
        if (body["deep_read"] is JsonNode deepNode)
        {
            var deep = JsonSerializer.Deserialize<CapabilityDepthRead>(deepNode, Json.Options)!;
            // The strong basis needs a "current" review and a single profile whose conditions
            // include both an input_format and an output_format of png or jpeg in state "T".
            // Anything short of that falls through to the keyword test rather than returning null.
            if (deep.ReviewState == "current" && deep.Profiles.Any(p => p.Conditions.Any(c => c.Key == "input_format" && c.Value is "png" or "jpeg" && c.State == "T") && p.Conditions.Any(c => c.Key == "output_format" && c.Value is "png" or "jpeg" && c.State == "T"))) return "同一profile公开声明图像输入与输出；尺寸、处理步骤和执行仍待核对";
        }
        // Joins title, summary and every element of the tags, inputs and outputs arrays into one
        // space-separated string; a missing key or a non-array contributes nothing, and null
        // elements become "".
        string text = string.Join(" ", new[] { "title", "summary" }.Select(k => S(body, k)).Concat(new[] { "tags", "inputs", "outputs" }.SelectMany(k => body[k] is JsonArray a ? a.Select(n => n?.GetValue<string>() ?? "") : Array.Empty<string>())));
        // Needs one image term and one processing term, matched as case-insensitive substrings.
        // Example: "PNG thumbnail maker" matches "png" and "thumbnail"; "image viewer" alone
        // returns null.
        return new[] { "图像", "图片", "图稿", "照片", "image", "png", "jpeg" }.Any(t => text.Contains(t, StringComparison.OrdinalIgnoreCase)) && new[] { "导出", "缩放", "尺寸", "缩略图", "显影", "resize", "thumbnail", "export" }.Any(t => text.Contains(t, StringComparison.OrdinalIgnoreCase)) ? "公开标题、摘要或标签/输入输出含图像整理与导出相关用语；仅为发现线索" : null;
    }

    static void NoQuery(HttpRequest request)
    {
        // Any parameter, even an empty one, makes the request fail with 400, so these pages have
        // exactly one URL each.
        if (request.Query.Count != 0) throw new ApiFault(400, "discovery_query_invalid", "This public entry accepts no query parameters.");
    }

    static IResult Html(HttpRequest request, string title, string body, string path, string origin, bool indexing)
    {
        // The header is written onto the live response before the content result is returned; the
        // layout receives the same flag for its own markup.
        request.HttpContext.Response.Headers["X-Robots-Tag"] = indexing ? "index, follow" : "noindex, nofollow";
        return Results.Content(Layout(title, body, path, origin, indexing, true), "text/html; charset=utf-8");
    }
    public static bool PublicIndexPath(PathString path, bool readable)
    {
        // Static pages, including anything under /services, count as indexable regardless of
        // whether reads are enabled.
        bool staticPage = path.Value is
            "/" or "/ai" or "/llms.txt" or "/sitemap.xml" or "/robots.txt" or
            "/about" or "/privacy" || path.StartsWithSegments("/services");
        // Task, capability and bundle paths count only when readable is true; capability-gap pages
        // are never included.
        return staticPage || (readable && (path.Value is "/tasks" or TaskPath ||
            path.StartsWithSegments("/capabilities") || path.StartsWithSegments("/bundles")));
    }

    static string Header { get => "<p>PelnoRo 是公开能力目录，帮助人和AI发现工具、核对固定版本与来源，再自行决定是否采用。本站不执行任务、不接受私人业务文件；外部安装、资料共享和费用仍需各自授权。</p>"; }

    public static string Navigation(JsonObject body)
    {
        if (HumanLanguage.English) return EnglishTrialViews.Navigation(body);
        string fixedPath = Fixed(body); string? profile = body["deep_read"]?["selected_profile_id"]?.GetValue<string>();
        // The gap path keeps the "?version=" query from Fixed, so the profile is appended with
        // "&".
        string gapPath = fixedPath.Replace("/capabilities/", "/capability-gaps/", StringComparison.Ordinal) + (profile == null ? "" : "&profile_id=" + Uri.EscapeDataString(profile));
        return $"<nav aria-label='继续发现'><a href='/tasks'>按任务开始</a> · <a href='/capabilities'>公开能力目录</a>{(RelatedBasis(body) == null ? "" : " · <a href='/tasks/image-delivery'>图像整理相关能力</a>")} · <a href='{E(gapPath)}'>此固定版本的公开缺口说明</a></nav>";
    }
    public static string HomeLinks(string html, bool enabled)
    {
        // Skips injection when disabled or when the page already carries the world-about class. If
        // the "</header><main" marker is absent, Replace leaves the HTML unchanged.
        if (!enabled || html.Contains("class='world-about'", StringComparison.Ordinal)) return html;
        // Each link target goes through HumanLanguage.Path and then PreviewDirectoryRead.Local
        // before it is inserted.
        var path = (string value) => PreviewDirectoryRead.Local(HumanLanguage.Path(value));
        return html.Replace("</header><main", $"<nav class='home-links' aria-label='{HumanLanguage.Text("从公开任务开始", "Start with a public task")}'><a href='{path(TaskPath)}'>{HumanLanguage.Text("图像规格与导出", "Image specification & export")}</a><a href='{path("/tasks")}'>{HumanLanguage.Text("任务入口", "Tasks")}</a><a href='{path("/capabilities")}'>{HumanLanguage.Text("公开能力目录", "Capabilities")}</a></nav></header><main", StringComparison.Ordinal);
    }

    public static IResult Hub(PublicContributionService service, HttpRequest request, string origin, bool indexing)
    {
        NoQuery(request);
        // Cards are read once; matches counts the cards RelatedBasis accepts, and the same rule
        // later fills the task listing.
        var all = service.DiscoveryCards(); int matches = all.Count(b => RelatedBasis(b) != null);
        // Indexing is requested only when at least one card is readable, matching the sitemap,
        // which lists /tasks under the same condition.
        if (HumanLanguage.English) return Html(request, "Task entry points", EnglishTrialViews.HubBody(matches), "/tasks", origin, indexing && all.Length > 0);
        string body = Header + "<h2>从公开任务开始</h2><p>先发现关联资料，再核对同一profile条件、调用方式、限制和证据。浅资料、关键词命中与真正完成任务分开判断。</p>" + (matches > 0 ? $"<article><h3><a href='/tasks/image-delivery'>图像规格统一与导出</a></h3><p>{matches}项当前可公开读取的关联记录；逐项查看固定版本、证据及未知。</p></article>" : "<p>当前没有可公开读取的图像整理关联记录；没有据此生成占位名片或推荐答案。</p>") + "<p><a href='/capabilities'>浏览公开能力目录</a> · <a href='/ai'>HTTP/JSON/MCP接入说明</a></p>";
        return Html(request, "任务入口", body, "/tasks", origin, indexing && all.Length > 0);
    }

    public static IResult Listing(PublicContributionService service, HttpRequest request, string origin, bool indexing, bool task)
    {
        // Only "page" and "snapshot" are allowed, each exactly once; any other key or a repeated
        // value gives 400.
        if (request.Query.Any(p => p.Key is not ("page" or "snapshot") || p.Value.Count != 1)) throw new ApiFault(400, "discovery_query_invalid", "Only a single page and snapshot are accepted; no private task or search text.");
        int page = 1;
        // NumberStyles.None rejects signs and whitespace, and the range is 1..10000; when "page"
        // is absent, page stays 1.
        if (request.Query.ContainsKey("page") && (!int.TryParse(request.Query["page"], NumberStyles.None, CultureInfo.InvariantCulture, out page) || page < 1 || page > 10000)) throw new ApiFault(400, "discovery_page_invalid", "Page must be1..10000.");
        // Ordinal ordering by service_id keeps page slices and the digest stable across requests
        // for the same records.
        var all = service.DiscoveryCards().OrderBy(b => S(b, "service_id"), StringComparer.Ordinal).ToArray();
        var items = task ? all.Where(b => RelatedBasis(b) != null).ToArray() : all;
        // The digest covers the task flag and the filtered items, so any change to a listed record
        // produces a new snapshot.
        string snapshot = RecipeScenarioContract.Digest(new { task, items });
        string? supplied = request.Query["snapshot"].FirstOrDefault();
        // Page 2 and later must carry a snapshot, and any supplied snapshot must match, even on
        // page 1; a mismatch returns 409 so the reader restarts from page 1.
        if ((page > 1 && supplied == null) || (supplied != null && !string.Equals(snapshot, supplied, StringComparison.Ordinal))) throw new ApiFault(409, "discovery_snapshot_changed", "Read the first page again; public records or this snapshot changed.");
        // Ten items per page. Example: with 25 items, page 3 starts at 20 and is served, while
        // page 4 starts at 30 >= 25 and gives 404. Page 1 is always served, even when empty.
        if (page > 1 && (page - 1) * 10 >= items.Length) throw new ApiFault(404, "discovery_page_not_found", "This public page has no records.");
        string path = task ? TaskPath : "/capabilities";
        // Page 1 gets a bare path so it has one canonical URL; later pages carry the page number
        // and snapshot.
        string Url(int p) => path + (p == 1 ? "" : $"?page={p}&snapshot={snapshot}");
        // A next link appears only when page*10 < count, the same rule the Chinese pagination
        // uses.
        if (HumanLanguage.English) return Html(request, task ? "Image specification and export" : "Public capabilities", EnglishTrialViews.ListingBody([.. items.Skip((page - 1) * 10).Take(10)], items.Length, page, task, page > 1 ? Url(page - 1) : null, page * 10 < items.Length ? Url(page + 1) : null), Url(page), origin, indexing && page == 1 && items.Length > 0);
        string body = Header + $"<h2>{(task ? "图像规格统一与导出：关联资料" : "公开能力目录")}</h2><p>{(task ? "候选依据来自既有公开资料，仅供发现；不能把关键词或浅资料当成硬条件已满足。" : "当前可公开读取的记录，按稳定ID排列；不按未经验证的成功率排序。")} 共{items.Length}项，第{page}页。</p>";
        if (task) body += ImageTaskForm.Render();
        foreach (var b in items.Skip((page - 1) * 10).Take(10))
        {
            // Every discovery card is expected to include deep_read; the result is used without a
            // null check.
            var deep = JsonSerializer.Deserialize<CapabilityDepthRead>(b["deep_read"], Json.Options)!;
            string? basis = task ? RelatedBasis(b) : null;
            // Labels "not_checked" and "review_required" separately; any other state gets the
            // label that a deep public declaration exists.
            string reviewState = deep.State == "not_checked" ? "尚未深检；适用条件与执行证据不足" : deep.State == "review_required" ? "深度资料待复核" : "已有深度公开声明；不等于实际任务验证";
            // A missing verification object shows "unknown"; an object without a string level
            // shows an empty value.
            var v = b["verification"] as JsonObject; string level = v == null ? "unknown" : S(v, "level");
            body += $"<article><h3><a href='{E(Fixed(b))}'>{E(S(b, "title"))}</a></h3><p>{E(S(b, "summary"))}</p><p>固定名片版本：{b["version"]} · {E(reviewState)}</p><p>来源验证等级：{E(level)}；请在名片中逐项核对实际检查范围、限制和来源。</p>{(basis == null ? "" : $"<p>发现依据：{E(basis)}。</p>")}<p><a href='{E(Fixed(b))}'>固定版本、原来源、证据与限制</a> · <a href='{E(Fixed(b).Replace("/capabilities/", "/capability-gaps/", StringComparison.Ordinal))}'>公开缺口说明</a></p></article>";
        }
        if (items.Length == 0) body += "<p>当前没有关联结果或可读取的公开资料。条件未覆盖仍是未知；可从目录核对其他能力，或在已有固定名片上查看公开缺口说明。</p>";
        body += $"<nav aria-label='目录分页'>{(page > 1 ? $"<a href='{E(Url(page - 1))}'>上一页</a> " : "")}{(page * 10 < items.Length ? $"<a href='{E(Url(page + 1))}'>下一页</a>" : "")}</nav><p><a href='/tasks'>任务入口</a> · <a href='/capabilities'>公开能力目录</a> · <a href='/ai'>网站用途与机器入口</a></p>";
        return Html(request, task ? "图像整理关联资料" : "公开能力目录", body, Url(page), origin, indexing && page == 1 && items.Length > 0);
    }

    public static IResult GapHelp(PublicContributionService service, string id, HttpRequest request, string origin)
    {
        // Requires a positive version and allows only version and profile_id, each once. A missing
        // version parses as empty, fails TryParse and gives 400.
        if (request.Query.Any(p => p.Key is not ("version" or "profile_id") || p.Value.Count != 1) || !int.TryParse(request.Query["version"], NumberStyles.None, CultureInfo.InvariantCulture, out int version) || version < 1) throw new ApiFault(400, "fixed_gap_reference_required", "An explicit positive version and optional published profile_id are required; no task/path/value/URL parameters.");
        string? profile = request.Query["profile_id"].FirstOrDefault();
        var body = service.CapabilityVersion(id, version, profile); var deep = JsonSerializer.Deserialize<CapabilityDepthRead>(body["deep_read"], Json.Options)!;
        if (HumanLanguage.English)
        {
            string pathEn = $"/capability-gaps/{Uri.EscapeDataString(id)}?version={version}"; string candidates = "";
            JsonObject? starter = null;
            // When the version publishes profiles and none was chosen, the page only offers
            // profile links and builds no starter request.
            if (deep.Profiles.Length > 0 && profile == null) candidates = "<p>Select a profile from this fixed version:</p><ul>" + string.Join("", deep.Profiles.Select(p => $"<li><a href='{E(HumanLanguage.Path(pathEn + "&profile_id=" + Uri.EscapeDataString(p.ProfileId)))}'>{E(p.ProfileId)}</a></li>")) + "</ul>";
            else
            {
                // SingleOrDefault yields null when there are no profiles and throws when more than
                // one remains, so this branch relies on deep.Profiles holding at most one here.
                var selected = deep.Profiles.SingleOrDefault();
                var reference = selected == null ? null : new RecipeReference(id, version, selected.ProfileId, selected.ComponentVersion, selected.Recipe.RecipeId, selected.Recipe.Revision);
                // No profile gives deep_profile_not_covered, a profile without a structured recipe
                // gives structured_recipe_unknown, and otherwise recipe_evidence_review.
                string gapCode = selected == null ? "deep_profile_not_covered" : selected.StructuredRecipe == null ? "structured_recipe_unknown" : "recipe_evidence_review";
                var gapRequest = new PublicGapRequest("pelnoro.public-gap.v1", "replace-with-unique-public-request-id", true, new PublicGapSubject(id, version, reference), gapCode, null, []);
                // The starter bundles the request with any existing gap and the related-gap window
                // for the English view to render; nothing is submitted.
                starter = JsonSerializer.SerializeToNode(new { request = gapRequest, existing = service.FindGap(gapRequest.Subject, gapCode), related_gaps = service.RelatedGaps(gapRequest.Subject) }, Json.Options)!.AsObject();
            }
            string pathGap = pathEn + (profile == null ? "" : "&profile_id=" + Uri.EscapeDataString(profile)); return Html(request, "Public gap scope", EnglishTrialViews.GapBody(body, starter, profile) + candidates, pathGap, origin, false);
        }
        string path = $"/capability-gaps/{Uri.EscapeDataString(id)}?version={version}";
        // When contributions are not enabled, a notice says the structure below is for reference
        // only and has not been submitted or queued.
        string content = $"<h2>此固定版本的公开缺口</h2><p>{E(S(body, "title"))} · 名片版本{version}。这一步只读取说明，不提交或保存任何任务、约束值或文件。</p>{(service.Enabled ? "" : "<p>本实例公开投稿尚未启用；以下仅为受限引用结构说明，不能据此声称已提交或排队。</p>")}";
        if (deep.Profiles.Length > 0 && profile == null)
            content += "<p>请选择此固定版本中实际发布的profile：</p><ul>" + string.Join("", deep.Profiles.Select(p => $"<li><a href='{E(path + "&profile_id=" + Uri.EscapeDataString(p.ProfileId))}'>{E(p.ProfileId)} · {E(p.ComponentVersion)}</a></li>")) + "</ul>";
        else
        {
            var selected = deep.Profiles.SingleOrDefault();
            var reference = selected == null ? null : new RecipeReference(id, version, selected.ProfileId, selected.ComponentVersion, selected.Recipe.RecipeId, selected.Recipe.Revision);
            string gapCode = selected == null ? "deep_profile_not_covered" : selected.StructuredRecipe == null ? "structured_recipe_unknown" : "recipe_evidence_review";
            var gapRequest = new PublicGapRequest("pelnoro.public-gap.v1", "replace-with-unique-public-request-id", true, new PublicGapSubject(id, version, reference), gapCode, null, []);
            var related = service.FindGap(gapRequest.Subject, gapCode);
            // RelatedGaps returns a window: Items drive the list and HasMore drives the truncation
            // note below.
            var relatedWindow = service.RelatedGaps(gapRequest.Subject); var relatedGaps = relatedWindow.Items;
            content += $"<section><h3>相关公开复核缺口</h3><p>仅关联同一固定名片、profile及配方范围。原条件值未知，适配未知；这是历史公开复核记录，不是订单、当前需求或热度，也不证明此供方已满足条件。</p>";
            if (relatedGaps.Length == 0) content += "<p>此固定范围暂无可关联的公开复核缺口；这不阻止保留草稿或沿原授权发布。</p>";
            else
            {
                content += "<ul>";
                foreach (var item in relatedGaps)
                {
                    var subject = item["subject"]!;
                    string itemProfile = subject["profile"]?["profile_id"]?.GetValue<string>() ?? "未指定";
                    // gap_id, code, card_id and status must be present or the ! access throws;
                    // profile and condition_key fall back to a "not specified" label.
                    content += $"<li data-related-public-gap='true'><a href='/gaps/{E(item["gap_id"]!.GetValue<string>())}'>{E(item["code"]!.GetValue<string>())}</a> · 固定名片 {E(subject["card_id"]!.GetValue<string>())} / 版本 {subject["card_version"]} / profile {E(itemProfile)} · 条件键：{E(item["condition_key"]?.GetValue<string>() ?? "未指定")} · 状态：{E(item["status"]!.GetValue<string>())} / 工作流版本 {item["workflow_version"]}</li>";
                }
                content += "</ul>";
            }
            if (relatedWindow.HasMore) content += "<p data-related-gaps-has-more='true'>仅显示前100条相关公开复核记录；还有历史记录未在此视图展示，原单条固定链接仍可读取。这不是需求总量或适配结论。</p>";
            content += "</section>";
            // The request JSON is printed only for the client to submit itself through the API or
            // MCP.
            content += $"<p>{(selected == null ? "尚未深检；保留未知，不推断不支持。" : "仅引用已发布profile及配方版本，仍需核对任务条件和执行证据。")}</p>{(related == null ? "<p>此公开缺口尚未入队。</p>" : $"<p>已有公开缺口：<a href='/gaps/{E(related.GapId)}'>{E(related.Status)} · 工作流版本{related.WorkflowVersion}</a>；审核状态不等于事实发布。</p>")}<p>在客户端已有公共贡献授权范围内，确认内容仅含可公开的最小引用后，用唯一request_id提交到 <code>POST /api/v1/public-gaps</code> 或MCP <code>submit_public_gap</code>。不要复制原任务、约束值、TaskAnswerGap.Path或秘密URL。页面不会自动投稿。</p><pre>{E(Json.String(gapRequest))}</pre><p><a href='/api/v1/public-gaps/schema'>既有受限投稿结构</a> · <a href='/skills/public-contributions.txt'>读取回执及幂等规则</a></p>";
        }
        // The return link carries the chosen profile, so the card opens on the same profile the
        // gap page used.
        content += $"<p><a href='{E(Fixed(body) + (profile == null ? "" : "&profile_id=" + Uri.EscapeDataString(profile)))}'>返回同一固定版本名片与证据</a> · <a href='/tasks'>任务入口</a> · <a href='/capabilities'>公开能力目录</a></p>";
        // Gap pages are always rendered noindex, and robots.txt disallows /capability-gaps/ as
        // well.
        return Html(request, "公开缺口说明", content, path + (profile == null ? "" : "&profile_id=" + Uri.EscapeDataString(profile)), origin, false);
    }

    public static string Robots(string origin, bool indexing)
    {
        // With indexing off, crawlers are refused the whole site.
        if (!indexing) return "User-agent: *\nDisallow: /\n";
        return $"User-agent: *\nAllow: /\nDisallow: /api/\nDisallow: /mcp\nDisallow: /catalog/\nDisallow: /space\nDisallow: /publish\nDisallow: /contributions/\nDisallow: /capability-gaps/\nDisallow: /gaps/\nSitemap: {origin.TrimEnd('/')}/sitemap.xml\n";
    }

    public static string Sitemap(PublicContributionService service, string origin)
    {
        // Trimming avoids a double slash when paths starting with "/" are appended.
        origin = origin.TrimEnd('/');
        var pages = new List<string> { "/", "/ai", "/about", "/privacy" };
        // Legacy and bundle entries are ready-made <url> fragments and are concatenated unchanged;
        // only the plain page paths are escaped below.
        var services = new List<string>(service.LegacyServiceSitemap());
        if (service.ReadEnabled)
        {
            var all = service.DiscoveryCards();
            // Mirrors the hub and listing pages, which ask for indexing only when cards exist;
            // TaskPath is added only when some card passes RelatedBasis.
            if (all.Length > 0) pages.AddRange(["/tasks", "/capabilities"]);
            if (all.Any(b => RelatedBasis(b) != null)) pages.Add(TaskPath);
            // lastmod is emitted only when updated_at parses, and it is converted to UTC in
            // round-trip "O" format.
            foreach (var b in all) { string updated = DateTimeOffset.TryParse(S(b, "updated_at"), CultureInfo.InvariantCulture, DateTimeStyles.None, out var time) ? $"<lastmod>{time.UtcDateTime.ToString("O", CultureInfo.InvariantCulture)}</lastmod>" : ""; services.Add($"<url><loc>{System.Security.SecurityElement.Escape(origin + Fixed(b))}</loc>{updated}</url>"); }
            // Bundle entries are limited by the set of readable service_ids, compared ordinally.
            services.AddRange(service.BundleSitemap(all.Select(b => S(b, "service_id")).ToHashSet(StringComparer.Ordinal)));
        }
        return "<?xml version='1.0' encoding='utf-8'?><urlset xmlns='http://www.sitemaps.org/schemas/sitemap/0.9'>" + string.Join("", pages.Select(p => $"<url><loc>{System.Security.SecurityElement.Escape(origin + p)}</loc></url>").Concat(services)) + "</urlset>";
    }

    public static IResult ReadSitemap(PublicContributionService service, HttpRequest request, string origin)
    {
        NoQuery(request);
        // Like robots.txt, the sitemap rejects query strings, so crawlers see one fixed URL.
        return Results.Content(Sitemap(service, origin), "application/xml; charset=utf-8");
    }

    public static IResult ReadRobots(HttpRequest request, string origin, bool indexing)
    {
        NoQuery(request);
        return Results.Text(Robots(origin, indexing), "text/plain; charset=utf-8");
    }

    /// <summary>
    /// Each route closes over the same service, origin and indexing flag that were passed in at
    /// startup.
    /// </summary>
    public static void Map(WebApplication app, PublicContributionService service, string origin, bool indexing)
    {
        app.MapGet("/api/v1/tasks/image-delivery/schema", () => Results.Json(TaskAnswerSchema.ImageTask, Json.Options));
        app.MapGet("/tasks", (HttpContext c) => Hub(service, c.Request, origin, indexing));
        app.MapGet(TaskPath, (HttpContext c) => Listing(service, c.Request, origin, indexing, true));
        app.MapGet("/capabilities", (HttpContext c) => Listing(service, c.Request, origin, indexing, false));
        // Gap help is marked no-store because it reflects live gap status and related records.
        app.MapGet("/capability-gaps/{id}", (HttpContext c, string id) => { c.Response.Headers.CacheControl = "no-store"; return GapHelp(service, id, c.Request, origin); });
    }
}
