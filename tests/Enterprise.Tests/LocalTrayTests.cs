using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.Json;
using CalbeNix.Fixture;
using Xunit;

namespace Enterprise.Tests;

/// <summary>
/// Publishes PelnoRo.Local (002, with the node beside it) for Windows once per run into the
/// package layout the tray checks (owner/, owner/reference/), makes one WINEPREFIX and one Xvfb
/// display, and runs PelnoRo.Local.exe under Wine. Tests that use it must not skip: when Wine,
/// Xvfb or the publish is broken the fixture fails with the reason.
/// </summary>
public sealed class WineTray : IDisposable
{
    public string Folder { get; }
    public string Prefix { get; }
    public string Package { get; }
    public string Executable { get; }
    public string Display { get; }
    readonly Process xvfb;

    public WineTray()
    {
        Folder = Path.Combine(Path.GetTempPath(), "enterprise-wine-tray-" + Guid.NewGuid().ToString("N")[..12]);
        Prefix = Path.Combine(Folder, "prefix");
        Package = Path.Combine(Folder, "package");
        Directory.CreateDirectory(Folder);
        _ = WineNode.Which("wine") ?? throw new InvalidOperationException("wine is not installed (apt-get install -y wine wine64)");
        var rid = RuntimeInformation.OSArchitecture == Architecture.Arm64 ? "win-arm64" : "win-x64";
        foreach (var (project, output) in new[] { ("PelnoRo.Local", "owner"), ("PelnoRo.Reference", "owner/reference"), ("DaldeLio", "owner/site") })
        {
            var publish = Run("dotnet", ["publish", Path.Combine(WineNode.RepositoryRoot(), project), "-c", "Release", "-r", rid,
                "--self-contained", "-o", Path.Combine(Package, output), "-v", "q", "-nologo"], TimeSpan.FromMinutes(10));
            if (publish.ExitCode != 0)
                throw new InvalidOperationException("dotnet publish of " + project + " failed:\n" + WineNode.Tail(publish.Stdout + publish.Stderr));
        }
        Executable = Path.Combine(Package, "owner", "PelnoRo.Local.exe");
        if (!File.Exists(Executable)) throw new InvalidOperationException("publish made no PelnoRo.Local.exe (is OutputType WinExe?)");
        WriteBuildFiles(Path.Combine(Package, "owner"));
        WriteManifest(Package);
        var boot = Run(WineNode.Which("wineboot") ?? "wineboot", ["-i"], TimeSpan.FromMinutes(3));
        if (boot.ExitCode != 0) throw new InvalidOperationException("wineboot -i failed:\n" + WineNode.Tail(boot.Stderr));
        // A display number nobody holds: no X socket and no lock file.
        var number = Enumerable.Range(91, 60).First(n => !File.Exists("/tmp/.X11-unix/X" + n) && !File.Exists("/tmp/.X" + n + "-lock"));
        Display = ":" + number;
        var start = new ProcessStartInfo(WineNode.Which("Xvfb") ?? throw new InvalidOperationException("Xvfb is not installed (apt-get install -y xvfb)"))
            { UseShellExecute = false, RedirectStandardError = true, RedirectStandardOutput = true };
        foreach (var arg in new[] { Display, "-screen", "0", "1280x800x24", "-nolisten", "tcp" }) start.ArgumentList.Add(arg);
        xvfb = Process.Start(start)!;
        // Xvfb writes keyboard warnings; they are read away so a full pipe never stalls the server.
        xvfb.OutputDataReceived += (_, _) => { }; xvfb.ErrorDataReceived += (_, _) => { };
        xvfb.BeginOutputReadLine(); xvfb.BeginErrorReadLine();
        for (var i = 0; i < 100 && !File.Exists("/tmp/.X11-unix/X" + number); i++) Thread.Sleep(100);
        if (xvfb.HasExited) throw new InvalidOperationException("Xvfb " + Display + " did not start");
    }

