/*
 * Runs one assisted interpretation of a user's task packet and records each attempt in a SQLite
 * ledger, so every request is spent at most once and stays within a budget. Initialize creates the
 * ledger table once. RunAsync checks its gates, then reserves a row under the configured budget
 * id, calls the interpreter, and marks the row with an outcome. Reserve and Finish share the same
 * store and always key rows by budget id, purpose and request id. A reserved row is never deleted,
 * so its cost and count still apply after a failed call.
 */
using Microsoft.Data.Sqlite;
using System.Security.Cryptography;
using System.Text.Json;
namespace DaldeLio;

public sealed class IntentAssistant : IDisposable
{
    public bool Enabled { get; }
    private readonly Func<bool> imageUnderstandingAllowed;
    private readonly Store store;
    private readonly IntentAssistantOptions options;
    private readonly Func<string?> key;
    private readonly IIntentTaskInterpreter interpreter;
    private readonly OpenAiModerationClassifier images;
    public IntentAssistant(Store store, IntentAssistantOptions options, Func<string?> key, IIntentTaskInterpreter interpreter, OpenAiModerationClassifier images, Func<bool>? imageUnderstandingAllowed = null)
    {
        // Without a callback, the image gate reads options.ImageUnderstandingEnabled again on each
        // check.
        this.imageUnderstandingAllowed = imageUnderstandingAllowed ?? (() => options.ImageUnderstandingEnabled);
        this.store = store; this.options = options; this.key = key; this.interpreter = interpreter; this.images = images;
        // BudgetId must be 1 to 100 ASCII letters, digits, '-', '.' or '_' and not "unapproved",
        // and both limits must be in 0..10000. At least one purpose must also be usable:
        // interpretations with a positive money cap, or image checks with the "openai" provider.
        // For example, MaximumInterpretations 50 with MaximumReservedMicroUsd 0 and
        // MaximumImageChecks 0 leaves the assistant disabled.
        Enabled = options.Enabled && options.BudgetId != "unapproved" && 1 <= options.BudgetId.Length && options.BudgetId.Length <= 100 && options.BudgetId.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '_') && 0 <= options.MaximumInterpretations && options.MaximumInterpretations <= 10000 && 0 <= options.MaximumImageChecks && options.MaximumImageChecks <= 10000 && ((options.MaximumInterpretations > 0 && options.MaximumReservedMicroUsd > 0) || (options.MaximumImageChecks > 0 && interpreter.Provider == "openai"));
    }
    /// <summary>
    /// Forwards a concrete interpreter with no image callback, so the options flag acts as the
    /// image gate.
    /// </summary>
    public IntentAssistant(Store store, IntentAssistantOptions options, Func<string?> key, OpenAiTaskInterpreter interpreter, OpenAiModerationClassifier images)
        : this(store, options, key, (IIntentTaskInterpreter)interpreter, images) { }
    /// <summary>
    /// Does nothing when disabled, and does nothing when the schema marker is already "1". A
    /// different marker, or a table that exists without a marker, throws and leaves the data as it
    /// is.
    /// </summary>
    public void Initialize(string backup)
    {
        if (!Enabled) return;
        using (var c = store.Open())
        {
            using var v = Store.Cmd(c, "SELECT v FROM meta WHERE k='intent_assistant_schema'");
            var schema = v.ExecuteScalar();
            if (schema is "1") return;
            if (schema is not null) throw new InvalidOperationException("Unknown assistant schema; preserved.");
            using var unknown = Store.Cmd(c, "SELECT count(*) FROM sqlite_master WHERE name='intent_assistant_attempts'");
            if (Convert.ToInt32(unknown.ExecuteScalar()) != 0) throw new InvalidOperationException("Unknown assistant table; preserved.");
        }
        // The backup is taken before any schema change, outside the creating transaction.
        store.Backup(backup);
        using var connection = store.Open();
        using var transaction = connection.BeginTransaction(false);
        // The table and its marker are written in one transaction, so they either both appear or
        // neither does.
        using var create = Store.Cmd(connection, "CREATE TABLE intent_assistant_attempts(budget_id TEXT NOT NULL,purpose TEXT NOT NULL,request_id TEXT NOT NULL,input_hash TEXT NOT NULL,state TEXT NOT NULL,reserved_micro_usd INTEGER NOT NULL,created_at TEXT NOT NULL,updated_at TEXT NOT NULL,PRIMARY KEY(budget_id,purpose,request_id)); INSERT INTO meta(k,v) VALUES('intent_assistant_schema','1');");
        create.Transaction = transaction; create.ExecuteNonQuery(); transaction.Commit();
    }
    /// <summary>
    /// Image understanding is reported only when the assistant is enabled, interpretations are
    /// allowed and ImagesAllowed passes at call time.
    /// </summary>
    public object Status() => new { schema = "pelnoro.intent-assistant.status.v1", state = Enabled ? "configured_not_quality_verified" : "unavailable", configured_provider = interpreter.Provider, configured_model = interpreter.RequestedModel(false), configured_image_model = interpreter.RequestedModel(true), interpretation_available = Enabled && options.MaximumInterpretations > 0, image_understanding_available = Enabled && options.MaximumInterpretations > 0 && ImagesAllowed, image_understanding_blocked = false, local_ocr_available = false, image_content_review_enabled = options.ImageContentReviewEnabled, image_content_review_required = true, image_content_reviewer = "independent_local_program_or_manual", semantic_model_moderation_applied_to_image = false, upload_moderation_deployment_state = interpreter.Provider == "302ai" ? "independent_upload_moderation_unverified" : "legacy_provider", quality_verified = false, preference_collection = false, execution_performed = false };

    /// <summary>
    /// Checks and inserts in one immediate transaction (BeginTransaction(false)), so concurrent
    /// callers cannot both pass the limits before either inserts.
    /// </summary>
    private void Reserve(string purpose,string id,string hash,long cost)
    {
        using var connection = store.Open(); using var transaction = connection.BeginTransaction(false);
        using var existing = Store.Cmd(connection, "SELECT input_hash FROM intent_assistant_attempts WHERE budget_id=$b AND purpose=$p AND request_id=$id", ("$b", options.BudgetId), ("$p", purpose), ("$id", id)); existing.Transaction = transaction;
        // A repeated key fails with 409: "already attempted" when the input hash matches,
        // "conflict" when the same request id arrives with different input.
        if (existing.ExecuteScalar() is string previous) throw OpenAiTaskInterpreter.Failure(previous == hash ? "intent_assist_already_attempted" : "intent_assist_request_conflict", 409);
        using var count = Store.Cmd(connection, "SELECT count(*) FROM intent_assistant_attempts WHERE budget_id=$b AND purpose=$p", ("$b", options.BudgetId), ("$p", purpose)); count.Transaction = transaction;
        // Rows are counted in every state, so finished and failed attempts use up the per-purpose
        // limit.
        if (Convert.ToInt64(count.ExecuteScalar()) >= (purpose == "interpret" ? options.MaximumInterpretations : options.MaximumImageChecks)) throw OpenAiTaskInterpreter.Failure("intent_assist_limit_reached", 429);
        using var total = Store.Cmd(connection, "SELECT COALESCE(sum(reserved_micro_usd),0) FROM intent_assistant_attempts WHERE budget_id=$b", ("$b", options.BudgetId)); total.Transaction = transaction;
        // The money cap covers the whole budget id across purposes and is skipped for zero-cost
        // attempts. For example, with a cap of 1000, existing reservations of 900 and a cost of
        // 150, 1050 exceeds the cap and fails with 429.
        if (cost > 0 && Convert.ToInt64(total.ExecuteScalar()) + cost > options.MaximumReservedMicroUsd) throw OpenAiTaskInterpreter.Failure("intent_assist_limit_reached", 429);
        var now = DateTimeOffset.UtcNow.ToString("O");
        using var insert = Store.Cmd(connection, "INSERT INTO intent_assistant_attempts(budget_id,purpose,request_id,input_hash,state,reserved_micro_usd,created_at,updated_at) VALUES($b,$p,$id,$hash,'reserved',$cost,$at,$at)", ("$b", options.BudgetId), ("$p", purpose), ("$id", id), ("$hash", hash), ("$cost", cost), ("$at", now)); insert.Transaction = transaction;
        insert.ExecuteNonQuery(); transaction.Commit();
    }
    /// <summary>
    /// Changes only rows still in 'reserved', so the first outcome written is kept and later calls
    /// have no effect; the affected row count is not checked.
    /// </summary>
    private void Finish(string purpose,string id,string state)
    {
        using var connection = store.Open(); using var command = Store.Cmd(connection, "UPDATE intent_assistant_attempts SET state=$s,updated_at=$at WHERE budget_id=$b AND purpose=$p AND request_id=$id AND state='reserved'", ("$s", state), ("$at", DateTimeOffset.UtcNow.ToString("O")), ("$b", options.BudgetId), ("$p", purpose), ("$id", id));
        command.ExecuteNonQuery();
    }
    /// <summary>
    /// Both the options flag and the guard over the callback must allow image use.
    /// </summary>
    private bool ImagesAllowed => options.ImageUnderstandingEnabled && ImageModelCallGuard.Allowed(imageUnderstandingAllowed);

    public async Task<IntentAssistReceipt> RunAsync(IntentAssistSubmission s, string origin, bool imageCheck, CancellationToken ct = default)
    {
        // A submission carrying an image is refused when image understanding is not allowed.
        if ((s.Image is not null && !imageCheck && !ImagesAllowed) || imageCheck) throw OpenAiTaskInterpreter.Failure(imageCheck ? "intent_assist_image_review_disabled" : "intent_assist_image_understanding_disabled",409);
        if (!Enabled) throw OpenAiTaskInterpreter.Failure("intent_assist_not_enabled");
        // Outbound sending needs the user's explicit confirmation flag.
        if (!s.ConfirmOutbound) throw OpenAiTaskInterpreter.Failure("intent_assist_confirmation_required", 400);
        // The packet is checked against the origin before anything is decoded or reserved, so a
        // rejected packet uses no budget.
        IntentAssistContract.Packet(s.Packet, origin);
        if (imageCheck && interpreter.Provider != "openai") throw OpenAiTaskInterpreter.Failure("intent_assist_upload_moderation_unverified");
        var id = IntentAssistContract.RequestId(s.Packet);
        byte[]? image = null;
        try
        {
            if (s.Image is not null) image = IntentAssistImages.Decode(s.Image);
            if (imageCheck && image is null) throw OpenAiTaskInterpreter.Failure("intent_assist_image_required", 400);
            var hash = IntentAssistContract.InputHash(s); var purpose = imageCheck ? "image_check" : "interpret"; long cost = imageCheck ? 0 : interpreter.EstimateMicroUsd(s);
            // Cancellation is checked just before Reserve, so a request cancelled earlier takes no
            // ledger slot.
            ct.ThrowIfCancellationRequested();
            // From here on each path records an outcome, and a retry with the same request id gets
            // a 409 from Reserve.
            Reserve(purpose, id, hash, cost);
            try
            {
                if (imageCheck)
                {
                    var preview = await IntentAssistImages.CheckAsync(s.Image!, images, key, ct);
                    Finish(purpose,id,preview.State);
                    return new(preview.State, id, origin, hash, s.Image!.Sha256, interpreter.Provider, preview.Model, DateTimeOffset.UtcNow.AddMinutes(5), null, preview, null);
                }
                // The decoded image bytes, not the submission's encoded form, are passed to the
                // interpreter.
                var result = await interpreter.InterpretAsync(s, origin, image, key, ct);
                Finish(purpose,id,"completed");
                // The receipt expires five minutes after completion.
                return new("completed", id, origin, hash, s.Image?.Sha256, interpreter.Provider, result.Model, DateTimeOffset.UtcNow.AddMinutes(5), result.Reply, null, null);
            }
            catch (IntentSuggestionRecoveryException e) { Finish(purpose, id, "draft_requires_correction"); return new("draft_requires_correction", id, origin, hash, s.Image?.Sha256, interpreter.Provider, interpreter.RequestedModel(s.Image is not null), DateTimeOffset.UtcNow.AddMinutes(5), null, null, e.Draft); }
            catch { Finish(purpose,id,"unknown_no_retry"); throw; }
        }
        finally { if (image is not null) CryptographicOperations.ZeroMemory(image); }
    }
    /// <summary>
    /// Disposes both the interpreter and the moderation client, which this instance receives from
    /// its caller.
    /// </summary>
    public void Dispose() { interpreter.Dispose(); images.Dispose(); }
}
