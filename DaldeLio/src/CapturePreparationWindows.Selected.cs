using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace DaldeLio;

/// <summary>
/// The selected-password path: an operator-typed password is protected and saved before it is
/// applied, the account password is set at most once, and every step is journaled with the set
/// outcome so an interrupted run resumes instead of repeating the set.
/// </summary>
internal sealed partial class CapturePreparationWindows : ICaptureSelectedPasswordSystem
{
    private const string SelectedContextPath = PreparationRoot + @"\selected-context.json", SelectedCredentialPath = PreparationRoot + @"\selected-credential.json";
    private readonly Func<char[]?>? readConfirmed;
    private readonly string? operationId;

    internal CapturePreparationWindows(Func<char[]?> readConfirmed, string artifactSha, string archiveSha, string operationId)
    {
        CapturePreparationScope.Need(ServerLandingTrialContract.Sha(artifactSha) && ServerLandingTrialContract.Sha(archiveSha) && CaptureSelectedPasswordCommand.ValidOperationId(operationId), "capture_selected_operation_binding");
        this.readConfirmed = readConfirmed; this.operationId = operationId;
    }

    private static string OperationPath(string id) => Path.Combine(PreparationRoot, "selected-operation-" + id + ".json");

    internal static void WriteSelectedOperation(CaptureSelectedPasswordOperationReceipt receipt) => WriteProtected(OperationPath(receipt.OperationId), Encoding.UTF8.GetBytes(Json.String(receipt)));

    internal static CaptureSelectedPasswordOperationReceipt ReadSelectedOperation(string id)
    {
        CapturePreparationScope.Need(CaptureSelectedPasswordCommand.ValidOperationId(id), "capture_selected_operation_binding");
        return Read<CaptureSelectedPasswordOperationReceipt>("operation_read", OperationPath(id), 65536);
    }

    private static JsonObject[] SelectedEvents() => Directory.Exists(PreparationRoot)
        ? [.. Directory.EnumerateFiles(PreparationRoot, "event-*.json").Order(StringComparer.Ordinal).Select(p => JsonNode.Parse(File.ReadAllText(p, new UTF8Encoding(false, true)))!.AsObject())]
        : [];

    public CaptureSelectedPasswordSnapshot InspectSelectedPassword()
    {
        var inspection = InspectFixedRecovery();
        var context = File.Exists(SelectedContextPath) ? Read<CaptureCredentialContext>("selected_context_read", SelectedContextPath, 65536) : null;
        var credential = File.Exists(SelectedCredentialPath) ? Read<CaptureCredentialReference>("selected_credential_read", SelectedCredentialPath, 65536) : null;
        var events = SelectedEvents();
        var outcome = events.LastOrDefault(e => e["set_outcome"] is not null)?["set_outcome"]?.GetValue<string>() ?? "not_started";
        var installation = File.Exists(InstallationPath) ? Read<CapturePrepInstallation>("installation_read", InstallationPath, 65536) : null;
        var candidate = File.Exists(CaptureCredentialFile.FilePath) ? CaptureCredentialFile.InspectMetadata() : null;
        return new CaptureSelectedPasswordSnapshot(inspection, context, credential, outcome, installation, events.Length + 1, candidate);
    }

    public char[] ReadSelectedPassword() => (readConfirmed ?? throw new ApiFault(403, "capture_selected_input_missing", "No confirmed console input is available."))()!;

    public void BeginSelectedPassword(CaptureCredentialContext context) => WriteProtected(SelectedContextPath, Encoding.UTF8.GetBytes(Json.String(context)));

    public CaptureCredentialReference StoreSelectedPassword(CaptureCredentialContext context, ReadOnlySpan<char> password)
    {
        var plain = new byte[Encoding.UTF8.GetByteCount(password)]; Encoding.UTF8.GetBytes(password, plain);
        try { WriteProtected(CaptureCredentialFile.FilePath, ProtectedData.Protect(plain, CaptureCredential.Entropy(context), DataProtectionScope.LocalMachine)); }
        finally { CryptographicOperations.ZeroMemory(plain); }
        var reference = new CaptureCredentialReference(context, CaptureCredentialFile.InspectMetadata());
        WriteProtected(SelectedCredentialPath, Encoding.UTF8.GetBytes(Json.String(reference)));
        return reference;
    }

