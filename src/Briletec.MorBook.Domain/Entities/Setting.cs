using Briletec.MorBook.Domain.Enums;

namespace Briletec.MorBook.Domain.Entities
{
    public class Setting : BaseEntity
    {
        public string Code { get; set; }
        public string Description { get; set; }
        public string Value { get; set; }
        public SettingType SettingType { get; set; }
    }
}
