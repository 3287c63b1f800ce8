/*
 * Stand-in for System.Data.SqlServerCe (SQL Server Compact, native Windows code): the provider classes the SQL CE
 * adapter uses, running its T-SQL (translated by TSqlTranslator) on PostgreSQL through Npgsql. A .sdf path names a
 * PostgreSQL database (file name plus a hash of the full path) on the server that the XMLDB_PG environment variable
 * gives as an Npgsql connection string without Database (default Host=127.0.0.1;Port=5433;Username=postgres; see
 * stubs/pg/start.sh). Inside a transaction each statement runs under a savepoint, so a failed statement leaves the
 * transaction usable, as in SQL Server Compact.
 */
using System.Collections;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using Npgsql;
using NpgsqlTypes;
using TSqlToPg;

namespace System.Data.SqlServerCe
{
    public sealed class SqlCeConnection : DbConnection
    {
        internal NpgsqlConnection Npg;
        internal SqlCeTransaction Txn;

        public SqlCeConnection(string connectionString)
        {
            ConnectionString = connectionString;
        }

        public override string ConnectionString { get; set; }
        public override string DataSource
        {
            get
            {
                DbConnectionStringBuilder b = new DbConnectionStringBuilder { ConnectionString = ConnectionString };
                object v;
                return b.TryGetValue("datasource", out v) || b.TryGetValue("data source", out v) ? (string)v : null;
            }
        }
        /// <summary>The PostgreSQL database of the .sdf path, e.g. /app/data.sdf gives data_1a2b3c4d.</summary>
        public override string Database
        {
            get
            {
                string name = Regex.Replace(Path.GetFileNameWithoutExtension(DataSource).ToLowerInvariant(), "[^a-z0-9_]", "_");
                return (name.Length > 40 ? name.Substring(0, 40) : name) + "_" + TSqlTranslator.Hash(Path.GetFullPath(DataSource));
            }
        }
        /// <summary>
        /// Gives the PostgreSQL server's version string, not the SQL Server Compact engine version.
        /// </summary>
        public override string ServerVersion => Npg?.ServerVersion;
        public override ConnectionState State => Npg == null ? ConnectionState.Closed : Npg.State;

        internal static string PgConnectionString(string database)
        {
            return new NpgsqlConnectionStringBuilder(Environment.GetEnvironmentVariable("XMLDB_PG") ?? "Host=127.0.0.1;Port=5433;Username=postgres") { Database = database }.ConnectionString;
        }

        public override void Open()
        {
            // Connects to the PostgreSQL database named from the path whether or not the .sdf file
            // exists. SQL Server Compact opens the file itself and fails when it is missing.
            Npg = new NpgsqlConnection(PgConnectionString(Database));
            try
            {
                Npg.Open();
            }
            catch (NpgsqlException e)
            {
                throw new SqlCeException(e.Message, 0, e);
            }
        }

        public override void Close()
        {
            Npg?.Close();
            Txn = null;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                Close();
            base.Dispose(disposing);
        }

        public override void ChangeDatabase(string databaseName)
        {
            throw new NotSupportedException();
        }

        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel)
        {
            return Txn = new SqlCeTransaction(this, Npg.BeginTransaction(isolationLevel == IsolationLevel.Unspecified ? IsolationLevel.ReadCommitted : isolationLevel));
        }

