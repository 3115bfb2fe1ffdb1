/*
 * AutoMapper maps journal entities onto copies of the same type, and turns sections and fields
 * into template sections and fields.
 */
using Briletec.MorBook.Domain.Entities;
using Briletec.MorBook.Domain.Entities.JournalEntities;
using AutoMapper;

namespace Briletec.MorBook.Api.Mapper
{
    public class DomainToDomainProfile: Profile
    {
        public DomainToDomainProfile()
        {
            this.CreateMap<Journal, Journal>()
                .ForMember(t => t.UserJournals, opt => opt.MapFrom(z => z.UserJournals));
            // Journal and JournalId are skipped, so a mapped UserJournal keeps the destination's
            // existing journal link, or none on a new object.
            this.CreateMap<UserJournal, UserJournal>()
                .ForMember(t => t.JournalId, opt => opt.Ignore()).ForMember(t => t.Journal, opt => opt.Ignore());

            // SectionId becomes TemplateSectionId; other members map by matching names.
            this.CreateMap<Field, TemplateField>()
               .ForMember(t => t.TemplateSectionId, opt => opt.MapFrom(z => z.SectionId));
            this.CreateMap<Section, TemplateSection>()
                .ForMember(t => t.TemplateFields, opt => opt.MapFrom(z => z.Fields));
        }
    }
}
