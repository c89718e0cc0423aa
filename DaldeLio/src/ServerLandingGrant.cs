/*
 * Defines one immutable value that bundles identifier, digest, limit, time and transport fields
 * for a grant, and uses System.Text.Json attributes to control how its two optional deadlines are
 * serialized.
 */
using System.IO.Compression;
using System.Collections.Concurrent;
using System.Buffers;
using System.Formats.Tar;
using System.Net.Http.Headers;
using System.Net.Mime;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Claims;
using System.Security.Principal;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Antiforgery;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.HttpOverrides;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.AspNetCore.Diagnostics;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Extensions.FileProviders;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Hosting.WindowsServices;
using Microsoft.Net.Http.Headers;
using System.Threading.RateLimiting;

namespace DaldeLio;

/// <summary>
/// Being a positional record, it compares equal field by field using each member's own Equals, and
/// its properties are init-only, so a changed grant is made with a with expression.
/// StartDeadlineUtc and ReceiptDeadlineUtc default to null and are left out of the JSON when unset.
/// When JSON without them is read back, the parameter defaults make them null again.
/// </summary>
public sealed record ServerLandingGrant(
    string SchemaVersion,
    string GrantId,
    string RunId,
    int RequestOrdinal,
    string Url,
    string ProfileId,
    string SourceVersion,
    string ParentReceiptSha256,
    string DiagnosticReceiptSha256,
    string ArtifactManifestSha256,
    string EnvironmentSha256,
    string ExpectedSid,
    string ExpectedMachine,
    string RemoteRoot,
    string DirectorySha256,
    string FrozenPlanSha256,
    int Generation,
    DateTimeOffset IssuedAtUtc,
    DateTimeOffset ExpiresAtUtc,
    int MaximumBytes,
    int MaximumRequests,
    bool FollowRedirects,
    string Transport,
    ServerTrialClock Clock,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    DateTimeOffset? StartDeadlineUtc = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    DateTimeOffset? ReceiptDeadlineUtc = null);
