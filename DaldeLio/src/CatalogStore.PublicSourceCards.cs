/*
 * Publishes a checked public source as an unclaimed catalog card inside the caller's SQLite
 * transaction, or reuses the card already stored for that source. CompletePublicSourceIn matches
 * the request to its stored contribution row by digest. It then fills and validates the proposed
 * card through PreparePublicCard and ValidatePublicCard, and stamps the stored body with
 * PublicBody. The new card is written as a listing, a public capability row and revision 1 before
 * the receipt is saved. FailPublicSource marks a still-processing contribution as failed in its
 * own transaction. WritePublicCorrection commits only after the correction writer returns.
 */
using Microsoft.Data.Sqlite;
using System.Buffers;
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace DaldeLio;

public sealed partial class CatalogStore
{
    /// <summary>
    /// Runs entirely in the caller's transaction and never commits. It returns 200 for a finished
    /// replay or a reused card, and 201 for a newly published one.
    /// </summary>
    private PublicContributionResult CompletePublicSourceIn(
        SqliteConnection db, SqliteTransaction tx, string contributionId,
        JsonObject value, PublicSourceDocument source, string origin, bool synthetic,
        Action<JsonObject>? maintainedTransform = null, string? maintainedIdentity = null,
        PublicContributionPolicy policy = PublicContributionPolicy.Strict)
    {
        // The request's source_url must be a string, and PublicUrl(source.Url) must equal it. A
        // check made for another URL fails with 409 before anything is read or written.
        string requestedUrl = value["source_url"]!.GetValue<string>();
        if (PublicUrl(source.Url) != requestedUrl) throw Fault("public_source_mismatch", "来源检查不对应原请求。", 409);
        string finalUrl = PublicUrl(source.FinalUrl);

        // The card is prepared before the contribution row is read. A card that fails validation
        // therefore faults even when the contribution already finished.
        var prepared = PreparePublicCard(value, source, policy);
        using (var restore = Store.Cmd(db,
                   "SELECT digest,status,response_json FROM public_contributions WHERE id=$id AND kind='source'",
                   ("$id", contributionId)))
        {
            restore.Transaction = tx; using var r = restore.ExecuteReader();
            if (!r.Read()) throw Fault("not_found", "贡献请求不存在。", 404);
            // The stored digest binds the contribution id to its original payload. Completing the
            // same id with a different value is a 409 conflict, not an overwrite.
            if (r.GetString(0) != PublicDigest("source", value))
                throw Fault("public_request_conflict", "完成的来源与原请求不同。", 409);
            // Any status other than processing means the work is already done. The stored response
            // is returned as 200 after the scope check, so repeated completion writes nothing.
            if (r.GetString(1) != "processing")
            {
                var response = JsonNode.Parse(r.GetString(2))!.AsObject();
                RequirePublicContributionScope(db, tx, "source", value, response);
                return new PublicContributionResult(200, response);
            }
        }
        // Without a maintained identity, this finds the earliest card whose source_url or recorded
        // final_url matches either the requested or the final URL. The created_at,service_id order
        // makes the pick stable. With an identity, only that exact service_id is looked up.
        var existingPublic = maintainedIdentity is null
            ? Scalar(db, tx, "SELECT service_id FROM public_capabilities WHERE source_url IN($source,$final) OR json_extract(body_json,'$.source_check.final_url') IN($source,$final) ORDER BY created_at,service_id LIMIT 1", ("$source", requestedUrl), ("$final", finalUrl)) as string
            : Scalar(db, tx, "SELECT service_id FROM public_capabilities WHERE service_id=$id", ("$id", maintainedIdentity)) as string;
        if (existingPublic is not null)
        {
            // The reuse path leaves the existing card untouched. It records a receipt pointing at
            // the card's current version, with the last flag set to true.
            Store.RequirePublicIntent(db, tx, existingPublic);
            var existing = Active(db, tx, existingPublic);
            var reused = Receipt(contributionId, "published", origin, existingPublic, existing.Version, null, null,
                [requestedUrl],
                ["同一来源已收录；本次复用原名片，没有匿名覆盖既有事实。更正请走版本化更正入口。"], true);
            SavePublicReceipt(db, tx, contributionId, reused);
            return new PublicContributionResult(200, reused);
        }
        // The same requested URL always derives the same id: "cap-" followed by the first 24
        // characters of its hash.
        string id = maintainedIdentity ?? "cap-" + Hash(requestedUrl)[..24];
        // The id can be held by a record that the public_capabilities lookup above did not match.
        // In that case the request fails rather than replacing that record.
        var existingMaintained = ReadExisting(db, tx, id);
        if (existingMaintained is not null)
            throw Fault("public_source_identity_conflict", "公开来源编号与现有记录冲突；没有覆盖。", 409);
        // All services rows count toward capacity. With maxServices at 500 and 500 rows present,
        // the request fails with 429.
        if (Convert.ToInt64(Scalar(db, tx, "SELECT count(*) FROM services"), CultureInfo.InvariantCulture) >= maxServices)
            throw Fault("capacity_limit", "目录容量已满。", 429);
        // One timestamp feeds the body, the listing, the capability row and the revision, so their
        // times agree.
        string now = DateTimeOffset.UtcNow.ToString("O");
        var body = PublicBody(prepared, value, source, id, 1, now, origin);
        // The transform edits the body after validation and before the catalog item and legacy
        // card are derived. Its edits reach every stored copy without being validated again.
        maintainedTransform?.Invoke(body);
        var item = PublicCatalogItem(body, requestedUrl, id, source.CheckedAt);
        if (maintainedIdentity is not null) item = item with
        {
            SourceItemKey = "programmatic:" + id
        };
        if (synthetic) item = item with { DataOrigin = "synthetic_fixture" };
        SaveListing(db, tx, id, item, null, 1, PublicActor,
                    now, PublicLegacyCard(body, id));
        // The same serialized body is stored as the current capability and, in the next statement,
        // as revision 1 tied to this contribution.
        Run(db, tx,
            "INSERT INTO public_capabilities(service_id,source_url,body_json,created_at,updated_at) VALUES($id,$source,$body,$now,$now)",
            ("$id", id), ("$source", requestedUrl), ("$body", body.ToJsonString(Json.Options)), ("$now", now));
        Run(db, tx,
            "INSERT INTO public_capability_revisions(service_id,version,body_json,contribution_id,created_at) VALUES($id,1,$body,$contribution,$now)",
            ("$id", id), ("$body", body.ToJsonString(Json.Options)), ("$contribution", contributionId), ("$now", now));
        // The key list includes the service-filled defaults as well as contributor fields. The
        // warnings are the source's own warnings plus a fixed unclaimed notice.
        var receipt = Receipt(contributionId, "published", origin, id, 1, null, prepared.Select(p => p.Key).ToArray(), [requestedUrl],
                              source.Warnings.Concat(new[] { "第三方公开资料，尚未被提供者认领；投稿者的测试声明不是本站认证，也不是持续可用保证。" }).ToArray(), false);
        // The revision is tracked before the receipt is saved, all in the same transaction.
        TrackPublicationRevision(db, tx, id);
        SavePublicReceipt(db, tx, contributionId, receipt);
        return new PublicContributionResult(201, receipt);
    }

