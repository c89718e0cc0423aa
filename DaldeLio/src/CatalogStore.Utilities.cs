/*
 * Shared static helpers for the partial CatalogStore class. They normalise text from callers and
 * JSON, read nullable columns and single rows from SQLite readers, and run small existence queries
 * against the schema and migration tables. They also reshape JSON trees: flattening category
 * arrays, copying selected fields into facts, and removing publication media keys. ReadDepthCard
 * writes a read_failure marker back onto the JSON object it reads, so a later call on that object
 * returns null at once.
 */
using Microsoft.Data.Sqlite;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace DaldeLio;

public sealed partial class CatalogStore
{
    /// <summary>
    /// Orders two timestamp strings, and text that cannot be parsed sorts after text that can:
    /// (bad, good) gives 1, (good, bad) gives -1, and (bad, bad) gives 0. Two parseable values
    /// compare as instants, so offsets are taken into account.
    /// </summary>
    internal static int CompareRecordedUtc(string a, string b)
    {
        bool ta = DateTimeOffset.TryParse(
            a,
            CultureInfo.InvariantCulture,
            DateTimeStyles.None,
            out DateTimeOffset da
        );
        bool tb = DateTimeOffset.TryParse(
            b,
            CultureInfo.InvariantCulture,
            DateTimeStyles.None,
            out DateTimeOffset db
        );
        if (!ta || !tb)
            return !ta ? (tb ? 1 : 0) : -1;
        return da.CompareTo(db);
    }

    internal static string? Category(string? value)
    {
        // Null, empty or whitespace-only input means no category filter, not an error.
        if (string.IsNullOrWhiteSpace(value))
            return null;
        var category = value.Trim();
        // The length limit applies after trimming, and any control character rejects the whole
        // value with a 400 fault.
        if (category.Length > 200 || category.Any(char.IsControl))
            throw Fault(
                "catalog_query_invalid",
                "Use bounded literal color, size or material conditions.",
                400
            );
        return category.ToLowerInvariant();
    }

    /// <summary>
    /// Flattens a string or an array nested to any depth into trimmed, lowercased entries. Blank
    /// strings and any other JSON kinds are skipped silently, so ["A", ["b", 3]] adds "a" and "b".
    /// </summary>
    private static void Category(JsonElement item, ICollection<string> categories)
    {
        if (
            item.ValueKind == JsonValueKind.String
            && !string.IsNullOrWhiteSpace(item.GetString())
        )
        {
            categories.Add(item.GetString()!.Trim().ToLowerInvariant());
        }
        else if (item.ValueKind == JsonValueKind.Array)
        {
            foreach (var part in item.EnumerateArray())
                Category(part, categories);
        }
    }

    /// <summary>
    /// True only for a JSON string node. Numbers, booleans, objects and arrays all give false.
    /// </summary>
    internal static bool LogicalName(JsonNode node) =>
        node is JsonValue value && value.TryGetValue(out string? name) && name is not null;

    internal static DeepCard? ReadDepthCard(JsonObject b, bool tolerant)
    {
        // A failure recorded by an earlier tolerant read short-circuits here, so the same object
        // is not parsed and rejected twice.
        if (b["read_failure"] is JsonObject)
            return null;
        try
        {
            return ReadDepthData(b);
        }
        catch (ApiFault ex)
            when (tolerant && ex.Code == "deep_scope_invalid")
        {
            // The failure is stored on b itself and keyed by its service_id and version, which
            // this path reads as a string and an int.
            b["read_failure"] = PublishedReadFailure(
                b["service_id"]!.GetValue<string>(),
                b["version"]!.GetValue<int>(),
                ex.Code,
                null
            );
            return null;
        }
    }

    /// <summary>
    /// Bounded, backtracking-free, case-insensitive match.
    /// </summary>
    internal static Match TextMatch(string text, string pattern)
    {
        // NonBacktracking keeps the matching time linear in the input length. The 250 ms timeout
        // still bounds a single call.
        return Regex.Match(
            text,
            pattern,
            RegexOptions.IgnoreCase
                | RegexOptions.CultureInvariant
                | RegexOptions.NonBacktracking,
            TimeSpan.FromMilliseconds(250)
        );
    }

