/*
 * Declares the contracts between the batch, capture and intent code and the implementations it
 * calls, so another implementation can replace each one. Capture preparation is one base
 * interface. The fixed-recovery and selected-password interfaces extend it, and resume support
 * builds on fixed recovery. The bounded transport extends the plain transport in the same way. The
 * enums name the console prompts and the stages an API request passes through.
 */
using System.Text.Encodings.Web;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;

namespace DaldeLio
{
    /// <summary>
    /// These values go to WritePrompt to choose which console prompt is written.
    /// </summary>
    internal enum CaptureSelectedPasswordPrompt
    {
        First, Confirmation, End
    }

    /// <summary>
    /// Each method takes the payload and an entropy array, and any implementation can stand in for
    /// the platform's protection.
    /// </summary>
    internal interface ICaptureCredentialProtection
    {
        byte[] Protect(byte[] input, byte[] entropy);
        byte[] Unprotect(byte[] input, byte[] entropy);
    }

    internal interface ICaptureSelectedPasswordConsolePort
    {
        /// <summary>
        /// The mode is returned as a uint out value, the same type SetInputMode accepts, and the
        /// bool reports whether it could be read.
        /// </summary>
        bool TryGetConsoleMode(out uint mode);
        void SetInputMode(uint mode);
        /// <summary>
        /// It receives the target buffer, the index to fill and the milliseconds still left, so one
        /// deadline can bound the whole entry rather than each key.
        /// </summary>
        void ReadCodeUnit(char[] buffer, int index, int remainingMilliseconds);
        void WritePrompt(CaptureSelectedPasswordPrompt prompt);
        void DiscardPendingInput();
    }

    internal interface ICapturePreparationSystem : IDisposable
    {
        CapturePrepInspection Inspect();
        void BeginNewInstallation();
        /// <summary>
        /// The created SID is handed out through bindCreatedSid as well as in the returned account,
        /// so an implementation can report it during the call.
        /// </summary>
        CapturePrepAccount CreateNewAccount(Action<string> bindCreatedSid);
        void ConfigureNewAccount(string sid);
        void PrepareNewDirectories(string sid);
        CapturePrepVerification VerifyNewInstallation(string sid);
        CaptureCredentialReference PersistNewCredential(CaptureCredentialContext context);
        void RestoreKnownCredential(CapturePrepInstallation installation);
        void ClearTransientCredential();
        void WriteInstallation(CapturePrepInstallation installation);
        /// <summary>
        /// errorCode defaults to null, so a stage can be recorded without an error.
        /// </summary>
        void Record(string stage, string sid, string errorCode = null);
    }

    /// <summary>
    /// An implementation must support recovery of a fixed installation as well as every preparation
    /// member it inherits.
    /// </summary>
    internal interface ICaptureFixedRecoverySystem : ICapturePreparationSystem
    {
        CaptureRecoveryInspection InspectFixedRecovery();
        void AdoptFixedRecovery();
        void ResetFixedRecoveryPassword();
    }

    /// <summary>
    /// Adds a resume path for the failed-recovery case on top of every preparation and
    /// fixed-recovery member.
    /// </summary>
    internal interface ICaptureFixedRecoveryResumeSystem : ICaptureFixedRecoverySystem
    {
        CaptureRecoveryInspection InspectFailedRecoveryResume();
        void BeginFailedRecoveryResume();
        void ResetFailedRecoveryResumePassword();
    }

    internal interface ICaptureSelectedPasswordSystem : ICapturePreparationSystem
    {
        CaptureSelectedPasswordSnapshot InspectSelectedPassword();
        /// <summary>
        /// A char[] rather than a string lets the caller overwrite the password when done, which an
        /// immutable string does not allow.
        /// </summary>
        char[] ReadSelectedPassword();
        void BeginSelectedPassword(CaptureCredentialContext context);
        /// <summary>
        /// ReadOnlySpan&lt;char&gt; lets an implementation read the password from the caller's
        /// buffer without turning it into a string.
        /// </summary>
        CaptureCredentialReference StoreSelectedPassword(CaptureCredentialContext context, ReadOnlySpan<char> password);
        CaptureCredentialReference RecoverSelectedPasswordReference(CaptureSelectedPasswordSnapshot snapshot);
        void AttachSelectedPassword(CaptureSelectedPasswordSnapshot snapshot);
        void RecordSelectedPassword(string stage, CaptureCredentialReference reference, string setOutcome, string error);
        void PrepareSelectedPasswordSet(CaptureCredentialReference reference);
        void SetSelectedPasswordOnce(CaptureCredentialReference reference);
        CapturePrepVerification VerifySelectedPassword(CaptureCredentialReference reference);
    }