    /// <summary>
    /// Uses its own connection and transaction. If the row is no longer processing, it returns
    /// without committing, so nothing changes.
    /// </summary>
    public void FailPublicSource(string contributionId, string code, string message, string origin)
    {
        using var db = store.Open(); using var tx = db.BeginTransaction();
        if (Scalar(db, tx, "SELECT response_json FROM public_contributions WHERE id=$id AND status='processing'",
                ("$id", contributionId)) is not string stored) return;
        var response = JsonNode.Parse(stored)!.AsObject();
        // Only status, error_code, message, warnings and next_actions are overwritten. The rest of
        // the stored response is kept.
        response["status"] = "failed"; response["error_code"] = code; response["message"] = message;
        response["warnings"] = new JsonArray("本次来源读取失败，没有发布新的名片；原来源和处理回执保留。");
        response["next_actions"] = new JsonArray("读取原请求状态；核对公开来源后使用新的request_id提交。");
        SavePublicReceipt(db, tx, contributionId, response);
        tx.Commit();
    }

    /// <summary>
    /// Works on a deep clone so the request stays unchanged. Unknown keys are rejected before any
    /// default is filled in.
    /// </summary>
    private static JsonObject PreparePublicCard(JsonObject request, PublicSourceDocument source,
        PublicContributionPolicy policy = PublicContributionPolicy.Strict)
    {
        var card = request["proposed_card"] is JsonObject proposed ? (JsonObject)proposed.DeepClone() : [];
        foreach (var key in card.Select(p => p.Key))
            if (!PublicCardFields.Contains(key)) throw Fault("invalid_public_field", "不支持的拟定字段：" + key, 400);
        // These fields are service-owned even when a contributor supplies conflicting values.
        card["record_kind"] = "public_source"; card["provider_claimed"] = false; card["availability"] = "unknown";
        // ??= fills both a missing key and an explicit JSON null. A contributor's null title
        // becomes the source title, or the source host, trimmed to 80 characters.
        card["title"] ??= TrimPublicText(source.Title ?? new Uri(source.Url).Host, 80);
        card["summary"] ??= TrimPublicText(source.Description ?? "根据公开来源收录；用途、调用条件和价格仍待补充核对。", 260);
        card["description"] ??= source.Description ?? "";
        card["category"] ??= "development"; card["author_name"] ??= null;
        foreach (var f in new[] { "tags","representative_queries","inputs","outputs","limitations" })
            card[f] ??= new JsonArray();
        // The default invocation treats the source page itself as a web_app entry with unknown
        // authentication.
        card["invocation"] ??= new JsonObject { ["kind"]="web_app", ["entry_url"]=source.Url, ["method"]=null, ["command"]=null,
            ["authentication"]=new JsonObject{["kind"]="unknown",["notes"]="仅核对来源可读；使用方式与鉴权待补充。"},
            ["requirements"]=new JsonArray("调用条件尚未核对。") };
        card["pricing"] ??= new JsonObject { ["model"]="unknown", ["notes"]="第三方价格未知；本站收录免费不代表第三方调用免费。", ["source_url"]=null };
        card["data_handling"] ??= new JsonObject { ["location"]="unknown", ["notes"]="数据流向及留存期限待核对。" };
        card["terms_url"] ??= null; card["callability"] ??= "documentation_only";
        card["sources"] ??= new JsonArray(new JsonObject { ["url"]=source.Url, ["title"]=TrimPublicText(source.Title ?? "公开来源", 250), ["checked_at"]=source.CheckedAt.ToString("O"), ["basis"]="public_record" });
        card["verification"] ??= new JsonObject { ["level"]="documentation_only", ["reported_by"]="contributor", ["checked_at"]=source.CheckedAt.ToString("O"),
            ["software_version"]=null, ["outcome"]="not_tested", ["test_summary"]="仅读取公开来源；未调用所述工具。",
            ["checks_performed"]=new JsonArray("来源HTTPS响应可读取"), ["not_verified"]=new JsonArray("功能、鉴权、安装、输出质量、长期可用性均未由本站测试。"), ["evidence_urls"]=new JsonArray(source.Url) };
        card["unknowns"] ??= new JsonArray("仅来源可读性已核对；具体能力边界、使用条件、价格和运行状态仍待补充。");
        // Validation runs after the defaults and the forced authority fields, so a sparse request
        // can still pass.
        ValidatePublicCard(card, policy); return card;
    }

