/*
 * The shared SQL data layer under the provider adapters. On load it creates the database, builds
 * or upgrades its tables from the schema through SqlDbAdmin, and then serves query sessions
 * (SqlQuerySession) and their insert, update and delete actions. Every record lives in its type's
 * table, keyed by _RecID and tied to its parent by a Parent_<Type>_<field> column, and its path is
 * kept in the type's __PX table: one row per PathItemsPerIndexRow steps, each step as a field name
 * (F0..F5) and a record ID (K0..K5), with Size the path length and Parent -1 for the first row of
 * a node, 0 for its second and so on. A path therefore resolves to records by matching __PX rows.
 * Inserts and updates run through the Helper checks and events around the provider's own
 * statements; deletes cascade through Helper.CascadeDelete. Changes can be written to a
 * transaction log file, and another log file can be read back on a host timer.
 */
using System;
using System.IO;
using System.Text;
using System.Data;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using SaxdaAPI;
using static SaxdaAPI.Schema;
using static SaxdaAPI.QuerySource;

namespace XmlDbAdapter
{
    [Serializable]
    public class CelDeadlockException : Exception
    {
        public CelDeadlockException(string message) : base(message) { }
    }

    [Serializable]
    public abstract class BaseSqlAdapter : System.Windows.Forms.UserControl, ICeliumClient, IQuerySourceSession, ISchemaSource, ISupportsUserSettings
    {
        /// <summary>
        /// Schema and root of the data model; GetDatabaseSchema always hands out the same instance.
        /// </summary>
        [Serializable]
        public class Settings
        {
            public Schema DatabaseSchema;
            public Schema OriginalSchema;
            public string RootName;
            public ComplexTypeReference[] RootTypes;

            public Schema GetDatabaseSchema(IQueryEngineHost host)
            {
                return DatabaseSchema ?? OriginalSchema;
            }

            [Serializable]
            public class ComplexTypeReference
            {
                public string TypeName;
                public ComplexTypeReference() { }
                public ComplexTypeReference(string typeName) { TypeName = typeName; }
            }
        }

        /// <summary>
        /// Renames kept for databases built before a type or field was renamed: per type name, the
        /// old SQL column of each schema field.
        /// </summary>
        [Serializable]
        public class TranslationSettings
        {
            public Hashtable TableTranslations = new Hashtable();

            [Serializable]
            public class TableTranslation
            {
                public Hashtable FieldTranslations = new Hashtable();

                [Serializable]
                public class FieldTranslation
                {
                    public string OldField;
                    public string NewField;
                }
            }
        }

        public enum PathIndexQuery { RecID, InnerJoin }

        [ObjectSource(typeof(Schema))]
        public string DatabaseSchemaRef;
        public string TablePrefix;
        public string Server;
        public string Database;
        public string UserID;
        public string Password;
        public bool UseExistingLogin;
        public bool UserControlled = true;
        /// <summary>
        /// False stops business events and change notices, e.g. during bulk copies.
        /// </summary>
        public bool FireEvents = true;
        /// <summary>
        /// Where file fields are stored; empty means a Documents folder under the application path.
        /// </summary>
        public string DocumentRootFolder;
        /// <summary>
        /// Sends every SQL command to the host's debug trace.
        /// </summary>
        public bool Logging;

        public Settings Config { get; set; } = new Settings();
        internal IQueryEngineHost host;
        internal Helper helper;
        internal TranslationSettings TranslationConfig = new TranslationSettings();
        internal Hashtable translatedFields = new Hashtable();
        protected const string RecIDField = "_RecID";
        private SqlAdapterUserSettings userSettings = new SqlAdapterUserSettings();

        #region Provider members
        protected abstract void RunInitialization(IQueryEngineHost ws);
        public abstract string GetConnectionString();
        public abstract string GetConnectionStringSafe();
        public abstract SqlDbFeatures GetSupportedFeatures();
        public abstract void RunConnectionInitialization(IDbConnection conn);
        public abstract IDbConnection CreateConnection(string connection);
        public abstract IDbCommand CreateCommand(string sql, IDbConnection conn);
        public abstract IDbCommand CreateCommand(string sql, IDbConnection conn, IDbTransaction txn);
        public abstract IDbDataParameter CreateSqlParameter(string name, SqlDbType type);
        public abstract string SqlTop(int n);
        internal abstract string SetUpTable(SqlDbAdmin.TableDef tdef);
        public abstract void RunPostDeleteSQL(IDbConnection conn, string strPath, ComplexType ctype);
        public abstract string GetReseedSql(string tableName, int recID);
        public abstract void ProcessInsertDbOperation(CPathExpression path, IDataSourceNode node, bool deep, string[] ignoreWarnings, ComplexType ctype);
        protected abstract IDbConnection ProcessUpdateDbOperation(CPathExpression path, IDataSourceNode node, string[] ignoreWarnings, IDbConnection conn, ComplexType ctype);
        public abstract void TryCreateDatabase();
        #endregion