    internal interface ICaptureWorkerOperations : IDisposable
    {
        bool WorkerStarted { get; }
        /// <summary>
        /// Inspect takes the expected grant hash and returns a CaptureWorkerPlan, the type that
        /// Claim, StartSuspended, BindJobMetadataAndBootstrap and ResumeAndCollect all receive.
        /// </summary>
        CaptureWorkerPlan Inspect(string expectedGrantSha);
        void Claim(CaptureWorkerPlan plan);
        /// <summary>
        /// StartSuspended returns the child process that BindJobMetadataAndBootstrap and
        /// ResumeAndCollect then take along with the plan.
        /// </summary>
        CaptureWorkerProcess StartSuspended(CaptureWorkerPlan plan);
        void BindJobMetadataAndBootstrap(CaptureWorkerPlan plan, CaptureWorkerProcess child);
        Task<ServerLandingReceipt> ResumeAndCollect(CaptureWorkerPlan plan, CaptureWorkerProcess child, CancellationToken token);
        /// <summary>
        /// Reports whether the worker's exit was confirmed and its exit code, which is null when no
        /// code was obtained.
        /// </summary>
        Task<(bool confirmed, int? exitCode)> StopAndConfirm(CancellationToken token);
    }

    internal interface IProgrammaticBatchBindingAuthority
    {
        /// <summary>
        /// Takes the raw request and policy text with their hashes and an authority hash, and
        /// returns the lease they are bound into.
        /// </summary>
        ProgrammaticBatchLease Bind(string requestRaw, string policyRaw, string requestSha, string policySha, string authoritySha);
    }

    public interface IProgrammaticTransport
    {
        bool IsOffline { get; }
        Task<ProgrammaticResponse> SendAsync(ProgrammaticRequest request, CancellationToken token);
    }

    public interface IProgrammaticBoundedTransport : IProgrammaticTransport
    {
        /// <summary>
        /// Adds a wire limit, a decoded limit and an onObserved callback taking a long to the
        /// request and token that SendAsync uses.
        /// </summary>
        Task<ProgrammaticResponse> SendBoundedAsync(ProgrammaticRequest request, int wireLimit, int decodedLimit,
            Action<long> onObserved, CancellationToken token);
    }

    internal interface IProgrammaticSavedTaskUpdatePlatform
    {
        string Machine { get; }
        ProgrammaticSavedTaskSnapshot Observe();
        CapturePrepInstallation ReadInstallation();
        CaptureCredentialIdentity ReadCredentialMetadata();
        /// <summary>
        /// The saved password is lent to a callback instead of returned, so the implementation
        /// controls how long the array lives around that call.
        /// </summary>
        void UseSavedPassword(Action<char[]> consume);
        /// <summary>
        /// The secret arrives as a char[] next to the XML and security text, which again avoids an
        /// immutable string.
        /// </summary>
        void Register(string xml, string security, char[] secret);
    }

    public interface IPublicSourceReader
    {
        Task<PublicSourceDocument> ReadAsync(string url, CancellationToken token);
    }

    public interface IPublicDetailedSourceReader
    {
        /// <summary>
        /// Unlike IPublicSourceReader, this reader takes read options and returns a
        /// PublicSourceRead rather than a PublicSourceDocument.
        /// </summary>
        Task<PublicSourceRead> ReadDetailedAsync(string url, PublicSourceReadOptions options, CancellationToken token);
    }

    /// <summary>
    /// Stages are ordered as a request moves through them; the *Failed, *Rejected, KeyShapeInvalid,
    /// KeyUnavailable and HttpStatus stages are the failure points.
    /// </summary>
    public enum Api302TransportStage
    {
        KeyReadStarted,
        KeyReadSucceeded,
        KeyReadFailed,
        KeyShapeInvalid,
        SendAsyncEntered,
        HttpResponseReceived,
        ModelReplyValidated,
        ReplyContractRejected,
        KeyLookup,
        AuthSourceReadStarted,
        AuthSourceRead,
        AuthSourceReadFailed,
        AuthSourceRejected,
        CredentialReadStarted,
        CredentialReadSucceeded,
        CredentialReadFailed,
        CredentialRejected,
        KeyReady,
        KeyUnavailable,
        RequestStarted,
        RequestSent,
        ResponseHeadersReceived,
        HttpStatus,
        AuthenticationFailed,
        ResponseParsed,
        ResponseValidated,
        TerminalParsed,
        Failed
    }

    public interface IRecipeScenarioVerifier
    {
        /// <summary>
        /// The receipt's SHA-256 is passed separately from the receipt itself.
        /// </summary>
        RecipeScenarioTrust Verify(RecipeScenarioReceipt receipt, string receiptSha256);
    }

    public interface IIntentEmailCodeSender
    {
        bool TestOnly { get; }
        Task SendAsync(string email, string code, IntentEmailChallenge challenge, CancellationToken cancellationToken);
    }

    public interface IIntentTaskInterpreter : IDisposable
    {
        string Provider { get; }
        /// <summary>
        /// The requested model depends on whether an image is involved, matching the image argument
        /// of InterpretAsync.
        /// </summary>
        string RequestedModel(bool image);
        long EstimateMicroUsd(IntentAssistSubmission submission);
        /// <summary>
        /// The key comes through getKey, a function called when needed, rather than a string held
        /// in advance. The tuple returns the JSON reply together with the model name the
        /// implementation reports.
        /// </summary>
        Task<(JsonElement Reply, string Model)> InterpretAsync(IntentAssistSubmission submission, string origin, byte[] image,
            Func<string> getKey, CancellationToken ct);
    }
}
