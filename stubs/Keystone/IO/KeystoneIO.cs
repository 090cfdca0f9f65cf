// Stands in for Linearstar.Keystone, which no registry serves: what the file formats share.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Linearstar.Keystone.IO
{
	public class KeystoneReader : BinaryReader
	{
		public static readonly Encoding ShiftJis = GetShiftJis ();
		List<object> parts = new List<object> ();
		long mark;

		public Encoding Encoding { get; set; }

		public bool AtEnd
		{
			get { return BaseStream.Position >= BaseStream.Length; }
		}

		static Encoding GetShiftJis ()
		{
			Encoding.RegisterProvider (CodePagesEncodingProvider.Instance);

			return Encoding.GetEncoding (932);
		}

		public static Encoding FromFlag (byte flag)
		{
			return flag == 0 ? Encoding.Unicode : Encoding.UTF8;
		}

		public KeystoneReader (Stream stream)
			: base (new MemoryStream ())
		{
			stream.CopyTo (BaseStream);
			BaseStream.Position = 0;
		}

		public void Skip (long count)
		{
			BaseStream.Position += count;
		}

		public string ReadText ()
		{
			return Encoding.GetString (ReadBytes (ReadInt32 ()));
		}

		public string ReadSjis (int length)
		{
			return ShiftJis.GetString (ReadBytes (length).TakeWhile (i => i != 0).ToArray ());
		}

		public float[] ReadFloats (int count)
		{
			return Enumerable.Range (0, count).Select (i => ReadSingle ()).ToArray ();
		}

		public int ReadIndex (int size)
		{
			return size == 1 ? (sbyte)ReadByte () : size == 2 ? ReadInt16 () : ReadInt32 ();
		}

		public void Mark ()
		{
			parts = new List<object> ();
			mark = BaseStream.Position;
		}

		// Cuts an index out of the bytes and holds the item it names; WriteParts writes its index then.
		public void Hold<T> (int size, List<T> items)
			where T : class, new ()
		{
			Flush ();
			parts.Add (Item (items, ReadIndex (size)));
			mark = BaseStream.Position;
		}

		public List<object> Cut ()
		{
			var result = parts;

			Flush ();
			Mark ();

			return result;
		}

		void Flush ()
		{
			parts.Add (new ArraySegment<byte> (((MemoryStream)BaseStream).GetBuffer (), (int)mark, (int)(BaseStream.Position - mark)).ToArray ());
		}

		// The item at the index, made ahead of its own section when a part names it first.
		public static T Item<T> (List<T> items, int index)
			where T : class, new ()
		{
			while (items.Count <= index)
				items.Add (new T ());

			return index >= 0 ? items[index] : null;
		}
	}

	public class KeystoneWriter : BinaryWriter
	{
		public Encoding Encoding { get; set; }

		public KeystoneWriter (Stream stream)
			: base (stream)
		{
		}

		public void WriteText (string value)
		{
			var bytes = Encoding.GetBytes (value ?? "");

			Write (bytes.Length);
			Write (bytes);
		}

		public void WriteSjis (string value, int length)
		{
			var bytes = KeystoneReader.ShiftJis.GetBytes (value ?? "");

			Array.Resize (ref bytes, length);
			Write (bytes);
		}

		public void WriteFloats (float[] values, params float[] defaults)
		{
			foreach (var i in values ?? defaults)
				Write (i);
		}

		public void WriteIndex (int index, int size)
		{
			if (size == 1)
				Write ((sbyte)index);
			else if (size == 2)
				Write ((short)index);
			else
				Write (index);
		}

		public void WriteParts<T> (List<object> parts, IList<T> items, int size)
		{
			foreach (var i in parts)
				if (i is byte[])
					Write ((byte[])i);
				else
					WriteIndex (items.IndexOf ((T)i), size);
		}
	}
}
