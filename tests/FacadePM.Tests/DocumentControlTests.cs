/*
 * Tests the document control features in two ways: through bUnit renders of the Blazor pages,
 * clicking and filling controls found by section heading and label, and directly through the
 * document, RFI, submittal and dashboard services. All tests share one host database from
 * FacadePmFactory, so each seeds its own project with a distinct number and looks rows up by
 * unique references. DbAsync opens a scope, runs the work and saves afterwards, which lets callers
 * add entities and return them with their keys filled in. One test signs in over HTTP as
 * administrator and checks the server-rendered registers; the others check the stored state
 * through fresh contexts.
 */
using AngleSharp.Dom;
using Bunit;
using FacadePM.Application.Documents;
using FacadePM.Domain.Entities;
using FacadePM.Domain.Enums;
using FacadePM.Infrastructure.Data;
using FacadePM.Web.Components.Pages;
using Microsoft.AspNetCore.Components;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace FacadePM.Tests;

/// <summary>
/// Project documents, RFIs, submittals and the document control dashboard. Each test
/// seeds its own project on the shared host database.
/// </summary>
public class DocumentControlTests(FacadePmFactory factory) : IClassFixture<FacadePmFactory>
{
    /// <summary>
    /// Due dates are seeded relative to the current day so labels such as overdue by one day are
    /// predictable.
    /// </summary>
    private static readonly DateOnly Today = DateOnly.FromDateTime(DateTime.Today);

    /// <summary>
    /// Resolves from a new scope on each call, so each service instance gets its own context.
    /// </summary>
    private T Service<T>() where T : notnull => factory.Services.CreateScope().ServiceProvider.GetRequiredService<T>();

    /// <summary>
    /// Saves after the work finishes, so work that only calls Add still persists; EF fills
    /// generated keys on save, so an entity returned from the work has its Id by the time the
    /// caller reads it.
    /// </summary>
    private async Task<TResult> DbAsync<TResult>(Func<FacadePmDbContext, Task<TResult>> work)
    {
        await using var scope = factory.Services.CreateAsyncScope();
        var db = scope.ServiceProvider.GetRequiredService<FacadePmDbContext>();
        var result = await work(db);
        await db.SaveChangesAsync();
        return result;
    }

    /// <summary>
    /// The inner save leaves nothing for the outer one to write; the project comes back with its
    /// key set for later requests.
    /// </summary>
    private Task<Project> ProjectAsync(string number) => DbAsync(async db =>
    {
        var project = new Project { ProjectNumber = number, Name = "Tower " + number, ClientName = "C", Location = "L", PlannedStartDate = new(2026, 1, 1), PlannedFinishDate = new(2026, 12, 1) };
        db.Projects.Add(project);
        await db.SaveChangesAsync();
        return project;
    });

    /// <summary>
    /// Picks the first section whose h2 starts with the heading, so prefix matching can pick an
    /// earlier section whose heading begins the same way.
    /// </summary>
    private static IElement Section<T>(IRenderedComponent<T> page, string heading) where T : IComponent =>
        page.FindAll("section").First(section => section.QuerySelector("h2")?.TextContent.StartsWith(heading) == true);

    /// <summary>
    /// Finds the first label in the section whose text starts with the caption and returns the
    /// first input, select or textarea inside it; a missing control only fails at the caller's next
    /// step.
    /// </summary>
    private static IElement Field<T>(IRenderedComponent<T> page, string heading, string caption) where T : IComponent =>
        Section(page, heading).QuerySelectorAll("label").First(label => label.TextContent.TrimStart().StartsWith(caption)).QuerySelector("input, select, textarea")!;

    /// <summary>
    /// Matches the first body row containing the text anywhere, then the button in that row whose
    /// text equals the label exactly.
    /// </summary>
    private static void Click<T>(IRenderedComponent<T> page, string rowText, string button) where T : IComponent =>
        page.FindAll("tbody tr").First(row => row.TextContent.Contains(rowText)).QuerySelectorAll("button").First(b => b.TextContent == button).Click();

