/*
 * Looks up strings by numeric id in a table embedded in the assembly. ResourceStrings is loaded
 * once by its static constructor. It finds the resource name through DecodeString(0) and reads
 * every length-prefixed string in the stream into a dictionary.
 */
using System.IO;
using System.Reflection;
using System.Collections.Generic;

internal sealed class StringTable
{
    public static string GetString(int id)
    {
        return ResourceStrings.Instance.Lookup(id);
    }

    public static string DecodeString(int key)
    {
        char[] chars = "Ùæöà".ToCharArray();
        int index = chars.Length;

        while ((index = index - 1) >= 0)
        {
            // Each character is XOR-ed with both 143 and the key, so key 0 applies only the fixed
            // mask.
            chars[index] = (char)(chars[index] ^ 143 ^ key);
        }

        return new string(chars);
    }

    private sealed class ResourceStrings
    {
        private static readonly StringDecoder mDecoder;
        public static readonly ResourceStrings Instance;

        private Dictionary<int, string> mResources;

        static ResourceStrings()
        {
            mDecoder = new StringDecoder(DecodeString);
            Instance = new ResourceStrings();
        }

        private ResourceStrings()
        {
            Stream stream = ao.lq(Assembly.GetExecutingAssembly().GetManifestResourceStream(mDecoder(0)));

            mResources = new Dictionary<int, string>();

            var sReader = new BinaryReader(stream);
            long length = stream.Length;

            while (stream.Position < length)
            {
                // The key is the string's starting offset plus 80, XOR-ed with 30669; the first
                // string, at offset 0, gets 80 ^ 30669 = 30621. Offsets strictly increase and XOR
                // with a constant is one-to-one, so keys never collide.
                mResources.Add(((int)stream.Position + 80) ^ 30669, sReader.ReadString());
            }
        }

        public string Lookup(int id)
        {
            // An id not produced by that formula throws KeyNotFoundException.
            return mResources[id];
        }
    }

    private delegate string StringDecoder(int key);
}
