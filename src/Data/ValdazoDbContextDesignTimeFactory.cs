using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;

namespace Valdazo.Data;

// Used by `dotnet ef migrations add` and other design-time tooling only — not for runtime.
internal class ValdazoDbContextDesignTimeFactory : IDesignTimeDbContextFactory<ValdazoDbContext>
{
    /// <summary>
    /// The args are ignored; the database file is resolved relative to the tool's working
    /// directory, not ValdazoPaths.
    /// </summary>
    public ValdazoDbContext CreateDbContext(string[] args)
    {
        DbContextOptionsBuilder<ValdazoDbContext> builder = new();
        builder.UseSqlite("Data Source=valdazo.db");
        return new ValdazoDbContext(builder.Options);
    }
}
