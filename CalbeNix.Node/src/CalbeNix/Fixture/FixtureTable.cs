/*
 * Validates table input against requested columns, writes it as CSV with every field quoted, and
 * verifies a supplied CSV against the expected table. Convert runs ValidateInput and then
 * WriteCsv. Verify derives the expected table from the same input and parses the candidate with a
 * strict parser that accepts only the shape WriteCsv emits: quoted fields, comma separators, CRLF
 * after every record, no BOM. The size, field, row and column limits are shared by the writer and
 * the parser.
 */
namespace CalbeNix.Fixture;
using System.Text;
using System.Text.Json;

public static partial class FixtureTable
{
    /// <summary>
    /// Field limits are counted in UTF-8 bytes, not characters.
    /// </summary>
    public const int MaximumInputBytes = 1024 * 1024, MaximumOutputBytes = 2 * 1024 * 1024, MaximumFieldBytes = 16 * 1024, MaximumRows = 10000, MaximumColumns = 50;
    public const string VerifierId = "table.csv.v1", VerifierVersion = "1";
    /// <summary>
    /// The encoder writes no BOM and throws on invalid data, so bad bytes surface as
    /// DecoderFallbackException and lone surrogates as EncoderFallbackException.
    /// </summary>
    static readonly UTF8Encoding Utf8 = new(false, true);

    public static byte[] Convert(byte[] input, TableParameters parameters) => WriteCsv(ValidateInput(input, parameters));
    public static byte[] WriteCsv(TableData data)
    {
        if (data is null) throw Unsupported();
        using var output = new MemoryStream();
        // The limit is checked before every write, so a too-large table fails with output_limit
        // instead of producing a truncated file.
        void WriteText(string text)
        {
            var length = Utf8.GetByteCount(text);
            if (output.Length + length > MaximumOutputBytes) throw new FixtureTableException("output_limit");
            output.Write(Utf8.GetBytes(text));
        }
        // Each field is quoted and inner quotes are doubled; for example, fields a and b"c become
        // "a","b""c" followed by CRLF.
        void WriteRecord(IReadOnlyList<string> fields)
        {
            for (var i = 0; i < fields.Count; i++)
            {
                if (i > 0) WriteText(",");
                WriteText("\"");
                WriteText(fields[i].Replace("\"", "\"\"", StringComparison.Ordinal));
                WriteText("\"");
            }
            WriteText("\r\n");
        }
        WriteRecord(data.Columns);
        foreach (var row in data.Rows) WriteRecord(row);
        return output.ToArray();
    }

    internal static TableVerificationResult Result(bool passed, params string[] reasons) => new(VerifierId, VerifierVersion, passed, Array.AsReadOnly(reasons));

    public static TableVerificationResult Verify(byte[] input, TableParameters parameters, byte[]? csv)
    {
        TableData expected;
        try { expected = ValidateInput(input, parameters); }
        catch (FixtureTableException) { return Result(false, "input_unsupported"); }
        // Input is validated first, so a bad input reports input_unsupported even when the CSV is
        // also bad.
        if (csv is null || csv.Length is < 1 or > MaximumOutputBytes) return Result(false, "csv_size_invalid");
        // The BOM is rejected explicitly because decoding would keep it as a U+FEFF character at
        // the start of the first field.
        if (HasBom(csv)) return Result(false, "csv_invalid_utf8");
        List<string[]> actual;
        try { actual = ParseActualCsv(Utf8.GetString(csv)); }
        catch (DecoderFallbackException) { return Result(false, "csv_invalid_utf8"); }
        catch (FixtureTableException error) { return Result(false, error.Code); }
        // The set reports each mismatch kind once, however many cells differ. Sorting it ordinally
        // makes the reason list deterministic.
        var reasons = new HashSet<string>(StringComparer.Ordinal);
        if (actual.Count < 1) return Result(false, "csv_missing_header");
        if (!actual[0].SequenceEqual(expected.Columns, StringComparer.Ordinal)) reasons.Add("header_mismatch");
        if (actual.Count - 1 != expected.Rows.Count) reasons.Add("record_count_mismatch");
        // Only rows present on both sides are compared; missing or extra rows are already reported
        // as record_count_mismatch.
        for (var r = 0; r < Math.Min(actual.Count - 1, expected.Rows.Count); r++)
        {
            if (actual[r + 1].Length != expected.Columns.Count) reasons.Add("column_count_mismatch");
            else for (var c = 0; c < expected.Columns.Count; c++)
                if (!string.Equals(actual[r + 1][c], expected.Rows[r][c], StringComparison.Ordinal)) reasons.Add("cell_value_mismatch");
        }
        return new TableVerificationResult(VerifierId, VerifierVersion, reasons.Count == 0, Array.AsReadOnly(reasons.Order(StringComparer.Ordinal).ToArray()));
    }

