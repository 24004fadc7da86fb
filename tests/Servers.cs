/*
 * A collection fixture shared by every test class in the servers collection. Its constructor
 * starts SqlServer.exe under mono on a free loopback port, storing data under a unique temp
 * directory, and waits until the port accepts connections. Db builds connection strings for it,
 * and Create and Sql run statements through SqlClient. Serve copies a site and the library into a
 * new directory, starts serve.sh on another free port and waits until the host answers. Dispose
 * sends TERM to every started process and deletes the temp directory.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using milaVan.Configuration;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace milaVan.Tests
{
	[CollectionDefinition("servers")]
	public class ServersCollection : ICollectionFixture<Servers> { }

	// Starts the SQL Server stand-in, and the web hosts that tests ask for, on loopback ports; stops them at the end
	public class Servers : IDisposable
	{
		/// <summary>
		/// Four levels above the output directory: the folder that holds schema.sql, serve.sh and
		/// the site folders.
		/// </summary>
		public static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../.."));
		public readonly string Temp = Path.Combine(Path.GetTempPath(), "milavan-tests-" + Guid.NewGuid().ToString("N"));
		/// <summary>
		/// Field initializers run before the constructor, so the port is chosen before the process
		/// is started.
		/// </summary>
		readonly int SqlPort = FreePort();
		readonly List<Process> started = new List<Process>();

		public Servers()
		{
			Directory.CreateDirectory(Path.Combine(Temp, "db"));
			Start("mono", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SqlServer.exe") + " " + SqlPort + " " + Path.Combine(Temp, "db"));
			// Tries 101 times, 100 ms apart (about 10 s), then rethrows the last SocketException.
			for (int i = 0; ; i++)
				try
				{
					new TcpClient("127.0.0.1", SqlPort).Close();
					break;
				}
				catch (SocketException)
				{
					if (i == 100) throw;
					Thread.Sleep(100);
				}
		}

		public string Db(string name)
		{
			// Db("") gives a connection string with an empty Initial Catalog.
			return "Data Source=127.0.0.1," + SqlPort + ";User ID=test;Password=test;Initial Catalog=" + name;
		}

		// A new database with the tables of schema.sql
		public void Create(string name)
		{
			Sql(name, File.ReadAllText(Path.Combine(Root, "schema.sql")));
		}

		// Runs a statement with the values as @p0, @p1, ...
		public object Sql(string db, string sql, params object[] values)
		{
			using (SqlConnection cn = new SqlConnection(Db(db)))
			{
				cn.Open();
				SqlCommand cmd = new SqlCommand(sql, cn);
				// The parameter names @p0, @p1, ... match the SQL text, and AddWithValue takes
				// each type from its value.
				for (int i = 0; i < values.Length; i++) cmd.Parameters.AddWithValue("@p" + i, values[i]);
				// Returns the first column of the first row, such as count(*) as an int, or null
				// for a statement with no rows.
				return cmd.ExecuteScalar();
			}
		}

		// Behind the licence check: a Config made without its constructor, with what Init would have set
		public Config Config(string db)
		{
			// GetUninitializedObject runs no constructor or field initializer, so every other
			// field keeps its default, for example EncryptPassword false.
			Config c = (Config)FormatterServices.GetUninitializedObject(typeof(Config));
			c.CfgDbType = "SQLCLIENT";
			c.CfgDbString = Db(db);
			return c;
		}

		public static string Protect(string s)
		{
			// The same format that SymEncr.DPAPIDecrypt reverses: UTF-8 bytes, no entropy,
			// LocalMachine scope, Base64 text.
			return Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(s), null, DataProtectionScope.LocalMachine));
		}

		// Copies a site with the library in its bin/ (and a web.config, if given), serves it and returns its address
		public string Serve(string site, string webConfig)
		{
			// started.Count makes the name unique. The SQL process is already in the list, so the
			// first site goes into site1.
			string dir = Path.Combine(Temp, "site" + started.Count);
			Directory.CreateDirectory(Path.Combine(dir, "bin"));
			// Copies only top-level files, not subfolders.
			foreach (string f in Directory.GetFiles(Path.Combine(Root, site))) File.Copy(f, Path.Combine(dir, Path.GetFileName(f)));
			foreach (string f in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory, "milaVan.*.dll")) File.Copy(f, Path.Combine(dir, "bin", Path.GetFileName(f)));
			if (webConfig != null) File.WriteAllText(Path.Combine(dir, "web.config"), webConfig);

			int port = FreePort();
			Start("bash", Path.Combine(Root, "serve.sh") + " " + dir + " " + port);
			string url = "http://127.0.0.1:" + port + "/";
			for (int i = 0; ; i++)
			{
				try
				{
					// Browser turns error replies into a Status, so a WebException means nothing
					// answered yet. A 502 means the front server is up but the app is not. The
					// loop waits about 60 s.
					if (new Browser(url).Get("").Status != 502) break;
				}
				catch (WebException) { }
				if (i == 120) throw new TimeoutException("The host at " + url + " did not start");
				Thread.Sleep(500);
			}
			return url;
		}

		void Start(string file, string args)
		{
			ProcessStartInfo p = new ProcessStartInfo(file, args);
			p.UseShellExecute = false;
			started.Add(Process.Start(p));
		}

		static int FreePort()
		{
			TcpListener l = new TcpListener(IPAddress.Loopback, 0);
			l.Start();
			int port = ((IPEndPoint)l.LocalEndpoint).Port;
			l.Stop();
			return port;
		}

		public void Dispose()
		{
			foreach (Process p in started)
			{
				// Sends TERM, then waits up to 20 s for each process before deleting the directory
				// it may still use.
				Process.Start("kill", "-TERM " + p.Id).WaitForExit();
				p.WaitForExit(20000);
			}
			Directory.Delete(Temp, true);
		}
	}
}
