/*
 * Replaces the contents of fifteen local SQLite tables with rows read from a remote database, so
 * the local copy mirrors the remote one table by table. The local connection is opened first
 * because the remote location is read from the local Settings table under the code UNC_PATH. All
 * local deletes and inserts then run inside one TransactionScope. Each table is read from the
 * remote side with Dapper and written back in batches with Faithlife's BulkInsert, with every
 * identifier column turned into upper-case text. A failure at any step before the scope is
 * completed rolls back the local changes.
 */
using Briletec.MorBook.Core.Contracts.Dapper;
using Briletec.MorBook.Core.Extentions;
using Briletec.MorBook.Domain.Entities;
using Dapper;
using System.Data.Common;
using System.Transactions;
using Faithlife.Utility.Dapper;
using System.Data.SQLite;
using System.Linq;

namespace Briletec.MorBook.Core.Repositories.Dapper
{
    /// <summary>
    /// Реализация синхронизации данных
    /// </summary>
    public class SynchronizationDapperRepository : ISynchronizationDapperRepository
    {
        /// <summary>
        /// Строка подключения к локальной БД
        /// </summary>
        protected string LocalConnectionString { get; }
        /// <summary>
        /// Конструктор
        /// </summary>
        /// <param name="localConnectionString">Строка подключения для локальной БД</param>
        public SynchronizationDapperRepository(string localConnectionString)
        {
            // Stored as given and used only by Synchronize, which opens a fresh SQLite connection
            // on each call, so the repository keeps no connection open between calls.
            LocalConnectionString = localConnectionString;
        }
        /// <summary>
        /// Синхронизировать данные
        /// </summary>
        public void Synchronize()
        {
            using DbConnection localDbConnection = new SQLiteConnection(LocalConnectionString, true);
            // The local database has to be open before anything else, because the address of the
            // remote source is itself stored in it.
            localDbConnection.Open();
            localDbConnection.Execute("PRAGMA foreign_keys = OFF;"); // как System.Data.SQLite в Windows: таблицы ниже копируются не в порядке внешних ключей
            // If Settings has no UNC_PATH row, ExecuteScalar returns null and ToString throws;
            // synchronization then stops before any local row has been deleted.
            string uncPath = localDbConnection.ExecuteScalar("SELECT Value FROM Settings WHERE Code = 'UNC_PATH'").ToString();
            // The remote connection is disposed when this block ends, after the scope declared
            // inside it has been disposed, which is when the outcome of the transaction is
            // settled.
            using (DbConnection dbConnection = DbConfigurationManager.GetDbConnection(uncPath))
            {
                using TransactionScope scope = new TransactionScope();
                // The scope uses the default Required option, so Transaction.Current is the
                // transaction it has just created, and every local statement below runs in it.
                localDbConnection.EnlistTransaction(Transaction.Current); // открыто до TransactionScope: без этого удаления ниже не откатываются
                // This connection is opened inside the scope, so a provider that enlists
                // automatically on Open joins the same ambient transaction; this method only reads
                // from it.
                dbConnection.Open();
                // Every row is removed from all fifteen tables, including rows that have no
                // counterpart on the remote side. Synchronization is a full replacement, not a
                // merge: a user that exists only locally is gone afterwards. The table order here
                // does not follow the dependencies between tables.
                localDbConnection.Execute(@"DELETE FROM Roles;
                                      DELETE FROM RoleFunctions;
                                      DELETE FROM UserRole;
                                      DELETE FROM Users;
                                      DELETE FROM Journals;
                                      DELETE FROM UserJournal;
                                      DELETE FROM JournalUserSetting;
                                      DELETE FROM Licenses;
                                      DELETE FROM TemplateField;
                                      DELETE FROM TemplateSection;
                                      DELETE FROM Templates;
                                      DELETE FROM LicenseTemplate;
                                      DELETE FROM ExcelSources;
                                      DELETE FROM ""References"";
                                      DELETE FROM FieldReference;");
                // Dapper's Query buffers by default, so the whole remote table is loaded into
                // memory before the insert starts. SELECT * is mapped onto the entity by column
                // name.
                var roles = dbConnection.Query<Role>("SELECT * FROM Roles;");
                // BulkInsert repeats the VALUES group in place of the trailing "..." once per item
                // and sends the rows in batches. Guid.ToString gives the hyphenated lower-case
                // form, and ToUpper turns 9f1c2ab4-07d3-4e1a-b2c5-6d7e8f901a2b into
                // 9F1C2AB4-07D3-4E1A-B2C5-6D7E8F901A2B. Because every id and reference column
                // below is converted the same way, ids stored in different tables match as plain
                // strings.
                localDbConnection.BulkInsert(@"INSERT INTO Roles (Id, Name, Description) VALUES (@Id, @Name, @Description) ...", roles.Select(r => new
                {
                    Id = r.Id.ToString().ToUpper(),
                    r.Name,
                    r.Description
                }));
                // FunctionId is converted like the other ids, although no table of functions is
                // part of this copy.
                var roleFunctions = dbConnection.Query<RoleFunction>("SELECT * FROM RoleFunctions;");
                localDbConnection.BulkInsert(@"INSERT INTO RoleFunctions (RoleId, FunctionId) VALUES (@RoleId, @FunctionId) ...", roleFunctions.Select(rf => new
                {
                    RoleId = rf.RoleId.ToString().ToUpper(),
                    FunctionId = rf.FunctionId.ToString().ToUpper()
                }));
                // All eleven listed columns, Password and Signature among them, are copied
                // unchanged apart from the Id conversion. The remote user list fully replaces the
                // local one.
                var users = dbConnection.Query<User>("SELECT * FROM Users;");
                localDbConnection.BulkInsert(@"INSERT INTO Users (Id,
                                                            Login,
                                                            IsActive,
                                                            Password, 
                                                            Name, 
                                                            Email, 
                                                            PhoneNumber, 
                                                            Description, 
                                                            Organization, 
                                                            ""Position"",
                                                            Signature) 
                                         VALUES (@Id,
                                                 @Login,
                                                 @IsActive,
                                                 @Password,
                                                 @Name,
                                                 @Email,
                                                 @PhoneNumber,
                                                 @Description,
                                                 @Organization,
                                                 @Position,
                                                 @Signature) ...", users.Select(u => new
                                                 {
                                                     Id = u.Id.ToString().ToUpper(),
                                                     u.Login,
                                                     u.IsActive,
                                                     u.Password,
                                                     u.Name,
                                                     u.Email,
                                                     u.PhoneNumber,
                                                     u.Description,
                                                     u.Organization,
                                                     u.Position,
                                                     u.Signature
                                                 }));
                // Link rows hold only the two converted ids. An empty remote table simply leaves
                // the local table empty after the delete above.
                var userRoles = dbConnection.Query<UserRole>("SELECT * FROM UserRole;");
                localDbConnection.BulkInsert(@"INSERT INTO UserRole (UserId, RoleId) VALUES (@UserId, @RoleId) ...", userRoles.Select(ur => new
                {
                    UserId = ur.UserId.ToString().ToUpper(),
                    RoleId = ur.RoleId.ToString().ToUpper()
                }));
                // Dates and FileContent are passed through as Dapper parameters without
                // conversion; only Id changes form.
                var templates = dbConnection.Query<Template>("SELECT * FROM Templates;");
                localDbConnection.BulkInsert(@"INSERT INTO Templates (Id, Name, IsSpread, IsNumberedAndLaced, CreationDate, LastModificationDate, IsLandscapeOrientation, FileContent) 
                                         VALUES (@Id, @Name, @IsSpread, @IsNumberedAndLaced, @CreationDate, @LastModificationDate, @IsLandscapeOrientation, @FileContent) ...",
                templates.Select(t => new
                {
                    Id = t.Id.ToString().ToUpper(),
                    t.Name,
                    t.IsSpread,
                    t.IsNumberedAndLaced,
                    t.CreationDate,
                    t.LastModificationDate,
                    t.IsLandscapeOrientation,
                    t.FileContent
                }));
                // This table is filled before Licenses is, which works only because foreign-key
                // checks are off on this connection.
                var licenseTemplates = dbConnection.Query<LicenseTemplate>("SELECT * FROM LicenseTemplate;");
                localDbConnection.BulkInsert(@"INSERT INTO LicenseTemplate (LicenseId, TemplateId) 
                                                 VALUES (@LicenseId, @TemplateId) ...", licenseTemplates.Select(t => new
                                                 {
                                                     LicenseId = t.LicenseId.ToString().ToUpper(),
                                                     TemplateId = t.TemplateId.ToString().ToUpper()
                                                 }));
                // Journals carry a TemplateId that is converted to upper case, so it matches the
                // Id strings written to Templates above.
                var journals = dbConnection.Query<Domain.Entities.Journal>("SELECT * FROM Journals;");
                localDbConnection.BulkInsert(@"INSERT INTO Journals (Id, LastModifiedDate, PartNumber, StartDate, EndDate, IsArchive, DbFileNameHash, ScanFileName, Subtype, TemplateId)
                                        VALUES (@Id, @LastModifiedDate, @PartNumber, @StartDate, @EndDate, @IsArchive, @DbFileNameHash, @ScanFileName, @Subtype, @TemplateId) ...",
                journals.Select(j => new
                {
                    Id = j.Id.ToString().ToUpper(),
                    j.LastModifiedDate,
                    j.PartNumber,
                    j.StartDate,
                    j.EndDate,
                    j.IsArchive,
                    j.DbFileNameHash,
                    j.ScanFileName,
                    j.Subtype,
                    TemplateId = j.TemplateId.ToString().ToUpper()
                }));
                // Each pair is copied as read; duplicate pairs on the remote side are inserted as
                // they come, subject to whatever constraints the local table has.
                var userJournals = dbConnection.Query<UserJournal>("SELECT * FROM UserJournal;");
                localDbConnection.BulkInsert(@"INSERT INTO UserJournal (UserId, JournalId) VALUES (@UserId, @JournalId) ...", userJournals.Select(uj => new
                {
                    UserId = uj.UserId.ToString().ToUpper(),
                    JournalId = uj.JournalId.ToString().ToUpper()
                }));
                // Four of the five columns are identifiers and all of them are converted; PageSize
                // is copied as it is.
                var journalUserSettings = dbConnection.Query<JournalUserSetting>("SELECT * FROM JournalUserSetting;");
                localDbConnection.BulkInsert(@"INSERT INTO JournalUserSetting (Id, JournalId, SectionId, UserId, PageSize) VALUES (@Id, @JournalId, @SectionId, @UserId, @PageSize) ...",
                                       journalUserSettings.Select(uj => new
                                       {
                                           Id = uj.Id.ToString().ToUpper(),
                                           JournalId = uj.JournalId.ToString().ToUpper(),
                                           SectionId = uj.SectionId.ToString().ToUpper(),
                                           UserId = uj.UserId.ToString().ToUpper(),
                                           uj.PageSize
                                       }));
                // Licenses are written after LicenseTemplate, which already refers to their ids.
                var licenses = dbConnection.Query<License>("SELECT * FROM Licenses;");
                localDbConnection.BulkInsert(@"INSERT INTO Licenses (Id, Name, UploadDate, Expiration, PublicKey) 
                                         VALUES (@Id, @Name, @UploadDate, @Expiration, @PublicKey) ...", licenses.Select(l => new
                                         {
                                             Id = l.Id.ToString().ToUpper(),
                                             l.Name,
                                             l.UploadDate,
                                             l.Expiration,
                                             l.PublicKey
                                         }));
                // Number is quoted in the column list, while the parameter name @Number remains
                // bare.
                var templateSections = dbConnection.Query<TemplateSection>("SELECT * FROM TemplateSection;");
                localDbConnection.BulkInsert(@"INSERT INTO TemplateSection (Id, Name, NumberOfPages, TablePartMaxRows, ""Number"", TemplateId) 
                                         VALUES (@Id, @Name, @NumberOfPages, @TablePartMaxRows, @Number, @TemplateId) ...",
                templateSections.Select(tes => new
                {
                    Id = tes.Id.ToString().ToUpper(),
                    tes.Name,
                    tes.NumberOfPages,
                    tes.TablePartMaxRows,
                    tes.Number,
                    TemplateId = tes.TemplateId.ToString().ToUpper()
                }));
                // TemplateSectionId is converted so that it matches the Id values written to
                // TemplateSection just above.
                var templateFields = dbConnection.Query<TemplateField>("SELECT * FROM TemplateField;");
                localDbConnection.BulkInsert(@"INSERT INTO TemplateField (Id, Name, ""Type"", ""Length"", PartType, ""Number"", TemplateSectionId) 
                                         VALUES (@Id, @Name, @Type, @Length, @PartType, @Number, @TemplateSectionId) ...",
                templateFields.Select(tf => new
                {
                    Id = tf.Id.ToString().ToUpper(),
                    tf.Name,
                    tf.Type,
                    tf.Length,
                    tf.PartType,
                    tf.Number,
                    TemplateSectionId = tf.TemplateSectionId.ToString().ToUpper()
                }));
                // Files are copied as stored content together with their names; nothing is read
                // from disk here.
                var excelSources = dbConnection.Query<ExcelSource>("SELECT * FROM ExcelSources;");
                localDbConnection.BulkInsert(@"INSERT INTO ExcelSources (Id, Name, FileName, FileContent)
                                         VALUES (@Id, @Name, @FileName, @FileContent) ...", excelSources.Select(es => new
                                         {
                                             Id = es.Id.ToString().ToUpper(),
                                             es.Name,
                                             es.FileName,
                                             es.FileContent
                                         }));
                // The table name is quoted because REFERENCES is a reserved SQL keyword.
                var references = dbConnection.Query<Reference>(@"SELECT * FROM ""References"";");
                // SourceId is passed through without the upper-case conversion, so it is stored in
                // whatever form Dapper gives its type. TemplateId and Id are converted like the
                // others.
                localDbConnection.BulkInsert(@"INSERT INTO ""References"" (Id, Name, TemplateId, ""Type"", SourceId, TableName, Description, AdditionalParameters, Expression)
                                         VALUES (@Id, @Name, @TemplateId, @Type, @SourceId, @TableName, @Description, @AdditionalParameters, @Expression) ...",
                references.Select(r => new
                {
                    Id = r.Id.ToString().ToUpper(),
                    r.Name,
                    TemplateId = r.TemplateId.ToString().ToUpper(),
                    r.Type,
                    r.SourceId,
                    r.TableName,
                    r.Description,
                    r.AdditionalParameters,
                    r.Expression
                }));
                // FieldReference is the last of the fifteen tables, and it links converted
                // TemplateField and Reference ids.
                var fieldReferences = dbConnection.Query<FieldReference>("SELECT * FROM FieldReference;");
                localDbConnection.BulkInsert(@"INSERT INTO FieldReference (TemplateFieldId, ReferenceId, Expression)
                                         VALUES (@TemplateFieldId, @ReferenceId, @Expression) ...", fieldReferences.Select(fr => new
                                         {
                                             TemplateFieldId = fr.TemplateFieldId.ToString().ToUpper(),
                                             ReferenceId = fr.ReferenceId.ToString().ToUpper(),
                                             fr.Expression
                                         }));

                // Complete only marks the scope; the commit happens when the scope is disposed at
                // the end of the enclosing block. If an exception skips this line, disposal rolls
                // back every delete and insert above.
                scope.Complete();
            }
        }
    }
}
