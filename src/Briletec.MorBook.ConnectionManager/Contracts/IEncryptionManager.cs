/*
 * Contract for symmetric encryption of a string under a text key.
 */
namespace Briletec.MorBook.ConnectionManager.Contracts
{
    public interface IEncryptionManager
    {
        byte[] EncryptValue(string value, string key);

        string DecryptValue(byte[] value, string key);
    }
}
