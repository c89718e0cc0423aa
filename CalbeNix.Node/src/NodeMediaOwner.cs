/*
 * Turns a reference-tool media credential into a node media grant for one local principal, in two
 * steps. PrepareAsync checks the request against the principal's credential, lists the source's
 * media through that credential and returns a Prepared object. That object holds the proposed
 * grant, the selected resource views, the source grant revision and the raw credential bytes.
 * ConfirmAsync lists the source again and rejects any change since preparation. It then stores the
 * credential under a fresh reference, issues the grant and records a binding that carries the
 * grant's fingerprint. A successful ConfirmAsync or a Dispose marks the object used and zeroes the
 * credential bytes; a failed preparation zeroes them before rethrowing.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using PelnoRo.Reference;

namespace CalbeNix.Node;

[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public static class NodeMediaOwner {
    internal const string Schema = "pelnoro.node.media-binding.v1";

    /// <summary>
    /// Hashes the grant's JSON with RemainingUses forced to 0 and ExpiresAt truncated to whole
    /// milliseconds, so spending reads does not change the value and sub-millisecond parts are
    /// ignored; for example, an expiry of 12:00:00.1234567 hashes as 12:00:00.123.
    /// NodeMediaRead.Check compares this against the stored binding.
    /// </summary>
    internal static string Fingerprint(ManagementGrant g) => Convert.ToHexStringLower(
        SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(g with {
            RemainingUses=0,ExpiresAt=DateTimeOffset.FromUnixTimeMilliseconds(g.ExpiresAt.ToUnixTimeMilliseconds())
        },NodeJson.Options)));

    public static Task<Prepared> PrepareAsync(
        PrivateNodeRoot root,
        NodeMediaEnableRequest request,
        CancellationToken ct = default) =>
        PrepareCore(root, request, null, ct);

    /// <summary>
    /// Same flow as PrepareAsync, but the caller supplies the HTTP handler factory that both
    /// listings use.
    /// </summary>
    internal static Task<Prepared> PrepareForTests(
        PrivateNodeRoot root,
        NodeMediaEnableRequest request,
        Func<HttpMessageHandler> transport,
        CancellationToken ct = default) =>
        PrepareCore(root, request, transport, ct);

    private static async Task<Prepared> PrepareCore(
        PrivateNodeRoot root,
        NodeMediaEnableRequest request,
        Func<HttpMessageHandler>? transport,
        CancellationToken ct) {
        // Reads must be 1 to 100, and the expiry must fall within the next hour; at 10:00 an
        // expiry of 11:00 passes, 11:00:01 fails.
        if (request is null ||
            request.MaximumReads is < 1 or > 100 ||
            request.ExpiresAt <= DateTimeOffset.UtcNow ||
            request.ExpiresAt > DateTimeOffset.UtcNow.AddHours(1))
            throw Invalid();
        // SingleOrDefault throws if two principals share the id. The caller must exist, be
        // unrevoked and have a credential expiry that the grant does not outlive.
        PrincipalSummary? caller = new NodeAccessStore(root).ListPrincipals()
            .SingleOrDefault(x => x.PrincipalId == request.PrincipalId);
        if (caller is not { Revoked: false, CredentialExpiresAt: { } credentialExpiry } ||
            request.ExpiresAt > credentialExpiry) throw Invalid();

        string source = ReferenceToolFiles.Open(
            PrivateNodeRoot.NormalizeMediaReferenceRoot(request.ReferenceRoot));
        // From here the credential bytes must be zeroed on any failure, hence the try/catch around
        // the rest.
        byte[] secret = ReferenceToolFiles.ReadCredential(source);
        try {
            string grantId = "media-grant-" + Guid.NewGuid().ToString("N");
            var work = new NodeWorkStore(
                root,null,null,false,null,FakePaymentScenario.Authorized);
            MediaIndex index;
            using var discovery = new NodeMediaSource(
                () => Encoding.ASCII.GetChars(secret),transport?.Invoke());
            // No grant exists yet, so this listing runs in a transfer session keyed by the new
            // grant id with an empty guard callback.
            index = await discovery.ListAsync(
                work.OpenMediaTransfer(grantId,static () => {}),ct);
            // A null ResourceIds selects every listed item; a given array is cloned, so later
            // edits by the caller cannot alter the grant.
            string[] ids = request.ResourceIds is null
                ? index.Items.Select(x => x.ResourceId).ToArray()
                : (string[])request.ResourceIds.Clone();
            // Accepts 1 to 32 well-formed, ordinally distinct ids; an empty listing with null ids
            // also fails here.
            if (ids.Length is < 1 or > 32 ||
                ids.Any(x => !NodeMediaContract.ResourceId(x)) ||
                ids.Distinct(StringComparer.Ordinal).Count() != ids.Length)
                throw Invalid();
            // Each id must appear exactly once in the listing, or preparation fails.
            MediaResourceView[] selected = ids.Select(id =>
                index.Items.SingleOrDefault(x => x.ResourceId == id) ?? throw Invalid()).ToArray();
            // Only items in the byte_snapshot state can be granted; any other state yields 409
            // rather than 422.
            if (selected.Any(x => x.State != "byte_snapshot"))
                throw new NodeFault(409,"media_sample_unavailable",
                    "选定资源暂不能核对，请保持原范围并稍后查看。",false,
                    "修正请求后再试。");
            // Uses equal MaximumReads, and the only listed node is this one.
            ManagementGrant grant = new(grantId,request.PrincipalId,
                "reference.media.read.v1","1",
                "read",ids,"USD",0,
                request.MaximumReads,request.ExpiresAt,
                [root.Identity.NodeId],false);
            // On success the secret passes to Prepared, which zeroes it on confirm or dispose.
            return new Prepared(root,work,grant,index.GrantRevision,selected,secret,transport);
        } catch {
            CryptographicOperations.ZeroMemory(secret);
            throw;
        }
    }

    private static NodeFault Invalid() => new(
        422,"media_owner_scope_invalid",
        "需要有效的本节点调用者、明确资源、有限读取次数和不超出原凭据的期限。",
        false,"修正请求后再试。");

    /// <summary>
    /// Single-use pending grant; the used flag blocks a second confirm or a confirm after Dispose.
    /// </summary>
    public sealed class Prepared : IDisposable {
        private readonly PrivateNodeRoot root;
        private readonly NodeWorkStore work;
        private readonly ManagementGrant grant;
        private readonly long sourceGrant;
        private readonly MediaResourceView[] items;
        private readonly byte[] secret;
        private readonly Func<HttpMessageHandler>? transport;
        private bool used;

        internal Prepared(
            PrivateNodeRoot root,
            NodeWorkStore work,
            ManagementGrant grant,
            long sourceGrant,
            MediaResourceView[] items,
            byte[] secret,
            Func<HttpMessageHandler>? transport) {
            this.root = root;
            this.work = work;
            this.grant = grant;
            this.sourceGrant = sourceGrant;
            this.items = items;
            this.secret = secret;
            this.transport = transport;
        }

        /// <summary>
        /// Items are cloned so a caller cannot alter the views that ConfirmAsync later compares.
        /// </summary>
        public NodeMediaReview Review => new(
            grant.GrantId,grant.PrincipalId,grant.RemainingUses,grant.ExpiresAt,sourceGrant,
            (MediaResourceView[])items.Clone(),"Read these stable IDs and their later versions within the same source grant; not public or executable");

        public async Task<NodeMediaGrantInfo> ConfirmAsync(CancellationToken ct = default) {
            if (used)
                throw new NodeFault(409,"media_review_consumed","这份预览已确认或取消。",false,"修正请求后再试。");
            using var source = new NodeMediaSource(
                () => Encoding.ASCII.GetChars(secret),transport?.Invoke());
            MediaIndex current = await source.ListAsync(
                work.OpenMediaTransfer(grant.GrantId,static () => {}),ct);
            // The source revision must match, and each selected item must still be present and
            // compare equal to the copy taken at preparation.
            if (current.GrantRevision != sourceGrant ||
                items.Any(old => current.Items.SingleOrDefault(x => x.ResourceId == old.ResourceId) != old))
                throw new NodeFault(409,"media_review_changed",
                    "选定来源或样例已变化，请重新查看范围后确认。",false,
                    "修正请求后再试。");
            string credentialReference = "secret-ref-" + Guid.NewGuid().ToString("N");
            char[] chars = Encoding.ASCII.GetChars(secret);
            // The temporary char copy is cleared even if storing fails.
            try { root.StoreExecutionCredential(credentialReference,chars); }
            finally { Array.Clear(chars); }
            // used is set only after the credential, grant and binding writes all succeed, so an
            // exception leaves the object unconsumed and the secret intact.
            var access = new NodeAccessStore(root);
            access.IssueGrant(grant);
            root.StoreMediaBinding(new NodeMediaBinding(
                Schema,grant.GrantId,credentialReference,sourceGrant,
                Fingerprint(grant)));
            used = true;
            CryptographicOperations.ZeroMemory(secret);
            return new(grant.GrantId,grant.RemainingUses,grant.ExpiresAt);
        }

        public void Dispose() {
            used = true;
            CryptographicOperations.ZeroMemory(secret);
        }
    }
}
