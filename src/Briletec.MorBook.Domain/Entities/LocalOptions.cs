using System;
using System.IO;
using System.Runtime.InteropServices;

namespace Briletec.MorBook.Domain.Entities
{
    public class LocalOptions
    {
        public string RootPath => Path.Combine(
            Environment.GetEnvironmentVariable(RuntimeInformation.IsOSPlatform(OSPlatform.Windows)
                ? "LocalAppData"
                : "HOME"), "MORBOOK");

        public string TemplateFolder { get; set; }

        public string ExcelOdbcPath { get; set; }

        public string LicensesFolder { get; set; }

        public string LocalConnectionString { get; set; }
    }
}
