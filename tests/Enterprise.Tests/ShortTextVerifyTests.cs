/*
 * Checks that ShortTextServiceDefinition.Verify passes an outline whose marker matches the input,
 * and for one with another marker and fewer steps reports both reasons in order.
 */
using System.Text;
using CalbeNix.Fixture;
using CalbeNix.Node;
using Xunit;

namespace Enterprise.Tests;

public class ShortTextVerifyTests
{
    private static byte[] Utf8(string text) => Encoding.UTF8.GetBytes(text);

    [Fact]
    public void Verify_reports_marker_mismatch_and_passes_matching_outline()
    {
        var input = Utf8("""{"text":"make tea","marker":"m-1"}""");
        var good = ShortTextServiceDefinition.Verify(input, Utf8("""{"title":"Tea","summary":"s","steps":["a","b","c"],"marker":"m-1"}"""));
        var bad = ShortTextServiceDefinition.Verify(input, Utf8("""{"title":"Tea","summary":"s","steps":["a","b"],"marker":"other"}"""));
        Assert.True(good.Passed);
        // The failing outline has two steps against three in the passing one; here that is what
        // yields outline_limits.
        Assert.Equal(["marker_mismatch", "outline_limits"], bad.Reasons);
    }
}
