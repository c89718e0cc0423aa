/*
 * Declares the store's private row and archive records, plus two IResult wrappers that send
 * payloads. AdmittedResult enters an admission slot, builds the inner result and passes it with
 * the transfer session to MeterResult. MeteredResult routes what the inner result writes through
 * the session's wrapped stream.
 */
using System.Buffers.Binary;
using Microsoft.AspNetCore.Http.Features;
using System.Data.Common;
using System.IO.Compression;
using System.Security.Claims;
using System.Security.Cryptography;
using Microsoft.Data.Sqlite;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.SignalR;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.DataProtection.AuthenticatedEncryption;
using Microsoft.AspNetCore.DataProtection.AuthenticatedEncryption.ConfigurationModel;
using Microsoft.AspNetCore.Http.Timeouts;
using Microsoft.Extensions.DependencyInjection;
namespace CalbeNix.Node;

[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed partial class NodeWorkStore
{
    private sealed record ObjectReservation(string Id, string Principal, string Relative, long Bytes,
        string Digest, string State);

    private sealed class AdmittedResult(
        Func<IResult> create, NodeTransferSession transfer,
        NodePayloadAdmission admission) : IResult
    {
        public async Task ExecuteAsync(HttpContext context)
        {
            using IDisposable? slot = admission.Enter();
            // create() runs only after Enter returns, so building the result also counts against
            // admission. The using declaration, which allows a null slot, releases the slot only
            // after the response has finished executing or has thrown.
            await MeterResult(create(), transfer).ExecuteAsync(context);
        }
    }

    private sealed class MeteredResult(IResult result, NodeTransferSession transfer) : IResult
    {
        public async Task ExecuteAsync(HttpContext context)
        {
            Stream original = context.Response.Body;
            using Stream metered = transfer.Wrap(original, leaveOpen: true);
            try
            {
                // While Response.Body is swapped, everything the inner result writes passes
                // through the metered wrapper. The finally block restores the original body even
                // on failure, and it does so before the using declaration disposes the wrapper.
                context.Response.Body = metered; await result.ExecuteAsync(context);
            }
            finally { context.Response.Body = original; }
        }
    }

    private sealed partial record WorkRow(string TaskId, string OrderId, string Buyer, string State,
        long Revision, long UpdatedAt, string Currency, QuoteTerms Terms);

    private sealed partial record ExecutionRow(WorkRow Work, string AttemptId, int SlotId, long Fence,
        string Controller, long LeaseUntil, string Profile, string AttemptState, long CreatedAt,
        string GrantId, string TermsDigest);

    private sealed record QuoteArchive(string Buyer, byte[] Bytes, string Digest, long ValidUntil,
        QuoteTerms Terms);

    private sealed record SimulationRow(string Order, string Object, string State, long Captured,
        long Refunded, long Revision, long? Expires, string Verification, string ResultDigest,
        long PolicyRevision, string TermsDigest);
}
