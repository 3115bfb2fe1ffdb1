using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Briletec.MorBook.Api.Extensions
{
    public static class StringExtensions
    {
        /// <summary>
        /// MD5-хеш строки (UTF-8) в виде шестнадцатеричной строки в нижнем регистре.
        /// </summary>
        public static string Md5(this string value)
        {
            return Convert.ToHexStringLower(MD5.HashData(Encoding.UTF8.GetBytes(value ?? string.Empty)));
        }

        /// <summary>
        /// Удаляет папку файла со всем содержимым, если она существует.
        /// </summary>
        public static void DeleteFileDirectoryIfExist(this string filePath)
        {
            var directory = Path.GetDirectoryName(filePath);
            if (Directory.Exists(directory))
            {
                Directory.Delete(directory, true);
            }
        }

        /// <summary>
        /// Сокращает ФИО: "Иванов Иван Иванович" -> "Иванов И.И.".
        /// </summary>
        public static string ToShortFullName(this string fullName)
        {
            var parts = fullName?.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (parts == null || parts.Length == 0)
            {
                return fullName;
            }

            return parts[0] + (parts.Length > 1 ? " " + string.Concat(parts.Skip(1).Select(p => p[0] + ".")) : "");
        }
    }
}
