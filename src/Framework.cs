using NLog;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Threading;

namespace CydeRex
{
	/// <summary>
	/// A console program's command line and its single-instance lock.
	/// </summary>
	public class ConsoleApp : IDisposable
	{
		readonly Mutex _mutex = new Mutex(false, "Global\\MexrExtract");
		bool _owned;

		public ConsoleApp(string[] args)
		{
			CommandLineParser = new CommandLineParser(args);
		}

		public CommandLineParser CommandLineParser { get; private set; }

		// Returns false at once while another instance holds the lock.
		public bool AcquireMutex()
		{
			_owned = _mutex.WaitOne(0);
			return _owned;
		}

		public void Dispose()
		{
			if (_owned) _mutex.ReleaseMutex();
			_mutex.Dispose();
		}
	} //public class ConsoleApp : IDisposable

	public class CommandLineParser
	{
		// Switches keyed without their leading '-'; a value is the argument that follows, unless
		// that is a switch itself.
		public readonly Dictionary<string, string> Params = new Dictionary<string, string>();

		public CommandLineParser(string[] args)
		{
			for (int i = 0; i < args.Length; i++)
			{
				if (!args[i].StartsWith("-")) continue;
				bool hasValue = i + 1 < args.Length && !args[i + 1].StartsWith("-");
				Params[args[i].Substring(1)] = hasValue ? args[++i] : string.Empty;
			}
		}
	} //public class CommandLineParser

	public enum StoreType { SS, CS, Wholesale }

	/// <summary>
	/// The program's settings, read from App.config's appSettings under "Group.name" keys; a
	/// missing value reads as empty or 0.
	/// </summary>
	public static class Settings
	{
		static string Get(string key)
		{
			return ConfigurationManager.AppSettings[key] ?? string.Empty;
		}

		public static class Licensing
		{
			public static StoreType StoreType { get { return (StoreType)Enum.Parse(typeof(StoreType), Get("Licensing.StoreType")); } }
		}

		public static class Shared
		{
			public static short StoreNumber { get { short n; short.TryParse(Get("Shared.StoreNumber"), out n); return n; } }
		}

		public static class TellaNex
		{
			public static string mexrFilePath { get { return Get("TellaNex.mexrFilePath"); } }
			public static string mexrFtpHost { get { return Get("TellaNex.mexrFtpHost"); } }
			public static string mexrFtpUser { get { return Get("TellaNex.mexrFtpUser"); } }
			public static string mexrFtpPassword { get { return Get("TellaNex.mexrFtpPassword"); } }
			public static string mexrFtpRemotePath { get { return Get("TellaNex.mexrFtpRemotePath"); } }
			public static int mexrFtpPort { get { int n; int.TryParse(Get("TellaNex.mexrFtpPort"), out n); return n; } }
		}
	} //public static class Settings

	public class App
	{
		public static readonly App Instance = new App();
		public readonly CTS.Data.DataConnection Connection = CTS.Data.DataController.DefaultConnection;
	}

	public static class ExceptionHandler
	{
		static readonly Logger _log = LogManager.GetCurrentClassLogger();

		public static void Handle(Exception ex)
		{
			_log.Error(ex, "{0}: {1}", ex.GetType().Name, ex.Message);
		}
	}
} //namespace CydeRex

namespace CTS.Data
{
	public static class DataController
	{
		public static readonly DataConnection DefaultConnection = new DataConnection();
	}

	// App.config's one connection string, in the form "Data Source=...;Initial Catalog=...;User ID=...;Password=...".
	public class DataConnection
	{
		public string ConnectString { get { return ConfigurationManager.ConnectionStrings["DefaultConnection"].ConnectionString; } }
		public string AppConnectString { get { return ConnectString; } }
	}
} //namespace CTS.Data
