/*
 * Tests the allow-list store end to end, with each test building a service on a store file in its
 * own temporary folder. To see what was persisted, a test reads back through a second service on
 * the same file, not through the one that wrote it. The cases cover exact-file adds with hashes,
 * matching on both path and hash, removal and clearing, backup import, and revalidation of legacy
 * rules. They also cover detecting and repairing a hand-edited store, and refusing batches that
 * hold linked files.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using ShortcutRemover.App.Services;

namespace ShortcutRemover.App.Tests;

public sealed class AllowListServiceTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own folder, which Dispose
    /// deletes.
    /// </summary>
    private readonly TempFolder _folder = new();
    private readonly string _store;
    private readonly AllowListService _service;

    public AllowListServiceTests()
    {
        // The test never creates the profile subfolder, so the service has to make it on its first
        // write.
        _store = _folder.Combine(Path.Combine("profile", "allow-list.json"));
        _service = new AllowListService(_store);
    }

    public void Dispose() => _folder.Dispose();

    private string Write(string name, string content)
    {
        var path = _folder.Combine(name);
        File.WriteAllText(path, content);
        return path;
    }

    /// <summary>
    /// Upper-case hex from Convert.ToHexString, the same form the stored Sha256 values are compared
    /// with.
    /// </summary>
    private static string Sha256(string path) => Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path)));

    /// <summary>
    /// A fresh service reads the store file, so what it returns is what was written to disk, not
    /// _service's memory.
    /// </summary>
    private async Task<string[]> StoredPaths() =>
        (await new AllowListService(_store).GetEntriesAsync()).Select(entry => entry.Path).ToArray();

    [Fact]
    public async Task AddExactFilesStoresEachFileOnceAsAnExactRule()
    {
        var first = Write("a.txt", "alpha");
        var second = Write("b.txt", "beta");

        // first is passed twice: two files are added and the repeat counts as one skipped.
        var result = await _service.AddExactFilesAsync(new[] { first, second, first });

        Assert.Equal((2, 1, 0, true), (result.AddedCount, result.SkippedCount, result.ReplacedCount, result.Committed));
        var entries = await new AllowListService(_store).GetEntriesAsync();
        Assert.Equal(new[] { first, second }, entries.Select(entry => entry.Path));
        Assert.Equal(new[] { Sha256(first), Sha256(second) }, entries.Select(entry => entry.Sha256));
        Assert.All(entries, entry => Assert.Equal((AllowRuleState.ActiveExact, "ManualExactFile"), (entry.State, entry.Source)));
    }

    [Fact]
    public async Task IsAllowedNeedsTheSamePathAndHash()
    {
        var file = Write("a.txt", "alpha");
        var copy = Write("copy.txt", "alpha");
        await _service.AddExactFilesAsync(new[] { file });

        // A lower-case hash still matches. The hit is persisted, since a fresh service reads a
        // HitCount of 1.
        Assert.True(_service.IsAllowed(file, Sha256(file).ToLowerInvariant()));
        Assert.Equal(1, (await new AllowListService(_store).GetEntriesAsync()).Single().HitCount);
        // A wrong hash, a blank hash, or the right hash on another path with the same content are
        // each refused.
        Assert.False(_service.IsAllowed(file, new string('A', 64)));
        Assert.False(_service.IsAllowed(file, " "));
        Assert.False(_service.IsAllowed(copy, Sha256(file)));
    }

    [Fact]
    public async Task RulesAreRemovedByIdByPathAndCleared()
    {
        var first = _folder.Combine("a.exe");
        var second = _folder.Combine("b.exe");
        var third = _folder.Combine("c.exe");
        // These files are never written; the rules keep the given 64-character hashes as they are.
        var id = await _service.AddAndReturnIdAsync(first, new string('A', 64));
        await _service.AddAsync(second, new string('B', 64));
        await _service.AddAsync(third, new string('C', 64));

        // Removing by id drops the first rule and removing by path drops the second, which leaves
        // only the third.
        await _service.RemoveByIdAsync(id);
        await _service.RemoveAsync(second);
        Assert.Equal(new[] { third }, await StoredPaths());

        await _service.ClearAsync();
        Assert.Empty(await StoredPaths());
    }

    [Fact]
    public async Task ImportReplacesTheRulesWithTheBackup()
    {
        var kept = _folder.Combine("kept.exe");
        var later = _folder.Combine("later.exe");
        var backup = _folder.Combine(Path.Combine("backups", "allow.json"));
        await _service.AddAsync(kept, new string('A', 64));
        await _service.ExportAsync(backup);
        await _service.RemoveAsync(kept);
        await _service.AddAsync(later, new string('B', 64));

        // Import returns 1 and later.exe is gone, so the backup replaces the current rules rather
        // than merging with them.
        Assert.Equal(1, await _service.ImportAsync(backup));
        Assert.Equal(new[] { kept }, await StoredPaths());
    }

    [Fact]
    public async Task LegacyBackupRulesAllowNothingUntilRevalidatedOnce()
    {
        var file = Write("legacy.txt", "legacy");
        // A rule with a null Sha256 is the legacy form with no hash.
        var backup = Write("legacy.json", JsonSerializer.Serialize(new[] { new { Path = file, Sha256 = (string?)null, AddedAt = DateTimeOffset.UtcNow } }));
        await _service.ImportAsync(backup);
        var pending = (await _service.GetEntriesAsync()).Single();
        Assert.Equal(AllowRuleState.NeedsRevalidation, pending.State);
        // While the rule waits for revalidation, even the file's true hash is refused.
        Assert.False(_service.IsAllowed(file, Sha256(file)));

        // Revalidation hashes the file as it is now, then stores the rule as ActiveExact with the
        // source LegacyRevalidated.
        var result = await _service.RevalidateEntriesAsync(new[] { pending.Id });

        Assert.Equal((1, 0, true), (result.EnabledCount, result.FailedCount, result.Committed));
        var active = (await new AllowListService(_store).GetEntriesAsync()).Single();
        Assert.Equal((AllowRuleState.ActiveExact, Sha256(file), "LegacyRevalidated"), (active.State, active.Sha256, active.Source));
        // The same id is no longer pending, so it counts as failed and nothing is written.
        var again = await _service.RevalidateEntriesAsync(new[] { pending.Id });
        Assert.Equal((0, 1, false), (again.EnabledCount, again.FailedCount, again.Committed));
    }

    [Fact]
    public async Task HandEditedStoreIsKeptAsideAndRepairedOnlyWhenDamaged()
    {
        await _service.AddAsync(_folder.Combine("a.exe"), new string('A', 64));
        // Swapping the hash in the saved text makes the store fail its integrity check on the next
        // load.
        File.WriteAllText(_store, File.ReadAllText(_store).Replace(new string('A', 64), new string('B', 64)));
        var damaged = new AllowListService(_store);

        Assert.Empty(await damaged.GetEntriesAsync());
        Assert.True(damaged.HadIntegrityFailure);
        Assert.True(File.Exists(_store + ".corrupt-backup"));

        // Repair keeps the damaged file as a repaired-*.bak copy and leaves an empty store that
        // passes the check. Repairing a sound store throws.
        await damaged.RepairAsync();
        Assert.Single(Directory.GetFiles(Path.GetDirectoryName(_store)!, "allow-list.json.repaired-*.bak"));
        var repaired = new AllowListService(_store);
        Assert.Empty(await repaired.GetEntriesAsync());
        Assert.False(repaired.HadIntegrityFailure);
        await Assert.ThrowsAsync<InvalidOperationException>(() => repaired.RepairAsync());
    }

    [Fact]
    public async Task BatchHoldingALinkOrAHardLinkedFileAddsNothing()
    {
        var plain = Write("plain.txt", "plain");
        var symbolic = _folder.Combine("symbolic.txt");
        File.CreateSymbolicLink(symbolic, plain);
        var hardLinked = Write("hard.txt", "hard");
        // libc's link gives hard.txt a second name and returns 0 on success, so this test needs a
        // platform where libc loads.
        Assert.Equal(0, link(hardLinked, _folder.Combine("second-name.txt")));

        foreach (var batch in new[] { new[] { plain, symbolic }, new[] { plain, hardLinked } })
        {
            // One linked file makes the whole batch fail: both items count as skipped, and nothing
            // is committed.
            var result = await _service.AddExactFilesAsync(batch);
            Assert.Equal((0, 2, false), (result.AddedCount, result.SkippedCount, result.Committed));
        }
        Assert.Empty(await StoredPaths());
    }

    [DllImport("libc", SetLastError = true)]
    private static extern int link(string existing, string added);
}
