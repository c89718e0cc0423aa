/*
 * Builds a discovery manifest by serializing a caller-supplied object into a JSON object and
 * attaching capability sections under fixed keys, each built as an anonymous object and serialized
 * with the shared Json.Options. Every URL in those sections is the trimmed origin followed by a
 * literal path. The boolean switches passed in decide which sections report real writes as enabled
 * and which availability strings are chosen. An optional embedding provider's health state picks
 * the semantic-search wording. When PreviewDirectoryRead.Active is set, a final step overwrites
 * the entry section with a GET-only variant and adds a bridge description, so that step has to run
 * after the others.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace DaldeLio;

/// <summary>
/// Keeps the historical, verified contract immutable while exposing an explicit capability profile
/// for the current source checkout. No endpoint is claimed as real-environment accepted by itself.
/// </summary>
public static class IntentCardManifest
{

    /// <summary>
    /// Returns the caller's object as a mutable JsonObject. Twelve sections are always added, and a
    /// thirteenth, preview_read_bridge, is added in preview mode. Each section is assigned through
    /// the indexer, so a property of the same name already present in the serialized original is
    /// replaced rather than duplicated. All switches default to false. A call that passes only
    /// original and origin therefore reports every real_writes_enabled flag as false,
    /// owner_storage_status as "draft_validation_only" and provider_availability as
    /// "not_installed".
    /// </summary>
    public static JsonObject Enrich(
        object original,
        string origin,
        bool accountsEnabled = false,
        bool writingEnabled = false,
        bool candidatesEnabled = false,
        bool publicMcpCandidatesEnabled = false,
        IEmbeddingProvider? semanticProvider = null)
    {
        // SerializeToNode builds a new node tree, so later edits never touch the caller's object.
        // original must be non-null and must serialize to a JSON object, because AsObject throws
        // InvalidOperationException for an array or a primitive. Each section below gets its own
        // SerializeToNode result. This matters because a JsonNode can belong to only one parent,
        // and attaching one node instance under two keys throws.
        var root = JsonSerializer.SerializeToNode(original, Json.Options)!.AsObject();
        // TrimEnd('/') strips every trailing slash. An origin of "site//" becomes "site", and
        // contract_url becomes "site/api/v1/intent-catalogs/contract" with a single separator.
        // Paths are joined with plain +, not string interpolation, so placeholders such as
        // {card_id}, {group_id} or {public_query} stay as literal braces in the output. A null
        // origin throws here, before anything is added to root.
        var o = origin.TrimEnd('/');

        // Catalog section. Its only switch-dependent value is publisher_write_enabled, taken from
        // writingEnabled. exact_fields embeds LightweightCatalogContract.ExactFields as it is at
        // call time, so the manifest mirrors that member without a second copy to maintain. Every
        // other value is fixed text or an origin-prefixed URL. Descriptive strings such as
        // trust_boundary and grouping_scope are advertised wording only; this method checks none
        // of them against behaviour.
        root["lightweight_catalog"] = JsonSerializer.SerializeToNode(new
        {
            contract_version = "pelnoro.catalog.document.v1",
            publisher_write_enabled = writingEnabled,
            contract_url = o + "/api/v1/intent-catalogs/contract",
            editor_url = o + "/zh/catalog-editor",
            card_catalog_api = o + "/api/v1/cards/{card_id}/catalog",
            card_catalog_page = o + "/zh/cards/{card_id}/catalog",
            public_search_api = o + "/api/v1/intent-catalogs/search",
            public_catalog_page = o + "/zh/catalogs",
            groups_api = o + "/api/v1/intent-catalogs/groups",
            group_detail_api = o + "/api/v1/intent-catalogs/groups/{group_id}",
            grouping_scope = "conservative same-principal/source/reference/static-declaration navigation; complete original members; no cross-supplier same-product or evidence-weight inference",
            evidence_contract_api = o + "/api/v1/intent-catalogs/evidence/contract",
            evidence_scope = "versioned exact-scope materials/reports and append-only corrections; original source grade and current public scope rechecked; ordinary submissions remain unknown; no public verification-write route or installed physical-goods verifier",
            best_for = "current authorized public capability card; independent catalog snapshot; no principal IDs",
            exact_fields = LightweightCatalogContract.ExactFields,
            current_static_acceptance_state = "retained_as_needs_check; partial coverage is explicit",
            trust_boundary = "seller_claim_only_not_platform_verified",
            maximums = 0,
            inventory_stock_realtime_price_true_weight_or_physical_goods_verification = false,
            next_operation = "bounded JSON and selected-column CSV/plain xlsx mapping; scoped dynamic sync; per-card/cross-public-catalog queries and conservative navigation groups; attribute evidence association/history, no inferred same-product or automatic verification",
        }, Json.Options);

        // Keep this separate from the card itself: the compatibility card stays immutable.
        root["intent_cards"] = JsonSerializer.SerializeToNode(new
        {
            validation_version = "V2.1.1-FINAL",
            validation_capability_version = "pelnoro.intent-card.v1",
            schema_url = o + "/api/v1/intent-card/schema",
            validate_url = o + "/api/v1/intent-card/validate",
            public_projection_url = o + "/intent-cards",
            skill_url = o + "/skills/intent-cards.txt",
            card_types = new[]{"capability", "need"},
            visibility_levels = new[]{"public", "private"},
            public_need_projection = new
            {
                real_writes_enabled = writingEnabled,
                status = "Follows the public directory read switch; disabled instances return503",
                search_api = o + "/api/services?card_type=need&q={public_query}&page=1&limit=20",
                detail_api = o + "/api/services/{id}?card_type=need&version={version}",
                page = o + "/services/{id}?card_type=need&version={version}",
                acceptance_requirement = "L1 owned principal plus explicit complete-payload confirmation; no automatic conversion of private needs",
                scope_note = "Public published needs only, separate from the capability candidate/semantic/sphere pools. Current and historical visibility are rechecked.",
            },
            contact_policies = new[]{"disabled", "manual_mailbox", "agent_auto", "contact_only"},
            local_standard = "stage_6_incremental_local_engineering_real_acceptance_pending",
            owner_storage_status = writingEnabled ? "validated_authenticated_owner_storage" : "draft_validation_only",
            limits = new
            {
                saves = false,
                publishes = false,
                certifies = false,
                enables_mailbox = false,
                contacts_endpoint = false,
                executes = false,
                grants_authority = false,
                array_items = 0,
                fields = 0,
                forwarded_body_bytes = 65_536,
            },
            manifest_availability = new
            {
                intent_account = "available_in_this_source",
                private_intent_storage = "available_in_this_source",
                normal_email_account = accountsEnabled
                    ? "normal_email_availability_in_account_status_advanced_key_remains_pending"
                    : "not_enabled",
                private_card_reads = writingEnabled ? "authenticated_L1_owner_only" : "not_enabled",
                intent_matching = "trusted_local_review_core_only_no_real_verification_established",
                candidate_snapshots = writingEnabled ? "authenticated_owner_api" : "not_enabled",
                ledger = writingEnabled ? "signed_owner_only_retained_counts_unknowns_and_source_groups" : "not_enabled",
                private_ai_web_shell = writingEnabled ? "explicit_authenticated_owner_lists_and_drafts" : "guest_shell_only_no_personal_data",
                natural_language_entry = "seven_typed_user_AI_tasks_clarification_review_existing_tools_no_site_model",
                private_matching = writingEnabled ? "explicit_owner_confirmed_structured_watch" : "not_enabled",
                private_research = writingEnabled ? "explicit_owner_user_AI_trace" : "not_enabled",
                proposal_mailbox = writingEnabled ? "structured_async_mailbox" : "not_enabled",
                open_adapters = "not_established_by_this_manifest",
                public_contribution = "not_established_by_this_manifest",
            },
            natural_language_boundary = "The user's AI may prepare a capability or need draft against the versioned schema. Validation gives field errors only; it does not obtain publishing, account, disclosure, endpoint or execution authorization.",
            existing_submission_boundary = "Never send a private need, task history, original file, identity proof, token or credentials to the existing public-contribution endpoint. Use the separately enabled, request-signed owner endpoints for private storage; the validator itself never saves anything.",
            account = new
            {
                real_writes_enabled = accountsEnabled,
                account_status = o + "/api/v1/account/status",
                registration = o + "/api/v1/account/register",
                email_code_start = o + "/api/v1/account/email/begin",
                email_code_complete = o + "/api/v1/account/email/complete",
                email_code_logout = o + "/api/v1/account/email/logout",
                current_account = o + "/api/v1/account/me",
                account_export = o + "/api/v1/account/me/export",
                signature = "ES256/P1363 request proof; exact origin+path, method, body_sha256, iss, jti, iat and exp (at most 300 seconds). No private key is transmitted. Registration proves its proposed key first; other requests use the account's own registered key.",
                not_established_by = "Pending key registration is not L1 or L2. Email-code availability/mode follows account/status; verified contact grants L1 only, not identity verification or automatic mailbox consent. Legacy publisher enrollment remains separate. Private card storage is separately enabled and authorization-checked.",
            },
            card_management = new
            {
                real_writes_enabled = writingEnabled,
                web_editor = o + "/intent-account",
                save_draft_or_publish = o + "/api/v1/intent-cards/save",
                own_card_list = o + "/api/v1/intent-cards/me/list",
                own_card_read = o + "/api/v1/intent-cards/me/{id}",
                own_card_metrics = o + "/api/v1/intent-cards/me/{id}/metrics",
                metric_scope = "Read-only retained source counts across stable ID versions, separated read/AI retrieval/inquiry/reported calls/observations. Unmeasured humans, AI selection and verified execution remain null/unknown; no new tracking or identity merge.",
                account_derivation = "account derived only from ES256 proof, never a selected account query",
                not_erasure_or_privacy_policy = "Private cards and earlier private revisions never enter public reads. Archiving hides a card but does not erase history; correction/deletion requests follow the operator privacy policy. No automatic purge is claimed.",
            },
            not_established_by = "L0/L1/L2 are separate authorization requirements. Account-key control is not contact or principal verification. Ordinary publishing and inquiry require L1 plus ownership/consent, not an L2 identity badge. Resource claims independently verify original-channel control. A syntactically valid draft is never a published or claimed card.",
            contact_and_availability_policy = "manual_mailbox needs no agent endpoint but requires the publisher's explicit opt-in. agent_auto requires an authorized HTTPS endpoint. contact_only and disabled must not be silently converted into mailbox recipients. Mailbox availability follows proposal_mailbox and actual authorized delivery receipts.",
            not_manual = "A lightweight index and evidence network; no official commercial ranking, no mandatory transaction routing, no always-running platform AI, email registration only when its actual channel is enabled; no universal AI notification claim.",
            summary_zh = "用户AI可先按Schema编制能力或需求草稿；校验不保存、不发布、不认证、不启用信箱。私人需求不要投旧公开投稿入口。账户请求签名与pending登记独立受开关控制；联系方式与主体核验仍须真实证据。本人列表与保存须另检查是否启用、请求签名及L1归属权限；普通公开能力需本人确认，不强制主体身份标识。长期匹配以private_matching实际开关及本人开启回执为准；结构化信箱以proposal_mailbox实际开关、权限和主动收件政策为准。",
        }, Json.Options);

        // Self-service deletion-request creation and writes are explicitly
        // switch-gated and default off.
        root["owner_data_requests"] = JsonSerializer.SerializeToNode(new
        {
            real_writes_enabled = writingEnabled,
            capability_version = "pelnoro.intent-data-request.v1",
            create_api = o + "/api/v1/account/data-requests/create",
            read_api = o + "/api/v1/account/data-requests/read",
            list_api = o + "/api/v1/account/data-requests/list",
            supported_targets = new[]{"account", "card", "research_task"},
            supported_types = new[]{"delete", "correct"},
            owner_binding = "Current L1 owner for new requests; exact signed owner read/list. Card target must be self-created, not an arbitrary claimed third-party resource.",
            not_erasure_confirmation = "A private processing request only. Pending, clarification and rejection do not erase/correct target bodies, revisions, related tasks, messages, exports or backups. Current erasure scope is not implemented by these routes; /privacy gives remaining limits.",
        }, Json.Options);

        // Full entry section for the typed task flow. It reads no switch, so it is identical for
        // every call with the same origin. When PreviewDirectoryRead.Active is true, the block
        // near the end assigns root["intent_entry"] again and this object is replaced. That block
        // must therefore stay after this assignment. The limits value is a single descriptive
        // string rather than numeric fields, and required_questions and result_statuses are fixed
        // arrays.
        root["intent_entry"] = JsonSerializer.SerializeToNode(new
        {
            status = "user_AI_first_typed_task_return_with_local_manual_fallback",
            page = o + "/",
            request_contract = "pelnoro.intent-task.request.v1",
            reply_contract = "pelnoro.intent-task.reply.v1",
            reply_schema_url = o + "/assets/intent-task.schema.json",
            draft_api = o + "/api/v1/intent-assistant/prepare-draft",
            contract_url = o + "/assets/intent-draft-contract.json",
            maximum_automatic_steps = 0,
            automatic_publication = false,
            automatic_inquiry = false,
            required_questions = new[] { "discover", "draft_capability", "draft_need", "manage_card", "research", "matches", "metrics" },
            result_statuses = new[] { "ready", "clarify", "unsupported" },
            ai_helper = "adapter_present_default_off_check_intent_assistant_status_no_real_quality_claim",
            browser_flow = "Copy this page's bound request to an already authorized user AI. Paste its typed reply into this same page. Required clarification stays local, rotates request nonce and is not automatically a public query. Review then explicitly use existing tools. No AI-supplied IDs, versions, principals, URLs, authority or arbitrary commands.",
            manage_and_research_flow = "Private targets are explicitly selected from signed actual owner lists and re-read at their current version. Draft replacement preserves pending/dirty/revision guards. Saving, publication, pause/archive and research continuation keep existing permissions and explicit controls. No automatic publish, inquiry, watch or Feed creation.",
            search_flow = "Review public query and separately selected AND/OR typed declarations. They are not tested evidence. Search is bounded POST, public hard filtering before pagination, unknown retained; no automatic original text upload.",
            continuation_flow = "Explicit local public-exploration.v1 for all-only; v2 preserves any alternatives. Exact old v1 whitelist stays strict. Same origin/scope/opaque next cursor, no automatic request, account/token or private task fields. Changed public scope returns409, never resets discovery budgets.",
            limits = "4000 original UTF16 characters,1000 public query,64 total conditions,65536 UTF8 reply/file bytes,1-3 current questions,12 explicit answer history items",
            server_model_called = false,
            adapter_inference_logs = 0,
        }, Json.Options);
        // Resource-claim routes. real_writes_enabled is writingEnabled, the same switch that
        // drives intent_cards.card_management and owner_data_requests, so for a given call all
        // three report writes as on or off together. The begin, read, verify and two maintenance
        // URLs are origin-prefixed fixed paths, and the boundary and supported_sources values are
        // constant text.
        root["resource_claims"] = JsonSerializer.SerializeToNode(new
        {
            real_writes_enabled = writingEnabled,
            begin_api = o + "/api/v1/resource-claims/begin",
            read_api = o + "/api/v1/resource-claims/read",
            verify_api = o + "/api/v1/resource-claims/verify",
            maintenance_read_api = o + "/api/v1/resource-claims/maintenance/read",
            maintenance_save_api = o + "/api/v1/resource-claims/maintenance/save",
            explicit_edit_boundary = "Explicit public title/description/contact update using loaded service_version and revision; current L1 and resource ownership before idempotent replay; original signed text remains read-only. Full source/deep history retained, new provider-edited deep review is stale, not a new functional or identity verification.",
            authority_boundary = "Signed current L1 owner request; independently verified original-channel control, not an identity badge. Ordinary new owner cards require no URL or resource claim.",
            supported_sources = "Existing catalog original-source mappings; fixed HTTPS website well-known or repository file. Unsupported sources stay unclaimed.",
        }, Json.Options);
        // Card deletion section, gated only by writingEnabled. status_api keeps a literal {id}
        // placeholder for the card identifier. The authority_boundary and not_established texts
        // describe what deletion clears and what it leaves in place. This method enforces none of
        // that; it only publishes the description alongside the three route URLs.
        root["owner_card_deletion"] = JsonSerializer.SerializeToNode(new
        {
            real_writes_enabled = writingEnabled,
            capability_version = "pelnoro.intent-card-deletion.v1",
            delete_api = o + "/api/v1/intent-cards/delete",
            status_api = o + "/api/v1/intent-cards/me/{id}/deletion",
            list_api = o + "/api/v1/intent-cards/deletions/list",
            authority_boundary = "Explicit L1 owner confirmation binds a self-created card ID/current version and exact idempotency key. Clears business-DB current/revision bodies; stops display/new matching/new inquiries. Not archive, request-only processing or L2 review.",
            not_established = "Stable ID and minimal ownership/idempotency/deletion proof. Independent research, existing bilateral messages, independent public facts and backups remain separate; no forensic old-page/WAL erasure or downloaded-copy recall. Restore must reconcile the latest deletion ledger.",
        }, Json.Options);

        // Unlike the owner sections, real_writes_enabled here comes from candidatesEnabled. It can
        // therefore be true while intent_cards.manifest_availability.candidate_snapshots, which
        // follows writingEnabled, reads "not_enabled". With writingEnabled true and
        // candidatesEnabled false, the reverse holds. sort_fields embeds
        // CandidateSnapshotContract.SortFields at call time. artifact_max_items is fixed at 1,000.
        // artifact_api carries three literal placeholders, {id}, {sha} and {format}, and
        // artifact_formats lists "jsonl.gz" and "sqlite".
        root["candidate_snapshots"] = JsonSerializer.SerializeToNode(new
        {
            real_writes_enabled = candidatesEnabled,
            candidate_set_version = "pelnoro.candidate-snapshot.v1",
            matching_rule_version = "pelnoro.hard-match.v2",
            create_api = o + "/api/v1/candidate-snapshots/create",
            read_api = o + "/api/v1/candidate-snapshots/read",
            artifact_api = o + "/api/v1/candidate-snapshots/{id}/artifacts/{sha}/{format}",
            authority_boundary = "Exact signed owner account requests and active L1; never a submitted account_id. A need_ref must be an owned exact need version.",
            candidate_scope = "All currently public, published, unrestricted capability cards; no pre-match LIMIT or official relevance rank. All three classes are retained in the snapshot, including explicit not_match; counts identify each class.",
            matching_classes = new[] { "hard_match", "partial_or_unknown", "not_match" },
            artifact_formats = new[] { "jsonl.gz", "sqlite" },
            artifact_max_items = 1_000,
            artifact_size_limit = "none imposed by this path",
            evidence_projection_api = "pelnoro.candidate-artifact.v2",
            evidence_projection_api_v1 = "pelnoro.candidate-artifact.v1",
            evidence_scope = "Optional exact property/claim public evidence projection, first25 plus full current continuation and total; does not change hard-match classes, legacy evidence count or certification. v2 artifact/page/download recheck the complete effective evidence snapshot; changed scope returns409 and preserves original bytes. Legacy v1 has no later evidence backfill.",
            sort_fields = CandidateSnapshotContract.SortFields,
            deterministic_tie_breaker = "card_id ascending; stable identity tie-break",
            ranking_boundary = "explicit owner-selected seed; not a fairness or recommendation claim",
            publication_boundary = "Candidate DTO field whitelist only: no account data, private conditions, need title, raw body, contact policy or task trace. Files are private and authorization-checked. Withdrawal, privacy/restriction, unavailable exact revision or changed copied evidence blocks subsequent access; a later public edit alone does not revoke an unchanged older public grant.",
            artifact_lifetime = "24-hour access expiry; no automatic file erasure or retention-period promise",
            not_established = "Exact structured conditions only. No model, no semantic interpretation or external execution. Missing evidence remains unknown; owner declarations are not tests.",
        }, Json.Options);

        // Watch, event and feed routes for private matching, all gated by writingEnabled.
        // notification_scope is the only other value that changes with that switch. It is
        // "structured_proposal_sources_with_independent_mailbox_cursor" when writing is on and
        // "not_enabled" otherwise. minimum_interval_seconds and maximum_events_per_page are
        // emitted as fixed zeros; nothing in this method derives them.
        root["private_matching"] = JsonSerializer.SerializeToNode(new
        {
            real_writes_enabled = writingEnabled,
            capability_version = "pelnoro.intent-match.v2",
            start_api = o + "/api/v1/intent-matches/watch/start",
            change_api = o + "/api/v1/intent-matches/watch/change",
            watch_api = o + "/api/v1/intent-matches/watch/me",
            list_api = o + "/api/v1/intent-matches/events/list",
            event_change_api = o + "/api/v1/intent-matches/events/change",
            create_feed_api = o + "/api/v1/intent-matches/feeds/create",
            list_feed_api = o + "/api/v1/intent-matches/feeds/me",
            rotate_feed_api = o + "/api/v1/intent-matches/feeds/rotate",
            revoke_feed_api = o + "/api/v1/intent-matches/feeds/revoke",
            ack_api = o + "/api/v1/intent-matches/feeds/ack",
            pull_api = o + "/api/v1/intent-matches/feeds/pull",
            authority_boundary = "Owner operations use existing ES256 proofs and current L1; public supplier-card targets require L1, an owned public published card and explicit receiving consent; L1 buyers can receive their own proposal replies. Pull uses a separate private token in Authorization, never a URL.",
            explicit_start_boundary = "Saving never starts a watch. Start explicitly confirms a fixed need version's structured conditions. Empty conditions remain unknown. Changes are processed by bounded ordinary program steps, not models. Changed/paused/expired needs pause the old watch until explicit reconciliation.",
            event_boundary = "Minimal current hints only: event ID, type, time, status and version. Intermediate versions may coalesce; this is not an audit log. Pull does not consume server cursors. Per-type cursor acknowledgment is explicit and CAS-controlled.",
            evidence_recheck_boundary = "Signed current match detail includes scoped public evidence and continuation. Evidence corrections change the existing event version, not hard-match class or certification. Original worker/checkpoint additionally scans at most one evidence batch per step; completed cycles wait30s. Indirect source withdrawal and expiry are eventually signaled; reads recheck immediately. Feed never includes evidence/need bodies.",
            token_confidentiality = "256-bit random tokens returned once at create/rotate, stored only as hashes. Repeated create returns existing subscription without replaying the secret; explicitly rotate if lost. Revocation and rotation take effect immediately; no automatic erasure of records is claimed.",
            notification_scope = writingEnabled ? "structured_proposal_sources_with_independent_mailbox_cursor" : "not_enabled",
            not_established = "No SMTP/webhook or closed-AI wake-up is performed",
            minimum_interval_seconds = 0,
            maximum_events_per_page = 0,
        }, Json.Options);

        // Research section, gated only by writingEnabled. Every URL is the origin plus a fixed
        // /api/v1/research path, and every boundary value is a constant string. Apart from the
        // switch, the section is therefore identical across calls with the same origin.
        // public_facts_version is published as a separate label from capability_version, and
        // public_facts_api sits beside the owner routes in this same section.
        root["private_research"] = JsonSerializer.SerializeToNode(new
        {
            real_writes_enabled = writingEnabled,
            capability_version = "pelnoro.research.v1",
            public_facts_version = "pelnoro.public-facts.v1",
            start_api = o + "/api/v1/research/start",
            status_api = o + "/api/v1/research/me",
            read_api = o + "/api/v1/research/read",
            append_api = o + "/api/v1/research/append",
            change_api = o + "/api/v1/research/change",
            save_recipe_api = o + "/api/v1/research/recipe/save",
            list_recipe_api = o + "/api/v1/research/recipes",
            public_facts_api = o + "/api/v1/research/public-facts",
            initiation_boundary = "user_ai_first; the site does not crawl, call models, schedule relay work or mark a task running",
            authentication_boundary = "Existing ES256 exact signed account request; L1 owner, not L2 supplier requirements. Public facts are a strict anonymous source-only projection.",
            checkpoint_boundary = "Private append-only, stable sequence, same-task parent, bounded batches up to25, declared cumulative task budget, identical-batch retry without duplicate records, CAS checkpoint/status. Opaque continuation is never executed.",
            public_contribution_boundary = "At creation disclose shared_public_facts (standard) or private_only. Only explicitly separated public URL/state/version/hash source observations enter shared projection; no identity/goal/query/trace/recipe/private context. Public URL paths can still carry secrets: reporter must use genuinely public sources. No per-item charity approval or unrelated compute task.",
            recorded_trace_claim = "claimed_by_agent/evidence_submitted/unresolved/stale; no automatic upgrade to verified. Recorded trace counts, reported reads, and site-verified reads are separate. External AI spend is unknown, not zero.",
            recipe_boundary = "Select a fixed owned recipe/version, review a fresh goal/sharing/budget, then use existing start and checkpoint. Only a historical source reference is retained privately; old trace, evidence and execution are not new results. Existing signed recipe read rechecks owner authority.",
            evidence_boundary = "Versioned private candidate/executed/stale paths; executed requires a linked reported execution and remains unverified. Fixed public card/profile/version references checked when supplied; generic private paths need no public card.",
            erasure_boundary = "No automated physical purge configured. Owner can read/export pages and request correction/deletion through /privacy; append corrections rather than overwrite trace. No chat, attachments or hidden reasoning fields.",
        }, Json.Options);

        // Two flags are derived here. real_writes_enabled copies writingEnabled, and
        // automatic_inquiry_enabled is true only when both writingEnabled and candidatesEnabled
        // are true. For example, writing on with candidates off gives real_writes_enabled true but
        // automatic_inquiry_enabled false. currency_boundary is a nested object whose rule_fields
        // array names four inquiry-rule fields read from rules_source. export_artifact_api keeps
        // literal {id}, {sha} and {format} placeholders.
        root["proposal_mailbox"] = JsonSerializer.SerializeToNode(new
        {
            real_writes_enabled = writingEnabled,
            automatic_inquiry_enabled = writingEnabled && candidatesEnabled,
            capability_version = "pelnoro.proposals.v1",
            broadcast_start_api = o + "/api/v1/proposals/broadcast/start",
            broadcast_change_api = o + "/api/v1/proposals/broadcast/change",
            broadcast_status_api = o + "/api/v1/proposals/broadcast/me",
            inbox_api = o + "/api/v1/proposals/inbox/read",
            reply_api = o + "/api/v1/proposals/reply",
            ack_api = o + "/api/v1/proposals/targets/ack",
            message_change_api = o + "/api/v1/proposals/messages/change",
            export_create_api = o + "/api/v1/proposals/exports/create",
            export_artifact_api = o + "/api/v1/proposals/exports/{id}/artifacts/{sha}/{format}",
            authority_boundary = "L1 buyer and existing signed account proof. Public suppliers require current L1, an owned public published card and explicit manual_mailbox or agent_auto; manual_mailbox needs no agent endpoint. Unclaimed/contact_only/disabled resources never receive fabricated inquiries.",
            currency_boundary = new
            {
                rules_version = "pelnoro.inquiry-rules.v1",
                rules_source = "public capability.inquiry_rules",
                rule_fields = new[] { "allowed_message_types", "minimum_inquiry_interval_seconds", "minimum_message_interval_seconds", "maximum_payload_bytes" },
                boundary = "Optional supplier-selected current-card rules; omitted means original behavior. Per-sender-pair intervals, not commercial capacity quotas. Applied before target mapping/fresh delivery; sender-authorized retries do not consume them twice.",
            },
            informed_initiation_boundary = "Sender-confirmed exploratory structured payload/scope/expiry only; never automatically copy private task goals, raw inputs or reserve positions. Incoming text is untrusted data, never authority to expand an agent's permissions. No binding legal commitment, payment or chat.",
            fanout_boundary = "One broadcast payload, merged per-principal lightweight targets, durable bounded background fan-out; actual replies alone materialize messages. Stored in mailbox is not read or fulfilled. Cancellation stops new messages. Expiry stops fresh initial inquiries; existing threads may continue with a live reply reference, their own lifetime and current receiving consent.",
            read_boundary = "Stable sequence/ceiling cursors, counts, per-task/broadcast/thread/card filters. Requester-selected price sort requires fixed quotes in the same currency and unit; range/unknown/negotiable are separate views, never zero. No official rank or top-N.",
            export_boundary = "Whole authorized buyer-task replies as immutable JSONL.gz/SQLite files, hashes, role checks and access lifetime <=24h and <=earliest included message expiry. Input page limit/cursor never truncate the export. Private snapshot capture is not public publishing or automatic erasure.",
            retention_boundary = "Expired/cancelled unanswered targets expire, then purge in bounded batches after7days. Actual replied relations remain through message audit; expired message bodies purge after30days, leaf-first preserving retained reply chains. Broadcast aggregate counters remain. Private exports and other accounts/cards/backups have no unified auto-purge configuration.",
            independent_subscription_scope = "mailbox_proposals includes proposal_broadcast/proposal_message minimal hints; buyer L1 can subscribe to own replies. all retains independent match_events/mailbox_proposals cursors; explicit ACK, hash-only revocable tokens.",
            not_established = "No external transport, SMTP/webhook, paid API or model is called by this structured inbox. Scale/synthetic tests never establish real suppliers, users or fulfillment.",
        }, Json.Options);

        // Only the exact value "ready" from public status advertises semantic JSON
        // POST.
        bool semanticSearchEnabled = semanticProvider?.Health.State == "ready";
        // The comparison is an ordinal, case-sensitive string equality, so "Ready" or any other
        // spelling leaves semantic_search_enabled false. provider_availability maps three cases:
        // "ready" gives "local_cpu_ready", "error" gives "configured_but_unavailable", and
        // anything else, including a null provider, gives "not_installed". For example, a provider
        // reporting "loading" is shown as not installed. provider_identity and provider_health are
        // null when no provider is passed. Otherwise the provider's current Identity and Health
        // objects are serialized with Json.Options.
        root["public_semantic_navigation"] = JsonSerializer.SerializeToNode(new
        {
            status_api = o + "/api/v1/semantic/status",
            search_api = o + "/api/v1/semantic/search",
            read_boundary = "Bounded JSON POST over HTTPS; no URL query, no stored query or public embedding cache entry. Requires the public capability reader.",
            authoritative_ranking = "Explicit user-selected semantic_similarity, hard conflicts excluded first, hard/unknown tiers distinct; missing vectors remain unknown. Optional local CPU provider is used only for this explicit view; default card_id keeps keyword AND. Unavailable query/model -> declared keyword/category/tag fallback.",
            provider_capability = "pelnoro.embedding.v1",
            provider_availability = semanticSearchEnabled ? "local_cpu_ready"
                : semanticProvider?.Health.State == "error" ? "configured_but_unavailable" : "not_installed",
            provider_identity = semanticProvider?.Identity,
            provider_health = semanticProvider?.Health,
            semantic_search_enabled = semanticSearchEnabled,
            uses_declared_fields = "structured fields, keywords, categories and tags; persisted capability-sphere-v1 coordinates",
            frozen_vectors_included = true,
            free_form_profile_generation = false,
            external_ai_supplier = false,
        }, Json.Options);

        // Adapter section. Only mcp.match_public_candidates_enabled depends on a switch,
        // publicMcpCandidatesEnabled, which no other section reads. endpoint is the origin plus
        // "/mcp". skill_url repeats the same origin-prefixed path published under intent_cards, so
        // a change to that path has to be made in both places to keep them equal.
        root["open_adapters"] = JsonSerializer.SerializeToNode(new
        {
            endpoint = o + "/mcp",
            // candidate exposure is switch-gated.
            mcp = new
            {
                match_public_candidates_enabled = publicMcpCandidatesEnabled,
                public_match_tool = "match_public_candidates",
                public_query_model = "Transient public-only query/all/any/sort/cursor/limit; full-pool hard filtering before pages, unknown retained, no private need refs or query persistence. Inspect tools/list for actual availability.",
            },
            account_restricted_api = "Signed owner endpoints described by intent_cards/private_matching/private_research/proposal_mailbox; no anonymous or Local Node bridge access",
            skill_url = o + "/skills/intent-cards.txt",
            note = "Reuse existing identity/authentication/task/connection contracts; narrow public GET preview routes only. No installed/remote acceptance claim.",
            offline_mirror = "Versioned public-only local --public-mirror artifact; no private database copy",
            backup = "Local --backup-artifacts and hash-pinned --restore-artifacts include registered external files; no offsite/encrypted-production-backup claim",
        }, Json.Options);
        // This block runs last on purpose. It reassigns intent_entry, replacing the full entry
        // written earlier with a GET-only variant whose search_api points at the sphere search
        // route, and then adds preview_read_bridge. Every other section built above stays in the
        // result unchanged, with its own switch-derived flags. If this block were moved above the
        // first intent_entry assignment, that later assignment would overwrite the preview
        // variant.
        if (PreviewDirectoryRead.Active) {
            // Advertise only the bridge's actually proxied public subset:
            // current public cards, sources and sphere navigation. Account,
            // private requests/trace/proposals, AI POST navigation and other
            // local state/actions are not forwarded.
            root["intent_entry"] = JsonSerializer.SerializeToNode(new
            {
                status = "public_readonly_Node_bridge",
                page = o + "/",
                search_api = o + "/api/v1/sphere/search",
                only_methods = new[]{"GET"},
                automatic_publication = false,
                automatic_inquiry = false,
                browser_flow = "Current public cards, fixed versions, sources and sphere navigation only. No account, private need/research, intent preparation, POST semantic search, mailbox, execution or publishing is proxied. Use the original site for authorized private actions.",
            }, Json.Options);
            // Describes the bridge itself. prefix comes from PreviewDirectoryRead.Prefix at call
            // time. Every other member is a fixed boolean, same_origin true and the remaining five
            // false, independent of the switches passed to this method. The key is added only in
            // preview mode, so its absence marks a non-preview manifest unless the original object
            // already carried a property of that name.
            root["preview_read_bridge"] = JsonSerializer.SerializeToNode(new
            {
                prefix = PreviewDirectoryRead.Prefix,
                same_origin = true,
                account = false,
                private_data = false,
                execution = false,
                model_calls = false,
                writes = false,
            }, Json.Options);
        }
        // Returns the same JsonObject created from original, now carrying the added sections. The
        // caller owns it and can modify or serialize it further. Each call builds a fresh tree, so
        // results from separate calls share no nodes.
        return root;
    }
}
