/*
 * Immutable records describe a capture worker: each process's identity, executable hash and token;
 * a bootstrap tying grant and artifact hashes to the manager and worker; a plan; and a probe of
 * observed isolation and groups.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Net.Mail;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Principal;

namespace DaldeLio;

internal sealed record CaptureWorkerProcess(int Pid, int ParentPid, string Executable, string ExecutableSha256, DateTimeOffset StartedUtc, CaptureWorkerToken Token);
internal sealed record CaptureWorkerBootstrap(string Schema, string GrantSha256, string ArtifactSha256, CaptureWorkerProcess Manager, CaptureWorkerProcess Worker, CaptureMetadataTransfer[] Metadata, string[] Absent);
internal sealed record CaptureWorkerPlan(ServerLandingGrant Grant, CaptureWorkerProcess Manager, CapturePrepInstallation Installation);
/// <summary>
/// Callers may omit the last five values, which then default to false or zero.
/// </summary>
internal sealed record CaptureWorkerProbe(string Schema, string CanonicalPolicy, ServerTrialIsolation Isolation, CaptureWorkerToken Token, ServerTrialTokenGroup[] ActualGroups, DateTimeOffset ObservedUtc, bool WorkerStarted = false, int SourceRequests = 0, bool AccountChanged = false, bool CredentialChanged = false, bool ExecutionReady = false);