        #region Start-up
        /// <summary>
        /// Keeps the host, resolves the schema, creates the database when missing and upgrades its
        /// tables to the schema, then arms the reader of the incoming transaction log.
        /// </summary>
        public void OnLoadComplete(IQueryEngineHost ws)
        {
            host = ws;
            if (userSettings.OverrideDefaults)
            {
                Server = userSettings.Server;
                Database = userSettings.Database;
                UserID = userSettings.UserID;
                Password = userSettings.Password;
                UseExistingLogin = userSettings.UseExistingLogin;
            }
            if (TablePrefix == null)
                TablePrefix = "";
            if (Config.DatabaseSchema == null && !string.IsNullOrEmpty(DatabaseSchemaRef))
                Config.DatabaseSchema = host.Resolve(DatabaseSchemaRef) as Schema;
            Schema schema = Config.GetDatabaseSchema(host);
            if (Config.RootName == null)
                Config.RootName = schema.Root.Name;
            helper = new Helper(host, true, true, FireEvents, FireEvents, this);
            helper.DocumentRootFolder = string.IsNullOrEmpty(DocumentRootFolder) ? Path.Combine(host.GetAppPath(), "Documents") : DocumentRootFolder;

            RunInitialization(host);
            TryCreateDatabase();
            SqlDbAdmin admin = new SqlDbAdmin();
            admin.Adapter = this;
            admin.TablePrefix = TablePrefix;
            admin.SchemaReference = DatabaseSchemaRef;
            admin.OnLoadComplete(host);
            bool newDb;
            admin.CheckForUpgrades(NewConnection(), schema, out newDb);

            if (!string.IsNullOrEmpty(userSettings.TxnLogInFile))
                host.SetUpTimer(userSettings.TxnLogReadFreqMin * 60, ReadTransactionLog);
        }

        public QuerySource StartSession()
        {
            return new SqlQuerySession(this).Source;
        }

        public DatabaseFeatures Features
        {
            get { return new DatabaseFeatures(); }
        }

        public long GetDatabaseSize()
        {
            return -1;
        }

        public void GetQueryResultSchema(out Schema schema, out string rootType)
        {
            schema = Config.GetDatabaseSchema(host);
            rootType = Config.RootName ?? schema.Root.Name;
        }

        [AppSharp.XAML.PropertyNonSerialized]
        public object UserSettings
        {
            get { return userSettings ?? (userSettings = new SqlAdapterUserSettings()); }
            set { userSettings = (SqlAdapterUserSettings)value; }
        }

        [AppSharp.XAML.PropertyNonSerialized]
        public Type UserSettingsType
        {
            get { return typeof(SqlAdapterUserSettings); }
        }
        #endregion

        #region Connections and commands
        /// <summary>
        /// The connection of the active transaction, or a new opened one.
        /// </summary>
        internal IDbConnection NewConnection()
        {
            IDbTransaction txn = GetCurrentTxn();
            if (txn != null)
                return txn.Connection;
            IDbConnection conn = CreateConnection(GetConnectionString());
            conn.Open();
            RunConnectionInitialization(conn);
            return conn;
        }

        internal void CloseConn(IDbConnection conn)
        {
            SqlTxn txn = ActiveTxn();
            if (txn == null || txn.Txn.Connection != conn)
                conn.Close();
        }

        /// <summary>
        /// The SQL transaction enrolled in the host's current transaction, started on first use.
        /// </summary>
        internal IDbTransaction GetCurrentTxn()
        {
            SqlTxn txn = ActiveTxn();
            if (txn == null && Radeo.Utilities.Utility.CurrentTransaction.ShouldStartTxn(typeof(SqlTxn)))
            {
                txn = new SqlTxn(this);
                Radeo.Utilities.Utility.CurrentTransaction.Enroll(txn);
            }
            return txn == null ? null : txn.Txn;
        }

        SqlTxn ActiveTxn()
        {
            return Radeo.Utilities.Utility.CurrentTransaction.Enabled ? Radeo.Utilities.Utility.CurrentTransaction.GetEnlistment(typeof(SqlTxn)) as SqlTxn : null;
        }

        class SqlTxn : Radeo.Utilities.Utility.ITxnEnlist
        {
            public IDbTransaction Txn;

            public SqlTxn(BaseSqlAdapter owner)
            {
                IDbConnection conn = owner.CreateConnection(owner.GetConnectionString());
                conn.Open();
                owner.RunConnectionInitialization(conn);
                Txn = conn.BeginTransaction();
            }

            void End(bool commit)
            {
                IDbConnection conn = Txn.Connection;
                try
                {
                    if (commit) Txn.Commit(); else Txn.Rollback();
                }
                finally
                {
                    conn.Close();
                }
            }

            public void Prepare() { }
            public void Commit() { End(true); }
            public void Abort() { End(false); }
        }

        internal void LogCommand(IDbCommand cmd)
        {
            if (Logging)
                host.DebugTrace("SQL", cmd.CommandText);
        }

        internal string GetTableName(string typeName)
        {
            return TablePrefix + typeName;
        }

        /// <summary>
        /// Splits a ';'-joined batch into its statements unless the provider runs batches itself.
        /// </summary>
        List<string> SplitBatch(string sql)
        {
            List<string> list = new List<string>();
            int start = 0;
            bool quoted = false;
            if (!GetSupportedFeatures().SupportsBatchedQueries)
            {
                for (int i = 0; i < sql.Length; i++)
                {
                    if (sql[i] == '\'')
                        quoted = !quoted;
                    else if (sql[i] == ';' && !quoted)
                    {
                        list.Add(sql.Substring(start, i - start));
                        start = i + 1;
                    }
                }
            }
            list.Add(sql.Substring(start));
            return list.FindAll(s => s.Trim() != "");
        }

