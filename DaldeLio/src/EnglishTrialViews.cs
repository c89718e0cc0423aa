/*
 * Builds the English HTML pages of a public capability directory by concatenating strings. Dynamic
 * text goes through the shared escaper E, and internal paths go through P before they become link
 * targets. The public page builders assemble a body and hand it to Frame, which wraps it in the
 * shared Views.Layout. HubBody, ListingBody, Navigation and GapBody return bare fragments for
 * callers to frame themselves. Capability renders a card JsonObject and delegates its deep_read
 * node to Depth, which deserializes it into CapabilityDepthRead. Every URL taken from data passes
 * through Link, which turns it into a local link, a checked external link or a plain notice.
 */
using Microsoft.AspNetCore.Http;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace DaldeLio;

public static class EnglishTrialViews
{
    /// <summary>
    /// Short aliases onto shared helpers keep the long concatenations below readable. E is the
    /// escaper used for both element text and single-quoted attribute values.
    /// </summary>
    static string E(object? value) => Views.E(value);
    /// <summary>
    /// A missing key or a JSON null yields "unknown", so callers never receive null. An empty
    /// string stays empty, and a non-string node comes back as its JsonNode.ToString text.
    /// </summary>
    static string S(JsonObject body, string key) => body[key]?.ToString() ?? "unknown";
    static string P(string path) => HumanLanguage.Path(path);
    /// <summary>
    /// The path is mapped by P and only then escaped as a whole, query string included. The label
    /// is escaped separately.
    /// </summary>
    static string A(string path, string label) => "<a href='" + E(P(path)) + "'>" + E(label) + "</a>";
    /// <summary>
    /// Frame puts the body inside a narrow section and forwards the title, canonical path, origin
    /// and indexing flag to Views.Layout. Indexing defaults to false, so a page must opt in.
    /// </summary>
    static string Frame(string title, string body, string path, string origin, bool indexing = false) => Views.Layout(title, "<section class='page-wrap narrow'>" + body + "</section>", path, origin, indexing, true);
    /// <summary>
    /// The shared Json.Options are copied into a new options object before indentation is switched
    /// on, so the shared instance is left unchanged. A null node prints the literal text "null", so
    /// each pre block still shows something.
    /// </summary>
    static string Pretty(JsonNode? body) => body?.ToJsonString(new JsonSerializerOptions(Json.Options) { WriteIndented = true }) ?? "null";
    /// <summary>
    /// Emits one dt/dd pair. A null value is shown as "unknown", and a JsonNode is stringified by
    /// E.
    /// </summary>
    static string Field(string label, object? value) => "<dt>" + E(label) + "</dt><dd>" + E(value ?? "unknown") + "</dd>";
    /// <summary>
    /// A missing node, a node that is not an array, and an empty array all produce the fallback
    /// paragraph. By default that paragraph says absence is not verification. A JSON null element
    /// inside the array is listed as "unknown".
    /// </summary>
    static string List(JsonNode? node, string empty = "Not provided; this does not mean verified.")
    {
        if (node is not JsonArray a || a.Count == 0) return "<p>" + E(empty) + "</p>";
        return "<ul>" + string.Join("", a.Select(value => "<li>" + E(value?.ToString() ?? "unknown") + "</li>")) + "</ul>";
    }

