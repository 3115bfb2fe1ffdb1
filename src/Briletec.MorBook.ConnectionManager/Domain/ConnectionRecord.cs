/*
 * Holds one SQL Server connection and defines its XML file form: the plain password and the auth
 * type are kept out of the file, while the encrypted password and a checksum over the other
 * written fields go into it.
 */
using System.Runtime.Serialization;

namespace Briletec.MorBook.ConnectionManager.Domain
{
    [DataContract(Name = "MorbookSQLDb", Namespace = "urn:briletec:morbook:connmanager:domain")]
    public class ConnectionRecord
    {
        public ConnectionRecord(string server, AuthType authType, string login, string password, string database)
        {
            Server = server;
            AuthType = authType;
            Login = login;
            Password = password;
            Database = database;
        }

        [DataMember(IsRequired = true, Name = "ServerDB", Order = 0)]
        public string Server { get; private set; }

        /// <summary>
        /// Not serialized, and DataContractSerializer does not run the constructor, so a loaded
        /// record keeps the enum default, SqlServer.
        /// </summary>
        [IgnoreDataMember]
        public AuthType AuthType { get; }

        [DataMember(IsRequired = true, Name = "Login", Order = 2)]
        public string Login { get; private set; }

        /// <summary>
        /// Plain text only in memory; filled in by decryption after a file is loaded.
        /// </summary>
        [IgnoreDataMember]
        public string Password { get; set; }

        [DataMember(IsRequired = true, Name = "Password", Order = 3)]
        public string EncryptedPassword { get; set; }

        [DataMember(IsRequired = true, Name = "DbName", Order = 1)]
        public string Database { get; set; }

        [DataMember(IsRequired = true, Name = "CheckSum", Order = 4)]
        public string CheckSum { get; set; }
    }
}
