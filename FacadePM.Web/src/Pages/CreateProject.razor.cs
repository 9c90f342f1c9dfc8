/*
 * Builds a project-creation form in hand-written render tree code, binding every input to fields
 * of the one Project instance the page holds. After the form passes data-annotation validation,
 * SaveAsync opens a short-lived database context from the injected factory, adds that instance,
 * saves it and moves to the project list. A database update failure instead sets errorMessage,
 * which the form shows below its buttons. AddTextInput and AddDateInput wrap each labelled input
 * in its own region. The page runs with interactive server rendering through a nested attribute.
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

[Route("/projects/create")]
[CreateProject.InteractiveServerRenderMode]
public class CreateProject : ComponentBase
{
    [Inject] private NavigationManager Navigation { get; set; } = default!;
    [Inject] private IDbContextFactory<FacadePmDbContext> DbFactory { get; set; } = default!;

    /// <summary>
    /// The form edits this single instance in place, so a failed save leaves the entered values
    /// intact and a resubmit adds the same object to a new context.
    /// </summary>
    private readonly Project project = new()
    {
        PlannedStartDate = DateOnly.FromDateTime(DateTime.Today),
        PlannedFinishDate = DateOnly.FromDateTime(DateTime.Today.AddMonths(6))
    };

    /// <summary>
    /// Set only by SaveAsync when saving fails; BuildFormContent renders it only when it is not
    /// blank.
    /// </summary>
    private string? errorMessage;
    /// <summary>
    /// Read once per component instance and reused on every render as the option list of the status
    /// select.
    /// </summary>
    private readonly ProjectStatus[] statuses = Enum.GetValues<ProjectStatus>();

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(0, "Create Project")));
        builder.CloseComponent();

        builder.AddMarkupContent(2,
            "<header class=\"page-header\"><div><h1>Create project</h1>" +
            "<p>Add a facade project foundation record.</p></div></header>");

        builder.OpenComponent<EditForm>(3);
        builder.AddAttribute(4, "Model", project);
        // EditForm invokes SaveAsync only after DataAnnotationsValidator reports no errors, so
        // invalid input never reaches the database.
        builder.AddAttribute(5, "OnValidSubmit", EventCallback.Factory.Create<EditContext>(this, SaveAsync));
        builder.AddAttribute(6, "FormName", "create-project");
        builder.AddAttribute(7, "class", "form-panel");
        // The EditContext argument is not used; BuildFormContent reads project and errorMessage
        // directly, so each render shows their current values.
        builder.AddAttribute(8, "ChildContent", (RenderFragment<EditContext>)(context => BuildFormContent));
        builder.CloseComponent();
    }

    private void BuildFormContent(RenderTreeBuilder builder)
    {
        builder.OpenComponent<DataAnnotationsValidator>(0);
        builder.CloseComponent();

        builder.OpenComponent<ValidationSummary>(1);
        builder.AddAttribute(2, "class", "validation-summary");
        builder.CloseComponent();

        // Numbers 3 to 9 become region sequences in the helpers, whose inner numbering restarts at
        // 0, so they cannot clash with the numbers 10 and up used directly here.
        AddTextInput<InputText>(builder, 3, "Project number ", null,
            project.ProjectNumber, value => project.ProjectNumber = value!, () => project.ProjectNumber);
        AddTextInput<InputText>(builder, 4, "Name ", null,
            project.Name, value => project.Name = value!, () => project.Name);
        AddTextInput<InputText>(builder, 5, "Client ", null,
            project.ClientName, value => project.ClientName = value!, () => project.ClientName);
        AddTextInput<InputText>(builder, 6, "Location ", null,
            project.Location, value => project.Location = value!, () => project.Location);

        AddDateInput(builder, 7, "Planned start ",
            project.PlannedStartDate, value => project.PlannedStartDate = value, () => project.PlannedStartDate);
        AddDateInput(builder, 8, "Planned finish ",
            project.PlannedFinishDate, value => project.PlannedFinishDate = value, () => project.PlannedFinishDate);
        AddDateInput(builder, 9, "Must finish ",
            project.MustFinishDate, value => project.MustFinishDate = value, () => project.MustFinishDate);

        builder.OpenElement(10, "label");
        builder.AddContent(11, "Status ");
        builder.OpenComponent<InputSelect<ProjectStatus>>(12);
        builder.AddAttribute(13, "class", "select");
        // Value, ValueChanged and ValueExpression together form a two-way binding, and
        // ValueExpression tells validation which property the select belongs to.
        builder.AddAttribute(14, "Value", project.Status);
        builder.AddAttribute(15, "ValueChanged",
            EventCallback.Factory.Create<ProjectStatus>(this, value => project.Status = value));
        builder.AddAttribute(16, "ValueExpression", (Expression<Func<ProjectStatus>>)(() => project.Status));
        builder.AddAttribute(17, "ChildContent", (RenderFragment)(options =>
        {
            // Each option uses the enum value's text for both its value and its label, which
            // InputSelect parses back into a ProjectStatus.
            foreach (var status in statuses)
            {
                options.OpenElement(0, "option");
                options.AddAttribute(1, "value", status);
                options.AddContent(2, status);
                options.CloseElement();
            }
        }));
        builder.CloseComponent();
        builder.CloseElement();

        AddTextInput<InputTextArea>(builder, 18, "Notes ", "full",
            project.Notes, value => project.Notes = value!, () => project.Notes);

        builder.AddMarkupContent(19,
            "<div class=\"form-actions\"><button type=\"submit\">Save project</button>" +
            "<a class=\"button secondary\" href=\"projects\">Cancel</a></div>");

        // Shown only after a failed save, because nothing else sets errorMessage.
        if (!string.IsNullOrWhiteSpace(errorMessage))
        {
            builder.OpenElement(20, "p");
            builder.AddAttribute(21, "class", "error-state full");
            builder.AddContent(22, errorMessage);
            builder.CloseElement();
        }
    }

    /// <summary>
    /// The InputBase&lt;string?&gt; constraint lets InputText and InputTextArea share this helper.
    /// The class attribute is skipped when labelClass is null, which is allowed because sequence
    /// numbers only have to rise.
    /// </summary>
    private void AddTextInput<TInput>(RenderTreeBuilder builder, int sequence, string label, string? labelClass,
        string? value, Action<string?> setValue, Expression<Func<string?>> valueExpression)
        where TInput : InputBase<string?>
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "label");
        if (labelClass is not null)
        {
            builder.AddAttribute(1, "class", labelClass);
        }
        builder.AddContent(2, label);
        builder.OpenComponent<TInput>(3);
        builder.AddAttribute(4, "Value", value);
        builder.AddAttribute(5, "ValueChanged", EventCallback.Factory.Create(this, setValue));
        builder.AddAttribute(6, "ValueExpression", valueExpression);
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Generic so that each date property binds to InputDate with its own value type.
    /// </summary>
    private void AddDateInput<TValue>(RenderTreeBuilder builder, int sequence, string label,
        TValue value, Action<TValue> setValue, Expression<Func<TValue>> valueExpression)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "label");
        builder.AddContent(1, label);
        builder.OpenComponent<InputDate<TValue>>(2);
        builder.AddAttribute(3, "Value", value);
        builder.AddAttribute(4, "ValueChanged", EventCallback.Factory.Create(this, setValue));
        builder.AddAttribute(5, "ValueExpression", valueExpression);
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseRegion();
    }

    private async Task SaveAsync()
    {
        try
        {
            // A new context is created for each save and disposed when the method returns.
            await using var db = await DbFactory.CreateDbContextAsync();
            db.Projects.Add(project);
            await db.SaveChangesAsync();
            // Reached only after SaveChangesAsync succeeds; the relative path is resolved against
            // the app's base URI.
            Navigation.NavigateTo("projects");
        }
        catch (DbUpdateException)
        {
            // Only DbUpdateException is handled here, for example a database rejection of a
            // duplicate project number. Any other exception propagates. The message appears
            // because the EventCallback re-renders the component after the handler completes.
            errorMessage = "Project could not be saved. Check that the project number is unique.";
        }
    }

    /// <summary>
    /// Supplies the InteractiveServer render mode to the CreateProject class through the attribute
    /// applied to that class.
    /// </summary>
    private sealed class InteractiveServerRenderModeAttribute : RenderModeAttribute
    {
        public override IComponentRenderMode Mode => RenderMode.InteractiveServer;
    }
}
