/*
 * Value types for the fixed table fixture: table parameters, a verifier result, an exception that
 * carries a rejection code, and an immutable table snapshot.
 */
using System.Collections.ObjectModel;

namespace CalbeNix.Fixture;

public sealed record TableParameters(string[] Columns, string FormulaPolicy);
public sealed record TableVerificationResult(string VerifierId, string Version, bool Passed, IReadOnlyList<string> Reasons);

public sealed class FixtureTableException(string code) : Exception("The fixed table fixture rejected this input or artifact.")
{
    public string Code { get; } = code;
}

public sealed class TableData
{
    public IReadOnlyList<string> Columns { get; }
    public IReadOnlyList<IReadOnlyList<string>> Rows { get; }

    /// <summary>
    /// Clones the column array and every row before wrapping them, so later changes to the caller's
    /// arrays or list never show through Columns or Rows.
    /// </summary>
    internal TableData(string[] columns, List<string[]> rows)
    {
        Columns = Array.AsReadOnly((string[])columns.Clone());
        Rows = new ReadOnlyCollection<IReadOnlyList<string>>(rows.Select(row =>
            (IReadOnlyList<string>)Array.AsReadOnly((string[])row.Clone())).ToList());
    }
}
