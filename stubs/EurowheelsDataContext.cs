// Stand-in for the data layer over the Navision database, a SQL Server that can't be had here:
// an SQLite database file, named by the environment variable EUROWHEELS_DB and made from
// navision.sql, that adapts each command's T-SQL to SQLite on its way in.
using System;
using System.Data.Common;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace Eurowheels.Datalayer.Model
{
    public class EurowheelsDataContext : IDisposable
    {
        public DbConnection Connection { get; }

        public EurowheelsDataContext()
        {
            var connection = new NavisionConnection("Data Source=" + Environment.GetEnvironmentVariable("EUROWHEELS_DB"));
            connection.Open();
            connection.CreateFunction("right", (string text, int length) =>
                text.Length <= length ? text : text.Substring(text.Length - length));
            Connection = connection;
        }

        public void Dispose()
        {
            Connection.Dispose();
        }

        private class NavisionConnection : SqliteConnection
        {
            public NavisionConnection(string connectionString) : base(connectionString)
            {
            }

            public override SqliteCommand CreateCommand()
            {
                return new NavisionCommand { Connection = this };
            }
        }

        private class NavisionCommand : SqliteCommand
        {
            public override string CommandText
            {
                get => base.CommandText;
                set => base.CommandText = ToSqlite(value);
            }

            private static string ToSqlite(string sql)
            {
                sql = Regex.Replace(sql, @"\(select top 1 ([^()]*)\)", "(select $1 limit 1)");
                return sql.Replace("isnull(", "ifnull(").Replace("right(", "\"right\"(").Replace("as money)", "as real)");
            }
        }
    }
}