    /// <summary>
    /// Searches every button on the page, so it clicks the first one with that exact text whatever
    /// section it sits in.
    /// </summary>
    private static void Button<T>(IRenderedComponent<T> page, string text) where T : IComponent =>
        page.FindAll("button").First(b => b.TextContent == text).Click();

    [Fact]
    public async Task PagesOpenSignedInWithTheirRegisters()
    {
        var project = await ProjectAsync("DC-GET");
        // Due yesterday, so both the register and the dashboard must show it as overdue by one
        // day.
        var document = await DbAsync(db => Task.FromResult(db.ProjectDocuments.Add(new ProjectDocument { ProjectId = project.Id, DocumentNumber = "GET-DOC", Title = "Elevation", DueDate = Today.AddDays(-1) }).Entity));
        await DbAsync(db => Task.FromResult(db.ProjectRfis.Add(new ProjectRfi { ProjectId = project.Id, RfiNumber = "GET-RFI", Title = "Bracket", Question = "Which?", RaisedBy = "Site", ResponsibleParty = "Architect" })));
        await DbAsync(db => Task.FromResult(db.ProjectSubmittals.Add(new ProjectSubmittal { ProjectId = project.Id, SubmittalNumber = "GET-SUB", Title = "Glass", SubmittedBy = "Glazier", ResponsibleParty = "Engineer" })));
        // Requests go through the real HTTP pipeline with an administrator signed in, checking
        // that each page renders its register.
        var browser = await factory.SignInAsAdminAsync();

        var documents = await browser.GetStringAsync($"/project-documents?projectId={project.Id}");
        Assert.Contains("Project Documents", documents);
        Assert.Contains("GET-DOC", documents);
        Assert.Contains("Overdue by 1 day", documents);
        Assert.Contains("GET-RFI", await browser.GetStringAsync($"/project-rfis?projectId={project.Id}"));
        Assert.Contains("GET-SUB", await browser.GetStringAsync($"/project-submittals?projectId={project.Id}"));
        var dashboard = await browser.GetStringAsync($"/document-control-dashboard?projectId={project.Id}");
        Assert.Contains("Document Register", dashboard);
        Assert.Contains("1 document overdue as of", dashboard);
        // The dashboard embeds the action register CSV; the empty field is the unset responsible
        // party, and Received is the status a new document gets when none is set.
        Assert.Contains($"Document,DC-GET,GET-DOC,Elevation,General,Received,,{Today.AddDays(-1):yyyy-MM-dd},Overdue by 1 day", dashboard);
    }

