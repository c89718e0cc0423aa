/*
 * Checks the request and byte limits for one capture task and the batches that share them. Load
 * reads a small UTF-8 JSON file into NormalCaptureBudgetConfiguration, and Canonical checks and
 * sorts it. Selected turns the active batch into a NormalCaptureBudgetSnapshot. Authorize then
 * checks that snapshot against a NormalCaptureTaskBudget. Every check passes a condition and a
 * code string to NormalCaptureContract.Need.
 */
namespace DaldeLio;

public sealed record NormalCaptureBudgetSnapshot(
    string SchemaVersion,
    string TaskScopeId,
    int TaskMaximumRequests,
    long TaskMaximumBytes,
    string ActiveBatchId,
    int BatchMaximumRequests,
    long BatchMaximumBytes)
{
    public const string Schema = "pelnoro.normal-capture-budget-snapshot.v1";

    /// <summary>
    /// Applies the task-wide limits first, then requires the active batch to fit inside them; the 5
    /// MiB floor is 5,242,880 bytes.
    /// </summary>
    internal void Validate()
    {
        NormalCaptureTaskBudget.Scope(TaskScopeId, TaskMaximumRequests, TaskMaximumBytes);
        NormalCaptureContract.Need(
            SchemaVersion == Schema
            && NormalCaptureSources.Profile(ActiveBatchId)
            && BatchMaximumRequests > 0
            && BatchMaximumRequests <= TaskMaximumRequests
            && BatchMaximumBytes >= 5L * 1024 * 1024
            && BatchMaximumBytes <= TaskMaximumBytes,
            "normal_capture_budget_snapshot");
    }
}

public sealed record NormalCaptureTaskBudget(
    string SchemaVersion,
    string TaskScopeId,
    int MaximumRequests,
    long MaximumBytes,
    int LegacyHttpAttempts)
{
    public const string Schema = "pelnoro.normal-capture-task-budget.v1";
    public const string Task = "PELNORO-DEEP-20261021-01";
    /// <summary>
    /// Caps MaximumRequests plus LegacyHttpAttempts together, not just the new requests.
    /// </summary>
    internal const int HttpCeiling = 900;

    /// <summary>
    /// The task id must match Task exactly, requests must be 1 to 900, and bytes must be 5 MiB to
    /// 4500 MiB. The long literals matter: 4500 MiB is 4,718,592,000, which is above int.MaxValue.
    /// </summary>
    internal static void Scope(string task, int requests, long bytes)
    {
        NormalCaptureContract.Need(
            task == Task && requests > 0 && requests <= HttpCeiling
            && bytes >= 5L * 1024 * 1024
            && bytes <= 4500L * 1024 * 1024,
            "normal_capture_task_budget");
    }

    internal void Validate()
    {
        NormalCaptureContract.Need(
            SchemaVersion == Schema
            && LegacyHttpAttempts >= 0
            && (long)MaximumRequests + LegacyHttpAttempts <= HttpCeiling,
            "normal_capture_task_budget");
        Scope(TaskScopeId, MaximumRequests, MaximumBytes);
    }

    /// <summary>
    /// Both records are validated on their own first. The snapshot must then name the same task and
    /// claim no more requests or bytes than this budget holds.
    /// </summary>
    internal void Authorize(NormalCaptureBudgetSnapshot snapshot)
    {
        Validate();
        snapshot.Validate();
        NormalCaptureContract.Need(
            snapshot.TaskScopeId == TaskScopeId
            && snapshot.TaskMaximumRequests <= MaximumRequests
            && snapshot.TaskMaximumBytes <= MaximumBytes,
            "normal_capture_task_authority_exceeded");
    }
}

public sealed record NormalCaptureBudgetConfiguration(
    string SchemaVersion,
    string TaskScopeId,
    int TaskMaximumRequests,
    long TaskMaximumBytes,
    string ActiveBatchId,
    NormalCaptureBatchBudget[] Batches)
{
    public const string Schema = "pelnoro.normal-capture-budget-configuration.v1";

    internal static string DefaultPath => Path.Combine(
        "D:\\Projects\\CalbeNixYellowPages\\.local\\worktrees\\pelnoro-deep-v1",
        "ops",
        "pelnoro_capture_once",
        "normal-capture-budget.json");

    /// <summary>
    /// Checks the task limits, allows 1 to 900 batches, and requires each batch to be non-null and
    /// to fit within the task limits.
    /// </summary>
    private NormalCaptureBudgetConfiguration Canonical()
    {
        NormalCaptureTaskBudget.Scope(TaskScopeId, TaskMaximumRequests, TaskMaximumBytes);
        NormalCaptureContract.Need(
            SchemaVersion == Schema && Batches is { Length: > 0 and <= NormalCaptureTaskBudget.HttpCeiling }
            && NormalCaptureSources.Profile(ActiveBatchId),
            "normal_capture_budget_configuration");
        foreach (var batch in Batches)
            NormalCaptureContract.Need(
                batch is not null
                && NormalCaptureSources.Profile(batch.BatchId)
                && batch.MaximumRequests > 0
                && batch.MaximumRequests <= TaskMaximumRequests
                && batch.MaximumBytes >= 5L * 1024 * 1024
                && batch.MaximumBytes <= TaskMaximumBytes,
                "normal_capture_budget_configuration");
        // Batch ids must be unique by ordinal comparison and include ActiveBatchId. The summed
        // allocations must fit the task; for example, batches of 500 and 450 requests fail a
        // 900-request task.
        NormalCaptureContract.Need(
            Batches.Select(b => b.BatchId).Distinct(StringComparer.Ordinal).Count() == Batches.Length
            && Batches.Any(b => b.BatchId == ActiveBatchId)
            && Batches.Sum(b => (long)b.MaximumRequests) <= TaskMaximumRequests
            && Batches.Sum(b => b.MaximumBytes) <= TaskMaximumBytes,
            "normal_capture_budget_allocations");
        // Sorting by id makes the serialized form independent of the order batches appear in the
        // file.
        return this with { Batches = Batches.OrderBy(b => b.BatchId, StringComparer.Ordinal).ToArray() };
    }

    internal NormalCaptureBudgetSnapshot Selected()
    {
        var canonical = Canonical();
        // Single finds exactly one match here because Canonical has already required the ids to be
        // unique and to include ActiveBatchId.
        var active = canonical.Batches.Single(b => b.BatchId == canonical.ActiveBatchId);
        return new(
            NormalCaptureBudgetSnapshot.Schema,
            canonical.TaskScopeId,
            canonical.TaskMaximumRequests,
            canonical.TaskMaximumBytes,
            active.BatchId,
            active.MaximumRequests,
            active.MaximumBytes);
    }

    /// <summary>
    /// Serializes the canonical, sorted configuration, so equal configurations give equal bytes.
    /// </summary>
    internal byte[] Snapshot() => System.Text.Encoding.UTF8.GetBytes(Json.String(Canonical()));

    internal static NormalCaptureBudgetConfiguration Load(string path)
    {
        // Runs SafeAncestors on the path before the file is opened.
        ServerLandingTrialEnvironment.SafeAncestors(path);
        using var stream = File.OpenRead(path);
        var length = stream.Length;
        NormalCaptureContract.Need(length is > 0 and <= 1024 * 1024,
            "normal_capture_budget_configuration_size");
        // The strict UTF8Encoding throws on invalid bytes, and BOM detection is turned off.
        using var reader = new StreamReader(stream, new System.Text.UTF8Encoding(false, true), false);
        return ServerLandingTrialContract.Parse<NormalCaptureBudgetConfiguration>(reader.ReadToEnd()).Canonical();
    }
}