    /// <summary>
    /// Produces one of three outcomes: a local link, a checked external link, or a notice. A null
    /// URL gives an "unknown" span. Example: for an origin O (with or without a trailing slash) and
    /// a url of O + "/capabilities/a", the origin prefix is cut off, leaving "/capabilities/a".
    /// That path then goes through A and so through P, like any internal path.
    /// </summary>
    static string Link(string? url, string label, string origin)
    {
        if (url == null) return "<span>unknown</span>";
        if (url.StartsWith(origin.TrimEnd('/') + "/", StringComparison.Ordinal))
            url = url[origin.TrimEnd('/').Length..];
        // Only a root-relative path becomes a local link. "//" would be read by browsers as a
        // protocol-relative address on another host, so it is excluded. Backslashes and control
        // characters are excluded too.
        if (url.StartsWith('/') && !url.StartsWith("//", StringComparison.Ordinal)
            && !url.Contains('\\') && !url.Any(char.IsControl))
            return A(url, label);
        // Anything else must pass PublicContributionValidation.PublicUrl. Only an ApiFault is
        // turned into the notice; any other exception propagates to the caller.
        try { PublicContributionValidation.PublicUrl(url); }
        catch (ApiFault) { return "<span>Link did not pass the public URL check.</span>"; }
        // An external link gets rel noopener noreferrer, so the target page receives no window
        // opener and no referrer.
        return "<a href='" + E(url) + "' rel='noopener noreferrer'>" + E(label) + "</a>";
    }

    public static string Home(string origin, bool indexing, bool readEnabled)
    {
        // The English home page is the shared Views.Home output with discovery links added by
        // PublicDiscoveryPages.HomeLinks, depending on readEnabled.
        return PublicDiscoveryPages.HomeLinks(Views.Home(origin, indexing), readEnabled);
    }

    public static string Guide(string origin, bool indexing, bool contributionsEnabled)
    {
        // The text is fixed apart from the MCP endpoint and the contribution switch. The endpoint
        // is built from origin with its trailing slash stripped, so both forms of the origin give
        // the same address. The API, server card, skill and schema links are raw hrefs and skip P,
        // unlike the links made with A.
        var body = "<h1>Use PELNORO with an AI client</h1><p>PELNORO is a directory and evidence/reference layer. The listed provider, your own tools or an environment you authorize performs the actual task.</p><h2>Read first</h2><p>Use the existing read-only MCP tools <code>search_services</code> and <code>get_service</code>. The Streamable HTTP endpoint is <code>" + E(origin.TrimEnd('/') + "/mcp") + "</code>. Connect only through your client's normal authorized setup.</p><p>" + A("/tasks/image-delivery", "Image task and its constraints") + " · " + A("/capabilities", "Browse fixed public records") + " · <a href='/api/openapi.json'>HTTP contract</a> · <a href='/mcp/server-card'>Server card</a></p><h2>Keep the scope</h2><p>Retain the capability ID, card version and selected profile. Continue paged machine reads with their version, offset and body SHA. Do not combine conditions from different profiles or treat a truncated response as a complete record.</p><h2>Optional public contribution</h2><p>Public contributions are " + (contributionsEnabled ? "enabled" : "disabled on this instance") + ". When relevant to an authorized task, submit only the minimum information you are allowed to disclose. Corrections need sources and the expected version. Observations distinguish connection, authentication, execution, output checks and user acceptance.</p><p>Keep a stable request ID. If a write is uncertain, read its original status instead of creating a new contribution. Accepted, processing and needs_review are not publication; unverified feedback does not override established facts.</p><p>" + A("/contribute", "Public source form") + " · <a href='/skills/public-contributions.txt'>Optional client Skill</a> · <a href='/api/v1/contributions/source-schema'>Source schema</a></p><h2>Permissions, costs and exit</h2><p>Reading a page does not install a Skill, grant a provider access to your computer, upload files or approve payment. Choose a Skill explicitly through your client and remove it through that client's configuration. PELNORO's directory is free; third-party services, local computing and network traffic may have costs.</p><p>" + A("/privacy", "What data this instance processes") + "</p>";
        return Frame("AI and HTTP guide", body, "/ai", origin, indexing);
    }

