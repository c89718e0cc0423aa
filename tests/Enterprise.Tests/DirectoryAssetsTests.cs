using System.Text.RegularExpressions;
using Xunit;

namespace Enterprise.Tests;

/// <summary>The built site serves the scripts and styles its pages link as /assets/NAME from wwwroot.</summary>
public class DirectoryAssetsTests
{
    [Fact]
    public async Task A_page_linked_stylesheet_is_served_from_wwwroot()
    {
        await using var site = new DirectoryStartTests.Site();
        await site.Ready();
        Assert.Contains("/assets/site.css", await site.Http.GetStringAsync("/about"));
        using var css = await site.Http.GetAsync("/assets/site.css?v=sphere-2");
        Assert.Equal(200, (int)css.StatusCode);
        Assert.Equal("text/css", css.Content.Headers.ContentType?.MediaType);
    }

    /// <summary>
    /// The modules that share the account client import it by the URL the pages load it from, so the browser runs one
    /// instance: the account panel binds its forms once (two instances sent every e-mail code request twice) and a key
    /// the panel resumes signs the editors' requests.
    /// </summary>
    [Fact]
    public async Task Modules_import_the_account_client_by_the_url_the_pages_load()
    {
        await using var site = new DirectoryStartTests.Site();
        await site.Ready();
        string loaded = Regex.Match(await site.Http.GetStringAsync("/catalog-editor"), "/assets/(intent-account-client\\.mjs\\?v=[^']+)'").Groups[1].Value;
        Assert.NotEmpty(loaded);
        foreach (var module in new[] { "lightweight-catalog", "catalog-source-editor", "workspace-card-context" })
            Assert.Contains($"from './{loaded}'", await site.Http.GetStringAsync($"/assets/{module}.mjs"));
    }
}
