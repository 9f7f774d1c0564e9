/*
 * Loads four typed number tables (int, long, float, double) from an embedded resource and returns
 * their entries by index. It also rebuilds primitive arrays from a byte buffer. Both paths pass
 * their raw stream through u.dj before reading. The nested store builds its single instance in its
 * static constructor, which first runs when a getter is called.
 */
using System;
using System.IO;
using System.Reflection;

internal class ArrayResources
{
	private delegate string NameSource();

	private sealed class ArrayStore
	{
		private static readonly NameSource nameSource;

		public static readonly ArrayStore Instance;

		internal int[] Ints;

		internal long[] Longs;

		internal float[] Floats;

		internal double[] Doubles;

		static ArrayStore()
		{
			// The name source must be set before Instance is created, because the private
			// constructor calls it.
			nameSource = GetResourceName;
			Instance = new ArrayStore();
		}

		private ArrayStore()
		{
			Stream stream = u.dj(Assembly.GetExecutingAssembly().GetManifestResourceStream(nameSource()));
			Load(stream);
		}

		private void Load(Stream stream)
		{
			BinaryReader reader = new BinaryReader(stream);
			// Each section starts with a count masked by its own XOR key. A count of zero or less
			// leaves that array null.
			int count = reader.ReadInt32() ^ 1673308674;
			if (count > 0)
			{
				Ints = new int[count];
				// The array is filled from the last index down, so the first value in the stream
				// lands at the highest index. For example, a count of 3 writes indices 2, 1 and
				// then 0.
				while (--count >= 0)
				{
					Ints[count] = reader.ReadInt32() ^ 526305541;
				}
			}
			count = reader.ReadInt32() ^ 196594869;
			if (count > 0)
			{
				Longs = new long[count];
				while (--count >= 0)
				{
					Longs[count] = reader.ReadInt64() ^ 1072475836L;
				}
			}
			count = reader.ReadInt32() ^ 640640738;
			if (count > 0)
			{
				Floats = new float[count];
				while (--count >= 0)
				{
					// Unlike the int and long values, float and double values are read without any
					// XOR mask.
					Floats[count] = reader.ReadSingle();
				}
			}
			count = reader.ReadInt32() ^ 250513929;
			if (count > 0)
			{
				Doubles = new double[count];
				while (--count >= 0)
				{
					Doubles[count] = reader.ReadDouble();
				}
			}
		}

		/// <summary>
		/// The header holds a masked count, a type name and a kind byte. Kinds 1 and 2 return byte
		/// and char arrays directly without resolving the type name.
		/// </summary>
		internal static Array ReadArray(Stream stream)
		{
			BinaryReader reader = new BinaryReader(stream);
			int count = reader.ReadInt32() ^ 1991102937;
			string typeName = reader.ReadString();
			byte kind = reader.ReadByte();
			if (kind == 1)
			{
				byte[] bytes = new byte[count];
				reader.Read(bytes, 0, count);
				return bytes;
			}
			if (kind == 2)
			{
				return reader.ReadChars(count);
			}
			// Because throwOnError is true, an unresolvable type name throws here instead of
			// returning null.
			Array array = Array.CreateInstance(Type.GetType(typeName, true), count);
			Fill(kind, array, count, reader);
			return array;
		}

		private static void Fill(byte kind, Array target, int count, BinaryReader reader)
		{
			for (int i = 0; i < count; i++)
			{
				object value;
				switch (kind)
				{
				case 3:
					value = reader.ReadBoolean();
					break;
				case 4:
					value = reader.ReadDouble();
					break;
				case 5:
					value = reader.ReadInt16();
					break;
				case 6:
					value = reader.ReadInt32();
					break;
				case 7:
					value = reader.ReadInt64();
					break;
				case 8:
					value = reader.ReadSByte();
					break;
				case 9:
					value = reader.ReadSingle();
					break;
				case 10:
					value = reader.ReadUInt16();
					break;
				case 11:
					value = reader.ReadUInt32();
					break;
				case 12:
					value = reader.ReadUInt64();
					break;
				case 13:
					value = reader.ReadDecimal();
					break;
				default:
					// Any kind outside 3 to 13 stops the fill with an exception.
					throw new InvalidOperationException();
				}
				target.SetValue(value, i);
			}
		}
	}

	public static int GetInt(int index)
	{
		return ArrayStore.Instance.Ints[index];
	}

	public static long GetLong(int index)
	{
		return ArrayStore.Instance.Longs[index];
	}

	public static float GetFloat(int index)
	{
		return ArrayStore.Instance.Floats[index];
	}

	public static double GetDouble(int index)
	{
		return ArrayStore.Instance.Doubles[index];
	}

	public static Array LoadFromBytes(byte[] data)
	{
		MemoryStream stream = new MemoryStream(data);
		using (Stream source = u.dj(stream))
		{
			return ArrayStore.ReadArray(source);
		}
	}

	/// <summary>
	/// Builds the resource name by XOR-ing each character of a fixed string with one key.
	/// </summary>
	public static string GetResourceName()
	{
		char[] array = ",.31".ToCharArray();
		int num = array.Length;
		while (--num >= 0)
		{
			array[num] = (char)(array[num] ^ 0x58u);
		}
		return new string(array);
	}
}
