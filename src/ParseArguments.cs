using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace MakeBig
{
	/// <summary>
	/// Reads the command line into the options that Program uses.
	/// </summary>
	class ParseArguments
	{
		private bool m_PrintHelp;
		private bool m_Force;
		private bool m_Silent;
		private bool m_Verbose;
		private string m_BaseDirectory = string.Empty;
		private string m_Filename = string.Empty;
		private List<Regex> m_ExcludeList = new List<Regex>();

		public void parse(string[] args)
		{
			foreach (string arg in args)
			{
				switch (arg)
				{
					case "-f":
					case "--force":
						m_Force = true;
						break;
					case "-h":
					case "--help":
						m_PrintHelp = true;
						break;
					case "-q":
					case "--quiet":
						m_Silent = true;
						break;
					case "-v":
					case "--verbose":
						m_Verbose = true;
						break;
					default:
						// All that follows the first colon, so a drive letter's colon stays
						string value = arg.Substring(arg.IndexOf(':') + 1);
						if (arg.StartsWith("-x:") || arg.StartsWith("--exclude:"))
						{
							// * is any run of characters, ? one character, the rest is literal
							string pattern = Regex.Escape(value).Replace(@"\*", ".*").Replace(@"\?", ".");
							m_ExcludeList.Add(new Regex(string.Format("^{0}$", pattern)));
						}
						else if (arg.StartsWith("-o:") || arg.StartsWith("--outputFile:"))
						{
							m_Filename = value;
						}
						else if (!arg.StartsWith("-"))
						{
							// Kept as a full path without a trailing separator; Lumpy names each
							// file by its path relative to it.
							m_BaseDirectory = Path.TrimEndingDirectorySeparator(Path.GetFullPath(arg));
						}
						else
						{
							m_PrintHelp = true;
						}
						break;
				}
			}
		}

		public bool PrintHelp
		{
			get { return m_PrintHelp; }
		}

		public bool Force
		{
			get { return m_Force; }
		}

		public bool Silent
		{
			get { return m_Silent; }
		}

		public bool Verbose
		{
			get { return m_Verbose; }
		}

		public string BaseDirectory
		{
			get { return m_BaseDirectory; }
		}

		public string Filename
		{
			get { return m_Filename; }
		}

		public List<Regex> ExcludeList
		{
			get { return m_ExcludeList; }
		}
	}
}
