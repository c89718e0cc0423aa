/*
 * Runs local publisher enrollment: it describes the two enrollment routes in a JSON API contract
 * and serves them. Both routes share two SQLite tables that Map creates before mapping the routes:
 * stored invitation hashes keyed by publisher, and open challenges with an expiry. A client calls
 * challenge first and enroll second. Enroll checks a compact JWS proof against the offered key. It
 * then deletes the challenge and the invitation in one transaction, and only after that commit
 * registers the key with the Store.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using CalbeNix.Node;

namespace DaldeLio;

public static partial class PublisherEnrollment
{
    /// <summary>
    /// Describes publisher enrollment in a published API contract. The two local enrollment routes
    /// (one-time invitation challenge, then key registration with a signed proof) are listed only
    /// when local enrollment is enabled; otherwise the contract states that no enrollment route is
    /// offered.
    /// </summary>
    public static void AddContract(JsonNode document, bool localEnrollment)
    {
        // The extension object is always written. It reports public self-enrollment as false in
        // either case, and only its scope text depends on the flag.
        document["x-publisher-enrollment"] = new JsonObject
        {
            ["local_invitation_enrollment"] = localEnrollment,
            ["public_self_enrollment"] = false,
            ["scope"] = localEnrollment
                ? "A one-time operator invitation binds one publisher_id to one ES256 public key. Enrollment proves key control only, not identity, qualification or fulfilment."
                : "No enrollment route is offered by this instance; publishers are registered by the operator."
        };
        // With local enrollment off, the contract gets no path entries for these routes.
        if (!localEnrollment) return;
        // A missing "paths" entry, or one that is not a JSON object, is replaced with a new empty
        // object before the routes are added.
        if (document["paths"] is not JsonObject paths) document["paths"] = paths = new JsonObject();
        // Builds one POST operation whose JSON body must be an object holding exactly the named
        // string fields, since additionalProperties is false. The empty security array declares
        // that no authentication scheme applies. The summary is reused as the 200 response
        // description.
        JsonObject Post(string summary, params string[] required) => new()
        {
            ["post"] = new JsonObject
            {
                ["summary"] = summary,
                ["security"] = new JsonArray(),
                ["requestBody"] = new JsonObject
                {
                    ["required"] = true,
                    ["content"] = new JsonObject
                    {
                        ["application/json"] = new JsonObject
                        {
                            ["schema"] = new JsonObject
                            {
                                ["type"] = "object",
                                ["required"] = new JsonArray(required.Select(r => (JsonNode)r).ToArray()),
                                ["properties"] = new JsonObject(required.Select(r => KeyValuePair.Create(r, (JsonNode?)new JsonObject { ["type"] = "string" }))),
                                ["additionalProperties"] = false
                            }
                        }
                    }
                },
                ["responses"] = new JsonObject { ["200"] = new JsonObject { ["description"] = summary } }
            }
        };
        // The challenge body field named identity_fingerprint_sha256 carries the invitation
        // itself, which Invited hashes before comparing.
        paths["/api/v1/publishers/challenge"] = Post("Open a one-time enrollment challenge for an invited publisher.", "publisher_id", "identity_fingerprint_sha256");
        // Enroll requires the challenge fields plus the key, the challenge_id returned by the
        // first route, and the JWS proof.
        paths["/api/v1/publishers/enroll"] = Post("Register the invited publisher's public key with a signed challenge proof.", "publisher_id", "public_key_pem", "identity_fingerprint_sha256", "challenge_id", "proof_signature_pem");
    }

    /// <summary>
    /// The two local enrollment routes. The challenge needs the operator's invitation (its SHA-256
    /// matches the stored one) and lasts five minutes; enrollment needs the same invitation, the
    /// challenge and an ES256 proof signed by the offered key, then spends both and registers the
    /// key as the publisher's, so the publication API accepts records it signs.
    /// </summary>
    public static void Map(WebApplication app, Store store, string origin)
    {
        // The tables are created once, when the routes are mapped, so both handlers can assume
        // they exist.
        using (var db = store.Open())
        {
            using var invitations = Store.Cmd(db, "CREATE TABLE IF NOT EXISTS publisher_invitations(publisher_id TEXT PRIMARY KEY,invitation_sha256 TEXT NOT NULL,created_at TEXT NOT NULL)");
            invitations.ExecuteNonQuery();
            using var challenges = Store.Cmd(db, "CREATE TABLE IF NOT EXISTS publisher_enrollment_challenges(challenge_id TEXT PRIMARY KEY,publisher_id TEXT NOT NULL,expires_ms INTEGER NOT NULL)");
            challenges.ExecuteNonQuery();
        }
        // Returns a string property of an object root, or throws 400. A non-object root, a missing
        // field and a non-string value all give the same error.
        static string Text(JsonElement root, string name) => root.ValueKind == JsonValueKind.Object && root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()! : throw new ApiFault(400, "invalid_request", "登记请求缺少 " + name + "。");
        // Every failed invitation, challenge or proof check gives the same 403, so the response
        // does not say which check failed.
        static ApiFault Refused() => new(403, "enrollment_refused", "邀请、挑战或证明无法核对。");
        static bool Invited(Microsoft.Data.Sqlite.SqliteConnection db, string id, string invitation)
        {
            // The stored value is the lowercase hex SHA-256 of the invitation's ASCII bytes, so
            // the invitation text itself is never compared.
            using var find = Store.Cmd(db, "SELECT count(*) FROM publisher_invitations WHERE publisher_id=$id AND invitation_sha256=$hash",
                ("$id", id), ("$hash", Convert.ToHexStringLower(SHA256.HashData(Encoding.ASCII.GetBytes(invitation)))));
            // publisher_id is the primary key, so the count is 0 or 1, and 1 means the invitation
            // matches.
            return (long)find.ExecuteScalar()! == 1;
        }
        app.MapPost("/api/v1/publishers/challenge", async (HttpContext c) =>
        {
            using var body = JsonDocument.Parse(await DirectoryHost.ReadBody(c, 16384));
            string id = Text(body.RootElement, "publisher_id");
            using var db = store.Open();
            if (!Invited(db, id, Text(body.RootElement, "identity_fingerprint_sha256"))) throw Refused();
            // 32 random bytes give a 64-character lowercase hex challenge id.
            string challenge = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32));
            // The expiry is stored as Unix milliseconds five minutes from now. Enroll compares it
            // with the current time when it spends the challenge.
            using var insert = Store.Cmd(db, "INSERT INTO publisher_enrollment_challenges VALUES($challenge,$id,$expires)",
                ("$challenge", challenge), ("$id", id), ("$expires", DateTimeOffset.UtcNow.AddMinutes(5).ToUnixTimeMilliseconds()));
            insert.ExecuteNonQuery();
            return Results.Json(new { publisher_id = id, challenge_id = challenge }, Json.Options);
        });
        app.MapPost("/api/v1/publishers/enroll", async (HttpContext c) =>
        {
            using var body = JsonDocument.Parse(await DirectoryHost.ReadBody(c, 16384));
            var root = body.RootElement;
            // These fields are read outside the try, so a missing one still returns 400 rather
            // than the 403 refusal.
            string id = Text(root, "publisher_id"), pem = Text(root, "public_key_pem"), invitation = Text(root, "identity_fingerprint_sha256"), challenge = Text(root, "challenge_id");
            try
            {
                // The proof is a compact JWS, as the node's PrivateNodeRoot.SignEnrollmentProof
                // builds it: kid is the publisher, the payload names this directory and challenge.
                var p = Text(root, "proof_signature_pem").Split('.');
                // Converts base64url to standard base64 and pads to a multiple of four. For
                // example, a 43-character part pads to (43+3)/4*4 = 44 with one '='.
                static byte[] Decode(string s) => Convert.FromBase64String(s.Replace('-', '+').Replace('_', '/').PadRight((s.Length + 3) / 4 * 4, '='));
                using var header = JsonDocument.Parse(Decode(p[0]));
                using var claims = JsonDocument.Parse(Decode(p[1]));
                // The header and claims must bind the proof to ES256, the enrollment typ, this
                // publisher, this directory origin without a trailing slash, and this challenge.
                // The signature over "header.claims" must verify with the offered PEM key. Inside
                // the try, any parse error or missing claim, including Text's 400, becomes the 403
                // refusal.
                if (p.Length != 3 || Text(header.RootElement, "alg") != "ES256" || Text(header.RootElement, "typ") != "osn-publisher-enrollment+jws" || Text(header.RootElement, "kid") != id ||
                    Text(claims.RootElement, "purpose") != "publisher-enrollment" || Text(claims.RootElement, "directory") != origin.TrimEnd('/') ||
                    Text(claims.RootElement, "publisher_id") != id || Text(claims.RootElement, "challenge_id") != challenge ||
                    !NodeIdentityKey.Verify(pem, Encoding.ASCII.GetBytes(p[0] + "." + p[1]), Decode(p[2]))) throw Refused();
            }
            catch (Exception) { throw Refused(); }
            using (var db = store.Open())
            {
                // Invitation and challenge are spent together, so neither can enroll a second key.
                using var tx = db.BeginTransaction();
                // The challenge row is deleted only if it belongs to this publisher and has not
                // expired.
                using var spend = Store.Cmd(db, "DELETE FROM publisher_enrollment_challenges WHERE challenge_id=$challenge AND publisher_id=$id AND expires_ms>$now",
                    ("$challenge", challenge), ("$id", id), ("$now", DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()));
                spend.Transaction = tx;
                using var used = Store.Cmd(db, "DELETE FROM publisher_invitations WHERE publisher_id=$id AND invitation_sha256=$hash",
                    ("$id", id), ("$hash", Convert.ToHexStringLower(SHA256.HashData(Encoding.ASCII.GetBytes(invitation)))));
                used.Transaction = tx;
                // Each delete must remove exactly one row. Throwing before Commit leaves the
                // transaction uncommitted, so neither row is spent when either check fails.
                if (spend.ExecuteNonQuery() != 1 || used.ExecuteNonQuery() != 1) throw Refused();
                tx.Commit();
            }
            // Registration runs only after both the challenge and the invitation were deleted and
            // committed.
            store.Register(id, pem);
            return Results.Json(new { publisher_id = id, registered = true }, Json.Options);
        });
    }
}
