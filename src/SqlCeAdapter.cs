/*
 * Adapts a shared SQL data layer to a single SQL Server Compact file in the host's application
 * folder, supplying provider-specific connections, commands, parameters and SQL fragments. An
 * insert finds the parent record, builds the insert SQL, resolves any sequence values by scalar
 * queries, and runs the insert. It then reads the new identity and writes the path-index rows
 * tagged with that identity, all in the current transaction. An update resolves its where-clause
 * values the same way before running the update. After a delete, identity seeds are reset to the
 * current maximum plus one, and duplicate-key and lock-timeout errors from the provider are
 * rethrown as the application's own exceptions.
 */
using System;
using System.IO;
using System.Text;
using System.Data;
using System.Data.SqlClient;
using System.Data.Common;
using System.Collections;
using System.Collections.Generic;
using System.Data.SqlServerCe;
using SaxdaAPI;
using static SaxdaAPI.Schema;
using static SaxdaAPI.Utility;

namespace XmlDbAdapter
{
	[Serializable]
	public class SqlCeAdapter : BaseSqlAdapter
	{
		/// <summary>
		/// Path of the database file; it is set by RunInitialization and must be set before
		/// GetConnectionString or TryCreateDatabase is called, since both read it.
		/// </summary>
		public string FileName;
		/// <summary>
		/// The one instance handed out by GetSupportedFeatures, so every caller sees, and shares,
		/// the same flags.
		/// </summary>
		private SqlDbFeatures features = new SqlDbFeatures();

		/// <summary>
		/// Marks every optional capability as unsupported and sets the SQL flavor to SQLCE, so the
		/// base layer is told this provider has none of these features.
		/// </summary>
		public SqlCeAdapter() 
		{
			features.SupportsCaseInSelect = false;
			features.RequiresServer = false;
			features.SupportsTimeout = false;
			features.SupportsArithAbort = false;
			features.SupportsBatchedQueries = false;
			features.SupportsClusteredIndexes = false;
			features.SupportsForeignKeys = false;
			features.SupportsSqlVariables = false;
			features.SupportsHasRows = false;
			features.SupportsDeepQuery = false;
            features.SupportsScalarSubQueries = false;
			features.SQLFlavor = SQLFlavors.SQLCE;
		}

        protected override void RunInitialization(IQueryEngineHost ws)
        {
            // The file name is fixed, so each application path holds exactly one database.
            FileName = Path.Combine(ws.GetAppPath(),"data.sdf");
        }

		/// <summary>
		/// Returns the same string as GetConnectionString because that string carries only the file
		/// path and lock timeout, no credentials.
		/// </summary>
		public override string GetConnectionStringSafe()
		{
			return GetConnectionString();
		}

		public override string GetConnectionString()
		{
			// The path is wrapped in double quotes so a path with spaces stays one value; for
			// example C:\My App\data.sdf gives datasource="C:\My App\data.sdf";default lock
			// timeout=10000.
			string connString = "datasource=\"" + FileName + "\";default lock timeout=10000";
			return connString;
		}

        public override SqlDbFeatures GetSupportedFeatures()
        {
            return features;
        }

        /// <summary>
        /// This provider needs no per-connection setup, so the override does nothing.
        /// </summary>
        public override void RunConnectionInitialization(IDbConnection conn)
        {
            
        }

        public override IDbConnection CreateConnection(string connection)
        {
            return new SqlCeConnection(connection);
        }

        public override IDbCommand CreateCommand(string cmdText, IDbConnection conn)
        {
            // The cast requires a SqlCeConnection and throws InvalidCastException for a connection
            // from any other provider.
            return new SqlCeCommand(cmdText, (SqlCeConnection)conn);
        }

        public override IDbCommand CreateCommand(string cmdText, IDbConnection conn, IDbTransaction txn)
        {
            // Both casts require objects from this provider; a null transaction passes through the
            // cast unchanged.
            return new SqlCeCommand(cmdText, (SqlCeConnection)conn, (SqlCeTransaction)txn);
        }

