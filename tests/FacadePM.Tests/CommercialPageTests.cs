/*
 * Renders commercial create and detail pages with bunit and checks what they save to a migrated
 * test database. xUnit builds a new instance of the class for each test, so InitializeAsync gives
 * each test its own service provider and database. The pages resolve their services through a
 * fallback to one scope, which is the same scope the Db property uses. The checks reread saved
 * rows without tracking and compare the amounts the pages recalculated.
 */
using AngleSharp.Dom;
using Bunit;
using FacadePM.Domain.Entities;
using FacadePM.Domain.Enums;
using FacadePM.Infrastructure.Data;
using FacadePM.Web.Components.Pages;
using Microsoft.AspNetCore.Components;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace FacadePM.Tests;

/// <summary>
/// Page actions rendered with bunit over the services of a migrated test database.
/// </summary>
public sealed class CommercialPageTests : IAsyncLifetime
{
    private ServiceProvider provider = null!;
    private AsyncServiceScope scope;
    /// <summary>
    /// The page's own services come from this context and fall back to the scope for everything
    /// else.
    /// </summary>
    private readonly BunitContext context = new();

    private FacadePmDbContext Db => scope.ServiceProvider.GetRequiredService<FacadePmDbContext>();
    private NavigationManager Navigation => context.Services.GetRequiredService<NavigationManager>();

    public async Task InitializeAsync()
    {
        provider = await TestDatabase.CreateServicesAsync();
        scope = provider.CreateAsyncScope();
        context.Services.AddFallbackServiceProvider(scope.ServiceProvider);
        // Marks rendering as interactive so the pages handle form submits and change events.
        context.SetRendererInfo(new RendererInfo("Server", isInteractive: true));
    }

    public async Task DisposeAsync()
    {
        // Disposes in reverse order of creation, so the renderer is gone before its scope and
        // provider.
        await context.DisposeAsync();
        await scope.DisposeAsync();
        await provider.DisposeAsync();
    }

    /// <summary>The input, select or text area inside the label whose caption starts with the text.</summary>
    private static IElement Field<T>(IRenderedComponent<T> page, string caption) where T : IComponent =>
        page.FindAll("label").First(label => label.TextContent.TrimStart().StartsWith(caption)).QuerySelector("input, select, textarea")!;

    [Fact]
    public async Task CreateCostCodeShowsTheMessageForADuplicateAndSavesAUniqueCode()
    {
        Db.CostCodes.Add(new CostCode { Code = "CC-01", Name = "Existing" });
        await Db.SaveChangesAsync();
        var page = context.Render<CreateCostCode>();

        // A duplicate code shows the validation message and does not navigate.
        Field(page, "Code").Change("CC-01");
        Field(page, "Name").Change("Facade panels");
        page.Find("form").Submit();
        page.WaitForAssertion(() => Assert.Contains("Cost code must be unique.", page.Markup));
        Assert.DoesNotContain("cost-codes", Navigation.Uri);

        // Only the code changes; the name typed earlier is still bound and is saved with the
        // unique code.
        Field(page, "Code").Change("CC-02");
        page.Find("form").Submit();
        page.WaitForAssertion(() => Assert.EndsWith("/cost-codes", Navigation.Uri));
        // A new code is saved as active.
        Assert.True(await Db.CostCodes.AnyAsync(c => c.Code == "CC-02" && c.Name == "Facade panels" && c.IsActive));
    }

    [Fact]
    public async Task CreateBudgetItemStoresRecalculatedAmounts()
    {
        var project = CommercialTests.NewProject("P1");
        Db.Projects.Add(project);
        await Db.SaveChangesAsync();
        var page = context.Render<CreateBudgetItem>();

        Field(page, "Project").Change(project.Id.ToString());
        Field(page, "Code").Change("B-100");
        Field(page, "Name").Change("Curtain wall");
        Field(page, "Original quantity").Change("100");
        Field(page, "Original rate").Change("50");
        Field(page, "Approved variations").Change("500");
        Field(page, "Actual cost").Change("1000");
        Field(page, "Forecast cost to complete").Change("3000");
        page.Find("form").Submit();

        page.WaitForAssertion(() => Assert.EndsWith("/budget-items", Navigation.Uri));
        var item = await Db.BudgetItems.AsNoTracking().SingleAsync();
        // The original amount is 100 × 50 = 5000, the revised amount 5000 + 500 variations = 5500,
        // and the forecast final cost is 1000 actual + 3000 to complete = 4000.
        Assert.Equal((project.Id, 5000m, 5500m, 4000m), (item.ProjectId, item.OriginalAmount, item.RevisedAmount, item.ForecastFinalCost));
    }

    [Fact]
    public async Task ManualClaimLineSubmitsAndRecalculatesTheDraftClaim()
    {
        var claim = CommercialTests.NewClaim(CommercialTests.NewProject("P1"), "C1", ClaimStatus.Draft);
        // A retention of 10 is what separates the gross and net amounts below.
        claim.RetentionAmount = 10;
        Db.ProgressClaims.Add(claim);
        await Db.SaveChangesAsync();
        var page = context.Render<ProgressClaimDetails>(parameters => parameters.Add(p => p.Id, claim.Id));

        Field(page, "Description").Change("Manual extra");
        Field(page, "Previous quantity").Change("2");
        Field(page, "Current quantity").Change("5");
        Field(page, "Rate").Change("20");
        page.Find("form").Submit();

        page.WaitForAssertion(() => Assert.Contains("Claim line added.", page.Markup));
        var saved = await Db.ProgressClaims.AsNoTracking().Include(c => c.Lines).SingleAsync();
        var line = Assert.Single(saved.Lines);
        // The total quantity is 2 + 5 = 7, the current amount 5 × 20 = 100, and the total amount 7
        // × 20 = 140.
        Assert.Equal(("Manual extra", 7m, 100m, 140m), (line.Description, line.TotalClaimedQuantity, line.CurrentClaimAmount, line.TotalClaimedAmount));
        // The claim is recalculated from its single line: gross 100, net 100 − 10 retention = 90.
        Assert.Equal((100m, 90m), (saved.GrossClaimAmount, saved.NetClaimAmount));
        Assert.Contains("Manual extra", page.Markup);
    }
}
