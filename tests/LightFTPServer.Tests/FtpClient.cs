using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace LightFTPServer.Tests
{
	// A plain FTP client for the tests: one reply line a command, data over PASV.
	public class FtpClient : IDisposable
	{
		public readonly TcpClient Control;
		public readonly string Greeting;
		private readonly StreamReader reader;

		public FtpClient (string host, int port)
		{
			// Retries while the server thread may not be listening yet; on the hundred-and-first
			// failure the filter no longer matches and the SocketException escapes.
			for (int tries = 0; Control == null; tries++)
			{
				try
				{
					Control = new TcpClient (host, port);
				}
				catch (SocketException) when (tries < 100)
				{
					Thread.Sleep (100);
				}
			}

			// Ten seconds, so a missing reply fails the test instead of hanging it.
			Control.ReceiveTimeout = 10000;
			reader = new StreamReader (Control.GetStream (), Encoding.ASCII);
			Greeting = Read ();
		}

		public string Read ()
		{
			return reader.ReadLine ();
		}

		public string Send (string command)
		{
			byte[] line = Encoding.ASCII.GetBytes (command + "\r\n");
			Control.GetStream ().Write (line, 0, line.Length);
			return Read ();
		}

		public string Login (string user, string password)
		{
			Send ("USER " + user);
			return Send ("PASS " + password);
		}

		// Sends a command over a passive data connection and returns what came back on it;
		// the reply that follows the transfer is left for Read.
		public byte[] Get (string command)
		{
			using (TcpClient data = Passive ())
			{
				Send (command);
				MemoryStream received = new MemoryStream ();
				// Reads until the server closes the data connection.
				data.GetStream ().CopyTo (received);
				return received.ToArray ();
			}
		}

		public string Put (string command, byte[] bytes)
		{
			using (TcpClient data = Passive ())
			{
				Send (command);
				data.GetStream ().Write (bytes, 0, bytes.Length);
				// Half-closing marks end of file, so the server can finish the upload and send its
				// reply.
				data.Client.Shutdown (SocketShutdown.Send);
				return Read ();
			}
		}

		private TcpClient Passive ()
		{
			string reply = Send ("PASV");
			string[] numbers = reply.Substring (reply.IndexOf ('(') + 1).TrimEnd (')').Split (',');
			TcpClient data = new TcpClient (string.Join (".", numbers, 0, 4), int.Parse (numbers[4]) * 256 + int.Parse (numbers[5]));
			data.ReceiveTimeout = 10000;
			return data;
		}

		public void Dispose ()
		{
			Control.Close ();
		}
	}
}
