/*
 * Runs the directory's own start with --create-enrollment-invitation to write an invitation file
 * for one owner id, then sends the file's text as the identity fingerprint to the challenge
 * endpoint and enrolls a fresh P-256 key with a compact JWS proof over the challenge id. The first
 * test then uses the enrolled key to publish a signed service card and report a use, each behind a
 * bearer token bound to method, audience and body hash. The second test checks that a mismatched
 * proof is refused and that the invitation then enrolls exactly once. Each test owns its own Site,
 * and Invite must run before Enroll.
 */
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Xunit;
using static Enterprise.Tests.DirectoryStartTests;

namespace Enterprise.Tests;

/// <summary>
/// The node's local enrollment against the running directory: the invitation written by
/// --create-enrollment-invitation, the challenge, the proof as PrivateNodeRoot.SignEnrollmentProof
/// builds it, then a card signed with the enrolled key through the publication API and a use
/// reported for it.
/// </summary>
public class DirectoryEnrollmentTests
{
    /// <summary>
    /// Serves as the publisher id, the kid of every JWS header and the iss of every bearer token,
    /// so all signatures claim this one identity.
    /// </summary>
    const string Owner = "owner-0123456789abcdef";
    /// <summary>
    /// Base64url without padding, as compact JWS needs: bytes FB FF give standard "+/8=", which
    /// becomes "-_8".
    /// </summary>
    static string B64(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    /// <summary>
    /// Builds a compact JWS: header and payload go to UTF-8 JSON, each is base64url-encoded, and
    /// the two are joined by a dot.
    /// </summary>
    static string Jws(ECDsa key, object header, object payload)
    {
        string input = B64(JsonSerializer.SerializeToUtf8Bytes(header)) + "." + B64(JsonSerializer.SerializeToUtf8Bytes(payload));
        // The signature covers the ASCII header.payload text and is emitted as fixed-width r||s
        // (64 bytes for P-256), the ES256 form, not DER.
        return input + "." + B64(key.SignData(Encoding.ASCII.GetBytes(input), HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation));
    }

    /// <summary>
    /// Fails with the process output when the exit code is not 0, and returns the file text
    /// untrimmed, exactly as the directory wrote it.
    /// </summary>
    static async Task<string> Invite(Site site)
    {
        string file = Path.Combine(site.Data, "enrollment.invite");
        var (exit, output) = await Run(Start(site.Data, site.Port, "--create-enrollment-invitation", Owner, file));
        Assert.True(exit == 0, output);
        return File.ReadAllText(file);
    }

    /// <summary>
    /// A failed challenge is returned unchanged so the caller sees its status; otherwise the enroll
    /// response is returned without assertion, which lets callers expect a refusal.
    /// </summary>
    static async Task<HttpResponseMessage> Enroll(Site site, ECDsa key, string invitation)
    {
        var challenge = await site.Http.PostAsJsonAsync("/api/v1/publishers/challenge", new { publisher_id = Owner, identity_fingerprint_sha256 = invitation });
        if (!challenge.IsSuccessStatusCode) return challenge;
        string id = (await challenge.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("challenge_id").GetString()!;
        // The proof payload binds purpose, the directory origin on this site's port, the owner and
        // the challenge id, and it must be signed by the key whose SPKI PEM is offered.
        return await site.Http.PostAsJsonAsync("/api/v1/publishers/enroll", new
        {
            publisher_id = Owner, public_key_pem = key.ExportSubjectPublicKeyInfoPem(), identity_fingerprint_sha256 = invitation, challenge_id = id,
            proof_signature_pem = Jws(key, new { alg = "ES256", kid = Owner, typ = "osn-publisher-enrollment+jws" },
                new { purpose = "publisher-enrollment", directory = $"http://127.0.0.1:{site.Port}", publisher_id = Owner, challenge_id = id })
        });
    }

    [Fact]
    public async Task Invited_node_enrolls_and_its_signed_card_and_use_receipt_are_accepted()
    {
        await using var site = new Site();
        await site.Ready();
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // Invite is awaited first because the challenge needs the invitation text.
        var enrolled = await Enroll(site, key, await Invite(site));
        Assert.True(enrolled.IsSuccessStatusCode, await enrolled.Content.ReadAsStringAsync());
        Assert.True((await enrolled.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("registered").GetBoolean());

        // Second-precision UTC with a literal Z; the path is both the PUT target and the token's
        // aud.
        string now = DateTimeOffset.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'"), path = "/api/v1/services/csv-count";
        string record = Jws(key, new { alg = "ES256", typ = "service-card", kid = Owner }, new
        {
            issuer = Owner, issued_at = now, record = new
            {
                service_id = "csv-count", publisher_id = Owner, record_revision = 1, updated_at = now, service_version = "1", provider_id = Owner, execution_provider_id = Owner,
                work_id = (string?)null, title = "CSV row count", description = "Counts the rows of a CSV table.", input_summary = "A CSV table", output_summary = "Its row count as JSON", category = "development",
                execution_mode = "task_isolated", actions = new[] { "count" }, limitations = Array.Empty<string>(), pricing = new { mode = "free", unit = "task", amount = (object?)null, revision = 1,
                    includes = Array.Empty<string>(), excludes = Array.Empty<string>(), valid_until = (string?)null, formula_ref = (string?)null },
                public_page_url = $"http://127.0.0.1:{site.Port}/services/csv-count", data_recipients = Array.Empty<string>(), endpoint_ref = (string?)null, verification_policy_ref = (string?)null, verification_summary = "none"
            }
        });
        // expected_revision 0 marks the first publication. The body is serialized once so the
        // bytes sent are exactly the bytes hashed into body_sha256.
        byte[] body = JsonSerializer.SerializeToUtf8Bytes(new { expected_revision = 0, record_jws = record });
        // Shared by the card and receipt tokens; exp = at + 60 gives each token a 60-second
        // window.
        long at = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var put = new HttpRequestMessage(HttpMethod.Put, path) { Content = new ByteArrayContent(body) };
        put.Content.Headers.ContentType = new("application/json");
        put.Headers.Add("Idempotency-Key", "card-" + Guid.NewGuid().ToString("N"));
        // Each token carries a fresh jti, the full request URL as aud, the HTTP method, and the
        // lowercase hex SHA-256 of the exact body.
        put.Headers.TryAddWithoutValidation("Authorization", "Bearer " + Jws(key, new { alg = "ES256", kid = Owner, typ = "JWT" }, new
        {
            iss = Owner, jti = Guid.NewGuid().ToString("N"), aud = $"http://127.0.0.1:{site.Port}{path}", iat = at, exp = at + 60, method = "PUT",
            body_sha256 = Convert.ToHexStringLower(SHA256.HashData(body))
        }));
        var published = await site.Http.SendAsync(put);
        Assert.True(published.IsSuccessStatusCode, await published.Content.ReadAsStringAsync());
        // After publication the card reads back with 200 on the same path.
        Assert.Equal(HttpStatusCode.OK, (await site.Http.GetAsync(path)).StatusCode);

        // A completed use, posted as the node's directory sync posts it, signed with the same key;
        // the service's usage counts it and the read of its card.
        string receipts = "/api/services/csv-count/receipts";
        // One receipt body is shared by both posts below, so its receipt_id and hash are the same
        // in each.
        byte[] use = JsonSerializer.SerializeToUtf8Bytes(new { receipt_id = "use-" + Guid.NewGuid().ToString("N"), accepted_at = now, outcome = "succeeded",
            service_version = "1", category = "development", key = "self_test" });
        // A new HttpRequestMessage is built per call, since HttpClient refuses to send a message
        // twice; only the signing key varies, and the kid stays Owner.
        HttpRequestMessage Receipt(ECDsa signer)
        {
            var post = new HttpRequestMessage(HttpMethod.Post, receipts) { Content = new ByteArrayContent(use) };
            post.Content.Headers.ContentType = new("application/json");
            post.Headers.TryAddWithoutValidation("Authorization", "Bearer " + Jws(signer, new { alg = "ES256", kid = Owner, typ = "JWT" }, new
            {
                iss = Owner, jti = Guid.NewGuid().ToString("N"), aud = $"http://127.0.0.1:{site.Port}{receipts}", iat = at, exp = at + 60, method = "POST",
                body_sha256 = Convert.ToHexStringLower(SHA256.HashData(use))
            }));
            return post;
        }
        using var stranger = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // A key that never enrolled but claims Owner as kid must get 401.
        Assert.Equal(HttpStatusCode.Unauthorized, (await site.Http.SendAsync(Receipt(stranger))).StatusCode);
        // The enrolled key's identical receipt is accepted.
        var reported = await site.Http.SendAsync(Receipt(key));
        Assert.True(reported.IsSuccessStatusCode, await reported.Content.ReadAsStringAsync());
        var usage = (await site.Http.GetFromJsonAsync<JsonElement>("/api/services/csv-count")).GetProperty("usage");
        // Exactly one completed call: the refused stranger post added none.
        Assert.Equal(1, usage.GetProperty("completed_calls").GetInt64());
        Assert.Equal(1, usage.GetProperty("directory_reads").GetInt64());
    }

    [Fact]
    public async Task Invitation_enrolls_once_and_only_with_its_own_key_proof()
    {
        await using var site = new Site();
        await site.Ready();
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var other = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        string invitation = await Invite(site);
        // A proof signed by another key than the one offered is refused and leaves the invitation.
        var challenge = await site.Http.PostAsJsonAsync("/api/v1/publishers/challenge", new { publisher_id = Owner, identity_fingerprint_sha256 = invitation });
        string id = (await challenge.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("challenge_id").GetString()!;
        // Offers key's public PEM but signs the proof with other, so the proof cannot match the
        // offered key.
        var forged = await site.Http.PostAsJsonAsync("/api/v1/publishers/enroll", new
        {
            publisher_id = Owner, public_key_pem = key.ExportSubjectPublicKeyInfoPem(), identity_fingerprint_sha256 = invitation, challenge_id = id,
            proof_signature_pem = Jws(other, new { alg = "ES256", kid = Owner, typ = "osn-publisher-enrollment+jws" },
                new { purpose = "publisher-enrollment", directory = $"http://127.0.0.1:{site.Port}", publisher_id = Owner, challenge_id = id })
        });
        // The mismatch is refused with 403.
        Assert.Equal(HttpStatusCode.Forbidden, forged.StatusCode);
        // The same invitation still enrolls with a consistent proof, so the refused attempt did
        // not consume it.
        Assert.True((await Enroll(site, key, invitation)).IsSuccessStatusCode);
        // A second enrollment is refused even though other's proof is consistent: the invitation
        // is spent.
        Assert.Equal(HttpStatusCode.Forbidden, (await Enroll(site, other, invitation)).StatusCode);
    }
}
