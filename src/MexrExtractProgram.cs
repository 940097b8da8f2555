/*
 * Exports store product data to a remote FTP server as a zip. A stored procedure fills staging
 * tables, then bcp.exe writes each table to a tilde-delimited text file in the configured folder.
 * The text files are packed into one zip and deleted, and the zip is copied to an Archive
 * subfolder. Every zip in the folder is then uploaded and deleted locally. Because each step works
 * from whatever files are in the folder, files left behind by a failed run are picked up by the
 * next one.
 */
using ICSharpCode.SharpZipLib.Checksum;
using ICSharpCode.SharpZipLib.Zip;
using NLog;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using EnterpriseDT.Net.Ftp;
using CTS.Data;


namespace CydeRex 
{
	class MexrExtractProgram 
	{
		static readonly Logger _log = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Holds the raw -m value; only "1" selects the changes mode, and any other value runs the
        /// full export.
        /// </summary>
        static string _mode = string.Empty;

		/// <summary>
		/// Returns 0 after printing usage or after a completed run, and -1 if the mutex is not
		/// acquired, if the store is wholesale, or if any step throws.
		/// </summary>
		static int Main(string[] args) 
		{
			try 
			{
				using (ConsoleApp app = new ConsoleApp(args)) 
				{

                    // If the mutex cannot be acquired, the program exits with -1 before reading
                    // any arguments or settings.
                    if (!app.AcquireMutex()) return (-1);

                    // Usage is written at Debug level and returns 0, so a missing -m is not
                    // reported as a failure.
                    if (app.CommandLineParser.Params.Count == 0 || app.CommandLineParser.Params.ContainsKey("?") || !app.CommandLineParser.Params.ContainsKey("m"))
                    {
                        _log.Debug("USAGE: MexrExtract -m <Mode>");
                        _log.Debug("       0 = FULL <Mode>");
                        _log.Debug("       1 = CHANGES <Mode>");
                        return 0;
                    }
                    else
                    {
                        if(Settings.Licensing.StoreType == StoreType.Wholesale)
                        {
                            _log.Error("MexrExtract program only works for SS or CS");
                            return (-1);
                        }
                        else
                        {
                            _mode = app.CommandLineParser.Params["m"];
                            DoWork();                        
                            return 0;
                        }
                    }

				} //using (ConsoleApp app = new ConsoleApp(args))
			} 
			catch (Exception ex) 
			{
				// Any exception from settings validation, SQL, bcp, zipping or FTP ends here, so a
				// failure stops all later steps of DoWork.
				ExceptionHandler.Handle(ex);
				return (-1);
			}

		} //static int Main(string[] args) 

		/// <summary>
		/// The order matters: validation runs before the staging tables are touched, and archiving
		/// must come before uploading because the upload deletes each local zip once it is sent.
		/// </summary>
		static void DoWork() 
		{
            // runtime setting validation
            ValidateRequiredSettings();

            // call proc to populate staging tables
            FillMexrExportTables();

            // load path from settings
            string _destPath = Settings.TellaNex.mexrFilePath;
            // Later steps build paths by plain concatenation, so the directory must end with the
            // platform's directory separator.
            if (!_destPath.EndsWith(Path.DirectorySeparatorChar)) _destPath = String.Format("{0}{1}", _destPath, Path.DirectorySeparatorChar);


            // build bcp agrguments
            List<string> bcpArguments = BuildBCPArguments(DataController.DefaultConnection.ConnectString, _destPath);

            // execute 
            BcpMexrExportTablesToTextFiles(bcpArguments);

            // zip files
            ZipTextFiles(_destPath);

            // move zips to archive
            ArchiveZipFiles(_destPath);

            // send zips over FTP to MEXR
            UploadZipFiles(_destPath);

        } //static void DoWork() 

