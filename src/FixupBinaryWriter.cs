/*
 * Writes a binary file through a BinaryWriter while letting the caller reserve 4-byte unsigned
 * slots whose values are only known later. WriteBookmark records the current position under a
 * string key and writes a zero placeholder. ResolveBookmark stores the final value in that record,
 * and WriteBookmarks must run last to seek back and overwrite every placeholder. Each record keeps
 * the byte-order setting that was active when it was reserved, so a slot is patched in the same
 * byte order as the data around it.
 */
using System;
using System.Collections;
using System.IO;

namespace MakeBig
{
	public class FixupBinaryWriter
	{
		// Internal Fixup Class
		private class FixupRecord : IComparable
		{
			private object key;
			private UInt32 offset;
			private UInt32 fixupValue;
			private bool endianFlip;
			public object Key { get { return key; } }
			public UInt32 Offset { get { return offset; } }
			/// <summary>
			/// UInt32.MaxValue marks a slot as unresolved, so assigning a value to the same record
			/// a second time throws.
			/// </summary>
			public UInt32 Value
			{
				get { return fixupValue; }
				set { if (IsValid) throw new Exception("Fixup value already specified"); fixupValue = value; }
			}
			public bool EndianFlip
			{ get { return endianFlip; } }
			public bool IsValid { get { return fixupValue != UInt32.MaxValue; } }
			public FixupRecord(object inKey, UInt32 inOffset, bool flipEndian)
			{
				key = inKey;
				offset = inOffset;
				fixupValue = UInt32.MaxValue;
				endianFlip = flipEndian;
			}

			#region IComparable Members
			/// <summary>
			/// Orders records by file position so WriteBookmarks patches them from the start of the
			/// stream forward.
			/// </summary>
			public int CompareTo(object obj)
			{
				return (int)(Offset - ((FixupRecord)obj).Offset);
			}
			#endregion
		}

		private BinaryWriter outputWriter;
		private Hashtable fixups;
		private bool endianFlip;
		public bool EndianFlip { get { return endianFlip; } set { endianFlip = value; } }

		public FixupBinaryWriter(FileStream fs)
		{
			outputWriter = new BinaryWriter(fs);
			fixups = new Hashtable();
			endianFlip = false;
		}

		/// <summary>
		/// Throws for any type other than UInt32, or for a key that is already reserved; all
		/// bookmarks of this writer share one key space.
		/// </summary>
		public void WriteBookmark(string reference, System.Type type)
		{
			if (type != typeof(UInt32)) 
				throw new System.Exception("Only uint's current supported as bookmarks for FixupBinaryWriter");
			if (fixups.ContainsKey(reference))
				throw new System.Exception("Bookmark reference already reserved");
			fixups.Add(reference,new FixupRecord(reference,(UInt32)(outputWriter.Seek(0,SeekOrigin.Current)),endianFlip));
			outputWriter.Write((UInt32)0);
		}

		public void ResolveBookmark(string reference, object value)
		{
			if (value.GetType() != typeof(UInt32)) 
				throw new System.Exception("Only uint's current supported as bookmarks for FixupBinaryWriter");
			FixupRecord record = (FixupRecord)fixups[reference];
			if (record == null)
				throw new Exception("Invalid bookmark reference");
			record.Value = (UInt32)value;
		}

		public long Seek(int offset, SeekOrigin origin)
		{
			return outputWriter.Seek(offset, origin);
		}

		public void Write(UInt32 value)
		{
			if (endianFlip)
			{
				// Reverses the four bytes, e.g. 0x11223344 becomes 0x44332211, so BinaryWriter's
				// little-endian output lands on disk as big-endian.
				UInt32 nvalue = ((value & 0xff) << 24) + ((value & 0xff00) << 8) +
					((value & 0xff0000) >> 8) + ((value & 0xff000000) >> 24);
				outputWriter.Write(nvalue);
			}
			else
				outputWriter.Write(value);
		}

		public void Write(byte[] arr, int start, int len)
		{
			outputWriter.Write(arr,start,len);
		}

		public void Write(char[] value)
		{
			outputWriter.Write(value);
		}

		public void Write(char value)
		{
			outputWriter.Write(value);
		}

		/// <summary>
		/// Throws on the first record that was never resolved, after the records before it in
		/// offset order have already been written.
		/// </summary>
		public void WriteBookmarks()
		{
			// We'll need to restore endian flip after we're done
			bool wasEndianFlip = endianFlip;

			FixupRecord[] resArray = new FixupRecord[fixups.Count];
			fixups.Values.CopyTo(resArray,0);
			Array.Sort(resArray);

			foreach(FixupRecord record in resArray)
			{
				if (!record.IsValid)
					throw new Exception("Fixup not set! - " + record.Key.ToString());
				// Uses each record's own flag rather than the current one; the caller's setting is
				// restored once all slots are patched.
				endianFlip = record.EndianFlip;
				Seek((int)record.Offset, SeekOrigin.Begin);
				Write(record.Value);
			}

			endianFlip = wasEndianFlip;
		}
	}
}