        internal int RunSql(string sql)
        {
            int count = 0;
            IDbConnection conn = NewConnection();
            try
            {
                foreach (string stmt in SplitBatch(sql))
                {
                    using (IDbCommand cmd = CreateCommand(stmt, conn, GetCurrentTxn()))
                    {
                        LogCommand(cmd);
                        count += cmd.ExecuteNonQuery();
                    }
                }
            }
            finally
            {
                CloseConn(conn);
            }
            return count;
        }

        /// <summary>
        /// Runs each statement of the batch and returns every result set as rows of column values.
        /// NULLs, binary values and internal sort columns are left out; of two columns with one
        /// name the first is kept. Column names are matched without regard to case.
        /// </summary>
        List<List<Hashtable>> ReadResults(string sql, List<IDbDataParameter> sqlParams)
        {
            List<List<Hashtable>> sets = new List<List<Hashtable>>();
            IDbConnection conn = NewConnection();
            try
            {
                foreach (string stmt in SplitBatch(sql))
                {
                    using (IDbCommand cmd = CreateCommand(stmt, conn, GetCurrentTxn()))
                    {
                        if (sqlParams != null)
                            foreach (IDbDataParameter p in sqlParams)
                                cmd.Parameters.Add(p);
                        LogCommand(cmd);
                        using (IDataReader rdr = cmd.ExecuteReader())
                        {
                            do
                            {
                                List<Hashtable> rows = new List<Hashtable>();
                                while (rdr.Read())
                                {
                                    Hashtable row = new Hashtable(StringComparer.OrdinalIgnoreCase);
                                    for (int i = 0; i < rdr.FieldCount; i++)
                                    {
                                        string name = rdr.GetName(i);
                                        object val = rdr.GetValue(i);
                                        if (!row.ContainsKey(name) && SqlQuerySession.IncludeField(val, name, true))
                                            row[name] = val;
                                    }
                                    rows.Add(row);
                                }
                                sets.Add(rows);
                            } while (rdr.NextResult());
                        }
                        cmd.Parameters.Clear();
                    }
                }
            }
            finally
            {
                CloseConn(conn);
            }
            return sets;
        }

        XmlSequence ToSequence(ComplexType ctype, List<Hashtable> rows)
        {
            XmlSequence seq = new XmlSequence();
            if (ctype != null)
            {
                seq.Schema = ctype.OwnerSchema;
                seq.SchemaElementName = ctype.Name;
            }
            foreach (Hashtable row in rows)
            {
                XmlInfoSet node = ctype == null ? new XmlInfoSet() : new XmlInfoSet(ctype.OwnerSchema, ctype.Name, 0);
                if (ctype != null && ctype.FindField("Flag") == null)
                    row.Remove("Flag"); // of a joined __PX row
                node.SetBulk(row);
                seq.Add(node);
            }
            return seq;
        }

        /// <summary>
        /// The first row as column name to value; empty when there is no row.
        /// </summary>
        internal Hashtable RunSqlGet(string sql)
        {
            foreach (List<Hashtable> rows in ReadResults(sql, null))
                if (rows.Count > 0)
                    return rows[0];
            return new Hashtable(StringComparer.OrdinalIgnoreCase);
        }

        internal XmlSequence RunSqlGetList(ComplexType ctype, string sql, bool downloadFileDataAsSnapshot, bool b)
        {
            List<Hashtable> all = new List<Hashtable>();
            foreach (List<Hashtable> rows in ReadResults(sql, null))
                all.AddRange(rows);
            return ToSequence(ctype, all);
        }

        internal List<XmlSequence> RunSqlGetList(ComplexType ctype, string sql, bool b, List<IDbDataParameter> sqlParams, bool downloadFileAsSnapshot, bool getInternalFileID)
        {
            return ReadResults(sql, sqlParams).ConvertAll(rows => ToSequence(ctype, rows));
        }

        internal List<XmlSequence> RunSqlGetListMultiResult(ComplexType ctype, string sql, bool b)
        {
            return RunSqlGetList(ctype, sql, b, null, false, false);
        }

        /// <summary>
        /// External-ID fields carry the record's number, its _RecID.
        /// </summary>
        internal void FillInReferenceNumbers(XmlSequence seq)
        {
            foreach (IDataSourceNode node in seq)
            {
                object recID = node.GetChildData("_RecID");
                ComplexType ctype = node.Schema == null ? null : node.Schema.FindElement(node.SchemaElementName);
                if (recID != null && ctype != null)
                    foreach (ElementField f in ctype.Fields.Values)
                        if (f.SpecialField == ElementField.SpecialFieldOptions.ExternalID)
                            node.InternalSet(f.Name, recID);
            }
        }

        internal string AddParam(List<IDbDataParameter> sqlParams, string value)
        {
            return AddParam(sqlParams, typeof(string), value);
        }

        static readonly Type[] clrTypes = { typeof(int), typeof(long), typeof(bool), typeof(DateTime), typeof(double), typeof(decimal), typeof(Guid), typeof(byte[]) };
        static readonly string[] sqlTypes = { "int", "bigint", "bit", "datetime", "float", "decimal(19,4)", "uniqueidentifier", "image" };
        static readonly SqlDbType[] dbTypes = { SqlDbType.Int, SqlDbType.BigInt, SqlDbType.Bit, SqlDbType.DateTime, SqlDbType.Float, SqlDbType.Decimal, SqlDbType.UniqueIdentifier, SqlDbType.Image };

