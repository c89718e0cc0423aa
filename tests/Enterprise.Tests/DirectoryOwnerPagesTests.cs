/*
 * Replays the owner pages' requests against a directory whose sign-in mail goes to a local Python
 * mail process. The Owner fixture starts that process, reads its port from the first output line,
 * starts the site pointed at it, and signs in by e-mail with a device key, taking the code from
 * the next output line. Every later Send is signed with that key plus the returned account and
 * device ids, so SignIn must finish before any other call. One test walks card save, catalog save
 * and a CSV source mapping from preview through confirm to sync; the other covers an idempotent
 * key registration, a resource claim approved by the operator, and maintenance of the resource.
 */
using System.Diagnostics;
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using Xunit;

namespace Enterprise.Tests;

/// <summary>
/// The requests the owner pages' scripts send (wwwroot/lightweight-catalog.mjs, catalog-source-editor.mjs and
/// intent-account-client.mjs), in the forms the scripts build them, against the site's start with intent writing on.
/// </summary>
public class DirectoryOwnerPagesTests
{
    /// <summary>The site with e-mail sign-in through the mail stand-in, and an owner signed in there as the account panel does it.</summary>
    sealed class Owner : IAsyncDisposable
    {
        /// <summary>
        /// Started on construction with stdout redirected (which needs UseShellExecute false),
        /// because the fixture reads the port and then each sent mail as lines from it.
        /// </summary>
        readonly Process mail = Process.Start(new ProcessStartInfo("python3") { ArgumentList = { Path.Combine(DirectoryStartTests.Root, "stubs", "resend_email_stub.py") }, RedirectStandardOutput = true, UseShellExecute = false })!;
        /// <summary>
        /// Null until SignIn assigns it; Send and DisposeAsync both rely on it.
        /// </summary>
        public DirectoryStartTests.Site Site = null!;
        /// <summary>
        /// The device key signs the registration steps and every later request, and is disposed
        /// with the fixture.
        /// </summary>
        readonly ECDsa key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        /// <summary>
        /// Empty until the e-mail completion returns them, which is why the begin and complete
        /// calls pass registration: true.
        /// </summary>
        public string Account = "", Device = "";

        public static async Task<Owner> SignIn()
        {
            var owner = new Owner();
            // The process's first output line is taken as its port.
            string endpoint = $"http://127.0.0.1:{await owner.mail.StandardOutput.ReadLineAsync()}/emails";
            owner.Site = new(info =>
            {
                // Turns on intent writing and the local catalog editor, which the catalog and
                // import calls below need.
                info.Environment["Intent__WritingEnabled"] = "true"; info.Environment["Catalog__LocalEditorEnabled"] = "true";
                info.Environment["IntentEmail__Endpoint"] = endpoint; info.Environment["IntentEmail__ApiKey"] = "re_stand_in";
                // A fresh 32-byte key per run, passed as 64 hex characters.
                info.Environment["IntentEmail__From"] = "signin@example.org"; info.Environment["IntentEmail__MacKey"] = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
            });
            await owner.Site.Ready();
            // The body factory receives the key's PEM, so the body names the same key that signs
            // the request.
            var (_, challenge) = await owner.Send(pem => new { email = "owner@example.org", public_key_pem = pem, remember_device = false }, "/api/v1/account/email/begin", registration: true);
            // The next output line is the sent mail as JSON; its text after "code: " is cut to six
            // characters, so "code: 123456 …" yields "123456".
            string code = JsonDocument.Parse((await owner.mail.StandardOutput.ReadLineAsync())!).RootElement.GetProperty("text").GetString()!.Split("code: ")[1][..6];
            // Completes with the same key and challenge id; the receipt supplies the account and
            // device ids that all later requests carry.
            var (_, receipt) = await owner.Send(pem => new { email = "owner@example.org", public_key_pem = pem, challenge_id = challenge.GetProperty("challenge_id").GetString(), code },
                "/api/v1/account/email/complete", registration: true);
            (owner.Account, owner.Device) = (receipt.GetProperty("account_id").GetString()!, receipt.GetProperty("device_key_id").GetString()!);
            return owner;
        }