        public override IDbDataParameter CreateSqlParameter(string p, SqlDbType sqlDbType)
        {
            return new SqlCeParameter(p, sqlDbType);
        }

        /// <summary>
        /// Uses the parenthesised form, e.g. SqlTop(5) gives "TOP (5)".
        /// </summary>
        public override string SqlTop(int num)
        {
            return "TOP (" + num.ToString() + ")";
        }

		#region Data Access
        internal override string SetUpTable(SqlDbAdmin.TableDef tdef)
        {
            // Returns null for every table definition, so no extra table setup SQL is produced
            // here.
            return null;
        }
		/// <summary>
		/// Locking on the adapter lets only one thread sharing this instance reseed at a time; both
		/// the record table and its __PX companion table are reset.
		/// </summary>
		public override void RunPostDeleteSQL(IDbConnection conn, string strPath, ComplexType ctype)
		{
			//ReSeed tables if necessary, otherwise could run out of space at ints
			lock(this)
			{
				string tableName = GetTableName(ctype.Name);
				CorrectIdentity(conn, tableName, RecIDField);
				CorrectIdentity(conn, tableName+"__PX", "ID");
			}
		}

        public override string GetReseedSql(string tableName, int recID)
        {
            // Always targets the _RecID column with step 1, e.g. table Orders and recID 42 give
            // alter table [Orders] alter column [_RecID] identity (42, 1).
            return "alter table [" + tableName + "] alter column [_RecID] identity (" + recID.ToString() + ", 1)";
        }

		/// <summary>
		/// Reads the column maximum, then reuses the same command to set the identity seed to
		/// maximum plus one, inside the current transaction; for example a maximum of 41 gives
		/// identity (42, 1).
		/// </summary>
		void CorrectIdentity(IDbConnection conn,string tableName,string field)
		{
			using(IDbCommand max = CreateCommand("select max(["+field+"]) from ["+tableName+"]",conn,GetCurrentTxn()))
			{
				object maxValObj = max.ExecuteScalar();
				// An empty table yields DBNull from max(), so the seed is left as it is.
				if(maxValObj!=System.DBNull.Value)
				{
					// Convert.ChangeType accepts whatever numeric type the column returns, int or
					// bigint, and widens it to long.
					long maxVal = (long)Convert.ChangeType(maxValObj,typeof(long));
					max.CommandText = "alter table ["+tableName+"] alter column ["+field+"] identity ("+(maxVal+1)+", 1)";
					max.ExecuteNonQuery();
				}
			}
		}
		#endregion

		#region DML

