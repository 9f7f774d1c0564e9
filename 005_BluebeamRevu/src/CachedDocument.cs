/*
 * Immutable record of one document entry read from the application's record file: its folder, file
 * name, last write time, revision, title and author.
 */
using System;

internal class CachedDocument
{
	public CachedDocument(string folderPath, string fileName, DateTime lastWriteUtc,
		int revision, string title, string author)
	{
		FolderPath = folderPath;
		FileName = fileName;
		LastWriteUtc = lastWriteUtc;
		Revision = revision;
		Title = title;
		Author = author;
	}

	public string FolderPath { get; }
	public string FileName { get; }
	public DateTime LastWriteUtc { get; }
	public int Revision { get; }
	public string Title { get; }
	public string Author { get; }
}
