/*
 * Carries a user's login, name, e-mail and signature string, plus the base view model members.
 */
using Briletec.MorBook.Domain.Entities;

namespace Briletec.MorBook.Api.Models
{
    public class UserSignatureSelectionViewModel : BaseViewModel
    {
        public string Login { get; set; }
        public string Name { get; set; }
        public string Email { get; set; }
        public string Signature { get; set; }
    }
}
