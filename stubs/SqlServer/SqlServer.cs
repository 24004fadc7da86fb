// A stand-in for Microsoft SQL Server, which no package registry serves: for tests and tries only.
// It listens on 127.0.0.1 and speaks the part of TDS 7.4 that Mono's System.Data.SqlClient uses
// (PRELOGIN without encryption, LOGIN7, SQL batches, RPC sp_executesql with its parameters),
// and hands each statement to SQLite (Mono.Data.Sqlite), one file per database name.
// It checks no user or password.  Usage: mono SqlServer.exe PORT FOLDER
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Mono.Data.Sqlite;

namespace milaVan.Stubs
{
	class SqlServer
	{
		static string Folder;
		static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };	// Latin1_General, case-insensitive

		static void Main(string[] args)
		{
			Folder = args[1];
			TcpListener listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
			listener.Start();
			Console.WriteLine("SQL Server stand-in on 127.0.0.1:" + args[0] + ", databases in " + Folder);
			while (true)
			{
				TcpClient client = listener.AcceptTcpClient();
				new Thread(() => Serve(client)) { IsBackground = true }.Start();
			}
		}

		static void Serve(TcpClient client)
		{
			SqliteConnection db = null;
			try
			{
				NetworkStream s = client.GetStream();
				byte type;
				byte[] msg;
				while ((msg = ReadMessage(s, out type)) != null)
				{
					MemoryStream o = new MemoryStream();
					BinaryWriter w = new BinaryWriter(o);
					BinaryReader r = new BinaryReader(new MemoryStream(msg), Encoding.Unicode);
					switch (type)
					{
						case 0x12: Prelogin(w); break;
						case 0x10: db = Login(r, w); break;
						case 0x01:
							SkipHeaders(r);
							Execute(db, Encoding.Unicode.GetString(r.ReadBytes(msg.Length)), new Dictionary<string, object>(), w, 0xFD);
							break;
						case 0x03: Rpc(db, r, w); break;
						default: Error(w, "Unsupported TDS message type " + type); Done(w, 0xFD, 0x02, 0, 0); break;
					}
					WriteMessage(s, o.ToArray());
				}
			}
			catch (IOException) { }
			catch (SocketException) { }
			finally
			{
				if (db != null) db.Close();
				client.Close();
			}
		}

		// A message is one or more packets; the last has the end-of-message status bit
		static byte[] ReadMessage(Stream s, out byte type)
		{
			MemoryStream m = new MemoryStream();
			type = 0;
			while (true)
			{
				byte[] h = ReadExactly(s, 8);
				if (h == null) return null;
				type = h[0];
				byte[] data = ReadExactly(s, (h[2] << 8 | h[3]) - 8);
				if (data == null) return null;
				m.Write(data, 0, data.Length);
				if ((h[1] & 0x01) != 0) return m.ToArray();
			}
		}

		static byte[] ReadExactly(Stream s, int n)
		{
			byte[] b = new byte[n];
			for (int got = 0, k; got < n; got += k)
				if ((k = s.Read(b, got, n - got)) <= 0) return null;
			return b;
		}

		static void WriteMessage(Stream s, byte[] data)
		{
			const int Size = 4096 - 8;
			byte id = 1;
			int at = 0;
			do
			{
				int n = Math.Min(Size, data.Length - at);
				bool last = at + n == data.Length;
				s.Write(new byte[] { 0x04, (byte)(last ? 1 : 0), (byte)((n + 8) >> 8), (byte)(n + 8), 0, 0, id++, 0 }, 0, 8);
				s.Write(data, at, n);
				at += n;
			} while (at < data.Length);
		}

		// Options VERSION, ENCRYPTION (2: not supported), INSTOPT and MARS, then their data
		static void Prelogin(BinaryWriter w)
		{
			w.Write(new byte[] { 0, 0, 21, 0, 6, 1, 0, 27, 0, 1, 2, 0, 28, 0, 1, 4, 0, 29, 0, 1, 0xFF,
				15, 0, 0x07, 0xD0, 0, 0, 2, 0, 0 });
		}