    /// <summary>
    /// Requires the "reject" formula policy and 1 to 50 ordinally distinct column names. The array
    /// is cloned so later edits to the caller's array cannot change the validated columns.
    /// </summary>
    static string[] ValidateParameters(TableParameters parameters)
    {
        if (parameters is null || parameters.FormulaPolicy != "reject" || parameters.Columns is null || parameters.Columns.Length is < 1 or > MaximumColumns) throw Unsupported();
        var columns = (string[])parameters.Columns.Clone();
        if (columns.Distinct(StringComparer.Ordinal).Count() != columns.Length) throw Unsupported();
        foreach (var column in columns) ValidateString(column, true);
        return columns;
    }
    static void ValidateString(string value, bool header)
    {
        if (value is null) throw Unsupported();
        try
        {
            // Header names must have 1 to 128 runes, and every value is limited to 16 KiB of
            // UTF-8. A lone surrogate makes the byte count throw, which is mapped to
            // input_unsupported.
            if (Utf8.GetByteCount(value) > MaximumFieldBytes || (header && (value.EnumerateRunes().Count() is < 1 or > 128))) throw Unsupported();
        }
        catch (EncoderFallbackException) { throw Unsupported(); }
        if (value.Length > 0 && (value[0] == '\t' || value[0] == '\r')) throw Unsupported();
        var trimmed = value.AsSpan().TrimStart();
        // Leading whitespace is skipped before the check, so " =SUM(A1)" is rejected just like
        // "=SUM(A1)".
        if (!trimmed.IsEmpty && trimmed[0] is '+' or '-' or '=' or '@') throw Unsupported();
    }

    public static IReadOnlyList<string[]> ParseCsvArtifact(byte[] csv)
    {
        if (csv is null || csv.Length is < 1 or > MaximumOutputBytes || HasBom(csv)) throw CsvInvalid();
        try { return ParseActualCsv(Utf8.GetString(csv)); }
        catch (DecoderFallbackException) { throw CsvInvalid(); }
    }
    /// <summary>
    /// Every field must be quoted and every record, including the last, must end with CRLF; any
    /// other shape throws csv_invalid_format.
    /// </summary>
    static List<string[]> ParseActualCsv(string text)
    {
        var records = new List<string[]>();
        var position = 0;
        while (position < text.Length)
        {
            var fields = new List<string>();
            var rowComplete = false;
            while (!rowComplete)
            {
                if (position >= text.Length || text[position++] != '"') throw CsvInvalid();
                var field = new StringBuilder();
                var closed = false;
                while (position < text.Length)
                {
                    var ch = text[position++];
                    // This character count is only an early stop; the exact UTF-8 byte limit is
                    // enforced after the field closes.
                    if (ch != '"') { field.Append(ch); if (field.Length > MaximumFieldBytes) throw CsvInvalid(); continue; }
                    // A doubled quote inside a field stands for one literal quote and does not
                    // close the field.
                    if (position < text.Length && text[position] == '"') { field.Append('"'); position++; continue; }
                    closed = true; break;
                }
                if (!closed || Utf8.GetByteCount(field.ToString()) > MaximumFieldBytes) throw CsvInvalid();
                // Text must follow a closing quote, so a file without a final CRLF is rejected
                // here.
                fields.Add(field.ToString()); if (fields.Count > MaximumColumns || position >= text.Length) throw CsvInvalid();
                if (text[position] == ',') position++;
                else
                {
                    if (text[position] != '\r' || position + 1 >= text.Length || text[position + 1] != '\n') throw CsvInvalid();
                    position += 2; rowComplete = true;
                }
            }
            // 10001 allows MaximumRows data records plus the header.
            records.Add(fields.ToArray()); if (records.Count > 10001) throw CsvInvalid();
        }
        return records;
    }
    /// <summary>
    /// EF BB BF is the UTF-8 byte order mark.
    /// </summary>
    static bool HasBom(byte[] bytes) => bytes.Length >= 3 && bytes[0] == 0xef && bytes[1] == 0xbb && bytes[2] == 0xbf;
    static FixtureTableException Unsupported() => new("input_unsupported");
    static FixtureTableException CsvInvalid() => new("csv_invalid_format");
}