    private static string? StringOrNull(int n, SqliteDataReader r)
    {
        if (!r.IsDBNull(n))
            return r.GetString(n);
        else
            return null;
    }

    internal static string? ValidStringKey(JsonObject value, string key)
    {
        if (value[key] is not JsonValue property || !property.TryGetValue(out string? id))
            return null;
        // Match.Success alone would accept an id that merely contains a valid run. A match as long
        // as the whole string must start at index 0 and cover every character.
        Match matched = Rules.IdRegex().Match(id);
        return matched.Success && matched.Length == id.Length ? id : null;
    }

    private static bool TableExists(string table, SqliteConnection db, SqliteTransaction? tx)
    {
        // sqlite_master holds one row per schema object, so any returned row means the table
        // exists.
        return Scalar(
                db,
                tx,
                "SELECT 1 FROM sqlite_master WHERE type='table' AND name=$t",
                ("$t", table)
            ) != null;
    }

    internal static string Bound(string s, int max)
    {
        // Cuts to the first max UTF-16 code units: Bound("abcdef", 3) gives "abc", and shorter
        // strings come back unchanged.
        return s.Length <= max ? s : s[..max];
    }

    internal static string? Style(string value)
    {
        // Several labels, including non-English ones, collapse to one canonical style key after
        // trimming and lowercasing. For example " Images " gives "images". Any label not listed
        // gives null.
        return value.Trim().ToLowerInvariant() switch
        {
            "images" or "image processing" or "图像与创作" or "图片处理" => "images",
            "开发与数据" or "development" => "development",
            "games" or "游戏与互动" => "games",
            "实体与人工" or "physical" => "physical",
            _ => null,
        };
    }

    private static void Facet(
        string name,
        string? raw,
        string[] fields,
        JsonObject facts
    )
    {
        if (raw is null)
            return;
        try
        {
            // A missing column value or JSON that is not an object adds no facet at all.
            if (
                JsonNode.Parse(raw) is not JsonObject parsed
            )
                return;
            JsonObject projection = new();
            foreach (var field in fields)
            {
                // A field that is absent and a field holding JSON null both read as null here, so
                // neither is copied.
                JsonNode? value = parsed[field];
                if (value is not null)
                    projection[field] = value.DeepClone();
            }
            facts[name] = projection;
        }
        catch (JsonException)
        {
            // Malformed JSON still records the facet, as the marker string "unreadable" in place
            // of an object.
            facts[name] = "unreadable";
        }
    }

    private static string? Text(int i, SqliteDataReader r)
    {
        if (!r.IsDBNull(i))
            return r.GetString(i);
        else
            return null;
    }

    private static LibraryOrganizationLease? Lease(
        string sql,
        (string, object?)[] values,
        SqliteConnection db,
        SqliteTransaction? tx
    )
    {
        // Only the first row is read. The columns must come in lease order, with column 5 holding
        // Unix milliseconds.
        using var c = Store.Cmd(db, sql, values);
        c.Transaction = tx;
        using var r = c.ExecuteReader();
        return r.Read()
            ? new(
                r.GetString(0),
                r.GetString(1),
                r.GetString(2),
                r.GetInt32(3),
                r.GetInt32(4),
                DateTimeOffset.FromUnixTimeMilliseconds(r.GetInt64(5)),
                r.GetString(6),
                r.GetString(7)
            )
            : null;
    }

    private static LibraryByteSnapshot Software(
        string state,
        string reason,
        string? metadataHash,
        int length = 0
    )
    {
        // Builds a snapshot that has no bytes, an empty second field and the given length, state
        // and reason.
        return new(null, "", length, state, reason, metadataHash);
    }

    internal static string? NullText(string? value)
    {
        // Blank becomes null. Any other value is trimmed and lowercased, so " Ab " gives "ab".
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim().ToLowerInvariant();
    }