        /// <summary>
        /// Runs the wrapper procedure on the application connection, passing the mode as a bit:
        /// true for "1" (changes), false otherwise.
        /// </summary>
        private static void FillMexrExportTables()
        {
			using (SqlConnection cn = new SqlConnection(App.Instance.Connection.AppConnectString)) 
			{
				cn.Open();
                // The handler is attached before the command runs, so PRINT and other low-severity
                // messages from the procedure reach the log. Higher-severity errors normally
                // surface as a SqlException from ExecuteNonQuery.
                cn.InfoMessage += cn_InfoMessage;
				
				SqlCommand cmd = new SqlCommand("Spartan_Mexr_Extract_Wrapper", cn);
				// A timeout of 0 lets the procedure run as long as it needs.
				cmd.CommandTimeout = 0;
				cmd.Parameters.Add("@mode", SqlDbType.Bit);
                bool isChangedItems = _mode == "1";  
                cmd.Parameters["@mode"].Value = isChangedItems;
				cmd.CommandType = CommandType.StoredProcedure;
				_log.Info("Executing {0} {1}", cmd.CommandText, _mode);
				cmd.ExecuteNonQuery();
                _log.Info("Staging tables ready for extraction");
			}
        }

        /// <summary>
        /// Runs bcp once per argument string, in list order, waiting for each to finish. A nonzero
        /// exit code throws, so the remaining tables are not exported. Text files already written
        /// stay in the folder and are zipped by a later run.
        /// </summary>
        private static void BcpMexrExportTablesToTextFiles(List<string> args) 
		{
			ProcessStartInfo info = new ProcessStartInfo();
			Process process = new Process();

			foreach(string arg in args) 
			{
				
				info.FileName = "bcp.exe";
                    info.Arguments = arg;
                info.WindowStyle = ProcessWindowStyle.Maximized;
                info.UseShellExecute = false;
                process.StartInfo = info;
                process.EnableRaisingEvents = true;

                // execute
                _log.Info(String.Format("Running 'BCP {0}'", Regex.Replace(arg, @"(?<=\s)-P\S*", "-P****")));
                process.Start();
                process.WaitForExit();

				// validate
                if (process.ExitCode != 0)
                {
                    throw new ApplicationException("BCP Error. Verify commands.");
                }

                // Releases the exited bcp, so that the same Process object may take the next StartInfo.
                process.Close();

            }
		}

		/// <summary>
		/// Gathers every .txt file in the export folder, including leftovers from earlier runs,
		/// into a single zip at the highest SharpZipLib level, 9.
		/// </summary>
		private static void ZipTextFiles(string path)
		{
			List<string> filesToZip = GetFilesToProcess(path, "*.txt");

			if(filesToZip.Count == 0) 
			{
				_log.Info("No files to zip.");
			} 
			else 
			{
                _log.Info(String.Format("{0:n0} file(s) to zip in {1}.",filesToZip.Count, path));
                WriteZipFile(filesToZip, path, 9);
            }
									
		}
	
