/*
 * Sends one-time six-digit sign-in codes by posting a JSON message to an HTTP email API, and
 * declares records that describe resource claims and the view and edit shapes for resource
 * maintenance. The sender checks its credential and sender address once, in the constructor, and
 * owns one HttpClient that Dispose releases. SendAsync rejects fixture challenges and malformed
 * inputs before any network call. A send is treated as accepted only when the status is successful
 * and the size-bounded response body holds a string "id" that parses as a GUID; a rejected status,
 * an oversized body or a missing receipt raises ApiFault 503.
 */
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Formats.Asn1;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Net.Mail;
using System.Net.Security;
using System.Security.AccessControl;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Antiforgery;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.HttpOverrides;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Hosting.WindowsServices;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Primitives;
using System.Security.Principal;

namespace DaldeLio;

public sealed class IntentResendEmailSender : IIntentEmailCodeSender, IDisposable
{
    private readonly HttpClient client;
    private readonly string apiKey;
    private readonly string from;
    private readonly string endpoint;
    public const string Endpoint = "https://api.resend.com/emails";

    /// <summary>
    /// Always false, so this sender counts as live delivery; SendAsync separately refuses any
    /// challenge whose own TestOnly is set.
    /// </summary>
    public bool TestOnly => false;

    /// <summary>The endpoint is the provider's address unless the site's settings name another.</summary>
    public IntentResendEmailSender(string apiKey, string from, HttpMessageHandler? transport = null, string endpoint = Endpoint)
    {
        // The key must be non-blank, at most 256 characters, free of whitespace and start with
        // "re_" (ordinal comparison); a failure throws before any field is set.
        if (string.IsNullOrWhiteSpace(apiKey) || apiKey.Length > 256 ||
            apiKey.Any(char.IsWhiteSpace) || !apiKey.StartsWith("re_", StringComparison.Ordinal))
        {
            throw new InvalidOperationException(
                "A scoped Resend credential is required; do not put it in public files or logs.");
        }

        if (!MailAddress.TryCreate(from, out MailAddress? address) ||
            address.Address != from || from.Any(char.IsWhiteSpace))
        {
            throw new InvalidOperationException("Use one verified sender address without a display name.");
        }

        this.apiKey = apiKey;
        this.from = from;
        this.endpoint = endpoint;
        // The default handler follows no redirects and keeps no cookies; a supplied transport is
        // used exactly as given.
        client = new HttpClient(transport ?? new SocketsHttpHandler { AllowAutoRedirect = false, UseCookies = false })
        {
            Timeout = TimeSpan.FromSeconds(15)
        };
    }

    public async Task SendAsync(string email, string code, IntentEmailChallenge challenge, CancellationToken token)
    {
        // The code must be exactly six ASCII digits: "042917" passes, while "42917" fails on
        // length and any non-ASCII digit fails the range test.
        if (challenge.TestOnly || code.Length != 6 || code.Any(static c => c is < '0' or > '9') ||
            !MailAddress.TryCreate(email, out MailAddress? recipient) || recipient.Address != email)
        {
            throw new InvalidOperationException("Fixture or invalid email code requests cannot use live delivery.");
        }

        using CancellationTokenSource deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
        // The linked source cancels when either the caller's token fires or 15 seconds pass,
        // whichever comes first.
        deadline.CancelAfter(TimeSpan.FromSeconds(15));
        // Replacing the token lets both the HTTP send and the body reads below observe the
        // combined deadline.
        token = deadline.Token;
        using HttpRequestMessage request = new(HttpMethod.Post, endpoint);
        request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue(
            "Bearer", apiKey);
        // The public attempt identifier keeps a bounded client retry from
        // sending a second code through the same server-minted challenge.
        request.Headers.TryAddWithoutValidation(
            "Idempotency-Key", "pelnoro-" + challenge.ChallengeId);
        // The body carries the sender, a one-element recipient array, a subject and bilingual text
        // with the code embedded.
        request.Content = new StringContent(Json.String(new
        {
            from,
            to = new[] { email },
            subject = "PELNORO 登录验证码 / Sign-in code",
            text = "PELNORO 验证码 / Sign-in code: " + code + "\n\n" +
                "10分钟内有效，仅用于你本次请求的浏览器。\n" +
                "Valid for 10 minutes and only for the browser that requested it.\n" +
                "若非本人操作，请忽略。 / If you did not request this, ignore this email."
        }), Encoding.UTF8, "application/json");
        using HttpResponseMessage response = await client.SendAsync(
            request, HttpCompletionOption.ResponseHeadersRead, token);
        // With ResponseHeadersRead, the status is checked before any of the body is read.
        if (!response.IsSuccessStatusCode)
            throw new ApiFault(503, "email_delivery_unavailable",
                "The transactional channel did not accept the code; no account was activated.");

        await using Stream stream = await response.Content.ReadAsStreamAsync(token);
        using MemoryStream buffer = new();
        byte[] chunk = new byte[1024];
        int count;
        while ((count = await stream.ReadAsync(chunk, token)) > 0)
        {
            // A 4096-byte total is allowed. After four full 1024-byte reads the buffer holds 4096
            // bytes, and any further byte triggers the fault.
            if (buffer.Length + count > 4096)
                throw new ApiFault(503, "email_delivery_unavailable",
                    "The transactional response exceeded its bound.");
            buffer.Write(chunk, 0, count);
        }
        using JsonDocument provider = JsonDocument.Parse(buffer.ToArray());
        // The receipt must be a string "id" that Guid.TryParse accepts; any other shape counts as
        // non-delivery.
        if (!provider.RootElement.TryGetProperty("id", out JsonElement id) ||
            id.ValueKind != JsonValueKind.String || !Guid.TryParse(id.GetString(), out _))
            throw new ApiFault(503, "email_delivery_unavailable",
                "The channel did not return a valid acceptance receipt.");
    }

    /// <summary>
    /// Disposing the client also releases the handler it was built with.
    /// </summary>
    public void Dispose() => client.Dispose();
}

public sealed record IntentResourceClaim(ClaimView Claim, string ProofUrl, string ProofInstructions, bool TestOnly);

/// <summary>
/// Inquiry is left out of serialized JSON when it is null, so views without one carry no inquiry
/// field.
/// </summary>
public sealed record IntentResourceMaintenanceView(
    string ServiceId, int ServiceVersion, int Revision, string SourceUrl,
    string Title, string Description, string ContactEntry, bool CanEditText, bool TestOnly,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    ResourceInquiryReceipt? Inquiry = null);

/// <summary>
/// ExpectedVersion and ExpectedRevision carry the values the editor last saw. As in the view, a
/// null Inquiry is omitted when serialized.
/// </summary>
public sealed record IntentResourceMaintenanceEdit(string ServiceId, string IdempotencyKey, int ExpectedVersion, int ExpectedRevision, string? Title, string? Description, string? ContactEntry, bool ConfirmPublicUpdate,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    ResourceInquiryChange? Inquiry = null);
