using FacadePM.Application.Activities;
using FacadePM.Infrastructure.Data;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;

namespace FacadePM.Infrastructure;

public static class InfrastructureServiceCollectionExtensions
{
    /// <summary>
    /// The file used when no connection string is configured, under the content root.
    /// </summary>
    public const string DefaultDatabaseFile = "App_Data/facadepm.db";

    /// <summary>
    /// Registers the SQLite context, its factory and the application services. A relative data
    /// source is resolved against the content root, and its folder is created.
    /// </summary>
    public static IServiceCollection AddInfrastructure(this IServiceCollection services, IConfiguration configuration, string contentRootPath)
    {
        var connectionString = ResolveSqliteConnectionString(
            configuration.GetConnectionString("DefaultConnection") ?? $"Data Source={DefaultDatabaseFile}",
            contentRootPath);
        services.AddDbContextFactory<FacadePmDbContext>(
            options => options.UseSqlite(connectionString),
            ServiceLifetime.Scoped);
        services.AddScoped(provider => provider.GetRequiredService<IDbContextFactory<FacadePmDbContext>>().CreateDbContext());

        services.AddScoped<ProjectWbsService>();
        return services;
    }

    /// <summary>
    /// Example: "Data Source=App_Data/facadepm.db" under /srv/app becomes
    /// "Data Source=/srv/app/App_Data/facadepm.db".
    /// </summary>
    public static string ResolveSqliteConnectionString(string connectionString, string contentRootPath)
    {
        var builder = new SqliteConnectionStringBuilder(connectionString);
        if (!string.IsNullOrWhiteSpace(builder.DataSource) && builder.DataSource != ":memory:" && !Path.IsPathRooted(builder.DataSource))
            builder.DataSource = Path.GetFullPath(Path.Combine(contentRootPath, builder.DataSource));
        var folder = Path.GetDirectoryName(builder.DataSource);
        if (!string.IsNullOrEmpty(folder))
            Directory.CreateDirectory(folder);
        return builder.ToString();
    }
}
