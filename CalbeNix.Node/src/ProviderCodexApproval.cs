/*
 * Turns a local native executable into an owner-approved, private text-organize exposure, and
 * talks to that executable's app server to handle account login and list models. EnableNative
 * holds the controller lock while it checks three things: the executable, the trial setup's
 * expiry, and that no earlier work is outstanding. It then suspends directory publication,
 * confirms a new exposure draft, approves a call permit, replaces the standing permissions for
 * each configured client and stores the resulting settings. Revoke withdraws the call approvals
 * and standing permissions for the same service id. ProviderCodexSession owns one transport:
 * callers open it, check or run the device-code login, list models, then dispose it.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace CalbeNix.Node;

[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public static class ProviderCodexApproval
{
    public static CodexServiceSettings EnableNative(PrivateNodeRoot root, string executable)
    {
        // The fence lives until the method returns, so validation and every store write below
        // happen under one controller lock.
        using var fence = NodeApi.TakeControllerLock(root);
        NativeCodexHost.ValidateExecutable(executable);
        var setup = LocalJourneySetup.Read(root);
        var expiresAt = setup.ExpiresAt;
        // An expiry at or before now is refused; the same expiresAt later bounds the call permit
        // and every standing permission.
        if (expiresAt <= DateTimeOffset.UtcNow)
            throw new NodeFault(409, "codex_client_permission_expired",
                "先批准本次有限试用范围。", false, "修正请求后再试。", null);
        var work = new NodeWorkStore(root, payments: FakePaymentScenario.Authorized);
        var lifecycle = work.GetLifecycleStatus();
        // Any unfinished task, active slot or held reservation blocks the switch, so outstanding
        // work cannot be escaped by swapping configuration.
        if (lifecycle.UnfinishedTasks != 0 || lifecycle.ActiveSlots != 0 || lifecycle.HeldReservations != 0)
            throw new NodeFault(409, "codex_original_work_unresolved",
                "原任务仍未结束或结果未知，不能换配置绕过。", false, "修正请求后再试。", null);
        var exposures = new ExposureManifestStore(root);
        // Publication is suspended before the exposure is created, and the manifest below is
        // marked private.
        new NodeDirectorySyncStore(root).SuspendPublicationForLocalOwner();
        var exposureId = "exposure-" + Guid.NewGuid().ToString("N");
        // The exposure is owned, and later confirmed, by the local owner; its price is a zero
        // amount in USD.
        var manifest = new ExposureManifest(exposureId, root.Identity.OwnerId,
            "text.organize.v1", "codex.app-server.stdio",
            "0.133.0", ["organize"], [], [],
            ["https://chatgpt.com/backend-api/codex"], [],
            [root.Identity.NodeId, "openai"], new ExposureLimits(2, 20, 8192,
                8192, new NodeMoney("USD", 0)),
            root.Identity.OwnerId, 1, "private");
        var binding = new PrivateAdapterBinding("native_codex_no_environment",
            Path.GetFullPath(executable),
            "ac1462d39b8f2ecdb24e37c752b45b1765ae9d3bbd0eb1d0e086ee28d7834b84",
            null, null, null, NativeCodexHost.PolicyDigest, []);
        // Both records go through the shared JSON options; the draft digest is what the owner
        // confirmation checks and what the stored settings carry.
        var draft = exposures.CreateDraft(
            JsonSerializer.SerializeToUtf8Bytes(manifest, NodeJson.Options),
            JsonSerializer.SerializeToUtf8Bytes(binding, NodeJson.Options));
        var approved = exposures.ConfirmOwnerDraft(draft.DraftId, draft.Digest,
            root.Identity.OwnerId);
        var permit = work.ApproveCodexCalls("host-configured", 4, expiresAt);
        var access = new NodeAccessStore(root);
        // Earlier unrevoked permissions for this service are revoked first, so each client ends up
        // with only the new one tied to the approved exposure.
        foreach (var old in access.ListStandingPermissions().Where(p =>
                     p.ServiceId == "text.organize.v1" && !p.Revoked))
            access.RevokeStandingPermission(old.PermissionId);
        // With no configured clients, no standing permission is created, but the settings are
        // still stored.
        foreach (var principal in setup.Clients)
            access.ConfigureStandingPermission(principal.PrincipalId, approved, expiresAt,
                2, 8192);
        var settings = new CodexServiceSettings(exposureId, draft.Digest,
            NativeCodexHost.PolicyDigest, permit.PermitId, "host-configured", 60,
            "native_codex_no_environment", Path.GetFullPath(executable));
        CodexServiceProfile.Configure(root, settings);
        return settings;
    }

    public static CodexServiceSettings Enable(PrivateNodeRoot root, string model, string planDigest)
        => throw CodexServiceProfile.Unavailable();

    public static void Revoke(PrivateNodeRoot root)
    {
        // Call approvals are revoked first, then every unrevoked standing permission for the
        // text-organize service; the stored exposure and settings are not touched here.
        new NodeWorkStore(root, payments: FakePaymentScenario.Authorized).RevokeAllCodexCalls();
        var access = new NodeAccessStore(root);
        foreach (var permission in access.ListStandingPermissions().Where(p =>
                     p.ServiceId == "text.organize.v1" && !p.Revoked))
            access.RevokeStandingPermission(permission.PermissionId);
    }
}

public sealed record ProviderCodexLogin(string LoginId, string VerificationUrl, string UserCode);

public sealed record ProviderCodexModel(string Model, string DisplayName, bool IsDefault);

[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class ProviderCodexSession : IAsyncDisposable
{
    private readonly CodexAppServerTransport transport;

    private ProviderCodexSession(CodexAppServerTransport transport) => this.transport = transport;

    public static async Task<ProviderCodexSession> OpenAsync(PrivateNodeRoot root, string planDigest,
        CancellationToken token)
        => new(await CodexAppServerTransport.CreateProviderAsync(root, planDigest, token));

    public static async Task<ProviderCodexSession> OpenNativeAsync(PrivateNodeRoot root,
        string executable, CancellationToken token)
        => new(await CodexAppServerTransport.CreateNativeAsync(root, executable, token));

    public async Task<bool> IsLoggedInAsync(CancellationToken token)
    {
        var result = await transport.RequestAsync(
            "account/read", new { refreshToken = false }, _ => Task.CompletedTask, token);
        // Logged in only when the reply has an account object whose type is exactly chatgpt; a
        // missing or non-object account yields false.
        return result.TryGetProperty("account", out var account)
            && account.ValueKind == System.Text.Json.JsonValueKind.Object
            && account.TryGetProperty("type", out var type)
            && type.GetString() == "chatgpt";
    }

    public async Task<ProviderCodexLogin> BeginLoginAsync(CancellationToken token)
    {
        var result = await transport.RequestAsync(
            "account/login/start", new { type = "chatgptDeviceCode" }, _ => Task.CompletedTask, token);
        var loginId = result.GetProperty("loginId").GetString();
        var verificationUrl = result.GetProperty("verificationUrl").GetString();
        var userCode = result.GetProperty("userCode").GetString();
        // Accepted only if the login id passes the identifier check, the user code is 1 to 32
        // characters, and the verification address is absolute https on the expected host and path
        // with no user info; anything else faults.
        if (!OpenAiResponsesCodec.Identifier(loginId, 200) || userCode is null
            || userCode.Length is < 1 or > 32
            || !Uri.TryCreate(verificationUrl, UriKind.Absolute, out var uri)
            || uri.Scheme != Uri.UriSchemeHttps || uri.Host != "auth.openai.com"
            || uri.UserInfo.Length > 0 || uri.AbsolutePath != "/codex/device")
            throw CodexAppServerTransport.Fault("codex_login_response_invalid");
        // The parsed address is returned in normalized absolute form rather than as the raw
        // string.
        return new ProviderCodexLogin(loginId!, uri.AbsoluteUri, userCode);
    }

    public async Task WaitForLoginAsync(string loginId, CancellationToken token)
    {
        // Messages are read until the handler returns true; other methods and completions for a
        // different login id are skipped.
        await transport.ReceiveUntilAsync(message =>
        {
            if (!message.TryGetProperty("method", out var method)
                || method.GetString() != "account/login/completed")
                return Task.FromResult(false);
            var parameters = message.GetProperty("params");
            if (parameters.GetProperty("loginId").GetString() != loginId)
                return Task.FromResult(false);
            // A completion that reports failure throws out of the wait instead of ending it
            // normally.
            if (!parameters.GetProperty("success").GetBoolean())
                throw CodexAppServerTransport.Fault("codex_login_failed");
            return Task.FromResult(true);
        }, token);
        // A successful completion is still confirmed by a fresh account read before returning.
        if (!await IsLoggedInAsync(token))
            throw CodexAppServerTransport.Fault("codex_login_unverified");
    }

    public async Task CancelLoginAsync(string loginId, CancellationToken token)
        => await transport.RequestAsync(
            "account/login/cancel", new { loginId }, _ => Task.CompletedTask, token);

    public async Task<IReadOnlyList<ProviderCodexModel>> ModelsAsync(CancellationToken token)
    {
        // Listing requires a verified login first.
        if (!await IsLoggedInAsync(token))
            throw CodexAppServerTransport.Fault("codex_login_required");
        var result = await transport.RequestAsync("model/list",
            new { includeHidden = false, limit = 100 }, _ => Task.CompletedTask, token);
        var models = new List<ProviderCodexModel>();
        foreach (var item in result.GetProperty("data").EnumerateArray())
        {
            var model = item.GetProperty("model").GetString();
            // Entries with an invalid id, or flagged hidden even though hidden ones were not
            // requested, are dropped; a null display name falls back to the model id.
            if (!OpenAiResponsesCodec.Identifier(model, 100) || item.GetProperty("hidden").GetBoolean())
                continue;
            models.Add(new ProviderCodexModel(model!,
                item.GetProperty("displayName").GetString() ?? model!,
                item.GetProperty("isDefault").GetBoolean()));
        }
        // An empty list after filtering is treated as a fault rather than returned.
        if (models.Count == 0)
            throw CodexAppServerTransport.Fault("codex_model_unavailable");
        return models;
    }

    /// <summary>
    /// Disposing the session disposes the single transport it owns.
    /// </summary>
    public ValueTask DisposeAsync() => transport.DisposeAsync();
}
