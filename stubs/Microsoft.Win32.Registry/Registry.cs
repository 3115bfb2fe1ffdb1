// Stand-in for the Windows registry (Microsoft.Win32.Registry) as OdbcService uses it: the ODBC user DSNs
// under HKCU\Software\ODBC\ODBC.INI are read from unixODBC's user odbc.ini ($ODBCINI, else ~/.odbc.ini).
// Key ...\ODBC.INI\<section> holds the entries of the INI section [<section>]
// ([ODBC Data Sources]: DSN name = driver; [<dsn>]: the DSN's attributes, e.g. DBQ).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Microsoft.Win32
{
    /// <summary>
    /// Корневые ключи реестра
    /// </summary>
    internal static class Registry
    {
        /// <summary>
        /// HKEY_CURRENT_USER
        /// </summary>
        public static RegistryKey CurrentUser => new RegistryKey("", ReadOdbcIni());

        private static Dictionary<string, Dictionary<string, string>> ReadOdbcIni()
        {
            var path = Environment.GetEnvironmentVariable("ODBCINI");
            if (string.IsNullOrEmpty(path))
                path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".odbc.ini");

            var sections = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
            if (!File.Exists(path))
                return sections;

            Dictionary<string, string> section = null;
            foreach (var rawLine in File.ReadAllLines(path))
            {
                var line = rawLine.Trim();
                if (line.Length == 0 || line[0] == ';' || line[0] == '#')
                    continue;

                if (line[0] == '[' && line.EndsWith("]"))
                {
                    var name = line.Substring(1, line.Length - 2).Trim();
                    if (!sections.TryGetValue(name, out section))
                        sections[name] = section = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    continue;
                }

                var eq = line.IndexOf('=');
                if (section != null && eq > 0)
                    section[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }

            return sections;
        }
    }

    /// <summary>
    /// Ключ реестра
    /// </summary>
    internal class RegistryKey : IDisposable
    {
        private const string OdbcIniKey = @"Software\ODBC\ODBC.INI";

        private readonly string _path;
        private readonly Dictionary<string, Dictionary<string, string>> _sections;

        internal RegistryKey(string path, Dictionary<string, Dictionary<string, string>> sections)
        {
            _path = path;
            _sections = sections;
        }

        /// <summary>
        /// Открывает подключ (null, если его нет)
        /// </summary>
        public RegistryKey OpenSubKey(string name)
        {
            var path = string.Join(@"\", new[] { _path, name.Trim('\\') }.Where(p => p.Length > 0));
            var exists = OdbcIniKey.StartsWith(path, StringComparison.OrdinalIgnoreCase)
                         && (path.Length == OdbcIniKey.Length || OdbcIniKey[path.Length] == '\\')
                         || Section(path) != null;
            return exists ? new RegistryKey(path, _sections) : null;
        }

        /// <summary>
        /// Имена значений ключа
        /// </summary>
        public string[] GetValueNames() => Section(_path)?.Keys.ToArray() ?? new string[0];

        /// <summary>
        /// Значение ключа (defaultValue, если его нет)
        /// </summary>
        public object GetValue(string name, object defaultValue = null) =>
            Section(_path) is { } section && section.TryGetValue(name, out var value) ? value : defaultValue;

        /// <summary>
        /// Закрывает ключ (здесь ничего не держится открытым: odbc.ini прочитан целиком)
        /// </summary>
        public void Dispose()
        {
        }

        private Dictionary<string, string> Section(string path)
        {
            if (!path.StartsWith(OdbcIniKey + @"\", StringComparison.OrdinalIgnoreCase))
                return null;
            var name = path.Substring(OdbcIniKey.Length + 1);
            return !name.Contains('\\') && _sections.TryGetValue(name, out var section) ? section : null;
        }
    }
}
