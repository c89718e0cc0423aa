/*
 * Pins the node contract version, keeps public execution off and formats timestamps the same way
 * everywhere.
 */
namespace CalbeNix.Node;

public static class NodeContract
{
    public const string Version = "1.1";
    public const bool PublicExecutionEnabled = false;

    /// <summary>
    /// Converting to UTC first makes the round-trip "O" string end in Z whatever the input offset.
    /// </summary>
    public static string Timestamp(DateTimeOffset value) =>
        value.UtcDateTime.ToString("O", System.Globalization.CultureInfo.InvariantCulture);
}

public sealed record NodeCapabilities(
    string ContractVersion,
    string NodeId,
    string BuildVersion,
    string ApiProfile,
    string[] Supports,
    bool PublicExecutionEnabled);