        /// <summary>
        /// The column type of a schema field type. It is part of each column's identity in the
        /// schema diff, so it must not change between versions.
        /// </summary>
        internal static string ClrToSqlType(Type t)
        {
            int i = Array.IndexOf(clrTypes, t);
            return i < 0 ? "nvarchar(255)" : sqlTypes[i];
        }

        /// <summary>
        /// Adds a parameter holding value converted to the field type t and returns its placeholder.
        /// </summary>
        string AddParam(List<IDbDataParameter> sqlParams, Type t, object value)
        {
            int i = Array.IndexOf(clrTypes, t);
            if (value is ICelFileStream)
                value = helper.GetTextValueForFileStream((ICelFileStream)value);
            if (value is CPathLiteralConstant)
                value = ((CPathLiteralConstant)value).Lit;
            if (value != null && i >= 0 && !t.IsInstanceOfType(value))
                value = t == typeof(Guid) ? new Guid(value.ToString()) : Convert.ChangeType(value, t, CultureInfo.InvariantCulture);
            else if (value != null && i < 0 && !(value is string))
                value = Convert.ToString(value, CultureInfo.InvariantCulture);
            string name = "p" + sqlParams.Count;
            IDbDataParameter p = CreateSqlParameter(name, i >= 0 ? dbTypes[i] : (value != null && value.ToString().Length > 4000 ? SqlDbType.NText : SqlDbType.NVarChar));
            p.Value = value ?? DBNull.Value;
            sqlParams.Add(p);
            return "@" + name;
        }
        #endregion

        #region Path index
        /// <summary>
        /// SQL tying records of ctype to the steps of path through the __PX rows. RecID gives a
        /// one-column SELECT of the matching _RecIDs; InnerJoin gives the text after "inner join"
        /// that ties [tableAlias].[_RecID] to the path, ending in a condition. deep also matches
        /// nodes below the path. Step IDs are matched in __PX; other step predicates through the
        /// step type's table, except on the last step of an InnerJoin, which the caller filters.
        /// </summary>
        internal string CreatePathIndexSelectSql(CPathExpression path, ComplexType ctype, PathIndexQuery kind, List<string> list, string tableAlias, bool deep, object x)
        {
            int per = SqlDbAdmin.PathItemsPerIndexRow;
            CPathItem[] steps = path.Path ?? new CPathItem[0];
            int n = steps.Length, chunks = Math.Max(1, (n + per - 1) / per);
            string px = GetTableName(ctype.Name) + "__PX";
            if (n == 0 && !deep && kind == PathIndexQuery.RecID)
                return "select _RecID from [" + GetTableName(ctype.Name) + "]";
            StringBuilder[] on = new StringBuilder[chunks];
            for (int c = 0; c < chunks; c++)
                on[c] = new StringBuilder(string.Format("PX{0}.Parent = {1} and PX{0}.Size {2} {3}", c, c - 1, deep ? ">=" : "=", n));
            ComplexType t = ctype.OwnerSchema.Root;
            for (int i = 0; i < n; i++)
            {
                StringBuilder sb = on[i / per];
                string k = "PX" + (i / per) + ".K" + (i % per);
                ElementField f = t == null ? null : t.FindField(steps[i].Name);
                t = f == null ? null : t.OwnerSchema.FindElement(f.ComplexType);
                sb.Append(" and PX" + (i / per) + ".F" + (i % per) + " = " + SqlQuerySession.GetSqlValue(typeof(string), steps[i].Name));
                string id = steps[i].GetIDPredicate();
                if (id != null)
                    sb.Append(" and " + k + " = " + SqlQuerySession.GetSqlValue(typeof(string), id));
                string w = t == null || (kind == PathIndexQuery.InnerJoin && i == n - 1) ? "" : PredicateSql(t, steps[i].Predicate);
                if (w != "")
                    sb.AppendFormat(" and {0} in (select A.K{1} from [{2}__PX] A inner join [{2}] B on B._RecID = A.NodeRecID where A.Parent = {3} and A.Size = {4} and {5})", k, i % per, GetTableName(t.Name), i / per - 1, i + 1, w);
            }
            StringBuilder sql = new StringBuilder();
            if (kind == PathIndexQuery.InnerJoin)
            {
                for (int c = 0; c < chunks; c++)
                    sql.AppendFormat("{0}[{1}] PX{2} on PX{2}.NodeRecID = [{3}].[_RecID] and {4}", c == 0 ? "" : " inner join ", px, c, tableAlias, on[c]);
                return sql.ToString();
            }
            sql.Append("select PX0.NodeRecID from [" + px + "] PX0");
            for (int c = 1; c < chunks; c++)
                sql.AppendFormat(" inner join [{0}] PX{1} on PX{1}.NodeRecID = PX0.NodeRecID and {2}", px, c, on[c]);
            return sql.Append(" where ").Append(on[0]).ToString();
        }

