using FacadePM.Domain.Entities;
using FacadePM.Domain.Enums;
using FacadePM.Domain.ValueObjects;
using FacadePM.Infrastructure.Persistence;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.EntityFrameworkCore;

namespace FacadePM.Web.Components.Pages;

[Authorize(Roles = "Administrator,ProjectManager,CommercialManager")]
[Route("/project-risks")]
public partial class ProjectRisks : ComponentBase, IAsyncDisposable
{
    /// <summary>
    /// Starts null, so any code that reads it must handle the case where no risk is held.
    /// </summary>
    private ProjectRisk? selected;
    /// <summary>
    /// These three text fields start as empty strings rather than null, unlike the nullable message
    /// fields below.
    /// </summary>
    private string searchText = string.Empty;
    private string statusText = string.Empty;
    private string categoryText = string.Empty;
    private string? errorMessage;
    private string? successMessage;
    private string? licenceMessage;
    /// <summary>
    /// With no initializer, projectId and minimumScore start at zero and every flag below starts
    /// false.
    /// </summary>
    private int projectId;
    private int minimumScore;
    private bool overdueOnly;
    private bool showArchived;
    private bool editing;
    private bool saving;
    private bool licenceEnabled;
    private bool activityPickerOpen;
    private bool mounted;
}
