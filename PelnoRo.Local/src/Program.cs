/*
 * Routes the command line of a Windows owner program and manages its per-user startup shortcut.
 * Main hands provider-install arguments to a separate entry before any WinForms setup, opens a
 * buyer window for the exact buyer flag, and otherwise picks a command, defaulting to install or
 * resident mode from the program's folder layout. Install and file removal run in this process,
 * resident mode hosts a tray context, and every other allowed command goes to the running owner
 * through OwnerControl.Call with a per-command timeout. ApplyApproved writes or deletes a
 * Startup-folder shortcut named after the node identity, but not through reparse points or over a
 * shortcut it did not write.
 */
using CalbeNix.Node;

namespace PelnoRo.Local;
internal static class OwnerStartup
{
    /// <summary>
    /// The shortcut name embeds the node id, so each node root gets its own startup entry, and
    /// IsEnabled and ApplyApproved must build the same path.
    /// </summary>
    private static string Location(PrivateNodeRoot root) =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Startup),
            "PelnoRo-" + root.Identity.NodeId + ".lnk");

    /// <summary>
    /// Enabled means only that a file with the expected name exists; its target and arguments are
    /// not checked here.
    /// </summary>
    internal static bool IsEnabled(PrivateNodeRoot root) => File.Exists(Location(root));

    internal static void ApplyApproved(PrivateNodeRoot root, string executable, string home, string install,
        bool enabled, string? testFolder = null)
    {
        // A test folder replaces only the Startup directory and keeps the same file name, so the
        // ownership check below behaves the same.
        var location = testFolder is null
            ? Location(root)
            : Path.Combine(testFolder, "PelnoRo-" + root.Identity.NodeId + ".lnk");
        // Checked before any COM object is created, so a path through a junction or symbolic link
        // fails with startup_link_refused before anything is read, written or deleted.
        RefuseLinkedPath(location);
        object? shell = null, link = null;
        try
        {
            // Shortcuts go through the WScript.Shell COM object by late binding; if the ProgID is
            // not registered this throws shortcut_unavailable. CreateShortcut loads an existing
            // file at the location, or returns an empty shortcut if there is none.
            shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell")
                ?? throw new IOException("shortcut_unavailable"));
            link = shell.GetType().InvokeMember("CreateShortcut", System.Reflection.BindingFlags.InvokeMethod,
                null, shell, new object[] { location });
            var path = Path.GetFullPath(executable);
            // For example, home C:\Data yields --resident --data-root "C:\Data" --install-root
            // "<full install path>", the exact string compared against an existing shortcut.
            var arguments = "--resident --data-root " + Quote(home) + " --install-root " + Quote(install);
            // An existing shortcut counts as this program's only if its target equals the full
            // executable path, ignoring case, and its arguments match exactly. Otherwise the
            // method throws before deleting or overwriting it, whether enabling or disabling.
            if (File.Exists(location))
            {
                if (!string.Equals((string)link!.GetType().InvokeMember("TargetPath",
                    System.Reflection.BindingFlags.GetProperty, null, link, null)!, path,
                    StringComparison.OrdinalIgnoreCase)
                    || (string)link.GetType().InvokeMember("Arguments",
                    System.Reflection.BindingFlags.GetProperty, null, link, null)! != arguments)
                    throw new IOException("startup_item_not_owned");
            }
            // Disabling deletes only a shortcut that passed the check and returns without saving;
            // a missing file is not an error.
            if (!enabled)
            {
                if (File.Exists(location)) File.Delete(location);
                return;
            }
            // The working directory is the executable's folder and WindowStyle 1 means a normal
            // window. Nothing reaches disk until Save.
            link!.GetType().InvokeMember("TargetPath", System.Reflection.BindingFlags.SetProperty, null, link, new object[] { path });
            link.GetType().InvokeMember("Arguments", System.Reflection.BindingFlags.SetProperty, null, link, new object[] { arguments });
            link.GetType().InvokeMember("WorkingDirectory", System.Reflection.BindingFlags.SetProperty, null, link,
                new object[] { Path.GetDirectoryName(path)! });
            link.GetType().InvokeMember("Description", System.Reflection.BindingFlags.SetProperty, null, link,
                new object[] { "PelnoRo · " + root.Identity.NodeId });
            link.GetType().InvokeMember("WindowStyle", System.Reflection.BindingFlags.SetProperty, null, link, new object[] { 1 });
            link.GetType().InvokeMember("Save", System.Reflection.BindingFlags.InvokeMethod, null, link, Array.Empty<object>());
        }
        finally
        {
            // Both COM objects are released on return or exception, the shortcut before the shell
            // that created it.
            if (link is not null) System.Runtime.InteropServices.Marshal.FinalReleaseComObject(link);
            if (shell is not null) System.Runtime.InteropServices.Marshal.FinalReleaseComObject(shell);
        }
    }

    private static string Quote(string path)
    {
        // Quotes and control characters are refused because the path is wrapped in double quotes
        // inside one argument string, where an embedded quote would end the argument early. The
        // full path keeps the text the same regardless of the current directory.
        if (path.Contains('"') || path.Any(char.IsControl)) throw new IOException("invalid_startup_path");
        return "\"" + Path.GetFullPath(path) + "\"";
    }

    /// <summary>
    /// Walks from the drive root down through each component and throws if any existing one carries
    /// the reparse-point attribute. For C:\Users\a\x.lnk it checks C:\Users, then C:\Users\a, then
    /// the file. Missing components are skipped, and the root itself is never checked.
    /// </summary>
    private static void RefuseLinkedPath(string path)
    {
        var root = Path.GetPathRoot(path)!;
        foreach (var part in path[root.Length..].Split(Path.DirectorySeparatorChar, StringSplitOptions.RemoveEmptyEntries))
        {
            root = Path.Combine(root, part);
            if ((File.Exists(root) || Directory.Exists(root))
                && (File.GetAttributes(root) & FileAttributes.ReparsePoint) != 0)
                throw new IOException("startup_link_refused");
        }
    }
}

