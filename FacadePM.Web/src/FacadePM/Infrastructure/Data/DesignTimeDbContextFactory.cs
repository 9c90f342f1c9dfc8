using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;

namespace FacadePM.Infrastructure.Data;

/// <summary>
/// Lets the EF Core tools build the context when migrations are generated.
/// </summary>
public class DesignTimeDbContextFactory : IDesignTimeDbContextFactory<FacadePmDbContext>
{
    public FacadePmDbContext CreateDbContext(string[] args) =>
        new(new DbContextOptionsBuilder<FacadePmDbContext>().UseSqlite("Data Source=design-time.db").Options);
}