    /// <summary>Runs PelnoRo.Local.exe to its end; stdout is its one JSON reply.</summary>
    public (int ExitCode, string Stdout, string Stderr) Local(string[] args, int timeoutSeconds = 120) =>
        Run(WineNode.Which("wine")!, [Executable, .. args], TimeSpan.FromSeconds(timeoutSeconds));

    /// <summary>Runs another Windows program of the prefix (a C:\ path) to its end.</summary>
    public (int ExitCode, string Stdout, string Stderr) Run(string windowsExecutable, string[] args, int timeoutSeconds = 120) =>
        Run(WineNode.Which("wine")!, [windowsExecutable, .. args], TimeSpan.FromSeconds(timeoutSeconds));

    /// <summary>Runs PelnoRo.Local.exe with args, answers the dialog titled "PelnoRo · title" (its own, or the tray's) with a key
    /// (Return approves, Escape cancels) until it closes, and waits for its reply.</summary>
    public (int ExitCode, string Stdout) Approve(string[] args, string key, string title = "选择本机开放能力")
    {
        using var process = Start(args);
        var stdout = process.StandardOutput.ReadToEndAsync();
        _ = process.StandardError.ReadToEndAsync();
        // A dialog that shows before it takes input misses a key, so the key goes again while the dialog stands.
        var seen = false;
        for (var deadline = DateTime.UtcNow.AddMinutes(3); !process.HasExited && DateTime.UtcNow < deadline; Thread.Sleep(500))
            foreach (var window in Xdotool("search", "--name", "PelnoRo · " + title)) { seen = true; Xdotool("key", "--window", window, key); }
        if (!seen) throw new InvalidOperationException("no dialog " + title + "; exited=" + process.HasExited + " " + (process.HasExited ? stdout.Result : ""));
        if (!process.WaitForExit(TimeSpan.FromMinutes(5))) { process.Kill(true); throw new TimeoutException(args[0] + " did not finish"); }
        return (process.ExitCode, stdout.Result);
    }

    /// <summary>Runs xdotool on the display; its output lines.</summary>
    public string[] Xdotool(params string[] args) =>
        Run(WineNode.Which("xdotool") ?? throw new InvalidOperationException("xdotool is not installed (apt-get install -y xdotool)"),
            args, TimeSpan.FromSeconds(20)).Stdout.Split('\n', StringSplitOptions.RemoveEmptyEntries);

