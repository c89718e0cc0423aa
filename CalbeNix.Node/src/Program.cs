/*
 * Runs a Windows-only local node from the command line: it takes a command name followed by flag
 * and value pairs, checks them against a per-command table, opens the private node root named by
 * --data-root and hands the work to the store or service object for that command. Results are
 * written to standard output as single-line JSON through Write, and failures become a NodeError
 * line with exit code 2 in Main. Commands that change what the node exposes, spends or runs ask
 * the owner to type yes in a real console window and refuse redirected input or output. Several of
 * them also hold the controller lock from NodeApi while they work. init creates the root with
 * PrivateNodeRoot.Initialize, while the other table commands open it with PrivateNodeRoot.Open.
 */
using System.Diagnostics;
using System.Globalization;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text.Json;

namespace CalbeNix.Node;

public static class Program
{
    /// <summary>
    /// Returns the process exit code: the value from RunWindows on success, and 2 on every reported
    /// failure. Each error line carries a fresh GUID in the 32-hex-digit N format as its reference.
    /// </summary>
    public static async Task<int> Main(string[] args)
    {
        // Checked before any argument parsing, so on other systems no command runs and the only
        // output is the unsupported_os error.
        if (!OperatingSystem.IsWindows())
        {
            Write(new NodeError(
                "unsupported_os",
                "当前节点保护存储只实现 Windows。",
                false,
                "使用当前已锁定的 Windows 测试环境。",
                Guid.NewGuid().ToString("N")));
            return 2;
        }

        try
        {
            return await RunWindows(args);
        }
        catch (NodeFault fault)
        {
            // A NodeFault carries its own code, owner-facing message, retry flag and next step,
            // and these are reported as they are.
            Write(new NodeError(
                fault.Code,
                fault.SafeMessage,
                fault.Retryable,
                fault.NextAction,
                Guid.NewGuid().ToString("N")));
            return 2;
        }
        catch (Exception)
        {
            // Any other exception is reduced to a fixed generic error. Its type and message are
            // not written, so this output never depends on exception text.
            Write(new NodeError(
                "local_operation_failed",
                "本机节点操作未完成。",
                false,
                "保留数据目录，检查本次命令和测试结果。",
                Guid.NewGuid().ToString("N")));
            return 2;
        }
    }

