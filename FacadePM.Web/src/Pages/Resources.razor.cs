/*
 * Code-behind for a page that lists resource register rows and lets the user filter, archive and
 * reset them. Every change goes through LoadAsync, which copies the type and kind dropdown text
 * into the shared filter before calling the search service, so the list always reflects the
 * current filter.
 */
using FacadePM.Application.Resources;
using FacadePM.Domain.Enums;
using Microsoft.AspNetCore.Components;
namespace FacadePM.Web.Components.Pages;
public partial class Resources
{
[Inject] private ResourceManagementService ResourceService { get; set; } = null!;
    private List<ResourceRegisterRow> resources = new();
    private readonly ResourceManagementFilter filter = new();
    private string typeFilter = string.Empty;
    private string kindFilter = string.Empty;
    private readonly ResourceType[] resourceTypes = Enum.GetValues<ResourceType>();
    private readonly ResourceKind[] resourceKinds = Enum.GetValues<ResourceKind>();
    protected override async Task OnInitializedAsync() => await LoadAsync();
    private async Task LoadAsync()
    {
        // Text that does not parse as an enum name, including the cleared value, sets the property
        // to null so the search does not restrict by type.
        filter.ResourceType = Enum.TryParse<ResourceType>(typeFilter, out var type) ? type : null;
        filter.ResourceKind = Enum.TryParse<ResourceKind>(kindFilter, out var kind) ? kind : null;
        resources = await ResourceService.SearchAsync(filter);
    }
    private async Task ArchiveAsync(int id)
    {
        await ResourceService.ArchiveAsync(id);
        // Reloading with the same filter refreshes the list after the archive.
        await LoadAsync();
    }
    private async Task ResetFiltersAsync()
    {
        filter.SearchText = null;
        filter.ResourceType = null;
        filter.ResourceKind = null;
        filter.ActiveOnly = false;
        filter.CapacityTrackedOnly = false;
        filter.ComplianceWarningsOnly = false;
        filter.ShowArchived = false;
        // These strings must be cleared as well, or LoadAsync would write the old type and kind
        // back into the filter.
        typeFilter = string.Empty;
        kindFilter = string.Empty;
        await LoadAsync();
    }
    /// <summary>
    /// The 0.## format drops trailing zeros, so a capacity of 7.50 with unit m2 shows as "7.5
    /// m2/day".
    /// </summary>
    private static string CapacityLabel(ResourceRegisterRow resource)
        => resource.IsCapacityTracked
            ? $"{resource.StandardCapacityPerDay:0.##} {resource.UnitOfMeasure}/day"
            : "Not tracked";
}
