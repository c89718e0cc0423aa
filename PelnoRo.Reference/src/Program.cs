/*
 * Runs either a one-shot media management command or a loopback-only HTTP host for the table and
 * media reference endpoints, with the data root taken from --data-root in both modes. Host mode
 * reads the credential and keeps the controller acquired until Main exits. It also loads the
 * capacity limits and installs a middleware that screens every request and maps exceptions to JSON
 * errors. A background media refresh runs beside the server and is cancelled and awaited on
 * shutdown, before the credential bytes are wiped.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using PelnoRo.Reference;
using CalbeNix.Fixture;
using CalbeNix.Node;

public class Program
{
    static async Task Main(string[] args)
    {
        // The exact argument order --data-root PATH --media-manage selects command mode, and no
        // server starts.
        if (args.Length == 3 && args[0] == "--data-root" && args[2] == "--media-manage")
        {
            try { ReferenceMediaCommand.Run(args[1]); }
            catch (Exception error) when (error is MediaAccessFault or ReferenceMediaException or IOException or UnauthorizedAccessException)
            {
                // Fault types supply their own code, while IO and permission errors get a generic
                // one; exit code 2 marks failure.
                string code = error is MediaAccessFault fault ? fault.Code : error is ReferenceMediaException mediaError ? mediaError.Code : "media_operation_unavailable";
                Console.WriteLine(JsonSerializer.Serialize(new { error = code, affected = 0 }));
                Environment.ExitCode = 2;
            }
            return;
        }

        // Test mode needs four arguments with the fixed port pair plus the Test environment;
        // otherwise exactly two are required, and args[0] must be --data-root either way.
        bool testMode = args.Length == 4 && args[2] == "--test-listen-port" && args[3] == "18175" &&
                        Environment.GetEnvironmentVariable("DOTNET_ENVIRONMENT") == "Test";
        if ((args.Length != 2 && !testMode) || args[0] != "--data-root") throw new ArgumentException("Use --data-root PRIVATE_REFERENCE_ROOT");
        int listenPort = testMode ? 18175 : 18171;

        string root = ReferenceToolFiles.Open(args[1]);
        byte[] credential = ReferenceToolFiles.ReadCredential(root);
        using var controller = ReferenceToolFiles.AcquireController(root);
        // The policy file is optional: a null read falls back to ControlledLocal, but a JSON
        // document that is literally null throws.
        byte[]? capacityBytes = ReferenceToolFiles.ReadPinned(root, "reference-capacity.json", 4096);
        var capacityOptions = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
            UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
            RespectRequiredConstructorParameters = true
        };
        ReferenceCapacityLimits capacity = capacityBytes is null
            ? ReferenceCapacityLimits.ControlledLocal
            : JsonSerializer.Deserialize<ReferenceCapacityLimits>(capacityBytes, capacityOptions)
                  ?? throw new ReferenceCapacityException("reference_capacity_policy_invalid");
        // Validation applies equally to the built-in and loaded limits.
        capacity = ReferenceCapacityLimits.Validate(capacity);
        var jsonOptions = new JsonSerializerOptions {
            PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
            UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
            MaxDepth = 12
        };
        // Empty Args and cleared sources keep command line, environment and settings files from
        // reconfiguring the host.
        var builder = WebApplication.CreateSlimBuilder(new WebApplicationOptions { Args = Array.Empty<string>(), ContentRootPath = AppContext.BaseDirectory });
        builder.Configuration.Sources.Clear();
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(k =>
        {
            k.AddServerHeader = false;
            k.Limits.MaxRequestBodySize = 1_500_000;
            k.Listen(IPAddress.Loopback, listenPort);
        });

        var app = builder.Build();
        var media = new ReferenceMediaCatalog(root);
        app.Use(async (context, next) =>
        {
            context.Response.Headers.CacheControl = "no-store";
            IPAddress? remote = context.Connection.RemoteIpAddress;
            // Host must match exactly, so a request addressed as localhost:18171 gets 403 with no
            // body; any Origin header or query string is refused likewise.
            if (remote is null || !IPAddress.IsLoopback(remote) || context.Request.Host.ToString() != $"127.0.0.1:{listenPort}" ||
                context.Request.Headers.ContainsKey("Origin") || context.Request.QueryString.HasValue)
            {
                context.Response.StatusCode = StatusCodes.Status403Forbidden;
                return;
            }

            // Catch order matters: typed faults keep their status, capacity exhaustion is 429 and
            // non-retryable, and the filtered general catch gives 422, in media error shape only
            // under the media path.
            try { await next(context); }
            catch (MediaAccessFault error) { await ReferenceMediaApi.WriteError(context, error.Status, error.Code); }
            catch (ReferenceMediaException error) { await ReferenceMediaApi.WriteError(context, error.Status, error.Code); }
            catch (NodeFault error) { await ReferenceMediaApi.WriteError(context, error.Status, error.Code); }
            catch (ReferenceCapacityException error)
            {
                context.Response.StatusCode = StatusCodes.Status429TooManyRequests;
                await context.Response.WriteAsJsonAsync(new { error = error.Code, closed = true, retryable = false });
            }
            catch (Exception error) when (error is JsonException or FormatException or FixtureTableException or IOException or UnauthorizedAccessException)
            {
                if (context.Request.Path.StartsWithSegments("/reference/v1/media"))
                {
                    await ReferenceMediaApi.WriteError(context, StatusCodes.Status422UnprocessableEntity, "media_operation_unavailable");
                }
                else
                {
                    context.Response.StatusCode = StatusCodes.Status422UnprocessableEntity;
                    await context.Response.WriteAsJsonAsync(new { error = "reference_input_or_attempt_rejected" });
                }
            }
        });
        app.MapGet("/reference/v1/health", () => Results.Json(new {
            service = "PelnoRo independent table reference",
            @default = "explicit private credential only",
            externalListener = false
        }));
        ReferenceTableApi.Map(app, root, capacity,
            context => {
                // FixedTimeEquals returns false on a length mismatch, so a missing Bearer prefix
                // fails; the candidate bytes are zeroed whatever the outcome.
                if (context.Request.Headers.Authorization.Count != 1) return false;
                string header = context.Request.Headers.Authorization[0] ?? "";
                byte[] actual = Encoding.ASCII.GetBytes(header.StartsWith("Bearer ", StringComparison.Ordinal) ? header[7..] : "");
                try { return CryptographicOperations.FixedTimeEquals(credential, actual); }
                finally { CryptographicOperations.ZeroMemory(actual); }
            },
            (name, limit) => ReferenceToolFiles.ReadPinned(root, name, limit),
            (name, bytes) => ReferenceToolFiles.WriteNew(root, name, bytes));
        ReferenceMediaApi.Map(app, media, context => {
            if (context.Request.Headers.Authorization.Count != 1) return false;
            string header = context.Request.Headers.Authorization[0] ?? "";
            byte[] actual = Encoding.ASCII.GetBytes(header.StartsWith("Bearer ", StringComparison.Ordinal) ? header[7..] : "");
            try { return CryptographicOperations.FixedTimeEquals(credential, actual); }
            finally { CryptographicOperations.ZeroMemory(actual); }
        });
        using var mediaStop = CancellationTokenSource.CreateLinkedTokenSource(app.Lifetime.ApplicationStopping);
        Task mediaRefresh = ReferenceMediaApi.RunRefresh(media, mediaStop.Token);
        try { await app.RunAsync(); }
        finally
        {
            // Awaiting the cancelled refresh before zeroing ensures it stops running before the
            // credential is cleared.
            mediaStop.Cancel();
            try { await mediaRefresh; } catch (OperationCanceledException) { }
            CryptographicOperations.ZeroMemory(credential);
        }
    }
}
