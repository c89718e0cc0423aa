/*
 * Defines the records passed through a capture-once run and an abstract platform that supplies
 * each of its steps. The signatures chain the steps together. The account from
 * ProvisionOrReuseKnownAccount feeds BatchLogon, and the batch it returns feeds
 * CreateOwnedSuspended. The resulting child, with the grant from ReadOriginalGrant, goes to
 * WriteNonsecretBootstrap and ResumeAndCollect, and the collected receipt goes to
 * ImportOriginalReceipt. Only GrantReadLimit has a default body.
 */
namespace DaldeLio;


internal sealed record CaptureOnceAccount(string Sid, bool KnownOwned, string[] DirectGroups);

internal sealed record CaptureOnceBatch(string Sid, string AuthenticationId, int LogonType, bool Primary, string[] Groups, string[] Privileges);

internal sealed record CaptureOnceChild(
    int Pid,
    string Sid,
    string AuthenticationId,
    int ParentPid,
    string Exe,
    bool Suspended,
    bool KillOnJobClose,
    bool LoadsProfile);

/// <summary>
/// RemoteReady is the only optional member and is false when a caller leaves it out.
/// </summary>
internal sealed record CaptureOnceResult(
    string State,
    string Reason,
    bool WorkerExitConfirmed,
    bool AccountRetained,
    string AccountIdlePolicy,
    bool RemoteReady = false);

internal abstract class CaptureOnceFixturePlatform
{
    internal abstract bool SyntheticOnly { get; }
    internal abstract DateTimeOffset Now { get; }
    internal abstract CaptureOnceParent ObserveParent();
    internal abstract bool RequiredApisAvailable { get; }
    internal abstract int[] VerifiedSshLogonTypes { get; }
    internal abstract void ClaimFixedControlOnce();
    internal abstract CaptureOnceAccount ProvisionOrReuseKnownAccount(ReadOnlySpan<char> syntheticPassword);
    internal abstract string[] ObservedAccountLogonRights { get; }
    internal abstract CaptureOnceBatch BatchLogon(CaptureOnceAccount account, ReadOnlySpan<char> syntheticPassword);
    /// <summary>
    /// Takes the result of BatchLogon as its token, along with the environment for the child.
    /// </summary>
    internal abstract CaptureOnceChild CreateOwnedSuspended(CaptureOnceBatch token, IReadOnlyDictionary<string, string> environment);
    internal abstract void VerifyMetadataAndCopyOnlyToOwnedChild(CaptureOnceChild child);
    internal abstract Task<ServerLandingGrant> ReadOriginalGrant(CancellationToken token);
    internal abstract void WriteNonsecretBootstrap(CaptureOnceParent parent, CaptureOnceAccount account, CaptureOnceChild child, ServerLandingGrant grant);
    internal abstract Task<ServerLandingReceipt> ResumeAndCollect(CaptureOnceChild child, ServerLandingGrant grant, CancellationToken token);
    internal abstract Task<bool> StopOwnedWorkerAndConfirm(CancellationToken token);
    internal abstract void ImportOriginalReceipt(ServerLandingReceipt receipt);
    internal abstract void SealOriginalReservationUnknownIfAny();
    /// <summary>
    /// Defaults to the trial contract's start window, and a subclass may override it with a
    /// different limit.
    /// </summary>
    internal virtual TimeSpan GrantReadLimit { get { return ServerLandingTrialContract.StartWindow; } }
}