    /// <summary>
    /// Dispatches one command and returns its exit code; bad input is signalled by throwing
    /// NodeFault, which Main turns into an error line. Order matters here: recovery commands and
    /// relay-transport-check are tried before the flag table, so they can accept argument shapes
    /// the table would reject.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private static async Task<int> RunWindows(string[] args)
    {
        if (args.Length == 0)
        {
            // An empty argument list has no command to dispatch, so it is rejected before anything
            // else is tried.
            throw InvalidCommand();
        }

        // TryRun gets the untouched arguments first. When it claims them, its exit code is
        // returned and nothing else in this method runs.
        if (NodeRecoveryCommand.TryRun(args, out var recoveryExitCode))
        {
            return recoveryExitCode;
        }

        // Matches only when relay-transport-check is the sole argument. With any extra argument it
        // falls through to the table, which has no entry for it, so the command is rejected.
        if (args.AsSpan().SequenceEqual(["relay-transport-check"]))
        {
            var checkResult = await NodeRelayTransportCheck.CheckAsync(CancellationToken.None);
            Write(checkResult);
            // The exit code follows the check's directory-health result: 0 only when the directory
            // is healthy. The result is written either way.
            return checkResult.ExpectedDirectoryHealth ? 0 : 2;
        }

        var command = args[0];
        // Each command maps to the exact set of flags it accepts, and an unknown command throws
        // from the default arm before any flag is read. Listing a flag here allows it but does not
        // by itself require it; the check after the parsing loop decides which flags are
        // mandatory.
        var expectedFlags = command switch
        {
            "init" or "serve" or "inspect" or "work-inspect" or "queue-prepare" or "queue-recover" or
            "node-backup" or
            "relay-serve" or "node-resume" or "relay-public-identity" or "relay-handshake-check" or
            "relay-operator-status" or
            "node-pause" or "exit-check" or "lifecycle-status" or "transfer-inspect" or "node-stop" or
            "storage-inspect" or "storage-reconcile" or
            "mode-samples-disable" or "mode-samples-status"
            => new[] { "--data-root" },
            "mode-samples-enable" => new[] { "--data-root", "--file" },
            "relay-operator-select" => new[] { "--data-root", "--origin" },
            "directory-sync-configure" => new[] { "--data-root", "--origin", "--ttl-seconds" },
            "directory-sync-status" => new[] { "--data-root" },
            "directory-sync-withdraw" => new[] { "--data-root", "--origin" },
            "simulation-payments-enable" => new[] { "--data-root", "--ttl-seconds" },
            "simulation-payments-status" or "simulation-payments-disable" => new[] { "--data-root" },
            "portable-review" => new[] { "--data-root", "--install-root", "--package-root" },
            "portable-switch" => new[] { "--data-root", "--install-root", "--package-root", "--review-digest" },
            "portable-stop" or "portable-current" or "portable-deactivate" => new[] { "--data-root", "--install-root" },
            "connection-stop" or "connection-health" or "connection-verify" or "connection-candidate" or
            "connection-reconcile" or
            "connection-previous" or "connection-current" => new[] { "--data-root" },
            "connection-start" => new[] { "--data-root", "--executable" },
            "storage-remove-input" => new[] { "--data-root", "--object" },
            "execution-configure" or "transfer-configure" => new[] { "--data-root", "--file" },
            "media-read-enable" => new[] { "--data-root", "--file" },
            "codex-probe" => new[] { "--data-root", "--executable" },
            "verify-budget-backup" or "verify-node-backup" => new[] { "--data-root", "--relative-file" },
            "pair" or "rotate" => new[] { "--data-root", "--principal", "--ttl-seconds" },
            "grant" => new[] { "--data-root", "--file" },
            "revoke-grant" => new[] { "--data-root", "--id" },
            "revoke-principal" => new[] { "--data-root", "--principal" },
            "exposure-draft" => new[] { "--data-root", "--manifest", "--binding" },
            "exposure-review" or "exposure-revoke" => new[] { "--data-root", "--id" },
            "exposure-confirm" or "exposure-projection" => new[] { "--data-root", "--id", "--digest" },
            _ => throw InvalidCommand(),
        };
        // Ordinal comparison keeps flag names case-sensitive, so --Data-Root is not accepted in
        // place of --data-root.
        var flags = new Dictionary<string, string>(StringComparer.Ordinal);
        // Arguments after the command are read as name and value pairs. Example: init --data-root
        // D:\node visits index 1 only and stores --data-root. init --data-root on its own fails
        // because index + 1 equals the length. Repeating a flag fails because TryAdd returns
        // false.
        for (var index = 1; index < args.Length; index += 2)
        {
            if (index + 1 >= args.Length || !expectedFlags.Contains(args[index], StringComparer.Ordinal) ||
                !flags.TryAdd(args[index], args[index + 1]))
            {
                throw InvalidCommand();
            }
        }

        // Every listed flag must be present except --ttl-seconds, which is always optional, and
        // --origin for directory-sync-withdraw. --data-root is looked up here because every table
        // entry includes it and its value is needed below. Example: pair --data-root X --principal
        // p passes with no TTL and later defaults to 3600 seconds.
        if (!flags.TryGetValue("--data-root", out var dataRoot) ||
            expectedFlags.Any(flag =>
                flag != "--ttl-seconds" && !(command == "directory-sync-withdraw" && flag == "--origin") &&
                !flags.ContainsKey(flag)))
        {
            throw InvalidCommand();
        }

        // init creates the root and returns before the interactive gates and the Open call below.
        // The directory-empty and service-ready values it reports are fixed literals.
        if (command == "init")
        {
            var initial = PrivateNodeRoot.Initialize(dataRoot);
            // The access store is constructed only for what its constructor does to the new root;
            // the instance is discarded right away.
            _ = new NodeAccessStore(initial);
            Write(new
            {
                node_id = initial.Identity.NodeId,
                owner_id = initial.Identity.OwnerId,
                storage_protection = initial.Identity.StorageProtection,
                data_directory_empty = true,
                service_ready = false
            });
            return 0;
        }

        // Exposure review and confirm both refuse when stdin or stdout is redirected or the
        // session is not interactive. The owner therefore has to read the draft and type the
        // answer in a real console. This gate runs before the root is opened.
        if (command is "exposure-confirm" or "exposure-review" &&
            (Console.IsInputRedirected || Console.IsOutputRedirected ||
             !Environment.UserInteractive))
        {
            throw new NodeFault(
                423,
                "owner_interactive_confirmation_required",
                "开放范围需要持有者在本机交互窗口查看并确认，不能通过自动输入批准。",
                false,
                "修正请求后再试。");
        }

        // relay-serve opens the root inside its own try. Any failure here, including a root error,
        // is therefore written as a RelayWorkerFailure instead of the generic NodeError from Main.
        if (command == "relay-serve")
        {
            NodeRelayTransportClient? fallbackClient = null;
            try
            {
                var relayRoot = PrivateNodeRoot.Open(dataRoot);
                using (var currentProcess = Process.GetCurrentProcess())
                {
                    // Only relay_worker_not_owned is retried. The ownership check, given the
                    // process id, executable path and start time in Unix milliseconds, repeats
                    // every 50 ms until 5 seconds after the loop began, which is roughly 100
                    // attempts. After the deadline, or for any other fault, the exception leaves
                    // the loop and reaches the catch below.
                    var waitUntil = DateTimeOffset.UtcNow.AddSeconds(5);
                    while (true)
                    {
                        try
                        {
                            new NodeConnectionStore(relayRoot).AssertOwnedRelayWorker(
                                currentProcess.Id,
                                Environment.ProcessPath,
                                new DateTimeOffset(currentProcess.StartTime.ToUniversalTime())
                                    .ToUnixTimeMilliseconds());
                            break;
                        }
                        catch (NodeFault fault)
                        when (fault.Code == "relay_worker_not_owned" && DateTimeOffset.UtcNow < waitUntil)
                        {
                            await Task.Delay(50);
                        }
                    }
                }

                // fallbackClient is assigned before RunAsync. If the transport loop fails, the
                // catch can then report the client's own Failure record.
                fallbackClient = new NodeRelayTransportClient(relayRoot);
                await fallbackClient.RunAsync(CancellationToken.None);
                return 0;
            }
            catch (Exception exception)
            {
                // A generic worker_start record is built only when there is no client or its
                // Failure is null. Its code is the NodeFault code when there is one and
                // relay_worker_start_failed otherwise; diagnostics come from
                // ConnectionFailureDiagnostics.Capture of the exception.
                Write(fallbackClient?.Failure ?? new RelayWorkerFailure(
                    "worker_start",
                    exception is NodeFault startFault ? startFault.Code : "relay_worker_start_failed",
                    ConnectionFailureDiagnostics.Capture(exception)));
                return 2;
            }
        }

        // Every command below works on this opened root.
        var root = PrivateNodeRoot.Open(dataRoot);
        if (command is "transfer-inspect" or "transfer-configure")
        {
            // Transfer limits are read and written through the work ledger, built with the same
            // Authorized fake payment scenario the other ledger commands use.
            var ledger = new NodeWorkStore(root, payments: FakePaymentScenario.Authorized);
            if (command == "transfer-configure")
            {
                var path = flags["--file"];
                // The limits file must be 1 to 4096 bytes. A missing file makes FileInfo.Length
                // throw FileNotFoundException, which Main reports as the generic failure.
                var length = new FileInfo(path).Length;
                if (length is <1 or > 4096)
                {
                    throw InvalidCommand();
                }

                var limits = NodeJson.Read<NodeTransferLimits>(File.ReadAllBytes(path), [
                    "bytes_per_second", "max_transfer_bytes", "max_task_bytes", "max_total_bytes"
                ]);
                // The new limits are applied before the usage is read, so transfer-configure
                // prints the usage under the limits it just set.
                ledger.ConfigureTransfers(limits);
            }

            Write(ledger.TransferUsage());
            return 0;
        }

        if (command == "relay-operator-select")
        {
            Write(root.SelectRelayOperatorForLocalOwner(flags["--origin"]));
            return 0;
        }

        if (command == "relay-operator-status")
        {
            Write(new { selected_origin = root.SelectedRelayOrigin(), selected = true });
            return 0;
        }

        if (command == "relay-public-identity")
        {
            Write(new { node_id = root.Identity.NodeId, public_key_pem = root.Identity.PublicKeyPem });
            return 0;
        }

        if (command == "relay-handshake-check")
        {
            var handshakeResult = await NodeRelayHandshakeClient.RunAsync(root, CancellationToken.None);
            Write(handshakeResult);
            // Success needs both a two-way transport and a closed session. If either is missing,
            // the result is still written, but the exit code is 2.
            return handshakeResult.BidirectionalTransport && handshakeResult.SessionClosed ? 0 : 2;
        }

        if (command == "codex-probe")
        {
            // The probe's token is cancelled after 20 seconds, and the token source is disposed
            // when the block ends.
            using var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(20));
            Write(await CodexAppServerTransport.ProbeAsync(
                root,
                flags["--executable"],
                deadline.Token));
            return 0;
        }

