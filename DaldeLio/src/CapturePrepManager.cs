/*
 * Declares immutable records for an account preparation: the machine and its privilege state, the
 * account's SID, groups, rights and flags, a set of check outcomes, and an installation summary
 * that embeds those outcomes for System.Text.Json.
 */
namespace DaldeLio;
using System;
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using System.Text.Json.Serialization;

internal sealed record CapturePrepManager(string Machine, string Sid, bool Administrator, bool Elevated);

internal sealed record CapturePrepAccount(string Name, string Sid, string[] DirectGroupSids, string[] Rights, uint Flags, bool NeverExpires, uint Privilege);

internal sealed record CapturePrepVerification(bool BatchTokenVerified, bool CodeReadOnly, bool WorkWritable, bool ProductionNotWritable, bool AncestorsNotReplaceable, bool ControlProtected, bool NoReparse);

/// <summary>
/// Credential defaults to null and is then left out of the JSON output, while both policy strings
/// default to their pending markers.
/// </summary>
internal sealed record CapturePrepInstallation(string Schema, string Machine, string ScopeSha256, string Account, string Sid, string ControlRoot, string TestRoot, DateTimeOffset PreparedUtc, CapturePrepVerification Verification, string IdlePolicy = "pending_owner_choice", string FutureCredentialPolicy = "pending_no_stored_password_or_rotation", [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] CaptureCredentialReference Credential = null);
