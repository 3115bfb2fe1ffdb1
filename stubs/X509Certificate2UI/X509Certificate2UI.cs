// Stand-in for the Windows certificate selection dialog (X509Certificate2UI / X509SelectionFlag of System.Security.Cryptography.X509Certificates
// in .NET Framework), as CertificateHelper calls it: there is no dialog here, so nothing is selected.
namespace System.Security.Cryptography.X509Certificates
{
    public enum X509SelectionFlag
    {
        SingleSelection = 0,
        MultiSelection = 1
    }

    public static class X509Certificate2UI
    {
        /// <summary>
        /// Выбор сертификатов из коллекции: диалога нет, возвращает пустую коллекцию.
        /// </summary>
        public static X509Certificate2Collection SelectFromCollection(X509Certificate2Collection certificates, string title, string message,
            X509SelectionFlag selectionFlag)
        {
            return new X509Certificate2Collection();
        }
    }
}