        if (command.StartsWith("simulation-payments-", StringComparison.Ordinal))
        {
            // Simulated payments require DOTNET_ENVIRONMENT to be exactly Test, and
            // ASPNETCORE_ENVIRONMENT to be unset or Test. Example: DOTNET_ENVIRONMENT=Test with
            // ASPNETCORE_ENVIRONMENT unset passes, while DOTNET_ENVIRONMENT=test fails the ordinal
            // comparison.
            if (!string.Equals(
                    Environment.GetEnvironmentVariable("DOTNET_ENVIRONMENT"),
                    "Test",
                    StringComparison.Ordinal) ||
                (Environment.GetEnvironmentVariable("ASPNETCORE_ENVIRONMENT") ?? "Test") != "Test")
            {
                throw new NodeFault(423, "simulation_test_environment_required",
                    "模拟付款只能在明确的本机 Test 环境中管理。", false, "修正请求后再试。");
            }

            // Only enable needs the interactive console; status and disable also work when input
            // or output is redirected.
            if (command == "simulation-payments-enable" &&
                (Console.IsInputRedirected || Console.IsOutputRedirected || !Environment.UserInteractive))
            {
                throw new NodeFault(423, "owner_interactive_confirmation_required",
                    "模拟付款需要本人在本机查看 Test 范围后确认，不能自动输入 yes。",
                    false, "修正请求后再试。");
            }

            // The controller lock is taken only for enable. For status and disable the using
            // variable is null, which a using declaration accepts and skips at disposal.
            using var lifecycleLock = command == "simulation-payments-enable"
                ? NodeApi.TakeControllerLock(root)
                : null;
            var ledger = new NodeWorkStore(
                root,
                payments: FakePaymentScenario.Authorized,
                testing: true);
            if (command == "simulation-payments-status")
            {
                Write(ledger.InspectSimulationPayments());
                return 0;
            }

            if (command == "simulation-payments-disable")
            {
                Write(ledger.DisableSimulationPaymentsForLocalOwner());
                return 0;
            }

            // The TTL defaults to 900 seconds (15 minutes) when --ttl-seconds is absent. A value
            // that int.TryParse cannot read is rejected.
            var ttlSeconds = 900;
            if (flags.TryGetValue("--ttl-seconds", out var fakeTtl) &&
                !int.TryParse(fakeTtl, out ttlSeconds))
            {
                throw InvalidCommand();
            }

            // The scope text and a JSON preview of service, TTL and test effect are printed before
            // the answer is read, so the owner sees what yes applies to.
            Console.WriteLine(
                "仅本机 Test：固定免费工具配合 200 美分模拟资金；不创建真实账单，不声明真实保障。普通运行环境无模拟付款接口。输入 yes 确认，其他输入取消。");
            Console.WriteLine(JsonSerializer.Serialize(new
            {
                service_id = "simulation",
                ttl_seconds = ttlSeconds,
                local_test_effect = false
            }, NodeJson.Options));
            // Only the exact line yes confirms. Anything else cancels with a 409 fault, including
            // Yes or end of input, where ReadLine returns null.
            if (Console.ReadLine() != "yes")
            {
                throw new NodeFault(409, "owner_confirmation_declined",
                    "本人未确认，模拟付款保持关闭。", false, "修正请求后再试。");
            }

            Write(ledger.EnableSimulationPaymentsForLocalTest(
                TimeSpan.FromSeconds(ttlSeconds)));
            return 0;
        }