		private static void WriteZipFile(List<string> filesToZip, string path, int compression)
		{
			// The name carries the store number padded to four digits and the time to the minute
			// in 12-hour form without AM/PM, so two runs in the same minute, or twelve hours
			// apart, produce the same name and fall into the suffix loop below, also once the
			// earlier zip is uploaded and only its copy in Archive is left.
			string zipFileName = string.Format("{0}ProdData_{1}_{2:MMddyyhhmm}.zip", path, Settings.Shared.StoreNumber.ToString().PadLeft(4,'0'), DateTime.Now);
			
			_log.Info(string.Format("Compressing files to '{0}'", zipFileName));

			// A clash is checked both in the export folder and in Archive, since an uploaded zip
			// survives only as its archived copy.
			if(File.Exists(zipFileName) || File.Exists(Path.Combine(path, "Archive", Path.GetFileName(zipFileName))))
			{
				bool fileExists = true;
				// Each pass builds the new name from the previous candidate, so suffixes pile up:
				// the first clash gives "...^A.zip", and if that also exists the next try is
				// "...^A^B.zip".
				char i = 'A';

				do
				{
					FileInfo fi = new FileInfo(zipFileName);
					string fn = String.Format("{0}^{1}{2}", Path.GetFileNameWithoutExtension(fi.Name), i, fi.Extension);
					zipFileName = Path.Combine(fi.DirectoryName, fn);
					fileExists = File.Exists(zipFileName) || File.Exists(Path.Combine(path, "Archive", fn));
					i++;
				} while (fileExists == true);
			} 

			FileInfo zipFile = new FileInfo(zipFileName);

			if(!Directory.Exists(zipFile.Directory.FullName))
				throw new DirectoryNotFoundException(zipFile.Directory.FullName);
			
			
            Crc32 crc32 = new Crc32();
			using ZipOutputStream oZipStream = new ZipOutputStream(File.Create(zipFileName)); // Zip output stream
			oZipStream.SetLevel(compression);
			
			for(int ii=0;ii<filesToZip.Count;ii++) 
			{
				ZipEntry oZipEntry = new ZipEntry(Path.GetFileName(filesToZip[ii]));
				oZipEntry.DateTime = DateTime.Now;

                FileInfo detectTextFile = new FileInfo(filesToZip[ii]);
				// An empty text file gets no entry and is deleted outright.
				if(detectTextFile.Length == 0)
				{
					_log.Info(String.Format("0-byte file: {0} skipped and deleted", oZipEntry.Name));
					File.Delete(filesToZip[ii]);
				}
				else
				{
					using (FileStream fs = File.OpenRead(filesToZip[ii])) 
					{
						// The whole file is read into memory so that its size and CRC can be set
						// on the entry before PutNextEntry writes the entry header.
						byte[] buffer = new byte[fs.Length];
						fs.Read(buffer, 0, buffer.Length);
						oZipEntry.Size = fs.Length;
					
						fs.Close();
					
						crc32.Reset();
						crc32.Update(buffer);
						oZipEntry.Crc = crc32.Value;
						oZipStream.PutNextEntry(oZipEntry);
		
						oZipStream.Write(buffer, 0, buffer.Length);
					}	
					// Each text file is deleted as soon as its bytes are written, so a later
					// failure loses the source text, and the content survives only in the
					// unfinished zip.
					File.Delete(filesToZip[ii]);
				}
			}

			// Finish and Close must run before the length check below so the zip on disk has its
			// final size.
			oZipStream.Finish();
			oZipStream.Close();

            // delete small zips... it is likely that the text file is only a hard return
            FileInfo zipFileInfo = new FileInfo(zipFileName);
            // An archive with no entries consists of only its 22-byte end record, so a run in
            // which every text file was empty also falls under this limit and leaves no zip.
            if (zipFileInfo.Length < 25)
            {
                _log.Info(String.Format("No change data exists in '{0}'", zipFileInfo.Name));
                File.Delete(zipFileName);
            }
        } //private static void WriteZipFile(List<string> filesToZip, string path, int compression)

		/// <summary>
		/// Copies rather than moves: the originals stay behind for UploadZipFiles, which deletes
		/// them after sending.
		/// </summary>
		private static void ArchiveZipFiles(string path) 
		{
			// Plain concatenation works because DoWork has already ensured the path ends with a
			// separator.
			string archivePath = string.Format("{0}Archive", path);

            // double-check existe of Archive folder
			if(!Directory.Exists(archivePath)) 
				Directory.CreateDirectory(archivePath);

			List<string> filesToArchive = GetFilesToProcess(path, "*.zip");

			if(filesToArchive.Count == 0) 
			{
				_log.Info("No files to archive.");
			} 
			else
			{
				foreach(string zipFile in filesToArchive) 
				{
					string archiveFile = Path.Combine(archivePath, Path.GetFileName(zipFile));
					
					// A zip left over from a failed upload was already copied on its earlier run,
					// so it is skipped here and only sent again.
					if(File.Exists(archiveFile)) 
					{
						_log.Info(string.Format("File '{0}' has already been archived to {1}.", 
							Path.GetFileName(zipFile), archiveFile));
					} 
					else 
					{
						_log.Info("copy {0} to {1}", zipFile, archiveFile);
						File.Copy(zipFile, archiveFile);
					}
				}
			}
		}