        public override void ProcessInsertDbOperation(CPathExpression path, IDataSourceNode node, bool deep, string[] ignoreWarnings, ComplexType ctype)
        {
            bool again = false;
            do
            {
                again = false;
                try
                {
                    //Determine Which Item in the model to insert
                    StringBuilder insert = new StringBuilder();
                    string tName;
                    string fName;
                    string pMatchPath;
                    string prntPath;
                    ComplexType ctParent = null;
                    // Fills the table name, field name, match path, parent path and parent type
                    // for the target location; a null table name skips the occurrence check below.
                    ConstructParentSelectSql(path, node, out tName, out fName, out pMatchPath, out prntPath, out ctParent);
                    if (tName != null)
                    {
                        // For a field that may occur only once, an existing record at the path is
                        // an error instead of a second child.
                        if (ctParent.FindField(pMatchPath).MaxOccurs == 1)
                        {
                            IDataSourceNode tnode = host.RunSnapshotQueryNode(StartSession(), path, new FieldReference[0]);
                            if (tnode != null)
                                throw new ApplicationException("A record already exists at this location");
                        }
                    }
                    // "-1" stands for "no parent record id"; it is passed by ref below, so the
                    // insert builder may replace it.
                    string node_recid = "-1";
                    if (prntPath != "-1")
                    {
                        Hashtable hnf = RunSqlGet(prntPath);
                        // An empty result means the parent path matched nothing, while a null
                        // result keeps the "-1" marker.
                        if (hnf != null && hnf.Count == 0)
                        {
                            throw new ApplicationException("The parent record cannot be found or is not accessible");
                        }
                        node_recid = (hnf == null) ? "-1" : hnf["NODERECID"].ToString();
                    }

                    // Maps parameter names to scalar SQL; each query runs before the insert, and
                    // its result is bound as a BigInt parameter, with a null result bound as -1.
                    Hashtable nextValues = new Hashtable();
                    //candidate SQL or parameters
                    List<IDbDataParameter> parameters = ConstructInsertRecordSql(path, node, ctype, insert,
                            tName, ref fName, pMatchPath, ref node_recid, null, nextValues);
                    IDbConnection conn = null;
                    conn = NewConnection();
                    try
                    {
                        IDbCommand icmd = null;
                        Int64 newRecID = -1;
                        try
                        {
                            // The command is built with the insert text but first reused for the
                            // sequence lookups, which is why the text is set again afterwards.
                            icmd = CreateCommand(insert.ToString(), conn, GetCurrentTxn());
                            if (nextValues.Count > 0)
                            {
                                foreach (DictionaryEntry val_name in nextValues)
                                {
                                    icmd.CommandText = val_name.Value.ToString();
                                    IDbDataParameter seqvalparam = CreateSqlParameter(val_name.Key.ToString(),
                                            System.Data.SqlDbType.BigInt);
                                    object ovalue=icmd.ExecuteScalar();
                                    if (ovalue == null)
                                    {
                                        seqvalparam.Value = -1;
                                    }
                                    else
                                    {
                                        seqvalparam.Value = ovalue;
                                    }
                                    parameters.Add(seqvalparam);
                                }
                            }
                            icmd.CommandText = insert.ToString();
                            //Add Parameters
                            foreach (IDbDataParameter p in parameters)
                            { icmd.Parameters.Add(p); }
                            try
                            {
                                icmd.ExecuteNonQuery(); // !important : must be before select @@identity
                            }
                            catch (Exception oo)
                            {
                                throw;
                            }
                            // @@identity gives the last identity produced on this connection, so
                            // it must be read before the path-index inserts, which could produce
                            // identities of their own.
                            icmd.CommandText = "select @@identity";
                            newRecID = (Int64)Convert.ChangeType(icmd.ExecuteScalar(), typeof(Int64));
                            // Clears the insert's parameters so the path-index statements are
                            // bound only to their own values and @node.
                            icmd.Parameters.Clear();
                            parameters.Clear();

                            // Fills parameters and returns several statements joined by ';', which
                            // are run one at a time below.
                            string paths = CreatePathIndexInsertSql(path, node, parameters);
                            IDbDataParameter nodeId = CreateSqlParameter("node", System.Data.SqlDbType.Int);
                            // Ties every path-index row to the record just inserted.
                            nodeId.Value = newRecID;
                            parameters.Add(nodeId);
                            foreach (IDbDataParameter p in parameters)
                            { icmd.Parameters.Add(p); }
                            foreach (string spaths in paths.Split(new char[] { ';' }))
                            {
                                // Skips the empty piece left by a trailing separator, e.g. "A;B;"
                                // splits into A, B and an empty string.
                                if (spaths != "")
                                {
                                    icmd.CommandText = spaths;
                                    icmd.ExecuteNonQuery();
                                }
                            }

                            LogCommand(icmd);
                            LogTransaction(Helper.TransactionOperations.Insert, path, node, false, ctype.Name, ignoreWarnings);
                        }
                        finally
                        {
                            // Disposing in finally releases the command even when the insert or a
                            // path statement fails.
                            if (icmd != null)
                                icmd.Dispose();
                        }
                    }
                    finally
                    {
                        // Closing in finally releases the connection on every exit, including the
                        // duplicate and timeout paths below.
                        if (conn != null)
                            CloseConn(conn);
                    }
                }
                catch (Exception ex)
                {
                    // The provider error caught here becomes DuplicateKeyException, after a debug
                    // trace naming the type and path when the type is known.
                    if (ex is SqlCeException && ((SqlCeException)ex).NativeError == 25016)
                    {
                        // Duplicate
                        if (ctype != null)
                            host.DebugTrace("SqlCE", "Duplicate for type " + ctype.Name + " at path " + path.ToString());
                        throw new Helper.DuplicateKeyException("A record with that value already exists");
                    }
                     // A lock wait that runs past the connection's lock timeout becomes
                     // CelDeadlockException, and any other error is rethrown unchanged.
                     if (ex is SqlCeLockTimeoutException)
                         throw new CelDeadlockException("Timeout occurred waiting for lock, possible deadlock situation");
                     else
                         throw;
                }
            } while (again);
        }