    /// <summary>Asks probe every half second until done holds for its answer, for at most the given seconds.</summary>
    public static T Until<T>(Func<T> probe, Func<T, bool> done, string what, int seconds = 180)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        for (var value = probe(); ; value = probe())
        {
            if (done(value)) return value;
            if (DateTime.UtcNow > deadline) throw new TimeoutException(what + "; last: " + value);
            Thread.Sleep(500);
        }
    }

    /// <summary>Runs CalbeNix.Node.exe, published beside PelnoRo.Local.exe in owner/.</summary>
    public (int ExitCode, string Stdout, string Stderr) Node(string[] args, int timeoutSeconds = 120) =>
        Run(WineNode.Which("wine")!, [Path.Combine(Package, "owner", "CalbeNix.Node.exe"), .. args], TimeSpan.FromSeconds(timeoutSeconds));

    /// <summary>Starts PelnoRo.Local.exe and leaves it running (a window); the caller stops it.</summary>
    public Process Start(string[] args)
    {
        var start = Info(WineNode.Which("wine")!, [Executable, .. args]);
        return Process.Start(start) ?? throw new InvalidOperationException("cannot start wine");
    }

    /// <summary>The names of the top-level windows on the display (xwininfo -root -tree).</summary>
    public string Windows() => Run(WineNode.Which("xwininfo") ?? throw new InvalidOperationException("xwininfo is not installed (apt-get install -y x11-utils)"),
        ["-root", "-tree"], TimeSpan.FromSeconds(20)).Stdout;

    /// <summary>A fresh Windows path (C:\…) to a folder that does not exist yet inside the prefix's drive_c.</summary>
    public string NewWindowsPath(string name) => @"C:\enterprise-tests\" + name + "-" + Guid.NewGuid().ToString("N")[..8];

    /// <summary>The Linux path of a C:\ path in this prefix.</summary>
    public string HostPath(string windowsPath) => Path.Combine(Prefix, "drive_c", windowsPath[3..].Replace('\\', '/'));

    /// <summary>The Windows path of a folder under the package (Z: is the host's root in Wine).</summary>
    public static string WindowsPathOf(string hostPath) => "Z:" + hostPath.Replace('/', '\\');

    ProcessStartInfo Info(string file, string[] args)
    {
        var start = new ProcessStartInfo(file) { RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true, UseShellExecute = false };
        foreach (var arg in args) start.ArgumentList.Add(arg);
        start.Environment["WINEPREFIX"] = Prefix;
        start.Environment["WINEDEBUG"] = "-all";
        // No mscoree override here: with mscoree disabled Wine cannot load the framework's IL-only
        // assemblies (System.Runtime.dll "Module not found") and the program stops in winedbg.
        start.Environment["DOTNET_EnableWriteXorExecute"] = "0";
        if (Display is not null) start.Environment["DISPLAY"] = Display;
        return start;
    }

    (int ExitCode, string Stdout, string Stderr) Run(string file, string[] args, TimeSpan timeout)
    {
        using var process = Process.Start(Info(file, args)) ?? throw new InvalidOperationException("cannot start " + file);
        var stdout = process.StandardOutput.ReadToEndAsync();
        var stderr = process.StandardError.ReadToEndAsync();
        process.StandardInput.Close();
        if (!process.WaitForExit(timeout))
        {
            process.Kill(true);
            throw new TimeoutException(file + " " + string.Join(' ', args) + " did not finish in " + timeout);
        }
        process.WaitForExit();
        return (process.ExitCode, stdout.Result, stderr.Result);
    }

    /// <summary>build-files.sha256 as the README's packaging step writes it: "hash  path" for every other file under owner/, ordinal order.</summary>
    static void WriteBuildFiles(string owner) =>
        File.WriteAllLines(Path.Combine(owner, "build-files.sha256"), Directory.GetFiles(owner, "*", SearchOption.AllDirectories)
            .Select(file => Path.GetRelativePath(owner, file).Replace('\\', '/')).Where(path => path != "build-files.sha256")
            .Order(StringComparer.Ordinal)
            .Select(path => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(File.ReadAllBytes(Path.Combine(owner, path)))).ToLowerInvariant() + "  " + path));

    /// <summary>Writes portable-manifest.json for the files under package/owner (schema 2, unsigned tray candidate).</summary>
    static void WriteManifest(string package)
    {
        var owner = Path.Combine(package, "owner");
        var files = Directory.GetFiles(owner, "*", SearchOption.AllDirectories)
            .Select(file => new { path = "owner/" + Path.GetRelativePath(owner, file).Replace('\\', '/'), bytes = new FileInfo(file).Length,
                sha256 = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(File.ReadAllBytes(file))).ToLowerInvariant() })
            .OrderBy(file => file.path, StringComparer.Ordinal).ToArray();
        var manifest = new
        {
            schema = 2, version = "0.1.0-r6-candidate.8", target = "win-x64", runtime = "10.0.12", signature_status = "not_signed",
            test_only = true, public_execution_enabled = false, ai_available = false,
            node_candidate_sha256 = files.Single(file => file.path == "owner/CalbeNix.Node.dll").sha256,
            worker_candidate_sha256 = files.Single(file => file.path == "owner/reference/PelnoRo.ReferenceTool.dll").sha256,
            permissions = new[] { "private_node_data", "fixed_worker_process", "loopback_api", "owner_local_controls" },
            files
        };
        File.WriteAllBytes(Path.Combine(package, "portable-manifest.json"), JsonSerializer.SerializeToUtf8Bytes(manifest));
    }

    public void Dispose()
    {
        try { Run(WineNode.Which("wineserver") ?? "wineserver", ["-k"], TimeSpan.FromSeconds(30)); } catch (Exception) { }
        try { if (!xvfb.HasExited) { xvfb.Kill(); xvfb.WaitForExit(); } xvfb.Dispose(); } catch (Exception) { }
        try { Directory.Delete(Folder, true); } catch (Exception) { }
    }
}

