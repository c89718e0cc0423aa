/*
 * Routes every per-service step to the definition class for one of four installed services
 * (fixture, aggregate, short text and image delivery): catalogue lookup, admission, parameter
 * checks, quote terms, input validation, record counting, verification and result naming. Find and
 * SupportsAction gate on id and version. Most later steps branch on the service id held in
 * QuoteTerms. CreateTerms, ValidateExecutionTerms, ValidateRequestInput and Verify send any id
 * that is not image, short-text or aggregate to the fixture/table code rather than rejecting it.
 */
using System.Runtime.Versioning;

namespace CalbeNix.Node;

public static class InstalledServiceCatalog
{
    /// <summary>
    /// Each descriptor is built once when the class initialises and lists exactly one action, so
    /// SupportsAction matches a single string per service.
    /// </summary>
    private static readonly InstalledServiceDescriptor Fixture = new(
        FixtureServiceDefinition.ServiceId,
        FixtureServiceDefinition.Version,
        Array.AsReadOnly(new[] { FixtureServiceDefinition.Action }));

    private static readonly InstalledServiceDescriptor Aggregate = new(
        AggregateServiceDefinition.ServiceId,
        AggregateServiceDefinition.Version,
        Array.AsReadOnly(new[] { AggregateServiceDefinition.Action }));

    private static readonly InstalledServiceDescriptor Text = new(
        ShortTextServiceDefinition.ServiceId,
        ShortTextServiceDefinition.Version,
        Array.AsReadOnly(new[] { ShortTextServiceDefinition.Action }));

    private static readonly InstalledServiceDescriptor Image = new(
        ImageDeliveryServiceDefinition.ServiceId,
        ImageDeliveryServiceDefinition.Version,
        Array.AsReadOnly(new[] { ImageDeliveryServiceDefinition.Action }));

