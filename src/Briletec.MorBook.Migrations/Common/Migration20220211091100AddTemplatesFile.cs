/*
 * Adds a nullable binary FileContent column to the Templates and ExcelSources tables. Each engine
 * gets its own statement: VARBINARY(max) on SQL Server and BLOB on SQLite.
 */
using FluentMigrator;

namespace Briletec.MorBook.Migrations.Common
{
    [Migration(20220211091100)]
    public class AddTemplatesFile : Migration
    {
        public override void Up()
        {
            // Declaring the column NULL lets it be added to tables that already hold rows, with no
            // default value needed.
            IfDatabase("sqlserver").Execute.Sql("ALTER TABLE [dbo].[Templates] ADD FileContent VARBINARY(max) NULL");
            IfDatabase("sqlite").Execute.Sql("ALTER TABLE \"Templates\" ADD COLUMN \"FileContent\" BLOB NULL;");

            IfDatabase("sqlserver").Execute.Sql("ALTER TABLE [dbo].[ExcelSources] ADD FileContent VARBINARY(max) NULL");
            IfDatabase("sqlite").Execute.Sql("ALTER TABLE \"ExcelSources\" ADD COLUMN \"FileContent\" BLOB NULL;");
        }
        public override void Down()
        {
        }
    }
}