    [Fact]
    public async Task DocumentRegisterFiltersCreatesEditsAndArchives()
    {
        var project = await ProjectAsync("DC-REG");
        using var context = factory.CreatePageContext();
        var page = context.Render<ProjectDocuments>();
        const string form = "Create document";

        // Submitting the empty form first checks the missing-project message.
        page.Find("form").Submit();
        page.WaitForAssertion(() => Assert.Contains("Select a project.", page.Markup));
        Field(page, form, "Project").Change(project.Id.ToString());
        Field(page, form, "Document number").Change("REG-100");
        Field(page, form, "Title").Change("Shop drawing north");
        Field(page, form, "Type").Change(nameof(ProjectDocumentType.ShopDrawing));
        Field(page, form, "Revision").Change("A");
        Field(page, form, "Originator").Change("Fabricator");
        Field(page, form, "Date received").Change("2026-03-10");
        // A due date before the received date is rejected; moving it to 20 March then lets the
        // create succeed.
        Field(page, form, "Due date").Change("2026-03-01");
        page.Find("form").Submit();
        page.WaitForAssertion(() => Assert.Equal("Due date must be on or after the received date.", page.Find("p.validation-message").TextContent));
        Field(page, form, "Due date").Change("2026-03-20");
        page.Find("form").Submit();
        page.WaitForAssertion(() => Assert.Contains("Project document created.", page.Markup));

        // Filters take effect only on Apply; a Drawing filter hides the ShopDrawing just created.
        Field(page, "Filters", "Project").Change(project.Id.ToString());
        Field(page, "Filters", "Type").Change(nameof(ProjectDocumentType.Drawing));
        Button(page, "Apply");
        page.WaitForAssertion(() => Assert.Contains("No project documents match the current filters.", page.Markup));
        Field(page, "Filters", "Type").Change(nameof(ProjectDocumentType.ShopDrawing));
        // The lower-case fabric matches Fabricator, and a Due to bound of 20 March keeps a
        // document due on exactly that day.
        Field(page, "Filters", "Originator").Change("fabric");
        Field(page, "Filters", "Due to").Change("2026-03-20");
        Button(page, "Apply");
        page.WaitForAssertion(() => Assert.Single(page.FindAll("tbody tr")));

        Click(page, "REG-100", "Edit");
        Field(page, "Edit document", "Title").Change("Shop drawing north rev");
        page.Find("form").Submit();
        page.WaitForAssertion(() => Assert.Contains("Project document updated.", page.Markup));
        // Archiving drops the row from the filtered list; the stored row keeps its edited title
        // and is flagged as archived.
        Click(page, "REG-100", "Archive");
        page.WaitForAssertion(() => Assert.Contains("No project documents match the current filters.", page.Markup));
        var stored = await DbAsync(db => db.ProjectDocuments.SingleAsync(d => d.DocumentNumber == "REG-100"));
        Assert.Equal(("Shop drawing north rev", "A", true), (stored.Title, stored.Revision, stored.IsArchived));
        // Creating with a revision label also wrote one current revision record.
        Assert.Equal(1, await DbAsync(db => db.ProjectDocumentRevisions.CountAsync(r => r.ProjectDocumentId == stored.Id && r.IsCurrentRevision)));
    }

    [Fact]
    public async Task DocumentWorkflowCreatesRevisionsAppendsStatusAndMarksCurrent()
    {
        var project = await ProjectAsync("DC-FLOW");
        await Service<ProjectDocumentService>().CreateAsync(new ProjectDocumentRequest { ProjectId = project.Id, DocumentNumber = "FLOW-1", Title = "Anchors", Revision = "A" });
        using var context = factory.CreatePageContext();
        var page = context.Render<ProjectDocuments>();
        // Rows load asynchronously, so the click is retried until the row appears.
        page.WaitForAssertion(() => Click(page, "FLOW-1", "Workflow"));

        page.WaitForAssertion(() => Field(page, "Create revision", "Revision").Change("B"));
        Field(page, "Create revision", "Comments").Change("Updated fixings");
        // The workflow forms follow the first form on the page: index 1 creates a revision and
        // index 2 records a review status.
        page.FindAll("form")[1].Submit();
        page.WaitForAssertion(() => Assert.Contains("Document revision created.", page.Markup));
        Field(page, "Update review status", "Status").Change(nameof(ProjectDocumentStatus.ApprovedWithComments));
        Field(page, "Update review status", "Reviewed by").Change("Engineer");
        page.FindAll("form")[2].Submit();
        page.WaitForAssertion(() => Assert.Contains("Document review status updated.", page.Markup));
        Assert.Contains("Complete", Section(page, "Document workflow").TextContent);

        // Each first cell joins the revision label with its badge text, newest first; three review
        // rows are expected, one for each revision and one for the status update.
        Assert.Equal(["BCurrent", "ASuperseded"], Section(page, "Revision history").QuerySelectorAll("tbody tr td:first-child").Select(td => td.TextContent.Trim()));
        Assert.Equal(3, Section(page, "Review history").QuerySelectorAll("tbody tr").Length);
        // Marking A current supersedes B and copies A's label back onto the document.
        Click(page, "ASuperseded", "Mark current");
        page.WaitForAssertion(() => Assert.Contains("Document revision marked current.", page.Markup));
        Assert.Equal(["BSuperseded", "ACurrent"], Section(page, "Revision history").QuerySelectorAll("tbody tr td:first-child").Select(td => td.TextContent.Trim()));
        Assert.Equal("A", (await DbAsync(db => db.ProjectDocuments.SingleAsync(d => d.DocumentNumber == "FLOW-1"))).Revision);
    }

