/*
 * Tests the JSON that CliJson writes for a remediation envelope. It checks the fixed schema and
 * operation names, enum values in snake_case, per-status counts taken from the items, and that the
 * error property is absent when the run succeeds.
 */
using System.Text.Json;
using ShortcutRemover.App.Models;
using ShortcutRemover.App.Services;

namespace ShortcutRemover.App.Tests;

public sealed class CliJsonTests
{
    [Fact]
    public void EnvelopeIsWrittenAsSnakeCaseEnumsWithCountsFromItems()
    {
        var rules = new ThreatRuleIdentity(1, "1.0", "AA", "BB", DateTimeOffset.UnixEpoch, DateTimeOffset.UnixEpoch.AddYears(1), "key", ThreatRuleSource.BuiltIn, ThreatRuleStatus.Valid);
        var items = new[]
        {
            new CliRemediationItem(Guid.NewGuid(), "a.lnk", RecommendedAction.Remove, CliItemStatus.Planned, null, null, null, null),
            new CliRemediationItem(Guid.NewGuid(), "b.lnk", RecommendedAction.Quarantine, CliItemStatus.IdentityMismatch, "changed", null, null, null),
        };

        // Create counts the items by status: one Planned, one IdentityMismatch, and zero for each
        // other status.
        using var json = JsonDocument.Parse(CliJson.Serialize(CliRemediationEnvelope.Create(
            CliRemediationMode.DryRun, Guid.NewGuid(), Guid.NewGuid(), CliOperationStatus.Succeeded, rules, items)));
        var root = json.RootElement;

        Assert.Equal("shortcut-remover.cli/v1", root.GetProperty("schema").GetString());
        Assert.Equal("remediate_report", root.GetProperty("operation").GetString());
        Assert.Equal("dry_run", root.GetProperty("mode").GetString());
        // Items keep their order, so index 1 is b.lnk.
        Assert.Equal("identity_mismatch", root.GetProperty("items")[1].GetProperty("status").GetString());
        Assert.Equal("built_in", root.GetProperty("ruleIdentity").GetProperty("source").GetString());
        // Property names such as identityMismatch are camelCase, while enum values such as
        // identity_mismatch are snake_case.
        Assert.Equal(1, root.GetProperty("counts").GetProperty("planned").GetInt32());
        Assert.Equal(1, root.GetProperty("counts").GetProperty("identityMismatch").GetInt32());
        Assert.Equal(0, root.GetProperty("counts").GetProperty("applied").GetInt32());
        // With a succeeded status and no error given, the property is left out entirely rather
        // than written as null.
        Assert.False(root.TryGetProperty("error", out _));
    }
}
