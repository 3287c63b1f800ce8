/*
 * Adapts the shared SQL data layer to a SQL Server database named by Server and Database, with
 * either the current Windows login or a user name and password. SQL Server runs batches, so an
 * insert and the read of its new identity go to the server as one batch, and the path-index rows
 * as another. The database is created on load when it is missing. Duplicate-key and deadlock
 * errors from the server are rethrown as the application's own exceptions.
 */
using System;
using System.Text;
using System.Data;
using System.Data.SqlClient;
using System.Collections;
using System.Collections.Generic;
using SaxdaAPI;
using static SaxdaAPI.Schema;

namespace XmlDbAdapter
{
	[Serializable]
	public class SqlAdapter : BaseSqlAdapter
	{
		private SqlDbFeatures features = new SqlDbFeatures();

		public SqlAdapter()
		{
			features.SupportsCaseInSelect = true;
			features.RequiresServer = true;
			features.SupportsTimeout = true;
			features.SupportsArithAbort = true;
			features.SupportsBatchedQueries = true;
			features.SupportsClusteredIndexes = true;
			features.SupportsForeignKeys = true;
			features.SupportsSqlVariables = true;
			features.SupportsHasRows = true;
			features.SupportsDeepQuery = true;
			features.SupportsScalarSubQueries = true;
			features.SQLFlavor = SQLFlavors.SQLServer;
		}

		protected override void RunInitialization(IQueryEngineHost ws)
		{
		}

		/// <summary>
		/// Server, database (left out when withDb is false) and login; the password only when
		/// withPassword is set.
		/// </summary>
		string BuildConnectionString(bool withDb, bool withPassword)
		{
			string s = "Server=" + Server + (withDb ? ";Database=" + Database : "") + ";Trusted_Connection=" + UseExistingLogin.ToString();
			if (!string.IsNullOrEmpty(UserID))
				s += ";User ID=" + UserID + (withPassword ? ";Password=" + Password : "");
			return s;
		}

		public override string GetConnectionString()
		{
			return BuildConnectionString(true, true);
		}

		public override string GetConnectionStringSafe()
		{
			return BuildConnectionString(true, false);
		}

		public override SqlDbFeatures GetSupportedFeatures()
		{
			return features;
		}

		public override void RunConnectionInitialization(IDbConnection conn)
		{
		}

		public override IDbConnection CreateConnection(string connection)
		{
			return new SqlConnection(connection);
		}

		public override IDbCommand CreateCommand(string cmdText, IDbConnection conn)
		{
			return new SqlCommand(cmdText, (SqlConnection)conn);
		}

		public override IDbCommand CreateCommand(string cmdText, IDbConnection conn, IDbTransaction txn)
		{
			return new SqlCommand(cmdText, (SqlConnection)conn, (SqlTransaction)txn);
		}

		public override IDbDataParameter CreateSqlParameter(string p, SqlDbType sqlDbType)
		{
			return new SqlParameter(p, sqlDbType);
		}

		public override string SqlTop(int num)
		{
			return "TOP (" + num.ToString() + ")";
		}

		internal override string SetUpTable(SqlDbAdmin.TableDef tdef)
		{
			return null;
		}

		/// <summary>
		/// SQL Server's int identities are not reseeded after a delete.
		/// </summary>
		public override void RunPostDeleteSQL(IDbConnection conn, string strPath, ComplexType ctype)
		{
		}

		/// <summary>
		/// Makes recID the next identity of the table, e.g. DBCC CHECKIDENT ('Orders', RESEED, 41)
		/// for 42.
		/// </summary>
		public override string GetReseedSql(string tableName, int recID)
		{
			return "DBCC CHECKIDENT ('" + tableName.Replace("'", "''") + "', RESEED, " + (recID - 1).ToString() + ")";
		}

		/// <summary>
		/// Runs each scalar query of sqls on cmd and adds its result as a BigInt parameter named by
		/// the key; no row gives ifNull.
		/// </summary>
		void AddScalarParameters(IDbCommand cmd, Hashtable sqls, List<IDbDataParameter> parameters, object ifNull)
		{
			foreach (DictionaryEntry e in sqls)
			{
				cmd.CommandText = e.Value.ToString();
				IDbDataParameter p = CreateSqlParameter(e.Key.ToString(), SqlDbType.BigInt);
				p.Value = cmd.ExecuteScalar() ?? ifNull;
				parameters.Add(p);
			}
		}

		/// <summary>
		/// The application's exception for a duplicate key (2601, 2627) or a deadlock (1205), else null.
		/// </summary>
		static Exception MapError(SqlException ex)
		{
			if (ex.Number == 2601 || ex.Number == 2627)
				return new Helper.DuplicateKeyException("A record with that value already exists");
			if (ex.Number == 1205)
				return new CelDeadlockException("Deadlock occurred, the transaction was chosen as the victim");
			return null;
		}

