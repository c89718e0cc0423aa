namespace CalbeNix.Fixture;
using System.Text.Json;

public static partial class FixtureTable
{
    /// <summary>
    /// The input is a UTF-8 JSON array of 1 to 10,000 objects; each object holds exactly the
    /// agreed columns, in any order, with string values only.
    /// </summary>
    public static TableData ValidateInput(byte[] input, TableParameters parameters)
    {
        var columns = ValidateParameters(parameters);
        if (input is null || input.Length is < 1 or > MaximumInputBytes || HasBom(input)) throw Unsupported();
        JsonDocument document;
        // Depth 2 is the array and its row objects; anything nested deeper is refused by the parser.
        try { document = JsonDocument.Parse(input, new JsonDocumentOptions { MaxDepth = 2 }); }
        catch (JsonException) { throw Unsupported(); }
        using (document)
        {
            var table = document.RootElement;
            if (table.ValueKind != JsonValueKind.Array || table.GetArrayLength() is < 1 or > MaximumRows) throw Unsupported();
            var rows = new List<string[]>();
            foreach (var item in table.EnumerateArray())
            {
                if (item.ValueKind != JsonValueKind.Object) throw Unsupported();
                var row = new string[columns.Length];
                var count = 0;
                foreach (var property in item.EnumerateObject())
                {
                    // A repeated or unknown name, or a value that is not a string, is refused.
                    var index = Array.IndexOf(columns, property.Name);
                    if (index < 0 || row[index] is not null || property.Value.ValueKind != JsonValueKind.String) throw Unsupported();
                    string value;
                    try { value = property.Value.GetString()!; }
                    catch (InvalidOperationException) { throw Unsupported(); }
                    ValidateString(value, false);
                    row[index] = value;
                    count++;
                }
                if (count != columns.Length) throw Unsupported();
                rows.Add(row);
            }
            return new TableData(columns, rows);
        }
    }
}
