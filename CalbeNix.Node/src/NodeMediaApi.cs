/*
 * Maps read-only media endpoints: discovery, usage, a contract description, and grant-scoped list,
 * validate, preview and original reads. Every token-bearing route first goes through ReadToken,
 * which sets private cache headers, checks the relay scope and refuses query strings or bodies.
 * Grant routes are checked once in Media and again inside MediaResult.ExecuteAsync, which lists
 * the source, filters it and writes metadata or the original bytes. A NodeFault raised during
 * execution is written as a JSON error, or the connection is aborted if the response has already
 * started.
 */
using System.Runtime.Versioning;

namespace CalbeNix.Node;

[SupportedOSPlatform("windows")]
internal static partial class NodeMediaApi
{
    internal static void Map(WebApplication app, PrivateNodeRoot root, NodeAccessStore access, NodeWorkStore work, Func<HttpMessageHandler?>? testTransport)
    {
        // One reader instance is shared by every route and every request.
        NodeMediaRead reader = new(root, access, work, testTransport);
        app.MapGet("/node/v1/media", (HttpContext c) => Results.Json(reader.Discover(ReadToken(c), null), NodeJson.Options));
        app.MapGet("/node/v1/media/after/{cursor}", (HttpContext c, string cursor) => Results.Json(reader.Discover(ReadToken(c), cursor), NodeJson.Options));
        app.MapGet("/node/v1/media/grants/{grantId}/usage", (HttpContext c, string grantId) => Results.Json(reader.Usage(ReadToken(c), grantId), NodeJson.Options));
        // List and validate pass no resource and version 0. Only preview and original name a
        // resource, and the long route constraint rejects non-numeric versions before Media runs.
        app.MapGet("/node/v1/media/grants/{grantId}/list", (HttpContext c, string grantId) => Media(c, grantId, null, 0, "list"));
        app.MapGet("/node/v1/media/grants/{grantId}/validate", (HttpContext c, string grantId) => Media(c, grantId, null, 0, "validate"));
        app.MapGet("/node/v1/media/grants/{grantId}/resources/{id}/versions/{version:long}/preview", (HttpContext c, string grantId, string id, long version) => Media(c, grantId, id, version, "preview"));
        app.MapGet("/node/v1/media/grants/{grantId}/resources/{id}/versions/{version:long}/original", (HttpContext c, string grantId, string id, long version) => Media(c, grantId, id, version, "original"));
        // Returns a fixed description of the media contract and reads no token.
        app.MapGet("/node/v1/media/contract", () => Results.Json(new
        {
            service = NodeMediaContract.ServiceId,
            version = NodeMediaContract.ServiceVersion,
            action = NodeMediaContract.Action,
            authority = "original Node identity plus owner-bound media Grant and current reference source grant",
            contract = "GET /node/v1/media; follow next via /node/v1/media/after/{cursor}",
            page_limit = 1048576,
            existence_oracle = "metadata_only",
            content_type_authority = "unknown",
            content_disposition_guarantee = false,
            mutation = false,
            redirects = false,
            destination = "fixed owner-local reference; callers cannot select URL/path/credential",
            retries = 0,
            failure_accounting = "one pre-I/O Grant use; failures not refunded; metadata does not consume file uses",
            scope = "same Node persistent payload budgets and four payload slots; local-only integration, no relay scope expansion"
        }, NodeJson.Options));

        // Validates the resource, runs the grant check with the original flag set for original
        // reads, and defers all I/O to MediaResult. For list and validate the resource is null, so
        // the result's id is null too.
        IResult Media(HttpContext c, string grant, string? resource, long version, string mode)
        {
            string token = ReadToken(c);
            // A named resource must be a valid media id with a version of at least 1.
            if (resource is not null && (!NodeMediaContract.ResourceId(resource) || version < 1)) throw new NodeFault(400, "media_resource_id_invalid", "需要清单内的资源ID和正数版本。", false, "修正请求后再试。");
            (ManagementGrant Grant, NodeMediaBinding Binding) scope = reader.Check(token, grant, resource, mode == "original");
            return new MediaResult(reader, token, grant, resource!, version, mode, scope.Binding);
        }
    }

    /// <summary>
    /// Marks the response as per-caller and uncacheable, varying on Authorization, and forbids
    /// content sniffing.
    /// </summary>
    internal static void Private(HttpContext c)
    {
        c.Response.Headers.CacheControl = "private, no-store";
        c.Response.Headers.Pragma = "no-cache";
        c.Response.Headers.Vary = "Authorization";
        c.Response.Headers.XContentTypeOptions = "nosniff";
    }

    private static async Task Error(HttpContext c, NodeFault fault)
    {
        // Once headers are sent the status cannot change, so the connection is aborted instead of
        // writing a second body.
        if (c.Response.HasStarted) { c.Abort(); return; }
        c.Response.Clear();
        Private(c);
        // Each error carries a fresh 32-hex-digit id from Guid.NewGuid.
        await Results.Json(new NodeError(fault.Code, fault.SafeMessage, false, fault.NextAction, Guid.NewGuid().ToString("N")), NodeJson.Options, statusCode: fault.Status).ExecuteAsync(c);
    }

