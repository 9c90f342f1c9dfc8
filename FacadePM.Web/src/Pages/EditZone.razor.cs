/*
 * Shows and saves an edit form for one facade zone, built by hand with a RenderTreeBuilder instead
 * of Razor markup. OnInitializedAsync loads every elevation for the dropdown and the zone itself,
 * using a short-lived context that is disposed once loading ends, so the zone is left detached.
 * The form binds straight to that zone's properties. On valid submit, SaveAsync attaches the zone
 * to a fresh context, writes it and returns to the zones list.
 */
using System.Linq.Expressions;
using FacadePM.Domain.Entities;
using FacadePM.Infrastructure.Data;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.EntityFrameworkCore;

namespace FacadePM.Web.Components.Pages;

/// <summary>
/// The int constraint means a non-numeric id never matches this page.
/// </summary>
[Route("/zones/{Id:int}/edit")]
[EditZone.InteractiveServerMode]
public class EditZone : ComponentBase
{
    [Parameter]
    public int Id { get; set; }

    /// <summary>
    /// Stays null while loading and when no row has the key; rendering checks this before building
    /// the form.
    /// </summary>
    private Zone? zone;
    private List<Elevation> elevations = new();

    [Inject]
    private NavigationManager Navigation { get; set; } = default!;

    [Inject]
    private IDbContextFactory<FacadePmDbContext> DbFactory { get; set; } = default!;

    protected override async Task OnInitializedAsync()
    {
        await using var db = await DbFactory.CreateDbContextAsync();
        // Building is included because each option's text shows the building name; ordering by
        // building and then elevation groups the options by building.
        elevations = await db.Elevations.AsNoTracking()
            .Include(elevation => elevation.Building)
            .OrderBy(elevation => elevation.Building.Name)
            .ThenBy(elevation => elevation.Name)
            .ToListAsync();
        // FindAsync gives null when no zone has this key, which leads to the not-found message.
        zone = await db.Zones.FindAsync(Id);
    }

    private async Task SaveAsync()
    {
        await using var db = await DbFactory.CreateDbContextAsync();
        // Update attaches the detached zone as Modified, so every column is written, not just the
        // ones the user changed.
        db.Zones.Update(zone!);
        await db.SaveChangesAsync();
        Navigation.NavigateTo("zones");
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Edit Zone")));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "<header class=\"page-header\"><div><h1>Edit zone</h1><p>Update facade zone details.</p></div></header>");

        // Zone is also null on the render that runs while OnInitializedAsync is still awaiting, so
        // this branch covers the loading pass as well as a missing row.
        if (zone is null)
        {
            builder.AddMarkupContent(4, "<p class=\"empty-state\">Zone not found.</p>");
            return;
        }

        builder.OpenComponent<EditForm>(5);
        builder.AddComponentParameter(6, "Model", zone);
        // SaveAsync runs only after the DataAnnotationsValidator inside the form reports no
        // errors.
        builder.AddComponentParameter(7, "OnValidSubmit", EventCallback.Factory.Create<EditContext>(this, SaveAsync));
        builder.AddComponentParameter(8, "FormName", "edit-zone");
        builder.AddComponentParameter(9, "class", "form-panel");
        // The EditContext argument is ignored; the fields bind to the zone field directly.
        builder.AddAttribute(10, "ChildContent", (RenderFragment<EditContext>)(context => form => BuildFormFields(form)));
        builder.CloseComponent();
    }

    private void BuildFormFields(RenderTreeBuilder builder)
    {
        builder.OpenComponent<DataAnnotationsValidator>(0);
        builder.CloseComponent();
        builder.OpenComponent<ValidationSummary>(1);
        builder.AddComponentParameter(2, "class", "validation-summary");
        builder.CloseComponent();

        builder.OpenElement(3, "label");
        builder.AddContent(4, "Elevation ");
        builder.OpenComponent<InputSelect<int>>(5);
        builder.AddComponentParameter(6, "Value", zone!.ElevationId);
        builder.AddComponentParameter(7, "ValueChanged", EventCallback.Factory.Create<int>(this, value => zone!.ElevationId = value));
        // The expression tells validation which model property this input belongs to, so messages
        // and styling attach to ElevationId.
        builder.AddComponentParameter(8, "ValueExpression", (Expression<Func<int>>)(() => zone!.ElevationId));
        builder.AddAttribute(9, "ChildContent", (RenderFragment)(options =>
        {
            foreach (var elevation in elevations)
            {
                options.OpenElement(10, "option");
                // The elevation Id is the option value, which InputSelect<int> parses back into
                // ElevationId.
                options.AddAttribute(11, "value", elevation.Id);
                options.AddContent(12, elevation.Building?.Name);
                options.AddContent(13, " - ");
                options.AddContent(14, elevation.Name);
                options.AddContent(15, " (");
                options.AddContent(16, elevation.Orientation);
                options.AddContent(17, ")");
                options.CloseElement();
            }
        }));
        builder.CloseComponent();
        builder.CloseElement();

        // Each field takes its own outer sequence number from 18 to 23, and AddTextField opens a
        // region so its inner numbers 0 to 6 can repeat without clashing.
        AddTextField<InputText>(builder, 18, null, "Name ", zone.Name, value => zone!.Name = value!, () => zone!.Name);
        AddTextField<InputText>(builder, 19, null, "Level from ", zone.LevelFrom, value => zone!.LevelFrom = value!, () => zone!.LevelFrom);
        AddTextField<InputText>(builder, 20, null, "Level to ", zone.LevelTo, value => zone!.LevelTo = value!, () => zone!.LevelTo);
        AddTextField<InputText>(builder, 21, null, "Gridline from ", zone.GridlineFrom, value => zone!.GridlineFrom = value!, () => zone!.GridlineFrom);
        AddTextField<InputText>(builder, 22, null, "Gridline to ", zone.GridlineTo, value => zone!.GridlineTo = value!, () => zone!.GridlineTo);
        AddTextField<InputTextArea>(builder, 23, "full", "Description ", zone.Description, value => zone!.Description = value!, () => zone!.Description);

        builder.AddMarkupContent(24, "<div class=\"form-actions\"><button type=\"submit\">Save changes</button><a class=\"button secondary\" href=\"zones\">Cancel</a></div>");
    }

    private void AddTextField<TInput>(RenderTreeBuilder builder, int sequence, string? labelClass, string label, string? value, Action<string?> setValue, Expression<Func<string?>> valueExpression)
        where TInput : InputBase<string?>
    {
        // The region scopes the numbers below to this call, which keeps diffing stable across the
        // repeated fields.
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "label");
        // The class attribute is added only when one is given; here only Description passes
        // "full".
        if (labelClass is not null)
        {
            builder.AddAttribute(1, "class", labelClass);
        }
        builder.AddContent(2, label);
        builder.OpenComponent<TInput>(3);
        builder.AddComponentParameter(4, "Value", value);
        builder.AddComponentParameter(5, "ValueChanged", EventCallback.Factory.Create(this, setValue));
        builder.AddComponentParameter(6, "ValueExpression", valueExpression);
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseRegion();
    }

    private sealed class InteractiveServerModeAttribute : RenderModeAttribute
    {
        /// <summary>
        /// Runs the page interactively on the server, so events such as submit reach SaveAsync over
        /// the live circuit.
        /// </summary>
        public override IComponentRenderMode Mode => RenderMode.InteractiveServer;
    }
}
