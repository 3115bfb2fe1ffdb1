/*
 * Triggers synchronization with the central database and reports the last successful sync time and
 * the database state. Get reads the stored last-sync time, runs Synchronize only when the central
 * database is reachable, and stores the current UTC time only when Synchronize returns true. The
 * time is kept in UTC and converted to local time only in the response. Any failure is logged
 * together with the configured central-database path and rethrown as a BusinessLogicException.
 */
using System;
using Briletec.MorBook.Api.Options;
using Briletec.MorBook.Domain.Entities;
using Briletec.MorBook.Domain.Enums;
using Briletec.MorBook.Services.Contracts;
using Briletec.MorBook.Services.Contracts.DTO;
using Briletec.MorBook.Services.Exceptions;
using AutoMapper;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Briletec.MorBook.Api.Controllers
{
    [Route("api/[controller]")]
    public class SynchronizationController : BaseController<SynchronizationController>
    {
        private readonly ISynchronizationService _synchronizationService;
        private readonly ILastSyncedDateTimeService _lastSyncedDateTimeService;
        private readonly IJournalService _journalService;
        private readonly GlobalOptions _globalOptions;
        private readonly ISettingService _settingService;

        public SynchronizationController(ISettingService settingService, ISynchronizationService synchronizationService, ILastSyncedDateTimeService lastSyncedDateTimeService, IJournalService journalService, IMapper mapper, GlobalOptions globalOptions)
            : base(mapper, globalOptions)
        {
            _settingService = settingService;
            _journalService = journalService;
            _synchronizationService = synchronizationService;
            _lastSyncedDateTimeService = lastSyncedDateTimeService;
            _globalOptions = globalOptions;
        }

        [HttpGet("synchronize")]
        [Authorize]
        public IActionResult Get()
        {
            try
            {
                // This is null when no sync has been recorded, and it stays the reported value
                // unless a sync succeeds.
                DateTime? lastSyncedDateTime = _lastSyncedDateTimeService.Get()?.DateTime;
                var dbState = _synchronizationService.GetCentralDbState();
                if (dbState.IsReachable)
                {
                    // On true the new UTC time is saved and used; on false the earlier value is
                    // kept, so a failed sync never moves the timestamp.
                    lastSyncedDateTime = _synchronizationService.Synchronize(Mapper.Map<LocalOptions>(_globalOptions))
                        ? _lastSyncedDateTimeService.SetLastSyncedDateTime(DateTime.UtcNow).DateTime
                        : lastSyncedDateTime;
                }

                return new OkObjectResult(new
                {
                    lastSyncedDateTime = lastSyncedDateTime.HasValue ? lastSyncedDateTime.Value.ToLocalTime() : (DateTime?) null,
                    dbState = _synchronizationService.GetCentralDbState()
                });
            }
            catch (Exception ex)
            {
                // The path is logged to help diagnose failures, and the original exception is kept
                // as the inner exception.
                Logger.Info($"Путь до центральной БД: [{_settingService.GetUncPathToCentralDb()}]");
                throw new BusinessLogicException("Ошибка синхронизации", ex);
            }
            
        }

        [HttpGet("ShowCentralDbInformation")]
        public IActionResult ShowCentralDbInformation()
        {
            return Ok(_synchronizationService.GetDbInformationDto());
        } 
    }
}
