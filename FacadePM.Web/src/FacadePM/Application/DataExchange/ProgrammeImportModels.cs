using FacadePM.Domain.Enums;

namespace FacadePM.Application.DataExchange;

/// <summary>
/// One row of an import file with its own messages. A row with any error is not valid, and a
/// preview with any error cannot be applied.
/// </summary>
public abstract class ProgrammeImportRow
{
    /// <summary>The line of the row in the file (the CSV header is line 1).</summary>
    public int RowNumber { get; init; }
    public List<string> Errors { get; } = [];
    public List<string> Warnings { get; } = [];
    public bool IsValid => Errors.Count == 0;
}

public sealed class ProgrammeImportWbsRow : ProgrammeImportRow
{
    public string Code { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string? ParentCode { get; set; }
}

public sealed class ProgrammeImportActivityRow : ProgrammeImportRow
{
    /// <summary>"Create", "Update/Skip" (the code exists; the apply option decides) or "Skip".</summary>
    public string ImportAction { get; set; } = "Create";
    public string ActivityCode { get; set; } = string.Empty;
    public string ActivityName { get; set; } = string.Empty;
    public string? WbsCode { get; set; }
    public DateOnly? PlannedStartDate { get; set; }
    public DateOnly? PlannedFinishDate { get; set; }
    public DateOnly? ActualStartDate { get; set; }
    public DateOnly? ActualFinishDate { get; set; }
    public int? DurationDays { get; set; }
    public ActivityStatus Status { get; set; }
    public decimal ProgressPercent { get; set; }
    public ActivityType ActivityType { get; set; } = ActivityType.Other;
    public string UnitOfMeasure { get; set; } = "ea";
    public decimal PlannedQuantity { get; set; }
    public string ResponsibleParty { get; set; } = "TBC";
}

public sealed class ProgrammeImportRelationshipRow : ProgrammeImportRow
{
    public string PredecessorActivityCode { get; set; } = string.Empty;
    public string SuccessorActivityCode { get; set; } = string.Empty;
    public ActivityRelationshipType RelationshipType { get; set; }
    public int LagDays { get; set; }
    /// <summary>Set when the row is left out on apply (unknown activity or duplicate); a warning says why.</summary>
    public bool Skip { get; set; }
}

/// <summary>
/// What an import would do. Counts of errors and warnings include the general messages and every
/// row's messages.
/// </summary>
public sealed class ProgrammeImportPreview
{
    public string Format { get; init; } = string.Empty;
    public string SuggestedProjectNumber { get; set; } = string.Empty;
    public string SuggestedProjectName { get; set; } = string.Empty;
    public DateOnly? SuggestedPlannedStartDate { get; set; }
    public DateOnly? SuggestedPlannedFinishDate { get; set; }
    public List<string> GeneralWarnings { get; } = [];
    public List<string> GeneralErrors { get; } = [];
    public List<ProgrammeImportWbsRow> WbsRows { get; } = [];
    public List<ProgrammeImportActivityRow> ActivityRows { get; } = [];
    public List<ProgrammeImportRelationshipRow> RelationshipRows { get; } = [];

    public int ValidWbsCount => WbsRows.Count(row => row.IsValid);
    public int ValidActivityCount => ActivityRows.Count(row => row.IsValid);
    public int ValidRelationshipCount => RelationshipRows.Count(row => row.IsValid);
    public int ErrorCount => GeneralErrors.Count + AllRows.Sum(row => row.Errors.Count);
    public int WarningCount => GeneralWarnings.Count + AllRows.Sum(row => row.Warnings.Count);

    private IEnumerable<ProgrammeImportRow> AllRows => WbsRows.Cast<ProgrammeImportRow>().Concat(ActivityRows).Concat(RelationshipRows);
}

public sealed record ProgrammeImportApplyResult
{
    public bool CreatedProject { get; init; }
    public int ProjectId { get; init; }
    public string ProjectNumber { get; init; } = string.Empty;
    public string ProjectName { get; init; } = string.Empty;
    public int CreatedWbsCount { get; init; }
    public int ReusedWbsCount { get; init; }
    public int CreatedActivityCount { get; init; }
    public int UpdatedActivityCount { get; init; }
    public int SkippedActivityCount { get; init; }
    public int CreatedRelationshipCount { get; init; }
    public int SkippedRelationshipCount { get; init; }
}
