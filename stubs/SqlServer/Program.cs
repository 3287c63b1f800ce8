/*
 * Stand-in for a SQL Server instance, which these machines cannot run: a TDS 7.4 listener for the
 * System.Data.SqlClient that Mono ships, on 127.0.0.1 and the port in XMLDB_MSSQL_PORT (default
 * 14330). It answers PRELOGIN (no encryption) and LOGIN7 (any user and password; the login's
 * database picks the PostgreSQL database), SQL batches, RPC calls of sp_executesql (what SqlCommand
 * sends when it has parameters) and the transaction requests of SqlConnection.BeginTransaction.
 * The T-SQL runs on PostgreSQL (Batch.cs); rows go back as COLMETADATA/ROW tokens, counts in DONE
 * tokens and failures as ERROR tokens with SQL Server's numbers (2627 duplicate key, 1205 deadlock).
 * Start it with stubs/SqlServer/start.sh.
 */
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Numerics;
using System.Text;
using System.Threading;

namespace SqlServerStandIn
{
	static class Program
	{
		static void Main()
		{
			int port = int.Parse(Environment.GetEnvironmentVariable("XMLDB_MSSQL_PORT") ?? "14330");
			TcpListener listener = new TcpListener(IPAddress.Loopback, port);
			listener.Start();
			Console.WriteLine("SQL Server stand-in listening on 127.0.0.1:" + port);
			for (int spid = 51; ; spid++)
				new Thread(new Session(listener.AcceptTcpClient(), spid).Run) { IsBackground = true }.Start();
		}
	}

	/// <summary>Reads the little-endian fields of a client message.</summary>
	class Reader
	{
		readonly byte[] b;
		public int Pos;

		public Reader(byte[] b, int pos)
		{
			this.b = b;
			Pos = pos;
		}

		public bool More => Pos < b.Length;
		public int U8() => b[Pos++];
		public int U16() => U8() | U8() << 8;
		public uint U32() => (uint)(U16() | U16() << 16);
		public ulong U64() => U32() | (ulong)U32() << 32;
		public string Ucs2(int chars) => Encoding.Unicode.GetString(Bytes(chars * 2));
		public string BVarChar() => Ucs2(U8());

		public byte[] Bytes(int n)
		{
			byte[] r = new byte[n];
			Array.Copy(b, Pos, r, 0, n);
			Pos += n;
			return r;
		}

		/// <summary>Skips ALL_HEADERS (the transaction descriptor), which leads batches, RPCs and transaction requests.</summary>
		public void SkipAllHeaders() => Pos += (int)BitConverter.ToUInt32(b, Pos);

		/// <summary>One RPC parameter value (TYPE_INFO and data) as a CLR value; NULL is DBNull.</summary>
		public object Value()
		{
			int type = U8();
			switch (type)
			{
				case 0x1F: return DBNull.Value;
				case 0x30: return (byte)U8();
				case 0x32: return U8() != 0;
				case 0x34: return (short)U16();
				case 0x38: return (int)U32();
				case 0x7F: return (long)U64();
				case 0x3E: return BitConverter.ToDouble(Bytes(8), 0);
				case 0x3D: return DateTimeValue(Bytes(8));
				case 0x24: case 0x26: case 0x68: case 0x6D: case 0x6F:
				{
					U8();
					int len = U8();
					if (len == 0)
						return DBNull.Value;
					byte[] v = Bytes(len);
					switch (type)
					{
						case 0x24: return new Guid(v);
						case 0x68: return v[0] != 0;
						case 0x6D: return len == 4 ? BitConverter.ToSingle(v, 0) : BitConverter.ToDouble(v, 0);
						case 0x6F: return DateTimeValue(v);
						default: return len == 1 ? v[0] : len == 2 ? BitConverter.ToInt16(v, 0) : len == 4 ? BitConverter.ToInt32(v, 0) : (object)BitConverter.ToInt64(v, 0);
					}
				}
				case 0x6A: case 0x6C:
				{
					U8();
					U8();
					int scale = U8(), len = U8();
					if (len == 0)
						return DBNull.Value;
					bool negative = U8() == 0;
					byte[] m = Bytes(len - 1);
					Array.Resize(ref m, 16);
					return new decimal(BitConverter.ToInt32(m, 0), BitConverter.ToInt32(m, 4), BitConverter.ToInt32(m, 8), negative, (byte)scale);
				}
				case 0xA5: case 0xA7: case 0xAD: case 0xAF: case 0xE7: case 0xEF:
				{
					int max = U16();
					if (type != 0xA5 && type != 0xAD)
						Bytes(5); // collation
					if (max == 0xFFFF)
						return Text(type, Plp());
					int len = U16();
					return Text(type, len == 0xFFFF ? null : Bytes(len));
				}
				case 0x22: case 0x23: case 0x63:
				{
					U32();
					if (type != 0x22)
						Bytes(5);
					uint len = U32();
					return Text(type, len == uint.MaxValue ? null : Bytes((int)len));
				}
				default:
					throw new NotSupportedException("TDS parameter type 0x" + type.ToString("X2"));
			}
		}

