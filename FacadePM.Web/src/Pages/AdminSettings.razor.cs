/*
 * Renders an admin-only form for installation settings and saves them back through
 * ApplicationSettingsService. On first initialization the page loads a settings snapshot into
 * private fields. The hand-built render tree binds those fields to inputs so that each change
 * event writes the field back. Saving sends every field as a name/value string pair, tagged with
 * the signed-in user's id and name. It then reloads the snapshot so the form shows what the
 * service returned. The fields are the only state, and three paths touch them: the change binders,
 * LoadAsync and SaveAsync.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Authorization;
using System.Globalization;
using System.Security.Claims;
using FacadePM.Application.Admin;

namespace FacadePM.Web.Components.Pages;

[Authorize(Policy = "AdminOnly")]
[Route("/admin/settings")]
public class AdminSettings : ComponentBase
{
    /// <summary>
    /// The framework sets [Inject] properties before any lifecycle method runs, so the null!
    /// initializer only silences the nullable warning and is never observed as null.
    /// </summary>
    [Inject]
    private AuthenticationStateProvider AuthenticationStateProvider { get; set; } = null!;

    [Inject]
    private ApplicationSettingsService SettingsService { get; set; } = null!;

    /// <summary>
    /// These fields are the form's working copy. They start empty or zero, and Blazor can render
    /// once with those defaults while LoadAsync is still awaiting the snapshot.
    /// </summary>
    private string companyName = string.Empty;
    private string applicationDisplayName = string.Empty;
    private string supportContactName = string.Empty;
    private string supportContactEmail = string.Empty;
    private string localInstallModeNotice = string.Empty;
    private bool requireDefaultAdminPasswordChange;
    private int minimumPasswordLength;
    private int sessionTimeoutMinutes;
    private bool allowDevelopmentAdminSeed;
    private string backupFolderPath = string.Empty;
    private int backupRetentionCount;
    private bool requirePreRestoreBackup;
    /// <summary>
    /// restoreMode is shown read-only and never written by a binder. SaveAsync still sends it,
    /// carrying whatever value the last load produced.
    /// </summary>
    private string restoreMode = string.Empty;
    /// <summary>
    /// message stays null until a save finishes. After that it is never cleared for the life of
    /// this component instance.
    /// </summary>
    private string? message;

    /// <summary>
    /// The render tree is built by hand, so each sequence number must be a fixed literal that is
    /// unique within its frame list. Use new numbers for added elements rather than computing or
    /// reusing them, or the diff will mismatch frames between renders.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        // The title fragment is a separate builder, so its sequence numbers only need to be unique
        // inside that lambda.
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(titleBuilder => titleBuilder.AddContent(2, "Admin Settings")));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\n\n");
        builder.AddMarkupContent(4, "<header class=\"page-header\"><div><h1>Admin settings</h1>\n        <p>Manage local installation identity, support contact, and password policy settings.</p></div></header>");

        // The paragraph exists only in renders where message holds non-whitespace text. Its fixed
        // sequence numbers 5 to 7 let the diff insert or drop it cleanly.
        if (!string.IsNullOrWhiteSpace(message))
        {
            builder.OpenElement(5, "p");
            builder.AddAttribute(6, "class", "success-message");
            builder.AddContent(7, message);
            builder.CloseElement();
        }

        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "form-panel");

        builder.OpenElement(10, "label");
        builder.AddMarkupContent(11, "\n        Company name\n        ");
        builder.OpenElement(12, "input");
        // This is the pattern every bound input uses. FormatValue renders the field, and the
        // binder parses the changed text and assigns the field, which triggers a re-render.
        // SetUpdatesAttributeName names the attribute that the event updates, so the renderer
        // keeps the browser's value in sync.
        builder.AddAttribute(13, "value", BindConverter.FormatValue(companyName));
        builder.AddAttribute(14, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => companyName = value, companyName));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(15, "\n    ");

        builder.OpenElement(16, "label");
        builder.AddMarkupContent(17, "\n        Application display name\n        ");
        builder.OpenElement(18, "input");
        builder.AddAttribute(19, "value", BindConverter.FormatValue(applicationDisplayName));
        builder.AddAttribute(20, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => applicationDisplayName = value, applicationDisplayName));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(21, "\n    ");

        builder.OpenElement(22, "label");
        builder.AddMarkupContent(23, "\n        Support contact name\n        ");
        builder.OpenElement(24, "input");
        builder.AddAttribute(25, "value", BindConverter.FormatValue(supportContactName));
        builder.AddAttribute(26, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => supportContactName = value, supportContactName));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(27, "\n    ");

        builder.OpenElement(28, "label");
        builder.AddMarkupContent(29, "\n        Support contact email\n        ");
        builder.OpenElement(30, "input");
        builder.AddAttribute(31, "type", "email");
        builder.AddAttribute(32, "value", BindConverter.FormatValue(supportContactEmail));
        builder.AddAttribute(33, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => supportContactEmail = value, supportContactEmail));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(34, "\n    ");

        builder.OpenElement(35, "label");
        builder.AddAttribute(36, "class", "full");
        builder.AddMarkupContent(37, "\n        Local install notice\n        ");
        builder.OpenElement(38, "textarea");
        builder.AddAttribute(39, "value", BindConverter.FormatValue(localInstallModeNotice));
        builder.AddAttribute(40, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => localInstallModeNotice = value, localInstallModeNotice));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(41, "\n    ");

        builder.OpenElement(42, "label");
        builder.AddMarkupContent(43, "\n        Minimum password length\n        ");
        builder.OpenElement(44, "input");
        builder.AddAttribute(45, "type", "number");
        // min and max only constrain the browser's number input. The int binder assigns any value
        // that parses as an integer.
        builder.AddAttribute(46, "min", "6");
        builder.AddAttribute(47, "max", "128");
        // Invariant culture makes formatting and parsing of the number the same on every server
        // culture. For example, 12 renders as "12" and "12" parses back to 12.
        builder.AddAttribute(48, "value", BindConverter.FormatValue(minimumPasswordLength, CultureInfo.InvariantCulture));
        builder.AddAttribute(49, "onchange", EventCallback.Factory.CreateBinder(this, (int value) => minimumPasswordLength = value, minimumPasswordLength, CultureInfo.InvariantCulture));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(50, "\n    ");

        builder.OpenElement(51, "label");
        builder.AddMarkupContent(52, "\n        Session timeout minutes\n        ");
        builder.OpenElement(53, "input");
        builder.AddAttribute(54, "type", "number");
        builder.AddAttribute(55, "min", "5");
        builder.AddAttribute(56, "max", "1440");
        builder.AddAttribute(57, "value", BindConverter.FormatValue(sessionTimeoutMinutes, CultureInfo.InvariantCulture));
        builder.AddAttribute(58, "onchange", EventCallback.Factory.CreateBinder(this, (int value) => sessionTimeoutMinutes = value, sessionTimeoutMinutes, CultureInfo.InvariantCulture));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(59, "\n    ");

        builder.OpenElement(60, "label");
        builder.AddAttribute(61, "class", "checkbox full");
        builder.OpenElement(62, "input");
        builder.AddAttribute(63, "type", "checkbox");
        // Checkboxes bind through the checked attribute, so SetUpdatesAttributeName below names
        // "checked" rather than "value".
        builder.AddAttribute(64, "checked", BindConverter.FormatValue(requireDefaultAdminPasswordChange));
        builder.AddAttribute(65, "onchange", EventCallback.Factory.CreateBinder(this, (bool value) => requireDefaultAdminPasswordChange = value, requireDefaultAdminPasswordChange));
        builder.SetUpdatesAttributeName("checked");
        builder.CloseElement();
        builder.AddMarkupContent(66, "\n        Require seeded admin password change\n    ");
        builder.CloseElement();
        builder.AddMarkupContent(67, "\n    ");

        builder.OpenElement(68, "label");
        builder.AddAttribute(69, "class", "checkbox full");
        builder.OpenElement(70, "input");
        builder.AddAttribute(71, "type", "checkbox");
        builder.AddAttribute(72, "checked", BindConverter.FormatValue(allowDevelopmentAdminSeed));
        builder.AddAttribute(73, "onchange", EventCallback.Factory.CreateBinder(this, (bool value) => allowDevelopmentAdminSeed = value, allowDevelopmentAdminSeed));
        builder.SetUpdatesAttributeName("checked");
        builder.CloseElement();
        builder.AddMarkupContent(74, "\n        Allow development admin seed\n    ");
        builder.CloseElement();
        builder.AddMarkupContent(75, "\n    ");

        builder.OpenElement(76, "label");
        builder.AddAttribute(77, "class", "full");
        builder.AddMarkupContent(78, "\n        Backup folder path\n        ");
        builder.OpenElement(79, "input");
        builder.AddAttribute(80, "value", BindConverter.FormatValue(backupFolderPath));
        builder.AddAttribute(81, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => backupFolderPath = value, backupFolderPath));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(82, "\n    ");

        builder.OpenElement(83, "label");
        builder.AddMarkupContent(84, "\n        Backup retention count\n        ");
        builder.OpenElement(85, "input");
        builder.AddAttribute(86, "type", "number");
        builder.AddAttribute(87, "min", "1");
        builder.AddAttribute(88, "max", "500");
        builder.AddAttribute(89, "value", BindConverter.FormatValue(backupRetentionCount, CultureInfo.InvariantCulture));
        builder.AddAttribute(90, "onchange", EventCallback.Factory.CreateBinder(this, (int value) => backupRetentionCount = value, backupRetentionCount, CultureInfo.InvariantCulture));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(91, "\n    ");

        builder.OpenElement(92, "label");
        builder.AddMarkupContent(93, "\n        Restore mode\n        ");
        builder.OpenElement(94, "input");
        // The value is written raw, without a binder, and the input is marked readonly, so edits
        // in the browser never reach restoreMode.
        builder.AddAttribute(95, "value", restoreMode);
        builder.AddAttribute(96, "readonly");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(97, "\n    ");

        builder.OpenElement(98, "label");
        builder.AddAttribute(99, "class", "checkbox full");
        builder.OpenElement(100, "input");
        builder.AddAttribute(101, "type", "checkbox");
        builder.AddAttribute(102, "checked", BindConverter.FormatValue(requirePreRestoreBackup));
        builder.AddAttribute(103, "onchange", EventCallback.Factory.CreateBinder(this, (bool value) => requirePreRestoreBackup = value, requirePreRestoreBackup));
        builder.SetUpdatesAttributeName("checked");
        builder.CloseElement();
        builder.AddMarkupContent(104, "\n        Require pre-restore safety backup\n    ");
        builder.CloseElement();
        builder.AddMarkupContent(105, "\n    ");

        builder.OpenElement(106, "div");
        builder.AddAttribute(107, "class", "form-actions");
        builder.OpenElement(108, "button");
        builder.AddAttribute(109, "type", "button");
        // SaveAsync returns a Task, so the event callback awaits it and then re-renders. This is
        // how the success message and the reloaded values appear.
        builder.AddAttribute(110, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveAsync));
        builder.AddContent(111, "Save settings");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// Initialization runs once per component instance, so the snapshot is fetched on navigation to
    /// the page and again only after each save.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        await LoadAsync();
    }

    private async Task LoadAsync()
    {
        // Each snapshot property is copied into its matching field. A new setting needs a field
        // here, an input in BuildRenderTree and an entry in SaveAsync's update list.
        var snapshot = await SettingsService.GetSnapshotAsync();

        companyName = snapshot.CompanyName;
        applicationDisplayName = snapshot.ApplicationDisplayName;
        supportContactName = snapshot.SupportContactName;
        supportContactEmail = snapshot.SupportContactEmail;
        localInstallModeNotice = snapshot.LocalInstallModeNotice;
        requireDefaultAdminPasswordChange = snapshot.RequireDefaultAdminPasswordChange;
        minimumPasswordLength = snapshot.MinimumPasswordLength;
        sessionTimeoutMinutes = snapshot.SessionTimeoutMinutes;
        allowDevelopmentAdminSeed = snapshot.AllowDevelopmentAdminSeed;
        backupFolderPath = snapshot.BackupFolderPath;
        backupRetentionCount = snapshot.BackupRetentionCount;
        requirePreRestoreBackup = snapshot.RequirePreRestoreBackup;
        restoreMode = snapshot.RestoreMode;
    }

    private async Task SaveAsync()
    {
        // The actor is resolved before the update so the user id and name can be passed along with
        // the changes.
        var actor = await GetActorAsync();

        // All thirteen settings are sent on every save, changed or not, each as a key string and a
        // string value. Booleans are lowercased, so true.ToString() gives "True" and is sent as
        // "true". Integers are sent in their ToString() form, so 8 is sent as "8".
        await SettingsService.UpdateAsync(
            new[]
            {
                new ApplicationSettingUpdate("CompanyName", companyName),
                new ApplicationSettingUpdate("ApplicationDisplayName", applicationDisplayName),
                new ApplicationSettingUpdate("SupportContactName", supportContactName),
                new ApplicationSettingUpdate("SupportContactEmail", supportContactEmail),
                new ApplicationSettingUpdate("LocalInstallModeNotice", localInstallModeNotice),
                new ApplicationSettingUpdate("RequireDefaultAdminPasswordChange", requireDefaultAdminPasswordChange.ToString().ToLowerInvariant()),
                new ApplicationSettingUpdate("MinimumPasswordLength", minimumPasswordLength.ToString()),
                new ApplicationSettingUpdate("SessionTimeoutMinutes", sessionTimeoutMinutes.ToString()),
                new ApplicationSettingUpdate("AllowDevelopmentAdminSeed", allowDevelopmentAdminSeed.ToString().ToLowerInvariant()),
                new ApplicationSettingUpdate("BackupFolderPath", backupFolderPath),
                new ApplicationSettingUpdate("BackupRetentionCount", backupRetentionCount.ToString()),
                new ApplicationSettingUpdate("RequirePreRestoreBackup", requirePreRestoreBackup.ToString().ToLowerInvariant()),
                new ApplicationSettingUpdate("RestoreMode", restoreMode)
            },
            actor.UserId,
            actor.Username);

        // The message is set only after UpdateAsync returns. If the update throws, neither the
        // message nor the reload happens.
        message = "Settings saved.";
        // Reloading replaces the typed values with what the service now reports. The form
        // therefore reflects the stored state rather than the raw input.
        await LoadAsync();
    }

    /// <summary>
    /// The result returns null parts rather than throwing when the user has no usable id or name.
    /// </summary>
    private async Task<(int? UserId, string? Username)> GetActorAsync()
    {
        var authState = await AuthenticationStateProvider.GetAuthenticationStateAsync();
        var user = authState.User;
        // FindFirstValue returns null when no NameIdentifier claim exists. In that case TryParse
        // fails and UserId stays null.
        var claim = user.FindFirstValue(ClaimTypes.NameIdentifier);
        // A claim of "42" yields 42. A claim of "abc", or no claim at all, yields null.
        var userId = int.TryParse(claim, out var parsedUserId) ? parsedUserId : (int?)null;

        // Identity.Name can be null, for example when the principal has no identity or no name
        // claim. It is passed through unchanged.
        return (userId, user.Identity?.Name);
    }
}
