using Briletec.MorBook.Domain.Enums;
using System.Collections.Generic;
using System.Linq;

namespace Briletec.MorBook.Api.Models
{
    /// <summary>
    /// IsHeaderPresence and IsTablePresence are recomputed from Fields on every read. Fields starts
    /// empty, so both are false until fields are added. Setting Fields to null makes them throw.
    /// </summary>
    public class SectionViewModel : BaseViewModel
    {
        /// <summary>
        /// Наименование
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Пронумерован и прошнурован
        /// </summary>
        public bool IsNumberedAndLaced { get; set; }

        /// <summary>
        /// Количество листов
        /// </summary>
        public int NumberOfPages { get; set; }

        /// <summary>
        /// Номер раздела (вычисляется автоматически для пянформации)
        /// </summary>
        public int Number { get; set; }
        /// <summary>
        /// Есть шапка
        /// </summary>
        public bool IsHeaderPresence => Fields.Any(f => f.PartType == PartType.Header);

        /// <summary>
        /// Есть таблица
        /// </summary>
        public bool IsTablePresence => Fields.Any(f => f.PartType == PartType.Table);

        /// <summary>
        /// Максимальное количество строк в таблице
        /// </summary>
        public int TablePartMaxRows { get; set; }

        /// <summary>
        /// Размер страницы
        /// </summary>
        public int PageSize { get; set; }
        /// <summary>
        /// Страница просмотра
        /// </summary>
        public int ViewedPageSize { get; set; }

        /// <summary>
        /// Поля
        /// </summary>
        public List<FieldValueViewModel> Fields { get; set; } = new List<FieldValueViewModel>();
    }
}
