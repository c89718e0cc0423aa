/*
 * Records a per-request relay verification in HttpContext.Items and later gates relay-served
 * operations against it. Mark stores the node root, the client service scope, the endpoint binding
 * and the automatic admission review. Enter pushes the binding and scope into the business context
 * and the automatic review into an AsyncLocal, and restores both on dispose. Query helpers derive
 * the service id, version, operator name and notice from the stored record, with fixed fallbacks
 * when there is none. Allows and Assert check a requested service against the scope and
 * re-validate it against the node, while AssertBusiness re-authenticates the token inside a store
 * transaction.
 */
using System.Security.Cryptography;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.Data.Sqlite;

namespace CalbeNix.Node;

[SupportedOSPlatform("windows")]
internal static class NodeRelayScope
{
    /// <summary>
    /// Key in HttpContext.Items; Active treats the key's mere presence as marking a relayed
    /// request.
    /// </summary>
    internal const string ContextKey = "PelnoRoVerifiedRelay";
    /// <summary>
    /// Carries the automatic review through the async flow started by Enter, so code without the
    /// HttpContext can read it through CurrentAutomaticScope.
    /// </summary>
    private static readonly AsyncLocal<AutomaticAdmissionReview?> automatic = new();

    internal static AutomaticAdmissionReview? CurrentAutomaticScope => automatic.Value;

    internal static void Mark(
        HttpContext context,
        PrivateNodeRoot root,
        ClientScopeReview? scope,
        EndpointBinding? binding = null,
        AutomaticAdmissionReview? automaticScope = null
    )
    {
        // A service scope and an automatic review exclude each other; supplying both is refused
        // with the standard 403 denial.
        if (scope is not null && automaticScope is not null)
            throw Denied();
        context.Items[ContextKey] = new VerifiedContext(root, scope, binding, automaticScope);
    }

    internal static IDisposable Enter(HttpContext context)
    {
        var verified = context.Items.TryGetValue(ContextKey, out var value)
            ? value as VerifiedContext
            : null;
        // Without a stored record, a null binding and a null scope are passed on and the automatic
        // slot is cleared.
        var business = NodeRelayBusinessContext.Enter(verified?.Binding, verified?.ServiceScope);
        // The prior AsyncLocal value is kept so that disposal restores it, even when Enter calls
        // nest.
        var previous = automatic.Value;
        automatic.Value = verified?.AutomaticScope;
        return new EnteredContext(business, previous);
    }

    /// <summary>
    /// Falls back to a fixed default origin when the request has no relay record or no endpoint
    /// binding.
    /// </summary>
    internal static string OperatorName(HttpContext context) =>
        context.Items.TryGetValue(ContextKey, out var value)
        && value is VerifiedContext verified
        && verified.Binding is not null
            ? NodeRelayOperators.BindingOrigin(verified.Binding)
            : "https://pelnoro.com";

    internal static bool Active(HttpContext context) => context.Items.ContainsKey(ContextKey);

    internal static ClientScopeReview? ServiceScope(HttpContext context) =>
        context.Items.TryGetValue(ContextKey, out var value) && value is VerifiedContext verified
            ? verified.ServiceScope
            : null;

    internal static AutomaticAdmissionReview? AutomaticScope(HttpContext context) =>
        context.Items.TryGetValue(ContextKey, out var value) && value is VerifiedContext verified
            ? verified.AutomaticScope
            : null;

    /// <summary>
    /// An automatic review takes precedence over a service scope; with neither, a fixed fixture id
    /// is reported, and ServiceVersion falls back to "1" the same way.
    /// </summary>
    internal static string ServiceId(HttpContext context) =>
        AutomaticScope(context)?.ServiceId
        ?? ServiceScope(context)?.ServiceId
        ?? "fixture.table.csv.v1";

    internal static string ServiceVersion(HttpContext context) =>
        AutomaticScope(context)?.ServiceVersion
        ?? ServiceScope(context)?.ServiceVersion
        ?? "1";

    /// <summary>
    /// Chooses the notice by the same precedence: automatic review, then service scope, then the
    /// plain relay text.
    /// </summary>
    internal static string ContentsNotice(HttpContext context)
    {
        if (AutomaticScope(context) is { } automaticScope)
            return "本轮经 "
                + OperatorName(context)
                + " 经营者转送，经营者可看到内容；只限机主明确批准的 "
                + automaticScope.ServiceId
                + " / "
                + automaticScope.ServiceVersion
                + "，客户共享本轮有限调用总量、文件上限和截止时间，不自动续期。";
        return ServiceScope(context) is { } bound
            ? "本轮经 "
              + OperatorName(context)
              + " 经营者转送，经营者可看到内容；只限已批准服务 "
              + bound.ServiceId
              + " / "
              + bound.ServiceVersion
              + " 的获准非敏感任务对象。连接不增加客户、模型或付款权限。"
            : "本轮经 "
              + OperatorName(context)
              + " 经营者转送，经营者可看到内容；仅使用自造、非敏感表格。";
    }

