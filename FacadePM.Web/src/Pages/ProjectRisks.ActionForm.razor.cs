using System.Linq.Expressions;
using FacadePM.Domain.Entities;
using FacadePM.Domain.Enums;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;

namespace FacadePM.Web.Components.Pages;

public partial class ProjectRisks : Microsoft.AspNetCore.Components.ComponentBase, IAsyncDisposable
{
    /// <summary>
    /// Returns a fragment bound to the EditContext the EditForm supplies, so the validator and
    /// summary below validate actionForm through that context.
    /// </summary>
    private RenderFragment ActionFormContent(EditContext context) => builder =>
    {
        builder.OpenComponent<DataAnnotationsValidator>(0);
        builder.CloseComponent();
        builder.OpenComponent<ValidationSummary>(1);
        builder.CloseComponent();
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "risk-v2-action-form");

        // The action number is shown but not editable; it still needs the same
        // Value/ValueChanged/ValueExpression binding as the editable fields.
        AddTextField<InputText>(builder, 4, "No.", null, actionForm.ActionNumber,
            v => actionForm.ActionNumber = v!, () => actionForm.ActionNumber, readOnly: true);
        AddTextField<InputText>(builder, 5, "Owner", null, actionForm.ActionOwner,
            v => actionForm.ActionOwner = v!, () => actionForm.ActionOwner);

        builder.OpenElement(6, "label");
        builder.AddContent(7, "Status");
        builder.OpenComponent<InputSelect<RiskActionStatus>>(8);
        builder.AddComponentParameter(9, "Value", actionForm.Status);
        builder.AddComponentParameter(10, "ValueChanged",
            EventCallback.Factory.Create<RiskActionStatus>(this, v => { actionForm.Status = v; actionForm.CompletedDate = v == RiskActionStatus.Completed ? Today : null; }));
        // InputBase requires ValueExpression to identify the bound field, so validation messages
        // attach to actionForm.Status.
        builder.AddComponentParameter(11, "ValueExpression",
            (Expression<Func<RiskActionStatus>>)(() => actionForm.Status));
        // Sequence numbers restart at 0 here because the options render inside their own
        // ChildContent fragment.
        builder.AddComponentParameter(12, "ChildContent", (RenderFragment)(options =>
        {
            // Repeating the same sequence numbers on each pass is expected in a loop; the diff
            // matches option elements by position.
            foreach (var value in actionStatuses)
            {
                options.OpenElement(0, "option");
                options.AddAttribute(1, "value", value);
                options.AddContent(2, value);
                options.CloseElement();
            }
        }));
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenElement(13, "label");
        builder.AddContent(14, "Due");
        builder.OpenComponent<InputDate<DateOnly?>>(15);
        builder.AddComponentParameter(16, "Value", actionForm.DueDate);
        builder.AddComponentParameter(17, "ValueChanged",
            EventCallback.Factory.Create<DateOnly?>(this, v => actionForm.DueDate = v));
        builder.AddComponentParameter(18, "ValueExpression",
            (Expression<Func<DateOnly?>>)(() => actionForm.DueDate));
        builder.CloseComponent();
        builder.CloseElement();

        AddTextField<InputTextArea>(builder, 19, "Action", "span-2", actionForm.Description,
            v => actionForm.Description = v!, () => actionForm.Description);
        AddTextField<InputTextArea>(builder, 20, "Evidence / notes", "span-2", actionForm.EvidenceOrNotes,
            v => actionForm.EvidenceOrNotes = v!, () => actionForm.EvidenceOrNotes);

        // A submit button makes the EditForm validate before it runs its submit handler.
        builder.AddMarkupContent(21, "<button class=\"button\" type=\"submit\">+ Add action</button>");
        builder.CloseElement();
    };

    private void AddTextField<TInput>(RenderTreeBuilder builder, int sequence, string label, string? cssClass,
        string? value, Action<string?> setValue, Expression<Func<string?>> valueExpression, bool readOnly = false)
        where TInput : InputBase<string?>
    {
        // The region scopes the fixed sequence numbers 0 to 7 below, so every call can reuse them
        // without clashing with the caller's numbers. Each call needs a distinct outer sequence.
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "label");
        // When cssClass is null, no class attribute is written.
        if (cssClass is not null)
            builder.AddAttribute(1, "class", cssClass);
        builder.AddContent(2, label);
        builder.OpenComponent<TInput>(3);
        // "readonly" is not a parameter of the input component, so it passes through as an
        // unmatched attribute to the rendered element.
        if (readOnly)
            builder.AddComponentParameter(4, "readonly", true);
        builder.AddComponentParameter(5, "Value", value);
        // Creating the callback with this as receiver re-renders this page after each change.
        builder.AddComponentParameter(6, "ValueChanged", EventCallback.Factory.Create(this, setValue));
        builder.AddComponentParameter(7, "ValueExpression", valueExpression);
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseRegion();
    }

    private void SetReviewer(string? value) => reviewer = value!;
    private void SetReviewStatus(RiskStatus value) => reviewStatus = value;
#if false
    private void RenderStatusOptions(RenderTreeBuilder builder)
    {
        foreach (var value in statuses)
        {
            builder.OpenElement(0, "option");
            builder.AddAttribute(1, "value", value);
            builder.AddContent(2, value);
            builder.CloseElement();
        }
    }
#endif
    /// <summary>
    /// A null event value is treated as 1.
    /// </summary>
    private void OnReviewProbabilityChanged(ChangeEventArgs e) => reviewProbability = int.Parse(e.Value?.ToString() ?? "1");
    private void OnReviewImpactChanged(ChangeEventArgs e) => reviewImpact = int.Parse(e.Value?.ToString() ?? "1");
    private void SetReviewNote(string? value) => reviewNote = value;
}
