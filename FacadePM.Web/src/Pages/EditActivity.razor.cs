/*
 * Backs a Blazor page that edits one facade activity and manages its predecessor and successor
 * links. On initialization it loads the lookup lists and the activity from a fresh context, then
 * loads the project's activities and relationships only if the activity exists. Computed
 * properties narrow those lookups to the activity's current project. Saving recalculates percent
 * complete and writes the detached activity through a new context. Adding or deleting a link goes
 * through the relationship service and then reloads all relationship data, so both lists always
 * reflect the stored state.
 */
using FacadePM.Application.Activities;
using FacadePM.Domain.Entities;
using FacadePM.Domain.Enums;
using FacadePM.Infrastructure.Data;
using Microsoft.AspNetCore.Components;
using Microsoft.EntityFrameworkCore;

namespace FacadePM.Web.Components.Pages;

[Route("/activities/{Id:int}/edit")]
public partial class EditActivity
{
    [Parameter] public int Id { get; set; }
    [Inject] private NavigationManager Navigation { get; set; } = default!;
    [Inject] private FacadeActivityRelationshipService RelationshipService { get; set; } = default!;
    [Inject] private IDbContextFactory<FacadePmDbContext> DbFactory { get; set; } = default!;

    private FacadeActivity? activity;
    private string? errorMessage;
    /// <summary>
    /// Form state for the add-predecessor row. The activity Id, lag and notes are cleared after
    /// each add attempt, while the type keeps its last choice.
    /// </summary>
    private int newPredecessorActivityId;
    private ActivityRelationshipType newPredecessorType;
    private int newPredecessorLag;
    private string? newPredecessorNotes;
    private int newSuccessorActivityId;
    private ActivityRelationshipType newSuccessorType;
    private int newSuccessorLag;
    private string? newSuccessorNotes;

    private List<Project> projects = [];
    private List<Zone> zones = [];
    private List<ProjectWbsNode> wbsNodes = [];
    private List<BudgetItem> budgetItems = [];
    private List<FacadeActivity> projectActivities = [];
    private List<FacadeActivityRelationship> predecessors = [];
    private List<FacadeActivityRelationship> successors = [];
    private readonly ActivityType[] activityTypes = Enum.GetValues<ActivityType>();
    private readonly ActivityStatus[] statuses = Enum.GetValues<ActivityStatus>();
    private readonly ActivityRelationshipType[] relationshipTypes = Enum.GetValues<ActivityRelationshipType>();
    /// <summary>
    /// The `is &gt; 0` pattern returns the unfiltered list when the activity is null or has
    /// ProjectId 0. Otherwise zones whose elevation or building is null give a null ProjectId and
    /// are dropped. For ProjectId 5, only zones whose building has ProjectId 5 are kept.
    /// </summary>
    private IEnumerable<Zone> ProjectZones => activity?.ProjectId is > 0
        ? zones.Where(zone => zone.Elevation?.Building?.ProjectId == activity.ProjectId)
        : zones;
    private IEnumerable<ProjectWbsNode> ProjectWbsNodes => activity?.ProjectId is > 0
        ? wbsNodes.Where(node => node.ProjectId == activity.ProjectId)
        : wbsNodes;
    private IEnumerable<BudgetItem> ProjectBudgetItems => activity?.ProjectId is > 0
        ? budgetItems.Where(item => item.ProjectId == activity.ProjectId)
        : budgetItems;
    /// <summary>
    /// Options exclude the activity itself, activities in other projects and archived ones. The
    /// source list is filled by LoadRelationshipDataAsync for the project the activity had when it
    /// was loaded.
    /// </summary>
    private IEnumerable<FacadeActivity> RelationshipActivityOptions =>
        projectActivities
            .Where(option => activity is not null
                && option.Id != activity.Id
                && option.ProjectId == activity.ProjectId
                && !option.IsArchived)
            .OrderBy(option => option.ActivityCode);