        if (command.StartsWith("directory-sync-", StringComparison.Ordinal))
        {
            var store = new NodeDirectorySyncStore(root);
            if (command == "directory-sync-status")
            {
                Write(store.Inspect());
                return 0;
            }

            if (command == "directory-sync-withdraw")
            {
                // Withdraw passes --origin when it is given and null when it is omitted, the one
                // case where a listed flag is optional. The resulting state is then read back for
                // output.
                store.RequestWithdrawForLocalOwner(
                    flags.GetValueOrDefault("--origin"));
                Write(store.Inspect());
                return 0;
            }
            // Configuring sync is the only directory-sync command left at this point. It needs the
            // interactive console and holds the controller lock through the prompt and the write.
            if (Console.IsInputRedirected || Console.IsOutputRedirected || !Environment.UserInteractive)
            {
                throw new NodeFault(423, "owner_interactive_confirmation_required",
                    "黄页同步需要本人在本机查看公开内容和目录目标后确认。", false, "修正请求后再试。");
            }

            using var lifecycleLock = NodeApi.TakeControllerLock(root);
            // The same 900-second default and parse rule as simulated payments apply to the sync
            // TTL.
            var ttlSeconds = 900;
            if (flags.TryGetValue("--ttl-seconds", out var syncTtl) && !int.TryParse(syncTtl, out ttlSeconds))
            {
                throw InvalidCommand();
            }

            // The chosen origin and TTL are previewed as JSON before the confirmation text, so yes
            // refers to exactly these values.
            Console.WriteLine(JsonSerializer.Serialize(new
            {
                directory_origin = flags["--origin"],
                ttl_seconds = ttlSeconds,
                actual_directory_write = true,
                node_access_effect = false
            }, NodeJson.Options));
            Console.WriteLine("仅向上方由你选定的目录发布当前获准服务的公开说明与状态；不注册身份、不上传订单或客户数据。先由该目录经营者登记同一公开密钥。此操作不开放节点业务或授予客户权限。输入 yes 确认，其他输入取消。");
            if (Console.ReadLine() != "yes")
            {
                throw new NodeFault(409, "directory_sync_enable_canceled", "本次黄页同步启用已取消。", false, "修正请求后再试。");
            }

            Write(store.ConfigureForLocalOwner(flags["--origin"], TimeSpan.FromSeconds(ttlSeconds)));
            return 0;
        }

        if (command.StartsWith("connection-", StringComparison.Ordinal))
        {
            // Starting or verifying a connection is refused with 410 before the provider is built;
            // the other connection commands continue.
            if (command is "connection-start" or "connection-verify")
            {
                throw new NodeFault(410, "quick_tunnel_retired",
                    "Quick Tunnel 已停止；使用现有本人入口的固定中继准备流程，不再开启旧连接。",
                    false, "修正请求后再试。");
            }

            // One provider serves health, current and stop. Reconcile, previous and candidate each
            // build a fresh NodeConnectionStore on the same root.
            var provider = new CloudflaredConnectionProvider(root);
            switch (command)
            {
                case "connection-reconcile":
                    Write(new NodeConnectionStore(root).ReconcileForLocalOwner());
                    break;
                case "connection-health":
                    Write(provider.Health());
                    break;
                case "connection-current":
                    Write(provider.CurrentBinding());
                    break;
                case "connection-previous":
                    Write(new NodeConnectionStore(root).PreviousBinding());
                    break;
                case "connection-candidate":
                    // The candidate is reported with connected and connection_process_exists as
                    // fixed false literals; no process is looked up here.
                    Write(new { candidate = new NodeConnectionStore(root).CurrentCandidate(), connected = false, connection_process_exists = false });
                    break;
                case "connection-stop":
                    // The stopped line is written only after Stop returns. If it throws, the fault
                    // reaches Main instead.
                    provider.Stop();
                    Write(new { stopped = true, binding_materials_closed = true });
                    break;
                case "connection-start":
                    await provider.StartAsync(flags["--executable"], CancellationToken.None);
                    break;
                case "connection-verify":
                    if (Console.IsInputRedirected || Console.IsOutputRedirected || !Environment.UserInteractive)
                    {
                        throw new NodeFault(423, "owner_interactive_confirmation_required", "跨网核对需要本人确认已获准的本次测试。", false, "修正请求后再试。");
                    }
                    Console.WriteLine("向当前候选地址发出不带凭据的 HTTPS 身份核对；确认本次获准测试后输入 yes，其他输入取消。");
                    if (Console.ReadLine() != "yes")
                    {
                        throw new NodeFault(409, "connection_verify_canceled", "本次核对已取消。", false, "修正请求后再试。");
                    }
                    var verified = await new NodeConnectionStore(root).VerifyCandidateAsync(CancellationToken.None);
                    Write(verified);
                    break;
            }
            return 0;
        }

        if (command.StartsWith("portable-", StringComparison.Ordinal))
        {
            // --install-root is required by every portable command, so the manager is built once.
            // --package-root and --review-digest are read only by the commands whose table entries
            // list them.
            var manager = new PortableNodePackageManager(root, flags["--install-root"]);
            switch (command)
            {
                case "portable-review":
                    Write(manager.Review(flags["--package-root"]));
                    break;
                case "portable-switch":
                    Write(manager.SwitchConfirmedForLocalOwner(
                        flags["--package-root"],
                        flags["--review-digest"]));
                    break;
                case "portable-stop":
                    Write(manager.RequestPauseAndStop());
                    break;
                case "portable-deactivate":
                    Write(manager.DeactivateConfirmedForLocalOwner());
                    break;
                case "portable-current":
                    Write(manager.CurrentInstallation());
                    break;
            }

            return 0;
        }

