namespace Briletec.MorBook.Domain.DTOS
{
    public class UserDto : BaseDto
    {
        public string Login { get; set; }
        public bool IsActive { get; set; }
        public string Name { get; set; }
        public string Email { get; set; }
        public string PhoneNumber { get; set; }
        public string Description { get; set; }
        public string Organization { get; set; }
        public string Position { get; set; }
    }
}
