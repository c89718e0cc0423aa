using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using System.Threading.Channels;
using Microsoft.Data.Sqlite;

namespace CalbeNix.Node;

/// <summary>
/// Binds one application Attempt to one Codex runtime exactly once. A repeated process
/// handoff for the same stable app-server input must never resume a different Codex thread.
/// </summary>
internal sealed record CodexAttemptBinding(
    string AttemptId,
    string TaskId,
    string InputDigest,
    string PermitId,
    string State,
    string ThreadId,
    string SessionId,
    string TurnId,
    string Result,
    AiUsage Usage,
    bool InterruptRequested,
    int? ProcessId,
    string PrincipalSid,
    int EventCount,
    string FinalItemId);

/// <summary>
/// Pairs a binding with whether this registration created it; false means an existing binding for
/// the attempt was returned, so callers must reuse its thread rather than start another.
/// </summary>
internal sealed record CodexAttemptRegistration(
    CodexAttemptBinding Binding,
    bool Created);