        if (command.StartsWith("mode-samples-", StringComparison.Ordinal))
        {
            // Status and disable need neither the console nor the lock. Disable writes the
            // permission state read back after the change.
            var store = new NodeModeSamples(root);
            if (command == "mode-samples-status")
            {
                Write(store.InspectPermission());
                return 0;
            }

            if (command == "mode-samples-disable")
            {
                store.DisableForLocalOwner();
                Write(store.InspectPermission());
                return 0;
            }

            // Enabling samples needs the interactive console. It then holds the controller lock
            // while the request file is read, shown and applied.
            if (Console.IsInputRedirected || Console.IsOutputRedirected || !Environment.UserInteractive)
            {
                throw new NodeFault(423, "owner_interactive_confirmation_required",
                    "本机样例启用需要本人在真实窗口查看并确认。", false, "修正请求后再试。");
            }

            using var lifecycleLock = NodeApi.TakeControllerLock(root);
            // The request comes through ReadManagementDocument, so its path, link and size rules
            // apply. It is echoed as JSON before the prompt.
            var request = NodeJson.Read<ModeSampleEnableRequest>(
                ReadManagementDocument(flags["--file"]),
                ["principals", "ttl_seconds"]);
            Console.WriteLine(JsonSerializer.Serialize(request, NodeJson.Options));
            Console.WriteLine("只启用这些已配对主体的本机模拟人工流程与共享房间；不执行真实机器、不付款、不公开。输入 yes 确认，其他输入取消。");
            if (Console.ReadLine() != "yes")
            {
                throw new NodeFault(409, "mode_sample_enable_canceled", "本次样例启用已取消。", false, "修正请求后再试。");
            }

            // The TTL from the file is in seconds and is converted to a TimeSpan here.
            Write(store.EnableForLocalOwner(
                request.Principals,
                TimeSpan.FromSeconds(request.TtlSeconds)));
            return 0;
        }

        if (command is "storage-inspect" or "storage-reconcile" or "storage-remove-input" or "node-backup")
        {
            // All four commands share one work store, and only storage-remove-input asks for
            // confirmation.
            var workForStorage = new NodeWorkStore(root, payments: FakePaymentScenario.Authorized);
            switch (command)
            {
                case "storage-inspect":
                    Write(workForStorage.InspectObjectCapacity());
                    break;
                case "storage-reconcile":
                    Write(workForStorage.ReconcileObjectCapacityForLocalOwner());
                    break;
                case "node-backup":
                    Write(workForStorage.BackupForTest());
                    break;
                case "storage-remove-input":
                    if (Console.IsInputRedirected || Console.IsOutputRedirected || !Environment.UserInteractive)
                    {
                        throw new NodeFault(423, "owner_interactive_confirmation_required",
                            "回收文件需要机主在真实本机窗口确认。", false, "修正请求后再试。");
                    }

                    Console.WriteLine("仅回收无订单、无防重复请求、无有效对象引用的未完成输入；输出和未知结果不会回收。");
                    // The object reference from the command line is printed back before the
                    // prompt, so the owner confirms the exact object named.
                    Console.WriteLine("对象：" + flags["--object"] + "；输入 yes 确认，其他输入取消。");
                    if (Console.ReadLine() != "yes")
                    {
                        throw new NodeFault(409, "storage_removal_canceled", "本次回收已取消。", false, "修正请求后再试。");
                    }

                    // removed = true is written only after the removal returns; if the removal
                    // throws, the fault reaches Main instead.
                    workForStorage.RemoveUnreferencedInputForLocalOwner(flags["--object"]);
                    Write(new { object_reference = flags["--object"], removed = true });
                    break;
            }

            return 0;
        }

        if (command == "node-stop")
        {
            // The work store is paused first, and then a stop is requested from the root. The
            // output reports the stop as requested, not as completed.
            new NodeWorkStore(root, payments: FakePaymentScenario.Authorized).SetPaused(true);
            root.RequestNodeStop();
            Write(new { paused = true, stopped = false, stop_requested = true });
            return 0;
        }

        if (command == "media-read-enable")
        {
            // The interactive check comes before the request file is read or any review is
            // prepared.
            if (Console.IsInputRedirected || Console.IsOutputRedirected || !Environment.UserInteractive)
            {
                throw new NodeFault(
                    423,
                    "owner_interactive_confirmation_required",
                    "媒体共享需主人查看范围并确认一次。",
                    false,
                    "修正请求后再试。");
            }

            // The request is read through ReadManagementDocument with its four expected
            // properties. PrepareAsync then builds a review that is written before the prompt. The
            // review is disposed when the command ends whether or not the owner confirms, and
            // ConfirmAsync runs only after yes.
            var request = NodeJson.Read<NodeMediaEnableRequest>(
                ReadManagementDocument(flags["--file"]),
                ["principal_id", "reference_root", "maximum_reads", "expires_at"]);
            using var review = await NodeMediaOwner.PrepareAsync(root, request,
                CancellationToken.None);
            Write(review.Review);
            Console.WriteLine("只允许上述调用者读取这些资源ID及原来源授权内的后续版本；不公开、不报价、不执行。输入 yes 确认，其余取消。");
            if (Console.ReadLine() != "yes")
            {
                throw new NodeFault(409, "media_enable_canceled", "已取消，本次未发放读取授权。", false, "修正请求后再试。");
            }

            var info = await review.ConfirmAsync(CancellationToken.None);
            Write(info);
            return 0;
        }

