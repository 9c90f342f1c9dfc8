/*
 * Drives an earned value management page: after a licence check it lists the non-archived
 * projects, then loads the selected project's workspace through EarnedValueService and copies each
 * activity row into a mutable EditableRow. Edit handlers change only those in-memory rows and flag
 * them dirty, while the save and capture actions call the service and then reload the whole
 * workspace. The reload replaces every row, which is what clears dirty flags. Each action clears
 * the shared message and error fields first and sets one of them at the end. Static helpers format
 * money, indices, percentages and CSS classes for display.
 */
using System.Globalization;
using FacadePM.Application.Admin;
using FacadePM.Application.EarnedValue;
using FacadePM.Domain.Entities;
using FacadePM.Domain.Enums;
using FacadePM.Infrastructure.Data;

using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

using Microsoft.EntityFrameworkCore;

namespace FacadePM.Web.Components.Pages;

public partial class EarnedValue : ComponentBase
{
    [Inject] private NavigationManager Navigation { get; set; } = default!;
    [Inject] private AuthenticationStateProvider AuthenticationStateProvider { get; set; } = default!;
    [Inject] private ApplicationLicenceService LicenceService { get; set; } = default!;
    [Inject] private EarnedValueService EarnedValueService { get; set; } = default!;
    /// <summary>
    /// A context is created and disposed per use, in OnInitializedAsync, rather than held for the
    /// component's lifetime.
    /// </summary>
    [Inject] private IDbContextFactory<FacadePmDbContext> DbFactory { get; set; } = default!;

    private List<Project> projects = new();
    /// <summary>
    /// Replaced wholesale on every workspace load, so references to old rows go stale after a
    /// reload.
    /// </summary>
    private List<EditableRow> editRows = new();
    private IReadOnlyList<EvmMeasurementRun> runs = [];

    private bool loaded;
    private bool loadingWorkspace;
    private bool savingRows;
    private int selectedProjectId;
    /// <summary>
    /// Defaults to today until a workspace load overwrites it with the project's stored data date.
    /// </summary>
    private DateOnly dataDate = DateOnly.FromDateTime(DateTime.Today);
    private EvmWorkspace? workspace;
    private EvmRuleOfCredit defaultRule;
    /// <summary>
    /// Reset to the workspace default rule on each load, independent of defaultRule once loaded.
    /// </summary>
    private EvmRuleOfCredit bulkRule;
    private string? settingsNotes;
    private string? message;
    private string? error;

    private string searchText = string.Empty;
    private string ruleFilter = string.Empty;
    private bool showUnconfiguredOnly;

    /// <summary>
    /// All three filters must pass. An empty search matches everything, and the search text is
    /// matched case-insensitively against code or name. The rule filter must equal the enum member
    /// name exactly. Unconfigured means a budget of zero or less.
    /// </summary>
    private IEnumerable<EditableRow> FilteredRows => editRows.Where(row =>
        (string.IsNullOrWhiteSpace(searchText)
            || row.ActivityCode.Contains(searchText, StringComparison.OrdinalIgnoreCase)
            || row.ActivityName.Contains(searchText, StringComparison.OrdinalIgnoreCase))
        && (string.IsNullOrWhiteSpace(ruleFilter)
            || string.Equals(row.RuleOfCredit.ToString(), ruleFilter, StringComparison.Ordinal))
        && (!showUnconfiguredOnly || row.BudgetAtCompletion <= 0));

    /// <summary>
    /// This and MissingBacCount split the rows, so together they always equal editRows.Count.
    /// </summary>
    private int ConfiguredActivityCount => editRows.Count(x => x.BudgetAtCompletion > 0);
    private int MissingBacCount => editRows.Count(x => x.BudgetAtCompletion <= 0);
    private int ManualRuleCount => editRows.Count(x => x.RuleOfCredit == EvmRuleOfCredit.Manual);
    /// <summary>
    /// Counts only rows that pass the current filters, so hidden dirty rows are excluded.
    /// </summary>
    private int DirtyVisibleCount => FilteredRows.Count(x => x.IsDirty);

    protected override async Task OnInitializedAsync()
    {
        var isLicensed = await LicenceService.HasFeatureAsync("Commercial.EarnedValue");

        // Navigating away leaves loaded false and skips the project query entirely.
        if (!isLicensed)
        {
            Navigation.NavigateTo("feature-not-licensed?feature=Commercial.EarnedValue");
            return;
        }

        await using var db = await DbFactory.CreateDbContextAsync();
        // Read-only list for selection, so change tracking is not needed.
        projects = await db.Projects
            .AsNoTracking()
            .Where(x => !x.IsArchived)
            .OrderBy(x => x.ProjectNumber)
            .ToListAsync();

        loaded = true;
    }

    /// <summary>
    /// The finally block guarantees the loading flag is reset even if the load throws.
    /// </summary>
    private async Task LoadSelectedProjectAsync()
    {
        loadingWorkspace = true;
        message = null;
        error = null;

        try
        {
            await LoadWorkspaceAsync();
        }
        finally
        {
            loadingWorkspace = false;
        }
    }