    private sealed partial class MediaResult : IResult
    {
        /// <summary>
        /// Holds the request state captured in Media, so the checks can be repeated when the result
        /// executes.
        /// </summary>
        private NodeMediaRead reader;
        private string token;
        private string grantId;
        private string id;
        private long version;
        private string mode;
        private NodeMediaBinding binding;

        public MediaResult(NodeMediaRead reader, string token, string grantId, string id, long version, string mode, NodeMediaBinding binding)
        {
            this.reader = reader;
            this.token = token;
            this.grantId = grantId;
            this.id = id;
            this.version = version;
            this.mode = mode;
            this.binding = binding;
        }

        /// <summary>
        /// The source is listed under the grant's transfer session; list and validate answer
        /// metadata, preview answers the source's metadata view, and original streams the checked
        /// bytes after the one consuming authorization.
        /// </summary>
        public async Task ExecuteAsync(HttpContext c)
        {
            try
            {
                // Re-checks the binding at execution time. The resource id is passed only for
                // original reads.
                reader.Guard(token, grantId, binding, mode == "original" ? id : null);
                // Run again to obtain the grant, whose ObjectScope filters the listed items.
                var (grant, _) = reader.Check(token, grantId);
                using var source = reader.Source(binding);
                var session = reader.Transfer(token, grantId, binding, id);
                var index = await source.ListAsync(session, c.RequestAborted);
                // The listing must match the binding before any item is used.
                NodeMediaRead.CheckSource(index, binding);
                if (mode is "list" or "validate")
                {
                    // Only items whose ResourceId appears in the grant's scope, compared
                    // ordinally, are returned.
                    var items = index.Items.Where(x => grant.ObjectScope.Contains(x.ResourceId, StringComparer.Ordinal)).ToArray();
                    object body = mode == "list"
                        ? new NodeMediaIndex("1", grantId, index.GrantRevision, items)
                        : new { grant_id = grantId, source_grant_revision = index.GrantRevision, valid = true, items = items.Length };
                    await Results.Json(body, NodeJson.Options).ExecuteAsync(c);
                    return;
                }
                var view = NodeMediaRead.Selected(index, binding, id, version);
                // Preview and original hold a payload slot until the method returns.
                using var payload = reader.EnterPayload();
                if (mode == "preview")
                {
                    var preview = await source.PreviewAsync(session, view, index.GrantRevision, c.RequestAborted);
                    await Results.Json(new { grant_id = grantId, resource = view, source = preview }, NodeJson.Options).ExecuteAsync(c);
                    return;
                }
                // The grant use is consumed before the bytes are read, so a read that fails
                // afterwards has still spent it.
                reader.Consume(token, grantId, id);
                var bytes = await source.ReadOriginalAsync(session, view, index.GrantRevision, c.RequestAborted);
                try
                {
                    // A last guard runs after the read but before any byte is written.
                    reader.Guard(token, grantId, binding, id);
                    c.Response.ContentType = "application/octet-stream";
                    // Media has already limited the id to "media-" plus hex, so it cannot break
                    // the quoted filename. Any type other than image/png gets .jpg.
                    c.Response.Headers.ContentDisposition = "attachment; filename=\"" + id + (view.MediaType == "image/png" ? ".png" : ".jpg") + "\"";
                    c.Response.Headers.ContentSecurityPolicy = "default-src 'none'; sandbox";
                    c.Response.ContentLength = bytes.Length;
                    await c.Response.Body.WriteAsync(bytes, c.RequestAborted);
                }
                finally { System.Security.Cryptography.CryptographicOperations.ZeroMemory(bytes); }
            }
            catch (NodeFault fault) { await Error(c, fault); }
        }
    }

    /// <summary>
    /// Private headers are set first, so they also apply to requests rejected below.
    /// </summary>
    internal static string ReadToken(HttpContext c)
    {
        Private(c);
        NodeRelayScope.Assert(c, NodeMediaContract.ServiceId, NodeMediaContract.ServiceVersion, NodeMediaContract.Action);
        string token = NodeApi.BusinessToken(c);
        // Only the path and token are accepted: a query string, a declared length, a
        // Transfer-Encoding header or a body the server detects all fail.
        if (c.Request.QueryString.HasValue || c.Request.ContentLength > 0 || c.Request.Headers.ContainsKey("Transfer-Encoding") || c.Features.Get<Microsoft.AspNetCore.Http.Features.IHttpRequestBodyDetectionFeature>()?.CanHaveBody == true)
        {
            throw new NodeFault(400, "media_request_invalid", "媒体读取只接受既有授权和资源标识，不接受路径、URL或正文。", false, "修正请求后再试。");
        }
        return token;
    }
}
