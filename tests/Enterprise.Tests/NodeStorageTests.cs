/*
 * Drives the node's command line through the shared Wine fixture and checks its protected data
 * root. Each run's result is the last non-empty line of stdout, parsed as JSON. Ok requires exit
 * code 0. Fails requires exit code 2 and returns the refusal's "code" string. Every test builds a
 * fresh root with NewRoot and then chains commands in order: init before pair, pair before grant,
 * and grant before revoke-grant. GrantFile writes a grant through the host path but hands the node
 * the Windows path.
 */
using System.Text.Json;
using Xunit;

namespace Enterprise.Tests;

/// <summary>
/// The node's protected storage through its own start: CalbeNix.Node.exe published for Windows and
/// run under Wine (init, inspect, pair, grant, revoke-grant, lifecycle-status), plus the root's
/// refusal rules.
/// </summary>
[Collection("wine-node")]
public class NodeStorageTests(WineNode wine)
{
    /// <summary>
    /// Asserts exit code 0 and puts the arguments, the exit code and both streams in the failure
    /// message, so a failed step shows what the node printed.
    /// </summary>
    JsonElement Ok(params string[] args)
    {
        var (code, stdout, stderr) = wine.Node(args);
        Assert.True(code == 0, $"{string.Join(' ', args)} exited {code}: {stdout}{stderr}");
        return Last(stdout);
    }

    /// <summary>
    /// Only exit code 2 counts as a refusal here; any other nonzero code fails the assertion. A
    /// refusal line without a "code" property throws rather than returning null.
    /// </summary>
    string Fails(params string[] args)
    {
        var (code, stdout, _) = wine.Node(args);
        Assert.Equal(2, code);
        return Last(stdout).GetProperty("code").GetString()!;
    }