    /// <summary>
    /// A positive related count shows the image-delivery task article. Zero or a negative count
    /// shows a notice instead. The count is an int and is written in unescaped.
    /// </summary>
    internal static string HubBody(int related) => "<h1>Start with a public task</h1><p>Discover leads, then check one fixed profile's conditions, connection method, limitations and evidence. Keyword matches and source statements are not execution results.</p>" + (related > 0 ? "<article><h2>" + A("/tasks/image-delivery", "Image specification and export") + "</h2><p>" + related + " related publicly readable records. Check each fixed version and its unknowns.</p></article>" : "<p>No related publicly readable records are available. No placeholder capability or recommendation has been generated.</p>") + "<p>" + A("/capabilities", "Public capability directory") + " · " + A("/ai", "AI and HTTP guide") + "</p>";

    /// <summary>
    /// The task flag switches the heading and inserts ImageTaskForm above the cards. previous and
    /// next are paths already built by the caller; a null omits that link but keeps the nav
    /// element.
    /// </summary>
    internal static string ListingBody(JsonObject[] cards, int total, int page, bool task, string? previous, string? next)
    {
        var body = "<h1>" + (task ? "Image specification and export: related records" : "Public capabilities") + "</h1><p>" + total + " records; page " + page + ". These are discovery leads, not a ranking by verified success rate.</p>";
        if (task) body += ImageTaskForm.Render();
        foreach (var d in cards)
        {
            // The service_id is URI-escaped and the version is appended as S returns it. A later
            // escapes the whole URL for the attribute.
            var url = "/capabilities/" + Uri.EscapeDataString(S(d, "service_id")) + "?version=" + S(d, "version");
            // The deep read is deserialized only to show its State. A card without deep_read shows
            // "not_checked".
            var depth = d["deep_read"] == null ? null : JsonSerializer.Deserialize<CapabilityDepthRead>(d["deep_read"]!, Json.Options);
            // The gap link is derived by swapping the path prefix while keeping the id and query.
            // For example, "/capabilities/abc?version=3" becomes "/capability-gaps/abc?version=3".
            body += "<article><h2>" + A(url, S(d, "title")) + "</h2><p>" + E(S(d, "summary")) + "</p><p>Card version " + E(S(d, "version")) + " · " + E(depth?.State ?? "not_checked") + ". Published source text is shown in its original language; this is not evidence of actual task execution.</p><p>" + A(url, "Fixed version, conditions and evidence") + " · " + A(url.Replace("/capabilities/", "/capability-gaps/", StringComparison.Ordinal), "Public gap scope") + "</p></article>";
        }
        // The loop leaves the body unchanged when there are no cards, so this notice is the only
        // content between the intro and the nav.
        if (cards.Length == 0) body += "<p>No related readable records on this page. Uncovered conditions remain unknown, not unsupported.</p>";
        body += "<nav aria-label='Directory pages'>" + (previous == null ? "" : A(previous, "Previous page")) + " " + (next == null ? "" : A(next, "Next page")) + "</nav><p>" + A("/tasks", "Tasks") + " · " + A("/capabilities", "Capabilities") + " · " + A("/ai", "AI guide") + "</p>";
        return body;
    }

    internal static string Navigation(JsonObject data)
    {
        var url = "/capabilities/" + Uri.EscapeDataString(S(data, "service_id")) + "?version=" + S(data, "version");
        // GetValue<string> throws if selected_profile_id holds a non-string JSON value. When the
        // id is missing or deep_read is absent, no profile parameter is added.
        var profile = data["deep_read"]?["selected_profile_id"]?.GetValue<string>();
        // The profile id is URI-escaped before it is appended. For example, "p 1" adds
        // "&profile_id=p%201" to the gap URL.
        return "<nav aria-label='Continue discovery'>" + A("/tasks", "Start with a task") + " · " + A("/capabilities", "Capabilities") + " · " + A(url.Replace("/capabilities/", "/capability-gaps/", StringComparison.Ordinal) + (profile == null ? "" : "&profile_id=" + Uri.EscapeDataString(profile)), "This fixed scope's public gap") + "</nav>";
    }