        /// <summary>
        /// The non-ID tests of a step predicate as conditions on table alias B of type t.
        /// </summary>
        string PredicateSql(ComplexType t, CPathPredicate pred)
        {
            List<string> conds = new List<string>();
            if (pred != null && pred.Items != null)
                foreach (CPathPredicateItem item in pred.Items)
                {
                    ElementField f = t.FindField(item.LHS);
                    if (f == null || !f.IsTypePrimitive || (item.LHS == "ID" && item.Comparator == "="))
                        continue;
                    string val = SqlQuerySession.GetSqlValue(f.PrimitiveDataType, item.RHS);
                    conds.Add("B.[" + item.LHS + "]" + SqlQuerySession.SqlGetComparator(item.Comparator, ref val) + val);
                }
            return string.Join(" and ", conds.ToArray());
        }

        internal string GetSelect(object x, ComplexType ctype, CPathExpression path, bool b)
        {
            return CreatePathIndexSelectSql(path, ctype, PathIndexQuery.RecID, null, null, false, x);
        }

        /// <summary>
        /// A SELECT of the fields asked for (all when none) of the ctype records at path.
        /// </summary>
        internal string GetJoinSqlForPath(ComplexType ctype, CPathExpression path, out string from, out string join, out string where, QueryRequestDetails details, bool b1, bool allowSort, bool b3, object x, out ComplexType returnType)
        {
            returnType = ctype;
            List<string> fields = new List<string>();
            foreach (FieldReference f in details.Fields ?? new FieldReference[] { new FieldReference("*") })
                fields.Add(f.FieldName == "*" ? "[Tab1].*" : "[Tab1].[" + f.FieldName + "]");
            from = "[" + GetTableName(ctype.Name) + "] Tab1";
            join = "";
            where = " where Tab1._RecID in (" + CreatePathIndexSelectSql(path, ctype, PathIndexQuery.RecID, null, null, false, x) + ")";
            string order = "";
            if (allowSort && ctype.DefaultSort != null)
                foreach (SortColumn col in ctype.DefaultSort)
                    order += (order == "" ? " order by " : ", ") + "[Tab1].[" + col.ColumnID + "] " + (col.Direction == SortDirection.Ascending ? "ASC" : "DESC");
            return "select " + string.Join(", ", fields.ToArray()) + " from " + from + where + order;
        }

        /// <summary>
        /// A SELECT of the _RecID a link value points to, or "" when it cannot be resolved.
        /// </summary>
        internal string GenerateForeignLinkSelect(ElementField field, string value, QueryRequestDetails req)
        {
            try
            {
                CPathExpression path = CPathExpression.Compile(Schema.GetForeignLinkFieldPath(value));
                ComplexType t = path.GetCType(Config.GetDatabaseSchema(host));
                if (t == null || path.GetLastPathItem() == null || !path.GetLastPathItem().HasPredicate())
                    return "";
                return CreatePathIndexSelectSql(path, t, PathIndexQuery.RecID, null, null, false, null);
            }
            catch (Exception)
            {
                return "";
            }
        }

        /// <summary>
        /// The path of a record rebuilt from its __PX rows.
        /// </summary>
        internal static string ConstructPathFromPathIndexEntries(int recID, XmlSequence pathIndexRows)
        {
            List<IDataSourceNode> rows = new List<IDataSourceNode>();
            foreach (IDataSourceNode row in pathIndexRows)
                if (object.Equals(row.GetChildData("NodeRecID"), recID))
                    rows.Add(row);
            rows.Sort((a, b) => ((int)a.GetChildData("Parent")).CompareTo((int)b.GetChildData("Parent")));
            List<CPathItem> items = new List<CPathItem>();
            foreach (IDataSourceNode row in rows)
                for (int i = 0; i < SqlDbAdmin.PathItemsPerIndexRow && row.GetChildData("F" + i) != null; i++)
                {
                    CPathItem item = new CPathItem();
                    item.Name = (string)row.GetChildData("F" + i);
                    item.GetPredicate().AddPredicate("ID", row.GetChildData("K" + i).ToString());
                    items.Add(item);
                }
            CPathExpression path = new CPathExpression();
            path.Path = items.ToArray();
            return path.ToString();
        }

        internal string ResolveRecordNumber(QuerySource source, string ctype, int recNum)
        {
            List<IDbDataParameter> sqlParams = new List<IDbDataParameter>();
            string sql = "select * from [" + GetTableName(ctype) + "__PX] where NodeRecID = " + AddParam(sqlParams, typeof(int), recNum);
            XmlSequence rows = RunSqlGetList(null, sql, false, sqlParams, false, false)[0];
            return rows.Count == 0 ? null : ConstructPathFromPathIndexEntries(recNum, rows);
        }
        #endregion

        #region Statements for the provider
        /// <summary>
        /// For an insert at path (parent path plus field): the table, the Parent_ column, the
        /// parent's field, SQL giving the parent's NODERECID ("-1" under the root) and its type.
        /// </summary>
        protected void ConstructParentSelectSql(CPathExpression path, IDataSourceNode node, out string tName, out string fName, out string pMatchPath, out string prntPath, out ComplexType ctParent)
        {
            CPathExpression parent = path.Clone();
            parent.RemoveLastPathItem();
            bool atRoot = parent.GetLastPathItem() == null;
            Schema schema = Config.GetDatabaseSchema(host);
            ctParent = atRoot ? schema.Root : parent.GetCType(schema);
            pMatchPath = path.GetLastPathItem().Name;
            fName = "Parent_" + ctParent.Name + "_" + pMatchPath;
            tName = GetTableName(node.SchemaElementName);
            prntPath = atRoot ? "-1" : CreatePathIndexSelectSql(parent, ctParent, PathIndexQuery.RecID, null, null, false, null);
        }

