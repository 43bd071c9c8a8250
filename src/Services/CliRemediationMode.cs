/*
 * Whether remediation plans changes only or applies them; written dry_run.
 */
namespace ShortcutRemover.App.Services;

public enum CliRemediationMode
{
    DryRun,
    Apply
}