    [Fact]
    public async Task RfiPageCreatesWithLinkedDocumentMovesRespondsAndCloses()
    {
        var project = await ProjectAsync("DC-RFI");
        await Service<ProjectDocumentService>().CreateAsync(new ProjectDocumentRequest { ProjectId = project.Id, DocumentNumber = "RFI-DOC", Title = "Bracket drawing" });
        using var context = factory.CreatePageContext();
        var page = context.Render<ProjectRfis>();
        const string form = "Create RFI";

        Field(page, form, "Project").Change(project.Id.ToString());
        // The linked-document options load only after a project is chosen, so the check waits for
        // them.
        page.WaitForAssertion(() => Assert.Contains("RFI-DOC - Bracket drawing", Field(page, form, "Linked document").TextContent));
        var documentId = (await DbAsync(db => db.ProjectDocuments.SingleAsync(d => d.DocumentNumber == "RFI-DOC"))).Id;
        Field(page, form, "Linked document").Change(documentId.ToString());
        Field(page, form, "RFI number").Change("RFI-7");
        Field(page, form, "Title").Change("Bracket spacing");
        Field(page, form, "Question").Change("Confirm spacing?");
        Field(page, form, "Raised by").Change("Site");
        Field(page, form, "Responsible party").Change("Architect");
        page.Find("form").Submit();
        page.WaitForAssertion(() => Assert.Contains("RFI created.", page.Markup));
        // The register row names the linked document by its number.
        Assert.Contains("Document RFI-DOC", page.FindAll("tbody tr").First(row => row.TextContent.Contains("RFI-7")).TextContent);

        Click(page, "RFI-7", "Workflow");
        // Waits until the workflow panel has rendered its Submit button.
        page.WaitForAssertion(() => Button(page, "Submit"));
        page.WaitForAssertion(() => Assert.Contains("RFI moved to Submitted.", page.Markup));
        Button(page, "Under review");
        page.WaitForAssertion(() => Assert.Contains("RFI moved to UnderReview.", page.Markup));
        // Saving a response moves the RFI to Answered, which appears in the stored history between
        // UnderReview and Closed.
        Field(page, "Add response", "Response summary").Change("Use 600 centres.");
        page.FindAll("form")[1].Submit();
        page.WaitForAssertion(() => Assert.Contains("RFI response saved.", page.Markup));
        Button(page, "Close");
        page.WaitForAssertion(() => Assert.Contains("RFI closed.", page.Markup));
        // Submitting a closed RFI is refused with a message that names its status.
        Button(page, "Submit");
        page.WaitForAssertion(() => Assert.Contains("RFI RFI-7 is Closed and cannot move to Submitted.", page.Markup));

        var rfi = await DbAsync(db => db.ProjectRfis.Include(r => r.History).SingleAsync(r => r.RfiNumber == "RFI-7"));
        Assert.Equal((ProjectRfiStatus.Closed, Today, documentId, "Use 600 centres."), (rfi.Status, rfi.ClosedDate, rfi.LinkedProjectDocumentId!.Value, rfi.ResponseSummary));
        Assert.Equal([ProjectRfiStatus.Open, ProjectRfiStatus.Submitted, ProjectRfiStatus.UnderReview, ProjectRfiStatus.Answered, ProjectRfiStatus.Closed],
            rfi.History.OrderBy(h => h.Id).Select(h => h.Status));
        // Five history rows: the Open entry written on creation plus one for each later move.
        Assert.Equal(5, Section(page, "RFI history").QuerySelectorAll("tbody tr").Length);
    }

