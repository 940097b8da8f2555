// Stand-in for edtFTPnet's EnterpriseDT.Net.Ftp client, which no registry serves: only the members
// MexrExtract calls, handed on to FluentFTP.
using FluentFTP;
using System;
using System.Net;

namespace EnterpriseDT.Net.Ftp
{
	public enum FTPConnectMode { PASV }

	public class FTPConnection : IDisposable
	{
		readonly FtpClient _client = new FtpClient();

		public string ServerAddress { get { return _client.Host; } set { _client.Host = value; } }
		public int ServerPort { get { return _client.Port; } set { _client.Port = value; } }
		public string UserName { get; set; }
		public string Password { get; set; }
		// PASV: the client opens the data connections.
		public FTPConnectMode ConnectMode { get; set; }

		public void Connect()
		{
			_client.Credentials = new NetworkCredential(UserName, Password);
			_client.Config.DataConnectionType = FtpDataConnectionType.PASV;
			_client.Connect();
		}

		public void ChangeWorkingDirectory(string dir)
		{
			_client.SetWorkingDirectory(dir);
		}

		public void UploadFile(string localPath, string remoteFile)
		{
			_client.UploadFile(localPath, remoteFile);
		}

		public void Dispose()
		{
			_client.Dispose();
		}
	} //public class FTPConnection : IDisposable
} //namespace EnterpriseDT.Net.Ftp
