/*
 * Rewrites the saved "PelnoRoCaptureOnce" scheduled task in place, switching its time limit and
 * command-line arguments between a batch form and a legacy capture form while keeping the stored
 * run-as password and security descriptor. Read validates and normalizes task XML and Fingerprint
 * turns an element tree into an order-independent JSON string, so Update can compare the current,
 * target and post-update definitions. Update drives an IProgrammaticSavedTaskUpdatePlatform
 * through a fixed sequence: observe the task, check the saved binding and credential metadata,
 * re-observe, then register inside the saved-password callback and verify the result.
 * WindowsPlatform backs that interface with the Task Scheduler COM service, and Command runs the
 * whole sequence and prints a JSON result.
 */
using System.Security.AccessControl;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace DaldeLio;

[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal static class ProgrammaticSavedTaskUpdate
{
    private static readonly XNamespace Ns = "http://schemas.microsoft.com/windows/2004/02/mit/task";

    /// <summary>
    /// Hashes the UTF-8 bytes of a string; snapshots are matched against caller-supplied hashes
    /// with this, so both sides must use the same encoding.
    /// </summary>
    internal static string TextHash(string value) =>
        ServerLandingTrialContract.BytesHash(Encoding.UTF8.GetBytes(value));

    /// <summary>
    /// Every check in this file reports through the same fixed code, so the failing step is
    /// identified by Update's stage and condition values rather than by this code.
    /// </summary>
    private static void Need(bool condition) =>
        ProgrammaticBatchContract.Need(condition, "batch_saved_task_fixed_scope");

    /// <summary>
    /// Parses task XML with DTDs and external resolution disabled and a 32768 limit on both UTF-8
    /// bytes and characters, then requires exactly one of two known shapes. Returns the document
    /// with its ExecutionTimeLimit text rewritten in place to a fixed spelling, so an equivalent
    /// duration such as "PT0M45S" becomes "PT45S" before fingerprinting.
    /// </summary>
    private static XDocument Read(string xml)
    {
        Need(Encoding.UTF8.GetByteCount(xml) <= 32768);
        using var text = new StringReader(xml);
        using var reader = XmlReader.Create(text, new() {
            DtdProcessing = DtdProcessing.Prohibit,
            XmlResolver = null,
            MaxCharactersInDocument = 32768
        });
        var document = XDocument.Load(reader);
        var task = document.Root!;
        Need(task.Name == Ns + "Task" && (string?)task.Attribute("version") == "1.4");
        // SingleOrDefault yields null when there are several principals, so the id check below
        // then fails.
        var principal = task.Element(Ns + "Principals")?.Elements().SingleOrDefault();
        var action = task.Element(Ns + "Actions");
        Need((string?)principal?.Attribute("id") == "Capture" &&
             (string?)action?.Attribute("Context") == "Capture");
        // Called only for its check that no element has two children with the same name; the
        // returned string is discarded.
        Fingerprint(task);
        var limitElement = task.Element(Ns + "Settings")
            ?.Element(Ns + "ExecutionTimeLimit");
        Need(limitElement is not null);
        var limit = XmlConvert.ToTimeSpan(limitElement!.Value);
        // Only two limits are accepted; anything else, including a limit that fails to parse,
        // stops the read here.
        Need(limit == TimeSpan.FromSeconds(45) || limit == TimeSpan.FromSeconds(ProgrammaticBatchContract.TaskSeconds));
        var expectedLimit = limit == TimeSpan.FromSeconds(ProgrammaticBatchContract.TaskSeconds)
            ? "PT900S" : "PT45S";
        limitElement.Value = expectedLimit;
        var arguments = action?.Element(Ns + "Exec")?.Element(Ns + "Arguments")?.Value;
        // The canonical string is built after the limit was normalized, so the verifiers see the
        // fixed spelling.
        var canonical = document.ToString(SaveOptions.DisableFormatting);
        // The batch form needs both the longer limit and the exact batch argument string; every
        // other combination must match the legacy form or the read fails.
        if (expectedLimit == "PT900S" && arguments == "--programmatic-batch-execute --run-id $(Arg0) --grant-sha256 $(Arg1) --policy-sha256 $(Arg2) --authority-sha256 $(Arg3)")
            ProgrammaticBatchContract.VerifyTaskDefinition(canonical);
        else
        {
            Need(expectedLimit == "PT45S" && arguments == CaptureScheduledTask.Arguments);
            CaptureScheduledTask.VerifyDefinition(canonical);
        }
        return document;
    }

    /// <summary>
    /// Produces a recursive JSON string of namespace, local name, ordinally sorted attributes, leaf
    /// text and children sorted by name. Text is kept only for elements without children, so mixed
    /// content in parents is ignored. Sorting children by name alone is unambiguous only because
    /// duplicate sibling names are refused first.
    /// </summary>
    private static string Fingerprint(XElement node)
    {
        var children = node.Elements().ToArray();
        Need(children.GroupBy(element => element.Name).All(group => group.Count() == 1));
        var value = children.Length == 0 ? node.Value : "";
        // Only the SecurityDescriptor under the root Task's RegistrationInfo is compared by
        // meaning: its SDDL is parsed, the DACL auto-inherited flag is cleared, and the binary
        // form is hex-encoded, so two SDDL strings that differ only in that flag or in layout
        // fingerprint alike. SDDL that cannot be parsed throws here.
        if (node.Name == Ns + "SecurityDescriptor" &&
            node.Parent?.Name == Ns + "RegistrationInfo" &&
            node.Parent.Parent?.Name == Ns + "Task" &&
            node.Parent.Parent.Parent is null)
        {
            var descriptor = new RawSecurityDescriptor(value);
            descriptor.SetFlags(descriptor.ControlFlags & ~ControlFlags.DiscretionaryAclAutoInherited);
            var binary = new byte[descriptor.BinaryLength];
            descriptor.GetBinaryForm(binary, 0);
            value = Convert.ToHexStringLower(binary);
        }
        return Json.String(new {
            Ns = node.Name.NamespaceName,
            Name = node.Name.LocalName,
            Attributes = node.Attributes().OrderBy(a => a.Name.NamespaceName, StringComparer.Ordinal)
                .ThenBy(a => a.Name.LocalName, StringComparer.Ordinal)
                .Select(a => new { Ns = a.Name.NamespaceName, Name = a.Name.LocalName, a.Value })
                .ToArray(),
            Value = value,
            Children = children.OrderBy(e => e.Name.NamespaceName, StringComparer.Ordinal)
                .ThenBy(e => e.Name.LocalName, StringComparer.Ordinal)
                .Select(Fingerprint)
                .ToArray()
        });
    }

    /// <summary>
    /// A snapshot is usable only with no running instances, both hashes matching the expected
    /// values, and XML that passes Read.
    /// </summary>
    private static void RequireSnapshot(
        ProgrammaticSavedTaskSnapshot actual, string xmlSha, string securitySha)
    {
        Need(actual.ActiveInstances == 0 &&
             TextHash(actual.Xml) == xmlSha &&
             TextHash(actual.Security) == securitySha);
        Read(actual.Xml);
    }

    /// <summary>
    /// Connects lazily to the Task Scheduler service on the first Observe and keeps the service and
    /// root folder for later calls until Dispose.
    /// </summary>
    private sealed class WindowsPlatform : IProgrammaticSavedTaskUpdatePlatform, IDisposable
    {
        private readonly CapturePreparationWindows preparation = new();
        private dynamic? service;
        private dynamic? folder;
        /// <summary>
        /// The first installation read is remembered; UseSavedPassword uses it, so ReadInstallation
        /// must run before UseSavedPassword.
        /// </summary>
        private CapturePrepInstallation? expected;

        public string Machine => Environment.MachineName;

        public ProgrammaticSavedTaskSnapshot Observe()
        {
            // The owner value returned here is compared directly with SID strings below.
            var owner = CapturePreparationWindows.CheckManager();
            Need(Machine == "capture-host.example");
            if (folder is null)
            {
                service = Activator.CreateInstance(
                    Type.GetTypeFromProgID("Schedule.Service", true)!);
                service!.Connect();
                folder = service.GetFolder(@"\");
            }
            // Declared outside the try so the finally block can release whichever of the two
            // objects was obtained, even when a check throws.
            dynamic? task = null, instances = null;
            try
            {
                task = folder!.GetTask("PelnoRoCaptureOnce");
                instances = task.GetInstances(0);
                string xml = task.Xml;
                string sddl = task.GetSecurityDescriptor(7);
                var descriptor = new RawSecurityDescriptor(sddl);
                string? sid = descriptor.Owner?.Value;
                // The owner must be Administrators, LocalSystem or the value from CheckManager,
                // and a DACL must be present for the loop below.
                Need((sid == "S-1-5-32-544" || sid == "S-1-5-18" ||
                      descriptor.Owner?.Value == owner) &&
                     descriptor.DiscretionaryAcl is not null);
                foreach (var rule in descriptor.DiscretionaryAcl!)
                {
                    // Any ACE that is not a QualifiedAce refuses the task; deny ACEs are not
                    // otherwise restricted.
                    Need(rule is QualifiedAce);
                    var ace = (QualifiedAce)rule;
                    if (ace.AceQualifier == AceQualifier.AccessAllowed)
                    {
                        sid = ace.SecurityIdentifier.Value;
                        // For allow ACEs of any other principal, none of the bits in this mask may
                        // be granted.
                        if (sid is not ("S-1-5-32-544" or "S-1-5-18") &&
                            ace.SecurityIdentifier.Value != owner)
                            Need((ace.AccessMask & 1879900534) == 0);
                    }
                }
                return new ProgrammaticSavedTaskSnapshot(xml, sddl, (int)instances.Count);
            }
            finally { CaptureScheduledTask.Release(instances); CaptureScheduledTask.Release(task); }
        }

        /// <summary>
        /// Returns a fresh read every time, so the callback in Update can detect a binding that
        /// changed since the first read.
        /// </summary>
        public CapturePrepInstallation ReadInstallation()
        {
            var value = preparation.ReadInstalledForWorker();
            expected ??= value;
            return value;
        }

        public CaptureCredentialIdentity ReadCredentialMetadata() =>
            CaptureCredentialFile.InspectMetadata();

        public void UseSavedPassword(Action<char[]> consume)
        {
            Need(expected is not null);
            // The callback always reports true; exceptions from consume propagate out of
            // UseSavedPassword.
            preparation.UseSavedPassword(secret =>
            {
                consume(secret);
                return true;
            }, expected!);
        }

        /// <summary>
        /// Registers under the fixed task name with the given XML, user SID, password and security
        /// string; the password has to become a string for the COM call.
        /// </summary>
        public void Register(string xml, string security, char[] secret)
        {
            Need(folder is not null);
            dynamic? registered = null;
            string? text = null;
            Exception? failure = null;
            try
            {
                text = new string(secret);
                registered = folder!.RegisterTask(
                    "PelnoRoCaptureOnce", xml, 20,
                    "S-1-5-21-1000000000-2000000000-3000000000-1000", text, 1, security);
            }
            catch (Exception error) { failure = error; throw; }
            finally
            {
                text = null;
                var releaseFailure = CaptureStartup.Cleanup(
                    failure, "task_update_result_release", "task", () => {
                        CaptureScheduledTask.Release(registered);
                    });
                CaptureStartup.ThrowCleanup(failure, releaseFailure);
            }
        }

        /// <summary>
        /// Releases in a fixed order, preparation then folder then service; each step runs even if
        /// an earlier one failed, and the collected failure is thrown once at the end.
        /// </summary>
        public void Dispose()
        {
            Exception? failure = null;
            failure = CaptureStartup.Cleanup(
                failure, "saved_task_preparation_release", "credential", preparation.Dispose);
            failure = CaptureStartup.Cleanup(
                failure, "saved_task_folder_release", "task_folder",
                () => CaptureScheduledTask.Release(folder));
            failure = CaptureStartup.Cleanup(
                failure, "saved_task_service_release", "task_service",
                () => CaptureScheduledTask.Release(service));
            CaptureStartup.ThrowCleanup(null, failure);
        }
    }

    /// <summary>
    /// Returns a result instead of throwing for every failure raised inside the try; stage and
    /// condition record how far the run got and are copied into any refusal.
    /// </summary>
    internal static ProgrammaticSavedTaskUpdateResult Update(
        string mode, string expectedXmlSha, string expectedSddlSha,
        IProgrammaticSavedTaskUpdatePlatform platform)
    {
        var stage = "scope";
        bool metadata = false;
        bool callback = false;
        bool attempted = false;
        bool returned = false;
        ProgrammaticSavedTaskSnapshot? beforeSnapshot = null;
        ProgrammaticSavedTaskSnapshot? afterSnapshot = null;
        string? condition = null;
        var diagnosticFailures = new List<ProgrammaticTaskDiagnosticFailure>();
        // Both snapshot strings are capped at 32768 UTF-8 bytes before they are stored in a
        // result.
        ProgrammaticSavedTaskSnapshot Bounded(ProgrammaticSavedTaskSnapshot snapshot)
        {
            Need(Encoding.UTF8.GetByteCount(snapshot.Xml) <= 32768 &&
                 Encoding.UTF8.GetByteCount(snapshot.Security) <= 32768);
            return snapshot;
        }
        // Every early return goes through here with Updated false; diagnostic failures are
        // reported as null when none were collected.
        ProgrammaticSavedTaskUpdateResult Refusal(string state, string? code, Exception? error) =>
            new(state, code, stage, metadata, callback, attempted, returned, false,
                error?.GetType().FullName, error?.HResult, false, 0, false,
                beforeSnapshot, afterSnapshot, condition, diagnosticFailures.Count == 0
                    ? null : diagnosticFailures.ToArray());
        try
        {
            Need((mode is "batch" or "legacy") &&
                 ServerLandingTrialContract.Sha(expectedXmlSha) &&
                 ServerLandingTrialContract.Sha(expectedSddlSha) &&
                 platform.Machine == "capture-host.example");
            stage = "task_before";
            var before = platform.Observe();
            RequireSnapshot(before, expectedXmlSha, expectedSddlSha);
            beforeSnapshot = Bounded(before);
            // Starts from the normalized current definition and changes only the limit and
            // arguments, so every other element, attribute and the security descriptor stay as
            // observed.
            var document = Read(before.Xml);
            document.Descendants(Ns + "ExecutionTimeLimit").Single().Value =
                mode == "batch" ? "PT900S" : "PT45S";
            document.Descendants(Ns + "Arguments").Single().Value =
                mode == "batch"
                    ? "--programmatic-batch-execute --run-id $(Arg0) --grant-sha256 $(Arg1) --policy-sha256 $(Arg2) --authority-sha256 $(Arg3)"
                    : CaptureScheduledTask.Arguments;
            var targetXml = document.ToString(SaveOptions.DisableFormatting);
            // Confirms the target still passes the same shape rules before anything is changed.
            Read(targetXml);
            var fingerprint = Fingerprint(document.Root!);
            // Re-reading the current XML gives its normalized form, so a task whose only
            // difference is the spelling of its limit counts as already matching; that result
            // carries no error code.
            if (Fingerprint(Read(before.Xml).Root!) == fingerprint)
            {
                afterSnapshot = beforeSnapshot;
                return Refusal("fixed_task_already_matches", null, null);
            }

            stage = "saved_binding";
            var installation = platform.ReadInstallation();
            CapturePreparationWindows.ValidateWorkerInstallation(
                installation, platform.Machine);
            Need(installation.Credential is not null);
            // The binding hash taken here is compared again inside the callback to catch a change
            // between the two reads.
            var bindingSha = ServerLandingTrialContract.Hash(installation);

            stage = "credential_metadata";
            var metadataIdentity = platform.ReadCredentialMetadata();
            Need(metadataIdentity == installation.Credential!.Identity);
            metadata = true;

            stage = "task_before_callback";
            // The task is checked again right before the password is fetched, and again inside the
            // callback, to narrow the window for a concurrent change.
            RequireSnapshot(platform.Observe(), expectedXmlSha, expectedSddlSha);

            platform.UseSavedPassword(secret =>
            {
                // Refuses a second callback invocation so the task is registered at most once.
                Need(!callback);
                callback = true;
                stage = "saved_binding_at_callback";
                Need(ServerLandingTrialContract.Hash(platform.ReadInstallation()) == bindingSha);
                stage = "task_at_callback";
                RequireSnapshot(platform.Observe(), expectedXmlSha, expectedSddlSha);
                int credentialUnits = secret.Length;
                // The password must be 1 to 256 UTF-16 units with no NUL character.
                Need(credentialUnits is >= 1 and <= 256 && !secret.AsSpan().Contains('\0'));
                stage = "task_update";
                attempted = true;
                // The original security string from the first observation is passed back so the
                // ACL stays as it was.
                platform.Register(targetXml, before.Security, secret);
                returned = true;
            });
            // Both flags must be set, so an implementation that never invoked the callback or
            // returned early is refused.
            Need(callback && returned);
            stage = "task_after";
            condition = "snapshot_read";
            var after = Bounded(platform.Observe());
            afterSnapshot = after;
            condition = "active_instances";
            Need(after.ActiveInstances == 0);
            condition = "actual_sddl";
            // The security string must be identical to the original text, not just equivalent.
            Need(after.Security == before.Security);
            condition = "definition";
            var postDocument = Read(after.Xml);
            condition = "full_xml";
            // The post-update definition must fingerprint the same as the target built before
            // registration.
            Need(Fingerprint(postDocument.Root!) == fingerprint);
            stage = "complete";
            condition = null;
            return new("fixed_task_saved_credential_updated", null, stage,
                true, true, true, true, true, null, null, false, 0, false,
                beforeSnapshot, afterSnapshot, null, null);
        }
        catch (Exception error)
        {
            // Once registration was attempted, one more observation is tried so the result shows
            // the task's state; a failure here is only added to the diagnostics.
            if (attempted && afterSnapshot is null)
            {
                try { afterSnapshot = Bounded(platform.Observe()); }
                catch (Exception reconcileError)
                {
                    diagnosticFailures.Add(new(
                        "after_failure_snapshot", reconcileError.GetType().FullName,
                        reconcileError.HResult));
                }
            }
            foreach (var originalCleanupFailure in
                     CaptureStartup.Failure(error).CleanupFailures ?? [])
                diagnosticFailures.Add(new(
                    "existing_cleanup", originalCleanupFailure.ExceptionType,
                    originalCleanupFailure.HResult));
            // The error code embeds the stage, for example
            // "batch_saved_task_task_at_callback_failed" for a failure during the callback's task
            // check.
            return Refusal("fixed_task_update_refused_or_unknown",
                $"batch_saved_task_{stage}_failed", error);
        }
    }

    /// <summary>
    /// Exceptions reaching this catch come from constructing or disposing the platform, since
    /// Update catches its own.
    /// </summary>
    internal static int Command(string mode, string xmlSha, string securitySha)
    {
        ProgrammaticSavedTaskUpdateResult? result = null;
        try
        {
            using var platform = new WindowsPlatform();
            result = Update(mode, xmlSha, securitySha, platform);
        }
        catch (Exception error)
        {
            // A result that already carries an error keeps its original code and only gains a
            // cleanup diagnostic.
            if (result?.ErrorCode is not null)
                result = result with {
                    DiagnosticFailures = (result.DiagnosticFailures ?? [])
                        .Append(new("native_cleanup", error.GetType().FullName, error.HResult))
                        .ToArray()
                };
            else
                result = (result ?? new(
                    "fixed_task_update_refused_or_unknown", null,
                    "native_open_or_cleanup", false, false, false, false, false,
                    null, null, false, 0, false, null, null, null, null)) with {
                    State = "fixed_task_update_refused_or_unknown",
                    ErrorCode = "batch_saved_task_native_open_or_cleanup_failed",
                    Updated = false, ExceptionType = error.GetType().FullName,
                    HResult = error.HResult
                };
        }
        Console.WriteLine(Json.String(result!));
        // Exit code 0 covers both a completed update and a task that already matched; any error
        // code gives 2.
        return result!.ErrorCode is null ? 0 : 2;
    }
}