// Alone, after the other collections: the installed tray starts the node, reference tool and site on their fixed loopback ports.
[CollectionDefinition("wine-tray", DisableParallelization = true)]
public sealed class WineTrayCollection : ICollectionFixture<WineTray>;

/// <summary>PelnoRo.Local.exe (002) under Wine, from its own start.</summary>
[Collection("wine-tray")]
public sealed class LocalTrayTests(WineTray wine)
{
    [Fact]
    public void Buyer_opens_the_buyer_window()
    {
        using var buyer = wine.Start(["--buyer"]);
        try
        {
            var seen = false;
            for (var i = 0; i < 120 && !seen && !buyer.HasExited; i++)
            {
                Thread.Sleep(500);
                seen = wine.Windows().Contains("\"PelnoRo · 需求方\"");
            }
            Assert.True(seen, "no window titled PelnoRo · 需求方; exited=" + buyer.HasExited);
        }
        finally { if (!buyer.HasExited) { buyer.Kill(true); buyer.WaitForExit(); } }
    }

    [Fact]
    public void Prepare_install_reviews_the_package_folder_and_refuses_a_file_outside_its_list()
    {
        // The package is the folder above owner/, published and listed by the fixture.
        var (exit, stdout, _) = wine.Local(["prepare-install", "--data-root", wine.NewWindowsPath("data"), "--install-root", wine.NewWindowsPath("program")]);
        var reply = Reply(stdout);
        Assert.Equal(0, exit);
        Assert.Equal("installation_review", reply.GetProperty("code").GetString());
        Assert.Equal("0.1.0-r6-candidate.8", reply.GetProperty("state").GetProperty("version").GetString());
        Assert.False(reply.GetProperty("state").GetProperty("retains_identity").GetBoolean());
        var extra = Path.Combine(wine.Package, "owner", "extra.txt");
        File.WriteAllText(extra, "not in the tray file list");
        try { Assert.Equal("portable_unlisted_file", Reply(wine.Local(["prepare-install", "--data-root", wine.NewWindowsPath("data")]).Stdout).GetProperty("code").GetString()); }
        finally { File.Delete(extra); }
    }

