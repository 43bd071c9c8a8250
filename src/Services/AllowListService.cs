/*
 * Keeps a per-user list of exact file rules, each an absolute path plus SHA-256 value, in a JSON
 * document whose entries are sealed by a DPAPI-protected hash token. Every public operation except
 * the early argument checks takes the single-slot _gate, opens a verified lease on the store
 * directory and reloads the document through LoadCoreAsync. Operations that change rules then
 * write a complete replacement through SaveCoreAsync and only afterwards update _cache.
 * LoadCoreAsync migrates bare-array and schema-1 documents to schema 2, keeping a backup of the
 * original bytes first. On any read or integrity failure it sets HadIntegrityFailure and copies
 * the damaged file aside; ImportAsync and RepairAsync are the paths that move such a file out of
 * the way and clear the flag.
 */
using System.ComponentModel;
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text.Json;
using ShortcutRemover.App.Compatibility;
using ShortcutRemover.App.Infrastructure;

namespace ShortcutRemover.App.Services;

/// <summary>
/// Ordering covers only calls on one instance: _gate is a per-instance SemaphoreSlim, so separate
/// instances on the same path are not serialized against each other by this class.
/// </summary>
public sealed class AllowListService
{
    /// <summary>
    /// The only schema version SaveCoreAsync writes; LoadCoreAsync and ImportAsync also accept
    /// schema 1 and bare arrays and convert them to this version.
    /// </summary>
    private const int SchemaVersion = 2;
    /// <summary>
    /// Caps the number of rules after entries are merged by path; enforced in validation, single
    /// adds, batch adds, batch commits and imports.
    /// </summary>
    private const int MaximumEntries = 1000;
    /// <summary>
    /// 1 * 1024 * 1024 = 1,048,576 bytes; bounds the store read, the import read and the serialized
    /// payload, so anything SaveCoreAsync writes can be read back by LoadCoreAsync.
    /// </summary>
    private const int MaximumImportBytes = 1 * 1024 * 1024;
    /// <summary>
    /// Passed to every ProtectedData.Protect and Unprotect call; a token made with different bytes
    /// no longer decrypts, so changing this makes every existing store fail its integrity check.
    /// </summary>
    private static readonly byte[] IntegrityEntropy = "Shortcut Remover 8.0.0 allow-list"u8.ToArray();
    /// <summary>
    /// Only affects layout of the stored and exported files; integrity tokens hash a separate
    /// default-option serialization of the entries, so indentation never changes a token.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
    };
    /// <summary>
    /// Absolute store file path fixed at construction; every load, save, backup and temporary name
    /// is derived from it.
    /// </summary>
    private readonly string _path;
    /// <summary>
    /// Capacity one: at most one operation on this instance reads or writes the store at a time,
    /// including the synchronous IsAllowed.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Most recent list loaded or committed; only GetEntriesAsync reads from it, while every other
    /// operation reloads the file from disk.
    /// </summary>
    private IReadOnlyList<AllowListEntry>? _cache;

    /// <summary>
    /// Set to true by LoadCoreAsync whenever a read fails, and back to false after a successful
    /// load, migration, import or repair; callers use it to filter which InvalidDataException they
    /// absorb.
    /// </summary>
    public bool HadIntegrityFailure { get; private set; }

    /// <summary>
    /// Parent directory of _path; GetDirectoryName returns null only for a root path, which is
    /// reported as invalid data.
    /// </summary>
    private string StoreDirectory => FrameworkPath.GetDirectoryName(_path)
        ?? throw new InvalidDataException("The allow-list path is invalid.");

    /// <summary>
    /// Without an argument the store is allow-list.json in the application data directory; a
    /// relative path is made absolute against the current directory once, here.
    /// </summary>
    public AllowListService(string? path = null)
    {
        _path = FrameworkPath.GetFullPath(path
            ?? FrameworkPath.Combine(AppPaths.AppDataDirectory, "allow-list.json"));
    }

    /// <summary>
    /// Serves later calls from _cache without rereading the file until some operation replaces the
    /// cache, and returns a fresh array each time so callers cannot alter the cached list.
    /// </summary>
    public async Task<IReadOnlyList<AllowListEntry>> GetEntriesAsync(
        CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            // Opening the directory lease creates the store directory chain if needed and supplies
            // the FinalPath that LoadCoreAsync checks the store file against.
            using var store = OpenStoreDirectory();
            try
            {
                // The ??= loads only when nothing is cached; once a list is cached, changes made
                // to the file by other means are not seen here.
                return (_cache ??= await LoadCoreAsync(store.FinalPath, cancellationToken)).ToArray();
            }
            catch (InvalidDataException) when (HadIntegrityFailure)
            {
                // Caching an empty list means later calls also return empty without touching the
                // file until an import, repair or other successful operation replaces the cache.
                _cache = Array.Empty<AllowListEntry>();
                return Array.Empty<AllowListEntry>();
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Blocks the calling thread on the gate and on the async load, rereads the store on every call
    /// and matches only ActiveExact rules whose normalized path and uppercase hash both equal the
    /// arguments, compared case-insensitively.
    /// </summary>
    public bool IsAllowed(string path, string sha256)
    {
        // TryNormalizeHash reports success with a null result for a blank hash, so the null check
        // is what turns an empty or whitespace hash into a refusal.
        if (!TryNormalizePath(path, out var normalized)
            || !TryNormalizeHash(sha256, out var normalizedHash)
            || normalizedHash is null)
        {
            return false;
        }

        // Waits without a cancellation token, so this call cannot be abandoned while another
        // operation holds the gate.
        _gate.Wait();
        try
        {
            using var store = OpenStoreDirectory();
            IReadOnlyList<AllowListEntry> loaded;
            try
            {
                // A damaged store is absorbed below as a refusal; a missing store loads as an
                // empty list and so also ends in a refusal.
                loaded = LoadCoreAsync(store.FinalPath, CancellationToken.None)
                    .GetAwaiter()
                    .GetResult();
            }
            catch (InvalidDataException) when (HadIntegrityFailure)
            {
                _cache = Array.Empty<AllowListEntry>();
                return false;
            }

            // Copied into a mutable list so the matching row can be swapped for its updated record
            // in place.
            var entries = loaded.ToList();
            _cache = entries;
            var index = entries.FindIndex(entry =>
                string.Equals(entry.Path, normalized, StringComparison.OrdinalIgnoreCase)
                && entry.State == AllowRuleState.ActiveExact
                && string.Equals(entry.Sha256, normalizedHash, StringComparison.OrdinalIgnoreCase));
            if (index < 0)
            {
                return false;
            }

            var match = entries[index];
            // The record copy updates only usage metadata; a rule with HitCount 4 becomes HitCount
            // 5 with LastMatchedAt set to the current UTC time.
            entries[index] = match with
            {
                LastMatchedAt = DateTimeOffset.UtcNow,
                HitCount = match.HitCount + 1,
            };
            _cache = entries;

            // Matching is a useful audit signal, but a read-only success must not
            // become a denial event when the optional usage metadata cannot be
            // written. A failed metadata write leaves the in-memory cache intact.
            try
            {
                // Saving reseals the whole document with a fresh integrity token, since the token
                // covers HitCount and LastMatchedAt as well as path and hash.
                SaveCoreAsync(entries, store.FinalPath, CancellationToken.None)
                    .GetAwaiter()
                    .GetResult();
            }
            catch
            {
                // Intentionally suppressed: the allow decision has already been
                // reached and is limited to the exact normalized path and hash.
            }

            return true;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Same behaviour as AddAndReturnIdAsync with the new rule id discarded.
    /// </summary>
    public async Task AddAsync(string path, string sha256, CancellationToken cancellationToken = default,
        string source = "RestoreAndAllow")
    {
        _ = await AddAndReturnIdAsync(path, sha256, cancellationToken, source);
    }

    /// <summary>
    /// Takes the hash exactly as supplied without opening the file, and replaces any rule for the
    /// same path whatever its state, so a path never ends up with two rules.
    /// </summary>
    public async Task<Guid> AddAndReturnIdAsync(string path, string sha256,
        CancellationToken cancellationToken = default, string source = "RestoreAndAllow")
    {
        // Both arguments are checked before the gate, so a bad path or hash throws
        // ArgumentException without touching the store; a blank hash is rejected here too.
        var normalized = NormalizeRequiredPath(path);
        var normalizedHash = NormalizeRequiredHash(sha256);
        await _gate.WaitAsync(cancellationToken);
        try
        {
            using var store = OpenStoreDirectory();
            var existing = await LoadCoreAsync(store.FinalPath, cancellationToken);
            var entries = existing
                .Where(entry => !entry.Path.Equals(normalized, StringComparison.OrdinalIgnoreCase))
                .ToList();
            // The cap is checked after the old rule for this path is dropped: with 1,000 rules
            // including this path the count falls to 999 and the add succeeds, while 1,000 other
            // rules make it throw.
            if (entries.Count >= MaximumEntries)
            {
                throw new InvalidDataException(
                    $"The allow list cannot contain more than {MaximumEntries:N0} rules.");
            }

            // A new id is issued even when a rule for the same path is being replaced, so an id
            // saved by the caller earlier no longer matches after re-adding.
            var id = Guid.NewGuid();
            entries.Add(new AllowListEntry(
                id,
                normalized,
                normalizedHash,
                DateTimeOffset.UtcNow,
                NormalizeSource(source)) { State = AllowRuleState.ActiveExact });
            await SaveCoreAsync(entries, store.FinalPath, cancellationToken);
            _cache = entries;
            return id;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Result slots are filled as (new rules, duplicates, replaced rules, committed) on success; a
    /// failed preflight reports zero added with the whole requested count in the second slot.
    /// </summary>
    public async Task<AllowListBatchAddResult> AddExactFilesAsync(
        IEnumerable<string> paths,
        CancellationToken cancellationToken = default,
        string source = "ManualExactFile")
    {
        if (paths is null)
        {
            throw new ArgumentNullException(nameof(paths));
        }

        // Materialized once so the sequence is enumerated a single time and its length can be
        // checked before any file is opened.
        var requested = paths.ToArray();
        if (requested.Length == 0)
        {
            return new AllowListBatchAddResult(0, 0, 0, Committed: true);
        }

        // Verify and hash the whole selected batch before entering the store
        // critical section. Every path remains pinned until its rule has been
        // committed, so a choice changed after this point cannot be trusted.
        if (requested.Length > MaximumEntries)
        {
            // Counted before duplicates are removed, so 1,001 requested paths are refused even if
            // many of them name the same file.
            throw new InvalidDataException(
                $"No rules were added because a batch cannot contain more than {MaximumEntries:N0} files.");
        }

        // Each listed I/O or identity failure during preflight yields false instead of an
        // exception, while cancellation still throws out of this method.
        if (!TryOpenExactFileSnapshots(
                requested,
                cancellationToken,
                out var snapshots,
                out var duplicateCount))
        {
            // No lease is left open on this path: the preflight releases its partial set and hands
            // back an empty one.
            return new AllowListBatchAddResult(0, requested.Length, 0, Committed: false);
        }

        // Disposal waits until the commit returns, so every selected file stays pinned through the
        // load, the recheck and the write.
        using (snapshots)
        {
            return await CommitExactFileSnapshotsAsync(
                snapshots,
                duplicateCount,
                cancellationToken,
                source);
        }
    }

    /// <summary>
    /// All-or-nothing: every requested id must exist and be in NeedsRevalidation, and every file
    /// must be pinned and rehashed, before any row changes; otherwise nothing is written and the
    /// whole selection is reported as failed.
    /// </summary>
    public async Task<AllowListRevalidationResult> RevalidateEntriesAsync(
        IEnumerable<Guid> entryIds,
        CancellationToken cancellationToken = default)
    {
        if (entryIds is null)
        {
            throw new ArgumentNullException(nameof(entryIds));
        }

        // Empty ids and repeats are removed first, so { A, A, Guid.Empty } becomes { A } and
        // counts as one selected rule.
        var selectedIds = entryIds.Where(value => value != Guid.Empty).Distinct().ToArray();
        if (selectedIds.Length == 0)
        {
            return new AllowListRevalidationResult(0, 0, Committed: false);
        }

        await _gate.WaitAsync(cancellationToken);
        try
        {
            using var store = OpenStoreDirectory();
            var existing = (await LoadCoreAsync(store.FinalPath, cancellationToken)).ToList();
            var selected = existing.Where(entry => selectedIds.Contains(entry.Id)).ToArray();
            // A count that differs in either direction means some id has no row or appears on more
            // than one row, and either case refuses the batch.
            if (selected.Length != selectedIds.Length
                || selected.Any(entry => entry.State != AllowRuleState.NeedsRevalidation))
            {
                return new AllowListRevalidationResult(0, selectedIds.Length, Committed: false);
            }

            // Pin and hash every selected path before allow-list.json changes.
            // Any missing, moved, re-linked, or cancelled preflight leaves all
            // legacy hash-only rules untouched. Individual I/O failures are part
            // of the preflight result.
            if (!TryOpenExactFileSnapshots(
                    selected.Select(entry => entry.Path).ToArray(),
                    cancellationToken,
                    out var snapshots,
                    out var duplicateCount)
                || duplicateCount != 0)
            {
                // A nonzero duplicate count means two selected rows resolved to one path, which
                // the path-keyed dictionary below cannot pair with separate rows, so the batch is
                // refused.
                return new AllowListRevalidationResult(0, selectedIds.Length, Committed: false);
            }

            using (snapshots)
            {
                // Rehashing right after the preflight throws InvalidOperationException on any
                // change of link count, path or content, which the filter below turns into an
                // uncommitted result.
                snapshots.VerifyStillCurrent();
                // Keyed case-insensitively to match how rule paths are compared elsewhere in this
                // class.
                var byPath = snapshots.Items.ToDictionary(
                    value => value.Path,
                    StringComparer.OrdinalIgnoreCase);
                // One timestamp for every revalidated row, so a batch shares a single AddedAt.
                var now = DateTimeOffset.UtcNow;
                for (var index = 0; index < existing.Count; index++)
                {
                    if (!selectedIds.Contains(existing[index].Id))
                    {
                        continue;
                    }

                    var entry = existing[index];
                    var snapshot = byPath[entry.Path];

                    // The current verified identity replaces the unreliable
                    // legacy hash and clears the pending state only after every
                    // selected row has been verified successfully.
                    existing[index] = entry with
                    {
                        Sha256 = snapshot.Sha256,
                        State = AllowRuleState.ActiveExact,
                        Source = "LegacyRevalidated",
                        AddedAt = now,
                        LastMatchedAt = null,
                        HitCount = 0,
                    };
                }

                // Saved inside the using block, so the files stay pinned until the new hashes are
                // on disk.
                await SaveCoreAsync(existing, store.FinalPath, cancellationToken);
            }
            _cache = existing;
            return new AllowListRevalidationResult(selectedIds.Length, 0, Committed: true);
        }
        catch (OperationCanceledException)
        {
            // Rethrown unchanged; it is not one of the types filtered below, and this clause keeps
            // cancellation separate from a rejected batch.
            throw;
        }
        catch (Exception exception) when (
            exception is ArgumentException
            or IOException
            or UnauthorizedAccessException
            or InvalidOperationException
            or Win32Exception)
        {
            // InvalidDataException, which a damaged store raises from LoadCoreAsync, derives from
            // SystemException rather than IOException, so it is not caught here and propagates.
            return new AllowListRevalidationResult(0, selectedIds.Length, Committed: false);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Ignores Guid.Empty; any other id, even one with no matching rule, still rewrites and reseals
    /// the store, and a damaged store throws before anything is written.
    /// </summary>
    public async Task RemoveByIdAsync(Guid id, CancellationToken cancellationToken = default)
    {
        if (id == Guid.Empty)
        {
            return;
        }

        await _gate.WaitAsync(cancellationToken);
        try
        {
            using var store = OpenStoreDirectory();
            var existing = await LoadCoreAsync(store.FinalPath, cancellationToken);
            var entries = existing.Where(entry => entry.Id != id).ToList();
            await SaveCoreAsync(entries, store.FinalPath, cancellationToken);
            _cache = entries;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Removes the rule whose normalized path matches case-insensitively; an unusable path throws
    /// ArgumentException before the gate is taken.
    /// </summary>
    public async Task RemoveAsync(string path, CancellationToken cancellationToken = default)
    {
        var normalized = NormalizeRequiredPath(path);
        await _gate.WaitAsync(cancellationToken);
        try
        {
            using var store = OpenStoreDirectory();
            var existing = await LoadCoreAsync(store.FinalPath, cancellationToken);
            var entries = existing.Where(entry =>
                !entry.Path.Equals(normalized, StringComparison.OrdinalIgnoreCase)).ToList();
            await SaveCoreAsync(entries, store.FinalPath, cancellationToken);
            _cache = entries;
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task ClearAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            using var store = OpenStoreDirectory();

            // Load first so an unreadable file is quarantined for user review
            // rather than silently overwritten by an implicit clear action.
            _ = await LoadCoreAsync(store.FinalPath, cancellationToken);
            // Writes a sealed empty document rather than deleting the file, so the store exists
            // afterwards with a valid schema-2 token.
            await SaveCoreAsync(Array.Empty<AllowListEntry>(), store.FinalPath, cancellationToken);
            _cache = Array.Empty<AllowListEntry>();
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Writes the current rules as a schema-2 backup document that carries no integrity token,
    /// staging it in a temporary file beside the destination and then renaming it over any existing
    /// file.
    /// </summary>
    public async Task ExportAsync(string destinationPath, CancellationToken cancellationToken = default)
    {
        var destination = FrameworkPath.GetFullPath(destinationPath);
        await _gate.WaitAsync(cancellationToken);
        try
        {
            using var store = OpenStoreDirectory();
            var entries = await LoadCoreAsync(store.FinalPath, cancellationToken);
            // Creates and verifies the destination's parent directories and holds them open while
            // the temporary file is written and moved.
            using var destinationParent = PathSafety.OpenOrCreateVerifiedDirectoryChain(
                FrameworkPath.GetDirectoryName(destination)!);
            // The temporary file sits in the destination directory, so the Move is a rename within
            // one directory rather than a copy between volumes.
            var temporary = destination + ".tmp-" + Guid.NewGuid().ToString("N");
            try
            {
                await FrameworkFile.WriteAllTextAsync(
                    temporary,
                    JsonSerializer.Serialize(new AllowListBackupDocument(SchemaVersion, entries), JsonOptions),
                    cancellationToken);
                FrameworkFile.Move(temporary, destination, overwrite: true);
            }
            finally
            {
                try
                {
                    if (FrameworkFile.Exists(temporary))
                    {
                        FrameworkFile.Delete(temporary);
                    }
                }
                catch
                {
                    // Best effort temporary cleanup after an interrupted export.
                }
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Replaces the whole store with the backup's rules and merges nothing; returns how many rules
    /// were written. Parsing and validation happen before the gate, so a bad backup throws without
    /// touching the store.
    /// </summary>
    public async Task<int> ImportAsync(string sourcePath, CancellationToken cancellationToken = default)
    {
        var source = FrameworkPath.GetFullPath(sourcePath);
        if (!FrameworkFile.Exists(source))
        {
            throw new FileNotFoundException("The allow-list backup was not found.", source);
        }

        // The lease pins the selected file and the next check confirms it still resolves to the
        // requested path before any bytes are read.
        using var sourceLease = VerifiedPathLease.OpenFileForScan(source);
        PathSafety.EnsureLeaseMatchesLogicalPath(sourceLease);

        // Bound and validate the selected document before it can affect the
        // protected store. This migrates legacy array and schema-1 backups into
        // the current durable schema; legacy array paths are imported as
        // pending review.
        var bytes = sourceLease.ReadAllBytes(MaximumImportBytes);

        cancellationToken.ThrowIfCancellationRequested();
        var text = System.Text.Encoding.UTF8.GetString(bytes);
        using var parsed = JsonDocument.Parse(text);
        IReadOnlyList<AllowListEntry> entries;
        // A bare array is the oldest format; every row becomes NeedsRevalidation and any invalid
        // row fails the import because rejectInvalid is true.
        if (parsed.RootElement.ValueKind == JsonValueKind.Array)
        {
            var legacy = JsonSerializer.Deserialize<List<LegacyAllowListEntry>>(text) ?? [];
            entries = MapUnprotectedLegacyEntries(legacy, rejectInvalid: true);
        }
        else
        {
            // An object without an integer SchemaVersion property is refused rather than guessed
            // at.
            if (!parsed.RootElement.TryGetProperty("SchemaVersion", out var versionElement)
                || !versionElement.TryGetInt32(out var schemaVersion))
            {
                throw new InvalidDataException("The allow-list backup schema is missing.");
            }

            // Backup documents carry no integrity token, so nothing is verified here; schema-1
            // rows with a hash become ActiveExact and rows without one become NeedsRevalidation.
            entries = schemaVersion switch
            {
                1 => MapSchemaOneEntries(
                    (JsonSerializer.Deserialize<SchemaOneBackupDocument>(text)
                     ?? throw new InvalidDataException("The allow-list backup is empty.")).Entries,
                    disableAll: false,
                    rejectInvalid: true),
                SchemaVersion => ValidateSchemaTwoEntries(
                    (JsonSerializer.Deserialize<AllowListBackupDocument>(text)
                     ?? throw new InvalidDataException("The allow-list backup is empty.")).Entries,
                    rejectInvalid: true),
                _ => throw new InvalidDataException("The allow-list backup schema is not supported."),
            };
        }

        if (entries.Count > MaximumEntries)
        {
            throw new InvalidDataException(
                $"The allow list cannot contain more than {MaximumEntries:N0} rules.");
        }

        await _gate.WaitAsync(cancellationToken);
        try
        {
            using var store = OpenStoreDirectory();
            try
            {
                // This load only detects damage; a damaged store is moved aside under a
                // restored-tagged name instead of being overwritten, and a healthy store is simply
                // replaced.
                _ = await LoadCoreAsync(store.FinalPath, cancellationToken);
            }
            catch (InvalidDataException) when (HadIntegrityFailure)
            {
                MoveDamagedStoreForRecovery(store.FinalPath, "restored");
            }

            await SaveCoreAsync(entries, store.FinalPath, cancellationToken);
            _cache = entries;
            // Cleared because the store now holds freshly sealed content, even if the load above
            // had set it.
            HadIntegrityFailure = false;
            return entries.Count;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Runs only when the store is unreadable: a healthy store makes it throw
    /// InvalidOperationException. A missing file loads as empty without touching the flag, so the
    /// outcome then depends on the value left by the previous load.
    /// </summary>
    public async Task RepairAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            using var store = OpenStoreDirectory();
            try
            {
                _ = await LoadCoreAsync(store.FinalPath, cancellationToken);
                if (!HadIntegrityFailure)
                {
                    throw new InvalidOperationException("The protected allow list does not require repair.");
                }
            }
            catch (InvalidDataException) when (HadIntegrityFailure)
            {
                // A verified read of the damaged document establishes that
                // recovery is required and that user-owned content exists.
            }

            // The damaged file is renamed, not copied, so the empty store written next cannot
            // overwrite it.
            MoveDamagedStoreForRecovery(store.FinalPath, "repaired");
            await SaveCoreAsync(Array.Empty<AllowListEntry>(), store.FinalPath, cancellationToken);
            _cache = Array.Empty<AllowListEntry>();
            HadIntegrityFailure = false;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Returns an empty list for a missing file, leaving the flag as it was. Otherwise it reads
    /// through a pinned lease, migrates older formats, verifies the schema-2 token and validates
    /// strictly; the listed failure types are wrapped in InvalidDataException after the flag is
    /// set, and cancellation propagates unchanged.
    /// </summary>
    private async Task<IReadOnlyList<AllowListEntry>> LoadCoreAsync(
        string rootFinalPath,
        CancellationToken cancellationToken)
    {
        if (!FrameworkFile.Exists(_path))
        {
            return Array.Empty<AllowListEntry>();
        }

        try
        {
            using var storeLease = VerifiedPathLease.OpenFileForScan(_path);
            PathSafety.EnsureLeaseMatchesLogicalPath(storeLease);
            // The store must resolve inside the directory leased by the caller; a file reached
            // through a link elsewhere is treated as damage.
            if (!PathSafety.IsWithinRoot(storeLease.FinalPath, rootFinalPath))
            {
                throw new InvalidOperationException("The allow-list store resolved outside its protected directory.");
            }

            var bytes = storeLease.ReadAllBytes(MaximumImportBytes);
            cancellationToken.ThrowIfCancellationRequested();
            // An empty file counts as damage rather than as an empty list, unlike a missing file.
            if (bytes.Length == 0)
            {
                throw new InvalidDataException("The allow-list document is empty.");
            }

            var text = System.Text.Encoding.UTF8.GetString(bytes);
            using var parsed = JsonDocument.Parse(text);

            // The old unprotected bare array cannot establish path ownership or
            // exact-file inventory. Migrate it through the same Windows DPAPI
            // read/write path below, then require explicit user review.
            if (parsed.RootElement.ValueKind == JsonValueKind.Array)
            {
                // rejectInvalid is false here, so unusable rows are dropped during automatic
                // migration instead of failing the load; ImportAsync passes true for the same
                // format.
                var legacy = JsonSerializer.Deserialize<List<LegacyAllowListEntry>>(text) ?? [];
                var migratedLegacy = MapUnprotectedLegacyEntries(legacy, rejectInvalid: false);
                // Close the read-only handle before the maintenance commit can
                // replace a user-writable store. The canonical path and parent
                // chain are authoritative once every migration write succeeds;
                // a stale lease on the replaced inode must never block recovery.
                storeLease.Dispose();
                // The original bytes are backed up before the migrated schema-2 document replaces
                // them; the migrated rows all stay in NeedsRevalidation.
                await MigrateVerifiedStoreAsync(
                    bytes,
                    migratedLegacy,
                    rootFinalPath,
                    "legacy-array",
                    cancellationToken);
                HadIntegrityFailure = false;
                return migratedLegacy;
            }

            if (!parsed.RootElement.TryGetProperty("SchemaVersion", out var versionElement)
                || !versionElement.TryGetInt32(out var schemaVersion))
            {
                throw new InvalidDataException("The protected allow-list store schema is missing.");
            }

            if (schemaVersion == 1)
            {
                // A schema-1 store is accepted only if its own token verifies against the schema-1
                // record shape before anything is converted.
                var schemaOne = JsonSerializer.Deserialize<SchemaOneDocument>(text)
                    ?? throw new InvalidDataException("The protected allow-list store is empty.");
                if (!VerifySchemaOneIntegrity(schemaOne.Entries, schemaOne.IntegrityToken))
                {
                    throw new InvalidDataException("The protected allow-list store failed its integrity check.");
                }

                // rejectInvalid is true, so a single bad row in an authenticated schema-1 store
                // fails the whole load and triggers preservation.
                var migratedV1 = MapSchemaOneEntries(schemaOne.Entries, disableAll: false, rejectInvalid: true);
                storeLease.Dispose();
                await MigrateVerifiedStoreAsync(
                    bytes,
                    migratedV1,
                    rootFinalPath,
                    "schema1",
                    cancellationToken);
                HadIntegrityFailure = false;
                return migratedV1;
            }

            if (schemaVersion != SchemaVersion)
            {
                throw new InvalidDataException("The protected allow-list store schema is not supported.");
            }

            var document = JsonSerializer.Deserialize<AllowListDocument>(text)
                ?? throw new InvalidDataException("The protected allow-list store is empty.");

            // The token is checked against the entries as deserialized and re-serialized in path
            // order, so reformatting or reordering the file keeps it valid, while any change to a
            // field value does not.
            if (!VerifyIntegrity(document.Entries, document.IntegrityToken))
            {
                throw new InvalidDataException("The protected allow-list store failed its integrity check.");
            }

            // Validation follows verification because SaveCoreAsync computed the token from
            // already validated entries, so a verified document should pass unchanged.
            var validated = ValidateSchemaTwoEntries(document.Entries, rejectInvalid: true);
            HadIntegrityFailure = false;
            return validated;
        }
        catch (Exception exception) when (
            exception is JsonException
            or IOException
            or UnauthorizedAccessException
            or InvalidDataException
            or CryptographicException
            or InvalidOperationException)
        {
            // The flag is set before preservation so callers' exception filters see true whatever
            // happens next.
            HadIntegrityFailure = true;
            // Never throws; the wrapped exception below, with the original one as its inner
            // exception, is always what reaches the caller.
            PreserveDamagedStore(rootFinalPath);
            throw new InvalidDataException(
                "The protected allow list is damaged. It was preserved and no rules were changed.",
                exception);
        }

        // Writes the exact authenticated bytes to a new backup file and forces them to disk, then
        // commits the migrated rules through SaveCoreAsync under the same root.
        async Task MigrateVerifiedStoreAsync(
            byte[] originalBytes,
            IReadOnlyList<AllowListEntry> migrated,
            string migrationRootFinalPath,
            string sourceKind,
            CancellationToken token)
        {
            // Preserve the exact authenticated bytes before committing; a
            // valid migration must never destroy the previous evidence when
            // the replacement write, flush, or rename is interrupted.
            var migrationBackup = _path + $".migration-{sourceKind}-" +
                DateTime.UtcNow.ToString("yyyyMMdd-HHmmss") + "-" +
                Guid.NewGuid().ToString("N") + ".verified.bak";
            using (var backup = new FileStream(
                       migrationBackup,
                       FileMode.CreateNew,
                       FileAccess.Write,
                       FileShare.None,
                       bufferSize: 64 * 1024,
                       FileOptions.WriteThrough | FileOptions.Asynchronous))
            {
                // FlushAsync empties the stream buffer and Flush(true) then asks the operating
                // system to push its buffers to disk before the store is rewritten.
                await FrameworkStreamExtensions.WriteAsync(backup, originalBytes, token);
                await backup.FlushAsync(token);
                backup.Flush(flushToDisk: true);
            }

            await SaveCoreAsync(migrated, migrationRootFinalPath, token);
        }
    }

    /// <summary>
    /// Validates strictly, serializes with a fresh token, checks the size, confirms any existing
    /// store still resolves inside the root, writes a unique temporary file with write-through and
    /// a disk flush, then renames it over the store; the finally removes the temporary file if the
    /// rename did not happen.
    /// </summary>
    private async Task SaveCoreAsync(
        IReadOnlyCollection<AllowListEntry> entries,
        string rootFinalPath,
        CancellationToken cancellationToken)
    {
        var temporary = _path + ".tmp-" + Guid.NewGuid().ToString("N");
        try
        {
            // The written document holds this normalized copy: merged by path, sorted by path,
            // with missing ids filled in and blank sources set to Unknown.
            var normalized = ValidateSchemaTwoEntries(entries, rejectInvalid: true);

            // The token is made from the same normalized list that is written, which is what
            // VerifyIntegrity recomputes after the next load.
            var payloadBytes = JsonSerializer.SerializeToUtf8Bytes(
                new AllowListDocument(
                    SchemaVersion,
                    normalized,
                    CreateIntegrityToken(normalized)),
                JsonOptions);
            // The upper bound keeps every written file within the size LoadCoreAsync will read
            // back.
            if (payloadBytes.Length <= 0 || payloadBytes.Length > MaximumImportBytes)
            {
                throw new InvalidDataException("The allow-list document exceeds the supported size.");
            }

            // Checked before replacing, so the rename never lands on a store file that resolves
            // outside the protected directory.
            if (FrameworkFile.Exists(_path))
            {
                using var current = VerifiedPathLease.OpenFileForScan(_path);
                PathSafety.EnsureLeaseMatchesLogicalPath(current);
                if (!PathSafety.IsWithinRoot(current.FinalPath, rootFinalPath))
                {
                    throw new InvalidOperationException("The allow-list store resolved outside its protected directory.");
                }
            }

            // CreateNew with a GUID-based name guarantees this call owns a new file and never
            // writes into an existing one.
            using (var stream = new FileStream(
                       temporary,
                       FileMode.CreateNew,
                       FileAccess.Write,
                       FileShare.None,
                       bufferSize: 65_536,
                       FileOptions.WriteThrough | FileOptions.Asynchronous))
            {
                await FrameworkStreamExtensions.WriteAsync(stream, payloadBytes, cancellationToken);
                await stream.FlushAsync(cancellationToken);
                stream.Flush(flushToDisk: true);
            }

            // The private temporary file and container directory ACLs supply
            // an inherited, user-private ACL for the user's exact-file
            // inventory before it reaches its normal user-container store.
            FrameworkFile.Move(temporary, _path, overwrite: true);
        }
        finally
        {
            // Runs after a successful rename too, when the temporary file no longer exists and
            // nothing is deleted.
            try
            {
                if (FrameworkFile.Exists(temporary))
                {
                    FrameworkFile.Delete(temporary);
                }
            }
            catch
            {
                // The rename either succeeds or leaves the previous store active.
            }
        }
    }

    /// <summary>
    /// A new lease per operation; each caller disposes it at the end of its gated section.
    /// </summary>
    private StoreDirectoryLease OpenStoreDirectory() => new(StoreDirectory);

    /// <summary>
    /// Holds the verified directory chain and a verified handle on the store directory itself;
    /// FinalPath is the root that every IsWithinRoot check in this class compares against.
    /// </summary>
    private sealed class StoreDirectoryLease : IDisposable
    {
        private readonly VerifiedDirectoryChain _chain;
        private readonly VerifiedPathLease _root;

        public StoreDirectoryLease(string directory)
        {
            _chain = PathSafety.OpenOrCreateVerifiedDirectoryChain(directory);
            // If the directory handle cannot be opened, the chain already acquired is released
            // before the exception leaves the constructor.
            try
            {
                _root = PathSafety.OpenVerifiedDirectory(directory);
            }
            catch
            {
                _chain.Dispose();
                throw;
            }
        }

        public string FinalPath => _root.FinalPath;

        public void Dispose()
        {
            // Released in reverse order of acquisition.
            _root.Dispose();
            _chain.Dispose();
        }
    }

    /// <summary>
    /// Lease stays open so the file remains pinned; Sha256 is empty until the file has passed its
    /// link and path checks.
    /// </summary>
    private sealed record ExactFileSnapshot(
        string Path,
        string Sha256,
        VerifiedPathLease Lease);

    private sealed class ExactFileSnapshotSet : IDisposable
    {
        public ExactFileSnapshotSet(IReadOnlyList<ExactFileSnapshot> items)
        {
            Items = items;
        }

        public IReadOnlyList<ExactFileSnapshot> Items { get; }

        /// <summary>
        /// Each file must still match its path, have exactly one link and rehash to the recorded
        /// value; the whole file is read again, so the cost grows with the total size of the batch.
        /// </summary>
        public void VerifyStillCurrent()
        {
            foreach (var snapshot in Items)
            {
                PathSafety.EnsureLeaseMatchesLogicalPath(snapshot.Lease);
                if (snapshot.Lease.LinkCount != 1
                    || !snapshot.Sha256.Equals(
                        snapshot.Lease.ComputeSha256(),
                        StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidOperationException(
                        "A selected file changed identity or content before the allow-list update could be committed.");
                }
            }
        }

        /// <summary>
        /// Disposes every lease, including those from a partly built set.
        /// </summary>
        public void Dispose()
        {
            foreach (var snapshot in Items)
            {
                snapshot.Lease.Dispose();
            }
        }
    }

    /// <summary>
    /// Pin, identify, and hash a batch. A duplicate of an already normalized
    /// path is skipped immediately rather than opening a second lease; distinct
    /// paths to the same content remain unique rules because their paths differ.
    /// </summary>
    private static bool TryOpenExactFileSnapshots(
        IReadOnlyList<string> requested,
        CancellationToken cancellationToken,
        out ExactFileSnapshotSet snapshots,
        out int duplicateCount)
    {
        // The snapshot set wraps this same list, so disposing it in a catch also releases leases
        // opened earlier in the loop.
        var opened = new List<ExactFileSnapshot>();
        snapshots = new ExactFileSnapshotSet(opened);
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        duplicateCount = 0;
        try
        {
            foreach (var requestedPath in requested)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // An unusable path throws ArgumentException, which is caught below and turns the
                // whole batch into a failed preflight.
                var normalized = NormalizeRequiredPath(requestedPath);
                // Comparison is case-insensitive: C:\a.txt followed by c:\A.TXT opens one lease
                // and raises duplicateCount to 1.
                if (!seen.Add(normalized))
                {
                    duplicateCount++;
                    continue;
                }

                var lease = VerifiedPathLease.OpenFileForScan(normalized);
                // Added before the checks so that a failing check still leaves the lease in the
                // set for disposal.
                opened.Add(new ExactFileSnapshot(normalized, string.Empty, lease));
                PathSafety.EnsureLeaseMatchesLogicalPath(lease);
                // A file with more than one hard-link name has other paths to the same content, so
                // the batch is refused.
                if (lease.LinkCount != 1)
                {
                    throw new InvalidOperationException(
                        "Files with multiple hard-link names cannot be added to the allow list.");
                }

                // Records are immutable, so the entry is replaced by a copy that carries the
                // computed hash.
                opened[opened.Count - 1] = opened[opened.Count - 1] with { Sha256 = lease.ComputeSha256() };
            }

            return true;
        }
        catch (OperationCanceledException)
        {
            // Leases are released before cancellation propagates, because the caller never
            // receives the set.
            snapshots.Dispose();
            throw;
        }
        catch (Exception exception) when (
            exception is ArgumentException
            or IOException
            or UnauthorizedAccessException
            or InvalidOperationException
            or Win32Exception)
        {
            snapshots.Dispose();
            // An empty replacement lets the caller's using block run without disposing the
            // released leases a second time.
            snapshots = new ExactFileSnapshotSet(Array.Empty<ExactFileSnapshot>());
            duplicateCount = 0;
            return false;
        }
    }

    /// <summary>
    /// Commit all pinned snapshots under the per-store lock. Existing rules are
    /// replaced by normalized path, compared case-insensitively, while matching
    /// content under different paths is intentionally kept as separate exact
    /// identities.
    /// </summary>
    private async Task<AllowListBatchAddResult> CommitExactFileSnapshotsAsync(
        ExactFileSnapshotSet snapshots,
        int duplicateCount,
        CancellationToken cancellationToken,
        string source)
    {
        // The preflight already ran outside this section, so only the load, recheck and write
        // occupy the gate.
        await _gate.WaitAsync(cancellationToken);
        try
        {
            using var store = OpenStoreDirectory();
            // A damaged store throws InvalidDataException here, which propagates out of
            // AddExactFilesAsync with nothing written.
            var existing = (await LoadCoreAsync(store.FinalPath, cancellationToken)).ToList();

            // Handle identity and content are checked again with the same
            // invariants used by the later allow/delete flow; a content change
            // after hashing, a link, or a replaced identity fails closed.
            snapshots.VerifyStillCurrent();
            var paths = snapshots.Items
                .Select(value => value.Path)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Counts existing rules being replaced; three selected files of which one already has
            // a rule give a replaced count of 1.
            var replacedCount = existing.Count(entry => paths.Contains(entry.Path));
            var combined = existing
                .Where(entry => !paths.Contains(entry.Path))
                .ToList();
            // With 998 other rules and three new files the total is 1,001, so the whole batch is
            // refused and no rule is added.
            if (combined.Count + snapshots.Items.Count > MaximumEntries)
            {
                throw new InvalidDataException(
                    $"No rules were added because the allow list cannot contain more than {MaximumEntries:N0} rules.");
            }

            // Every new rule in the batch shares this timestamp and is appended in path order.
            var added = DateTimeOffset.UtcNow;
            foreach (var snapshot in snapshots.Items.OrderBy(
                         value => value.Path,
                         StringComparer.OrdinalIgnoreCase))
            {
                combined.Add(new AllowListEntry(
                    Guid.NewGuid(),
                    snapshot.Path,
                    snapshot.Sha256,
                    added,
                    NormalizeSource(source)) { State = AllowRuleState.ActiveExact });
            }

            await SaveCoreAsync(combined, store.FinalPath, cancellationToken);
            _cache = combined;
            return new AllowListBatchAddResult(
                snapshots.Items.Count,
                duplicateCount,
                replacedCount,
                Committed: true);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Copies the damaged store to one fixed backup name and never touches the active file; if that
    /// backup already exists the first preserved copy is kept, and every error is swallowed.
    /// </summary>
    private void PreserveDamagedStore(string rootFinalPath)
    {
        try
        {
            if (!FrameworkFile.Exists(_path))
            {
                return;
            }

            var backupPath = _path + ".corrupt-backup";
            if (FrameworkFile.Exists(backupPath))
            {
                return;
            }

            using var damagedLease = VerifiedPathLease.OpenFileForScan(_path);
            PathSafety.EnsureLeaseMatchesLogicalPath(damagedLease);
            // A store resolving outside the protected directory is not copied.
            if (!PathSafety.IsWithinRoot(damagedLease.FinalPath, rootFinalPath))
            {
                return;
            }

            var bytes = damagedLease.ReadAllBytes(MaximumImportBytes);
            // CreateNew together with the existence check above means an existing backup is never
            // overwritten.
            using var backup = new FileStream(
                backupPath,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None,
                bufferSize: 64 * 1024,
                FileOptions.WriteThrough);
            FrameworkStreamExtensions.Write(backup, bytes);
            backup.Flush(flushToDisk: true);
        }
        catch
        {
            // Preserving damaged evidence must not overwrite the active path.
        }
    }

    /// <summary>
    /// Renames the damaged store to a unique backup so a new store can take its path; unlike
    /// PreserveDamagedStore, it throws when the file resolves outside the root or the rename fails.
    /// </summary>
    private void MoveDamagedStoreForRecovery(string rootFinalPath, string reason)
    {
        if (!FrameworkFile.Exists(_path))
        {
            return;
        }

        using var damagedLease = VerifiedPathLease.OpenFileForScan(_path);
        PathSafety.EnsureLeaseMatchesLogicalPath(damagedLease);
        if (!PathSafety.IsWithinRoot(damagedLease.FinalPath, rootFinalPath))
        {
            throw new InvalidOperationException("The allow-list store resolved outside its protected directory.");
        }

        // The timestamp and GUID make each recovery name distinct, and overwrite: false keeps any
        // earlier backup.
        var backupPath = _path + $".{reason}-" +
            DateTime.UtcNow.ToString("yyyyMMdd-HHmmss") + "-" +
            Guid.NewGuid().ToString("N") + ".bak";
        // Released before the rename so this instance holds no handle on the file while it is
        // moved.
        damagedLease.Dispose();
        FrameworkFile.Move(_path, backupPath, overwrite: false);
    }

    private static string NormalizeRequiredPath(string? path)
    {
        if (!TryNormalizePath(path, out var normalized))
        {
            throw new ArgumentException("The allow-list path must be a non-empty absolute local path.", nameof(path));
        }

        return normalized;
    }

    /// <summary>
    /// Accepts only non-blank, fully qualified local paths: the result of GetFullPath must be fully
    /// qualified and must not start with two backslashes, and trailing separators are trimmed, so
    /// C:\Tools\ becomes C:\Tools.
    /// </summary>
    private static bool TryNormalizePath(string? path, out string normalized)
    {
        normalized = string.Empty;
        if (string.IsNullOrWhiteSpace(path))
        {
            return false;
        }

        try
        {
            var full = FrameworkPath.GetFullPath(path);
            // The double-backslash test refuses UNC shares as well as \\?\ and \\.\ forms.
            if (!FrameworkPath.IsPathFullyQualified(full) || full.StartsWith(@"\\", StringComparison.Ordinal))
            {
                return false;
            }

            normalized = full.TrimEnd(
                FrameworkPath.DirectorySeparatorChar,
                FrameworkPath.AltDirectorySeparatorChar);
            return !string.IsNullOrWhiteSpace(normalized);
        }
        catch (Exception exception) when (
            exception is ArgumentException
            or NotSupportedException
            or PathTooLongException)
        {
            // Malformed paths report false instead of throwing, so callers choose between a
            // refusal and an ArgumentException.
            return false;
        }
    }

    /// <summary>
    /// A blank hash passes TryNormalizeHash with null, so the null test is what makes a hash
    /// mandatory here.
    /// </summary>
    private static string NormalizeRequiredHash(string? sha256)
    {
        if (!TryNormalizeHash(sha256, out var hash) || hash is null)
        {
            throw new ArgumentException("The allow-list hash must be a 64-character SHA-256 value.", nameof(sha256));
        }

        return hash;
    }

    /// <summary>
    /// Three outcomes: blank input gives true with null, meaning no hash; exactly 64 hex digits
    /// after trimming gives true with the uppercase form; anything else gives false.
    /// </summary>
    private static bool TryNormalizeHash(string? sha256, out string? normalized)
    {
        normalized = null;
        if (string.IsNullOrWhiteSpace(sha256))
        {
            return true;
        }

        var value = sha256.Trim();
        if (value.Length != 64 || value.Any(character => !Uri.IsHexDigit(character)))
        {
            return false;
        }

        normalized = value.ToUpperInvariant();
        return true;
    }

    /// <summary>
    /// Each legacy row gets a new id, the LegacyMigration source and NeedsRevalidation, so it never
    /// matches in IsAllowed until revalidated; a null path becomes empty, which validation then
    /// drops or rejects.
    /// </summary>
    private static IReadOnlyList<AllowListEntry> MapUnprotectedLegacyEntries(
        IEnumerable<LegacyAllowListEntry> entries,
        bool rejectInvalid)
    {
        return ValidateSchemaTwoEntries(
            entries.Where(entry => entry is not null)
                .Select(entry => new AllowListEntry(
                    Guid.NewGuid(),
                    entry.Path ?? string.Empty,
                    entry.Sha256,
                    entry.AddedAt,
                    "LegacyMigration") { State = AllowRuleState.NeedsRevalidation }),
            rejectInvalid);
    }

    /// <summary>
    /// Rows with a valid hash become ActiveExact and rows with a blank hash become
    /// NeedsRevalidation; both call sites here pass disableAll false.
    /// </summary>
    private static IReadOnlyList<AllowListEntry> MapSchemaOneEntries(
        IEnumerable<SchemaOneAllowListEntry?> entries,
        bool disableAll,
        bool rejectInvalid)
    {
        var mapped = new List<AllowListEntry>();
        foreach (var entry in entries)
        {
            // Normalize every recoverable v1 entry first. Hash-only rows and
            // v1 disabled rows require a later user revalidation action rather
            // than hashing an arbitrary local file during open or scan.
            if (entry is null || !TryNormalizeHash(entry.Sha256, out var hash))
            {
                if (rejectInvalid)
                {
                    throw new InvalidDataException(
                        "The schema-1 allow list contains an invalid SHA-256 value.");
                }

                continue;
            }

            // Usage history carries over from schema 1, while the source is replaced with
            // LegacyMigration.
            mapped.Add(new AllowListEntry(
                entry.Id,
                entry.Path,
                hash,
                entry.AddedAt,
                "LegacyMigration",
                entry.LastMatchedAt,
                entry.HitCount)
            {
                State = !disableAll && hash is not null
                    ? AllowRuleState.ActiveExact
                    : AllowRuleState.NeedsRevalidation,
            });
        }

        // Final validation merges duplicate paths and applies the path rules and the rule cap.
        return ValidateSchemaTwoEntries(mapped, rejectInvalid);
    }

    /// <summary>
    /// Shared normalizer for every load, migration, import and save: it normalizes paths and
    /// hashes, enforces valid states, merges rows by path and returns them sorted by path.
    /// </summary>
    private static IReadOnlyList<AllowListEntry> ValidateSchemaTwoEntries(
        IEnumerable<AllowListEntry> entries,
        bool rejectInvalid)
    {
        // Keyed case-insensitively, so rows whose paths differ only in case end up as a single
        // rule.
        var byPath = new Dictionary<string, AllowListEntry>(StringComparer.OrdinalIgnoreCase);
        // Read one record past the maximum so an oversized document is
        // rejected without unbounded enumeration.
        foreach (var entry in entries.Take(MaximumEntries + 1))
        {
            // An ActiveExact row must carry a hash, and a state outside the defined enum values is
            // rejected even though it deserializes.
            if (entry is null
                || !TryNormalizePath(entry.Path, out var normalizedPath)
                || !TryNormalizeHash(entry.Sha256, out var normalizedHash)
                || !Enum.IsDefined(typeof(AllowRuleState), entry.State)
                || (entry.State == AllowRuleState.ActiveExact && normalizedHash is null))
            {
                if (rejectInvalid)
                {
                    throw new InvalidDataException(
                        "The allow list contains an invalid path, state, or SHA-256 value.");
                }

                continue;
            }

            // Fills a missing id, stores the normalized path and hash, trims and shortens the
            // source and clamps a negative HitCount to 0.
            var normalized = entry with
            {
                Id = entry.Id == Guid.Empty ? Guid.NewGuid() : entry.Id,
                Path = normalizedPath,
                Sha256 = normalizedHash,
                Source = NormalizeSource(entry.Source),
                HitCount = FrameworkMath.Max(0, entry.HitCount),
            };

            // An active exact identity wins over a legacy pending row for the same
            // path. Multiple active identities for the same path are ambiguous and
            // cannot occur through this service unless the protected store itself
            // is malformed, so last-valid-wins protects only the newest exact
            // selection while preserving every path-distinct rule.
            if (!byPath.TryGetValue(normalizedPath, out var existing)
                || (existing.State == AllowRuleState.NeedsRevalidation
                    && normalized.State == AllowRuleState.ActiveExact)
                || (existing.State == normalized.State && normalized.AddedAt >= existing.AddedAt))
            {
                // Chosen when the path is new, when an active row meets a pending one, or when the
                // states match and this row's AddedAt is the same or later; an active row is never
                // replaced by a pending one.
                byPath[normalizedPath] = normalized;
            }
        }

        // Take lets through at most 1,001 rows, so 1,001 distinct paths throw here while 1,001
        // rows that include one repeated path merge to 1,000 and pass.
        if (byPath.Count > MaximumEntries)
        {
            throw new InvalidDataException(
                $"The allow list cannot contain more than {MaximumEntries:N0} rules.");
        }

        return byPath.Values
            .OrderBy(entry => entry.Path, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// Blank becomes Unknown; other values are trimmed and cut to their first 64 characters.
    /// </summary>
    private static string NormalizeSource(string? source)
    {
        return string.IsNullOrWhiteSpace(source)
            ? "Unknown"
            : source.Trim().Substring(0, FrameworkMath.Min(source.Trim().Length, 64));
    }

    /// <summary>
    /// Hashes the default-option JSON of the entries sorted by path, encrypts the 32-byte hash with
    /// DPAPI for the current user and the fixed entropy, and returns it as base64, so only the same
    /// Windows user can verify it.
    /// </summary>
    private static string CreateIntegrityToken(IReadOnlyCollection<AllowListEntry> entries)
    {
        var encoded = JsonSerializer.SerializeToUtf8Bytes(
            entries.OrderBy(entry => entry.Path, StringComparer.OrdinalIgnoreCase));
        return FrameworkConvert.ToBase64String(ProtectedData.Protect(
            FrameworkSHA256.HashData(encoded),
            IntegrityEntropy,
            DataProtectionScope.CurrentUser));
    }

    /// <summary>
    /// Decrypts the stored hash, recomputes it from the entries and compares the two in constant
    /// time; blank tokens, bad base64 and failed decryption all give false.
    /// </summary>
    private static bool VerifyIntegrity(IReadOnlyCollection<AllowListEntry> entries, string token)
    {
        if (string.IsNullOrWhiteSpace(token))
        {
            return false;
        }

        try
        {
            var expected = ProtectedData.Unprotect(
                FrameworkConvert.FromBase64String(token),
                IntegrityEntropy,
                DataProtectionScope.CurrentUser);
            var encoded = JsonSerializer.SerializeToUtf8Bytes(
                entries.OrderBy(entry => entry.Path, StringComparer.OrdinalIgnoreCase));
            return FrameworkCryptographicOperations.FixedTimeEquals(expected, FrameworkSHA256.HashData(encoded));
        }
        catch (Exception exception) when (
            exception is CryptographicException
            or FormatException)
        {
            return false;
        }
    }

    /// <summary>
    /// Same scheme over the schema-1 record shape; null rows are refused first because they cannot
    /// be cast for serialization.
    /// </summary>
    private static bool VerifySchemaOneIntegrity(
        IReadOnlyCollection<SchemaOneAllowListEntry?> entries,
        string token)
    {
        if (string.IsNullOrWhiteSpace(token) || entries.Any(entry => entry is null))
        {
            return false;
        }

        try
        {
            var expected = ProtectedData.Unprotect(
                FrameworkConvert.FromBase64String(token),
                IntegrityEntropy,
                DataProtectionScope.CurrentUser);
            var encoded = JsonSerializer.SerializeToUtf8Bytes(
                entries.Cast<SchemaOneAllowListEntry>()
                    .OrderBy(entry => entry.Path, StringComparer.OrdinalIgnoreCase));
            return FrameworkCryptographicOperations.FixedTimeEquals(expected, FrameworkSHA256.HashData(encoded));
        }
        catch (Exception exception) when (
            exception is CryptographicException
            or FormatException)
        {
            return false;
        }
    }

    /// <summary>
    /// Shape of a row in the oldest bare-array format, which carries no id, source, state or usage
    /// data.
    /// </summary>
    private sealed record LegacyAllowListEntry(
        string? Path,
        string? Sha256,
        DateTimeOffset AddedAt);

    /// <summary>
    /// Row shape of schema 1; it has no state field, so the state is derived from whether a hash is
    /// present.
    /// </summary>
    private sealed record SchemaOneAllowListEntry(
        Guid Id,
        string Path,
        string? Sha256,
        DateTimeOffset AddedAt,
        string? Source,
        DateTimeOffset? LastMatchedAt,
        int HitCount);

    /// <summary>
    /// Protected schema-1 store layout, whose token covers only the entries.
    /// </summary>
    private sealed record SchemaOneDocument(
        int SchemaVersion,
        IReadOnlyList<SchemaOneAllowListEntry?> Entries,
        string IntegrityToken);

    /// <summary>
    /// Schema-1 backup layout, which has no integrity token.
    /// </summary>
    private sealed record SchemaOneBackupDocument(
        int SchemaVersion,
        IReadOnlyList<SchemaOneAllowListEntry?> Entries);
}
