using System.Collections;

internal class CommandRegistry
{
	internal static Hashtable Commands;
}
