/*
 * Runs a read-only preview bridge over the normal pipeline. When it is enabled, a middleware
 * accepts loopback GET requests that carry a base header, a nonce and an HMAC proof keyed by a
 * credential file, and it answers 403 to any other request that carries one of those headers. An
 * accepted request runs the rest of the pipeline inside an AsyncLocal scope holding the public
 * base, while the response is captured in a size-bounded buffer. The captured bytes are then
 * hashed and signed into a response proof before they reach the client. The static helpers read
 * that scope, so links, guides and write switches follow the public base for the current request
 * only.
 */
namespace DaldeLio;
using System.Text;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Primitives;
using CalbeNix.Shared;

public static class PreviewDirectoryRead
{
    /// <summary>
    /// Per-async-flow scope. Only the middleware sets it, and it is restored in a finally block, so
    /// concurrent requests never see each other's base.
    /// </summary>
    static readonly AsyncLocal<ReadScope?> current = new();
    public static bool Active => current.Value is not null;
    public static string Prefix => current.Value?.Prefix ?? "";
    public static string Base(string normal) => current.Value?.Base ?? normal;
    public static string? PairingEntry => current.Value is { } scope ? scope.Base[..^"/directory".Length] + "/use/pair" : null;
    /// <summary>
    /// This is true only for bases accepted by the relay-endpoint branch of ValidBase; tunnel-host
    /// bases give false.
    /// </summary>
    public static bool UsesBrowserHandshake => current.Value is { } scope && RelayAddress.ParseEndpoint(scope.Base[..^"/directory".Length], out _, out _, out _);
    public static string? ClientConnectionEntry => current.Value is { } scope ? scope.Base[..^"/directory".Length] + (UsesBrowserHandshake ? "/use/connect" : "/use/pair") : null;
    /// <summary>
    /// A caller's write switch is forced off whenever a preview scope is active.
    /// </summary>
    public static bool Writes(bool normal) => !Active && normal;
    /// <summary>
    /// For example, prefix /directory and path /api/services give /directory/api/services.
    /// </summary>
    public static string Local(string path) => current.Value is not { } scope ? path : scope.Prefix + path;
    public static string PublicGuide(string origin) => $$"""
        PELNORO public read-only Node bridge
        Origin: {{Base(origin)}}
        Instance accounts_enabled: false
        Instance writing_enabled: false
        Public writes enabled: false.
        Only the explicitly allowed public HTTP GET routes are available here. Browse current public cards with GET /api/services, GET /api/v1/sphere/regions, GET /api/v1/sphere/search?q=public-keywords and the returned stable continuation. GET /api/v1/capabilities/{id}?version=N reads a fixed public version; preserve profile and bounded-read continuation.
        Read the same public card in /en/capabilities/{id}?version=N or /zh/capabilities/{id}?version=N. Intent Card Schema is readable at GET /api/v1/intent-card/schema. Prefix relative paths with the Origin above; canonical record JSON and signed bytes are not rewritten.
        There is no MCP endpoint, account login, private need/research/mailbox/Feed, POST semantic search, validation or publishing through this bridge. Use the original website separately for authorized private actions. Never send credentials, private task text, files or identity material to this public reader. A bridge view grants no installation, execution, recipient or payment permission.

        """;
    sealed record ReadScope(string Base)
    {
        /// <summary>
        /// This is the path part of the base, such as /directory, and it serves both as PathBase
        /// and as the HtmlLinks prefix.
        /// </summary>
        internal string Prefix => new Uri(Base).AbsolutePath;
    }

