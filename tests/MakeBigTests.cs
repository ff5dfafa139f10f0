/*
 * Runs MakeBig as a separate process against folders built on disk, then decodes the archive it
 * writes to check entry names, order, data and header fields. It also drives FixupBinaryWriter
 * directly. xUnit builds a fresh instance for each test, so each test gets its own m_Root, which
 * MakeMod fills, Run uses as the working directory, and Dispose deletes with all its contents. Run
 * closes standard input after writing, so any prompt the tool shows reads only the given answer.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace MakeBig.Tests
{
	/// <summary>
	/// Runs the built MakeBig.dll as its users do, in a temp folder of its own for each test.
	/// </summary>
	public class MakeBigTests : IDisposable
	{
		/// <summary>
		/// Relative paths such as "Mod" and "-o:out/a.big" resolve against this folder because Run
		/// makes it the working directory.
		/// </summary>
		private string m_Root = Directory.CreateTempSubdirectory("makebig").FullName;

		public void Dispose()
		{
			Directory.Delete(m_Root, true);
		}

		// Makes m_Root/Mod holding the given files, each with its own path as its bytes.
		private void MakeMod(params string[] files)
		{
			foreach (string file in files)
			{
				string path = Path.Combine(m_Root, "Mod", file);
				Directory.CreateDirectory(Path.GetDirectoryName(path));
				File.WriteAllText(path, file);
			}
		}

		private (int Exit, string Output) Run(string input, params string[] args)
		{
			ProcessStartInfo start = new ProcessStartInfo("dotnet");
			start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "MakeBig.dll"));
			foreach (string arg in args)
				start.ArgumentList.Add(arg);
			start.WorkingDirectory = m_Root;
			start.RedirectStandardInput = true;
			start.RedirectStandardOutput = true;
			using (Process process = Process.Start(start))
			{
				process.StandardInput.Write(input);
				process.StandardInput.Close();
				// Output is read to its end before WaitForExit, so a full output pipe cannot stall
				// the child while the test waits on it.
				string output = process.StandardOutput.ReadToEnd();
				process.WaitForExit();
				return (process.ExitCode, output);
			}
		}

		// Reads an archive back, checking its header, and returns each entry's name and bytes.
		private List<(string Name, string Data)> ReadArchive(string path)
		{
			byte[] big = File.ReadAllBytes(path);
			// Reads four bytes as a big-endian value; only the length at offset 4 goes through
			// BitConverter instead.
			Func<int, uint> bigEndian = at => (uint)(big[at] << 24 | big[at + 1] << 16 | big[at + 2] << 8 | big[at + 3]);
			Assert.Equal("BIG4", Encoding.ASCII.GetString(big, 0, 4));
			Assert.Equal((uint)big.Length, BitConverter.ToUInt32(big, 4));
			List<(string, string)> entries = new List<(string, string)>();
			// Entries start at 16. Each entry is a 4-byte data offset, a 4-byte size and a
			// zero-terminated name. For one entry named "a.txt" the entry ends at 30, the marker
			// at 38, and the file is 43 bytes long.
			int at = 16;
			uint next = bigEndian(12);
			for (uint i = 0; i < bigEndian(8); i++)
			{
				int end = Array.IndexOf(big, (byte)0, at + 8);
				// Each entry's data must start where the previous entry's data ended, beginning at
				// the offset stored at 12, so the data is packed in entry order.
				Assert.Equal(next, bigEndian(at));
				next += bigEndian(at + 4);
				entries.Add((Encoding.ASCII.GetString(big, at + 8, end - at - 8), Encoding.ASCII.GetString(big, (int)bigEndian(at), (int)bigEndian(at + 4))));
				at = end + 1;
			}
			// The marker follows the last name, and the header field at 12 must point just past
			// it.
			Assert.Equal("L219\0\0\0\0", Encoding.ASCII.GetString(big, at, 8));
			Assert.Equal((uint)at + 8, bigEndian(12));
			Assert.Equal((uint)big.Length, next);
			return entries;
		}

		[Fact]
		public void PacksFolderWithLowerCaseBackslashNamesSubfoldersFirst()
		{
			MakeMod("Data/Ini/Weapon.INI", "art/Tex.dds", "ReadMe.txt");
			Assert.Equal(0, Run("", "-o:out/a.big", "Mod").Exit);

			List<(string Name, string Data)> entries = ReadArchive(Path.Combine(m_Root, "out", "a.big"));
			Assert.Equal(new[] { "art\\tex.dds", "data\\ini\\weapon.ini", "readme.txt" }, entries.Select(e => e.Name).OrderBy(n => n));
			// Files at the top of the folder come after files in subfolders.
			Assert.Equal("readme.txt", entries.Last().Name);
			foreach ((string name, string data) in entries)
				Assert.Equal(name, data.Replace('/', '\\').ToLower());

			// An absolute folder ending in a separator gives the same archive.
			Assert.Equal(0, Run("", "-f", "-o:out/b.big", Path.Combine(m_Root, "Mod") + Path.DirectorySeparatorChar).Exit);
			Assert.Equal(File.ReadAllBytes(Path.Combine(m_Root, "out", "a.big")), File.ReadAllBytes(Path.Combine(m_Root, "out", "b.big")));
		}

		[Fact]
		public void ExcludesWildcardsMatchedOnLowerCasedFullPath()
		{
			MakeMod("a.txt", "sub/C.TXT", "b.dds", "cd.dds");
			Assert.Equal(0, Run("", "-x:*.txt", "--exclude:*/?.dds", "-o:a.big", "Mod").Exit);

			Assert.Equal(new[] { "cd.dds" }, ReadArchive(Path.Combine(m_Root, "a.big")).Select(e => e.Name));
		}

		[Fact]
		public void ExistingArchiveIsKeptUnlessOverwriteIsAnsweredYes()
		{
			MakeMod("a.txt");
			string big = Path.Combine(m_Root, "a.big");
			File.WriteAllText(big, "old");

			(int exit, string output) = Run("\n", "-o:a.big", "Mod");
			// An empty answer to the overwrite prompt refuses the overwrite and exits with 1.
			Assert.Equal(1, exit);
			Assert.Contains("Unable to complete operation: a.big file already exists", output);
			// With -q given, the tool refuses without printing anything, even when -v is also
			// given.
			Assert.Equal((1, ""), Run("", "-q", "-v", "-o:a.big", "Mod"));
			Assert.Equal("old", File.ReadAllText(big));

			Assert.Equal(0, Run("Y\n", "-o:a.big", "Mod").Exit);
			Assert.Equal("a.txt", ReadArchive(big).Single().Name);
		}

		[Fact]
		public void VerbosePrintsEachFileAndQuietPrintsNothing()
		{
			MakeMod(Enumerable.Range(0, 20).Select(i => string.Format("f{0}.txt", i)).ToArray());

			(int exit, string output) = Run("", "-v", "-o:a.big", "Mod");
			Assert.Equal(0, exit);
			Assert.Contains("Big File: a.big", output);
			Assert.Contains(string.Format("Base Dir: {0}", Path.Combine(m_Root, "Mod")), output);
			Assert.Contains("File: f7.txt", output);
			Assert.Contains(Path.Combine(m_Root, "Mod", "f7.txt"), output);
			Assert.Contains("20 Files added", output);

			// -q overrides -v but still writes all 20 entries.
			Assert.Equal((0, ""), Run("", "-q", "-v", "-o:b.big", "Mod"));
			Assert.Equal(20, ReadArchive(Path.Combine(m_Root, "b.big")).Count);
		}

		[Fact]
		public void HelpAndUnknownOptionsPrintUsage()
		{
			MakeMod("a.txt");
			foreach (string[] args in new[] { new[] { "-h" }, new[] { "--bogus", "-o:a.big", "Mod" } })
			{
				(int exit, string output) = Run("", args);
				Assert.Equal(0, exit);
				Assert.Contains("usage:", output);
			}
			// Neither run writes an archive, even though the second run names a folder and an
			// output file.
			Assert.False(File.Exists(Path.Combine(m_Root, "a.big")));
		}

		[Fact]
		public void MissingArgumentsAndFoldersExitWithOne()
		{
			(int exit, string output) = Run("", "-o:a.big");
			Assert.Equal(1, exit);
			Assert.StartsWith("Please provide a directory and name for the big file.", output);
			// -q also silences this error message, but the exit code is still 1.
			Assert.Equal((1, ""), Run("", "-q", "Mod"));

			(exit, output) = Run("", "-o:a.big", "Nowhere");
			Assert.Equal(1, exit);
			Assert.Contains("Nowhere No such directory", output);
		}

		[Fact]
		public void FixupWriterPatchesSlotsInTheirOwnByteOrder()
		{
			string path = Path.Combine(m_Root, "fixup.bin");
			using (FileStream fs = new FileStream(path, FileMode.Create))
			{
				FixupBinaryWriter writer = new FixupBinaryWriter(fs);
				writer.WriteBookmark("little", typeof(uint));
				// Each slot keeps the byte order that was active when it was written. The first
				// slot stays little-endian, while later slots and plain writes are flipped.
				writer.EndianFlip = true;
				writer.WriteBookmark("big", typeof(uint));
				writer.Write(0x11223344u);
				writer.ResolveBookmark("big", 0x01020304u);
				writer.ResolveBookmark("little", 0x0A0B0C0Du);
				writer.WriteBookmarks();
			}
			Assert.Equal(new byte[] { 0x0D, 0x0C, 0x0B, 0x0A, 0x01, 0x02, 0x03, 0x04, 0x11, 0x22, 0x33, 0x44 }, File.ReadAllBytes(path));
		}

		[Fact]
		public void FixupWriterRefusesMisuse()
		{
			using (FileStream fs = new FileStream(Path.Combine(m_Root, "fixup.bin"), FileMode.Create))
			{
				FixupBinaryWriter writer = new FixupBinaryWriter(fs);
				Assert.Throws<Exception>(() => writer.WriteBookmark("int", typeof(int)));
				writer.WriteBookmark("a", typeof(uint));
				Assert.Throws<Exception>(() => writer.WriteBookmark("a", typeof(uint)));
				// The literal 5 is an int, so the resolved value's type must match the uint slot.
				Assert.Throws<Exception>(() => writer.ResolveBookmark("a", 5));
				Assert.Throws<Exception>(() => writer.ResolveBookmark("unknown", 5u));
				writer.ResolveBookmark("a", 5u);
				Assert.Throws<Exception>(() => writer.ResolveBookmark("a", 6u));
				writer.WriteBookmark("unset", typeof(uint));
				// Writing bookmarks fails while any slot is still unresolved.
				Assert.Throws<Exception>(() => writer.WriteBookmarks());
			}
		}
	}
}