    protected override async Task OnInitializedAsync()
    {
        await using var db = await DbFactory.CreateDbContextAsync();
        projects = await db.Projects.OrderBy(p => p.ProjectNumber).ToListAsync();
        zones = await db.Zones.Include(z => z.Elevation).ThenInclude(e => e.Building).OrderBy(z => z.Name).ToListAsync();
        wbsNodes = await db.ProjectWbsNodes.Where(node => !node.IsArchived).OrderBy(node => node.Code).ToListAsync();
        budgetItems = await db.BudgetItems.Where(item => !item.IsArchived).OrderBy(item => item.Code).ToListAsync();
        // An unknown Id gives null, which leaves the page showing "Activity not found" and skips
        // loading relationship data. Untracked, so the zone/WBS/project loaded above are not
        // fixed up as navigations that Update would write back over the edited foreign keys.
        activity = await db.FacadeActivities.AsNoTracking().FirstOrDefaultAsync(item => item.Id == Id);
        if (activity is not null)
        {
            await LoadRelationshipDataAsync();
        }
    }

    private async Task SaveAsync()
    {
        try
        {
            // Recalculating before Update makes the stored percentage match the edited quantities.
            // The `!` assumes the form only saves once an activity was found.
            activity!.RecalculatePercentComplete();
            await using var db = await DbFactory.CreateDbContextAsync();
            // Update attaches the detached instance as Modified, so every scalar column is
            // written, not just changed ones.
            db.FacadeActivities.Update(activity);
            await db.SaveChangesAsync();
            Navigation.NavigateTo("activities");
        }
        catch (DbUpdateException)
        {
            // Every DbUpdateException shows this one message. The page stays open with the edits
            // intact.
            errorMessage = "Activity ID must be unique within the selected project.";
        }
    }

    private async Task LoadRelationshipDataAsync()
    {
        await using var db = await DbFactory.CreateDbContextAsync();
        projectActivities = await db.FacadeActivities
            .Where(item => item.ProjectId == activity!.ProjectId)
            .OrderBy(item => item.ActivityCode)
            .ToListAsync();
        // Relies on callers invoking this only after activity is known to be non-null.
        predecessors = (await RelationshipService.ListPredecessorsAsync(activity!.Id)).ToList();
        successors = (await RelationshipService.ListSuccessorsAsync(activity.Id)).ToList();
    }

    private async Task AddPredecessorAsync()
    {
        // Here the chosen activity is the predecessor and the edited activity is the successor.
        // AddSuccessorAsync mirrors this.
        await AddRelationshipAsync(new ActivityRelationshipRequest
        {
            ProjectId = activity!.ProjectId,
            PredecessorActivityId = newPredecessorActivityId,
            SuccessorActivityId = activity.Id,
            RelationshipType = newPredecessorType,
            LagDays = newPredecessorLag,
            Notes = newPredecessorNotes
        });
        // This reset runs even when creation failed, because AddRelationshipAsync catches the
        // service's InvalidOperationException.
        newPredecessorActivityId = 0;
        newPredecessorLag = 0;
        newPredecessorNotes = null;
    }

    private async Task AddSuccessorAsync()
    {
        await AddRelationshipAsync(new ActivityRelationshipRequest
        {
            ProjectId = activity!.ProjectId,
            PredecessorActivityId = activity.Id,
            SuccessorActivityId = newSuccessorActivityId,
            RelationshipType = newSuccessorType,
            LagDays = newSuccessorLag,
            Notes = newSuccessorNotes
        });
        newSuccessorActivityId = 0;
        newSuccessorLag = 0;
        newSuccessorNotes = null;
    }

    private async Task AddRelationshipAsync(ActivityRelationshipRequest request)
    {
        try
        {
            // Clears any earlier error so that a successful add leaves no stale message.
            errorMessage = null;
            await RelationshipService.CreateAsync(request);
            await LoadRelationshipDataAsync();
        }
        catch (InvalidOperationException ex)
        {
            // Shows the service's validation message, and skips the reload on this path. Other
            // exception types propagate.
            errorMessage = ex.Message;
        }
    }

    private async Task DeleteRelationshipAsync(int relationshipId)
    {
        // Has no catch, so a failing delete propagates and the lists are not reloaded.
        await RelationshipService.DeleteAsync(relationshipId);
        await LoadRelationshipDataAsync();
    }
}