    public static InstalledServiceDescriptor? Find(string serviceId, string version)
    {
        // The version is checked before the id, and only against the fixture's version. A matching
        // id with any other version string returns null for all four services.
        if (version != FixtureServiceDefinition.Version)
        {
            return null;
        }
        if (serviceId == FixtureServiceDefinition.ServiceId)
        {
            return Fixture;
        }
        if (serviceId == AggregateServiceDefinition.ServiceId)
        {
            return Aggregate;
        }
        if (serviceId == ShortTextServiceDefinition.ServiceId)
        {
            return Text;
        }
        if (serviceId == ImageDeliveryServiceDefinition.ServiceId)
        {
            return Image;
        }
        return null;
    }
    public static bool SupportsAction(string serviceId, string version, string action)
    {
        var service = Find(serviceId, version);
        // An unknown id or version makes Find return null, giving false. Otherwise the action must
        // equal the descriptor's single action under an ordinal, case-sensitive comparison.
        return service is not null &&
               service.Actions.Contains(action, StringComparer.Ordinal);
    }
    /// <summary>
    /// Only the fixture and aggregate ids qualify. Short-text, image and unknown ids all yield
    /// false.
    /// </summary>
    internal static bool SupportsOriginalHttpReceipt(string serviceId) =>
        serviceId is FixtureServiceDefinition.ServiceId or
            AggregateServiceDefinition.ServiceId;
    /// <summary>
    /// Only short-text admission is checked here. It throws the profile's unavailable fault when
    /// the native settings read from root come back null. Every other id returns without any check.
    /// </summary>
    [SupportedOSPlatform("windows")]
    internal static void AssertNewAdmission(
        PrivateNodeRoot root,
        string serviceId)
    {
        if (serviceId == ShortTextServiceDefinition.ServiceId &&
            CodexServiceProfile.ReadNativeSettings(root) is null)
        {
            throw CodexServiceProfile.Unavailable();
        }
    }
    /// <summary>
    /// Only fixture and aggregate have loopback endpoints. Any other id throws the shared 422
    /// fault.
    /// </summary>
    internal static string LoopbackEndpoint(string serviceId)
    {
        return serviceId switch
        {
            FixtureServiceDefinition.ServiceId =>
                FixtureServiceDefinition.LoopbackEndpoint,
            AggregateServiceDefinition.ServiceId =>
                AggregateServiceDefinition.LoopbackEndpoint,
            _ => throw Unsupported()
        };
    }
    internal static bool SupportsParameters(
        string id,
        TransformParameters parameters)
    {
        // An unrecognised id returns false rather than throwing, so callers see it as unsupported
        // parameters.
        return id switch
        {
            FixtureServiceDefinition.ServiceId =>
                FixtureServiceDefinition.SupportsParameters(parameters),
            AggregateServiceDefinition.ServiceId =>
                AggregateServiceDefinition.SupportsParameters(parameters),
            ShortTextServiceDefinition.ServiceId =>
                ShortTextServiceDefinition.SupportsParameters(parameters),
            ImageDeliveryServiceDefinition.ServiceId =>
                ImageDeliveryServiceDefinition.SupportsParameters(parameters),
            _ => false
        };
    }
    internal static QuoteTerms CreateTerms(
        string id,
        ObjectMetadata input,
        QuoteRequest request,
        string owner,
        string node,
        string buyer,
        DateTimeOffset clock)
    {
        // The branch is chosen from request.ServiceId, not from the id argument, which is only
        // passed through. Anything that is not image, short-text or aggregate falls to the
        // fixture's terms.
        return request.ServiceId == ImageDeliveryServiceDefinition.ServiceId
            ? ImageDeliveryServiceDefinition.CreateTerms(
                id,input,request,owner,node,buyer,clock)
            : request.ServiceId == ShortTextServiceDefinition.ServiceId
            ? ShortTextServiceDefinition.CreateTerms(
                id, input, request, owner, node, buyer, clock)
            : request.ServiceId == AggregateServiceDefinition.ServiceId
            ? AggregateServiceDefinition.CreateTerms(
                id, input, request, owner, node, buyer, clock)
            : FixtureServiceDefinition.CreateTerms(
                id, input, request, owner, node, buyer, clock);
    }
    /// <summary>
    /// Image and short-text use their ValidateTerms, while aggregate and fixture use
    /// ValidateExecutionTerms. The final call also receives any unrecognised id.
    /// </summary>
    internal static void ValidateExecutionTerms(QuoteTerms terms)
    {
        if (terms.ServiceId == ImageDeliveryServiceDefinition.ServiceId)
        {
            ImageDeliveryServiceDefinition.ValidateTerms(terms);
            return;
        }
        if (terms.ServiceId == ShortTextServiceDefinition.ServiceId)
        {
            ShortTextServiceDefinition.ValidateTerms(terms);
            return;
        }
        if (terms.ServiceId == AggregateServiceDefinition.ServiceId)
        {
            AggregateServiceDefinition.ValidateExecutionTerms(terms);
            return;
        }
        FixtureServiceDefinition.ValidateExecutionTerms(terms);
    }
    internal static bool AcceptsInputMedia(string service, string media)
    {
        // Media types are compared as exact strings. Image accepts only "image/png" or
        // "image/jpeg". Every other id, unknown ones included, accepts only "application/json".
        return service == ImageDeliveryServiceDefinition.ServiceId
            ? media is "image/png" or "image/jpeg"
            : media == "application/json";
    }
    internal static string InputExtension(string media)
    {
        // Maps an accepted media type to its file extension. For example, "image/jpeg" gives
        // ".jpg", and an unlisted type throws the 422 fault.
        return media switch
        {
            "application/json" => ".json",
            "image/png" => ".png",
            "image/jpeg" => ".jpg",
            _ => throw Unsupported()
        };
    }
    internal static void ValidateRequestInput(
        QuoteTerms terms,
        byte[] input)
    {
        // Image parameters are cast to ImageDeliveryParameters. Terms for the image id carrying
        // another parameter type would throw an invalid-cast exception here.
        if (terms.ServiceId == ImageDeliveryServiceDefinition.ServiceId)
        {
            ImageDeliveryServiceDefinition.ValidateInput(
                input,(ImageDeliveryParameters)terms.Parameters);
            return;
        }
        if (terms.ServiceId == ShortTextServiceDefinition.ServiceId)
        {
            // Short-text input is parsed only for its validation side effects. The parsed value is
            // discarded.
            ShortTextServiceDefinition.Input(input);
            return;
        }
        ValidateInput(terms,input);
    }
    /// <summary>
    /// Aggregate validates with its full parameters. All other ids are parsed as a fixture table
    /// using only Columns and FormulaPolicy from the terms.
    /// </summary>
    internal static Fixture.TableData ValidateInput(
        QuoteTerms terms,
        byte[] input)
    {
        return terms.ServiceId == AggregateServiceDefinition.ServiceId
            ? AggregateServiceDefinition.ValidateInput(input, terms.Parameters)
            : CalbeNix.Fixture.FixtureTable.ValidateInput(input, new Fixture.TableParameters(
                terms.Parameters.Columns,
                terms.Parameters.FormulaPolicy));
    }
    internal static Fixture.TableVerificationResult Verify(
        QuoteTerms terms,
        byte[] input,
        byte[] csv)
    {
        // The third argument is handed to whichever service verifier matches, in the same branch
        // order as CreateTerms, with the fixture table as the fallback.
        return terms.ServiceId == ImageDeliveryServiceDefinition.ServiceId
            ? ImageDeliveryServiceDefinition.Verify(input,(ImageDeliveryParameters)terms.Parameters,csv)
            : terms.ServiceId == ShortTextServiceDefinition.ServiceId
            ? ShortTextServiceDefinition.Verify(input, csv)
            : terms.ServiceId == AggregateServiceDefinition.ServiceId
            ? AggregateServiceDefinition.Verify(input, terms.Parameters, csv)
            : CalbeNix.Fixture.FixtureTable.Verify(input,new Fixture.TableParameters(
            terms.Parameters.Columns,
            terms.Parameters.FormulaPolicy),csv);
    }
    internal static long ExpectedOutputRecords(
        QuoteTerms terms,
        Fixture.TableData input)
    {
        // For aggregate, the output count is the number of distinct first-column values under
        // ordinal comparison. Rows starting "a", "b", "a" give 2. Other table services expect one
        // output per input row.
        return terms.ServiceId == AggregateServiceDefinition.ServiceId
            ? input.Rows.Select(row => row[0]).Distinct(StringComparer.Ordinal).LongCount()
            : input.Rows.Count;
    }
    internal static (long InputRecords,long OutputRecords) RecordCounts(
        QuoteTerms terms,
        byte[] input)
    {
        // Image and short-text validate their input, then report one input and one output record
        // regardless of content.
        if (terms.ServiceId == ImageDeliveryServiceDefinition.ServiceId)
        {
            ImageDeliveryServiceDefinition.ValidateInput(
                input,(ImageDeliveryParameters)terms.Parameters);
            return (1,1);
        }
        if (terms.ServiceId == ShortTextServiceDefinition.ServiceId)
        {
            ShortTextServiceDefinition.Input(input);
            return (1,1);
        }
        // Table input is parsed once and reused for both counts. For example, three aggregate rows
        // keyed "a", "b", "a" return (3, 2).
        var data = ValidateInput(terms, input);
        return (data.Rows.Count, ExpectedOutputRecords(terms, data));
    }
    internal static string ResultMedia(QuoteTerms terms)
    {
        // Image media is "image/" plus the output format, so "png" gives "image/png". Everything
        // other than image and short-text is reported as CSV.
        return terms.ServiceId == ImageDeliveryServiceDefinition.ServiceId
            ? "image/" + ((ImageDeliveryParameters)terms.Parameters).OutputFormat
            : terms.ServiceId == ShortTextServiceDefinition.ServiceId
            ? ShortTextServiceDefinition.ResultMedia
            : "text/csv";
    }
    internal static string ResultExtension(QuoteTerms terms)
    {
        // Any image output format other than exactly "png" maps to ".jpg".
        return terms.ServiceId == ImageDeliveryServiceDefinition.ServiceId
            ? ((ImageDeliveryParameters)terms.Parameters).OutputFormat == "png" ? ".png" : ".jpg"
            : terms.ServiceId == ShortTextServiceDefinition.ServiceId
            ? ShortTextServiceDefinition.ResultExtension
            : ".csv";
    }
    internal static string ResultName(QuoteTerms terms)
    {
        // Image names follow ResultExtension, such as "output.png". Short-text is always
        // "output.json", independent of its ResultExtension value.
        return terms.ServiceId == ImageDeliveryServiceDefinition.ServiceId
            ? "output" + ResultExtension(terms)
            : terms.ServiceId == ShortTextServiceDefinition.ServiceId
            ? "output.json"
            : "output.csv";
    }
    /// <summary>
    /// Builds a new fault on each call with status 422 and code unsupported_installed_service.
    /// LoopbackEndpoint and InputExtension both throw it.
    /// </summary>
    private static NodeFault Unsupported() =>
        new(422, "unsupported_installed_service", "只能运行已安装且获准的固定工具。 ", false, "修正请求后再试。");
}