    [Fact]
    public async Task SubmittalPageCreatesWithLinksMovesRespondsAndCloses()
    {
        var project = await ProjectAsync("DC-SUB");
        await Service<ProjectDocumentService>().CreateAsync(new ProjectDocumentRequest { ProjectId = project.Id, DocumentNumber = "SUB-DOC", Title = "Glass spec" });
        await Service<ProjectRfiService>().CreateAsync(new ProjectRfiRequest { ProjectId = project.Id, RfiNumber = "SUB-RFI", Title = "Tint", Question = "Which tint?", RaisedBy = "Site", ResponsibleParty = "Architect" });
        using var context = factory.CreatePageContext();
        var page = context.Render<ProjectSubmittals>();
        const string form = "Create submittal";

        Field(page, form, "Project").Change(project.Id.ToString());
        // Waiting on the RFI options makes sure the project's linked choices have loaded before
        // they are picked.
        page.WaitForAssertion(() => Assert.Contains("SUB-RFI - Tint", Field(page, form, "Linked RFI").TextContent));
        Field(page, form, "Linked document").Change((await DbAsync(db => db.ProjectDocuments.SingleAsync(d => d.DocumentNumber == "SUB-DOC"))).Id.ToString());
        Field(page, form, "Linked RFI").Change((await DbAsync(db => db.ProjectRfis.SingleAsync(r => r.RfiNumber == "SUB-RFI"))).Id.ToString());
        Field(page, form, "Submittal number").Change("SUB-3");
        Field(page, form, "Title").Change("Glass sample");
        Field(page, form, "Submitted by").Change("Glazier");
        Field(page, form, "Responsible party").Change("Engineer");
        page.Find("form").Submit();
        page.WaitForAssertion(() => Assert.Contains("Submittal created.", page.Markup));

        Click(page, "SUB-3", "Workflow");
        page.WaitForAssertion(() => Button(page, "Submit"));
        page.WaitForAssertion(() => Assert.Contains("Submittal moved to Submitted.", page.Markup));
        // The response moves the submittal to Approved, as the stored history shows; the closed
        // date field on the same form then feeds Close.
        Field(page, "Add review response", "Response summary").Change("Approved as sampled.");
        page.FindAll("form")[1].Submit();
        page.WaitForAssertion(() => Assert.Contains("Submittal response saved.", page.Markup));
        Field(page, "Add review response", "Closed date").Change(Today.AddDays(2).ToString("yyyy-MM-dd"));
        Button(page, "Close");
        page.WaitForAssertion(() => Assert.Contains("Submittal closed.", page.Markup));

        var submittal = await DbAsync(db => db.ProjectSubmittals.Include(s => s.History).SingleAsync(s => s.SubmittalNumber == "SUB-3"));
        // The closed date is the one typed, two days ahead rather than today, and the type stays
        // General when none is chosen.
        Assert.Equal((ProjectSubmittalStatus.Closed, Today.AddDays(2), ProjectSubmittalType.General), (submittal.Status, submittal.ClosedDate, submittal.SubmittalType));
        Assert.NotNull(submittal.LinkedProjectDocumentId);
        Assert.NotNull(submittal.LinkedProjectRfiId);
        Assert.Equal([ProjectSubmittalStatus.Draft, ProjectSubmittalStatus.Submitted, ProjectSubmittalStatus.Approved, ProjectSubmittalStatus.Closed],
            submittal.History.OrderBy(h => h.Id).Select(h => h.Status));
    }

