/*
 * Holds the identifier of an authenticated node principal together with the credential epoch it
 * was authenticated under, as an immutable record with value equality.
 */
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.HttpOverrides;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.RateLimiting;
using System.Security.Cryptography;

namespace CalbeNix.Node;

internal sealed record AuthenticatedNodePrincipal(string PrincipalId, long CredentialEpoch);