		static SqliteConnection Login(BinaryReader r, BinaryWriter w)
		{
			r.BaseStream.Position = 68;	// ibDatabase, cchDatabase
			int at = r.ReadUInt16(), n = r.ReadUInt16();
			r.BaseStream.Position = at;
			string name = new string(r.ReadChars(n));
			// An empty database name opens master.db here, whereas SQL Server would use the
			// login's default database.
			if (name == "") name = "master";
			SqliteConnection db = new SqliteConnection("Data Source=" + Path.Combine(Folder, name + ".db") + ";Version=3;Default Timeout=10");
			db.Open();

			w.Write((byte)0xE3); w.Write((ushort)(3 + 2 * name.Length)); w.Write((byte)1); BVarChar(w, name); w.Write((byte)0);
			w.Write((byte)0xE3); w.Write((ushort)8); w.Write((byte)7); w.Write((byte)5); w.Write(Collation); w.Write((byte)0);
			string prog = "SQL Server stand-in";
			w.Write((byte)0xAD); w.Write((ushort)(10 + 2 * prog.Length)); w.Write((byte)1);
			w.Write(new byte[] { 0x74, 0, 0, 4 }); BVarChar(w, prog); w.Write(new byte[] { 15, 0, 0x07, 0xD0 });
			Done(w, 0xFD, 0, 0, 0);
			return db;
		}

		// ALL_HEADERS: a total length that counts itself
		static void SkipHeaders(BinaryReader r)
		{
			r.BaseStream.Position = r.ReadUInt32();
		}

		// sp_executesql: @stmt, @params (the declarations), then the values by name
		static void Rpc(SqliteConnection db, BinaryReader r, BinaryWriter w)
		{
			SkipHeaders(r);
			int n = r.ReadUInt16();
			string proc = n == 0xFFFF ? (r.ReadUInt16() == 10 ? "sp_executesql" : "") : new string(r.ReadChars(n));
			r.ReadUInt16();
			// Any other procedure gets an error here, while SQL Server would run that procedure.
			if (proc.ToLower() != "sp_executesql")
			{
				Error(w, "Only sp_executesql is served");
				Done(w, 0xFE, 0x02, 0, 0);
				return;
			}
			List<object> values = new List<object>();
			Dictionary<string, object> prms = new Dictionary<string, object>();
			while (r.BaseStream.Position < r.BaseStream.Length)
			{
				string name = new string(r.ReadChars(r.ReadByte()));
				r.ReadByte();
				object v = ReadValue(r);
				if (values.Count >= 2) prms[name] = v;
				values.Add(v);
			}
			Execute(db, (string)values[0], prms, w, 0xFF);
			Done(w, 0xFE, 0, 0, 0);
		}

		// TYPE_INFO and value of the parameter types the client sends: strings, int, bit
		static object ReadValue(BinaryReader r)
		{
			byte type = r.ReadByte();
			switch (type)
			{
				case 0x26:
				case 0x68:
					r.ReadByte();
					int len = r.ReadByte();
					if (len == 0) return null;
					long v = len == 1 ? r.ReadByte() : len == 2 ? r.ReadInt16() : len == 4 ? r.ReadInt32() : r.ReadInt64();
					return type == 0x68 ? (object)(v != 0) : v;
				case 0xE7:
				case 0xA7:
					int max = r.ReadUInt16();
					r.ReadBytes(5);
					byte[] b;
					if (max == 0xFFFF)
					{
						if (r.ReadUInt64() == ulong.MaxValue) return null;
						MemoryStream m = new MemoryStream();
						for (int k; (k = r.ReadInt32()) != 0; ) m.Write(r.ReadBytes(k), 0, k);
						b = m.ToArray();
					}
					else
					{
						int n = r.ReadUInt16();
						if (n == 0xFFFF) return null;
						b = r.ReadBytes(n);
					}
					return type == 0xE7 ? Encoding.Unicode.GetString(b) : Encoding.UTF8.GetString(b);
				default:
					throw new NotSupportedException("Parameter type 0x" + type.ToString("X2") + " is not served");
			}
		}

