// Stand-in for the jump-list reader (not served on NuGet): reads the DestList stream of an
// .automaticDestinations-ms compound file through OpenMcdf. The app id is the file's name.
using System.IO;
using JumpList.Automatic;
using OpenMcdf;
using System.Text;

namespace JumpList
{
    public static class JumpList
    {
        private const int HeaderSize = 32;

        public static AutomaticDestination LoadAutoJumplist(string path)
        {
            using var root = RootStorage.OpenRead(path);
            using var stream = root.OpenStream("DestList");
            using var reader = new BinaryReader(stream, Encoding.Unicode);

            var version = reader.ReadInt32();
            var count = reader.ReadInt32();
            stream.Position = HeaderSize;

            var entries = new List<DestListEntry>();
            for (var i = 0; i < count; i++)
            {
                var start = stream.Position;
                stream.Position = start + 100;
                var lastModified = DateTimeOffset.FromFileTime(reader.ReadInt64());
                // Windows 7 lists (version 1) keep the path's length at 112; later ones at 128, and end each entry with 4 more bytes.
                stream.Position = start + (version == 1 ? 112 : 128);
                var pathLength = reader.ReadUInt16();
                var entryPath = new string(reader.ReadChars(pathLength));
                if (version != 1)
                    reader.ReadInt32();
                // Only the path and last-modified time are kept; the library's DestListEntry also
                // gives fields such as pin status and access count.
                entries.Add(new DestListEntry(entryPath, lastModified));
            }

            return new AutomaticDestination(new AppIdInfo(Path.GetFileNameWithoutExtension(path)), path, entries);
        }
    }
}

namespace JumpList.Automatic
{
    public class AutomaticDestination
    {
        public AutomaticDestination(AppIdInfo appId, string sourceFile, IReadOnlyList<DestListEntry> destListEntries)
        {
            AppId = appId;
            SourceFile = sourceFile;
            DestListEntries = destListEntries;
        }

        public AppIdInfo AppId { get; }
        public string SourceFile { get; }
        public IReadOnlyList<DestListEntry> DestListEntries { get; }
    }

    public class AppIdInfo
    {
        public AppIdInfo(string appId) => AppId = appId;

        public string AppId { get; }
    }

    public class DestListEntry
    {
        public DestListEntry(string path, DateTimeOffset lastModified)
        {
            Path = path;
            LastModified = lastModified;
        }

        public string Path { get; }
        public DateTimeOffset LastModified { get; }
    }
}
