/*
 * Checks one moderation input, derives a stable hash of it, and posts a JSON request with a text
 * part and/or a base64 data-URL image part under a bearer key. The call runs under a 20-second
 * deadline linked to the caller's token, and the reply is accepted only with status 200, the same
 * URI, plain JSON and exactly one result. The parsed categories, scores and applied input types
 * are returned as ordinal-sorted read-only maps. The request and response buffers are zeroed once
 * the call ends, whatever its outcome.
 */
using System.Collections.ObjectModel;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace DaldeLio;

/// <summary>
/// Sends one text and/or image input to the moderation endpoint and returns its signals as given:
/// categories, scores and the input types each category was applied to. The signals are no
/// publication decision. The endpoint is the provider's unless a setting names another.
/// </summary>
public sealed class OpenAiModerationClassifier : IDisposable
{
    public const string Endpoint = "https://api.openai.com/v1/moderations";
    public const string Model = "omni-moderation-latest";
    private readonly HttpClient client; private readonly bool owns; private readonly Uri endpoint;
    /// <summary>
    /// A null endpoint falls back to the public constant; a relative or malformed endpoint makes
    /// the constructor throw.
    /// </summary>
    private OpenAiModerationClassifier(HttpClient c, bool owns, string? endpoint) { client = c; this.owns = owns; this.endpoint = new Uri(endpoint ?? Endpoint, UriKind.Absolute); }
    public static OpenAiModerationClassifier CreateProduction(string? endpoint = null)
    {
        // Same transport limits as the task interpreter: no redirects, cookies or decompression,
        // one connection and a 20-second limit.
        var c = new HttpClient(new SocketsHttpHandler { AllowAutoRedirect = false, UseCookies = false, AutomaticDecompression = DecompressionMethods.None, MaxConnectionsPerServer = 1, ConnectTimeout = TimeSpan.FromSeconds(20), MaxResponseHeadersLength = 16 }) { Timeout = TimeSpan.FromSeconds(20) };
        return new(c, true, endpoint);
    }
    /// <summary>
    /// The caller keeps ownership of the given client, so Dispose leaves it open.
    /// </summary>
    internal static OpenAiModerationClassifier CreateForTests(HttpClient c, string? endpoint = null) => new(c, false, endpoint);