    /// <summary>
    /// Clears all state before validating, so a failed load shows an empty workspace rather than
    /// the previous project's rows.
    /// </summary>
    private async Task LoadWorkspaceAsync()
    {
        message = null;
        error = null;
        workspace = null;
        editRows = new();
        runs = [];

        if (selectedProjectId <= 0)
        {
            error = "Select a project before loading EVM.";
            return;
        }

        try
        {
            workspace = await EarnedValueService.GetWorkspaceAsync(selectedProjectId);
            dataDate = workspace.DataDate;
            defaultRule = workspace.DefaultRuleOfCredit;
            bulkRule = workspace.DefaultRuleOfCredit;
            settingsNotes = workspace.SettingsNotes;
            editRows = workspace.Rows.Select(x => new EditableRow(x)).ToList();
            // Runs are fetched after the rows. If this call fails, the rows remain displayed
            // alongside the error.
            runs = await EarnedValueService.ListRunsAsync(selectedProjectId);
        }
        catch (Exception ex)
        {
            error = ex.Message;
        }
    }

    private async Task SaveSettingsAsync()
    {
        message = null;
        error = null;

        try
        {
            await EarnedValueService.SaveProjectSettingsAsync(new(selectedProjectId, dataDate, defaultRule, settingsNotes));
            // Reloads so the page shows what the service stored. Because the reload clears
            // message, the success text is set afterwards.
            await LoadWorkspaceAsync();
            message = "EVM project settings saved.";
        }
        catch (Exception ex)
        {
            error = ex.Message;
        }
    }

    private async Task SaveRowAsync(EditableRow row)
    {
        message = null;
        error = null;

        try
        {
            await SaveRowCoreAsync(row);
            // The reload rebuilds every row, discarding unsaved edits on other rows as well.
            await LoadWorkspaceAsync();
            message = $"EVM control saved for {row.ActivityCode}.";
        }
        catch (Exception ex)
        {
            error = ex.Message;
        }
    }


    private async Task SaveAllVisibleAsync()
    {
        // Snapshot taken so the count stays fixed and later reloads cannot alter what is iterated.
        var rows = FilteredRows.ToList();

        // Returns without clearing any existing error.
        if (rows.Count == 0)
        {
            message = "No visible activity controls to save.";
            return;
        }

        savingRows = true;
        message = null;
        error = null;

        try
        {
            // Saved one at a time. If one fails, earlier rows stay saved, no reload happens, and
            // the remaining rows keep their dirty flags.
            foreach (var row in rows)
                await SaveRowCoreAsync(row);

            await LoadWorkspaceAsync();
            message = $"{rows.Count} visible EVM activity controls saved.";
        }
        catch (Exception ex)
        {
            error = ex.Message;
        }
        finally
        {
            savingRows = false;
        }
    }

    /// <summary>
    /// Nothing is persisted here; the dirty flag only marks the row for a later save.
    /// </summary>
    private void OnBudgetChanged(EditableRow row, decimal value)
    {
        row.BudgetAtCompletion = value;
        row.IsDirty = true;
    }

    private void OnActualCostChanged(EditableRow row, decimal value)
    {
        row.ActualCost = value;
        row.IsDirty = true;
    }

    private void OnRuleChanged(EditableRow row, EvmRuleOfCredit value)
    {
        row.RuleOfCredit = value;

        // Switching to a non-manual rule drops the manual percent so it is not sent with the row.
        if (value != EvmRuleOfCredit.Manual)
            row.ManualEarnedPercent = null;

        row.IsDirty = true;
    }

    private void OnManualEarnedChanged(EditableRow row, decimal? value)
    {
        row.ManualEarnedPercent = value;
        row.IsDirty = true;
    }

    /// <summary>
    /// Sends the row's current editable values. IsDirty is not cleared here, only by the reload
    /// creating fresh rows.
    /// </summary>
    private Task SaveRowCoreAsync(EditableRow row) => EarnedValueService.SaveActivityControlAsync(
        new EvmActivityControlRequest(
            selectedProjectId,
            row.ActivityId,
            row.BudgetAtCompletion,
            row.ActualCost,
            row.RuleOfCredit,
            row.ManualEarnedPercent,
            row.Notes));
    /// <summary>
    /// Affects only the filtered rows and persists nothing until the rows are saved.
    /// </summary>
    private void ApplyBulkRule()
    {
        foreach (var row in FilteredRows)
        {
            row.RuleOfCredit = bulkRule;
            if (bulkRule != EvmRuleOfCredit.Manual) row.ManualEarnedPercent = null;
            row.IsDirty = true;
        }

        message = $"Applied {RuleLabel(bulkRule)} to the visible activities. Select Save visible to persist.";
        error = null;
    }
    private async Task CaptureAsync()
    {
        message = null;
        error = null;

        try
        {
            var authenticationState = await AuthenticationStateProvider.GetAuthenticationStateAsync();
            // Falls back to a fixed label when the identity has no name.
            var user = authenticationState.User.Identity?.Name ?? "Unknown user";
            var id = await EarnedValueService.CaptureMeasurementAsync(
                new EvmCaptureRequest(selectedProjectId, dataDate, user, "Captured from Earned Value Management workspace."));
            await LoadWorkspaceAsync();
            message = $"EVM measurement #{id} captured.";
        }
        catch (Exception ex)
        {
            error = ex.Message;
        }
    }

