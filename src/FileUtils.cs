using System.IO;

namespace ZenbeFen.Tracer
{
	/// <summary>
	/// File helper functions.
	/// </summary>
	public class FileUtils
	{
		public FileUtils()
		{
		}

		/// <summary>
		/// Loads a textfile into a string
		/// </summary>
		public static string LoadTextFile( string filename)
		{
			string	buf="";
            
			if (File.Exists(filename)) 
			{
				string	line;
				StreamReader sr = File.OpenText(filename);
				while ( (line = sr.ReadLine()) != null) 
				{
					// Lines are joined without separators, so "a" and "b" become "ab". A missing
					// file gives "".
					buf += line;
				}
				sr.Close();
			}
			return buf;
		}
	}
}