        /// <summary>A signed request of this owner (a GET without a body) and its status and JSON answer.</summary>
        public async Task<(HttpStatusCode Status, JsonElement Body)> Send(Func<string, object>? body, string path, bool registration = false)
        {
            // Registration requests are signed without account or device ids. Every answer is
            // parsed as JSON, so a non-JSON response throws here.
            var response = await Site.Http.SendAsync(registration ? DirectoryStartTests.Signed(Site, path, key, body) : DirectoryStartTests.Signed(Site, path, key, body, Account, Device));
            return (response.StatusCode, JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement);
        }
        /// <summary>
        /// Ok wraps a fixed body in a factory that ignores the PEM and fails with path, status and
        /// answer on anything but 200.
        /// </summary>
        public async Task<JsonElement> Ok(string path, object? body = null)
        {
            var (status, answer) = await Send(body is null ? null : _ => body, path);
            Assert.True(status == HttpStatusCode.OK, $"{path}: {status} {answer}");
            return answer;
        }

        /// <summary>
        /// The site is disposed before the mail process is killed, and the key is released last.
        /// </summary>
        public async ValueTask DisposeAsync() { await Site.DisposeAsync(); mail.Kill(); mail.Dispose(); key.Dispose(); }
    }

    /// <summary>
    /// /catalog-editor: the owner's card reads no catalog yet (404, so the first save expects version 0), saves the example
    /// catalog for public reading and reads it back; then a CSV mapping with unknown currency and unit is previewed,
    /// confirmed and synced with a changed row, and the public states show the synced value.
    /// </summary>
    [Fact]
    public async Task Catalog_editor_reads_and_saves_a_catalog_and_walks_a_source_mapping_to_its_sync()
    {
        await using var owner = await Owner.SignIn();
        var me = await owner.Ok("/api/v1/account/me");
        var examples = JsonDocument.Parse(await owner.Site.Http.GetStringAsync("/api/v1/intent-card/examples")).RootElement;
        var card = JsonSerializer.SerializeToNode(examples[0])!;
        // Turns the first example card into the owner's own published card by pointing it at the
        // owner's first principal.
        card["principal_ref"] = me.GetProperty("principals")[0].GetProperty("principal_id").GetString(); card["status"] = "published";
        // expected_version 0 because the card is new; the result's card_id keys everything below.
        string id = (await owner.Ok("/api/v1/intent-cards/save", new { card, idempotency_key = "card-save-0001", expected_version = 0, confirm_public_publication = true })).GetProperty("card_id").GetString()!;

        // 404 before any save, which is why the first catalog save expects version 0.
        Assert.Equal(HttpStatusCode.NotFound, (await owner.Send(null, $"/api/v1/intent-catalogs/me/{id}")).Status);
        var document = JsonDocument.Parse(await owner.Site.Http.GetStringAsync("/assets/catalog-document-example.json")).RootElement;
        // Card version 1 follows the single save above; publish true leaves the catalog as
        // public_candidate, and it reads back at version 1.
        var saved = await owner.Ok("/api/v1/intent-catalogs/save", new { card_id = id, expected_card_version = 1, expected_catalog_version = 0, idempotency_key = "catalog-save-0001", publish = true, document });
        Assert.Equal("public_candidate", saved.GetProperty("state").GetString());
        Assert.Equal(1, (await owner.Ok($"/api/v1/intent-catalogs/me/{id}")).GetProperty("receipt").GetProperty("version").GetInt32());

        // One timestamp feeds the source version, observed_at and a valid_until 300 s later,
        // matching freshness_seconds.
        var now = DateTimeOffset.UtcNow;
        var snapshot = new
        {
            schema_version = "pelnoro.catalog.document.v1", source_version = now.ToString("O"), source_updated_at = now.ToString("O"), coverage_state = "partial",
            covered_fields = Array.Empty<string>(), items = new[] { new { item_id = "mug", name = "Mug", category = "unknown", variants = Array.Empty<object>() } }, offers = Array.Empty<object>()
        };
        // A single item state for "mug" in which only availability varies: "available" at preview,
        // "busy" at sync.
        object[] States(string availability) => [new { target_type = "item", target_id = "mug", channel = "catalog", date_from = (string?)null, date_to = (string?)null, availability,
            quantity = (long?)null, unit = (string?)null, price_info = (object?)null, observed_at = now.ToString("O"), valid_until = now.AddSeconds(300).ToString("O") }];
        // Maps CSV columns 0 to 2 to item_id, name and availability, with no default currency or
        // unit.
        var definition = new { schema_version = "pelnoro.catalog.table-mapping.v1", source_ref = "source-0001", format = "csv", sheet = (string?)null,
            columns = new Dictionary<string, object> { ["item_id"] = new { index = 0, header = "item_id" }, ["name"] = new { index = 1, header = "name" }, ["availability"] = new { index = 2, header = "availability" } },
            defaults = new { category = "unknown", currency = (string?)null, unit = (string?)null, source_url = $"/services/{id}" }, freshness_seconds = 300, publish = true };
        // expected_catalog_version 1 is the version the earlier save created.
        var preview = await owner.Ok("/api/v1/intent-catalogs/source/preview", new { card_id = id, expected_card_version = 1, expected_catalog_version = 1, definition,
            document = snapshot, states = States("available") });
        // Confirmation names the preview by its hash, expects mapping revision 0 for a first
        // mapping, and must leave the mapping active.
        var confirmed = await owner.Ok("/api/v1/intent-catalogs/source/confirm", new { card_id = id, preview_hash = preview.GetProperty("preview_hash").GetString(),
            expected_mapping_revision = 0, idempotency_key = "source-confirm-0001", confirm_scope = true });
        Assert.Equal("active", confirmed.GetProperty("state").GetString());
        var status = (await owner.Ok($"/api/v1/intent-catalogs/source/me/{id}")).GetProperty("receipt");
        // The sync takes the mapping id and version from the status read and a sequence one above
        // it; changed is true because availability moved from available to busy.
        var synced = await owner.Ok("/api/v1/intent-catalogs/source/sync", new { card_id = id, mapping_id = status.GetProperty("mapping_id").GetString(), mapping_revision = 1,
            expected_version = status.GetProperty("version").GetInt64(), sequence = status.GetProperty("sequence").GetInt64() + 1, idempotency_key = "source-sync-0001",
            document = snapshot, states = States("busy") });
        Assert.True(synced.GetProperty("changed").GetBoolean());
        // The public states read is unsigned and must show the synced "busy".
        string states = await owner.Site.Http.GetStringAsync($"/api/v1/cards/{id}/catalog/states?target_type=item&target_id=mug");
        Assert.Equal("busy", JsonDocument.Parse(states).RootElement.GetProperty("items")[0].GetProperty("availability").GetString());
    }

