/*
 * Builds the Journal schema from SQL scripts shipped in the application directory. SQL Server
 * always runs its script, while SQLite runs its script only when the database lacks an
 * __EFMigrationsHistory table.
 */
using FluentMigrator;
using System;
using System.IO;

namespace Briletec.MorBook.Migrations.Journal
{
    [Migration(20220129121800)]
    public class Init : Migration
    {
        public override void Up()
        {
            IfDatabase("sqlserver").Execute.Script(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Journal/SQL/Init.sqlserver.sql"));

            if (!Schema.Table("__EFMigrationsHistory").Exists())
            {
                IfDatabase("sqlite").Execute.Script(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Journal/SQL/Init.sqlite.sql"));
            }
        }
        public override void Down()
        {
        }
    }
}