    [Fact]
    public void Install_approved_in_its_dialog_starts_the_resident_tray_that_typed_commands_reach()
    {
        string home = wine.NewWindowsPath("node"), install = wine.NewWindowsPath("program");
        string[] installing = ["install", "--data-root", home, "--install-root", install];
        // Closing the capability dialog creates nothing.
        var (exit, stdout) = wine.Approve(installing, "Escape");
        Assert.Equal(2, exit);
        Assert.Equal("owner_approval_required", Reply(stdout).GetProperty("code").GetString());
        Assert.False(Directory.Exists(wine.HostPath(home)));
        (exit, stdout) = wine.Approve(installing, "Return");
        // A typed command whose reply outlasts its wait on a loaded machine answers owner_action_outcome_pending: ask again.
        JsonElement Tray(string command) => WineTray.Until(() => Reply(wine.Local([command, "--data-root", home]).Stdout),
            reply => reply.GetProperty("code").GetString() != "owner_action_outcome_pending", command);
        try
        {
            var reply = Reply(stdout);
            Assert.True(exit == 0, stdout);
            Assert.True(reply.GetProperty("state").GetProperty("state").GetProperty("owner_running").GetBoolean());
            var paused = Tray("pause");
            Assert.Equal("admission_changed", paused.GetProperty("code").GetString());
            Assert.True(paused.GetProperty("state").GetProperty("paused").GetBoolean());
            Assert.False(Tray("resume").GetProperty("state").GetProperty("paused").GetBoolean());
            Assert.Equal("services", Tray("services").GetProperty("code").GetString());
            Assert.True(Tray("status").GetProperty("ok").GetBoolean());
            // The README's --resident start, from the installed version, opens the running tray's panel.
            var resident = install + @"\versions\0.1.0-r6-candidate.8\owner\PelnoRo.Local.exe";
            Assert.Equal(0, wine.Run(resident, ["--resident", "--data-root", home, "--install-root", install]).ExitCode);
            WineTray.Until(wine.Windows, windows => windows.Contains("\"PelnoRo\":"), "no owner panel window titled PelnoRo");
            Tray("hide");

            // 取消 in the automatic admission dialog closes it with no change; the Tab order wraps from its first field to 取消.
            using (var admission = wine.Start(["automatic-admission", "--data-root", home]))
            {
                var dialog = WineTray.Until(() => wine.Xdotool("search", "--onlyvisible", "--name", "PelnoRo · 本轮自动接入范围"),
                    found => found.Length > 0, "the admission dialog")[0];
                Thread.Sleep(2000);
                wine.Xdotool("key", "--window", dialog, "shift+Tab", "space");
                Assert.True(admission.WaitForExit(TimeSpan.FromSeconds(60)), "取消 left the admission dialog standing");
                Assert.Equal("owner_approval_required", Reply(admission.StandardOutput.ReadToEnd()).GetProperty("code").GetString());
            }

            // renew-service (本人确认有限范围) pairs the journey's two invited clients; publish (本人确认发布名片) starts the
            // directory site, enrolls the node and lists its card. A site whose first start outlasts the tray's health
            // wait is enrolled by the next publish.
            Assert.Equal(0, wine.Approve(["renew-service", "--data-root", home], "Return", "本人确认有限范围").ExitCode);
            string[] publishing = ["publish", "--data-root", home];
            (exit, stdout) = wine.Approve(publishing, "Return", "本人确认发布名片");
            if (exit != 0) (exit, stdout) = wine.Approve(publishing, "Return", "本人确认发布名片");
            Assert.True(exit == 0, stdout);
            var service = reply.GetProperty("state").GetProperty("state").GetProperty("node_id").GetString() + "-csv";
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
            WineTray.Until(() => JsonDocument.Parse(http.GetStringAsync("http://127.0.0.1:18219/api/v1/services").Result).RootElement.GetProperty("items")
                .EnumerateArray().Any(item => item.GetProperty("card").GetProperty("service_id").GetString() == service
                    && item.GetProperty("effective_state").GetString() == "accepting"), listed => listed, "the site lists " + service + " accepting");

            // The buyer window: a sample table and an invited client's credential, the plan, 提交, 进度 and 领取.
            var sample = install + @"\versions\0.1.0-r6-candidate.8\owner\sample-input-a.json";
            using var journey = JsonDocument.Parse(File.ReadAllBytes(wine.HostPath(home + @"\local-journey.json")));
            var token = home + "\\" + journey.RootElement.GetProperty("clients")[0].GetProperty("relative_delivery_file").GetString()!.Replace('/', '\\');
            using var buyer = wine.Start(["--buyer"]);
            try
            {
                // A window found before it is shown, or shown before it takes input, misses the first keys.
                var window = WineTray.Until(() => wine.Xdotool("search", "--onlyvisible", "--name", "PelnoRo · 需求方"), found => found.Length > 0, "buyer window")[0];
                Thread.Sleep(2000);
                // Keys go through XTEST with the pointer on the window (its dialogs open over it): with no window manager the
                // X focus follows the pointer, and the shifted characters of C:\ paths need real key events.
                wine.Xdotool("mousemove", "--window", window, "300", "170");
                string[] Shown() => wine.Xdotool("search", "--onlyvisible", "--pid", buyer.Id.ToString());
                foreach (var file in new[] { sample, token })
                {
                    wine.Xdotool("key", "Tab", "space");
                    WineTray.Until(Shown, shown => shown.Length > 1, "file dialog");
                    wine.Xdotool("type", file);
                    wine.Xdotool("key", "Return");
                    WineTray.Until(Shown, shown => shown.Length == 1, "file dialog closes");
                }
                wine.Xdotool("key", "Tab", "space");
                WineTray.Until(() => wine.Xdotool("search", "--name", "本人确认调用计划"), found => found.Length > 0, "the plan");
                wine.Xdotool("key", "Return");
                var users = Path.Combine(wine.Prefix, "drive_c", "users");
                string? Saved(string name) => Directory.GetDirectories(users).Select(user => Path.Combine(user, "AppData", "Local", "PelnoRo", "Buyers"))
                    .Where(Directory.Exists).SelectMany(buyers => Directory.GetFiles(buyers, name, SearchOption.AllDirectories)).FirstOrDefault();
                WineTray.Until(() => Saved("buyer-plan.json"), file => file is not null, "the approved plan");
                // Approving the plan disabled the buttons before 提交, so the focus stands on it.
                wine.Xdotool("key", "space");
                WineTray.Until(() => Saved("buyer-order.json"), file => file is not null, "the order");
                wine.Xdotool("key", "Tab", "space", "Tab");
                var csv = WineTray.Until(() => { wine.Xdotool("key", "space"); return Saved("buyer-output.csv"); }, file => file is not null, "the CSV result");
                Assert.Equal(FixtureTable.Convert(File.ReadAllBytes(wine.HostPath(sample)), new(["姓名", "城市", "订单号"], "reject")), File.ReadAllBytes(csv!));
            }
            finally { if (!buyer.HasExited) { buyer.Kill(true); buyer.WaitForExit(); } }
        }
        finally { wine.Local(["stop", "--data-root", home]); }
    }

