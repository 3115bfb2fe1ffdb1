/*
 * Widens ExcelSources.Name to a nullable 255-character string on SQL Server only, so SQLite
 * databases are left unchanged by this migration.
 */
using FluentMigrator;

namespace Briletec.MorBook.Migrations.Common
{
    [Migration(20220705173800)]
    public class ChangeExceleSourceNameLength : Migration
    {
        public override void Up()
        {
            IfDatabase("sqlserver")
                .Alter.Column("Name")
                .OnTable("ExcelSources")
                .AsString(255)
                .Nullable();

        }
        public override void Down()
        {
        }
    }
}
