/*
 * Holds the settings of a replayable run, with defaults that fit inside the caps Validate
 * enforces, and rejects any config that leaves the offline rules unless a batch lease vouches for
 * it. The campaign constructor first runs the parameterless one, then overwrites selected fields
 * and validates, so the remaining fields keep their defaults. Requests carry a method, URL and
 * kind from which their purpose is derived, and the manifest store holds a callback slot for such
 * purposes.
 */
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace DaldeLio;

/// <summary>Immutable replay snapshot plus the offline safety contract.</summary>
public sealed record ProgrammaticRunConfig
{
	/// <summary>
	/// Excluded from JSON, so a config read back from JSON has no lease, and Validate then applies
	/// the offline mode, budget status and storage-root checks.
	/// </summary>
	[JsonIgnore]
	internal ProgrammaticBatchLease? BatchLease { get; init; }

	public string SchemaVersion { get; init; }

	public string RunId { get; init; }

	public string Mode { get; init; }

	public bool ModelEnabled { get; init; }

	public string BudgetStatus { get; init; }

	public string StorageRoot { get; init; }

	public string[] SourceFamilies { get; init; }

	public int Downloads { get; init; }

	public int PerHost { get; init; }

	public int Parsers { get; init; }

	public int Writers { get; init; }

	public int E2Concurrency { get; init; }

	public int MaxRequests { get; init; }

	public long MaxResponseBytes { get; init; }

	public int MaxWallSeconds { get; init; }

	public int MaxDocumentBytes { get; init; }

	public int MaxDecodedBytes { get; init; }

	public int MaxProtocolBytes { get; init; }

	public int MaxE2Requests { get; init; }

	public long MaxE2Bytes { get; init; }

	public int MaxE2Profiles { get; init; }

	/// <summary>
	/// Null values are left out of the written JSON rather than written as null; the same holds for
	/// the other optional fields below.
	/// </summary>
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	public string? DeliveryFormat { get; init; }

	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	public ProgrammaticStaticPartitions? StaticPartitions { get; init; }

	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	public ProgrammaticEndpointTarget[]? MetadataPlan { get; init; }

	public bool ProbeRootIndexes { get; init; }

	public bool PublicConfigSearch { get; init; }

	public bool ObserveMetadata { get; init; }

	/// <summary>
	/// Campaign fields of a command-line run; absent (and so not part of the hashed JSON) for batch
	/// and offline configs built any other way.
	/// </summary>
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	public string? CampaignConfig { get; init; }

	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	public string? Lifecycle { get; init; }

	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	public int? MaxHostRequests { get; init; }

	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	public int? MaxSeeds { get; init; }

	/// <summary>
	/// A command-line run keeps everything under its run directory, which is the storage root.
	/// </summary>
	[JsonIgnore]
	public string RunDir => StorageRoot;

	/// <summary>
	/// A command-line campaign run: every limit comes from its own flag, the run directory is the
	/// storage root, and the usual validation applies.
	/// </summary>
	public ProgrammaticRunConfig(string campaignConfig, string runDir, string runId, int maxRequests, long maxResponseBytes, long maxDocumentBytes, int maxWallSeconds,
		int maxHostRequests, int maxE2Requests, long maxE2Bytes, int maxSeeds, string mode, string lifecycle) : this()
	{
		// Rejects document budgets above int.MaxValue before the narrowing cast; zero or negative
		// values pass here and are caught by Validate.
		if (maxDocumentBytes > int.MaxValue) throw new ArgumentException("Positive bounded fixture budgets required.");
		// Fields not assigned here, such as SchemaVersion, BudgetStatus and the concurrency
		// settings, keep the values set by the parameterless constructor run through this().
		CampaignConfig = campaignConfig; StorageRoot = runDir; RunId = runId; MaxRequests = maxRequests; MaxResponseBytes = maxResponseBytes; MaxDocumentBytes = (int)maxDocumentBytes;
		MaxWallSeconds = maxWallSeconds; MaxHostRequests = maxHostRequests; MaxE2Requests = maxE2Requests; MaxE2Bytes = maxE2Bytes; MaxSeeds = maxSeeds; Mode = mode; Lifecycle = lifecycle;
		Validate();
	}

	public ProgrammaticRunConfig()
	{
		// The defaults sit within Validate's caps: 2 MiB documents, 8 MiB (8388608) decoded bytes
		// and 512 KiB (524288) protocol bytes.
		SchemaVersion = "pelnoro.programmatic-run.v1";
		RunId = "";
		Mode = "offline_fixture";
		PublicConfigSearch = false;
		ObserveMetadata = true;
		BudgetStatus = "offline_only";
		StorageRoot = "";
		SourceFamilies = ["registry", "package_index", "repository_chain", "directory_chain"];
		Downloads = 4;
		PerHost = 1;
		Parsers = 2;
		Writers = 1;
		E2Concurrency = 1;
		MaxRequests = 128;
		MaxResponseBytes = 8388608;
		MaxWallSeconds = 120;
		MaxDocumentBytes = 2 * 1024 * 1024;
		MaxDecodedBytes = 8388608;
		MaxProtocolBytes = 524288;
		MaxE2Requests = 20;
		MaxE2Bytes = 4194304;
		MaxE2Profiles = 3;
	}

