/*
 * Dispatches one parsed JSON-RPC message for the stdio bridge. After validating the envelope,
 * initialize and ping are answered at any time, while tool listing and calls wait behind the
 * negotiated and initialized flags kept on this instance across messages. A tools/call goes to the
 * local capability gate, the card listing, or a site request through the transport. A NodeFault
 * from any tool comes back as a tool error inside a normal result rather than as a JSON-RPC error.
 */
using System.Text.Json;

namespace CalbeNix.Node;

internal sealed partial class LocalStdioMcpServer
{
    /// <summary>
    /// Answers one JSON-RPC message. Notifications get no answer (null). Tools are listed and
    /// called only after the initialize / notifications/initialized exchange. Remote tools go to
    /// the site signed with the local device key; search and service lookup go unsigned while no
    /// account is enrolled. Local capability tools only propose and read; nothing here approves.
    /// </summary>
    private async Task<object?> HandleAsync(JsonElement request, CancellationToken stop)
    {
        // An id that is null, an object or a boolean is dropped, so such a message is handled
        // below as a notification and gets no answer. Clone keeps the id usable after the request
        // document is disposed.
        JsonElement? id = request.ValueKind == JsonValueKind.Object && request.TryGetProperty("id", out JsonElement given)
            && given.ValueKind is JsonValueKind.String or JsonValueKind.Number ? given.Clone() : null;
        if (request.ValueKind != JsonValueKind.Object || !TryString(request, "jsonrpc", out string version) || version != "2.0"
            || !TryString(request, "method", out string method))
        {
            // The error carries whatever id was recovered, which may be null.
            return Error(id, -32600, "Invalid Request");
        }
        // Missing or non-object params become Empty, so later lookups simply find nothing.
        JsonElement parameters = request.TryGetProperty("params", out JsonElement p) && p.ValueKind == JsonValueKind.Object ? p : Empty;
        if (id is null)
        {
            // Only the initialized notification changes state; every other notification is ignored.
            if (method == "notifications/initialized" && negotiated)
            {
                initialized = true;
            }
            return null;
        }
        switch (method)
        {
            case "initialize":
                // A missing or unsupported protocolVersion is answered with Versions[0]; a
                // supported one is echoed back.
                string requested = TryString(parameters, "protocolVersion", out string asked) ? asked : "";
                negotiated = true;
                return Result(id, new
                {
                    protocolVersion = Versions.Contains(requested, StringComparer.Ordinal) ? requested : Versions[0],
                    capabilities = new { tools = new { listChanged = false } },
                    serverInfo = new { name = "calbenix-local-bridge", version = NodeApi.BuildVersion }
                });
            case "ping":
                return Result(id, new { });
        }
        // initialized becomes true only through the notification sent after initialize has set
        // negotiated. A notifications/initialized sent before initialize is dropped and must be
        // sent again.
        if (!initialized)
        {
            return Error(id, -32002, "Server not initialized");
        }
        if (method == "tools/list")
        {
            return Result(id, new { tools = Tools() });
        }
        if (method != "tools/call")
        {
            return Error(id, -32601, "Method not found");
        }
        if (!TryString(parameters, "name", out string name))
        {
            return Error(id, -32602, "Invalid params");
        }
        JsonElement arguments = parameters.TryGetProperty("arguments", out JsonElement a) && a.ValueKind == JsonValueKind.Object ? a : Empty;
        try
        {
            switch (name)
            {
                case "list_local_capabilities":
                    return Result(id, ToolData(gate.Read()));
                case "propose_local_capability":
                    string slot = TryString(arguments, "slot_kind", out string kind) ? kind : "";
                    // For the inbox_negotiation slot the slot name itself is the proposal id;
                    // otherwise card_id is used, or an empty string when it is absent.
                    string proposalId = slot == "inbox_negotiation" ? slot : TryString(arguments, "card_id", out string card) ? card : "";
                    return Result(id, ToolData(gate.Propose(proposalId, arguments)));
                case "list_my_cards":
                    LocalSiteTransport.Reply cards = await transport.SendAsync(vault.ListMyCards(arguments), stop);
                    // A non-2xx site answer becomes a tool error carrying the site's error code
                    // and HTTP status.
                    return Result(id, cards.Status is >= 200 and < 300
                        ? ToolData(LocalAccountVault.ProjectOwnedCards(cards.Value))
                        : ToolError(SiteErrorCode(cards.Value), cards.Status));
            }
            // Names outside the local tools and the Remote table get a JSON-RPC error, not a tool
            // error.
            if (!Remote.TryGetValue(name, out LocalAccountTool tool))
            {
                return Error(id, -32602, "Unknown tool");
            }
            using HttpRequestMessage call = tool is LocalAccountTool.SearchServices or LocalAccountTool.GetService && vault.Summary() is null
                ? LocalAccountVault.PublicMcp(tool, arguments, transport.Origin)
                : vault.Mcp(tool, arguments);
            // The request is built just above: SearchServices and GetService go to
            // transport.Origin as public calls while vault.Summary() is null. Every other tool,
            // and those two once an account summary exists, go through vault.Mcp.
            LocalSiteTransport.Reply reply = await transport.SendAsync(call, stop);
            // The site answers with its own JSON-RPC envelope; only its result is passed on.
            if (reply.Status is >= 200 and < 300 && reply.Value.ValueKind == JsonValueKind.Object
                && reply.Value.TryGetProperty("result", out JsonElement result))
            {
                // Clone detaches the site's result from the reply document.
                return Result(id, result.Clone());
            }
            // A non-2xx status, or a 2xx answer with no result property, becomes a tool error.
            return Result(id, ToolError(SiteErrorCode(reply.Value), reply.Status));
        }
        catch (NodeFault fault)
        {
            // The fault's code and status become a tool error, so the JSON-RPC exchange itself
            // still succeeds.
            return Result(id, ToolError(fault.Code, fault.Status));
        }
    }
}