    /// <summary>
    /// Earlier log lines on stdout are ignored because only the final trimmed, non-empty line is
    /// parsed. Clone lets the element outlive its JsonDocument. Empty stdout leaves no line, and
    /// [^1] then throws.
    /// </summary>
    static JsonElement Last(string stdout) =>
        JsonDocument.Parse(stdout.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)[^1]).RootElement.Clone();

    (string Root, string NodeId) NewRoot()
    {
        // NewWindowsPath gives the path the node sees, and HostPath maps it back so the test can
        // read the same files directly.
        var root = wine.NewWindowsPath("node");
        var init = Ok("init", "--data-root", root);
        return (root, init.GetProperty("node_id").GetString()!);
    }

    string GrantFile(string nodeId, string grantId, string principal, DateTimeOffset expires)
    {
        // The parent folder is created on the host side first, because WriteAllText does not
        // create directories.
        var windows = wine.NewWindowsPath("grant") + ".json";
        var host = wine.HostPath(windows);
        Directory.CreateDirectory(Path.GetDirectoryName(host)!);
        // Only the id, principal, expiry and recipient vary. The budget is a zero-amount cap with
        // two uses. Expiry is written in round-trip "O" format, so the offset is kept.
        File.WriteAllText(host, JsonSerializer.Serialize(new Dictionary<string, object>
        {
            ["grant_id"] = grantId, ["principal_id"] = principal, ["service_id"] = "fixture.table.csv.v1",
            ["service_version"] = "1", ["action"] = "transform", ["object_scope"] = new[] { "test-object-a1" },
            ["currency"] = "USD", ["max_amount_minor"] = 0, ["remaining_uses"] = 2,
            ["expires_at"] = expires.ToString("O"), ["data_recipients"] = new[] { nodeId }
        }));
        return windows;
    }

    [Fact]
    public void Init_creates_a_protected_root_and_prints_its_node_id()
    {
        var root = wine.NewWindowsPath("node");
        var init = Ok("init", "--data-root", root);
        // A node id is "node-" followed by exactly 32 lowercase hex characters.
        Assert.Matches("^node-[0-9a-f]{32}$", init.GetProperty("node_id").GetString());
        Assert.Equal("windows-dpapi-current-user", init.GetProperty("storage_protection").GetString());
        // Reading identity.json from disk shows the id was persisted in the root, not only
        // printed.
        var identity = File.ReadAllText(Path.Combine(wine.HostPath(root), "identity.json"));
        Assert.Contains(init.GetProperty("node_id").GetString()!, identity);
        // The private key is stored only as a DPAPI blob, never as PEM.
        Assert.DoesNotContain("PRIVATE KEY", File.ReadAllText(Path.Combine(wine.HostPath(root), "identity.key")));
    }

    [Fact]
    public void Inspect_answers_from_the_root_and_its_access_store()
    {
        var (root, nodeId) = NewRoot();
        var inspect = Ok("inspect", "--data-root", root);
        Assert.Equal(nodeId, inspect.GetProperty("node_id").GetString());
        // A fresh root has no principals yet still reports itself ready.
        Assert.Equal(0, inspect.GetProperty("principals").GetArrayLength());
        Assert.True(inspect.GetProperty("ready").GetBoolean());
    }

    [Fact]
    public void Pair_delivers_a_credential_file_and_records_the_principal()
    {
        var (root, _) = NewRoot();
        var pair = Ok("pair", "--data-root", root, "--principal", "buyer-a", "--ttl-seconds", "600");
        // The first pairing of a principal starts at credential epoch 1.
        Assert.Equal(1, pair.GetProperty("credential_epoch").GetInt64());
        // The delivery file is named relative to the root. Its content must be exactly 43
        // characters from the URL-safe base64 alphabet, with no padding or newline.
        var token = File.ReadAllText(Path.Combine(wine.HostPath(root), pair.GetProperty("relative_delivery_file").GetString()!));
        Assert.Matches("^[A-Za-z0-9_-]{43}$", token);
        var principals = Ok("inspect", "--data-root", root).GetProperty("principals");
        Assert.Equal("buyer-a", principals[0].GetProperty("principal_id").GetString());
        // Pairing never overwrites a principal.
        Assert.Equal("principal_exists", Fails("pair", "--data-root", root, "--principal", "buyer-a"));
    }

    [Fact]
    public void Grant_records_a_bounded_grant_for_a_paired_principal()
    {
        var (root, nodeId) = NewRoot();
        // A TTL of 1800 seconds is 30 minutes. The 20-minute grant below fits within it, and the
        // 50-minute one reaches past it.
        Ok("pair", "--data-root", root, "--principal", "buyer-a", "--ttl-seconds", "1800");
        var grant = Ok("grant", "--data-root", root, "--file", GrantFile(nodeId, "grant-1", "buyer-a", DateTimeOffset.UtcNow.AddMinutes(20)));
        Assert.True(grant.GetProperty("recorded").GetBoolean());
        var grants = Ok("inspect", "--data-root", root).GetProperty("grants");
        Assert.Equal("grant-1", grants[0].GetProperty("grant").GetProperty("grant_id").GetString());
        // A grant may not outlive the principal's credential (30 minutes here).
        Assert.Equal("grant_credential_invalid", Fails("grant", "--data-root", root, "--file",
            GrantFile(nodeId, "grant-2", "buyer-a", DateTimeOffset.UtcNow.AddMinutes(50))));
    }

    [Fact]
    public void Revoke_grant_marks_the_stored_grant_revoked()
    {
        var (root, nodeId) = NewRoot();
        Ok("pair", "--data-root", root, "--principal", "buyer-a", "--ttl-seconds", "1800");
        Ok("grant", "--data-root", root, "--file", GrantFile(nodeId, "grant-1", "buyer-a", DateTimeOffset.UtcNow.AddMinutes(20)));
        // Revoking keeps the grant in the store; inspect still lists it, now flagged revoked.
        Assert.True(Ok("revoke-grant", "--data-root", root, "--id", "grant-1").GetProperty("revoked").GetBoolean());
        Assert.True(Ok("inspect", "--data-root", root).GetProperty("grants")[0].GetProperty("revoked").GetBoolean());
        // An id that was never granted is refused rather than silently accepted.
        Assert.Equal("grant_not_found", Fails("revoke-grant", "--data-root", root, "--id", "grant-9"));
    }

    [Fact]
    public void Lifecycle_status_answers_from_the_work_store()
    {
        var (root, _) = NewRoot();
        var status = Ok("lifecycle-status", "--data-root", root);
        // Only the kind is checked: either boolean passes, and a missing or non-boolean value
        // fails.
        Assert.True(status.GetProperty("paused").ValueKind is JsonValueKind.True or JsonValueKind.False);
        // After the status call the work store file node.db exists in the root.
        Assert.True(File.Exists(Path.Combine(wine.HostPath(root), "node.db")));
    }

    [Fact]
    public void Root_refuses_a_second_init_and_a_tampered_identity()
    {
        var (root, _) = NewRoot();
        // Init on a root that already holds an identity is refused.
        Assert.Equal("data_root_not_empty", Fails("init", "--data-root", root));
        // An identity whose public key no longer matches the protected key is refused.
        var identity = Path.Combine(wine.HostPath(root), "identity.json");
        // A second root supplies a well-formed identity for a different key. Copy with overwrite
        // replaces this root's identity.json with it while identity.key stays unchanged.
        var other = NewRoot();
        File.Copy(Path.Combine(wine.HostPath(other.Root), "identity.json"), identity, true);
        Assert.Equal("node_root_unavailable", Fails("inspect", "--data-root", root));
        // A relative data root is refused as invalid before any root is opened.
        Assert.Equal("invalid_data_root", Fails("inspect", "--data-root", "relative\\root"));
    }
}
