/*
 * Holds whether a database is reachable, plus an error message.
 */
namespace Briletec.MorBook.Services.Contracts.DTO
{
    public class DbStateDto
    {
        public bool IsReachable { get; set; }
        public string ErrorMessage { get; set; }
    }
}
