using FacadePM.Application.Admin;
using FacadePM.Domain.Entities;
using FacadePM.Domain.Enums;
using FacadePM.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace FacadePM.Application.Auth;

public sealed record FirstUseSetupResult(bool Succeeded, string? Error);

/// <summary>On success UserId, UserName and DisplayName are set; on failure the names are empty.</summary>
public sealed record LoginResult(bool Succeeded, int? UserId, string UserName, string DisplayName, IReadOnlyList<ApplicationRole> Roles, bool MustChangePassword)
{
    public static LoginResult Failed { get; } = new(false, null, string.Empty, string.Empty, [], false);
}

public sealed record PasswordChangeResult(bool Succeeded, string? Error);

public sealed record LocalUserRow(int Id, string UserName, string DisplayName, bool IsActive, bool MustChangePassword, DateTime? PasswordChangedAt, DateTime? LastLoginAt, IReadOnlyList<ApplicationRole> Roles);

/// <summary>
/// Local accounts: the first-use setup of the seeded administrator, sign-in checks, password
/// changes and role assignment. Passwords are kept only as one-way hashes (LocalPasswordHasher);
/// the minimum length comes from the settings. Sign-ins, failures and changes are audited.
/// </summary>
public sealed class LocalUserService(IDbContextFactory<FacadePmDbContext> contextFactory, ApplicationSettingsService settings, ApplicationAuditService audit)
{
    /// <summary>
    /// True while no account exists, or the seeded administrator has no usable password yet or
    /// must still change it. Called on every request.
    /// </summary>
    public async Task<bool> IsFirstUseSetupRequiredAsync(CancellationToken cancellationToken = default)
    {
        await using var context = await contextFactory.CreateDbContextAsync(cancellationToken);
        var admin = await context.LocalUsers.AsNoTracking()
            .Where(user => user.UserName == LocalAuthDefaults.DevelopmentAdminUserName)
            .Select(user => new { user.PasswordHash, user.MustChangePassword })
            .FirstOrDefaultAsync(cancellationToken);
        return admin is null
            ? !await context.LocalUsers.AnyAsync(cancellationToken)
            : !LocalPasswordHasher.IsUsable(admin.PasswordHash) || admin.MustChangePassword;
    }

    /// <summary>
    /// Sets the seeded administrator's password (creating that account when no account exists)
    /// and clears MustChangePassword. Fails when setup is complete or the password is too short.
    /// </summary>
    public async Task<FirstUseSetupResult> CompleteFirstUseSetupAsync(string password, CancellationToken cancellationToken = default)
    {
        if (!await IsFirstUseSetupRequiredAsync(cancellationToken))
            return new(false, "First-use setup is already complete.");
        if (await CheckPolicyAsync(password, cancellationToken) is { } policyError)
            return new(false, policyError);

        await using var context = await contextFactory.CreateDbContextAsync(cancellationToken);
        var admin = await context.LocalUsers.FirstOrDefaultAsync(user => user.UserName == LocalAuthDefaults.DevelopmentAdminUserName, cancellationToken);
        if (admin is null)
            context.LocalUsers.Add(admin = NewAdministrator());
        admin.PasswordHash = LocalPasswordHasher.Hash(password);
        admin.MustChangePassword = false;
        admin.IsActive = true;
        admin.PasswordChangedAt = DateTime.UtcNow;
        await context.SaveChangesAsync(cancellationToken);
        await audit.RecordAsync(new AuditEventRequest("FirstUseSetupCompleted", "Auth", "Administrator password created at first use.", admin.Id, UserId: admin.Id, UserName: admin.UserName), cancellationToken);
        return new(true, null);
    }

    /// <summary>
    /// Seeds the administrator when no account exists and the AllowDevelopmentAdminSeed setting is
    /// on. Its password is unusable until first use sets it; MustChangePassword follows the
    /// RequireDefaultAdminPasswordChange setting. Does nothing on later starts.
    /// </summary>
    public async Task EnsureDevelopmentAdminAsync()
    {
        await using var context = await contextFactory.CreateDbContextAsync();
        var snapshot = await settings.GetSnapshotAsync();
        if (!snapshot.AllowDevelopmentAdminSeed || await context.LocalUsers.AnyAsync())
            return;
        var admin = NewAdministrator();
        admin.MustChangePassword = snapshot.RequireDefaultAdminPasswordChange;
        context.LocalUsers.Add(admin);
        await context.SaveChangesAsync();
        await audit.RecordAsync(new AuditEventRequest("DevelopmentAdminSeeded", "Auth", "Administrator account seeded; its password is set at first use.", admin.Id));
    }

