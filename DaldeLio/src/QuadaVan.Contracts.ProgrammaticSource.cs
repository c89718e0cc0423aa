/*
 * Declares the records that describe one page read from a programmatic source.
 * ProgrammaticSourcePage carries the parsed records and link candidates, plus an optional next
 * URL, cursor, warnings and registry paging detail. ProgrammaticRegistryPage keeps the cursor
 * values in and out, a since marker, and counts of raw and skipped records.
 */
using System.Collections.Concurrent;
using System.Data.Common;
using System.IO.Compression;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Encodings.Web;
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

/// <summary>
/// SkippedRecords is a plain count stored beside SkippedSelectors. Nothing here ties the count to
/// the length of that array.
/// </summary>
public sealed record ProgrammaticRegistryPage(
    string Scope,
    string Since,
    string CursorIn,
    string CursorOut,
    string CursorState,
    bool PaginationKnown,
    string ObservedUpdatedAt,
    int RawRecords,
    int SkippedRecords,
    string[] SkippedSelectors);

/// <summary>
/// The optional members default to null rather than empty values, so readers must null-check
/// NextUrl, Cursor, Warnings and RegistryPage.
/// </summary>
public sealed record ProgrammaticSourcePage(
    ProgrammaticRecordParse[] Records,
    ProgrammaticLinkCandidate[] Links,
    string NextUrl = null,
    string Cursor = null,
    string[] Warnings = null,
    ProgrammaticRegistryPage RegistryPage = null);
