/*
 * Renders a page, built by hand through RenderTreeBuilder, that shows a support-diagnostics
 * snapshot and lets the user generate a support bundle. On initialization it loads the snapshot
 * from the injected diagnostics service, and until that finishes the tree holds only a loading
 * line. The Generate button clears old notices, reads the signed-in user from the authentication
 * state, asks the service for a bundle, records either success or the returned error, then reloads
 * the snapshot. The four state fields are written by the handlers and read by BuildRenderTree, and
 * small static helpers emit notices, metrics and list items inside regions.
 */
using FacadePM.Application.Admin;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using System.Security.Claims;

namespace FacadePM.Web.Components.Pages;

/// <summary>
/// Requests must satisfy the "AdminOnly" authorization policy before the page at this route
/// renders.
/// </summary>
[Authorize(Policy = "AdminOnly")]
[Route("/admin/support-diagnostics")]
public class AdminSupportDiagnostics : ComponentBase
{
    [Inject]
    private SupportDiagnosticsService DiagnosticsService { get; set; } = null!;

    [Inject]
    private AuthenticationStateProvider AuthenticationStateProvider { get; set; } = null!;

    /// <summary>
    /// Stays null until the first RefreshAsync completes; BuildRenderTree treats null as "still
    /// loading" and stops early.
    /// </summary>
    private SupportDiagnosticsSnapshot? snapshot;
    /// <summary>
    /// Holds the latest bundle result, successful or failed, and is kept across refreshes so the
    /// generated-bundle section stays visible.
    /// </summary>
    private SupportBundleResult? lastBundle;
    /// <summary>
    /// Both notices are reset at the start of every generation, and each generation sets at most
    /// one of them.
    /// </summary>
    private string? message;
    private string? error;

    /// <summary>
    /// Sequence numbers are fixed literals the renderer's diff uses to match frames between
    /// renders, so each one here must stay unique and never be computed at runtime.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Support Diagnostics")));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\n\n");
        builder.AddMarkupContent(4, "<header class=\"page-header\"><div><h1>Support diagnostics</h1>\n        <p>Generate a privacy-safe local diagnostics bundle for troubleshooting installation, database, licence, backup, release, and environment issues.</p></div></header>\n\n");
        builder.AddMarkupContent(5, "<p class=\"warning-state\">Support bundles contain redacted summaries only. They exclude database files, backups, generated release packages, source code, passwords, password hashes, raw activation codes, licence secrets, connection-string credentials, and customer project record contents. Review the bundle before sharing it with support.</p>");

        // AddNotice emits nothing for null or whitespace text, so on the first render neither
        // notice appears.
        AddNotice(builder, 6, "success-message", message);
        AddNotice(builder, 7, "error-state", error);

        // Returning here happens before any element is opened, so no Open call is left without its
        // Close.
        if (snapshot is null)
        {
            builder.AddMarkupContent(8, "<p class=\"empty-state\">Loading support diagnostics...</p>");
            return;
        }

        // This section stays open until the buttons are closed further down, wrapping the metrics,
        // the detail list and the actions.
        builder.OpenElement(10, "section");
        builder.AddAttribute(11, "class", "summary-panel");
        builder.AddMarkupContent(12, "<h2>Support readiness</h2>");

        builder.OpenElement(13, "div");
        builder.AddAttribute(14, "class", "metric-grid");
        AddMetric(builder, 15, "Version", snapshot.AppVersion.Version);
        AddMetric(builder, 16, "Release channel", snapshot.AppVersion.ReleaseChannel);
        AddMetric(builder, 17, "Database", snapshot.Database.ProviderName);
        AddMetric(builder, 18, "Licence", snapshot.Licence.EffectiveStatus);
        AddMetric(builder, 19, "Backups", $"{snapshot.Backup.RecentBackupCount} recent");
        AddMetric(builder, 20, "Audit rows", $"{snapshot.Audit.RecentEventCount} recent");
        builder.CloseElement();

        builder.OpenElement(21, "ul");
        builder.AddAttribute(22, "class", "tree-list");
        AddListItem(builder, 23, "Signing status", snapshot.AppVersion.SigningStatus);
        AddListItem(builder, 24, "Runtime", snapshot.Environment.DotNetRuntimeVersion);
        AddListItem(builder, 25, "OS", snapshot.Environment.OsDescription);
        AddListItem(builder, 26, "Support bundle folder", snapshot.Environment.SupportBundleFolder);
        // A null latest migration is shown as "Unknown" rather than an empty value.
        AddListItem(builder, 27, "Latest migration", snapshot.Database.LatestMigration ?? "Unknown");
        AddListItem(builder, 28, "SQLite size", FormatBytes(snapshot.Database.FileSizeBytes));
        AddListItem(builder, 29, "Support plan", snapshot.Licence.SupportPlan ?? "-");
        builder.CloseElement();

