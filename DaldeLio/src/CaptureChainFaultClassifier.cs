/*
 * Records for a capture chain failure: its state, its error code, whether it is retried
 * automatically, and an optional logon type, outcome and Win32 error.
 */
using System.Text.Json.Serialization;
namespace DaldeLio;
internal sealed record CaptureLogonDiagnostic(int LogonType, bool Succeeded, int Win32Error);
internal sealed record CaptureDeniedLogon(int LogonType, bool Denied, int Win32Error);
internal sealed record CaptureChainFailure(
    string State,
    string ErrorCode,
    bool AutomaticRetry,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] CaptureLogonDiagnostic? LogonDiagnostic = null);
