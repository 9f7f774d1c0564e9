using System;
using System.IO;
using System.Reflection;

internal class ResourceLoader
{
    public static int GetInt32(int index)
    {
        return Tables.Instance.ints[index];
    }

    public static long GetInt64(int index)
    {
        return Tables.Instance.longs[index];
    }

    public static float GetSingle(int index)
    {
        return Tables.Instance.floats[index];
    }

    public static double GetDouble(int index)
    {
        return Tables.Instance.doubles[index];
    }

    public static Array LoadArray(byte[] data)
    {
        Stream stream = v.dk(new MemoryStream(data));
        try
        {
            return Tables.ReadTypedArray(stream);
        }
        finally
        {
            if (stream != null)
            {
                stream.Dispose();
            }
        }
    }

    public static string DecodeString()
    {
        char[] chars = "ôóîúñ".ToCharArray();

        for (int i = chars.Length - 1; i >= 0; i--)
        {
            chars[i] = (char)(chars[i] ^ 0x96);
        }

        return new string(chars);
    }

    private sealed class Tables
    {
        private static readonly NameProvider resourceName = new NameProvider(DecodeString);
        public static readonly Tables Instance = new Tables();

        internal int[] ints;
        internal long[] longs;
        internal float[] floats;
        internal double[] doubles;

        private Tables()
        {
            Stream stream = v.dk(Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName()));
            LoadArrays(stream);
        }

        private void LoadArrays(Stream input)
        {
            BinaryReader binaryReader = new BinaryReader(input);
            int num;

            if ((num = binaryReader.ReadInt32() ^ 1407635414) > 0)
            {
                ints = new int[num];
                while ((num -= 1) >= 0)
                {
                    ints[num] = binaryReader.ReadInt32() ^ 1178712138;
                }
            }

            if ((num = binaryReader.ReadInt32() ^ 50818742) > 0)
            {
                longs = new long[num];
                while ((num -= 1) >= 0)
                {
                    longs[num] = binaryReader.ReadInt64() ^ 322142622L;
                }
            }

            if ((num = binaryReader.ReadInt32() ^ 460689871) > 0)
            {
                floats = new float[num];
                while ((num -= 1) >= 0)
                {
                    floats[num] = binaryReader.ReadSingle();
                }
            }

            if ((num = binaryReader.ReadInt32() ^ 653296253) > 0)
            {
                doubles = new double[num];
                while ((num -= 1) >= 0)
                {
                    doubles[num] = binaryReader.ReadDouble();
                }
            }
        }

        internal static Array ReadTypedArray(Stream input)
        {
            BinaryReader binaryReader = new BinaryReader(input);
            int count = binaryReader.ReadInt32() ^ 429478637;
            string typeName = binaryReader.ReadString();
            byte kind = binaryReader.ReadByte();
            if (kind == 1)
            {
                byte[] bytes = new byte[count];
                binaryReader.Read(bytes, 0, count);
                return bytes;
            }
            if (kind == 2)
            {
                return binaryReader.ReadChars(count);
            }
            Array array = System.Array.CreateInstance(Type.GetType(typeName, true), count);
            ReadElements(kind, array, count, binaryReader);
            return array;
        }

        private static void ReadElements(byte kind, Array array, int count, BinaryReader binaryReader)
        {
            for (int index = 0; index < count; index++)
            {
                object value;
                switch (kind)
                {
                    case 3:
                        value = binaryReader.ReadBoolean();
                        break;
                    case 4:
                        value = binaryReader.ReadDouble();
                        break;
                    case 5:
                        value = binaryReader.ReadInt16();
                        break;
                    case 6:
                        value = binaryReader.ReadInt32();
                        break;
                    case 7:
                        value = binaryReader.ReadInt64();
                        break;
                    case 8:
                        value = binaryReader.ReadSByte();
                        break;
                    case 9:
                        value = binaryReader.ReadSingle();
                        break;
                    case 10:
                        value = binaryReader.ReadUInt16();
                        break;
                    case 11:
                        value = binaryReader.ReadUInt32();
                        break;
                    case 12:
                        value = binaryReader.ReadUInt64();
                        break;
                    case 13:
                        value = binaryReader.ReadDecimal();
                        break;
                    default:
                        throw new InvalidOperationException();
                }
                array.SetValue(value, index);
            }
        }
    }

    private delegate string NameProvider();
}