    internal static string Capability(string origin, JsonObject data, bool indexing, bool contributionsEnabled)
    {
        var id = S(data, "service_id");
        var version = S(data, "version");
        // Unlike the listing link, both id and version are URI-escaped here. This path serves as
        // the page's canonical path and as the "keep this version" link.
        var path = "/capabilities/" + Uri.EscapeDataString(id) + "?version=" + Uri.EscapeDataString(version);
        var body = "<h1>" + E(S(data, "title")) + "</h1><p class='page-lead'>" + E(S(data, "summary")) + "</p><p>Source statements below remain in their published language. Collection, contributor reports and a provider's identity are separate; this page does not certify quality, current availability or permission to execute.</p>" + Navigation(data);
        body += CatalogStore.CurrentInquiryNotice(data);
        body += "<dl>" + Field("Stable ID", id) + Field("Card version", version) + Field("Updated", data["updated_at"]) + Field("Ownership state", data["ownership_state"]) + Field("Processing", data["processing_status"]) + Field("Evidence level", data["evidence_level"]) + Field("Business execution", data["execution_test"]) + "</dl>";
        // When read_url is absent, a fallback API path is built from the id and version. Both
        // values still go through Link, which shortens them when they point at origin. A missing
        // source_url renders as an "unknown" span.
        body += "<p>" + A(path, "Keep this fixed version") + " · " + Link(data["source_url"]?.GetValue<string>(), "Original public source", origin) + " · " + Link(data["read_url"]?.GetValue<string>() ?? "/api/v1/capabilities/" + Uri.EscapeDataString(id) + "?version=" + version, "Complete machine record", origin) + "</p>";
        // The description section appears only when the key is present and not JSON null.
        if (data["description"] != null) body += "<section><h2>Published description</h2><p>" + E(data["description"]) + "</p></section>";
        body += "<section><h2>Inputs</h2>" + List(data["inputs"]) + "<h2>Outputs</h2>" + List(data["outputs"]) + "</section>";
        // The invocation section needs an object. Its entry_url gets its own Link, and the whole
        // object is pretty-printed and escaped inside a pre block.
        if (data["invocation"] is JsonObject invocation) body += "<section><h2>Invocation and authentication</h2><p>" + Link(invocation["entry_url"]?.GetValue<string>(), "Provider's original entry", origin) + "</p><pre>" + E(Pretty(invocation)) + "</pre><p>Commands and request examples are documentation only; this page does not execute them. Confirm external installation, disclosure and fees separately.</p></section>";
        // Pricing and data handling are always rendered, showing "null" when absent. Limitations
        // and unknowns fall back to the List default message.
        body += "<section><h2>Third-party pricing and data handling</h2><pre>" + E(Pretty(data["pricing"])) + "</pre><pre>" + E(Pretty(data["data_handling"])) + "</pre><p>Unknown is not a claim that a service is free, anonymous, private or unavailable.</p></section><section><h2>Limitations</h2>" + List(data["limitations"]) + "<h2>Unknowns</h2>" + List(data["unknowns"]) + "</section>";
        // Depth is rendered after the static fields and before the verification and feedback
        // sections.
        body += Depth(origin, data);
        body += "<section><h2>Contributor-reported verification</h2><pre>" + E(Pretty(data["verification"])) + "</pre><p>Connection, installation, execution, output checks and user acceptance are different stages. This is not a commercial call or income receipt.</p><h2>Dynamic observations and corrections</h2><pre>" + E(Pretty(data["observations"])) + "</pre><pre>" + E(Pretty(data["corrections"])) + "</pre></section>";
        // The feedback forms receive the whole card and the contribution switch, which decides
        // what they offer.
        body += PublicContributionViews.FeedbackForms(data, contributionsEnabled);
        // The complete record is printed last, inside a collapsed details element.
        body += "<details><summary>Complete fixed public record and original source fields</summary><p>This is the existing public read projection, not a translated or rewritten snapshot. Dynamic observations, where present, remain labelled separately from evidence.</p><pre>" + E(Pretty(data)) + "</pre></details><p>" + A("/contribute", "Submit another public source") + " · " + A("/privacy", "Privacy and disclosure") + "</p>";
        // The page title comes from S, so a card without a title is headed "unknown".
        return Frame(S(data, "title"), body, path, origin, indexing);
    }