        protected override DbCommand CreateDbCommand()
        {
            return new SqlCeCommand(null, this);
        }
    }

    public sealed class SqlCeTransaction : DbTransaction
    {
        readonly SqlCeConnection conn;
        internal readonly NpgsqlTransaction Npg;

        internal SqlCeTransaction(SqlCeConnection conn, NpgsqlTransaction npg)
        {
            this.conn = conn;
            Npg = npg;
        }

        protected override DbConnection DbConnection => conn;
        public override IsolationLevel IsolationLevel => Npg.IsolationLevel;

        public override void Commit()
        {
            Npg.Commit();
            conn.Txn = null;
        }

        public override void Rollback()
        {
            Npg.Rollback();
            conn.Txn = null;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && conn.Txn == this)
                Rollback();
            base.Dispose(disposing);
        }
    }

    public sealed class SqlCeCommand : DbCommand
    {
        SqlCeConnection conn;
        SqlCeTransaction txn;
        readonly SqlCeParameterCollection parameters = new SqlCeParameterCollection();

        public SqlCeCommand(string commandText, SqlCeConnection connection)
        {
            CommandText = commandText;
            conn = connection;
        }

        public SqlCeCommand(string commandText, SqlCeConnection connection, SqlCeTransaction transaction) : this(commandText, connection)
        {
            txn = transaction;
        }

        public override string CommandText { get; set; }
        public override int CommandTimeout { get; set; }
        /// <summary>
        /// CommandType is stored but never read, because Run always treats CommandText as SQL text.
        /// TableDirect, which SQL Server Compact supports, therefore opens no table.
        /// </summary>
        public override CommandType CommandType { get; set; } = CommandType.Text;
        public override bool DesignTimeVisible { get; set; }
        public override UpdateRowSource UpdatedRowSource { get; set; }
        protected override DbConnection DbConnection { get => conn; set => conn = (SqlCeConnection)value; }
        protected override DbParameterCollection DbParameterCollection => parameters;
        protected override DbTransaction DbTransaction { get => txn; set => txn = (SqlCeTransaction)value; }

        public override void Cancel() { }
        public override void Prepare() { }

        protected override DbParameter CreateDbParameter()
        {
            return new SqlCeParameter(null, SqlDbType.NVarChar);
        }

        public override int ExecuteNonQuery()
        {
            return Run(c => c.ExecuteNonQuery());
        }

        /// <summary>The first value of the first row, null without rows, DBNull.Value for SQL NULL.</summary>
        public override object ExecuteScalar()
        {
            using (DbDataReader r = ExecuteDbDataReader(CommandBehavior.Default))
                return r.Read() ? r.GetValue(0) : null;
        }

        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior)
        {
            return Run(c =>
            {
                using (NpgsqlDataReader r = c.ExecuteReader())
                    return new SqlCeDataReader(r);
            });
        }

        /// <summary>
        /// Translates the text and binds the parameters it names (the names may lack '@'; unused ones are left out),
        /// all as untyped text so that PostgreSQL converts them to the column types, as SQL Server converts implicitly.
        /// </summary>
        T Run<T>(Func<NpgsqlCommand, T> run)
        {
            TSqlTranslator tr = new TSqlTranslator();
            string sql = tr.Translate(CommandText);
            if (sql == "")
                return default(T);
            using (NpgsqlCommand c = new NpgsqlCommand(sql, conn.Npg) { CommandTimeout = 0 })
            {
                foreach (string name in tr.Parameters)
                {
                    int i = parameters.IndexOf(name);
                    if (i < 0)
                        continue;
                    object v = parameters[i].Value;
                    c.Parameters.Add(new NpgsqlParameter(name, v is byte[] ? NpgsqlDbType.Bytea : NpgsqlDbType.Unknown)
                    {
                        Value = v == null || v is DBNull ? DBNull.Value : v is byte[] ? v : v is bool ? ((bool)v ? "1" : "0") : v is IFormattable
                            ? ((IFormattable)v).ToString(v is DateTime ? "yyyy-MM-dd HH:mm:ss.ffffff" : v is double || v is float ? "R" : null, CultureInfo.InvariantCulture) : v.ToString()
                    });
                }
                NpgsqlTransaction t = conn.Txn?.Npg;
                t?.Save("s");
                try
                {
                    T r = run(c);
                    t?.Release("s");
                    return r;
                }
                catch (PostgresException e)
                {
                    t?.Rollback("s");
                    // The message carries the PostgreSQL text and the translated statement, which
                    // SQL Server Compact's messages do not.
                    string msg = e.MessageText + " (PostgreSQL: " + sql + ")";
                    if (e.SqlState == "23505")
                        throw new SqlCeException(msg, 25016, e);
                    if (e.SqlState == "40P01" || e.SqlState == "55P03")
                        throw new SqlCeLockTimeoutException(msg, e);
                    throw new SqlCeException(msg, 0, e);
                }
                catch (NpgsqlException e)
                {
                    throw new SqlCeException(e.Message, 0, e);
                }
            }
        }
    }

    public sealed class SqlCeParameter : DbParameter
    {
        public SqlCeParameter(string parameterName, SqlDbType dbType)
        {
            // The SqlDbType argument is ignored, unlike SQL Server Compact, which sets the
            // parameter's type from it. Values are later bound as untyped text whatever type was
            // asked for.
            ParameterName = parameterName;
        }

        public override DbType DbType { get; set; }
        public override ParameterDirection Direction { get; set; } = ParameterDirection.Input;
        public override bool IsNullable { get; set; }
        public override string ParameterName { get; set; }
        public override int Size { get; set; }
        public override string SourceColumn { get; set; }
        public override bool SourceColumnNullMapping { get; set; }
        public override DataRowVersion SourceVersion { get; set; }
        public override object Value { get; set; }
        public override void ResetDbType() { }
    }

    /// <summary>Parameters matched by name without '@' and ignoring case.</summary>
    internal sealed class SqlCeParameterCollection : DbParameterCollection
    {
        readonly List<DbParameter> list = new List<DbParameter>();

        public override int Count => list.Count;
        public override object SyncRoot => list;
        public override bool IsFixedSize => false;
        public override bool IsReadOnly => false;
        public override bool IsSynchronized => false;

        public override int Add(object value)
        {
            list.Add((DbParameter)value);
            return list.Count - 1;
        }

        public override void AddRange(Array values)
        {
            foreach (object v in values)
                Add(v);
        }

        public override int IndexOf(string parameterName)
        {
            return list.FindIndex(p => string.Equals(p.ParameterName?.TrimStart('@'), parameterName.TrimStart('@'), StringComparison.OrdinalIgnoreCase));
        }

        public override void Clear() => list.Clear();
        public override bool Contains(object value) => list.Contains((DbParameter)value);
        public override bool Contains(string value) => IndexOf(value) >= 0;
        public override void CopyTo(Array array, int index) => ((ICollection)list).CopyTo(array, index);
        public override IEnumerator GetEnumerator() => list.GetEnumerator();
        public override int IndexOf(object value) => list.IndexOf((DbParameter)value);
        public override void Insert(int index, object value) => list.Insert(index, (DbParameter)value);
        public override void Remove(object value) => list.Remove((DbParameter)value);
        public override void RemoveAt(int index) => list.RemoveAt(index);
        public override void RemoveAt(string parameterName) => list.RemoveAt(IndexOf(parameterName));
        protected override DbParameter GetParameter(int index) => list[index];
        protected override DbParameter GetParameter(string parameterName) => list[IndexOf(parameterName)];
        protected override void SetParameter(int index, DbParameter value) => list[index] = value;
        protected override void SetParameter(string parameterName, DbParameter value) => list[IndexOf(parameterName)] = value;
    }

    /// <summary>
    /// Holds every result set in memory, so the connection is free while it is read, and returns smallint (bit) values
    /// as bool. Result sets of statements that return no rows are skipped.
    /// </summary>
    internal sealed class SqlCeDataReader : DbDataReader
    {
        readonly List<string[]> names = new List<string[]>();
        readonly List<Type[]> types = new List<Type[]>();
        readonly List<List<object[]>> rows = new List<List<object[]>>();
        readonly int affected;
        int set, row = -1;
        bool closed;

        internal SqlCeDataReader(NpgsqlDataReader r)
        {
            do
            {
                if (r.FieldCount == 0)
                    continue;
                string[] n = new string[r.FieldCount];
                Type[] t = new Type[r.FieldCount];
                for (int i = 0; i < n.Length; i++)
                {
                    n[i] = r.GetName(i);
                    t[i] = r.GetFieldType(i) == typeof(short) ? typeof(bool) : r.GetFieldType(i);
                }
                List<object[]> list = new List<object[]>();
                while (r.Read())
                {
                    object[] v = new object[n.Length];
                    r.GetValues(v);
                    for (int i = 0; i < v.Length; i++)
                    {
                        if (v[i] is short)
                            v[i] = (short)v[i] != 0;
                    }
                    list.Add(v);
                }
                names.Add(n);
                types.Add(t);
                rows.Add(list);
            } while (r.NextResult());
            affected = r.RecordsAffected;
        }

        object[] Current => rows[set][row];

        public override bool Read() => set < rows.Count && ++row < rows[set].Count;
        public override bool NextResult()
        {
            row = -1;
            return ++set < rows.Count;
        }
        public override int FieldCount => set < names.Count ? names[set].Length : 0;
        public override bool HasRows => set < rows.Count && rows[set].Count > 0;
        public override int Depth => 0;
        public override bool IsClosed => closed;
        public override int RecordsAffected => affected;
        public override void Close() => closed = true;

        public override string GetName(int ordinal) => names[set][ordinal];
        public override int GetOrdinal(string name)
        {
            int i = Array.IndexOf(names[set], name);
            if (i < 0)
                i = Array.FindIndex(names[set], n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase));
            if (i < 0)
                throw new IndexOutOfRangeException(name);
            return i;
        }
        public override Type GetFieldType(int ordinal) => types[set][ordinal];
        /// <summary>
        /// Returns the CLR type name, such as Int32, where SQL Server Compact gives the column's
        /// SQL type name, such as int.
        /// </summary>
        public override string GetDataTypeName(int ordinal) => GetFieldType(ordinal).Name;
        public override object GetValue(int ordinal) => Current[ordinal];
        public override int GetValues(object[] values)
        {
            int n = Math.Min(values.Length, FieldCount);
            Array.Copy(Current, values, n);
            return n;
        }
        public override bool IsDBNull(int ordinal) => Current[ordinal] is DBNull;
        public override object this[int ordinal] => GetValue(ordinal);
        public override object this[string name] => GetValue(GetOrdinal(name));
        public override bool GetBoolean(int ordinal) => (bool)GetValue(ordinal);
        public override byte GetByte(int ordinal) => (byte)GetValue(ordinal);
        public override char GetChar(int ordinal) => (char)GetValue(ordinal);
        public override DateTime GetDateTime(int ordinal) => (DateTime)GetValue(ordinal);
        public override decimal GetDecimal(int ordinal) => (decimal)GetValue(ordinal);
        public override double GetDouble(int ordinal) => (double)GetValue(ordinal);
        public override float GetFloat(int ordinal) => (float)GetValue(ordinal);
        public override Guid GetGuid(int ordinal) => (Guid)GetValue(ordinal);
        public override short GetInt16(int ordinal) => (short)GetValue(ordinal);
        public override int GetInt32(int ordinal) => (int)GetValue(ordinal);
        public override long GetInt64(int ordinal) => (long)GetValue(ordinal);
        public override string GetString(int ordinal) => (string)GetValue(ordinal);
        /// <summary>
        /// GetBytes and GetChars throw here, whereas SQL Server Compact copies the requested slice
        /// of the value into the buffer.
        /// </summary>
        public override long GetBytes(int ordinal, long dataOffset, byte[] buffer, int bufferOffset, int length) => throw new NotSupportedException();
        public override long GetChars(int ordinal, long dataOffset, char[] buffer, int bufferOffset, int length) => throw new NotSupportedException();
        public override IEnumerator GetEnumerator() => new DbEnumerator(this);
    }

    /// <summary>Creates the PostgreSQL database of a .sdf path and writes the .sdf file as its marker.</summary>
    public sealed class SqlCeEngine : IDisposable
    {
        readonly string connectionString;

        public SqlCeEngine(string connectionString)
        {
            this.connectionString = connectionString;
        }

        /// <summary>
        /// A database left behind by a deleted .sdf file is replaced by a new, empty one. The lock timeout of the
        /// connection string (milliseconds) and month-first date literals become settings of the database.
        /// </summary>
        public void CreateDatabase()
        {
            SqlCeConnection ce = new SqlCeConnection(connectionString);
            string db = TSqlTranslator.Q(ce.Database), dbcs = SqlCeConnection.PgConnectionString(ce.Database);
            DbConnectionStringBuilder b = new DbConnectionStringBuilder { ConnectionString = connectionString };
            object timeout;
            if (!b.TryGetValue("default lock timeout", out timeout))
                timeout = 2000;
            NpgsqlConnection.ClearPool(new NpgsqlConnection(dbcs));
            using (NpgsqlConnection c = new NpgsqlConnection(SqlCeConnection.PgConnectionString("postgres")))
            {
                c.Open();
                // An existing .sdf file does not stop creation. Its database is dropped with FORCE
                // and recreated empty, whereas SQL Server Compact throws when the file already
                // exists.
                foreach (string sql in new[] { "DROP DATABASE IF EXISTS " + db + " WITH (FORCE)", "CREATE DATABASE " + db,
                    "ALTER DATABASE " + db + " SET lock_timeout = " + int.Parse(timeout.ToString()), "ALTER DATABASE " + db + " SET datestyle = 'ISO, MDY'" })
                    {
                    using (NpgsqlCommand cmd = new NpgsqlCommand(sql, c))
                        cmd.ExecuteNonQuery();
                }
            }
            using (NpgsqlConnection c = new NpgsqlConnection(dbcs))
            {
                c.Open();
                using (NpgsqlCommand cmd = new NpgsqlCommand("CREATE EXTENSION IF NOT EXISTS citext", c))
                    cmd.ExecuteNonQuery();
                c.ReloadTypes();
            }
            File.WriteAllText(ce.DataSource, "SQL Server Compact stand-in: PostgreSQL database " + ce.Database + "\n");
        }

        public void Dispose() { }
    }

    public class SqlCeException : DbException
    {
        internal SqlCeException(string message, int nativeError, Exception inner) : base(message, inner)
        {
            NativeError = nativeError;
        }

        /// <summary>25016 for a duplicate value in a unique index, 25090 for a lock timeout.</summary>
        public int NativeError { get; }
    }

    public class SqlCeLockTimeoutException : SqlCeException
    {
        internal SqlCeLockTimeoutException(string message, Exception inner) : base(message, 25090, inner) { }
    }
}
