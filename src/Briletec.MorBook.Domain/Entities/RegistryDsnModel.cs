namespace Briletec.MorBook.Domain.Entities
{
    public class RegistryDsnModel
    {
        public string Name { get; set; }

        public string DriverName { get; set; }
    }
}