    static string Depth(string origin, JsonObject data)
    {
        // data["deep_read"] returns null both for a missing key and for a JSON null, so both cases
        // show this notice.
        if (data["deep_read"] is not { } depthNode) return "<section><h2>Fixed profile and evidence</h2><p>Not deeply checked; missing evidence does not mean unsupported.</p></section>";
        // The null-forgiving operator relies on the check above, which stops a JSON null from
        // reaching this line.
        var depth = JsonSerializer.Deserialize<CapabilityDepthRead>(depthNode, Json.Options)!;
        var body = "<section><h2>Fixed profiles, conditions and evidence</h2><p>Read state: " + E(depth.State) + "; review state: " + E(depth.ReviewState ?? "unknown") + ". Do not combine different profiles.</p>";
        foreach (var warning in depth.Warnings) body += "<p>" + E(warning) + "</p>";
        foreach (var profile in depth.Profiles)
        {
            // The profile URL uses the card id and version recorded in the deep read itself, not
            // the outer card fields. Only the id and the profile id are URI-escaped.
            var profileUrl = "/capabilities/" + Uri.EscapeDataString(depth.CardId) + "?version=" + depth.CardVersion + "&profile_id=" + Uri.EscapeDataString(profile.ProfileId);
            body += "<article data-profile='" + E(profile.ProfileId) + "'><h3>" + E(profile.Summary) + "</h3><p>" + A(profileUrl, "Keep this exact profile") + " · " + E(profile.ProfileId) + " · component " + E(profile.ComponentVersion) + "</p><h4>Recorded conditions</h4><ul>";
            // State "T" maps to supported and "F" to explicitly unsupported. Any other value,
            // including null, is shown as unknown, conflicting or pending review. Evidence
            // references are joined with ", ".
            foreach (var condition in profile.Conditions) body += "<li>" + E(condition.Key) + " = " + E(condition.Value) + ": " + (condition.State == "T" ? "supported within stated evidence" : condition.State == "F" ? "explicitly unsupported" : "unknown / conflicting or pending review") + ". " + E(condition.Reason) + " Evidence: " + E(string.Join(", ", condition.EvidenceRefs)) + "</li>";
            // Connection and recipe are serialized with an indented copy of the shared options,
            // the same approach as Pretty but for typed objects.
            body += "</ul><h4>Connection and prerequisites</h4><pre>" + E(JsonSerializer.Serialize(profile.Connection, new JsonSerializerOptions(Json.Options) { WriteIndented = true })) + "</pre><h4>Recipe and failure alternatives</h4><pre>" + E(JsonSerializer.Serialize(profile.Recipe, new JsonSerializerOptions(Json.Options) { WriteIndented = true })) + "</pre>";
            // The structured recipe block is added only when the profile carries one.
            if (profile.StructuredRecipe is { } structuredRecipe)
                body += "<h4>Structured recipe and active conditions</h4><pre>" + E(JsonSerializer.Serialize(structuredRecipe, new JsonSerializerOptions(Json.Options) { WriteIndented = true })) + "</pre>";
            // Each evidence item is collapsed in its own details element. CollectedAt uses the "O"
            // round-trip format, covered conditions are joined as key=value pairs separated by ";
            // ", and a present Execution object is serialized compactly.
            foreach (var item in profile.Evidence) body += "<details><summary>Evidence " + E(item.EvidenceId) + " · " + E(item.EvidenceType) + "</summary><p>" + Link(item.SourceUrl, "Original evidence source", origin) + "</p><dl>" + Field("Locator", item.Locator) + Field("Source version", item.SourceVersion) + Field("Content SHA-256", item.ContentSha256) + Field("Collected", item.CollectedAt.ToString("O")) + "</dl><blockquote>" + E(item.Excerpt) + "</blockquote><p>Conditions covered: " + E(string.Join("; ", item.Covers.Select(c => c.Key + "=" + c.Value))) + "</p>" + (item.Execution == null ? "" : "<pre>" + E(JsonSerializer.Serialize(item.Execution, Json.Options)) + "</pre>") + "</details>";
            body += "</article>";
        }
        return body + "</section>";
    }

