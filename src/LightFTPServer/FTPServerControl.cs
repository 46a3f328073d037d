/*
 * Runs one FTP control session over an accepted TcpClient: it greets, allows three login attempts,
 * then reads command lines and dispatches them until QUIT, an empty line or a lost connection.
 * Session state set by CWD, TYPE, PORT and PASV (current directory, transfer type, active
 * endpoint, passive listener) is read by later transfers. LIST, NLST, RETR and STOR open their
 * data connection through GetClientConnection, passive after PASV and active after PORT. Paths use
 * / and become platform paths only at file-system calls.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Reflection;
using LightFTPServerLogInterface;

namespace LightFTPServer
{
	public class FTPServerControl
	{
		public enum FtpType {	Ascii, 
				     	Binary, 
				     	Image };

		public FTPServerControl (TcpClient client, LogOutput loggingAssembly)
		{
			this.client = client;
			logOutput = loggingAssembly;
		}

		/// <summary>
		/// Target of active-mode data connections, set only by a PORT whose address equals the
		/// control connection's peer.
		/// </summary>
		private string clientIP;
		private int clientPort;
		private string currentDirectory = "";
		private FtpType type;
		private TcpClient client = null;

		private bool passive = false;
		/// <summary>
		/// Static, so shared by all sessions; Interlocked keeps concurrent PASV commands from
		/// taking the same number, and the first port tried is 3501.
		/// </summary>
		private static int passivePort = 3500;
		private TcpListener passiveSocket; //for passive connection

		/// <summary>
		/// Null until a login succeeds; control-line logging in ReadControl and WriteControl starts
		/// only once it is set.
		/// </summary>
		private Authentication clientAuthenticationToken;
		private LogOutput logOutput;

		/// <summary>
		/// Expects a USER line then a PASS line, each recognised by its keyword anywhere in the
		/// upper-cased line, and answers 530 on any failure, including a home directory that
		/// ChangeDirectory rejects, since that call is what sets currentDirectory.
		/// </summary>
		public bool UserLoginAndAuthentication ()
		{
			string controlString;
			controlString = ReadControl();

			if ( controlString.ToUpper().IndexOf ("USER") < 0)
			{
				WriteControl ("530 Login incorrect");
				return false;
			}
			else
			{
				// Takes the text after the first space: for "USER ftp1", IndexOf gives 4 and
				// Substring(5, 9 - 4 - 1) returns "ftp1"; a line with no space yields the whole
				// line.
				string username = controlString.Substring (controlString.IndexOf (" ") + 1, controlString.Length - controlString.IndexOf (" ") - 1);
				WriteControl ("331 User " + username + " okay, need password.");

				controlString = ReadControl();
				if (controlString.ToUpper().IndexOf ("PASS") < 0)
				{
					WriteControl ("530 Login incorrect");
					return false;
				}
				else
				{
					string password = controlString.Substring (controlString.IndexOf (" ")+1, controlString.Length - controlString.IndexOf (" ") - 1);

					clientAuthenticationToken = Authentication.Authenticate (username, password);

					if (clientAuthenticationToken == null)
					{
						WriteControl("530 Login incorrect");
						logOutput.WriteLine ("SECURITY:login incorrect:username=" + username);
						return false;
					}
					else if (!ChangeDirectory (clientAuthenticationToken.HomeDirectory))
					{
						WriteControl("530 Unable to change to specified home directory");
						logOutput.WriteLine ("SECURITY:login incorrect:username=" + username);
						return false;
					}
					else
					{
						WriteControl ("230 Logged in.");
						return true;
					}
				}
			}
		}

		public void StartProcessing ()
		{
			//Do not require control connection negotiation
			//Message exchanged according to RFC 959
			// SYST, PORT, TYPE, LIST, PASV, RETR, STOR

			string controlString;
			string serverIP = Dns.GetHostByName (Dns.GetHostName ()).AddressList[0].ToString ();
			string ftpReady = "220 " + serverIP + " C# LightFTP Server ready.";

			WriteControl (ftpReady);

			// Each failed login costs one attempt; after the third failure the counter reaches 0
			// and the session ends without a goodbye.
			int passwordFail = 3; //3 attempts per connection to authenticate
			while (passwordFail > 0 && !UserLoginAndAuthentication())
			{
				passwordFail--;
			}

			if (passwordFail <= 0)
			{
				QuitAndKillThread (false);
				return;
			}

			controlString = ReadControl();
			// The loop ends on a line that begins with QUIT or on an empty line, which ReadControl
			// returns at end of stream and on errors.
			while (controlString.ToUpper().IndexOf("QUIT") != 0 && controlString.Length != 0)
			{
				string command, parameters;
				if (controlString.IndexOf(" ") > 0)
				{
					command = controlString.Substring (0, controlString.IndexOf(" ")).ToUpper();
					parameters = controlString.Substring (controlString.IndexOf(" ")+1);
				}
				else
				{
					command = controlString.ToUpper();
					parameters = null;
				}

				switch (command)
				{

					case "SYST":

						WriteControl ("215 Windows_NT");
						break;

					case "PWD":

						WriteControl("257 \"" + currentDirectory + "\" is cwd.");
						break;

					case "NOOP":

						WriteControl("200 NOOP okay.");
						break;

					case "PORT":

						// The argument has the form h1,h2,h3,h4,p1,p2, so fewer than six
						// comma-separated fields is refused.
						string [] temp = controlString.Split (',');

						if (temp.Length < 6)
						{
							WriteControl ("550 Invalid arguments.");
							break;
						}

						string ip = controlString.Substring (controlString.IndexOf(" ") + 1, controlString.Length - controlString.IndexOf(" ") - 1);

						// Commas become dots so the helpers can split on them: "PORT
						// h1,h2,h3,h4,19,137" leaves "h1.h2.h3.h4.19.137", whose address is the
						// first four fields and whose port is 19 * 256 + 137 = 5001.
						ip = ip.Replace (',', '.');

						// Data connections may only go to the same address as the control
						// connection's peer.
						if (PortParseIP (ip) != ((IPEndPoint) client.Client.RemoteEndPoint).Address.ToString ())
						{
							WriteControl ("550 Invalid arguments.");
							break;
						}

						clientIP = PortParseIP (ip);
						clientPort = PortParsePort (ip);
						// PORT switches back to active mode even after an earlier PASV.
						passive = false;

						WriteControl ("200 Port command okay. " + clientIP + ":" + clientPort.ToString()); 

						break;

					case "TYPE":

						// The whole line is searched for A, then B, then I, with Binary as
						// fallback: "TYPE I" has no A or B and sets Image.
						if (controlString.IndexOf("A") > 0)
							type = FtpType.Ascii;
						else if (controlString.IndexOf ("B") > 0)
							type = FtpType.Binary;
						else if (controlString.IndexOf ("I") > 0)
							type = FtpType.Image;
						else
							type = FtpType.Binary;
							
						WriteControl ("200 Type set to " + GetDataType()); 
						
						break;


					case "LIST":

						if (ListDirectory (clientIP, clientPort, currentDirectory.Replace ('/', Path.DirectorySeparatorChar)))
							WriteControl ("226 Listing completed."); 
						else
							WriteControl ("425 Can't open data connection.");
						break;

					case "NLST":

						if (ListDirectory (clientIP, clientPort, currentDirectory.Replace ('/', Path.DirectorySeparatorChar)))
							WriteControl ("226 Name list completed."); 
						else
							WriteControl ("425 Can't open data connection.");
						break;

					case "PASV":

						bool successfulAttach = false;
						int port = 0;

						// Tries ports until a listener starts; past 65535, CompareExchange resets
						// the counter to 3500 unless another session moved it, and the
						// out-of-range port fails to bind, so the loop retries.
						while (!successfulAttach)
						{
							try
							{
								port = Interlocked.Increment (ref passivePort);
								if (port > IPEndPoint.MaxPort)
									Interlocked.CompareExchange (ref passivePort, 3500, port);
								passiveSocket = new TcpListener (Dns.GetHostByName (Dns.GetHostName ()).AddressList[0], port);
								passive = true;
								passiveSocket.Start ();
								successfulAttach = true;
							}
						#pragma warning disable 168
							catch (Exception e)
						#pragma warning restore 168
							{
								logOutput.DebugWriteLine (e.Message);
								logOutput.WriteLine ("Could not attach passive socket to port \"" + port);
								successfulAttach = false;
								// A failed bind advances the shared counter once more, so after a
								// failure on 3501 the next try is 3503.
								Interlocked.Increment (ref passivePort);
							}
						}

						WriteControl ("227 Entering Passive Mode (" + GetPasvConnectionString (Dns.GetHostByName (Dns.GetHostName ()).AddressList[0].ToString (),port) + ")"); 
						break;

					case "CWD":
						if (parameters != null && ChangeDirectoryCwd (parameters))
						{
							WriteControl ("250 \"" + currentDirectory + "\" is new cwd.");
						}
						else
							WriteControl ("550 No such directory");
						break;

					case "CDUP":

						// CDUP cuts the last /segment: "/srv/ftp" gives "/srv", and "/srv" gives
						// an empty string that ChangeDirectory treats as "/".
						if (ChangeDirectory (currentDirectory.Substring (0, currentDirectory.LastIndexOf ("/"))))
						{
							WriteControl ("250 \"" + currentDirectory + "\" is new cwd.");
						}
						else
							WriteControl ("550 No such directory");
							
						break;

					case "RETR":

						// RETR and STOR use the type from the last TYPE command, Ascii if none
						// came.
						if (RetrieveFile (parameters, type))
							WriteControl ("226 Transfer completed.");
						else
							WriteControl ("550 No such file or directory");
							
						break;

					case "STOR":

						if (UploadFile (parameters, type))
							WriteControl ("226 Transfer completed.");
						else
							WriteControl ("550 No such directory");
							
						break;

					case "DELE":

						if (parameters != null && DeleteFile (parameters))
							WriteControl ("250 Deleted.");
						else
							WriteControl ("550 No such file or directory");
							
						break;

					case "RMD":

						if (parameters != null && DeleteDirectory (parameters))
							WriteControl ("250 Deleted.");
						else
							WriteControl ("550 No such file or directory");

						break;

					case "MKD":

						if (parameters != null && CreateDirectory (parameters))
							WriteControl ("257 \"" + parameters + "\" directory created.");
						else
							WriteControl ("521 A file by that pathname already exists");
							
						break;

					default:
						WriteControl ("502 " + command + " not implemented.");
						logOutput.DebugWriteLine ("502 command not implemented: " + command);
						break;
				}

				controlString = ReadControl();
				
				if (controlString == null)
					controlString = "";
			}

			QuitAndKillThread (true);	
			return;
		}


		/// <summary>
		/// Ends the session: closes the control connection if its socket, read by reflection from
		/// TcpClient's non-public _clientSocket field, is still connected, sending 221 first when
		/// writeGoodbye is true; then stops any passive listener and closes the logger, which is
		/// the instance every session shares.
		/// </summary>
		private void QuitAndKillThread (bool writeGoodbye)
		{
			if (client != null)
			{


				if (writeGoodbye)
				{
					
					Type type = client.GetType();
					FieldInfo field = type.GetField("_clientSocket", BindingFlags.Instance | BindingFlags.NonPublic);
					Socket socket = (System.Net.Sockets.Socket)field.GetValue(client);

					if(socket.Connected)
					{
						WriteControl ("221 Goodbye!");
		      			client.Close ();
					}
				}
			}

			if (client != null && !writeGoodbye)
			{
				Type type = client.GetType();
				FieldInfo field = type.GetField("_clientSocket", BindingFlags.Instance | BindingFlags.NonPublic);
				Socket socket = (Socket)field.GetValue(client);
				if(socket.Connected)
					client.Close();			
			}

			//following code throws null exception if exiting before passive connection
			//is initiated - workaround, check to see if not null!!
			try
			{
				if(passiveSocket != null)
					passiveSocket.Stop ();

	        		logOutput.WriteLine ("Connection closed.");
				logOutput.Close();
			}
		#pragma warning disable 168
			catch (Exception e)
		#pragma warning restore 168
			{
				logOutput.DebugWriteLine (e.Message);
				logOutput.WriteLine ("An exception occured.");
				logOutput.WriteLine ("Client details:");
				logOutput.WriteLine (" username: " + clientAuthenticationToken.Username);
	                	logOutput.WriteLine (" currentDirectory: " + currentDirectory);
			}
		}

		/* File system commands */

		private bool CreateDirectory (string directory)
		{
			// Names containing / are treated as absolute paths and, like any name with .., must
			// pass AllowAccessToDirectory; a plain name is joined to currentDirectory.
			if (directory.IndexOf ("/") >= 0 || directory.IndexOf ("..") >= 0)
				if (!AllowAccessToDirectory (directory))
					return false;

		  	try
		  	{
				if (directory.IndexOf ("/") >= 0)
				{
		  			// Directory.CreateDirectory also creates missing parents and succeeds when the
		  			// directory already exists.
		  			Directory.CreateDirectory (directory.Replace ('/', Path.DirectorySeparatorChar));
		  			return true;
		  		}
		  	else
		  		{

		  			string dir = currentDirectory + "/" + directory;
		  			Directory.CreateDirectory (dir.Replace ('/', Path.DirectorySeparatorChar));
		  			return true;
		  		}
	        		}
        		#pragma warning disable 168
	  		catch (Exception e)
	        		#pragma warning restore 168
	  		{
        			logOutput.WriteLine (e.Message);
	        		logOutput.DebugWriteLine ("CreateDirectory failed on directory \"" + directory);
	        		return false;
	  		}
		             }

        		/// <summary>
        		/// Uses the same path rules as CreateDirectory. An absolute path is deleted
        		/// recursively with its contents; a plain name is deleted non-recursively, so a
        		/// non-empty directory makes Directory.Delete throw and the method return false.
        		/// </summary>
        		private bool DeleteDirectory (string directory)
		{
			if (directory.IndexOf ("/") >= 0 || directory.IndexOf ("..") >= 0)
				if (!AllowAccessToDirectory (directory))
					return false;

		  	try
		  	{
				if (directory.IndexOf ("/") >= 0)
				{
		  			Directory.Delete (directory.Replace ('/', Path.DirectorySeparatorChar), true);
		  			return true;
		  		}
		  		else
				{
		  			string dir = currentDirectory + "/" + directory;
  					Directory.Delete (dir.Replace ('/', Path.DirectorySeparatorChar));
		  			return true;
		  		}
	        		}
        		#pragma warning disable 168
	  		catch (Exception e)
        			#pragma warning restore 168
	  		{
	        		logOutput.DebugWriteLine (e.Message);
	        		return false;
	  		}
		}

		/// <summary>
		/// Only the directory part up to and including the last / is checked: for "/srv/ftp/a.txt"
		/// that is "/srv/ftp/".
		/// </summary>
		private bool DeleteFile (string file)
		{
			if (file.IndexOf ("/") >= 0 || file.IndexOf ("..") >= 0)
			if (!AllowAccessToDirectory (file.Substring (0, file.LastIndexOf ("/") + 1)))
					return false;
		  	try
		  	{
				if (file.IndexOf ("/") >= 0)
				{
		  			File.Delete (file.Replace ('/', Path.DirectorySeparatorChar));
		  			return true;
		  		}
		  		else
			  	{
			  		string currentfile = currentDirectory + "/" + file;
			  		currentfile = currentfile.Replace ('/',Path.DirectorySeparatorChar);
   					File.Delete (currentfile);
		  			return true;
		  		}
	        		}
        		#pragma warning disable 168
	  		catch (Exception e)
        		#pragma warning restore 168
	  		{
	        		logOutput.DebugWriteLine (e.Message);
	        		return false;
	  		}
		}

		/// <summary>
		/// Opens the data connection first, which sends 150, then resolves and checks the target
		/// path and receives until the client closes its side.
		/// </summary>
		private bool UploadFile (string file, FtpType fileType)
		{
			Socket data = GetClientConnection ();

			if (data == null)
				return false;

		  	try
		  	{
				// A name without / must be a plain file name, one Path.GetFileName leaves
				// unchanged; it is then joined to currentDirectory, so "a.txt" in "/srv/ftp"
				// becomes "/srv/ftp/a.txt".
				if (file.IndexOf ("/") < 0 && file != Path.GetFileName (file))
					return false;

				if (file.IndexOf ("/") < 0)
					file = currentDirectory + "/" + file;

				// The directory before the last / must pass AllowAccessToDirectory; for
				// "/srv/ftp/a.txt" that is "/srv/ftp".
				if (!AllowAccessToDirectory (file.Substring (0, file.LastIndexOf ("/"))))
					return false;
			  	
		  		file = file.Replace ('/', Path.DirectorySeparatorChar);

		  		if (fileType == FtpType.Binary || fileType == FtpType.Image)
		  		{
			  		// Binary and Image write the received bytes unchanged, replacing any existing
			  		// file, in chunks of up to 32768 bytes.
			  		BinaryWriter output = new BinaryWriter (new StreamWriter (file, false).BaseStream);
			  		byte [] buffer = new byte[32768];
			  		int count;
				
			  		while ((count = data.Receive (buffer)) > 0)
					output.Write (buffer, 0, count);

			  		output.Close ();
			  		data.Shutdown (SocketShutdown.Both);
			  		data.Close ();
					return true;
				}

				// Ascii decodes each chunk with Encoding.ASCII, turning bytes above 127 into '?',
				// and writes through a StreamWriter, which encodes as UTF-8 by default.
				StreamWriter outputText = new StreamWriter (file, false);
				byte [] textBuffer = new byte[32768];
				int textCount;

				while ((textCount = data.Receive (textBuffer)) > 0)
			  		outputText.Write (Encoding.ASCII.GetChars (textBuffer, 0, textCount));
				
				outputText.Close ();
				data.Shutdown (SocketShutdown.Both);
				data.Close ();
				return true;
			}
        		#pragma warning disable 168
			catch (Exception e)
        		#pragma warning restore 168
	  		{
	        		logOutput.DebugWriteLine (e.Message);
	        		logOutput.WriteLine ("UploadFile failed on file \"" + file);
	        		return false;
	  		}
		}

		/// <summary>
		/// Opens the data connection first, replying 150, then builds the path: a name with / is
		/// used as absolute once its directory passes AllowAccessToDirectory, and a plain name is
		/// joined to currentDirectory, so with / as separator "/" and "a.txt" give "/a.txt" while
		/// "/srv" gives "/srv/a.txt".
		/// </summary>
		private bool RetrieveFile (string file, FtpType fileType)
		{
			Socket data = GetClientConnection ();

			try
		  	{
				string fileToSend;

				if (file.IndexOf ("/") >= 0)
				{
					if (!AllowAccessToDirectory (file.Substring (0, file.LastIndexOf ("/"))))
						return false;
						
					fileToSend = file.Replace ('/', Path.DirectorySeparatorChar);
				}
				else if (file != Path.GetFileName (file))
					return false;
				else if (currentDirectory[currentDirectory.Length - 1] == '/')
					fileToSend = currentDirectory.Replace ('/', Path.DirectorySeparatorChar) + file;
				else
					fileToSend = currentDirectory.Replace('/',Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar + file;

				if (File.Exists (fileToSend))
				{
					if (fileType == FtpType.Binary || fileType == FtpType.Image)
					{
						BinaryReader input = new BinaryReader (new StreamReader (fileToSend).BaseStream);
			  			byte [] buffer = new byte[32768];
			  			int count;

		  				while ((count = input.Read (buffer, 0, 16384)) > 0)
							data.Send (buffer, count, 0);

						input.Close ();
					}
					else
					{
						StreamReader inputText = new StreamReader (fileToSend);
			  			char [] bufferText = new char[32768];
			  			int countText;

		  				while ((countText = inputText.Read (bufferText, 0, 16384)) > 0)
							data.Send (Encoding.ASCII.GetBytes (bufferText), countText, 0);

						inputText.Close ();
					}

					data.Shutdown (SocketShutdown.Both);
					data.Close ();
					return true;
				}
				else
				{
					// A missing file closes the data connection without sending anything, and the
					// caller replies 550.
					data.Close ();
					return false;
				}
			}
        		#pragma warning disable 168
			catch (Exception e)
        		#pragma warning restore 168
			{
				logOutput.DebugWriteLine (e.Message);
				return false;
			}
		}

		/* File Security/Checking */

		private bool AllowAccessToDirectory (string directory)
		{
			if (directory.LastIndexOf ("..") >= 1)
        			return false;

        		string pathToCheck = directory;

	        		// Under restriction the path must start with the home directory text and
	        		// continue only at a / boundary: with home "/srv/ftp", "/srv/ftp/x" passes and
	        		// "/srv/ftpx" fails.
	        		if (clientAuthenticationToken.RestrictHomeDirectory)
	        		{
	        			if (pathToCheck.Length < clientAuthenticationToken.HomeDirectory.Length)
	        				return false;

				string beginningPath = pathToCheck.Substring (0, clientAuthenticationToken.HomeDirectory.Length);
				if (beginningPath != clientAuthenticationToken.HomeDirectory)
					return false;

				if (pathToCheck.Length > beginningPath.Length && pathToCheck[beginningPath.Length] != '/' && !beginningPath.EndsWith ("/"))
					return false;

        		}

        		return true;
		}

		private bool ChangeDirectory (string absoluteDirectory)
		{
			// Takes an absolute slash path, as used for the login home and CDUP; an empty path
			// means the root.
			if (absoluteDirectory.Length == 0)
				absoluteDirectory = "/";

			// Restricted users can't climb above home this way: with home "/srv/ftp", CDUP's
			// target "/srv" is shorter than the home and is refused.
			if (clientAuthenticationToken.RestrictHomeDirectory)
			{
			        if (absoluteDirectory.Length < clientAuthenticationToken.HomeDirectory.Length)
				        	return false;
			
			        string beginningPath = absoluteDirectory.Substring (0, clientAuthenticationToken.HomeDirectory.Length);
			        
				if (beginningPath != clientAuthenticationToken.HomeDirectory)
				        return false;
			}

			try
			{
				DirectoryInfo directory = new DirectoryInfo (absoluteDirectory.Replace ('/', Path.DirectorySeparatorChar));
				if (directory.Exists)
				{
					currentDirectory = absoluteDirectory;
					return true;
				}

				return false;
			}
        		#pragma warning disable 168
			catch (Exception e)
        		#pragma warning restore 168
			{
				logOutput.DebugWriteLine (e.Message);
				return false;
			}
		}

		private bool ChangeDirectoryCwd (string directory)
		{
			// check for path traversal commands
			if (directory.LastIndexOf ("..") >= 1)
				return false;

			// The argument's form picks the target: "/" alone means home if restricted, else root;
			// a path with / is used minus one trailing /; a leading ".." means the parent;
			// anything else is appended to currentDirectory.
			string pathToChangeTo;

			if (directory.Length == 1 && directory[0] == '/')
			{
			
				if (clientAuthenticationToken.RestrictHomeDirectory)
					pathToChangeTo = clientAuthenticationToken.HomeDirectory;
				else
					pathToChangeTo = "/";
			}
			else if (directory.IndexOf ("/") >= 0)
			{
				if (directory[directory.Length-1] == '/' && directory.Length > 1)
					directory = directory.Substring (0, directory.Length-1);
				
				pathToChangeTo = directory;
				}
			else if (directory.Length >= 2 && directory[0] == '.' && directory[1] == '.' && currentDirectory.Length > 1)
			{
				// For "/srv/ftp" the parent is "/srv"; for "/srv" the result is empty and becomes
				// "/" below.
				pathToChangeTo = currentDirectory.Substring (0, currentDirectory.LastIndexOf ("/"));		
			}
			else
			{
				pathToChangeTo = currentDirectory;
				pathToChangeTo = pathToChangeTo + "/" + directory;
			}

			if (pathToChangeTo.Length == 0)
				pathToChangeTo = "/";

			// Any dot left in the target refuses it, so directories whose names contain a dot
			// can't be entered with CWD.
			if (pathToChangeTo.IndexOf (".") >= 0)
				return false;
				
			// Same home-prefix and / boundary rule as AllowAccessToDirectory.
			if (clientAuthenticationToken.RestrictHomeDirectory)
			{
			        	if (pathToChangeTo.Length < clientAuthenticationToken.HomeDirectory.Length)
			        		return false;
			
			        	string beginningPath = pathToChangeTo.Substring (0, clientAuthenticationToken.HomeDirectory.Length);
			        	if (beginningPath != clientAuthenticationToken.HomeDirectory)
				        	return false;

				if (pathToChangeTo.Length > beginningPath.Length && pathToChangeTo[beginningPath.Length] != '/' && !beginningPath.EndsWith ("/"))
					return false;
		        }

		        try
		        {
					// Appending to "/" yields a doubled slash, such as "//docs", which is
					// collapsed to "/docs" before the existence check and before it is stored.
					if (pathToChangeTo.IndexOf ("//") >= 0)
						pathToChangeTo = pathToChangeTo.Replace ("//", "/");
						
					DirectoryInfo directoryToChange = new DirectoryInfo (pathToChangeTo.Replace ('/', Path.DirectorySeparatorChar));
					if (directoryToChange.Exists)			
					{
						currentDirectory = pathToChangeTo;
						return true;
					}

					return false;
				}
        			#pragma warning disable 168
				catch (Exception e)
        			#pragma warning restore 168
				{
					logOutput.DebugWriteLine (e.Message); 
					return false;
				}
        }


		private bool ListDirectory (string hostname, int port, string directory)
		{
			// Sends an ls -l style line for each subdirectory and then each file, with fixed
			// permissions, links and owner, size 0 for directories and the creation time as date,
			// then shuts the data socket down.
			DirectoryInfo currentDir = new DirectoryInfo (directory);
			Socket data = GetClientConnection ();

			if (data == null)
				return false;
            	
			foreach (DirectoryInfo dirInfo in currentDir.GetDirectories ())
			{
				string modificationDate, fileName;
				modificationDate = Convert.ToDateTime (dirInfo.CreationTime.ToString ()).ToString ("MMM dd HH:mm");
				fileName = dirInfo.Name;
                    
				data.Send (Encoding.Default.GetBytes ("drwxrwxrwx 2 nobody nobody 0 " + modificationDate + " " + fileName + "\r\n"));
			}

			foreach (FileInfo fileInfo in currentDir.GetFiles())
			{
				string modificationDate, fileSize, fileName;
				modificationDate = Convert.ToDateTime (fileInfo.CreationTime.ToString ()).ToString ("MMM dd HH:mm");
				fileSize = Convert.ToString (fileInfo.Length);
				fileName = fileInfo.Name;

				data.Send (Encoding.Default.GetBytes ("-rwxrwxrwx 1 nobody nobody " + fileSize + " " + modificationDate + " " + fileName + "\r\n"));				
			}
			data.Shutdown (SocketShutdown.Both);
			return true;
		}

		/// <summary>
		/// Passive mode blocks until the client connects to the PASV listener, then replies 150;
		/// active mode replies 150 and connects to the PORT address, returning null on failure,
		/// including when no PORT came first and clientIP is null.
		/// </summary>
		private Socket GetClientConnection ()
		{
			Socket data;

			if (passive)
			{
				data = passiveSocket.AcceptSocket ();
				WriteControl ("150 Data connection accepted.");
			}
			else
			{
				WriteControl ("150 Opening data connection.");
				data = new	Socket (AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
				try
				{
					data.Connect (new IPEndPoint (IPAddress.Parse (clientIP), clientPort));
				}
			#pragma warning disable 168
				catch (Exception e)
			#pragma warning restore 168
				{
					logOutput.DebugWriteLine (e.Message);
					return null;
				}
			}

			return data;
		}

		private string GetPasvConnectionString (string ip, int port)
		{
			// Splits the port into high and low bytes through a 16-digit binary string: 3501 is
			// 0000110110101101, giving 13 and 173, so address a.b.c.d yields "a,b,c,d,13,173".
			string output = ip.Replace ('.', ',') + ",";

			string test = Convert.ToString (port, 2);

			int neededPadding = test.Length;
			for (int i = 0; i < 16 - neededPadding; i++)
			test = "0" + test;

			string lowerOrderBits = test.Substring (test.Length - 8);
			string higherOrderBits= test.Substring (0, test.Length - 8);

			output = output + Convert.ToInt32 (higherOrderBits, 2) + ",";
			output = output + Convert.ToInt32 (lowerOrderBits, 2);

			return output;
		}

		/* Misc functions */
		private string GetDataType ()
		{
			if (type == FtpType.Ascii)
				return "ASCII";
			else if (type == FtpType.Binary)
				return "BINARY";
			else if (type == FtpType.Image)
				return "IMAGE";
			else
				return "BINARY";
		}

		/// <summary>
		/// Copies characters up to the fourth dot, so "h1.h2.h3.h4.19.137" yields "h1.h2.h3.h4";
		/// with fewer than four dots the whole string comes back.
		/// </summary>
		private string PortParseIP (string s)
		{
			string s2 = "";
			int c = 0;

			for (int i = 0; i < s.Length; i++)
			{
				if (s[i] == '.')
					c++;

				if(c == 4)
					return s2;

				s2 = s2 + s[i].ToString();
			}
			
			return s2;
		}

		/// <summary>
		/// Keeps the text from the fourth dot, drops that dot, and joins the two numbers as 8-bit
		/// halves: "19.137" gives 00010011 and 10001001, which read together as 5001.
		/// </summary>
		private int PortParsePort (string s)
		{
			string s2 = "";
			int c = 0;

			for (int i = 0; i < s.Length; i++)
			{
				if (s[i] == '.')
					c++;

				if (c >= 4)
					s2 = s2 + s[i].ToString();
			}

			s2 = s2.Substring (1, s2.Length - 1);

			string a = Convert.ToString (int.Parse (s2.Substring (0, s2.IndexOf ("."))),2);
			int neededPadding = a.Length;

			for (int i = 0; i < 8 - neededPadding; i++)
			a = "0" + a;

			string b = Convert.ToString (int.Parse (s2.Substring (s2.IndexOf (".") + 1, s2.Length - s2.IndexOf (".") - 1)),2);
			neededPadding = b.Length;

			for (int i = 0; i < 8 - neededPadding; i++)
			b = "0" + b;

			string combined = a + b;

			return Convert.ToInt32 (combined, 2);
		}

		/// <summary>
		/// Reads 64-byte chunks until one holds a newline and returns the text before the first
		/// newline, trimmed so a CRLF ending loses its CR, logging it once logged in. Returns "" at
		/// end of stream and on any exception, and disposed-stream or I/O errors also end the
		/// session.
		/// </summary>
		private string ReadControl ()
		{
			string s = "";
			byte[] data = new byte[64];
			try
			{
				if (client.GetStream().CanRead)
				{
					if (client.GetStream().Read (data, 0, data.Length) >= 0) 
						s = System.Text.Encoding.ASCII.GetString (data);

					// A first read of 0 bytes leaves all 64 chars as '\0', so this loop is skipped
					// and the check below returns "".
					while (s.IndexOf('\n') < 0 && s[0] != 0)
					{
						data = new byte[64];
						if (client.GetStream().Read (data, 0, data.Length) == 0)
							return "";
						s = s + System.Text.Encoding.ASCII.GetString (data);
					}

					if (s.Length == 64 && s[0] == 0)
						return "";

					s = s.Substring (0, s.IndexOf ("\n")).Trim();
				

					if (logOutput != null && clientAuthenticationToken != null)
					{
						logOutput.WriteLogOutput (clientAuthenticationToken.Username, s);
						logOutput.Flush ();
					}

					return s;
				}
				else
					return "";
			}
			catch (System.ObjectDisposedException e)
			{
				logOutput.DebugWriteLine (e.Message);
				QuitAndKillThread (false);
				return "";
			}
			catch (System.IO.IOException e)
			{
				logOutput.DebugWriteLine (e.Message);
				QuitAndKillThread (false);
				return "";
			}

        				#pragma warning disable 168
			catch (Exception e)
        				#pragma warning restore 168
			{
				logOutput.DebugWriteLine (e.Message);
				return "";
			}
		}

		/// <summary>
		/// Logs the reply once logged in, appends CRLF and writes it as ASCII, where s.Length
		/// equals the byte count; disposed-stream, I/O and socket errors end the session.
		/// </summary>
		private void WriteControl (string s)
		{
			try
			{

				if (logOutput != null && clientAuthenticationToken != null)
				{
					logOutput.WriteLogOutput (clientAuthenticationToken.Username, s);
					logOutput.Flush ();
				}

				s = s + "\r\n";

				if (client.GetStream().CanWrite)
					client.GetStream().Write (Encoding.ASCII.GetBytes (s), 0, s.Length);
				else
					logOutput.WriteLine ("WriteControl unable to write to socket");
				}
			catch (System.ObjectDisposedException e)
			{
				logOutput.DebugWriteLine (e.Message);
				QuitAndKillThread (false);
			}
			catch (System.IO.IOException e)
			{
				logOutput.DebugWriteLine (e.Message);
				QuitAndKillThread (false);
			}
			catch (System.Net.Sockets.SocketException e)
			{
				logOutput.DebugWriteLine (e.Message);
				QuitAndKillThread (false);
			}
        				#pragma warning disable 168
			catch (Exception e)
        				#pragma warning restore 168
			{
				logOutput.DebugWriteLine (e.Message);
			}
		}
	}
}