    internal static bool Allows(
        HttpContext context,
        string service,
        string? version = null,
        string? action = null
    )
    {
        // Requests never marked as relayed are not restricted here.
        if (!Active(context))
            return true;
        var scope = ServiceScope(context);
        var automaticScope = AutomaticScope(context);
        // The service must equal the effective id; version and action are compared only when the
        // caller supplies them, and the action only against a scope that is present.
        if (
            service != ServiceId(context)
            || (version is not null && version != ServiceVersion(context))
            || (scope is not null && action is not null && action != scope.Action)
            || (automaticScope is not null && action is not null && action != automaticScope.Action)
        )
            return false;
        if (automaticScope is not null)
        {
            // Reads the record directly, because Active only proved that the key exists; a value
            // of any other type denies.
            if (context.Items[ContextKey] is not VerifiedContext automaticVerified)
                return false;
            try
            {
                // Re-checks the automatic review against the node's access store on every call; a
                // NodeFault becomes false instead of propagating.
                new NodeAccessStore(automaticVerified.Root).AssertAutomaticReviewForRelay(
                    automaticScope,
                    true
                );
            }
            catch (NodeFault)
            {
                return false;
            }
        }
        if (scope is not null)
        {
            if (context.Items[ContextKey] is not VerifiedContext verifiedContext)
                return false;
            try
            {
                // The service scope is re-checked the same way through AssertConfigured.
                AssertConfigured(verifiedContext.Root, scope);
            }
            catch (NodeFault)
            {
                return false;
            }
        }
        return true;
    }

    internal static void Assert(
        HttpContext context,
        string service,
        string? version = null,
        string? action = null
    )
    {
        if (Active(context) && !Allows(context, service, version, action))
            throw Denied();
    }

    internal static void AssertConfigured(PrivateNodeRoot root, ClientScopeReview scope)
    {
        // The scope must belong to this node, must not have expired, and its stored digest must
        // equal the one recomputed from its fields.
        if (
            scope.NodeId != root.Identity.NodeId
            || scope.ExpiresAt <= DateTimeOffset.UtcNow
            || NodeWorkStore.ScopeReviewDigest(scope) != scope.ReviewDigest
        )
            throw Denied();
        var profile = NodeExecutionProfile.Load(root);
        // A missing profile gives null, which is not true, so it denies like a mismatch;
        // AssertReady runs only on a matching profile.
        if (profile?.MatchesRelayServiceScope(scope) != true)
            throw Denied();
        profile.AssertReady();
    }

    internal static void AssertPermissionFields(
        ClientScopeReview scope,
        StandingPermission policy,
        string principal,
        long epoch,
        DateTimeOffset now
    )
    {
        // Each identity and limit field must mirror the standing permission exactly, except
        // expiry, where the policy may outlast the scope. The policy needs a call left, and its
        // remaining calls may not exceed scope.RemainingCalls: MaximumCalls 10 and AcceptedCalls 7
        // leave 3, which passes when RemainingCalls is 3 or more and fails at 2.
        if (
            scope.ExpiresAt <= now
            || scope.ClientId != principal
            || scope.CredentialEpoch != epoch
            || policy.PrincipalId != principal
            || policy.PermissionId != scope.PermissionId
            || policy.ServiceId != scope.ServiceId
            || policy.ServiceVersion != scope.ServiceVersion
            || policy.Action != scope.Action
            || policy.ExposureId != scope.ExposureId
            || policy.ExposureDigest != scope.ExposureDigest
            || policy.Revoked
            || policy.ExpiresAt < scope.ExpiresAt
            || policy.MaximumCalls != scope.MaximumCalls
            || policy.MaximumInputBytes != scope.MaximumInputBytes
            || policy.AcceptedCalls >= policy.MaximumCalls
            || policy.MaximumCalls - policy.AcceptedCalls > scope.RemainingCalls
        )
            throw Denied();
    }

