/*
 * Builds a service provider from the infrastructure registrations, rooted at a new temporary
 * folder, and applies every migration through a short-lived scope before returning it. Callers
 * then open their own scopes against the already migrated database.
 */
using FacadePM.Infrastructure;
using FacadePM.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace FacadePM.Tests;

/// <summary>
/// The services of AddInfrastructure on a new, migrated SQLite file in a temporary folder.
/// </summary>
public static class TestDatabase
{
    public static async Task<ServiceProvider> CreateServicesAsync()
    {
        // Each call makes a new uniquely named folder, so parallel or repeated calls never share a
        // database file.
        var root = Directory.CreateTempSubdirectory("facadepm-test-").FullName;
        var provider = new ServiceCollection()
            .AddLogging()
            .AddInfrastructure(new ConfigurationBuilder().Build(), root)
            .BuildServiceProvider();
        // The scope and its context are disposed when the method returns; only the root provider
        // outlives the migration.
        await using var scope = provider.CreateAsyncScope();
        await scope.ServiceProvider.GetRequiredService<FacadePmDbContext>().Database.MigrateAsync();
        return provider;
    }
}
