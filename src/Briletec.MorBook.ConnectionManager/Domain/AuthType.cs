/*
 * Authentication modes a connection record may use; the attribute holds display text.
 */
using System.ComponentModel;

namespace Briletec.MorBook.ConnectionManager.Domain
{
    public enum AuthType
    {
        [Description("Аутентификация SQL Server")]
        SqlServer
    }
}