    /// <summary>
    /// C0 formats as currency with no decimals in the current culture.
    /// </summary>
    private static string Money(decimal value) => value.ToString("C0", CultureInfo.CurrentCulture);
    private static string Money(decimal? value) => value.HasValue ? value.Value.ToString("C0", CultureInfo.CurrentCulture) : "N/A";
    /// <summary>
    /// Three fixed decimals, for example 1.05 becomes "1.050".
    /// </summary>
    private static string Index(decimal? value) => value.HasValue ? value.Value.ToString("0.000", CultureInfo.CurrentCulture) : "N/A";
    /// <summary>
    /// Unlabelled enum values fall back to their member name.
    /// </summary>
    private static string RuleLabel(EvmRuleOfCredit rule) => rule switch
    {
        EvmRuleOfCredit.ZeroHundred => "0/100",
        EvmRuleOfCredit.FiftyFifty => "50/50",
        EvmRuleOfCredit.PercentComplete => "Percent complete",
        EvmRuleOfCredit.Manual => "Manual",
        _ => rule.ToString()
    };

    private static string VarianceClass(decimal value) => value > 0 ? "evm-positive" : value < 0 ? "evm-negative" : string.Empty;
    private static string VarianceClass(decimal? value) => value.HasValue ? VarianceClass(value.Value) : string.Empty;
    /// <summary>
    /// reverse flips the direction, for indices where lower is better. A value of exactly 1 is
    /// favourable in both modes. Only null yields an empty class, since the two conditions are
    /// complements. Example: 1.2 gives evm-positive normally and evm-negative when reversed.
    /// </summary>
    private static string IndexClass(decimal? value, bool reverse = false)
    {
        if (!value.HasValue) return string.Empty;
        var favourable = reverse ? value.Value <= 1m : value.Value >= 1m;
        var unfavourable = reverse ? value.Value > 1m : value.Value < 1m;
        return favourable ? "evm-positive" : unfavourable ? "evm-negative" : string.Empty;
    }

    /// <summary>
    /// Uses invariant culture so the decimal separator is always a dot, suitable for a CSS width.
    /// Example: 150 gives "100%" and 33.333 gives "33.33%".
    /// </summary>
    private static string ProgressWidth(decimal percent)
        => string.Create(CultureInfo.InvariantCulture, $"{Math.Clamp(percent, 0m, 100m):0.##}%");

    /// <summary>
    /// Example: value 250 with bac 1000 gives 25. A bac of zero or less returns 0 instead of
    /// dividing.
    /// </summary>
    private static decimal PortfolioPercentValue(decimal value, decimal bac)
        => bac <= 0 ? 0m : Math.Clamp(value / bac * 100m, 0m, 100m);

    private static string PortfolioPercent(decimal value, decimal bac)
        => string.Create(CultureInfo.InvariantCulture, $"{PortfolioPercentValue(value, bac):0.##}%");

    /// <summary>
    /// Interpolation here uses the current culture with one decimal, unlike the invariant CSS
    /// variant. N/A is shown when there is no budget.
    /// </summary>
    private static string PortfolioPercentLabel(decimal value, decimal bac)
        => bac <= 0 ? "N/A" : $"{PortfolioPercentValue(value, bac):0.0}%";

    /// <summary>
    /// Snapshot of a service row. Only budget, actual cost, rule, manual percent and notes can be
    /// edited. PlannedValue and EarnedValue stay as loaded and are not recalculated until the next
    /// reload.
    /// </summary>
    private sealed class EditableRow
    {
        public EditableRow(EvmActivityRow row)
        {
            ActivityId = row.ActivityId;
            ActivityCode = row.ActivityCode;
            ActivityName = row.ActivityName;
            BaselineStart = row.BaselineStart;
            BaselineFinish = row.BaselineFinish;
            ActivityPercentComplete = row.ActivityPercentComplete;
            BudgetAtCompletion = row.BudgetAtCompletion;
            ActualCost = row.ActualCost;
            RuleOfCredit = row.RuleOfCredit;
            ManualEarnedPercent = row.ManualEarnedPercent;
            PlannedValue = row.PlannedValue;
            EarnedValue = row.EarnedValue;
            Notes = row.Notes;
        }

        public int ActivityId { get; }
        public string ActivityCode { get; }
        public string ActivityName { get; }
        public DateOnly BaselineStart { get; }
        public DateOnly BaselineFinish { get; }
        public decimal ActivityPercentComplete { get; }
        public decimal BudgetAtCompletion { get; set; }
        public decimal ActualCost { get; set; }
        public EvmRuleOfCredit RuleOfCredit { get; set; }
        public decimal? ManualEarnedPercent { get; set; }
        public decimal PlannedValue { get; }
        public decimal EarnedValue { get; }
        public string? Notes { get; set; }
        /// <summary>
        /// Starts false for every freshly loaded row.
        /// </summary>
        public bool IsDirty { get; set; }
    }
}
