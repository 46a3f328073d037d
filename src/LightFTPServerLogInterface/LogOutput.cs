/*
 * Contract for a log sink: per-session text or bytes, plain and debug lines, flush and close.
 */
namespace LightFTPServerLogInterface
{
	public interface LogOutput
	{
		void WriteLogOutput (string uid, string logoutput);

		void WriteLogOutput (string uid, byte[] streamoutput);

		void WriteLine (string output);

		void DebugWriteLine (string output);

		void Flush ();

		void Close ();
	}
}
