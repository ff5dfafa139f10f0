/*
 * Command-line entry point that turns a directory tree into one archive. Main parses the arguments
 * and either prints help or checks that a directory and an output name were given and that the
 * directory exists. An existing output file is deleted under force, confirmed by prompt when not
 * silent, or left in place with a failure when silent. Main then collects the files recursively,
 * applies the exclude patterns, and passes them with the settings to Lumpy, whose BuildLumpy
 * writes the archive. It returns 0 on success or after help, and 1 on any refused or invalid
 * input.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;


namespace MakeBig
{
	class Program
	{
		static ParseArguments arguments = new ParseArguments();
		 

		static int Main(string[] args)
		{
			arguments.parse(args);
			if (arguments.PrintHelp)
			{
				PrintHelp();
				return 0;
			}
			
			// Validate required arguments, and Print message if required
			if (arguments.BaseDirectory == string.Empty || arguments.Filename == string.Empty)
			{
				if (!arguments.Silent) Console.WriteLine("Please provide a directory and name for the big file.  See help (-h) for more information.");
				return 1;
			}

			Lumpy lumpy = new Lumpy();

			if (!Directory.Exists(arguments.BaseDirectory))
			{
				if (!arguments.Silent)Console.WriteLine(string.Format("{0} No such directory", arguments.BaseDirectory));
				return 1;
			}      

			// Already exists, overwrite?
			if (File.Exists(arguments.Filename))
			{
				if (arguments.Force)
				{
					File.Delete(arguments.Filename);
				}
				else if (!arguments.Silent)
				{
					Console.Write(string.Format("{0} File Exists, do you want to overwrite [y/n][n]:", arguments.Filename));
					// Only a single y or Y confirms; any other answer, including an empty line,
					// stops with exit code 1.
					switch (Console.ReadLine())
					{
						case "y":
						case "Y":
							File.Delete(arguments.Filename);
							break;
						default:
							Console.WriteLine(string.Format("Unable to complete operation: {0} file already exists", arguments.Filename));
							return 1;
					}
				}
				else
				{
					// Quiet mode without force never prompts, and exits with 1 and no message.
					return 1;
				}
			}

			
			DirectoryInfo di = new DirectoryInfo(arguments.BaseDirectory);
			GetDirectories(di, lumpy);
			

			if ((!arguments.Silent) && (arguments.Verbose))
			{
				Console.WriteLine(string.Format("Big File: {0}", arguments.Filename));
				Console.WriteLine(string.Format("Base Dir: {0}", arguments.BaseDirectory));
			}

			lumpy.Filename = arguments.Filename;
			lumpy.BaseDirectory = arguments.BaseDirectory;
			lumpy.Silent = arguments.Silent;
			// Quiet overrides verbose, as the help text states.
			lumpy.Verbose = (!arguments.Silent) && (arguments.Verbose);
			lumpy.BuildLumpy();
			return 0;
		}

		/// <summary>
		/// Visits subdirectories before the directory's own files, so deeper files come first in
		/// the archive, e.g. sub\b.txt before a.txt.
		/// </summary>
		static private void GetDirectories(DirectoryInfo di, Lumpy lumpy)
		{
			// Recurse all subdirectories
			foreach (DirectoryInfo dirInfo in di.GetDirectories())
			{
				GetDirectories(dirInfo, lumpy);
			}
			// Add all files, must add subdirectories first
			bool excluded = false;
			foreach (FileInfo fileInfo in di.GetFiles())
			{
				excluded = false;
				foreach(Regex r in arguments.ExcludeList)
				{
					// Each exclude pattern is tested against the lower-cased full path, so
					// matching only ever sees lower-case text.
					if (r.IsMatch(fileInfo.FullName.ToLower()))
					{
						excluded = true;
						break;
					}				
				}
				// Paths are stored as they are, so the file can be opened; Lumpy lower-cases the
				// name it writes into the archive.
				if (!excluded)lumpy.Files.Add(fileInfo.FullName);
			}
		
		}

		static private void PrintHelp()
		{
			string program = Path.GetFileName(Environment.GetCommandLineArgs()[0]);
			Console.WriteLine("Create a big file from a directory");
			Console.WriteLine(string.Format("usage: {0} [-fhqvxo] [directory]", program));
			Console.WriteLine("-f --force\tforces yes to all questions");
			Console.WriteLine("-h --help\tprints this help screen");
			Console.WriteLine("-q --quiet\tsupresses all output (overrides verbose)");
			Console.WriteLine("-v --verbose\tverbose mode");
			Console.WriteLine("-x --exclude\t exclude via wildcard for example -x:*.txt");
			Console.WriteLine("-o --outputFile\t the name of the big File you want to create for example: -o:c:\\cnc3mods\\samplemod.big");
			Console.WriteLine("directory\tPath to the directory to be archived into a big file");
		}

	}
}
