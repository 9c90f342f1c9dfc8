/*
 * Builds the risk editor form by hand with RenderTreeBuilder instead of Razor markup. The form has
 * a header showing the inherent, residual and target scores with Cancel and submit buttons, then
 * three sub-tabs, then the section picked by the detailSection field. Every editable field goes
 * through AddBoundInput, which supplies the Value, ValueChanged and ValueExpression triple that
 * @bind-Value would produce, so the input components take part in EditContext validation. The
 * helpers read and write the shared page state (form, detailSection, activityPickerOpen,
 * activitySearch, saving, licenceEnabled) and call handlers such as SelectActivity and
 * ExposureSourceChanged. Each helper opens its own region, so it can number its frames from 0
 * without clashing with the caller's sequence numbers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using FacadePM.Application.Risk;
using FacadePM.Domain.Enums;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace FacadePM.Web.Components.Pages;

public partial class ProjectRisks
{
    /// <summary>
    /// Choices for the exposure date source select, shown in this order. The enum value becomes the
    /// option value and the label is the visible text, rendered through LabelledOptions.
    /// </summary>
    private static readonly (RiskExposureDateSource Value, string Label)[] ExposureDateSourceOptions =
    {
        (RiskExposureDateSource.LinkedActivity, "Linked activity dates"),
        (RiskExposureDateSource.ManualOverride, "Manual override"),
        (RiskExposureDateSource.OpenEnded, "Open-ended exposure"),
    };

    /// <summary>
    /// The returned fragment is rendered inside an EditForm, which cascades the EditContext that
    /// the validator, summary and input components need. Sequence numbers are literals tied to each
    /// source position, so the render diff can match frames between renders.
    /// </summary>
    private RenderFragment EditForm(EditContext context) => builder =>
    {
        // Hooks data-annotation validation into the cascaded EditContext. Without it,
        // ValidationSummary and the per-field ValidationMessage components would have no messages
        // to show.
        builder.OpenComponent<DataAnnotationsValidator>(0);
        builder.CloseComponent();
        builder.OpenComponent<ValidationSummary>(1);
        builder.AddComponentParameter(2, "class", "risk-v2-validation");
        builder.CloseComponent();

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "risk-v2-editor-header");
        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "risk-v2-editor-title");
        builder.OpenElement(7, "span");
        // An Id above zero is treated as a stored risk. Zero or less means the form holds a new,
        // unsaved risk.
        builder.AddContent(8, form.Id > 0 ? "Edit risk" : "New risk");
        builder.CloseElement();
        builder.OpenElement(9, "strong");
        builder.AddContent(10, form.RiskNumber);
        builder.CloseElement();
        builder.OpenElement(11, "small");
        builder.AddContent(12, SelectedProjectLabel);
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(13, "div");
        builder.AddAttribute(14, "class", "risk-v2-editor-header-right");
        builder.OpenElement(15, "div");
        builder.AddAttribute(16, "class", "risk-v2-score-flow");
        // Score flow reads inherent > residual > target. Each badge opens its own region, so the
        // odd sequence numbers 17, 19 and 21 are all it uses in this scope.
        AddScoreBadge(builder, 17, form.InherentScore);
        builder.AddMarkupContent(18, "<span>></span>");
        AddScoreBadge(builder, 19, form.ResidualScore);
        builder.AddMarkupContent(20, "<span>></span>");
        AddScoreBadge(builder, 21, form.TargetScore);
        builder.CloseElement();
        builder.OpenElement(22, "div");
        builder.AddAttribute(23, "class", "risk-v2-header-actions");
        builder.OpenElement(24, "button");
        builder.AddAttribute(25, "type", "button");
        builder.AddAttribute(26, "class", "secondary-button");
        // Type "button" keeps Cancel from submitting the surrounding form.
        builder.AddAttribute(27, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelEditAsync));
        builder.AddContent(28, "Cancel");
        builder.CloseElement();
        builder.OpenElement(29, "button");
        builder.AddAttribute(30, "type", "submit");
        builder.AddAttribute(31, "class", "button");
        // A false value makes Blazor leave the disabled attribute out. The button is therefore
        // blocked only while the licence is off or a save is running, which stops a second submit
        // during a save.
        builder.AddAttribute(32, "disabled", !licenceEnabled || saving);
        // Saving takes priority, so the label reads "Saving..." whatever the Id. Otherwise the
        // label follows the same Id > 0 test as the title.
        builder.AddContent(33, saving ? "Saving..." : form.Id > 0 ? "Save changes" : "Create risk");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(34, "nav");
        builder.AddAttribute(35, "class", "risk-v2-subtabs");
        AddSectionTab(builder, 36, "definition", "Definition");
        AddSectionTab(builder, 37, "assessment", "Assessment");
        AddSectionTab(builder, 38, "response", "Response");
        builder.CloseElement();

        builder.OpenElement(39, "div");
        builder.AddAttribute(40, "class", "risk-v2-editor-section");
        // Any detailSection value other than "definition" or "assessment" falls through to the
        // Response section. Such a value shows Response content even though no tab is highlighted
        // as active.
        if (detailSection == "definition")
        {
            AddDefinitionSection(builder, 41);
        }
        else if (detailSection == "assessment")
        {
            AddAssessmentSection(builder, 42);
        }
        else
        {
            AddResponseSection(builder, 43);
        }
        builder.CloseElement();
    };

    /// <summary>
    /// Definition tab. It holds the identity fields, the related-activity launcher (plus the picker
    /// when it is open) and the exposure window editor, all in one grid.
    /// </summary>
    private void AddDefinitionSection(RenderTreeBuilder builder, int sequence)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "risk-v2-form-grid three");

        builder.OpenElement(2, "label");
        builder.AddAttribute(3, "class", "span-3");
        builder.AddContent(4, "Title");
        AddBoundInput<InputText, string>(builder, 5, form.Title, BindValue<string>(value => form.Title = value), () => form.Title, placeholder: "Clear statement of the risk event");
        builder.CloseElement();

        builder.OpenElement(6, "label");
        builder.AddAttribute(7, "class", "span-3 risk-v2-description-field");
        builder.AddContent(8, "Description");
        // Description is also bound in the Assessment tab to the same form field, so an edit in
        // either tab appears in the other.
        AddBoundInput<InputTextArea, string>(builder, 9, form.Description, BindValue<string>(value => form.Description = value), () => form.Description, placeholder: "Describe the risk event, uncertainty, and potential effect.", rows: "3");
        AddValidationMessage(builder, 10, () => form.Description);
        builder.CloseElement();

        builder.OpenElement(11, "label");
        builder.AddContent(12, "Category");
        // Options come from the categories collection. The option value and text are both the enum
        // value's string form, which InputSelect parses back into the enum.
        AddBoundInput<InputSelect<RiskCategory>, RiskCategory>(builder, 13, form.Category, BindValue<RiskCategory>(value => form.Category = value), () => form.Category, childContent: ValueOptions<RiskCategory>(categories));
        builder.CloseElement();

        builder.OpenElement(14, "label");
        builder.AddContent(15, "Status");
        AddBoundInput<InputSelect<RiskStatus>, RiskStatus>(builder, 16, form.Status, BindValue<RiskStatus>(value => form.Status = value), () => form.Status, childContent: ValueOptions<RiskStatus>(statuses));
        builder.CloseElement();

        builder.OpenElement(17, "label");
        builder.AddContent(18, "Treatment strategy");
        AddBoundInput<InputSelect<RiskTreatmentStrategy>, RiskTreatmentStrategy>(builder, 19, form.TreatmentStrategy, BindValue<RiskTreatmentStrategy>(value => form.TreatmentStrategy = value), () => form.TreatmentStrategy, childContent: ValueOptions<RiskTreatmentStrategy>(strategies));
        builder.CloseElement();

        builder.OpenElement(20, "div");
        builder.AddAttribute(21, "class", "risk-v2-activity-field span-3");
        builder.AddMarkupContent(22, "<span>Related activity</span>");
        builder.OpenElement(23, "button");
        builder.AddAttribute(24, "type", "button");
        builder.AddAttribute(25, "class", "risk-v3-activity-launcher");
        // The launcher only opens the picker. The activity code, name and WBS shown inside it come
        // from the page's Selected* properties, which describe the current form.FacadeActivityId.
        builder.AddAttribute(26, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenActivityPicker));
        builder.OpenElement(27, "span");
        builder.AddAttribute(28, "class", "risk-v3-activity-code");
        builder.AddContent(29, SelectedActivityCode);
        builder.CloseElement();
        builder.OpenElement(30, "span");
        builder.AddAttribute(31, "class", "risk-v3-activity-name");
        builder.AddContent(32, SelectedActivityName);
        builder.CloseElement();
        builder.OpenElement(33, "small");
        builder.AddContent(34, SelectedActivityWbs);
        builder.CloseElement();
        builder.AddMarkupContent(35, "<span class=\"risk-v3-choose\">Choose</span>");
        builder.CloseElement();
        builder.CloseElement();

        // The picker is rendered inline in the grid only while activityPickerOpen is set. Sequence
        // 36 stays reserved when it is absent, so frames after it keep stable numbers.
        if (activityPickerOpen)
        {
            AddActivityPicker(builder, 36);
        }

        builder.OpenElement(37, "label");
        builder.AddContent(38, "Risk owner");
        AddBoundInput<InputText, string>(builder, 39, form.RiskOwner, BindValue<string>(value => form.RiskOwner = value), () => form.RiskOwner, placeholder: "Person accountable for monitoring");
        builder.CloseElement();

        builder.OpenElement(40, "label");
        builder.AddContent(41, "Accountable manager");
        AddBoundInput<InputText, string>(builder, 42, form.AccountableManager, BindValue<string>(value => form.AccountableManager = value), () => form.AccountableManager);
        builder.CloseElement();

        builder.OpenElement(43, "label");
        builder.AddContent(44, "Identified date");
        // IdentifiedDate is a non-nullable DateOnly and always holds a date. The review and closed
        // dates below are nullable and may be left empty.
        AddBoundInput<InputDate<DateOnly>, DateOnly>(builder, 45, form.IdentifiedDate, BindValue<DateOnly>(value => form.IdentifiedDate = value), () => form.IdentifiedDate);
        builder.CloseElement();

        builder.OpenElement(46, "label");
        builder.AddContent(47, "Review due");
        AddBoundInput<InputDate<DateOnly?>, DateOnly?>(builder, 48, form.ReviewDueDate, BindValue<DateOnly?>(value => form.ReviewDueDate = value), () => form.ReviewDueDate);
        builder.CloseElement();

        builder.OpenElement(49, "label");
        builder.AddContent(50, "Closed date");
        AddBoundInput<InputDate<DateOnly?>, DateOnly?>(builder, 51, form.ClosedDate, BindValue<DateOnly?>(value => form.ClosedDate = value), () => form.ClosedDate);
        builder.CloseElement();

        builder.OpenElement(52, "section");
        builder.AddAttribute(53, "class", "span-3 risk-exposure-editor");
        builder.OpenElement(54, "header");
        builder.AddMarkupContent(55, "<div><strong>Exposure window</strong>\n<span>Controls when this risk is expected to exist or require monitoring.</span></div>");
        builder.OpenElement(56, "span");
        // Both the CSS modifier and the status text are derived from the form and Today, so they
        // update together on each render.
        builder.AddAttribute(57, "class", "risk-exposure-status " + ExposureStatusClass(form));
        builder.AddContent(58, ProjectRiskService.ExposureStatus(form, Today));
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(59, "div");
        builder.AddAttribute(60, "class", "risk-exposure-grid");
        builder.OpenElement(61, "label");
        builder.AddContent(62, "Date source");
        // This select uses a custom callback instead of BindValue. It first stores the new source
        // and then returns ExposureSourceChanged's task, so that handler sees the new value and
        // the callback awaits it before re-rendering.
        AddBoundInput<InputSelect<RiskExposureDateSource>, RiskExposureDateSource>(builder, 63, form.ExposureDateSource,
            EventCallback.Factory.Create<RiskExposureDateSource>(this, value =>
            {
                form.ExposureDateSource = value;
                return ExposureSourceChanged();
            }),
            () => form.ExposureDateSource,
            childContent: LabelledOptions<RiskExposureDateSource>(ExposureDateSourceOptions));
        builder.CloseElement();

        builder.OpenElement(64, "label");
        builder.AddContent(65, "Exposure start");
        // Start is read-only only for LinkedActivity, where the dates come from the activity. It
        // is editable for ManualOverride and OpenEnded.
        AddBoundInput<InputDate<DateOnly?>, DateOnly?>(builder, 66, form.ExposureStartDate, BindValue<DateOnly?>(value => form.ExposureStartDate = value), () => form.ExposureStartDate, readOnly: form.ExposureDateSource == RiskExposureDateSource.LinkedActivity);
        builder.CloseElement();

        builder.OpenElement(67, "label");
        builder.AddContent(68, "Exposure finish");
        // Finish is editable only under ManualOverride. For example, OpenEnded gives an editable
        // start but a read-only finish, while LinkedActivity locks both.
        AddBoundInput<InputDate<DateOnly?>, DateOnly?>(builder, 69, form.ExposureFinishDate, BindValue<DateOnly?>(value => form.ExposureFinishDate = value), () => form.ExposureFinishDate, readOnly: form.ExposureDateSource != RiskExposureDateSource.ManualOverride);
        builder.CloseElement();

        // The override reason field and its validation message exist only in ManualOverride mode.
        // Under the other sources the reason has no input on the page.
        if (form.ExposureDateSource == RiskExposureDateSource.ManualOverride)
        {
            builder.OpenElement(70, "label");
            builder.AddAttribute(71, "class", "span-3");
            builder.AddContent(72, "Override reason");
            AddBoundInput<InputTextArea, string>(builder, 73, form.ExposureOverrideReason, BindValue<string>(value => form.ExposureOverrideReason = value), () => form.ExposureOverrideReason, placeholder: "Explain why the exposure differs from the linked activity dates.");
            AddValidationMessage(builder, 74, () => form.ExposureOverrideReason);
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.OpenElement(75, "footer");
        builder.OpenElement(76, "span");
        // The footer summarises the resulting window and its duration from the current form
        // values, whatever the source mode.
        builder.AddContent(77, ExposureWindowLabel(form));
        builder.CloseElement();
        builder.OpenElement(78, "strong");
        builder.AddContent(79, ExposureDurationLabel(form));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Modal activity picker. A search box drives ActivitySearchChanged on each keystroke, the
    /// results are listed from FilteredActivities, and the footer can clear the link or close the
    /// picker.
    /// </summary>
    private void AddActivityPicker(RenderTreeBuilder builder, int sequence)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "risk-v3-picker-overlay");
        builder.AddAttribute(2, "role", "dialog");
        builder.AddAttribute(3, "aria-modal", "true");
        builder.AddAttribute(4, "aria-label", "Select related project activity");
        builder.OpenElement(5, "section");
        builder.AddAttribute(6, "class", "risk-v3-picker-panel");

        builder.OpenElement(7, "header");
        builder.OpenElement(8, "div");
        builder.AddMarkupContent(9, "<strong>Select related activity</strong>");
        builder.OpenElement(10, "span");
        builder.AddContent(11, SelectedProjectLabel);
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(12, "button");
        builder.AddAttribute(13, "type", "button");
        builder.AddAttribute(14, "title", "Close activity picker");
        builder.AddAttribute(15, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseActivityPicker));
        builder.AddContent(16, "x");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(17, "div");
        builder.AddAttribute(18, "class", "risk-v3-picker-search");
        builder.AddMarkupContent(19, "<label>Search the selected project's schedule</label>");
        builder.OpenElement(20, "input");
        // One-way value plus an oninput handler rather than @bind. The field changes only through
        // ActivitySearchChanged, and the input shows it again on re-render.
        builder.AddAttribute(21, "value", activitySearch);
        builder.AddAttribute(22, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, ActivitySearchChanged));
        builder.AddAttribute(23, "placeholder", "Type activity ID, activity name, or WBS code/name");
        builder.AddAttribute(24, "autofocus");
        builder.CloseElement();
        builder.OpenElement(25, "small");
        builder.AddContent(26, ActivityPickerHint);
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(27, "<div class=\"risk-v3-picker-columns\"><span>Activity ID</span><span>Activity</span><span>WBS</span></div>");
        builder.OpenElement(28, "div");
        builder.AddAttribute(29, "class", "risk-v3-picker-results");
        // Three states: a blank or whitespace-only search shows a prompt, a search with no results
        // shows a no-match message, and otherwise one button is rendered per activity.
        if (string.IsNullOrWhiteSpace(activitySearch))
        {
            builder.AddMarkupContent(30, "<div class=\"risk-v3-picker-empty\"><strong>Search to find an activity</strong><span>Enter at least 2 characters. Search uses activity ID, name and WBS.</span></div>");
        }
        else if (!FilteredActivities.Any())
        {
            builder.AddMarkupContent(31, "<div class=\"risk-v3-picker-empty\"><strong>No matching activities</strong><span>Try a different ID, description or WBS term.</span></div>");
        }
        else
        {
            // Every row reuses sequence numbers 32 to 41 and has no key, so the diff matches rows
            // by position. Because foreach gives each iteration its own variable, each row's
            // lambda selects that row's activity.
            foreach (var activity in FilteredActivities)
            {
                builder.OpenElement(32, "button");
                builder.AddAttribute(33, "type", "button");
                // A null class leaves the attribute out. Only the row whose Id equals the form's
                // current activity gets "selected".
                builder.AddAttribute(34, "class", form.FacadeActivityId == activity.Id ? "selected" : null);
                builder.AddAttribute(35, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectActivity(activity)));
                builder.OpenElement(36, "strong");
                builder.AddContent(37, activity.ActivityCode);
                builder.CloseElement();
                builder.OpenElement(38, "span");
                builder.AddContent(39, activity.Name);
                builder.CloseElement();
                builder.OpenElement(40, "small");
                builder.AddContent(41, ActivityWbsLabel(activity));
                builder.CloseElement();
                builder.CloseElement();
            }
        }
        builder.CloseElement();

        builder.OpenElement(42, "footer");
        builder.OpenElement(43, "button");
        builder.AddAttribute(44, "type", "button");
        builder.AddAttribute(45, "class", "secondary-button");
        // Clear relationship hands off to ClearActivity. This button is offered whether or not an
        // activity is currently linked.
        builder.AddAttribute(46, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ClearActivity));
        builder.AddContent(47, "Clear relationship");
        builder.CloseElement();
        builder.OpenElement(48, "button");
        builder.AddAttribute(49, "type", "button");
        builder.AddAttribute(50, "class", "secondary-button");
        builder.AddAttribute(51, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseActivityPicker));
        builder.AddContent(52, "Cancel");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Assessment tab. It has the descriptive text fields, then one card each for inherent,
    /// residual and target probability and impact, then a note that scores cannot be edited
    /// directly.
    /// </summary>
    private void AddAssessmentSection(RenderTreeBuilder builder, int sequence)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "risk-v2-assessment-text");
        builder.OpenElement(2, "label");
        builder.AddContent(3, "Description");
        AddBoundInput<InputTextArea, string>(builder, 4, form.Description, BindValue<string>(value => form.Description = value), () => form.Description);
        builder.CloseElement();
        builder.OpenElement(5, "label");
        builder.AddContent(6, "Cause");
        AddBoundInput<InputTextArea, string>(builder, 7, form.Cause, BindValue<string>(value => form.Cause = value), () => form.Cause);
        builder.CloseElement();
        builder.OpenElement(8, "label");
        builder.AddContent(9, "Consequence");
        AddBoundInput<InputTextArea, string>(builder, 10, form.Consequence, BindValue<string>(value => form.Consequence = value), () => form.Consequence);
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(11, "div");
        builder.AddAttribute(12, "class", "risk-v2-assessment-grid");
        // Each card receives the score already held on the form for display, plus the probability
        // and impact values with their setters and field expressions. The card itself does no
        // arithmetic.
        AddAssessmentCard(builder, 13, "Inherent", form.InherentScore,
            form.InherentProbability, BindValue<int>(value => form.InherentProbability = value), () => form.InherentProbability,
            form.InherentImpact, BindValue<int>(value => form.InherentImpact = value), () => form.InherentImpact);
        AddAssessmentCard(builder, 14, "Residual", form.ResidualScore,
            form.ResidualProbability, BindValue<int>(value => form.ResidualProbability = value), () => form.ResidualProbability,
            form.ResidualImpact, BindValue<int>(value => form.ResidualImpact = value), () => form.ResidualImpact);
        AddAssessmentCard(builder, 15, "Target", form.TargetScore,
            form.TargetProbability, BindValue<int>(value => form.TargetProbability = value), () => form.TargetProbability,
            form.TargetImpact, BindValue<int>(value => form.TargetImpact = value), () => form.TargetImpact);
        builder.CloseElement();

        builder.AddMarkupContent(16, "<p class=\"risk-v2-score-note\">Scores and ratings are calculated automatically from Probability x Impact. Users choose the assessment descriptors; the resulting severity cannot be edited directly.</p>");
        builder.CloseRegion();
    }

    /// <summary>
    /// Renders one assessment card: a header with the score, its CSS class and its rating text,
    /// followed by probability and impact selects built from ProbabilityOptions and ImpactOptions.
    /// </summary>
    private void AddAssessmentCard(RenderTreeBuilder builder, int sequence, string title, int score,
        int probability, EventCallback<int> probabilityChanged, Expression<Func<int>> probabilityExpression,
        int impact, EventCallback<int> impactChanged, Expression<Func<int>> impactExpression)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "risk-v2-assessment-card");
        builder.OpenElement(2, "header");
        builder.OpenElement(3, "strong");
        builder.AddContent(4, title);
        builder.CloseElement();
        builder.OpenElement(5, "span");
        // ScoreClass picks the colour band for the score. The rating text next to it comes
        // separately from ProjectRiskService.Rating.
        builder.AddAttribute(6, "class", "risk-score " + ScoreClass(score));
        builder.AddContent(7, score);
        builder.AddContent(8, " - ");
        builder.AddContent(9, ProjectRiskService.Rating(score));
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(10, "label");
        builder.AddContent(11, "Probability");
        AddBoundInput<InputSelect<int>, int>(builder, 12, probability, probabilityChanged, probabilityExpression, childContent: LabelledOptions<int>(ProbabilityOptions));
        builder.CloseElement();
        builder.OpenElement(13, "label");
        builder.AddContent(14, "Impact");
        AddBoundInput<InputSelect<int>, int>(builder, 15, impact, impactChanged, impactExpression, childContent: LabelledOptions<int>(ImpactOptions));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Response tab. It holds the free-text treatment and contingency plans and a read-only summary
    /// comparing the residual and target scores.
    /// </summary>
    private void AddResponseSection(RenderTreeBuilder builder, int sequence)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "risk-v2-response-grid");
        builder.OpenElement(2, "label");
        builder.AddContent(3, "Treatment plan");
        AddBoundInput<InputTextArea, string>(builder, 4, form.TreatmentPlan, BindValue<string>(value => form.TreatmentPlan = value), () => form.TreatmentPlan, placeholder: "Controls, mitigation measures and accountable delivery approach");
        builder.CloseElement();
        builder.OpenElement(5, "label");
        builder.AddContent(6, "Contingency plan");
        AddBoundInput<InputTextArea, string>(builder, 7, form.ContingencyPlan, BindValue<string>(value => form.ContingencyPlan = value), () => form.ContingencyPlan, placeholder: "Trigger and fallback response if the risk occurs");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "risk-v2-response-summary");
        builder.OpenElement(10, "article");
        builder.AddMarkupContent(11, "<span>Current residual</span>");
        builder.OpenElement(12, "strong");
        builder.AddContent(13, form.ResidualScore);
        builder.AddContent(14, " - ");
        builder.AddContent(15, ProjectRiskService.Rating(form.ResidualScore));
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(16, "article");
        builder.AddMarkupContent(17, "<span>Target</span>");
        builder.OpenElement(18, "strong");
        builder.AddContent(19, form.TargetScore);
        builder.AddContent(20, " - ");
        builder.AddContent(21, ProjectRiskService.Rating(form.TargetScore));
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(22, "article");
        builder.AddMarkupContent(23, "<span>Expected reduction</span>");
        builder.OpenElement(24, "strong");
        // Clamped at zero. For example, residual 12 and target 4 shows 8 points, while residual 4
        // and target 6 shows 0 instead of -2.
        builder.AddContent(25, Math.Max(0, form.ResidualScore - form.TargetScore));
        builder.AddContent(26, " points");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Bare score badge used in the header flow. It has the same CSS class logic as the assessment
    /// card but no rating text.
    /// </summary>
    private void AddScoreBadge(RenderTreeBuilder builder, int sequence, int score)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "span");
        builder.AddAttribute(1, "class", "risk-score " + ScoreClass(score));
        builder.AddContent(2, score);
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// A tab button gets the "active" class only when its key matches detailSection. Clicking it
    /// sets detailSection through an EventCallback on this component, which triggers the re-render
    /// that swaps the section.
    /// </summary>
    private void AddSectionTab(RenderTreeBuilder builder, int sequence, string section, string label)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "button");
        builder.AddAttribute(1, "type", "button");
        builder.AddAttribute(2, "class", detailSection == section ? "active" : null);
        builder.AddAttribute(3, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => detailSection = section));
        builder.AddContent(4, label);
        builder.CloseElement();
        builder.CloseRegion();
    }

    private EventCallback<TValue> BindValue<TValue>(Action<TValue> setter) =>
        EventCallback.Factory.Create<TValue>(this, setter);

    /// <summary>
    /// Supplies the Value, ValueChanged and ValueExpression parameters that Blazor input components
    /// require; ValueExpression identifies the field for EditContext validation. Optional
    /// parameters are added only when given, and each keeps a fixed sequence slot (1 to 7), so
    /// leaving one out never shifts the numbers of the others.
    /// </summary>
    private static void AddBoundInput<TComponent, TValue>(RenderTreeBuilder builder, int sequence, TValue value,
        EventCallback<TValue> valueChanged, Expression<Func<TValue>> valueExpression,
        string? placeholder = null, string? rows = null, bool? readOnly = null, RenderFragment? childContent = null)
        where TComponent : IComponent
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<TComponent>(0);
        if (rows is not null)
        {
            // rows, placeholder and readonly are not declared parameters of the input components.
            // They end up in the captured unmatched attributes and are written onto the rendered
            // element.
            builder.AddComponentParameter(1, "rows", rows);
        }
        if (placeholder is not null)
        {
            builder.AddComponentParameter(2, "placeholder", placeholder);
        }
        if (readOnly is not null)
        {
            // readOnly false is still passed on, but Blazor leaves a false boolean attribute off
            // the element, so the input stays editable.
            builder.AddComponentParameter(3, "readonly", readOnly.Value);
        }
        builder.AddComponentParameter(4, "Value", value);
        builder.AddComponentParameter(5, "ValueChanged", valueChanged);
        builder.AddComponentParameter(6, "ValueExpression", valueExpression);
        if (childContent is not null)
        {
            builder.AddComponentParameter(7, "ChildContent", childContent);
        }
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// For must point at the same member as the input's ValueExpression. Otherwise the message
    /// would look up a different field and show nothing for the input.
    /// </summary>
    private static void AddValidationMessage<TValue>(RenderTreeBuilder builder, int sequence, Expression<Func<TValue>> field)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<ValidationMessage<TValue>>(0);
        builder.AddComponentParameter(1, "For", field);
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// One option per value, with the same value used for the option's value and text. Each
    /// iteration reuses sequences 0 to 2 inside the fragment.
    /// </summary>
    private static RenderFragment ValueOptions<TValue>(IEnumerable<TValue> values) => builder =>
    {
        foreach (var value in values)
        {
            builder.OpenElement(0, "option");
            builder.AddAttribute(1, "value", value);
            builder.AddContent(2, value);
            builder.CloseElement();
        }
    };

    /// <summary>
    /// Like ValueOptions, except the visible text is the supplied label while the option value
    /// stays the underlying value. The exposure source and the probability and impact selects use
    /// this.
    /// </summary>
    private static RenderFragment LabelledOptions<TValue>(IEnumerable<(TValue Value, string Label)> options) => builder =>
    {
        foreach (var (value, label) in options)
        {
            builder.OpenElement(0, "option");
            builder.AddAttribute(1, "value", value);
            builder.AddContent(2, label);
            builder.CloseElement();
        }
    };
}
