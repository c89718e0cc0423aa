/*
 * Acts as the node's fixed registry of four installed services and routes each per-service step to
 * that service's definition by exact, case-sensitive service id. Find and SupportsAction answer
 * whether an id, version and action are installed. The other members dispatch admission checks,
 * term creation, term validation, input validation, verification, record counting and result
 * naming to the matching definition or table helper. RecordCounts reuses ValidateInput and
 * ExpectedOutputRecords, so the input is checked before anything is counted.
 */
using System.Runtime.Versioning;
using CalbeNix.Fixture;

namespace CalbeNix.Node;

/// <summary>
/// Describes one installed service: its id, version and the actions it accepts.
/// </summary>
public sealed record InstalledServiceDescriptor(
    string ServiceId,
    string ServiceVersion,
    IReadOnlyList<string> Actions);

public static class InstalledServiceCatalog
{
    /// <summary>
    /// The four descriptors are built once. Find returns these same instances, so callers share
    /// them.
    /// </summary>
    private static readonly InstalledServiceDescriptor Fixture =
        new InstalledServiceDescriptor("fixture.table.csv.v1", "1", Array.AsReadOnly(new[] { "transform" }));
    private static readonly InstalledServiceDescriptor Aggregate =
        new InstalledServiceDescriptor("fixture.table.count.v1", "1", Array.AsReadOnly(new[] { "count" }));
    private static readonly InstalledServiceDescriptor Text =
        new InstalledServiceDescriptor("text.organize.v1", "1", Array.AsReadOnly(new[] { "organize" }));
    private static readonly InstalledServiceDescriptor Image =
        new InstalledServiceDescriptor("image.delivery.v1", "1", Array.AsReadOnly(new[] { "export" }));

    /// <summary>
    /// Returns null unless version is exactly "1". Otherwise the id is compared ordinally against
    /// each descriptor in turn, and any unmatched id also gives null.
    /// </summary>
    public static InstalledServiceDescriptor? Find(string serviceId, string version)
    {
        if (version != "1")
        {
            return null;
        }

        if (string.Equals(serviceId, Fixture.ServiceId, StringComparison.Ordinal))
        {
            return Fixture;
        }

        if (string.Equals(serviceId, Aggregate.ServiceId, StringComparison.Ordinal))
        {
            return Aggregate;
        }

        if (string.Equals(serviceId, Text.ServiceId, StringComparison.Ordinal))
        {
            return Text;
        }

        if (string.Equals(serviceId, Image.ServiceId, StringComparison.Ordinal))
        {
            return Image;
        }

        return null;
    }

    /// <summary>
    /// Uses Find and then an ordinal search of that service's actions. For example,
    /// ("fixture.table.count.v1", "1", "count") is true, while the same id with "transform", or
    /// with version "2", is false.
    /// </summary>
    public static bool SupportsAction(string serviceId, string version, string action)
    {
        InstalledServiceDescriptor? service = Find(serviceId, version);
        return service is not null &&
            service.Actions.Contains(action, StringComparer.Ordinal);
    }

    /// <summary>
    /// True only for the two table service ids, the same pair that LoopbackEndpoint can resolve.
    /// </summary>
    internal static bool SupportsOriginalHttpReceipt(string serviceId) =>
        serviceId is "fixture.table.csv.v1" or "fixture.table.count.v1";

    /// <summary>
    /// Only the text service is gated here: it is refused when no native settings can be read from
    /// the root. Every other id returns without any check.
    /// </summary>
    [SupportedOSPlatform("windows")]
    internal static void AssertNewAdmission(PrivateNodeRoot root, string serviceId)
    {
        if (string.Equals(serviceId, "text.organize.v1", StringComparison.Ordinal) &&
            CodexServiceProfile.ReadNativeSettings(root) is null)
        {
            throw CodexServiceProfile.Unavailable();
        }
    }

    /// <summary>
    /// Both table services use the same loopback port and differ only in path. Any other id throws
    /// the 422 unsupported fault rather than returning a value.
    /// </summary>
    internal static string LoopbackEndpoint(string serviceId) =>
        serviceId switch
        {
            "fixture.table.csv.v1" => "http://127.0.0.1:18171/fixture/v1/transform",
            "fixture.table.count.v1" => "http://127.0.0.1:18171/fixture/v1/count",
            _ => throw Unsupported()
        };