    /// <summary>
    /// The account panel: the status button's read, an advanced registration as a signed JSON proof (a retry with the same
    /// key and idempotency key answers the same account), its owner read; then a signed-in owner's resource claim gets its
    /// challenge, and once the claim is approved the maintenance form reads and saves the resource with a mailbox policy.
    /// </summary>
    [Fact]
    public async Task Account_panel_registers_an_advanced_key_and_claims_and_maintains_a_resource()
    {
        await using var owner = await Owner.SignIn();
        // An unsigned status read must report that registration is available.
        Assert.True(JsonDocument.Parse(await owner.Site.Http.GetStringAsync("/api/v1/account/status")).RootElement.GetProperty("registration_available").GetBoolean());
        using var advanced = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // Registration is signed by a separate key and carries no account id, only a fixed
        // idempotency key.
        async Task<JsonElement> Register()
        {
            var response = await owner.Site.Http.SendAsync(DirectoryStartTests.Signed(owner.Site, "/api/v1/account/register", advanced, pem => new
            { public_key_pem = pem, email = "advanced@example.org", display_name = "Advanced Owner", principal_kind = "organization", idempotency_key = "register-0001-panel" }));
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            return JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;
        }
        string account = (await Register()).GetProperty("account_id").GetString()!;
        // Repeating the same key and idempotency key must return the same account id rather than a
        // new account.
        Assert.Equal(account, (await Register()).GetProperty("account_id").GetString());
        // Signed with the new account id but no device id; the account must still be pending.
        var pending = await owner.Site.Http.SendAsync(DirectoryStartTests.Signed(owner.Site, "/api/v1/account/me", advanced, null, account));
        Assert.Equal("pending", JsonDocument.Parse(await pending.Content.ReadAsStringAsync()).RootElement.GetProperty("status").GetString());

        // The operator-side writer imports a listing so there is a resource to claim.
        var write = await DirectoryStartTests.Editor(owner.Site);
        var import = await write("/api/catalog/v1/imports/preview", new { batch_key = "batch-0001", items = new[] { new { source_item_key = "shop-a:stands",
            source_url = "https://market.example.invalid/a", contact_entry = "https://market.example.invalid/shop", observed_at = "2026-01-01T00:00:00Z",
            title = "Acrylic stands", description = "Small batches of stands.", categories = new[] { "making" } } } });
        // Applies index 0 of the preview and takes the one service id created.
        string id = (await write($"/api/catalog/v1/imports/{import.GetProperty("preview_id")}/apply", new { selected_indices = new[] { 0 } })).GetProperty("service_ids")[0].GetString()!;
        // The claim is begun by the e-mail-signed owner, not the advanced account, and its
        // challenge must carry the pelnoro-v2- prefix.
        var claim = (await owner.Ok("/api/v1/resource-claims/begin", new { service_id = id, idempotency_key = "claim-0001-panel" })).GetProperty("claim");
        Assert.StartsWith("pelnoro-v2-", claim.GetProperty("challenge").GetString());
        string claimId = claim.GetProperty("claim_id").GetString()!;
        // The operator's decision stands in for the marker read, which needs the public network.
        await write($"/api/catalog/v1/claims/{claimId}/decision", new { idempotency_key = "decide-0001", status = "approved", source_url = claim.GetProperty("source_url").GetString(),
            observed_challenge = claim.GetProperty("challenge").GetString(), verification_method = "original_channel_public_marker", reason = "test" });
        // After the operator's decision, the owner's own read must show the claim approved.
        Assert.Equal("approved", (await owner.Ok("/api/v1/resource-claims/read", new { claim_id = claimId })).GetProperty("claim").GetProperty("status").GetString());
        // The maintenance read supplies service_version and revision, which the save repeats as
        // its expected values.
        var resource = await owner.Ok("/api/v1/resource-claims/maintenance/read", new { service_id = id });
        var principal = (await owner.Ok("/api/v1/account/me")).GetProperty("principals")[0].GetProperty("principal_id").GetString();
        // Saves a new contact entry with confirm_public_update and a first inquiry policy
        // (expected_policy_version 0), set to a manual mailbox with no agent endpoint.
        var saved = await owner.Ok("/api/v1/resource-claims/maintenance/save", new { service_id = id, idempotency_key = "resource-edit-0001",
            expected_version = resource.GetProperty("service_version").GetInt32(), expected_revision = resource.GetProperty("revision").GetInt32(), title = "Acrylic stands",
            description = "Small batches of stands.", contact_entry = "https://market.example.invalid/contact", confirm_public_update = true,
            inquiry = new { expected_policy_version = 0, settings = new { principal_ref = principal, inquiry_policy = "manual_mailbox", agent_endpoint = (string?)null } } });
        // The policy is echoed under inquiry.inquiry in the save result.
        Assert.Equal("manual_mailbox", saved.GetProperty("inquiry").GetProperty("inquiry").GetProperty("inquiry_policy").GetString());
        // The unsigned public service read must already show the new contact entry.
        Assert.Contains("market.example.invalid/contact", await owner.Site.Http.GetStringAsync($"/api/services/{id}"));
    }
}
