/*
 * Defines record shapes for legacy tables (columns, keys, rows) and versioned resource identities.
 */
using System.Text.Json;
namespace DaldeLio;
public sealed record ProgrammaticLegacyTable(string Name, string[] Columns, string[] Keys, Dictionary<string, string> Rows);
public sealed record ProgrammaticLegacyIdentity(string ResourceId, int Version, string[] DocumentUrls);
