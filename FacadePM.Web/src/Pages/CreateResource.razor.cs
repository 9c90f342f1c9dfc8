/*
 * Creates one resource from an instance prefilled with day-based defaults, then moves to the new
 * resource's edit page on success or keeps the service's error messages on failure.
 */
using FacadePM.Application.Resources;
using FacadePM.Domain.Entities;
using FacadePM.Domain.Enums;
using Microsoft.AspNetCore.Components;

namespace FacadePM.Web.Components.Pages;

public partial class CreateResource
{
    [Inject]
    private NavigationManager Navigation { get; set; } = default!;

    [Inject]
    private ResourceManagementService ResourceService { get; set; } = default!;

    private readonly Resource resource = new()
    {
        UnitOfMeasure = "day",
        CostRateUnit = "per day",
        IsActive = true,
        DefaultAvailabilityPerDay = 1
    };
    private readonly ResourceType[] resourceTypes = Enum.GetValues<ResourceType>();
    private readonly ResourceKind[] resourceKinds = Enum.GetValues<ResourceKind>();
    private List<string> errors = [];

    private async Task SaveAsync()
    {
        var result = await ResourceService.CreateResourceAsync(resource);
        if (result.Succeeded)
        {
            // The relative path resolves against the app's base URI, putting the new id into the
            // edit route.
            Navigation.NavigateTo($"resources/{result.ResourceId}/edit");
            return;
        }

        // Replaces the list rather than appending, so only the latest attempt's errors remain.
        errors = result.Errors.ToList();
    }
}