		private static void UploadZipFiles(string path)
		{
            string ftpHost = Settings.TellaNex.mexrFtpHost;
            string ftpUser = Settings.TellaNex.mexrFtpUser;
            string ftpPassword = Settings.TellaNex.mexrFtpPassword;
            string ftpRemotePath = Settings.TellaNex.mexrFtpRemotePath;
            int ftpPort = Settings.TellaNex.mexrFtpPort;

            // GetFiles does not search subfolders, so the copies in Archive are never uploaded
            // again.
            List<string> filesToUpload = GetFilesToProcess(path, "*.zip");

			if(filesToUpload.Count == 0)
			{
				_log.Info("No files to upload.");
				return;
			} else {
				_log.Info(string.Format("{0:n0} file(s) to upload from {1}.", filesToUpload.Count, path));
			}

			using(FTPConnection ftp = new FTPConnection()) 
			{
				ftp.ServerAddress = ftpHost;
				ftp.ServerPort = ftpPort;
				ftp.UserName = ftpUser;
				ftp.Password = ftpPassword;
				// Passive mode has the client open the data connection to the server.
				ftp.ConnectMode = FTPConnectMode.PASV;
			
				_log.Info(string.Format("Login to {0}...", ftp.ServerAddress));
				ftp.Connect();
				// After the remote folder is set, each file is stored under its bare local name.
				ftp.ChangeWorkingDirectory(ftpRemotePath);

				foreach(string filename in filesToUpload) 
				{
					FileInfo fileinfo = new FileInfo(filename);
					_log.Info(string.Format("Upload {0}", fileinfo.Name));

					ftp.UploadFile(fileinfo.FullName, fileinfo.Name);
					// The local zip is deleted only after UploadFile returns. If an upload throws,
					// that file and any after it stay in the folder for a later run.
					File.Delete(filename);
				}
			}
		} //private static void UploadZipFiles(string path)

		/// <summary>
		/// Fails fast, before any database work, when a required setting is missing. A store number
		/// or port of 0 counts as not defined, and the export folder must already exist.
		/// </summary>
		private static void ValidateRequiredSettings()
		{
			// store number
			short num = Settings.Shared.StoreNumber;
			if (num == 0) throw new ArgumentException("'Settings.Shared.StoreNumber' not defined.");
			
			// path (with validation of existance)
			string _destPath = Settings.TellaNex.mexrFilePath;
			if (string.IsNullOrEmpty(_destPath)) throw new ArgumentException("'Settings.TellaNex.mexrFilePath' not defined.");
			if (!Directory.Exists(_destPath))throw new ArgumentException("'Settings.TellaNex.mexrFilePath' directory does not exist.");

            // ftp host
            string ftpHost = Settings.TellaNex.mexrFtpHost;
			if (string.IsNullOrEmpty(ftpHost))throw new ArgumentException("'Settings.TellaNex.mexrFtpHost' not defined.");

            // ftp username
            string ftpUsername = Settings.TellaNex.mexrFtpUser;
			if (string.IsNullOrEmpty(ftpUsername))throw new ArgumentException("'Settings.TellaNex.mexrFtpUser' not defined.");

            // ftp password
            string ftpPassword = Settings.TellaNex.mexrFtpPassword;
			if (string.IsNullOrEmpty(ftpPassword))throw new ArgumentException("'Settings.TellaNex.mexrFtpPassword' not defined.");

            // ftp remote path
            string ftpRemotePath = Settings.TellaNex.mexrFtpRemotePath;
			if (string.IsNullOrEmpty(ftpRemotePath))throw new ArgumentException("'Settings.TellaNex.mexrFtpRemotePath' not defined.");

            // port
            int ftpPort = Settings.TellaNex.mexrFtpPort;
			if (ftpPort == 0)throw new ArgumentException("'Settings.TellaNex.mexrFtpPort' not defined.");

        } //private static void ValidateRequiredSettings()


		/// <summary>
		/// Returns the folder's top-level matches, sorted with the default string comparer, so
		/// zipping and uploading follow name order. A missing folder throws ArgumentException
		/// rather than returning an empty list.
		/// </summary>
		private static List<string> GetFilesToProcess(string path, string fileSpec)
		{
			if(!Directory.Exists(path))
				throw new ArgumentException(String.Format("Invalid Path: '{0}'", path));
			
			string[] allFiles = Directory.GetFiles(path, fileSpec);
			List<string> retFiles = new List<string>();
			for(int ii=0;ii<allFiles.Length;ii++) 
			{
				retFiles.Add(Path.Combine(path,allFiles[ii]));
			}
			retFiles.Sort();
			return retFiles;
        } //private static List<string> GetFilesToProcess(string path, string fileSpec)