    /// <summary>Fails for an unknown or inactive user or a wrong password; success records LastLoginAt.</summary>
    public async Task<LoginResult> ValidateLoginAsync(string userName, string password, CancellationToken cancellationToken = default)
    {
        var name = (userName ?? string.Empty).Trim();
        await using var context = await contextFactory.CreateDbContextAsync(cancellationToken);
        var user = await context.LocalUsers.Include(item => item.Roles)
            .FirstOrDefaultAsync(item => item.UserName.ToLower() == name.ToLower(), cancellationToken);
        if (user is null || !user.IsActive || !LocalPasswordHasher.Verify(password ?? string.Empty, user.PasswordHash))
        {
            await audit.RecordAsync(new AuditEventRequest("LoginFailed", "Auth", "Local sign-in failed.", user?.Id, UserId: user?.Id, UserName: name), cancellationToken);
            return LoginResult.Failed;
        }

        user.LastLoginAt = DateTime.UtcNow;
        await context.SaveChangesAsync(cancellationToken);
        await audit.RecordAsync(new AuditEventRequest("Login", "Auth", "Local user signed in.", user.Id, UserId: user.Id, UserName: user.UserName), cancellationToken);
        return new(true, user.Id, user.UserName, user.DisplayName, user.Roles.Select(role => role.Role).Order().ToList(), user.MustChangePassword);
    }

    /// <summary>Checks the current password and the length policy, then stores the new hash.</summary>
    public async Task<PasswordChangeResult> ChangePasswordAsync(int userId, string currentPassword, string newPassword, int? actorId, string? actorName)
    {
        await using var context = await contextFactory.CreateDbContextAsync();
        var user = await context.LocalUsers.FirstOrDefaultAsync(item => item.Id == userId && item.IsActive);
        if (user is null)
            return new(false, "The local user account was not found or is inactive.");
        if (!LocalPasswordHasher.Verify(currentPassword ?? string.Empty, user.PasswordHash))
        {
            await audit.RecordAsync(new AuditEventRequest("PasswordChangeFailed", "Auth", "Password change refused: wrong current password.", user.Id, UserId: actorId, UserName: actorName));
            return new(false, "The current password is incorrect.");
        }
        if (await CheckPolicyAsync(newPassword, CancellationToken.None) is { } policyError)
            return new(false, policyError);

        user.PasswordHash = LocalPasswordHasher.Hash(newPassword);
        user.PasswordChangedAt = DateTime.UtcNow;
        user.MustChangePassword = false;
        await context.SaveChangesAsync();
        await audit.RecordAsync(new AuditEventRequest("PasswordChanged", "Auth", $"Password changed for {user.UserName}.", user.Id, UserId: actorId, UserName: actorName));
        return new(true, null);
    }

    public async Task<IReadOnlyList<LocalUserRow>> ListUsersAsync()
    {
        await using var context = await contextFactory.CreateDbContextAsync();
        var users = await context.LocalUsers.AsNoTracking().Include(user => user.Roles).OrderBy(user => user.UserName).ToListAsync();
        return users.Select(user => new LocalUserRow(user.Id, user.UserName, user.DisplayName, user.IsActive, user.MustChangePassword,
            user.PasswordChangedAt, user.LastLoginAt, user.Roles.Select(role => role.Role).Order().ToList())).ToList();
    }

    /// <summary>
    /// Replaces the user's roles with exactly the given set. Throws InvalidOperationException (its
    /// message is shown) for an unknown user, or when no active administrator would remain.
    /// Takes effect at the user's next sign-in.
    /// </summary>
    public async Task AssignRolesAsync(int userId, IEnumerable<ApplicationRole> roles, int? actorId, string? actorName)
    {
        var wanted = roles.ToHashSet();
        await using var context = await contextFactory.CreateDbContextAsync();
        var user = await context.LocalUsers.Include(item => item.Roles).FirstOrDefaultAsync(item => item.Id == userId)
            ?? throw new InvalidOperationException("The local user was not found.");
        if (user.IsActive && !wanted.Contains(ApplicationRole.Administrator) && user.Roles.Any(role => role.Role == ApplicationRole.Administrator)
            && !await context.LocalUserRoles.AnyAsync(role => role.Role == ApplicationRole.Administrator && role.LocalUserId != userId && role.LocalUser!.IsActive))
            throw new InvalidOperationException("At least one active administrator must remain.");

        foreach (var role in user.Roles.Where(role => !wanted.Contains(role.Role)).ToList())
            context.LocalUserRoles.Remove(role);
        foreach (var role in wanted.Where(role => user.Roles.All(held => held.Role != role)))
            user.Roles.Add(new LocalUserRole { Role = role });
        await context.SaveChangesAsync();
        await audit.RecordAsync(new AuditEventRequest("RolesAssigned", "Auth",
            $"Roles of {user.UserName} set to: {(wanted.Count == 0 ? "none" : string.Join(", ", wanted.Order()))}.", user.Id, UserId: actorId, UserName: actorName));
    }

    private async Task<string?> CheckPolicyAsync(string? password, CancellationToken cancellationToken)
    {
        var minimum = (await settings.GetSnapshotAsync(cancellationToken)).MinimumPasswordLength;
        return (password ?? string.Empty).Length < minimum ? $"The password must be at least {minimum} characters long." : null;
    }

    private static LocalUser NewAdministrator() => new()
    {
        UserName = LocalAuthDefaults.DevelopmentAdminUserName,
        DisplayName = LocalAuthDefaults.DevelopmentAdminDisplayName,
        PasswordHash = LocalPasswordHasher.Unusable,
        CreatedAtUtc = DateTime.UtcNow,
        Roles = { new LocalUserRole { Role = ApplicationRole.Administrator } }
    };
}
