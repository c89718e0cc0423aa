using System.Net;
using System.Text.Json;
using DaldeLio;
using Xunit;
using static Enterprise.Tests.DirectoryStartTests;

namespace Enterprise.Tests;

/// <summary>
/// The pages and reads that the site's own pages and documents link to, through the site's start
/// (catalog, intent accounts and public reads on, as in appsettings.json).
/// </summary>
public class DirectoryLinkedReadsTests
{
    static async Task<(HttpStatusCode Status, string Body)> Get(Site site, string path)
    {
        var response = await site.Http.GetAsync(path);
        return (response.StatusCode, await response.Content.ReadAsStringAsync());
    }

    static string Error(string body) => JsonDocument.Parse(body).RootElement.GetProperty("error").GetString()!;

    /// <summary>The workspace, draft and component pages the navigation links, and the card schema under the name the AI guide links.</summary>
    [Fact]
    public async Task Navigation_pages_and_the_linked_schema_answer()
    {
        await using var site = new Site();
        await site.Ready();
        foreach (var (path, text) in new[] { ("/space?tab=needs", "id='space-needs'"), ("/en/space", "My workspace"),
            ("/intent-cards?type=need", "<option value='need' selected>"), ("/connect", "The public node package is not available.") })
        {
            var (status, body) = await Get(site, path);
            Assert.True(status == HttpStatusCode.OK, path + " " + status);
            Assert.Contains(text, body);
        }
        var (schemaStatus, schema) = await Get(site, "/api/schema.json");
        Assert.Equal(HttpStatusCode.OK, schemaStatus);
        Assert.EndsWith("/api/schema.json", JsonDocument.Parse(schema).RootElement.GetProperty("$id").GetString());
    }

    /// <summary>
    /// The catalog page's evidence link and a candidate's read_path reach their store readers: each
    /// answers with its own refusal for a malformed card id and for a card without a public catalog.
    /// </summary>
    [Fact]
    public async Task Catalog_evidence_reads_reach_their_readers()
    {
        await using var site = new Site();
        await site.Ready();
        Assert.Equal("catalog_evidence_invalid", Error((await Get(site, "/api/v1/cards/x/catalog/evidence")).Body));
        Assert.Equal("candidate_evidence_query_invalid", Error((await Get(site, "/api/v1/cards/x/catalog/evidence/current")).Body));
        var (status, body) = await Get(site, "/api/v1/cards/card-0001/catalog/evidence/current?snapshot=" + new string('0', 64));
        Assert.Equal(HttpStatusCode.NotFound, status);
        Assert.Contains("public catalog evidence is unavailable", body);
        Assert.Equal("catalog_query_invalid", Error((await Get(site, "/api/v1/cards/card-0001/catalog/evidence?snapshot=a")).Body));
    }

    /// <summary>
    /// A listing imported at version 1 and updated to version 2 (now declaring its region): the
    /// capability read and MCP get_service return version 1 when asked, refuse a version that never
    /// existed, and a search need filter narrows or is refused as CatalogNeed says.
    /// </summary>
    [Fact]
    public async Task Fixed_version_reads_and_need_filters_through_an_imported_listing()
    {
        await using var site = new Site(info => info.Environment["Catalog__LocalEditorEnabled"] = "true");
        await site.Ready();
        var write = await Editor(site);
        async Task<string> Import(string batch, object item)
        {
            var preview = await write("/api/catalog/v1/imports/preview", new { batch_key = batch, items = new[] { item } });
            return (await write($"/api/catalog/v1/imports/{preview.GetProperty("preview_id")}/apply", new { selected_indices = new[] { 0 } })).GetProperty("service_ids")[0].GetString()!;
        }
        object Item(string? id, string description, string[] regions) => new { service_id = id, expected_version = id is null ? 0 : 1, source_item_key = "shop-a:stands",
            source_url = "https://market.example.invalid/a", contact_entry = "https://market.example.invalid/shop", observed_at = "2026-01-01T00:00:00Z",
            title = "Acrylic stands", description, categories = new[] { "making" }, regions };
        string id = await Import("batch-0001", Item(null, "First listing text.", []));
        await Import("batch-0002", Item(id, "Second listing text.", ["Shanghai"]));

        var (status, body) = await Get(site, $"/api/v1/capabilities/{id}?version=1");
        Assert.True(status == HttpStatusCode.OK, body);
        Assert.Equal("First listing text.", JsonDocument.Parse(body).RootElement.GetProperty("description").GetString());
        Assert.Contains("Second listing text.", (await Get(site, $"/capabilities/{id}")).Body);
        Assert.Contains("First listing text.", (await Get(site, $"/capabilities/{id}?version=1")).Body);
        Assert.Equal("version_not_found", Error((await Get(site, $"/api/v1/capabilities/{id}?version=99")).Body));
        Assert.Equal("profile_not_found", Error((await Get(site, $"/api/v1/capabilities/{id}?version=1&profile_id=p-1")).Body));
        // A continuation needs the snapshot hash of the body it continues.
        Assert.Equal("invalid_read_offset", Error((await Get(site, $"/api/v1/capabilities/{id}?version=1&read_offset=5")).Body));
        var call = await site.Http.PostAsync("/mcp", JsonContent(new { jsonrpc = "2.0", id = 1, method = "tools/call",
            @params = new { name = "get_service", arguments = new { service_id = id, card_version = 1 } } }));
        var text = JsonDocument.Parse(await call.Content.ReadAsStringAsync()).RootElement.GetProperty("result").GetProperty("content")[0].GetProperty("text").GetString()!;
        var fragment = JsonDocument.Parse(text).RootElement;
        Assert.Equal(1, fragment.GetProperty("card_version").GetInt32());
        Assert.Contains("First listing text.", fragment.GetProperty("body_text").GetString());

        int Total(string json) => JsonDocument.Parse(json).RootElement.GetProperty("total").GetInt32();
        Assert.Equal(1, Total((await Get(site, "/api/services?region=shanghai")).Body));
        Assert.Equal(0, Total((await Get(site, "/api/services?region=nowhere")).Body));
        var (refused, reason) = await Get(site, "/api/services?quantity=abc");
        Assert.Equal(HttpStatusCode.BadRequest, refused);
        Assert.Equal("catalog_need_invalid", Error(reason));
    }

    /// <summary>The need parser the search rests on: digits only, quantity from 1, delivery days from 0, a boolean callable filter, bounded text.</summary>
    [Theory]
    [InlineData("quantity", "0", false)]
    [InlineData("quantity", "-1", false)]
    [InlineData("quantity", "1000000001", false)]
    [InlineData("max_delivery_days", "0", true)]
    [InlineData("callable_now", "yes", false)]
    [InlineData("region", "81", false)]
    public void Need_filter_values_follow_the_need_rules(string field, string value, bool accepted)
    {
        if (field == "region") value = new string('r', int.Parse(value));
        var parse = () => CatalogNeed.Parse(name => name == field ? value : null);
        if (accepted) Assert.False(parse().Empty);
        else Assert.Equal(400, Assert.Throws<ApiFault>(parse).Status);
    }
}
