/*
 * Registers the sample-mode HTTP routes on the web application and sends each one to a single
 * NodeModeSamples instance built over the private node root. GET routes pass only the resolved
 * caller token and the path ids. Each POST goes through the local Write helper, which resolves the
 * token, runs the JSON check, reads the request key, reads at most 4096 body bytes and parses them
 * against a list of required fields, in that order. The raw bytes travel with the parsed request,
 * so the store can compare a reused key against what was first sent. Creation routes answer 201
 * and the other writes answer 200.
 */
namespace CalbeNix.Node;

/// <summary>
/// Business routes of the local controlled mode samples (manual inquiry cases and shared rooms).
/// Every write is JSON with one Idempotency-Key; the original body bytes go to the store, which
/// replays or refuses a reused key itself.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal static class NodeModeSampleApi
{
    /// <summary>
    /// Byte cap given both to readBody and to NodeJson.ReadWithinLimit on every write route.
    /// </summary>
    private const int MaximumBody = 4096;

    /// <summary>
    /// The caller supplies token resolution, key parsing, body reading and the JSON check as
    /// delegates; this method only orders those calls and chooses the store method.
    /// </summary>
    internal static void MapNodeModeSamples(
        WebApplication app,
        PrivateNodeRoot root,
        Func<HttpContext, string> token,
        Func<HttpContext, string> requestKey,
        Func<HttpContext, int, Task<byte[]>> readBody,
        Action<HttpContext> requireJson)
    {
        // Created once per mapping call and captured by every route lambda, so all requests share
        // this one instance.
        var samples = new NodeModeSamples(root);
        // The token is resolved before the content-type check and before any body bytes are read.
        // The untouched body is returned next to the parsed request so the store can see the
        // original bytes.
        async Task<(string Token, string Key, byte[] Body, T Request)> Write<T>(HttpContext context, params string[] required)
        {
            var caller = token(context);
            requireJson(context);
            var key = requestKey(context);
            var body = await readBody(context, MaximumBody);
            return (caller, key, body, NodeJson.ReadWithinLimit<T>(body, MaximumBody, required));
        }

        app.MapPost("/node/v1/samples/manual", async (HttpContext context) =>
        {
            // Creating a manual case requires contract_version, provider_principal_id and
            // description in the body.
            var (caller, key, body, request) = await Write<SampleInquiryRequest>(context,
                "contract_version", "provider_principal_id", "description");
            return Results.Json(samples.CreateInquiry(caller, key, body, request), NodeJson.Options, statusCode: StatusCodes.Status201Created);
        });
        app.MapGet("/node/v1/samples/manual/{caseId}", (HttpContext context, string caseId) =>
            Results.Json(samples.GetManual(token(context), caseId), NodeJson.Options));
        // The operation path segment goes to UpdateManual as it stands; this route puts no limit
        // on its value.
        app.MapPost("/node/v1/samples/manual/{caseId}/{operation}", async (HttpContext context, string caseId, string operation) =>
        {
            // Updates carry expected_revision, which the store compares against the case's current
            // revision.
            var (caller, key, body, request) = await Write<SampleManualUpdate>(context,
                "contract_version", "expected_revision", "summary");
            return Results.Json(samples.UpdateManual(caller, caseId, operation, key, body, request), NodeJson.Options);
        });
        app.MapPost("/node/v1/samples/rooms", async (HttpContext context) =>
        {
            var (caller, key, body, request) = await Write<SampleRoomCreate>(context, "contract_version", "label");
            return Results.Json(samples.CreateRoom(caller, key, body, request), NodeJson.Options, statusCode: StatusCodes.Status201Created);
        });
        app.MapGet("/node/v1/samples/rooms/{roomId}", (HttpContext context, string roomId) =>
            Results.Json(samples.GetRoom(token(context), roomId), NodeJson.Options));
        // Inviting names one principal_id and, like room actions, is checked against
        // expected_revision.
        app.MapPost("/node/v1/samples/rooms/{roomId}/invite", async (HttpContext context, string roomId) =>
        {
            var (caller, key, body, request) = await Write<SampleRoomInvite>(context,
                "contract_version", "expected_revision", "principal_id");
            return Results.Json(samples.Invite(caller, roomId, key, body, request), NodeJson.Options);
        });
        app.MapPost("/node/v1/samples/rooms/{roomId}/actions", async (HttpContext context, string roomId) =>
        {
            var (caller, key, body, request) = await Write<SampleRoomAction>(context,
                "contract_version", "expected_revision", "action");
            return Results.Json(samples.RoomAction(caller, roomId, key, body, request), NodeJson.Options);
        });
    }
}
