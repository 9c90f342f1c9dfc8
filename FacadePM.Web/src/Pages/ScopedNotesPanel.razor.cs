/*
 * Renders a notes panel for one scope, either "project" or "wbs" plus a numeric id: a header with
 * the title and note count, the note history, and a composer for new notes. The render tree is
 * built by hand from these helpers. Every parameter set triggers a reload through
 * ActivityLogService, and a version counter makes sure only the newest load updates the list.
 * Posting reads the signed-in user's NameIdentifier claim as an integer id, posts the note for the
 * current scope and then reloads. Any InvalidOperationException message is shown next to the post
 * button.
 */
using System.Security.Claims;
using FacadePM.Application.Scheduling;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace FacadePM.Web.Components.Pages;

public class ScopedNotesPanel : ComponentBase
{
    /// <summary>
    /// Added as raw markup inside the post button, ahead of its text label, so it is not
    /// HTML-escaped.
    /// </summary>
    private const string SendIconMarkup =
        "<svg viewBox=\"0 0 16 16\" aria-hidden=\"true\"><path d=\"M14.2 1.8 1.4 6.7c-.6.2-.6 1.1 0 1.3l5 1.7 1.7 5c.2.6 1.1.6 1.3 0l4.9-12.8c.2-.5-.3-.9-.8-.7L6.8 8.1l6.4-4.6-5 5.3-.1 3.3-1.2-3.5-3.5-1.2 10.8-5.6Z\"></path></svg>\r\n                ";

    /// <summary>
    /// Starts empty so the header count shows 0 and the empty-state message is ready before the
    /// first load finishes.
    /// </summary>
    private IReadOnlyList<ActivityLogEntryRow> entries = Array.Empty<ActivityLogEntryRow>();
    private string? newBody;
    private string? error;
    private bool loading;
    private bool posting;
    /// <summary>
    /// Together with loadedScopeId, this remembers the last scope seen, so a change of scope can be
    /// told apart from a re-render with the same parameters.
    /// </summary>
    private string? loadedScope;
    private int loadedScopeId;
    /// <summary>
    /// Each LoadAsync call increments this and captures its own value; a load whose value is no
    /// longer current throws away its result.
    /// </summary>
    private int loadVersion;

    [Inject]
    private AuthenticationStateProvider AuthenticationStateProvider { get; set; } = default!;

    [Inject]
    private ActivityLogService ActivityLogService { get; set; } = default!;

    [Parameter]
    [EditorRequired]
    public string Scope { get; set; } = string.Empty;

    [Parameter]
    [EditorRequired]
    public int ScopeId { get; set; }

    [Parameter]
    public string Title { get; set; } = "Notes";

    /// <summary>
    /// Each helper uses its own fixed range of sequence numbers (0–4, 10–19, 20–36, 40–59) so the
    /// renderer's diff can match frames between renders.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "scoped-notes-panel");
        builder.AddAttribute(2, "aria-label", Title);

        BuildHeader(builder);
        builder.AddMarkupContent(3, "\r\n\r\n    ");
        BuildHistory(builder);
        builder.AddMarkupContent(4, "\r\n\r\n    ");
        BuildComposer(builder);

