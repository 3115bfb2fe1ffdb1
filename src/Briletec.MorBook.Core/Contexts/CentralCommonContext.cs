/*
 * Builds a common context and runs migrations on construction, but only if the database passes the
 * accessibility check. An unreachable or unconfigured server skips migration instead of failing
 * there.
 */
using Briletec.MorBook.Core.Extentions;
using Briletec.MorBook.Migrations;

namespace Briletec.MorBook.Core.Contexts
{
    public class CentralCommonContext : CommonContext
    {
        public CentralCommonContext(DatabaseConfiguration configuration)
            : base(configuration.GetDbContextOptions())
        {
            if (IsDatabaseAccessible())
            {
                MigrationRunner.MigrateUp(configuration);
            }
        }
    }
}
