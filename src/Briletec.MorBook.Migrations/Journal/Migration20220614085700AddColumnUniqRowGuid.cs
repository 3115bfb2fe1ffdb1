/*
 * Adds a nullable UniqRowId column to FieldValues. It is stored as uniqueidentifier on SQL Server
 * and as TEXT on SQLite, which has no native GUID type.
 */
using FluentMigrator;

namespace Briletec.MorBook.Migrations.Journal
{
    [Migration(20220614085700)]
    public class AddColumnUniqRowGuid : Migration
    {
        public override void Up()
        {
            IfDatabase("sqlserver").Execute.Sql("ALTER TABLE [dbo].[FieldValues] ADD UniqRowId [uniqueidentifier] NULL");
            IfDatabase("sqlite").Execute.Sql("ALTER TABLE \"FieldValues\" ADD COLUMN \"UniqRowId\" TEXT NULL;");
        }

        public override void Down()
        {
        }
    }
}