    internal static string? ContentSource(JsonNode node)
    {
        // Unlike NullText, a non-blank id is returned as is, without trimming or lowercasing.
        return node is JsonValue source
                && source.TryGetValue(out string? sourceId)
                && !string.IsNullOrWhiteSpace(sourceId)
            ? sourceId
            : null;
    }

    private static void AddFilter(
        string name,
        object? value,
        string target,
        string message,
        List<(string, object?)> values,
        List<string> inquiries,
        List<string> messages
    )
    {
        // A null value adds nothing, which keeps the three lists the same length and aligned by
        // index for each filter that applies.
        if (value is null)
            return;
        values.Add((name, value));
        inquiries.Add(target + name);
        messages.Add(message + name);
    }

    private static void StripPublicationMedia(JsonNode? node, ref bool hidden)
    {
        if (node is JsonObject record)
        {
            // The keys are copied to an array first because removing from a JsonObject while
            // enumerating it would fail.
            foreach (var key in record.Select(property => property.Key).ToArray())
            {
                if (PublicationMediaField(key))
                {
                    // The hidden flag is only ever set to true, so the caller decides its starting
                    // value and can see whether anything anywhere in the tree was removed.
                    hidden = true;
                    record.Remove(key);
                }
                else
                {
                    // Keys that are not media are kept, and their values are searched recursively
                    // for nested media fields.
                    StripPublicationMedia(record[key], ref hidden);
                }
            }
            return;
        }
        if (node is JsonArray items)
        {
            foreach (var item in items)
                StripPublicationMedia(item, ref hidden);
        }
    }

    private static void CollectId(JsonNode? value, ICollection<string> ids)
    {
        // Empty strings are ignored, but whitespace-only ids are still collected.
        if (
            value is JsonValue item
            && item.TryGetValue(out string? id)
            && !string.IsNullOrEmpty(id)
        )
            ids.Add(id);
    }

    private static string? Attribute(string key, JsonObject body)
    {
        return body[key] is JsonValue item && item.TryGetValue(out string? value)
            ? value
            : null;
    }

    private static string? RowText(int i, SqliteDataReader row)
    {
        if (!row.IsDBNull(i))
            return row.GetString(i);
        else
            return null;
    }

    private static DateTimeOffset? Date(int i, SqliteDataReader row)
    {
        string? raw = RowText(i, row);
        // Non-null text that is not a valid date makes DateTimeOffset.Parse throw, unlike the null
        // column case.
        return raw is null
            ? null
            : DateTimeOffset.Parse(raw, CultureInfo.InvariantCulture);
    }

    private static bool Trusted(string? id, IEnumerable<CatalogSource> provenance)
    {
        // The id must match a listed source whose last check was not "unavailable". A null id or
        // an empty provenance list gives false.
        return id is not null
            && provenance.Any(source =>
                source.SourceId == id && source.LastCheckResult != "unavailable"
            );
    }

    private static bool IntentRevisionVisibilityMigrated(
        SqliteTransaction? tx,
        SqliteConnection db
    )
    {
        // The migration counts as applied only when its id has a row in intent_schema_migrations.
        return Scalar(
                db,
                tx,
                "SELECT 1 FROM intent_schema_migrations WHERE migration_id=$id",
                ("$id", IntentRevisionVisibilityMigration)
            ) != null;
    }

    private sealed record EvidenceDeclaration(
        CatalogAttributeEvidenceTarget Target,
        string CatalogHash,
        string SourceVersion,
        string DeclarationHash,
        bool Known
    );
    private sealed record EvidenceSource(CatalogEvidenceSourceRef Ref, string Type, string Hash);
    private sealed partial record EvidenceBody(
        EvidenceDeclaration Bound,
        EvidenceSource Source,
        string Outcome,
        string Method,
        DateTimeOffset ObservedAt,
        DateTimeOffset? ValidUntil,
        string State,
        string? Reason,
        int? CorrectsRevision,
        CatalogEvidenceCheck? Review
    );
}
