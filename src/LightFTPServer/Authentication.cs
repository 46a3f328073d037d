/*
 * Checks a login against the user entries in config.xml and returns the matched user's name, home
 * directory and home-restriction flag, or null when no activated entry matches.
 */
using System.Xml;

namespace LightFTPServer
{
	public class Authentication
	{
		private string username;
		private string homeDirectory;
		private bool restrictHome;

		private Authentication (string username, string homedirectory, bool restrictHome)
		{
			this.username = username;
			homeDirectory = homedirectory;
			this.restrictHome = restrictHome;
		}

		public string HomeDirectory
		{
			get { return homeDirectory; }
		}

		public string Username
		{
			get { return username; }
		}

		public bool RestrictHomeDirectory
		{
			get { return restrictHome; }
		}

		public static Authentication Authenticate (string username, string password)
		{
			XmlDocument config = new XmlDocument ();
			config.XmlResolver = null;
			config.Load ("config.xml");

			foreach (XmlNode user in config.SelectNodes ("/lightftpserver/ftpusers//user"))
			{
				// A user matches only when the name and password text are equal and activated is
				// exactly "true"; the first such entry under ftpusers, at any depth, wins.
				if (user.SelectSingleNode ("name").InnerText == username && user.SelectSingleNode ("password").InnerText == password && user.SelectSingleNode ("activated").InnerText == "true")
				{
					XmlNode restrictNode = user.SelectSingleNode ("restricthome");
					bool restrict = false;

					// restricthome is optional and defaults to false.
					if (restrictNode != null)
						restrict = bool.Parse (restrictNode.InnerText);

					return new Authentication (username, user.SelectSingleNode ("home").InnerText, restrict);
				}
			}

			return null;
		}
	}
}
