using Briletec.MorBook.Domain.Entities;

namespace Briletec.MorBook.Services.Contracts
{
    /// <summary>
    /// Сервис секций шаблона
    /// </summary>
    public interface ITemplateSectionService : IBaseService<TemplateSection>
    {
    }
}
