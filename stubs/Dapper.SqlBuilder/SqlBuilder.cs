// Stand-in for the NuGet package Dapper.SqlBuilder (not served here): only Where, AddTemplate and Template.RawSql/Parameters as JournalDapperRepository uses them.
using System.Collections.Generic;

namespace Dapper
{
    public class SqlBuilder
    {
        private readonly List<string> _where = new List<string>();

        public SqlBuilder Where(string sql, object parameters = null)
        {
            _where.Add(sql);
            return this;
        }

        public Template AddTemplate(string sql, object parameters = null) => new Template(this, sql, parameters);

        public class Template
        {
            private readonly SqlBuilder _builder;
            private readonly string _sql;

            public Template(SqlBuilder builder, string sql, object parameters)
            {
                _builder = builder;
                _sql = sql;
                Parameters = parameters;
            }

            /// <summary>
            /// Текст запроса: /**where**/ заменяется на "WHERE a AND b"
            /// </summary>
            public string RawSql => _sql.Replace("/**where**/", _builder._where.Count == 0 ? "" : "WHERE " + string.Join(" AND ", _builder._where) + "\n");

            public object Parameters { get; }
        }
    }
}