    /// <summary>
    /// An interrupted store is recovered only from the credential file already on disk, and only
    /// when it opens under the saved context.
    /// </summary>
    public CaptureCredentialReference RecoverSelectedPasswordReference(CaptureSelectedPasswordSnapshot snapshot)
    {
        CapturePreparationScope.Need(snapshot.Context is not null && snapshot.CandidateIdentity is not null && CaptureCredentialFile.InspectMetadata() == snapshot.CandidateIdentity, "capture_selected_saved_store_incomplete");
        var reference = new CaptureCredentialReference(snapshot.Context!, snapshot.CandidateIdentity!);
        LoadTransient(reference);
        WriteProtected(SelectedCredentialPath, Encoding.UTF8.GetBytes(Json.String(reference)));
        return reference;
    }

    public void AttachSelectedPassword(CaptureSelectedPasswordSnapshot snapshot) => CaptureSelectedPasswordRecovery.RequireSameSnapshot(InspectSelectedPassword(), snapshot);

    public void RecordSelectedPassword(string stage, CaptureCredentialReference reference, string setOutcome, string error)
    {
        var next = SelectedEvents().Length + 1;
        WriteProtected(Path.Combine(PreparationRoot, $"event-{next:000}.json"), Encoding.UTF8.GetBytes(Json.String(new
        {
            schema = "pelnoro.capture-preparation.v2", stage, sid = reference?.Context.Sid, error_code = error, set_outcome = setOutcome, operation_id = operationId,
            credential_sha256 = reference?.Identity.Sha256, at_utc = DateTimeOffset.UtcNow, execution_ready = false, credential_ready = false
        })));
    }

    private void LoadTransient(CaptureCredentialReference reference)
    {
        CapturePreparationScope.Need(CaptureCredentialFile.InspectMetadata() == reference.Identity, "capture_credential_identity");
        var blob = File.ReadAllBytes(CaptureCredentialFile.FilePath);
        CapturePreparationScope.Need(ServerLandingTrialContract.BytesHash(blob) == reference.Identity.Sha256, "capture_credential_identity");
        var plain = CaptureStartup.Step("credential_unprotect", "credential", () => ProtectedData.Unprotect(blob, CaptureCredential.Entropy(reference.Context), DataProtectionScope.LocalMachine));
        if (transient is not null) CaptureCredential.Clear(transient);
        transient = Encoding.UTF8.GetChars(plain); CryptographicOperations.ZeroMemory(plain);
    }

    /// <summary>
    /// The saved credential is read back through DPAPI before any set, so only a password that is
    /// already recoverable is ever applied.
    /// </summary>
    public void PrepareSelectedPasswordSet(CaptureCredentialReference reference) => LoadTransient(reference);

    public void SetSelectedPasswordOnce(CaptureCredentialReference reference)
    {
        CapturePreparationScope.Need(transient is not null, "capture_prepare_credential_missing");
        var info = new USER_INFO_1003 { password = new string(transient!) }; var status = NetUserSetInfo(null, Account, 1003, ref info, out _); info.password = "";
        if (status != 0) throw CaptureSelectedPasswordRecovery.SetFailed((uint)status);
    }

    public CapturePrepVerification VerifySelectedPassword(CaptureCredentialReference reference)
    {
        LoadTransient(reference);
        return VerifyNewInstallation(reference.Context.Sid);
    }
}

/// <summary>
/// The helper runs only as the fixed control image, inside the job its manager bounded with a
/// deadline.
/// </summary>
[SupportedOSPlatform("windows")]
internal static class CaptureHelperDeadline
{
    internal const string Image = CaptureWorkerScope.ControlRoot + @"\PelnoRo.ServerLandingTrial.exe";
    internal static void RequireImage() => CaptureWorkerScope.Need(Path.GetFullPath(Environment.ProcessPath!) == Image
        && typeof(CaptureHelperDeadline).Assembly.Location == Path.ChangeExtension(Image, ".dll") && CaptureOwnedProcess.CurrentInJob(), "capture_helper_fixed_image_and_job");
}