    internal static void AssertBusiness(
        HttpContext context,
        NodeAccessStore access,
        string token,
        string service,
        string version,
        string action,
        string? permissionId = null
    )
    {
        // The static scope check runs first, then a check against the token's principal inside one
        // transaction.
        Assert(context, service, version, action);
        if (AutomaticScope(context) is { } group)
            access.Transaction(
                (db, tx) =>
                {
                    var now = DateTimeOffset.UtcNow;
                    // Authentication and group matching share one transaction and one timestamp.
                    var principal = access.AuthenticateInTransaction(db, tx, token, now);
                    var matched = access.AssertAutomaticClientInTransaction(
                        db,
                        tx,
                        group,
                        principal,
                        now,
                        true,
                        permissionId
                    );
                    // The admission the principal matched must be for exactly the requested
                    // service, version and action.
                    if (
                        matched.ServiceId != service
                        || matched.ServiceVersion != version
                        || matched.Action != action
                    )
                        throw Denied();
                    return true;
                }
            );
        else if (ServiceScope(context) is { } scope)
        {
            // An explicit permission id must be the scope's own; the scope's id is what gets
            // looked up.
            if (permissionId is not null && permissionId != scope.PermissionId)
                throw Denied();
            access.Transaction(
                (db, tx) =>
                {
                    var now = DateTimeOffset.UtcNow;
                    var principal = access.AuthenticateInTransaction(db, tx, token, now);
                    var policy = access.CurrentStanding(
                        db,
                        tx,
                        scope.PermissionId,
                        principal.PrincipalId,
                        now,
                        true
                    );
                    // The principal's current credential epoch is compared, so a scope reviewed
                    // under another epoch is denied.
                    AssertPermissionFields(
                        scope,
                        policy,
                        principal.PrincipalId,
                        principal.CredentialEpoch,
                        now
                    );
                    return true;
                }
            );
        }
    }

    /// <summary>
    /// Without an automatic review there is nothing to check; with one, a missing record denies.
    /// </summary>
    internal static void AssertAutomaticIdentity(HttpContext context, string token)
    {
        if (AutomaticScope(context) is not { } group)
            return;
        if (context.Items[ContextKey] is not VerifiedContext verified)
            throw Denied();
        var access = new NodeAccessStore(verified.Root);
        access.Transaction(
            (db, tx) =>
            {
                var now = DateTimeOffset.UtcNow;
                var principal = access.AuthenticateInTransaction(db, tx, token, now);
                // Passes false and no permission id where AssertBusiness passes true, so only the
                // principal's membership in the group is confirmed.
                access.AssertAutomaticClientInTransaction(
                    db,
                    tx,
                    group,
                    principal,
                    now,
                    false,
                    null
                );
                return true;
            }
        );
    }

    internal static void AssertAutomaticInput(
        HttpContext context,
        NodeAccessStore access,
        string token,
        InputObjectRequest request
    )
    {
        if (AutomaticScope(context) is not { } group)
            return;
        // The input must fall under the group's own service, version and action before its size is
        // checked.
        AssertBusiness(
            context,
            access,
            token,
            group.ServiceId,
            group.ServiceVersion,
            group.Action
        );
        var encoded = request.ContentBase64;
        // Absent or empty content passes without a size check.
        if (encoded is null || encoded.Length == 0)
            return;
        // Estimates decoded size from Base64 length: every 4 characters give 3 bytes, less one per
        // trailing '=', so "QUJD" gives 3, "QUI=" gives 2 and "QQ==" gives 1; the 3L keeps the
        // product in long.
        long bytes =
            (encoded.Length / 4 * 3L)
            - (
                encoded.EndsWith("==", StringComparison.Ordinal)
                    ? 2
                    : encoded.EndsWith('=') ? 1 : 0
            );
        if (bytes > group.MaximumInputBytes)
            throw new NodeFault(
                413,
                "automatic_admission_input_limit",
                "输入超过本轮机主明确批准的文件上限。",
                false,
                "修正请求后再试。"
            );
    }

    /// <summary>
    /// Builds a new 403 fault on each call, shared by every denial in this class.
    /// </summary>
    internal static NodeFault Denied() =>
        new(
            403,
            "relay_service_scope_denied",
            "本轮连接没有批准此客户、服务版本或原有限权限范围。",
            false,
            "修正请求后再试。"
        );

    /// <summary>
    /// Holds what Mark verified for the request.
    /// </summary>
    private sealed record VerifiedContext(
        PrivateNodeRoot Root,
        ClientScopeReview? ServiceScope,
        EndpointBinding? Binding,
        AutomaticAdmissionReview? AutomaticScope
    );

    /// <summary>
    /// Dispose resets the AsyncLocal before disposing the business context, undoing Enter in
    /// reverse order.
    /// </summary>
    private sealed class EnteredContext(IDisposable business, AutomaticAdmissionReview? previous)
        : IDisposable
    {
        public void Dispose()
        {
            automatic.Value = previous;
            business.Dispose();
        }
    }
}
