/*
 * Declares immutable record types that carry the data for proposal operations: sending a reply,
 * acknowledging a target, changing a message's status, and reading an inbox with filters and
 * paging. The records hold no logic, so any check on their values is left to the code that
 * receives them.
 */
using System.Data.Common;
using System.Collections.Concurrent;
using System.Net.Http.Json;
using System.Net.Mail;
using System.Net.Sockets;
using System.Net.Security;
using System.Linq.Expressions;
using System.Security.Cryptography;
using System.Runtime.ExceptionServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.RateLimiting;
using System.Xml.Schema;
using Microsoft.AspNetCore.Antiforgery;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Diagnostics;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.AspNetCore.HttpOverrides;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Extensions.Hosting.WindowsServices;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Primitives;
using System.Security.Claims;

namespace DaldeLio;

/// <summary>
/// Only the first six values are required. The four after them default to null or false, so callers
/// can leave them out. Records compare by value, so two replies with equal fields count as equal.
/// </summary>
public sealed record ProposalReply(
    string IdempotencyKey,
    string BroadcastId,
    string ThreadId,
    int ExpectedTargetVersion,
    ProposalPayload Payload,
    string MessageType,
    string? ReplyToMessageId = null,
    string? PrincipalRef = null,
    DateTimeOffset? ExpiresAt = null,
    bool ConfirmExternalProposal = false);

/// <summary>
/// All three values are required positional parameters, and none has a default.
/// </summary>
public sealed record ProposalTargetAck(string BroadcastId, string PrincipalRef, int ExpectedVersion);

/// <summary>
/// Status is a free string, and this record does not restrict which values it may take.
/// </summary>
public sealed record ProposalMessageChange(string MessageId, int ExpectedVersion, string Status);

/// <summary>
/// Every filter is optional. An omitted Limit, Kind, Sort or Direction becomes 50, "all",
/// "sequence" or "incoming". Limit has no range check here.
/// </summary>
public sealed record ProposalInboxRead(string? PrincipalRef = null, string? BroadcastId = null, string? TaskId = null, string? ThreadId = null, string? TargetServiceId = null, string? Cursor = null, int Limit = 50, string Kind = "all", string Sort = "sequence", string? Currency = null, string? Unit = null, string? DeliveryStatus = null, int? MaximumDeliveryDays = null, string? PriceStatus = null, string Direction = "incoming");
