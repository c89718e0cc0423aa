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
}
