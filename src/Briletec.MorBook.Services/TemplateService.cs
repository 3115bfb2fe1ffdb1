/*
 * Template service adding a per-user template list derived from journal membership and a name
 * uniqueness check.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Briletec.MorBook.Core.Contracts;
using Briletec.MorBook.Core.Extentions;
using Briletec.MorBook.Domain.Entities;
using Briletec.MorBook.Services.Contracts;

namespace Briletec.MorBook.Services
{
    public class TemplateService : BaseService<Template>, ITemplateService
    {
        public TemplateService(IUnitOfWork unitOfWork) : base(unitOfWork)
        {

        }

        /// <summary>
        /// Each template appears once even if several of the user's non-archived journals use it.
        /// </summary>
        public List<Template> All(Guid userId) => UnitOfWork
            .GetRepository<Domain.Entities.Journal>()
            .All()
            .Where(j => j.UserJournals.Any(uj => uj.UserId == userId && !uj.Journal.IsArchive))
            .Select(j => j.Template)
            .Distinct()
            .ToList();

        /// <summary>
        /// The given id is excluded so a template can keep its own name; stored blank names never
        /// conflict, and the input is trimmed before exact comparison.
        /// </summary>
        public bool IsNameUnique(Guid? id, string name) =>
            !BaseRepository.All().Any(u => (!id.HasValue || u.Id != id.Value) &&
                                   !string.IsNullOrWhiteSpace(u.Name) &&
                                   u.Name == name.Trim());
    }
}