    [Fact]
    public async Task RevisionRulesKeepOneCurrentRevisionAndAppendHistory()
    {
        var project = await ProjectAsync("DC-REV");
        var documents = Service<ProjectDocumentService>();
        await documents.CreateAsync(new ProjectDocumentRequest { ProjectId = project.Id, DocumentNumber = "REV-1", Title = "Plan" });
        var document = (await documents.ListAsync(new ProjectDocumentFilter { ProjectId = project.Id })).Single();
        var status = new ProjectDocumentStatusUpdateRequest { ProjectId = project.Id, ProjectDocumentId = document.Id, Status = ProjectDocumentStatus.Rejected };
        // A status update needs a revision to attach to.
        Assert.Equal("Create a revision before recording a status update.", (await Assert.ThrowsAsync<InvalidOperationException>(() => documents.UpdateStatusAsync(status))).Message);

        foreach (var label in new[] { "A", "B" })
            await documents.CreateRevisionAsync(new ProjectDocumentRevisionRequest { ProjectId = project.Id, ProjectDocumentId = document.Id, Revision = label, ReviewDueDate = Today.AddDays(5), ResponsibleParty = "Engineer" });
        var revisions = (await documents.ListRevisionHistoryAsync(project.Id, document.Id)).ToList();
        // Listed newest first; B is due in five days while superseded A reads Complete.
        Assert.Equal([("B", true, "Due in 5 days"), ("A", false, "Complete")], revisions.Select(r => (r.Revision, r.IsCurrentRevision, r.ReviewDueStatusLabel)));

        // A status update on a superseded revision changes that revision only; on the current one the document follows.
        status.ProjectDocumentRevisionId = revisions[1].Id;
        await documents.UpdateStatusAsync(status);
        Assert.Equal(ProjectDocumentStatus.UnderReview, (await documents.GetByIdAsync(document.Id))!.Status);
        // Clearing the revision id targets the current revision, B, so the document itself closes
        // with today as its closed date.
        status.ProjectDocumentRevisionId = null;
        status.Status = ProjectDocumentStatus.Closed;
        await documents.UpdateStatusAsync(status);
        var stored = (await documents.GetByIdAsync(document.Id))!;
        Assert.Equal((ProjectDocumentStatus.Closed, Today, "B"), (stored.Status, stored.ClosedDate, stored.Revision));
        // Review history is newest first: B closed, A rejected, then the entries written when B
        // and A were created.
        Assert.Equal(["B", "A", "B", "A"], (await documents.ListReviewHistoryAsync(project.Id, document.Id)).Select(h => h.Revision));

        await documents.MarkRevisionCurrentAsync(project.Id, document.Id, revisions[1].Id);
        Assert.Equal(["A"], (await documents.ListRevisionHistoryAsync(project.Id, document.Id)).Where(r => r.IsCurrentRevision).Select(r => r.Revision));
        Assert.Equal("A", (await documents.GetByIdAsync(document.Id))!.Revision);
        var other = await ProjectAsync("DC-REV2");
        // Ids from one project are refused when passed under another project's id.
        await Assert.ThrowsAsync<InvalidOperationException>(() => documents.MarkRevisionCurrentAsync(other.Id, document.Id, revisions[0].Id));
    }

