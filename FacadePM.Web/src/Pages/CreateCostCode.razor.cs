/*
 * Renders a page at /cost-codes/create where the user enters a cost code's code, name, active flag
 * and description, then inserts it and returns to the cost-code list. Inputs bind straight to one
 * item instance. When the form validates, SaveAsync adds that item through a fresh context from
 * the factory. A failed insert sets errorMessage instead of navigating, and the form body shows
 * that message on the next render, below the validation summary.
 */
using System;
using System.Linq.Expressions;
using FacadePM.Infrastructure.Data;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.EntityFrameworkCore;

namespace FacadePM.Web.Components.Pages;

[Route("/cost-codes/create")]
[InteractiveServerRenderMode]
public class CreateCostCode : ComponentBase
{
    private readonly FacadePM.Domain.Entities.CostCode item = new();
    /// <summary>
    /// While null, the error paragraph is not rendered; SaveAsync sets it when the insert fails,
    /// and nothing clears it while the page stays open.
    /// </summary>
    private string? errorMessage;

    [Inject]
    private NavigationManager Navigation { get; set; } = null!;

    [Inject]
    private IDbContextFactory<FacadePmDbContext> DbFactory { get; set; } = null!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Create Cost Code")));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\n");
        builder.AddMarkupContent(4, "<header class=\"page-header\"><div><h1>Create cost code</h1><p>Add a commercial grouping code.</p></div></header>\n\n");
        builder.OpenComponent<EditForm>(5);
        builder.AddComponentParameter(6, "Model", item);
        // SaveAsync runs only when the item passes data-annotation validation; because the
        // callback targets this component, the component re-renders after it completes, which is
        // how errorMessage becomes visible.
        builder.AddComponentParameter(7, "OnValidSubmit", EventCallback.Factory.Create<EditContext>(this, SaveAsync));
        builder.AddComponentParameter(8, "FormName", "create-cost-code");
        builder.AddComponentParameter(9, "class", "form-panel");
        builder.AddAttribute(10, "ChildContent", (RenderFragment<EditContext>)(context => BuildFormContent));
        builder.CloseComponent();
    }

    private void BuildFormContent(RenderTreeBuilder form)
    {
        form.OpenComponent<DataAnnotationsValidator>(11);
        form.CloseComponent();
        form.OpenComponent<ValidationSummary>(12);
        form.AddComponentParameter(13, "class", "validation-summary");
        form.CloseComponent();
        // Shown separately from the validation summary because a database rejection is not a
        // failure the EditContext knows about.
        if (errorMessage is not null)
        {
            form.OpenElement(46, "p");
            form.AddAttribute(47, "class", "validation-summary");
            form.AddContent(48, errorMessage);
            form.CloseElement();
        }
        form.AddMarkupContent(14, "\n    ");

        form.OpenElement(15, "label");
        form.AddContent(16, "Code ");
        form.OpenComponent<InputText>(17);
        form.AddComponentParameter(18, "Value", item.Code);
        form.AddComponentParameter(19, "ValueChanged", EventCallback.Factory.Create<string>(this, value => item.Code = value));
        // Links the input to item.Code so validation messages and field state attach to that
        // property.
        form.AddComponentParameter(20, "ValueExpression", (Expression<Func<string>>)(() => item.Code));
        form.CloseComponent();
        form.CloseElement();
        form.AddMarkupContent(21, "\n    ");

        form.OpenElement(22, "label");
        form.AddContent(23, "Name ");
        form.OpenComponent<InputText>(24);
        form.AddComponentParameter(25, "Value", item.Name);
        form.AddComponentParameter(26, "ValueChanged", EventCallback.Factory.Create<string>(this, value => item.Name = value));
        form.AddComponentParameter(27, "ValueExpression", (Expression<Func<string>>)(() => item.Name));
        form.CloseComponent();
        form.CloseElement();
        form.AddMarkupContent(28, "\n    ");

        form.OpenElement(29, "label");
        form.AddAttribute(30, "class", "checkbox");
        // Bound to a bool, so toggling stores true or false directly on item.IsActive; the initial
        // checked state is whatever the new entity holds.
        form.OpenComponent<InputCheckbox>(31);
        form.AddComponentParameter(32, "Value", item.IsActive);
        form.AddComponentParameter(33, "ValueChanged", EventCallback.Factory.Create<bool>(this, value => item.IsActive = value));
        form.AddComponentParameter(34, "ValueExpression", (Expression<Func<bool>>)(() => item.IsActive));
        form.CloseComponent();
        form.AddContent(35, " Active");
        form.CloseElement();
        form.AddMarkupContent(36, "\n    ");

        form.OpenElement(37, "label");
        form.AddAttribute(38, "class", "full");
        form.AddContent(39, "Description ");
        form.OpenComponent<InputTextArea>(40);
        form.AddComponentParameter(41, "Value", item.Description);
        form.AddComponentParameter(42, "ValueChanged", EventCallback.Factory.Create<string>(this, value => item.Description = value));
        form.AddComponentParameter(43, "ValueExpression", (Expression<Func<string>>)(() => item.Description));
        form.CloseComponent();
        form.CloseElement();
        form.AddMarkupContent(44, "\n    ");
        form.AddMarkupContent(45, "<div class=\"form-actions\"><button type=\"submit\">Save cost code</button><a class=\"button secondary\" href=\"cost-codes\">Cancel</a></div>");
    }

    private async System.Threading.Tasks.Task SaveAsync()
    {
        // Opened before the add and disposed when the method returns, including the early return
        // after a failure.
        await using var db = await DbFactory.CreateDbContextAsync();
        // On a retry the same item is added to a new context, since the context from the failed
        // attempt has already been disposed.
        db.CostCodes.Add(item);
        try
        {
            await db.SaveChangesAsync();
        }
        catch (DbUpdateException)
        {
            // The unique index on Code is the only check; the user stays on the form.
            errorMessage = "Cost code must be unique.";
            // Returning here skips navigation, so the entered values stay in the form for
            // correction.
            return;
        }
        // Reached only after a successful insert.
        Navigation.NavigateTo("cost-codes");
    }

    /// <summary>
    /// Nested attribute applied to this page through [InteractiveServerRenderMode], selecting
    /// interactive server rendering so the form's callbacks run over the circuit.
    /// </summary>
    private sealed class InteractiveServerRenderModeAttribute : RenderModeAttribute
    {
        public override IComponentRenderMode Mode => RenderMode.InteractiveServer;
    }
}
