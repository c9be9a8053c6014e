// Stand-in for the FreeSql ORM, which the package registry here does not serve. It holds only the
// members that the collector, its example and its tests call, and does the work on SQLite through
// Microsoft.Data.Sqlite: a table is created from its entity class when first used, a long "Id" is
// the key that the database assigns in insert order, and every value goes in as a parameter.
using Microsoft.Data.Sqlite;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace FreeSql
{
    public enum DataType { Sqlite }

    public class FreeSqlBuilder
    {
        private string connectionString;

        /// <summary>
        /// The dataType argument is ignored and every build gives the SQLite class. Real FreeSql
        /// chooses its database provider by this value.
        /// </summary>
        public FreeSqlBuilder UseConnectionString(DataType dataType, string connectionString)
        {
            this.connectionString = connectionString;
            return this;
        }

        public IFreeSql Build() => new SqliteFreeSql(connectionString);
    }

    public interface IFreeSql
    {
        ISelect<T> Select<T>() where T : class;
        int Insert<T>(IEnumerable<T> source) where T : class;
        int Delete<T>(IEnumerable<long> ids) where T : class;
    }

    public interface ISelect<T>
    {
        ISelect<T> WithSql(string sql, object parms = null);
        ISelect<T> Where(Expression<Func<T, bool>> exp);
        List<T> ToList();
    }

    internal class SqliteFreeSql : IFreeSql
    {
        private readonly string connectionString;
        private readonly HashSet<Type> tables = new HashSet<Type>();

        public SqliteFreeSql(string connectionString) => this.connectionString = connectionString;

        public ISelect<T> Select<T>() where T : class => new Select<T>(this);

        /// <summary>
        /// Runs the insert at once and returns the number of rows added. In real FreeSql, Insert
        /// returns a builder that writes nothing until ExecuteAffrows is called.
        /// </summary>
        public int Insert<T>(IEnumerable<T> source) where T : class
        {
            var columns = Columns(typeof(T)).Where(p => p.Name != "Id").ToList();
            var sql = $"INSERT INTO {typeof(T).Name} ({string.Join(",", columns.Select(p => p.Name))}) VALUES ({string.Join(",", columns.Select(p => "@" + p.Name))})";
            return Execute<T, int>(connection =>
            {
                using var transaction = connection.BeginTransaction();
                int count = 0;
                foreach (var item in source)
                {
                    using var command = new SqliteCommand(sql, connection, transaction);
                    foreach (var p in columns) command.Parameters.AddWithValue("@" + p.Name, p.GetValue(item) ?? DBNull.Value);
                    count += command.ExecuteNonQuery();
                }
                transaction.Commit();
                return count;
            });
        }

        /// <summary>
        /// Deletes at once and returns the count. Real FreeSql's Delete gives a builder that needs
        /// ExecuteAffrows.
        /// </summary>
        public int Delete<T>(IEnumerable<long> ids) where T : class
        {
            var list = ids.ToList();
            if (list.Count == 0) return 0;
            return Execute<T, int>(connection =>
            {
                using var command = new SqliteCommand($"DELETE FROM {typeof(T).Name} WHERE Id IN ({string.Join(",", list.Select((_, i) => "@p" + i))})", connection);
                for (int i = 0; i < list.Count; i++) command.Parameters.AddWithValue("@p" + i, list[i]);
                return command.ExecuteNonQuery();
            });
        }

        internal List<T> Query<T>(string sql, object parms) where T : class
        {
            return Execute<T, List<T>>(connection =>
            {
                using var command = new SqliteCommand(sql, connection);
                foreach (var p in parms?.GetType().GetProperties() ?? new PropertyInfo[0])
                    command.Parameters.AddWithValue("@" + p.Name, p.GetValue(parms) ?? DBNull.Value);
                var columns = Columns(typeof(T)).ToDictionary(p => p.Name, StringComparer.OrdinalIgnoreCase);
                var list = new List<T>();
                using var reader = command.ExecuteReader();
                while (reader.Read())
                {
                    var item = Activator.CreateInstance<T>();
                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        if (reader.IsDBNull(i) || !columns.TryGetValue(reader.GetName(i), out var p)) continue;
                        p.SetValue(item, p.PropertyType == typeof(DateTime) ? reader.GetDateTime(i) : Convert.ChangeType(reader.GetValue(i), p.PropertyType));
                    }
                    list.Add(item);
                }
                return list;
            });
        }

        // One statement at a time: a pooled connection that meets another one's write can report a
        // table that the other one has just created as missing.
        private TResult Execute<T, TResult>(Func<SqliteConnection, TResult> work)
        {
            lock (tables)
            {
                using var connection = new SqliteConnection(connectionString);
                connection.Open();
                // The table is created on first use with no setting needed. Real FreeSql creates
                // tables only when auto sync structure is turned on.
                if (!tables.Contains(typeof(T)))
                {
                    var columns = Columns(typeof(T)).Select(p => p.Name == "Id" && p.PropertyType == typeof(long) ? "Id INTEGER PRIMARY KEY AUTOINCREMENT"
                        : $"{p.Name} {(p.PropertyType == typeof(int) || p.PropertyType == typeof(long) ? "INTEGER" : "TEXT")}");
                    using var create = new SqliteCommand($"CREATE TABLE IF NOT EXISTS {typeof(T).Name} ({string.Join(",", columns)})", connection);
                    create.ExecuteNonQuery();
                    tables.Add(typeof(T));
                }
                return work(connection);
            }
        }

        private static IEnumerable<PropertyInfo> Columns(Type type) => type.GetProperties().Where(p => p.CanWrite);
    }

    internal class Select<T> : ISelect<T> where T : class
    {
        private readonly SqliteFreeSql freeSql;
        private string sql;
        private object parms;
        private Func<T, bool> filter = _ => true;

        public Select(SqliteFreeSql freeSql)
        {
            this.freeSql = freeSql;
            sql = $"SELECT * FROM {typeof(T).Name}";
        }

        public ISelect<T> WithSql(string sql, object parms = null)
        {
            this.sql = sql;
            this.parms = parms;
            return this;
        }

        /// <summary>
        /// The expression is compiled and applied in memory to every row read, whereas real FreeSql
        /// translates it into the SQL WHERE clause.
        /// </summary>
        public ISelect<T> Where(Expression<Func<T, bool>> exp)
        {
            filter = exp.Compile();
            return this;
        }

        public List<T> ToList() => freeSql.Query<T>(sql, parms).Where(filter).ToList();
    }
}
