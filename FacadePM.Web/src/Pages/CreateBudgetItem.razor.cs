/*
 * Renders a page for creating one budget item, with the whole render tree built in C# rather than
 * in markup. On initialization it loads projects ordered by number and only active cost codes
 * ordered by code, each through a short-lived context from the factory. BuildRenderTree places an
 * EditForm bound to a single BudgetItem. BuildFormContent lays out its fields through the generic
 * AddField helper, taking select options from BuildProjectOptions, BuildCostCodeOptions and
 * EnumOptions. On a valid submit, SaveAsync recalculates the item's amounts, inserts it and
 * navigates to the budget item list.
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

namespace FacadePM.Web.Components.Pages
{
    [Route("/budget-items/create")]
    [CreateBudgetItem.InteractiveServerRenderMode]
    public class CreateBudgetItem : ComponentBase
    {
        [Inject] private NavigationManager Navigation { get; set; } = default!;
        [Inject] private IDbContextFactory<FacadePmDbContext> DbFactory { get; set; } = default!;

        /// <summary>
        /// The single form model for the page's lifetime; readonly so the EditForm keeps the same
        /// Model reference across renders. UnitOfMeasure starts as "m2" so the Unit field opens
        /// pre-filled.
        /// </summary>
        private readonly BudgetItem item = new() { UnitOfMeasure = "m2" };
        private List<Project> projects = new();
        private List<CostCode> costCodes = new();
        /// <summary>
        /// Both enum arrays are read once per component instance and only serve as option sources
        /// for the Type and Status selects.
        /// </summary>
        private readonly BudgetItemType[] types = Enum.GetValues<BudgetItemType>();
        private readonly CommercialStatus[] statuses = Enum.GetValues<CommercialStatus>();

        protected override async Task OnInitializedAsync()
        {
            // A new context is created for this load and disposed when the method returns; both
            // lists are fully materialized before that happens.
            await using var db = await DbFactory.CreateDbContextAsync();
            projects = await db.Projects.OrderBy(p => p.ProjectNumber).ToListAsync();
            costCodes = await db.CostCodes.Where(c => c.IsActive).OrderBy(c => c.Code).ToListAsync();
        }

        private async Task SaveAsync()
        {
            // Amounts are recalculated before Add so the derived values are stored with the new
            // row; what is derived is defined on BudgetItem.
            item.RecalculateAmounts();
            await using var db = await DbFactory.CreateDbContextAsync();
            db.BudgetItems.Add(item);
            await db.SaveChangesAsync();
            // A relative URI resolved against the app's base address, the same target as the
            // Cancel link.
            Navigation.NavigateTo("budget-items");
        }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<PageTitle>(0);
            builder.AddComponentParameter(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Create Budget Item")));
            builder.CloseComponent();
            builder.AddMarkupContent(3, "\n");
            builder.AddMarkupContent(4, "<header class=\"page-header\"><div><h1>Create budget item</h1><p>Add a project budget line.</p></div></header>\n\n");

            builder.OpenComponent<EditForm>(5);
            builder.AddComponentParameter(6, "Model", item);
            // EditForm raises this only after the DataAnnotationsValidator inside the form reports
            // no errors. SaveAsync does not use the EditContext it is passed.
            builder.AddComponentParameter(7, "OnValidSubmit", EventCallback.Factory.Create<EditContext>(this, SaveAsync));
            builder.AddComponentParameter(8, "FormName", "create-budget-item");
            builder.AddComponentParameter(9, "class", "form-panel");
            // The EditContext argument is ignored; the method group becomes the RenderFragment,
            // and the fields read the component's item directly.
            builder.AddComponentParameter(10, "ChildContent", (RenderFragment<EditContext>)(context => BuildFormContent));
            builder.CloseComponent();
        }

        private void BuildFormContent(RenderTreeBuilder builder)
        {
            builder.OpenComponent<DataAnnotationsValidator>(0);
            builder.CloseComponent();
            builder.OpenComponent<ValidationSummary>(1);
            builder.AddComponentParameter(2, "class", "validation-summary");
            builder.CloseComponent();

            // Each field gets its own outer sequence number, which AddField opens as a region so
            // its inner sequence numbers can restart at 0 without clashing. Project binds to int,
            // so the "0" placeholder option means no project chosen.
            AddField<InputSelect<int>, int>(builder, 3, "Project ",
                item.ProjectId, value => item.ProjectId = value, () => item.ProjectId, BuildProjectOptions);
            // Bound as int? so the "None" option, whose value is empty, sets CostCodeId to null.
            AddField<InputSelect<int?>, int?>(builder, 4, "Cost code ",
                item.CostCodeId, value => item.CostCodeId = value, () => item.CostCodeId, BuildCostCodeOptions);
            AddField<InputText, string>(builder, 5, "Code ",
                item.Code, value => item.Code = value, () => item.Code);
            AddField<InputText, string>(builder, 6, "Name ",
                item.Name, value => item.Name = value, () => item.Name);
            AddField<InputSelect<BudgetItemType>, BudgetItemType>(builder, 7, "Type ",
                item.BudgetItemType, value => item.BudgetItemType = value, () => item.BudgetItemType, EnumOptions(types));
            AddField<InputSelect<CommercialStatus>, CommercialStatus>(builder, 8, "Status ",
                item.Status, value => item.Status = value, () => item.Status, EnumOptions(statuses));
            AddField<InputNumber<decimal>, decimal>(builder, 9, "Original quantity ",
                item.OriginalQuantity, value => item.OriginalQuantity = value, () => item.OriginalQuantity);
            AddField<InputText, string>(builder, 10, "Unit ",
                item.UnitOfMeasure, value => item.UnitOfMeasure = value, () => item.UnitOfMeasure);
            AddField<InputNumber<decimal>, decimal>(builder, 11, "Original rate ",
                item.OriginalRate, value => item.OriginalRate = value, () => item.OriginalRate);
            AddField<InputNumber<decimal>, decimal>(builder, 12, "Approved variations ",
                item.ApprovedVariationAmount, value => item.ApprovedVariationAmount = value, () => item.ApprovedVariationAmount);
            AddField<InputNumber<decimal>, decimal>(builder, 13, "Committed cost ",
                item.CommittedCost, value => item.CommittedCost = value, () => item.CommittedCost);
            AddField<InputNumber<decimal>, decimal>(builder, 14, "Actual cost ",
                item.ActualCost, value => item.ActualCost = value, () => item.ActualCost);
            AddField<InputNumber<decimal>, decimal>(builder, 15, "Forecast cost to complete ",
                item.ForecastCostToComplete, value => item.ForecastCostToComplete = value, () => item.ForecastCostToComplete);
            AddField<InputTextArea, string>(builder, 16, "Description ",
                item.Description, value => item.Description = value, () => item.Description, cssClass: "full");
            AddField<InputTextArea, string>(builder, 17, "Notes ",
                item.Notes, value => item.Notes = value, () => item.Notes, cssClass: "full");

            builder.AddMarkupContent(18, "\n    ");
            builder.AddMarkupContent(19, "<div class=\"form-actions\"><button type=\"submit\">Save budget item</button><a class=\"button secondary\" href=\"budget-items\">Cancel</a></div>");
        }

        /// <summary>
        /// Builds a label holding the caption and a TInput component. Value, ValueChanged and
        /// ValueExpression together give two-way binding. The expression tells the EditContext
        /// which model property the input belongs to, so validation state attaches to the right
        /// field.
        /// </summary>
        private void AddField<TInput, TValue>(RenderTreeBuilder builder, int sequence, string caption,
            TValue value, Action<TValue> setValue, Expression<Func<TValue>> valueExpression,
            RenderFragment? options = null, string? cssClass = null)
            where TInput : InputBase<TValue>
        {
            builder.OpenRegion(sequence);
            builder.AddMarkupContent(0, "\n    ");
            builder.OpenElement(1, "label");
            // The class attribute is written only when given; the two text areas pass "full",
            // every other field passes none.
            if (cssClass is not null)
            {
                builder.AddAttribute(2, "class", cssClass);
            }
            builder.AddContent(3, caption);
            builder.OpenComponent<TInput>(4);
            builder.AddComponentParameter(5, "Value", value);
            builder.AddComponentParameter(6, "ValueChanged", EventCallback.Factory.Create<TValue>(this, setValue));
            builder.AddComponentParameter(7, "ValueExpression", valueExpression);
            // Only the select fields pass options; the text, text-area and number inputs get no
            // ChildContent.
            if (options is not null)
            {
                builder.AddComponentParameter(8, "ChildContent", options);
            }
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseRegion();
        }

        private void BuildProjectOptions(RenderTreeBuilder builder)
        {
            // The placeholder's value of 0 equals an unset int, so it shows as selected until the
            // user picks a project.
            builder.AddMarkupContent(0, "<option value=\"0\">Select project</option>");
            foreach (var project in projects)
            {
                // Sequence numbers repeat on every loop pass; the diff matches each option element
                // by position within the loop.
                builder.OpenElement(1, "option");
                builder.AddAttribute(2, "value", project.Id);
                builder.AddContent(3, project.ProjectNumber);
                builder.AddContent(4, " - ");
                builder.AddContent(5, project.Name);
                builder.CloseElement();
            }
        }

        private void BuildCostCodeOptions(RenderTreeBuilder builder)
        {
            // An option with an empty value, which InputSelect<int?> turns into null.
            builder.AddMarkupContent(0, "<option value>None</option>");
            foreach (var costCode in costCodes)
            {
                builder.OpenElement(1, "option");
                builder.AddAttribute(2, "value", costCode.Id);
                builder.AddContent(3, costCode.Code);
                builder.AddContent(4, " - ");
                builder.AddContent(5, costCode.Name);
                builder.CloseElement();
            }
        }

        /// <summary>
        /// Returns a fragment that closes over the values and enumerates them on each render. Each
        /// option uses the enum value's text for both value and label, and InputSelect parses that
        /// text back into TEnum on change.
        /// </summary>
        private static RenderFragment EnumOptions<TEnum>(IEnumerable<TEnum> values) where TEnum : struct, Enum
        {
            return builder =>
            {
                foreach (var value in values)
                {
                    builder.OpenElement(0, "option");
                    builder.AddAttribute(1, "value", value);
                    builder.AddContent(2, value);
                    builder.CloseElement();
                }
            };
        }

        /// <summary>
        /// Supplies the InteractiveServer render mode through the attribute on the class, so
        /// ValueChanged and OnValidSubmit callbacks run on the server over a live connection.
        /// </summary>
        private sealed class InteractiveServerRenderModeAttribute : RenderModeAttribute
        {
            public override IComponentRenderMode Mode => RenderMode.InteractiveServer;
        }
    }
}
