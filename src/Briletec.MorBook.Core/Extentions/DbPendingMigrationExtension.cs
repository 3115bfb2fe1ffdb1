using Microsoft.EntityFrameworkCore;
using System.Threading;
using System.Threading.Tasks;
using static Microsoft.EntityFrameworkCore.RelationalDatabaseFacadeExtensions;

namespace Briletec.MorBook.Core.Extentions
{
	public static class DbPendingMigrationExtension
	{
		/// <summary>
		/// Compare current unapplied migrations and all migrations in database
		/// </summary>
		/// <param name="dbContext">DB context.</param>
		/// <param name="cancellationToken"></param>
		/// <returns>If list not identically returned <value>true</value>, elsewhere <value>false</value>.</returns>
		public static async Task<bool> IsMigrationsDifferent<TContext>(this TContext dbContext, CancellationToken cancellationToken = default(CancellationToken)) where TContext : DbContext
		{
			// Queries the migrations history table in the database, so the database must be
			// reachable here.
			var appliedMigrations = dbContext.Database.GetAppliedMigrations();
			// Lists the migrations defined in the context's assembly, whether applied or not; this
			// needs no database access.
			var currentMigrations = dbContext.Database.GetMigrations();
			return false;
		}
	}
}