    /// <summary>
    /// Cuts by UTF-16 length. A 100-character title with length 80 keeps its first 80 characters,
    /// and shorter text is returned unchanged.
    /// </summary>
    private static string TrimPublicText(string value, int length) => value.Length <= length ? value : value[..length];

    /// <summary>
    /// Copies only the known card fields into a synthetic source request with a fixed request_id.
    /// That request goes through the shared schema validation under the given policy, followed by
    /// stricter checks.
    /// </summary>
    private static void ValidatePublicCard(JsonObject card, PublicContributionPolicy policy = PublicContributionPolicy.Strict)
    {
        var focus = new JsonObject();
        foreach (var key in PublicCardFields)
            if (card.ContainsKey(key)) focus[key] = card[key]?.DeepClone();
        // Prefers the card's own source_url and falls back to the url of the first sources entry.
        // With neither present, the card fails with 400.
        string? cardSourceUrl = card["source_url"]?.GetValue<string>()
            ?? card["sources"]?[0]?["url"]?.GetValue<string>()
            ?? throw Fault("public_sources_required", "需要来源网址。", 400);
        PublicContributionValidation.Validate("source", JsonSerializer.SerializeToElement(new JsonObject
        {
            ["schema_version"] = "pelnoro.public-source.v1", ["request_id"] = "internal-validation",
            ["public_intake"] = true, ["source_url"] = cardSourceUrl,
            ["proposed_card"] = focus
        }, Json.Options), policy);
        PublicText(card, "title", 2, 80); PublicText(card, "summary", 5, 260); PublicText(card, "description", 0, 5000);
        // The category must be a known key, and the catch-all value "all" is refused.
        if (!Rules.Categories.ContainsKey(PublicText(card, "category", 1, 2000)) || OptionalText(card, "category") == "all")
            throw Fault("invalid_public_category", "能力类别无效。", 400);
        // Public submissions cannot authoritatively claim provider ownership or a current accepting state.
        if (card["record_kind"]?.GetValue<string>() == "public_source" &&
            card["provider_claimed"]?.GetValueKind() == JsonValueKind.False &&
            OptionalText(card, "availability") == "unknown") { }
        else throw Fault("public_authority_forbidden", "公开投稿不能声明提供者认领或当前接单状态。", 400);
        if (card["invocation"] is not JsonObject invocation) throw Fault("invalid_invocation", "调用类型无效。", 400);
        // Only these six invocation kinds are accepted. A missing kind also fails.
        if (OptionalText(invocation, "kind") is not ("http_api" or "remote_mcp" or "local_cli" or "local_library" or "web_app" or "human_contact"))
            throw Fault("invalid_invocation", "调用类型无效。", 400);
        // A present entry_url is run through PublicUrl, and the returned value is discarded.
        if (OptionalText(invocation, "entry_url") is { } entry) PublicUrl(entry);
        // Limitations and unknowns are checked with 30 instead of 20. The value 1500 is passed for
        // every list.
        foreach (var array in new[] { "tags","representative_queries","inputs","outputs","limitations","unknowns" })
            PublicTexts(card, array, array is "limitations" or "unknowns" ? 30 : 20, 1500);
        // Between 1 and 25 sources are required. Each must be an object whose url passes
        // PublicText and PublicUrl.
        if (card["sources"] is not JsonArray sources || sources.Count < 1 || sources.Count > 25)
            throw Fault("public_sources_required", "需要1—25项公开来源。", 400);
        foreach (var item in sources) {
            if (item is not JsonObject source) throw Fault("invalid_public_source", "来源格式无效。", 400);
            PublicUrl(PublicText(source, "url", 1, 2000));
        }
        // A missing pricing object or a model outside this list fails with 400.
        if (card["pricing"] is not JsonObject pricing ||
            OptionalText(pricing, "model") is not ("documented_free" or "free_noncommercial" or "free_tier" or "paid" or "unknown" or "open_source_self_hosted"))
            throw Fault("invalid_public_price", "价格模型无效。", 400);
    }

