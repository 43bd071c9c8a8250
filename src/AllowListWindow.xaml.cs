/*
 * Code-behind for a WPF window that lists allow-list rules from an AllowListService and lets the
 * user search, add exact files, revalidate legacy rules, remove, back up, restore and repair them.
 * The service's entries are cached in _allEntries, and ApplyFilter rebuilds the bound
 * _visibleEntries collection from that cache whenever the search text or the data changes. Each
 * action that changes data calls the service and then RefreshAsync, which reloads the entries and
 * re-derives every button's enabled state and every warning's visibility. When the service reports
 * an integrity failure, editing, backup and adding are disabled and only repair, restore and close
 * stay usable. When _suppressPrompts is true, confirmations, result dialogs and error dialogs in
 * the add, revalidate and remove paths are skipped.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Microsoft.Win32;
using ShortcutRemover.App.Compatibility;
using ShortcutRemover.App.Services;

namespace ShortcutRemover.App;

public partial class AllowListWindow
{
    private readonly AllowListService _service;
    /// <summary>
    /// Bound once to the grid in the constructor; it is cleared and refilled in place so the grid's
    /// binding never has to be swapped.
    /// </summary>
    private readonly ObservableCollection<AllowListRow> _visibleEntries = new();
    /// <summary>
    /// Unfiltered snapshot from the last RefreshAsync; it starts empty, so filtering before the
    /// first load yields no rows and shows the empty-state text.
    /// </summary>
    private IReadOnlyList<AllowListEntry> _allEntries = [];
    private bool _suppressPrompts;

    public AllowListWindow(AllowListService service)
    {
        _service = service;
        InitializeComponent();
        var language = LocalizationService.CurrentLanguage;
        // Only the "ar" language code switches the layout to right-to-left; every other language
        // keeps left-to-right.
        FlowDirection = language.Equals("ar", StringComparison.OrdinalIgnoreCase)
            ? FlowDirection.RightToLeft
            : FlowDirection.LeftToRight;
        // The bare "en" code is widened to "en-US" for WPF culture formatting; any other code is
        // passed through unchanged.
        Language = System.Windows.Markup.XmlLanguage.GetLanguage(language.Equals("en", StringComparison.OrdinalIgnoreCase) ? "en-US" : language);
        RulesDataGrid.ItemsSource = _visibleEntries;
    }

    private async void Window_Loaded(object sender, RoutedEventArgs e)
    {
        // ConfigureAwait(true) here and throughout keeps continuations on the UI thread, which the
        // following control updates require.
        await RefreshAsync().ConfigureAwait(true);
    }

    private async Task RefreshAsync()
    {
        var entries = await _service.GetEntriesAsync().ConfigureAwait(true);
        _allEntries = entries;
        // The chained assignment shows or collapses the warning and the repair button together, so
        // the repair button only appears while the store is flagged as failing integrity.
        IntegrityWarning.Visibility = RepairButton.Visibility = _service.HadIntegrityFailure ? Visibility.Visible : Visibility.Collapsed;
        BackupButton.IsEnabled = !_service.HadIntegrityFailure;
        AddExactFilesButton.IsEnabled = !_service.HadIntegrityFailure;
        var legacyCount = _allEntries.Count(entry => entry.State == AllowRuleState.NeedsRevalidation);
        // The legacy-rule warning stays hidden during an integrity failure, because the integrity
        // warning takes precedence there and revalidation is disabled anyway.
        LegacyRulesWarning.Visibility = !_service.HadIntegrityFailure && legacyCount > 0
            ? Visibility.Visible
            : Visibility.Collapsed;
        LegacyRulesWarningText.Text = LocalizationService.Format("LegacyAllowRulesWarning", legacyCount);
        ApplyFilter();
    }

    private void SearchTextBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        ApplyFilter();
    }

    private void ApplyFilter()
    {
        // The null-conditional chain treats a missing text box or text as an empty query, which
        // keeps every row.
        var query = SearchTextBox?.Text?.Trim() ?? string.Empty;
        _visibleEntries.Clear();
        // Matching is a case-insensitive substring test on the path, hash, raw source key and the
        // localized source, scope and state texts. For example, the query "legacy" can match
        // through the raw source "LegacyMigration" even when the localized display text differs. A
        // null hash counts as no match because of the == true comparison.
        foreach (var row in _allEntries.Select(CreateRow).Where(row =>
                     string.IsNullOrEmpty(query)
                     || row.Path.Contains(query, StringComparison.OrdinalIgnoreCase)
                     || row.Sha256?.Contains(query, StringComparison.OrdinalIgnoreCase) == true
                     || row.Source.Contains(query, StringComparison.OrdinalIgnoreCase)
                     || row.SourceDisplay.Contains(query, StringComparison.OrdinalIgnoreCase)
                     || row.ScopeDisplay.Contains(query, StringComparison.OrdinalIgnoreCase)
                     || row.StateDisplay.Contains(query, StringComparison.OrdinalIgnoreCase)))
        {
            _visibleEntries.Add(row);
        }

        var hasRows = _visibleEntries.Count > 0;
        RulesDataGrid.Visibility = hasRows ? Visibility.Visible : Visibility.Collapsed;
        EmptyStateText.Visibility = hasRows ? Visibility.Collapsed : Visibility.Visible;
        // Rebuilding the collection drops the grid's selection, so the command buttons are
        // re-evaluated afterwards.
        UpdateSelectionCommands();
    }

    private void RulesDataGrid_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        UpdateSelectionCommands();
    }

    private void UpdateSelectionCommands()
    {
        var selected = RulesDataGrid.SelectedItems.Cast<AllowListRow>().ToArray();
        RemoveRuleButton.IsEnabled = selected.Length > 0 && !_service.HadIntegrityFailure;
        // Revalidate is enabled only when every selected row needs revalidation; a single active
        // rule in the selection disables it.
        RevalidateRuleButton.IsEnabled = selected.Length > 0 && !_service.HadIntegrityFailure
            && selected.All(row => row.Entry.State == AllowRuleState.NeedsRevalidation);
    }

    private async void AddExactFilesButton_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = LocalizationService.Get("AddExactFiles"),
            CheckFileExists = true,
            Multiselect = true,
            Filter = $"{LocalizationService.Get("AllFiles")} (*.*)|*.*"
        };
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        // Passing false for confirmationGranted makes the core method ask before adding.
        await AddExactFilesCoreAsync(dialog.FileNames, confirmationGranted: false).ConfigureAwait(true);
    }

    /// <summary>
    /// Returns null when nothing was attempted (an empty list, a declined confirmation or a thrown
    /// error), and otherwise returns the service's result. confirmationGranted lets a caller skip
    /// the confirmation prompt.
    /// </summary>
    private async Task<AllowListBatchAddResult?> AddExactFilesCoreAsync(IReadOnlyCollection<string> paths, bool confirmationGranted)
    {
        if (paths.Count == 0)
        {
            return null;
        }

        if (!confirmationGranted && !_suppressPrompts
            && ThemedMessageBox.Show(
                LocalizationService.Format("AddExactFilesConfirm", paths.Count),
                LocalizationService.Get("ManageAllowList"),
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning,
                MessageBoxResult.No) != MessageBoxResult.Yes)
        {
            return null;
        }

        try
        {
            // "ManualExactFile" is the source key that CreateRow maps to its localized manual-file
            // label.
            var result = await _service.AddExactFilesAsync(paths, CancellationToken.None, "ManualExactFile").ConfigureAwait(true);
            // The list is refreshed before the result dialog, whether or not the batch committed,
            // so the grid matches the store while the message is shown.
            await RefreshAsync().ConfigureAwait(true);
            if (!_suppressPrompts)
            {
                // An uncommitted result means the batch was not applied, so a single failure
                // message replaces the added, skipped and replaced counts.
                ThemedMessageBox.Show(
                    result.Committed
                        ? LocalizationService.Format("AddExactFilesResult", result.AddedCount, result.SkippedCount, result.ReplacedCount)
                        : LocalizationService.Get("AddExactFilesAtomicFailure"),
                    LocalizationService.Get("ManageAllowList"),
                    MessageBoxButton.OK,
                    result.Committed ? MessageBoxImage.Information : MessageBoxImage.Warning,
                    MessageBoxResult.None);
            }
            return result;
        }
        catch (Exception exception)
        {
            ShowError(exception);
            return null;
        }
    }

    private async void RevalidateRuleButton_Click(object sender, RoutedEventArgs e)
    {
        // Revalidation uses every selected row's Id, unlike removal, which uses the single
        // SelectedItem.
        var entryIds = RulesDataGrid.SelectedItems.Cast<AllowListRow>().Select(row => row.Entry.Id).ToArray();
        await RevalidateSelectedCoreAsync(entryIds, confirmationGranted: false).ConfigureAwait(true);
    }

    /// <summary>
    /// Follows the same pattern as AddExactFilesCoreAsync. It returns null for an empty list, a
    /// declined prompt or an error, and otherwise returns the service result after refreshing the
    /// list.
    /// </summary>
    private async Task<AllowListRevalidationResult?> RevalidateSelectedCoreAsync(IReadOnlyCollection<Guid> entryIds, bool confirmationGranted)
    {
        if (entryIds.Count == 0)
        {
            return null;
        }

        if (!confirmationGranted && !_suppressPrompts
            && ThemedMessageBox.Show(
                LocalizationService.Format("RevalidateLegacyRulesConfirm", entryIds.Count),
                LocalizationService.Get("ManageAllowList"),
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning,
                MessageBoxResult.No) != MessageBoxResult.Yes)
        {
            return null;
        }

        try
        {
            var result = await _service.RevalidateEntriesAsync(entryIds, CancellationToken.None).ConfigureAwait(true);
            await RefreshAsync().ConfigureAwait(true);
            if (!_suppressPrompts)
            {
                ThemedMessageBox.Show(
                    result.Committed
                        ? LocalizationService.Format("RevalidateLegacyRulesResult", result.EnabledCount)
                        : LocalizationService.Get("RevalidateLegacyRulesAtomicFailure"),
                    LocalizationService.Get("ManageAllowList"),
                    MessageBoxButton.OK,
                    result.Committed ? MessageBoxImage.Information : MessageBoxImage.Warning,
                    MessageBoxResult.None);
            }
            return result;
        }
        catch (Exception exception)
        {
            ShowError(exception);
            return null;
        }
    }

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // While Alt is held, WPF reports the key as Key.System and puts the real key in SystemKey,
        // which is why the Alt shortcuts test SystemKey.
        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Alt) && e.SystemKey == Key.A
            && AddExactFilesButton.IsEnabled)
        {
            e.Handled = true;
            // Raising ClickEvent runs the same async handler a mouse click would, including its
            // dialogs, and each shortcut fires only while its button is enabled.
            AddExactFilesButton.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
        }
        else if (Keyboard.Modifiers.HasFlag(ModifierKeys.Alt) && e.SystemKey == Key.E
            && RevalidateRuleButton.IsEnabled)
        {
            e.Handled = true;
            RevalidateRuleButton.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
        }
        else if (e.Key == Key.Delete && RemoveRuleButton.IsEnabled
            && e.OriginalSource is not System.Windows.Controls.Primitives.TextBoxBase)
        {
            e.Handled = true;
            RemoveRuleButton.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
        }
    }

    private async void RemoveRuleButton_Click(object sender, RoutedEventArgs e)
    {
        // Only the grid's SelectedItem (the first selected row) is removed, and the rule is
        // identified to the service by its path.
        if (RulesDataGrid.SelectedItem is not AllowListRow row)
        {
            return;
        }

        var entry = row.Entry;
        if (!_suppressPrompts
            && ThemedMessageBox.Show(
                LocalizationService.Format("RemoveAllowRuleConfirm", entry.Path),
                LocalizationService.Get("ManageAllowList"),
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning,
                MessageBoxResult.No) != MessageBoxResult.Yes)
        {
            return;
        }

        try
        {
            await _service.RemoveAsync(entry.Path, CancellationToken.None).ConfigureAwait(true);
            await RefreshAsync().ConfigureAwait(true);
        }
        catch (Exception exception)
        {
            ShowError(exception);
        }
    }

    private async void BackupButton_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new SaveFileDialog
        {
            Title = LocalizationService.Get("BackupAllowRules"),
            FileName = $"Shortcut-Remover-Allow-List-{DateTime.Now:yyyyMMdd-HHmmss}.json",
            DefaultExt = ".json",
            Filter = LocalizationService.Get("AllowListJsonFilter")
        };
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        try
        {
            // The list is not refreshed after a backup because exporting does not change the
            // stored rules.
            await _service.ExportAsync(dialog.FileName, CancellationToken.None).ConfigureAwait(true);
        }
        catch (Exception exception)
        {
            ShowError(exception);
        }
    }

    private async void RestoreButton_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = LocalizationService.Get("RestoreAllowRules"),
            CheckFileExists = true,
            Multiselect = false,
            Filter = LocalizationService.Get("AllowListJsonFilter")
        };
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        // Restoring always asks for confirmation after the file is picked, whatever the value of
        // _suppressPrompts.
        if (ThemedMessageBox.Show(
                LocalizationService.Get("RestoreAllowRulesConfirm"),
                LocalizationService.Get("ManageAllowList"),
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning,
                MessageBoxResult.No) != MessageBoxResult.Yes)
        {
            return;
        }

        try
        {
            await _service.ImportAsync(dialog.FileName, CancellationToken.None).ConfigureAwait(true);
            await RefreshAsync().ConfigureAwait(true);
        }
        catch (Exception exception)
        {
            ShowError(exception);
        }
    }

    private async void RepairButton_Click(object sender, RoutedEventArgs e)
    {
        if (ThemedMessageBox.Show(
                LocalizationService.Get("RepairAllowListConfirm"),
                LocalizationService.Get("RepairAllowList"),
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning,
                MessageBoxResult.No) != MessageBoxResult.Yes)
        {
            return;
        }

        try
        {
            // After a successful repair, the refresh re-reads HadIntegrityFailure, which hides the
            // repair button and re-enables editing if the service no longer reports a failure.
            await _service.RepairAsync(CancellationToken.None).ConfigureAwait(true);
            await RefreshAsync().ConfigureAwait(true);
            ThemedMessageBox.Show(
                LocalizationService.Get("RepairAllowListComplete"),
                LocalizationService.Get("RepairAllowList"),
                MessageBoxButton.OK,
                MessageBoxImage.Information,
                MessageBoxResult.None);
        }
        catch (Exception exception)
        {
            ShowError(exception);
        }
    }

    /// <summary>
    /// Pre-computes localized texts once per row so that filtering and grid display do not look
    /// them up repeatedly. Any state other than ActiveExact is labelled as needing revalidation
    /// with the legacy exact-path scope. Unknown source keys fall back to the generic "other"
    /// label, while the raw key stays searchable through Source.
    /// </summary>
    private static AllowListRow CreateRow(AllowListEntry entry)
    {
        return new AllowListRow(
            entry,
            entry.State == AllowRuleState.ActiveExact
                ? LocalizationService.Get("AllowStateActiveExact")
                : LocalizationService.Get("AllowStateNeedsRevalidation"),
            entry.State == AllowRuleState.ActiveExact
                ? LocalizationService.Get("AllowScopeExactFile")
                : LocalizationService.Get("AllowScopeExactPathLegacy"),
            LocalizationService.Get(entry.Source switch
            {
                "RestoreAndAllow" => "AllowSourceRestoreAndAllow",
                "ManualExactFile" => "AllowSourceManualExactFile",
                "LegacyMigration" => "AllowSourceLegacyMigration",
                "LegacyRevalidated" => "AllowSourceLegacyRevalidated",
                _ => "AllowSourceOther"
            }));
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    /// <summary>
    /// Errors from the add, revalidate, remove, backup, restore and repair handlers all pass
    /// through here, so suppressing prompts silences every one of those error dialogs.
    /// </summary>
    private void ShowError(Exception exception)
    {
        if (_suppressPrompts)
        {
            return;
        }
        ThemedMessageBox.Show(UserErrorFormatter.Format(exception), LocalizationService.Get("AllowListErrorTitle"), MessageBoxButton.OK, MessageBoxImage.Error, MessageBoxResult.None);
    }

    /// <summary>
    /// Grid row that pairs an entry with its display strings; the pass-through properties expose
    /// entry fields by name for column binding.
    /// </summary>
    private sealed record AllowListRow(
        AllowListEntry Entry,
        string StateDisplay,
        string ScopeDisplay,
        string SourceDisplay)
    {
        public string Path => Entry.Path;
        public string? Sha256 => Entry.Sha256;
        public string Source => Entry.Source;
        public DateTimeOffset AddedAt => Entry.AddedAt;
        public DateTimeOffset? LastMatchedAt => Entry.LastMatchedAt;
        public int HitCount => Entry.HitCount;
    }
}
