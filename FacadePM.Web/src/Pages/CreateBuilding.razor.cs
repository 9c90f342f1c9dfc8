/*
 * Renders a page at /buildings/create where the user picks a project and enters a building's name
 * and description, then inserts the building and returns to the buildings list. OnInitializedAsync
 * loads the projects that fill the select and applies an optional projectId query value. The
 * render methods bind every input directly to the single building instance. SaveAsync persists
 * that same instance once the form passes validation. Each database operation opens its own
 * short-lived context from the injected factory.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using FacadePM.Infrastructure.Data;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.EntityFrameworkCore;

namespace FacadePM.Web.Components.Pages;

[Route("/buildings/create")]
[InteractiveServerRenderMode]
public class CreateBuilding : ComponentBase
{
    /// <summary>
    /// The one entity instance the form edits; inputs write into it through their ValueChanged
    /// callbacks, and SaveAsync inserts it as is.
    /// </summary>
    private readonly FacadePM.Domain.Entities.Building building = new();
    /// <summary>
    /// Starts empty, so the select renders only its placeholder option until OnInitializedAsync
    /// replaces the list.
    /// </summary>
    private List<FacadePM.Domain.Entities.Project> projects = new();

    /// <summary>
    /// Bound from the query string, so /buildings/create?projectId=5 gives 5; when absent it stays
    /// null and no project is preselected.
    /// </summary>
    [SupplyParameterFromQuery]
    public int? ProjectId { get; set; }

    [Inject]
    private NavigationManager Navigation { get; set; } = null!;

    [Inject]
    private IDbContextFactory<FacadePmDbContext> DbFactory { get; set; } = null!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Create Building")));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\n\n");
        builder.AddMarkupContent(4, "<header class=\"page-header\"><div><h1>Create building</h1>\n        <p>Add a building under a project.</p></div></header>\n\n");
        builder.OpenComponent<EditForm>(5);
        builder.AddComponentParameter(6, "Model", building);
        // OnValidSubmit fires only after the EditContext built around building passes validation,
        // so SaveAsync never runs while data-annotation checks fail.
        builder.AddComponentParameter(7, "OnValidSubmit", EventCallback.Factory.Create<EditContext>(this, SaveAsync));
        builder.AddComponentParameter(8, "FormName", "create-building");
        builder.AddComponentParameter(9, "class", "form-panel");
        // The EditContext argument is ignored; the method group becomes the RenderFragment for the
        // form body.
        builder.AddAttribute(10, "ChildContent", (RenderFragment<EditContext>)(context => BuildFormContent));
        builder.CloseComponent();
    }

    private void BuildFormContent(RenderTreeBuilder form)
    {
        // Hooks the model's data-annotation attributes into the form's EditContext; without it
        // OnValidSubmit would not check them.
        form.OpenComponent<DataAnnotationsValidator>(11);
        form.CloseComponent();
        form.AddMarkupContent(12, "\n    ");
        form.OpenComponent<ValidationSummary>(13);
        form.AddComponentParameter(14, "class", "validation-summary");
        form.CloseComponent();
        form.AddMarkupContent(15, "\n\n    ");

        form.OpenElement(16, "label");
        form.AddMarkupContent(17, "\n        Project\n        ");
        form.OpenComponent<InputSelect<int>>(18);
        form.AddComponentParameter(19, "Value", building.ProjectId);
        form.AddComponentParameter(20, "ValueChanged", EventCallback.Factory.Create<int>(this, value => building.ProjectId = value));
        // Tells the EditContext which field this input edits, so validation messages and field
        // state attach to ProjectId.
        form.AddComponentParameter(21, "ValueExpression", (Expression<Func<int>>)(() => building.ProjectId));
        form.AddComponentParameter(22, "ChildContent", (RenderFragment)(options =>
        {
            // This option is the one shown as selected while ProjectId is 0.
            options.AddMarkupContent(23, "<option value=\"0\">Select project</option>");
            // Each option's value is the project Id, so choosing one converts it back to an int
            // and stores it in building.ProjectId; the text reads as number, dash, name.
            foreach (var project in projects)
            {
                options.OpenElement(24, "option");
                options.AddAttribute(25, "value", project.Id);
                options.AddContent(26, project.ProjectNumber);
                options.AddContent(27, " - ");
                options.AddContent(28, project.Name);
                options.CloseElement();
            }
        }));
        form.CloseComponent();
        form.CloseElement();
        form.AddMarkupContent(29, "\n    ");

        form.OpenElement(30, "label");
        form.AddContent(31, "Name ");
        form.OpenComponent<InputText>(32);
        form.AddComponentParameter(33, "Value", building.Name);
        form.AddComponentParameter(34, "ValueChanged", EventCallback.Factory.Create<string>(this, value => building.Name = value));
        form.AddComponentParameter(35, "ValueExpression", (Expression<Func<string>>)(() => building.Name));
        form.CloseComponent();
        form.CloseElement();
        form.AddMarkupContent(36, "\n    ");

        form.OpenElement(37, "label");
        form.AddAttribute(38, "class", "full");
        form.AddContent(39, "Description ");
        form.OpenComponent<InputTextArea>(40);
        form.AddComponentParameter(41, "Value", building.Description);
        form.AddComponentParameter(42, "ValueChanged", EventCallback.Factory.Create<string>(this, value => building.Description = value));
        form.AddComponentParameter(43, "ValueExpression", (Expression<Func<string>>)(() => building.Description));
        form.CloseComponent();
        form.CloseElement();
        form.AddMarkupContent(44, "\n\n    ");
        form.AddMarkupContent(45, "<div class=\"form-actions\"><button type=\"submit\">Save building</button>\n        <a class=\"button secondary\" href=\"buildings\">Cancel</a></div>");
    }

    protected override async System.Threading.Tasks.Task OnInitializedAsync()
    {
        // A fresh context is created for this one query and disposed at the end, rather than held
        // for the component's lifetime.
        await using var db = await DbFactory.CreateDbContextAsync();
        // Sorting by ProjectNumber sets the order of the options in the select.
        projects = await db.Projects.OrderBy(p => p.ProjectNumber).ToListAsync();
        // Applied after loading, so the select opens with that project chosen when its Id is in
        // the list.
        if (ProjectId.HasValue) building.ProjectId = ProjectId.Value;
    }

    private async System.Threading.Tasks.Task SaveAsync()
    {
        await using var db = await DbFactory.CreateDbContextAsync();
        // Attaches the bound building to the new context as an insert; SaveChangesAsync writes it.
        db.Buildings.Add(building);
        await db.SaveChangesAsync();
        // Resolved against the app's base URI; an exception from SaveChangesAsync propagates
        // before this line, so navigation follows only a completed insert.
        Navigation.NavigateTo("buildings");
    }

    /// <summary>
    /// The [InteractiveServerRenderMode] on the page uses this nested attribute, which makes the
    /// page run interactively over a server circuit so the form's callbacks execute on the server.
    /// </summary>
    private sealed class InteractiveServerRenderModeAttribute : RenderModeAttribute
    {
        public override IComponentRenderMode Mode => RenderMode.InteractiveServer;
    }
}
