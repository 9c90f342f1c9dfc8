/*
 * Builds an admin-only licence page by hand on a Blazor render tree. On initialization it loads a
 * licence status snapshot from the licence service and copies its values into editable form
 * fields, then renders a summary, an optional activation form and a feature table. The activation
 * form shows only while the commercial authority state is NotConfigured. Saving sends those
 * fields, together with the signed-in user's id and name, as an activation request; a failure
 * shows the service's error, and a success shows a message and reloads the snapshot, which also
 * resets the form. Each render helper wraps its output in a region, so its child sequence numbers
 * can start again at zero.
 */
using FacadePM.Application.Admin;
using FacadePM.Domain.Enums;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using System.Globalization;
using System.Linq.Expressions;
using System.Security.Claims;

namespace FacadePM.Web.Components.Pages;

/// <summary>
/// Access needs the "AdminOnly" authorization policy, and the page is served at /admin/licence.
/// </summary>
[Authorize(Policy = "AdminOnly")]
[Route("/admin/licence")]
public class AdminLicence : ComponentBase
{
    [Inject]
    private AuthenticationStateProvider AuthenticationStateProvider { get; set; } = default!;

    [Inject]
    private ApplicationLicenceService LicenceService { get; set; } = default!;

    /// <summary>
    /// Stays null until LoadAsync finishes, and BuildRenderTree shows only a loading placeholder
    /// while it is null.
    /// </summary>
    private LicenceStatusSnapshot? snapshot;
    /// <summary>
    /// These form fields are filled from the snapshot by LoadAsync, changed by the inputs in
    /// BuildActivationForm, and read by SaveAsync to build the activation request.
    /// </summary>
    private DateTime? expiresDate;
    private DateTime? renewalDueDate;
    private int? maxUsers;
    private int? maxActiveProjects;
    private DateTime? supportExpiresDate;
    private string customerName = string.Empty;
    private LicenceEdition edition = LicenceEdition.EnterpriseServer;
    private string supportPlan = string.Empty;
    /// <summary>
    /// LoadAsync clears this on every load, so the form never shows a stored activation code.
    /// </summary>
    private string activationCode = string.Empty;
    private string notes = string.Empty;
    /// <summary>
    /// SaveAsync clears both message and error at its start, and each save then sets at most one of
    /// them.
    /// </summary>
    private string? message;
    private string? error;

    /// <summary>
    /// Builds, in order: the title, static notices, any message or error, the loading placeholder
    /// or licence summary, the activation form when allowed, and the feature table.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(0, "Licence")));
        builder.CloseComponent();
        builder.AddMarkupContent(2, "<header class=\"page-header\"><div><h1>Licence</h1>\n        <p>Review verified ZenvaRia authority or the legacy local trial/licence fallback.</p></div></header>");
        builder.AddMarkupContent(3, "<p class=\"warning-state\">Roles and commercial entitlements are evaluated separately. Expiry or suspension does not block licence recovery, backup/restore preparation, safe maintenance, support diagnostics, or customer data ownership.</p>");

        if (!string.IsNullOrWhiteSpace(message))
        {
            builder.OpenElement(4, "p");
            builder.AddAttribute(5, "class", "success-message");
            builder.AddContent(6, message);
            builder.CloseElement();
        }

        if (!string.IsNullOrWhiteSpace(error))
        {
            builder.OpenElement(7, "p");
            builder.AddAttribute(8, "class", "error-state");
            builder.AddContent(9, error);
            builder.CloseElement();
        }

        // The early return keeps the helpers below from running before a snapshot exists.
        if (snapshot is null)
        {
            builder.AddMarkupContent(10, "<p class=\"empty-state\">Loading licence...</p>");
            return;
        }

        // Sequences 11–13 are regions, so the helpers' own numbering (which starts at 0) cannot
        // clash with this method's sequence numbers.
        builder.OpenRegion(11);
        BuildCurrentLicence(builder, snapshot);
        builder.CloseRegion();

        // The activation form renders only in this state, so it is hidden once commercial
        // authority is configured.
        if (snapshot.CommercialAuthorityState == CommercialAuthorityState.NotConfigured)
        {
            builder.OpenRegion(12);
            BuildActivationForm(builder);
            builder.CloseRegion();
        }

