/*
 * Declares immutable positional records for sample mode: a permission grant, inputs for an
 * inquiry, a manual update and room creation, invitation and actions, and a revision-numbered
 * event. Every input record begins with a contract version string.
 */
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.Data.Sqlite;
using Microsoft.AspNetCore.DataProtection;

namespace CalbeNix.Node;

/// <summary>
/// Record equality compares Principals by array reference, so two permissions listing the same
/// principals in separate arrays are unequal.
/// </summary>
public sealed record ModeSamplePermission(
    bool Enabled, string[] Principals, DateTimeOffset ExpiresAt, bool Simulated, bool PhysicalActionsEnabled);

public sealed record SampleInquiryRequest(
    string ContractVersion, string ProviderPrincipalId, string Description);

public sealed record SampleManualUpdate(
    string ContractVersion, long ExpectedRevision, string Summary, string TermsDigest);

public sealed record SampleRoomCreate(string ContractVersion, string Label);
public sealed record SampleRoomInvite(
    string ContractVersion, long ExpectedRevision, string PrincipalId);
public sealed record SampleRoomAction(
    string ContractVersion, long ExpectedRevision, string Action);
/// <summary>
/// SharedValue is nullable, so an event can carry no shared value.
/// </summary>
public sealed record SampleEvent(
    long Revision, string Actor, string Kind, long? SharedValue, DateTimeOffset At, bool Simulated);