    public async Task<ModerationSignals> ClassifyAsync(ModerationInput input, Func<string> getKey, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(input);
        // The text must be non-null and at most 32,768 characters, and image bytes and MIME type
        // must come together. Empty text is allowed only with an image, so Text "" with no image
        // fails with status 400.
        if (input.Text is null || input.Text.Length > 32_768 || (input.ImageBytes is null) != (input.ImageMime is null) || (input.Text.Length == 0 && input.ImageBytes is null))
            throw OpenAiTaskInterpreter.Failure("intent_assist_image_required", 400);
        var imageHash = input.ImageBytes is null ? null : Convert.ToHexStringLower(SHA256.HashData(input.ImageBytes));
        // The hash covers the text and the image's SHA-256, not the raw bytes; with no image,
        // image_sha256 is serialized as null.
        var inputHash = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new { text = input.Text, image_sha256 = imageHash }))));
        // Declared outside the try so the outer finally can zero the request body even when
        // sending fails.
        byte[]? body = null;
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // ApiFault passes through unchanged, and a cancel from the caller's own token is rethrown
        // as is. A cancel from the 20-second deadline becomes intent_assist_timeout. Anything
        // else, including a throwing getKey, a parse error or a missing property, becomes
        // intent_assist_invalid_response.
        try
        {
            deadline.CancelAfter(TimeSpan.FromSeconds(20));
            var key = getKey();
            // The key must be 1 to 4096 characters of ASCII letters, digits, '-', '.' or '_'.
            if (string.IsNullOrWhiteSpace(key) || key.Length > 4096 || key.Any(c => !char.IsAsciiLetterOrDigit(c) && c is not ('-' or '.' or '_')))
                throw OpenAiTaskInterpreter.Failure("intent_assist_auth_required");
            var parts = new List<object>();
            if (input.Text.Length > 0) parts.Add(new { type = "text", text = input.Text });
            if (input.ImageBytes is not null) parts.Add(new { type = "image_url", image_url = new { url = "data:" + input.ImageMime + ";base64," + Convert.ToBase64String(input.ImageBytes) } });
            body = JsonSerializer.SerializeToUtf8Bytes(new { model = Model, input = parts });
            using var request = new HttpRequestMessage(HttpMethod.Post, endpoint) { Content = new ByteArrayContent(body) };
            request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", key);
            // Only the headers are awaited here; the body is read afterwards under the same
            // deadline.
            using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, deadline.Token);
            if ((int)response.StatusCode is 401 or 403) throw OpenAiTaskInterpreter.Failure("intent_assist_auth_required");
            if ((int)response.StatusCode == 429) throw OpenAiTaskInterpreter.Failure("intent_assist_rate_limited", 429);
            if ((int)response.StatusCode != 200) throw OpenAiTaskInterpreter.Failure("intent_assist_provider_unavailable");
            // The && binds first, so a missing RequestMessage skips only the URI check. A
            // different final URI, a non-JSON media type or any content encoding is refused.
            if (response.RequestMessage?.RequestUri is { } uri && uri != endpoint || response.Content.Headers.ContentType?.MediaType != "application/json" || response.Content.Headers.ContentEncoding.Any()) throw OpenAiTaskInterpreter.Failure("intent_assist_invalid_response");
            var responseBody = await OpenAiTaskInterpreter.ReadBounded(response, deadline.Token);
            try
            {
                using var document = JsonDocument.Parse(responseBody);
                var root = document.RootElement;
                IntentAssistContract.Duplicates(root);
                // The model is taken from the reply, not from the requested constant.
                var model = root.GetProperty("model").GetString()!;
                // One input gives exactly one result; anything else is not a reply to this input.
                var results = root.GetProperty("results").EnumerateArray().ToArray();
                if (results.Length != 1) throw OpenAiTaskInterpreter.Failure("intent_assist_invalid_response");
                var result = results[0];
                var categories = new SortedDictionary<string, bool?>(StringComparer.Ordinal);
                // A category value that is not a JSON boolean is kept as null rather than refused.
                foreach (var c in result.GetProperty("categories").EnumerateObject()) categories[c.Name] = c.Value.ValueKind switch { JsonValueKind.True => true, JsonValueKind.False => false, _ => null };
                var scores = new SortedDictionary<string, double?>(StringComparer.Ordinal);
                // Scores and applied input types are optional; when absent they stay empty maps.
                if (result.TryGetProperty("category_scores", out var scoreNode))
                    foreach (var c in scoreNode.EnumerateObject()) scores[c.Name] = c.Value.ValueKind == JsonValueKind.Number ? c.Value.GetDouble() : null;
                var applied = new SortedDictionary<string, string[]>(StringComparer.Ordinal);
                if (result.TryGetProperty("category_applied_input_types", out var appliedNode))
                    foreach (var c in appliedNode.EnumerateObject()) applied[c.Name] = c.Value.ValueKind == JsonValueKind.Array ? c.Value.EnumerateArray().Select(x => x.GetString()!).ToArray() : [];
                // Flagged is null when the property is missing or not a boolean.
                bool? flagged = result.TryGetProperty("flagged", out var f) && f.ValueKind is JsonValueKind.True or JsonValueKind.False ? f.GetBoolean() : null;
                return new ModerationSignals("openai", model, flagged, new ReadOnlyDictionary<string, bool?>(categories), new ReadOnlyDictionary<string, double?>(scores),
                    new ReadOnlyDictionary<string, string[]>(applied), inputHash, imageHash);
            }
            finally { CryptographicOperations.ZeroMemory(responseBody); }
        }
        catch (ApiFault) { throw; }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (OperationCanceledException) { throw OpenAiTaskInterpreter.Failure("intent_assist_timeout"); }
        catch { throw OpenAiTaskInterpreter.Failure("intent_assist_invalid_response"); }
        finally { if (body is not null) CryptographicOperations.ZeroMemory(body); }
    }
    /// <summary>
    /// Only the client built by CreateProduction is disposed here.
    /// </summary>
    public void Dispose() { if (owns) client.Dispose(); }
}
