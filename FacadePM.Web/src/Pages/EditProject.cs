/*
 * Loads one project by the route Id, lets the user edit it in a form built by hand with
 * RenderTreeBuilder, and writes the edits back. OnInitializedAsync fills the shared project field
 * from a short-lived database context. BuildRenderTree then shows either a not-found message or an
 * EditForm whose body comes from BuildFormContent, which emits one labelled input per property
 * through AddField. On a valid submit, SaveAsync saves the detached entity with a fresh context
 * and navigates away. If the save fails, it sets errorMessage so the next render shows the
 * failure.
 */
using System.Linq.Expressions;
using FacadePM.Domain.Entities;
using FacadePM.Domain.Enums;
using FacadePM.Infrastructure.Data;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.EntityFrameworkCore;

namespace FacadePM.Web.Components.Pages;

[Route("/projects/{Id:int}/edit")]
[EditProject.InteractiveServerRenderMode]
public class EditProject : ComponentBase
{
    /// <summary>
    /// Every ProjectStatus value is captured once and reused each time the status options are
    /// rendered.
    /// </summary>
    private readonly ProjectStatus[] statuses = Enum.GetValues<ProjectStatus>();
    /// <summary>
    /// Null until loading finishes, and it stays null when no row has the route Id.
    /// </summary>
    private Project? project;
    private string? errorMessage;

    [Parameter]
    public int Id { get; set; }

    [Inject]
    private NavigationManager Navigation { get; set; } = default!;

