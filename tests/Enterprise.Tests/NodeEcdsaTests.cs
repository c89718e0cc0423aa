using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using CalbeNix.Node;
using Xunit;

namespace Enterprise.Tests;

/// <summary>
/// The node's P-256 checks that Wine's CNG cannot do (it has no elliptic curves): a signed release
/// package under portable-review, run through the node's start under Wine, and the publisher
/// signature rule with a test key in place of the pinned release key.
/// </summary>
[Collection("wine-node")]
public class NodeEcdsaTests(WineNode wine)
{
    [Fact]
    public void Portable_review_checks_a_signed_release_package_against_the_pinned_publisher_key()
    {
        // The release key is pinned in source and its private half is not here, so a well-formed
        // signature document with another signature must be refused at the signature step.
        var root = wine.NewWindowsPath("node");
        Assert.Equal(0, wine.Node(["init", "--data-root", root]).ExitCode);
        var package = wine.NewWindowsPath("package");
        Directory.CreateDirectory(wine.HostPath(package));
        var manifest = Manifest();
        File.WriteAllBytes(Path.Combine(wine.HostPath(package), "portable-manifest.json"), manifest);
        File.WriteAllBytes(Path.Combine(wine.HostPath(package), PortablePackageSignature.Filename),
            SignatureDocument(PortablePackageSignature.ReleaseTrust, manifest, new byte[64]));
        var (exit, stdout, _) = wine.Node(["portable-review", "--data-root", root, "--install-root", wine.NewWindowsPath("program"), "--package-root", package]);
        Assert.Equal(2, exit);
        Assert.Equal("portable_signature_invalid", JsonDocument.Parse(stdout.Trim().Split('\n')[^1]).RootElement.GetProperty("code").GetString());
    }

    [Fact]
    public void Publisher_signature_must_be_raw_p1363_by_the_pinned_key_over_the_prefixed_manifest()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var trust = new PortablePublisherTrust(Hex(SHA256.HashData(key.ExportSubjectPublicKeyInfo())), key.ExportSubjectPublicKeyInfoPem());
        var manifest = Manifest();
        var signature = key.SignData(PortablePackageSignature.SigningPayload(manifest), HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        PortablePackageSignature.Verify(manifest, SignatureDocument(trust, manifest, signature), trust);
        var unprefixed = key.SignData(manifest, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        var der = key.SignData(PortablePackageSignature.SigningPayload(manifest), HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
        foreach (var (document, pinned) in new[] { (SignatureDocument(trust, manifest, unprefixed), trust), (SignatureDocument(trust, manifest, der), trust),
                     (SignatureDocument(trust, manifest, signature), trust with { KeyId = new string('0', 64) }) })
            Assert.Equal("portable_signature_invalid", Assert.Throws<NodeFault>(() => PortablePackageSignature.Verify(manifest, document, pinned)).Code);
    }

    /// <summary>A schema 3 manifest of the signed release listing the release's fixed tray files.</summary>
    static byte[] Manifest()
    {
        var files = (string[])typeof(PortableNodePackage).Assembly.GetType("CalbeNix.Node.PortableTrayFiles")!
            .GetMethod("ForVersion", BindingFlags.Static | BindingFlags.NonPublic)!.Invoke(null, [PortableNodePackage.ReleaseVersion])!;
        return JsonSerializer.SerializeToUtf8Bytes(new
        {
            schema = 3, version = PortableNodePackage.ReleaseVersion, target = "win-x64", runtime = "10.0.12", signature_status = "publisher_signed",
            test_only = false, public_execution_enabled = false, ai_available = false,
            node_candidate_sha256 = new string('a', 64), worker_candidate_sha256 = new string('b', 64),
            permissions = PortableNodePackage.BaselinePermissions,
            files = files.Select(path => new { path, bytes = 1, sha256 = new string('c', 64) })
        });
    }

    static byte[] SignatureDocument(PortablePublisherTrust trust, byte[] manifest, byte[] signature) => JsonSerializer.SerializeToUtf8Bytes(new
    {
        schema = 1, key_id = trust.KeyId, algorithm = PortablePackageSignature.Algorithm,
        manifest_sha256 = Hex(SHA256.HashData(manifest)), signature = Convert.ToBase64String(signature)
    });

    static string Hex(byte[] bytes) => Convert.ToHexString(bytes).ToLowerInvariant();
}
