/*
 * Decides whether a candidate node assembly declares data-compatibility capabilities. OpenNode
 * picks the node DLL path by manifest version, opens it and checks its SHA-256 against the
 * manifest, returning the stream rewound to zero. Declares reads the assembly metadata with
 * PEReader and looks for an AssemblyMetadataAttribute with the given key whose value lists the
 * capability. Check and CheckRequirements wrap the result in review records, reporting
 * not_required when nothing is asked for.
 */
using System.Reflection.Metadata;
using System.Reflection.Metadata.Ecma335;
using System.Security.Cryptography;

namespace CalbeNix.Node;

public sealed record PortableDataCompatibilityReview(
    bool Required,
    string Capability,
    bool Compatible,
    string State);

internal static partial class PortableDataCompatibility
{
    /// <summary>
    /// Metadata key for the relay capability; the automatic capability is looked up under a
    /// different key in CheckRequirements.
    /// </summary>
    private const string Key = "CalbeNix.Node.DataReadCompatibility";
    private const string Capability = "relay-resource-origin-v1";
    internal const string AutomaticCapability = "automatic-shared-admission-v1";

    /// <summary>Pinned identity for the candidate's declared node assembly.</summary>
    internal static FileStream OpenNode(
        string directory,
        PortableVerifiedPackage package)
    {
        var nodeName = PortableNodePackage.IsTrayVersion(package.Manifest.Version)
            ? "owner/CalbeNix.Node.dll"
            : "node/CalbeNix.Node.dll";
        // Single throws if the manifest has no entry, or more than one, with that path.
        var file = package.Manifest.Files.Single(f => f.Path == nodeName);
        var stream = PortableNodePackage.OpenFile(directory, file);
        try
        {
            // Hashing reads to the end of the stream, so the position is reset before returning.
            if (Convert.ToHexStringLower(SHA256.HashData(stream)) !=
                package.Manifest.NodeCandidateSha256)
            {
                throw PortableNodePackage.Fault(
                    "portable_hash_mismatch",
                    "Candidate node bytes changed.",
                    403);
            }
            stream.Position = 0;
            return stream;
        }
        catch
        {
            // The stream is closed on a mismatch or any other failure, so callers only ever
            // receive a verified open stream.
            stream.Dispose();
            throw;
        }
    }

    /// <summary>
    /// True when the candidate assembly carries [AssemblyMetadata(key, value)] whose value is the
    /// capability itself or lists it among comma-separated values. Unreadable metadata declares
    /// nothing. The stream is rewound afterwards.
    /// </summary>
    private static bool Declares(Stream node, string key, string capability)
    {
        try
        {
            node.Position = 0;
            using var pe = new System.Reflection.PortableExecutable.PEReader(node,
                System.Reflection.PortableExecutable.PEStreamOptions.LeaveOpen);
            if (!pe.HasMetadata) return false;
            var reader = pe.GetMetadataReader();
            foreach (var handle in reader.GetAssemblyDefinition().GetCustomAttributes())
            {
                var attribute = reader.GetCustomAttribute(handle);
                // Only constructors referenced from another assembly are considered; an attribute
                // type defined inside the candidate itself is skipped.
                if (attribute.Constructor.Kind != HandleKind.MemberReference) continue;
                var constructor = reader.GetMemberReference((MemberReferenceHandle)attribute.Constructor);
                if (constructor.Parent.Kind != HandleKind.TypeReference) continue;
                var type = reader.GetTypeReference((TypeReferenceHandle)constructor.Parent);
                if (reader.GetString(type.Namespace) != "System.Reflection" ||
                    reader.GetString(type.Name) != "AssemblyMetadataAttribute") continue;
                var blob = reader.GetBlobReader(attribute.Value);
                // Prolog 0x0001, then the two constructor strings.
                if (blob.ReadUInt16() != 1 || blob.ReadSerializedString() != key) continue;
                var value = blob.ReadSerializedString();
                // Example: the value "a,relay-resource-origin-v1" splits into two entries and the
                // second matches; no trimming is done, so an entry with a leading space does not
                // match.
                if (value is not null && value.Split(',').Contains(capability, StringComparer.Ordinal)) return true;
            }
            return false;
        }
        catch (Exception error) when (error is BadImageFormatException or InvalidOperationException)
        {
            return false;
        }
        finally { node.Position = 0; }
    }

    internal static PortableDataCompatibilityReview Check(
        Stream node,
        bool required)
    {
        // When not required, the review reports compatible without reading the assembly.
        if (!required)
            return new(false, Capability, true, "not_required");
        var compatible = Declares(node, Key, Capability);
        return new(true, Capability, compatible,
            compatible ? "declared" : "missing_or_invalid_declaration");
    }

    internal static PortableDataCompatibilityReview CheckRequirements(
        Stream node,
        string[] required)
    {
        if (required.Length == 0)
            return new(false, Capability, true, "not_required");
        // Every listed capability must be declared, and an unknown name fails the whole check;
        // e.g. the relay capability plus "x" is incompatible.
        var compatible = required.All(cap => cap switch
        {
            Capability => Declares(node, Key, cap),
            AutomaticCapability => Declares(node,
                "CalbeNix.Node.AdmissionCompatibility", cap),
            _ => false
        });
        // The Capability field holds the requested names joined by commas.
        return new(true, string.Join(",", required), compatible,
            compatible ? "declared" : "missing_or_invalid_declaration");
    }
}
