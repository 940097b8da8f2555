using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Xml.Linq;

namespace CydeRex.Tests
{
	/// <summary>
	/// Runs the built MexrExtract as a process from a copy of its output folder whose App.config holds
	/// this test's settings, and starts the stand-in servers on free ports.
	/// </summary>
	public abstract class ProgramRun : IDisposable
	{
		protected static readonly string Root = FindRoot(AppContext.BaseDirectory);
		protected readonly string Dir = Directory.CreateTempSubdirectory("mexr").FullName;
		protected readonly Dictionary<string, string> Settings = new Dictionary<string, string>();
		protected string ConnectString;
		readonly List<Process> _servers = new List<Process>();

		protected string Export { get { return Path.Combine(Dir, "export"); } }
		protected string Remote { get { return Path.Combine(Dir, "ftp", "inbound"); } }

		protected ProgramRun()
		{
			Directory.CreateDirectory(Export);
			Settings["TellaNex.mexrFilePath"] = Export;
			UseSqlServerAt(1);
		}

		static string FindRoot(string dir)
		{
			// TrimEnd is needed because GetDirectoryName of a path ending in '/' returns that same
			// folder. A tree with no "stubs" folder reaches null and throws.
			return Directory.Exists(Path.Combine(dir, "stubs")) ? dir : FindRoot(Path.GetDirectoryName(dir.TrimEnd('/')));
		}

		// Copies the program and writes its App.config with this test's values, once per test.
		string Program()
		{
			// The same relative build path under src as this test's output under tests.
			string built = Path.Combine(Root, "src", Path.GetRelativePath(Path.Combine(Root, "tests"), AppContext.BaseDirectory));
			string bin = Path.Combine(Dir, "bin");
			// Only the first call copies and writes App.config. Settings changed after that call
			// are not seen by later runs in the same test.
			if (!Directory.Exists(bin))
			{
				foreach (string file in Directory.GetFiles(built, "*", SearchOption.AllDirectories))
				{
					string copy = Path.Combine(bin, Path.GetRelativePath(built, file));
					Directory.CreateDirectory(Path.GetDirectoryName(copy));
					File.Copy(file, copy);
				}
				XDocument config = XDocument.Load(Path.Combine(built, "MexrExtract.dll.config"));
				foreach (XElement add in config.Descendants("add"))
				{
					string key = (string)add.Attribute("key") ?? string.Empty;
					// Every connection string is replaced. Other entries change only when this
					// test set their key.
					if (add.Attribute("connectionString") != null) add.SetAttributeValue("connectionString", ConnectString);
					else if (Settings.ContainsKey(key)) add.SetAttributeValue("value", Settings[key]);
				}
				config.Save(Path.Combine(bin, "MexrExtract.dll.config"));
			}
			return Path.Combine(bin, "MexrExtract.dll");
		}

		protected Process Start(params string[] args)
		{
			ProcessStartInfo info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
			info.ArgumentList.Add(Program());
			foreach (string arg in args) info.ArgumentList.Add(arg);
			// The stubs folder goes first on PATH, so programs the tool starts by name resolve
			// there first.
			info.Environment["PATH"] = Path.Combine(Root, "stubs") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH");
			return Process.Start(info);
		}

		// The exit code as the program returns it, and its log.
		protected (int, string) Run(params string[] args)
		{
			using (Process process = Start(args))
			{
				// Stderr is read asynchronously while stdout is drained, so neither full pipe
				// blocks the child.
				var errors = process.StandardError.ReadToEndAsync();
				string log = process.StandardOutput.ReadToEnd() + errors.Result;
				process.WaitForExit();
				// On Unix only the low 8 bits of the exit status survive, so -1 arrives as 255.
				// The sbyte cast restores -1.
				return ((sbyte)process.ExitCode, log);
			}
		}

		protected static int FreePort()
		{
			TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			int port = ((IPEndPoint)listener.LocalEndpoint).Port;
			// The port is free only until another process binds it.
			listener.Stop();
			return port;
		}

		protected void UseSqlServerAt(int port)
		{
			ConnectString = string.Format("Data Source=127.0.0.1,{0};Initial Catalog=Store;User ID=mexr;Password=sql-secret", port);
		}

		// Starts a server with Debian's python3 and waits until it takes connections on the port.
		protected void Serve(int port, params string[] args)
		{
			Process server = Process.Start(new ProcessStartInfo("/usr/bin/python3", args) { RedirectStandardError = true });
			server.BeginErrorReadLine();
			_servers.Add(server);
			// Up to 100 × 100 ms = 10 s, then a TimeoutException naming the first argument.
			for (int i = 0; i < 100; i++)
			{
				try { new TcpClient("127.0.0.1", port).Dispose(); return; }
				catch (SocketException) { Thread.Sleep(100); }
			}
			throw new TimeoutException(args[0]);
		}

		// The SQL Server stand-in on a fresh database.
		protected void StartSqlServer()
		{
			int port = FreePort();
			Serve(port, Path.Combine(Root, "stubs", "tds.py"), port.ToString(), Path.Combine(Dir, "store.db"));
			UseSqlServerAt(port);
		}

		// The FTP server, python3-pyftpdlib, with the remote folder of App.config.
		protected void StartFtpServer()
		{
			int port = FreePort();
			Directory.CreateDirectory(Remote);
			// -w allows writes. The ftp folder is the FTP root, so Remote is its inbound
			// subfolder.
			Serve(port, "-m", "pyftpdlib", "-i", "127.0.0.1", "-p", port.ToString(), "-w", "-u", "mexr", "-P", "ftp-secret", "-d", Path.GetDirectoryName(Remote));
			Settings["TellaNex.mexrFtpPort"] = port.ToString();
			Settings["TellaNex.mexrFtpPassword"] = "ftp-secret";
		}

		protected void Sql(string text)
		{
			using (SqlConnection cn = new SqlConnection(ConnectString))
			{
				cn.Open();
				new SqlCommand(text, cn).ExecuteNonQuery();
			}
		}

		public void Dispose()
		{
			// Kill(true) also ends the server's child processes.
			foreach (Process server in _servers) server.Kill(true);
			Directory.Delete(Dir, true);
		}
	} //public abstract class ProgramRun : IDisposable
} //namespace CydeRex.Tests
