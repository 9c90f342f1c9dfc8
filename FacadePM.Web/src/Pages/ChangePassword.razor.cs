/*
 * Lets a signed-in user change their own password. SaveAsync first clears any earlier feedback and
 * checks that the new password matches its confirmation. It then reads the numeric user id from
 * the NameIdentifier claim and sends the request to LocalUserService. The three password fields
 * are cleared and a success message shown only when the service reports success; otherwise the
 * typed values stay and the service's error is shown.
 */
using System.Security.Claims;
using FacadePM.Application.Auth;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;

namespace FacadePM.Web.Components.Pages;

[Authorize]
[Route("/change-password")]
public partial class ChangePassword
{
    [Inject]
    private AuthenticationStateProvider AuthenticationStateProvider { get; set; } = null!;

    [Inject]
    private LocalUserService UserService { get; set; } = null!;

    private string currentPassword = string.Empty;
    private string newPassword = string.Empty;
    private string confirmPassword = string.Empty;
    private string? message;
    private string? error;

    private async Task SaveAsync()
    {
        // Clearing both first means a message from an earlier attempt never shows next to this
        // attempt's outcome.
        message = null;
        error = null;

        if (newPassword != confirmPassword)
        {
            error = "The new passwords do not match.";

            return;
        }

        AuthenticationState authState = await AuthenticationStateProvider.GetAuthenticationStateAsync();
        var user = authState.User;

        // A missing claim or a non-numeric value both make the parse fail, so the service is never
        // called without a valid id.
        if (!int.TryParse(user.FindFirstValue(System.Security.Claims.ClaimTypes.NameIdentifier), out int userId))
        {
            error = "The current local user could not be identified.";

            return;
        }

        // The same id fills the first and fourth arguments, followed by the identity name, which
        // may be null.
        PasswordChangeResult result = await UserService.ChangePasswordAsync(
            userId,
            currentPassword,
            newPassword,
            userId,
            user.Identity?.Name);

        if (!result.Succeeded)
        {
            error = result.Error;

            return;
        }

        // Only reached on success, so a failed attempt keeps the user's input for correction.
        currentPassword = string.Empty;
        newPassword = string.Empty;
        confirmPassword = string.Empty;
        message = "Password changed.";
    }
}