    [Fact]
    public async Task RfiAndSubmittalMovesAreRefusedWhenClosedAndCloseDatesDefault()
    {
        var project = await ProjectAsync("DC-MOVE");
        var other = await ProjectAsync("DC-MOVE2");
        var rfis = Service<ProjectRfiService>();
        var foreignDocument = await DbAsync(db => Task.FromResult(db.ProjectDocuments.Add(new ProjectDocument { ProjectId = other.Id, DocumentNumber = "F-1", Title = "Foreign" }).Entity));
        var request = new ProjectRfiRequest { ProjectId = project.Id, RfiNumber = "MV-1", Title = "Gap", Question = "?", RaisedBy = "Site", ResponsibleParty = "Architect", LinkedProjectDocumentId = foreignDocument.Id };
        // A linked document from another project is refused; without the link the RFI is created.
        Assert.Equal("The linked document must belong to the RFI's project.", (await Assert.ThrowsAsync<InvalidOperationException>(() => rfis.CreateAsync(request))).Message);
        request.LinkedProjectDocumentId = null;
        await rfis.CreateAsync(request);
        var rfi = (await rfis.ListAsync(new ProjectRfiFilter { ProjectId = project.Id })).Single();

        await rfis.UpdateStatusAsync(project.Id, rfi.Id, ProjectRfiStatus.Submitted, "Site", null);
        // Moving an RFI to the status it already has is refused.
        Assert.Equal("RFI MV-1 is already Submitted.", (await Assert.ThrowsAsync<InvalidOperationException>(() => rfis.UpdateStatusAsync(project.Id, rfi.Id, ProjectRfiStatus.Submitted, null, null))).Message);
        // With no raised date given, yesterday's closed date falls before it; a null closed date
        // defaults to today.
        Assert.Equal("Closed date must be on or after the raised date.", (await Assert.ThrowsAsync<InvalidOperationException>(() => rfis.CloseAsync(project.Id, rfi.Id, Today.AddDays(-1), null, null))).Message);
        await rfis.CloseAsync(project.Id, rfi.Id, null, "PM", "Done");
        Assert.Equal((ProjectRfiStatus.Closed, Today), ((await rfis.GetByIdAsync(rfi.Id))!.Status, (await rfis.GetByIdAsync(rfi.Id))!.ClosedDate));
        // Once closed, further moves and a second close are refused, and so is closing under the
        // wrong project.
        await Assert.ThrowsAsync<InvalidOperationException>(() => rfis.UpdateStatusAsync(project.Id, rfi.Id, ProjectRfiStatus.UnderReview, null, null));
        await Assert.ThrowsAsync<InvalidOperationException>(() => rfis.CloseAsync(project.Id, rfi.Id, null, null, null));
        await Assert.ThrowsAsync<InvalidOperationException>(() => rfis.CloseAsync(other.Id, rfi.Id, null, null, null));
        var history = (await rfis.ListHistoryAsync(project.Id, rfi.Id)).ToList();
        // History is newest first, and the Open entry written on creation carries the raiser's
        // name and a fixed comment.
        Assert.Equal([(ProjectRfiStatus.Closed, "PM", "Done"), (ProjectRfiStatus.Submitted, "Site", null), (ProjectRfiStatus.Open, "Site", "RFI raised.")],
            history.Select(h => (h.Status, h.ActionBy, h.Comments)));

        var submittals = Service<ProjectSubmittalService>();
        // Created directly as Cancelled, so a later move is refused.
        await submittals.CreateAsync(new ProjectSubmittalRequest { ProjectId = project.Id, SubmittalNumber = "MV-S", Title = "Panel", SubmittedBy = "Fab", ResponsibleParty = "Eng", Status = ProjectSubmittalStatus.Cancelled });
        var submittal = (await submittals.ListAsync(new ProjectSubmittalFilter { ProjectId = project.Id })).Single();
        Assert.Equal("Submittal MV-S is Cancelled and cannot move to UnderReview.",
            (await Assert.ThrowsAsync<InvalidOperationException>(() => submittals.UpdateStatusAsync(project.Id, submittal.Id, ProjectSubmittalStatus.UnderReview, null, null))).Message);
        // A response carrying Closed still closes the cancelled submittal and dates it today.
        await submittals.AddResponseAsync(new ProjectSubmittalResponseRequest { ProjectId = project.Id, ProjectSubmittalId = submittal.Id, Status = ProjectSubmittalStatus.Closed, ResponseSummary = "Withdrawn" });
        // The search text matches the submittal number without regard to case.
        var row = (await submittals.ListAsync(new ProjectSubmittalFilter { SearchText = "mv-s" })).Single();
        Assert.Equal((ProjectSubmittalStatus.Closed, Today, "Complete"), (row.Status, row.ClosedDate, row.DueStatusLabel));
        // Two history entries: creation and the closing response.
        Assert.Equal(2, (await submittals.ListHistoryAsync(project.Id, submittal.Id)).Count());
    }

