/*
 * Starts the program in one of two ways. The command-line families are offered the arguments in
 * turn, and the first that claims them ends the run with its exit code. Otherwise the web site is
 * built from configuration: the store opens, the schema steps run in a fixed order (each with its
 * own fresh backup path), then rate limits, middleware, the API modules and the public pages are
 * registered. Last come the background loops, which share the application's stopping token.
 * ReadBody is the bounded body reader handed to most API modules and to the JSON-RPC endpoint at
 * /mcp, which serves the directory and catalog read tools.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.RateLimiting;
using Microsoft.AspNetCore.Antiforgery;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.RateLimiting;

namespace DaldeLio;

/// <summary>
/// The start of CalbeNix.Directory: the command-line jobs first, then the directory web site with
/// the stores, pages, APIs and background loops the settings switch on.
/// </summary>
public static class DirectoryHost
{
    /// <summary>
    /// Returns the exit code of whichever command ran, or 0 once the site has shut down and its
    /// background loops have finished. The order of the checks below matters, because the first
    /// family that claims the arguments wins and the rest are never asked.
    /// </summary>
    public static async Task<int> Main(string[] args)
    {
        // Each command family claims only its own flags; anything unclaimed starts the web site.
        if (await ProgrammaticBatchCommands.TryRunAsync(args) is int batch) return batch;
        // These commands only say whether they ran, so the process exits with whatever
        // Environment.ExitCode they left set.
        if (await ProgrammaticCommand.TryRunAsync(args) || await DeepCardCommand.TryRunAsync(args) ||
            await PdfplumberCaptureCommand.TryRunAsync(args) || await UnknownDiscoveryCommand.TryRunAsync(args)) return Environment.ExitCode;
        // A command's refusal of its arguments ends with its message and exit 2.
        try
        {
            // Joined with ||, so once one command claims the arguments the later ones are not
            // consulted. An ArgumentException thrown by any of them is printed without a stack
            // trace and becomes exit 2.
            if (IntentReaderCompatibility.TryRun(args) || WebsiteDataPublication.TryRun(args) || GrowthApi.TryRun(args) ||
                IntentAccountOperatorCli.TryRun(args) || IntentDataRequestOperatorCli.TryRun(args) ||
                LibraryMaterialCommand.TryRun(args) || PublicGapCommand.TryRun(args)) return Environment.ExitCode;
        }
        catch (ArgumentException e) { Console.Error.WriteLine(e.Message); return 2; }
        // Each of these families returns its own exit code through the out parameter, so exit
        // holds a meaningful value only for the one that returned true.
        if (CaptureChainCommands.TryRun(args, out int exit) || CaptureFixedRecovery.TryRun(args, out exit) ||
            CaptureSelectedPasswordCommand.TryRun(args, out exit) || NormalCaptureCommands.TryRun(args, out exit) ||
            ScheduledLandingCommands.TryRun(args, out exit)) return exit;

        // appsettings.json ships beside the program, so its folder is the content root whatever the
        // working directory; a relative database path is taken from there too.
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
        // Everything below reads the finished configuration. Missing keys fall back to the
        // defaults written beside each read.
        var config = builder.Configuration;
        // A key that is set to an empty string counts as missing, so the ?? fallbacks below also
        // apply to it.
        string? Setting(string key) => config[key] is { Length: > 0 } value ? value : null;
        // Without a configured base URL, links and origins point at a local loopback address.
        string origin = Setting("Directory:BaseUrl") ?? "http://127.0.0.1:18219";
        // The path is resolved against the program's folder, so the default lands in
        // data/directory.db beside the program. An absolute setting replaces the base entirely,
        // because Path.Combine drops the first part when the second is rooted.
        string database = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, Setting("Directory:DatabasePath") ?? "data/directory.db"));
        // Catalog, public reading and accounts default to on. Indexing, every write path, remote
        // publishing, enrollment, feedback and public contributions default to off until
        // configured.
        bool catalogEnabled = config.GetValue("Directory:CatalogEnabled", true), indexing = config.GetValue("Directory:IndexingEnabled", false);
        bool writes = config.GetValue("Directory:WriteApiEnabled", false), remote = config.GetValue("Directory:AllowRemotePublishing", false);
        bool enrollment = config.GetValue("Directory:LocalEnrollmentEnabled", false), feedback = config.GetValue("Directory:FeedbackWritingEnabled", false);
        bool contributions = config.GetValue("Directory:PublicContributionsEnabled", false), reading = config.GetValue("Directory:PublicReadEnabled", true);
        bool accountsEnabled = config.GetValue("Intent:AccountsEnabled", true), intentWrites = config.GetValue("Intent:WritingEnabled", false);
        // Operator name and email stay empty strings when unset, and are passed as-is to the pages
        // that show them.
        string operatorName = Setting("Directory:OperatorName") ?? "", operatorEmail = Setting("Directory:OperatorEmail") ?? "";
        // The database's folder is the root for the backups, candidate-snapshot and
        // proposal-export folders used below and in Artifacts.
        string data = Path.GetDirectoryName(database)!;
        // Every schema step that changes the database first copies it to a new file of its own.
        string Backup(string step) => Path.Combine(data, "backups", $"{step}-{DateTime.UtcNow:yyyyMMddHHmmssfffffff}.db");
        // Created up front, so every schema step below can write its copy without making the
        // folder itself.
        Directory.CreateDirectory(Path.Combine(data, "backups"));

        // The catalog switch is handed to the store here; from this point on, the code tests
        // store.Catalog for null rather than the switch.
        var store = new Store(database, config.GetValue("Directory:MaxServices", 10000), catalogEnabled);
        // This command needs the opened store but runs before any schema step, and it ends the
        // program either way.
        int at = Array.IndexOf(args, "--create-enrollment-invitation");
        if (at >= 0)
        {
            // Both the owner id and the file must follow the flag. For example,
            // [--create-enrollment-invitation, abc] gives at=0 and 0+2 >= 2, so it fails with
            // usage exit 64.
            if (at + 2 >= args.Length) { Console.Error.WriteLine("usage: --create-enrollment-invitation <ownerId> <file>"); return 64; }
            // An existing invitation file is refused before the stored digest changes.
            try { CreateInvitation(store, args[at + 1], args[at + 2]); }
            catch (IOException e) { Console.Error.WriteLine("invitation file not written: " + e.Message); return 73; }
            catch (ArgumentException e) { Console.Error.WriteLine("invitation file not written: " + e.Message); return 64; }
            // Exit 0 means the digest is stored and the invitation file is written.
            return 0;
        }
        // Each Backup(...) argument is evaluated at its call, so the backup timestamps follow the
        // order of these steps.
        store.InitializeSemanticNavigation(Backup("semantic-navigation"));
        // When accounts are switched off this stays null. The null then skips the
        // account-dependent catalog steps below, is handed on to the API mappings, and keeps the
        // match and proposal loops from starting.
        var accounts = accountsEnabled ? new IntentAccountStore(store) : null;
        accounts?.Initialize(Backup("intent-accounts"));
        var catalog = store.Catalog;
        if (catalog is not null)
        {
            // The public contribution step is the only catalog step here that takes no backup
            // path.
            catalog.InitializePublicContributions();
            catalog.InitializeLightweightCatalog(Backup("lightweight-catalog"));
            catalog.InitializePublicationEligibility(Backup("publication-eligibility"));
            catalog.InitializePublicationPolicy(Backup("publication-policy"));
            catalog.InitializeContentModeration(Backup("content-moderation"));
            catalog.InitializeContentBackfill(Backup("content-backfill"));
            catalog.InitializeContentBackfillFollowups(Backup("content-backfill-followups"));
            catalog.InitializeLibraryMediaPolicy(Backup("library-media-policy"));
            // These schema steps exist only alongside accounts, so a site without accounts never
            // creates their tables.
            if (accounts is not null)
            {
                catalog.InitializeCatalogEvidence(Backup("catalog-evidence"));
                catalog.InitializeCatalogSources(Backup("catalog-sources"));
                catalog.InitializeIntentMatching(Backup("intent-matching"));
                catalog.InitializeIntentDataRequests(Backup("intent-data-requests"));
                catalog.InitializeIntentCardDeletions(Backup("intent-card-deletions"));
                catalog.InitializeIntentResearch(Backup("intent-research"));
                catalog.InitializeProposals(Backup("proposals"));
                catalog.InitializeCandidateEvidence(Backup("candidate-evidence"));
                catalog.InitializeCandidateSnapshots(Backup("candidate-snapshots"));
            }
            // Preview fixtures are seeded only after every catalog schema step above has run.
            if (config.GetValue("Catalog:PreviewFixturesEnabled", false)) CatalogPreviewFixtures.Seed(store, config, origin, database);
        }
        // Mirror, backup and restore commands run against the fully initialized database. A
        // non-null result ends the program before the web site is built.
        if (Artifacts(args, store, origin, data) is int artifacts) return artifacts;

        IntentResendEmailSender? sender = null; IntentEmailLogin? emailLogin = null;
        // Email login is set up only when accounts exist and an API key is configured; otherwise
        // both stay null and the account API gets no email login.
        if (accounts is not null && Setting("IntentEmail:ApiKey") is { } emailKey)
        {
            sender = new IntentResendEmailSender(emailKey, Setting("IntentEmail:From") ?? "", null, Setting("IntentEmail:Endpoint") ?? IntentResendEmailSender.Endpoint);
            accounts.InitializeEmailLogin(Backup("intent-email-login"));
            // The MAC key is read as hex text; Convert.FromHexString throws at startup on an odd
            // length or a non-hex character. The daily limit defaults to 100.
            emailLogin = new IntentEmailLogin(accounts, sender, Convert.FromHexString(Setting("IntentEmail:MacKey") ?? ""), null, config.GetValue("IntentEmail:DailyLimit", 100));
        }
        // An absent IntentAssistant section binds to default options instead of null.
        var assistantOptions = config.GetSection("IntentAssistant").Get<IntentAssistantOptions>() ?? new();
        // The API key is read through a delegate at each use, not once at startup.
        Func<string?> aiKey = () => Setting("IntentAssistant:ApiKey");
        string? aiEndpoint = Setting("IntentAssistant:Endpoint");
        // Only the exact provider value "302ai" picks that interpreter; any other value, or none,
        // picks the default one. A configured endpoint overrides the default endpoint of either.
        IIntentTaskInterpreter interpreter = config["IntentAssistant:Provider"] == "302ai"
            ? Api302TaskInterpreter.CreateProduction(endpoint: aiEndpoint ?? Api302TaskInterpreter.Endpoint)
            : OpenAiTaskInterpreter.CreateProduction(endpoint: aiEndpoint ?? OpenAiTaskInterpreter.Endpoint);
        // Declared with using, so the assistant is disposed when Main returns, after the site and
        // loops have stopped.
        using var assistant = new IntentAssistant(store, assistantOptions, aiKey, interpreter,
            OpenAiModerationClassifier.CreateProduction(Setting("IntentAssistant:ModerationEndpoint")));
        assistant.Initialize(Backup("intent-assistant"));
        var semantic = LocalCpuSemanticProvider.Create(config);
        var growth = new GrowthTelemetryStore(store);
        // A failed telemetry setup is not checked for here, and the site still starts.
        growth.TryInitialize();
        var service = new PublicContributionService(store, origin, contributions, reading, growth);
        var facts = new SphereFactProjection(store, origin, reading);
        // Release distribution files are read from the content root, which is the program folder
        // set above, and are released when Main returns.
        using var release = NodeReleaseDistribution.Open(builder.Environment.ContentRootPath);

        // Catalog services must be registered on builder.Services before Build; after Build the
        // service collection is read-only.
        CatalogApi.Configure(builder.Services, origin, database, catalogEnabled);
        builder.Services.AddRateLimiter(options =>
        {
            // A rejected request gets 429.
            options.RejectionStatusCode = 429;
            // Each policy counts per client address in a one-minute window.
            foreach (var (name, permits) in new[] { ("intent-card-writes", 30), ("feedback", 5), ("intent-registration", 10), ("content-reviews", 10),
                ("contributions", 10), ("intent-email-complete", 10), ("candidate-snapshot-create", 10) })
                options.AddPolicy(name, c => RateLimitPartition.GetFixedWindowLimiter(c.Connection.RemoteIpAddress?.ToString() ?? "",
                    _ => new FixedWindowRateLimiterOptions { PermitLimit = permits, Window = TimeSpan.FromMinutes(1) }));
        });
        // Run from the build output, wwwroot is found through the static web assets manifest; the
        // published site has its own wwwroot folder.
        builder.WebHost.UseStaticWebAssets();
        // All service registration happens above this line, and all middleware and endpoints below
        // it.
        var app = builder.Build();

        // Preview reads are configured ahead of the language and fault-translation middleware.
        PreviewDirectoryRead.Configure(app, config, origin);
        app.Use(HumanLanguage.Invoke);
        // Turns an ApiFault thrown anywhere later in the pipeline into an error reply. This
        // happens only while the response has not started; after that the fault propagates. Other
        // exception types pass through untouched.
        app.Use(async (c, next) =>
        {
            try { await next(); }
            catch (ApiFault fault) when (!c.Response.HasStarted)
            {
                // Discards any status, headers or buffered body written before the fault, so the
                // error reply stands alone.
                c.Response.Clear();
                c.Response.StatusCode = fault.Status;
                if (InterfaceShell.WantsHtml(c)) await Results.Content(InterfaceShell.Error(fault.Status, fault.Message, origin, c.Request.Path, fault.Code), "text/html; charset=utf-8").ExecuteAsync(c);
                else await Results.Json(new { error = fault.Code, message = fault.Message, current_version = fault.CurrentVersion, current_status_version = fault.CurrentStatusVersion,
                    current_revenue_revision = fault.CurrentRevenueRevision, trace_id = c.TraceIdentifier }, Json.Options, statusCode: fault.Status).ExecuteAsync(c);
            }
        });
        // The pages link their scripts, styles and samples as /assets/NAME from wwwroot.
        app.UseStaticFiles(new StaticFileOptions { RequestPath = "/assets" });
        // The rate limiter must come after routing so that each endpoint's RequireRateLimiting
        // policy is known when the request is counted.
        app.UseRouting();
        // For example, the feedback policy lets one address post 5 times per minute; the sixth
        // post in that window gets 429. Requests with no remote address all share the empty-string
        // partition.
        app.UseRateLimiter();

        CatalogApi.Map(app, store, origin);
        // ReadBody is passed as a delegate, so every module applies the same bounded body read
        // with its own byte limit.
        DirectoryPublicationApi.Map(app, store, origin, writes, remote, ReadBody, enrollment);
        // Enrollment endpoints exist only when local enrollment is on; with it off, their paths
        // simply do not exist.
        if (enrollment) PublisherEnrollment.Map(app, store, origin);
        // The second argument is passed as null.
        SphereReadProjection.Map(app, store, null, facts);
        LibraryMaterialApi.Map(app, store, service);
        DeepCardApi.Map(app, service, origin);
        GrowthApi.Map(app, service, origin, ReadBody);
        GrowthDiscovery.Map(app, service, origin);
        PublicDiscoveryPages.Map(app, service, origin, indexing);
        // These modules need the catalog. The accounts value, which may be null, is passed to them
        // as-is.
        if (catalog is not null)
        {
            PublicSemanticSearchApi.Map(app, catalog, semantic, origin);
            IntentCardApi.Map(app, accounts, catalog, origin, intentWrites, ReadBody);
            IntentResearchApi.Map(app, accounts, catalog, origin, intentWrites, ReadBody);
            CandidateSnapshotApi.Map(app, accounts, catalog, origin, intentWrites, Path.Combine(data, "candidate-snapshots"), ReadBody);
            ContentModerationApi.Map(app, accounts, catalog, origin, intentWrites, ReadBody);
        }
        // Mapped even without accounts, with accounts possibly null. intentWrites is passed for
        // both of its write switches.
        IntentAccountApi.Map(app, accounts, origin, ReadBody, intentWrites, intentWrites, emailLogin);
        if (catalog is not null && accounts is not null)
        {
            IntentDataRequestApi.Map(app, accounts, catalog, origin, intentWrites, ReadBody);
            IntentMatchApi.Map(app, accounts, catalog, origin, intentWrites, ReadBody);
            IntentResourceClaimApi.Map(app, accounts, catalog, origin, intentWrites, ReadBody);
            // The proposal-exports folder is the same one that --backup-artifacts copies in
            // Artifacts.
            ProposalApi.Map(app, accounts, catalog, origin, intentWrites, intentWrites, Path.Combine(data, "candidate-snapshots"), Path.Combine(data, "proposal-exports"), ReadBody);
            CatalogSourceMappingApi.Map(app, catalog, accounts, intentWrites, reading, origin, ReadBody);
            LightweightCatalogApi.Map(app, catalog, accounts, intentWrites, reading, origin, ReadBody);
        }
        IntentAssistantApi.Map(app, assistant, origin, ReadBody);
        release.Map(app);
        // The JSON-RPC endpoint decides per call whether catalog and contribution tools exist,
        // from store.Catalog and the two switches.
        McpEndpoint.Map(app, store, origin, service, contributions, reading);

        // The public pages of CalbeNix.Shared.PublicDirectoryRoutes, each with its existing renderer.
        IResult Html(string html) => Results.Content(html, "text/html; charset=utf-8");
        // An absent parameter gives the fallback. A present one must parse to an integer from 1 to
        // max, or the request fails with 400: ?page=0 and ?page=abc both fail. A repeated
        // parameter such as ?page=1&page=2 reads as "1,2", which does not parse, so it also fails.
        int Page(HttpContext c, string name, int fallback, int max) => !c.Request.Query.ContainsKey(name) ? fallback
            : int.TryParse(c.Request.Query[name], out int n) && n >= 1 && n <= max ? n : throw new ApiFault(400, "invalid_query", "查询参数名称、数量、格式或范围不合法。");
        // A missing card and a withdrawn card both answer 404, so withdrawn services cannot be
        // told apart from unknown ids.
        Record Listed(string id) => store.Get(id) is { Withdrawn: false } r ? r : throw new ApiFault(404, "not_found", "没有此公告对象。");
        // A client's read of one service's card counts toward its usage.
        Record Read(string id) { var record = Listed(id); store.Activity.RecordDirectoryRead(id); return record; }
        // The English switch is read per request, after the language middleware above has run, so
        // one instance serves both page sets.
        app.MapGet("/", () => Html(PublicDiscoveryPages.HomeLinks(HumanLanguage.English ? EnglishTrialViews.Home(origin, indexing, reading) : Views.Home(origin, indexing), reading)));
        app.MapGet("/about", () => Html(Views.About(origin, indexing, operatorName, operatorEmail)));
        app.MapGet("/ai", () => Html(HumanLanguage.English ? EnglishTrialViews.Guide(origin, indexing, contributions) : PublicContributionDiscovery.Render(Views.Ai(origin, indexing), contributions, origin)));
        app.MapGet("/publish", () => Html(Views.Publish(origin, indexing, writes, operatorName, operatorEmail, enrollment)));
        app.MapGet("/space", (HttpContext c) => Html(InterfacePanels.Space(origin, catalogEnabled, c.Request.Query["tab"].ToString())));
        app.MapGet("/intent-cards", (HttpContext c) => Html(IntentCardViews.Render(origin, indexing, c.Request.Query["type"].ToString())));
        app.MapGet("/connect", () => Html(NodeReleaseInfo.Render(origin, indexing, release.Status)));
        app.MapGet("/privacy", () => Html(PrivacyView.Render(origin, indexing, operatorName, operatorEmail, accounts is not null, intentWrites)));
        // Feedback pages accept page numbers from 1 up to 1,000,000.
        app.MapGet("/feedback", (HttpContext c) => Html(Views.Feedback(store.Activity, origin, indexing, feedback, Page(c, "page", 1, 1_000_000))));
        // The feedback API reads 20 entries per page.
        app.MapGet("/api/feedback", (HttpContext c) => Results.Json(store.Activity.Feedback(Page(c, "page", 1, 1_000_000), 20), Json.Options));
        app.MapPost("/api/feedback", async (HttpContext c) =>
        {
            // The switch is checked before the body is read, so a disabled instance never buffers
            // the upload.
            if (!feedback) throw new ApiFault(403, "feedback_disabled", "此实例尚未开放留言。");
            // Bodies are limited to 4096 bytes. A JSON null body deserializes to null and is
            // refused with 400.
            var request = JsonSerializer.Deserialize<FeedbackRequest>(await ReadBody(c, 4096), Json.Options) ?? throw new ApiFault(400, "invalid_json", "缺少请求正文。");
            return Results.Json(store.Activity.SubmitFeedback(request), Json.Options, statusCode: 201);
        }).RequireRateLimiting("feedback");
        // Requests in the need-read form go to the catalog's detail read. Only the HTML path goes
        // through Read, which counts a directory read.
        app.MapGet("/services/{id}", (HttpContext c, string id) => PublicNeedReadApi.Requested(c.Request)
            ? PublicNeedReadApi.Detail(c, catalog, reading, id, origin, true, indexing)
            : Html(Views.Detail(Read(id), origin, indexing, store.Activity.Summary(id), catalogEnabled)));
        app.MapGet("/api/services", (HttpContext c) =>
        {
            // Need-read requests bypass the paging checks below entirely.
            if (PublicNeedReadApi.Requested(c.Request)) return PublicNeedReadApi.Search(c, catalog, reading, origin);
            // Page and limit are checked before searching, so a bad value fails with 400 and no
            // query runs. Limit defaults to 20 and is capped at 50.
            int page = Page(c, "page", 1, 10000), limit = Page(c, "limit", 20, 50);
            // Category, status and sort are used only when they appear exactly once; absent or
            // repeated values fall back to "all" or "default". The need filter is parsed only when
            // a catalog exists.
            var (items, total) = store.Search(c.Request.Query["q"].ToString(), c.Request.Query["category"] is { Count: 1 } k ? k.ToString() : "all",
                c.Request.Query["status"] is { Count: 1 } s ? s.ToString() : "all", page, limit, c.Request.Query["sort"] is { Count: 1 } o ? o.ToString() : "default",
                catalog is null ? null : CatalogNeed.Parse(name => c.Request.Query[name].FirstOrDefault()));
            // Usage summaries for the whole page are fetched in one call and attached to each card
            // by service id.
            var usage = store.Activity.Summaries(items.Select(r => r.Card.ServiceId));
            // next_page is set only while results remain. With page 2, limit 20 and total 45, 40 <
            // 45 gives 3; with total 40 it is null.
            return Results.Json(new DirectorySearchView("1.1", "this_directory_only", items.Select(r => r.Projection(usage.GetValueOrDefault(r.Card.ServiceId))).ToList(),
                total, page, limit, page * limit < total ? page + 1 : null, DateTimeOffset.UtcNow, false), Json.Options);
        });
        // The JSON detail also goes through Read, so it counts toward usage just like the HTML
        // page.
        app.MapGet("/api/services/{id}", (HttpContext c, string id) => PublicNeedReadApi.Requested(c.Request)
            ? PublicNeedReadApi.Detail(c, catalog, reading, id, origin)
            : Results.Json(Read(id).Projection(store.Activity.Summary(id)), Json.Options));
        // The node's directory sync reports each completed use, signed by its enrolled publisher key.
        app.MapPost("/api/services/{id}/receipts", async (HttpContext c, string id) =>
        {
            // Checked before the body is read, so no upload is buffered on an instance without
            // writes.
            if (!writes) throw new ApiFault(403, "publishing_disabled", "此实例尚未开放公告写入。");
            // The body is read in full before verification, because PublisherAuth.Verify receives
            // the body bytes along with the request.
            var body = await ReadBody(c, 4096);
            string publisher = PublisherAuth.Verify(c, store, body, origin).Issuer;
            // The receipt is deserialized only after the signature check has produced the
            // publisher.
            var receipt = JsonSerializer.Deserialize<ActivityReceipt>(body, Json.Options) ?? throw new ApiFault(400, "invalid_json", "缺少请求正文。");
            // GetForPublisher ties the service to the verified publisher, so a signature from one
            // publisher cannot report use of another's card; that case answers 404.
            return Results.Json(store.Activity.Report(store.GetForPublisher(id, publisher) ?? throw new ApiFault(404, "not_found", "服务不存在。"), publisher, receipt), Json.Options);
        });
        // A missing or non-numeric after value reads as 0, which lists changes from the beginning.
        app.MapGet("/api/changes", (HttpContext c) => Results.Json(store.Changes(long.TryParse(c.Request.Query["after"], out long after) ? after : 0), Json.Options));
        // The read contract is built first; the contribution paths are then added according to the
        // contributions switch.
        app.MapGet("/api/openapi.json", () => Results.Json(PublicContributionDiscovery.OpenApi(
            (JsonObject)DirectoryReadContract.OpenApi(origin, writes, feedback, enrollment, catalogEnabled), contributions, origin), Json.Options));
        // Both paths serve the same schema document.
        foreach (var path in new[] { "/api/schema", "/api/schema.json" }) app.MapGet(path, () => Results.Json(IntegrationGuide.Schema(origin), Json.Options));
        app.MapGet("/llms.txt", () => Results.Text(PublicContributionDiscovery.Text(IntentCardGuide.Text(origin, accounts is not null, intentWrites), contributions, origin), "text/plain; charset=utf-8"));
        // The manifest starts from the server name, version and discovery links, then is enriched
        // twice: first with the contribution details, then with the intent-card details and the
        // semantic provider.
        app.MapGet("/.well-known/ai-integration.json", () => Results.Json(IntentCardManifest.Enrich(
            PublicContributionDiscovery.EnrichManifest(new { name = McpEndpoint.ServerName, version = McpEndpoint.ServerVersion, links = new { llms = origin + "/llms.txt",
                openapi = origin + "/api/openapi.json", schema = origin + "/api/schema", mcp = origin + "/mcp" } }, contributions, origin), origin, accounts is not null, intentWrites, false, false, semantic), Json.Options));
        app.MapGet("/robots.txt", (HttpContext c) => PublicDiscoveryPages.ReadRobots(c.Request, origin, indexing));
        app.MapGet("/sitemap.xml", (HttpContext c) => PublicDiscoveryPages.ReadSitemap(service, c.Request, origin));
        app.MapGet("/skills/public-contributions.txt", () => Results.Text(PublicContributionDiscovery.Skill(contributions, origin), "text/plain; charset=utf-8"));
        app.MapGet("/skills/intent-cards.txt", () => Results.Text(IntentCardGuide.Text(origin, accounts is not null, intentWrites), "text/plain; charset=utf-8"));
        app.MapGet("/api/v1/intent-card/schema", () => Results.Json(IntentCardContract.Schema, Json.Options));
        app.MapGet("/api/v1/intent-card/examples", () => Results.Json(IntentCardContract.Examples, Json.Options));
        app.MapPost("/api/v1/intent-card/validate", async (HttpContext c) =>
        {
            // The body limit is the contract's own maximum. The draft is only validated and is
            // never stored.
            var draft = JsonSerializer.Deserialize<JsonElement>(await ReadBody(c, IntentCardContract.MaximumBodyBytes), Json.Options);
            return Results.Json(IntentCardContract.Validate(draft), Json.Options);
        });
        app.MapGet("/api/v1/public-gaps/schema", () => Results.Json(PublicGapContract.InputSchema(), Json.Options));
        app.MapGet("/api/v1/contributions/source-schema", () => Results.Json(PublicContributionValidation.SourceSchema, Json.Options));
        app.MapGet("/api/v1/semantic/status", () => Results.Json(store.SemanticStatus(semantic), Json.Options));
        // Both the public-read switch and a catalog are required; otherwise every fixed public
        // read answers 404.
        CatalogStore Public() => reading && catalog is not null ? catalog : throw new ApiFault(404, "public_records_unavailable", "此实例未启用固定公共事实读取。");
        // A read naming a version or profile (or a JSON fragment of one) takes the fixed deep-read contract; the JSON read then pages it.
        int? Number(HttpContext c, string name) => !c.Request.Query.ContainsKey(name) ? null
            : int.TryParse(c.Request.Query[name], out int n) ? n : throw new ApiFault(400, "invalid_query", "查询参数名称、数量、格式或范围不合法。");
        // Either key marks a paged JSON fragment read.
        bool Fragment(HttpContext c) => c.Request.Query.ContainsKey("read_offset") || c.Request.Query.ContainsKey("body_sha256");
        // Without version, profile or fragment keys, the catalog's current public capability is
        // read. Otherwise the contribution service reads the named version and profile, with
        // either one absent passed as null.
        JsonObject Capability(HttpContext c, string id) => !c.Request.Query.ContainsKey("version") && !c.Request.Query.ContainsKey("profile_id") && !Fragment(c)
            ? Public().ReadPublicCapability(id, origin) : service.CapabilityVersion(id, Number(c, "version"), c.Request.Query["profile_id"].FirstOrDefault());
        // The HTML page never pages; fragment keys only change which capability is read.
        app.MapGet("/capabilities/{id}", (HttpContext c, string id) => Html(PublicContributionViews.Capability(origin, Capability(c, id), indexing, contributions)));
        // A fragment read starts at offset 0 unless read_offset is given, and body_sha256 is
        // passed on when present.
        app.MapGet("/api/v1/capabilities/{id}", (HttpContext c, string id) => Results.Json(Fragment(c)
            ? CapabilityReadProjection.Page(Capability(c, id), Number(c, "read_offset") ?? 0, c.Request.Query["body_sha256"].FirstOrDefault()) : Capability(c, id), Json.Options));
        app.MapGet("/bundles/{id}", (string id) => Html(PublicContributionViews.Bundle(origin, Public().ReadPublicBundle(id, origin), indexing)));
        app.MapGet("/api/v1/capability-bundles/{id}", (string id) => Results.Json(Public().ReadPublicBundle(id, origin), Json.Options));
        app.MapGet("/gaps/{id}", (string id) => Html(PublicGapContract.Render(Public().ReadPublicGap(id, origin), origin, indexing)));
        app.MapGet("/api/v1/public-gaps/{id}", (string id) => Results.Json(Public().ReadPublicGap(id, origin), Json.Options));
        // The public writes the discovery documents describe, each through its store writer; the
        // reply carries the receipt's own status (201, 200 on a replay, 202 kept for review, 409).
        foreach (var (path, write) in new (string, Func<CatalogStore, JsonElement, string, PublicContributionResult>)[] {
            ("/api/v1/public-gaps", (s, b, o) => s.WritePublicGap(b, o)), ("/api/v1/contributions/corrections", (s, b, o) => s.WritePublicCorrection(b, o)),
            ("/api/v1/contributions/observations", (s, b, o) => s.WritePublicObservation(b, o)), ("/api/v1/capability-bundles", (s, b, o) => s.WritePublicBundle(b, o)),
            ("/api/v1/contributions/sources", (s, b, o) => PublicContributionValidation.IsSourceLead(b) ? s.WriteInternalSourceLead(b, o) : s.BeginPublicSource(b, o)) })
            app.MapPost(path, async (HttpContext c) =>
            {
                // The switch is checked before the body is read.
                if (!contributions) throw new ApiFault(403, "public_contributions_disabled", "此实例尚未开放公共投稿。");
                JsonElement body;
                // Bodies are limited to 64 KiB, and malformed JSON becomes a 400 instead of an
                // unhandled exception.
                try { body = JsonSerializer.Deserialize<JsonElement>(await ReadBody(c, 65536), Json.Options); }
                catch (JsonException) { throw new ApiFault(400, "invalid_json", "请求正文不是有效JSON。"); }
                // The writer is the one paired with this path in the table above. Public() may
                // still answer 404 when reading is off.
                var result = write(Public(), body, origin);
                // The status code comes from the receipt itself, not from the endpoint.
                return Results.Json(result.Body, Json.Options, statusCode: result.HttpStatus);
            }).RequireRateLimiting("contributions");
        // A receipt reads back by its contribution id (its status_url) or by the caller's request id.
        app.MapGet("/api/v1/contributions/{id}", (string id) => Results.Json(Public().ReadPublicContribution(id, null, origin), Json.Options));
        // Looks up the same receipt by the caller's request id in place of the contribution id.
        app.MapGet("/api/v1/contributions/by-request/{id}", (string id) => Results.Json(Public().ReadPublicContribution(null, id, origin), Json.Options));
        app.MapGet("/contributions/{id}", (string id) => Html(PublicContributionViews.Status(origin, Public().ReadPublicContribution(id, null, origin))));
        // The intake page's form carries the anti-forgery token and posts its fields back here as one public-source request.
        IAntiforgery Antiforgery(HttpContext c) => c.RequestServices.GetRequiredService<IAntiforgery>();
        // A token is issued, and its cookie stored, only when contributions are open; the closed
        // page gets null.
        app.MapGet("/contribute", (HttpContext c) => Html(PublicContributionViews.Intake(origin, contributions, contributions ? Antiforgery(c).GetAndStoreTokens(c).RequestToken : null)));
        app.MapPost("/contribute", async (HttpContext c) =>
        {
            // Order of checks: the switch first, then the anti-forgery token, and only then is the
            // form read.
            if (!contributions) throw new ApiFault(403, "public_contributions_disabled", "此实例尚未开放公共投稿。");
            try { await Antiforgery(c).ValidateRequestAsync(c); } catch (AntiforgeryValidationException) { throw new ApiFault(400, "contribution_csrf", "请刷新原页面，再提交本次内容。"); }
            var form = await c.Request.ReadFormAsync();
            // The form fields are packed into the same JSON shape the sources API accepts.
            // public_intake is true only for the exact text "true".
            var receipt = Public().BeginPublicSource(JsonSerializer.SerializeToElement(new { schema_version = form["schema_version"].ToString(), request_id = form["request_id"].ToString(),
                public_intake = form["public_intake"] == "true", source_url = form["source_url"].ToString() }), origin);
            // Redirects to the receipt's status page. The id is escaped for the path and the
            // language prefix is applied by HumanLanguage.Path.
            return Results.Redirect(HumanLanguage.Path("/contributions/" + Uri.EscapeDataString(receipt.Body["contribution_id"]!.GetValue<string>())));
        }).RequireRateLimiting("contributions");

        // The background loops stop with the application.
        var stop = app.Lifetime.ApplicationStopping;
        // The semantic navigation loop runs on every instance, whatever the switches.
        var workers = new List<Task> { SemanticNavigationWorker.Run(store, semantic, app.Logger, stop) };
        // Matching and proposal loops need both the catalog and accounts.
        if (catalog is not null && accounts is not null)
            workers.AddRange([IntentMatchWorker.Run(catalog, accounts, app.Logger, stop), ProposalWorker.Run(catalog, accounts, app.Logger, stop)]);
        // Accepted public sources are read and recorded, and posted public gaps reviewed from the verified cache.
        if (catalog is not null && contributions)
            workers.AddRange([PublicSourceWorker.Run(catalog, origin, app.Logger, stop), PublicGapWorker.Run(store, origin, app.Logger, stop)]);
        // The catalog's content batches: started backfill jobs, the promised once-only policy audit and content rechecks.
        if (catalog is not null)
            workers.AddRange([ContentBatchWorker.Run("Content backfill", () => catalog.ProcessNextContentBackfillBatch() is { HasMore: true }, app.Logger, stop),
                ContentBatchWorker.Run("Publication policy", () => catalog.ProcessPublicationPolicyBatch().AtLimit, app.Logger, stop),
                ContentBatchWorker.Run("Independent content", () => catalog.ProcessIndependentContentBatch().HasMore, app.Logger, stop)]);
        // Returns once the site has stopped. By then the stopping token has been cancelled, so
        // each loop is already winding down.
        await app.RunAsync();
        // Waits for every loop to finish before anything shared with them is disposed.
        await Task.WhenAll(workers);
        // The email sender exists only when email login was configured, and is disposed last.
        sender?.Dispose();
        return 0;
    }

    /// <summary>
    /// The operator's local commands of the served guide on this site's database: --public-mirror DIR,
    /// --backup-artifacts DIR and --restore-artifacts BACKUP NEW_ROOT EXPECTED_CURRENT_DLL_SHA256
    /// [--deletion-ledger CURRENT_DATABASE] (checked against this program's own DLL). The receipt goes to
    /// standard output; a refusal ends with its message and exit 2; null when no such command is named.
    /// </summary>
    static int? Artifacts(string[] args, Store store, string origin, string data)
    {
        // Set by each matching case; the usage and default cases return before it is read.
        object receipt;
        try
        {
            // List patterns match the whole argument array, so each command must be the only
            // arguments given.
            switch (args)
            {
                case ["--public-mirror", var mirror]: receipt = PublicDirectoryMirror.Create(store, origin, mirror); break;
                case ["--backup-artifacts", var backup]:
                    receipt = LocalArtifactBackup.Create(store, Path.Combine(data, "candidate-snapshots"), Path.Combine(data, "proposal-exports"), backup); break;
                // The trailing arguments must be either empty or exactly --deletion-ledger plus
                // one value. For example, [--restore-artifacts, b, r, s, --deletion-ledger, db]
                // gives ledger [--deletion-ledger, db], so current is db.
                case ["--restore-artifacts", var backup, var root, var sha, .. var ledger] when ledger is [] or ["--deletion-ledger", _]:
                    // The expected SHA-256 is passed along with the location of this program's own
                    // assembly.
                    receipt = LocalArtifactBackup.Restore(backup, root, typeof(DirectoryHost).Assembly.Location, sha, ledger is [_, var current] ? current : null); break;
                // Any other argument shape for these three flags ends with the usage text and exit
                // 64.
                case ["--public-mirror" or "--backup-artifacts" or "--restore-artifacts", ..]:
                    Console.Error.WriteLine("usage: --public-mirror DIR | --backup-artifacts DIR | --restore-artifacts BACKUP NEW_ROOT DLL_SHA256 [--deletion-ledger DB]"); return 64;
                // Null tells Main that no artifact command was named.
                default: return null;
            }
        }
        catch (Exception e) when (e is IOException or ArgumentException or InvalidOperationException or UnauthorizedAccessException or ApiFault)
        { Console.Error.WriteLine(e.Message); return 2; }
        // Only a completed command prints a receipt, as one JSON value on standard output.
        Console.WriteLine(Json.String(receipt));
        return 0;
    }

    /// <summary>
    /// One enrollment invitation for a publisher: 32 random bytes as 64 lowercase hex characters in a
    /// new file, the form LocalDirectoryEnrollment reads back; the site keeps only its SHA-256.
    /// </summary>
    static void CreateInvitation(Store store, string publisherId, string file)
    {
        // The id must pass the shared id pattern before any file is created.
        if (!Rules.IdRegex().IsMatch(publisherId)) throw new ArgumentException("Invalid publisher id");
        // 32 random bytes become 64 lowercase hex characters.
        string invitation = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32));
        // The file is created first, so an existing invitation file stops the command before the
        // stored digest changes.
        using var output = new FileStream(file, FileMode.CreateNew, FileAccess.Write);
        // The connection is closed before the invitation text is written to the file.
        using (var db = store.Open())
        {
            // The table is created on demand, so this works before any other schema step has run.
            using var create = Store.Cmd(db, "CREATE TABLE IF NOT EXISTS publisher_invitations(publisher_id TEXT PRIMARY KEY,invitation_sha256 TEXT NOT NULL,created_at TEXT NOT NULL)");
            create.ExecuteNonQuery();
            // The digest is SHA-256 over the ASCII hex text, not over the raw random bytes. A
            // second invitation for the same publisher replaces the stored digest and time.
            using var insert = Store.Cmd(db, "INSERT INTO publisher_invitations VALUES($id,$hash,$at) ON CONFLICT(publisher_id) DO UPDATE SET invitation_sha256=$hash,created_at=$at",
                ("$id", publisherId), ("$hash", Convert.ToHexStringLower(SHA256.HashData(System.Text.Encoding.ASCII.GetBytes(invitation)))), ("$at", DateTimeOffset.UtcNow.ToString("O")));
            insert.ExecuteNonQuery();
        }
        // Only the hex text is written, with no newline.
        output.Write(System.Text.Encoding.ASCII.GetBytes(invitation));
    }

    /// <summary>
    /// Reads a request body of at most limit bytes; a declared or actual length above it is refused
    /// with 413 before more is buffered.
    /// </summary>
    internal static async Task<byte[]> ReadBody(HttpContext context, int limit)
    {
        // Sets the server's body limit for this request, but only while the feature is still
        // writable; once reading has started it can no longer be changed.
        if (context.Features.Get<IHttpMaxRequestBodySizeFeature>() is { IsReadOnly: false } size) size.MaxRequestBodySize = limit;
        // A declared Content-Length over the limit is refused before anything is read.
        if (context.Request.ContentLength > limit) throw new ApiFault(413, "payload_too_large", "请求正文超过允许大小。");
        using var buffer = new MemoryStream();
        // The body is read in 8 KiB chunks, and the running total is checked before each append.
        var chunk = new byte[8192]; int n;
        while ((n = await context.Request.Body.ReadAsync(chunk, context.RequestAborted)) > 0)
        {
            // Covers bodies without a declared length. With a limit of 4096, chunks of 4000 and
            // then 200 give 4200 > 4096, and the second chunk is refused before it is buffered.
            if (buffer.Length + n > limit) throw new ApiFault(413, "payload_too_large", "请求正文超过允许大小。");
            buffer.Write(chunk, 0, n);
        }
        // The result is a copy of exactly the bytes received, up to the limit.
        return buffer.ToArray();
    }
}

/// <summary>
/// The JSON-RPC entry at /mcp: initialize, ping, tools/list and tools/call over the read-only
/// directory tools and, with a catalog, the catalog read tools and the public contribution tools.
/// </summary>
public static partial class McpEndpoint
{
    /// <summary>
    /// Registers the single POST route; the method name inside each call decides the work.
    /// </summary>
    public static void Map(WebApplication app, Store store, string origin, PublicContributionService service, bool contributions, bool reading)
    {
        app.MapPost("/mcp", async (HttpContext c) =>
        {
            // Bodies are limited to 64 KiB, and the parsed document is disposed when the call
            // ends.
            using var request = JsonDocument.Parse(await DirectoryHost.ReadBody(c, 65536));
            var root = request.RootElement;
            // The id is cloned so it outlives the disposed document. An id written as JSON null
            // still yields a non-null boxed element, so it is answered rather than treated as a
            // notification.
            object? id = root.TryGetProperty("id", out var raw) ? raw.Clone() : null;
            // A missing method reads as empty and falls through to the method-not-found answer.
            string method = String(root, "method") ?? "";
            // A notification carries no id and gets no JSON-RPC answer.
            if (id is null) return Results.Accepted();
            // A single header value is decoded; an absent or repeated header falls back to the
            // last supported version.
            string version = c.Request.Headers["MCP-Protocol-Version"] is { Count: 1 } header ? DecodeHeader(header[0]!) : Versions[^1];
            // Only the first supported version counts as modern, and that flag is passed to every
            // reply built below.
            bool modern = version == Versions[0];
            // Arguments are taken only when params and params.arguments are both objects;
            // otherwise an empty object stands in, so the tools can still check for their fields.
            var arguments = Object(root, "params", out var p) && Object(p, "arguments", out var a) ? a : JsonDocument.Parse("{}").RootElement;
            try
            {
                // initialize echoes the client's protocolVersion when it is one of the supported
                // versions, and otherwise offers the first one.
                return method switch
                {
                    "initialize" => Result(id, new { protocolVersion = Object(root, "params", out var init) && String(init, "protocolVersion") is { } asked && Versions.Contains(asked) ? asked : Versions[0],
                        capabilities = new { tools = new { } }, serverInfo = Info, instructions = Instructions }, modern),
                    "ping" => Result(id, new { }, modern),
                    "tools/list" => Result(id, new { tools = new object[] {
                        new { name = "search_services", description = "Search this directory's public service cards (read-only).", inputSchema = SearchSchema(store.Catalog is not null) },
                        new { name = "get_service", description = "Read one public service card of this directory (read-only).", inputSchema = ServiceSchema() } }
                        .Concat(store.Catalog is null ? [] : CatalogMcpTools.Tools()).Concat(store.Catalog is null ? [] : PublicContributionDiscovery.Tools(contributions)).ToArray() }, modern, true),
                    "tools/call" => Result(id, String(p, "name") is { } tool && PublicContributionDiscovery.ToolNames.Contains(tool) && store.Catalog is { } catalog
                        ? Contribution(catalog, tool, arguments, origin, contributions, reading) : Call(store, service, String(p, "name") ?? "", arguments), modern),
                    _ => Error(id, -32601, "Method not found")
                };
            }
            catch (ApiFault fault) { return Result(id, new { content = new[] { new { type = "text", text = fault.Code + ": " + fault.Message } }, isError = true }, modern); }
        });
    }

    /// <summary>
    /// Runs the directory's own tools, or passes other names to the catalog read tools when a
    /// catalog exists. Every result is wrapped as one text item holding its JSON.
    /// </summary>
    static object Call(Store store, PublicContributionService service, string name, JsonElement args)
    {
        object data;
        if (name == "search_services")
        {
            // The allowed argument names include the catalog need fields only when a catalog
            // exists.
            Fields(args, ["query", "category", "status", "limit", "page", .. store.Catalog is null ? [] : CatalogNeed.Fields]);
            // Each value must be a JSON number that fits an int and lies from 1 to max; a string
            // such as "2" is refused with 400.
            int Number(string key, int fallback, int max) => !args.TryGetProperty(key, out var v) ? fallback
                : v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out int n) && n >= 1 && n <= max ? n : throw new ApiFault(400, "invalid_arguments", $"Invalid {key}");
            int page = Number("page", 1, 10000), limit = Number("limit", 20, 50);
            // Query text is limited to 120 characters, and category and status to 40; an empty
            // category or status means "all".
            var (items, total) = store.Search(Text(args, "query", 120), Text(args, "category", 40) is { Length: > 0 } k ? k : "all", Text(args, "status", 40) is { Length: > 0 } s ? s : "all", page, limit,
                need: store.Catalog is null ? null : CatalogNeed.ParseJson(args));
            // With page 3, limit 20 and total 50, 60 < 50 is false, so next_page is null.
            data = new { items = items.Select(r => r.Projection()).ToArray(), total, page, limit, next_page = page * limit < total ? page + 1 : (int?)null };
        }
        else if (name == "get_service" && new[] { "card_version", "profile_id", "read_offset", "body_sha256" }.Any(key => args.TryGetProperty(key, out _)))
        {
            // A fixed card version or profile is read as the bounded JSON fragments of the capability read.
            Fields(args, "service_id", "card_version", "profile_id", "read_offset", "body_sha256");
            // An optional value is read with the same 64-character limit as the id.
            string? Optional(string key) => args.TryGetProperty(key, out _) ? Text(args, key, 64) : null;
            // Integers are checked for type only; range checks are left to the capability read.
            int? Whole(string key) => !args.TryGetProperty(key, out var n) ? null : n.ValueKind == JsonValueKind.Number && n.TryGetInt32(out int i) ? i : throw new ApiFault(400, "invalid_arguments", $"Invalid {key}");
            // The fragment offset defaults to 0, as in the HTTP capability read.
            data = CapabilityReadProjection.Page(service.CapabilityVersion(Text(args, "service_id", 64, true), Whole("card_version"), Optional("profile_id")), Whole("read_offset") ?? 0, Optional("body_sha256"));
        }
        else if (name == "get_service")
        {
            Fields(args, "service_id", "version", "provider_id", "revision", "content_hash", "include_history_summary", "limit");
            // A missing or withdrawn card gives the same 404.
            var record = store.Get(Text(args, "service_id", 64, true)) is { Withdrawn: false } r ? r : throw new ApiFault(404, "not_found", "No such public service.");
            // When given, the version must be an integer equal to the current version. A
            // non-integer or an older number both answer version_not_found.
            if (args.TryGetProperty("version", out var v) && (!v.TryGetInt32(out int version) || version != record.Version)) throw new ApiFault(404, "version_not_found", "That version is not the current public version.");
            data = record.Projection();
        }
        else data = store.Catalog is { } catalog ? CatalogMcpTools.Read(catalog, name, args) : throw new ApiFault(400, "invalid_arguments", "Unknown tool.");
        // The data is serialized with the same JSON options as the HTTP API, so a tool reply
        // carries the same field names.
        return new { content = new[] { new { type = "text", text = JsonSerializer.Serialize(data, Json.Options) } }, isError = false };
    }
}