        /// <summary>
        /// Appends the INSERT of node's primitive values plus its Parent_ column and returns its
        /// parameters. Link record numbers come from nextValues, parameter name to scalar SQL.
        /// </summary>
        protected List<IDbDataParameter> ConstructInsertRecordSql(CPathExpression path, IDataSourceNode node, ComplexType ctype, StringBuilder insert, string tName, ref string fName, string pMatchPath, ref string node_recid, object x, Hashtable nextValues)
        {
            List<IDbDataParameter> sqlParams = new List<IDbDataParameter>();
            StringBuilder cols = new StringBuilder("[" + fName + "]");
            StringBuilder vals = new StringBuilder(AddParam(sqlParams, typeof(int), node_recid));
            foreach (DictionaryEntry e in node.GetDictionaryEnumerable())
            {
                ElementField f = ctype.FindField(e.Key.ToString());
                if (f == null || !f.IsTypePrimitive || e.Value == null || e.Value is IDataSource)
                    continue;
                cols.Append(",[" + f.Name + "]");
                vals.Append("," + AddParam(sqlParams, f.PrimitiveDataType, e.Value));
                string link = string.IsNullOrEmpty(f.ForeignLink) ? "" : GenerateForeignLinkSelect(f, e.Value.ToString(), null);
                if (link != "")
                {
                    string name = "n" + nextValues.Count;
                    nextValues[name] = link;
                    cols.Append(",[" + f.Name + SqlDbAdmin.ForeignTableLinkFieldSuffix + "]");
                    vals.Append(",@" + name);
                }
            }
            insert.Append("INSERT INTO [" + tName + "] (" + cols + ") VALUES (" + vals + ")");
            return sqlParams;
        }

        /// <summary>
        /// The INSERTs of the __PX rows of the node inserted at path, ';'-separated; NodeRecID is @node.
        /// </summary>
        protected string CreatePathIndexInsertSql(CPathExpression path, IDataSourceNode node, List<IDbDataParameter> parameters)
        {
            int per = SqlDbAdmin.PathItemsPerIndexRow;
            ComplexType ctype = node.Schema.FindElement(node.SchemaElementName);
            CPathItem[] steps = path.Path;
            StringBuilder sql = new StringBuilder();
            for (int c = 0; c * per < steps.Length; c++)
            {
                string cols = "Parent,NodeRecID,Size", vals = (c - 1) + ",@node," + steps.Length;
                for (int i = c * per; i < steps.Length && i < (c + 1) * per; i++)
                {
                    object id = i == steps.Length - 1 ? node.GetChildData(ctype.PrimaryKey.Field1) : steps[i].GetIDPredicate();
                    if (id == null)
                        throw new ApplicationException("Every step of the path '" + path + "' must name its record ID");
                    cols += ",F" + (i % per) + ",K" + (i % per);
                    vals += "," + AddParam(parameters, typeof(string), steps[i].Name) + "," + AddParam(parameters, typeof(Guid), id);
                }
                sql.Append("INSERT INTO [" + GetTableName(ctype.Name) + "__PX] (" + cols + ") VALUES (" + vals + ");");
            }
            return sql.ToString();
        }

        /// <summary>
        /// The UPDATE of node's primitive values on the record at path; bvalues lists the columns
        /// set. whereValues gets the scalar SQL of the record's _RecID and of link record numbers.
        /// </summary>
        protected string ConstructUpdateSql(CPathExpression path, IDataSourceNode node, ComplexType ctype, out ArrayList bvalues, out List<IDbDataParameter> parameters, Hashtable whereValues)
        {
            bvalues = new ArrayList();
            parameters = new List<IDbDataParameter>();
            List<string> sets = new List<string>();
            foreach (DictionaryEntry e in node.GetDictionaryEnumerable())
            {
                ElementField f = ctype.FindField(e.Key.ToString());
                if (f == null || !f.IsTypePrimitive || e.Value is IDataSource || f.Name == ctype.PrimaryKey.Field1)
                    continue;
                bvalues.Add(f.Name);
                sets.Add("[" + f.Name + "] = " + AddParam(parameters, f.PrimitiveDataType, e.Value));
                if (!string.IsNullOrEmpty(f.ForeignLink))
                {
                    string link = e.Value == null ? "" : GenerateForeignLinkSelect(f, e.Value.ToString(), null);
                    string name = "w" + whereValues.Count;
                    if (link != "")
                        whereValues[name] = link;
                    sets.Add("[" + f.Name + SqlDbAdmin.ForeignTableLinkFieldSuffix + "] = " + (link == "" ? "NULL" : "@" + name));
                }
            }
            whereValues["rid"] = CreatePathIndexSelectSql(path, ctype, PathIndexQuery.RecID, null, null, false, null);
            return "UPDATE [" + GetTableName(ctype.Name) + "] SET " + string.Join(", ", sets.ToArray()) + " WHERE _RecID = @rid";
        }