        /// <summary>
        /// Splits the bcp connection string on ';' and looks up server, database, user and password
        /// by exact key. A key spelled differently, such as "Server" for "Data Source", throws
        /// KeyNotFoundException.
        /// </summary>
        private static List<string> BuildBCPArguments(string connectString, string path) 
		{
            // connection string
            string[] args = connectString.Split(';', StringSplitOptions.RemoveEmptyEntries);
			
			Dictionary<string, string> d = new Dictionary<string, string>();
			for (int i = 0; i < args.Length; i++)
			{
				// Each connection-string pair is split on its first '=', so a value may hold '=';
				// a repeated key makes Add throw.
				d.Add(args[i].Split('=')[0], args[i].Split('=', 2)[1]);
			}

			string sourceServer = d["Data Source"];
			string sourceDatabase = d["Initial Catalog"];
			string username = d["User ID"];
			string password = d["Password"];
            
            
            short storeNum = Settings.Shared.StoreNumber;
            // Store 12 becomes "0012", matching the zip name.
            string formattedStoreNumber = storeNum.ToString().PadLeft(4, '0');
            // A single timestamp is used for all five files, so they share the same month-day-year
            // stamp even if the run crosses midnight.
            DateTime fileStampDate = DateTime.Now;

            List<string> arguments = new List<string>();

            // build releaase the support_ text files
            string classGrp = 
                string.Format("\"SELECT * FROM {0}..Mexr_CatClass30_staging ORDER BY RtnData\" QUERYOUT {1}ProdGrpClass_{7}_{3:MMddyy}.txt -c -t~ -U{4} -P{5} -S{6}",
                sourceDatabase, path, storeNum, fileStampDate, username, password, sourceServer, formattedStoreNumber);
            string classSubGrp = 
                string.Format("\"SELECT * FROM {0}..Mexr_CatClass50_staging ORDER BY RtnData\" QUERYOUT {1}ProdGrpSubClass_{7}_{3:MMddyy}.txt -c -t~ -U{4} -P{5} -S{6}",
                sourceDatabase, path, storeNum, fileStampDate, username, password, sourceServer, formattedStoreNumber);
            string dept =
                 string.Format("\"SELECT * FROM {0}..Mexr_Dept_staging ORDER BY RtnData\" QUERYOUT {1}ProdGrpDept_{7}_{3:MMddyy}.txt -c -t~ -U{4} -P{5} -S{6}",
                sourceDatabase, path, storeNum, fileStampDate, username, password, sourceServer, formattedStoreNumber);
            string item =
                 string.Format("\"SELECT * FROM {0}..Mexr_Item_staging ORDER BY RtnData\" QUERYOUT {1}Product_{7}_{3:MMddyy}.txt -c -t~ -U{4} -P{5} -S{6}",
                sourceDatabase, path, storeNum, fileStampDate, username, password, sourceServer, formattedStoreNumber);
            string cost =
                 string.Format("\"SELECT * FROM {0}..Mexr_Cost_staging ORDER BY RtnData\" QUERYOUT {1}Cost_{7}_{3:MMddyy}.txt -c -t~ -U{4} -P{5} -S{6}",
                sourceDatabase, path, storeNum, fileStampDate, username, password, sourceServer, formattedStoreNumber);
         
            // This order is the export order in BcpMexrExportTablesToTextFiles, so a bcp failure
            // on item leaves the three group files written and cost not exported.
            arguments.Add(classGrp);
            arguments.Add(classSubGrp);
            arguments.Add(dept);
            arguments.Add(item);
            arguments.Add(cost);

            return arguments;
        } //private static List<string> BuildBCPArguments(string connectString, string path) 

		/// <summary>
		/// Severity class 0 is logged at Info with only the message text, because the format uses
		/// only {4}. Any other class is logged at Error with class, number, state and source.
		/// </summary>
		private static void cn_InfoMessage(object sender, SqlInfoMessageEventArgs e) 
		{
			if (e.Errors.Count > 0) 
			{
				foreach (SqlError err in e.Errors) 
				{
					if (err.Class == 0) // Not an error
						_log.Info(string.Format("{4}", err.Class, err.Number, err.State, err.Source, err.Message));
					else
						_log.Error(string.Format("{4} (Class:{0} Number:{1}, State:{2}, Source:{3})", err.Class, err.Number, err.State, err.Source, err.Message));
				}
			}
		}
        
	} //class MexrExtractProgram 
	
} //namespace CydeRex
