/*
 * Renders one activity's log as a filterable history, a drag splitter and a composer for new
 * entries, building its markup by hand in BuildRenderTree. Parameter changes, filter clicks and
 * successful posts all end in LoadAsync, which replaces the shown entries and the loading and
 * error state that the render reads. Posting gets the signed-in user's numeric id from the
 * name-identifier claim, sends the entry to ActivityLogService, then clears the text and reloads
 * with no filter. A JavaScript module is set up after the first render, and the splitter's
 * pointer-down starts its resize.
 */
using System.Security.Claims;
using FacadePM.Application.Scheduling;
using FacadePM.Domain.Enums;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace FacadePM.Web.Components.Pages;

public class ActivityLogPanel : ComponentBase
{
    /// <summary>
    /// Each parameter set reloads the entries; switching to a different id also clears the filter,
    /// the draft text and any error.
    /// </summary>
    [Parameter][EditorRequired] public int ActivityId { get; set; }
    [Inject] private IJSRuntime Js { get; set; } = null!;
    [Inject] private AuthenticationStateProvider AuthenticationStateProvider { get; set; } = null!;
    [Inject] private ActivityLogService ActivityLogService { get; set; } = null!;

    /// <summary>
    /// Both the filter buttons and the composer's type options come from this list, so Imported
    /// entries can appear in the history but cannot be picked as a filter or posted.
    /// </summary>
    private readonly ActivityLogEntryType[] postTypes = [ActivityLogEntryType.Information, ActivityLogEntryType.Feedback, ActivityLogEntryType.ActivityUpdate, ActivityLogEntryType.Discussion];
    private IReadOnlyList<ActivityLogEntryRow> entries = Array.Empty<ActivityLogEntryRow>();
    /// <summary>
    /// Null means the "All" filter, which is the state after load, after a switch of activity and
    /// after a post.
    /// </summary>
    private ActivityLogEntryType? activeFilter;
    private ActivityLogEntryType newEntryType = ActivityLogEntryType.Information;
    private string? newBody;
    private string? error;
    private bool loading;
    private bool posting;
    /// <summary>
    /// Starts at 0, so the first parameter set with a nonzero ActivityId goes through the reset
    /// branch.
    /// </summary>
    private int loadedActivityId;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers are fixed literals per source position, and loops reuse theirs, so the
        // renderer can diff frames; they must not be computed at run time.
        builder.OpenElement(0, "aside");
        builder.AddAttribute(1, "class", "relationship-bottom-details activity-log-panel");
        builder.AddAttribute(2, "aria-label", "Activity Log");

