/*
 * Turns a path on a mapped drive letter into its network path by reading the user's Network
 * registry key. It can also convert a second path that follows a "<<" or "<=" marker in the same
 * string. Results and failures are written as trace entries.
 */
using System;
using System.Data;
using System.Text;
using EsodHttpClient;
using System.Windows.Forms;
using System.Security.Cryptography;

namespace ixvobex
{
	// МЕлочь
	public static class RCNetDrives
	{
		[System.Runtime.InteropServices.DllImport("mpr.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode,
  SetLastError = true)]
		public static extern int WNetGetConnection(
  [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPTStr)]
string localName,
  [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPTStr)]
System.Text.StringBuilder remoteName,
  ref int length);

		// CurrentUser\Network
		public static string GetUNCPath2(string originalPath, bool search_second_part = true)
		{
			// Anything shorter than three characters cannot hold a letter, a colon and a
			// separator, so it is returned as given; the check repeats after TrimStart because
			// trimming may shorten it.
			if (originalPath.Length < 3) return originalPath;

			originalPath = originalPath.TrimStart();
			if (originalPath.Length < 3) return originalPath;

			string networkpath = "";

			// look for the {LETTER}:\ combination ...
			if (originalPath[1] == ':')
			{
				// если второй символ "\" или "/"
				if (originalPath[2] == '\\' || originalPath[2] == '/')
				{
					// don't use char.IsLetter here - as that can be misleading
					// the only valid drive letters are a-z && A-Z.
					char c = originalPath[0];
					// Only ASCII letters pass; any other first character leaves the path
					// unchanged.
					if (!(c >= 'a' && c <= 'z' || c >= 'A' && c <= 'Z'))
					{
					}
					else
					{
						try
						{
							if (Microsoft.Win32.Registry.CurrentUser != null)
							{
								// Persistent mapped drives are stored under
								// HKEY_CURRENT_USER\Network\<letter> with the remote share in
								// RemotePath; registry key names ignore case, so "z" and "Z" find
								// the same key.
								using (var ctKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Network\" + c))
								{
									if (ctKey != null)
									{
										networkpath = ctKey.GetValue("RemotePath").ToString().TrimEnd();
										if (networkpath.Length > 0)
										{
											string origPath2 = originalPath;
											// Substring(2) keeps the separator; for example
											// "Z:\data\in" with RemotePath "\\srv\share" gives
											// "\\srv\share\data\in".
											originalPath = networkpath + originalPath.Substring(2);
											new REventTraceDisk("GetUNCPath converted FROM \"" + origPath2 + "\" to \"" + originalPath + "\"", true);
										}
									}
								}
							}
							if (networkpath == "")
							{
								new REventTraceDisk("GetUNCPath FROM \"" + originalPath.Substring(0, 2) + "\" - no reg entry found...", true);
							}
						}
						catch (Exception ex)
						{
							// Any exception in the lookup is logged and the path continues as it
							// stands.
							new REventTraceDisk("Ошибка в GetUNCPath: " + ex.Message);
						}
					}
				}
			}

			if (search_second_part)
			{

				// A marker counts only if it starts past index 3, and "<<" is taken over "<=" when
				// both qualify; for "Z:\a<<Y:\b" the index is 4, so "Y:\b" is converted.
				if (originalPath.IndexOf("<<") > 3 || originalPath.IndexOf("<=") > 3)
				{

					int index = 0;
					if (originalPath.IndexOf("<<") > 3)
					{
						index = originalPath.IndexOf("<<");
					}
					else if (originalPath.IndexOf("<=") > 3)
					{
						index = originalPath.IndexOf("<=");
					}

					string search_path = originalPath.Substring(index + 2);
					// The nested call passes false, so the recursion stops after one level and
					// later markers are left as they are.
					originalPath = originalPath.Substring(0, index + 2) + GetUNCPath2(search_path, false);

				}

			}

			return originalPath;
		}
	}
}