		// Runs the statements in SQLite and writes their result sets, the rows changed, or SQLite's message
		static void Execute(SqliteConnection db, string sql, Dictionary<string, object> prms, BinaryWriter w, byte done)
		{
			MemoryStream o = new MemoryStream();
			int affected;
			try
			{
				SqliteCommand cmd = new SqliteCommand(sql, db);
				foreach (KeyValuePair<string, object> p in prms) cmd.Parameters.AddWithValue(p.Key, p.Value ?? DBNull.Value);
				using (SqliteDataReader reader = cmd.ExecuteReader())
				{
					do
						if (reader.FieldCount > 0) ResultSet(reader, new BinaryWriter(o), done);
					while (reader.NextResult());
					affected = reader.RecordsAffected;
				}
			}
			catch (Exception e)
			{
				Error(w, e.Message);
				Done(w, done, 0x02, 0, 0);
				return;
			}
			w.Write(o.ToArray());
			Done(w, done, affected >= 0 ? 0x10 : 0, 0xC3, Math.Max(affected, 0));
		}

		static void ResultSet(SqliteDataReader reader, BinaryWriter w, byte done)
		{
			int cols = reader.FieldCount;
			List<object[]> rows = new List<object[]>();
			while (reader.Read())
			{
				object[] row = new object[cols];
				for (int i = 0; i < cols; i++) row[i] = reader.IsDBNull(i) ? null : reader.GetValue(i);
				rows.Add(row);
			}

			// 'b' bit, 'i' int, 's' nvarchar: from the declared type, else from the values
			char[] kind = new char[cols];
			// Columns go out only as bit, int or nvarchar(4000), so dates, decimals and blobs
			// reach the client as nvarchar, where SQL Server would report each column's own type.
			for (int i = 0; i < cols; i++)
			{
				string decl = (reader.GetDataTypeName(i) ?? "").ToUpper();
				kind[i] = decl.Contains("BIT") ? 'b' : decl.Contains("INT") ? 'i' : 's';
				if (decl == "" || decl.Contains("INT"))
					foreach (object[] row in rows)
						if (row[i] != null) kind[i] = row[i] is long || row[i] is int ? 'i' : 's';
			}

			w.Write((byte)0x81); w.Write((ushort)cols);
			for (int i = 0; i < cols; i++)
			{
				w.Write(0); w.Write((ushort)1);
				if (kind[i] == 'b') w.Write(new byte[] { 0x68, 1 });
				else if (kind[i] == 'i') w.Write(new byte[] { 0x26, 4 });
				else { w.Write((byte)0xE7); w.Write((ushort)8000); w.Write(Collation); }
				BVarChar(w, reader.GetName(i));
			}
			foreach (object[] row in rows)
			{
				w.Write((byte)0xD1);
				for (int i = 0; i < cols; i++)
				{
					object v = row[i];
					if (kind[i] == 'b') { w.Write((byte)(v == null ? 0 : 1)); if (v != null) w.Write(Convert.ToBoolean(v)); }
					else if (kind[i] == 'i') { w.Write((byte)(v == null ? 0 : 4)); if (v != null) w.Write(Convert.ToInt32(v)); }
					else if (v == null) w.Write((ushort)0xFFFF);
					else
					{
						byte[] b = Encoding.Unicode.GetBytes(Convert.ToString(v));
						w.Write((ushort)b.Length); w.Write(b);
					}
				}
			}
			Done(w, done, 0x11, 0xC1, rows.Count);
		}

		static void Done(BinaryWriter w, byte token, int status, int cmd, long count)
		{
			w.Write(token); w.Write((ushort)status); w.Write((ushort)cmd); w.Write(count);
		}

		static void Error(BinaryWriter w, string msg)
		{
			string server = "stand-in";
			w.Write((byte)0xAA); w.Write((ushort)(4 + 1 + 1 + 2 + 2 * msg.Length + 1 + 2 * server.Length + 1 + 4));
			w.Write(50000); w.Write((byte)1); w.Write((byte)16);
			w.Write((ushort)msg.Length); w.Write(Encoding.Unicode.GetBytes(msg));
			BVarChar(w, server); w.Write((byte)0); w.Write(1);
		}

		static void BVarChar(BinaryWriter w, string s)
		{
			w.Write((byte)s.Length); w.Write(Encoding.Unicode.GetBytes(s));
		}
	}
}