        builder.OpenElement(3, "header");
        builder.AddAttribute(4, "class", "activity-log-header");
        builder.AddMarkupContent(5, "<strong>Activity Log</strong>");
        builder.OpenElement(6, "nav");
        builder.AddAttribute(7, "class", "activity-log-filters");
        builder.AddAttribute(8, "aria-label", "Filter activity log");
        builder.OpenElement(9, "button");
        builder.AddAttribute(10, "type", "button");
        builder.AddAttribute(11, "class", FilterClass(null));
        // The "All" button is pressed only when no filter is active, matching FilterClass(null).
        builder.AddAttribute(12, "aria-pressed", !activeFilter.HasValue);
        builder.AddAttribute(13, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetFilterAsync(null)));
        builder.AddContent(14, "All");
        builder.CloseElement();
        foreach (var filterType in postTypes)
        {
            var entryType = filterType;
            builder.OpenElement(15, "button");
            builder.AddAttribute(16, "type", "button");
            builder.AddAttribute(17, "class", FilterClass(entryType));
            builder.AddAttribute(18, "aria-pressed", activeFilter == entryType);
            builder.AddAttribute(19, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetFilterAsync(entryType)));
            builder.AddContent(20, TypeLabel(entryType));
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(22, "div");
        builder.AddAttribute(23, "class", "activity-log-workspace");

        builder.OpenElement(24, "section");
        builder.AddAttribute(25, "class", "activity-log-history");
        builder.AddAttribute(26, "aria-live", "polite");
        builder.AddAttribute(27, "aria-label", "Posted activity entries");
        if (loading)
        {
            builder.AddMarkupContent(28, "<p class=\"empty-state compact\">Loading activity history...</p>");
        }
        else if (entries.Count == 0)
        {
            builder.AddMarkupContent(29, "<p class=\"empty-state compact\">No activity log entries for this filter.</p>");
        }
        else
        {
            foreach (var entry in entries)
            {
                builder.OpenElement(30, "article");
                builder.AddAttribute(31, "class", "activity-log-entry");
                // Keying on the entry id lets the diff match each article to its entry when a
                // reload adds, removes or reorders entries.
                builder.SetKey(entry.Id);
                builder.OpenElement(32, "div");
                builder.AddAttribute(33, "class", "activity-log-entry-meta");
                builder.OpenElement(34, "time");
                builder.AddContent(35, FormatTimestamp(entry.CreatedAtUtc));
                builder.CloseElement();
                builder.OpenElement(37, "span");
                builder.AddAttribute(38, "class", "activity-log-author");
                builder.AddContent(39, entry.CreatedByDisplayName);
                builder.CloseElement();
                builder.OpenElement(41, "span");
                // The modifier class is the lowercased enum name, e.g. ActivityUpdate gives
                // "activity-log-type-activityupdate".
                builder.AddAttribute(42, "class", "activity-log-type activity-log-type-" + entry.EntryType.ToString().ToLowerInvariant());
                builder.AddContent(43, TypeLabel(entry.EntryType));
                builder.CloseElement();
                builder.CloseElement();
                builder.OpenElement(45, "p");
                builder.AddContent(46, entry.Body);
                builder.CloseElement();
                builder.CloseElement();
            }
        }
        builder.CloseElement();

        builder.OpenElement(48, "div");
        builder.AddAttribute(49, "class", "activity-log-horizontal-splitter");
        builder.AddAttribute(50, "role", "separator");
        builder.AddAttribute(51, "aria-orientation", "horizontal");
        builder.AddAttribute(52, "aria-label", "Resize activity history and entry composer");
        builder.AddAttribute(53, "title", "Drag to resize activity history and entry composer");
        // Only the pointer-down is handled here; StartResizeAsync hands the pointer position and
        // id to JavaScript.
        builder.AddAttribute(54, "onpointerdown", EventCallback.Factory.Create<PointerEventArgs>(this, StartResizeAsync));
        builder.AddMarkupContent(55, "<span></span>");
        builder.CloseElement();

        builder.OpenElement(57, "section");
        builder.AddAttribute(58, "class", "activity-log-composer");
        builder.AddAttribute(59, "aria-label", "Post activity log entry");
        builder.OpenElement(60, "div");
        builder.AddAttribute(61, "class", "activity-log-composer-row");
        builder.OpenElement(62, "select");
        builder.AddAttribute(63, "aria-label", "Activity log entry type");
        builder.AddAttribute(64, "value", BindConverter.FormatValue(newEntryType, culture: null));
        // The binder parses the selected option's value back into the enum and stores it in
        // newEntryType.
        builder.AddAttribute(65, "onchange", EventCallback.Factory.CreateBinder<ActivityLogEntryType>(this, value => newEntryType = value, newEntryType, culture: null));
        // Marks "value" as the attribute this event updates, so the renderer treats the browser's
        // edit as the current value rather than setting it back.
        builder.SetUpdatesAttributeName("value");
        foreach (var optionType in postTypes)
        {
            builder.OpenElement(66, "option");
            builder.AddAttribute(67, "value", optionType);
            builder.AddContent(68, TypeLabel(optionType));
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.OpenElement(70, "button");
        builder.AddAttribute(71, "type", "button");
        builder.AddAttribute(72, "class", "activity-log-post-button");
        // Stays disabled while a post is in flight or the text is blank; PostAsync repeats both
        // checks.
        builder.AddAttribute(73, "disabled", posting || string.IsNullOrWhiteSpace(newBody));
        builder.AddAttribute(74, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, PostAsync));
        builder.AddMarkupContent(75, "<svg viewBox=\"0 0 16 16\" aria-hidden=\"true\"><path d=\"M14.2 1.8 1.4 6.7c-.6.2-.6 1.1 0 1.3l5 1.7 1.7 5c.2.6 1.1.6 1.3 0l4.9-12.8c.2-.5-.3-.9-.8-.7L6.8 8.1l6.4-4.6-5 5.3-.1 3.3-1.2-3.5-3.5-1.2 10.8-5.6Z\"></path></svg>");
        builder.OpenElement(76, "span");
        builder.AddContent(77, posting ? "Posting..." : "Post update");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(79, "textarea");
        // The 4000-character limit is enforced only by the browser.
        builder.AddAttribute(80, "maxlength", 4000);
        builder.AddAttribute(81, "placeholder", "Record feedback, information or an activity update...");
        builder.AddAttribute(82, "value", BindConverter.FormatValue(newBody, culture: null));
        // Binding on input, not change, updates newBody on each keystroke, so the Post button's
        // disabled state follows the typing.
        builder.AddAttribute(83, "oninput", EventCallback.Factory.CreateBinder(this, value => newBody = value, newBody, culture: null));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        if (!string.IsNullOrWhiteSpace(error))
        {
            builder.OpenElement(84, "p");
            builder.AddAttribute(85, "class", "activity-log-error");
            builder.AddContent(86, error);
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    protected override async Task OnParametersSetAsync()
    {
        // Per-activity state is reset only when the id changes, but the entries are reloaded on
        // every parameter set.
        if (loadedActivityId != ActivityId)
        {
            loadedActivityId = ActivityId;
            activeFilter = null;
            newBody = null;
            error = null;
        }
        await LoadAsync();
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Runs once, after the first render, when JavaScript interop is available.
        if (firstRender)
            await Js.InvokeAsync<object>("facadePmActivityLog.initialize");
    }

    private async Task LoadAsync()
    {
        // The id is captured so that a response arriving after ActivityId has changed is thrown
        // away instead of showing another activity's entries.
        var requestedActivityId = ActivityId;
        loading = true; error = null;
        try
        {
            // Only InvalidOperationException is caught below; it empties the list and shows its
            // message, and other exceptions propagate.
            var nextEntries = await ActivityLogService.ListAsync(requestedActivityId, activeFilter);
            if (ActivityId == requestedActivityId)
                entries = nextEntries;
        }
        catch (InvalidOperationException ex) { entries = Array.Empty<ActivityLogEntryRow>(); error = ex.Message; }
        finally { loading = false; }
    }

    private async Task SetFilterAsync(ActivityLogEntryType? entryType)
    {
        activeFilter = entryType;
        // The filter is applied on the service side, so each change is a new fetch, not a filter
        // over the loaded entries.
        await LoadAsync();
    }

    private async Task PostAsync()
    {
        // Stops a second post from starting while one is still awaiting.
        if (posting) return;
        error = null;
        // Covers null, empty and whitespace-only text, which the disabled button also blocks.
        if (string.IsNullOrWhiteSpace(newBody)) { error = "Enter activity log text before posting."; return; }
        posting = true;
        try
        {
            var state = await AuthenticationStateProvider.GetAuthenticationStateAsync();
            var userIdText = state.User.FindFirstValue(ClaimTypes.NameIdentifier);
            // A claim of "42" gives user id 42; a missing claim, which is null, or a non-numeric
            // one fails TryParse, and the exception is caught below and shown as the error.
            if (!int.TryParse(userIdText, out var userId)) throw new InvalidOperationException("Your signed-in user identity could not be verified.");
            await ActivityLogService.PostAsync(ActivityId, newEntryType, newBody, userId, CancellationToken.None);
            // Only cleared after the service call succeeds, so on failure the draft stays for a
            // retry.
            newBody = null;
            // Dropping the filter ensures the new entry is listed whatever type was posted.
            activeFilter = null;
            await LoadAsync();
        }
        catch (InvalidOperationException ex) { error = ex.Message; }
        finally { posting = false; }
    }

    private async Task StartResizeAsync(PointerEventArgs args)
    {
        // ClientY gives the start position of the drag, and PointerId identifies which pointer is
        // dragging.
        await Js.InvokeAsync<object>("facadePmActivityLog.startResize", args.ClientY, args.PointerId);
    }

    /// <summary>
    /// Null equals null here, so FilterClass(null) is active exactly when no filter is set.
    /// </summary>
    private string FilterClass(ActivityLogEntryType? entryType) =>
        activeFilter == entryType ? "activity-log-filter is-active" : "activity-log-filter";

    /// <summary>
    /// Types without a case use their enum name, e.g. ActivityUpdate is labelled "ActivityUpdate".
    /// </summary>
    private static string TypeLabel(ActivityLogEntryType entryType) => entryType switch
    {
        ActivityLogEntryType.Discussion => "Discussion",
        ActivityLogEntryType.Imported => "Imported",
        _ => entryType.ToString()
    };

    /// <summary>
    /// Converts from UTC to the running process's local time zone; "h" has no leading zero and "tt"
    /// adds the AM/PM designator, and the month name follows the current culture.
    /// </summary>
    private static string FormatTimestamp(DateTime timestampUtc) => timestampUtc.ToLocalTime().ToString("dd MMM yyyy, h:mm tt");
}
