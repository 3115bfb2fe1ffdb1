using Briletec.MorBook.Core.Extentions;
using Briletec.MorBook.Core.Repositories;
using Briletec.MorBook.Core.Repositories.Dapper;
using Briletec.MorBook.Core.UnitOfWorks;
using Briletec.MorBook.Domain.Entities;
using Briletec.MorBook.Domain.Entities.JournalEntities;
using Briletec.MorBook.Migrations;
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace Briletec.MorBook.Tests
{
    public class CoreTests
    {
        private static string NewHome()
        {
            var home = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "morbook-core-" + Guid.NewGuid())).FullName;
            Environment.SetEnvironmentVariable("HOME", home);
            return home;
        }

        private static void SetUncPath(string value)
        {
            using var local = new LocalUnitOfWork();
            var setting = ((SettingRepository)local.GetRepository<Setting>()).Find("UNC_PATH");
            if (setting == null)
                local.GetRepository<Setting>().Add(new Setting { Id = Guid.NewGuid(), Code = "UNC_PATH", Value = value });
            else
                setting.Value = value;
            local.Save();
        }

        [Fact]
        public void JournalUnitOfWork_CopiesSectionsAndFieldsThroughCentralDb()
        {
            var home = NewHome();
            var central = Directory.CreateDirectory(Path.Combine(home, "central")).FullName;
            var templateId = Guid.NewGuid();
            using (var first = new JournalUnitOfWork(templateId, "journal.db", Path.Combine(home, "a"), central))
            {
                var section = first.SectionRepository.Add(new Section { Id = Guid.NewGuid(), Name = "Раздел 1", Number = 1 });
                first.FieldRepository.Add(new Field { Id = Guid.NewGuid(), Name = "Дата", SectionId = section.Id });
                first.Save();
                first.SectionRepository.Synchronization();
                first.FieldRepository.Synchronization();
            }
            using var second = new JournalUnitOfWork(templateId, "journal.db", Path.Combine(home, "b"), central);
            Assert.True(second.CheckConnection());
            second.SectionRepository.Synchronization();
            second.FieldRepository.Synchronization();
            Assert.Equal("Раздел 1", second.SectionRepository.AllAsNoTracking().Single().Name);
            Assert.Equal("Дата", second.FieldRepository.AllAsNoTracking().Single().Name);
        }

        [Fact]
        public void Synchronize_ReplacesLocalRowsWithCentralOnes()
        {
            var central = Directory.CreateDirectory(Path.Combine(NewHome(), "central")).FullName;
            SetUncPath(central);
            MigrationRunner.MigrateUp(DbConfigurationManager.GetCentralCommonDbConfiguration(central));
            using (var centralUoW = new CentralUnitOfWork())
            {
                Assert.True(centralUoW.IsCentralDatabaseAccessible(), centralUoW.GetCentralDbAccessError());
                centralUoW.GetRepository<Role>().Add(new Role { Id = Guid.NewGuid(), Name = "Центральная" });
                centralUoW.Save();
            }
            using (var localUoW = new LocalUnitOfWork())
            {
                localUoW.GetRepository<Role>().Add(new Role { Id = Guid.NewGuid(), Name = "Локальная" });
                localUoW.Save();
                new SynchronizationDapperRepository(localUoW.GetConnectionString()).Synchronize();
            }
            using var local = new LocalUnitOfWork();
            var names = local.GetRepository<Role>().AllAsNoTracking().Select(r => r.Name).ToList();
            Assert.Contains("Центральная", names);
            Assert.DoesNotContain("Локальная", names);
        }

        [Fact]
        public void CommonUnitOfWork_FallsBackToLocalDb()
        {
            SetUncPath(Path.Combine(NewHome(), "missing"));
            using var common = new CommonUnitOfWork();
            Assert.False(common.IsCentralDatabaseAccessible());
            Assert.Equal(DbConfigurationManager.GetLocalCommonDbConfiguration().ConnectionString, common.GetConnectionString());
            Assert.NotNull(common.UserRepository.All().ToList());
        }
    }
}
