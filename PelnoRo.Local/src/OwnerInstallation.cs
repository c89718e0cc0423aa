/*
 * Installs a verified portable package for the local owner, or reuses it, and then starts the
 * resident background process. Run resolves and normalizes the data, install and package roots,
 * verifies the package and rejects roots that nest inside one another. For prepare-install it only
 * returns a review. For install it either asks an already-active identical package for status, or
 * gets owner approval, creates or reopens the node root, and applies the package while the store
 * is paused. It then launches the resident executable and polls Ready until the status settles.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Windows.Forms;
using CalbeNix.Node;

namespace PelnoRo.Local;

internal static class OwnerInstallation
{
    internal static async Task<OwnerReply> Run(string command, Dictionary<string, string> flags)
    {
        string home = OwnerControl.Normalize(flags.GetValueOrDefault("--data-root", OwnerControl.DefaultData));
        string install = OwnerControl.Normalize(flags.GetValueOrDefault("--install-root", OwnerControl.DefaultInstall));
        // With no package root given, the default is the parent of the directory this program runs
        // from.
        string packageRoot = OwnerControl.Normalize(flags.GetValueOrDefault("--package-root",
            Path.GetDirectoryName(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar))!));
        PortableVerifiedPackage package = PortableNodePackage.Verify(packageRoot);
        if (package.Manifest.Schema is not 2 and not 3
            || package.Manifest.Version is not "0.1.0-r6-candidate.8" and not "0.1.0-r6-release.5")
            throw new IOException("tray_package_required");
        // An existing data directory means the identity is reopened and kept rather than created.
        PrivateNodeRoot? retained = Directory.Exists(home)
            ? PrivateNodeRoot.Open(home) : null;
        var manager = retained is null ? null
            : new PortableNodePackageManager(retained, install);
        PortableInstallation? current = manager?.CurrentInstallation();
        // This is true only when the active installation has this manifest hash and the package
        // root is the parent of the folder holding the current owner executable, so the installed
        // copy is running itself. Only then may the install and package roots overlap.
        bool portableAlreadyCurrent = current?.Active == true
            && current.ManifestSha256 == package.ManifestSha256 && manager is not null
            && string.Equals(packageRoot,
                OwnerControl.Normalize(Path.GetDirectoryName(
                    Path.GetDirectoryName(manager.ResolveCurrentOwnerExecutableForLocalOwner()))!),
                StringComparison.OrdinalIgnoreCase);
        // No root may become another's child or parent: package switching and state recovery
        // must retain exclusive trees.
        if (Overlaps(home, install) || Overlaps(install, home)
                || Overlaps(home, packageRoot) || Overlaps(packageRoot, home)
                || ((!portableAlreadyCurrent) && (Overlaps(install, packageRoot)
                    || Overlaps(packageRoot, install))))
            throw new IOException("installation_roots_overlap");
        // AlreadyCurrent compares only the manifest hash, unlike portableAlreadyCurrent, which
        // also checks where the package runs from.
        var review = new
        {
            package.Manifest.Version,
            package.Manifest.SignatureStatus,
            package.Manifest.TestOnly,
            package.Bytes,
            DataRoot = home,
            InstallRoot = install,
            Capabilities = LocalCapabilities.Options,
            SelectedCapabilities = LocalCapabilities.DefaultSelection,
            IndependentSchemas = true,
            RetainsIdentity = retained is not null,
            // Fresh writes are UTF-8 only. Ordinary Tray surfaces must not expose
            // an owner mode selector that asks a non-technical user to understand GBK.
            Encoding = new
            {
                Gbk = false,
                Utf8 = true,
                HistoricalMixedStorage = false,
                OwnerModeSelector = false,
                RetainedFundsChange = false
            },
            AlreadyCurrent = current?.Active == true && current.ManifestSha256 == package.ManifestSha256
        };
        // Nothing is written or launched before this return.
        if (command == "prepare-install")
        {
            return new OwnerReply(true, "installation_review", review,
                retained is null ? "本人首次确认后安装；不改私人目录或系统权限。" : null);
        }
        if (command != "install") throw new IOException("invalid_fixed_command");

        if (current is { Active: true } active && active.ManifestSha256 == package.ManifestSha256)
        {
            // A valid same-package caller is an exact idempotency check, not a
            // 6s data health waiter. Only an unavailable local channel may fall
            // through to the fixed package launchpad below.
            try { return await OwnerControl.Call(home, new("status"), 6000); }
            catch (IOException) { }
            catch (TimeoutException) { }
            catch (OperationCanceledException) { }
            catch (NodeFault ex) when (ex.Code == "owner_background_unavailable") { }
            // This is reached only when the running background could not be reached for status;
            // the current executable is started again and awaited.
            Launch(manager!.ResolveCurrentOwnerExecutableForLocalOwner(), home, install);
            return await Ready(home);
        }
        // No installation is recorded. Either this is a first install, or retained data has no
        // portable installation yet, and each case gets its own approval dialog.
        if (current is null)
        {
            // The visible first-install dialog is itself the owner review.
            // Creating the retained identity belongs to the approved Install
            // action and must not require a prior test-only private-root gap.
            LocalCapabilitySelection? selection = retained is null
                ? CapabilitySelectionDialog.Show(package.Manifest.TestOnly
                    ? "未签名开发候选；哈希不证明发布者。" : "已验证固定发布者签名。", home, install)
                : null;
            // A null selection means the dialog was dismissed; no node root has been created at
            // this point.
            if (retained is null && selection is null)
                return new OwnerReply(false, "owner_approval_required", review, "本次未创建节点。本人可在同一入口再次开始。");
            if (retained is not null && MessageBox.Show(
                    "安装本机程序并保留原身份、能力范围和历史；不补建或续期客户许可。"
                    + $"\n包权限：{string.Join("、", package.Manifest.Permissions)}"
                    + $"\n{(package.Manifest.TestOnly
                        ? "未签名开发候选；哈希不证明发布者。"
                        : "固定发布者签名已核对。")}",
                    "PelnoRo · 接续原数据", MessageBoxButtons.OKCancel, MessageBoxIcon.Question
                    ) != DialogResult.OK)
                return new OwnerReply(false, "owner_approval_required", review, "原数据和许可保留。");
            // The identity is created only after approval, and its profile stores the digest of
            // the selection that was approved. A retained root must already contain
            // local-journey.json.
            if (retained is null)
            {
                string digest = LocalCapabilities.ReviewDigest(selection!);
                retained = PrivateNodeRoot.Initialize(home);
                LocalJourneySetup.PrepareCapability(retained, selection!, digest);
            }
            else if (!File.Exists(retained.PathOf("local-journey.json")))
                throw new IOException("retained_node_profile_missing");
            // Reopen through the same typed root/profile as the running node, so
            // portable installation cannot create a second identity lineage.
            manager = new PortableNodePackageManager(retained, install);
        }
        if (retained is null) throw new IOException("original_node_missing");
        var store = new NodeWorkStore(retained);
        NodeLifecycleStatus health = store.GetLifecycleStatus();
        // The package is switched only on an idle node. Any unfinished task, active slot or held
        // reservation throws 409 before anything is paused or applied.
        if (health.UnfinishedTasks != 0 || health.ActiveSlots != 0 || health.HeldReservations != 0)
        {
            throw new NodeFault(409, "portable_exit_preflight_blocked", "原任务仍未决；保留原程序和数据，先正常收束。",
                    false, "修正请求后再试。");
        }
        // Pausing keeps new work from starting during the switch. The finally restores the pause
        // flag read earlier, so a node that was already paused stays paused, even when the owner
        // cancels below.
        store.SetPaused(true);
        try
        {
            PortablePackageReview matched = manager!.Review(packageRoot);
            // Only an upgrade of an existing installation asks about added permissions, because a
            // first install was approved in the earlier dialog. Declining returns before
            // ApplyReviewedForLocalOwner runs.
            if (current is not null && matched.AddedPermissions.Length > 0)
            {
                if (MessageBox.Show(string.Join("\n", matched.PermissionDifferences.Select(
                        difference => difference.Description)),
                        "本人批准新增范围", MessageBoxButtons.OKCancel) != DialogResult.OK)
                    return new OwnerReply(false, "owner_approval_required", review, null);
            }
            manager.ApplyReviewedForLocalOwner(packageRoot, new PortableLocalApproval(
                matched.ReviewDigest, matched.AddedPermissions));
        }
        finally { store.SetPaused(health.Paused); }
        Launch(manager!.ResolveCurrentOwnerExecutableForLocalOwner(), home, install);
        return await Ready(home);
    }
    /// <summary>
    /// Disposing the Process handle does not stop the child. A null from Process.Start is treated
    /// as a failed start.
    /// </summary>
    private static void Launch(string executable, string home, string install)
    {
        using Process child = Process.Start(new ProcessStartInfo(executable)
        {
            UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(executable)!,
            ArgumentList = { "--resident", "--data-root", home, "--install-root", install }
        }) ?? throw new IOException("resident_start_failed");
    }
    /// <summary>
    /// Any settled code, including an error code, is returned as it is. Each attempt takes up to
    /// about 1.1 s, so the wait lasts roughly 110 s before resident_start_not_verified is returned.
    /// </summary>
    private static async Task<OwnerReply> Ready(string home)
    {
        // Polls up to 100 times, with a 1-second call budget plus 100 ms between attempts, until
        // the status code stops being "starting" (a status whose reply outlasted the budget is
        // asked again).
        for (int attempt = 0; attempt < 100; attempt++)
        {
            try
            {
                OwnerReply reply = await OwnerControl.Call(home, new("status"), 1000);
                if (reply.Code is not "starting" and not "owner_action_outcome_pending") return reply;
            }
            catch (IOException) { }
            catch (TimeoutException) { }
            catch (OperationCanceledException) { }
            catch (NodeFault ex) when (ex.Code == "owner_background_unavailable") { }
            await Task.Delay(100);
        }
        return new OwnerReply(false, "resident_start_not_verified",
            null, "原安装和数据保留；从同一入口读取状态，不重复创建身份。");
    }
    /// <summary>
    /// Tests whether b is a or lies inside a, ignoring case. Appending the separator stops prefix
    /// matches such as "C:\App" against "C:\Apps", and callers test both directions.
    /// </summary>
    internal static bool Overlaps(string a, string b) => b.Equals(a, StringComparison.OrdinalIgnoreCase)
        || b.StartsWith(a + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
}