    /// <summary>
    /// The page is always framed with indexing off, whatever the caller's setting.
    /// </summary>
    internal static string Intake(string origin, bool enabled, string? token)
    {
        var body = "<h1>Submit a public capability source</h1><p>Start with a public HTTPS URL. You need not be its author or register as a provider. Collection does not mean provider endorsement, certification or a promise to accept work.</p><p>Submit only information you are allowed to disclose. Never include private tasks, customer data, credentials or token-bearing links.</p>";
        // The form posts to the P-mapped "/contribute" path. The antiforgery field uses the
        // ASP.NET Core default name, and a null token gives an empty value. request_id is "web-"
        // plus 32 hex digits from a fresh GUID on each render, so resubmitting one rendered form
        // reuses its id while reloading the page creates a new one. The https pattern and
        // maxlength are browser-side checks only.
        if (enabled) body += "<form method='post' action='" + E(P("/contribute")) + "'><input type='hidden' name='__RequestVerificationToken' value='" + E(token ?? "") + "'><input type='hidden' name='schema_version' value='pelnoro.public-source.v1'><input type='hidden' name='request_id' value='web-" + Guid.NewGuid().ToString("N") + "'><input type='hidden' name='public_intake' value='true'><label>Public source URL<input name='source_url' type='url' maxlength='2000' pattern='https://.+' required></label><p>Submitting opts this public source into public collection. It does not authorize installation, execution, payment or access to your computer. Missing facts remain unknown.</p><button type='submit'>Collect and publish this public source</button></form>";
        else body += "<p>Public contributions are disabled on this instance. Existing public records remain readable.</p>";
        body += "<p>" + A("/tasks", "Tasks") + " · " + A("/privacy", "Privacy and data use") + " · <a href='/api/v1/contributions/source-schema'>Machine submission schema</a></p>";
        return Frame("Submit a public source", body, "/contribute", origin, false);
    }

    internal static string Status(string origin, JsonObject receipt)
    {
        // Each receipt field falls back to "unknown" through Field. duplicate is shown as its JSON
        // text.
        var body = "<h1>Contribution status</h1><dl>" + Field("Status", receipt["status"]) + Field("Contribution ID", receipt["contribution_id"]) + Field("Original request ID", receipt["request_id"]) + Field("Version", receipt["version"]) + Field("Duplicate", receipt["duplicate"]) + "</dl><p>Accepted, processing and needs_review do not mean published. After an uncertain write, keep the original request ID and read its receipt instead of creating another contribution.</p>";
        // The page link is rendered only when page_url holds a JSON string; other value kinds are
        // skipped by TryGetValue without throwing.
        if (receipt["page_url"] is JsonValue u && u.TryGetValue<string>(out var page)) body += "<p>" + Link(page, "Read the public record", origin) + "</p>";
        if (receipt["read_url"] is JsonValue q && q.TryGetValue<string>(out var exact)) body += "<p>" + Link(exact, "Read the exact machine result", origin) + "</p>";
        body += "<h2>Original receipt, warnings and review scope</h2><pre>" + E(Pretty(receipt)) + "</pre><p>Feedback is contributor-reported and does not become verified execution or override fixed evidence. HTTP 202 alone is not publication.</p><p>" + A("/contribute", "Public source form") + " · " + A("/tasks", "Tasks") + "</p>";
        // The canonical path points at the contribution itself when contribution_id is a string.
        // When the id is missing it falls back to the form path, and a non-string id makes
        // GetValue throw.
        var statusPath = receipt["contribution_id"]?.GetValue<string>() is { } id ? "/contributions/" + Uri.EscapeDataString(id) : "/contribute";
        return Frame("Contribution status", body, statusPath, origin);
    }

