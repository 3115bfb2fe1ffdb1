/*
 * Reads, writes and tests connection files, passing server queries to the database manager and
 * password encryption to the encryption manager. Saving runs a connection check, encrypts the
 * password, stores a SHA-256 checksum over the written fields and writes XML; loading reads the
 * XML, recomputes that checksum to reject edited files, then decrypts the password. Both sides
 * must flatten the same fields in the same order with the same salt.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using System.Threading.Tasks;
using System.Runtime.Serialization;
using Briletec.MorBook.ConnectionManager.Domain;
using Briletec.MorBook.ConnectionManager.Contracts;
using Briletec.MorBook.Migrations;

namespace Briletec.MorBook.ConnectionManager.Managers
{
    public class ConnectionManager : IConnectionManager
    {
        private readonly IEncryptionManager encryptionManager;
        private readonly IDatabaseManager dbManager;

        public ConnectionManager(IEncryptionManager encryptionManager, IDatabaseManager dbManager)
        {
            this.encryptionManager = encryptionManager ?? throw new ArgumentNullException(nameof(encryptionManager));
            this.dbManager = dbManager ?? throw new ArgumentNullException(nameof(dbManager));
        }

        private async Task<ConnectionStatus> CheckConnection(ConnectionRecord record) 
        {            
            return await dbManager.CheckConnection(record);            
        }

        public Task<ConnectionStatus> TestConnection(ConnectionRecord record)
        {
            // Null is rejected synchronously, before any task exists, so the caller gets the
            // exception directly rather than from an awaited task.
            if (record == null) throw new ArgumentNullException(nameof(record));

            return CheckConnection(record);
        }

        /// <summary>
        /// Shared by all instances; serializes file reads and checksum checks within the process.
        /// </summary>
        private static readonly object FileLock = new Object();

        private static readonly HashAlgorithm HashAlg = SHA256.Create();

        /// <summary>
        /// Concatenates fields with no separator, e.g. Server srv, Database db, Login sa,
        /// EncryptedPassword QUJD and salt -1 give srvdbsaQUJD-1; changing the order or fields
        /// breaks the checksum of every existing file.
        /// </summary>
        private static byte[] FlattenRecord(ConnectionRecord record, string salt)
            => Encoding.UTF8.GetBytes(new StringBuilder()
                .Append(record.Server)
                .Append(record.Database)
                .Append(record.Login)
                .Append(record.EncryptedPassword)
                .Append(salt)
                .ToString());

        public ConnectionRecord LoadConnectionFile(FileInfo file)
        {
            if (file == null)
            {
                throw new ArgumentNullException(nameof(file));
            }

            var serializer = new DataContractSerializer(typeof(ConnectionRecord));
            ConnectionRecord record;

            lock (FileLock)
            {                     
                using (var fs = new FileStream(file.FullName, FileMode.Open, FileAccess.Read))
                {
                    try
                    {
                        record = (ConnectionRecord)serializer.ReadObject(fs);
                    }
                    catch (Exception ex)
                    {                        
                        // Any deserialization failure, including a missing required element, is
                        // wrapped so callers see one exception type with the cause as inner
                        // exception.
                        throw new 
                            ApplicationException("Ошибка чтения конфигурационного файла ЦБД. " +
                                "(соединение с ЦБД невозможно).", ex);
                    }
                }
                // Recomputed from the loaded fields; the stored CheckSum is not part of the input,
                // so editing any other written field makes the comparison fail.
                var hash = Convert.ToBase64String(HashAlg.ComputeHash(FlattenRecord(record, "-1")));
                
                if (!record.CheckSum.Equals(hash))
                {
                    throw new ApplicationException("Ошибка цифровой подписи файла SQL соединения " +
                        "(соединение с ЦБД невозможно)");
                }
            }
            
            // Runs after verification, outside the lock; the stored text must be base64 of bytes
            // made by EncryptValue with the same key.
            record.Password = encryptionManager.DecryptValue(Convert.FromBase64String(record.EncryptedPassword), "*");
            return record;
        }

        public Task SaveConnectionFile(ConnectionRecord record, FileInfo file)
        {
            if (record == null) throw new ArgumentNullException(nameof(record));

            // If the check faults, task.Result throws inside the continuation, so nothing is
            // written and the returned task faults.
            return CheckConnection(record).ContinueWith(task =>
            {
                var status = task.Result;
                var serializer = new DataContractSerializer(typeof(ConnectionRecord));                
                var memoryStream = new MemoryStream();
                var writer = XmlWriter.Create(memoryStream, new XmlWriterSettings
                {
                    Indent = true,
                    Encoding = Encoding.UTF8
                });
                
                // Mutates the caller's record; EncryptedPassword must be set before the checksum,
                // which covers it.
                record.EncryptedPassword = Convert.ToBase64String(encryptionManager.EncryptValue(record.Password, "*"));
                record.CheckSum = Convert.ToBase64String(HashAlg.ComputeHash(FlattenRecord(record, "-1")));
                serializer.WriteObject(writer, record);
                writer.Flush();

                // FileMode.Create truncates an existing file, and the document is copied only
                // after serialization has finished in memory.
                using (var fs = file.Open(FileMode.Create))
                {
                    memoryStream.Position = 0;
                    memoryStream.WriteTo(fs);
                }                
            });
        }

        public Task CreateDatabase(ConnectionRecord record)
        {
            return Task.Run(() => 
            {
                var builder = dbManager.CreateConnectionStringBuilder(record);
                var config = new DatabaseConfiguration()
                {
                    ConnectionString = builder.ConnectionString,
                    Type = DatabaseType.SqlServer,
                    Context = DatabaseContext.Common
                };
                MigrationRunner.MigrateUp(config);
            });
        }
    }
}
