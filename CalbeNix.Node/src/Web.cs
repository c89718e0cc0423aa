/*
 * Declares sealed positional records for an order acknowledgment, a task's state with its
 * verification result, and a payment; TaskView nests a VerificationResult, and PaymentView nests
 * NodeMoney and ProtectionDescriptor values.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Threading.RateLimiting;
using Microsoft.AspNetCore.Antiforgery;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.Win32.SafeHandles;

namespace CalbeNix.Node;

public sealed record OrderAck(string ContractVersion, string OrderId, string TaskId, string Status, string StatusUrl, string ReceiptUrl, string Mode, bool Replayed);
/// <summary>
/// CheckedAt is kept as a string, not a DateTime, and EvidenceRefs is an array, so record equality
/// compares its reference rather than its items.
/// </summary>
public sealed record VerificationResult(string PolicyId, long Revision, string Status, string Scope, string VerifierId, string ResultRef, string ResultDigest, string[] EvidenceRefs, string CheckedAt);
public sealed record TaskView(string ContractVersion, string TaskId, string OrderId, string State, long Revision, VerificationResult Verification, string ResultRef, int NextPollSeconds, string UpdatedAt, string Mode);
/// <summary>
/// RefundedMinor is a plain long held apart from the NodeMoney Amount.
/// </summary>
public sealed record PaymentView(string Mode, string AttemptId, string Provider, string Status, NodeMoney Amount, long RefundedMinor, string Settlement, ProtectionDescriptor Protection);
