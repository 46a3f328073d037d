/*
 * Starts the server: Main picks a logger, then StartListen accepts connections on port 21 and runs
 * each in an FTPServerControl session on its own thread. A path in the first argument is loaded as
 * an assembly and its first type implementing LogOutput is created; without an argument, without
 * such a type or on any load error, ConsoleLog is used. The single logger is shared by every
 * session thread.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Collections;
using LightFTPServerLogInterface;
using System.Reflection;


namespace LightFTPServer
{
	internal class Listener
	{
		protected TcpListener serverListener;
		protected int port;
		private ArrayList clients;

		private LogOutput logOutput;

		public Listener (int port, LogOutput logAssembly)
		{
			this.port = port;
			logOutput = logAssembly;

			clients = new ArrayList (); 
		}

		public void StartListen()
		{
			try
			{
				// Start Listener and listen for connections
              	      	serverListener = new TcpListener (Dns.GetHostByName (Dns.GetHostName ()).AddressList[0], port);	

				// The listener is bound to the first address DNS returns for the local host name,
				// not to every interface.
				serverListener.Start ();
				logOutput.WriteLine ("Light FTP starting on port " + port.ToString());

				while (true)
				{
					TcpClient socket = serverListener.AcceptTcpClient();
					Console.WriteLine ("Connection accepted.");

					FTPServerControl controlInstance = new FTPServerControl (socket, logOutput);

					Thread newClient = new Thread (new ThreadStart (controlInstance.StartProcessing));

					newClient.Start();
					clients.Add (newClient);
				}
			}
              		#pragma warning disable 168
			catch(System.Net.Sockets.SocketException e)
              		#pragma warning restore 168
			{
				logOutput.DebugWriteLine (e.Message);
				logOutput.WriteLine ("Unable to attach to socket, it is currently in use");
				// A SocketException, such as the port being in use, ends the whole process with
				// exit code 1.
				Environment.Exit (1);

			}
			catch(Exception e)
			{
        				System.Diagnostics.Debug.WriteLine (e.Message);
        				// Other exceptions either wait five seconds and call StartListen again or
        				// log and stop, depending on listenCounter.
        				if (listenCounter > 4)
        				{
        					logOutput.WriteLine ("Unable to listen to incomming connections, trying again...");
						Thread.Sleep (5000);
						StartListen ();
					}
					else
						logOutput.WriteLine ("Unable to listen. Stopping.");
			}
		}


		private static int listenCounter = 0;

		[STAThread]
		private static void Main (string[] args)
		{
			LogOutput logoutputModule = null;
			//DLL loading logic goes here

			string argument = "";

			if (args.Length > 0)
				argument = args[0];

			if (argument != null && argument.Length > 0)
			{
				Assembly loggingAssembly;

				try
				{
					loggingAssembly = Assembly.LoadFrom (argument);

					foreach (Type objectType in loggingAssembly.GetTypes())
					{
						// Matching is by the interface's full name, and the loop stops at the
						// first match.
						if (objectType.GetInterface ("LightFTPServerLogInterface.LogOutput") != null)
						{
							logoutputModule = (LogOutput) Activator.CreateInstance (objectType);
							break;
						}
					}

					if (logoutputModule == null)
						logoutputModule = new ConsoleLog ();
				}
				catch (Exception)
				{
					logoutputModule = new ConsoleLog ();
				}
			}
			else
				logoutputModule = new ConsoleLog ();

			Listener listener = new Listener(21, logoutputModule);
			listener.StartListen (); 
		}
	}
}
