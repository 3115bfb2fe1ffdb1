using Briletec.MorBook.Domain.Enums;

namespace Briletec.MorBook.Api.Models
{
    public class FieldViewModel : BaseViewModel
    {
        public string Name { get; set; }

        public PropertyType Type { get; set; }

        public int Length { get; set; }

        public PartType PartType { get; set; }

        public int Number { get; set; }

        public string Value { get; set; }
    }
}
