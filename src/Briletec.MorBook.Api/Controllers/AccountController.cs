using System.Collections.Generic;
using System.Security.Claims;
using System.Threading.Tasks;
using Briletec.MorBook.Api.Extensions;
using Briletec.MorBook.Api.Models;
using Briletec.MorBook.Api.Options;
using Briletec.MorBook.Domain.Entities;
using Briletec.MorBook.Services.Contracts;
using Briletec.MorBook.Services.Exceptions;
using AutoMapper;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Briletec.MorBook.Api.Controllers
{
    /// <summary>
    /// Вход и выход пользователя
    /// </summary>
    [Route("api/[controller]")]
    public class AccountController : BaseController<AccountController>
    {
        private readonly IUserService _userService;

        public AccountController(IUserService userService, IMapper mapper, GlobalOptions globalOptions)
            : base(mapper, globalOptions)
        {
            _userService = userService;
        }

        [HttpPost("Login")]
        public async Task<IActionResult> Login([FromBody] LoginViewModel model)
        {
            if (!ModelState.IsValid)
                throw new BusinessLogicException("Введите логин и пароль!");

            var userId = _userService.Validate(model.Login, model.Password.Md5());
            if (!userId.HasValue || !_userService.CheckUserActive(userId.Value))
                throw new BusinessLogicException("Неверный логин или пароль!");

            var identity = new ClaimsIdentity(new List<Claim> { new Claim(ClaimTypes.NameIdentifier, userId.Value.ToString()) },
                CookieAuthenticationDefaults.AuthenticationScheme);
            await HttpContext.SignInAsync(CookieAuthenticationDefaults.AuthenticationScheme, new ClaimsPrincipal(identity));
            return new OkObjectResult(Mapper.Map<User, AuthViewModel>(_userService.Find(userId)));
        }

        [Authorize]
        [HttpPost("Logout")]
        public async Task<IActionResult> Logout()
        {
            await HttpContext.SignOutAsync(CookieAuthenticationDefaults.AuthenticationScheme);
            return new OkResult();
        }
    }
}
