using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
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
			var (code, log) = Run(args.Split(' ', StringSplitOptions.RemoveEmptyEntries));
			Assert.Equal(0, code);
			Assert.Contains("USAGE: MexrExtract -m <Mode>", log);
			Assert.Contains("0 = FULL <Mode>", log);
			Assert.Contains("1 = CHANGES <Mode>", log);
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
			UseSqlServerAt(((IPEndPoint)silent.LocalEndpoint).Port);
			using (Process first = Start("-m", "0"))
			{
				for (int i = 0; i < 200 && !silent.Pending(); i++) Thread.Sleep(50);
				var (code, log) = Run("-m", "0");
				Assert.Equal(-1, code);
				Assert.Equal(string.Empty, log);
				Assert.False(first.HasExited);
				silent.Stop();
				first.WaitForExit();
			}
		}

		void ClearChangedFlags()
		{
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
			Assert.Equal(5, Regex.Matches(log, @"0-byte file: \w+_0042_\d{6}\.txt skipped and deleted").Count);
			Assert.Contains("No change data exists", log);
			Assert.Contains("No files to archive.", log);
			Assert.Contains("No files to upload.", log);
			Assert.Empty(Directory.GetFiles(Export));
		}

		[Fact]
		public void FailingStagingQuery_IsLoggedAndOtherTablesGoOn()
		{
			StartSqlServer();
			ClearChangedFlags();
			Sql("ALTER TABLE Mexr_Dept_staging RENAME COLUMN RtnData TO Code");
			var (code, log) = Run("-m", "1");
			Assert.Equal(0, code);
			Assert.Single(Regex.Matches(log, "BCP Error. Verify commands."));
			Assert.Contains("4 file(s) to zip", log);
			Assert.DoesNotContain("ProdGrpDept_0042", log.Substring(log.IndexOf("to zip")));
		}
	} //public class MexrExtractTests : ProgramRun
} //namespace CydeRex.Tests
