/*
 * Reads a string table once from an embedded resource and returns its entries by numeric id. Each
 * id is the byte position where the string starts, XOR 27328.
 */
using System.Collections.Generic;
using System.IO;
using System.Reflection;

internal sealed class ResourceText
{
	private delegate string StringResolver(int id);

	private sealed class StringTable
	{
		private static readonly StringResolver resolver;

		public static readonly StringTable Instance;

		private Dictionary<int, string> strings;

		static StringTable()
		{
			resolver = Unscramble;
			Instance = new StringTable();
		}

		private StringTable()
		{
			Stream stream = u.dj(Assembly.GetExecutingAssembly().GetManifestResourceStream(resolver(0)));
			long length = stream.Length;
			BinaryReader binaryReader = new BinaryReader(stream);
			strings = new Dictionary<int, string>();
			while (stream.Position < length)
			{
				// The id is taken before ReadString advances the position. For example, the first
				// string gets 0 ^ 27328 = 27328.
				strings.Add((int)stream.Position ^ 27328, binaryReader.ReadString());
			}
		}

		public string Resolve(int id)
		{
			// An id that is not in the table throws KeyNotFoundException.
			return strings[id];
		}
	}

	public static string LookupString(int id)
	{
		return StringTable.Instance.Resolve(id);
	}

	public static string Unscramble(int key)
	{
		char[] array = "\u001a)\u001b\u0001".ToCharArray();
		int num = array.Length;
		while (--num >= 0)
		{
			// Every character is XOR-ed with both a fixed value and the caller's key, so a
			// different key gives a different name.
			array[num] = (char)(array[num] ^ 106 ^ key);
		}
		return new string(array);
	}
}
