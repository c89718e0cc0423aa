/*
 * Registers test-only HTTP POST endpoints that simulate a payment lifecycle on the web app: quote,
 * then per-order authorize, query, void, verify, capture and refund. Mapping is refused outright
 * unless the host runs in the "Test" environment and the work store has simulation payments
 * enabled. Every handler follows the same path: take the caller's business token as the peer,
 * require a JSON request, read a size-capped body, and parse it into the request type for that
 * endpoint. The handler then passes the peer, the request key, the raw body bytes and the parsed
 * request to the matching NodeWorkStore method and serializes its result.
 */
using System.Runtime.Versioning;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Hosting;
namespace CalbeNix.Node;

[SupportedOSPlatform("windows")]
public static class NodeSimulationPaymentApi
{
    public static void Map(Microsoft.AspNetCore.Builder.WebApplication app, NodeWorkStore work)
    {
        // The check runs before any route is mapped, so a host failing either condition gets no
        // simulation routes at all.
        if (!app.Environment.IsEnvironment("Test") || !work.SimulationPaymentsEnabled)
            throw new InvalidOperationException("Simulation endpoints require an explicit Test host.");
        app.MapPost("/test/payments/quotes", async (Microsoft.AspNetCore.Http.HttpContext context) =>
        {
            string peer = NodeApi.BusinessToken(context);
            NodeApi.RequireJson(context);
            // The quote body is capped at 16 × 1024 = 16384 bytes; every order endpoint below uses
            // a 4096-byte cap.
            byte[] body = await NodeApi.ReadBody(context, 16 * 1024);
            var request = NodeJson.Read<QuoteRequest>(body, "contract_version", "service_id", "service_version",
                "action", "input_ref", "parameters", "requested_cap", "required_protection");
            var result = work.CreateSimulationQuoteIdempotent(peer, NodeApi.RequestKey(context), body, request);
            // A created quote answers 201; every other endpoint here uses the default status of
            // Results.Json.
            return Microsoft.AspNetCore.Http.Results.Json(result.Quote, NodeJson.Options, statusCode: 201);
        });
        foreach (string action in new[] { "authorize", "query", "void" })
        {
            // The lambda switches on this copy, so a route such as
            // /test/payments/orders/{orderId}/void reaches only its own store method.
            string captured = action;
            // The braces sit in a plain literal, not in an interpolation hole, so {orderId} stays
            // a route parameter and is bound to the orderId argument.
            app.MapPost($"/test/payments/orders/" + "{orderId}/" + captured, async (Microsoft.AspNetCore.Http.HttpContext context, string orderId) =>
            {
                string peer = NodeApi.BusinessToken(context);
                NodeApi.RequireJson(context);
                byte[] body = await NodeApi.ReadBody(context, 4 * 1024);
                var request = NodeJson.Read<SimulationActionRequest>(body, "contract_version", "terms_digest");
                string key = NodeApi.RequestKey(context);
                // "query" has no arm of its own and is handled by the discard arm.
                SimulationPaymentResult result = captured switch
                {
                    "authorize" => work.AuthorizeSimulationPayment(peer, orderId, key, body, request),
                    "void" => work.VoidSimulationPayment(peer, orderId, key, body, request),
                    _ => work.QuerySimulationPayment(peer, orderId, key, body, request),
                };
                return Microsoft.AspNetCore.Http.Results.Json(result, NodeJson.Options);
            });
        }
        // Verify and capture share one request shape that adds policy_revision and result_digest
        // to the terms digest.
        foreach (string action in new[] { "verify", "capture" })
        {
            string captured = action;
            app.MapPost($"/test/payments/orders/" + "{orderId}/" + captured, async (Microsoft.AspNetCore.Http.HttpContext context, string orderId) =>
            {
                string peer = NodeApi.BusinessToken(context);
                NodeApi.RequireJson(context);
                byte[] body = await NodeApi.ReadBody(context, 4 * 1024);
                var request = NodeJson.Read<SimulationVerifyRequest>(body, "contract_version",
                    "terms_digest", "policy_revision", "result_digest");
                string key = NodeApi.RequestKey(context);
                // Any action other than "verify" goes to capture; only these two values come from
                // the loop.
                return Microsoft.AspNetCore.Http.Results.Json(captured == "verify"
                    ? work.VerifySimulationResult(peer, orderId, key, body, request)
                    : work.CaptureSimulationPayment(peer, orderId, key, body, request), NodeJson.Options);
            });
        }
        app.MapPost("/test/payments/orders/" + "{orderId}/" + "refund", async (Microsoft.AspNetCore.Http.HttpContext context, string orderId) =>
        {
            string peer = NodeApi.BusinessToken(context);
            NodeApi.RequireJson(context);
            byte[] body = await NodeApi.ReadBody(context, 4 * 1024);
            // Refund has its own request shape, which carries an amount_minor field.
            var request = NodeJson.Read<SimulationRefundRequest>(body, "contract_version",
                "terms_digest", "amount_minor");
            return Microsoft.AspNetCore.Http.Results.Json(work.RefundSimulationPayment(peer, orderId,
                NodeApi.RequestKey(context), body, request), NodeJson.Options);
        });
    }
}