        /// <summary>
        /// Appends one change to the outgoing transaction log file, when one is set.
        /// </summary>
        protected void LogTransaction(Helper.TransactionOperations op, CPathExpression path, IDataSourceNode node, bool deep, string ctype, string[] ignoreWarnings)
        {
            if (string.IsNullOrEmpty(userSettings.TxnLogOutFile))
                return;
            string txn = helper.MarshalTransaction(op, path, node, deep, ctype, ignoreWarnings).ToString();
            lock (userSettings)
                File.AppendAllText(userSettings.TxnLogOutFile, txn);
        }

        /// <summary>
        /// Host timer: replays the incoming transaction log, if there is one, and re-arms itself.
        /// The file is moved aside first, so changes logged meanwhile wait for the next round.
        /// </summary>
        void ReadTransactionLog(object sender, EventArgs e)
        {
            try
            {
                if (File.Exists(userSettings.TxnLogInFile))
                {
                    string temp = host.GetTempFileName();
                    File.Move(userSettings.TxnLogInFile, temp);
                    List<string> errors = new List<string>();
                    helper.LoadTransactionFile(this, errors, temp);
                    File.Delete(temp);
                    foreach (string error in errors)
                        host.DebugTrace("SqlAdapter", error);
                }
            }
            catch (Exception ex)
            {
                host.DebugTrace("SqlAdapter", "Reading the transaction log failed: " + ex.ToString());
            }
            host.SetUpTimer(userSettings.TxnLogReadFreqMin * 60, ReadTransactionLog);
        }
        #endregion

        #region Actions
        internal ActionReturn Insert(CPathExpression path, IDataSourceNode node, bool deep, string[] ignoreWarnings, bool fireEvents)
        {
            fireEvents = fireEvents && FireEvents;
            ComplexType ctype = node.Schema.FindElement(node.SchemaElementName);
            ActionReturn ret = null;
            // Each counter field takes the next number of its column, before validation needs it.
            if (ctype.CounterFields != null)
                foreach (string f in ctype.CounterFields)
                    if (node.GetChildData(f) == null)
                        node.InternalSet(f, Convert.ToInt32(RunSqlGet("select coalesce(max([" + f + "]),0)+1 as N from [" + GetTableName(ctype.Name) + "]")["N"]));
            if (fireEvents)
            {
                ret = helper.PreInsertProcessing(path, ref node, ignoreWarnings);
                if (ret != null && !ret.Successful)
                    return ret;
            }
            else
                XmlInfoSet.SetDefaults(node);
            CPathExpression nodePath = path.Clone();
            nodePath.AppendPredicate(ctype.PrimaryKey.Field1, node.GetChildData(ctype.PrimaryKey.Field1));
            helper.CheckForFileData(nodePath, node, ctype, Helper.FileOperation.Insert, true);
            try
            {
                ProcessInsertDbOperation(path, node, deep, ignoreWarnings, ctype);
            }
            catch (Helper.DuplicateKeyException e)
            {
                ret = new ActionReturn();
                ret.AddWarning("INSERR", e.Message, e);
                return ret;
            }
            return fireEvents ? helper.PostInsertProcessing(nodePath, nodePath.ToString(), node, ignoreWarnings) : null;
        }

        internal ActionReturn Update(CPathExpression path, IDataSourceNode node, string[] ignoreWarnings, bool fireEvents)
        {
            fireEvents = fireEvents && FireEvents;
            ComplexType ctype = node.Schema.FindElement(node.SchemaElementName);
            IDataSourceNode oldNode = null;
            if (fireEvents)
            {
                oldNode = host.RunSnapshotQueryNode(StartSession(), path);
                ActionReturn ret = helper.PreUpdateProcessing(path, oldNode, ref node, ignoreWarnings);
                if (ret != null && !ret.Successful)
                    return ret;
            }
            helper.CheckForFileData(path, node, ctype, Helper.FileOperation.Update, true);
            CloseConn(ProcessUpdateDbOperation(path, node, ignoreWarnings, null, ctype));
            return fireEvents ? helper.PostUpdateProcessing(path, path.ToString(), ctype, oldNode, node, ignoreWarnings) : null;
        }

        /// <summary>
        /// Deletes the records at path and, through the cascade, their children, with their __PX
        /// rows. The root path deletes every record but the root.
        /// </summary>
        internal ActionReturn Delete(CPathExpression path, ComplexType ctype, IDataSourceNode node, string[] ignoreWarnings, bool deletingBecauseOfMove, bool noEvents)
        {
            try
            {
                if (path.GetLastPathItem() == null)
                {
                    StringBuilder sql = new StringBuilder();
                    Schema schema = Config.GetDatabaseSchema(host);
                    foreach (ComplexType t in schema.ElementDefinitions.Values)
                        sql.Append((t == schema.Root ? "" : "delete from [" + GetTableName(t.Name) + "];") + "delete from [" + GetTableName(t.Name) + "__PX];");
                    RunSql(sql.ToString());
                }
                else
                    helper.CascadeDelete(null, path.ToString(true), path, ctype, ignoreWarnings, DeleteRecords, true, false, deletingBecauseOfMove, noEvents || !FireEvents);
                LogTransaction(Helper.TransactionOperations.Delete, path, null, false, ctype.Name, ignoreWarnings);
            }
            catch (ActionReturn ar)
            {
                return ar;
            }
            catch (Exception e)
            {
                return new ActionReturn(e);
            }
            return null;
        }

