using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Meltedex.Billing.Data.MigrationsSqlite
{
    /// <inheritdoc />
    public partial class InitialSqlite : Migration
    {
    }
}
