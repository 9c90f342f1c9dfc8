/*
 * Serves /elevations/create as a Blazor page whose markup is built by hand through render tree
 * calls, showing a form for one new Elevation under a chosen building. On initialization it loads
 * every building with its project, sorted by project number and then by name, to fill the building
 * dropdown. It also preselects any building passed in the query string. The form binds directly to
 * a single Elevation held by the component; once validation passes, SaveAsync inserts that
 * instance through a fresh database context and navigates to the elevations list.
 */
using FacadePM.Domain.Entities;
using FacadePM.Infrastructure.Data;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.EntityFrameworkCore;

namespace FacadePM.Web.Components.Pages;

[Route("/elevations/create")]
[CreateElevation.InteractiveServerRenderMode]
public class CreateElevation : ComponentBase
{
    /// <summary>
    /// Filled from the query string, for example ?buildingId=3 preselects building 3; when absent,
    /// the elevation keeps whatever BuildingId its own initializer gives it.
    /// </summary>
    [SupplyParameterFromQuery]
    public int? BuildingId { get; set; }

    [Inject]
    private NavigationManager Navigation { get; set; } = default!;

    /// <summary>
    /// Each method creates and disposes its own short-lived context from this factory instead of
    /// holding one for the component's lifetime.
    /// </summary>
    [Inject]
    private IDbContextFactory<FacadePmDbContext> DbFactory { get; set; } = default!;

    /// <summary>
    /// The form edits this object in place, and SaveAsync adds this same instance to the database.
    /// </summary>
    private readonly Elevation elevation = new();
    /// <summary>
    /// Empty until OnInitializedAsync finishes, so an early render can show only the placeholder
    /// option.
    /// </summary>
    private List<Building> buildings = [];

    /// <summary>
    /// Sequence numbers are fixed constants that the renderer uses to diff trees; inside the
    /// building loop, 24 to 28 repeat on every iteration.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Create Elevation")));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\n\n");
        builder.AddMarkupContent(4, "<header class=\"page-header\"><div><h1>Create elevation</h1><p>Add an elevation under a building.</p></div></header>\n\n");