        builder.CloseElement();
    }

    private void BuildHeader(RenderTreeBuilder builder)
    {
        builder.OpenElement(10, "header");
        builder.AddAttribute(11, "class", "scoped-notes-header");

        builder.OpenElement(12, "div");
        builder.AddMarkupContent(13, "<span class=\"scoped-notes-kicker\">Notes</span>\r\n            ");
        builder.OpenElement(14, "strong");
        builder.AddContent(15, Title);
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(16, "\r\n        ");
        builder.OpenElement(17, "span");
        builder.AddAttribute(18, "class", "scoped-notes-count");
        builder.AddContent(19, entries.Count);
        builder.CloseElement();

        builder.CloseElement();
    }

    private void BuildHistory(RenderTreeBuilder builder)
    {
        builder.OpenElement(20, "div");
        builder.AddAttribute(21, "class", "scoped-notes-history");
        builder.AddAttribute(22, "aria-live", "polite");

        // The loading check comes first, so during a reload the previous entries are hidden behind
        // the loading message.
        if (loading)
        {
            builder.AddMarkupContent(23, "<p class=\"empty-state compact\">Loading notes...</p>");
        }
        else if (entries.Count == 0)
        {
            builder.AddMarkupContent(24, "<p class=\"empty-state compact\">No notes have been posted yet.</p>");
        }
        else
        {
            foreach (var entry in entries)
            {
                builder.OpenElement(25, "article");
                builder.AddAttribute(26, "class", "scoped-note-entry");
                // Keying each article by entry.Id lets the diff keep the right element for each
                // note when the list changes; Blazor throws if two siblings share a key.
                builder.SetKey(entry.Id);

                builder.OpenElement(27, "div");
                builder.AddAttribute(28, "class", "scoped-note-meta");
                builder.OpenElement(29, "strong");
                builder.AddContent(30, entry.CreatedByDisplayName);
                builder.CloseElement();
                builder.AddMarkupContent(31, "\r\n                        ");
                builder.OpenElement(32, "time");
                builder.AddContent(33, FormatTimestamp(entry.CreatedAtUtc));
                builder.CloseElement();
                builder.CloseElement();

                builder.AddMarkupContent(34, "\r\n                    ");
                builder.OpenElement(35, "p");
                builder.AddContent(36, entry.Body);
                builder.CloseElement();

                builder.CloseElement();
            }
        }

        builder.CloseElement();
    }

    private void BuildComposer(RenderTreeBuilder builder)
    {
        builder.OpenElement(40, "footer");
        builder.AddAttribute(41, "class", "scoped-notes-composer");

        builder.OpenElement(42, "textarea");
        builder.AddAttribute(43, "maxlength", 4000);
        builder.AddAttribute(44, "placeholder", "Write a note...");
        builder.AddAttribute(45, "value", BindConverter.FormatValue(newBody));
        // The binder writes newBody on every keystroke, so the button's disabled state follows the
        // draft as it is typed.
        builder.AddAttribute(46, "oninput", EventCallback.Factory.CreateBinder(this, value => newBody = value, newBody));
        // Marks value as updated by the oninput event, so the renderer keeps its copy in sync with
        // what the browser already shows.
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();

        builder.AddMarkupContent(47, "\r\n        ");
        builder.OpenElement(48, "div");
        builder.AddAttribute(49, "class", "scoped-notes-composer-actions");

        if (!string.IsNullOrWhiteSpace(error))
        {
            builder.OpenElement(50, "span");
            builder.AddAttribute(51, "class", "scoped-notes-error");
            builder.AddContent(52, error);
            builder.CloseElement();
        }

        builder.OpenElement(53, "button");
        builder.AddAttribute(54, "type", "button");
        // A whitespace-only draft such as "   " counts as blank and keeps the button disabled.
        builder.AddAttribute(55, "disabled", posting || string.IsNullOrWhiteSpace(newBody));
        builder.AddAttribute(56, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, PostAsync));
        builder.AddMarkupContent(57, SendIconMarkup);
        builder.OpenElement(58, "span");
        builder.AddContent(59, posting ? "Posting..." : "Post note");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    protected override async Task OnParametersSetAsync()
    {
        // The draft and error are cleared only when the scope or id actually changes, so a
        // re-render with the same parameters keeps the text being typed.
        if (loadedScope != Scope || loadedScopeId != ScopeId)
        {
            loadedScope = Scope;
            loadedScopeId = ScopeId;
            newBody = null;
            error = null;
        }

        await LoadAsync();
    }

    private async Task LoadAsync()
    {
        // Example: load A takes version 1, then load B takes version 2 before A returns. A's
        // result is dropped, and A's finally block leaves loading set so that B can clear it.
        var version = ++loadVersion;
        loading = true;
        error = null;
        try
        {
            // An unknown scope gives an empty list without calling the service. Only
            // InvalidOperationException is caught below; other exceptions escape after the finally
            // block has run.
            var result = Scope switch
            {
                "project" => await ActivityLogService.ListProjectNotesAsync(ScopeId, default),
                "wbs" => await ActivityLogService.ListWbsNotesAsync(ScopeId, default),
                _ => Array.Empty<ActivityLogEntryRow>(),
            };
            if (version == loadVersion)
            {
                entries = result;
            }
        }
        catch (InvalidOperationException ex)
        {
            // A stale load that fails sets no error, so an older failure cannot overwrite the
            // state of a newer load.
            if (version != loadVersion)
            {
                return;
            }

            // A failed current load clears the list, so the count and history show nothing next to
            // the error message.
            entries = Array.Empty<ActivityLogEntryRow>();
            error = ex.Message;
        }
        finally
        {
            if (version == loadVersion)
            {
                loading = false;
            }
        }
    }

    private async Task PostAsync()
    {
        // This repeats the button's disabled condition, so a click that still arrives while a post
        // is running or the draft is blank does nothing.
        if (posting || string.IsNullOrWhiteSpace(newBody))
        {
            return;
        }

        posting = true;
        error = null;
        try
        {
            var authState = await AuthenticationStateProvider.GetAuthenticationStateAsync();
            var subject = authState.User.FindFirstValue(ClaimTypes.NameIdentifier);
            // A missing claim makes subject null, which fails the parse just like a non-numeric id
            // and ends up as the error message.
            if (!int.TryParse(subject, out var actorUserId))
            {
                throw new InvalidOperationException("Your signed-in user identity could not be verified.");
            }

            if (Scope == "project")
            {
                await ActivityLogService.PostProjectNoteAsync(ScopeId, newBody, actorUserId, default);
            }
            else if (Scope == "wbs")
            {
                await ActivityLogService.PostWbsNoteAsync(ScopeId, newBody, actorUserId, default);
            }
            else
            {
                throw new InvalidOperationException("The note scope is not supported.");
            }

            // The draft is cleared only after a successful post; a failed reload reports its own
            // error through LoadAsync.
            newBody = null;
            await LoadAsync();
        }
        catch (InvalidOperationException ex)
        {
            // A failed post keeps newBody, so the user can retry without retyping.
            error = ex.Message;
        }
        finally
        {
            posting = false;
        }
    }

    /// <summary>
    /// ToLocalTime converts using the time zone of the process running the component and treats an
    /// Unspecified kind as UTC. The format gives a two-digit day, short month, four-digit year and
    /// a 12-hour clock with AM/PM.
    /// </summary>
    private static string FormatTimestamp(DateTime timestampUtc) =>
        timestampUtc.ToLocalTime().ToString("dd MMM yyyy, h:mm tt");
}
