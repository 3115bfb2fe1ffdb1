/*
 * Describes one migration target: its connection string, its engine, and which migration set,
 * Common or Journal, applies to it.
 */
namespace Briletec.MorBook.Migrations
{
    public enum DatabaseType
    {
        SqlServer,
        Sqlite
    }

    public enum DatabaseContext
    {
        Common,
        Journal
    }

    public class DatabaseConfiguration
    {
        public string ConnectionString { get; set; }
        public DatabaseType Type { get; set; }
        public DatabaseContext Context { get; set; }
    }
}
