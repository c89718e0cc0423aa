/*
 * Keeps one device signing key, with the site, email and account it was enrolled for, in a
 * protected vault file under the local data root, and turns callers' requests into bounded, signed
 * HTTP POSTs. Enrollment runs in order: BeginEnrollment creates or reuses the key and stores it,
 * CompleteEnrollment sends the emailed code, and ConfirmEnrollment checks the site's receipt and
 * saves the account. After that, ListMyCards, Mcp, Bind and Revoke validate their arguments and go
 * through Authorized, which needs an unexpired account whose key id still matches the stored key.
 * Create then attaches an ES256 bearer token that binds the URL and a hash of the body. Every
 * failure becomes a NodeFault: 400 for bad input, 401 when login is needed, 502 for a bad list
 * reply and 503 when the vault cannot be used.
 */
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace CalbeNix.Node;

[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal sealed partial class LocalAccountVault
{
    /// <summary>
    /// These paths are appended to a site origin by Create. Begin and complete are signed with the
    /// enrolling key. Bind, revoke, own cards and MCP are signed through Authorized.
    /// </summary>
    private const string BeginPath = "/api/v1/account/email/begin";
    private const string CompletePath = "/api/v1/account/email/complete";
    private const string BindPath = "/api/v1/node-connector/bind";
    private const string RevokePath = "/api/v1/node-connector/revoke";
    private const string OwnCardsPath = "/api/v1/intent-cards/me/list";
    private const string McpPath = "/mcp";
    /// <summary>
    /// This limit applies to the protected file on both Read and Save. A file that Save accepts is
    /// therefore always readable size-wise.
    /// </summary>
    private const int MaximumCipherBytes = 8 * 1024;
    private const int MaximumMcpBytes = 32 * 1024;
    /// <summary>
    /// StartTask gets a larger bound than the 32 KiB MCP limit because its arguments carry
    /// input_json; the same bound also caps its finished envelope.
    /// </summary>
    private const int MaximumStartTaskBytes = 96 * 1024;
    private readonly PrivateNodeRoot root;

    /// <summary>
    /// This is the plaintext shape of the vault. Key holds PKCS#8 private key bytes, and Dispose
    /// zeroes them in place, which is why every instance is held in a using.
    /// </summary>
    private sealed record StoredDevice(int Version, string Origin, string Email, byte[] Key, LocalAccountSummary? Account) : IDisposable
    {
        public void Dispose() => CryptographicOperations.ZeroMemory(Key);
    }

    /// <summary>
    /// These are the fields NodeJson.Read extracts from the site's enrollment receipt.
    /// ConfirmEnrollment checks all of them against the stored device.
    /// </summary>
    private sealed record EmailReceipt(
        string AccountId,
        string PrincipalId,
        string Assurance,
        string DeviceKeyId,
        DateTimeOffset DeviceExpiresAt,
        bool TestOnly);

    internal sealed record OwnedCard(
        string CardId,
        string? Title,
        string CardType,
        string Visibility,
        string Status);

    /// <summary>
    /// This is built only by ProjectOwnedCards, after every item and paging field has passed its
    /// checks.
    /// </summary>
    internal sealed record OwnedCards(
        OwnedCard[] Items,
        long Total,
        string? NextAfter,
        bool End,
        string Scope);

    private sealed record OwnListRequest(string CardType, string? After, int Limit);

    public LocalAccountVault(string dataRoot)
    {
        root = PrivateNodeRoot.Open(dataRoot);
    }

    /// <summary>
    /// Reads without taking the vault lock. It returns null both when no file exists and when
    /// enrollment was begun but never confirmed.
    /// </summary>
    internal LocalAccountSummary? Summary()
    {
        using StoredDevice? device = Read();
        return device?.Account;
    }

    internal HttpRequestMessage BeginEnrollment(Uri origin, string email)
    {
        // Origin and email are normalized and validated before the lock is taken, so bad input
        // fails without touching the vault file.
        string site = Site(origin);
        email = Email(email);
        using var guard = root.LockLocalAccountVault();
        using var device = Read();
        using ECDsa key = device is null ? ECDsa.Create(ECCurve.NamedCurves.nistP256) : OpenKey(device);
        if (device is null)
        {
            using StoredDevice stored = new(1, site, email, key.ExportPkcs8PrivateKey(), null);
            Save(stored, false);
        }
        else
        {
            // An existing device must match both site and email. Enrolling with another address or
            // site first needs SignOut to delete the file.
            RequireEnrollment(device, site, email);
        }
        string publicKey = key.ExportSubjectPublicKeyInfoPem();
        byte[] body = JsonSerializer.SerializeToUtf8Bytes(new
        {
            email,
            device_public_key = publicKey,
            test_only = origin.IsAbsoluteUri && origin.Host == "localhost"
        });
        // Signed without kid. The issuer is "reg-" plus the first 24 characters of the key id,
        // derived from the same public key sent in the body.
        return Create(site, BeginPath, body, key, "reg-" + KeyId(publicKey)[..24]);
    }

    internal HttpRequestMessage CompleteEnrollment(Uri origin, string email, string challengeId, string code)
    {
        string site = Site(origin);
        email = Email(email);
        // challengeId must be "email-" followed by 32 lowercase hex digits. The code must be
        // exactly six ASCII digits, e.g. "042917"; "42917" or "04291a" fail.
        if (!Identifier(challengeId, "email-") || code is null || code.Length != 6 ||
            !code.All(char.IsAsciiDigit))
        {
            throw EnrollmentInvalid();
        }
        using var guard = root.LockLocalAccountVault();
        using StoredDevice stored = Read() ?? throw EnrollmentInvalid();
        RequireEnrollment(stored, site, email);
        using ECDsa key = OpenKey(stored);
        string publicKey = key.ExportSubjectPublicKeyInfoPem();
        byte[] body = JsonSerializer.SerializeToUtf8Bytes(new
        {
            email,
            device_public_key = publicKey,
            challenge_id = challengeId,
            code
        });
        return Create(site, CompletePath, body, key, "reg-" + KeyId(publicKey)[..24]);
    }

    internal LocalAccountSummary ConfirmEnrollment(Uri origin, JsonElement siteReceipt)
    {
        string site = Site(origin);
        using var guard = root.LockLocalAccountVault();
        using StoredDevice stored = Read() ?? throw EnrollmentInvalid();
        if (stored.Origin != site)
        {
            throw EnrollmentInvalid();
        }

        // The receipt is capped at 4 KiB and rejected if it has duplicate keys. A parse fault is
        // remapped below so every receipt problem surfaces as the same enrollment error.
        byte[] bytes = BoundedObject(
            siteReceipt, 4 * 1024, EnrollmentInvalid);
        EmailReceipt receipt;
        try
        {
            receipt = NodeJson.Read<EmailReceipt>(
                bytes,
                "account_id", "principal_id", "assurance", "device_key_id",
                "device_expires_at", "test_only");
        }
        catch (NodeFault)
        {
            throw EnrollmentInvalid();
        }
        bool localOrigin = origin.Host == "localhost";
        using ECDsa key = OpenKey(stored);
        DateTimeOffset now = DateTimeOffset.UtcNow;
        // The receipt must carry well-formed ids and the stored key's id, a test flag and
        // assurance that match the origin, and an expiry after now but no later than 30 days and 5
        // minutes ahead. For example, with now at noon on day 1, an expiry at 12:04 on day 31
        // passes and 12:06 fails. Re-confirming must keep both ids and may not shorten the expiry;
        // an equal expiry passes.
        if (!Identifier(receipt.AccountId, "acct-") ||
            !Identifier(receipt.PrincipalId, "principal-") ||
            receipt.DeviceKeyId != KeyId(key.ExportSubjectPublicKeyInfoPem()) ||
            receipt.TestOnly != localOrigin ||
            receipt.Assurance != (localOrigin ? "L1_test_only" : "L1") ||
            receipt.DeviceExpiresAt <= now ||
            receipt.DeviceExpiresAt > now.AddDays(30).AddMinutes(5) ||
            stored.Account is { } existing &&
            (existing.AccountId != receipt.AccountId ||
             existing.PrincipalId != receipt.PrincipalId ||
             existing.DeviceExpiresAt > receipt.DeviceExpiresAt))
        {
            throw EnrollmentInvalid();
        }

        LocalAccountSummary account = new(site, receipt.AccountId,
            receipt.PrincipalId, receipt.DeviceKeyId, receipt.DeviceExpiresAt);
        // Replaces the file. The copy made by with keeps the same site, email and key bytes and
        // only sets the account.
        Save(stored with { Account = account }, true);
        return account;
    }

    internal void SignOut()
    {
        using var guard = root.LockLocalAccountVault();
        try
        {
            // Runs under the vault lock so no Read or Save interleaves with the deletion. IO and
            // access failures become 503.
            root.DeleteLocalAccountVaultFile();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            throw Unavailable();
        }
    }

    internal HttpRequestMessage ListMyCards(JsonElement arguments)
    {
        // Arguments are capped at 2 KiB with only three allowed fields. The raw bytes are not
        // forwarded; a fresh body is serialized below.
        BoundedObject(arguments, 2 * 1024, RequestInvalid);
        Fields(arguments, "card_type", "after", "limit");
        // An absent card_type defaults to "capability". A present but non-string value yields null
        // from Text and is rejected.
        string? cardType = arguments.TryGetProperty("card_type", out _) ?
            Text(arguments, "card_type") : "capability";
        if (cardType is not ("capability" or "need"))
        {
            throw RequestInvalid();
        }
        string? after = null;
        // An absent or null after means the first page. Otherwise it must pass CardIdentifier, the
        // same rule applied to card ids in replies.
        if (arguments.TryGetProperty("after", out JsonElement afterValue) &&
            afterValue.ValueKind != JsonValueKind.Null)
        {
            after = Text(arguments, "after");
            if (!CardIdentifier(after))
            {
                throw RequestInvalid();
            }
        }
        int limit = 20;
        // limit defaults to 20 and must be an integer fitting Int32 within 1..100. For example,
        // 2.5, "5" and 101 are all rejected.
        if (arguments.TryGetProperty("limit", out JsonElement limitValue) &&
            (limitValue.ValueKind != JsonValueKind.Number ||
             !limitValue.TryGetInt32(out limit) || limit is < 1 or > 100))
        {
            throw RequestInvalid();
        }
        byte[] body = JsonSerializer.SerializeToUtf8Bytes(
            new OwnListRequest(cardType, after, limit), NodeJson.Options);
        return Authorized(OwnCardsPath, body);
    }

    internal static OwnedCards ProjectOwnedCards(JsonElement value)
    {
        // Any deviation in the site's reply maps to this 502 fault rather than a request error.
        NodeFault InvalidReply() => new(502, "local_owned_cards_response_invalid",
            "站点名片列表不符合限定读取契约。", false, "修正请求后再试。");
        // The reply must be an object with at most 100 items, a non-negative 64-bit total and a
        // boolean end flag.
        if (value.ValueKind != JsonValueKind.Object ||
            !value.TryGetProperty("items", out JsonElement items) ||
            items.ValueKind != JsonValueKind.Array || items.GetArrayLength() > 100 ||
            !value.TryGetProperty("total", out JsonElement totalValue) ||
            totalValue.ValueKind != JsonValueKind.Number ||
            !totalValue.TryGetInt64(out long total) || total < 0 ||
            !value.TryGetProperty("end", out JsonElement endValue) ||
            endValue.ValueKind is not JsonValueKind.True and not JsonValueKind.False)
        {
            throw InvalidReply();
        }
        List<OwnedCard> cards = [];
        foreach (JsonElement item in items.EnumerateArray())
        {
            if (item.ValueKind != JsonValueKind.Object)
            {
                throw InvalidReply();
            }
            // Text yields null for a missing or non-string field, so each item needs string values
            // in the stated length ranges. A missing title fails.
            string? cardId = Text(item, "card_id");
            string? title = Text(item, "title");
            string? cardType = Text(item, "card_type");
            string? visibility = Text(item, "visibility");
            string? status = Text(item, "status");
            if (!CardIdentifier(cardId) ||
                title is not { Length: > 0 and <= 500 } ||
                cardType is not ("capability" or "need") ||
                visibility is not { Length: > 0 and <= 32 } ||
                status is not { Length: > 0 and <= 32 } ||
                visibility.Any(char.IsControl) || status.Any(char.IsControl))
            {
                throw InvalidReply();
            }
            cards.Add(new OwnedCard(cardId!, title, cardType, visibility, status));
        }

        string? nextAfter = null;
        // next_after is optional. When present and not null it must be a string that passes
        // CardIdentifier.
        if (value.TryGetProperty("next_after", out JsonElement afterValue) &&
            afterValue.ValueKind != JsonValueKind.Null)
        {
            if (afterValue.ValueKind != JsonValueKind.String)
            {
                throw InvalidReply();
            }
            nextAfter = afterValue.GetString();
            if (!CardIdentifier(nextAfter))
            {
                throw InvalidReply();
            }
        }
        string? scope = Text(value, "scope");
        // total must be at least the number of items on this page; for example, 3 items with a
        // total of 2 is rejected. scope must be 1 to 80 characters with no control characters.
        if (total < cards.Count || scope is not { Length: > 0 and <= 80 } ||
            scope.Any(char.IsControl))
        {
            throw InvalidReply();
        }
        return new OwnedCards([.. cards], total, nextAfter, endValue.GetBoolean(), scope);
    }

    /// <summary>
    /// The signed MCP call. The Accept header lists both JSON and event-stream replies.
    /// </summary>
    internal HttpRequestMessage Mcp(LocalAccountTool tool, JsonElement arguments)
    {
        byte[] body = McpBody(tool, arguments);
        HttpRequestMessage request = Authorized(McpPath, body);
        SetMcpAccept(request);
        return request;
    }

    /// <summary>
    /// Unsigned: Create gets no key, so no Authorization header is added. Only the two service
    /// lookup tools are allowed, and the target defaults to PublicOrigin.
    /// </summary>
    internal static HttpRequestMessage PublicMcp(LocalAccountTool tool, JsonElement arguments, Uri? origin = null)
    {
        if (tool is not LocalAccountTool.SearchServices and not LocalAccountTool.GetService)
        {
            throw RequestInvalid();
        }
        byte[] body = McpBody(tool, arguments);
        HttpRequestMessage request = Create(Site(origin ?? PublicOrigin), McpPath, body);
        SetMcpAccept(request);
        return request;
    }

    internal HttpRequestMessage Bind(JsonElement arguments)
    {
        // The caller's own bytes, after the size and duplicate checks, are forwarded unchanged.
        // The signed body hash therefore covers exactly what was received.
        byte[] bytes = BoundedObject(arguments, 16 * 1024, RequestInvalid);
        Fields(arguments, "node_id", "card_id", "buyer_account_id",
            "capability_kind", "max_calls", "capability_spec");
        // Six fields are allowed. card_id gets only a length check, not CardIdentifier. max_calls
        // is allowed but not checked here. buyer_account_id is either "*" or an "acct-" id.
        if (!Identifier(Text(arguments, "node_id"), "node-") ||
            Text(arguments, "card_id") is not { Length: >= 2 and <= 64 } ||
            Text(arguments, "capability_kind") != "local_http_readonly" ||
            (Text(arguments, "buyer_account_id") is not "*" &&
                !Identifier(Text(arguments, "buyer_account_id"), "acct-")) ||
            !arguments.TryGetProperty("capability_spec", out JsonElement spec) ||
            spec.ValueKind != JsonValueKind.Object)
        {
            throw RequestInvalid();
        }
        return Authorized(BindPath, bytes);
    }

    internal HttpRequestMessage Revoke(string nodeId)
    {
        if (!Identifier(nodeId, "node-"))
        {
            throw RequestInvalid();
        }
        // The body is built here from the validated node id alone, so nothing else the caller
        // holds can reach the site.
        return Authorized(RevokePath, JsonSerializer.SerializeToUtf8Bytes(new
        {
            node_id = nodeId
        }));
    }

    /// <summary>
    /// Missing device, unconfirmed account or expired device gives 401. A stored key that no longer
    /// hashes to the confirmed key id gives 503. The token uses the account id as issuer and the
    /// key id as kid.
    /// </summary>
    private HttpRequestMessage Authorized(string path, byte[] body)
    {
        using var guard = root.LockLocalAccountVault();
        using StoredDevice device = Read() ?? throw LoginRequired();
        LocalAccountSummary? account = device.Account;
        if (account is null || account.DeviceExpiresAt <= DateTimeOffset.UtcNow)
        {
            throw LoginRequired();
        }
        using ECDsa key = OpenKey(device);
        if (KeyId(key.ExportSubjectPublicKeyInfoPem()) != account.DeviceKeyId)
        {
            throw Unavailable();
        }
        return Create(device.Origin, path, body, key, account.AccountId, account.DeviceKeyId);
    }

    private static byte[] McpBody(LocalAccountTool tool, JsonElement arguments)
    {
        // Only the listed tools map to a method name; anything else is rejected before its
        // arguments are read.
        string name = tool switch
        {
            LocalAccountTool.SearchServices => "search_services",
            LocalAccountTool.GetService => "get_service",
            LocalAccountTool.StartTask => "start_task",
            LocalAccountTool.GetTaskStatus => "get_task_status",
            LocalAccountTool.CollectTaskResult => "collect_task_result",
            LocalAccountTool.CreateCandidateSnapshot => "create_candidate_snapshot",
            LocalAccountTool.SendProposalInquiry => "send_proposal_inquiry",
            LocalAccountTool.ListSentInquiries => "list_sent_inquiries",
            LocalAccountTool.ReadProposalInbox => "read_proposal_inbox",
            LocalAccountTool.ReplyProposal => "reply_proposal",
            LocalAccountTool.AckProposalItem => "ack_proposal_item",
            LocalAccountTool.ExportProposalReplies => "export_proposal_replies",
            LocalAccountTool.RecordProposalOutcome => "record_proposal_outcome",
            _ => throw RequestInvalid()
        };
        int argumentLimit = tool == LocalAccountTool.StartTask
            ? MaximumStartTaskBytes
            : MaximumMcpBytes;
        byte[] bytes = BoundedObject(arguments, argumentLimit, RequestInvalid);

        if (tool == LocalAccountTool.StartTask)
        {
            // start_task accepts only these three fields. service_id and request_id are checked
            // for length 2..64, and input_json must be present.
            Fields(arguments, "service_id", "request_id", "input_json");
            if (Text(arguments, "service_id") is not { Length: >= 2 and <= 64 } ||
                Text(arguments, "request_id") is not { Length: >= 2 and <= 64 } ||
                !arguments.TryGetProperty("input_json", out JsonElement input))
            {
                throw RequestInvalid();
            }
            _ = LocalHttpReadonlySlot.ReadInputBytes(input);
            using MemoryStream body = new();
            using (Utf8JsonWriter writer = new(body))
            {
                writer.WriteStartObject();
                writer.WriteString("jsonrpc", "2.0");
                writer.WriteString("id", Guid.NewGuid().ToString("N"));
                writer.WriteString("method", "tools/call");
                writer.WriteStartObject("params");
                writer.WriteString("name", name);
                writer.WritePropertyName("arguments");
                // The bound argument bytes are written raw rather than reserialized, so input_json
                // reaches the site exactly as received. The finished envelope is checked against
                // the same 96 KiB bound.
                writer.WriteRawValue(bytes);
                writer.WriteEndObject();
                writer.WriteEndObject();
            }
            if (body.Length > argumentLimit)
            {
                throw RequestInvalid();
            }
            return body.ToArray();
        }

        // has_instant_trial is optional but must be a JSON boolean when present.
        if (tool == LocalAccountTool.SearchServices &&
            arguments.TryGetProperty("has_instant_trial", out JsonElement matching) &&
            matching.ValueKind is not JsonValueKind.True and not JsonValueKind.False)
        {
            throw RequestInvalid();
        }
        // The task tools accept only task_id, which must be "task-" followed by 32 lowercase hex
        // digits.
        if (tool is LocalAccountTool.GetTaskStatus or LocalAccountTool.CollectTaskResult)
        {
            Fields(arguments, "task_id");
            if (!Identifier(Text(arguments, "task_id"), "task-"))
            {
                throw RequestInvalid();
            }
        }
        // Tools that send something to another party require confirm_external_proposal to be
        // literally true. The flag stays in the forwarded arguments.
        if ((tool is LocalAccountTool.SendProposalInquiry or
                     LocalAccountTool.ReplyProposal or
                     LocalAccountTool.RecordProposalOutcome) &&
            (!arguments.TryGetProperty("confirm_external_proposal", out JsonElement confirmed) ||
             confirmed.ValueKind != JsonValueKind.True))
        {
            throw RequestInvalid();
        }
        byte[] encoded = JsonSerializer.SerializeToUtf8Bytes(new
        {
            jsonrpc = "2.0",
            id = Guid.NewGuid().ToString("N"),
            method = "tools/call",
            @params = new
            {
                name,
                arguments
            }
        }, NodeJson.ArchiveOptions);
        // Arguments under 32 KiB can still exceed it once wrapped in the envelope, and are then
        // rejected.
        return encoded.Length <= MaximumMcpBytes ? encoded : throw RequestInvalid();
    }

    private static HttpRequestMessage Create(string site, string path, byte[] bytes,
        ECDsa? key = null, string? issuer = null, string? kid = null)
    {
        // Plain concatenation, so site is expected to carry no trailing path. The same string
        // becomes the token's aud.
        string url = site + path;
        HttpRequestMessage request = new(HttpMethod.Post, url)
        {
            Content = new ByteArrayContent(bytes)
        };
        try
        {
            request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json")
            {
                CharSet = "utf-8"
            };
            if (key is not null)
            {
                // The token lives 60 seconds; for example, iat 1000 gives exp 1060. A random jti
                // makes each token distinct.
                long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                byte[] header = kid is null
                    ? JsonSerializer.SerializeToUtf8Bytes(new { alg = "ES256", typ = "JWT" })
                    : JsonSerializer.SerializeToUtf8Bytes(new
                    {
                        alg = "ES256",
                        typ = "JWT",
                        kid
                    });
                byte[] claims = JsonSerializer.SerializeToUtf8Bytes(new
                {
                    iss = issuer,
                    jti = Guid.NewGuid().ToString("N"),
                    aud = url,
                    iat = now,
                    exp = now + 60,
                    method = "POST",
                    body_sha256 = H1ConnectorProtocol.Hash(bytes)
                });
                // This is compact JWS: base64url header and claims joined by dots. ES256 needs the
                // fixed r||s signature format, 64 bytes for P-256, rather than DER.
                string signingInput = Encode(header) + "." + Encode(claims);
                byte[] signature = key.SignData(Encoding.ASCII.GetBytes(signingInput),
                    HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
                request.Headers.Authorization = new AuthenticationHeaderValue(
                    "Bearer", signingInput + "." + Encode(signature));
            }
            return request;
        }
        catch (System.Security.Cryptography.CryptographicException)
        {
            // The half-built request is disposed so its content is not leaked before the failure
            // is reported as 503.
            request.Dispose();
            throw Unavailable();
        }
    }

    /// <summary>
    /// Null when no device is stored. The file is read through a pinned handle, must fit the
    /// cipher limit and must unprotect for the current user; the plaintext is zeroed after parsing.
    /// </summary>
    private StoredDevice? Read()
    {
        string path = root.LocalAccountVaultPath;
        byte[]? plain = null;
        try
        {
            if (!File.Exists(path))
            {
                return null;
            }
            // FileShare.Read lets other readers in but keeps writers out while the bytes are read.
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            ExecutionArtifactCollector.ValidatePinnedLocalFile(stream, path);
            // An empty file or one over 8 KiB is refused before decryption is attempted.
            if (stream.Length is < 1 or > MaximumCipherBytes)
            {
                throw Unavailable();
            }
            byte[] cipher = new byte[(int)stream.Length];
            stream.ReadExactly(cipher);
            plain = root.LocalAccountVaultProtector().Unprotect(cipher);
            StoredDevice device = JsonSerializer.Deserialize<StoredDevice>(plain, NodeJson.Options) ?? throw Unavailable();
            // A wrong version or empty key is refused, and the record is disposed first so its key
            // bytes are zeroed.
            if (device.Version != 1 || device.Key is not { Length: > 0 })
            {
                device.Dispose();
                throw Unavailable();
            }
            return device;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or
            JsonException or System.Security.Cryptography.CryptographicException)
        {
            // IO, access, JSON and crypto failures all collapse into the single 503 fault.
            throw Unavailable();
        }
        finally
        {
            if (plain is not null)
            {
                CryptographicOperations.ZeroMemory(plain);
            }
        }
    }

    /// <summary>
    /// replace is false for a first save and true when confirming over an existing file. The
    /// plaintext is zeroed whether or not protection and writing succeed.
    /// </summary>
    private void Save(StoredDevice device, bool replace)
    {
        byte[] plain = JsonSerializer.SerializeToUtf8Bytes(device, NodeJson.Options);
        try
        {
            byte[] bytes = root.LocalAccountVaultProtector().Protect(plain);
            // Oversized ciphertext is refused here so that Read's size limit never rejects a file
            // this method wrote.
            if (bytes.Length > MaximumCipherBytes)
            {
                throw Unavailable();
            }
            root.WriteLocalAccountVaultFile(bytes, replace);
        }
        catch (Exception exception) when (exception is IOException or
            UnauthorizedAccessException or System.Security.Cryptography.CryptographicException)
        {
            throw Unavailable();
        }
        finally
        {
            CryptographicOperations.ZeroMemory(plain);
        }
    }

    /// <summary>
    /// The caller owns and must dispose the returned key.
    /// </summary>
    private static ECDsa OpenKey(StoredDevice device)
    {
        ECDsa key = ECDsa.Create();
        try
        {
            // Trailing bytes after the PKCS#8 blob, a key size other than 256 or a different curve
            // OID all count as a damaged vault.
            key.ImportPkcs8PrivateKey(device.Key, out int read);
            if (read != device.Key.Length || key.KeySize != 256 ||
                key.ExportParameters(false).Curve.Oid.Value != "1.2.840.10045.3.1.7")
            {
                throw Unavailable();
            }
            return key;
        }
        catch (System.Security.Cryptography.CryptographicException)
        {
            key.Dispose();
            throw Unavailable();
        }
        catch
        {
            key.Dispose();
            throw;
        }
    }

    /// <summary>
    /// The localhost test is passed to SiteOrigin. The Uri it returns is cut to scheme and
    /// authority, so any path or query is dropped.
    /// </summary>
    private static string Site(Uri origin) => H1ConnectorProtocol.SiteOrigin(
        origin.OriginalString, origin.IsAbsoluteUri && origin.Host == "localhost")
        .GetLeftPart(UriPartial.Authority);

    private static string Email(string value)
    {
        if (value is not { Length: > 0 and <= 254 } ||
            !System.Net.Mail.MailAddress.TryCreate(value, out System.Net.Mail.MailAddress? parsed) ||
            !parsed.Address.Equals(value, StringComparison.OrdinalIgnoreCase))
        {
            throw EnrollmentInvalid();
        }
        return value.ToLowerInvariant();
    }

    private static void RequireEnrollment(StoredDevice device, string site, string email)
    {
        if (device.Origin != site || device.Email != email)
        {
            throw EnrollmentInvalid();
        }
    }

    /// <summary>
    /// Exactly 32 lowercase hex digits must follow the prefix; for example, "acct-" ids are 37
    /// characters long. Uppercase hex fails.
    /// </summary>
    private static bool Identifier(string? value, string prefix) => value is not null &&
        value.Length == prefix.Length + 32 &&
        value.StartsWith(prefix, StringComparison.Ordinal) && value[prefix.Length..].All(char.IsAsciiHexDigitLower);

    /// <summary>
    /// 2 to 64 ASCII characters of letters, digits, '-', '.' or '_', starting with a letter or
    /// digit; "card_01" passes and "-x" fails.
    /// </summary>
    private static bool CardIdentifier(string? value) => value is not null &&
        value.Length is >= 2 and <= 64 && char.IsAsciiLetterOrDigit(value[0]) &&
        value.All(static character => char.IsAsciiLetterOrDigit(character) ||
                                          character is '-' or '.' or '_');

    /// <summary>
    /// Duplicate property names are rejected before size is counted. The limit counts the UTF-8
    /// bytes of the raw text, whitespace included.
    /// </summary>
    private static byte[] BoundedObject(JsonElement value, int limit, Func<NodeFault> invalid)
    {
        if (value.ValueKind != JsonValueKind.Object)
        {
            throw invalid();
        }
        NodeJson.CheckDuplicates(value, invalid);
        string raw = value.GetRawText();
        if (Encoding.UTF8.GetByteCount(raw) > limit)
        {
            throw invalid();
        }
        return Encoding.UTF8.GetBytes(raw);
    }

    /// <summary>
    /// Rejects unknown names, compared ordinally and case-sensitively. It does not require any
    /// allowed field to be present.
    /// </summary>
    private static void Fields(JsonElement value, params string[] allowed)
    {
        foreach (JsonProperty property in value.EnumerateObject())
        {
            if (!allowed.Contains(property.Name, StringComparer.Ordinal))
            {
                throw RequestInvalid();
            }
        }
    }

    private static string? Text(JsonElement value, string name) =>
        value.TryGetProperty(name, out JsonElement item) &&
        item.ValueKind == JsonValueKind.String ? item.GetString() : null;

    private static void SetMcpAccept(HttpRequestMessage request)
    {
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("text/event-stream"));
    }

    /// <summary>
    /// The key id hashes the PEM text itself, so it depends on the exact PEM string the key
    /// exports.
    /// </summary>
    private static string KeyId(string publicKey) => H1ConnectorProtocol.Hash(Encoding.UTF8.GetBytes(publicKey));
    /// <summary>
    /// Base64url without padding, as the JWS segments need.
    /// </summary>
    private static string Encode(byte[] bytes) => Convert.ToBase64String(bytes)
        .TrimEnd('=').Replace('+', '-').Replace('/', '_');
    private static NodeFault RequestInvalid() => new(400, "local_account_request_invalid",
        "本机账号仅允许固定的站点操作和有界参数。", false, "修正请求后再试。");
    private static NodeFault EnrollmentInvalid() => new(400, "local_account_enrollment_invalid",
        "本机登录资料或站点回执与当前设备不匹配。", false, "修正请求后再试。");
    private static NodeFault LoginRequired() => new(401, "local_account_login_required",
        "请由本人在本机完成 PELNORO 邮箱登录。", false, "修正请求后再试。");
    private static NodeFault Unavailable() => new(503, "local_account_unavailable",
        "本机账号保护资料无法使用。", false, "修正请求后再试。");
    private static readonly Uri PublicOrigin = new("https://pelnoro.example");
}
