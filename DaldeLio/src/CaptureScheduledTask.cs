/*
 * Registers, checks and test-runs one on-demand Windows scheduled task in the root folder, which
 * starts the worker executable under the owner account with a saved password. Register connects to
 * the Task Scheduler COM service. It keeps an existing task only after VerifyTask accepts that
 * task's XML and security descriptor; otherwise it builds XML with Definition, submits it through
 * RegisterDefinition and verifies the stored copy. RunProbe runs the task, polls the instance
 * until it leaves the in-progress states, and checks the JSON receipt that Probe writes against a
 * hash of the file taken before the run. COM objects are handed to Release in finally blocks, and
 * failed checks throw through CaptureWorkerScope.Need with distinct codes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;

namespace DaldeLio;

[SupportedOSPlatform("windows")]
internal static class CaptureScheduledTask
{
    internal const string Name = "PelnoRoCaptureOnce";
    /// <summary>
    /// Full path of the task in the root folder, reported in Result and the probe outcomes; lookups
    /// themselves use Name against the root folder.
    /// </summary>
    internal const string TaskPath = "\\" + Name;
    /// <summary>
    /// A string of 64 '0' characters passed to task.Run as its only argument, which the action
    /// receives through $(Arg0).
    /// </summary>
    internal static readonly string ProbeSha = new('0', 64);
    /// <summary>
    /// Handed to RegisterTask as the task's access-control string; VerifyTask checks the descriptor
    /// the scheduler stores rather than comparing it with this text.
    /// </summary>
    internal const string Security = "O:BAG:SYD:P(A;;FA;;;SY)(A;;FA;;;BA)";
    /// <summary>
    /// Rebuilt from GrantPath on every read, so Definition, VerifyDefinition and Result always use
    /// the same text; the scheduler replaces $(Arg0) with the first argument given to Run.
    /// </summary>
    internal static string Arguments =>
        "--execute --grant \"" + ServerLandingTrialEnvironment.GrantPath + "\" --sha256 $(Arg0)";
    /// <summary>
    /// Every element made by Node and every lookup in VerifyDefinition is qualified with this
    /// namespace, so elements outside it are treated as absent.
    /// </summary>
    private static readonly XNamespace Ns = "http://schemas.microsoft.com/windows/2004/02/mit/task";
    /// <summary>
    /// Writes every setting that VerifyDefinition checks explicitly, so its own output passes
    /// without relying on fallbacks. The empty Triggers element leaves on-demand Run as the only
    /// start path, and the principal id "Capture" matches the Context attribute on Actions.
    /// </summary>
    internal static string Definition()
    {
        XDocument d = new(
            new XElement(
                Ns + "Task",
                new XAttribute("version", "1.4"),
                Node(
                    "RegistrationInfo",
                    Node("Description", "PELNORO fixed public landing capture; on demand only.")
                ),
                Node("Triggers", null),
                Node(
                    "Principals",
                    new XElement(
                        Ns + "Principal",
                        new XAttribute("id", "Capture"),
                        Node("UserId", ServerLandingTrialEnvironment.OwnerSid),
                        Node("LogonType", "Password"),
                        Node("RunLevel", "LeastPrivilege")
                    )
                ),
                Node(
                    "Settings",
                    new object[]
                    {
                        Node("MultipleInstancesPolicy", "IgnoreNew"),
                        Node("DisallowStartIfOnBatteries", false),
                        Node("StopIfGoingOnBatteries", false),
                        Node("AllowHardTerminate", true),
                        Node("StartWhenAvailable", false),
                        Node("RunOnlyIfNetworkAvailable", false),
                        new XElement(
                            Ns + "IdleSettings",
                            Node("StopOnIdleEnd", false),
                            Node("RestartOnIdle", false)
                        ),
                        Node("AllowStartOnDemand", true),
                        Node("Enabled", true),
                        Node("Hidden", false),
                        Node("RunOnlyIfIdle", false),
                        Node("WakeToRun", false),
                        Node("ExecutionTimeLimit", "PT45S"),
                        Node("Priority", 7),
                    }
                ),
                new XElement(
                    Ns + "Actions",
                    new XAttribute("Context", "Capture"),
                    Node(
                        "Exec",
                        new object[]
                        {
                            Node("Command", ServerLandingTrialEnvironment.WorkerPath),
                            Node("Arguments", Arguments),
                            Node("WorkingDirectory", ServerLandingTrialEnvironment.Project),
                        }
                    )
                )
            )
        );
        // DisableFormatting yields one line with no indentation whitespace.
        return d.ToString(SaveOptions.DisableFormatting);
    }
    /// <summary>
    /// Checks task XML as read back from the scheduler, using three Need calls so that shape,
    /// arguments and settings report separate codes. A missing Principals or Settings element
    /// leaves null, which the null-conditional checks turn into a failed Need; more than one
    /// principal or action makes SingleOrDefault throw instead.
    /// </summary>
    internal static void VerifyDefinition(string xml)
    {
        XElement root = XDocument.Parse(xml).Root!,
            principal = root.Element(Ns + "Principals")?.Elements().SingleOrDefault()!,
            settings = root.Element(Ns + "Settings")!;
        // Treats an absent setting as the fallback value. For example, a missing
        // DisallowStartIfOnBatteries counts as true and fails the expected false. A value that is
        // not an xs:boolean makes XmlConvert throw.
        bool Bool(string name, bool expected, bool fallback)
        {
            string? value = settings?.Element(Ns + name)?.Value;
            return (value is null ? fallback : XmlConvert.ToBoolean(value)) == expected;
        }
        // Collected into an array so the count can be required to be exactly one.
        XElement[] actions = root.Element(Ns + "Actions")?.Elements().ToArray() ?? [];
        XElement action = actions.SingleOrDefault()!;
        // Triggers may be absent or empty, but any trigger child fails. An absent RunLevel counts
        // as LeastPrivilege.
        CaptureWorkerScope.Need(
            root.Name == Ns + "Task"
                && principal?.Name == Ns + "Principal"
                && ValueIs(principal, "UserId", ServerLandingTrialEnvironment.OwnerSid)
                && ValueIs(principal, "LogonType", "Password")
                && (principal?.Element(Ns + "RunLevel")?.Value ?? "LeastPrivilege")
                    == "LeastPrivilege"
                && !(root.Element(Ns + "Triggers")?.Elements().Any() ?? false)
                && actions.Length == 1
                && action?.Name == Ns + "Exec"
                && ValueIs(action, "Command", ServerLandingTrialEnvironment.WorkerPath)
                && ValueIs(action, "WorkingDirectory", ServerLandingTrialEnvironment.Project),
            "capture_task_unrelated_definition"
        );
        // Kept separate so that a differing grant path or argument text reports its own code.
        CaptureWorkerScope.Need(ValueIs(action, "Arguments", Arguments), "capture_task_unrelated_arguments");
        // An absent ExecutionTimeLimit is read as PT72H and fails the 45-second comparison, so the
        // limit must be present. Both "PT45S" and "PT0H0M45S" parse to 45 seconds.
        // RestartOnFailure must be absent altogether.
        CaptureWorkerScope.Need(
            ValueIs(settings, "MultipleInstancesPolicy", "IgnoreNew")
                && XmlConvert.ToTimeSpan(
                    settings?.Element(Ns + "ExecutionTimeLimit")?.Value ?? "PT72H"
                )
                    == TimeSpan.FromSeconds(45)
                && Bool("AllowStartOnDemand", true, true)
                && Bool("Enabled", true, true)
                && Bool("StartWhenAvailable", false, false)
                && Bool("RunOnlyIfNetworkAvailable", false, false)
                && Bool("RunOnlyIfIdle", false, false)
                && Bool("WakeToRun", false, false)
                && Bool("DisallowStartIfOnBatteries", false, true)
                && Bool("StopIfGoingOnBatteries", false, true)
                && Bool("AllowHardTerminate", true, true)
                && settings?.Element(Ns + "RestartOnFailure") is null,
            "capture_task_unrelated_settings"
        );
    }
    /// <summary>
    /// The owner must be one of two well-known SIDs (Administrators or LocalSystem) or the SID
    /// returned by CheckManager, and a DACL must exist. Allow entries for any other SID must have
    /// none of the bits in 0x700D0176. Deny entries and entries for those three SIDs are not
    /// restricted.
    /// </summary>
    internal static void VerifyTask(dynamic task)
    {
        // The XML is read inside a Step so that a COM failure is reported under its step name
        // before verification.
        VerifyDefinition(CaptureStartup.Step("task_definition_read", "task", () => (string)task.Xml));
        RawSecurityDescriptor desc = new(
            CaptureStartup.Step("task_security_read", "task", () => (string)task.GetSecurityDescriptor(7))
        );
        string? owner = desc.Owner?.Value;
        CaptureWorkerScope.Need(
            (owner is "S-1-5-32-544" or "S-1-5-18" || owner == CapturePreparationWindows.CheckManager())
                && desc.DiscretionaryAcl is not null,
            "capture_task_control_owner"
        );
        // A null DACL has already failed the Need above, which backs the null-forgiving operator.
        foreach (GenericAce ace in desc.DiscretionaryAcl!)
        {
            // The check comes before the cast, so a non-qualified entry such as a compound ACE
            // fails with this code rather than an InvalidCastException.
            CaptureWorkerScope.Need(ace is QualifiedAce, "capture_task_control_access");
            QualifiedAce allow = (QualifiedAce)ace;
            // Marks allow entries whose SID is neither of the two fixed SIDs; the manager SID is
            // excluded separately below.
            bool local = allow.AceQualifier == AceQualifier.AccessAllowed
                && allow.SecurityIdentifier.Value is not (
                    "S-1-5-32-544"
                    or "S-1-5-18"
                );
            if (local && allow.SecurityIdentifier.Value != CapturePreparationWindows.CheckManager())
                CaptureWorkerScope.Need(
                    (allow.AccessMask & 0x700D0176) == 0,
                    "capture_task_control_access"
                );
        }
    }
    /// <summary>
    /// Only a COMException or FileNotFoundException carrying exactly this HRESULT counts; any other
    /// error, such as access denied, propagates out of FindTask.
    /// </summary>
    internal static bool IsMissingTask(Exception error) =>
        error is (COMException or FileNotFoundException) && error.HResult == unchecked((int)0x80070002);
    /// <summary>
    /// Returns null only for a missing task, which is how Register chooses between verifying and
    /// creating.
    /// </summary>
    internal static dynamic? FindTask(dynamic folder, string name) =>
        CaptureStartup.Step("task_lookup", "task", () =>
        {
            try { return folder.GetTask(name); }
            catch (Exception error) when (IsMissingTask(error)) { return null; }
        });
    /// <summary>
    /// Returns an existing task's Result after verification, and never updates a task that is
    /// already there. Otherwise it registers a new one and returns without starting it. The
    /// attempted and returned flags are passed to CaptureStartup.TaskRegistration for error
    /// reporting.
    /// </summary>
    internal static object Register()
    {
        CapturePreparationWindows? preparation = null;
        dynamic? service = null;
        dynamic? folder = null;
        dynamic? existing = null;
        Exception? failure = null;
        Exception? cleanupError = null;
        bool attempted = false;
        bool returned = false;
        try
        {
            CaptureStartup.Step("task_manager_check", "identity", CapturePreparationWindows.CheckManager);
            CaptureStartup.Step("task_batch_right", "identity", () =>
            {
                CapturePreparationWindows.RequireTaskBatchRight();
                return true;
            });
            // The ProgID lookup uses throwOnError true, so a missing registration throws here
            // instead of passing null to CreateInstance.
            service = CaptureStartup.Step("task_service_create", "task_service", () =>
                Activator.CreateInstance(Type.GetTypeFromProgID("Schedule.Service", true)!));
            CaptureStartup.Step("task_service_connect", "task_service", () =>
            {
                service.Connect();
                return true;
            });
            folder = CaptureStartup.Step("task_root_folder", "task_folder", () =>
                service.GetFolder("\\"));
            // The same variable later holds the newly registered task, so the finally block
            // releases whichever object it last held.
            existing = FindTask(folder, Name);
            if (existing is not null)
            {
                CaptureStartup.Step("task_existing_verify", "task", () =>
                {
                    VerifyTask(existing);
                    return true;
                });
                return Result("existing_definition_verified");
            }
            preparation = CaptureStartup.Step("task_preparation_create", "credential", () =>
                new CapturePreparationWindows());
            // The saved password is only available inside this callback. Flags 18 with no
            // validation SID make RegisterDefinition register under OwnerSid.
            preparation.UseSavedPassword<bool>(secret =>
            {
                string xml = CaptureStartup.Step("task_definition", "task", Definition);
                RegisterDefinition(folder, xml, 18, secret);
                // Both flags are set only after RegisterDefinition returns. A failure inside it
                // has already been reported there with its own flags, and it reaches this method's
                // catch with both still false.
                attempted = returned = true;
                return true;
            });
            // GetTask is called directly rather than through FindTask, so a task missing right
            // after registration throws instead of yielding null.
            existing = CaptureStartup.Step("task_registered_lookup", "task", () =>
                folder.GetTask(Name));
            CaptureStartup.Step("task_registered_verify", "task", () =>
            {
                VerifyTask(existing);
                return true;
            });
            return Result("task_registered_not_started");
        }
        catch (Exception error)
        {
            failure = error;
            CaptureStartup.TaskRegistration(error, attempted, returned);
            throw;
        }
        finally
        {
            // Each Cleanup receives the error carried so far and its result feeds the next call.
            // Release runs in reverse order of acquisition: credential, task, folder, service.
            cleanupError = CaptureStartup.Cleanup(
                failure, "task_preparation_release", "credential",
                () => preparation?.Dispose()
            );
            cleanupError = CaptureStartup.Cleanup(
                cleanupError, "task_release", "task", () => Release(existing)
            );
            cleanupError = CaptureStartup.Cleanup(
                cleanupError, "task_folder_release", "task_folder", () => Release(folder)
            );
            cleanupError = CaptureStartup.Cleanup(
                cleanupError, "task_service_release", "task_service", () => Release(service)
            );
            // Only cleanup errors are reported here, because the primary failure was already
            // reported in the catch block.
            if (cleanupError is not null)
                CaptureStartup.TaskRegistration(cleanupError, attempted, returned);
            CaptureStartup.ThrowCleanup(failure, cleanupError);
        }
    }

    /// <summary>
    /// Describes the configuration that Definition writes; every field apart from state is a fixed
    /// literal or shared constant, not read back from the task.
    /// </summary>
    private static object Result(string state) =>
        new
        {
            state,
            path = TaskPath,
            sid = ServerLandingTrialEnvironment.OwnerSid,
            logon = "Password",
            runLevel = "LeastPrivilege",
            executable = ServerLandingTrialEnvironment.WorkerPath,
            arguments = Arguments,
            currentDirectory = ServerLandingTrialEnvironment.Project,
            timeLimitSeconds = 45,
            instances = 0,
            batteryStop = false,
            instancePolicy = "IgnoreNew",
            onDemand = true,
            rootTrigger = false,
            duplicateActions = 0,
        };
    /// <summary>
    /// Writes the receipt that RunProbe later verifies. The state text and the zero and false
    /// fields are exactly what VerifyProbeResult requires. FileMode.Create truncates any earlier
    /// receipt, and Flush(true) pushes the bytes to disk before returning.
    /// </summary>
    internal static object Probe()
    {
        ServerTrialIsolation isolation = ServerLandingTrialEnvironment.InspectScheduledWorker(
            ServerLandingTrialEnvironment.OwnerSid
        );
        // The token and executable recorded here are what VerifyProbeResult later compares with
        // OwnerSid and WorkerPath.
        CaptureWorkerProcess process = CaptureWorkerNative.Observe(null, true);
        object receipt = new
        {
            state = "scheduled_capture_identity_verified_no_request",
            isolation,
            process,
            sourceRequests = 0,
            grantCreated = false,
        };
        string file = Path.Combine(
            ServerLandingTrialEnvironment.ServiceRoot, "work", "scheduled-probe.json"
        );
        // The ancestor checks run before the file is opened for writing.
        ServerLandingTrialEnvironment.SafeAncestors(file);
        using FileStream stream = new(file, FileMode.Create, FileAccess.Write, FileShare.Read);
        byte[] bytes = System.Text.Encoding.UTF8.GetBytes(Json.String(receipt));
        stream.Write(bytes);
        stream.Flush(true);
        return receipt;
    }

    /// <summary>
    /// Unusual outcomes return as data rather than throwing: a timeout, a final state other than 3,
    /// or a non-zero last result. Verification failures, an already-running task, and a missing
    /// task or receipt throw.
    /// </summary>
    internal static async Task<object> RunProbe()
    {
        dynamic? service = null, folder = null, task = null, running = null;
        Exception? failure = null;
        try
        {
            CaptureStartup.Step("task_probe_manager_check", "identity", CapturePreparationWindows.CheckManager);
            service = CaptureStartup.Step("task_probe_service_create", "task_service", () =>
                Activator.CreateInstance(Type.GetTypeFromProgID("Schedule.Service", true)!));
            CaptureStartup.Step("task_probe_service_connect", "task_service", () =>
            {
                service.Connect();
                return true;
            });
            folder = CaptureStartup.Step("task_probe_root_folder", "task_folder", () =>
                service.GetFolder("\\"));
            task = CaptureStartup.Step("task_probe_lookup", "task", () => folder.GetTask(Name));
            CaptureStartup.Step("task_probe_verify", "task", () =>
            {
                VerifyTask(task);
                return true;
            });
            // The probe refuses to start while the task is in state 2 or 4; with IgnoreNew, a
            // second start would not create a new instance.
            CaptureStartup.Step("task_probe_state", "task", () =>
            {
                int state = (int)task.State;
                CaptureWorkerScope.Need(
                    state is not 2 and not 4,
                    "capture_task_already_running"
                );
                return true;
            });
            string file = Path.Combine(
                ServerLandingTrialEnvironment.ServiceRoot, "work", "scheduled-probe.json"
            );
            // The hash is taken before Run, or is null when no file exists, so a receipt left by
            // an earlier run fails VerifyProbeResult.
            string? previous = CaptureStartup.Step("task_probe_previous_read", "probe_receipt", () =>
                File.Exists(file) ? ServerLandingTrialContract.BytesHash(ReadProbe(file)) : null);
            running = CaptureStartup.Step("task_probe_run", "task", () =>
                task.Run(ProbeSha));
            string instance = CaptureStartup.Step(
                "task_probe_instance", "task", () => (string)running.InstanceGuid
            );
            // 55 seconds leaves 10 seconds beyond the 45-second limit in Definition.
            Stopwatch clock = Stopwatch.StartNew();
            int run = CaptureStartup.Step("task_probe_running_state", "task", () => (int)running.State);
            // States 2 and 4 count as in progress, and polling every 200 ms allows about 275 reads
            // before the timeout.
            while (run is 2 or 4)
            {
                if (clock.Elapsed >= TimeSpan.FromSeconds(55))
                    return new
                    {
                        state = "scheduled_probe_exit_unknown",
                        instance,
                        sourceRequests = 0,
                        grantCreated = false,
                    };
                await Task.Delay(200);
                run = CaptureStartup.Step("task_probe_running_state", "task", () => (int)running.State);
            }
            // Only state 3 counts as finished; any other code is returned with stateCode rather
            // than thrown.
            if (run != 3)
                return new
                {
                    state = "scheduled_probe_state_unknown",
                    instance,
                    stateCode = run,
                    sourceRequests = 0,
                    grantCreated = false,
                };
            // The result is read from the registered task, not from the running instance.
            int result = CaptureStartup.Step("task_probe_last_result", "task", () =>
                (int)task.LastTaskResult);
            if (result != 0)
                return new
                {
                    state = "scheduled_probe_failed",
                    path = TaskPath,
                    instance,
                    lastTaskResult = result,
                    sourceRequests = 0,
                    grantCreated = false,
                };
            // The same bytes are both verified and hashed into receiptSha, so the reported hash
            // matches what was checked.
            byte[] bytes = CaptureStartup.Step("task_probe_receipt_read", "probe_receipt", () =>
                ReadProbe(file));
            CaptureScheduledProbe receipt = CaptureStartup.Step(
                "task_probe_receipt_verify", "probe_receipt", () =>
                    VerifyProbeResult(bytes, previous, result));
            return new
            {
                state = "scheduled_probe_collected",
                path = TaskPath,
                instance,
                lastTaskResult = result,
                previousSha = previous,
                receiptSha = ServerLandingTrialContract.BytesHash(bytes),
                receipt,
                sourceRequests = 0,
                grantCreated = false,
            };
        }
        catch (Exception error)
        {
            failure = error;
            throw;
        }
        finally
        {
            // Release order runs from the running instance to the task, the folder and then the
            // service, chained like the cleanup in Register.
            Exception? cleanupError = CaptureStartup.Cleanup(
                failure, "task_probe_running_release", "task", () => Release(running)
            );
            cleanupError = CaptureStartup.Cleanup(
                cleanupError, "task_probe_task_release", "task", () => Release(task)
            );
            cleanupError = CaptureStartup.Cleanup(
                cleanupError, "task_probe_folder_release", "task_folder", () => Release(folder)
            );
            cleanupError = CaptureStartup.Cleanup(
                cleanupError, "task_probe_service_release", "task_service", () => Release(service)
            );
            CaptureStartup.ThrowCleanup(failure, cleanupError);
        }
    }
    /// <summary>
    /// Requires a size from 1 to 131072 bytes, so an empty file fails the size check. After reading
    /// exactly Length bytes, a further byte must be end of stream, so a file that grew after its
    /// length was read fails with the changed code.
    /// </summary>
    private static byte[] ReadProbe(string path)
    {
        ServerLandingTrialEnvironment.SafeAncestors(path);
        using FileStream stream = File.OpenRead(path);
        long length = stream.Length;
        CaptureWorkerScope.Need(
            length > 0 && length <= 131_072,
            "capture_task_probe_size"
        );
        // The bound above keeps the int cast from overflowing.
        byte[] bytes = new byte[(int)stream.Length];
        stream.ReadExactly(bytes);
        CaptureWorkerScope.Need(stream.ReadByte() == -1, "capture_task_probe_changed");
        return bytes;
    }
    /// <summary>
    /// A non-zero result, or bytes whose hash equals the pre-run hash, fail before any parsing. The
    /// parsed receipt must then name the owner SID for both isolation and a primary process token,
    /// logon type 4, and the worker executable.
    /// </summary>
    internal static CaptureScheduledProbe VerifyProbeResult(
        byte[] bytes,
        string? previousSha,
        int lastTaskResult
    )
    {
        CaptureWorkerScope.Need(
            lastTaskResult == 0 && ServerLandingTrialContract.BytesHash(bytes) != previousSha,
            "capture_task_probe_not_current_success"
        );
        CaptureScheduledProbe receipt = ServerLandingTrialContract.Parse<CaptureScheduledProbe>(
            System.Text.Encoding.UTF8.GetString(bytes)
        );
        CaptureWorkerScope.Need(
            receipt.State == "scheduled_capture_identity_verified_no_request"
                && receipt.SourceRequests == 0
                && !receipt.GrantCreated
                && receipt.Isolation.Sid == ServerLandingTrialEnvironment.OwnerSid
                && receipt.Process.Token.Sid == ServerLandingTrialEnvironment.OwnerSid
                && receipt.Process.Token.Primary
                && receipt.Process.Token.LogonType == 4
                && receipt.Process.Executable == ServerLandingTrialEnvironment.WorkerPath,
            "capture_task_probe_binding"
        );
        return receipt;
    }
    /// <summary>
    /// Null and non-COM values are ignored, and the reference count returned by ReleaseComObject is
    /// discarded.
    /// </summary>
    internal static void Release(object? value)
    {
        if (value is not null && Marshal.IsComObject(value))
            _ = Marshal.ReleaseComObject(value);
    }
    /// <summary>
    /// Allows only flags 1 or 18. With 18, the validation SID must be absent or equal OwnerSid;
    /// with 1, any SID is accepted. For example, flags 18 with another user's SID fails before the
    /// password is copied. The registered COM object is always routed to Release.
    /// </summary>
    internal static void RegisterDefinition(
        dynamic folder,
        string xml,
        int flags,
        char[] password,
        string? validationUserSid = null
    )
    {
        string? transient = null;
        dynamic? registered = null;
        Exception? failure = null;
        Exception? cleanupError = null;
        bool attempted = false;
        bool returned = false;
        try
        {
            CaptureStartup.Step("task_register", "task", () =>
            {
                CaptureWorkerScope.Need(
                    (flags is 1 or 18)
                        && (flags == 1
                            || validationUserSid is null
                            || validationUserSid == ServerLandingTrialEnvironment.OwnerSid),
                    "capture_task_registration_arguments"
                );
                // RegisterTask takes the password as a string, so the char array is copied only
                // after the argument check passes.
                transient = new string(password);
                attempted = true;
                // The user defaults to OwnerSid. The constant 1 fills the logon-type parameter,
                // and Security fills the access-control parameter.
                registered = folder.RegisterTask(
                    Name,
                    xml,
                    flags,
                    validationUserSid ?? ServerLandingTrialEnvironment.OwnerSid,
                    transient,
                    1,
                    Security
                );
                returned = true;
                return true;
            });
        }
        catch (Exception error)
        {
            failure = error;
            CaptureStartup.TaskRegistration(error, attempted, returned);
            throw;
        }
        finally
        {
            // Drops this method's reference to the password string before cleanup runs.
            transient = null;
            cleanupError = CaptureStartup.Cleanup(
                failure, "task_registered_release", "task", () => Release(registered)
            );
            if (cleanupError is not null)
                CaptureStartup.TaskRegistration(cleanupError, attempted, returned);
            CaptureStartup.ThrowCleanup(failure, cleanupError);
        }
    }
    /// <summary>
    /// Rewrites the single UserId to the current user's SID, and throws unless there is exactly
    /// one. It then calls RegisterDefinition with flags 1 and that SID, which passes the argument
    /// check because flags 1 accepts any SID.
    /// </summary>
    internal static void ValidateOnly(dynamic folder, string xml, char[] publicPassword)
    {
        using WindowsIdentity identity = WindowsIdentity.GetCurrent();
        string sid = identity.User!.Value;
        XDocument document = XDocument.Parse(xml);
        document.Descendants(Ns + "UserId").Single().Value = sid;
        RegisterDefinition(
            folder,
            document.ToString(SaveOptions.DisableFormatting),
            1,
            publicPassword,
            sid
        );
    }
    /// <summary>
    /// A null value gives an empty element, an object array adds each item as a child, and bool or
    /// int values are written in XML schema form, such as "true" or "7".
    /// </summary>
    internal static XElement Node(string n, object? v) => new(Ns + n, v);
    /// <summary>
    /// Returns false when the element or the named child is missing, since null never equals a
    /// non-null v.
    /// </summary>
    internal static bool ValueIs(XElement? e, string n, string v) => e?.Element(Ns + n)?.Value == v;
}
