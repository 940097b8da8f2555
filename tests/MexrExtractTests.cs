/*
 * Runs MexrExtract end to end as a separate process through ProgramRun: each test sets App.config
 * values in Settings, starts the SQL and FTP servers only when its path reaches them, then calls
 * Run and checks the exit code, the log text and the files left in Export, Export/Archive and
 * Remote. Tests without StartSqlServer keep the connection string that ProgramRun's constructor
 * points at port 1.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace CydeRex.Tests
{
	public class MexrExtractTests : ProgramRun
	{
		[Theory]
		[InlineData("")]
		[InlineData("-?")]
		[InlineData("-x 1")]
		public void Usage_IsLoggedWithoutMode(string args)
		{
			// With RemoveEmptyEntries, "" yields no arguments and "-x 1" yields two; no case
			// supplies -m, so each expects the usage text.
			var (code, log) = Run(args.Split(' ', StringSplitOptions.RemoveEmptyEntries));
			Assert.Equal(0, code);
			Assert.Contains("USAGE: MexrExtract -m <Mode>", log);
			Assert.Contains("0 = FULL <Mode>", log);
			Assert.Contains("1 = CHANGES <Mode>", log);
			// The usage text is exactly three lines; any further log line fails this count.
			Assert.Equal(3, log.Trim().Split('\n').Length);
		}

		[Fact]
		public void WholesaleStore_IsRefused()
		{
			Settings["Licensing.StoreType"] = "Wholesale";
			var (code, log) = Run("-m", "0");
			Assert.Equal(-1, code);
			Assert.Contains("MexrExtract program only works for SS or CS", log);
		}

		[Fact]
		public void MissingSetting_IsReported()
		{
			// Zero is also what Settings.Shared.StoreNumber returns for an empty or unparsable
			// value.
			Settings["Shared.StoreNumber"] = "0";
			var (code, log) = Run("-m", "0");
			Assert.Equal(-1, code);
			Assert.Contains("'Settings.Shared.StoreNumber' not defined.", log);
		}

		[Fact]
		public void SecondInstance_ExitsAtOnce()
		{
			// The first instance waits in its SQL login on a listener that never answers.
			TcpListener silent = new TcpListener(IPAddress.Loopback, 0);
			silent.Start();
			// The listener sits on port 0's assigned port and never accepts, so the first
			// instance's login hangs while it holds the mutex.
			UseSqlServerAt(((IPEndPoint)silent.LocalEndpoint).Port);
			using (Process first = Start("-m", "0"))
			{
				// Polls at most 200 times at 50 ms, about 10 s, until the first instance's
				// connection is pending, so its lock is taken before the second run starts.
				for (int i = 0; i < 200 && !silent.Pending(); i++) Thread.Sleep(50);
				var (code, log) = Run("-m", "0");
				Assert.Equal(-1, code);
				// An empty log shows the second instance exits before writing anything.
				Assert.Equal(string.Empty, log);
				Assert.False(first.HasExited);
				// Stopping the listener drops the pending connection, letting the first instance
				// fail its login and exit.
				silent.Stop();
				first.WaitForExit();
			}
		}

		void ClearChangedFlags()
		{
			// Zeroing Changed on all three source tables leaves mode 1 nothing to stage.
			foreach (string table in new[] { "CatClass", "Dept", "Item" }) Sql("UPDATE " + table + " SET Changed = 0");
		}

		[Fact]
		public void ChangesMode_WithNoChanges_SendsNothing()
		{
			StartSqlServer();
			ClearChangedFlags();
			var (code, log) = Run("-m", "1");
			Assert.Equal(0, code);
			Assert.Contains("Executing Spartan_Mexr_Extract_Wrapper 1", log);
			Assert.Contains("Staged 0 classes, 0 subclasses, 0 departments, 0 items and 0 costs (mode 1)", log);
			// Expects all five exported files to be empty, each named with store 0042 and a
			// six-digit stamp.
			Assert.Equal(5, Regex.Matches(log, @"0-byte file: \w+_0042_\d{6}\.txt skipped and deleted").Count);
			Assert.Contains("No change data exists", log);
			Assert.Contains("No files to archive.", log);
			Assert.Contains("No files to upload.", log);
			Assert.Empty(Directory.GetFiles(Export));
		}

		[Fact]
		public void FailingExport_StopsBeforeZip()
		{
			StartSqlServer();
			// Renaming RtnData breaks the export of the department table, which must stop the run
			// before the product file and any zip.
			Sql("ALTER TABLE Mexr_Dept_staging RENAME COLUMN RtnData TO Code");
			var (code, log) = Run("-m", "0");
			Assert.Equal(-1, code);
			Assert.Contains("ERROR ApplicationException: BCP Error. Verify commands.", log);
			Assert.DoesNotContain("Product_0042", log);
			Assert.Empty(Directory.GetFiles(Export, "*.zip"));
		}

		// A staging table's rows as bcp writes them in character mode with -t~.
		string StagedRows(string table)
		{
			StringBuilder rows = new StringBuilder();
			using (SqlConnection cn = new SqlConnection(ConnectString))
			{
				cn.Open();
				// Sorting by RtnData gives the row order the exported files are compared against.
				SqlDataReader reader = new SqlCommand("SELECT * FROM " + table + " ORDER BY RtnData", cn).ExecuteReader();
				object[] values = new object[reader.FieldCount];
				while (reader.Read()) rows.Append(string.Join("~", values.Take(reader.GetValues(values)))).Append("\r\n");
			}
			return rows.ToString();
		}

		[Fact]
		public void FullExtract_UploadsZipOfStagedRows()
		{
			StartSqlServer();
			StartFtpServer();
			var (code, log) = Run("-m", "0");
			Assert.Equal(0, code);
			Assert.Contains("Staged 2 classes, 2 subclasses, 2 departments, 3 items and 3 costs (mode 0)", log);
			// The bcp password shows only masked as -P****; the SQL password must not appear
			// anywhere.
			Assert.Contains("-P****", log);
			Assert.DoesNotContain("sql-secret", log);
			string zip = Assert.Single(Directory.GetFiles(Remote));
			// Ten digits after the store number form the zip's time stamp.
			Assert.Matches(@"/ProdData_0042_\d{10}\.zip$", zip);
			Assert.Equal(File.ReadAllBytes(zip), File.ReadAllBytes(Path.Combine(Export, "Archive", Path.GetFileName(zip))));
			Assert.Empty(Directory.GetFiles(Export));
			var tables = new Dictionary<string, string> { { "ProdGrpClass", "Mexr_CatClass30_staging" }, { "ProdGrpSubClass", "Mexr_CatClass50_staging" },
				{ "ProdGrpDept", "Mexr_Dept_staging" }, { "Product", "Mexr_Item_staging" }, { "Cost", "Mexr_Cost_staging" } };
			using (ZipArchive archive = ZipFile.OpenRead(zip))
			{
				Assert.Equal(5, archive.Entries.Count);
				foreach (ZipArchiveEntry entry in archive.Entries)
					Assert.Equal(StagedRows(tables[entry.Name.Split('_')[0]]), new StreamReader(entry.Open()).ReadToEnd());
			}
		}

		[Fact]
		public void TakenZipName_GetsSuffix_AndArchivedCopyIsKept()
		{
			StartSqlServer();
			StartFtpServer();
			Directory.CreateDirectory(Path.Combine(Export, "Archive"));
			// This minute's name and the next, in case the minute turns before the zip is written.
			foreach (DateTime time in new[] { DateTime.Now, DateTime.Now.AddMinutes(1) })
			{
				string name = string.Format("ProdData_0042_{0:MMddyyhhmm}.zip", time);
				File.WriteAllText(Path.Combine(Export, name), "earlier run");
				File.WriteAllText(Path.Combine(Export, "Archive", name), "archived");
				// An earlier ^A zip, already uploaded, left only its archived copy.
				File.WriteAllText(Path.Combine(Export, "Archive", name.Replace(".zip", "^A.zip")), "archived");
			}
			var (code, log) = Run("-m", "0");
			Assert.Equal(0, code);
			Assert.Contains("has already been archived", log);
			// With the plain and ^A names already taken, the run must upload a ^A^B zip identical
			// to its archived copy.
			Assert.Equal(File.ReadAllBytes(Assert.Single(Directory.GetFiles(Remote, "ProdData_0042_??????????^A^B.zip"))),
				File.ReadAllBytes(Assert.Single(Directory.GetFiles(Path.Combine(Export, "Archive"), "*^A^B.zip"))));
			// Every archived file written above must keep its content.
			foreach (string archived in Directory.GetFiles(Path.Combine(Export, "Archive"), "ProdData_0042_??????????*.zip").Where(f => !f.EndsWith("^B.zip")))
				Assert.Equal("archived", File.ReadAllText(archived));
		}

		[Theory]
		[InlineData("TellaNex.mexrFtpPassword", "wrong")]
		[InlineData("TellaNex.mexrFtpRemotePath", "/missing")]
		public void FtpFailure_IsLoggedAndZipStays(string key, string value)
		{
			StartSqlServer();
			StartFtpServer();
			Settings[key] = value;
			var (code, log) = Run("-m", "0");
			Assert.Equal(-1, code);
			// Covers a rejected login and a missing remote folder; the pattern accepts any
			// exception type starting with Ftp.
			Assert.Matches(@"ERROR Ftp\w*Exception", log);
			// The zip stays in Export and nothing reaches the server.
			Assert.Single(Directory.GetFiles(Export, "ProdData_0042_*.zip"));
			Assert.Empty(Directory.GetFiles(Remote));
		}
	} //public class MexrExtractTests : ProgramRun
} //namespace CydeRex.Tests
