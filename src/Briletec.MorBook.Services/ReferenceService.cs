/*
 * Provides reference records filtered by template and builds the ODBC connection string for a
 * reference according to its type.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Briletec.MorBook.Core.Contracts;
using Briletec.MorBook.Domain.Entities;
using Briletec.MorBook.Domain.Enums;
using Briletec.MorBook.Services.Contracts;

namespace Briletec.MorBook.Services
{
    public class ReferenceService : BaseService<Reference>, IReferenceService
    {
        private readonly ISettingService _settingService;
        private readonly IExcelSourceService _excelSourceService;
        private readonly string _excelOdbcPath;
        private readonly string _rootPath;

        public ReferenceService(
            IUnitOfWork unitOfWork,
            IExcelSourceService excelSourceService,
            ISettingService settingService,
            string excelOdbcPath,
            string rootPath) : base(unitOfWork)
        {
            _excelSourceService = excelSourceService;
            _settingService = settingService;
            _excelOdbcPath = excelOdbcPath;
            _rootPath = rootPath;
        }

        public IEnumerable<Reference> All(Guid templateId)
        {
            // ToArray materializes the filtered result, so callers get a fixed snapshot.
            return All().Where(r => r.TemplateId == templateId).ToArray();
        }

        /// <summary>
        /// Возвращает строку подключения к источнику данных
        /// </summary>
        /// <param name="reference">Справочник, для которого нужно построить строку подключения</param>
        public string GetConnectionString(Reference reference)
        {
            switch (reference.Type)
            {
                case ReferenceType.Excel:
                    // For Excel, SourceId must be a GUID string or Guid.Parse throws; the file
                    // path joins rootPath, excelOdbcPath and the source Id. For example, rootPath
                    // R, folder X and Id G give Driver={Microsoft Excel Driver (*.xls, *.xlsx,
                    // *.xlsm, *.xlsb)};DBQ=R\X\G;.
                    var excelSource = _excelSourceService.Find(Guid.Parse(reference.SourceId));
                    string excelPath = Path.Combine(_rootPath, _excelOdbcPath, excelSource.Id.ToString());
                    string excelDriver = "{Microsoft Excel Driver (*.xls, *.xlsx, *.xlsm, *.xlsb)}";
                    return "Driver=" + excelDriver + ";DBQ=" + excelPath + ";";

                case ReferenceType.ODBC:
                    // For ODBC, SourceId is the DSN name itself.
                    return "DSN=" + reference.SourceId;

                // CDToFM and any other type have no connection string and yield an empty one.
                case ReferenceType.CDToFM:
                    return string.Empty;

                default:
                    return string.Empty;
            }
        }
    }
}
