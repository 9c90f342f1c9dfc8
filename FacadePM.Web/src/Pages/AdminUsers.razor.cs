/*
 * Admin page that lists local users in a table and lets roles be changed per user through
 * checkboxes, with the render tree built by hand. LoadAsync fills the users list and a per-user
 * working copy of roles in selectedRoles. Checkbox changes only edit that copy through ToggleRole.
 * The Save button sends one user's set to AssignRolesAsync and then reloads everything. The
 * message field holds either the success text or the service's error text, and it is shown above
 * the table on the next render.
 */
using System.Security.Claims;
using FacadePM.Application.Auth;
using FacadePM.Domain.Enums;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace FacadePM.Web.Components.Pages;

/// <summary>
/// Only callers meeting the AdminOnly policy can reach this route.
/// </summary>
[Authorize(Policy = "AdminOnly")]
[Route("/admin/users")]
public class AdminUsers : ComponentBase
{
    [Inject]
    private LocalUserService UserService { get; set; } = null!;

    [Inject]
    private AuthenticationStateProvider AuthenticationStateProvider { get; set; } = null!;

    private IReadOnlyList<LocalUserRow> users = Array.Empty<LocalUserRow>();
    /// <summary>
    /// Keyed by user id, this holds the unsaved checkbox state for every listed user. Rendering
    /// reads it directly, so it must hold an entry for each user in users.
    /// </summary>
    private readonly Dictionary<int, HashSet<ApplicationRole>> selectedRoles = [];
    private string? message;

    /// <summary>
    /// Sequence numbers are fixed per source position. Each loop iteration reuses the same numbers,
    /// which lets the diff match rows and checkboxes by position.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(titleBuilder => titleBuilder.AddContent(2, "Users and Roles")));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\n\n");
        builder.AddMarkupContent(4, "<header class=\"page-header\"><div><h1>Users and roles</h1>\n        <p>Manage local FacadePM role assignments.</p></div></header>");

        if (!string.IsNullOrWhiteSpace(message))
        {
            builder.OpenElement(5, "p");
            builder.AddAttribute(6, "class", "success-message");
            builder.AddContent(7, message);
            builder.CloseElement();
        }

        // Returning early skips the table entirely, but any message set above is still rendered.
        if (users.Count == 0)
        {
            builder.AddMarkupContent(8, "<p class=\"empty-state\">No local users found.</p>");
            return;
        }

        builder.OpenElement(9, "table");
        builder.AddAttribute(10, "class", "data-table");
        builder.AddMarkupContent(11, "<thead><tr><th>User</th><th>Display name</th><th>Active</th><th>Password</th><th>Roles</th><th>Last login</th><th></th></tr></thead>\n        ");
        builder.OpenElement(12, "tbody");

        foreach (var user in users)
        {
            builder.OpenElement(13, "tr");

            builder.OpenElement(14, "td");
            builder.AddContent(15, user.UserName);
            builder.CloseElement();
            builder.AddMarkupContent(16, "\n                    ");

            builder.OpenElement(17, "td");
            builder.AddContent(18, user.DisplayName);
            builder.CloseElement();
            builder.AddMarkupContent(19, "\n                    ");

            builder.OpenElement(20, "td");
            builder.AddContent(21, user.IsActive ? "Yes" : "No");
            builder.CloseElement();
            builder.AddMarkupContent(22, "\n                    ");

            builder.OpenElement(23, "td");
            // A required password change takes precedence over the last change time. Otherwise the
            // time is shown in the "u" format, or "-" when it is null.
            builder.AddContent(24, user.MustChangePassword
                ? "Change required"
                : user.PasswordChangedAt?.ToString("u") ?? "-");
            builder.CloseElement();
            builder.AddMarkupContent(25, "\n                    ");

            builder.OpenElement(26, "td");
            foreach (var role in LocalAuthDefaults.AllRoles)
            {
                builder.OpenElement(27, "label");
                builder.AddAttribute(28, "class", "checkbox-label inline-checkbox");
                builder.OpenElement(29, "input");
                builder.AddAttribute(30, "type", "checkbox");
                // A direct index throws KeyNotFoundException if a user has no entry, so this
                // relies on LoadAsync having seeded every id.
                builder.AddAttribute(31, "checked", selectedRoles[user.Id].Contains(role));
                // The handler captures the foreach variables user and role. These are fresh on
                // each iteration, so each checkbox toggles its own user and role pair.
                builder.AddAttribute(32, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, args => ToggleRole(user.Id, role, args)));
                builder.CloseElement();
                builder.AddMarkupContent(33, "\n                                ");
                builder.AddContent(34, role);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddMarkupContent(35, "\n                    ");

            builder.OpenElement(36, "td");
            builder.AddContent(37, user.LastLoginAt?.ToString("u") ?? "-");
            builder.CloseElement();
            builder.AddMarkupContent(38, "\n                    ");

            builder.OpenElement(39, "td");
            builder.OpenElement(40, "button");
            builder.AddAttribute(41, "type", "button");
            builder.AddAttribute(42, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SaveRolesAsync(user.Id)));
            builder.AddContent(43, "Save roles");
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// The first render can run while this await is pending, so the empty-state text may appear
    /// briefly before users arrive.
    /// </summary>
    protected override async Task OnInitializedAsync() => await LoadAsync();

    private async Task LoadAsync()
    {
        users = await UserService.ListUsersAsync();
        // Clearing and rebuilding throws away unsaved toggles on every row, not just the row that
        // was saved.
        selectedRoles.Clear();
        foreach (var user in users)
            selectedRoles[user.Id] = user.Roles.ToHashSet();
    }

    private void ToggleRole(int userId, ApplicationRole role, ChangeEventArgs args)
    {
        // This fallback creates an empty set for an id that was never loaded, so a toggle does not
        // throw.
        if (!selectedRoles.TryGetValue(userId, out var roles))
        {
            roles = [];
            selectedRoles[userId] = roles;
        }

        // A checkbox change carries a bool. Any value other than true, including null, is treated
        // as unchecked and removes the role.
        if (args.Value is true)
            roles.Add(role);
        else
            roles.Remove(role);
    }

    private async Task SaveRolesAsync(int userId)
    {
        try
        {
            var (actorUserId, actorUserName) = await GetActorAsync();
            // Only InvalidOperationException is caught, and its text becomes the message. On that
            // failure LoadAsync is skipped, so the user's pending selections stay on screen. Any
            // other exception type propagates.
            await UserService.AssignRolesAsync(userId, selectedRoles[userId], actorUserId, actorUserName);
            message = "Roles updated.";
            await LoadAsync();
        }
        catch (InvalidOperationException ex)
        {
            message = ex.Message;
        }
    }

    private async Task<(int? UserId, string? UserName)> GetActorAsync()
    {
        var state = await AuthenticationStateProvider.GetAuthenticationStateAsync();
        var user = state.User;
        // A missing or non-numeric NameIdentifier claim gives a null actor id instead of throwing.
        var userId = int.TryParse(user.FindFirstValue(ClaimTypes.NameIdentifier), out var parsed) ? parsed : (int?)null;
        return (userId, user.Identity?.Name);
    }
}
