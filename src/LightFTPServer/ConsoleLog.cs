/*
 * Writes log output to the console: text entries carry the user id and current time, byte entries
 * are decoded as ASCII, debug lines are fenced by marker lines, and Flush and Close do nothing.
 */
using System;
using LightFTPServerLogInterface;

namespace LightFTPServer
{
	public class ConsoleLog : LogOutput
	{
		public ConsoleLog ()
		{
		}

		public void WriteLogOutput(string uid, string logoutput)
		{
			Console.WriteLine (uid + ":" + DateTime.Now.ToString() + ":\t" +logoutput);
		}

		public void WriteLogOutput(string uid, byte[] streamoutput)
		{
			Console.WriteLine (System.Text.Encoding.ASCII.GetString(streamoutput));
		}

		public void WriteLine (string output)
		{
			Console.WriteLine (output);	
		}
		
		public void DebugWriteLine(string output)
		{
			Console.WriteLine (">>>>>>>>>>");	
			Console.WriteLine (output);
			Console.WriteLine (">>>>>>>>>>");	
		}


		public void Flush()
		{
		}

		public void Close()
		{

		}

	}
}
