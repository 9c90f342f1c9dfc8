/*
 * Loads a budget item by route id, plus ordered project and cost code lists, for editing, then
 * saves it and returns to the list; each step uses its own short-lived database context.
 */
using FacadePM.Domain.Entities;
using FacadePM.Infrastructure.Data;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.EntityFrameworkCore;

namespace FacadePM.Web.Components.Pages;

[Route("/budget-items/{Id:int}/edit")]
public partial class EditBudgetItem : ComponentBase
{
    [Parameter] public int Id { get; set; }
    [Inject] private NavigationManager Navigation { get; set; } = default!;
    [Inject] private IDbContextFactory<FacadePmDbContext> DbFactory { get; set; } = default!;

    private BudgetItem? item;
    private List<Project> projects = [];
    private List<CostCode> costCodes = [];
    private readonly FacadePM.Domain.Enums.BudgetItemType[] types = Enum.GetValues<FacadePM.Domain.Enums.BudgetItemType>();
    private readonly FacadePM.Domain.Enums.CommercialStatus[] statuses = Enum.GetValues<FacadePM.Domain.Enums.CommercialStatus>();

    protected override async Task OnInitializedAsync()
    {
        await using var db = await DbFactory.CreateDbContextAsync();
        projects = await db.Projects.OrderBy(p => p.ProjectNumber).ToListAsync();
        costCodes = await db.CostCodes.OrderBy(c => c.Code).ToListAsync();
        // FindAsync looks up by primary key and yields null when no row matches.
        item = await db.BudgetItems.FindAsync(Id);
    }

    private async Task SaveAsync()
    {
        // Recalculates derived amounts before saving so stored values match the edited inputs.
        item!.RecalculateAmounts();
        await using var db = await DbFactory.CreateDbContextAsync();
        // The item came from the disposed load-time context, so Update attaches it here as
        // modified.
        db.BudgetItems.Update(item);
        await db.SaveChangesAsync();
        Navigation.NavigateTo("budget-items");
    }
}