    /// <summary>
    /// Each known id asks its own definition whether the parameters are allowed; an unknown id is
    /// simply not supported.
    /// </summary>
    internal static bool SupportsParameters(string id, TransformParameters parameters) =>
        id switch
        {
            "fixture.table.csv.v1" => FixtureServiceDefinition.SupportsParameters(parameters),
            "fixture.table.count.v1" => AggregateServiceDefinition.SupportsParameters(parameters),
            "text.organize.v1" => ShortTextServiceDefinition.SupportsParameters(parameters),
            "image.delivery.v1" => ImageDeliveryServiceDefinition.SupportsParameters(parameters),
            _ => false
        };

    /// <summary>
    /// Dispatches on request.ServiceId, not on the id argument, which is only passed through. The
    /// table transform id, and any id not matched above, falls to the fixture definition at the
    /// end.
    /// </summary>
    internal static QuoteTerms CreateTerms(
        string id,
        ObjectMetadata input,
        QuoteRequest request,
        string owner,
        string node,
        string buyer,
        DateTimeOffset clock)
    {
        if (request.ServiceId == "image.delivery.v1")
        {
            return ImageDeliveryServiceDefinition.CreateTerms(
                id, input, request, owner, node, buyer, clock);
        }

        if (request.ServiceId == "text.organize.v1")
        {
            return ShortTextServiceDefinition.CreateTerms(
                id, input, request, owner, node, buyer, clock);
        }

        if (request.ServiceId == "fixture.table.count.v1")
        {
            return AggregateServiceDefinition.CreateTerms(
                id, input, request, owner, node, buyer, clock);
        }

        return FixtureServiceDefinition.CreateTerms(
            id, input, request, owner, node, buyer, clock);
    }

    /// <summary>
    /// Same order of checks as CreateTerms. The table transform id and any other unmatched id are
    /// handled by the fixture definition.
    /// </summary>
    internal static void ValidateExecutionTerms(QuoteTerms terms)
    {
        if (terms.ServiceId == "image.delivery.v1")
        {
            ImageDeliveryServiceDefinition.ValidateTerms(terms);
        }
        else if (terms.ServiceId == "text.organize.v1")
        {
            ShortTextServiceDefinition.ValidateTerms(terms);
        }
        else if (terms.ServiceId == "fixture.table.count.v1")
        {
            AggregateServiceDefinition.ValidateExecutionTerms(terms);
        }
        else
        {
            FixtureServiceDefinition.ValidateExecutionTerms(terms);
        }
    }

    /// <summary>
    /// The image service accepts only PNG or JPEG input, and every other service accepts only JSON.
    /// InputExtension maps these same three media types.
    /// </summary>
    internal static bool AcceptsInputMedia(string service, string media) =>
        service == "image.delivery.v1"
            ? media is "image/png" or "image/jpeg"
            : media == "application/json";

    internal static string InputExtension(string media) =>
        media switch
        {
            "application/json" => ".json",
            "image/png" => ".png",
            "image/jpeg" => ".jpg",
            _ => throw Unsupported()
        };

    /// <summary>
    /// The image and text paths only validate and discard their result. The two table services go
    /// through ValidateInput, whose parsed table is not used here.
    /// </summary>
    internal static void ValidateRequestInput(QuoteTerms terms, byte[] input)
    {
        if (terms.ServiceId == "image.delivery.v1")
        {
            ImageDeliveryServiceDefinition.ValidateInput(input,
                (ImageDeliveryParameters)terms.Parameters);
        }
        else if (terms.ServiceId == "text.organize.v1")
        {
            ShortTextServiceDefinition.Input(input);
        }
        else
        {
            ValidateInput(terms, input);
        }
    }

    /// <summary>
    /// The count service validates through its own definition with the full parameters. Every other
    /// id is parsed as a fixture table using only Columns and FormulaPolicy.
    /// </summary>
    internal static TableData ValidateInput(QuoteTerms terms, byte[] input) =>
        terms.ServiceId == "fixture.table.count.v1"
            ? AggregateServiceDefinition.ValidateInput(input, terms.Parameters)
            : FixtureTable.ValidateInput(
                input,
                new TableParameters(
                    terms.Parameters.Columns,
                    terms.Parameters.FormulaPolicy));

