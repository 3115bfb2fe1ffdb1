using Briletec.MorBook.Domain.Entities;

namespace Briletec.MorBook.Services.Contracts
{
    /// <summary>
    /// Сервис полей шаблона
    /// </summary>
    public interface ITemplateFieldService : IBaseService<TemplateField>
    {
    }
}
