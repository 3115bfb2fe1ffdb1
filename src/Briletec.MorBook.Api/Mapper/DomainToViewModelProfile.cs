/*
 * Registers AutoMapper maps that turn domain entities (users, roles, journals, templates, fields,
 * references, licenses) into API view models. The constructor declares every map, and AutoMapper
 * builds them when it loads this profile. Members not named in a ForMember call are filled by
 * AutoMapper's usual match on member names. Some view models have two source maps, Field and
 * FieldValue, so the same view model can be built either from a field definition or from one
 * stored value.
 */
using System;
using System.Linq;
using Briletec.MorBook.Api.Models;
using Briletec.MorBook.Domain.Entities;
using Briletec.MorBook.Domain.Entities.JournalEntities;
using Briletec.MorBook.Domain.Enums;
using AutoMapper;

namespace Briletec.MorBook.Api.Mapper
{
    public class DomainToViewModelProfile : Profile
    {
        public DomainToViewModelProfile()
        {
            // Flattens the user-role and user-journal join rows into plain id lists and into the
            // related Role and Journal objects.
            CreateMap<User, UserViewModel>()
                .ForMember(t => t.RoleIds, opt => opt.MapFrom(z => z.UserRoles.Select(t => t.RoleId)))
                .ForMember(t => t.Roles, opt => opt.MapFrom(z => z.UserRoles.Select(t=>t.Role)))
                .ForMember(t => t.JournalIds, opt => opt.MapFrom(z => z.UserJournals.Select(t => t.JournalId)))
                .ForMember(t => t.Journals, opt => opt.MapFrom(z => z.UserJournals.Select(t=>t.Journal)));
            CreateMap<User, UserSignatureSelectionViewModel>();
            // CanDelete is true only when no user holds the role. A role still assigned to anyone
            // reports false.
            CreateMap<Role, RoleViewModel>() .ForMember(t => t.Functions, opt => opt.MapFrom(z => z.RoleFunctions.Select(t => t.Function)))
                .ForMember(t => t.Functions, opt => opt.MapFrom(z => z.RoleFunctions.Select(t => t.Function)))
                .ForMember(t => t.CanDelete, t=> t.MapFrom(z=>!z.UserRoles.Any()));
            CreateMap<Function, FunctionViewModel>(); 
            CreateMap<Journal, JournalViewModel>(); 
            CreateMap<Template, TemplateViewModel>(); 
            // ValueChecked uses an exact, case-sensitive string comparison, so only the text
            // "true" gives a checked value. "True" or "1" gives false.
            CreateMap<Setting, SettingEditViewModel>().ForMember(t=>t.ValueChecked,t=>t.MapFrom(m=>m.Value=="true")); 
            // A zero PageSize is replaced by rows per page when a page count exists. For example,
            // 40 TablePartMaxRows over 4 NumberOfPages gives 10. The NumberOfPages check keeps the
            // division from running with a zero divisor.
            CreateMap<Section, SectionViewModel>().ForMember(t => t.PageSize, t=> t.MapFrom(m=>m.PageSize==0 && m.NumberOfPages!=0?m.TablePartMaxRows / m.NumberOfPages: m.PageSize)); 
            CreateMap<Field, FieldViewModel>();
            CreateMap<FieldValue, FieldViewModel>();
            CreateMap<Template, FieldsViewModel>();
            // Gathers the function codes granted through all of the user's roles. Distinct removes
            // a code that two roles both grant.
            CreateMap<User, AuthViewModel>().ForMember(t=>t.Functions, opt=>opt.MapFrom(m => m.UserRoles.SelectMany(ur => ur.Role.RoleFunctions).Select(rf => rf.Function.Code).Distinct()));
                
            CreateMap<FieldValue, CustomDocumentPropertyViewModel>().ForMember(t => t.Name, t => t.MapFrom(m => m.Field.Name))
                .ForMember(t => t.Type, t => t.MapFrom(m => m.Field.Type))
                .ForMember(t => t.Value, t => t.MapFrom(m => m.Value))
                .ForMember(t=>t.DigitalSignature, t=>t.MapFrom(m=>m.DigitalSignature))
                .ForMember(t => t.Length, t => t.MapFrom(m => m.Field.Length))
               ;
            // Field-based mapping reads its value from LastValue and its signature from the last
            // entry in Values.
            CreateMap<Field, CustomDocumentPropertyViewModel>()
                .ForMember(t => t.Value, t => t.MapFrom(m => m.LastValue))
                .ForMember(t => t.DigitalSignature, t => t.MapFrom(m => m.Values.LastOrDefault().DigitalSignature))
                .ForMember(t => t.Name, t => t.MapFrom(m => m.Name))
               ;
            CreateMap<FieldValue, FieldValueViewModel>().ForMember(t => t.Row, t => t.MapFrom(m => m.Row))
                .ForMember(t => t.Value, t => t.MapFrom(m =>m.LastValue))
                .ForMember(t => t.DigitalSignature, t => t.MapFrom(m => m.DigitalSignature))
                .ForMember(t => t.Name, t => t.MapFrom(m => m.Field.Name))
                .ForMember(t => t.FieldId, t => t.MapFrom(m => m.Field.Id))
                .ForMember(t => t.Type, t => t.MapFrom(m => m.Field.Type))
                .ForMember(t => t.Length, t => t.MapFrom(m => m.Field.Length))
                .ForMember(t=>t.PartType, t=>t.MapFrom(m=>m.Field.PartType))
               ;
            // IsLocked is derived from the field's Value text: a leading "$" marks it locked.
            CreateMap<Field, FieldValueViewModel>()             
                .ForMember(t => t.Value, t => t.MapFrom(m => m.LastValue))
                .ForMember(t => t.DigitalSignature, t => t.MapFrom(m => m.Values.LastOrDefault().DigitalSignature))
                .ForMember(t => t.Name, t => t.MapFrom(m => m.Name))
                .ForMember(t => t.FieldId, t => t.MapFrom(m => m.Id))
                .ForMember(t=>t.PartType, t=>t.MapFrom(m=>m.PartType))
                .ForMember(t=>t.IsLocked, t=>t.MapFrom(m=>m.Value.StartsWith("$")))
               ;
            CreateMap<Reference, ReferenceViewModel>()
                .ForMember(t=>t.CanDelete, t=> t.MapFrom(z=> !z.FieldReferences.Any()));
            CreateMap<TemplateSection, TemplateSectionViewModel>(); 
            CreateMap<TemplateField, TemplateFieldViewModel>(); 
            // SectionId is reached through the template field's section, and Type and
            // ReferenceSourceId through the linked Reference.
            CreateMap<FieldReference, FieldsViewModel>()
                .ForMember(t=>t.FieldId, t=>t.MapFrom(m=>m.TemplateFieldId))
                .ForMember(t=>t.SectionId, t=>t.MapFrom(m=>m.TemplateField.TemplateSection.Id))
                .ForMember(t=>t.Type, t=>t.MapFrom(m=>m.Reference.Type))
                .ForMember(t=>t.ReferenceSourceId, t=>t.MapFrom(m=>m.Reference.SourceId))
               ;
            CreateMap<License, LicenseViewModel>()
                .ForMember(t => t.TemplateIds, t => t.MapFrom(m => m.LicenseTemplates.Select(lt=>lt.TemplateId)))
                .ForMember(t => t.IsDateInfinite, t => t.MapFrom(m => m.Expiration > DateTime.Now.AddYears(150)));                
        }
    }
}
