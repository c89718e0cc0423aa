/*
 * Enrolls this node's identity with a directory service, using a 64-character lowercase hex
 * invitation read from a local file. A first request obtains a challenge id, and a second sends
 * the public key with a proof signed from the directory address and that challenge. Both requests
 * go through Post, which applies a 10-second deadline and a 16 KiB response cap before parsing
 * JSON. Each reply must echo the node's owner id, and enrollment fails unless the directory
 * reports it as registered.
 */
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Runtime.Versioning;

namespace CalbeNix.Node;

[SupportedOSPlatform("windows")]
public static class LocalDirectoryEnrollment
{
    public static async Task Enroll(PrivateNodeRoot root, string directory, string invitationFile, CancellationToken ct = default)
    {
        NodeDirectorySyncStore.ValidateDirectory(directory);
        invitationFile = Path.GetFullPath(invitationFile);
        using var stream = new FileStream(invitationFile, FileMode.Open, FileAccess.Read, FileShare.Read);
        ExecutionArtifactCollector.ValidatePinnedLocalFile(stream, invitationFile);
        // The length is checked before reading, so ReadExactly below never runs past the end of
        // the file.
        if (stream.Length != 64) throw new NodeFault(422, "invalid_enrollment_invitation", "请选择原邀请文件。", false, "修正请求后再试。");
        var raw = new byte[64]; stream.ReadExactly(raw);
        var invitation = System.Text.Encoding.ASCII.GetString(raw);
        // Only lowercase hex is accepted, so an invitation containing 'A' is rejected.
        if (invitation.Any(c => !(c is >= '0' and <= '9' || c is >= 'a' and <= 'f'))) throw new NodeFault(422, "invalid_enrollment_invitation", "邀请无法核对。", false, "修正请求后再试。");
        using var http = new HttpClient(NodeDirectoryTransport.CreateHandler()) { BaseAddress = new Uri(directory), Timeout = TimeSpan.FromSeconds(10) };
        var challenge = await Post(http, "/api/v1/publishers/challenge", new { publisher_id = root.Identity.OwnerId, identity_fingerprint_sha256 = invitation }, ct);
        if (challenge.GetProperty("publisher_id").GetString() != root.Identity.OwnerId) throw new IOException("enrollment_identity_mismatch");
        // The same challenge id goes into both the enroll body and the signed proof.
        var id = challenge.GetProperty("challenge_id").GetString() ?? throw new IOException("enrollment_challenge_missing");
        var result = await Post(http, "/api/v1/publishers/enroll", new
        {
            publisher_id = root.Identity.OwnerId,
            public_key_pem = root.Identity.PublicKeyPem,
            identity_fingerprint_sha256 = invitation,
            challenge_id = id,
            proof_signature_pem = root.SignEnrollmentProof(directory, id)
        }, ct);
        if (result.GetProperty("publisher_id").GetString() != root.Identity.OwnerId || !result.GetProperty("registered").GetBoolean())
            throw new IOException("enrollment_not_confirmed");
    }

    internal static async Task<JsonElement> Post(HttpClient http, string path, object value, CancellationToken ct)
    {
        // The linked source cancels on the caller's token or after 10 seconds, and it also covers
        // reading the body, not just the headers.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        deadline.CancelAfter(TimeSpan.FromSeconds(10));
        using var body = new ByteArrayContent(JsonSerializer.SerializeToUtf8Bytes(value));
        body.Headers.ContentType = new MediaTypeHeaderValue("application/json");
        using var request = new HttpRequestMessage(HttpMethod.Post, path) { Content = body };
        // ResponseHeadersRead returns before the body is buffered, so the size checks below run
        // first.
        using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, deadline.Token);
        if (!response.IsSuccessStatusCode) throw new NodeFault((int)response.StatusCode, "enrollment_rejected", "普通登记未完成；不替换已有身份。", false, "修正请求后再试。");
        // A missing Content-Length skips this check and leaves the loop below to enforce the cap.
        if (response.Content.Headers.ContentLength is > 16 * 1024) throw new IOException("enrollment_response_large");
        await using var input = await response.Content.ReadAsStreamAsync(deadline.Token);
        using var received = new MemoryStream(); var buffer = new byte[2048]; int n;
        while ((n = await input.ReadAsync(buffer, deadline.Token)) != 0)
        {
            // This enforces the cap even when the declared length is absent or wrong: with 16384
            // bytes already held, one more byte throws.
            if (received.Length + n > 16 * 1024) throw new IOException("enrollment_response_large");
            received.Write(buffer, 0, n);
        }
        using var document = JsonDocument.Parse(received.ToArray());
        // Clone detaches the element from the document, which is disposed on return.
        return document.RootElement.Clone();
    }
}
