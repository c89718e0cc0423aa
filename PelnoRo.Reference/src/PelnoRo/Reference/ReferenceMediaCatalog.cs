/*
 * Keeps a persisted catalog of up to 32 PNG or JPEG files chosen under a local root, and gates
 * reads of their bytes behind an explicit grant. Review inspects a selection and leaves an
 * in-memory draft identified by a hash. Confirm must follow with that hash and the current
 * revision; it re-checks every file and saves the draft as the new state. Catalog operations run
 * inside Locked, which takes a process lock and an exclusive lock file, reloads the JSON state and
 * hands it to the operation, with changes written through Save. A caller holding a grant
 * generation loses access once Revoke or a later Confirm advances GrantRevision.
 */
namespace PelnoRo.Reference;

using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using DaldeLio;
using CalbeNix.Node;

public sealed class ReferenceMediaCatalog
{
    /// <summary>
    /// Shared by the state file and the review hash; unknown JSON members raise a JsonException,
    /// which Load turns into media_state_unavailable instead of dropping the extra fields.
    /// </summary>
    private static readonly JsonSerializerOptions Wire = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        RespectRequiredConstructorParameters = true,
        RespectNullableAnnotations = true,
        MaxDepth = 12
    };

    private const string Schema = "pelnoro.reference.media.v1";

    /// <summary>
    /// Passed to the reader on Load and checked before Save writes the serialized state.
    /// </summary>
    private const int MaximumStateBytes = 262_144;

    /// <summary>
    /// Per-file read limit; MaximumBatchBytes separately bounds the sum over a whole selection.
    /// </summary>
    private const int MaximumFileBytes = 1_048_576;

    public const int MaximumFiles = 32;

    public const int MaximumBatchBytes = 8_388_608;

    private readonly string stateRoot;

    /// <summary>
    /// Serializes callers in this process; the lock file taken in Locked also excludes other
    /// processes using the same state directory.
    /// </summary>
    private readonly object gate = new();

    private readonly NodeTransferControl transfers;

    private readonly NodePayloadAdmission payloads = new(4);

    /// <summary>
    /// The only draft Confirm can accept; each Review replaces it, so only the latest preview is
    /// confirmable, and it is never written to disk.
    /// </summary>
    private Draft? pending;

    public ReferenceMediaCatalog(string existingStateDirectory)
    {
        // The state directory must already exist; it is never created here.
        var root = ReferenceMediaFiles.ValidateLocalRoot(existingStateDirectory);
        if (!Directory.Exists(root))
        {
            throw Fault(400, "media_state_directory_required");
        }

        stateRoot = root;
        CheckStateRoot();

        // Reserve is supplied as the delegate so that byte reservations for opened sessions are
        // checked and recorded in this catalog's state under its lock.
        transfers = new NodeTransferControl(static () => NodeTransferLimits.ControlledLocal, Reserve, null);
    }

    public MediaReview Review(
        string? selectedRoot,
        MediaSelection[]? files,
        bool autoRefresh = false,
        bool publicIntent = false)
    {
        return Locked(state =>
        {
            // Duplicate paths are compared case-insensitively, so "a.png" and "A.PNG" count as one
            // file and the selection is rejected.
            if (files is null || files.Length is < 1 or > MaximumFiles
                || files.Select(file => file.RelativeFile)
                    .Distinct(StringComparer.OrdinalIgnoreCase).Count() != files.Length)
            {
                throw Fault(400, "media_selection_invalid");
            }

            var root = ReferenceMediaFiles.ValidateLocalRoot(selectedRoot);
            var entries = new List<Entry>();
            var total = 0;
            foreach (var file in files)
            {
                if (string.IsNullOrEmpty(file.Label)
                    || file.Label.Length > 120
                    || file.Label.Any(char.IsControl)
                    || file.MediaType is not ("image/png" or "image/jpeg"))
                {
                    throw Fault(400, "media_selection_invalid");
                }

                // A stored entry is reused only when the stored root and the path both match
                // case-insensitively; it carries the resource id, version and reserved bytes
                // forward.
                var old = state.SelectedRoot?.Equals(root, StringComparison.OrdinalIgnoreCase) == true
                    ? state.Entries.SingleOrDefault(entry =>
                        entry.RelativeFile.Equals(file.RelativeFile, StringComparison.OrdinalIgnoreCase))
                    : null;
                var entry = Inspect(root, file, old);
                // Eight files of exactly 1 MiB reach 8,388,608 without passing the cap; a ninth
                // fails with 413 before any later file is read.
                total = checked(total + entry.ByteLength);
                if (total > MaximumBatchBytes)
                {
                    throw Fault(413, "media_batch_size_exceeded");
                }

                entries.Add(entry);
            }

            var array = entries.ToArray();
            // The hash covers the revision, root, both flags and every entry, including digests
            // and assigned ids, so Confirm detects any difference from what was previewed.
            var hash = Hash(JsonSerializer.SerializeToUtf8Bytes(
                new { state.Revision, root, autoRefresh, publicIntent, array }, Wire));
            pending = new Draft(hash, state.Revision, root, autoRefresh, publicIntent, array);
            return new MediaReview(hash, state.Revision, autoRefresh, publicIntent, array.Select(View).ToArray());
        });
    }

    /// <summary>
    /// Sets the version from the previous entry: unchanged when digest and media type match,
    /// otherwise one higher (old version 3 with a new digest gives 4); a file with no previous
    /// entry starts at 1.
    /// </summary>
    private static Entry Inspect(string root, MediaSelection file, Entry? old)
    {
        var bytes = ReferenceMediaFiles.Read(root, file.RelativeFile, MaximumFileBytes);
        try
        {
            var inspection = MediaByteInspector.Inspect(bytes, file.MediaType);
            if (inspection.ByteState != "valid")
            {
                throw Fault(422, "media_structure_unavailable");
            }

            // New ids are "media-" plus 32 lowercase hex digits, the form IsResourceId accepts.
            var id = old?.ResourceId ?? "media-" + Guid.NewGuid().ToString("N");
            return new Entry(
                id,
                file.RelativeFile,
                file.Label,
                file.MediaType,
                old is null ? 1 : old.Sha256 == inspection.Sha256 && old.MediaType == file.MediaType
                    ? old.Version
                    : checked(old.Version + 1),
                bytes.Length,
                inspection.Sha256,
                inspection.Width,
                inspection.Height,
                "byte_snapshot",
                old?.ReservedBytes ?? 0);
        }
        finally
        {
            // Raw bytes are wiped once digest and dimensions are taken; only metadata leaves this
            // method.
            CryptographicOperations.ZeroMemory(bytes);
        }
    }

    public MediaGrantReceipt Confirm(string previewHash, long expectedRevision, bool allowRead)
    {
        return Locked(state =>
        {
            var draft = pending ?? throw Fault(409, "media_preview_required");
            // Both the caller's revision and the draft's must equal the stored revision, so a
            // revision-bumping save after Review, such as another Confirm or a Revoke, invalidates
            // the preview.
            if (state.Revision != expectedRevision || draft.ExpectedRevision != state.Revision
                || draft.Hash != previewHash)
            {
                throw Fault(409, "media_preview_changed");
            }

            foreach (var entry in draft.Entries)
            {
                // Files are read again because they may have changed on disk since Review; any
                // digest difference aborts before state is written.
                var current = Inspect(draft.Root, new MediaSelection(
                    entry.RelativeFile, entry.Label, entry.MediaType), entry);
                if (current.Sha256 != entry.Sha256)
                {
                    throw Fault(409, "media_resource_changed");
                }
            }

            // Reservations are taken from the stored entry with the same id, since they may have
            // grown after Review copied them.
            var entries = draft.Entries.Select(entry => entry with
            {
                ReservedBytes = state.Entries.SingleOrDefault(old => old.ResourceId == entry.ResourceId)?.ReservedBytes
                    ?? entry.ReservedBytes
            }).ToArray();
            // Revision and GrantRevision both advance, so generations issued under the earlier
            // grant stop passing Granted.
            var next = checked(new State(
                Schema,
                state.Revision + 1,
                state.GrantRevision + 1,
                allowRead,
                draft.PublicIntent,
                draft.AutoRefresh,
                draft.Root,
                entries,
                state.ReservedBytes));
            Save(next);
            // Cleared only after Save succeeds, so a failed save leaves the draft for another
            // attempt.
            pending = null;
            return Receipt(next);
        });
    }

    public MediaGrantReceipt InspectOwner()
    {
        return Locked(Receipt);
    }

    private static MediaGrantReceipt Receipt(State state)
    {
        return new MediaGrantReceipt(
            state.GrantRevision,
            state.Revision,
            state.ReadEnabled,
            state.Entries.Length,
            state.ReservedBytes,
            false);
    }

    public MediaGrantReceipt Revoke()
    {
        return Locked(state =>
        {
            // Revision 0 is the empty state Load returns when no state file exists, so there is no
            // grant to revoke.
            if (state.Revision == 0)
            {
                throw Fault(404, "media_mapping_missing");
            }

            // Root and entries are kept; reading and auto refresh are switched off and the grant
            // generation advances.
            var next = state with
            {
                Revision = checked(state.Revision + 1),
                GrantRevision = checked(state.GrantRevision + 1),
                ReadEnabled = false,
                AutoRefresh = false
            };
            Save(next);
            pending = null;
            return Receipt(next);
        });
    }

    public MediaIndex List()
    {
        return Locked(state =>
        {
            // Needs an active grant but no particular generation.
            Granted(state);
            return new MediaIndex(
                Schema,
                state.GrantRevision,
                state.Revision,
                state.PublicIntent,
                false,
                state.AutoRefresh,
                state.Entries.Select(View).ToArray());
        });
    }

    public void CheckGrant(long generation)
    {
        Locked(state =>
        {
            Granted(state, generation);
            return true;
        });
    }

    /// <summary>
    /// Takes root and entry under the lock, reads and hashes outside it, then re-checks grant and
    /// entry under the lock, so a Revoke or Confirm during the read makes it fail instead of
    /// returning bytes for a withdrawn grant.
    /// </summary>
    public MediaReadSnapshot Read(string resourceId, long version, long generation)
    {
        var snapshot = Locked(state =>
        {
            Granted(state, generation);
            return (Root: state.SelectedRoot!, Entry: Find(state, resourceId, version));
        });
        // Reading happens outside Locked so a slow file does not hold the state lock.
        var bytes = ReferenceMediaFiles.Read(snapshot.Root, snapshot.Entry.RelativeFile, MaximumFileBytes);
        try
        {
            if (Hash(bytes) != snapshot.Entry.Sha256)
            {
                throw Fault(409, "media_resource_changed");
            }

            Locked(state =>
            {
                Granted(state, generation);
                Find(state, resourceId, version);
                return true;
            });
            // On success the array passes to the snapshot unwiped; each failure path wipes it
            // before rethrowing.
            return new MediaReadSnapshot(View(snapshot.Entry), generation, bytes);
        }
        catch
        {
            CryptographicOperations.ZeroMemory(bytes);
            throw;
        }
    }

    public MediaGrantReceipt Refresh()
    {
        return Locked(state =>
        {
            Granted(state);
            var changed = false;
            var next = new List<Entry>();
            var total = 0;
            foreach (var entry in state.Entries)
            {
                Entry view;
                try
                {
                    // A file that cannot be read or checked keeps its entry with state
                    // needs_check, which Find then refuses until a later refresh succeeds.
                    view = Inspect(state.SelectedRoot!, new MediaSelection(
                        entry.RelativeFile, entry.Label, entry.MediaType), entry);
                }
                catch (Exception exception) when (exception is ReferenceMediaException or MediaAccessFault)
                {
                    view = entry with { State = "needs_check" };
                }
                total = checked(total + view.ByteLength);
                if (total > MaximumBatchBytes)
                {
                    throw Fault(413, "media_batch_size_exceeded");
                }

                // Record equality compares every field, so any change in digest, version, size,
                // dimensions or state counts.
                changed |= view != entry;
                next.Add(view);
            }

            // When nothing changed, nothing is saved and the revision stays.
            if (!changed)
            {
                return Receipt(state);
            }

            // Only Revision advances, so existing generations stay valid while reads of a changed
            // entry fail on its new version.
            var value = state with { Revision = checked(state.Revision + 1), Entries = next.ToArray() };
            Save(value);
            return Receipt(value);
        });
    }

    public bool ShouldRefresh()
    {
        return Locked(state => state.ReadEnabled && state.AutoRefresh);
    }

    public IDisposable EnterPayload()
    {
        return payloads.Enter();
    }

    public NodeTransferSession Transfer(string id, long version, long generation)
    {
        Locked(state =>
        {
            Granted(state, generation);
            Find(state, id, version);
            return true;
        });
        // Reserve parses this back; resource ids contain no colon, so a valid scope splits into
        // exactly three parts.
        return transfers.Open($"{id}:{version}:{generation}", null);
    }

    /// <summary>
    /// Confirms the scope still names a granted, current entry, then adds the bytes to both the
    /// catalog total and that entry.
    /// </summary>
    private void Reserve(string scope, int bytes)
    {
        Locked(state =>
        {
            var parts = scope.Split(':');
            if (parts.Length != 3 || !long.TryParse(parts[1], out var version)
                || !long.TryParse(parts[2], out var generation))
            {
                throw Fault(400, "media_scope_invalid");
            }

            Granted(state, generation);
            var entry = Find(state, parts[0], version);
            var limits = NodeTransferLimits.ControlledLocal;
            // Written as subtractions so the check itself cannot overflow; the request fails if
            // either the catalog-wide or the per-entry budget would be passed.
            if (bytes > limits.MaxTotalBytes - state.ReservedBytes
                || bytes > limits.MaxTaskBytes - entry.ReservedBytes)
            {
                throw new NodeFault(429, "transfer_node_budget_exceeded",
                    "此媒体读取范围的保守流量预留已到上限。", false,
                    "保留原资料和已用额度，不自动重试。");
            }

            // Saved without bumping Revision, so a pending preview stays confirmable.
            Save(state with
            {
                ReservedBytes = checked(state.ReservedBytes + bytes),
                Entries = state.Entries.Select(value => value.ResourceId == entry.ResourceId
                    ? value with { ReservedBytes = checked(value.ReservedBytes + bytes) }
                    : value).ToArray()
            });
            return true;
        });
    }

    private static MediaAccessFault Fault(int status, string code)
    {
        return new MediaAccessFault(status, code);
    }

    private static string Hash(byte[] bytes)
    {
        // Lowercase hex; Read compares it to the stored Sha256 as plain strings.
        return Convert.ToHexStringLower(SHA256.HashData(bytes));
    }

    private static MediaResourceView View(Entry entry)
    {
        return new MediaResourceView(
            entry.ResourceId,
            entry.Version,
            entry.Label,
            entry.MediaType,
            entry.ByteLength,
            entry.Sha256,
            entry.Width,
            entry.Height,
            entry.State,
            "unknown",
            false);
    }

    private static bool IsResourceId(string id)
    {
        // 38 characters is "media-" (6) plus 32 hex digits; uppercase hex is rejected.
        return id.Length == 38 && id.StartsWith("media-", StringComparison.Ordinal)
            && id[6..].All(char.IsAsciiHexDigitLower);
    }

    /// <summary>
    /// Walks from the state directory up to the filesystem root and refuses if any level is a
    /// reparse point, such as a symbolic link or junction.
    /// </summary>
    private void CheckStateRoot()
    {
        var directory = new DirectoryInfo(stateRoot);
        while (directory is not null)
        {
            if ((directory.Attributes & FileAttributes.ReparsePoint) != 0)
            {
                throw Fault(403, "media_state_link_denied");
            }

            directory = directory.Parent;
        }
    }

    /// <summary>
    /// A lock file held elsewhere fails at once with 409 rather than waiting; state is reloaded
    /// from disk on every call, so nothing is cached between operations.
    /// </summary>
    private T Locked<T>(Func<State, T> action)
    {
        lock (gate)
        {
            CheckStateRoot();
            FileStream lockFile;
            try
            {
                lockFile = new FileStream(Path.Combine(stateRoot, "media-state.lock"), FileMode.OpenOrCreate,
                    FileAccess.ReadWrite, FileShare.None);
            }
            catch (IOException)
            {
                throw Fault(409, "media_state_busy");
            }

            using (lockFile)
            {
                return action(Load());
            }
        }
    }

    private State Load()
    {
        var path = Path.Combine(stateRoot, "media-state.json");
        var bytes = File.Exists(path) ? ReferenceMediaFiles.Read(stateRoot, "media-state.json",
            MaximumStateBytes) : null;
        if (bytes is null)
        {
            // A previous file with no current one means Save stopped between its two moves,
            // reported as unavailable rather than starting over empty.
            return File.Exists(Path.Combine(stateRoot, "media-state.previous.json"))
                ? throw Fault(409, "media_state_unavailable")
                : new State(Schema, 0, 0, false, false, false, null, Array.Empty<Entry>());
        }

        try
        {
            var state = JsonSerializer.Deserialize<State>(bytes, Wire)
                ?? throw Fault(409, "media_state_unavailable");
            // Saved state must have revisions of at least 1, well-formed unique ids, and per-entry
            // reservations summing to no more than the catalog total.
            if (state.SchemaVersion != Schema
                || state.Revision < 1
                || state.GrantRevision < 1
                || state.Entries.Length > MaximumFiles
                || state.ReservedBytes < 0
                || state.Entries.Sum(entry => entry.ReservedBytes) > state.ReservedBytes
                || state.Entries.Any(entry => !IsResourceId(entry.ResourceId) || entry.Version < 1
                    || entry.ReservedBytes < 0)
                || state.Entries.Select(entry => entry.ResourceId).Distinct(StringComparer.Ordinal).Count()
                    != state.Entries.Length)
            {
                throw Fault(409, "media_state_unavailable");
            }

            return state;
        }
        catch (JsonException)
        {
            throw Fault(409, "media_state_unavailable");
        }
        finally
        {
            CryptographicOperations.ZeroMemory(bytes);
        }
    }

    private void Save(State state)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(state, Wire);
        if (bytes.Length > MaximumStateBytes)
        {
            throw Fault(413, "media_mapping_size_exceeded");
        }

        // The new state goes to a uniquely named temp file, written through and flushed to disk,
        // so the state file is replaced only by complete content.
        var temp = Path.Combine(stateRoot, "media-state-" + Guid.NewGuid().ToString("N") + ".tmp");
        using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096,
            FileOptions.WriteThrough))
        {
            stream.Write(bytes);
            stream.Flush(true);
        }

        CheckStateRoot();
        var current = Path.Combine(stateRoot, "media-state.json");
        if (File.Exists(current))
        {
            // The current file becomes the previous copy before the new one moves in.
            File.Move(current, Path.Combine(stateRoot, "media-state.previous.json"), true);
        }

        File.Move(temp, current);
    }

    /// <summary>
    /// Without a generation only the grant's presence is checked; with one, it must equal the
    /// current GrantRevision.
    /// </summary>
    private static void Granted(State state, long? generation = null)
    {
        if (!state.ReadEnabled || state.SelectedRoot is null)
        {
            throw Fault(403, "media_read_not_authorized");
        }

        if (generation is not null && generation != state.GrantRevision)
        {
            throw Fault(409, "media_grant_changed");
        }
    }

    /// <summary>
    /// Unknown or malformed ids give 404; a version mismatch or an entry not in byte_snapshot state
    /// gives 409.
    /// </summary>
    private static Entry Find(State state, string id, long version)
    {
        if (!IsResourceId(id)
            || state.Entries.SingleOrDefault(entry => entry.ResourceId == id)
                is not { } entry)
        {
            throw Fault(404, "media_resource_missing");
        }

        if (entry.Version != version)
        {
            throw Fault(409, "media_resource_changed");
        }

        if (entry.State != "byte_snapshot")
        {
            throw Fault(409, "media_resource_unavailable");
        }

        return entry;
    }

    /// <summary>
    /// State is "byte_snapshot" after a successful inspection or "needs_check" after a failed
    /// refresh; ReservedBytes accumulates transfer reservations.
    /// </summary>
    private sealed record Entry(
        string ResourceId,
        string RelativeFile,
        string Label,
        string MediaType,
        long Version,
        int ByteLength,
        string Sha256,
        int? Width,
        int? Height,
        string State,
        long ReservedBytes);

    /// <summary>
    /// ReservedBytes defaults to 0 for the empty state Load builds when no file exists.
    /// </summary>
    private sealed record State(
        string SchemaVersion,
        long Revision,
        long GrantRevision,
        bool ReadEnabled,
        bool PublicIntent,
        bool AutoRefresh,
        string? SelectedRoot,
        Entry[] Entries,
        long ReservedBytes = 0);

    private sealed record Draft(
        string Hash,
        long ExpectedRevision,
        string Root,
        bool AutoRefresh,
        bool PublicIntent,
        Entry[] Entries);
}