        if (command == "execution-configure")
        {
            if (Console.IsInputRedirected || Console.IsOutputRedirected || !Environment.UserInteractive)
            {
                throw new NodeFault(423, "owner_interactive_confirmation_required",
                    "执行启用需要本人在真实本机窗口确认。", false, "修正请求后再试。");
            }

            // The controller lock is taken before the profile is parsed. It is held through the
            // preview, the prompt, the credential entry and Configure.
            using var lifecycleLock = NodeApi.TakeControllerLock(root);
            var settings = NodeExecutionProfile.Parse(ReadManagementDocument(flags["--file"]));
            // The profile names an exposure id and digest. The approved manifest is loaded for
            // that pair and passed to AssertCurrent, and the manifest and binding it returns feed
            // the preview.
            var approved = new ExposureManifestStore(root).LoadApproved(settings.ExposureId, settings.Digest);
            var current = new ExposureManifestStore(root).AssertCurrent(approved);
            Console.WriteLine(JsonSerializer.Serialize(new
            {
                service_id = current.Manifest.ServiceId,
                binding_kind = current.Binding.Kind,
                grant_revision = current.Manifest.GrantRevision,
                cli_principal_id = settings.CliPrincipalId,
                cli_user_name = settings.CliUserName,
                cli_domain = settings.CliDomain,
                cli_customer_root = settings.CliCustomerRoot,
                http_endpoint = current.Binding.HttpEndpoint,
                timeout_seconds = settings.TimeoutSeconds
            }, NodeJson.Options));
            Console.WriteLine("启用所选固定配置的后台自动执行；只监听本机，不公开、不收费。输入 yes 确认，其他输入取消。");
            if (Console.ReadLine() != "yes")
            {
                throw new NodeFault(409, "execution_enable_canceled",
                    "本次执行启用已取消。", false, "修正请求后再试。");
            }

            // A credential is asked for only when the profile names a credential reference and no
            // file exists yet at the path the root gives for it; an existing credential file is
            // left as it is.
            if (settings.CredentialRef is not null &&
                !File.Exists(root.ExecutionCredentialPath(settings.CredentialRef)))
            {
                Console.WriteLine("输入该固定接头的凭据（输入不回显），回车提交；不要在聊天里提供。");
                var credential = new List<char>();
                try
                {
                    for (; ;)
                    {
                        // Keys are read with intercept, so nothing is echoed. Enter ends input,
                        // Escape cancels, Backspace drops the last character, and other control
                        // keys are ignored.
                        var key = Console.ReadKey(intercept: true);
                        if (key.Key == ConsoleKey.Enter)
                        {
                            break;
                        }

                        if (key.Key == ConsoleKey.Escape)
                        {
                            throw new NodeFault(409, "execution_enable_canceled", "已取消。", false, "修正请求后再试。");
                        }

                        if (key.Key == ConsoleKey.Backspace)
                        {
                            if (credential.Count > 0)
                            {
                                credential.RemoveAt(credential.Count - 1);
                            }
                        }
                        else if (!char.IsControl(key.KeyChar))
                        {
                            // Input is capped at 256 characters: typing a 257th printable
                            // character rejects the command.
                            if (credential.Count == 256)
                            {
                                throw InvalidCommand();
                            }

                            credential.Add(key.KeyChar);
                        }
                    }

                    // The characters are copied into an array for storage, and that array is
                    // zeroed in the inner finally even when storing fails.
                    var secret = credential.ToArray();
                    try
                    {
                        root.StoreExecutionCredential(settings.CredentialRef, secret);
                    }
                    finally
                    {
                        Array.Clear(secret);
                    }
                }
                finally
                {
                    // The list's entries are overwritten with NUL characters in the outer finally.
                    // This runs after Enter, Escape, the length limit or a storage failure.
                    for (var index = 0; index < credential.Count; index++)
                    {
                        credential[index] = '\0';
                    }
                }
            }

            // Configure runs only after the credential step, so a cancelled or failed credential
            // entry leaves the profile unconfigured.
            NodeExecutionProfile.Configure(root, settings);
            Write(new { configured = true, owner_confirmation_required = false, deliverable = true });
            return 0;
        }