    [Inject]
    private IDbContextFactory<FacadePmDbContext> DbFactory { get; set; } = default!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(0, "Edit Project")));
        builder.CloseComponent();

        builder.AddMarkupContent(2,
            "<header class=\"page-header\"><div><h1>Edit project</h1>" +
            "<p>Update project foundation details.</p></div></header>");

        // Null covers both an Id with no matching row and any render that runs while the load is
        // still being awaited.
        if (project is null)
        {
            builder.AddMarkupContent(3, "<p class=\"empty-state\">Project not found.</p>");
            return;
        }

        builder.OpenComponent<EditForm>(4);
        builder.AddComponentParameter(5, "Model", project);
        // EditForm calls SaveAsync only after the DataAnnotations validator reports no errors.
        builder.AddComponentParameter(6, "OnValidSubmit", EventCallback.Factory.Create<EditContext>(this, SaveAsync));
        builder.AddComponentParameter(7, "FormName", "edit-project");
        builder.AddComponentParameter(8, "class", "form-panel");
        // The EditContext argument is ignored, and the method group BuildFormContent is returned
        // as the child RenderFragment.
        builder.AddComponentParameter(9, "ChildContent", (RenderFragment<EditContext>)(_ => BuildFormContent));
        builder.CloseComponent();
    }

    private void BuildFormContent(RenderTreeBuilder builder)
    {
        // The form is built only after BuildRenderTree has checked project for null.
        var current = project!;

        builder.OpenComponent<DataAnnotationsValidator>(0);
        builder.CloseComponent();

        builder.OpenComponent<ValidationSummary>(1);
        builder.AddComponentParameter(2, "class", "validation-summary");
        builder.CloseComponent();

        // Each label ends with a space so its text does not run into the input rendered inside the
        // same label element.
        AddField<InputText, string>(builder, 3, "Project number ",
            current.ProjectNumber, value => current.ProjectNumber = value, () => current.ProjectNumber);
        AddField<InputText, string>(builder, 4, "Name ",
            current.Name, value => current.Name = value, () => current.Name);
        AddField<InputText, string>(builder, 5, "Client ",
            current.ClientName, value => current.ClientName = value, () => current.ClientName);
        AddField<InputText, string>(builder, 6, "Location ",
            current.Location, value => current.Location = value, () => current.Location);
        AddField<InputDate<DateOnly>, DateOnly>(builder, 7, "Planned start ",
            current.PlannedStartDate, value => current.PlannedStartDate = value, () => current.PlannedStartDate);
        AddField<InputDate<DateOnly>, DateOnly>(builder, 8, "Planned finish ",
            current.PlannedFinishDate, value => current.PlannedFinishDate = value, () => current.PlannedFinishDate);
        AddField<InputDate<DateOnly?>, DateOnly?>(builder, 9, "Must finish ",
            current.MustFinishDate, value => current.MustFinishDate = value, () => current.MustFinishDate);
        AddField<InputDate<DateOnly?>, DateOnly?>(builder, 10, "Actual start ",
            current.ActualStartDate, value => current.ActualStartDate = value, () => current.ActualStartDate);
        AddField<InputDate<DateOnly?>, DateOnly?>(builder, 11, "Actual finish ",
            current.ActualFinishDate, value => current.ActualFinishDate = value, () => current.ActualFinishDate);
        // The option elements come from BuildStatusOptions, passed in as the select's child
        // content.
        AddField<InputSelect<ProjectStatus>, ProjectStatus>(builder, 12, "Status ",
            current.Status, value => current.Status = value, () => current.Status,
            childContent: BuildStatusOptions);
        AddField<InputTextArea, string>(builder, 13, "Notes ",
            current.Notes, value => current.Notes = value, () => current.Notes,
            labelClass: "full");

        builder.AddMarkupContent(14,
            "<div class=\"form-actions\"><button type=\"submit\">Save changes</button>" +
            "<a class=\"button secondary\" href=\"projects\">Cancel</a></div>");

        // Whitespace-only messages are treated as no message.
        if (!string.IsNullOrWhiteSpace(errorMessage))
        {
            builder.OpenElement(15, "p");
            builder.AddAttribute(16, "class", "error-state full");
            builder.AddContent(17, errorMessage);
            builder.CloseElement();
        }
    }

    private void BuildStatusOptions(RenderTreeBuilder builder)
    {
        // Every option reuses sequence numbers 0 to 2; the renderer tells loop iterations apart by
        // their order.
        foreach (var status in statuses)
        {
            builder.OpenElement(0, "option");
            builder.AddAttribute(1, "value", status);
            builder.AddContent(2, status);
            builder.CloseElement();
        }
    }

    /// <summary>
    /// Wraps a generic input component in a label. The region makes inner sequence numbers start
    /// again at 0, so fields at different outer sequences never clash. ValueExpression lets
    /// validation messages attach to the bound property, and ValueChanged writes each edit back
    /// through setValue.
    /// </summary>
    private void AddField<TInput, TValue>(
        RenderTreeBuilder builder,
        int sequence,
        string label,
        TValue value,
        Action<TValue> setValue,
        Expression<Func<TValue>> valueExpression,
        string? labelClass = null,
        RenderFragment? childContent = null)
        where TInput : InputBase<TValue>
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "label");
        // Sequence 1 is simply skipped when there is no class, which the renderer allows.
        if (labelClass is not null)
        {
            builder.AddAttribute(1, "class", labelClass);
        }
        builder.AddContent(2, label);
        builder.OpenComponent<TInput>(3);
        builder.AddComponentParameter(4, "Value", value);
        builder.AddComponentParameter(5, "ValueChanged", EventCallback.Factory.Create(this, setValue));
        builder.AddComponentParameter(6, "ValueExpression", valueExpression);
        if (childContent is not null)
        {
            builder.AddComponentParameter(7, "ChildContent", childContent);
        }
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseRegion();
    }

    protected override async Task OnInitializedAsync()
    {
        // The context is disposed when the method returns, so project is left detached from any
        // tracking.
        await using var db = await DbFactory.CreateDbContextAsync();
        project = await db.Projects.FindAsync(Id);
    }

    private async Task SaveAsync()
    {
        try
        {
            await using var db = await DbFactory.CreateDbContextAsync();
            // Update attaches the detached entity and marks it modified, so SaveChangesAsync
            // writes its columns as an update of the existing row.
            db.Projects.Update(project!);
            await db.SaveChangesAsync();
            // The relative path is resolved against the app's base URI.
            Navigation.NavigateTo("projects");
        }
        catch (DbUpdateException)
        {
            // The page re-renders after the submit handler completes, so this message appears
            // under the form.
            errorMessage = "Project could not be saved. Check that the project number is unique.";
        }
    }

    /// <summary>
    /// Nested attribute applied to this page, selecting interactive server rendering through the
    /// Mode property.
    /// </summary>
    private sealed class InteractiveServerRenderModeAttribute : RenderModeAttribute
    {
        public override IComponentRenderMode Mode => RenderMode.InteractiveServer;
    }
}