	public void Validate()
	{
		// && binds tighter than ||, so mode and budget status are checked only without a lease; a
		// schema mismatch or an enabled model fails either way, while with a lease a Mode of
		// "live" passes this step.
		if (SchemaVersion != "pelnoro.programmatic-run.v1" || ModelEnabled ||
			BatchLease is null && (Mode != "offline_fixture" || BudgetStatus != "offline_only"))
		{
			throw new ArgumentException("Offline execution or an opaque trusted batch binding is required.");
		}
		// One lowercase letter or digit, then up to 63 lowercase letters, digits or hyphens:
		// "run-01" passes, while "-run" and any 65-character ID fail.
		if (!Regex.IsMatch(RunId, "^[a-z0-9][a-z0-9-]{0,63}$", RegexOptions.CultureInvariant))
		{
			throw new ArgumentException("Bounded run ID required.");
		}
		// Without a lease the storage root must pass IsolatedPath, whose returned path is
		// discarded; with one, the lease checks the config instead.
		if (BatchLease is null) IsolatedPath(StorageRoot);
		else BatchLease.ValidateConfig(this);
		// Downloads may be 1 to 4 and parsers 1 or 2; per-host, writer and E2 concurrency must be
		// exactly 1.
		if (Downloads is < 1 or > 4 || PerHost != 1 || Parsers is < 1 or > 2 ||
			Writers != 1 || E2Concurrency != 1)
		{
			throw new ArgumentException("Canonical bounded concurrency required.");
		}
		// Request, response and wall-time budgets only need to be positive, the three byte caps
		// also have upper bounds, and the E2 limits may be zero.
		if (MaxRequests < 1 || MaxResponseBytes < 1 || MaxWallSeconds < 1 ||
			MaxDocumentBytes is < 1 or > 2 * 1024 * 1024 || MaxDecodedBytes is < 1 or > 8 * 1024 * 1024 ||
			MaxProtocolBytes is < 1 or > 512 * 1024 || MaxE2Requests < 0 || MaxE2Bytes < 0 || MaxE2Profiles < 0)
		{
			throw new ArgumentException("Positive bounded fixture budgets required.");
		}
		StaticPartitions?.Validate(this);
		if (MetadataPlan is not null)
		{
			// With MaxE2Profiles 2, three targets throw, and with 0 only an empty plan passes.
			if (MetadataPlan.Length > 3 || MetadataPlan.Length > MaxE2Profiles)
			{
				throw new ArgumentException("Bounded metadata plan required.");
			}
			foreach (var target in MetadataPlan)
			{
				ProgrammaticSafety.RequireUrl(target.Endpoint);
			}
		}
		// A null format is accepted; otherwise it must be one of the two names.
		if (DeliveryFormat is not null and not ("files_v1" or "archive_v1"))
		{
			throw new ArgumentException("Known delivery format required.");
		}
		string[] families = ["registry", "package_index", "repository_chain", "directory_chain"];
		// Any nonempty subset of the four default families passes, compared case-sensitively; a
		// repeated name such as two "registry" entries throws.
		if (SourceFamilies is null || SourceFamilies.Length is < 1 or > 4 ||
			SourceFamilies.Distinct(StringComparer.Ordinal).Count() != SourceFamilies.Length ||
			SourceFamilies.Any(x => !families.Contains(x, StringComparer.Ordinal)))
		{
			throw new ArgumentException("Known distinct source families required.");
		}
	}

	public static string IsolatedPath(string path)
	{
		// Relative paths are refused before normalising, so the result does not depend on the
		// current directory.
		if (!Path.IsPathFullyQualified(path)) throw new ArgumentException("Explicit absolute fixture output required.");
		// GetFullPath collapses "." and ".." segments, so a path that climbs out of the prefix
		// through ".." is compared in its resolved form.
		string full = Path.GetFullPath(path);
		// The prefix ends in "offline-", so the output must lie under a fixed worktree path in an
		// entry whose name starts with that text; the comparison ignores case.
		string parent = Path.Combine("D:\\Projects\\CalbeNixYellowPages\\.local\\worktrees\\pelnoro-deep-v1",
			".local", "deep-cards-v1", "offline-");
		if (!full.StartsWith(parent, StringComparison.OrdinalIgnoreCase))
		{
			throw new ArgumentException("Only a new offline worktree output is allowed; live stores are excluded.");
		}
		// Runs a further check on the normalised path's ancestors before it is returned.
		ServerLandingTrialEnvironment.SafeAncestors(full);
		return full;
	}
}

/// <summary>One reproducible fake browsing/archive boundary.</summary>
public sealed record ProgrammaticRequest
	(string Method, string Url, byte[]? Body = null,
	 IReadOnlyDictionary<string, string>? Headers = null, string Kind = "document")
{
	/// <summary>
	/// A document is only ever read with GET; protocol requests are POSTs, and a DELETE is the
	/// session cleanup.
	/// </summary>
	public ProgrammaticRequestPurpose Purpose => Kind == "document" ? ProgrammaticRequestPurpose.DocumentGet
		: Method == "DELETE" ? ProgrammaticRequestPurpose.ProtocolCleanup : ProgrammaticRequestPurpose.ProtocolPost;
}

public enum ProgrammaticRequestPurpose { DocumentGet, ProtocolPost, ProtocolCleanup }

/// <summary>
/// Test seam of the run store: observes the purpose of every external dispatch attempt.
/// </summary>
public static class ProgrammaticManifestStore
{
	/// <summary>
	/// Null by default, so nothing observes the attempts until a test assigns a callback.
	/// </summary>
	internal static Action<ProgrammaticRequestPurpose>? ExternalPurposeAttemptForTest { get; set; }
}