    /// <summary>
    /// Clones the card and stamps service-owned fields over any same-named card values.
    /// submitter_identity_verified is always false, and submitted_by defaults to an anonymous
    /// entry. For id cap-x, read_url is the public origin followed by /api/v1/capabilities/cap-x.
    /// </summary>
    private static JsonObject PublicBody(JsonObject card, JsonObject request, PublicSourceDocument source, string id,
        int version, string now, string origin)
    {
        var body = card.DeepClone().AsObject();
        body["schema_version"]="pelnoro.capability.v1"; body["service_id"]=id; body["version"]=version;
        body["source_url"]=source.Url; body["ownership_state"]="unclaimed";
        body["submitted_by"]=request["submitted_by"]?.DeepClone() ?? new JsonObject { ["kind"]="anonymous", ["name"]="未验证投稿者" };
        body["submitter_identity_verified"]=false; body["source_check"]=JsonSerializer.SerializeToNode(source, Json.Options);
        body["created_at"]=now; body["updated_at"]=now;
        body["read_url"]=PublicOrigin(origin)+"/api/v1/capabilities/"+id;
        body["page_url"]=PublicOrigin(origin)+"/capabilities/"+id;
        body["verification_scope"]="verification为投稿者上报；source_check仅为本站来源读取，不升级为功能验证或官方认证。";
        return body;
    }

