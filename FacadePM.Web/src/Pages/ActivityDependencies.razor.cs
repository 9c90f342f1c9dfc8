/*
 * Lists, filters, creates, edits and archives activity dependencies, with
 * ActivityDependencyService doing the queries and writes while a per-call DbContext loads the
 * project list. LoadAsync clears the messages, reloads reference data, then lists dependencies
 * using the project, text, type and archived filters. The filter project and the form project are
 * kept apart: the filter's projectId of 0 means all projects, and form.ProjectId decides which
 * activities the predecessor and successor pickers offer. Any change to form.ProjectId is followed
 * by LoadReferenceDataAsync so the pickers match that project.
 */
using FacadePM.Application.Scheduling;
using FacadePM.Domain.Entities;
using FacadePM.Domain.Enums;
using FacadePM.Infrastructure.Data;
using Microsoft.AspNetCore.Components;
using Microsoft.EntityFrameworkCore;

namespace FacadePM.Web.Components.Pages;

public partial class ActivityDependencies : ComponentBase
{
    /// <summary>
    /// Only a positive query value presets both the filter and the form project.
    /// </summary>
    [SupplyParameterFromQuery(Name = "projectId")]
    public int? ProjectId { get; set; }

    [Inject]
    private IDbContextFactory<FacadePmDbContext> DbFactory { get; set; } = default!;

    [Inject]
    private ActivityDependencyService DependencyService { get; set; } = default!;

    private List<ActivityDependency> dependencies = [];
    private List<Project> projects = [];
    private List<FacadeActivity> formActivities = [];
    private ActivityDependency form = NewDependency();
    private string? searchText;
    private int projectId;
    /// <summary>
    /// An empty or unparsable value leaves DependencyType unset in LoadAsync, so all types are
    /// listed.
    /// </summary>
    private string typeFilter = string.Empty;
    private bool showArchived;
    private bool isEditing;
    private string? errorMessage;
    private string? successMessage;
    private readonly ActivityDependencyType[] types = Enum.GetValues<ActivityDependencyType>();

    protected override async Task OnInitializedAsync()
    {
        if (ProjectId is > 0)
        {
            projectId = ProjectId.Value;
            form.ProjectId = ProjectId.Value;
        }

        await LoadAsync();
    }

    private async Task LoadAsync()
    {
        errorMessage = null;
        successMessage = null;
        await LoadReferenceDataAsync();

        var filter = new ActivityDependencyFilter
        {
            ProjectId = projectId <= 0 ? null : projectId,
            SearchText = searchText,
            IncludeArchived = showArchived
        };

        if (Enum.TryParse(typeFilter, out ActivityDependencyType parsedType))
        {
            filter.DependencyType = parsedType;
        }

        dependencies = [.. await DependencyService.ListAsync(filter)];
    }

    private async Task LoadReferenceDataAsync()
    {
        // A fresh context is created and disposed on each call.
        await using var db = await DbFactory.CreateDbContextAsync();

        projects = await db.Projects
            .Where(project => !project.IsArchived)
            .OrderBy(project => project.ProjectNumber)
            .ToListAsync();

        // Reads form.ProjectId, not the filter project, so editing a dependency from another
        // project still shows that project's activities.
        formActivities = [.. await DependencyService.GetActivityOptionsByProjectAsync(form.ProjectId)];
    }

    private async Task SaveAsync()
    {
        errorMessage = null;
        successMessage = null;

        try
        {
            if (isEditing)
            {
                await DependencyService.UpdateAsync(form);
                successMessage = "Activity dependency updated.";
            }
            else
            {
                await DependencyService.CreateAsync(form);
                successMessage = "Activity dependency created.";
            }

            // The project is carried over to the blank form so several dependencies can be entered
            // for one project in a row.
            var selectedProjectId = form.ProjectId;
            form = NewDependency();
            form.ProjectId = selectedProjectId;
            isEditing = false;
            var savedMessage = successMessage;
            await LoadAsync();
            // LoadAsync clears successMessage first, so the "created"/"updated" text is set again
            // after the reload; "Saved." is only a fallback.
            successMessage = savedMessage ?? "Saved.";
        }
        catch (InvalidOperationException ex)
        {
            errorMessage = ex.Message;
        }
        catch (DbUpdateException ex)
        {
            // GetBaseException gives the innermost error, usually the database's own message.
            errorMessage = "The dependency could not be saved: " + ex.GetBaseException().Message;
        }
    }

    private async Task EditAsync(int id)
    {
        var dependency = await DependencyService.GetByIdAsync(id);
        if (dependency is null)
        {
            errorMessage = "Activity dependency was not found.";
            return;
        }

        // Copies the fields into a new object, so changes to the form stay off the object the
        // service returned until SaveAsync.
        form = new ActivityDependency
        {
            Id = dependency.Id,
            ProjectId = dependency.ProjectId,
            PredecessorActivityId = dependency.PredecessorActivityId,
            SuccessorActivityId = dependency.SuccessorActivityId,
            DependencyType = dependency.DependencyType,
            LagDays = dependency.LagDays,
            Notes = dependency.Notes
        };
        isEditing = true;
        // Reloads the pickers for the dependency's project, which can differ from the filter
        // project.
        await LoadReferenceDataAsync();
    }

    private async Task ArchiveAsync(int id)
    {
        try
        {
            await DependencyService.ArchiveAsync(id);
            await LoadAsync();
            // Set after LoadAsync because LoadAsync clears successMessage.
            successMessage = "Activity dependency archived.";
        }
        catch (InvalidOperationException ex)
        {
            errorMessage = ex.Message;
        }
    }

    private async Task CancelEditAsync()
    {
        form = NewDependency();
        // With the filter on all projects (0), the blank form has no project preset.
        if (projectId > 0)
        {
            form.ProjectId = projectId;
        }

        isEditing = false;
        await LoadReferenceDataAsync();
    }

    private async Task ResetFiltersAsync()
    {
        searchText = null;
        projectId = 0;
        // Clears the query-bound property too, so it no longer holds the old project.
        ProjectId = null;
        typeFilter = string.Empty;
        showArchived = false;
        await LoadAsync();
    }

    private async Task ProjectChanged()
    {
        // While editing, a filter change leaves the form alone; otherwise the form follows the
        // filter. The activity ids are reset because they belong to the previous project.
        if (!isEditing)
        {
            form.ProjectId = projectId;
            form.PredecessorActivityId = 0;
            form.SuccessorActivityId = 0;
            await LoadReferenceDataAsync();
        }
    }

    private async Task FormProjectChanged()
    {
        {
            // Selections from the old project are cleared before the pickers reload for the new
            // one.
            form.PredecessorActivityId = 0;
            form.SuccessorActivityId = 0;
            await LoadReferenceDataAsync();
        }
    }

    /// <summary>
    /// New forms start as FinishToStart.
    /// </summary>
    private static ActivityDependency NewDependency() => new()
    {
        DependencyType = ActivityDependencyType.FinishToStart
    };

    /// <summary>
    /// A null activity gives an empty label, otherwise "code - name".
    /// </summary>
    private static string ActivityText(FacadeActivity? activity)
        => activity is null ? string.Empty : $"{activity.ActivityCode} - {activity.Name}";
}