        builder.OpenElement(30, "div");
        builder.AddAttribute(31, "class", "form-actions");
        builder.OpenElement(32, "button");
        builder.AddAttribute(33, "type", "button");
        // Creating the callback with this as receiver makes the component re-render once the
        // handler's task completes; the mouse arguments are ignored.
        builder.AddAttribute(34, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RefreshAsync));
        builder.AddContent(35, "Refresh");
        builder.CloseElement();
        builder.OpenElement(36, "button");
        builder.AddAttribute(37, "type", "button");
        builder.AddAttribute(38, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, GenerateBundleAsync));
        builder.AddContent(39, "Generate support bundle");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();

        // Appears after the first generation attempt, even a failed one, where a null path shows
        // as "-".
        if (lastBundle is not null)
        {
            builder.OpenElement(40, "section");
            builder.AddAttribute(41, "class", "summary-panel");
            builder.AddMarkupContent(42, "<h2>Generated bundle</h2>");
            builder.OpenElement(43, "ul");
            builder.AddAttribute(44, "class", "tree-list");
            AddListItem(builder, 45, "Path", lastBundle.BundlePath ?? "-");
            // The "u" format gives the universal sortable pattern "yyyy-MM-dd HH:mm:ssZ".
            AddListItem(builder, 46, "Generated", lastBundle.GeneratedAtUtc.ToString("u"));
            AddListItem(builder, 47, "Size", FormatBytes(lastBundle.FileSizeBytes));
            // File names are joined with ", ", and an empty list yields an empty value.
            AddListItem(builder, 48, "Files", string.Join(", ", lastBundle.IncludedFiles));
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.OpenElement(50, "section");
        builder.AddAttribute(51, "class", "summary-grid");

        builder.OpenElement(52, "div");
        builder.AddAttribute(53, "class", "summary-panel");
        builder.AddMarkupContent(54, "<h2>Database summary</h2>");
        builder.OpenElement(55, "ul");
        builder.AddAttribute(56, "class", "tree-list");
        AddListItem(builder, 57, "Provider", snapshot.Database.ProviderName);
        AddListItem(builder, 58, "Profile", snapshot.Database.ConnectionStringName);
        AddListItem(builder, 59, "Connection", snapshot.Database.SafeConnectionSummary);
        AddListItem(builder, 60, "Database exists", snapshot.Database.DatabaseExists ? "Yes" : "No");
        AddListItem(builder, 61, "Database path", snapshot.Database.DatabasePath);
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(62, "div");
        builder.AddAttribute(63, "class", "summary-panel");
        builder.AddMarkupContent(64, "<h2>Licence summary</h2>");
        builder.OpenElement(65, "ul");
        builder.AddAttribute(66, "class", "tree-list");
        AddListItem(builder, 67, "Customer", snapshot.Licence.CustomerName);
        AddListItem(builder, 68, "Edition", snapshot.Licence.Edition);
        AddListItem(builder, 69, "Deployment", snapshot.Licence.DeploymentType);
        // For example, 3 users of at most 10 and 2 projects with no cap renders "Users 3 / 10,
        // projects 2 / unlimited".
        AddListItem(builder, 70, "Limits",
            $"Users {FormatLimit(snapshot.Licence.CurrentUsers, snapshot.Licence.MaxUsers)}, projects {FormatLimit(snapshot.Licence.CurrentActiveProjects, snapshot.Licence.MaxActiveProjects)}");
        AddListItem(builder, 71, "Features", $"{snapshot.Licence.EnabledFeatureCount} enabled");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// While this await is pending the page renders once with the loading text, then again after
    /// the snapshot is set.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        await RefreshAsync();
    }

    private async Task RefreshAsync()
    {
        snapshot = await DiagnosticsService.GetSnapshotAsync();
    }

    private async Task GenerateBundleAsync()
    {
        // Clearing both first stops an earlier outcome from showing beside the new one.
        message = null;
        error = null;

        var (userId, userName) = await GetActorAsync();
        lastBundle = await DiagnosticsService.GenerateBundleAsync(new SupportBundleRequest(userId, userName));

        // Exactly one notice is chosen from the result's Succeeded flag; on failure the service's
        // message is shown as given.
        if (lastBundle.Succeeded)
        {
            message = "Support bundle generated.";
        }
        else
        {
            error = lastBundle.ErrorMessage;
        }

        // The snapshot is re-read after the bundle run so the panels reflect the state after
        // generation.
        await RefreshAsync();
    }

    /// <summary>
    /// Reads the NameIdentifier claim as the user id; a missing or non-numeric value, such as
    /// "abc", gives a null id, and the name comes from Identity.Name, which may also be null.
    /// </summary>
    private async Task<(int? UserId, string? UserName)> GetActorAsync()
    {
        var authState = await AuthenticationStateProvider.GetAuthenticationStateAsync();
        var user = authState.User;
        var id = user.FindFirstValue(ClaimTypes.NameIdentifier);
        var parsed = int.TryParse(id, out var value) ? value : (int?)null;
        return (parsed, user.Identity?.Name);
    }

    /// <summary>
    /// Values under 1024 show as bytes, and the rest as kilobytes with one decimal: 1023 gives
    /// "1023 B", 1536 gives "1.5 KB", and 5 MiB still gives "5120.0 KB".
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        return bytes < 1024 ? $"{bytes} B" : $"{bytes / 1024.0:0.0} KB";
    }

    private static string FormatLimit(int? current, int? max)
    {
        // A null current count is shown as 0, and a null maximum as "unlimited".
        return max is null ? $"{current ?? 0} / unlimited" : $"{current ?? 0} / {max}";
    }

    private static void AddNotice(RenderTreeBuilder builder, int sequence, string cssClass, string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return;
        }

        // The region takes the caller's sequence number and gives the helper its own numbering
        // space, so its inner 0-based numbers never clash with the page's and the helper can be
        // called repeatedly.
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "p");
        builder.AddAttribute(1, "class", cssClass);
        builder.AddContent(2, text);
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Emits a metric block with the label in a span and the value in strong; a null value renders
    /// as empty.
    /// </summary>
    private static void AddMetric(RenderTreeBuilder builder, int sequence, string label, string? value)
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

    /// <summary>
    /// Emits a list item with the label in strong and the value in a span, the reverse of
    /// AddMetric, inside its own region.
    /// </summary>
    private static void AddListItem(RenderTreeBuilder builder, int sequence, string label, string? value)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "li");
        builder.OpenElement(1, "strong");
        builder.AddContent(2, label);
        builder.CloseElement();
        builder.OpenElement(3, "span");
        builder.AddContent(4, value);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }
}