		byte[] Plp()
		{
			if (U64() == ulong.MaxValue)
				return null;
			MemoryStream ms = new MemoryStream();
			for (int n; (n = (int)U32()) != 0;)
				ms.Write(Bytes(n), 0, n);
			return ms.ToArray();
		}

		static object Text(int type, byte[] v)
		{
			if (v == null)
				return DBNull.Value;
			if (type == 0xE7 || type == 0xEF || type == 0x63)
				return Encoding.Unicode.GetString(v);
			if (type == 0xA7 || type == 0xAF || type == 0x23)
				return Encoding.GetEncoding(28591).GetString(v);
			return v;
		}

		/// <summary>datetime: days since 1900-01-01, then 1/300 seconds since midnight.</summary>
		static DateTime DateTimeValue(byte[] v)
		{
			return new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(v, 0)).AddMilliseconds(Math.Round(BitConverter.ToUInt32(v, 4) * 10 / 3.0));
		}
	}

	/// <summary>Builds the tokens of one server response.</summary>
	class TokenWriter
	{
		static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 }; // Latin1_General, case-insensitive
		readonly MemoryStream ms = new MemoryStream();

		public byte[] ToArray() => ms.ToArray();
		public void U8(int v) => ms.WriteByte((byte)v);
		public void Bytes(byte[] b) => ms.Write(b, 0, b.Length);
		public void U16(int v) { U8(v); U8(v >> 8); }
		public void U32(long v) { U16((int)v); U16((int)(v >> 16)); }
		public void U64(long v) { U32(v); U32(v >> 32); }
		public void BVarChar(string s) { U8(s.Length); Bytes(Encoding.Unicode.GetBytes(s)); }
		public void UsVarChar(string s) { U16(s.Length); Bytes(Encoding.Unicode.GetBytes(s)); }

		/// <summary>A token with a USHORT length before its body.</summary>
		void Token(int type, Action<TokenWriter> body)
		{
			TokenWriter t = new TokenWriter();
			body(t);
			byte[] b = t.ToArray();
			U8(type);
			U16(b.Length);
			Bytes(b);
		}

		public void EnvChange(int type, string newValue, string oldValue)
		{
			Token(0xE3, t => { t.U8(type); t.BVarChar(newValue); t.BVarChar(oldValue); });
		}

		/// <summary>ENVCHANGE with binary values: collation (7) and transaction begin (8), commit (9), rollback (10).</summary>
		public void EnvChange(int type, byte[] newValue, byte[] oldValue)
		{
			Token(0xE3, t => { t.U8(type); t.U8(newValue.Length); t.Bytes(newValue); t.U8(oldValue.Length); t.Bytes(oldValue); });
		}

		public void Login(string database)
		{
			EnvChange(1, database, "master");
			EnvChange(7, Collation, new byte[0]);
			Token(0xAD, t => { t.U8(1); t.Bytes(new byte[] { 0x74, 0, 0, 4 }); t.BVarChar("SQL Server stand-in"); t.Bytes(new byte[] { 14, 0, 0x0F, 0xA0 }); });
			EnvChange(4, "4096", "4096");
			Done(0xFD, 0, 0, 0);
		}

		public void Error(int number, int cls, string message)
		{
			Token(0xAA, t => { t.U32(number); t.U8(1); t.U8(cls); t.UsVarChar(message.Length > 4000 ? message.Substring(0, 4000) : message); t.BVarChar("STANDIN"); t.BVarChar(""); t.U32(1); });
		}

		/// <summary>DONE (0xFD), DONEPROC (0xFE) or DONEINPROC (0xFF); status 1 more, 2 error, 0x10 count, 0x20 attention.</summary>
		public void Done(int token, int status, int curCmd, long count)
		{
			U8(token);
			U16(status);
			U16(curCmd);
			U64(count);
		}

		public void ReturnStatus(int value)
		{
			U8(0x79);
			U32(value);
		}

		/// <summary>TYPE_INFO of a result column of CLR type t; decimals get the given scale.</summary>
		public void TypeInfo(Type t, int scale)
		{
			// Column types are coarser than SQL Server's. Every text column is described as
			// nvarchar(max), every binary column as varbinary(max) and every decimal with
			// precision 38, instead of the declared type, length and precision that SQL Server
			// reports.
			if (t == typeof(int) || t == typeof(long) || t == typeof(byte))
				Bytes(new byte[] { 0x26, (byte)(t == typeof(int) ? 4 : t == typeof(long) ? 8 : 1) });
			else if (t == typeof(bool) || t == typeof(short))
				Bytes(new byte[] { 0x68, 1 });
			else if (t == typeof(double) || t == typeof(float))
				Bytes(new byte[] { 0x6D, (byte)(t == typeof(double) ? 8 : 4) });
			else if (t == typeof(decimal))
				Bytes(new byte[] { 0x6A, 17, 38, (byte)scale });
			else if (t == typeof(DateTime))
				Bytes(new byte[] { 0x6F, 8 });
			else if (t == typeof(Guid))
				Bytes(new byte[] { 0x24, 16 });
			else if (t == typeof(byte[]))
				Bytes(new byte[] { 0xA5, 0xFF, 0xFF });
			else
			{
				Bytes(new byte[] { 0xE7, 0xFF, 0xFF });
				Bytes(Collation);
			}
		}

		/// <summary>A value in the form TypeInfo gave its column; smallint (the PostgreSQL form of bit) goes as bit.</summary>
		public void Value(Type t, int scale, object v)
		{
			bool plp = t == typeof(byte[]) || !(t == typeof(int) || t == typeof(long) || t == typeof(byte) || t == typeof(bool) || t == typeof(short)
				|| t == typeof(double) || t == typeof(float) || t == typeof(decimal) || t == typeof(DateTime) || t == typeof(Guid));
			if (v == null || v is DBNull)
			{
				if (plp)
					U64(-1);
				else
					U8(0);
			}
			else if (plp)
			{
				byte[] b = v as byte[] ?? Encoding.Unicode.GetBytes(Convert.ToString(v, CultureInfo.InvariantCulture));
				U64(b.Length);
				if (b.Length > 0)
				{
					U32(b.Length);
					Bytes(b);
				}
				U32(0);
			}
			else if (v is int || v is long || v is byte)
			{
				int len = v is int ? 4 : v is long ? 8 : 1;
				U8(len);
				long n = Convert.ToInt64(v);
				for (int i = 0; i < len; i++)
					U8((int)(n >> (8 * i)));
			}
			else if (v is bool || v is short)
			{
				U8(1);
				U8(Convert.ToInt32(v) != 0 ? 1 : 0);
			}
			else if (v is double || v is float)
			{
				byte[] b = v is double ? BitConverter.GetBytes((double)v) : BitConverter.GetBytes((float)v);
				U8(b.Length);
				Bytes(b);
			}
			else if (v is decimal)
			{
				int[] bits = decimal.GetBits((decimal)v);
				BigInteger m = new BigInteger((uint)bits[0]) | new BigInteger((uint)bits[1]) << 32 | new BigInteger((uint)bits[2]) << 64;
				m *= BigInteger.Pow(10, scale - ((bits[3] >> 16) & 0xFF));
				byte[] b = m.ToByteArray();
				Array.Resize(ref b, 16);
				U8(17);
				U8(bits[3] < 0 ? 0 : 1);
				Bytes(b);
			}
			else if (v is DateTime)
			{
				DateTime d = (DateTime)v;
				long ticks = (long)Math.Round(d.TimeOfDay.Ticks * 300.0 / TimeSpan.TicksPerSecond);
				int days = (d.Date - new DateTime(1900, 1, 1)).Days + (int)(ticks / 25920000);
				U8(8);
				U32(days);
				U32(ticks % 25920000);
			}
			else
			{
				U8(16);
				Bytes(((Guid)v).ToByteArray());
			}
		}
	}

	/// <summary>One client connection: reads its messages and answers each with one response.</summary>
	partial class Session
	{
		const int PacketSize = 4096;
		readonly TcpClient client;
		readonly NetworkStream net;
		readonly int spid;
		TokenWriter w;
		long txnId;

		public Session(TcpClient client, int spid)
		{
			this.client = client;
			this.spid = spid;
			net = client.GetStream();
		}

		public void Run()
		{
			try
			{
				int type, status;
				for (byte[] msg; (msg = Receive(out type, out status)) != null;)
				{
					w = new TokenWriter();
					// Only an open transaction is rolled back on a reset, whereas SQL Server also
					// resets the rest of the session, such as SET options and temporary tables.
					if ((status & 0x08) != 0 && txn != null)
					{
						// a connection reset (reuse from the pool) ends an open transaction
						txn.Rollback();
						txn = null;
					}
					switch (type)
					{
						case 0x12: PreLogin(); break;
						case 0x10: Login(msg); break;
						case 0x01: Batch(msg); break;
						case 0x03: Rpc(msg); break;
						case 0x0E: TransactionRequest(msg); break;
						// An attention is answered at once with a DONE carrying the attention
						// flag. Each request here has already run to completion before the next
						// message is read, so nothing is cancelled, unlike SQL Server, which stops
						// the running batch.
						case 0x06: w.Done(0xFD, 0x20, 0, 0); break;
						default: throw new NotSupportedException("TDS packet type " + type);
					}
					Send(w.ToArray());
				}
			}
			catch (Exception e)
			{
				if (!(e is IOException))
					Console.Error.WriteLine("session " + spid + ": " + e);
			}
			finally
			{
				pg?.Close();
				client.Close();
			}
		}

		byte[] Receive(out int type, out int status)
		{
			MemoryStream ms = new MemoryStream();
			byte[] h = new byte[8];
			type = status = 0;
			do
			{
				if (!Fill(h))
					return null;
				byte[] data = new byte[(h[2] << 8 | h[3]) - 8];
				if (!Fill(data))
					return null;
				if (ms.Length == 0)
				{
					type = h[0];
					status = h[1];
				}
				ms.Write(data, 0, data.Length);
			} while ((h[1] & 1) == 0);
			return ms.ToArray();
		}

		bool Fill(byte[] b)
		{
			for (int n = 0, r; n < b.Length; n += r)
				if ((r = net.Read(b, n, b.Length - n)) == 0)
					return false;
			return true;
		}

		/// <summary>Sends a response as tabular-result packets (type 4).</summary>
		void Send(byte[] data)
		{
			int off = 0, id = 1;
			do
			{
				int n = Math.Min(PacketSize - 8, data.Length - off);
				bool last = off + n >= data.Length;
				byte[] h = { 4, (byte)(last ? 1 : 0), (byte)((n + 8) >> 8), (byte)(n + 8), (byte)(spid >> 8), (byte)spid, (byte)id++, 0 };
				net.Write(h, 0, 8);
				net.Write(data, off, n);
				off += n;
			} while (off < data.Length);
		}

		/// <summary>Options VERSION (14.0), ENCRYPTION (not supported), INSTOPT, THREADID and MARS (off).</summary>
		void PreLogin()
		{
			// ENCRYPTION is answered with 2 (not supported), so the client never negotiates TLS,
			// which SQL Server can offer.
			byte[][] values = { new byte[] { 14, 0, 0x0F, 0xA0, 0, 0 }, new byte[] { 2 }, new byte[] { 0 }, new byte[0], new byte[] { 0 } };
			int off = values.Length * 5 + 1;
			for (int i = 0; i < values.Length; off += values[i++].Length)
				w.Bytes(new byte[] { (byte)i, (byte)(off >> 8), (byte)off, 0, (byte)values[i].Length });
			w.U8(0xFF);
			foreach (byte[] v in values)
				w.Bytes(v);
		}

		/// <summary>LOGIN7: only the database (offset and length at 68) is read.</summary>
		void Login(byte[] msg)
		{
			// User name and password are never checked, unlike SQL Server, which refuses a bad
			// login with error 18456.
			string database = Encoding.Unicode.GetString(msg, BitConverter.ToUInt16(msg, 68), BitConverter.ToUInt16(msg, 70) * 2);
			try
			{
				Connect(database);
				w.Login(database == "" ? "master" : database);
			}
			catch (Exception e)
			{
				w.Error(4060, 11, "Cannot open database \"" + database + "\" requested by the login. The login failed. " + e.Message);
				w.Done(0xFD, 2, 0, 0);
			}
		}

		void Batch(byte[] msg)
		{
			Reader r = new Reader(msg, 0);
			r.SkipAllHeaders();
			Execute(r.Ucs2((msg.Length - r.Pos) / 2), new System.Collections.Generic.Dictionary<string, object>(StringComparer.OrdinalIgnoreCase), false);
		}

		/// <summary>An RPC of sp_executesql (procedure ID 10 or its name): the statement, the declarations, then the parameters.</summary>
		void Rpc(byte[] msg)
		{
			Reader r = new Reader(msg, 0);
			r.SkipAllHeaders();
			int nameLen = r.U16();
			string proc = nameLen == 0xFFFF ? (r.U16() == 10 ? "sp_executesql" : "?") : r.Ucs2(nameLen);
			r.U16();
			System.Collections.Generic.Dictionary<string, object> prms = new System.Collections.Generic.Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
			string sql = null;
			for (int i = 0; r.More; i++)
			{
				string name = r.BVarChar().TrimStart('@');
				r.U8();
				object v = r.Value();
				if (i == 0)
					sql = v as string;
				else if (i > 1)
					prms[name] = v;
			}
			// Any procedure other than sp_executesql gets error 2812, whereas SQL Server would run
			// it.
			if (!proc.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase) || sql == null)
			{
				w.Error(2812, 16, "Could not find stored procedure '" + proc + "'.");
				w.Done(0xFE, 2, 0, 0);
				return;
			}
			Execute(sql, prms, true);
		}

		/// <summary>Begin (5), commit (7) and rollback (8) of SqlConnection.BeginTransaction and SqlTransaction.</summary>
		void TransactionRequest(byte[] msg)
		{
			Reader r = new Reader(msg, 0);
			r.SkipAllHeaders();
			int request = r.U16();
			byte[] id = BitConverter.GetBytes(txnId), none = new byte[0];
			try
			{
				if (request == 5)
				{
					int level = r.U8();
					// Read uncommitted (1) becomes read committed, and snapshot (5) becomes
					// PostgreSQL's repeatable read, which works as snapshot isolation there.
					txn = pg.BeginTransaction(level == 3 || level == 5 ? System.Data.IsolationLevel.RepeatableRead : level == 4 ? System.Data.IsolationLevel.Serializable : System.Data.IsolationLevel.ReadCommitted);
					w.EnvChange(8, BitConverter.GetBytes(++txnId), none);
				}
				else if (request == 7 || request == 8)
				{
					if (txn == null)
						throw new InvalidOperationException("There is no open transaction.");
					NpgsqlTxnEnd(request == 7);
					w.EnvChange(request == 7 ? 9 : 10, none, id);
				}
				else
					throw new NotSupportedException("Transaction request " + request);
				w.Done(0xFD, 0, 0, 0);
			}
			catch (Exception e)
			{
				w.Error(3902, 16, e.Message);
				w.Done(0xFD, 2, 0, 0);
			}
		}
	}
}
