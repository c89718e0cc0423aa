/*
 * Provides a frequency-count service over exactly one table column, built on the fixture service
 * and FixtureTable. SupportsParameters narrows the shared fixture check to a single column, and
 * CreateTerms rewrites the fixture quote with this service's ids and one verification check. Count
 * and Verify both start with ValidateInput, so they accept and reject the same inputs. Count
 * writes a header plus one quoted value,count record per distinct value, in ordinal order. Verify
 * recomputes the counts in that same order and compares them with a parsed CSV.
 */
namespace CalbeNix.Node;
using CalbeNix.Fixture;
using System.Globalization;
using System.Text;
using System.Text.Json;

public static class AggregateServiceDefinition
{
 public const string ServiceId = "fixture.table.count.v1";
 public const string Action = "count";
 public const string VerifierId = "table.count.v1";
 public static bool SupportsParameters(TransformParameters parameters)=>FixtureServiceDefinition.SupportsParameters(parameters)&&parameters.Columns.Length==1;
 public static QuoteTerms CreateTerms(string id,ObjectMetadata input,QuoteRequest request,string ownerId,string nodeId,string buyerId,DateTimeOffset clock)
 {
  var terms=FixtureServiceDefinition.CreateTerms(id,input,request,ownerId,nodeId,buyerId,clock);
  // The `with` copies keep every other field of the fixture terms and of its policy. Only the
  // service id, action, policy id, acceptance statement and check list are replaced.
  return terms with{ServiceId=ServiceId,Action=Action,VerificationPolicy=terms.VerificationPolicy with{PolicyId=ServiceId,AcceptanceStatement="按原输入逐值统计频数并核对分组和次数；仅提供方报告，不代替买方确认。",Checks=[new("frequency-content",true,VerifierId,"1",JsonSerializer.SerializeToElement(new{encoding="utf-8",formulaPolicy="reject"}))]}};
 }
 /// <summary>
 /// The fixture report-term check runs first, so its errors take precedence over the one-column
 /// rule.
 /// </summary>
 public static void ValidateExecutionTerms(QuoteTerms terms){FixtureServiceDefinition.ValidateReportTerms(terms,ServiceId,Action,VerifierId);if(!SupportsParameters(terms.Parameters))throw new NodeFault(422,"unsupported_execution_terms","频数工具只接受一个明确列。 ",false,"修正请求后再试。",null);}
 public static TableData ValidateInput(byte[] input,TransformParameters parameters){if(!SupportsParameters(parameters))throw new FixtureTableException("input_unsupported");return FixtureTable.ValidateInput(input,new TableParameters(parameters.Columns,parameters.FormulaPolicy));}
 public static byte[] Count(byte[] input,TransformParameters parameters)
 {
  // row[0] is the value in the single requested column. Ordinal grouping and sorting keep the
  // output order independent of culture, which is the order Verify's SortedDictionary expects.
  var data=ValidateInput(input,parameters);var grouped=data.Rows.GroupBy(row=>row[0],StringComparer.Ordinal).OrderBy(g=>g.Key,StringComparer.Ordinal);using var output=new MemoryStream();
  // The 2 MiB cap is checked before each write, so output never exceeds it. For example, value a"b
  // with count 3 becomes "a""b","3" followed by CRLF.
  void Row(string value,string count){var bytes=Encoding.UTF8.GetBytes("\""+value.Replace("\"","\"\"",StringComparison.Ordinal)+"\",\""+count+"\"\r\n");if(output.Length+bytes.Length>2*1024*1024)throw new FixtureTableException("output_limit");output.Write(bytes);}
  // The header is the column name and "count". For example, rows x, y, x produce the header, then
  // "x","2", then "y","1".
  Row(parameters.Columns[0],Action);foreach(var g in grouped)Row(g.Key,g.Count().ToString(CultureInfo.InvariantCulture));return output.ToArray();
 }
 public static TableVerificationResult Verify(byte[] input,TransformParameters parameters,byte[]? csv)
 {
  TableVerificationResult Result(bool passed,string reason)=>new(VerifierId,"1",passed,passed?Array.Empty<string>():[reason]);
  // The expected count + 1 allows for the header row, and that size check ensures the loop never
  // indexes past actual. Any FixtureTableException from the input or the CSV becomes a single
  // invalid-input reason.
  try{var data=ValidateInput(input,parameters);var expected=new SortedDictionary<string,long>(StringComparer.Ordinal);foreach(var row in data.Rows)expected[row[0]]=expected.GetValueOrDefault(row[0])+1;var actual=FixtureTable.ParseCsvArtifact(csv);if(actual.Count!=expected.Count+1||!actual[0].SequenceEqual([parameters.Columns[0],Action],StringComparer.Ordinal))return Result(false,"frequency_shape_mismatch");var offset=1;foreach(var e in expected){var r=actual[offset++];if(r.Length!=2||r[0]!=e.Key||r[1]!=e.Value.ToString(CultureInfo.InvariantCulture))return Result(false,"frequency_value_mismatch");}return Result(true,"");}catch(FixtureTableException){return Result(false,"frequency_input_or_csv_invalid");}
 }
}
