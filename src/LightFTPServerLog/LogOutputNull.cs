/*
 * Implements LogOutput with empty bodies, so every log, flush and close call is accepted and does
 * nothing.
 */
namespace LightFTPServer
{
	public class LogOutputNull : LightFTPServerLogInterface.LogOutput
	{
		public LogOutputNull ()
		{
		}

		public void WriteLogOutput(string uid, string logoutput)
		{
		}

		public void WriteLogOutput(string uid, byte[] streamOutput)
		{
		}

		public void WriteLine (string output)
		{
		}

		public void DebugWriteLine(string output)
		{
		}

		public void Flush()
		{
		}

		public void Close()
		{
	
		}
	}
}
