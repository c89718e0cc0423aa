/*
 * Turns connection exceptions into diagnostic records that hold no exception message, and carries
 * verification results on an exception. Capture walks an exception and its inner chain. Attach
 * stores attempt records in the exception's Data under one fixed key, and Verification walks the
 * inner chain to find them again. ErrorHeaders reads the response headers behind an attempt's
 * Cloudflare fields.
 */
using System.Diagnostics;
using System.Net.Http;
using System.ComponentModel;
using System.Linq;
using System.Net.Sockets;

namespace CalbeNix.Node;

/// <summary>
/// Exception text can contain configured names. These facts retain types,
/// native codes, and method names, but deliberately contain no exception Message.
/// </summary>
public sealed record ConnectionExceptionCause(
    string Reason,
    int HResult,
    int? OsError,
    string? SocketError,
    string? HttpError,
    string[] Methods);

public sealed record ConnectionAttemptFailure(
    int Attempt,
    string Stage,
    int? HttpStatus,
    string? CloudflareErrorType,
    bool CloudflareOriginHeaderPresent,
    ConnectionExceptionCause[] Causes);

public sealed record ConnectionVerificationFailure(
    ConnectionAttemptFailure[] Attempts,
    bool WindowExpired);

public static class ConnectionFailureDiagnostics
{
    private const string VerificationKey =
        "CalbeNix.Node.ConnectionVerificationFailure";

    /// <summary>
    /// Stops after four causes, so only the outer exception and its first three inner exceptions
    /// are recorded, each from codes and type names alone.
    /// </summary>
    public static ConnectionExceptionCause[] Capture(Exception error)
    {
        List<ConnectionExceptionCause> causes = [];
        for (Exception? current = error;
            current != null && causes.Count < 4;
            current = current.InnerException)
        {
            // An IOException whose HResult has high half 0x8007 carries a Win32 code in its low 16
            // bits, so 0x80070005 yields 5; exceptions other than Win32Exception give null.
            int? nativeError = current is Win32Exception win32
                ? win32.NativeErrorCode
                : current is IOException && unchecked(current.HResult & (int)0xffff0000) == unchecked((int)0x80070000)
                    ? current.HResult & 0xffff
                    : null;
            // Takes at most 16 frames without file information and drops any name over 256
            // characters or containing a colon or slash.
            string[] methods = new StackTrace(current, false).GetFrames()
                .Take(16)
                .Select(frame => frame.GetMethod())
                .Where(method => method is not null)
                .Select(method => (method!.DeclaringType?.FullName ?? "unknown") + "." + method.Name)
                .Where(value => value.Length <= 256 &&
                    !value.Contains(':') &&
                    !value.Contains('/') &&
                    !value.Contains('\\'))
                .ToArray();
            causes.Add(new(
                current.GetType().Name,
                current.HResult,
                nativeError,
                current is SocketException socket ? socket.SocketErrorCode.ToString() : null,
                current is HttpRequestException request ? request.HttpRequestError.ToString() : null,
                methods));
        }
        return [.. causes];
    }

    /// <summary>
    /// Returns the first record met from the outermost exception inward, or null when no exception
    /// in the chain has one.
    /// </summary>
    public static ConnectionVerificationFailure? Verification(Exception error)
    {
        for (Exception? current = error; current != null; current = current.InnerException)
            if (current.Data[VerificationKey] is ConnectionVerificationFailure failure)
                return failure;
        return null;
    }

    /// <summary>
    /// Keeps only the first eight attempts and replaces any record already stored under the key.
    /// </summary>
    internal static void Attach(
        Exception error,
        IEnumerable<ConnectionAttemptFailure> attempts,
        bool windowExpired) => error.Data[VerificationKey] =
        new ConnectionVerificationFailure([.. attempts.Take(8)], windowExpired);

    internal static (string? ErrorType, bool OriginHeader) ErrorHeaders(
        HttpResponseMessage response)
    {
        string? errorType = null;
        // The error type is kept only when the header has exactly one value that is four digits
        // starting with 1, a number from 521 to 526, or the literal 52x; otherwise it stays null.
        if (response.Headers.TryGetValues("cf-error-type", out IEnumerable<string>? values))
        {
            string[] exact = [.. values.Take(2)];
            if (exact.Length == 1)
            {
                string value = exact[0];
                if ((value.Length == 4 && value[0] == '1' && value.All(char.IsAsciiDigit)) ||
                    (value.Length == 3 && (value.All(char.IsAsciiDigit) &&
                        int.TryParse(value, out int code) &&
                        code is >= 521 and <= 526) || value == "52x"))
                    errorType = value;
            }
        }
        return (errorType, response.Headers.Contains("cf-error-origin"));
    }
}
