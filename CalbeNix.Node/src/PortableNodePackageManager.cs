/*
 * Manages portable program versions under an install root that must stay apart from the node data
 * directory. The pointer file current.json records the current version, whether it is active, and
 * the state of its program files. Each read of the pointer checks it against this node and, while
 * files are present, re-verifies the installed manifest. A switch builds a review whose digest the
 * owner approves. Under the controller and install locks, the package is then copied into a
 * staging folder, verified, moved into versions/<version>, and the pointer is replaced.
 * Deactivation marks the pointer inactive, and removal later deletes only rehashed manifest files,
 * recording its progress in the pointer.
 */
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text.Json;

namespace CalbeNix.Node;

/// <summary>
/// Installs, switches, deactivates and removes portable program versions for the local owner.
/// Node data stays in its external directory and is never read as part of a package.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class PortableNodePackageManager
{
    /// <summary>
    /// Supplies node identity, data paths, the stop request and the controller lock used
    /// throughout.
    /// </summary>
    private readonly PrivateNodeRoot root;
    private readonly string installRoot;
    /// <summary>
    /// Work store that gives pause state and lifecycle counts, and runs callbacks with the current
    /// portable requirements; built here with fixed arguments.
    /// </summary>
    private readonly NodeWorkStore work;

    public PortableNodePackageManager(PrivateNodeRoot root, string absoluteInstallRoot)
    {
        this.root = root;
        installRoot = PortableNodePackage.SafeAbsolute(absoluteInstallRoot);
        // The data directory is taken as the folder that holds node.db.
        var dataRoot = Path.GetDirectoryName(root.PathOf("node.db"))!;
        // Nesting is refused in both directions, so an install root of C:\N with data under
        // C:\N\data fails, and so does the reverse.
        if (Contains(installRoot, dataRoot) || Contains(dataRoot, installRoot))
            throw PortableNodePackage.Fault("portable_data_root_overlap", "程序目录必须与外置节点数据目录分离。", 403);
        work = new NodeWorkStore(root, null, null, false, null, FakePaymentScenario.Authorized);
    }

    /// <summary>
    /// Case-insensitive containment, true for equal paths or a child that starts with parent plus a
    /// separator; the separator keeps C:\Node from matching C:\Node2.
    /// </summary>
    private static bool Contains(string parent, string child) =>
        child.Equals(parent, StringComparison.OrdinalIgnoreCase) ||
        child.StartsWith(parent + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);

    private string Pointer => Path.Combine(installRoot, "current.json");

    private string VersionDirectory(string version) => Path.Combine(installRoot, "versions", version);

    /// <summary>
    /// Holds install.lock open with FileShare.None; a second opener gets an IOException, which
    /// becomes the 409 busy fault. The lock lasts until the caller disposes the stream.
    /// </summary>
    private FileStream TakeInstallLock()
    {
        PortableNodePackage.CheckNoLinks(installRoot);
        Directory.CreateDirectory(installRoot);
        var path = Path.Combine(installRoot, "install.lock");
        PortableNodePackage.CheckNoLinks(path);
        try
        {
            return new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        }
        catch (IOException)
        {
            throw PortableNodePackage.Fault("portable_install_busy", "此程序目录已有版本切换操作。", 409);
        }
    }

    /// <summary>
    /// Returns null when there is no pointer file. It rejects files over 16 KiB before buffering
    /// them, then checks that the pointer metadata is valid for this node id.
    /// </summary>
    private PortableInstallation? ReadPointer()
    {
        PortableNodePackage.CheckNoLinks(Pointer);
        if (!File.Exists(Pointer)) return null;
        using var file = new FileStream(Pointer, FileMode.Open, FileAccess.Read, FileShare.Read);
        if (file.Length > 16 * 1024) throw PortableNodePackage.Fault("portable_pointer_invalid", "现有程序版本指针无效。", 422);
        using var buffer = new MemoryStream();
        file.CopyTo(buffer);
        var pointer = NodeJson.Read<PortableInstallation>(buffer.ToArray(), [
            "node_id", "version", "manifest_sha256", "permissions", "previous_version", "active",
            "external_data_preserved", "public_execution_enabled", "ai_available", "signature_status"]);
        if (!PortableNodePackage.ValidPointerMetadata(pointer, root.Identity.NodeId))
            throw PortableNodePackage.Fault("portable_pointer_invalid", "现有程序指针不属于当前节点或越过本阶段权限。", 403);
        // Only a pointer whose program files are "present" is re-verified against its version
        // directory; "removing" and "removed" pointers are returned as read, so an interrupted
        // removal can still load its pointer.
        if (pointer.ProgramFilesState != "present") return pointer;
        var installed = PortableNodePackage.Verify(VersionDirectory(pointer.Version));
        // The installed manifest hash, signature status and permissions must all equal the
        // pointer's values; permissions compare ordinally and in order.
        if (installed.ManifestSha256 != pointer.ManifestSha256 ||
            installed.Manifest.SignatureStatus != pointer.SignatureStatus ||
            !installed.Manifest.Permissions.SequenceEqual(pointer.Permissions, StringComparer.Ordinal))
            throw PortableNodePackage.Fault("portable_pointer_invalid", "当前程序版本或权限声明已变化。", 403);
        return pointer;
    }

    public PortableInstallation? CurrentInstallation() => ReadPointer();

    /// <summary>
    /// Fails when there is no pointer or it is inactive. Tray versions keep the node executable
    /// under "owner", other versions under "node".
    /// </summary>
    public string ResolveCurrentNodeExecutableForLocalOwner()
    {
        var pointer = ReadPointer();
        if (pointer is null || !pointer.Active)
            throw PortableNodePackage.Fault("portable_program_inactive", "便携程序尚未启用或已经停用。", 409);
        return Path.Combine(VersionDirectory(pointer.Version), PortableNodePackage.IsTrayVersion(pointer.Version) ? "owner" : "node", "CalbeNix.Node.exe");
    }

    /// <summary>
    /// Only active tray versions resolve an owner executable.
    /// </summary>
    public string ResolveCurrentOwnerExecutableForLocalOwner()
    {
        var pointer = ReadPointer();
        if (pointer is null || !pointer.Active || !PortableNodePackage.IsTrayVersion(pointer.Version))
            throw PortableNodePackage.Fault("portable_program_inactive", "托盘程序尚未安装或已停用。", 409);
        return Path.Combine(VersionDirectory(pointer.Version), "owner", "PelnoRo.Local.exe");
    }

    /// <summary>
    /// Takes the controller lock and releases it at once; success means no controller held it. Only
    /// controller_already_running maps to false, other faults propagate, and the answer can change
    /// right after.
    /// </summary>
    private bool ControllerStopped()
    {
        try
        {
            using var controllerLock = NodeApi.TakeControllerLock(root);
            return true;
        }
        catch (NodeFault fault) when (fault.Code == "controller_already_running")
        {
            return false;
        }
    }

    /// <summary>
    /// A switch needs the node paused, every task, slot, execution and reservation count at zero,
    /// and the exit preflight clear.
    /// </summary>
    private static bool Clear(NodeLifecycleStatus state) =>
        state.Paused && state.UnfinishedTasks == 0 && state.ActiveSlots == 0 && state.PossibleExecutionTasks == 0 &&
        state.HeldReservations == 0 && state.ExitPreflightClear;

    private PortablePackageReview BuildReview(PortableVerifiedPackage target, bool stopped, string directory)
    {
        // Data compatibility is judged from the candidate directory, inside the work store's
        // callback that supplies lifecycle state and required items.
        using var node = PortableDataCompatibility.OpenNode(directory, target);
        return work.WithPortableRequirements((NodeLifecycleStatus state, string[] required) =>
        {
            var compatibility = PortableDataCompatibility.CheckRequirements(node, required);
            var current = ReadPointer();
            string[] currentPermissions = current?.Permissions ?? [];
            // Added and removed lists are ordinal-sorted set differences; current [a,b] and target
            // [b,c] give added [c] and removed [a].
            var added = target.Manifest.Permissions.Except(currentPermissions, StringComparer.Ordinal).Order(StringComparer.Ordinal).ToArray();
            var removed = currentPermissions.Except(target.Manifest.Permissions, StringComparer.Ordinal).Order(StringComparer.Ordinal).ToArray();
            var differences = added.Select(p => new PortablePermissionDifference(p, PortableNodePackage.PermissionDescription(p), "added"))
                .Concat(removed.Select(p => new PortablePermissionDifference(p, PortableNodePackage.PermissionDescription(p), "removed")))
                .ToArray();
            // The digest covers node id, current pointer, target manifest hash, lifecycle state,
            // stopped flag and compatibility, so any change there invalidates an earlier approval.
            var digest = PortableNodePackage.Hash(JsonSerializer.SerializeToUtf8Bytes(
                new { root.Identity.NodeId, Current = current, target.ManifestSha256, State = state, Stopped = stopped, DataCompatibility = compatibility },
                NodeJson.Options));
            return new PortablePackageReview(current?.Version, target.Manifest.Version, target.Manifest.SignatureStatus, false,
                target.Manifest.TestOnly, false, false, differences, added, digest, target.ManifestSha256, stopped,
                stopped && Clear(state) && compatibility.Compatible, state)
            {
                DataCompatibility = compatibility,
            };
        });
    }

    /// <summary>
    /// Verifies the package and probes the controller afresh on every call.
    /// </summary>
    public PortablePackageReview Review(string packageDirectory) =>
        BuildReview(PortableNodePackage.Verify(packageDirectory), ControllerStopped(), packageDirectory);

    /// <summary>
    /// Pauses work and asks the node to stop; the Stopped flag is only an immediate probe and may
    /// be false while shutdown is still pending.
    /// </summary>
    public PortableStopResult RequestPauseAndStop()
    {
        work.SetPaused(true, null);
        root.RequestNodeStop();
        return new PortableStopResult(true, ControllerStopped(), true, "pending_no_e4", work.GetLifecycleStatus());
    }

    /// <summary>
    /// Refuses redirected or non-interactive consoles with 423; any reply except exactly "yes"
    /// cancels.
    /// </summary>
    private static void Confirm(string prompt)
    {
        if (Console.IsInputRedirected || Console.IsOutputRedirected || !Environment.UserInteractive)
            throw PortableNodePackage.Fault("owner_interactive_confirmation_required", "程序切换需要本人在真实本机终端查看权限差异并确认。", 423);
        Console.WriteLine(prompt);
        if (Console.ReadLine() != "yes")
            throw PortableNodePackage.Fault("portable_operation_canceled", "本次程序操作已取消。", 409);
    }

    public PortableInstallation SwitchConfirmedForLocalOwner(string packageDirectory, string expectedReviewDigest)
    {
        // The interactivity check runs before any review work, so scripted callers fail early.
        if (Console.IsInputRedirected || Console.IsOutputRedirected || !Environment.UserInteractive)
            throw PortableNodePackage.Fault("owner_interactive_confirmation_required", "程序切换需要本人在真实本机终端确认，不能通过自动输入批准。", 423);
        // The review is rebuilt and must match the digest the caller saw earlier.
        var review = Review(packageDirectory);
        if (review.ReviewDigest != expectedReviewDigest)
            throw PortableNodePackage.Fault("portable_review_changed", "版本、权限或退出状态已变化，请重新查看。", 409);
        Console.WriteLine(JsonSerializer.Serialize(review, NodeJson.Options));
        Confirm((review.SignatureStatus == "publisher_signed" ? "已核对固定发布者签名。" : "此包未签名；哈希仅校验完整性。") +
            "只切本机程序，保留外置数据；公共执行关闭、AI 不可用。输入 yes 确认，其他输入取消。");
        // The approval lists exactly the review's added permissions, which the owner has just seen
        // printed.
        return ApplyReviewedForLocalOwner(packageDirectory, new PortableLocalApproval(review.ReviewDigest, review.AddedPermissions));
    }

    public PortableInstallation ApplyReviewedForLocalOwner(string packageDirectory, PortableLocalApproval approval)
    {
        // The controller lock, then the install lock, are held for the whole method, so no
        // controller can start during the copy or the pointer write.
        using var controllerLock = NodeApi.TakeControllerLock(root);
        using var installLock = TakeInstallLock();
        var packageRoot = PortableNodePackage.SafeAbsolute(packageDirectory);
        var dataRoot = Path.GetDirectoryName(root.PathOf("node.db"))!;
        if (Contains(dataRoot, packageRoot) || Contains(packageRoot, dataRoot))
            throw PortableNodePackage.Fault("portable_data_root_overlap", "程序包不能读取节点数据目录。", 403);
        var target = PortableNodePackage.Verify(packageRoot);
        // Stopped is passed as true because this method now holds the controller lock.
        var review = BuildReview(target, true, packageRoot);
        if (review.DataCompatibility is { Compatible: false })
            throw PortableNodePackage.Fault("portable_data_incompatible", "Candidate cannot read retained operator-scoped history safely.", 409);
        if (!review.CanSwitch)
            throw PortableNodePackage.Fault("portable_exit_preflight_blocked", "先暂停并退出原节点；未结任务、未知执行或占用资源必须保留核对。", 409);
        if (approval is null || approval.ReviewDigest != review.ReviewDigest)
            throw PortableNodePackage.Fault("portable_review_changed", "已确认的清单、权限或退出状态发生变化。", 409);
        // The approved list is sorted before comparison with the already sorted added list; a
        // missing, extra or duplicate entry fails with 423.
        if (approval.ApprovedAddedPermissions is null ||
            !approval.ApprovedAddedPermissions.Order(StringComparer.Ordinal).SequenceEqual(review.AddedPermissions, StringComparer.Ordinal))
            throw PortableNodePackage.Fault("portable_permission_confirmation_required", "新增权限尚未逐项获准，版本不会切换。", 423);

        var versionDirectory = VersionDirectory(target.Manifest.Version);
        PortableNodePackage.CheckNoLinks(versionDirectory);
        // An existing version directory is reused only when its verified manifest hash matches;
        // otherwise the fault is raised and its files are not overwritten.
        if (Directory.Exists(versionDirectory))
        {
            if (PortableNodePackage.Verify(versionDirectory).ManifestSha256 != target.ManifestSha256)
                throw PortableNodePackage.Fault("portable_version_collision", "此固定版本已有不同程序，旧文件不会覆盖。", 409);
        }
        else
        {
            // Files go to a randomly named staging folder, so a partial copy never appears under
            // the version name; Directory.Move publishes it only after verification.
            var stage = Path.Combine(installRoot, "versions", ".stage-" + Guid.NewGuid().ToString("N"));
            PortableNodePackage.CheckNoLinks(stage);
            Directory.CreateDirectory(stage);
            foreach (var file in target.Manifest.Files)
            {
                using var source = PortableNodePackage.OpenFile(packageRoot, file);
                // Manifest paths use '/' and are converted to the platform separator.
                var destination = Path.Combine(stage, file.Path.Replace('/', Path.DirectorySeparatorChar));
                Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                // CreateNew throws if the file already exists, so a repeated manifest path stops
                // the copy.
                using var output = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None);
                source.CopyTo(output);
                output.Flush(true);
            }
            // The manifest is read and hashed again after copying, which catches a package changed
            // during the copy.
            var manifestBytes = PortableNodePackage.ReadManifest(packageRoot);
            if (PortableNodePackage.Hash(manifestBytes) != target.ManifestSha256)
                throw PortableNodePackage.Fault("portable_review_changed", "复制期间清单发生变化。", 409);
            using (var manifestOutput = new FileStream(Path.Combine(stage, "portable-manifest.json"), FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                manifestOutput.Write(manifestBytes);
                manifestOutput.Flush(true);
            }
            // Schema 3 packages also carry a signature file, and it is copied with the manifest.
            if (target.Manifest.Schema == 3)
            {
                var signatureBytes = PortablePackageSignature.Read(packageRoot);
                using var signatureOutput = new FileStream(Path.Combine(stage, "portable-manifest.signature.json"), FileMode.CreateNew, FileAccess.Write, FileShare.None);
                signatureOutput.Write(signatureBytes);
                signatureOutput.Flush(true);
            }
            // The staged copy is verified as a whole package before it is moved.
            if (PortableNodePackage.Verify(stage).ManifestSha256 != target.ManifestSha256)
                throw PortableNodePackage.Fault("portable_hash_mismatch", "复制结果不符合原清单。", 403);
            Directory.Move(stage, versionDirectory);
        }

        using var installedNode = PortableDataCompatibility.OpenNode(versionDirectory, target);
        // State and compatibility are checked again against the installed copy just before the
        // pointer write; on failure the old pointer stays, though the new version directory
        // remains.
        return work.WithPortableRequirements((NodeLifecycleStatus state, string[] required) =>
        {
            if (!Clear(state))
                throw PortableNodePackage.Fault("portable_exit_preflight_blocked", "切换前原任务状态变化，保留旧程序指针。", 409);
            if (!PortableDataCompatibility.CheckRequirements(installedNode, required).Compatible)
                throw PortableNodePackage.Fault("portable_data_incompatible", "Retained history now requires an isolation-aware candidate; original pointer preserved.", 409);
            var previous = ReadPointer();
            // The new pointer keeps the previous version, is active, and records program files as
            // present.
            var installation = new PortableInstallation(root.Identity.NodeId, target.Manifest.Version, target.ManifestSha256,
                target.Manifest.Permissions, previous?.Version, true, true, false, false, target.Manifest.SignatureStatus, "present");
            WritePointer(installation);
            return installation;
        });
    }

    /// <summary>
    /// Writes a temporary file in the install root, flushes it to disk, and moves it over
    /// current.json with overwrite, replacing the pointer in one rename.
    /// </summary>
    private void WritePointer(PortableInstallation pointer)
    {
        PortableNodePackage.CheckNoLinks(Pointer);
        var temporary = Path.Combine(installRoot, ".pointer-" + Guid.NewGuid().ToString("N") + ".json");
        using (var file = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
        {
            file.Write(JsonSerializer.SerializeToUtf8Bytes(pointer, NodeJson.Options));
            file.Flush(true);
        }
        File.Move(temporary, Pointer, true);
    }

    public PortableDeactivation DeactivateConfirmedForLocalOwner()
    {
        // The prompt text describes the effect of deactivation; pausing and the pointer change
        // happen in the method called next.
        Confirm("停用便携程序指针并停止接单；所有程序和未结数据保留，公共公告撤回等待 E4 接线。输入 yes 确认，其他输入取消。");
        return PrepareUninstallForLocalOwner();
    }

    public PortableDeactivation PrepareUninstallForLocalOwner()
    {
        // Pause and stop happen before the install lock is taken; the node is not waited for.
        var stop = RequestPauseAndStop();
        using var installLock = TakeInstallLock();
        var pointer = ReadPointer();
        // Without a pointer nothing is written, but a deactivation result is still returned.
        if (pointer is not null) WritePointer(pointer with { Active = false });
        return new PortableDeactivation(true, stop.Stopped, true, true, true, "pending_no_e4", work.GetLifecycleStatus());
    }

    public PortableFileRemoval RemoveDeactivatedProgramFilesForLocalOwner()
    {
        using var controllerLock = NodeApi.TakeControllerLock(root);
        using var installLock = TakeInstallLock();
        // tray.lock in the data directory is opened with FileShare.None, so a process holding it
        // makes removal fail here.
        using var trayLock = new FileStream(root.PathOf("tray.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        var installation = ReadPointer() ?? throw PortableNodePackage.Fault("portable_program_missing", "没有原安装记录。", 409);
        if (installation.Active)
            throw PortableNodePackage.Fault("portable_program_active", "先经正常本人入口停止并停用程序。", 409);
        var state = work.GetLifecycleStatus();
        // These counts are checked directly; the exit preflight flag used for switching is not
        // part of this test.
        if (!state.Paused || state.UnfinishedTasks != 0 || state.ActiveSlots != 0 || state.PossibleExecutionTasks != 0 || state.HeldReservations != 0)
            throw PortableNodePackage.Fault("portable_exit_preflight_blocked", "原任务或资源占用仍未决；仅停用不等于可删除程序，保留原文件继续核对。", 409);
        // A pointer already marked removed returns at once and reports whether the version folder
        // still exists.
        if (installation.ProgramFilesState == "removed")
            return new PortableFileRemoval(true, true, Directory.Exists(VersionDirectory(installation.Version)), 0);

        var directory = VersionDirectory(installation.Version);
        PortableNodePackage.CheckNoLinks(directory);
        var manifestBytes = PortableNodePackage.ReadManifest(directory);
        if (PortableNodePackage.Hash(manifestBytes) != installation.ManifestSha256)
            throw PortableNodePackage.Fault("portable_manifest_changed", "原安装清单改变，不猜测删除。", 409);
        var manifest = JsonSerializer.Deserialize<PortablePackageManifest>(manifestBytes, NodeJson.Options)
            ?? throw new IOException("portable_manifest_missing");
        // Tray versions expect their own file list; others expect the allowed file set. The sorted
        // paths must match exactly.
        var expectedFiles = PortableNodePackage.IsTrayVersion(installation.Version)
            ? PortableTrayFiles.ForVersion(installation.Version)
            : PortableNodePackage.AllowedFiles;
        if (manifest.Version != installation.Version ||
            !manifest.Permissions.SequenceEqual(installation.Permissions) ||
            !manifest.Files.Select(f => f.Path).Order(StringComparer.Ordinal).SequenceEqual(expectedFiles.Order(StringComparer.Ordinal)))
            throw new IOException("original_file_layout_changed");

        // Every file still present is rehashed before anything is deleted, and one changed file
        // aborts. Missing files are skipped, so an earlier partial removal can resume.
        foreach (var file in manifest.Files)
        {
            var path = Path.Combine(directory, file.Path.Replace('/', Path.DirectorySeparatorChar));
            PortableNodePackage.CheckNoLinks(path);
            if (!File.Exists(path)) continue;
            using var stream = PortableNodePackage.OpenFile(directory, file);
            if (Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant() != file.Sha256)
                throw new IOException("original_program_file_changed");
        }

        // Marking "removing" first means ReadPointer stops verifying a half-deleted directory.
        WritePointer(installation with { ProgramFilesState = "removing" });
        foreach (var file in manifest.Files)
        {
            var path = Path.Combine(directory, file.Path.Replace('/', Path.DirectorySeparatorChar));
            PortableNodePackage.CheckNoLinks(path);
            // Delete errors are ignored here; the count below decides the outcome.
            try
            {
                if (File.Exists(path)) File.Delete(path);
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }
        var remaining = manifest.Files.Count(f => File.Exists(Path.Combine(directory, f.Path.Replace('/', Path.DirectorySeparatorChar))));
        // With files left, the result reports failure and the count, and the pointer stays
        // "removing" for a retry.
        if (remaining != 0) return new PortableFileRemoval(false, true, true, remaining);

        // The pointer says "removed" before the manifest files that verification needs are
        // deleted.
        WritePointer(installation with { ProgramFilesState = "removed" });
        File.Delete(Path.Combine(directory, "portable-manifest.json"));
        if (manifest.Schema == 3) File.Delete(Path.Combine(directory, "portable-manifest.signature.json"));
        // Collects each file's parent folders inside the version directory plus the directory
        // itself, longest path first, so children are emptied before parents.
        var directories = manifest.Files
            .SelectMany(f => ParentsWithin(Path.GetDirectoryName(Path.Combine(directory, f.Path.Replace('/', Path.DirectorySeparatorChar)))!, directory))
            .Append(directory)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderByDescending(p => p.Length);
        foreach (var folder in directories)
        {
            PortableNodePackage.CheckNoLinks(folder);
            try
            {
                // Non-recursive delete leaves any folder that still holds unlisted files.
                if (Directory.Exists(folder)) Directory.Delete(folder, false);
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }
        // The last value reports whether the version directory survived.
        return new PortableFileRemoval(true, true, Directory.Exists(directory), 0);
    }

    /// <summary>Yields the path and each parent that still lies strictly inside the boundary.</summary>
    internal static IEnumerable<string> ParentsWithin(string path, string boundary)
    {
        // For path D\owner\bin and boundary D this yields D\owner\bin and D\owner, then stops at
        // D; a path equal to the boundary yields nothing.
        while (path.StartsWith(boundary + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
        {
            yield return path;
            path = Path.GetDirectoryName(path)!;
        }
    }
}
