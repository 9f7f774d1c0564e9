/*
 * Serves numeric constants and small arrays from data embedded in the assembly. ArrayData is built
 * once, on first use of Instance, by its static constructor. The resource name comes from
 * DecodeText through a NameProvider delegate, and the stream passes through ao.lq. LoadResource
 * then fills four typed tables, which GetInt32, GetInt64, GetSingle and GetDouble index directly.
 * LoadArray separately decodes one self-describing array from a caller-supplied buffer via
 * ReadArray.
 */
using System;
using System.IO;
using System.Reflection;


internal class DataTables
{
	/// <summary>
	/// Out-of-range indices throw IndexOutOfRangeException. A table whose count was zero or
	/// negative stays null, so any read from it throws NullReferenceException.
	/// </summary>
	public static int    GetInt32(int index)  { return ArrayData.Instance.Ints[index];    }
	public static long   GetInt64(int index)  { return ArrayData.Instance.Longs[index];   }
	public static float  GetSingle(int index) { return ArrayData.Instance.Floats[index];  }
	public static double GetDouble(int index) { return ArrayData.Instance.Doubles[index]; }


	public static Array LoadArray(byte[] buffer)
	{
		using (Stream bStream = ao.lq(new MemoryStream(buffer)))
			return ArrayData.ReadArray(bStream);
	}

	public static string DecodeText()
	{
		char[] chars = "\u001B!9\u001A".ToCharArray();
		int index = chars.Length;

		// Walks from the last character to the first, XOR-ing each with a fixed key to rebuild the
		// resource name.
		while ((index = index - 1) >= 0)
		{
			chars[index] = (char)(chars[index] ^ 113);
		}

		return new string(chars);
	}

	private sealed class ArrayData
	{
		private static readonly NameProvider mNameProvider;
		public static readonly ArrayData Instance;

		internal int[]    Ints;
		internal long[]   Longs;
		internal float[]  Floats;
		internal double[] Doubles;

		static ArrayData()
		{
			mNameProvider = new NameProvider(DecodeText);
			Instance = new ArrayData();
		}

		private ArrayData()
		{
			Stream stream = ao.lq(Assembly.GetExecutingAssembly().GetManifestResourceStream(mNameProvider()));

			LoadResource(stream);
		}

		private void LoadResource(Stream stream)
		{
			int count;

			var sReader = new BinaryReader(stream);

			// Each section starts with its element count XOR-ed with a section-specific constant.
			// Ints and longs are also XOR-ed per element, while floats and doubles are stored raw.
			// Elements are filled from the highest index down, so the stream holds them in reverse
			// order, and the sections must be read in exactly this order.
			count = sReader.ReadInt32() ^ 704686701;
			if (count > 0)
			{
				Ints = new int[count];
				while ((count = count - 1) >= 0)
					Ints[count] = sReader.ReadInt32() ^ 2133591061;
			}

			count = sReader.ReadInt32() ^ 436964260;
			if (count > 0)
			{
				Longs = new long[count];
				while ((count = count - 1) >= 0)
					Longs[count] = sReader.ReadInt64() ^ 1402588427;
			}

			count = sReader.ReadInt32() ^ 1229074708;
			if (count > 0)
			{
				Floats = new float[count];
				while ((count = count - 1) >= 0)
					Floats[count] = sReader.ReadSingle();
			}

			count = sReader.ReadInt32() ^ 647504603;
			if (count > 0)
			{
				Doubles = new double[count];
				while ((count = count - 1) >= 0)
					Doubles[count] = sReader.ReadDouble();
			}
		}

		internal static Array ReadArray(Stream stream)
		{
			Array    Aray;
			string 	 tStr;
			byte 	 type;
			int 	 rank;
			byte[] 	 strm;

			var r = new BinaryReader(stream);

			// The header is the element count (masked), a type name, then a one-byte tag. Tags 1
			// and 2 read bytes or chars directly and ignore the type name.
			rank = r.ReadInt32() ^ 1603433416;
			tStr = r.ReadString();
			type = r.ReadByte();

			if (type == 1)
			{
				strm = new byte[rank];
				r.Read(strm, 0, rank);
				return strm;
			}

			if (type == 2) return r.ReadChars(rank);

			// Type.GetType with throwOnError true fails at once if the named element type cannot
			// be resolved.
			Aray = Array.CreateInstance(Type.GetType(tStr, true), rank);

			popResourceTable(type, Aray, rank, r);

			return Aray;
		}

		private static void popResourceTable(byte type, Array rsrces, int index, BinaryReader ri)
		{
			int step = 0;

			while (step < index)
			{
				object returned;

				// Tags 3 through 13 select the BinaryReader method matching the element type. Any
				// other tag throws InvalidOperationException, including 1 and 2, which never reach
				// here.
				switch (type)
				{
				case 0x03: returned = ri.ReadBoolean();	break;
				case 0x04:  returned = ri.ReadDouble();	break;
				case 0x05: returned = ri.ReadInt16();	break;
				case 0x06:   returned = ri.ReadInt32();	break;
				case 0x07:   returned = ri.ReadInt64();	break;
				case 0x08:  returned = ri.ReadSByte();	break;
				case 0x09:  returned = ri.ReadSingle();	break;
				case 0x0A: returned = ri.ReadUInt16();	break;
				case 0x0B:   returned = ri.ReadUInt32();	break;
				case 0x0C:   returned = ri.ReadUInt64();	break;
				case 0x0D:returned = ri.ReadDecimal();	break;
				default:
					throw new InvalidOperationException();
				}

				rsrces.SetValue(returned, step);
				step = step + 1;
			}
		}
	}

	private delegate string NameProvider();
}
