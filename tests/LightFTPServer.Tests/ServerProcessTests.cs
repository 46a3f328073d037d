/*
 * Starts the built server as a separate dotnet process, as a user would, in a fresh temp folder
 * holding its own config.xml. A log plugin path can be passed as a second argument. Stop kills the
 * process, collects its standard output and deletes the folder. Session performs one login and
 * QUIT on port 21, and the tests check the greeting, the console or plugin log, and the exit code
 * when the port is already taken.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace LightFTPServer.Tests
{
	// The built server started as a user starts it, on port 21; these run one after another.
	public class ServerProcessTests
	{
		private static Process Start (string logPlugin)
		{
			string workingDirectory = Directory.CreateTempSubdirectory ("lightftp").FullName;
			File.WriteAllText (Path.Combine (workingDirectory, "config.xml"), ServerFixture.Config (workingDirectory));

			ProcessStartInfo start = new ProcessStartInfo ("dotnet");
			start.ArgumentList.Add (Path.Combine (AppContext.BaseDirectory, "LightFTPServer.dll"));
			if (logPlugin != null)
				start.ArgumentList.Add (Path.Combine (AppContext.BaseDirectory, logPlugin));
			start.WorkingDirectory = workingDirectory;
			start.RedirectStandardOutput = true;
			return Process.Start (start);
		}

		private static string Stop (Process server)
		{
			// The whole process tree is killed if the server is still running, and the process is
			// waited on before its output is read to the end.
			if (!server.HasExited)
				server.Kill (true);
			server.WaitForExit ();
			string output = server.StandardOutput.ReadToEnd ();
			// The working directory recorded in StartInfo is the temp folder Start created.
			Directory.Delete (server.StartInfo.WorkingDirectory, true);
			server.Dispose ();
			return output;
		}

		private static string Session (string logPlugin, out string greeting)
		{
			Process server = Start (logPlugin);
			string output;

			try
			{
				using (FtpClient ftp = new FtpClient (Dns.GetHostName (), 21))
				{
					greeting = ftp.Greeting;
					Assert.Equal ("230 Logged in.", ftp.Login ("alice", "secret"));
					Assert.Equal ("221 Goodbye!", ftp.Send ("QUIT"));
				}
			}
			finally
			{
				// Stop runs in finally, so the process is killed and its folder deleted even when
				// an assertion fails.
				output = Stop (server);
			}

			return output;
		}

		[Fact]
		public void StartsOnPort21AndGreets ()
		{
			string output = Session (null, out string greeting);

			Assert.Matches ("^220 .* C# LightFTP Server ready\\.$", greeting);
			Assert.Contains ("Light FTP starting on port 21", output);
			// The console log writes each reply as the user name, a colon-separated field, then a
			// tab and the reply text.
			Assert.Matches ("alice:.*:\t230 Logged in\\.", output);
		}

		[Fact]
		public void LogPluginTakesThePlaceOfTheConsoleLog ()
		{
			string output = Session ("LightFTPServerLog.dll", out string greeting);

			Assert.Contains ("Connection accepted.", output);
			// With the plugin loaded, the console lines prefixed "alice:" are missing from
			// standard output, while "Connection accepted." still appears there.
			Assert.DoesNotContain ("alice:", output);
		}

		[Fact]
		public void ExitsWhenPort21IsTaken ()
		{
			TcpListener holder = new TcpListener (IPAddress.Any, 21);
			holder.Start ();

			try
			{
				Process server = Start (null);
				bool exited = server.WaitForExit (30000);
				// A server still running after 30 seconds gets -1, so the exit-code check fails
				// instead of hanging.
				int exitCode = exited ? server.ExitCode : -1;

				Assert.Contains ("Unable to attach to socket, it is currently in use", Stop (server));
				Assert.Equal (1, exitCode);
			}
			finally
			{
				holder.Stop ();
			}
		}
	}
}
