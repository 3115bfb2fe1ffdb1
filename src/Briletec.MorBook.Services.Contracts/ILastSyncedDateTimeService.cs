/*
 * Sets and gets the LastSyncedDateTime entity, with both members returning it.
 */
using System;
using Briletec.MorBook.Domain.Entities;

namespace Briletec.MorBook.Services.Contracts
{
    public interface ILastSyncedDateTimeService
    {
        LastSyncedDateTime SetLastSyncedDateTime(DateTime dateTime);
        LastSyncedDateTime Get();
    }
}
