/*
 * Whether a threat rule set is valid, expired or invalid.
 */
namespace ShortcutRemover.App.Models;

public enum ThreatRuleStatus
{
    Valid,
    Expired,
    Invalid
}