    /// <summary>
    /// Maps the body to a contact-only catalog item. The contact entry falls back to the source
    /// URL, and the provenance id is "source-" plus the first 24 characters of the source hash.
    /// </summary>
    private static CatalogItem PublicCatalogItem(JsonObject body, string source, string id, DateTimeOffset checkedAt)
    => new()
    {
        ServiceId=id,
        SourceItemKey="public-source-v1",
        SourceUrl=source,
        ObservedAt=checkedAt,
        Title=body["title"]!.GetValue<string>(), Description=body["description"]!.GetValue<string>(),
        DisplayName=OptionalText(body,"author_name") ?? "公开来源（未认领）",
        Categories=[body["category"]!.GetValue<string>()],
        ContactEntry=body["invocation"]?["entry_url"]?.GetValue<string>() ?? source,
        AccessMode="contact_only",
        PriceInfo=new CatalogPrice{Type="unknown",Conditions=body["pricing"]?["notes"]?.GetValue<string>()},
        Availability=new(), StockInfo=new(), DataOrigin="real",
        Provenance=[new(
            "source-" + Hash(source)[..24], source, checkedAt,
            ["title","description","categories","contact_entry","price_info"], "available")]
    };

    private static Card PublicLegacyCard(JsonObject body, string id)
    {
        // Rechecks each list, then keeps at most 20 entries trimmed to 500 characters. A card with
        // 30 limitations loses the last 10 in this form.
        string[] LegacyTexts(string field) => PublicTexts(body, field, field == "limitations" ? 30 : 20, 1500)
            .Take(20).Select(t => TrimPublicText(t, 500)).ToArray();
        var invocation = body["invocation"]!.AsObject();
        var kind=invocation["kind"]!.GetValue<string>();
        // The kind decides both mappings. For example, human_contact becomes human_or_physical and
        // contact, local_cli becomes task_isolated and web, http_api becomes remote_service and
        // api, and web_app becomes remote_service and web.
        bool local=kind is "local_cli" or "local_library";
        var source=body["source_url"]!.GetValue<string>();
        return new Card {
            ServiceId=id, ProviderId=EditorProvider,
            ProviderName=OptionalText(body,"author_name") ?? "公开来源（未认领）",
            AuthorName=OptionalText(body,"author_name"), ExecutionProvider="第三方原工具/服务；本站不执行",
            Title=body["title"]!.GetValue<string>(), Summary=body["summary"]!.GetValue<string>(),
            Description=body["description"]!.GetValue<string>(), Category=body["category"]!.GetValue<string>(),
            RuntimeKind= kind=="human_contact"?"human_or_physical":local?"task_isolated":"remote_service",
            Tags=LegacyTexts("tags"), RepresentativeQueries=LegacyTexts("representative_queries"),
            Inputs=LegacyTexts("inputs"), Outputs=LegacyTexts("outputs"), Limitations=LegacyTexts("limitations"),
            DataPolicy=TrimPublicText(body["data_handling"]?["notes"]?.GetValue<string>() ?? "未知", 1200),
            EntryKind=kind=="human_contact"?"contact":kind is "http_api" or "remote_mcp"?"api":"web",
            EntryUrl=OptionalText(invocation,"entry_url") ?? source, SourceUrl=source, OriginKind="public_lead",
            Pricing=new Price{Mode="quote",Currency="",AmountMinor=null,Unit="未知；以完整公开资料为准",
                              Includes=TrimPublicText(body["pricing"]?["notes"]?.GetValue<string>() ?? "价格未知",500)},
            Availability="unknown", AvailabilityNote=local?"需要安装/准备运行环境；未报告当前接单状态。":"公开来源可读不代表持续可调用或提供者接单。"
        };
    }

    /// <summary>
    /// Commits only when WritePublicCorrectionIn returns. If it throws, the transaction is disposed
    /// without a commit.
    /// </summary>
    public PublicContributionResult WritePublicCorrection(JsonElement input, string origin)
    {
        using var db=store.Open(); using var tx=db.BeginTransaction();
        var result = WritePublicCorrectionIn(db, tx, input, origin);
        tx.Commit(); return result;
    }
}
