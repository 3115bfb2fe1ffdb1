using System.Reflection;

namespace Briletec.MorBook.Api.Helpers
{
    public static class VersionHelper
    {
        /// <summary>
        /// Версия сборки сервера.
        /// </summary>
        public static string BuildVersion { get; } = typeof(VersionHelper).Assembly.GetName().Version?.ToString();
    }
}