        /// <summary>
        /// Cascade step: deletes the listed records at path with their __PX rows and files.
        /// </summary>
        void DeleteRecords(string path, ComplexType ctype, bool deleteBecauseOfMove, IDataSourceSequence idList)
        {
            StringBuilder sql = new StringBuilder();
            string table = GetTableName(ctype.Name);
            foreach (IDataSourceNode rec in idList)
            {
                CPathExpression recPath = CPathExpression.Compile(path);
                recPath.GetLastPathItem().ClearPredicates();
                recPath.AppendPredicate("ID", rec.GetChildData("ID"));
                string select = CreatePathIndexSelectSql(recPath, ctype, PathIndexQuery.RecID, null, null, false, null);
                sql.Append("delete from [" + table + "] where _RecID in (" + select + ");delete from [" + table + "__PX] where NodeRecID in (" + select + ");");
                if (!deleteBecauseOfMove)
                    helper.CheckForFileData(recPath, null, ctype, Helper.FileOperation.Delete, false);
            }
            RunSql(sql.ToString());
            IDbConnection conn = NewConnection();
            try
            {
                RunPostDeleteSQL(conn, path, ctype);
            }
            finally
            {
                CloseConn(conn);
            }
        }

        internal IDataSourceNode RetrieveSimpleNode(CPathExpression path, ComplexType ctype)
        {
            return host.RunSnapshotQueryNode(StartSession(), path);
        }

        /// <summary>
        /// Copies the subtree of source at path into the database, record by record, in one transaction.
        /// </summary>
        internal void InsertDeep(CPathExpression path, XmlFileDb source)
        {
            SaxdaAPI.Utility.TryTransaction(() => { InsertDeepRecords(path, source); return null; });
        }

        void InsertDeepRecords(CPathExpression path, XmlFileDb source)
        {
            IDataSourceNode node = path.GetLastPathItem() == null ? source.GetDataStore() : host.RunSnapshotQueryNode(source.StartSession(), path);
            UpdateDetails config = new UpdateDetails();
            config.IsDeep = true;
            config.FireEvents = FireEvents;
            ActionReturn ret = null;
            IDataInsertAction insert = StartSession().InsertAction;
            if (path.GetLastPathItem() != null)
            {
                CPathExpression parent = path.Clone();
                parent.GetLastPathItem().ClearPredicates();
                helper.DeepInsert(node.Schema, insert, parent, node, new string[0], ref ret, config);
            }
            else
            {
                foreach (ElementField f in node.Schema.FindElement(node.SchemaElementName).GetNonPrimitiveFields())
                {
                    IDataSource child = node.GetChildData(f.Name) as IDataSource;
                    IEnumerable children = child is IDataSourceNode ? new object[] { child } : (IEnumerable)child ?? new object[0];
                    foreach (IDataSourceNode c in children)
                        helper.DeepInsert(node.Schema, insert, CPathExpression.Compile("/" + f.Name), c, new string[0], ref ret, config);
                }
            }
            if (ret != null && !ret.Successful)
                throw ret;
        }

        /// <summary>
        /// Reads the records at path with all their descendants into target; the root path reads
        /// every child list of the root.
        /// </summary>
        internal void QueryDeep(CPathExpression path, XmlFileDb target)
        {
            if (path.GetLastPathItem() == null)
            {
                foreach (ElementField f in Config.GetDatabaseSchema(host).Root.GetNonPrimitiveFields())
                {
                    XmlSequence seq = QueryDeepAt(CPathExpression.Compile("/" + f.Name));
                    if (f.Sequence || seq.Count > 0)
                        target.GetDataStore().InternalSet(f.Name, f.Sequence ? seq : seq[0]);
                }
                return;
            }
            UpdateDetails config = new UpdateDetails();
            config.IsDeep = true;
            CPathExpression parent = path.Clone();
            parent.GetLastPathItem().ClearPredicates();
            foreach (IDataSourceNode node in QueryDeepAt(path))
                target.StartSession().InsertAction.ExecuteInsert(parent.ToString(), node, new string[0], false, config);
        }

        XmlSequence QueryDeepAt(CPathExpression path)
        {
            SaxdaAPI.Synchronizer.TransferConfig config = new SaxdaAPI.Synchronizer.TransferConfig();
            config.SourcePath = path;
            XmlSequence seq = (XmlSequence)new SqlQuerySession.DeepQueryProcessor(this).Query(new SqlQuerySession(this), path, config, true);
            RemoveInternalColumns(seq);
            return seq;
        }

        /// <summary>
        /// Drops the _RecID, Parent_ and link __RecID columns from the nodes and their children.
        /// </summary>
        static void RemoveInternalColumns(IEnumerable nodes)
        {
            foreach (XmlInfoSet node in nodes)
                foreach (DictionaryEntry e in new ArrayList((ICollection)node.GetDictionaryEnumerable()))
                {
                    string name = e.Key.ToString();
                    if (name == "_RecID" || name.StartsWith("Parent_") || name.EndsWith(SqlDbAdmin.ForeignTableLinkFieldSuffix))
                        node.Remove(name);
                    else if (e.Value is IDataSource)
                        RemoveInternalColumns(e.Value as IEnumerable ?? new object[] { e.Value });
                }
        }
        #endregion
    }
}
