/*
 * Manages the owner-approved public card text for this node's services, either from text the owner
 * writes or from a draft produced by running the node's own text-organize service through its
 * local HTTP API. Each public method that changes state first takes an exclusive lock file, so
 * only one such operation runs at a time. Generation is resumable: BeginAsync records an intent
 * and marks it active, and ResumeAsync walks the upload, permission, quote, accept, order and task
 * steps. Each response is saved in the generation's history folder, so a rerun reuses finished
 * steps instead of repeating counted calls. Approve and ApproveMetadata then rewrite a metadata
 * list that keeps one entry per service, after Approved has checked the existing list.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Collections.Concurrent;
using System.Collections.Frozen;
using System.Net.Security;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Text;
using System.Text.Json;

namespace CalbeNix.Node;

[SupportedOSPlatform("windows")]
public sealed class ProviderCardDraftService : IDisposable
{
    /// <summary>
    /// Holds a JSON array of approved card metadata with at most one entry per ServiceId. Each
    /// approval rewrites the whole file.
    /// </summary>
    public const string MetadataFile = "provider-card-metadata.json";
    /// <summary>
    /// Holds the current generation plan. Only BeginAsync replaces it and nothing here deletes it,
    /// so Pending still returns the last plan after it has been drafted, has failed or was
    /// abandoned.
    /// </summary>
    public const string ActiveFile = "provider-card-active.json";
    private readonly PrivateNodeRoot root;
    private readonly HttpClient http;

    public ProviderCardDraftService(PrivateNodeRoot root)
        : this(root, new SocketsHttpHandler { UseProxy = false, AllowAutoRedirect = false }) { }
    internal ProviderCardDraftService(PrivateNodeRoot root, HttpMessageHandler handler)
    {
        this.root = root;
        // One client serves every call. Authenticate sets its default Authorization header, which
        // then stays on this instance until the next Authenticate call.
        http = new(handler) { BaseAddress = new("http://127.0.0.1:18170"), Timeout = TimeSpan.FromSeconds(15) };
    }

    /// <summary>
    /// Returns null when the active file is absent. It throws IOException when the file is empty,
    /// longer than 64 KiB, or holds JSON null.
    /// </summary>
    public ProviderCardGeneration? Pending() => Read<ProviderCardGeneration>(ActiveFile);
    public ProviderCardDraft? Draft()
    {
        // Only the active generation's draft is returned; drafts from earlier generations stay in
        // history but cannot be reached here.
        var p = Pending(); return p is null ? null : ReadHistory<ProviderCardDraft>(p.GenerationId, "draft");
    }

    public OwnerCardProposal PrepareMetadata(string service, string title, string summary)
    {
        // The lock stream is held until the method returns. A second holder makes Claim throw,
        // because the file is opened with no sharing.
        using var owner = Claim(); ValidateText(title, summary);
        // SingleOrDefault throws if two configured offerings share the id, and returns null,
        // turned into a fault, if none match.
        var offer = NodeServiceOfferings.ReadConfiguredForLocalOwner(root).SingleOrDefault(o => o.ServiceId == service)
            ?? throw Fault("card_service_unavailable", "此服务范围未批准，不能准备名片。");
        // The digest ties the text to the node id and service version. ApproveMetadata rebuilds
        // the same anonymous shape with the same property names and order, so changing either side
        // alters every digest.
        var digest = Hash(Bytes(new { service, title, summary, nodeId = offer.NodeId, version = offer.ServiceVersion }));
        var proposal = new OwnerCardProposal(service, title, summary, digest);
        // Only one proposal is kept; preparing another one overwrites it.
        root.StoreControlDocument("provider-card-proposal.json", Bytes(proposal));
        return proposal;
    }

    public OwnerCardProposal? MetadataProposal() => Read<OwnerCardProposal>("provider-card-proposal.json");

    public ProviderCardMetadata ApproveMetadata(string digest)
    {
        using var owner = Claim();
        var proposal = MetadataProposal() ?? throw Fault("card_proposal_missing", "先准备并查看实际名片。");
        // The caller must pass the digest that was shown. A mismatch means the stored proposal was
        // replaced after it was viewed.
        if (proposal.Digest != digest) throw Fault("card_proposal_changed", "名片已变更，需重新确认。");
        ValidateText(proposal.Title, proposal.Summary);
        var offer = NodeServiceOfferings.ReadConfiguredForLocalOwner(root).SingleOrDefault(o => o.ServiceId == proposal.ServiceId)
            ?? throw Fault("card_service_unavailable", "原服务范围已失效，不发布。");
        // The hash is recomputed against the offering as it is now, so a changed node id or
        // service version rejects a proposal that was valid when prepared.
        if (Hash(Bytes(new { service = proposal.ServiceId, title = proposal.Title, summary = proposal.Summary, nodeId = offer.NodeId, version = offer.ServiceVersion })) != digest)
            throw Fault("card_proposal_changed", "原节点或范围已变更。");
        root.ValidateDirectoryCardMetadata(offer, proposal.Title, proposal.Summary);
        var items = (Read<ProviderCardMetadata[]>(MetadataFile) ?? Array.Empty<ProviderCardMetadata>()).ToList();
        // Called only for its checks on the existing list; the result is ignored. An invalid
        // stored list throws here before anything is written.
        Approved(root, proposal.ServiceId);
        var save = new ProviderCardMetadata(root.Identity.NodeId, root.Identity.OwnerId, offer.PublicServiceId, proposal.ServiceId, "1",
            proposal.Title, proposal.Summary, digest, DateTimeOffset.UtcNow);
        // The approval record is written under a fresh random id before the list is replaced, so
        // history keeps every approval, including ones later overwritten in the list.
        root.StoreCardHistory(Guid.NewGuid().ToString("N"), "approval", Bytes(save));
        // Replacing rather than appending keeps the one-entry-per-service rule that Approved
        // enforces.
        items.RemoveAll(x => x.ServiceId == proposal.ServiceId); items.Add(save);
        root.StoreControlDocument(MetadataFile, Bytes(items));
        return save;
    }

    /// <summary>
    /// True for any active plan that has not been abandoned, even one that is already drafted or
    /// has failed.
    /// </summary>
    public bool CanResume() { var p = Pending(); return p is not null && ReadHistory<ProviderCardAbandonment>(p.GenerationId, "abandoned") is null; }
    public bool CanAbandon()
    {
        // Abandoning is allowed only before an accept request is saved. From then on an order may
        // have been posted under the generation's idempotency key.
        var p = Pending(); return p is not null && ReadHistory<AcceptQuoteRequest>(p.GenerationId, "accept") is null &&
            ReadHistory<OrderAck>(p.GenerationId, "order") is null && ReadHistory<ProviderCardAbandonment>(p.GenerationId, "abandoned") is null;
    }

    public void AbandonBeforeOrder()
    {
        using var owner = Claim();
        var p = Pending() ?? throw Fault("card_plan_missing", "尚无生成意图。");
        ValidatePlan(p);
        if (!CanAbandon()) throw Fault("card_order_may_exist", "原订单已准备或可能发出，只能核对原请求，不能放弃后换号重花。");
        // Only writes an abandonment marker. The active file stays, and BeginAsync treats the
        // abandoned plan as settled, so a new generation can start.
        Save(p.GenerationId, "abandoned", new ProviderCardAbandonment(p.GenerationId, "owner_abandoned_before_order", DateTimeOffset.UtcNow));
    }

    /// <summary>
    /// Static, so it can check a node root without an instance. It validates the whole list, so one
    /// bad entry blocks lookups for every service.
    /// </summary>
    public static ProviderCardMetadata? Approved(PrivateNodeRoot root, string serviceId)
    {
        var items = ReadDocument<ProviderCardMetadata[]>(root, MetadataFile) ?? Array.Empty<ProviderCardMetadata>();
        // Duplicate service ids make the list invalid rather than letting one entry win.
        if (items.Select(x => x.ServiceId).Distinct(StringComparer.Ordinal).Count() != items.Length)
            throw Fault("card_metadata_invalid", "原公开名片记录无法核对。");
        foreach (var item in items)
        {
            ValidateText(item.Title, item.Summary);
            // PublicId throws for service ids it does not know, so an entry for an uninstalled
            // service also fails here.
            if (item.NodeId != root.Identity.NodeId || item.PublisherId != root.Identity.OwnerId ||
                item.PublicServiceId != PublicId(root, item.ServiceId) || item.ServiceVersion != "1") throw Fault("card_metadata_invalid", "名片身份与原节点不同，停止发布。");
        }
        return items.SingleOrDefault(x => x.ServiceId == serviceId);
    }

    public async Task<string> BeginAsync(string serviceId, string publicIntro, CancellationToken token = default)
    {
        // If Claim throws, no lock is held and the finally block does not run.
        var ownership = Claim();
        try
        {
            var old = Pending();
            // A new generation is refused while the previous one has neither a draft, a terminal
            // record nor an abandonment.
            if (old is not null && ReadHistory<ProviderCardDraft>(old.GenerationId, "draft") is null && ReadHistory<TaskView>(old.GenerationId, "terminal") is null &&
                ReadHistory<ProviderCardAbandonment>(old.GenerationId, "abandoned") is null) throw Fault("card_original_pending", "已有未决生成任务；先继续核对原请求，不新花一次调用。");
            // The limit counts UTF-8 bytes, not characters. For example, 1,500 three-byte CJK
            // characters make 4,500 bytes and are rejected.
            if (string.IsNullOrWhiteSpace(publicIntro) || Encoding.UTF8.GetByteCount(publicIntro) > 4000)
                throw Fault("card_intro_invalid", "只填写想公开的短简介，最多 4000 UTF-8 字节。");
            // Only the first configured client is used, both to authenticate and as the buyer the
            // quote must name.
            var client = LocalJourneySetup.Read(root).Clients.FirstOrDefault() ?? throw Fault("card_client_missing", "先启用原受邀客户入口。");
            Authenticate(client);
            var offerings = await Get<NodeServiceOffering[]>("/node/v1/services", token);
            var target = offerings.SingleOrDefault(x => x.ServiceId == serviceId) ?? throw Fault("card_service_missing", "选中的原服务当前不可用。");
            ValidateOffering(target);
            // The text-organize offering must also be present and valid, because it produces the
            // draft whatever service the card describes.
            var ai = offerings.SingleOrDefault(x => x.ServiceId == "text.organize.v1") ??
                throw Fault("card_ai_not_enabled", "先按原入口批准并启用专用 AI；这里不新增预算或权限。");
            ValidateOffering(ai);
            var generationId = Guid.NewGuid().ToString("N");
            // Embedding the generation id makes each generation's input, and so its hash, unique
            // even when the introduction is unchanged.
            var input = Bytes(new ShortTextInput("Only use the following public introduction to draft a concise international service title and summary. Do not invent capabilities, permissions, prices or guarantees. Return the agreed outline with three steps. Public introduction:\n" + publicIntro, generationId));
            ShortTextServiceDefinition.Input(input);
            var permissions = await Get<CallerStandingPermission[]>("/node/v1/permissions", token);
            // The first permission that passes Allowed for this input length is chosen. Its id is
            // fixed in the plan, and ResumeAsync accepts no other.
            var grant = permissions.FirstOrDefault(p => Allowed(p, input.Length))
                ?? throw Fault("card_allowance_unavailable", "第一个受邀客户的原短文许可已用完、到期或未启用；不会增加调用额度。");
            var plan = new ProviderCardGeneration(generationId, target, client, grant.PermissionId, Hash(input), input, DateTimeOffset.UtcNow);
            // The intent goes to history before the active file. ValidatePlan later requires the
            // active plan to match this history copy byte for byte.
            Save(generationId, "intent", plan);
            root.StoreControlDocument(ActiveFile, Bytes(plan));
            return generationId;
        }
        finally { ownership?.Dispose(); }
    }

    public async Task<ProviderCardDraft?> ResumeAsync(CancellationToken token = default)
    {
        var ownership = Claim();
        try
        {
            var plan = Pending() ?? throw Fault("card_plan_missing", "尚无本人确认的生成任务。");
            ValidatePlan(plan);
            Authenticate(plan.Client);
            if (ReadHistory<ProviderCardAbandonment>(plan.GenerationId, "abandoned") is not null) throw Fault("card_intent_abandoned", "这份未发订单的意图已由本人放弃；原历史保留，可重新确认生成。");
            // An existing draft is returned without any further network calls.
            var existing = ReadHistory<ProviderCardDraft>(plan.GenerationId, "draft"); if (existing is not null) return existing;
            if (ReadHistory<TaskView>(plan.GenerationId, "terminal") is not null) throw Fault("card_generation_failed", "原任务已失败或取消，历史保留；可另行确认新生成。");
            var order = ReadHistory<OrderAck>(plan.GenerationId, "order"); var accept = ReadHistory<AcceptQuoteRequest>(plan.GenerationId, "accept");
            // If accept was saved but no order was, the order POST may have reached the node. It
            // is looked up by the same key the POST uses; a 404 means it was not placed, and the
            // code posts again below.
            if (order is null && accept is not null)
            {
                try { order = await Get<OrderAck>($"/node/v1/requests/{plan.GenerationId}-order?operation=accept_quote", token); Save(plan.GenerationId, "order", order); }
                catch (NodeFault e) when (e.Status == 404) { }
            }
            if (order is null)
            {
                if (accept is null)
                {
                    // The permission and offering are rechecked only before the accept request is
                    // first built. After that, a saved accept skips straight to ordering.
                    var grants = await Get<CallerStandingPermission[]>("/node/v1/permissions", token);
                    var grant = grants.SingleOrDefault(p => p.PermissionId == plan.PermissionId);
                    if (grant is null || !Allowed(grant, plan.Input.Length))
                        throw Fault("card_permission_changed", "原短文许可已改变，停止发送资料；不会补授权。");
                    var offers = await Get<NodeServiceOffering[]>("/node/v1/services", token);
                    var offer = offers.SingleOrDefault(x => x.ServiceId == plan.Offering.ServiceId);
                    if (offer is null || offer.NodeId != plan.Offering.NodeId || offer.PublicServiceId != plan.Offering.PublicServiceId ||
                        offer.ServiceVersion != plan.Offering.ServiceVersion || !offer.Actions.SequenceEqual(plan.Offering.Actions))
                        throw Fault("card_service_changed", "原名片能力已改变；保留任务，不猜测新能力。");
                    ValidateOffering(offer);
                    // SavedPost returns the saved response if this step already finished;
                    // otherwise it posts with the key "<generationId>-upload".
                    var upload = await SavedPost<ObjectMetadata>(plan, "upload", "/node/v1/objects",
                        new InputObjectRequest("1.1", "application/json", Convert.ToBase64String(plan.Input), plan.InputSha256), token);
                    // The node must echo the planned hash and byte size, proving it stored exactly
                    // this input.
                    if (upload.Sha256 != plan.InputSha256 || upload.SizeBytes != plan.Input.Length) throw Fault("card_input_mismatch", "原输入摘要无法核对。");
                    var grantResult = await SavedPost<TaskPermissionResult>(plan, "permission", "/node/v1/task-permissions",
                        new TaskPermissionRequest("1.1", plan.PermissionId, upload.ObjectId), token);
                    // The grant must be free and for organize only, with exactly two data
                    // recipients: this node first, then the second expected recipient.
                    if (grantResult.PermissionId != plan.PermissionId || grantResult.InputRef != upload.ObjectId ||
                        grantResult.ServiceId != "text.organize.v1" || grantResult.ServiceVersion != "1" || grantResult.Action != "organize" ||
                        grantResult.MaximumCap != new NodeMoney("USD", 0) || !grantResult.DataRecipients.SequenceEqual([root.Identity.NodeId, "openai"]))
                        throw Fault("card_permission_mismatch", "正常任务许可偏离原批准范围。");
                    var quote = await SavedPost<QuoteResponse>(plan, "quote", "/node/v1/quotes",
                        new QuoteRequest("1.1", "text.organize.v1", "1", "organize", upload.ObjectId, new ShortTextParameters("outline.v1"), new NodeMoney("USD", 0), "none_disclosed"), token);
                    // Converts base64url to padded base64. For example, a 10-character value pads
                    // to (10+3)/4*4 = 12 characters with two '='.
                    var termsBytes = Convert.FromBase64String(quote.TermsBytesBase64url.Replace('-', '+').Replace('_', '/').PadRight((quote.TermsBytesBase64url.Length + 3) / 4 * 4, '='));
                    // The digest covers the raw terms bytes. Those bytes, deserialized and
                    // serialized again, must equal the serialized structured terms, so what is
                    // checked below matches what was hashed.
                    if (Hash(termsBytes) != quote.TermsDigest ||
                        !Bytes(JsonSerializer.Deserialize<QuoteTerms>(termsBytes, NodeJson.Options)).AsSpan().SequenceEqual(Bytes(quote.Terms)))
                        throw Fault("card_quote_archive_invalid", "报价原文摘要不一致。");
                    ShortTextServiceDefinition.ValidateTerms(quote.Terms);
                    if (quote.Terms.ExecutionProviderId != root.Identity.NodeId || quote.Terms.BuyerId != plan.Client.PrincipalId ||
                        quote.Terms.InputRef != upload.ObjectId || quote.Terms.InputDigest != plan.InputSha256) throw Fault("card_quote_mismatch", "报价身份或输入偏离原请求。");
                    accept = new AcceptQuoteRequest("1.1", quote.Terms.QuoteId, quote.TermsDigest, grantResult.GrantId, "card-" + plan.GenerationId, "free");
                    // Once this is saved, CanAbandon returns false and the next resume goes
                    // straight to ordering.
                    Save(plan.GenerationId, "accept", accept);
                }
                // The key "<generationId>-order" matches the request id used in the lookup above,
                // so a retried POST and the lookup refer to the same order.
                order = await Post<OrderAck>("/node/v1/orders", accept, plan.GenerationId + "-order", token);
                Save(plan.GenerationId, "order", order);
            }
            // The task is re-read on every call. While it has not succeeded, the method returns
            // null and the caller resumes later.
            var task = await Get<TaskView>("/node/v1/tasks/" + order.TaskId, token);
            if (task.TaskId != order.TaskId || task.OrderId != order.OrderId) throw Fault("card_task_mismatch", "原订单与任务不同。");
            if (task.State is "failed" or "canceled")
            {
                // The terminal record unblocks BeginAsync and makes every later resume of this
                // plan throw.
                Save(plan.GenerationId, "terminal", task);
                throw Fault("card_generation_failed", "原任务失败或取消；历史保留。");
            }
            if (task.State != "succeeded" || task.ResultRef is null) return null;
            // The result object is capped at 8192 bytes, below the 65536-byte limit for other
            // responses.
            var output = await Request(HttpMethod.Get, "/node/v1/objects/" + task.ResultRef, null, null, 8192, token);
            // Map verifies the output before anything is saved, so a rejected result leaves no
            // draft and the next resume fetches it again.
            var draft = Map(plan, order, task, output);
            Save(plan.GenerationId, "output", Convert.ToBase64String(output));
            Save(plan.GenerationId, "draft", draft);
            return draft;
        }
        finally { ownership?.Dispose(); }
    }

    /// <summary>
    /// The owner may edit the title and summary; the draft only has to be unchanged and
    /// self-consistent.
    /// </summary>
    public ProviderCardMetadata Approve(string draftDigest, string title, string summary)
    {
        using var owner = Claim();
        var draft = Draft() ?? throw Fault("card_draft_missing", "尚无已领取并核验的草稿。");
        ValidateText(title, summary);
        // The digest is recomputed with Digest blanked, exactly as Map produced it, so an edited
        // history file fails even if the caller passes its stored digest.
        if (draft.Digest != draftDigest || draft.Digest != Hash(Bytes(draft with { Digest = "" }))) throw Fault("card_draft_changed", "原草稿已改变，必须重新查看。");
        // A non-null draft implies an active plan at the time it was read, which the
        // null-forgiving operator relies on.
        var plan = Pending(); ValidatePlan(plan!);
        root.ValidateDirectoryCardMetadata(plan!.Offering, title, summary);
        var items = (Read<ProviderCardMetadata[]>(MetadataFile) ?? Array.Empty<ProviderCardMetadata>()).ToList();
        // Called only to check the existing list before it is rewritten.
        Approved(root, draft.ServiceId);
        var save = new ProviderCardMetadata(draft.NodeId, draft.PublisherId, draft.PublicServiceId, draft.ServiceId, draft.ServiceVersion,
            title, summary, draft.Digest, DateTimeOffset.UtcNow);
        root.StoreCardHistory(Guid.NewGuid().ToString("N"), "approval", Bytes(save));
        items.RemoveAll(x => x.ServiceId == draft.ServiceId); items.Add(save);
        root.StoreControlDocument(MetadataFile, Bytes(items));
        return save;
    }

    /// <summary>
    /// Recomputes the input hash and requires a succeeded task that matches the order, then hands
    /// the input and output to the service definition's verifier before parsing.
    /// </summary>
    internal static ProviderCardDraft Map(ProviderCardGeneration plan, OrderAck order, TaskView task, byte[] output)
    {
        if (Hash(plan.Input) != plan.InputSha256 || task.State != "succeeded" || task.ResultRef is null || task.TaskId != order.TaskId || task.OrderId != order.OrderId ||
            !ShortTextServiceDefinition.Verify(plan.Input, output).Passed) throw Fault("card_output_invalid", "原私有结果没有通过原输入格式核验。");
        var value = JsonSerializer.Deserialize<ShortTextOutput>(output, NodeJson.Options)!;
        // Cuts the title to 80 UTF-16 units. If unit 79 is a high surrogate, it cuts at 79 instead
        // so no pair is split; an 85-unit title with a pair at units 79–80 becomes 79 units long.
        var title = value.Title.Length <= 80 ? value.Title : value.Title[..(char.IsHighSurrogate(value.Title[79]) ? 79 : 80)];
        // The summary is not trimmed here. ValidateText in Approve limits what can be published.
        var draft = new ProviderCardDraft(plan.GenerationId, plan.Offering.NodeId, plan.Offering.PublisherId, plan.Offering.PublicServiceId,
            plan.Offering.ServiceId, plan.Offering.ServiceVersion, plan.InputSha256, Hash(output), order.OrderId, order.TaskId, title, value.Summary, "");
        // The digest is taken over the record with Digest empty, then stored in it.
        return draft with { Digest = Hash(Bytes(draft)) };
    }

    private void ValidatePlan(ProviderCardGeneration plan)
    {
        // The id must be 32 hex characters, the shape Guid "N" formatting produces, and the input
        // must still match its hash.
        if (plan.GenerationId.Length != 32 || !plan.GenerationId.All(char.IsAsciiHexDigit) || Hash(plan.Input) != plan.InputSha256)
            throw Fault("card_plan_invalid", "原任务记录无法核对。"); var saved = ReadHistory<ProviderCardGeneration>(plan.GenerationId, "intent");
        // The active plan must equal the intent saved in history, so editing either copy stops the
        // generation.
        if (saved is null || !Bytes(saved).AsSpan().SequenceEqual(Bytes(plan))) throw Fault("card_plan_invalid", "原任务记录无法核对。"); ValidateOffering(plan.Offering);
    }

    private void ValidateOffering(NodeServiceOffering o)
    {
        // Only free, test-only offerings of this node and owner, at the fixed local endpoint and
        // version "1", pass.
        if (o.NodeId != root.Identity.NodeId || o.PublisherId != root.Identity.OwnerId || o.PublicServiceId != PublicId(root, o.ServiceId) ||
            o.ServiceVersion != "1" || o.EndpointRef != "http://127.0.0.1:18170" || o.Price != new NodeMoney("USD", 0) || !o.TestOnly)
            throw Fault("card_scope_invalid", "只支持当前本机原受控免费服务。");
    }

    /// <summary>
    /// Appends a fixed suffix per known service to the node id. Any other service id throws.
    /// </summary>
    private static string PublicId(PrivateNodeRoot root, string service) => root.Identity.NodeId + service switch
    {
        "text.organize.v1" => "-text", "fixture.table.count.v1" => "-count", "fixture.table.csv.v1" => "-csv",
        "image.delivery.v1" => "-image", _ => throw Fault("card_service_invalid", "服务未安装。")
    };

    /// <summary>
    /// AcceptedCalls below MaximumCalls means at least one call is left; with 3 of 3 accepted, the
    /// permission is refused.
    /// </summary>
    private static bool Allowed(CallerStandingPermission p, int bytes)
        => p.ServiceId == "text.organize.v1" && p.ServiceVersion == "1" && p.Action == "organize" && !p.Revoked && p.ExpiresAt > DateTimeOffset.UtcNow &&
            p.AcceptedCalls < p.MaximumCalls && p.MaximumInputBytes >= bytes && p.MaximumCap == new NodeMoney("USD", 0);

    private void Authenticate(CredentialDelivery client)
    {
        // Ordinal prefix check, so only files under the credential-delivery folder of the node
        // root are read.
        if (!client.RelativeDeliveryFile.StartsWith("credential-delivery/", StringComparison.Ordinal)) throw Fault("card_credential_invalid", "原客户凭据位置无法核对。");
        var path = root.PathOf(client.RelativeDeliveryFile);
        using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        ExecutionArtifactCollector.ValidatePinnedLocalFile(file, path);
        // The credential file must be exactly 43 bytes, and below each byte must be an ASCII
        // letter, digit, '-' or '_'.
        if (file.Length != 43) throw Fault("card_credential_invalid", "原客户凭据无法核对。");
        var bytes = new byte[43]; file.ReadExactly(bytes);
        try
        {
            var token = Encoding.ASCII.GetString(bytes);
            if (token.Any(c => !(char.IsAsciiLetterOrDigit(c) || c is '-' or '_'))) throw Fault("card_credential_invalid", "原客户凭据格式错误。");
            http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        }
        finally { CryptographicOperations.ZeroMemory(bytes); }
    }

    /// <summary>
    /// Opening with no sharing makes a concurrent Claim fail instead of waiting. The lock file is
    /// created if missing and is never deleted.
    /// </summary>
    private FileStream Claim() => new(root.PathOf("provider-card.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
    private T? Read<T>(string name) => ReadDocument<T>(root, name);
    private static T? ReadDocument<T>(PrivateNodeRoot root, string name)
    {
        // A missing file yields default, which is null for the reference types used here.
        var path = root.PathOf(name); if (!File.Exists(path)) return default;
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read); ExecutionArtifactCollector.ValidatePinnedLocalFile(stream, path);
        // Documents must be 1 to 65536 bytes long; anything else throws before it is parsed.
        if (stream.Length is < 1 or > 65536) throw new IOException("card_document_size");
        var bytes = new byte[stream.Length]; stream.ReadExactly(bytes);
        return JsonSerializer.Deserialize<T>(bytes, NodeJson.Options) ?? throw new IOException("card_document_empty");
    }
    private T? ReadHistory<T>(string id, string step) => Read<T>("provider-card-history/" + id + "/" + step + ".json");
    private void Save<T>(string id, string step, T value) => root.StoreCardHistory(id, step, Bytes(value));
    private async Task<T> SavedPost<T>(ProviderCardGeneration p, string step, string path, object body, CancellationToken ct) where T : class
    { var old = ReadHistory<T>(p.GenerationId, step); if (old is not null) return old; var value = await Post<T>(path, body, p.GenerationId + "-" + step, ct); Save(p.GenerationId, step, value); return value; }
    private async Task<T> Get<T>(string path, CancellationToken ct)
    {
        var bytes = await Request(HttpMethod.Get, path, null, null, 65536, ct);
        return JsonSerializer.Deserialize<T>(bytes, NodeJson.Options) ?? throw new IOException("card_response_empty");
    }
    private async Task<T> Post<T>(string path, object body, string key, CancellationToken ct)
    {
        var bytes = await Request(HttpMethod.Post, path, Bytes(body), key, 65536, ct);
        return JsonSerializer.Deserialize<T>(bytes, NodeJson.Options) ?? throw new IOException("card_response_empty");
    }
    /// <summary>
    /// The whole body is read before the status is checked, so the size cap also applies to error
    /// bodies.
    /// </summary>
    private async Task<byte[]> Request(HttpMethod method, string path, byte[]? body, string? key, int maximum, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(method, path);
        if (body is not null) { request.Content = new ByteArrayContent(body); request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json"); }
        if (key is not null) request.Headers.Add("Idempotency-Key", key);
        using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
        await using var stream = await response.Content.ReadAsStreamAsync(ct);
        using var bytes = new MemoryStream(); var buffer = new byte[8192]; int n;
        // The cap is checked before each write, so a body of exactly the maximum is accepted and
        // one more byte is rejected.
        while ((n = await stream.ReadAsync(buffer, ct)) != 0) { if (bytes.Length + n > maximum) throw new IOException("card_response_too_large"); bytes.Write(buffer, 0, n); }
        // Failures carry the HTTP status, which lets ResumeAsync treat a 404 order lookup as not
        // yet placed.
        if (!response.IsSuccessStatusCode) throw new NodeFault((int)response.StatusCode, "card_remote_rejected", "原节点拒绝此请求；记录保留，不新花调用。", false, "修正请求后再试。");
        return bytes.ToArray();
    }

    private static void ValidateText(string title, string summary)
    {
        // Lengths count UTF-16 units. Titles allow no control characters; summaries allow only
        // tab, newline and carriage return.
        if (string.IsNullOrWhiteSpace(title) || title.Length is < 2 or > 80 || string.IsNullOrWhiteSpace(summary) ||
            summary.Length > 3000 || title.Any(char.IsControl) || summary.Any(c => char.IsControl(c) && c is not '\t' and not '\n' and not '\r'))
            throw Fault("card_text_invalid", "公开标题需 2—80 字，简介需 1—3000 字；请检查内容。");
    }
    /// <summary>
    /// All digests depend on this serialization, so changing NodeJson.Options changes every stored
    /// and recomputed hash.
    /// </summary>
    private static byte[] Bytes<T>(T value) => JsonSerializer.SerializeToUtf8Bytes(value, NodeJson.Options);
    /// <summary>
    /// Produces 64 lowercase hex characters, the form every stored digest is compared against.
    /// </summary>
    private static string Hash(byte[] b) => Convert.ToHexString(SHA256.HashData(b)).ToLowerInvariant();
    private static NodeFault Fault(string code, string message) => new(422, code, message, false, "修正请求后再试。");
    /// <summary>
    /// Disposing the client also disposes its handler, including one passed to the internal
    /// constructor.
    /// </summary>
    public void Dispose() => http.Dispose();
}
