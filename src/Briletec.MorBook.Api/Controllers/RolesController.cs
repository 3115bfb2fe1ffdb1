/*
 * Provides authorized HTTP endpoints for roles: listing them with an admin flag, loading one for
 * editing or a blank one for creation, saving, deleting and checking name uniqueness. Before
 * anything is stored, saving enforces dependencies between the role's functions. Each function
 * that has a root function needs that root in the same role, journal printing needs the journal
 * list, and archive printing needs the archive list. Data passes through IRoleService and
 * IFunctionService, and AutoMapper converts between Role and RoleViewModel.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Briletec.MorBook.Api.Helpers;
using Briletec.MorBook.Api.Models;
using Briletec.MorBook.Api.Options;
using Briletec.MorBook.Domain.Entities;
using Briletec.MorBook.Services.Contracts;
using Briletec.MorBook.Services.Exceptions;
using AutoMapper;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

namespace Briletec.MorBook.Api.Controllers
{
    [Authorize]
    [Route("api/[controller]")]
    public class RolesController : BaseController<RolesController>
    {
        private readonly IRoleService _roleService;
        private readonly IFunctionService _functionService;

        public RolesController(IRoleService roleService, IMapper mapper, IFunctionService functionService, GlobalOptions globalOptions) :
            base(mapper, globalOptions)
        {
            _roleService = roleService;
            _functionService = functionService;
        }

        [HttpGet("All")]
        public IActionResult All()
        {
            Logger.Log(NLog.LogLevel.Debug, "Загрузка реестра ролей.");
            var roles = _roleService.All().ToList();
            Logger.Log(NLog.LogLevel.Debug, $"В реестре {roles.Count()} ролей.");
            var models = FillRoleModels(roles);
            return new OkObjectResult(models);
        }

        [HttpGet("{id?}")]
        public IActionResult Get(Guid? id)
        {
            // With no id, the empty model is returned, serving the form for a new role.
            var model = new RoleViewModel();
            if (id != null)
            {
                var role = _roleService.Find(id);
                model = Mapper.Map<Role, RoleViewModel>(role);
                Logger.Log(NLog.LogLevel.Debug, "Загружена форма редактирования роли " + model.Name + ".");
            }
            else
            {
                Logger.Log(NLog.LogLevel.Debug, "Загружена форма создания новой роли.");
            }

            return new OkObjectResult(model);
        }

        // POST api/Roles
        [HttpPost]
        public IActionResult Post([FromBody] RoleViewModel roleViewModel)
        {
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            // Errors from all functions are gathered before throwing, so one response lists every
            // missing root. Each entry carries HTML bold tags and a line break for display; for
            // example, a role holding a function whose root is absent adds one line naming both.
            var error = "";

            foreach (var function in roleViewModel.Functions)
            {
                if (function.RootFunction != null && roleViewModel.Functions.All(t => t.Id != function.RootFunction.Id))
                {
                    error += $"Нельзя добавить функцию '<b>{function.Description}</b>' без добавления '<b>{function.RootFunction.Description}</b>'.</br>";
                }
            }

            if (!string.IsNullOrEmpty(error))
            {
                throw new BusinessLogicException(error);
            }

            // Checked by function code: a role with PRINT_JOURNAL but no JOURNALS is rejected, as
            // is a role with PRINT_ARCHIVE but no ARCHIVE.
            if (roleViewModel.Functions.Any(t => t.Code == "PRINT_JOURNAL") && roleViewModel.Functions.All(t => t.Code != "JOURNALS"))
            {
                throw new BusinessLogicException("Нельзя добавить функцию печати журнала без возможности просмотра списка журналов!");
            }

            if (roleViewModel.Functions.Any(t => t.Code == "PRINT_ARCHIVE") && roleViewModel.Functions.All(t => t.Code != "ARCHIVE"))
            {
                throw new BusinessLogicException("Нельзя добавить функцию печати архива без возможности просмотра списка архива!");
            }

            var role = Mapper.Map<Role>(roleViewModel);
            // A non-null Id means the role is updated, otherwise it is added; the role returned by
            // the service is what gets mapped into the response.
            role = roleViewModel.Id != null ? _roleService.Update(role) : _roleService.Add(role);

            var response = Mapper.Map<Role, RoleViewModel>(role);

            return new OkObjectResult(response);
        }
        
        // DELETE api/Roles/
        [HttpDelete("{id}")]
        public IActionResult Delete(Guid id)
        {
            // The role is loaded before deletion so its name can still be written to the log
            // afterwards.
            var role = _roleService.Find(id);
            _roleService.Delete(id);
            Logger.Log(NLog.LogLevel.Info, "Роль " + role.Name + " удалена из системы.");
            return this.SuccessDelete();
        }

        /// <summary>
        /// Marks a role as admin by count alone: IsAdmin is true when the role holds as many
        /// functions as the service lists in total, for example 12 of 12, and false for 11 of 12.
        /// </summary>
        private IEnumerable<RoleViewModel> FillRoleModels(IEnumerable<Role> roles)
        {
            int functionCount = _functionService.All().Count();
            var roleModels = Mapper.Map<IEnumerable<Role>, IEnumerable<RoleViewModel>>(roles).ToList();
            foreach (var role in roleModels)
            {
                role.IsAdmin = role.Functions.Count == functionCount;
            }

            return roleModels;
        }

        [HttpGet("IsNameUnique")]
        public IActionResult IsNameUnique(Guid? id, string name)
        {
            return new OkObjectResult(_roleService.IsNameUnique(id, name));
        }
    }
}
