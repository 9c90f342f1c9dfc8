/*
 * Renders a server-interactive Blazor page, built by hand on a RenderTreeBuilder, for listing,
 * creating, editing and archiving project calendars, managing a selected calendar's date
 * exceptions, and assigning calendars to projects. Page state lives in private fields (the loaded
 * calendars and projects, the selected summary, the two form models, the weekday set and the
 * status messages), and each render reads them directly. Event handlers call
 * ProjectCalendarService, then LoadAsync to refresh that state. LoadAsync clears both status
 * messages, so every handler sets its success message only after the reload has finished.
 */
using System.Linq.Expressions;
using FacadePM.Application.Scheduling;
using FacadePM.Domain.Entities;
using FacadePM.Infrastructure.Data;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.EntityFrameworkCore;

namespace FacadePM.Web.Components.Pages;

/// <summary>
/// Routable page. Its render mode comes from the nested attribute at the bottom of the class, which
/// fixes it to interactive server rendering, so every button and input handler runs on the server
/// over the live circuit.
/// </summary>
[Route("/project-calendars")]
[ProjectCalendars.InteractiveServerRenderMode]
public class ProjectCalendars : ComponentBase
{
    /// <summary>
    /// Used only by LoadProjectsAsync, which creates and disposes a fresh context on each call. All
    /// calendar reads and writes go through CalendarService instead.
    /// </summary>
    [Inject] private IDbContextFactory<FacadePmDbContext> DbFactory { get; set; } = null!;
    [Inject] private ProjectCalendarService CalendarService { get; set; } = null!;

    /// <summary>
    /// Sets the order of the working-day checkboxes in the calendar form, Monday first.
    /// </summary>
    private readonly DayOfWeek[] weekdays =
        [
            DayOfWeek.Monday, DayOfWeek.Tuesday, DayOfWeek.Wednesday, DayOfWeek.Thursday,
            DayOfWeek.Friday, DayOfWeek.Saturday, DayOfWeek.Sunday
        ];
    private List<ProjectCalendar> calendars = new();
    private List<Project> projects = new();
    /// <summary>
    /// When null, the details and exceptions section is not rendered. LoadAsync re-fetches it by
    /// calendar id, so it stays current after any change.
    /// </summary>
    private ProjectCalendarSummary? selectedSummary;
    private ProjectCalendarRequest calendarForm = new();
    private ProjectCalendarExceptionRequest exceptionForm = new() { Date = DateOnly.FromDateTime(DateTime.Today) };
    private string? searchText;
    private string? errorMessage;
    private string? successMessage;
    private bool showArchived;
    /// <summary>
    /// Null means the calendar form creates a new calendar. A value means it updates that calendar.
    /// EditCalendar sets it, and a successful save or CancelEditAsync clears it.
    /// </summary>
    private int? editingCalendarId;
    /// <summary>
    /// The weekday checkboxes are plain inputs, not bound to calendarForm, so this set holds the
    /// chosen days. SaveCalendarAsync turns it into calendarForm.WorkingDaysMask just before
    /// saving. It starts as Monday to Friday.
    /// </summary>
    private HashSet<DayOfWeek> selectedDays = new(ProjectCalendarService.DaysFromMask(WeekdayMask.MondayToFriday));
    /// <summary>
    /// Zero matches the "Select project" placeholder option. The assignment handlers treat any
    /// value of zero or less as nothing selected.
    /// </summary>
    private int assignmentProjectId;
    private int assignmentCalendarId;

    /// <summary>
    /// Sequence numbers are literal constants so the diff stays stable across renders. Inside the
    /// foreach loops, the same numbers repeat for every row. AddBoundInput and AddButton each claim
    /// five numbers (sequence to sequence+4), so the next literal after a call skips ahead: the
    /// search input at 17 uses 17–21, and the following markup uses 22.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddComponentParameter(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Project Calendars")));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\n\n<header class=\"page-header\"><div><h1>Project Calendars</h1>\n        <p>Persisted project working calendars for future schedule calculations.</p></div></header>\n\n");

