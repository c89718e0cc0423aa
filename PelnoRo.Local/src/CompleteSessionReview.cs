/*
 * Carries one relay session review: node, client scope, intent, owner transport review, expiry and
 * digest.
 */
using System.Text.Json;
using CalbeNix.Node;

namespace PelnoRo.Local;

internal sealed record CompleteSessionReview(string NodeId, ClientScopeReview Client, RelayConnectionIntent Intent, RelayOwnerConnectionReview Transport, DateTimeOffset ExpiresAt, string Digest);