		protected override IDbConnection ProcessUpdateDbOperation(CPathExpression path, IDataSourceNode node,
            string[] ignoreWarnings,IDbConnection conn,ComplexType ctype)
		{
            try
            {
                ArrayList bvalues;
                List<IDbDataParameter> parameters;
                Hashtable whereValues = new Hashtable();
                // Builds the update text and its parameters, and puts into whereValues one scalar
                // query per parameter that must be resolved before the update runs.
                string update = ConstructUpdateSql(path, node, ctype,
                    out bvalues,out parameters, whereValues);
                // The connection passed in is replaced by a fresh one from NewConnection, and that
                // one is what the method returns.
                conn = NewConnection();
                {
                    // When the update builder produced no values, no SQL is run, but the
                    // connection is still returned.
                    if (bvalues.Count > 0)
                    {
                        using (IDbCommand sql_exec = CreateCommand("", conn, GetCurrentTxn()))
                        if (whereValues.Count > 0)
                        {
                            foreach (DictionaryEntry val_name in whereValues)
                            {
                                sql_exec.CommandText = val_name.Value.ToString();
                                IDbDataParameter recidparam = CreateSqlParameter(val_name.Key.ToString(),
                                    System.Data.SqlDbType.BigInt);
                                recidparam.Value = sql_exec.ExecuteScalar();
                                if(recidparam.Value==null)
                                    recidparam.Value = System.DBNull.Value;
                                parameters.Add(recidparam);
                            }
                        }
                        using (IDbCommand cmd = CreateCommand(update, conn, GetCurrentTxn()))
                        {
                            foreach (IDbDataParameter p in parameters)
                            {
                                cmd.Parameters.Add(p);
                            }
                            // Logging happens before execution, so a statement that then fails has
                            // still been logged.
                            LogCommand(cmd);
                            LogTransaction(Helper.TransactionOperations.Update, path, node, false, ctype.Name, ignoreWarnings);

                            cmd.ExecuteNonQuery();
                        }
                    }
                }
                return conn;
            }
            catch (Exception ex)
            {
                // Same translation as on insert: duplicate-key and lock-timeout errors become
                // application exceptions, and all others propagate unchanged.
                if (ex is SqlCeException && ((SqlCeException)ex).NativeError == 25016)
                {
                    // Duplicate
                    throw new Helper.DuplicateKeyException("A record with that value already exists");
                }
                else if (ex is SqlCeLockTimeoutException)
                    throw new CelDeadlockException("Timeout occurred waiting for lock, possible deadlock situation");
                else
                    throw;
            }
		}
		#endregion

		public override void TryCreateDatabase()
		{
            // Does nothing when the file already exists, so it can be called on every start.
            if (!File.Exists(FileName))
            {
                try
                {
                    SqlCeConnection c = new SqlCeConnection(GetConnectionString());

                    using (SqlCeEngine en = new SqlCeEngine(GetConnectionString()))
                    {
                        // The engine writes the new empty database file at the path in the
                        // connection string.
                        en.CreateDatabase();
                    }
                    // Opening and closing once confirms the new file can be connected to before
                    // the method returns.
                    c.Open();
                    c.Close();
                }
                catch (Exception ex)
                {
                    // Wraps any failure with the target path and keeps the original as the inner
                    // exception.
                    throw new ApplicationException("Unable to create SQL CE database at '" + FileName + "': " + ex.Message,ex);
                }
            }
		}

	}
}
