using System.Threading.Tasks;
using Briletec.MorBook.Api.Options;
using Briletec.MorBook.Core.Contracts;
using Briletec.MorBook.Core.Contracts.Dapper;
using Briletec.MorBook.Core.Repositories.Dapper;
using Briletec.MorBook.Core.UnitOfWorks;
using Briletec.MorBook.Domain.Entities;
using Briletec.MorBook.Services;
using Briletec.MorBook.Services.Contracts;
using Briletec.MorBook.Services.Exceptions;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace Briletec.MorBook.Api
{
    /// <summary>
    /// Запуск: локальная БД, зависимости, вход по cookie, ответы об ошибках
    /// </summary>
    public class Startup
    {
        private readonly IConfiguration _configuration;

        public Startup(IConfiguration configuration)
        {
            _configuration = configuration;
        }

        public void ConfigureServices(IServiceCollection services)
        {
            var localDb = BaseCommonUnitOfWork.MigrateLocalDatabase();

            var globalOptions = _configuration.GetSection(nameof(GlobalOptions)).Get<GlobalOptions>();
            services.AddSingleton(globalOptions);
            services.AddSingleton<OdbcConnectionManager>();

            services.AddScoped<ILocalUnitOfWork, LocalUnitOfWork>();
            services.AddScoped<ICentralUnitOfWork, CentralUnitOfWork>();
            services.AddScoped<IUnitOfWork, CommonUnitOfWork>();
            services.AddScoped<IJournalDapperRepository, JournalDapperRepository>();
            services.AddScoped<IUserDapperRepository, UserDapperRepository>();
            services.AddScoped<ISynchronizationDapperRepository>(_ => new SynchronizationDapperRepository(localDb.ConnectionString));

            services.AddScoped<ISettingService, SettingService>();
            services.AddScoped<ISynchronizationService, SynchronizationService>();
            services.AddScoped<ILastSyncedDateTimeService, LastSyncedDateTimeService>();
            services.AddScoped<IJournalService, JournalService>();
            services.AddScoped<IJournalSyncService, JournalSyncService>();
            services.AddScoped<IJournalUserSettingService, JournalUserSettingService>();
            services.AddScoped<ITemplateService, TemplateService>();
            services.AddScoped<ITemplateSectionService, TemplateSectionService>();
            services.AddScoped<ITemplateFieldService, TemplateFieldService>();
            services.AddScoped<IUserService, UserService>();
            services.AddScoped<IRoleService, RoleService>();
            services.AddScoped<IFunctionService, FunctionService>();
            services.AddScoped<ILicenseService, LicenseService>();
            services.AddScoped<IFieldReferenceService, FieldReferenceService>();
            services.AddScoped<IExcelSourceService, ExcelSourceService>();
            services.AddScoped<IOdbcService, OdbcService>();
            services.AddScoped<IReferenceService>(provider => new ReferenceService(provider.GetService<IUnitOfWork>(),
                provider.GetService<IExcelSourceService>(), provider.GetService<ISettingService>(),
                globalOptions.ExcelOdbcPath, new LocalOptions().RootPath));

            services.AddAutoMapper(typeof(Startup));
            services.AddControllers(options => options.Filters.Add<ErrorMessageFilter>()).AddNewtonsoftJson();
            services.AddAuthentication(CookieAuthenticationDefaults.AuthenticationScheme)
                .AddCookie(options =>
                {
                    options.Events.OnRedirectToLogin = context =>
                    {
                        context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                        return Task.CompletedTask;
                    };
                    options.Events.OnRedirectToAccessDenied = context =>
                    {
                        context.Response.StatusCode = StatusCodes.Status403Forbidden;
                        return Task.CompletedTask;
                    };
                });
        }

        public void Configure(IApplicationBuilder app)
        {
            app.UseRouting();
            app.UseAuthentication();
            app.UseAuthorization();
            app.UseEndpoints(endpoints => endpoints.MapControllers());
        }

        /// <summary>
        /// Ошибка уходит клиенту с её сообщением: ошибка бизнес-логики ответом 400, прочие ответом 500
        /// </summary>
        private class ErrorMessageFilter : IExceptionFilter
        {
            public void OnException(ExceptionContext context)
            {
                NLog.LogManager.GetCurrentClassLogger().Error(context.Exception);
                context.Result = new ObjectResult(context.Exception.Message)
                {
                    StatusCode = context.Exception is BusinessLogicException ? StatusCodes.Status400BadRequest : StatusCodes.Status500InternalServerError
                };
                context.ExceptionHandled = true;
            }
        }
    }
}