        builder.OpenElement(10, "section");
        builder.AddAttribute(11, "class", "summary-panel");
        builder.AddMarkupContent(12, "<h2>Filters</h2>\n    ");
        builder.OpenElement(13, "div");
        builder.AddAttribute(14, "class", "form-panel");
        builder.OpenElement(15, "label");
        builder.AddContent(16, "Search ");
        AddBoundInput<InputText, string?>(builder, 17, searchText, value => searchText = value, () => searchText);
        builder.CloseElement();
        builder.AddMarkupContent(22, "\n        ");
        builder.OpenElement(23, "label");
        builder.AddAttribute(24, "class", "checkbox-label");
        AddBoundInput<InputCheckbox, bool>(builder, 25, showArchived, value => showArchived = value, () => showArchived);
        builder.AddContent(30, " Show archived");
        builder.CloseElement();
        builder.AddMarkupContent(31, "\n        ");
        builder.OpenElement(32, "div");
        builder.AddAttribute(33, "class", "form-actions");
        // The filter inputs only update fields. Nothing is re-queried until Apply calls LoadAsync
        // with the current searchText and showArchived.
        AddButton(builder, 34, null, "Apply", EventCallback.Factory.Create<MouseEventArgs>(this, LoadAsync));
        builder.AddMarkupContent(39, "\n            ");
        AddButton(builder, 40, "secondary-button", "Reset", EventCallback.Factory.Create<MouseEventArgs>(this, ResetFiltersAsync));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(45, "\n\n");