    /// <summary>
    /// The csv argument carries the produced output bytes for every service, not only the table
    /// services. The image path also casts terms.Parameters to ImageDeliveryParameters.
    /// </summary>
    internal static TableVerificationResult Verify(QuoteTerms terms, byte[] input, byte[] csv) =>
        terms.ServiceId == "image.delivery.v1"
            ? ImageDeliveryServiceDefinition.Verify(
                input, (ImageDeliveryParameters)terms.Parameters, csv)
            : terms.ServiceId == "text.organize.v1"
                ? ShortTextServiceDefinition.Verify(input, csv)
                : terms.ServiceId == "fixture.table.count.v1"
                    ? AggregateServiceDefinition.Verify(input, terms.Parameters, csv)
                    : FixtureTable.Verify(
                        input,
                        new TableParameters(
                            terms.Parameters.Columns,
                            terms.Parameters.FormulaPolicy),
                        csv);

    /// <summary>
    /// For the count service, the expected output is the number of distinct first-column values.
    /// For example, first cells a, b, a give 2 outputs from 3 input rows. Other table services
    /// expect one output row per input row.
    /// </summary>
    internal static long ExpectedOutputRecords(QuoteTerms terms, TableData input) =>
        terms.ServiceId == "fixture.table.count.v1"
            ? input.Rows.Select(row => row[0]).Distinct(StringComparer.Ordinal).LongCount()
            : input.Rows.Count;

    internal static (long Input, long Output) RecordCounts(QuoteTerms terms, byte[] input)
    {
        if (terms.ServiceId == "image.delivery.v1")
        {
            // Validated for its checks only; an image task then counts as one record in and one
            // out.
            ImageDeliveryServiceDefinition.ValidateInput(
                input, (ImageDeliveryParameters)terms.Parameters);
            return (1, 1);
        }

        if (terms.ServiceId == "text.organize.v1")
        {
            // Same pattern for text: the input is checked and the task counts as a single record
            // each way.
            ShortTextServiceDefinition.Input(input);
            return (1, 1);
        }

        TableData rows = ValidateInput(terms, input);
        return (rows.Rows.Count, ExpectedOutputRecords(terms, rows));
    }

    /// <summary>
    /// The image output type follows the requested format, so OutputFormat "png" gives "image/png".
    /// Text results use an outline JSON type, and every other service gives CSV.
    /// </summary>
    internal static string ResultMedia(QuoteTerms terms) =>
        terms.ServiceId == "image.delivery.v1"
            ? "image/" + ((ImageDeliveryParameters)terms.Parameters).OutputFormat
            : terms.ServiceId == "text.organize.v1"
                ? "application/vnd.pelnoro.outline+json"
                : "text/csv";

    /// <summary>
    /// For images, any OutputFormat other than "png" gets ".jpg".
    /// </summary>
    internal static string ResultExtension(QuoteTerms terms) =>
        terms.ServiceId == "image.delivery.v1"
            ? ((ImageDeliveryParameters)terms.Parameters).OutputFormat == "png" ? ".png" : ".jpg"
            : terms.ServiceId == "text.organize.v1"
                ? ".outline.json"
                : ".csv";

    /// <summary>
    /// Image names reuse ResultExtension, giving for example "output.png". The text service's name
    /// ends in ".json" rather than its ".outline.json" extension.
    /// </summary>
    internal static string ResultName(QuoteTerms terms) =>
        terms.ServiceId == "image.delivery.v1"
            ? "output" + ResultExtension(terms)
            : terms.ServiceId == "text.organize.v1"
                ? "output.json"
                : "output.csv";

    /// <summary>
    /// Builds a new 422 fault on every call, with code unsupported_installed_service.
    /// </summary>
    private static NodeFault Unsupported() =>
        new NodeFault(422, "unsupported_installed_service", "只能运行已安装且获准的固定工具。 ", false, "修正请求后再试。");
}
/// <summary>
/// Holds an account's origin, ids and device expiry. Nothing in this catalog reads it.
/// </summary>
internal sealed record LocalAccountSummary(
    string Origin,
    string AccountId,
    string PrincipalId,
    string DeviceKeyId,
    DateTimeOffset DeviceExpiresAt);