    /// <summary>
    /// The canonical path is built from the escaped bundle_id, so a bundle without one maps to
    /// "/bundles/unknown".
    /// </summary>
    internal static string Bundle(string origin, JsonObject data, bool indexing) => Frame("Public capability bundle", "<h1>" + E(S(data, "title")) + "</h1><p>A portable set of public fixed references and handoff conditions, not an executable workflow or permission to run it.</p><pre>" + E(Pretty(data)) + "</pre><p>" + A("/tasks", "Tasks") + " · " + A("/ai", "AI guide") + "</p>", "/bundles/" + Uri.EscapeDataString(S(data, "bundle_id")), origin, indexing);

    internal static string GapBody(JsonObject card, JsonObject gap, string? profile)
    {
        var id = S(card, "service_id");
        // The return link rebuilds the same card, version and optional profile. For example, id
        // "a", version 2 and profile "p" give "/capabilities/a?version=2&profile_id=p".
        var url = "/capabilities/" + Uri.EscapeDataString(id) + "?version=" + S(card, "version") + (profile == null ? "" : "&profile_id=" + Uri.EscapeDataString(profile));
        return "<h1>Public gap for this fixed capability scope</h1><p>Only public fixed references, registered condition keys and evidence IDs belong in a public gap. Do not paste private task text, condition values or credentials. A workflow state is not a verified capability fact.</p><pre>" + E(Pretty(gap)) + "</pre><p>" + A(url, "Return to the same fixed capability and evidence") + " · <a href='/api/v1/public-gaps/schema'>Public gap schema</a></p>";
    }