        builder.OpenElement(50, "section");
        builder.AddAttribute(51, "class", "summary-panel");
        builder.OpenElement(52, "h2");
        builder.AddContent(53, editingCalendarId.HasValue ? "Edit calendar" : "Create calendar");
        builder.CloseElement();
        builder.AddMarkupContent(54, "\n    <p class=\"empty-state\">Calendar changes do not auto-reschedule or mutate activity dates.</p>");
        if (!string.IsNullOrWhiteSpace(errorMessage))
        {
            builder.OpenElement(55, "p");
            builder.AddAttribute(56, "class", "error-state");
            builder.AddContent(57, errorMessage);
            builder.CloseElement();
        }
        if (!string.IsNullOrWhiteSpace(successMessage))
        {
            builder.OpenElement(58, "p");
            builder.AddAttribute(59, "class", "empty-state");
            builder.AddContent(60, successMessage);
            builder.CloseElement();
        }
        builder.OpenComponent<EditForm>(61);
        builder.AddComponentParameter(62, "Model", calendarForm);
        builder.AddComponentParameter(63, "OnValidSubmit", EventCallback.Factory.Create<EditContext>(this, SaveCalendarAsync));
        // The lambda ignores the EditContext and returns the BuildCalendarForm method group as a
        // RenderFragment; that method reads calendarForm directly. Because EditCalendar and
        // ResetCalendarForm replace the calendarForm instance, EditForm receives a new Model and
        // builds a fresh EditContext, which drops old validation state.
        builder.AddComponentParameter(64, "ChildContent", (RenderFragment<EditContext>)(context => BuildCalendarForm));
        builder.CloseComponent();
        if (calendars.Count == 0)
        {
            builder.AddMarkupContent(65, "<p class=\"empty-state\">No project calendars match the current filters.</p>");
        }
        else
        {
            builder.OpenElement(66, "table");
            builder.AddAttribute(67, "class", "data-table");
            builder.AddMarkupContent(68, "<thead><tr><th>Calendar</th>\n                <th>Working days</th>\n                <th>Exceptions</th>\n                <th>Status</th>\n                <th></th></tr></thead>\n        ");
            builder.OpenElement(69, "tbody");
            // Each foreach iteration captures its own calendar variable, so the View, Edit and
            // Archive lambdas act on that row's calendar.
            foreach (var calendar in calendars)
            {
                builder.OpenElement(70, "tr");
                builder.OpenElement(71, "td");
                builder.OpenElement(72, "strong");
                builder.AddContent(73, calendar.Name);
                builder.CloseElement();
                builder.AddMarkupContent(74, "<br>");
                builder.AddContent(75, calendar.Description);
                builder.CloseElement();
                builder.AddMarkupContent(76, "\n                    ");
                builder.OpenElement(77, "td");
                builder.AddContent(78, DaysText(calendar.WorkingDaysMask));
                builder.CloseElement();
                builder.AddMarkupContent(79, "\n                    ");
                builder.OpenElement(80, "td");
                builder.AddContent(81, calendar.Exceptions.Count);
                builder.CloseElement();
                builder.AddMarkupContent(82, "\n                    ");
                builder.OpenElement(83, "td");
                builder.AddContent(84, calendar.IsDefault ? "Default" : "Standard");
                builder.AddContent(85, " ");
                builder.AddContent(86, calendar.IsArchived ? "(Archived)" : "");
                builder.CloseElement();
                builder.AddMarkupContent(87, "\n                    ");
                builder.OpenElement(88, "td");
                builder.AddAttribute(89, "class", "row-actions");
                AddButton(builder, 90, "secondary-button", "View", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectCalendarAsync(calendar.Id)));
                // Archived calendars offer only View, so they cannot be edited or archived a
                // second time from this table.
                if (!calendar.IsArchived)
                {
                    AddButton(builder, 95, "secondary-button", "Edit", EventCallback.Factory.Create<MouseEventArgs>(this, () => EditCalendar(calendar)));
                    builder.AddMarkupContent(100, "\n                            ");
                    AddButton(builder, 101, "secondary-button", "Archive", EventCallback.Factory.Create<MouseEventArgs>(this, () => ArchiveAsync(calendar.Id)));
                }
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();

        // The details section, including the exception form, appears only after a calendar has
        // been selected or saved.
        if (selectedSummary is not null)
        {
            builder.OpenElement(110, "section");
            builder.AddAttribute(111, "class", "summary-panel");
            builder.OpenElement(112, "h2");
            builder.AddContent(113, selectedSummary.Calendar.Name);
            builder.AddContent(114, " details");
            builder.CloseElement();
            builder.AddMarkupContent(115, "\n        ");
            builder.OpenElement(116, "p");
            builder.AddAttribute(117, "class", "empty-state");
            builder.AddContent(118, selectedSummary.ActiveProjectCount);
            builder.AddContent(119, " active project(s) currently use this calendar.");
            builder.CloseElement();
            builder.AddMarkupContent(120, "\n\n        <h2>Exceptions</h2>\n        ");
            builder.OpenComponent<EditForm>(121);
            builder.AddComponentParameter(122, "Model", exceptionForm);
            builder.AddComponentParameter(123, "OnValidSubmit", EventCallback.Factory.Create<EditContext>(this, SaveExceptionAsync));
            // Same pattern as the calendar form: exceptionForm is the Model, and replacing it in
            // EditException or ResetExceptionForm resets the EditContext.
            builder.AddComponentParameter(124, "ChildContent", (RenderFragment<EditContext>)(context => BuildExceptionForm));
            builder.CloseComponent();
            if (selectedSummary.Exceptions.Count == 0)
            {
                builder.AddMarkupContent(125, "<p class=\"empty-state\">No exceptions recorded for this calendar.</p>");
            }
            else
            {
                builder.OpenElement(126, "table");
                builder.AddAttribute(127, "class", "data-table");
                builder.AddMarkupContent(128, "<thead><tr><th>Date</th>\n                        <th>Type</th>\n                        <th>Name</th>\n                        <th>Notes</th>\n                        <th></th></tr></thead>\n                ");
                builder.OpenElement(129, "tbody");
                foreach (var exception in selectedSummary.Exceptions)
                {
                    builder.OpenElement(130, "tr");
                    builder.OpenElement(131, "td");
                    builder.AddContent(132, exception.Date);
                    builder.CloseElement();
                    builder.AddMarkupContent(133, "\n                            ");
                    builder.OpenElement(134, "td");
                    builder.AddContent(135, exception.IsWorkingDay ? "Working" : "Non-working");
                    builder.CloseElement();
                    builder.AddMarkupContent(136, "\n                            ");
                    builder.OpenElement(137, "td");
                    builder.AddContent(138, exception.Name);
                    builder.CloseElement();
                    builder.AddMarkupContent(139, "\n                            ");
                    builder.OpenElement(140, "td");
                    builder.AddContent(141, exception.Notes);
                    builder.CloseElement();
                    builder.AddMarkupContent(142, "\n                            ");
                    builder.OpenElement(143, "td");
                    builder.AddAttribute(144, "class", "row-actions");
                    // Edit copies only the row's values into exceptionForm, with no exception id.
                    // Saving afterwards sends the calendar id and those values to
                    // AddOrUpdateExceptionAsync.
                    AddButton(builder, 145, "secondary-button", "Edit", EventCallback.Factory.Create<MouseEventArgs>(this, () => EditException(exception)));
                    builder.AddMarkupContent(150, "\n                                ");
                    AddButton(builder, 151, "secondary-button", "Remove", EventCallback.Factory.Create<MouseEventArgs>(this, () => RemoveExceptionAsync(exception.Id)));
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        builder.OpenElement(200, "section");
        builder.AddAttribute(201, "class", "summary-panel");
        builder.AddMarkupContent(202, "<h2>Project assignment</h2>\n    <p class=\"empty-state\">Assigning a calendar changes future calendar-aware reporting only. Existing activity dates remain unchanged.</p>\n    ");
        builder.OpenElement(203, "div");
        builder.AddAttribute(204, "class", "form-panel");
        builder.OpenElement(205, "label");
        builder.AddContent(206, "Project ");
        // The childContent lambda supplies the select's options. Value 0 is the placeholder that
        // the assignment handlers reject. Each project label shows its assigned calendar name, or
        // the fallback text when ProjectCalendar is null.
        AddBoundInput<InputSelect<int>, int>(builder, 207, assignmentProjectId, value => assignmentProjectId = value, () => assignmentProjectId, options =>
        {
            options.AddMarkupContent(0, "<option value=\"0\">Select project</option>");
            foreach (var project in projects)
            {
                options.OpenElement(1, "option");
                options.AddAttribute(2, "value", project.Id);
                options.AddContent(3, project.ProjectNumber);
                options.AddContent(4, " - ");
                options.AddContent(5, project.Name);
                options.AddContent(6, " (");
                options.AddContent(7, project.ProjectCalendar?.Name ?? "Monday-Friday default");
                options.AddContent(8, ")");
                options.CloseElement();
            }
        });
        builder.CloseElement();
        builder.AddMarkupContent(212, "\n        ");
        builder.OpenElement(213, "label");
        builder.AddContent(214, "Calendar ");
        AddBoundInput<InputSelect<int>, int>(builder, 215, assignmentCalendarId, value => assignmentCalendarId = value, () => assignmentCalendarId, options =>
        {
            options.AddMarkupContent(0, "<option value=\"0\">Select calendar</option>");
            // Only non-archived calendars from the currently loaded list are offered. A calendar
            // hidden by the search filter is therefore also missing here until the filters change.
            foreach (var calendar in calendars.Where(item => !item.IsArchived))
            {
                options.OpenElement(1, "option");
                options.AddAttribute(2, "value", calendar.Id);
                options.AddContent(3, calendar.Name);
                options.CloseElement();
            }
        });
        builder.CloseElement();
        builder.AddMarkupContent(220, "\n        ");
        builder.OpenElement(221, "div");
        builder.AddAttribute(222, "class", "form-actions");
        AddButton(builder, 223, null, "Assign", EventCallback.Factory.Create<MouseEventArgs>(this, AssignCalendarAsync));
        builder.AddMarkupContent(228, "\n            ");
        AddButton(builder, 229, "secondary-button", "Clear project calendar", EventCallback.Factory.Create<MouseEventArgs>(this, ClearAssignmentAsync));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// The DataAnnotationsValidator checks calendarForm's annotated fields only. The weekday
    /// checkboxes are raw input elements wired to SetDay, so they are not part of validation.
    /// </summary>
    private void BuildCalendarForm(RenderTreeBuilder builder)
    {
        builder.OpenComponent<DataAnnotationsValidator>(0);
        builder.CloseComponent();
        builder.AddMarkupContent(1, "\n        ");
        builder.OpenComponent<ValidationSummary>(2);
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\n        ");
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "form-panel");
        builder.OpenElement(6, "label");
        builder.AddContent(7, "Name ");
        AddBoundInput<InputText, string?>(builder, 8, calendarForm.Name, value => calendarForm.Name = value!, () => calendarForm.Name);
        builder.CloseElement();
        builder.AddMarkupContent(13, "\n            ");
        builder.OpenElement(14, "label");
        builder.AddAttribute(15, "class", "checkbox");
        AddBoundInput<InputCheckbox, bool>(builder, 16, calendarForm.IsDefault, value => calendarForm.IsDefault = value, () => calendarForm.IsDefault);
        builder.AddContent(21, " Default calendar");
        builder.CloseElement();
        builder.AddMarkupContent(22, "\n            ");
        builder.OpenElement(23, "label");
        builder.AddAttribute(24, "class", "full");
        builder.AddContent(25, "Description ");
        AddBoundInput<InputTextArea, string?>(builder, 26, calendarForm.Description, value => calendarForm.Description = value!, () => calendarForm.Description);
        builder.CloseElement();
        builder.AddMarkupContent(31, "\n            ");
        builder.OpenElement(32, "div");
        builder.AddAttribute(33, "class", "full");
        builder.AddMarkupContent(34, "<label>Working weekdays</label>\n                ");
        builder.OpenElement(35, "div");
        builder.AddAttribute(36, "class", "weekday-grid");
        // Each checkbox's checked state is rendered from selectedDays, and its onchange passes the
        // ChangeEventArgs to SetDay for that day.
        foreach (var day in weekdays)
        {
            builder.OpenElement(37, "label");
            builder.AddAttribute(38, "class", "checkbox");
            builder.OpenElement(39, "input");
            builder.AddAttribute(40, "type", "checkbox");
            builder.AddAttribute(41, "checked", selectedDays.Contains(day));
            builder.AddAttribute(42, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, args => SetDay(day, args)));
            builder.CloseElement();
            builder.AddMarkupContent(43, "\n                            ");
            builder.AddContent(44, day);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(45, "\n            ");
        builder.OpenElement(46, "div");
        builder.AddAttribute(47, "class", "form-actions");
        // A real submit button, so EditForm runs validation and calls SaveCalendarAsync only when
        // the model is valid. The Cancel button from AddButton is type="button" and does not
        // submit.
        builder.AddMarkupContent(48, "<button type=\"submit\">Save calendar</button>");
        if (editingCalendarId.HasValue)
        {
            AddButton(builder, 49, "secondary-button", "Cancel edit", EventCallback.Factory.Create<MouseEventArgs>(this, CancelEditAsync));
        }
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// The same validator and summary setup as the calendar form, but bound to exceptionForm. It is
    /// only rendered inside the details section, so a calendar is selected whenever it shows.
    /// </summary>
    private void BuildExceptionForm(RenderTreeBuilder builder)
    {
        builder.OpenComponent<DataAnnotationsValidator>(0);
        builder.CloseComponent();
        builder.AddMarkupContent(1, "\n            ");
        builder.OpenComponent<ValidationSummary>(2);
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\n            ");
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "form-panel");
        builder.OpenElement(6, "label");
        builder.AddContent(7, "Date ");
        AddBoundInput<InputDate<DateOnly>, DateOnly>(builder, 8, exceptionForm.Date, value => exceptionForm.Date = value, () => exceptionForm.Date);
        builder.CloseElement();
        builder.AddMarkupContent(13, "\n                ");
        builder.OpenElement(14, "label");
        builder.AddContent(15, "Type ");
        // InputSelect<bool> parses the option values "true" and "false" back into the bool
        // IsWorkingDay.
        AddBoundInput<InputSelect<bool>, bool>(builder, 16, exceptionForm.IsWorkingDay, value => exceptionForm.IsWorkingDay = value, () => exceptionForm.IsWorkingDay, options =>
        {
            options.AddMarkupContent(0, "<option value=\"false\">Non-working day</option>");
            options.AddMarkupContent(1, "<option value=\"true\">Working day</option>");
        });
        builder.CloseElement();
        builder.AddMarkupContent(21, "\n                ");
        builder.OpenElement(22, "label");
        builder.AddContent(23, "Name ");
        AddBoundInput<InputText, string?>(builder, 24, exceptionForm.Name, value => exceptionForm.Name = value!, () => exceptionForm.Name);
        builder.CloseElement();
        builder.AddMarkupContent(29, "\n                ");
        builder.OpenElement(30, "label");
        builder.AddContent(31, "Notes ");
        AddBoundInput<InputTextArea, string?>(builder, 32, exceptionForm.Notes, value => exceptionForm.Notes = value!, () => exceptionForm.Notes);
        builder.CloseElement();
        builder.AddMarkupContent(37, "\n                ");
        builder.OpenElement(38, "div");
        builder.AddAttribute(39, "class", "form-actions");
        builder.AddMarkupContent(40, "<button type=\"submit\">Save exception</button>\n                    ");
        // Clear replaces exceptionForm with a blank request dated today, without touching the
        // database.
        AddButton(builder, 41, "secondary-button", "Clear", EventCallback.Factory.Create<MouseEventArgs>(this, ResetExceptionForm));
        builder.CloseElement();
        builder.CloseElement();
    }

    private void AddBoundInput<TComponent, TValue>(RenderTreeBuilder builder, int sequence, TValue value, Action<TValue> setter, Expression<Func<TValue>> expression, RenderFragment? childContent = null)
        where TComponent : InputBase<TValue>
    {
        builder.OpenComponent<TComponent>(sequence);
        builder.AddComponentParameter(sequence + 1, "Value", value);
        builder.AddComponentParameter(sequence + 2, "ValueChanged", EventCallback.Factory.Create(this, setter));
        builder.AddComponentParameter(sequence + 3, "ValueExpression", expression);
        if (childContent is not null)
        {
            builder.AddComponentParameter(sequence + 4, "ChildContent", childContent);
        }
        builder.CloseComponent();
    }

    /// <summary>
    /// Buttons are always type="button", so those inside an EditForm never submit it. The helper
    /// claims sequence to sequence+4. When cssClass is null, sequence+2 is simply skipped, since
    /// sequence numbers need not be contiguous.
    /// </summary>
    private static void AddButton(RenderTreeBuilder builder, int sequence, string? cssClass, string text, EventCallback<MouseEventArgs> onClick)
    {
        builder.OpenElement(sequence, "button");
        builder.AddAttribute(sequence + 1, "type", "button");
        if (cssClass is not null)
        {
            builder.AddAttribute(sequence + 2, "class", cssClass);
        }
        builder.AddAttribute(sequence + 3, "onclick", onClick);
        builder.AddContent(sequence + 4, text);
        builder.CloseElement();
    }

    protected override async Task OnInitializedAsync()
    {
        await LoadAsync();
    }

    /// <summary>
    /// Clears both messages first, so a caller that sets successMessage must do it after awaiting
    /// this call. It then reloads calendars using the current filters, reloads projects, and
    /// re-fetches the selected summary. If that summary lookup returns null, the details section
    /// disappears.
    /// </summary>
    private async Task LoadAsync()
    {
        errorMessage = null;
        successMessage = null;
        calendars = (await CalendarService.ListAsync(new ProjectCalendarFilter { SearchText = searchText, IncludeArchived = showArchived })).ToList();
        await LoadProjectsAsync();
        if (selectedSummary is not null)
        {
            selectedSummary = await CalendarService.GetSummaryAsync(selectedSummary.Calendar.Id);
        }
    }

    private async Task LoadProjectsAsync()
    {
        // The await using disposes the context when the method returns. Include loads each
        // project's calendar for the dropdown label. Archived projects are excluded, and the rest
        // are sorted by ProjectNumber.
        await using var db = await DbFactory.CreateDbContextAsync();
        projects = await db.Projects.Include(project => project.ProjectCalendar)
            .Where(project => !project.IsArchived).OrderBy(project => project.ProjectNumber)
            .ToListAsync();
    }

    /// <summary>
    /// The mask is built from selectedDays before the create-or-update call because the checkboxes
    /// never write to calendarForm. On success, edit mode and the form are reset, the lists reload,
    /// and the saved calendar becomes the selected summary. On a caught exception, the form and
    /// edit mode stay as they were so the user can correct and resubmit. Other exception types are
    /// not caught here.
    /// </summary>
    private async Task SaveCalendarAsync()
    {
        try
        {
            calendarForm.WorkingDaysMask = ProjectCalendarService.MaskFromDays(selectedDays);
            var calendar = editingCalendarId is null
                ? await CalendarService.CreateAsync(calendarForm)
                : await CalendarService.UpdateAsync(editingCalendarId.Value, calendarForm);
            editingCalendarId = null;
            ResetCalendarForm();
            await LoadAsync();
            successMessage = "Project calendar saved.";
            selectedSummary = await CalendarService.GetSummaryAsync(calendar.Id);
        }
        catch (InvalidOperationException exception)
        {
            errorMessage = exception.Message;
        }
        catch (DbUpdateException exception)
        {
            // GetBaseException walks down to the innermost exception, so the message shown is the
            // lowest-level error rather than the EF wrapper text.
            errorMessage = "The calendar could not be saved: " + exception.GetBaseException().Message;
        }
    }

    /// <summary>
    /// A null summary hides the details section and shows the not-found error instead.
    /// </summary>
    private async Task SelectCalendarAsync(int id)
    {
        selectedSummary = await CalendarService.GetSummaryAsync(id);
        if (selectedSummary is null)
        {
            errorMessage = "Project calendar was not found.";
        }
    }

    /// <summary>
    /// Copies the calendar into a new request, so typing in the form does not change the listed
    /// entity before it is saved. The weekday set is rebuilt from the stored mask so the checkboxes
    /// match.
    /// </summary>
    private void EditCalendar(ProjectCalendar calendar)
    {
        editingCalendarId = calendar.Id;
        calendarForm = new ProjectCalendarRequest
        {
            Name = calendar.Name,
            Description = calendar.Description,
            IsDefault = calendar.IsDefault,
            WorkingDaysMask = calendar.WorkingDaysMask
        };
        selectedDays = ProjectCalendarService.DaysFromMask(calendar.WorkingDaysMask).ToHashSet();
    }

    /// <summary>
    /// Runs synchronously; awaiting Task.CompletedTask only gives it the Task signature the event
    /// callback expects.
    /// </summary>
    private async Task CancelEditAsync()
    {
        editingCalendarId = null;
        ResetCalendarForm();
        await Task.CompletedTask;
    }

    /// <summary>
    /// The selection is cleared before LoadAsync, so the reload does not re-fetch the summary of
    /// the calendar that was just archived.
    /// </summary>
    private async Task ArchiveAsync(int id)
    {
        try
        {
            await CalendarService.ArchiveAsync(id);
            selectedSummary = null;
            await LoadAsync();
            successMessage = "Project calendar archived.";
        }
        catch (InvalidOperationException exception)
        {
            errorMessage = exception.Message;
        }
    }

    /// <summary>
    /// A guard for the case where no calendar is selected. In normal use the form is only rendered
    /// while selectedSummary is set.
    /// </summary>
    private async Task SaveExceptionAsync()
    {
        if (selectedSummary is null)
        {
            errorMessage = "Select a calendar before adding exceptions.";
            return;
        }
        try
        {
            // The form is reset only after the service call succeeds, so a rejected exception
            // stays in the form for correction.
            await CalendarService.AddOrUpdateExceptionAsync(selectedSummary.Calendar.Id, exceptionForm);
            ResetExceptionForm();
            selectedSummary = await CalendarService.GetSummaryAsync(selectedSummary.Calendar.Id);
            await LoadAsync();
            successMessage = "Calendar exception saved.";
        }
        catch (InvalidOperationException exception)
        {
            errorMessage = exception.Message;
        }
    }

    private void EditException(ProjectCalendarExceptionRow exception)
    {
        exceptionForm = new ProjectCalendarExceptionRequest
        {
            Date = exception.Date,
            IsWorkingDay = exception.IsWorkingDay,
            Name = exception.Name,
            Notes = exception.Notes
        };
    }

    /// <summary>
    /// Returns silently with no selection. The Remove buttons only render inside the details
    /// section, where a summary exists.
    /// </summary>
    private async Task RemoveExceptionAsync(int exceptionId)
    {
        if (selectedSummary is null)
        {
            return;
        }
        try
        {
            await CalendarService.RemoveExceptionAsync(selectedSummary.Calendar.Id, exceptionId);
            selectedSummary = await CalendarService.GetSummaryAsync(selectedSummary.Calendar.Id);
            await LoadAsync();
            successMessage = "Calendar exception removed.";
        }
        catch (InvalidOperationException exception)
        {
            errorMessage = exception.Message;
        }
    }

    private async Task AssignCalendarAsync()
    {
        try
        {
            // Throwing here sends the missing-selection case through the same catch as service
            // errors, so it appears in the same error message slot.
            if (assignmentProjectId <= 0 || assignmentCalendarId <= 0)
            {
                throw new InvalidOperationException("Select both a project and a calendar.");
            }
            await CalendarService.AssignCalendarToProjectAsync(assignmentProjectId, assignmentCalendarId);
            await LoadAsync();
            successMessage = "Project calendar assigned.";
        }
        catch (InvalidOperationException exception)
        {
            errorMessage = exception.Message;
        }
    }

    private async Task ClearAssignmentAsync()
    {
        try
        {
            // Clearing needs only a project. The calendar dropdown is ignored.
            if (assignmentProjectId <= 0)
            {
                throw new InvalidOperationException("Select a project before clearing its calendar.");
            }
            await CalendarService.ClearProjectCalendarAssignmentAsync(assignmentProjectId);
            await LoadAsync();
            successMessage = "Project calendar assignment cleared.";
        }
        catch (InvalidOperationException exception)
        {
            errorMessage = exception.Message;
        }
    }

    /// <summary>
    /// Returns the filters to their defaults and also drops the selected calendar before reloading.
    /// </summary>
    private async Task ResetFiltersAsync()
    {
        searchText = null;
        showArchived = false;
        selectedSummary = null;
        await LoadAsync();
    }

    /// <summary>
    /// Resets the form to a blank request and the weekday set to Monday to Friday. It does not
    /// touch editingCalendarId, so callers clear that themselves.
    /// </summary>
    private void ResetCalendarForm()
    {
        calendarForm = new ProjectCalendarRequest();
        selectedDays = ProjectCalendarService.DaysFromMask(WeekdayMask.MondayToFriday).ToHashSet();
    }

    private void ResetExceptionForm()
    {
        exceptionForm = new ProjectCalendarExceptionRequest { Date = DateOnly.FromDateTime(DateTime.Today) };
    }

    /// <summary>
    /// For a checkbox, ChangeEventArgs.Value carries a boxed bool. The "is true" pattern treats
    /// anything else, including null, as unchecked and removes the day.
    /// </summary>
    private void SetDay(DayOfWeek day, ChangeEventArgs args)
    {
        if (args.Value is true)
        {
            selectedDays.Add(day);
        }
        else
        {
            selectedDays.Remove(day);
        }
    }

    /// <summary>
    /// Sorts Monday first by mapping Sunday (enum value 0) to 7. For example, Sunday and Monday get
    /// keys 7 and 1 and render as "Mon, Sun". Each label is the first three letters of the enum
    /// name.
    /// </summary>
    private static string DaysText(int mask)
    {
        var labels = ProjectCalendarService.DaysFromMask(mask)
            .OrderBy(day => day == DayOfWeek.Sunday ? 7 : (int)day)
            .Select(day => day.ToString()[..3]);
        return string.Join(", ", labels);
    }

    /// <summary>
    /// A nested attribute that fixes this page's render mode to interactive server. The class-level
    /// attribute at the top of the class applies it.
    /// </summary>
    private sealed class InteractiveServerRenderModeAttribute : RenderModeAttribute
    {
        public override IComponentRenderMode Mode => RenderMode.InteractiveServer;
    }
}