        if (command.StartsWith("exposure-", StringComparison.Ordinal))
        {
            var exposures = new ExposureManifestStore(root);
            switch (command)
            {
                case "exposure-draft":
                    {
                        // Both the manifest and the binding file go through ReadManagementDocument
                        // before the draft is created, and the draft result is written as
                        // returned.
                        Write(exposures.CreateDraft(
                            ReadManagementDocument(flags["--manifest"]),
                            ReadManagementDocument(flags["--binding"])));
                        break;
                    }
                case "exposure-review":
                    // Review only prints the private draft and changes nothing stored.
                    DisplayPrivateDraft(exposures.ReadDraftPrivate(flags["--id"]));
                    break;
                case "exposure-confirm":
                    {
                        var privateDraft = exposures.ReadDraftPrivate(flags["--id"]);
                        // The digest given on the command line must equal the stored draft's
                        // digest before anything is shown. Example: if review printed digest A and
                        // the draft now has digest B, then exposure-confirm --digest A fails with
                        // 409.
                        if (privateDraft.Summary.Digest != flags["--digest"])
                        {
                            throw new NodeFault(409, "exposure_digest_mismatch",
                                "所查看的草案与本次确认摘要不同。", false, "修正请求后再试。");
                        }
                        DisplayPrivateDraft(privateDraft);
                        Console.WriteLine("只有你本人同意开放以上范围时，输入 yes 并回车；其他输入会取消。");
                        if (Console.ReadLine() != "yes")
                        {
                            throw new NodeFault(409, "owner_confirmation_canceled",
                                "本次开放确认已取消，草案没有启用。", false, "修正请求后再试。");
                        }

                        // Confirmation passes the id, the digest already checked above and the
                        // root's owner id.
                        var confirmed = exposures.ConfirmOwnerDraft(
                            flags["--id"],
                            flags["--digest"],
                            root.Identity.OwnerId);
                        Write(new
                        {
                            exposure_id = confirmed.ExposureId,
                            grant_revision = confirmed.GrantRevision,
                            execution_ready = true,
                            public_exposure = true,
                            paid_service = false
                        });
                        break;
                    }
                case "exposure-revoke":
                    exposures.Revoke(flags["--id"]);
                    Write(new { exposure_id = flags["--id"], revoked = true });
                    break;
                case "exposure-projection":
                    {
                        // The projection is computed from the approved manifest loaded for this id
                        // and digest.
                        Write(new ExposureExecutionGate(exposures).Projection(
                            exposures.LoadApproved(flags["--id"], flags["--digest"])));
                        break;
                    }
            }

            return 0;
        }

        if (command == "serve")
        {
            // serve hands control to NodeApi.Serve and returns 0 only when that task completes.
            await NodeApi.Serve(root);
            return 0;
        }

        if (command is "node-pause" or "node-resume" or "lifecycle-status" or "exit-check")
        {
            var lifecycleLedger = new NodeWorkStore(root, payments: FakePaymentScenario.Authorized);
            // Pause and resume pass true or false to SetPaused and write its result.
            // lifecycle-status and exit-check both write the same GetLifecycleStatus result.
            Write(command is "node-pause" or "node-resume"
                ? lifecycleLedger.SetPaused(command == "node-pause")
                : lifecycleLedger.GetLifecycleStatus());
            return 0;
        }

        if (command == "verify-budget-backup")
        {
            Write(BuyerBudgetStore.VerifyBackupForTest(
                root,
                flags["--relative-file"]));
            return 0;
        }

        if (command == "verify-node-backup")
        {
            Write(NodeWorkStore.VerifyBackupForTest(
                root,
                flags["--relative-file"]));
            return 0;
        }

        if (command is "work-inspect" or "queue-prepare" or "queue-recover")
        {
            // The queue commands hold the controller lock while the ledger is used.
            using var lifecycleLock = NodeApi.TakeControllerLock(root);
            var ledger = new NodeWorkStore(root, payments: FakePaymentScenario.Authorized);
            switch (command)
            {
                case "work-inspect":
                    Write(ledger.Inspect());
                    break;
                case "queue-prepare":
                    // Each prepared test item gets an id made of cli-test- followed by a fresh
                    // 32-hex-digit GUID. The output states that nothing was executed.
                    var prepared = ledger.PrepareNextForTest("cli-test-" + Guid.NewGuid().ToString("N"));
                    Write(new { prepared, executed = false });
                    break;
                case "queue-recover":
                    Write(new
                    {
                        released = ledger.RecoverPreparedTestQueue(),
                        executed = false
                    });
                    break;
            }

            return 0;
        }