internal static class Program
{
    /// <summary>
    /// WinForms windows require a single-threaded apartment on the UI thread.
    /// </summary>
    [STAThread]
    private static int Main(string[] args)
    {
        // Provider installation runs before ApplicationConfiguration.Initialize, and its return
        // value becomes the exit code.
        if (args.Length != 0 && args[0] is "--provider-install" or "--provider-install-elevated" or "--prepare-provider-ai") return ProviderInstallationEntry.Run(args);
        ApplicationConfiguration.Initialize();
        try
        {
            // The buyer window opens only when --buyer is the sole argument; any extra argument
            // falls through to the owner commands.
            if (args.SequenceEqual(new[] { "--buyer" })) { Application.Run(new BuyerWindow()); return 0; }
            // TrimEnd drops the trailing separator so GetDirectoryName returns the parent:
            // C:\app\bin\ gives C:\app.
            var programFolder = Path.GetDirectoryName(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
            // With no arguments, resident mode is chosen when that folder lacks
            // portable-manifest.json or its path contains a versions directory, and install
            // otherwise. For example, C:\P\versions\2\app\ gives C:\P\versions\2, which contains
            // \versions\, so resident.
            var command = args.Length == 0
                ? !File.Exists(Path.Combine(programFolder!, "portable-manifest.json")) ||
                  programFolder!.Contains(Path.DirectorySeparatorChar + "versions" + Path.DirectorySeparatorChar)
                    ? "--resident" : "install"
                : args[0];
            // With no arguments, the derived command becomes the sole argument passed to flag
            // parsing.
            var parameters = OwnerControl.Flags(args.Length == 0 ? new[] { command } : args,
                "--data-root", "--install-root", "--package-root", "--service", "--title", "--summary",
                "--connection-program", "--review-digest", "--client", "--request-id");
            // Defaults apply when a flag is absent, and both roots are normalized before the
            // branches below use them.
            var home = OwnerControl.Normalize(parameters.GetValueOrDefault("--data-root", OwnerControl.DefaultData));
            var install = OwnerControl.Normalize(parameters.GetValueOrDefault("--install-root", OwnerControl.DefaultInstall));
            if (command is "prepare-install" or "install")
                return OwnerControl.Print(OwnerInstallation.Run(command, parameters).GetAwaiter().GetResult());
            if (command == "uninstall-files")
            {
                // Removal opens the node root under the data folder and acts on the install
                // folder; success in the reply reflects whether listed program files were removed.
                var manager = new PortableNodePackageManager(PrivateNodeRoot.Open(home), install);
                var removed = manager.RemoveDeactivatedProgramFilesForLocalOwner();
                return OwnerControl.Print(new OwnerReply(removed.ListedProgramFilesRemoved, "own_program_removal", removed,
                    "身份、订单、结果、名片和Windows恢复记录保留。"));
            }
            if (command == "--resident")
            {
                using var tray = TrayContext.Create(home, install);
                // When Create returns null, this process asks the existing owner to open its
                // window, with timeout 6_000, and exits 0 without running a tray.
                if (tray is null)
                {
                    OwnerControl.Call(home, new OwnerRequest("open", null, null, null, null, null, null, null), 6_000).GetAwaiter().GetResult();
                    return 0;
                }
                Application.Run(tray);
                return 0;
            }
            // Commands outside this fixed list are refused with unknown_command before anything is
            // sent to the owner.
            if (!new[]{ "status", "open", "hide", "pause", "resume", "stop", "stop-after-work",
                "keep-running", "services", "tasks", "pending", "income", "enable-service",
                "renew-service", "draft-card", "approve-card", "publish", "withdraw", "pause-service", "resume-service",
                "prepare-ai", "reconcile-ai", "reconcile-fixed", "connection", "session-entry", "prepare-session",
                "start-session", "session-status", "end-session", "prepare-connection", "start-connection",
                "connection-status", "end-connection", "prepare-relay", "start-relay", "relay-status",
                "end-relay", "prepare-client-access", "issue-client-access", "pending-client-handshakes",
                "prepare-client-handshake", "approve-client-handshake", "invitation", "startup-on", "startup-off",
                "uninstall-review", "uninstall" }.Contains(command)
                && command is not "automatic-admission" and not "automatic-admission-status")
                return OwnerControl.Print(new OwnerReply(false, "unknown_command", null,
                    "使用 prepare-install / install / status / open；管理命令只接受已支持的固定动作。"));
            // Absent optional flags are sent as null. The timeout is 20_000 for reconcile-fixed,
            // 6_000 for the listed status and short control commands, and 85_000 for the rest.
            var reply = OwnerControl.Call(home, new OwnerRequest(command, parameters.GetValueOrDefault("--service"),
                parameters.GetValueOrDefault("--title"), parameters.GetValueOrDefault("--summary"),
                parameters.GetValueOrDefault("--connection-program"), parameters.GetValueOrDefault("--review-digest"),
                parameters.GetValueOrDefault("--client"), parameters.GetValueOrDefault("--request-id")),
                command == "reconcile-fixed" ? 20_000
                : command is "status" or "resume" or "pause" or "session-status" or "end-connection" or "end-session" or "connection-status"
                    or "relay-status" or "end-relay" or "prepare-client-access" or "issue-client-access"
                    or "pending-client-handshakes" or "prepare-client-handshake" ? 6_000 : 85_000).GetAwaiter().GetResult();
            return OwnerControl.Print(reply);
        }
        catch (NodeFault fault)
        {
            // Node faults keep their own code and message in the printed reply.
            return OwnerControl.Print(new OwnerReply(false, fault.Code, null, fault.SafeMessage));
        }
        catch (Exception exception)
        {
            // Any other exception is reported only by its type name, so no exception message
            // reaches the output.
            return OwnerControl.Print(new OwnerReply(false, "owner_operation_failed", new { exception.GetType().Name },
                "原数据保留。检查固定入口和后台状态，不用重复建身份或扩大权限。"));
        }
    }
}