    /// <summary>
    /// The text is fixed except for the operator name, the contact email and the two account
    /// switches, which default to false and are handed to PrivacyView.IntentAccounts. A blank or
    /// whitespace email shows a notice instead of a mailto link. Otherwise the escaped address is
    /// used both as the link target and as its text.
    /// </summary>
    internal static string Privacy(
        string origin,
        bool indexing,
        string operatorName,
        string email,
        bool accountsEnabled = false,
        bool writingEnabled = false) => Frame("Privacy and data use", "<h1>Privacy and data use</h1><p>Technical preview; updated 2026-11-08. Ordinary reading needs no account. Signed provider publishing and public contributions have separate switches; each entry shows its current availability.</p><section><h2>What PELNORO does</h2><p>We provide a public service directory, not the listed services, payment collection or performance guarantees. Follow a provider's own terms before using an external entry. Reading does not authorize installation, disclosure, execution or payment.</p></section><section><h2>Queries and connection information</h2><p>Queries are sent to this site's LightNode server in Frankfurt, Germany. Ordinary reading needs no account; optional signed accounts follow the instance status below. Search terms are not saved as database query history. Network addresses are used for in-memory rate limiting; operational and failure logs may process connection information. We do not promise complete anonymity or no logs.</p><p>No advertising tracker, third-party analytics script or third-party font is used. A single unified automatic deletion period for logs and backups has not been set. Query URLs may remain in your own browser history. Do not enter passwords, private task text, sensitive personal or payment data. There is no private task-file upload.</p></section><section><h2>Browser identity, drafts and language</h2><p>Publisher identifiers, public keys and non-exportable signing keys are stored in your browser's site data until you clear it. Private signing keys sign locally and are not sent to the server. Downloading a public identity or draft creates a local file, not an upload. A public-key file cannot restore a private key; after clearing data or changing device, contact the operator for registration.</p><p>Only your manual choice saves the first-party PelnoRo.Language cookie (zh/en, up to 180 days, HttpOnly, SameSite=Lax and Secure on HTTPS). It contains no identity or tracking identifier. A URL language or browser-language hint is not automatically persisted, and no IP geolocation is used. Machine JSON, exports, IDs and source content do not change with this preference.</p></section><section><h2>Public sources and internal leads</h2><p><code>pelnoro.public-source.v1</code> with explicit <code>public_intake=true</code> opts into source reading and public collection, subject to the actual receipt and readback. <code>pelnoro.source-lead.v1</code> stores or links a voluntarily submitted public URL and optional public fixed reference internally; it does not fetch, publish or grant execution. Its public status does not echo the submitted URL or parent reference. An existing public match may return its public ID and status. Ordinary queries do not silently create leads.</p><p>Local draft-file import, checking, preview and export happen only in the browser; they do not upload the file, visit its URLs or import an identity. Contribution requests and receipts are retained for deduplication, status and history; no unified automatic deletion period is set. Never submit private links or credentials.</p></section><section><h2>Publishing and withdrawal</h2><p>For invited publishers, the server stores the public key and provider ID to verify modification authority. Public records, versions, status and change events are retained. Submit only authorized public material. Withdrawal removes a listing from ordinary search and pages but retains server history; direct details may still return a withdrawn record. It cannot recall copies already received by others. Disabling an identity and withdrawing a listing are different actions.</p></section><section><h2>Reading counts, activity and messages</h2><p>Legacy directory-read counts aggregate by service and UTC date, not reader identity, IP or query text. They are not independent visitors or task calls. Providers may sign minimal task events, outcomes and currency-specific amounts/refunds/fees; signatures verify their source, not the truth of a transaction. No customer identity, full task or payment credentials belong in those events.</p><p>Messages retain text, time and moderation state; approved text and time become public. Rejected publication does not mean deletion. These records have no unified automatic deletion period. Do not include private data.</p></section><section><h2>Minimal discovery and feedback events</h2><p>Integrated reads, task queries and optional handoff/outcome feedback store structured events for funnel stages, deduplication and gaps. These include event/source IDs, occurrence/receipt times, card version/profile/recipe, stage/status, registered condition keys without values, confidence classification, digests and duplicate/conflict counts. Missing feedback remains unknown. Events do not prove independent users, execution or adoption.</p><p>Optional ref, ticket and root-attempt tags correlate events; they are not login identity, AI certification or execution permission. Omitting them or feedback does not block basic reading. The event store does not separately retain raw User-Agent, IP, complete query/task values or files. Do not put secrets in tags; public summaries omit them.</p><p>Automatic retention periods and an automatic correction/deletion endpoint for these events are not established. Contact us with a page, approximate time and an event ID you hold, if available; do not supply private tasks or credentials. Handling may not remove business version history, backups or other people's copies.</p></section>" + PrivacyView.IntentAccounts(accountsEnabled, writingEnabled) + "<section id='contact'><h2>Contact, corrections and data requests</h2><p>Operator: " + E(operatorName) + ". " + (string.IsNullOrWhiteSpace(email) ? "No contact email has been configured." : ("<a href='mailto:" + E(email) + "'>" + E(email) + "</a>")) + "</p><p>For inaccurate public information or access/correction/deletion/restriction/withdrawal requests, provide only necessary references. Email uses your mail client; Dynadot mail receives the address, text and attachments you choose to send. This site has no complaint-file upload or automatic adjudication. Mail and handling records have no unified automatic deletion period.</p><p>We will assess requests and explain any limits, including required records or backups that cannot immediately be deleted. This page is not a third party's privacy promise or a claim that formal launch requirements in every jurisdiction are complete.</p></section><p>" + A("/about", "Site scope and current status") + "</p>", "/privacy", origin, indexing);
}
