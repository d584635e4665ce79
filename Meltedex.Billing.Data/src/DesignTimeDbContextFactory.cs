/*
 * Builds a BillingDbContext for design-time tooling against a local SQLite file, with foreign keys
 * enforced and a thirty-second default command timeout.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;

namespace Meltedex.Billing.Data;

public class DesignTimeDbContextFactory : IDesignTimeDbContextFactory<BillingDbContext>
{
    public BillingDbContext CreateDbContext(string[] args)
    {
        var options = new DbContextOptionsBuilder<BillingDbContext>()
            .UseSqlite("Data Source=DalrovioBilling.design.db;Foreign Keys=True;Default Timeout=30")
            .Options;
        return new BillingDbContext(options);
    }
}
