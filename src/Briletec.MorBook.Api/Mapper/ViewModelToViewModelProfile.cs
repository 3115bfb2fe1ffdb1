/*
 * Defines AutoMapper rules that copy one view model into another, turning document properties into
 * field view models.
 */
using Briletec.MorBook.Api.Models;
using AutoMapper;

namespace Briletec.MorBook.Api.Mapper
{
    public class ViewModelToViewModelProfile:Profile
    {
        public ViewModelToViewModelProfile()
        {
            CreateMap<CustomDocumentPropertyViewModel,FieldViewModel>()
                .ForMember(f=>f.Length,c=>c.MapFrom(z=>z.Value.ToString().Length));
            CreateMap<CustomDocumentPropertyViewModel,FieldValueViewModel>()
                .ForMember(f=>f.Length,c=>c.MapFrom(z=>z.Value.ToString().Length));
            CreateMap<FieldViewModel,FieldValueViewModel>();
        }
    }
}
