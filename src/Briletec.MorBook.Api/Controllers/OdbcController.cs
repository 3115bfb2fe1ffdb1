/*
 * Serves authorized ODBC lookups: the data source names available to the current user, and the
 * tables and columns reachable through a connection the client describes. Connection parameters
 * arrive as a ConnectionViewModel, are mapped to an OdbcData entity and handed to IOdbcService,
 * and any failure is turned into a BusinessLogicException with a user-facing message.
 */
using System;
using System.Collections.Generic;
using Briletec.MorBook.Api.Models;
using Briletec.MorBook.Api.Options;
using Briletec.MorBook.Services.Contracts;
using Briletec.MorBook.Services.Exceptions;
using AutoMapper;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Briletec.MorBook.Api.Controllers
{
    [Authorize]
    [Route("api/[controller]")]
    public class OdbcController : BaseController<OdbcController>
    {
        private readonly IOdbcService _odbcService;

        public OdbcController(IMapper mapper, IOdbcService odbcService, GlobalOptions globalOptions) : base(mapper,
            globalOptions)
        {
            _odbcService = odbcService;
        }

        [HttpGet]
        public IActionResult Get()
        {
            // Copies the service's DSN names into a new list, so the response carries a
            // materialized collection.
            List<string> result = new List<string>();
            result.AddRange(_odbcService.CurrentUserDsn());
            return new OkObjectResult(result);
        }
        
        [HttpGet("tables")]
        public IActionResult Tables(ConnectionViewModel model)
        {
            try
            {
                var result = _odbcService.GetTables(Mapper.Map<Domain.Entities.OdbcData>(model));
                return new OkObjectResult(result);
            }
            catch (Exception)
            {
                throw new BusinessLogicException("Невозможно подключиться к ODBC источнику - проверьте параметры подключения!.");
            }
        }

        [HttpGet("columns")]
        public IActionResult Columns(ConnectionViewModel model)
        {
            // Column reads hold the Sync lock, so only one thread at a time runs this block or any
            // other code locking the same object.
            lock (Sync)
            {
                try
                {
                    var result = _odbcService.GetColumns(Mapper.Map<Domain.Entities.OdbcData>(model));
                    return new OkObjectResult(result);
                }
                catch (Exception)
                {
                    throw new BusinessLogicException("Ошибка при получении списка колонок.");
                }
            }
        }
    }
}
