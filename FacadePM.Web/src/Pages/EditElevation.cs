/*
 * Edit page for one elevation, with its render tree written by hand instead of in Razor markup.
 * OnInitializedAsync loads the building list and the elevation, each through a short-lived
 * database context. BuildRenderTree binds the form's inputs straight to that elevation object.
 * When the form submits with no validation errors, SaveAsync attaches the edited object to a new
 * context, saves it and goes back to the elevations list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using FacadePM.Domain.Entities;
using FacadePM.Infrastructure.Data;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.EntityFrameworkCore;

namespace FacadePM.Web.Components.Pages;

/// <summary>
/// The int constraint means a non-numeric id segment never reaches this page.
/// </summary>
[Route("/elevations/{Id:int}/edit")]
[EditElevation.InteractiveServerMode]
public class EditElevation : ComponentBase
{
    [Parameter] public int Id { get; set; }
    /// <summary>
    /// Stays null until loading finishes, and also when FindAsync finds no row with this Id.
    /// </summary>
    private Elevation? elevation;
    private List<Building> buildings = new();

    [Inject] private IDbContextFactory<FacadePmDbContext> DbFactory { get; set; } = default!;
    [Inject] private NavigationManager Navigation { get; set; } = default!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Edit Elevation")));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\n\n");
        builder.AddMarkupContent(4, "<header class=\"page-header\"><div><h1>Edit elevation</h1><p>Update elevation details.</p></div></header>");

        // ComponentBase renders once at the first incomplete await in OnInitializedAsync, so this
        // message can appear briefly while the data is still loading, not only for a missing row.
        if (elevation is null)
        {
            builder.AddMarkupContent(5, "<p class=\"empty-state\">Elevation not found.</p>");
            return;
        }

        builder.OpenComponent<EditForm>(6);
        builder.AddComponentParameter(7, "Model", elevation);
        // The DataAnnotationsValidator inside the form must report no errors before this callback
        // runs.
        builder.AddComponentParameter(8, "OnValidSubmit", EventCallback.Factory.Create<EditContext>(this, SaveAsync));
        builder.AddComponentParameter(9, "FormName", "edit-elevation");
        builder.AddComponentParameter(10, "class", "form-panel");
        // The EditContext argument is ignored; the field fragments read and write the elevation
        // field directly.
        builder.AddAttribute(11, "ChildContent", (RenderFragment<EditContext>)(context => RenderFormFields));
        builder.CloseComponent();
    }

    private void RenderFormFields(RenderTreeBuilder builder)
    {
        builder.OpenComponent<DataAnnotationsValidator>(12);
        builder.CloseComponent();
        builder.AddMarkupContent(13, "\n        ");
        builder.OpenComponent<ValidationSummary>(14);
        builder.AddComponentParameter(15, "class", "validation-summary");
        builder.CloseComponent();
        builder.AddMarkupContent(16, "\n        ");

        builder.OpenElement(17, "label");
        builder.AddMarkupContent(18, "\n            Building\n            ");
        builder.OpenComponent<InputSelect<int>>(19);
        // Value, ValueChanged and ValueExpression together are what a two-way binding expands to.
        // ValueExpression tells validation which model property the input belongs to.
        builder.AddComponentParameter(20, "Value", elevation!.BuildingId);
        // Writes straight into the loaded entity. The database is unchanged until SaveAsync runs,
        // but a Cancel leaves the edits on this in-memory object.
        builder.AddComponentParameter(21, "ValueChanged", EventCallback.Factory.Create<int>(this, value => elevation!.BuildingId = value));
        builder.AddComponentParameter(22, "ValueExpression", (Expression<Func<int>>)(() => elevation!.BuildingId));
        builder.AddComponentParameter(23, "ChildContent", (RenderFragment)RenderBuildingOptions);
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(24, "\n        ");

        builder.OpenElement(25, "label");
        builder.AddContent(26, "Name ");
        builder.OpenComponent<InputText>(27);
        builder.AddComponentParameter(28, "Value", elevation!.Name);
        builder.AddComponentParameter(29, "ValueChanged", EventCallback.Factory.Create<string>(this, value => elevation!.Name = value));
        builder.AddComponentParameter(30, "ValueExpression", (Expression<Func<string>>)(() => elevation!.Name));
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(31, "\n        ");

        builder.OpenElement(32, "label");
        builder.AddContent(33, "Orientation ");
        builder.OpenComponent<InputText>(34);
        builder.AddComponentParameter(35, "Value", elevation!.Orientation);
        builder.AddComponentParameter(36, "ValueChanged", EventCallback.Factory.Create<string>(this, value => elevation!.Orientation = value));
        builder.AddComponentParameter(37, "ValueExpression", (Expression<Func<string>>)(() => elevation!.Orientation));
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(38, "\n        ");

        builder.OpenElement(39, "label");
        builder.AddAttribute(40, "class", "full");
        builder.AddContent(41, "Description ");
        builder.OpenComponent<InputTextArea>(42);
        builder.AddComponentParameter(43, "Value", elevation!.Description);
        builder.AddComponentParameter(44, "ValueChanged", EventCallback.Factory.Create<string>(this, value => elevation!.Description = value));
        builder.AddComponentParameter(45, "ValueExpression", (Expression<Func<string>>)(() => elevation!.Description));
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(46, "\n        ");

        builder.AddMarkupContent(47, "<div class=\"form-actions\"><button type=\"submit\">Save changes</button><a class=\"button secondary\" href=\"elevations\">Cancel</a></div>");
    }

    /// <summary>
    /// This is its own fragment, so its sequence numbers start again at 0 and repeat on every loop
    /// pass. When a building has no Project, the null content renders nothing and the option reads
    /// " - Name".
    /// </summary>
    private void RenderBuildingOptions(RenderTreeBuilder builder)
    {
        foreach (var b in buildings)
        {
            builder.OpenElement(0, "option");
            builder.AddAttribute(1, "value", b.Id);
            builder.AddContent(2, b.Project?.ProjectNumber);
            builder.AddContent(3, " - ");
            builder.AddContent(4, b.Name);
            builder.CloseElement();
        }
    }

    protected override async Task OnInitializedAsync()
    {
        await using var db = await DbFactory.CreateDbContextAsync();
        // Loaded without tracking because these rows are only shown as options. They are sorted by
        // project number, then by building name.
        buildings = await db.Buildings.AsNoTracking().Include(b => b.Project).OrderBy(b => b.Project.ProjectNumber).ThenBy(b => b.Name).ToListAsync();
        // The context is disposed when this method ends, so the returned entity is left detached.
        elevation = await db.Elevations.FindAsync(Id);
    }

    private async Task SaveAsync()
    {
        await using var db = await DbFactory.CreateDbContextAsync();
        // Update attaches the detached entity and marks every property as modified. All of its
        // columns are written, not only the ones edited in the form.
        db.Elevations.Update(elevation!);
        await db.SaveChangesAsync();
        // This is a relative path, so it resolves against the app's base URI.
        Navigation.NavigateTo("elevations");
    }

    /// <summary>
    /// Puts the page in interactive server mode, so its event callbacks such as the form submit run
    /// over a live server connection.
    /// </summary>
    private sealed class InteractiveServerModeAttribute : RenderModeAttribute
    {
        public override IComponentRenderMode Mode => RenderMode.InteractiveServer;
    }
}