        builder.OpenRegion(13);
        BuildFeatureTable(builder, snapshot);
        builder.CloseRegion();
    }

    /// <summary>
    /// Builds the summary panel from the snapshot: conditional warnings first, then a metric grid,
    /// then a detail list. It reads only the snapshot and not the form fields.
    /// </summary>
    private static void BuildCurrentLicence(RenderTreeBuilder builder, LicenceStatusSnapshot value)
    {
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "summary-panel");
        builder.AddMarkupContent(2, "<h2>Current licence</h2>");

        if (value.IsExpired)
        {
            builder.AddMarkupContent(3, "<p class=\"warning-state\">Licensed business features are restricted. Licence recovery, backup/restore preparation, safe maintenance, support diagnostics, and data export remain available.</p>");
        }

        // One warning covers both limits; it appears if either the user limit or the
        // active-project limit is exceeded.
        if (value.UserLimitExceeded || value.ActiveProjectLimitExceeded)
        {
            builder.AddMarkupContent(4, "<p class=\"warning-state\">One or more stored licence limits are exceeded. This foundation reports limits only and does not aggressively lock users or projects.</p>");
        }

        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "metric-grid");
        AddMetric(builder, 7, "Status", value.EffectiveStatus);
        AddMetric(builder, 8, "Commercial authority", value.CommercialAuthorityState);
        // When authority is not configured the stored edition is the one in effect; otherwise it
        // is labelled as the legacy fallback edition.
        AddMetric(
            builder,
            9,
            value.CommercialAuthorityState == CommercialAuthorityState.NotConfigured ? "Edition" : "Legacy fallback edition",
            value.Edition);
        AddMetric(builder, 10, "Deployment", value.DeploymentType);
        AddMetric(builder, 11, "Source", value.Source);
        AddMetric(builder, 12, "Users", FormatLimit(value.CurrentUsers, value.MaxUsers));
        AddMetric(builder, 13, "Active projects", FormatLimit(value.CurrentActiveProjects, value.MaxActiveProjects));
        builder.CloseElement();

        builder.OpenElement(14, "ul");
        builder.AddAttribute(15, "class", "tree-list");
        AddTreeItem(builder, 16, "Authority detail", value.CommercialAuthorityStatusText);
        AddTreeItem(builder, 17, "Authority / licence version", FormatAuthorityVersions(value));
        // The authority expiry is a nullable offset value, so it is converted to its UTC DateTime
        // before formatting.
        AddTreeItem(builder, 18, "Authority expires", FormatDate(value.CommercialAuthorityExpiresAt?.UtcDateTime));
        AddTreeItem(builder, 19, "Customer", value.CustomerName);
        // Each end of the trial is formatted on its own, so a missing end shows as "-" (for
        // example "- to -" when neither is stored).
        AddTreeItem(builder, 20, "Trial period", $"{FormatDate(value.TrialStartedAtUtc)} to {FormatDate(value.TrialEndsAtUtc)}");
        AddTreeItem(builder, 21, "Activated", FormatDate(value.ActivatedAtUtc));
        AddTreeItem(builder, 22, "Expires", FormatDate(value.ExpiresAtUtc));
        AddTreeItem(builder, 23, "Renewal due", FormatDate(value.RenewalDueAtUtc));
        // A missing plan and a missing support expiry give "- until -".
        AddTreeItem(builder, 24, "Support", $"{value.SupportPlan ?? "-"} until {FormatDate(value.SupportExpiresAtUtc)}");
        AddTreeItem(builder, 25, "Activation reference", value.ActivationReference ?? "-");
        AddTreeItem(builder, 26, "Notes", value.Notes ?? "-");
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// Builds the legacy local activation form. Every input writes straight into a component field,
    /// and nothing is saved until the button runs SaveAsync.
    /// </summary>
    private void BuildActivationForm(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "summary-panel");
        builder.AddMarkupContent(2, "<h2>Legacy local activation / update</h2>");
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "form-panel");

        AddTextInput(builder, 5, "Customer name", customerName, value => customerName = value);

        // The edition select is built inline inside its own region because no helper handles
        // InputSelect.
        builder.OpenRegion(6);
        builder.OpenElement(0, "label");
        builder.AddContent(1, "Edition");
        builder.OpenComponent<InputSelect<LicenceEdition>>(2);
        builder.AddAttribute(3, "Value", edition);
        builder.AddAttribute(4, "ValueChanged", EventCallback.Factory.Create<LicenceEdition>(this, value => edition = value));
        // The expression names the edition field bound by the InputSelect component.
        builder.AddAttribute(5, "ValueExpression", (Expression<Func<LicenceEdition>>)(() => edition));
        builder.AddAttribute(6, "ChildContent", (RenderFragment)BuildEditionOptions);
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseRegion();

        AddDateInput(builder, 7, "Expires", expiresDate, value => expiresDate = value, () => expiresDate);
        AddDateInput(builder, 8, "Renewal due", renewalDueDate, value => renewalDueDate = value, () => renewalDueDate);
        AddNumberInput(builder, 9, "Max users", maxUsers, value => maxUsers = value);
        AddNumberInput(builder, 10, "Max active projects", maxActiveProjects, value => maxActiveProjects = value);
        AddTextInput(builder, 11, "Support plan", supportPlan, value => supportPlan = value);
        AddDateInput(builder, 12, "Support expires", supportExpiresDate, value => supportExpiresDate = value, () => supportExpiresDate);
        // A password-type input masks the activation code on screen.
        AddTextInput(builder, 13, "Activation/reference code", activationCode, value => activationCode = value, type: "password", cssClass: "full");
        AddTextInput(builder, 14, "Notes", notes, value => notes = value, element: "textarea", cssClass: "full");

        builder.OpenElement(15, "div");
        builder.AddAttribute(16, "class", "form-actions");
        builder.OpenElement(17, "button");
        builder.AddAttribute(18, "type", "button");
        // The button is type "button" so it does not submit a form; its click runs SaveAsync
        // through an EventCallback bound to this component.
        builder.AddAttribute(19, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, new Func<Task>(SaveAsync)));
        builder.AddContent(20, "Save local licence");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Emits one option per LicenceEdition member. The enum value is used as both the option value
    /// and its text, and sequence numbers repeat on each pass, as render-tree loops expect.
    /// </summary>
    private static void BuildEditionOptions(RenderTreeBuilder options)
    {
        foreach (var option in Enum.GetValues<LicenceEdition>())
        {
            options.OpenElement(0, "option");
            options.AddAttribute(1, "value", (object)option);
            options.AddContent(2, (object)option);
            options.CloseElement();
        }
    }

    /// <summary>
    /// Builds one table row per snapshot feature. All rows reuse the same sequence numbers, 7–15.
    /// </summary>
    private static void BuildFeatureTable(RenderTreeBuilder builder, LicenceStatusSnapshot value)
    {
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "summary-panel");
        builder.AddMarkupContent(2, "<h2>Effective feature entitlements</h2>");
        builder.OpenElement(3, "table");
        builder.AddAttribute(4, "class", "data-table");
        builder.AddMarkupContent(5, "<thead><tr><th>Feature key</th><th>Enabled</th><th>Source</th><th>Notes</th></tr></thead>");
        builder.OpenElement(6, "tbody");

        foreach (var feature in value.Features)
        {
            builder.OpenElement(7, "tr");
            builder.OpenElement(8, "td");
            builder.AddContent(9, feature.FeatureKey);
            builder.CloseElement();
            builder.OpenElement(10, "td");
            // The boolean is shown as "Yes" or "No" and not as True or False.
            builder.AddContent(11, feature.IsEnabled ? "Yes" : "No");
            builder.CloseElement();
            builder.OpenElement(12, "td");
            builder.AddContent(13, feature.Source);
            builder.CloseElement();
            builder.OpenElement(14, "td");
            builder.AddContent(15, feature.Notes ?? "-");
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// The value is typed as object, so enum states, editions and preformatted strings can all go
    /// through this one helper.
    /// </summary>
    private static void AddMetric(RenderTreeBuilder builder, int sequence, string label, object? value)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "metric");
        builder.OpenElement(2, "span");
        builder.AddContent(3, label);
        builder.CloseElement();
        builder.OpenElement(4, "strong");
        builder.AddContent(5, value);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    private static void AddTreeItem(RenderTreeBuilder builder, int sequence, string label, string? text)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "li");
        builder.OpenElement(1, "strong");
        builder.AddContent(2, label);
        builder.CloseElement();
        builder.OpenElement(3, "span");
        builder.AddContent(4, text);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Does manual two-way binding: the value attribute gets the current text, an onchange binder
    /// calls the setter, and SetUpdatesAttributeName tells the renderer that the browser changes
    /// "value". Fields update on change and not on each keystroke. The element parameter lets the
    /// same helper render a textarea, and any CSS class goes on the label.
    /// </summary>
    private void AddTextInput(
        RenderTreeBuilder builder,
        int sequence,
        string label,
        string value,
        Action<string> setter,
        string element = "input",
        string? type = null,
        string? cssClass = null)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "label");
        if (cssClass is not null)
        {
            builder.AddAttribute(1, "class", cssClass);
        }

        builder.AddContent(2, label);
        builder.OpenElement(3, element);
        if (type is not null)
        {
            builder.AddAttribute(4, "type", type);
        }

        builder.AddAttribute(5, "value", BindConverter.FormatValue(value));
        builder.AddAttribute(6, "onchange", EventCallback.Factory.CreateBinder(this, setter, value));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Formats and parses with the invariant culture, so input is read the same way under any
    /// server culture. The min of 1 is only a browser hint and is not checked here.
    /// </summary>
    private void AddNumberInput(RenderTreeBuilder builder, int sequence, string label, int? value, Action<int?> setter)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "label");
        builder.AddContent(1, label);
        builder.OpenElement(2, "input");
        builder.AddAttribute(3, "type", "number");
        builder.AddAttribute(4, "min", "1");
        builder.AddAttribute(5, "value", BindConverter.FormatValue(value, CultureInfo.InvariantCulture));
        builder.AddAttribute(6, "onchange", EventCallback.Factory.CreateBinder(this, setter, value, CultureInfo.InvariantCulture));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Wraps InputDate for a nullable DateTime. Each caller passes its own expression because each
    /// call binds a different field.
    /// </summary>
    private void AddDateInput(
        RenderTreeBuilder builder,
        int sequence,
        string label,
        DateTime? value,
        Action<DateTime?> setter,
        Expression<Func<DateTime?>> expression)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "label");
        builder.AddContent(1, label);
        builder.OpenComponent<InputDate<DateTime?>>(2);
        builder.AddAttribute(3, "Value", value);
        builder.AddAttribute(4, "ValueChanged", EventCallback.Factory.Create<DateTime?>(this, setter));
        builder.AddAttribute(5, "ValueExpression", expression);
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseRegion();
    }

    protected override async Task OnInitializedAsync()
    {
        await LoadAsync();
    }

    /// <summary>
    /// Overwrites every form field from a fresh snapshot, so it also throws away any edits not yet
    /// saved.
    /// </summary>
    private async Task LoadAsync()
    {
        snapshot = await LicenceService.GetCurrentLicenceAsync();
        customerName = snapshot.CustomerName;
        // A Trial edition is shown in the form as EnterpriseServer, so the edition select never
        // starts on Trial.
        edition = snapshot.Edition == LicenceEdition.Trial ? LicenceEdition.EnterpriseServer : snapshot.Edition;
        expiresDate = snapshot.ExpiresAtUtc;
        renewalDueDate = snapshot.RenewalDueAtUtc;
        maxUsers = snapshot.MaxUsers;
        maxActiveProjects = snapshot.MaxActiveProjects;
        // Null plan and notes become empty strings, because the text inputs bind to non-null
        // strings.
        supportPlan = snapshot.SupportPlan ?? string.Empty;
        supportExpiresDate = snapshot.SupportExpiresAtUtc;
        notes = snapshot.Notes ?? string.Empty;
        activationCode = string.Empty;
    }

    /// <summary>
    /// Runs the save: clear old feedback, find the actor, send the request, then show an error or
    /// reload.
    /// </summary>
    private async Task SaveAsync()
    {
        error = null;
        message = null;
        var actor = await GetActorAsync();
        var result = await LicenceService.ActivateLocalLicenceAsync(new LicenceActivationRequest(
            customerName,
            edition,
            expiresDate,
            renewalDueDate,
            maxUsers,
            maxActiveProjects,
            supportPlan,
            supportExpiresDate,
            activationCode,
            notes,
            actor.UserId,
            actor.DisplayName));

        if (!result.Succeeded)
        {
            error = result.ErrorMessage;
            // On failure the form keeps the user's entries, because LoadAsync is not called.
            return;
        }

        message = "Local licence saved.";
        // Reloading refreshes the summary and resets the form, including clearing the activation
        // code. The success message set just before stays visible.
        await LoadAsync();
    }

    /// <summary>
    /// Reads the current principal. A NameIdentifier claim that is missing or not numeric gives a
    /// null user id, and the display name comes from the identity name, which may also be null.
    /// </summary>
    private async Task<(int? UserId, string? DisplayName)> GetActorAsync()
    {
        var state = await AuthenticationStateProvider.GetAuthenticationStateAsync();
        var user = state.User;
        int? userId = int.TryParse(user.FindFirstValue(ClaimTypes.NameIdentifier), out var parsed)
            ? parsed
            : null;
        return (userId, user.Identity?.Name);
    }

    private static string FormatDate(DateTime? value)
    {
        // The "u" pattern prints year-month-day and hour:minute:second followed by Z. A null date
        // gives "-".
        return value?.ToString("u") ?? "-";
    }

    private static string FormatLimit(int? current, int? max)
    {
        // Current 3 with max 10 gives "3 / 10"; a null current with no max gives "0 / unlimited".
        return max.HasValue ? $"{current ?? 0} / {max.Value}" : $"{current ?? 0} / unlimited";
    }

    private static string FormatAuthorityVersions(LicenceStatusSnapshot value)
    {
        // If the authority version is 2 and the licence version is 5, this shows "2 / 5". With no
        // authority version, it shows "Legacy local mode".
        return value.CommercialAuthorityVersion.HasValue
            ? $"{value.CommercialAuthorityVersion} / {value.CommercialLicenceVersion}"
            : "Legacy local mode";
    }
}