    /// <summary>
    /// A memory buffer that throws IOException before any write that would push Length past
    /// maximum, so an oversized response aborts instead of growing.
    /// </summary>
    sealed class BoundedBody(int maximum) : MemoryStream
    {
        void Check(int count)
        {
            if (Length + count > maximum) throw new IOException("preview_response_limit");
        }
        public override void Write(byte[] buffer, int offset, int count)
        { Check(count); base.Write(buffer, offset, count); }
        public override void Write(ReadOnlySpan<byte> buffer)
        { Check(buffer.Length); base.Write(buffer); }
        public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken token)
        { Check(count); return base.WriteAsync(buffer, offset, count, token); }
        public override ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken token = default)
        { Check(buffer.Length); return base.WriteAsync(buffer, token); }
    }

    /// <summary>
    /// Sends everything written to the response, including SendFileAsync output, into the given
    /// stream instead of the connection. Starting the response and disabling buffering do nothing
    /// here.
    /// </summary>
    sealed class BufferedFeature : Microsoft.AspNetCore.Http.Features.IHttpResponseBodyFeature
    {
        readonly Stream stream;
        public BufferedFeature(Stream stream)
        {
            this.stream = stream;
            // leaveOpen keeps the capture stream alive after the writer completes, because the
            // middleware still reads it with ToArray.
            Writer = System.IO.Pipelines.PipeWriter.Create(stream,
                new(leaveOpen: true));
        }
        public Stream Stream => stream;
        public System.IO.Pipelines.PipeWriter Writer { get; }
        public void DisableBuffering() {}
        public Task StartAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;
        public Task CompleteAsync() => Writer.FlushAsync().AsTask();
        public async Task SendFileAsync(string path, long offset, long? count,
            CancellationToken token = default)
        {
            using var file = File.OpenRead(path);
            file.Position = offset;
            // A null count means everything from offset to the end of the file.
            var remaining = count ?? file.Length - offset;
            var buffer = new byte[8192];
            while (remaining > 0)
            {
                // Each chunk is at most 8192 bytes, so the cast to int cannot overflow.
                var size = await file.ReadAsync(buffer.AsMemory(0, (int)long.Min(buffer.Length, remaining)), token);
                // Stops at end of file if count asked for more bytes than the file holds.
                if (size == 0) break;
                await stream.WriteAsync(buffer.AsMemory(0, size), token);
                remaining -= size;
            }
        }
    }

    public static void Configure(Microsoft.AspNetCore.Builder.WebApplication app, Microsoft.Extensions.Configuration.IConfiguration config, string origin)
    {
        // When the bridge is disabled, key stays null and every request carrying a preview header
        // is denied.
        var enabled = config.GetValue("Directory:PreviewReadBridgeEnabled", false);
        byte[]? key = null;
        if (enabled)
        {
            if (!Uri.TryCreate(origin, UriKind.Absolute, out var local) ||
                !local.IsLoopback || local.Scheme != Uri.UriSchemeHttp)
                throw new InvalidOperationException("Preview bridge requires a local HTTP directory.");
            var path = config["Directory:PreviewReadBridgeCredentialPath"];
            // The credential path must be absolute and must not be a reparse point such as a
            // symlink or junction.
            if (path is null || !Path.IsPathFullyQualified(path) ||
                (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
                throw new InvalidOperationException("Preview bridge requires its owner-local credential file.");
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            if (stream.Length != 64)
                throw new InvalidOperationException("Invalid preview bridge credential.");
            key = new byte[64];
            stream.ReadExactly(key);
            // Each byte must be ASCII 0-9 or lowercase a-f, so uppercase hex is rejected. The 64
            // text bytes themselves are used as the HMAC key without hex decoding.
            if (key.Any(static value => value is < 48 or > 57 and < 97 or > 102))
                throw new InvalidOperationException("Invalid preview bridge credential.");
        }
        app.Use(async (context, next) =>
        {
            var rawBase = context.Request.Headers["X-PelnoRo-Preview-Base"];
            var rawProof = context.Request.Headers["X-PelnoRo-Preview-Request"];
            var rawNonce = context.Request.Headers["X-PelnoRo-Preview-Nonce"];
            // Requests with none of the three headers pass through untouched. Sending even one of
            // them commits the request to full validation.
            if (rawBase.Count == 0 && rawProof.Count == 0 && rawNonce.Count == 0)
            {
                await next();
                return;
            }
            // A header that is repeated becomes null here and then fails validation.
            string? value = rawBase.Count == 1 ? rawBase[0] : null;
            string? proof = rawProof.Count == 1 ? rawProof[0] : null;
            string? nonce = rawNonce.Count == 1 ? rawNonce[0] : null;
            // Every condition must hold. The proof is checked in constant time against the HMAC of
            // the nonce, the base, GET and the encoded path and query, joined by newlines under
            // the request domain label. A 64-character proof matches the length of the lowercase
            // hex of a SHA-256 MAC.
            var allowed = enabled && key is not null && context.Connection.RemoteIpAddress is { } remote &&
                System.Net.IPAddress.IsLoopback(remote) && proof?.Length == 64 &&
                nonce is { Length: 32 } && nonce.All(char.IsAsciiHexDigit) && ValidBase(value) &&
                context.Request.Method == HttpMethods.Get && Allowed(context.Request.Path) &&
                CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(proof),
                    Encoding.ASCII.GetBytes(Mac("PelnoRo preview request v1", $"{nonce}\n{value}\n{HttpMethods.Get}\n{context.Request.GetEncodedPathAndQuery()}")));
            if (!allowed)
            {
                context.Response.StatusCode = StatusCodes.Status403Forbidden;
                await context.Response.WriteAsJsonAsync(new { error = "preview_bridge_denied" });
                return;
            }
            var previous = current.Value;
            // value cannot be null here, because ValidBase rejected null.
            current.Value = new(value!);
            // Setting PathBase makes URLs that the app generates include the base path.
            context.Request.PathBase = current.Value.Prefix;
            var original = context.Features.Get<Microsoft.AspNetCore.Http.Features.IHttpResponseBodyFeature>()!;
            // The response size limit depends on the request path and comes from
            // PublicDirectoryRoutes.
            using var capture = new BoundedBody(
                PublicDirectoryRoutes.MaximumResponseBytes(context.Request.Path.Value ?? ""));
            try
            {
                var buffered = new BufferedFeature(capture);
                context.Features.Set<Microsoft.AspNetCore.Http.Features.IHttpResponseBodyFeature>(buffered);
                await next();
                // Flushing moves bytes written through the PipeWriter into capture before ToArray
                // reads it.
                await buffered.Writer.FlushAsync(context.RequestAborted);
                var bytes = capture.ToArray();
                // A missing content type is signed as application/octet-stream, so a verifier must
                // apply the same default.
                var contentType = context.Response.ContentType ?? "application/octet-stream";
                var digest = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
                // The original body feature is restored before the proof headers and body are
                // written, so the output goes to the real connection. The headers are set while
                // the response is still unstarted.
                context.Features.Set(original);
                context.Response.Headers["X-PelnoRo-Preview-Nonce"] = nonce;
                context.Response.Headers["X-PelnoRo-Preview-Proof"] = Mac("PelnoRo preview response v1",
                    $"{nonce}\n{value}\n{context.Response.StatusCode}\n{contentType}\n{digest}");
                context.Response.ContentLength = bytes.Length;
                await original.Stream.WriteAsync(bytes, context.RequestAborted);
            }
            finally
            {
                // This also runs when the pipeline throws, for example on preview_response_limit.
                // The exception propagates to outer middleware with the original feature and scope
                // restored.
                context.Features.Set(original);
                current.Value = previous;
            }
            // HMAC-SHA256 over the domain label, a newline and the message, in lowercase hex. The
            // separate request and response labels keep a proof of one kind from being accepted as
            // the other.
            string Mac(string domain, string message) =>
                Convert.ToHexString(HMACSHA256.HashData(key!, Encoding.UTF8.GetBytes(domain + "\n" + message))).ToLowerInvariant();
        });
    }

    public static bool ValidBase(string? value)
    {
        if (value is null) return false;
        // First accepted form: a relay endpoint followed by /directory.
        if (value.EndsWith("/directory", StringComparison.Ordinal) &&
            RelayAddress.ParseEndpoint(value[..^"/directory".Length], out _, out _, out _))
            return true;
        // Second form: https on port 443, a subdomain under the tunnel suffix, no user info, query
        // or fragment, and a path of exactly /directory. The raw string must also equal its
        // canonical form, so an explicit :443 or an uppercase host fails.
        return Uri.TryCreate(value, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps && uri.Port == 443 &&
            uri.Host.EndsWith(".trycloudflare.com", StringComparison.Ordinal) && uri.Host != "trycloudflare.com" &&
            uri.UserInfo == "" && uri.AbsolutePath == "/directory" && uri.Query == "" && uri.Fragment == "" &&
            value == uri.GetLeftPart(UriPartial.Authority) + "/directory";
    }
    public static bool Allowed(string path) => PublicDirectoryRoutes.Allowed(path, HttpMethods.Get);

    /// <summary>
    /// Outside a preview scope the HTML is returned unchanged. Inside one, root-relative href, src
    /// and action values in every tag get the scope prefix.
    /// </summary>
    public static string HtmlLinks(string html)
    {
        if (!Active) return html;
        var output = new StringBuilder(html.Length + 256);
        var offset = 0;
        while (offset < html.Length)
        {
            var start = html.IndexOf('<', offset);
            if (start < 0) { output.Append(html, offset, html.Length - offset); break; }
            output.Append(html, offset, start - offset);
            // quote tracks an open attribute quote, so a '>' inside a quoted value does not end
            // the tag.
            var end = start + 1; var quote = '\0';
            for (; end < html.Length; end++)
            {
                var character = html[end];
                if (quote != '\0') { if (character == quote) quote = '\0'; continue; }
                if (character is '"' or '\'') quote = character;
                else if (character == '>') break;
            }
            // A tag with no closing '>' is copied verbatim and the scan ends.
            if (end == html.Length) { output.Append(html, start, html.Length - start); break; }
            var tag = html[start..(end + 1)];
            var rewritten = new StringBuilder(tag.Length + 32);
            int position = 0, copied = 0;
            while (position < tag.Length)
            {
                // Tag names are read here too, but they have no '=' after them and are skipped at
                // the next check.
                if (!char.IsAsciiLetter(tag[position])) { position++; continue; }
                var nameStart = position;
                while (position < tag.Length && (char.IsAsciiLetterOrDigit(tag[position]) || tag[position] is '-' or ':')) position++;
                var attribute = tag[nameStart..position];
                while (position < tag.Length && char.IsWhiteSpace(tag[position])) position++;
                // Bare attributes have no value and are skipped.
                if (position >= tag.Length || tag[position] != '=') continue;
                position++;
                while (position < tag.Length && char.IsWhiteSpace(tag[position])) position++;
                // Unquoted values are left as they are.
                if (position >= tag.Length || tag[position] is not ('"' or '\'')) continue;
                var delimiter = tag[position++];
                var valueStart = position;
                while (position < tag.Length && tag[position] != delimiter) position++;
                // An unclosed value stops attribute scanning, and the rest of the tag is copied
                // unchanged below.
                if (position >= tag.Length) break;
                // Only root-relative values qualify, meaning a leading '/' not followed by another
                // '/'. With prefix /directory, href="/en/x" becomes href="/directory/en/x", "/"
                // becomes "/directory/", and "//host/x" stays unchanged.
                if (attribute is "href" or "src" or "action" && tag[valueStart] == '/' &&
                    (valueStart + 1 == position || tag[valueStart + 1] != '/'))
                {
                    // copied marks how much of the tag is already written. Text up to the value
                    // start goes first, then the prefix, then the value is copied later from
                    // valueStart.
                    rewritten.Append(tag, copied, valueStart - copied);
                    rewritten.Append(current.Value!.Prefix);
                    copied = valueStart;
                }
                // Steps past the closing delimiter.
                position++;
            }
            rewritten.Append(tag, copied, tag.Length - copied);
            output.Append(rewritten); offset = end + 1;
        }
        return output.ToString();
    }
}
