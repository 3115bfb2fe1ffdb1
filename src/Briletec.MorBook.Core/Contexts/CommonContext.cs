/*
 * Shared Entity Framework Core context for users, roles, functions, settings, journals, templates,
 * licenses, references and Excel sources. Its model is assembled from separate configuration
 * classes and then seeded through the Seed extension. IsDatabaseAccessible first rejects an empty
 * data source and then tries a real connection, treating a SqlClient error as unreachable.
 * CentralCommonContext relies on that check to decide whether to migrate.
 */
using Briletec.MorBook.Core.Configuration;
using Briletec.MorBook.Domain.Entities;
using Briletec.MorBook.Migrations;
using Microsoft.EntityFrameworkCore;
using System.Data.Common;
using Briletec.MorBook.Core.Extentions;

namespace Briletec.MorBook.Core.Contexts
{
    public class CommonContext : DbContext
    {
        public DbSet<User> Users { get; set; }
        public DbSet<Role> Roles { get; set; }
        public DbSet<Function> Functions { get; set; }
        public DbSet<RoleFunction> RoleFunctions { get; set; }
        public DbSet<Setting> Settings { get; set; }
        public DbSet<Journal> Journals { get; set; }
        public DbSet<JournalSync> JournalSyncs { get; set; }
        public DbSet<Template> Templates { get; set; }
        public DbSet<License> Licenses { get; set; }
        public DbSet<Reference> References { get; set; }
        public DbSet<ExcelSource> ExcelSources { get; set; }

        /// <summary>
        /// Takes typed options supplied from outside instead of building them from a
        /// DatabaseConfiguration.
        /// </summary>
        public CommonContext(DbContextOptions<CommonContext> options)
            : base(options)
        { }

        public CommonContext(DatabaseConfiguration configuration)
            : base(configuration.GetDbContextOptions())
        { }

        /// <summary>
        /// Lets derived contexts pass options that are not typed to CommonContext.
        /// </summary>
        protected CommonContext(DbContextOptions options) : base(options)
        { }

        /// <summary>
        /// Returns false only when CanConnect throws a SqlClient SqlException; any other exception
        /// type still propagates to the caller.
        /// </summary>
        public bool CheckConnection()
        {
            try
            {
                return Database.CanConnect();
            }
            catch (Microsoft.Data.SqlClient.SqlException)
            {
                return false;
            }
        }

        public bool IsDatabaseAccessible()
        {
            var connection = Database.GetDbConnection();

            // A null, empty or whitespace data source means no server is named, so the method
            // returns false without attempting a connection. For example, a connection string with
            // no server part gives false at once.
            if (string.IsNullOrWhiteSpace(connection.DataSource))
            {
                return false;
            }

            return CheckConnection();
        }

        /// <summary>
        /// Applies every configuration class, including link and helper entities that have no DbSet
        /// of their own. Seed data is added only after all configurations are applied.
        /// </summary>
        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            modelBuilder.ApplyConfiguration(new UserConfiguration());
            modelBuilder.ApplyConfiguration(new FunctionConfiguration());
            modelBuilder.ApplyConfiguration(new RoleConfiguration());
            modelBuilder.ApplyConfiguration(new RoleFunctionConfiguration());
            modelBuilder.ApplyConfiguration(new SettingConfiguration());
            modelBuilder.ApplyConfiguration(new JournalConfiguration());
            modelBuilder.ApplyConfiguration(new JournalSyncConfiguration());
            modelBuilder.ApplyConfiguration(new TemplateConfiguration());
            modelBuilder.ApplyConfiguration(new UserJournalConfiguration());
            modelBuilder.ApplyConfiguration(new UserRoleConfiguration());
            modelBuilder.ApplyConfiguration(new LastSyncedDateTimeConfiguration());
            modelBuilder.ApplyConfiguration(new LicenseConfiguration());
            modelBuilder.ApplyConfiguration(new LicenseTemplateConfiguration());
            modelBuilder.ApplyConfiguration(new ReferenceConfiguration());
            modelBuilder.ApplyConfiguration(new FieldReferenceConfiguration());
            modelBuilder.ApplyConfiguration(new TemplateSectionConfiguration());
            modelBuilder.ApplyConfiguration(new TemplateFieldConfiguration());
            modelBuilder.ApplyConfiguration(new ExcelSourceConfiguration());
            modelBuilder.ApplyConfiguration(new JournalUserSettingConfiguration());

            modelBuilder.Seed();
        }
    }
}
