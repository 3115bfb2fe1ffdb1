/*
 * Reads journals over plain SQL with Dapper instead of the entity context, using the connection
 * string taken from the unit of work. All builds a filtered query and folds the joined rows back
 * into one JournalDto per journal. Find loads a single journal row by id. Each call opens and
 * disposes its own connection, so no state is shared beyond the connection string.
 */
using Briletec.MorBook.Core.Contracts;
using Briletec.MorBook.Core.Contracts.Dapper;
using Briletec.MorBook.Core.Extentions;
using Briletec.MorBook.Core.UnitOfWorks;
using Briletec.MorBook.Domain.DTOS;
using Briletec.MorBook.Domain.Entities;
using Briletec.MorBook.Domain.SearchCriteria;
using Dapper;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace Briletec.MorBook.Core.Repositories.Dapper
{
    public class JournalDapperRepository : IJournalDapperRepository
    {
        private string ConnectionString { get; }
        public JournalDapperRepository(IUnitOfWork unitOfWork)
        {
            // The cast throws InvalidCastException if the unit of work is any other implementation
            // than CommonUnitOfWork.
            ConnectionString = ((CommonUnitOfWork)unitOfWork).GetConnectionString();
        }

        public List<JournalDto> All(JournalSearchCriteria criteria)
        {

            var builder = new SqlBuilder();
            // With IsAll false, SqlBuilder joins both conditions with AND into the where
            // placeholder, and their values come from criteria's IsArchive and UserId properties.
            if (!criteria.IsAll)
            {
                builder.Where("IsArchive = @IsArchive");
                builder.Where("UserId = @UserId");
            }

            var queryTemplate = builder.AddTemplate(@"SELECT j.Id, j.PartNumber, j.StartDate, j.EndDate, j.lastModifiedDate, j.Subtype, j.IsArchive, uj.UserId, t.*, l.*
                                                  FROM Journals j
                                                  JOIN Templates t ON t.Id = j.TemplateId
                                                  LEFT JOIN UserJournal uj ON uj.JournalId = j.Id 
                                                  LEFT JOIN LicenseTemplate lt ON lt.TemplateId = t.Id
                                                  LEFT JOIN Licenses l ON l.Id = lt.LicenseId
                                                  /**where**/;");

            var journalDictionary = new Dictionary<Guid, JournalDto>();
            using (IDbConnection dbConnection = DbConfigurationManager.GetDbConnectionByConnectionString(ConnectionString))
            {
                dbConnection.Open();
                // Dapper's default split on Id columns cuts each row into journal, template and
                // license parts. A journal with two licenses arrives as two rows and ends up as
                // one JournalDto holding two licenses.
                dbConnection.Query<JournalDto, Template, License, JournalDto>(
                queryTemplate.RawSql,
                (journal, template, license) =>
                {
                    // Only the first row seen for a journal sets its Template, so later rows only
                    // add licenses.
                    if (!journalDictionary.TryGetValue(journal.Id, out JournalDto journalEntry))
                    {
                        journalEntry = journal;
                        journalEntry.Template = template;
                        journalDictionary.Add(journalEntry.Id, journalEntry);
                    }
                    // The left join yields a null license for a journal with no license, which is
                    // then skipped.
                    if (journalEntry != null && license != null)
                    {
                        journalEntry.AddLicense(license);
                    }
                    return journalEntry;
                },
                param: criteria);

                return journalDictionary.Values.ToList();
            }

        
        }

        public Domain.Entities.Journal Find(Guid id)
        {
            using (IDbConnection dbConnection = DbConfigurationManager.GetDbConnectionByConnectionString(ConnectionString))
            {
                dbConnection.Open();
                // The Guid is sent as an upper-case string, and the result is null when no row
                // matches.
                return dbConnection.QueryFirstOrDefault<Domain.Entities.Journal>("SELECT * FROM Journals WHERE Id = @Id", new { Id = id.ToString().ToUpper() });
            }
        }
    }
}