        builder.OpenComponent<EditForm>(5);
        builder.AddComponentParameter(6, "Model", elevation);
        // SaveAsync runs only after the DataAnnotationsValidator rules on the model pass.
        builder.AddComponentParameter(7, "OnValidSubmit", EventCallback.Factory.Create<EditContext>(this, SaveAsync));
        builder.AddComponentParameter(8, "FormName", "create-elevation");
        builder.AddComponentParameter(9, "class", "form-panel");
        // The EditContext argument is not used; the inner fragment writes the form body.
        builder.AddAttribute(10, "ChildContent", (RenderFragment<EditContext>)(context => form =>
        {
            form.OpenComponent<DataAnnotationsValidator>(11);
            form.CloseComponent();
            form.AddMarkupContent(12, "\n    ");
            form.OpenComponent<ValidationSummary>(13);
            form.AddComponentParameter(14, "class", "validation-summary");
            form.CloseComponent();
            form.AddMarkupContent(15, "\n    ");

            form.OpenElement(16, "label");
            form.AddMarkupContent(17, "\n        Building\n        ");
            form.OpenComponent<InputSelect<int>>(18);
            form.AddComponentParameter(19, "Value", elevation.BuildingId);
            form.AddComponentParameter(20, "ValueChanged", EventCallback.Factory.Create<int>(this, value => elevation.BuildingId = value));
            // The expression identifies which model field each input's validation messages belong
            // to.
            form.AddComponentParameter(21, "ValueExpression", (System.Linq.Expressions.Expression<Func<int>>)(() => elevation.BuildingId));
            form.AddComponentParameter(22, "ChildContent", (RenderFragment)(options =>
            {
                // Value 0 marks no selection; choosing it sets BuildingId back to 0.
                options.AddMarkupContent(23, "<option value=\"0\">Select building</option>");
                foreach (var b in buildings)
                {
                    options.OpenElement(24, "option");
                    options.AddAttribute(25, "value", b.Id);
                    // A building without a loaded project shows an empty number before the dash.
                    options.AddContent(26, b.Project?.ProjectNumber);
                    options.AddContent(27, " - ");
                    options.AddContent(28, b.Name);
                    options.CloseElement();
                }
            }));
            form.CloseComponent();
            form.CloseElement();
            form.AddMarkupContent(29, "\n    ");

            form.OpenElement(30, "label");
            form.AddContent(31, "Name ");
            form.OpenComponent<InputText>(32);
            form.AddComponentParameter(33, "Value", elevation.Name);
            form.AddComponentParameter(34, "ValueChanged", EventCallback.Factory.Create<string>(this, value => elevation.Name = value));
            form.AddComponentParameter(35, "ValueExpression", (System.Linq.Expressions.Expression<Func<string>>)(() => elevation.Name));
            form.CloseComponent();
            form.CloseElement();
            form.AddMarkupContent(36, "\n    ");

            form.OpenElement(37, "label");
            form.AddContent(38, "Orientation ");
            form.OpenComponent<InputText>(39);
            form.AddComponentParameter(40, "Value", elevation.Orientation);
            form.AddComponentParameter(41, "ValueChanged", EventCallback.Factory.Create<string>(this, value => elevation.Orientation = value));
            form.AddComponentParameter(42, "ValueExpression", (System.Linq.Expressions.Expression<Func<string>>)(() => elevation.Orientation));
            form.CloseComponent();
            form.CloseElement();
            form.AddMarkupContent(43, "\n    ");

            form.OpenElement(44, "label");
            form.AddAttribute(45, "class", "full");
            form.AddContent(46, "Description ");
            form.OpenComponent<InputTextArea>(47);
            form.AddComponentParameter(48, "Value", elevation.Description);
            form.AddComponentParameter(49, "ValueChanged", EventCallback.Factory.Create<string>(this, value => elevation.Description = value));
            form.AddComponentParameter(50, "ValueExpression", (System.Linq.Expressions.Expression<Func<string>>)(() => elevation.Description));
            form.CloseComponent();
            form.CloseElement();
            form.AddMarkupContent(51, "\n    ");

            // The Cancel link is relative, so it resolves against the app's base URI.
            form.AddMarkupContent(52, "<div class=\"form-actions\"><button type=\"submit\">Save elevation</button><a class=\"button secondary\" href=\"elevations\">Cancel</a></div>");
        }));
        builder.CloseComponent();
    }

    protected override async Task OnInitializedAsync()
    {
        await using var db = await DbFactory.CreateDbContextAsync();

        // Include loads each Project so the option text can show its ProjectNumber, and the sort
        // runs in the database query.
        buildings = await db.Buildings
            .Include(b => b.Project)
            .OrderBy(b => b.Project.ProjectNumber)
            .ThenBy(b => b.Name)
            .ToListAsync();

        // Applied after the list loads, without checking that the id is among the loaded
        // buildings.
        if (BuildingId.HasValue)
            elevation.BuildingId = BuildingId.Value;
    }

    private async Task SaveAsync()
    {
        await using var db = await DbFactory.CreateDbContextAsync();

        // Adding to a new context marks the elevation for insertion, which SaveChangesAsync then
        // writes.
        db.Elevations.Add(elevation);
        await db.SaveChangesAsync();

        // Runs only after the save completes; if saving throws, the page stays put.
        Navigation.NavigateTo("elevations");
    }

    /// <summary>
    /// Applied to the page through the attribute on the class, so the component renders in
    /// interactive server mode.
    /// </summary>
    private sealed class InteractiveServerRenderModeAttribute : RenderModeAttribute
    {
        public override IComponentRenderMode Mode => RenderMode.InteractiveServer;
    }
}