        // Commands not handled above reach the access store: pair, rotate, grant, the two
        // revocations and inspect.
        var accessStore = new NodeAccessStore(root);
        switch (command)
        {
            case "pair":
            case "rotate":
                // The default TTL is 3600 seconds. NumberStyles.None accepts digits only, so 600
                // parses, but +600, -600, 6,000, a padded value or anything above int.MaxValue is
                // rejected.
                int ttlSeconds = 3600;
                if (flags.TryGetValue("--ttl-seconds", out var ttlText) &&
                    !int.TryParse(ttlText, NumberStyles.None, CultureInfo.InvariantCulture, out ttlSeconds))
                {
                    throw InvalidCommand();
                }

                var ttl = TimeSpan.FromSeconds(ttlSeconds);
                Write(command == "pair"
                    ? accessStore.PairTestPrincipal(flags["--principal"], ttl)
                    : accessStore.RotateTestPrincipal(flags["--principal"], ttl));
                break;
            case "grant":
                var file = new FileInfo(flags["--file"]);
                // The grant file must exist and be at most 16 KiB (16384 bytes). It is then read
                // whole with File.ReadAllBytes by its full name.
                if (!file.Exists || file.Length > 16 * 1024)
                {
                    throw new NodeFault(422, "grant_document_invalid", "授权清单不存在或超过大小限制。", false, "修正请求后再试。");
                }
                // The listed property names are passed with the bytes to NodeJson.Read. After
                // IssueGrant records the grant, only its id is echoed.
                var grant = NodeJson.Read<ManagementGrant>(File.ReadAllBytes(file.FullName), [
                    "grant_id", "principal_id", "service_id", "service_version", "action",
                    "object_scope", "currency", "max_amount_minor", "remaining_uses",
                    "expires_at", "data_recipients"
                ]);
                accessStore.IssueGrant(grant);
                Write(new { grant_id = grant.GrantId, recorded = true, non_public = true });
                break;
            case "revoke-grant":
                accessStore.RevokeGrant(flags["--id"]);
                Write(new { grant_id = flags["--id"], revoked = true });
                break;
            case "revoke-principal":
                accessStore.RevokePrincipal(flags["--principal"]);
                Write(new { principal_id = flags["--principal"], revoked = true });
                break;
            case "inspect":
                // inspect combines the root identity with the principals and grants listed by the
                // access store.
                Write(new
                {
                    node_id = root.Identity.NodeId,
                    owner_id = root.Identity.OwnerId,
                    storage_protection = root.Identity.StorageProtection,
                    principals = accessStore.ListPrincipals(),
                    grants = accessStore.ListGrants(),
                    ready = true
                });
                break;
        }
        return 0;
    }

    /// <summary>
    /// The shared 422 fault for a malformed command line, an unknown command or an unreadable flag
    /// value. The caller learns only that the command did not fit.
    /// </summary>
    private static NodeFault InvalidCommand()
    {
        return new NodeFault(
            422,
            "invalid_local_command",
            "本机命令或参数不符合当前节点阶段。",
            false,
            "使用节点说明中的固定本机命令。");
    }

    /// <summary>
    /// Reads a small JSON document named by an absolute local path. The path must be fully
    /// qualified, must not start with two backslashes and must have no colon after its drive
    /// prefix. It must already equal what Path.GetFullPath returns, compared case-insensitively,
    /// and must end in .json. Example: C:\cfg\..\a.json normalises to C:\a.json and is rejected, as
    /// is C:/cfg/a.json because GetFullPath turns the slashes into backslashes. C:\cfg\a:x.json
    /// fails the colon rule.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private static byte[] ReadManagementDocument(string path)
    {
        if (!Path.IsPathFullyQualified(path) ||
            path.StartsWith(@"\\", StringComparison.Ordinal) ||
            path.Skip(2).Contains(':') ||
            !string.Equals(Path.GetFullPath(path), path, StringComparison.OrdinalIgnoreCase) ||
            !path.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
        {
            throw InvalidCommand();
        }

        var parent = Path.GetDirectoryName(path);
        // The parent directory goes to NormalizeDirectory before the file itself is examined. A
        // file whose attributes mark it as a reparse point, such as a symbolic link, is then
        // rejected.
        ExecutionArtifactCollector.NormalizeDirectory(parent);
        if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
        {
            throw InvalidCommand();
        }

        // FileShare.None keeps other handles from opening the file while this stream is open. The
        // stream and path are then passed to ValidatePinnedLocalFile before anything is read.
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.None);
        ExecutionArtifactCollector.ValidatePinnedLocalFile(stream, path);
        // The document must be 1 to 16384 bytes long.
        if (stream.Length is < 1 or > 16 * 1024)
        {
            throw new NodeFault(422, "exposure_document_invalid",
                "开放范围文档不存在或超过大小限制。", false, "修正请求后再试。");
        }

        // The buffer is sized from the stream length, and the cast is checked. A further ReadByte
        // must then reach end of file; any byte beyond that length rejects the document.
        var content = new byte[checked((int)stream.Length)];
        stream.ReadExactly(content);
        if (stream.ReadByte() != -1)
        {
            throw InvalidCommand();
        }

        return content;
    }

    /// <summary>
    /// Prints the draft's scope as plain text, line by line, for review or confirm. It ends with
    /// the grant revision and the digest that exposure-confirm must be given.
    /// </summary>
    private static void DisplayPrivateDraft(PrivateExposureDraft draft)
    {
        Console.WriteLine("本机私有草案；查看不等于确认，也不会发布。");
        Console.WriteLine("服务：" + draft.Manifest.ServiceId + "；动作：" +
                          string.Join(",", draft.Manifest.AllowedActions));
        // A null executable path is shown with a fixed label for the local HTTP sample. The digest
        // line shows the worker DLL hash when there is one and the adapter hash otherwise.
        Console.WriteLine("程序：" + (draft.Binding.ExecutablePath ?? "固定本机 HTTP 样例"));
        Console.WriteLine("程序摘要：" + (draft.Binding.WorkerDllSha256 ?? draft.Binding.AdapterSha256));
        Console.WriteLine("输入目录：" + string.Join(",", draft.Manifest.InputRoots));
        Console.WriteLine("输出目录：" + string.Join(",", draft.Manifest.OutputRoots));
        Console.WriteLine("允许网络：" + string.Join(",", draft.Manifest.AllowedNetwork));
        Console.WriteLine("数据接收方：" + string.Join(",", draft.Manifest.DataRecipients));
        Console.WriteLine("可读说明文件：" + string.Join(",", draft.Binding.DiscoveryFiles));
        Console.WriteLine("并发上限：" + draft.Manifest.Limits.MaxConcurrency +
                          "；队列上限：" + draft.Manifest.Limits.QueueLimit);
        Console.WriteLine("输入字节上限：" + draft.Manifest.Limits.MaxInputBytes +
                          "；输出字节上限：" + draft.Manifest.Limits.MaxOutputBytes);
        Console.WriteLine("额外费用上限：" + draft.Manifest.Limits.ExtraSpendBudget.AmountMinor + " " +
                          draft.Manifest.Limits.ExtraSpendBudget.Currency + " 最小货币单位");
        Console.WriteLine("确认版本：" + draft.Manifest.GrantRevision +
                          "；本次草案摘要：" + draft.Summary.Digest);
    }

    /// <summary>
    /// Serialises a value with the shared NodeJson options and writes it as one line on standard
    /// output. Results and error records are written through here.
    /// </summary>
    private static void Write<T>(T value)
    {
        Console.WriteLine(JsonSerializer.Serialize(value, NodeJson.Options));
    }

    /// <summary>
    /// Shape of the mode-sample enable file: the principals to enable and the lifetime in seconds.
    /// </summary>
    private sealed record ModeSampleEnableRequest(string[] Principals, int TtlSeconds);
}
