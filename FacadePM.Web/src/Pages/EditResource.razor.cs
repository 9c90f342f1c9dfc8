using FacadePM.Application.Resources;
using FacadePM.Domain.Entities;
using FacadePM.Domain.Enums;
using Microsoft.AspNetCore.Components;

namespace FacadePM.Web.Components.Pages;

/// <summary>
/// The plain edit form behind /resources/{id}/edit, the target of create and of the register's
/// Edit link. A blank code gets a new automatic code on save.
/// </summary>
public partial class EditResource
{
    [Parameter] public int Id { get; set; }

    [Inject]
    private ResourceManagementService ResourceService { get; set; } = default!;

    private Resource? resource;
    private bool loaded;
    private readonly ResourceType[] resourceTypes = Enum.GetValues<ResourceType>();
    private readonly ResourceKind[] resourceKinds = Enum.GetValues<ResourceKind>();
    private List<string> errors = [];
    private string? statusMessage;

    protected override async Task OnParametersSetAsync()
    {
        resource = await ResourceService.GetResourceAsync(Id);
        loaded = true;
    }

    private async Task SaveAsync()
    {
        statusMessage = null;
        var result = await ResourceService.UpdateResourceAsync(resource!);
        errors = result.Errors.ToList();
        if (result.Succeeded) statusMessage = "Resource saved.";
    }
}
