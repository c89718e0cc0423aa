/*
 * Builds a ProgrammaticRuntime only around a transport that reports itself offline, and answers a
 * preflight check for a configuration without building anything. CreateGuarded and
 * CreateGuardedFixture both pass through AssembleOffline, which validates the configuration, asks
 * the factory for a transport, and rejects the transport unless it is offline. Only then does the
 * private constructor wire Catalog, Frontier and Runner together over the same configuration.
 * Preflight checks the transport name first and reports a blocked status unless every offline
 * condition holds.
 */
using System;
using System.Collections.Concurrent;
using System.Data.Common;
using System.IO.Compression;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Encodings.Web;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.HttpOverrides;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.Extensions.Hosting.WindowsServices;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Primitives;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace DaldeLio;

public sealed record ProgrammaticAssemblyStatus(
    bool CanStart,
    string Status,
    string Mode,
    string Transport,
    bool NetworkEnabled,
    string[] MissingCode,
    string[] MissingAuthorization,
    string[] MissingDeployment);

public sealed class ProgrammaticRuntime
{
    public ProgrammaticCatalog Catalog { get; }
    public ProgrammaticFrontier Frontier { get; }
    public ProgrammaticRunner Runner { get; }
    public IProgrammaticTransport Transport { get; }

    /// <summary>
    /// Private, so every instance has passed the checks in AssembleOffline; Catalog is built first
    /// because Frontier and Runner both take it, and only Runner gets the transport.
    /// </summary>
    private ProgrammaticRuntime(ProgrammaticRunConfig config, IProgrammaticTransport transport)
    {
        Transport = transport;
        Catalog = new ProgrammaticCatalog(config);
        Frontier = new ProgrammaticFrontier(Catalog, config);
        Runner = new ProgrammaticRunner(Catalog, config, transport);
    }

    public static ProgrammaticHttpTransport CreateDefaultHttpTransport() => new();

    public static ProgrammaticRuntime AssembleOffline(ProgrammaticRunConfig config, Func<IProgrammaticTransport> factory)
    {
        // Validation runs before the factory, so an invalid configuration fails without a
        // transport ever being created.
        config.Validate();
        var transport = factory();
        // The check looks at the instance the factory actually returned, so any transport that is
        // not offline throws here and no runtime is built.
        if (!transport.IsOffline)
            throw new ProgrammaticPolicyException("offline_transport_required");
        return new ProgrammaticRuntime(config, transport);
    }

    public static ProgrammaticRuntime CreateGuarded(ProgrammaticRunConfig config)
        => AssembleOffline(config, CreateDefaultHttpTransport);

    /// <summary>
    /// A Func returning ProgrammaticHttpTransport can be passed where
    /// Func&lt;IProgrammaticTransport&gt; is expected because Func is covariant in its result type.
    /// </summary>
    internal static ProgrammaticRuntime CreateGuardedFixture(ProgrammaticRunConfig config, Func<ProgrammaticHttpTransport> fixtureFactory)
        => AssembleOffline(config, fixtureFactory);

    public static ProgrammaticAssemblyStatus Preflight(ProgrammaticRunConfig config, string transport = "fixture_manifest")
    {
        // Unknown transport names throw before the configuration is looked at.
        if (transport is not ("fixture_manifest" or "guarded_http"))
            throw new ProgrammaticPolicyException("unknown_programmatic_transport");
        // Any one failing condition gives the blocked status. For example, mode offline_fixture
        // with budget offline_only but transport guarded_http is still blocked. This path skips
        // Validate, so a blocked status can come back even for an invalid configuration.
        if (config.Mode != "offline_fixture" || config.BudgetStatus != "offline_only" || transport == "guarded_http")
            return new ProgrammaticAssemblyStatus(
                false,
                "online_binding_missing",
                config.Mode,
                transport,
                false,
                new[] {
                    "The fixed scheduled batch and legacy baseline/delta import adapters are implemented and fixture verified. This offline CLI does not activate a real target or production authority.",
                    "This main CLI retains its offline-only factory. Real batch dispatch is a separate fixed ServerLandingTrialEntry command requiring native identity and protected Control binding." },
                new[] { "New budget and exact execution entry/method/time, transfer, deployment and rollback approval are absent." },
                new[] { "No batch candidate has been installed or live verified. Existing remote commands, keys, Task limits and deployments are unchanged." });
        // Only the ready path validates, and it throws rather than returning a status when
        // validation fails.
        config.Validate();
        return new ProgrammaticAssemblyStatus(true, "offline_configuration_only", config.Mode, transport, false, Array.Empty<string>(), Array.Empty<string>(), Array.Empty<string>());
    }
}
