/*
 * Drives a running FTP server end to end over real sockets through FtpClient. xUnit builds one
 * ServerFixture for the whole class, so every test shares one server, one home folder and one
 * RecordingLog. Each test opens its own control connections, usually logged in and moved with CWD
 * into a subfolder that Folder creates, so files from different tests never meet. Replies are
 * checked by exact text or by their three-digit code. Get returns only the data-connection bytes,
 * which is why a transfer is followed by a Read that checks the closing 226 or 550.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using Xunit;

namespace LightFTPServer.Tests
{
	public class FtpServerTests : IClassFixture<ServerFixture>
	{
		private readonly ServerFixture server;

		public FtpServerTests (ServerFixture server)
		{
			this.server = server;
		}

		[Fact]
		public void LoginChecksPasswordAndActivationAndStartsAtHome ()
		{
			using (FtpClient ftp = server.Connect ())
			{
				// A wrong password and the inactive user carol (activated false in the config)
				// both get 530. Only two failures come before the good login, since the
				// three-failure test below shows a third would close the connection.
				Assert.Equal ("530 Login incorrect", ftp.Login ("alice", "wrong"));
				// WaitFor polls the recorded log for up to five seconds, because the server may
				// write the line after the reply has been sent.
				Assert.True (server.Log.WaitFor ("SECURITY:login incorrect:username=alice"));
				Assert.Equal ("530 Login incorrect", ftp.Login ("carol", "secret"));
				Assert.Equal ("230 Logged in.", ftp.Login ("alice", "secret"));
				// PWD right after login reports the configured home exactly as written in
				// config.xml.
				Assert.Equal ("257 \"" + server.Home + "\" is cwd.", ftp.Send ("PWD"));
			}
		}

		[Fact]
		public void AnswersSystNoopTypeAndRefusesUnknownCommands ()
		{
			using (FtpClient ftp = server.LoggedIn ("alice", server.Home))
			{
				Assert.StartsWith ("215 ", ftp.Send ("SYST"));
				Assert.StartsWith ("200 ", ftp.Send ("NOOP"));
				Assert.Equal ("200 Type set to IMAGE", ftp.Send ("TYPE I"));
				Assert.Equal ("200 Type set to ASCII", ftp.Send ("TYPE A"));
				// The unknown verb is echoed back inside the 502 reply.
				Assert.Equal ("502 XYZ not implemented.", ftp.Send ("XYZ"));
			}
		}

		[Fact]
		public void CwdAndCdupMoveWithinTheRestrictedHome ()
		{
			string home = server.Home;
			Directory.CreateDirectory (server.Folder ("nav") + "/sub");
			// Named as home plus a suffix, for example /tmp/lightftpABC and
			// /tmp/lightftpABCsibling, so it shares home's text prefix while lying outside it. The
			// finally block deletes it because the fixture's Dispose only removes Home.
			Directory.CreateDirectory (home + "sibling");

			try
			{
				// bob has restricthome set, so these steps check the limits a restricted user
				// gets.
				using (FtpClient ftp = server.LoggedIn ("bob", home))
				{
					// Relative, absolute, .. and CDUP moves inside home all succeed and report the
					// full resulting path.
					Assert.Equal ("250 \"" + home + "/nav\" is new cwd.", ftp.Send ("CWD nav"));
					Assert.Equal ("250 \"" + home + "/nav/sub\" is new cwd.", ftp.Send ("CWD " + home + "/nav/sub"));
					Assert.Equal ("250 \"" + home + "/nav\" is new cwd.", ftp.Send ("CWD .."));
					Assert.Equal ("250 \"" + home + "\" is new cwd.", ftp.Send ("CDUP"));
					// CDUP at home itself is refused.
					Assert.StartsWith ("550 ", ftp.Send ("CDUP"));
					Assert.StartsWith ("550 ", ftp.Send ("CWD " + Path.GetDirectoryName (home)));
					// A bare string-prefix check would accept this path; the restriction has to
					// reject it.
					Assert.StartsWith ("550 ", ftp.Send ("CWD " + home + "sibling"));
					// MKD outside home answers 521, and the check after the session confirms
					// nothing was created.
					Assert.StartsWith ("521 ", ftp.Send ("MKD " + home + "sibling/made"));
					Assert.StartsWith ("550 ", ftp.Send ("CWD missing"));
					ftp.Send ("CWD nav");
					// For restricted bob, "/" leads back to home, while unrestricted alice below
					// stays at the real root.
					Assert.Equal ("250 \"" + home + "\" is new cwd.", ftp.Send ("CWD /"));
				}

				using (FtpClient ftp = server.LoggedIn ("alice", home))
					Assert.Equal ("250 \"/\" is new cwd.", ftp.Send ("CWD /"));

				Assert.False (Directory.Exists (home + "sibling/made"));
			}
			finally
			{
				Directory.Delete (home + "sibling", true);
			}
		}

		[Fact]
		public void ListAndNlstSendALineForEachFolderAndFile ()
		{
			string folder = server.Folder ("list");
			Directory.CreateDirectory (folder + "/sub");
			File.WriteAllText (folder + "/file.txt", "12345");
			// Fixing the creation time makes the date in the listing predictable: "Jan 02 15:04"
			// in the pattern below.
			File.SetCreationTime (folder + "/file.txt", new DateTime (2020, 1, 2, 15, 4, 0));

			using (FtpClient ftp = server.LoggedIn ("alice", folder))
			{
				foreach (string command in new string[] { "LIST", "NLST" })
				{
					// Splitting on CRLF and dropping empty entries removes the blank string left
					// after the final line ending.
					string[] lines = Encoding.ASCII.GetString (ftp.Get (command)).Split ("\r\n", System.StringSplitOptions.RemoveEmptyEntries);
					Assert.StartsWith ("226 ", ftp.Read ());
					// LIST and NLST both give the same long format, with the folder first and then
					// the file; 5 is the length of "12345".
					Assert.Equal (2, lines.Length);
					Assert.Matches ("^drwxrwxrwx .* sub$", lines[0]);
					Assert.Matches ("^-rwxrwxrwx 1 nobody nobody 5 Jan 02 15:04 file\\.txt$", lines[1]);
				}
			}
		}

		[Fact]
		public void RetrSendsBytesInImageTypeAndTextInAsciiType ()
		{
			string folder = server.Folder ("retr");
			// The bytes include 13, 10, 128 and 255, so any line-ending change or 7-bit text
			// conversion would alter them.
			byte[] bytes = { 0, 1, 2, 255, 13, 10, 128 };
			File.WriteAllBytes (folder + "/file.bin", bytes);
			File.WriteAllText (folder + "/file.txt", "line one\r\nline two\r\n");

			using (FtpClient ftp = server.LoggedIn ("alice", folder))
			{
				ftp.Send ("TYPE I");
				Assert.Equal (bytes, ftp.Get ("RETR file.bin"));
				Assert.StartsWith ("226 ", ftp.Read ());
				ftp.Send ("TYPE A");
				// Text with CRLF endings comes back unchanged in ASCII type, here fetched by
				// absolute path.
				Assert.Equal ("line one\r\nline two\r\n", Encoding.ASCII.GetString (ftp.Get ("RETR " + folder + "/file.txt")));
				Assert.StartsWith ("226 ", ftp.Read ());
				// For a missing file, the data connection closes with no bytes and the reply after
				// it is 550.
				Assert.Empty (ftp.Get ("RETR missing.txt"));
				Assert.StartsWith ("550 ", ftp.Read ());
			}
		}

		[Fact]
		public void StorWritesToTheCurrentFolderOrTheAbsolutePath ()
		{
			string folder = server.Folder ("stor");
			string other = server.Folder ("storabsolute");
			byte[] bytes = { 0, 255, 13, 10, 7 };

			using (FtpClient ftp = server.LoggedIn ("alice", folder))
			{
				ftp.Send ("TYPE I");
				Assert.StartsWith ("226 ", ftp.Put ("STOR up.bin", bytes));
				Assert.Equal (bytes, File.ReadAllBytes (folder + "/up.bin"));
				Assert.StartsWith ("226 ", ftp.Put ("STOR " + other + "/up.bin", bytes));
				Assert.Equal (bytes, File.ReadAllBytes (other + "/up.bin"));
			}
		}

		[Fact]
		public void DataCommandsWithoutADataConnectionFailAndKeepTheFile ()
		{
			string folder = server.Folder ("nodata");
			File.WriteAllText (folder + "/file.txt", "kept");

			using (FtpClient ftp = server.LoggedIn ("alice", folder))
			{
				// Sending directly, without Passive, leaves no data connection: the server answers
				// 150 first, then 425 for LIST and 550 for STOR.
				Assert.StartsWith ("150 ", ftp.Send ("LIST"));
				Assert.StartsWith ("425 ", ftp.Read ());
				Assert.StartsWith ("150 ", ftp.Send ("STOR file.txt"));
				Assert.StartsWith ("550 ", ftp.Read ());
				// NOOP shows the session is still usable after the failed transfers.
				Assert.StartsWith ("200 ", ftp.Send ("NOOP"));
			}

			// The failed STOR must not have truncated or replaced the existing file.
			Assert.Equal ("kept", File.ReadAllText (folder + "/file.txt"));
		}

		[Fact]
		public void DeleRemovesAFile ()
		{
			string folder = server.Folder ("dele");
			File.WriteAllText (folder + "/file.txt", "x");
			// "x..y" contains ".." without being a parent reference, so DELE must accept it like
			// any name.
			File.WriteAllText (folder + "/x..y", "x");

			using (FtpClient ftp = server.LoggedIn ("alice", folder))
			{
				Assert.Equal ("250 Deleted.", ftp.Send ("DELE file.txt"));
				Assert.Equal ("250 Deleted.", ftp.Send ("DELE x..y"));
			}

			Assert.False (File.Exists (folder + "/file.txt"));
			Assert.False (File.Exists (folder + "/x..y"));
		}

		[Fact]
		public void MkdCreatesAndRmdRemovesAFolder ()
		{
			string folder = server.Folder ("mkd");

			using (FtpClient ftp = server.LoggedIn ("alice", folder))
			{
				Assert.StartsWith ("257 ", ftp.Send ("MKD made"));
				Assert.True (Directory.Exists (folder + "/made"));
				Assert.Equal ("250 Deleted.", ftp.Send ("RMD made"));
				Assert.False (Directory.Exists (folder + "/made"));
			}
		}

		[Fact]
		public void QuitClosesTheSessionAndTheServerGoesOn ()
		{
			using (FtpClient ftp = server.LoggedIn ("alice", server.Home))
			{
				Assert.StartsWith ("550 ", ftp.Send ("CWD quitting"));
				Assert.Equal ("221 Goodbye!", ftp.Send ("QUIT"));
			}

			// The log line confirms the server finished the session before the next connection is
			// made.
			Assert.True (server.Log.WaitFor ("Connection closed."));

			using (FtpClient ftp = server.LoggedIn ("alice", server.Home))
			{
				// NOOP is sent without CRLF and followed by a half-close. The server still answers
				// 221, so end of stream ends the session as QUIT does.
				ftp.Control.GetStream ().Write (Encoding.ASCII.GetBytes ("NOOP"));
				ftp.Control.Client.Shutdown (SocketShutdown.Send);
				Assert.Equal ("221 Goodbye!", ftp.Read ());
			}

			using (FtpClient ftp = server.Connect ())
				Assert.Equal ("230 Logged in.", ftp.Login ("alice", "secret"));
		}

		[Fact]
		public void ThreeFailedLoginsCloseTheConnectionAndTheServerGoesOn ()
		{
			using (FtpClient ftp = server.Connect ())
			{
				for (int i = 0; i < 3; i++)
					Assert.Equal ("530 Login incorrect", ftp.Login ("alice", "wrong"));

				// ReadLine returns null because the server closed the control connection after the
				// third failure.
				Assert.Null (ftp.Read ());
			}

			using (FtpClient ftp = server.Connect ())
				Assert.Equal ("230 Logged in.", ftp.Login ("alice", "secret"));
		}

		[Fact]
		public void PortAfterAPassiveTransferSendsOverTheClientsDataPort ()
		{
			string folder = server.Folder ("active");
			File.WriteAllText (folder + "/file.txt", "active");

			using (FtpClient ftp = server.LoggedIn ("alice", folder))
			{
				// A passive transfer comes first, so the PORT command below has to replace the
				// passive mode.
				ftp.Get ("LIST");
				Assert.StartsWith ("226 ", ftp.Read ());

				// Mapped to IPv4 because PORT carries exactly four address numbers. The listener
				// takes port 0 so the OS picks a free one.
				IPAddress address = ((IPEndPoint) ftp.Control.Client.LocalEndPoint).Address.MapToIPv4 ();
				TcpListener dataPort = new TcpListener (address, 0);
				dataPort.Start ();
				int port = ((IPEndPoint) dataPort.LocalEndpoint).Port;

				try
				{
					// PORT with too few numbers is refused.
					Assert.StartsWith ("550 ", ftp.Send ("PORT 1,2,3"));
					Assert.StartsWith ("550 ", ftp.Send ("PORT 10,1,2,3," + (port / 256) + "," + (port % 256)));
					// The port goes as high and low bytes: 50000 gives 195 and 80, since
					// 195*256+80 is 50000.
					Assert.StartsWith ("200 ", ftp.Send ("PORT " + address.ToString ().Replace ('.', ',') + "," + (port / 256) + "," + (port % 256)));
					// RETR answers 150, then the server connects out to the listener and sends the
					// file.
					Assert.StartsWith ("150 ", ftp.Send ("RETR file.txt"));

					using (TcpClient data = dataPort.AcceptTcpClient ())
						Assert.Equal ("active", new StreamReader (data.GetStream ()).ReadToEnd ());

					Assert.StartsWith ("226 ", ftp.Read ());
				}
				finally
				{
					dataPort.Stop ();
				}
			}
		}

		[Fact]
		public void PasvGivesEachRequestAPortOfItsOwnAndStartsOverAfterTheLast ()
		{
			FtpClient[] clients = { server.LoggedIn ("alice", server.Home), server.LoggedIn ("alice", server.Home) };
			List<string>[] replies = { new List<string> (), new List<string> () };

			Thread[] sessions = new Thread[2];
			for (int i = 0; i < 2; i++)
			{
				FtpClient ftp = clients[i];
				List<string> sent = replies[i];
				// Each session sends 100 PASV commands at the same time as the other.
				sessions[i] = new Thread (() => { for (int n = 0; n < 100; n++) sent.Add (ftp.Send ("PASV")); });
				sessions[i].Start ();
			}

			foreach (Thread session in sessions)
				session.Join ();

			// 200 distinct replies mean no two of the 200 requests, across both sessions, were
			// given the same port.
			Assert.Equal (200, new HashSet<string> (replies[0].Concat (replies[1])).Count);

			// Reflection sets the private static passivePort, which both sessions share, to 65535.
			// The next PASV must still succeed, which shows the counter starts over after the last
			// port.
			typeof (FTPServerControl).GetField ("passivePort", BindingFlags.NonPublic | BindingFlags.Static).SetValue (null, 65535);
			Assert.StartsWith ("227 ", clients[0].Send ("PASV"));

			foreach (FtpClient ftp in clients)
				ftp.Dispose ();
		}
	}
}
