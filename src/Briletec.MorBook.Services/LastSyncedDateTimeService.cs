/*
 * Records and reads the last synchronization timestamp through the LastSyncedDateTime repository
 * that CommonUnitOfWork exposes. Both methods cast the injected unit of work to CommonUnitOfWork,
 * so the service needs that concrete type.
 */
using System;
using Briletec.MorBook.Core.Contracts;
using Briletec.MorBook.Core.UnitOfWorks;
using Briletec.MorBook.Domain.Entities;
using Briletec.MorBook.Services.Contracts;

namespace Briletec.MorBook.Services
{
    public class LastSyncedDateTimeService : ILastSyncedDateTimeService
    {
        protected readonly IUnitOfWork UnitOfWork;

        public LastSyncedDateTimeService(IUnitOfWork unitOfWork)
        {
            UnitOfWork = unitOfWork;
        }

        public LastSyncedDateTime SetLastSyncedDateTime(DateTime dateTime)
        {
            // A direct cast throws InvalidCastException if the unit of work is not a
            // CommonUnitOfWork. The repository's AddOrUpdate decides whether a new row is added or
            // an existing one is replaced.
            return ((CommonUnitOfWork) UnitOfWork).LastSyncedDateTimeRepository.AddOrUpdate(new LastSyncedDateTime{DateTime = dateTime});
        }

        public LastSyncedDateTime Get()
        {
            return ((CommonUnitOfWork)UnitOfWork).LastSyncedDateTimeRepository.Get();
        }
    }
}
