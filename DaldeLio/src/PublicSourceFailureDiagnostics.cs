/*
 * Turns a failed source read's exception into a compact record built only from allowlisted type
 * names, enum names and fixed category strings, with no messages. Capture walks the InnerException
 * chain, keeping one observation per node plus the first transport codes found, then ranks them
 * into one category. Normalize re-applies the same allowlists and chain cap to an existing record.
 */
using System.Net.Http;
using System.Net.Sockets;

namespace DaldeLio;

public sealed record PublicSourceFailureDiagnostic(string SchemaVersion, string Category, int HResult, string HttpRequestError, string SocketErrorCode, string TlsCategory, string CertificateValidation, string GuardCode, SourceExceptionObservation[] Chain, bool ChainTruncated, bool UninspectedAggregateBranches);

public static class PublicSourceFailureDiagnostics
{
    public const string Schema = "pelnoro.source-failure-diagnostic.v1";
    /// <summary>
    /// Capture stops and Normalize truncates at this many observations, both then marking the
    /// record truncated.
    /// </summary>
    public const int MaxChain = 6;
    static readonly HashSet<string> Types = new(){"HttpRequestException","SocketException","AuthenticationException","TaskCanceledException","OperationCanceledException","IOException","ApiFault","AggregateException","Exception","other_exception"};
    static readonly HashSet<string> Categories = new(){"dns","connection","socket_access_denied","socket","tls","source_policy","http_transport","io_unknown","unknown"};
    static readonly HashSet<string> Guards = new(){"source_private_address","source_url_invalid","source_redirect_invalid","source_redirect_limit"};

    /// <summary>
    /// An undefined value, such as an out-of-range cast integer, yields "unknown" rather than a
    /// number.
    /// </summary>
    static string EnumName<T>(T value) where T : struct, Enum => Enum.IsDefined(value) ? value.ToString() : "unknown";
    static string Allowed(HashSet<string> values, string? value, string fallback) => value is not null && values.Contains(value) ? value : fallback;
    /// <summary>
    /// The round-trip comparison rejects numeric strings like "3" that Enum.TryParse accepts, so
    /// only canonical member names survive.
    /// </summary>
    static string EnumText<T>(string? value) where T : struct, Enum => value is not null && Enum.TryParse<T>(value, out var parsed) && Enum.IsDefined(parsed) && parsed.ToString() == value ? value : "unknown";
    /// <summary>
    /// TaskCanceledException must precede OperationCanceledException; "Exception" matches only the
    /// exact base type, so other subclasses report "other_exception".
    /// </summary>
    static string Type(Exception e) => e switch {HttpRequestException => "HttpRequestException", SocketException => "SocketException", System.Security.Authentication.AuthenticationException => "AuthenticationException", TaskCanceledException => "TaskCanceledException", OperationCanceledException => "OperationCanceledException", IOException => "IOException", ApiFault => "ApiFault", AggregateException => "AggregateException", Exception when e.GetType()==typeof(Exception) => "Exception", _=>"other_exception"};

    public static PublicSourceFailureDiagnostic Capture(Exception exception)
    {
        ArgumentNullException.ThrowIfNull(exception);
        // Reference equality stops the walk on a cyclic InnerException link even if a type
        // overrides Equals.
        var chain = new List<SourceExceptionObservation>(); var seen = new HashSet<Exception>(ReferenceEqualityComparer.Instance); Exception? current = exception;
        string category="unknown", socket="unknown", guard="unknown", tls="unknown"; bool aggregate=false;
        // Only InnerException is followed, so an AggregateException contributes just its first
        // inner exception.
        while (current is not null && chain.Count < MaxChain && seen.Add(current))
        {
            var http = current as HttpRequestException; var httpName = http is not null ? EnumName(http.HttpRequestError) : "unknown";
            var s = current as SocketException; var socketName = s is not null ? EnumName(s.SocketErrorCode) : "unknown";
            // The first meaningful HttpRequestError wins; the enum's own Unknown member is skipped
            // so an inner exception can still supply one.
            if (category=="unknown" && httpName is not ("unknown" or "Unknown")) category=httpName;
            if (socket=="unknown" && socketName!="unknown") socket=socketName;
            if (current is System.Security.Authentication.AuthenticationException) tls="authentication_failure";
            // A later allowlisted code overwrites an earlier one, so the innermost fault's code is
            // kept.
            if (current is ApiFault api && Guards.Contains(api.Code)) guard=api.Code;
            if (current is AggregateException ae && ae.InnerExceptions.Count > 1) aggregate=true;
            chain.Add(new(Type(current),current.HResult,httpName,socketName));
            current=current.InnerException;
        }
        if (tls=="unknown" && category=="SecureConnectionError") tls="secure_connection_failure";
        // Order: guard, TLS, access denied, DNS, connection, other socket codes, then HTTP or IO
        // presence. Example: NameResolutionError wrapping a ConnectionRefused socket error gives
        // "dns", since DNS is tested first.
        var normalizedCategory = guard!="unknown" ? "source_policy" : tls!="unknown" ? "tls" : socket=="AccessDenied" ? "socket_access_denied" : category=="NameResolutionError" || socket is "HostNotFound" or "TryAgain" or "NoData" ? "dns" : category=="ConnectionError" || socket is "ConnectionRefused" or "ConnectionAborted" or "ConnectionReset" or "HostUnreachable" or "NetworkUnreachable" or "NetworkDown" or "TimedOut" ? "connection" : socket!="unknown" ? "socket" : chain.Any(c=>c.Type=="HttpRequestException") ? "http_transport" : chain.Any(c=>c.Type=="IOException") ? "io_unknown" : "unknown";
        // ChainTruncated is true whenever an exception was still pending, covering both the cap
        // and a repeated exception.
        return new(Schema, normalizedCategory, exception.HResult, category, socket, tls, "unknown", guard, chain.ToArray(), current is not null, aggregate);
    }

    public static PublicSourceFailureDiagnostic Normalize(PublicSourceFailureDiagnostic diagnostic)
    {
        // Take runs before the null filter, so null entries count toward the cap.
        var chain = (diagnostic.Chain ?? []).Take(MaxChain).Where(n => n is not null).Select(n => new SourceExceptionObservation(Allowed(Types, n.Type, "other_exception"), n.HResult, EnumText<HttpRequestError>(n.HttpRequestError), EnumText<SocketError>(n.SocketErrorCode))).ToArray();
        // ChainTruncated is also set when the incoming chain exceeded the cap.
        return new(Schema, Allowed(Categories, diagnostic.Category, "unknown"), diagnostic.HResult, EnumText<HttpRequestError>(diagnostic.HttpRequestError), EnumText<SocketError>(diagnostic.SocketErrorCode), diagnostic.TlsCategory is "authentication_failure" or "secure_connection_failure" ? diagnostic.TlsCategory : "unknown", "unknown", Allowed(Guards, diagnostic.GuardCode, "unknown"), chain, diagnostic.ChainTruncated || (diagnostic.Chain?.Length ?? 0) > MaxChain, diagnostic.UninspectedAggregateBranches);
    }
}
