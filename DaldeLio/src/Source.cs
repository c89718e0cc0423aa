/*
 * Declares immutable records for a content backfill: the limits of a run and each object revision
 * it targets.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.IO.Compression;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.HttpOverrides;
using Microsoft.AspNetCore.Antiforgery;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.FileProviders;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.DataProtection;
using System.Security.Cryptography.X509Certificates;
using System.Net.Mail;
using System.Net.Http;
using System.Text.Json.Nodes;
using System.Threading.RateLimiting;

namespace DaldeLio;
/// <summary>
/// Optional parts default to all media, all risk, 10000 items and no selection. Record equality
/// compares the three arrays by reference, not by contents.
/// </summary>
public sealed record ContentBackfillScope(string PolicyVersion, string[] Kinds, string[] Categories, string[] Languages, string Media = "all", int MaxItems = 10000, string Risk = "all", ContentBackfillSelection? Selection = null);
/// <summary>
/// Pairs one object revision with the content hash expected for it; PreviousOutcome may be null.
/// </summary>
public sealed record ContentBackfillTarget(string Kind, string ObjectId, int Revision, string ExpectedContentHash, string? PreviousOutcome);
