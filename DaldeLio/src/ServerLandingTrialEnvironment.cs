/*
 * Verifies that the current Windows process, or a worker token handed in by a manager, runs under
 * one fixed non-privileged batch account and sees exactly the expected rights and layout on a
 * fixed trial root and on fixed production paths. Layout checks (CheckLayoutCore and its wrappers)
 * reject unknown entries and links. The InspectToken family computes effective access for each
 * path, hashes the payload and manifest-listed files, and folds everything into one fingerprint.
 * ReadArtifactOperation wraps every artifact read, optionally under impersonation, so failures
 * carry access diagnostics.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using Microsoft.Win32.SafeHandles;
namespace DaldeLio;

/// <summary>
/// Stateless checks; every failure surfaces as an ApiFault, mostly through the contract classes'
/// Need helpers.
/// </summary>
public static class ServerLandingTrialEnvironment
{
    /// <summary>
    /// The two policy identifiers go into the fingerprint hash in InspectToken, so changing either
    /// string changes every fingerprint built with it.
    /// </summary>
    internal const string ManagedPolicy = "windows-managed-batch-maximum-allowed.v1";
    internal const string ScheduledPolicy = "windows-native-scheduled-batch.v1";
    internal const string ServiceRoot = ServerLandingTrialContract.RemoteRoot;
    internal const string Project = ServiceRoot + @"\code";
    /// <summary>
    /// Composed from the contract's remote root, so it moves if that root constant changes.
    /// </summary>
    internal const string WorkerPath = Project + @"\PelnoRo.ServerLandingTrial.exe";
    internal const string GrantPath = ServiceRoot + @"\work\grant.json";
    /// <summary>
    /// InspectScheduledWorker and ReadArtifactOperation compare against the same SID written as a
    /// literal, not this constant, so changing this field alone does not affect them.
    /// </summary>
    internal const string OwnerSid = "S-1-5-21-3707582730-3609732066-1769523795-1000";
    internal const string Worktree = ServerLandingTrialContract.LocalRoot;
    /// <summary>
    /// Walks each prefix of the full path from the volume root downward and throws 403 if any
    /// existing component, including the leaf, is a reparse point. Example: for D:\a\b it tests
    /// D:\a, then D:\a\b; the volume root itself is never tested. Components that do not exist are
    /// skipped, so a missing leaf passes.
    /// </summary>
    internal static void SafeAncestors(string path)
    {
        var full = Path.GetFullPath(path); var current = Path.GetPathRoot(full)!;
        foreach (var part in full[current.Length..].Split(Path.DirectorySeparatorChar, StringSplitOptions.RemoveEmptyEntries))
        { current = Path.Combine(current, part); if ((File.Exists(current) || Directory.Exists(current)) && File.GetAttributes(current).HasFlag(FileAttributes.ReparsePoint)) throw new ApiFault(403, "server_trial_reparse", "A fixed path ancestor is a link."); }
    }
    /// <summary>
    /// Rejects impersonation, any SID outside the S-1-5-21 domain or local range, the RID-500
    /// account, and tokens in the built-in Administrators group, LocalSystem, LocalService or
    /// NetworkService, or any per-service S-1-5-80 SID.
    /// </summary>
    internal static void CheckIdentity(string sid, string[] groups, bool impersonating) => ServerLandingTrialContract.Need(!impersonating && sid.StartsWith("S-1-5-21-", StringComparison.Ordinal)
        && !sid.EndsWith("-500", StringComparison.Ordinal) && !groups.Any(g => g is "S-1-5-32-544" or "S-1-5-18" or "S-1-5-19" or "S-1-5-20" || g.StartsWith("S-1-5-80-", StringComparison.Ordinal))
        , "server_trial_privileged_or_service_identity");
    /// <summary>
    /// Makes the group list reproducible across batch logons, so the fingerprint does not change
    /// with each run's logon session SID.
    /// </summary>
    internal static ServerTrialTokenGroup[] ManagedFingerprintGroups(ServerTrialTokenGroup[] actual)
    {
        var names = new List<ServerTrialTokenGroup>(); var logons = 0;
        foreach (var group in actual)
        {
            // A group with either bit of this mask set is treated as the logon-session group. It
            // must carry both bits, and only one such group is accepted.
            if ((group.Attributes & 3221225472u) != 0)
            {
                var parts = group.Sid.Split('-');
                // The SID must have exactly six dash parts, as in S-1-5-5-X-Y, with both trailing
                // parts parsing as uint. The ++logons == 1 term fails on a second match.
                ServerLandingTrialContract.Need((group.Attributes & 3221225472u) == 3221225472u && parts.Length == 6
                    && group.Sid.StartsWith("S-1-5-5-", StringComparison.Ordinal) && uint.TryParse(parts[4], out _) && uint.TryParse(parts[5], out _)
                    && ++logons == 1, "capture_worker_logon_group_unknown");
                // Keeps the attributes but replaces the per-session SID with a fixed label.
                names.Add(group with { Sid = "SE_GROUP_LOGON_ID_CURRENT_BATCH" });
            }
            else names.Add(group);
        }
        // Ordinal sort by SID, so the group order in the hashed fingerprint does not depend on
        // token order.
        return [.. names.OrderBy(g => g.Sid, StringComparer.Ordinal)];
    }
    /// <summary>
    /// On any non-Windows OS this throws 403 instead of returning a partial result.
    /// </summary>
    public static ServerTrialIsolation InspectIsolation(string expectedSid, string? artifactSha = null) => OperatingSystem.IsWindows()
        ? InspectWindows(expectedSid, artifactSha) : throw new ApiFault(403, "server_trial_windows_identity_unavailable", "Verified Windows nonproduction identity is required.");
    internal static void CheckLayout(string root, bool beforeUpload, bool fixtureBootstrap = false)
        => CheckLayoutCore(root, beforeUpload, fixtureBootstrap);
    [SupportedOSPlatform("windows")]
    internal static void CheckManagedLayout(CaptureWorkerAuthorization authorization)
    { authorization.Verify(); CheckLayoutCore(@"D:\PelnoRoResearch\PELNORO-DEEP-20261021-01\server-landing-trial-01", false, true); }
    internal static void CheckNormalLayout(string root) => CheckLayoutCore(root, false, true, scheduled: true, normal: true);
    /// <summary>
    /// Flag meanings: beforeUpload requires empty code and work directories and forbids any extra
    /// root file. Bootstrap or scheduled allows once-bootstrap.json, programmatic allows
    /// programmatic-authority.json, and normal enables the requests tree checks.
    /// </summary>
    private static void CheckLayoutCore(string root, bool beforeUpload, bool bootstrap, bool scheduled = false, bool normal = false, bool programmatic = false)
    {
        SafeAncestors(root); foreach (var entry in Directory.EnumerateFileSystemEntries(root))
        {
            // Besides code and work, only the optional root files named below may appear, and each
            // must be a plain file, not a directory or link.
            var name = Path.GetFileName(entry); if (name is not ("code" or "work"))
            {
                ServerLandingTrialContract.Need(!beforeUpload && (name == "payload.zip" || (bootstrap || scheduled) && name == "once-bootstrap.json"
                    || programmatic && name == "programmatic-authority.json"), "server_trial_unknown_root_contents");
                var atts = File.GetAttributes(entry);
                ServerLandingTrialContract.Need((atts & (FileAttributes.Directory | FileAttributes.ReparsePoint)) == 0, "server_trial_archive_path_kind");
            }
        }
        var code = Path.Combine(root, "code"); var work = Path.Combine(root, "work");
        ServerLandingTrialContract.Need(Directory.Exists(code) && Directory.Exists(work), "server_trial_isolation_unverified");
        // Before upload, both directories must be empty. Afterwards, work may hold only grant.json
        // and run-01, plus the extra entries each mode allows.
        if (beforeUpload) ServerLandingTrialContract.Need(!Directory.EnumerateFileSystemEntries(code).Any()
            && !Directory.EnumerateFileSystemEntries(work).Any(), "server_trial_upload_target_not_empty");
        else foreach (var entry in Directory.EnumerateFileSystemEntries(work))
            { var name = Path.GetFileName(entry); ServerLandingTrialContract.Need(name is "grant.json" or "run-01" || scheduled && Path.GetFileName(entry) == "scheduled-probe.json" || normal && Path.GetFileName(entry) == "requests" || programmatic && Path.GetFileName(entry) == "programmatic-runs", "server_trial_unknown_work_contents"); }
        // The run tree is checked only in programmatic mode. CheckProgrammaticRuns treats a
        // missing container as valid.
        if (programmatic) CheckProgrammaticRuns(root);
        if (normal)
        {
            var requests = Path.Combine(work, "requests"); SafeAncestors(requests);
            if (Directory.Exists(requests))
            {
                // Taking 901 entries is enough to detect more than 900 without enumerating the
                // whole directory.
                var requestIds = Directory.EnumerateFileSystemEntries(requests).Take(901).ToArray();
                NormalCaptureContract.Need(requestIds.Length <= 900, "normal_capture_request_resource_limit");
                foreach (var item in requestIds)
                {
                    // RequestId validates the directory name against the request-id rules before
                    // its contents are looked at.
                    NormalCaptureContract.RequestId(Path.GetFileName(item)); SafeAncestors(item);
                    NormalCaptureContract.Need(Directory.Exists(item), "normal_capture_request_directory");
                    // Inspects up to four entries of each request directory. Each must be a
                    // non-directory named consumed.json, request.json or receipt.json.
                    foreach (var itemEntry in Directory.EnumerateFileSystemEntries(item).Take(4))
                    {
                        SafeAncestors(itemEntry); NormalCaptureContract.Need(!Directory.Exists(itemEntry) && Path.GetFileName(itemEntry) is "consumed.json" or "request.json" or "receipt.json",
                            "normal_capture_request_contents");
                    }
                }
            }
            else NormalCaptureContract.Need(!File.Exists(requests), "normal_capture_request_directory");
        }
    }
    /// <summary>
    /// Probing with GetAttributes separates three cases. An existing run-01 gives 409, so a run
    /// directory is never reused. FileNotFoundException means fresh, so the method returns.
    /// DirectoryNotFoundException means work itself is missing and gives 403. The 409 thrown inside
    /// the try is not caught by either handler.
    /// </summary>
    internal static void RequireFreshRun(string root)
    { var run = Path.Combine(root, "work", "run-01"); SafeAncestors(run); try { File.GetAttributes(run); throw new ApiFault(409, "server_trial_run_directory_exists", "The fixed run directory is already consumed or conflicting; never reuse it."); } catch (FileNotFoundException) { } catch (DirectoryNotFoundException) { throw new ApiFault(403, "server_trial_work_directory_missing", "The approved work directory must already exist."); } }
    [SupportedOSPlatform("windows")]
    private static ServerTrialIsolation InspectWindows(string expectedSid, string? artifactSha)
    { using var identity = WindowsIdentity.GetCurrent(); return InspectToken(identity, expectedSid, artifactSha, null, null); }
    [SupportedOSPlatform("windows")]
    internal static ServerTrialIsolation InspectManagerWorkerToken(string expectedSid, string artifactSha, SafeAccessTokenHandle token, CaptureWorkerMetadata metadata, ServerTrialWindowsAccess? access = null, Action<ServerTrialArtifact, Action<string, bool, string>>? verified = null)
    {
        // Wraps the worker's token rather than the current process, and passes
        // requireOwnExecutable false because the caller is not running the artifact's executable
        // itself.
        using var identity = new WindowsIdentity(token.DangerousGetHandle()); return InspectToken(identity, expectedSid, artifactSha, metadata, null, false, access, verified);
    }
    [SupportedOSPlatform("windows")]
    internal static ServerTrialIsolation InspectManagedWorker(CaptureWorkerAuthorization authorization, string expectedSid, string artifactSha)
    { authorization.Verify(); using var identity = WindowsIdentity.GetCurrent(); return InspectToken(identity, expectedSid, artifactSha, authorization.Metadata, authorization); }
    [SupportedOSPlatform("windows")]
    internal static ServerTrialIsolation InspectScheduledWorker(string expectedSid, string? artifactSha = null, bool normal = false, bool programmatic = false)
    {
        // Both the expected SID and the actual process user must equal the fixed SID.
        using var identity = WindowsIdentity.GetCurrent(); ServerLandingTrialContract.Need(expectedSid == "S-1-5-21-3707582730-3609732066-1769523795-1000" && identity.User?.Value == expectedSid, "capture_task_batch_identity");
        // Requires a primary token with logon type 4, the Windows batch logon type.
        var token = CaptureWorkerNative.Token(identity.AccessToken, true); ServerLandingTrialContract.Need(token.Primary && token.LogonType == 4, "capture_task_batch_identity");
        // With no expected hash given, the manifest on disk is hashed directly (1 to 131072
        // bytes). That self-derived hash is then used, so artifact files are still checked against
        // the manifest, but the manifest is not checked against an external value.
        if (artifactSha is null) { using var file = File.OpenRead(Path.Combine(@"D:\PelnoRoResearch\PELNORO-DEEP-20261021-01\server-landing-trial-01", "code", "artifact-manifest.json")); var bytes = file.Length; ServerLandingTrialContract.Need(bytes > 0 && bytes <= 131072, "server_trial_artifact_limit"); artifactSha = Convert.ToHexStringLower(SHA256.HashData(file)); }
        return InspectToken(identity, expectedSid, artifactSha, null, null, true, null, null, true, normal, programmatic);
    }
    [SupportedOSPlatform("windows")]
    private static ServerTrialIsolation InspectToken(WindowsIdentity identity, string expectedSid, string? artifactSha, CaptureWorkerMetadata? metadata, CaptureWorkerAuthorization? authorization, bool requireOwnExecutable = true, ServerTrialWindowsAccess? existingAccess = null, Action<ServerTrialArtifact, Action<string, bool, string>>? verified = null, bool directScheduled = false, bool normal = false, bool programmatic = false)
    {
        // Any impersonation level other than None fails, so a thread running impersonated cannot
        // pass.
        var sid = identity.User?.Value ?? ""; ServerLandingTrialContract.Need(sid == expectedSid && identity.ImpersonationLevel == TokenImpersonationLevel.None, "server_trial_identity_changed");
        // An access object is created, and disposed by using, only when the caller supplied none.
        // A caller-supplied one is neither rechecked nor disposed here.
        using var owned = existingAccess is null ? new ServerTrialWindowsAccess(identity.AccessToken) : null; var access = existingAccess ?? owned!;
        if (existingAccess is null)
        {
            CheckIdentity(sid, access.Groups.Select(g=>g.Sid).ToArray(), false);
            ServerTrialWindowsAccess.CheckPrivileges(access.Privileges);
        }
        var root = @"D:\PelnoRoResearch\PELNORO-DEEP-20261021-01\server-landing-trial-01";
        Dictionary<string, PathProof> proofs = new(StringComparer.OrdinalIgnoreCase);
        var absent = new List<string>(); string? payloadSha = null; ServerTrialArtifact? artifact = null;
        // Computes and caches the token's maximum allowed access for a path. The cache key is
        // case-insensitive on the full path, so repeated ancestors are computed once, and a path
        // reused as the other kind (file versus directory) fails.
        uint Proof(string path, bool directory)
        {
            path = Path.GetFullPath(path);
            if (proofs.TryGetValue(path, out var existing)) { ServerLandingTrialContract.Need(existing.Directory == directory, "server_trial_path_kind"); return existing.Granted; }
            // With managed metadata, listed paths take their descriptor from metadata.Observe and
            // skip the on-disk link and kind checks.
            var metadataPath = metadata is not null && CaptureWorkerScope.MetadataPaths.Contains(path, StringComparer.OrdinalIgnoreCase);
            if (!metadataPath)
            {
                SafeAncestors(path);
                var attributes = File.GetAttributes(path); ServerLandingTrialContract.Need((attributes & FileAttributes.ReparsePoint) == 0 && attributes.HasFlag(FileAttributes.Directory) == directory, "server_trial_path_kind");
            }
            var security = metadataPath ? metadata!.Observe(path, directory) : directory
                ? new DirectoryInfo(path).GetAccessControl(AccessControlSections.Access | AccessControlSections.Owner | AccessControlSections.Group).GetSecurityDescriptorBinaryForm()
                : new FileInfo(path).GetAccessControl(AccessControlSections.Access | AccessControlSections.Owner | AccessControlSections.Group).GetSecurityDescriptorBinaryForm();
            // The SHA-256 of the raw descriptor is stored with the rights, so any ACL or owner
            // change alters the fingerprint.
            var granted = access.MaximumAllowed(security); proofs.Add(path, new(path, directory, granted, ServerLandingTrialContract.BytesHash(security))); return granted;
        }
        // Proves every parent up to the volume root. In directScheduled mode the walk stops at the
        // first parent outside the trial root; walking upward never re-enters it.
        void CheckAncestors(string path) { for (var parent = Directory.GetParent(path); parent is not null; parent = parent.Parent) { var current = parent.FullName; if (directScheduled && !current.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) && current != root) break; ServerTrialWindowsAccess.CheckPath(() => Proof(current, true), current, "ancestor", "server_trial_effective_rights", "actual_token_access_check"); } }
        void CheckWithAncestors(string path, bool directory, string role) { ServerTrialWindowsAccess.CheckPath(() => Proof(path, directory), path, role, "server_trial_effective_rights", "actual_token_access_check"); CheckAncestors(path); }
        // Order matters: access on the root, code and work is proven before the layout is
        // enumerated. IO, access and security errors, except those tagged as actual file reads,
        // are turned into a single 403.
        try
        {
            CheckWithAncestors(root, true, metadata is null ? "code" : "readonly"); CheckWithAncestors(Path.Combine(root, "code"), true,
                metadata is null ? "code" : "readonly"); CheckWithAncestors(Path.Combine(root, "work"), true, "work");
            // The managed path enforces the fixed root layout after verifying the authorization.
            // Otherwise beforeUpload is true exactly when no artifact hash is expected.
            if (authorization is not null) CheckManagedLayout(authorization); else CheckLayoutCore(root, artifactSha is null, metadata is not null, directScheduled, normal, programmatic);
            // Outside directScheduled mode, the fixed production directories and files are also
            // proven, so the fingerprint records what this account could do to them.
            if (!directScheduled) foreach (var path in new[]{@"D:\CalbeNixYellowPages", @"D:\CalbeNixYellowPages\data", @"D:\CalbeNixYellowPages\releases\0.1.8-public.1-7eb841a" }) CheckWithAncestors(path, true, "production");
            if (!directScheduled) foreach (var path in new[] { @"D:\CalbeNixYellowPages\data\directory.db", @"D:\CalbeNixYellowPages\releases\0.1.8-public.1-7eb841a\CalbeNix.Directory.exe" }) CheckWithAncestors(path, false, "production");
            if (!directScheduled) foreach (var suffix in new[] { "-wal", "-shm" })
            {
                var path = @"D:\CalbeNixYellowPages\data\directory.db" + suffix;
                // A missing -wal or -shm file is not an error. The data directory's rights are
                // proven instead and the path is recorded as absent, and that absent entry goes
                // into the fingerprint.
                try { CheckWithAncestors(path, false, "production"); }
                catch (FileNotFoundException) { ServerTrialWindowsAccess.CheckPath(() => Proof(@"D:\CalbeNixYellowPages\data", true), @"D:\CalbeNixYellowPages\data", "production", "server_trial_effective_rights", "actual_token_access_check"); absent.Add(path + ":absent_parent_cannot_create"); }
            }
            if (artifactSha is not null)
            {
                // The payload archive is read as the inspected token and must be 1 to 67108864
                // bytes (64 MiB). Its SHA-256 becomes payloadSha.
                var payload = Path.Combine(root, "payload.zip"); CheckWithAncestors(payload, false, "readonly");
                payloadSha = ReadArtifactOperation(payload, identity.AccessToken, () => { using var file = new FileStream(payload, FileMode.Open, FileAccess.Read, FileShare.Read); var bytes = file.Length; ServerLandingTrialContract.Need(bytes > 0 && bytes <= 67108864, "server_trial_archive_limit"); return Convert.ToHexStringLower(SHA256.HashData(file)); });
                // Each manifest file and directory is access-checked through the same proof cache.
                // Roles come from ArtifactRole, or readonly when worker metadata is present.
                artifact = VerifyArtifact(Path.Combine(root, "code"), artifactSha, requireOwnExecutable, (path, directory) => CheckWithAncestors(path, directory, metadata is null ? ServerTrialWindowsAccess.ArtifactRole(path, directory) : "readonly"), identity.AccessToken);
            }
            var run = Path.Combine(root, "work", "run-01");
            // An existing run-01 must be a directory whose rights pass CheckPath. It is checked
            // directly rather than through Proof, so it is not part of the fingerprint. A missing
            // run-01 is accepted.
            try { var attrs = File.GetAttributes(run); ServerLandingTrialContract.Need(attrs.HasFlag(FileAttributes.Directory), "server_trial_path_kind"); SafeAncestors(run); var sd = new DirectoryInfo(run).GetAccessControl(AccessControlSections.Access | AccessControlSections.Owner | AccessControlSections.Group); ServerTrialWindowsAccess.CheckPath(() => access.MaximumAllowed(sd.GetSecurityDescriptorBinaryForm()), run, "work", "server_trial_effective_rights", "actual_token_access_check"); }
            catch (FileNotFoundException) { }
            if (programmatic)
            {
                CheckWithAncestors(Path.Combine(root, "programmatic-authority.json"), false, "code");
                // Every entry under programmatic-runs is access-checked as work. These entries
                // also bypass Proof and do not enter the fingerprint.
                foreach (var item in ProgrammaticLayoutPaths(root)) { SafeAncestors(item); var security = Directory.Exists(item) ? new DirectoryInfo(item).GetAccessControl(AccessControlSections.Access | AccessControlSections.Owner | AccessControlSections.Group) : (FileSystemSecurity)new FileInfo(item).GetAccessControl(AccessControlSections.Access | AccessControlSections.Owner | AccessControlSections.Group); ServerTrialWindowsAccess.CheckPath(() => access.MaximumAllowed(security.GetSecurityDescriptorBinaryForm()), item, "work", "server_trial_effective_rights", "actual_token_access_check"); }
            }
            if (normal)
            {
                var requests = Path.Combine(root, "work", "requests");
                // The requests directory and each immediate subdirectory are access-checked. Files
                // inside request directories are not.
                if (Directory.Exists(requests)) foreach (var item in new[] { requests }.Concat(Directory.EnumerateDirectories(requests)))
                {
                    SafeAncestors(item); var security = new DirectoryInfo(item).GetAccessControl(AccessControlSections.Access | AccessControlSections.Owner | AccessControlSections.Group);
                    ServerTrialWindowsAccess.CheckPath(() => access.MaximumAllowed(security.GetSecurityDescriptorBinaryForm()), item, "work", "server_trial_effective_rights", "actual_token_access_check");
                }
            }
        }
        catch (Exception exception) when (exception is UnauthorizedAccessException or IOException or System.Security.SecurityException && CaptureAccessDiagnostic.From(exception)?.Source is not "actual_file_read")
        { throw new ApiFault(403, "server_trial_path_permissions_unknown", "A fixed descriptor, path or directory could not be verified."); }
        // The mode string records which path produced the result. directScheduled takes precedence
        // over managed, which takes precedence over an empty upload target.
        var managed = metadata is not null; var mode = directScheduled ? "scheduled_batch_artifact_permissions_and_hash" : managed ? "managed_batch_artifact_permissions_and_hash" : artifactSha is null ? "base_permissions_only_empty_upload_target" : "artifact_permissions_and_hash";
        // The fingerprint covers policy, SID, machine name, root, mode, both hashes, groups,
        // privileges, sorted path proofs and absent paths. Groups are normalised only for managed
        // and scheduled runs.
        var value = new ServerTrialIsolation(sid, Environment.MachineName,
            ServerLandingTrialContract.Hash(new { policy = directScheduled ? ScheduledPolicy : managed ? ManagedPolicy : "windows-maximum-allowed-and-new-run.v1", sid, computerName = Environment.MachineName, root, mode, artifact = artifactSha, payload = payloadSha,
                groups = managed || directScheduled ? ManagedFingerprintGroups(access.Groups) : access.Groups, privileges = access.Privileges, paths = proofs.Values.OrderBy(p => p.Path, StringComparer.OrdinalIgnoreCase).ToArray(), absentPaths = absent.ToArray() }), mode, artifactSha, payloadSha);
        // The callback runs only after the fingerprint is fixed. CheckWithAncestors is passed so
        // that callback proofs add cache entries without changing the returned value.
        if (artifact is not null && verified is not null) verified(artifact, CheckWithAncestors);
        return value;
    }
    /// <summary>
    /// Reads the manifest, checks it against the expected hash, verifies each listed file's size
    /// and SHA-256, and rejects any entry in the covered directories that the manifest does not
    /// list.
    /// </summary>
    internal static ServerTrialArtifact VerifyArtifact(string codeRoot, string expectedManifestSha, bool requireOwnExecutable, Action<string, bool>? checkAccess = null, SafeAccessTokenHandle? readAs = null)
    {
        SafeAncestors(codeRoot); var manifestPath = Path.Combine(codeRoot, "artifact-manifest.json"); SafeAncestors(manifestPath);
        checkAccess?.Invoke(manifestPath, false);
        // The manifest must be at most 131072 bytes and valid UTF-8, since the strict decoder
        // throws. It is hashed as the UTF-8 re-encoding of the decoded text, then parsed.
        var artifact = ReadArtifactOperation(manifestPath, readAs, () => { using var manifestStream = new FileStream(manifestPath, FileMode.Open, FileAccess.Read, FileShare.Read); if (manifestStream.Length > 131072) throw new ApiFault(413, "server_trial_artifact_limit", "Manifest too large."); using var manifestReader = new StreamReader(manifestStream, new UTF8Encoding(false, true)); var manifestText = manifestReader.ReadToEnd(); ServerLandingTrialContract.Need(ServerLandingTrialContract.BytesHash(Encoding.UTF8.GetBytes(manifestText)) == expectedManifestSha, "server_trial_artifact_manifest"); return CaptureStartup.Step("artifact_parse", () => ServerLandingTrialContract.Parse<ServerTrialArtifact>(manifestText)); });
        // Requires the fixed schema string, a 40-hex-character commit, and 1 to 512 files whose
        // paths are unique ignoring case.
        ServerLandingTrialContract.Need(artifact.SchemaVersion == "pelnoro.server-trial-artifact.v1" && artifact.SourceCommit is { Length: 40 }
            && artifact.SourceCommit.All(Uri.IsHexDigit) && artifact.Files is { Length: >= 1 and <= 512 } && artifact.Files.Select(f => f.Path)
            .Distinct(StringComparer.OrdinalIgnoreCase).Count() == artifact.Files.Length, "server_trial_artifact_schema");
        // allowed holds every permitted file. allowedDirectories starts with codeRoot and gains
        // each intermediate directory of a listed file.
        var allowed = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { Path.GetFullPath(manifestPath) }; var allowedDirectories = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { Path.GetFullPath(codeRoot) };
        long total = 0;
        foreach (var file in artifact.Files)
        {
            // A relative path of 1 to 240 characters with no empty, "." or ".." segment and no
            // colon, which excludes drive-relative and alternate-stream forms.
            ServerLandingTrialContract.Need(file.Path is { Length: > 0 and <= 240 } && !Path.IsPathRooted(file.Path) && file.Path.Split('/', '\\').All(p => p.Length > 0 && p != "." && p != "..") && !file.Path.Contains(':'), "server_trial_artifact_path");
            // Re-checks containment after normalisation, so the resolved file must lie strictly
            // inside codeRoot.
            var path = Path.GetFullPath(Path.Combine(codeRoot, file.Path)); ServerLandingTrialContract.Need(path.StartsWith(Path.GetFullPath(codeRoot) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase), "server_trial_artifact_path");
            SafeAncestors(path); allowed.Add(path); for (var parent = Directory.GetParent(path); parent is not null && parent.FullName.StartsWith(Path.GetFullPath(codeRoot) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase); parent = parent.Parent) allowedDirectories.Add(parent.FullName);
            checkAccess?.Invoke(path, false);
            // Each file must match its declared size, be at most 33554432 bytes (32 MiB) and keep
            // the running total at or under 134217728 (128 MiB). Example: with 120 MiB already
            // read, a 10 MiB file fails.
            var bytes = ReadArtifactOperation(path, readAs, () => { using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read); ServerLandingTrialContract.Need(stream.Length == file.Bytes && stream.Length <= 33554432 && total + stream.Length <= 134217728, "server_trial_artifact_hash"); ServerLandingTrialContract.Need(Convert.ToHexStringLower(SHA256.HashData(stream)) == file.Sha256, "server_trial_artifact_hash"); return stream.Length; }); total += bytes;
        }
        foreach (var directory in allowedDirectories)
        {
            if (directory != Path.GetFullPath(codeRoot)) checkAccess?.Invoke(directory, true);
            // Listing each allowed directory catches extra files or folders. Entries are compared
            // as full paths, ignoring case.
            foreach (var entry in Directory.EnumerateFileSystemEntries(directory)) ServerLandingTrialContract.Need(allowed.Contains(entry) || allowedDirectories.Contains(entry), "server_trial_unknown_artifact_contents");
        }
        // When required, the manifest must list the exe and dll, and the running process and this
        // assembly must be loaded from exactly those paths under codeRoot.
        if (requireOwnExecutable) ServerLandingTrialContract.Need(artifact.Files.Any(f => f.Path == "PelnoRo.ServerLandingTrial.exe") && artifact.Files.Any(f => f.Path == "PelnoRo.ServerLandingTrial.dll") && Path.GetFullPath(Environment.ProcessPath!) == Path.Combine(codeRoot, "PelnoRo.ServerLandingTrial.exe") && typeof(ServerLandingTrialEnvironment).Assembly.Location == Path.Combine(codeRoot, "PelnoRo.ServerLandingTrial.dll"), "server_trial_wrong_executable");
        return artifact;
    }
    /// <summary>
    /// Runs the read, as readAs when given, and on failure attaches a diagnostic naming the path,
    /// its role and the running principal before rethrowing.
    /// </summary>
    internal static T ReadArtifactOperation<T>(string path, SafeAccessTokenHandle? readAs, Func<T> read)
    {
        T Read()
        {
            // The principal label names the fixed capture SID directly; any other SID is shown
            // only as the first 8 hex characters of its hash, followed by the impersonation level.
            var actual = "current_process"; if (OperatingSystem.IsWindows()) { using var id = WindowsIdentity.GetCurrent(); var sid = id.User?.Value ?? "unknown"; actual = (sid == "S-1-5-21-3707582730-3609732066-1769523795-1000" ? "CaptureAccount/SID-ending-1000" : "OtherPrincipal#" + ServerLandingTrialContract.BytesHash(Encoding.UTF8.GetBytes(sid))[..8]) + "/" + id.ImpersonationLevel; }
            try { return CaptureStartup.Step("artifact_read", read); }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or System.Text.Json.JsonException or DecoderFallbackException or ApiFault or System.Security.SecurityException)
            {
                if (OperatingSystem.IsWindows()) CaptureAccessDiagnostic.AttachReadFailure(exception, path, ServerTrialWindowsAccess.ArtifactRole(path, false), actual); throw;
            }
        }
        if (readAs is null) return Read();
        if (!OperatingSystem.IsWindows()) throw new ApiFault(403, "capture_worker_windows_only", "Native Windows identity required.");
        // The identity is resolved inside Read, so under impersonation the label reflects the
        // impersonated account.
        return WindowsIdentity.RunImpersonated(readAs, Read);
    }
    /// <summary>
    /// Lazily yields the container and then every descendant. It yields nothing if the container
    /// does not exist.
    /// </summary>
    internal static IEnumerable<string> ProgrammaticLayoutPaths(string root)
    {
        var container = Path.Combine(root, "work", "programmatic-runs");
        if (!Directory.Exists(container)) yield break;
        yield return container;
        foreach (var path in Directory.EnumerateFileSystemEntries(container, "*", SearchOption.AllDirectories)) yield return path;
    }
    internal static void CheckProgrammaticRuns(string root)
    {
        var container = Path.Combine(root, "work", "programmatic-runs"); SafeAncestors(container);
        // A missing container is valid, but a file with that name is not.
        if (!Directory.Exists(container)) { ProgrammaticBatchContract.Need(!File.Exists(container), "batch_run_container"); return; }
        // Taking 33 detects more than 32 runs. Loose files directly in the container are also
        // rejected.
        var runs = Directory.EnumerateDirectories(container).Take(33).ToArray();
        ProgrammaticBatchContract.Need(runs.Length <= 32 && !Directory.EnumerateFiles(container).Any(), "batch_run_history_limit");
        foreach (var run in runs)
        {
            ProgrammaticBatchContract.Need(ProgrammaticBatchContract.IsRunId(Path.GetFileName(run)), "batch_run_directory");
            // The run directory itself counts toward the 2048-entry limit, so a run may hold at
            // most 2047 descendants.
            var entries = 0; foreach (var path in new[] { run }.Concat(Directory.EnumerateFileSystemEntries(run, "*", SearchOption.AllDirectories)))
            {
                ProgrammaticBatchContract.Need(++entries <= 2048, "batch_run_file_limit"); SafeAncestors(path); var relative = Path.GetRelativePath(run, path).Replace('\\', '/'); if (relative == ".") continue;
                var parts = relative.Split('/'); var leaf = parts[^1];
                // The allow-list depends on depth. Top level allows the three subdirectories and
                // fixed run files. inputs may hold only the named input files. artifacts and
                // http-receipts may hold only 64-hex .txt or .json names, optionally with a 32-hex
                // partial suffix.
                if (Directory.Exists(path)) ProgrammaticBatchContract.Need(parts.Length == 1 && leaf is "inputs" or "artifacts" or "http-receipts", "batch_unknown_directory");
                else if (parts.Length == 1) ProgrammaticBatchContract.Need(leaf is "catalog.sqlite" or "catalog.sqlite-wal" or "catalog.sqlite-shm" or "catalog-final.sqlite"
                    or "startup-failure.json" or "programmatic-run.lock" or "before-programmatic-schema.sqlite" or "consumed.json" or "delivery.json" or "receipt.json" or "archive.json" or "delivery.zip"
                    || System.Text.RegularExpressions.Regex.IsMatch(leaf, @"\Adelivery\.zip\.partial-[a-f0-9]{32}\z"), "batch_unknown_run_file");
                else if (parts.Length == 2 && parts[0] == "inputs") ProgrammaticBatchContract.Need(leaf is "request.json" or "policy.json" or "config.json" or "seeds.json" or "baseline.sqlite" or "baseline-map.json", "batch_unknown_input");
                else ProgrammaticBatchContract.Need(parts.Length == 2 && parts[0] is "artifacts" or "http-receipts" && System.Text.RegularExpressions.Regex.IsMatch(leaf,
                    parts[0] == "artifacts" ? @"\A[a-f0-9]{64}\.txt(?:\.partial-[a-f0-9]{32})?\z" : @"\A[a-f0-9]{64}\.json(?:\.partial-[a-f0-9]{32})?\z"), "batch_unknown_artifact");
            }
        }
    }
    /// <summary>
    /// One entry per proven path, and the value hashed into the isolation fingerprint.
    /// </summary>
    private sealed record PathProof(string Path, bool Directory, uint Granted, string DescriptorSha256);
}