		public override void ProcessInsertDbOperation(CPathExpression path, IDataSourceNode node, bool deep, string[] ignoreWarnings, ComplexType ctype)
		{
			try
			{
				StringBuilder insert = new StringBuilder();
				string tName, fName, pMatchPath, prntPath;
				ComplexType ctParent;
				ConstructParentSelectSql(path, node, out tName, out fName, out pMatchPath, out prntPath, out ctParent);
				if (tName != null && ctParent.FindField(pMatchPath).MaxOccurs == 1
					&& host.RunSnapshotQueryNode(StartSession(), path, new FieldReference[0]) != null)
					throw new ApplicationException("A record already exists at this location");
				string node_recid = "-1";
				if (prntPath != "-1")
				{
					Hashtable hnf = RunSqlGet(prntPath);
					if (hnf.Count == 0)
						throw new ApplicationException("The parent record cannot be found or is not accessible");
					node_recid = hnf["NODERECID"].ToString();
				}
				Hashtable nextValues = new Hashtable();
				List<IDbDataParameter> parameters = ConstructInsertRecordSql(path, node, ctype, insert,
					tName, ref fName, pMatchPath, ref node_recid, null, nextValues);
				IDbConnection conn = NewConnection();
				try
				{
					using (IDbCommand cmd = CreateCommand("", conn, GetCurrentTxn()))
					{
						AddScalarParameters(cmd, nextValues, parameters, -1);
						cmd.CommandText = insert + "; SELECT SCOPE_IDENTITY()";
						foreach (IDbDataParameter p in parameters)
							cmd.Parameters.Add(p);
						LogCommand(cmd);
						int id = Convert.ToInt32(cmd.ExecuteScalar());
						cmd.Parameters.Clear();
						parameters.Clear();
						cmd.CommandText = CreatePathIndexInsertSql(path, node, parameters);
						IDbDataParameter nodeId = CreateSqlParameter("node", SqlDbType.Int);
						nodeId.Value = id;
						parameters.Add(nodeId);
						foreach (IDbDataParameter p in parameters)
							cmd.Parameters.Add(p);
						LogCommand(cmd);
						cmd.ExecuteNonQuery();
						LogTransaction(Helper.TransactionOperations.Insert, path, node, false, ctype.Name, ignoreWarnings);
					}
				}
				finally
				{
					CloseConn(conn);
				}
			}
			catch (SqlException ex)
			{
				Exception mapped = MapError(ex);
				if (mapped == null)
					throw;
				throw mapped;
			}
		}

		protected override IDbConnection ProcessUpdateDbOperation(CPathExpression path, IDataSourceNode node,
			string[] ignoreWarnings, IDbConnection conn, ComplexType ctype)
		{
			try
			{
				ArrayList bvalues;
				List<IDbDataParameter> parameters;
				Hashtable whereValues = new Hashtable();
				string update = ConstructUpdateSql(path, node, ctype, out bvalues, out parameters, whereValues);
				conn = NewConnection();
				if (bvalues.Count > 0)
				{
					using (IDbCommand cmd = CreateCommand("", conn, GetCurrentTxn()))
					{
						AddScalarParameters(cmd, whereValues, parameters, DBNull.Value);
						cmd.CommandText = update;
						foreach (IDbDataParameter p in parameters)
							cmd.Parameters.Add(p);
						LogCommand(cmd);
						LogTransaction(Helper.TransactionOperations.Update, path, node, false, ctype.Name, ignoreWarnings);
						cmd.ExecuteNonQuery();
					}
				}
				return conn;
			}
			catch (SqlException ex)
			{
				Exception mapped = MapError(ex);
				if (mapped == null)
					throw;
				throw mapped;
			}
		}

		/// <summary>
		/// Connects to the server without a database and creates Database when it is missing.
		/// </summary>
		public override void TryCreateDatabase()
		{
			try
			{
				using (SqlConnection c = new SqlConnection(BuildConnectionString(false, true)))
				{
					c.Open();
					SqlCommand cmd = new SqlCommand("IF DB_ID(@name) IS NULL CREATE DATABASE \"" + Database.Replace("\"", "\"\"") + "\"", c);
					cmd.Parameters.AddWithValue("@name", Database);
					cmd.ExecuteNonQuery();
				}
			}
			catch (SqlException ex)
			{
				throw new ApplicationException("Unable to create SQL Server database '" + Database + "' on '" + Server + "': " + ex.Message, ex);
			}
		}
	}
}
