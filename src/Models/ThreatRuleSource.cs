/*
 * Where a threat rule set comes from: built in or installed.
 */
namespace ShortcutRemover.App.Models;

public enum ThreatRuleSource
{
    BuiltIn,
    Installed
}
