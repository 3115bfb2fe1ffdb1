/*
 * Configures AutoMapper rules that turn incoming view models into domain entities. Missing ids on
 * users, functions and roles get a fresh Guid. AfterMap steps then stamp that id onto the
 * generated join rows, so user-role, user-journal and role-function links point at the parent.
 * Lists of Guids become join entities through the Guid-to-join maps, and some fields such as
 * passwords, logic settings, ODBC connection strings and property lengths are reshaped on the way.
 */
using Briletec.MorBook.Api.Extensions;
using Briletec.MorBook.Api.Models;
using Briletec.MorBook.Api.Options;
using Briletec.MorBook.Domain.Entities;
using Briletec.MorBook.Domain.Entities.JournalEntities;
using Briletec.MorBook.Domain.Enums;
using AutoMapper;
using System;

namespace Briletec.MorBook.Api.Mapper {
    public class ViewModelToDomainProfile : Profile {
        public ViewModelToDomainProfile() {
            CreateMap<UserViewModel, User>()
                .ForMember(domain => domain.Id, model => model.MapFrom(z => z.Id ?? Guid.NewGuid()))
                .ForMember(domain => domain.Password, model => model.MapFrom(z => z.IsChangedPassword ? z.NewPassword.Md5() : (z.IsNew ? z.Password.Md5() : z.Password)))
                .ForMember(domain => domain.UserRoles, model => model.MapFrom(m => m.RoleIds))
                .ForMember(domain => domain.UserJournals, model => model.MapFrom(m => m.JournalIds))
                .AfterMap((model, domain) => {
                    // Runs after the members are mapped, so domain.Id already holds the given or
                    // generated id; each UserRole built from RoleIds receives it as UserId.
                    foreach (var domainUserRole in domain.UserRoles) {
                        domainUserRole.UserId = domain.Id;
                    }
                })
                .AfterMap((model, domain) => {
                    foreach (var domainUserJournal in domain.UserJournals) {
                        domainUserJournal.UserId = domain.Id;
                    }
                });
            CreateMap<FunctionViewModel, Function>()
                .ForMember(domain => domain.Id, model => model.MapFrom(z => z.Id ?? Guid.NewGuid()));

            CreateMap<RoleViewModel, Role>()
                .ForMember(domain => domain.Id, model => model.MapFrom(z => z.Id ?? Guid.NewGuid()))
                .ForMember(domain => domain.RoleFunctions, model => model.MapFrom(m => m.Functions))
                .AfterMap((model, domain) => {
                    // Each RoleFunction built from Functions through the FunctionViewModel map
                    // below gets the role's id in the same way.
                    foreach (var roleFunction in domain.RoleFunctions) {
                        roleFunction.RoleId = domain.Id;
                    }
                });
            CreateMap<FunctionViewModel, RoleFunction>()
                .ForMember(entity => entity.FunctionId, model => model.MapFrom(m => m.Id));
            // Lets a bare Guid from RoleIds become a UserRole carrying it as RoleId; UserId is
            // filled in later by the AfterMap.
            CreateMap<Guid, UserRole>()
                .ForMember(entity => entity.RoleId, model => model.MapFrom(m => m));
            CreateMap<Guid, UserJournal>()
                .ForMember(entity => entity.JournalId, model => model.MapFrom(m => m));
            CreateMap<JournalViewModel, Journal>()
                .ForMember(domain => domain.Template, model => model.Ignore());





            CreateMap<SettingEditViewModel, Setting>()
                .ForMember(t => t.Value, model => model.MapFrom(m => m.SettingType == SettingType.Logic ? (m.ValueChecked ? "true" : "false") : m.Value))
                .ForMember(domain => domain.Id, model => model.MapFrom(z => z.Id ?? Guid.Empty));

            CreateMap<ConnectionViewModel, OdbcData>()
                .ForMember(t => t.ConnectionString, model => model.MapFrom(m => string.Format("DSN={0}", m.ConnectionString)));
            CreateMap<UploadFieldViewModel, OdbcData>()
                .ForMember(t => t.ConnectionString, model => model.MapFrom(m => string.Format("DSN={0}", m.ConnectionString)));
            CreateMap<UploadFieldViewModel, ExcelData>();

            CreateMap<FieldViewModel, Field>()
                .ForMember(domain => domain.Id, model => model.MapFrom(z => z.Id ?? Guid.Empty));
            CreateMap<FieldValueViewModel, Field>();
            CreateMap<SectionViewModel, Section>();

            CreateMap<CustomDocumentPropertyViewModel,Field>()
                .ForMember(f=>f.Length,c=>c.MapFrom(z=>z.Type == PropertyType.Int ? int.Parse(z.Value.ToString()): z.Value.ToString().Length))
                .ForMember(f=>f.Value,c=>c.MapFrom(z=>z.Value.ToString()));

            CreateMap<ReferenceViewModel, Reference>();
            CreateMap<FieldsViewModel, FieldReference>()
                .ForMember(t=>t.TemplateFieldId,model=>model.MapFrom(m=>m.FieldId));
            CreateMap<GlobalOptions, LocalOptions>();
        }
    }
}
