/*
 * Parses a binary record file into document entries: a header, a record count, then for each
 * record a fixed prefix followed by the document fields, all read in order from one shared reader.
 */
using System;
using System.IO;
using System.Linq;

internal static class DocumentReader
{
	public static CachedDocument[] ReadDocuments(BinaryReader reader)
	{
		reader.ReadUInt32();
		reader.ReadInt64();
		uint numberOfRecords = reader.ReadUInt32();

		return Enumerable.Range(1, (int)numberOfRecords)
			.Select(_ =>
			{
				reader.ReadInt64();
				reader.ReadBoolean();

				return ReadDocument(reader);
			})
			.ToArray();
	}
	
	private static CachedDocument ReadDocument(BinaryReader reader)
	{
		string folderPath = reader.ReadString();
		string fileName = reader.ReadString();
		// The Int64 is taken as DateTime ticks.
		DateTime lastWriteUtc = new(reader.ReadInt64());
		int revision = reader.ReadInt32();
		string title = reader.ReadString();
		string author = reader.ReadString().Trim();
		return new CachedDocument(folderPath, fileName, lastWriteUtc, revision, title, author);
	}
}