    [Fact]
    public async Task DashboardCountsOverdueByAsOfDateAndExportsRegisters()
    {
        var project = await ProjectAsync("DC-DASH");
        // A fixed as-of date makes the due labels independent of the day the test runs.
        var asOf = new DateOnly(2026, 5, 10);
        await DbAsync(db =>
        {
            db.ProjectDocuments.AddRange(
                new ProjectDocument { ProjectId = project.Id, DocumentNumber = "D-LATE", Title = "Late", DueDate = asOf.AddDays(-1), ResponsibleParty = "Eng" },
                new ProjectDocument { ProjectId = project.Id, DocumentNumber = "D-DONE", Title = "Done", DueDate = asOf.AddDays(-5), Status = ProjectDocumentStatus.ApprovedWithComments },
                new ProjectDocument { ProjectId = project.Id, DocumentNumber = "D-SOON", Title = "Soon", DueDate = asOf.AddDays(3) },
                new ProjectDocument { ProjectId = project.Id, DocumentNumber = "D-ARCH", Title = "Archived", DueDate = asOf.AddDays(-9), IsArchived = true });
            db.ProjectRfis.AddRange(
                new ProjectRfi { ProjectId = project.Id, RfiNumber = "R-TODAY", Title = "Today", Question = "?", RaisedBy = "S", ResponsibleParty = "A", DateRaised = asOf.AddDays(-10), DueDate = asOf },
                new ProjectRfi { ProjectId = project.Id, RfiNumber = "R-ANS", Title = "Answered", Question = "?", RaisedBy = "S", ResponsibleParty = "A", DateRaised = asOf.AddDays(-10), DueDate = asOf.AddDays(-2), Status = ProjectRfiStatus.Answered, ResponseDate = asOf });
            // Has no due date and awaits resubmission, which raises the Info and Warning messages;
            // the comma and quotes in the title exercise CSV escaping.
            db.ProjectSubmittals.Add(new ProjectSubmittal { ProjectId = project.Id, SubmittalNumber = "S-RR", Title = "Panels, north \"A\"", SubmittedBy = "F", ResponsibleParty = "E", Status = ProjectSubmittalStatus.ReviseAndResubmit });
            return Task.FromResult(0);
        });
        var dashboard = Service<DocumentControlDashboardService>();

        var report = await dashboard.GenerateAsync(project.Id, asOf);
        var counts = report.SummaryRows.ToDictionary(row => row.Label, row => row.Count);
        Assert.Equal((3, 2, 1), (counts["Documents"], counts["Open documents"], counts["Overdue documents"]));
        Assert.Equal((2, 1, 0), (counts["RFIs"], counts["Open RFIs"], counts["Overdue RFIs"]));
        // Due within 7 days covers R-TODAY at 0 days and D-SOON at 3 days.
        Assert.Equal((1, 1, 0, 2), (counts["Submittals"], counts["Open submittals"], counts["Overdue submittals"], counts["Due within 7 days"]));
        // The action register lists open dated items in due order; S-RR has no due date and does
        // not appear.
        Assert.Equal(["D-LATE", "R-TODAY", "D-SOON"], report.ActionRegister.Select(row => row.Reference));
        Assert.Equal(["Overdue by 1 day", "Due today", "Due in 3 days"], report.ActionRegister.Select(row => row.DueStatus));
        Assert.Equal([("Warning", "1 document overdue as of 2026-05-10."), ("Info", "1 open record(s) have no due date."), ("Warning", "1 submittal(s) await resubmission.")],
            report.Warnings.Select(w => (w.Severity, w.Message)));
        Assert.Contains("Submittal,DC-DASH,S-RR,\"Panels, north \"\"A\"\"\",General,ReviseAndResubmit,E,,No due date\r\n", report.SubmittalRegisterCsv);
        Assert.StartsWith("Register,Project,Reference,Title,Detail,Status,Responsible,Due date,Due status\r\nDocument,DC-DASH,D-LATE,Late,General,Received,Eng,2026-05-09,Overdue by 1 day", report.ActionRegisterCsv);
        Assert.Contains("Project: DC-DASH - Tower DC-DASH", report.SummaryExportText);
        Assert.Contains("Overdue documents: 1", report.SummaryExportText);

        var nextDay = await dashboard.GenerateAsync(project.Id, asOf.AddDays(1));
        Assert.Equal(1, nextDay.SummaryRows.Single(row => row.Label == "Overdue RFIs").Count);
        // A null project covers all active projects with an explanatory first warning; an unknown
        // id returns only a not-found warning.
        var allProjects = await dashboard.GenerateAsync(null, asOf);
        Assert.Equal("No project selected: the registers cover all active projects.", allProjects.Warnings[0].Message);
        Assert.Contains(allProjects.DocumentRegister, row => row.ProjectNumber == "DC-DASH");
        Assert.Equal("Project 999999 was not found.", (await dashboard.GenerateAsync(999999, asOf)).Warnings.Single().Message);
    }
}