/// <summary>
/// Reads the selected password twice from a live console with echo off, within one time budget;
/// both entries must match. Nothing typed is ever echoed or kept after a mismatch.
/// </summary>
[SupportedOSPlatform("windows")]
internal static class CaptureSelectedPasswordConsole
{
    private const int Budget = 120_000, Maximum = 127;

    internal static char[]? ReadConfirmed() => ReadConfirmed(new WindowsConsole(), Budget);

    internal static char[]? ReadConfirmed(ICaptureSelectedPasswordConsolePort port, int milliseconds)
    {
        CapturePreparationScope.Need(port.TryGetConsoleMode(out var mode), "capture_selected_console_required");
        var clock = System.Diagnostics.Stopwatch.StartNew(); char[]? first = null, second = null;
        // ENABLE_PROCESSED_INPUT only: no echo and no line editing while the password is typed.
        port.SetInputMode(0x1);
        try
        {
            char[] Read(CaptureSelectedPasswordPrompt prompt)
            {
                port.DiscardPendingInput(); port.WritePrompt(prompt);
                var buffer = new char[Maximum + 1];
                for (var i = 0; ; i++)
                {
                    var remaining = milliseconds - (int)clock.ElapsedMilliseconds;
                    if (remaining <= 0 || i > Maximum) { CaptureCredential.Clear(buffer); throw new ApiFault(408, "capture_selected_input_timeout", "The password was not confirmed in time."); }
                    port.ReadCodeUnit(buffer, i, remaining);
                    if (buffer[i] is '\r' or '\n') { var value = buffer[..i]; CaptureCredential.Clear(buffer); return value; }
                }
            }
            first = Read(CaptureSelectedPasswordPrompt.First); second = Read(CaptureSelectedPasswordPrompt.Confirmation);
            CapturePreparationScope.Need(first.AsSpan().SequenceEqual(second), "capture_selected_input_mismatch");
            var result = first; first = null; return result;
        }
        finally
        {
            if (first is not null) CaptureCredential.Clear(first);
            if (second is not null) CaptureCredential.Clear(second);
            port.DiscardPendingInput(); port.SetInputMode(mode); port.WritePrompt(CaptureSelectedPasswordPrompt.End);
        }
    }

    private sealed class WindowsConsole : ICaptureSelectedPasswordConsolePort
    {
        [DllImport("kernel32.dll", SetLastError = true)] private static extern IntPtr GetStdHandle(int handle);
        [DllImport("kernel32.dll", SetLastError = true)] private static extern bool GetConsoleMode(IntPtr handle, out uint mode);
        [DllImport("kernel32.dll", SetLastError = true)] private static extern bool SetConsoleMode(IntPtr handle, uint mode);
        [DllImport("kernel32.dll", SetLastError = true)] private static extern bool FlushConsoleInputBuffer(IntPtr handle);
        [DllImport("kernel32.dll", SetLastError = true)] private static extern uint WaitForSingleObject(IntPtr handle, uint milliseconds);
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)] private static extern bool ReadConsoleW(IntPtr handle, char[] buffer, uint count, out uint read, IntPtr control);
        private readonly IntPtr input = GetStdHandle(-10);
        public bool TryGetConsoleMode(out uint mode) => GetConsoleMode(input, out mode);
        public void SetInputMode(uint mode) { if (!SetConsoleMode(input, mode)) throw CaptureWorkerNative.Fail("capture_selected_console_mode"); }
        public void ReadCodeUnit(char[] buffer, int index, int remainingMilliseconds)
        {
            if (WaitForSingleObject(input, (uint)remainingMilliseconds) != 0) throw new ApiFault(408, "capture_selected_input_timeout", "The password was not confirmed in time.");
            var one = new char[1]; if (!ReadConsoleW(input, one, 1, out var read, IntPtr.Zero) || read != 1) throw CaptureWorkerNative.Fail("capture_selected_console_read");
            buffer[index] = one[0]; one[0] = '\0';
        }
        public void WritePrompt(CaptureSelectedPasswordPrompt prompt) => Console.Error.Write(prompt switch
        {
            CaptureSelectedPasswordPrompt.First => "Capture account password: ",
            CaptureSelectedPasswordPrompt.Confirmation => "\nConfirm password: ",
            _ => "\n"
        });
        public void DiscardPendingInput() => FlushConsoleInputBuffer(input);
    }
}
