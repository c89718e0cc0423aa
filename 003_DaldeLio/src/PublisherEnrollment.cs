using System.Text.Json.Nodes;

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
        document["x-publisher-enrollment"] = new JsonObject
        {
            ["local_invitation_enrollment"] = localEnrollment,
            ["public_self_enrollment"] = false,
            ["scope"] = localEnrollment
                ? "A one-time operator invitation binds one publisher_id to one ES256 public key. Enrollment proves key control only, not identity, qualification or fulfilment."
                : "No enrollment route is offered by this instance; publishers are registered by the operator."
        };
        if (!localEnrollment) return;
        if (document["paths"] is not JsonObject paths) document["paths"] = paths = new JsonObject();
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
        paths["/api/v1/publishers/challenge"] = Post("Open a one-time enrollment challenge for an invited publisher.", "publisher_id", "identity_fingerprint_sha256");
        paths["/api/v1/publishers/enroll"] = Post("Register the invited publisher's public key with a signed challenge proof.", "publisher_id", "public_key_pem", "identity_fingerprint_sha256", "challenge_id", "proof_signature_pem");
    }
}
