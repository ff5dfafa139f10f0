/*
 * Builds an archive with a "BIG4" header from the list in Files. The header holds the total
 * length, the file count and the header length, then an offset, a size and a relative lower-case
 * name for each file; each file's raw bytes follow in the same order. Sizes and offsets are
 * unknown while the header is written, so they are reserved as bookmarks on FixupBinaryWriter,
 * resolved as the data is written, and patched in by WriteBookmarks at the end. BaseDirectory,
 * Filename and Files must be set before BuildLumpy is called.
 */
using System;
using System.Collections.Generic;
using System.IO;



namespace MakeBig
{
	class Lumpy
	{
		private string m_BaseDirectory;
		
		private List<string> m_Files = new List<string>();
		private int BufferSize = 16384;
		private byte[] m_RawDataBuffer;
		private string m_Filename;

		private bool m_Silent;
		private bool m_Verbose;

		public void BuildLumpy()
		{
			// Refuses to overwrite, so the caller has to delete any existing output first.
			if (File.Exists(m_Filename))
				throw new Exception(string.Format("File {0} already exists", m_Filename));

			string directory = Path.GetDirectoryName(m_Filename);
			if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
			{ 				
				Directory.CreateDirectory(directory);
			}
			using(FileStream fs = new FileStream(m_Filename,FileMode.Create))
			{
				FixupBinaryWriter writer = new FixupBinaryWriter(fs);
				writer.Write("BIG4".ToCharArray());

				// Reserve a file length
				writer.WriteBookmark("filelength", typeof(uint));
				// Only filelength was reserved before this line, so it stays little-endian while
				// every later count, length, offset and size is big-endian.
				writer.EndianFlip = true;

				// Write the number of bigfiles in the big4
				writer.Write((UInt32)m_Files.Count);
				
				// Reserve a headerLength
				writer.WriteBookmark("headerlength", typeof(uint));

				string filename;	
				foreach(string file in m_Files)
				{
					writer.WriteBookmark("offset." + file, typeof(uint));
					writer.WriteBookmark("size." + file, typeof(uint));
					// Write included file name into header
					filename = Path.GetRelativePath(m_BaseDirectory, file).ToLower().Replace("/", @"\");
					writer.Write(filename.ToCharArray());
					writer.Write('\0');
					if (m_Verbose)
						Console.WriteLine(string.Format("File: {0}", filename));
				}

				writer.Write("L219".ToCharArray());
				// Writes four zero bytes through the UInt32 overload. For a single file named
				// "a.txt" the header is 16 + 8 + 6 + 8 = 38 bytes, and 38 becomes both
				// headerlength and that file's offset.
				writer.Write(0);

				writer.ResolveBookmark("headerlength", (uint)writer.Seek(0,SeekOrigin.Current));
								
				int filesAdded = 0;
				int fileSize;
				byte[] buffer;
				foreach(string file in m_Files)
				{
					using(FileStream reader = new FileStream(file,FileMode.Open,FileAccess.Read,FileShare.Read))
					{
						// Fixup next offset
						writer.ResolveBookmark("offset." + file, (UInt32)(writer.Seek(0, SeekOrigin.Current)));

						fileSize = (int)reader.Length;
						// Each file is read in one call into a shared buffer, so a file's size
						// must fit in an int and in memory.
						buffer = RawDataBuffer(fileSize);
						if (reader.Read(buffer,0,fileSize) != fileSize)
						{
							throw new Exception(String.Format("Failed to read file {0}",file));
						}

						writer.ResolveBookmark("size." + file, (UInt32)fileSize);
		
						writer.Write(buffer,0,fileSize);
						if (m_Verbose)
							Console.WriteLine(string.Format("{0}", file));

					}
					if (!m_Silent)
					{
						if (++filesAdded % 20 == 0)
						{
							Console.WriteLine(string.Format("{0} Files added", filesAdded));
						}
					}
				}

				writer.ResolveBookmark("filelength", (UInt32)writer.Seek(0, SeekOrigin.Current));

				// Write bookmarks
				writer.WriteBookmarks();
			}
		}
		/// <summary>
		/// Reuses one buffer across files and, when it is too small, reallocates it at twice the
		/// request. For example, a 10000-byte file gives a 20000-byte buffer, which a later
		/// 15000-byte file reuses.
		/// </summary>
		private byte[] RawDataBuffer(int minSize)
		{
			if (m_RawDataBuffer == null || m_RawDataBuffer.Length < minSize)
			{
				// Resize the buffer with some room to grow to avoid frequent reallocations
				m_RawDataBuffer = new byte[minSize * 2];
			}
			return m_RawDataBuffer;
		}

		public string BaseDirectory
		{ 
			get { return m_BaseDirectory; } 
			set { m_BaseDirectory = value; }
		}
		
		public string Filename
		{ 
			get { return m_Filename; } 
			set { m_Filename = value; }
		}

		public List<string> Files
		{
			get { return m_Files; } 
		}

		public bool Silent
		{
			get { return m_Silent; }
			set { m_Silent = value; }
		}

		public bool Verbose
		{
			get { return m_Verbose; }
			set { m_Verbose = value; }
		}
	}
}
