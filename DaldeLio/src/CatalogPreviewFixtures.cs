/*
 * Seeds fictional demonstration data into an empty local preview catalog, and only under one exact
 * configuration. Seed first checks the configuration and the seed file, then reads a meta marker
 * to decide whether to skip, start or continue seeding. It imports two sample items through the
 * catalog preview/apply path and builds thirty cooperations on the first service. Each
 * cooperation's public summary goes through preview, confirm and approval. The marker changes from
 * "started" to "complete" only after every step has succeeded.
 */
using Microsoft.Data.Sqlite;

namespace DaldeLio;

/// <summary>
/// Explicit synthetic seed for the local catalog preview. The seed writes its durable
/// completion marker only after the public/provider/admin summary path has
/// produced durable fictional demonstration cooperations.
/// It refuses to add demonstration data to a database that already holds services.
/// </summary>
public static class CatalogPreviewFixtures
{
    public static void Seed(Store store, Microsoft.Extensions.Configuration.IConfiguration config, string origin, string database)
    {
        // TrimEnd is needed because GetParent on a path ending in a separator returns that same
        // directory: "/app/bin/" becomes "/app/bin", whose parent is "/app".
        string repo = Directory.GetParent(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar))!.FullName;
        string input = Path.Combine(repo, "r5-preview.json");
        // WriteApiEnabled defaults to true, so it must be set to false explicitly. Indexing and
        // feedback writing default to false and must stay off. The database path must resolve to
        // runtime/catalog.db under the repo, compared without regard to case.
        if (store.Catalog is null || origin != "http://127.0.0.1:18231" || config.GetValue("Directory:WriteApiEnabled", true) || config.GetValue("Directory:IndexingEnabled", false)
            || config.GetValue("Directory:FeedbackWritingEnabled", false) || !File.Exists(input)
            || !string.Equals(Path.GetFullPath(database), Path.Combine(repo, "runtime", "catalog.db"), StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Fictional fixtures require the exact owned R5 preview profile.");
        // GetProperty throws if synthetic_only is missing, and any value other than JSON true is
        // rejected.
        using (var seed = System.Text.Json.JsonDocument.Parse(File.ReadAllText(input)))
            if (seed.RootElement.GetProperty("synthetic_only").ValueKind != System.Text.Json.JsonValueKind.True)
                throw new InvalidOperationException("Explicit synthetic preview marker required.");
        using (var owner = store.Open())
        {
            using var active = Store.Cmd(owner, "SELECT v FROM meta WHERE k='r5_preview_fixtures'");
            var state = active.ExecuteScalar() as string;
            if (state == "complete") return;
            // A "started" marker left by an interrupted run skips the emptiness check, so seeding
            // runs again over the partly seeded database.
            if (state is null) { using var empty = Store.Cmd(owner, "SELECT count(*) FROM services"); if (Convert.ToInt64(empty.ExecuteScalar()) != 0) throw new InvalidOperationException("Never add demonstration data to an existing website database."); using var start = Store.Cmd(owner, "INSERT INTO meta VALUES('r5_preview_fixtures','started')"); start.ExecuteNonQuery(); }
        }

        DateTimeOffset observedAt = DateTimeOffset.Parse("2026-10-16T01:00:00Z");
        var catalog = store.Catalog;
        CatalogItem[] items = {
            new() { SourceItemKey = "shop-a:acrylic-stands", SourceUrl = "https://market.example.invalid/shops/shop-a/item?id=stand-20", ContactEntry = "https://market.example.invalid/shops/shop-a", ObservedAt = observedAt, Title = "示例：小批量亚克力展示件", Description = "虚构样例。公开页面声称接受来图制作；材料、印字和交期需询价。", Categories = new[] { "小批量制作", "展示件" } },
            new() { SourceItemKey = "shop-b:packaging-inserts", SourceUrl = "https://market.example.invalid/shops/shop-b/item?id=insert-1", ContactEntry = "https://market.example.invalid/shops/shop-b", ObservedAt = observedAt, Title = "示例：包装内衬制作", Description = "虚构样例，同一平台的另一商家，不按域名合并；本站不联系真实商家。", Categories = new[] { "包装", "小批量制作" }, PriceInfo = new() { Type = "source_reference", Amount = "12.00", Currency = "CNY", Unit = "样件", Conditions = "虚构页面参考价，材料及运费未知，不是本站报价。" } }
        };
        var preview = catalog.Preview("fixture-preview-editor", new("r5-preview-initial", items));
        // Applies both preview items by their indices 0 and 1. ServiceIds[0] below is the service
        // created from the first item.
        var applied = catalog.Apply("fixture-preview-editor", preview.PreviewId, new(new[] { 0, 1 }));
        // All thirty cooperations use the first service. Items 0 to 7 get a result event, seven
        // completed as agreed and item 7 with rework. The other twenty-two have no result.
        for (int item = 0; item < 30; item++)
        {
            // Fictional acceptance data only.
            string key = $"preview-cooperation-{item}";
            var cooperation = catalog.CreateCooperation("fixture-preview-buyer", new(key, applied.ServiceIds[0], "明确虚构的样例进展，不是实际交易。"));
            if (item < 8)
                catalog.AddCooperationEvent("fixture-preview-buyer", cooperation.CooperationId, new() { IdempotencyKey = key + "-outcome", Kind = "result_reported", Outcome = item == 7 ? "completed_with_rework" : "completed_as_agreed", OccurredAt = cooperation.CreatedAt, Summary = "开发者自造样例，不是实际买方或独立验货。" });
            // Confirm needs the DraftId, Digest and Revision that the preview step returns, so the
            // preview call must come first.
            var draft = catalog.PublicSummary("fixture-preview-buyer", cooperation.CooperationId, new(key + "-preview", "preview", null, null, null));
            catalog.PublicSummary("fixture-preview-buyer", cooperation.CooperationId, new(key + "-confirm", "confirm", draft.DraftId, draft.Digest, draft.Revision));
            catalog.ModerateSummary("fixture-preview-editor", draft.DraftId, new(key + "-review", "approved", "whitelist_only"));
        }
        // The completion update runs only if nothing above threw. A failure leaves the marker at
        // "started".
        using var finish = store.Open();
        using var complete = Store.Cmd(finish, "UPDATE meta SET v='complete' WHERE k='r5_preview_fixtures'");
        complete.ExecuteNonQuery();
    }
}
