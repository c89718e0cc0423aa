/*
 * Supplies two Windows-only types whose members mostly refuse to work: an
 * IProviderIsolationPlatform whose only working member reports the current Windows user's SID, and
 * a disposable process handle whose properties throw and whose start fails. Each throwing member
 * raises the exception built by ProviderIsolationSetup.Retired() or
 * CodexServiceProfile.Unavailable() rather than returning a default, so callers see the failure at
 * the call itself. The two types share no state and need no call order.
 */
using System.Buffers.Binary;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.IO.Compression;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Net.Sockets;
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading.Channels;
using System.Threading.RateLimiting;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Antiforgery;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Primitives;
using CalbeNix.Shared;

namespace CalbeNix.Node;

/// <summary>
/// Every path, directory, account, runtime and probe member throws the exception from
/// ProviderIsolationSetup.Retired(), so any isolation setup routed through this class fails at its
/// first call.
/// </summary>
[SupportedOSPlatform("windows")]
internal sealed class WindowsProviderIsolationPlatform : IProviderIsolationPlatform
{
    /// <summary>
    /// Reads the SID of the account running the process; the null-forgiving operator assumes
    /// WindowsIdentity.User is present, and a null there raises NullReferenceException.
    /// </summary>
    public string CurrentOwnerSid => WindowsIdentity.GetCurrent().User!.Value;
    public string UserProfile => throw ProviderIsolationSetup.Retired();
    public string ProgramData => throw ProviderIsolationSetup.Retired();
    public void ValidatePath(string value, bool requireDirectory, bool allowMissingLeaf) => throw ProviderIsolationSetup.Retired();
    public void ValidatePinnedExecutable(string value) => throw ProviderIsolationSetup.Retired();
    public void RequireElevatedOwner(string owner) => throw ProviderIsolationSetup.Retired();
    public string EnsureOrdinaryAccount(ProviderIsolationPlan input, ReadOnlySpan<char> password, string? sid = null) => throw ProviderIsolationSetup.Retired();
    public void EnsureRuntime(ProviderIsolationPlan plan, string serviceSid, CancellationToken token, bool existingOnly = false) => throw ProviderIsolationSetup.Retired();
    public void RepairLegacyRuntimeExecutableOwner(ProviderIsolationPlan plan, string oldSid) => throw ProviderIsolationSetup.Retired();
    public void DenyProtectedDirectory(string path, string principal, CancellationToken token, IReadOnlyList<string>? trustedSids = null, bool allowNullFileConversion = false) => throw ProviderIsolationSetup.Retired();
    public ProviderIsolationProbe Probe(ProviderIsolationPlan plan, string account, ReadOnlySpan<char> password, CancellationToken token) => throw ProviderIsolationSetup.Retired();
}

/// <summary>
/// Every property throws CodexServiceProfile.Unavailable(), so no process id, SID, directory or
/// standard stream can be read from an instance.
/// </summary>
[SupportedOSPlatform("windows")]
internal sealed class DedicatedCodexProcess : IAsyncDisposable
{
    internal int ProcessId => throw CodexServiceProfile.Unavailable();
    internal string PrincipalSid => throw CodexServiceProfile.Unavailable();
    internal string Home => throw CodexServiceProfile.Unavailable();
    internal string WorkingDirectory => throw CodexServiceProfile.Unavailable();
    internal StreamWriter Input => throw CodexServiceProfile.Unavailable();
    internal StreamReader Output => throw CodexServiceProfile.Unavailable();
    internal StreamReader Error => throw CodexServiceProfile.Unavailable();
    /// <summary>
    /// Returns an already faulted task instead of throwing synchronously, so the exception surfaces
    /// when the caller awaits the result.
    /// </summary>
    internal static Task<DedicatedCodexProcess> StartAsync(PrivateNodeRoot root, string digest, CancellationToken token) => Task.FromException<DedicatedCodexProcess>(CodexServiceProfile.Unavailable());
    /// <summary>
    /// Reports false without acting; with the completed DisposeAsync below, cleanup paths can run
    /// on an instance without throwing.
    /// </summary>
    internal Task<bool> StopOwnedAsync() => Task.FromResult(false);
    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}
