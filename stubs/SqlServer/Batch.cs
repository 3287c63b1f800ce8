/*
 * Part of the SQL Server stand-in: runs a T-SQL batch on PostgreSQL. The batch is split into
 * statements (at ';' and where a new statement begins, as T-SQL allows), the SQL Server-only forms
 * the SQL adapter sends are handled here (SET options, IF OBJECT_ID/sysindexes/DB_ID guards,
 * CREATE/DROP DATABASE, DBCC CHECKIDENT, WITH NOCHECK and NOCHECK CONSTRAINT foreign keys, which
 * become unenforced ones, CLUSTERED, computed columns, which become stored generated columns, and
 * SCOPE_IDENTITY()), and the rest goes through the translation shared with stubs/SqlServerCe.
 * A SQL Server database is the PostgreSQL database of its lower-cased name on the server that
 * XMLDB_PG gives (default Host=127.0.0.1;Port=5433;Username=postgres; see stubs/pg/start.sh);
 * master is the postgres database. Inside a transaction each statement runs under a savepoint,
 * so a failed statement leaves the transaction usable, as in SQL Server. A batch stops at its
 * first error.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Npgsql;
using NpgsqlTypes;
using TSqlToPg;

namespace SqlServerStandIn
{
	class Tok
	{
		/// <summary>w word, i [identifier] or "identifier", s string, n number, p @parameter, o symbol.</summary>
		public char K;
		public string Src, Val;
		public string W => K == 'w' ? Src.ToUpperInvariant() : null;
	}

	class SqlError : Exception
	{
		public readonly int Number, Class;

		public SqlError(int number, int cls, string message) : base(message)
		{
			Number = number;
			Class = cls;
		}
	}

	partial class Session
	{
		NpgsqlConnection pg;
		NpgsqlTransaction txn;
		Dictionary<string, object> prms;
		int doneToken;

		static string PgConnectionString(string database)
		{
			return new NpgsqlConnectionStringBuilder(Environment.GetEnvironmentVariable("XMLDB_PG") ?? "Host=127.0.0.1;Port=5433;Username=postgres") { Database = database }.ConnectionString;
		}

		static string PgDatabase(string name)
		{
			return name == "" || name.Equals("master", StringComparison.OrdinalIgnoreCase) ? "postgres" : name.ToLowerInvariant();
		}

		/// <summary>The unquoted PostgreSQL form of a name, as TSqlTranslator.Q spells (and shortens) it.</summary>
		static string PgName(string name)
		{
			string q = TSqlTranslator.Q(name);
			return q.Substring(1, q.Length - 2).Replace("\"\"", "\"");
		}

		void Connect(string database)
		{
			pg = new NpgsqlConnection(PgConnectionString(PgDatabase(database)));
			pg.Open();
		}

		void NpgsqlTxnEnd(bool commit)
		{
			NpgsqlTransaction t = txn;
			txn = null;
			if (commit)
				t.Commit();
			else
				t.Rollback();
		}

		/// <summary>Runs a batch; rpc answers in DONEINPROC tokens, then RETURNSTATUS and DONEPROC.</summary>
		void Execute(string sql, Dictionary<string, object> parameters, bool rpc)
		{
			prms = parameters;
			doneToken = rpc ? 0xFF : 0xFD;
			int status = 0;
			try
			{
				foreach (List<Tok> st in Split(Lex(sql)))
					Statement(st);
			}
			catch (Exception e)
			{
				SqlError se = e as SqlError ?? new SqlError(50000, 16, e.Message);
				w.Error(se.Number, se.Class, se.Message);
				status = 2;
			}
			if (rpc)
				w.ReturnStatus(0);
			w.Done(rpc ? 0xFE : 0xFD, status, 0, 0);
		}

		static List<Tok> Lex(string s)
		{
			List<Tok> r = new List<Tok>();
			for (int i = 0; i < s.Length;)
			{
				char c = s[i];
				int j = i + 1;
				char k = 'o';
				if (char.IsWhiteSpace(c))
				{
					i++;
					continue;
				}
				if (c == '-' && j < s.Length && s[j] == '-')
				{
					i = s.IndexOf('\n', j) < 0 ? s.Length : s.IndexOf('\n', j);
					continue;
				}
				if (c == '/' && j < s.Length && s[j] == '*')
				{
					i = s.IndexOf("*/", j) < 0 ? s.Length : s.IndexOf("*/", j) + 2;
					continue;
				}
				if ((c == 'N' || c == 'n') && j < s.Length && s[j] == '\'')
				{
					// N'text' is a plain string for PostgreSQL
					i = j++;
					c = '\'';
				}
				if (c == '[' || c == '"' || c == '\'')
				{
					char end = c == '[' ? ']' : c;
					StringBuilder v = new StringBuilder();
					for (; j < s.Length; j++)
					{
						if (s[j] == end)
						{
							if (j + 1 < s.Length && s[j + 1] == end)
								j++;
							else
								break;
						}
						v.Append(s[j]);
					}
					j++;
					r.Add(new Tok { K = c == '\'' ? 's' : 'i', Src = s.Substring(i, Math.Min(j, s.Length) - i), Val = v.ToString() });
					i = j;
					continue;
				}
				if (char.IsDigit(c))
				{
					while (j < s.Length && (char.IsDigit(s[j]) || s[j] == '.'))
						j++;
					if (j + 1 < s.Length && (s[j] == 'e' || s[j] == 'E') && (char.IsDigit(s[j + 1]) || ((s[j + 1] == '+' || s[j + 1] == '-') && j + 2 < s.Length && char.IsDigit(s[j + 2]))))
						for (j += 2; j < s.Length && char.IsDigit(s[j]); j++) { }
					k = 'n';
				}
				else if (char.IsLetter(c) || c == '_' || c == '@' || c == '#')
				{
					while (j < s.Length && (char.IsLetterOrDigit(s[j]) || "_@#$".IndexOf(s[j]) >= 0))
						j++;
					k = c == '@' && s[i + 1] != '@' ? 'p' : 'w';
				}
				else if (j < s.Length && new[] { "<=", ">=", "<>", "!=" }.Contains(s.Substring(i, 2)))
				{
					j++;
				}
				r.Add(new Tok { K = k, Src = s.Substring(i, j - i) });
				i = j;
			}
			return r;
		}

		static string W(List<Tok> t, int i)
		{
			return i >= 0 && i < t.Count ? t[i].W : null;
		}

		/// <summary>Whether the word at i begins a new statement; head is the first word of the current one.</summary>
		static bool Starts(List<Tok> t, int i, string head)
		{
			switch (t[i].W)
			{
				case "CREATE": case "INSERT": case "EXEC": case "EXECUTE": case "DBCC": case "IF": case "GO":
					return true;
				case "ALTER": case "DROP":
					return new[] { "TABLE", "INDEX", "DATABASE" }.Contains(W(t, i + 1));
				case "DELETE": case "UPDATE":
					return W(t, i - 1) != "ON" || head == "SET"; // not ON DELETE/UPDATE of a foreign key, but after SET ... ON
				case "SET":
					return head != "UPDATE";
				case "SELECT":
					return head != "INSERT" && !new[] { "UNION", "ALL", "INTERSECT", "EXCEPT" }.Contains(W(t, i - 1));
				default:
					return false;
			}
		}

		/// <summary>The statements of a batch. The statement after an IF condition stays with the IF.</summary>
		static List<List<Tok>> Split(List<Tok> t)
		{
			List<List<Tok>> res = new List<List<Tok>> { new List<Tok>() };
			string head = null;
			for (int i = 0, depth = 0; i < t.Count; i++)
			{
				List<Tok> cur = res[res.Count - 1];
				if (t[i].Src == "(")
					depth++;
				else if (t[i].Src == ")")
					depth--;
				else if (depth == 0 && t[i].Src == ";")
				{
					res.Add(new List<Tok>());
					head = null;
					continue;
				}
				else if (depth == 0 && t[i].W != null && (cur.Count == 0 || Starts(t, i, head)))
				{
					if (cur.Count > 0 && head != "IF")
						res.Add(cur = new List<Tok>());
					head = t[i].W;
				}
				cur.Add(t[i]);
			}
			return res.FindAll(s => s.Count > 0);
		}

		static Tok Word(string s)
		{
			return new Tok { K = 'w', Src = s };
		}

		void Statement(List<Tok> t)
		{
			string h = W(t, 0);
			if (h == "GO" || (h == "SET" && W(t, 1) != "IDENTITY_INSERT"))
				return; // SET ARITHABORT ON and other session options
			if (h == "IF")
			{
				int b = 1;
				for (int depth = 0; ; b++)
				{
					depth += t[b].Src == "(" ? 1 : t[b].Src == ")" ? -1 : 0;
					if (depth == 0 && t[b].W != null && Starts(t, b, "IF"))
						break;
				}
				if (Condition(t.GetRange(1, b - 1)))
					Statement(t.GetRange(b, t.Count - b));
				return;
			}
			if ((h == "CREATE" || h == "DROP") && W(t, 1) == "DATABASE")
			{
				Database(h == "CREATE", t[2].Val ?? t[2].Src);
				return;
			}
			if (h == "DBCC" && W(t, 1) == "CHECKIDENT")
			{
				// DBCC CHECKIDENT ('T', RESEED, n): the next identity value becomes n + 1
				string tbl = TSqlTranslator.Lit(TSqlTranslator.Q(t[3].Val));
				long n = long.Parse(string.Concat(t.GetRange(7, t.Count - 8).Select(x => x.Src)), CultureInfo.InvariantCulture);
				Run("DO $$BEGIN PERFORM setval(pg_get_serial_sequence(" + tbl + ", attname), " + Math.Max(n + 1, 1) + ", false) FROM pg_attribute WHERE attrelid = " +
					tbl + "::regclass AND attidentity <> ''; END$$", null);
				return;
			}
			if (h == "ALTER" && W(t, 3) == "NOCHECK" && W(t, 4) == "CONSTRAINT")
			{
				// a disabled foreign key: its triggers on both tables are switched off
				Run("DO $$DECLARE r record; BEGIN FOR r IN SELECT tgrelid::regclass AS tbl, tgname FROM pg_trigger WHERE tgconstraint = (SELECT oid FROM pg_constraint WHERE conname = " +
					TSqlTranslator.Lit(PgName(t[5].Val ?? t[5].Src)) + " AND conrelid = " + TSqlTranslator.Lit(TSqlTranslator.Q(t[2].Val ?? t[2].Src)) +
					"::regclass) LOOP EXECUTE format('ALTER TABLE %s DISABLE TRIGGER %I', r.tbl, r.tgname); END LOOP; END$$", null);
				return;
			}
			bool notValid = false;
			if (h == "ALTER" && W(t, 3) == "WITH" && (W(t, 4) == "NOCHECK" || W(t, 4) == "CHECK"))
			{
				notValid = W(t, 4) == "NOCHECK";
				t.RemoveRange(3, 2);
			}
			bool table = (h == "CREATE" || h == "ALTER") && W(t, 1) == "TABLE";
			List<Tok> o = new List<Tok>();
			for (int i = 0; i < t.Count; i++)
			{
				string u = t[i].W;
				if (u == "CLUSTERED" || u == "NONCLUSTERED")
					continue;
				if (u == "SCOPE_IDENTITY" && i + 2 < t.Count && t[i + 2].Src == ")")
				{
					o.Add(Word("@@IDENTITY"));
					i += 2;
					continue;
				}
				if (table && t[i].K == 'i' && W(t, i + 1) == "AS" && (t[i - 1].Src == "(" || t[i - 1].Src == "," || t[i - 1].W == "ADD"))
				{
					// [c] AS <expr>: a computed column, stored as an int generated column
					int e = i + 2;
					for (int depth = 0; e < t.Count && !(depth == 0 && (t[e].Src == "," || t[e].Src == ")")); e++)
						depth += t[e].Src == "(" ? 1 : t[e].Src == ")" ? -1 : 0;
					o.Add(t[i]);
					o.AddRange(new[] { Word("int"), Word("__GEN__"), Word("AS"), new Tok { K = 'o', Src = "(" } });
					o.AddRange(t.GetRange(i + 2, e - i - 2));
					o.AddRange(new[] { new Tok { K = 'o', Src = ")" }, Word("__STORED__") });
					i = e - 1;
					continue;
				}
				o.Add(t[i]);
			}
			TSqlTranslator tr = new TSqlTranslator();
			string sql = tr.Translate(string.Join(" ", o.Select(x => x.Src))).Replace("\"__GEN__\"", "GENERATED ALWAYS").Replace("\"__STORED__\"", "STORED");
			Run(sql == "" || !notValid ? sql : sql + " NOT VALID", tr.Parameters);
		}

		/// <summary>
		/// The IF conditions the SQL adapter sends: EXISTS (SELECT * FROM sysindexes WHERE id = OBJECT_ID('T') AND
		/// name = 'I'), (OBJECT_ID(N'dbo.C')) IS [NOT] NULL for a constraint or table, and DB_ID(@name) IS [NOT] NULL.
		/// </summary>
		bool Condition(List<Tok> c)
		{
			string words = string.Join(" ", c.Select(x => x.W ?? ""));
			Func<string, string> arg = f =>
			{
				int i = c.FindIndex(x => x.W == f);
				if (i < 0)
					return null;
				Tok a = c[i + 2];
				return a.K == 'p' ? Convert.ToString(prms[a.Src.Substring(1)], CultureInfo.InvariantCulture) : a.Val ?? a.Src;
			};
			string obj = arg("OBJECT_ID"), db = arg("DB_ID");
			bool exists;
			if (words.Contains("SYSINDEXES"))
				exists = Exists("SELECT to_regclass(@a) IS NOT NULL", TSqlTranslator.Q(obj + "." + arg("NAME")), null);
			else if (obj != null)
			{
				if (obj.StartsWith("dbo.", StringComparison.OrdinalIgnoreCase))
					obj = obj.Substring(4);
				exists = Exists("SELECT to_regclass(@a) IS NOT NULL OR EXISTS (SELECT 1 FROM pg_constraint WHERE conname = @b)", TSqlTranslator.Q(obj), PgName(obj));
			}
			else if (db != null)
				exists = Exists("SELECT EXISTS (SELECT 1 FROM pg_database WHERE datname = @a)", PgDatabase(db), null);
			else
				throw new SqlError(50000, 16, "The SQL Server stand-in does not support the condition IF " + string.Join(" ", c.Select(x => x.Src)));
			return exists != (words.Contains("IS NULL") || W(c, 0) == "NOT");
		}

		bool Exists(string sql, string a, string b)
		{
			using (NpgsqlCommand cmd = new NpgsqlCommand(sql, pg, txn))
			{
				cmd.Parameters.Add(new NpgsqlParameter("a", NpgsqlDbType.Text) { Value = a });
				cmd.Parameters.Add(new NpgsqlParameter("b", NpgsqlDbType.Text) { Value = (object)b ?? DBNull.Value });
				return (bool)cmd.ExecuteScalar();
			}
		}

		/// <summary>CREATE DATABASE makes a PostgreSQL database with citext and month-first dates; DROP DATABASE drops it.</summary>
		void Database(bool create, string name)
		{
			string db = TSqlTranslator.Q(PgDatabase(name)), cs = PgConnectionString(PgDatabase(name));
			try
			{
				using (NpgsqlConnection c = new NpgsqlConnection(PgConnectionString("postgres")))
				{
					c.Open();
					if (!create)
						NpgsqlConnection.ClearPool(new NpgsqlConnection(cs));
					foreach (string sql in create ? new[] { "CREATE DATABASE " + db, "ALTER DATABASE " + db + " SET datestyle = 'ISO, MDY'" } : new[] { "DROP DATABASE " + db + " WITH (FORCE)" })
						using (NpgsqlCommand cmd = new NpgsqlCommand(sql, c))
							cmd.ExecuteNonQuery();
				}
				if (create)
					using (NpgsqlConnection c = new NpgsqlConnection(cs))
					{
						c.Open();
						using (NpgsqlCommand cmd = new NpgsqlCommand("CREATE EXTENSION IF NOT EXISTS citext", c))
							cmd.ExecuteNonQuery();
						c.ReloadTypes();
					}
			}
			catch (PostgresException e)
			{
				throw Map(e, null);
			}
			w.Done(doneToken, 1, 0, 0);
		}

		static SqlError Map(PostgresException e, string sql)
		{
			int n;
			switch (e.SqlState)
			{
				case "23505": n = 2627; break; // unique violation
				case "40P01": n = 1205; break; // deadlock
				case "55P03": n = 1222; break; // lock timeout
				case "23503": n = 547; break;  // foreign key
				case "42P01": n = 208; break;  // no such table
				case "42703": n = 207; break;  // no such column
				case "42P04": n = 1801; break; // database exists
				case "3D000": n = 3701; break; // no such database
				default: n = 50000; break;
			}
			return new SqlError(n, n == 1205 ? 13 : n == 2627 ? 14 : 16, e.MessageText + (sql == null ? "" : " (PostgreSQL: " + sql + ")"));
		}

		/// <summary>
		/// Runs translated SQL (one or more PostgreSQL statements) and writes its result sets, or one DONE with
		/// the row count. The parameters it names are bound as untyped text, so PostgreSQL converts them to the
		/// column types as SQL Server converts implicitly.
		/// </summary>
		void Run(string sql, List<string> names)
		{
			if (sql == "")
				return;
			using (NpgsqlCommand c = new NpgsqlCommand(sql, pg, txn) { CommandTimeout = 0 })
			{
				object v;
				if (names != null)
					foreach (string n in names)
						if (prms.TryGetValue(n, out v))
							c.Parameters.Add(new NpgsqlParameter(n, v is byte[] ? NpgsqlDbType.Bytea : NpgsqlDbType.Unknown)
							{
								Value = v is DBNull || v is byte[] ? v : v is bool ? ((bool)v ? "1" : "0")
									: v is DateTime ? ((DateTime)v).ToString("yyyy-MM-dd HH:mm:ss.ffffff", CultureInfo.InvariantCulture) : Convert.ToString(v, CultureInfo.InvariantCulture)
							});
				txn?.Save("s");
				try
				{
					using (NpgsqlDataReader r = c.ExecuteReader())
					{
						bool sets = false;
						do
						{
							if (r.FieldCount > 0)
							{
								Results(r);
								sets = true;
							}
						} while (r.NextResult());
						r.Close();
						if (!sets)
							w.Done(doneToken, r.RecordsAffected >= 0 ? 0x11 : 0x01, 0, Math.Max(r.RecordsAffected, 0));
					}
					txn?.Release("s");
				}
				catch (PostgresException e)
				{
					txn?.Rollback("s");
					throw Map(e, sql);
				}
			}
		}

		/// <summary>COLMETADATA, the rows and a DONE with their count; decimal columns get the largest scale of their values.</summary>
		void Results(NpgsqlDataReader r)
		{
			int n = r.FieldCount;
			Type[] types = new Type[n];
			int[] scale = new int[n];
			for (int i = 0; i < n; i++)
				types[i] = r.GetFieldType(i);
			List<object[]> rows = new List<object[]>();
			while (r.Read())
			{
				object[] v = new object[n];
				r.GetValues(v);
				for (int i = 0; i < n; i++)
					if (v[i] is decimal)
						scale[i] = Math.Max(scale[i], (decimal.GetBits((decimal)v[i])[3] >> 16) & 0xFF);
				rows.Add(v);
			}
			w.U8(0x81);
			w.U16(n);
			for (int i = 0; i < n; i++)
			{
				w.U32(0);
				w.U16(1); // nullable
				w.TypeInfo(types[i], scale[i]);
				w.BVarChar(r.GetName(i));
			}
			foreach (object[] v in rows)
			{
				w.U8(0xD1);
				for (int i = 0; i < n; i++)
					w.Value(types[i], scale[i], v[i]);
			}
			w.Done(doneToken, 0x11, 0xC1, rows.Count);
		}
	}
}
