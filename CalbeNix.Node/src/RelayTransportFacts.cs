/*
 * Immutable outcome of one relay transport check: origin and route probed, when, whether HTTPS
 * answered and with which status, the stage reached, and the failure causes.
 */
using System.Runtime.Versioning;
using System.Security.Cryptography.X509Certificates;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Win32;

namespace CalbeNix.Node;

public sealed record RelayTransportFacts(
    string Origin,
    string Route,
    DateTimeOffset CheckedAt,
    bool HttpsResponseReceived,
    int? HttpStatus,
    bool ExpectedDirectoryHealth,
    string? WebsiteVersion,
    string Stage,
    ConnectionExceptionCause[] Causes,
    bool AuthenticatedRelaySession = false
);
