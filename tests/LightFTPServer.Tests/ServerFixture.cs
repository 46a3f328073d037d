/*
 * Provides the shared test environment. RecordingLog captures the lines the server writes, and
 * ServerFixture writes config.xml with three users, picks a free port and runs a Listener on a
 * background thread. Tests use Connect or LoggedIn for control connections and Folder for per-test
 * subfolders; Dispose removes the whole home tree.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using LightFTPServerLogInterface;

namespace LightFTPServer.Tests
{
	// Keeps the lines the server logs, so that the tests can read them.
	public class RecordingLog : LogOutput
	{
		private readonly List<string> lines = new List<string> ();

		public bool WaitFor (string line)
		{
			// The check runs under the same lock WriteLine takes, and SpinUntil returns false once
			// 5000 ms pass without a match.
			return SpinWait.SpinUntil (() => { lock (lines) return lines.Contains (line); }, 5000);
		}

		public void WriteLogOutput (string uid, string logoutput)
		{
		}

		public void WriteLogOutput (string uid, byte[] streamoutput)
		{
		}

		public void WriteLine (string output)
		{
			lock (lines)
				lines.Add (output);
		}

		public void DebugWriteLine (string output)
		{
		}

		public void Flush ()
		{
		}

		public void Close ()
		{
		}
	}

	// One Listener on a free port, serving the users of a config.xml written into the working directory.
	public class ServerFixture : IDisposable
	{
		public readonly string Home;
		public readonly RecordingLog Log = new RecordingLog ();
		private readonly int port;

		public ServerFixture ()
		{
			// A Guid in "N" format (32 hex digits) gives each run a home folder of its own.
			Home = Path.Combine (Path.GetTempPath (), "lightftp" + Guid.NewGuid ().ToString ("N"));
			Directory.CreateDirectory (Home);
			// The relative path puts the file in the test process's current working directory.
			File.WriteAllText ("config.xml", Config (Home));

			// Binding to port 0 lets the OS choose a free port. The probe is then stopped so the
			// Listener can bind the same number.
			TcpListener probe = new TcpListener (IPAddress.Any, 0);
			probe.Start ();
			port = ((IPEndPoint) probe.LocalEndpoint).Port;
			probe.Stop ();

			Thread server = new Thread (new Listener (port, Log).StartListen);
			// A background thread does not keep the test process alive after the tests end.
			server.IsBackground = true;
			server.Start ();
		}

		public static string Config (string home)
		{
			// All three users share one home and password. bob adds restricthome, and carol is not
			// activated.
			return "<lightftpserver><ftpusers>"
				+ "<user><name>alice</name><password>secret</password><activated>true</activated><home>" + home + "</home></user>"
				+ "<user><name>bob</name><password>secret</password><activated>true</activated><home>" + home + "</home><restricthome>true</restricthome></user>"
				+ "<user><name>carol</name><password>secret</password><activated>false</activated><home>" + home + "</home></user>"
				+ "</ftpusers></lightftpserver>";
		}

		public FtpClient Connect ()
		{
			return new FtpClient (Dns.GetHostName (), port);
		}

		public FtpClient LoggedIn (string user, string folder)
		{
			FtpClient ftp = Connect ();
			// Both replies are read and discarded, so a failed login shows up only in a later
			// assertion.
			ftp.Login (user, "secret");
			ftp.Send ("CWD " + folder);
			return ftp;
		}

		public string Folder (string name)
		{
			return Directory.CreateDirectory (Path.Combine (Home, name)).FullName;
		}

		public void Dispose ()
		{
			Directory.Delete (Home, true);
		}
	}
}