    [Fact]
    public void Prepare_install_refuses_a_missing_or_network_package_folder()
    {
        var missing = Reply(wine.Local(["prepare-install", "--package-root", wine.NewWindowsPath("no-package")]).Stdout);
        Assert.Equal("portable_package_missing", missing.GetProperty("code").GetString());
        var network = Reply(wine.Local(["prepare-install", "--package-root", @"\\server\share\package"]).Stdout);
        Assert.Equal("unsafe_portable_path", network.GetProperty("code").GetString());
    }

    [Fact]
    public void Status_without_a_running_tray_says_the_background_is_unavailable()
    {
        var (exit, stdout, _) = wine.Local(["status", "--data-root", wine.NewWindowsPath("data")]);
        Assert.Equal(2, exit);
        Assert.Equal("owner_background_unavailable", Reply(stdout).GetProperty("code").GetString());
    }

    [Fact]
    public void Resident_starts_only_as_the_installed_current_version()
    {
        var (exit, stdout, _) = wine.Local(["--resident", "--data-root", wine.NewWindowsPath("data"), "--install-root", wine.NewWindowsPath("program")]);
        Assert.Equal(2, exit);
        Assert.Equal("node_root_unavailable", Reply(stdout).GetProperty("code").GetString());
        // On a node root (made by the node beside it) with nothing installed under the install root.
        var home = wine.NewWindowsPath("node");
        Assert.Equal(0, wine.Node(["init", "--data-root", home]).ExitCode);
        (exit, stdout, _) = wine.Local(["--resident", "--data-root", home, "--install-root", wine.NewWindowsPath("program")]);
        Assert.Equal(2, exit);
        Assert.Equal("portable_program_inactive", Reply(stdout).GetProperty("code").GetString());
    }

    [Fact]
    public void Commands_outside_the_fixed_set_and_the_retired_install_route_are_refused()
    {
        var (exit, stdout, _) = wine.Local(["run-anything", "--data-root", wine.NewWindowsPath("data")]);
        Assert.Equal(2, exit);
        Assert.Equal("unknown_command", Reply(stdout).GetProperty("code").GetString());
        (exit, stdout, _) = wine.Local(["--provider-install"]);
        Assert.Equal(1, exit);
        Assert.Equal("isolation_route_retired_r3", Reply(stdout).GetProperty("errorCode").GetString());
    }

    static JsonElement Reply(string stdout) => JsonDocument.Parse(stdout.Trim().Split('\n')[^1]).RootElement;
}
