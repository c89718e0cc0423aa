/*
 * Turns request headers into labelled attribution data: a user agent becomes a confidence level
 * and basis, and ref/ticket values each become a value plus a state.
 */
using System.Security.Cryptography; using System.Security.Cryptography.X509Certificates;
using System.Text; using System.Text.Json; using System.Text.RegularExpressions;
namespace DaldeLio;
public sealed record GrowthAgent(string Confidence,string Basis){
    public static GrowthAgent Unknown=>new("unknown","none");
    public static GrowthAgent FromUserAgent(string? userAgent){
        if(string.IsNullOrEmpty(userAgent))return Unknown;
        // Crawler markers are checked before agent markers, so a user agent containing both
        // "Googlebot" and "agent" is labelled a crawler.
        if(new[]{"GPTBot","Googlebot","bingbot","crawler","spider"}.Any(s=>userAgent.Contains(s,StringComparison.OrdinalIgnoreCase)))return new("crawler","crawler_ua");
        if(!new[]{"ChatGPT","Claude","Anthropic","agent","MCP"}.Any(s=>userAgent.Contains(s,StringComparison.OrdinalIgnoreCase)))return Unknown;
        return new("declared_agent","ua_claim");
    }
}
public sealed record GrowthCorrelation(string? Ref,string? Ticket,string RefState,string TicketState){
    public static GrowthCorrelation Parse(IEnumerable<string?>? refs,IEnumerable<string?>? tickets){
        var r=One(refs);var t=One(tickets);return new(r.Value,t.Value,r.State,t.State);
    }
    internal static (string? Value,string State)One(IEnumerable<string?>? values)
    {
        // Taking at most two is enough to tell none, one and several apart without enumerating the
        // whole sequence.
        var a=(values?.Take(2)??[]).ToArray();
        if(a.Length==0)return(null,"missing");if(a.Length>1)return(null,"duplicate");
        // A single value failing Label is dropped, leaving only the "unusable" state.
        return GrowthTelemetryStore.Label(a[0])?(a[0],"present"):(null,"unusable");
    }
}
