using System;
using System.IO;
using System.Threading;
using Finkit.ManicTime.Shared.Logging;

namespace Plugins.CustomTitle
{
	/// <summary>
	/// Watches the custom title file and lets you be notified when it has changed.
	/// </summary>
	public class CustomTitleFileWatcher
	{
		private readonly object lockObject = new object();

		private EventHandler changed = delegate { };

		private FileSystemWatcher fileSystemWatcher1;
		private FileSystemWatcher fileSystemWatcher2;

		private readonly string path;

		private readonly string fileName;
		private readonly string directoryPath;
		private readonly string parentDirectoryPath;

		/// <summary>
		/// Event fired when the custom title file is created, changed, deleted or renamed.
		/// </summary>
		/// <remarks>Don't forget to call Start!</remarks>
		public event EventHandler Changed
		{
			add
			{
				EventHandler previous;
				EventHandler current = this.changed;

				do
				{
					previous = current;
					EventHandler combined = (EventHandler)Delegate.Combine(previous, value);
					current = Interlocked.CompareExchange(ref this.changed, combined, previous);
				}
				while (previous != current);
			}
			remove
			{
				EventHandler previous;
				EventHandler current = this.changed;

				do
				{
					previous = current;
					EventHandler removed = (EventHandler)Delegate.Remove(previous, value);
					current = Interlocked.CompareExchange(ref this.changed, removed, previous);
				}
				while (previous != current);
			}
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="CustomTitleFileWatcher"/> class.
		/// </summary>
		public CustomTitleFileWatcher(string path)
		{
			this.path                = path;
			this.fileName            = Path.GetFileName(path);
			this.directoryPath       = Path.GetDirectoryName(path);
			this.parentDirectoryPath = Path.GetDirectoryName(this.directoryPath);
		}

		/// <summary>
		/// Starts watching.
		/// </summary>
		public void Start()
		{
			lock (this.lockObject)
			{
				try
				{
					this.Stop();

					// We are trying to watch changes of the files.
					this.fileSystemWatcher1 = new FileSystemWatcher(this.parentDirectoryPath, this.fileName);

					this.fileSystemWatcher1.Created             += this.FileChanged;
					this.fileSystemWatcher1.Deleted             += this.FileChanged;
					this.fileSystemWatcher1.IncludeSubdirectories = true;
					this.fileSystemWatcher1.EnableRaisingEvents   = true;
					this.fileSystemWatcher1.Renamed             += this.FileRenamed;
					this.fileSystemWatcher1.Changed             += this.FileChanged;

					// We are trying to watch changes to the folder.
					this.fileSystemWatcher2 = new FileSystemWatcher(this.parentDirectoryPath);

					this.fileSystemWatcher2.IncludeSubdirectories = true;
					this.fileSystemWatcher2.EnableRaisingEvents   = true;
					this.fileSystemWatcher2.Renamed             += this.FileRenamed;
				}
				catch (Exception e)
				{
					ApplicationLog.WriteError(e);
				}
			}
		}

		/// <summary>
		/// Stops watching.
		/// </summary>
		public void Stop()
		{
			lock (this.lockObject)
			{
				// Dispose the file watcher.
				if (this.fileSystemWatcher1 != null)
				{
					this.fileSystemWatcher1.EnableRaisingEvents = false;

					this.fileSystemWatcher1.Created -= this.FileChanged;
					this.fileSystemWatcher1.Deleted -= this.FileChanged;
					this.fileSystemWatcher1.Renamed -= this.FileRenamed;
					this.fileSystemWatcher1.Changed -= this.FileChanged;

					this.fileSystemWatcher1.Dispose();
					this.fileSystemWatcher1 = null;
				}

				// Dispose the folder watcher.
				if (this.fileSystemWatcher2 != null)
				{
					this.fileSystemWatcher2.EnableRaisingEvents = false;

					this.fileSystemWatcher2.Renamed -= this.FileRenamed;

					this.fileSystemWatcher2.Dispose();
					this.fileSystemWatcher2 = null;
				}
			}
		}

		private void FileChanged(object sender, FileSystemEventArgs e)
		{
			lock (this.lockObject)
			{
				if (this.fileSystemWatcher1 != null)
				{
					if (string.Compare(e.FullPath, this.path, StringComparison.OrdinalIgnoreCase) == 0)
					{
						this.OnChanged();
					}
				}
			}
		}

		private void FileRenamed(object sender, RenamedEventArgs e)
		{
			if (string.Compare(e.OldFullPath, this.directoryPath, StringComparison.OrdinalIgnoreCase) == 0 && File.Exists(Path.Combine(e.FullPath, this.fileName)))
			{
				// The custom title directory was renamed while holding the custom title file.
				this.OnChanged();
				return;
			}

			if (string.Compare(e.FullPath, this.directoryPath, StringComparison.OrdinalIgnoreCase) == 0 && File.Exists(Path.Combine(e.FullPath, this.fileName)))
			{
				// A directory holding the custom title file was renamed to the custom title directory.
				this.OnChanged();
				return;
			}

			if (string.Compare(e.OldFullPath, this.path, StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(e.FullPath, this.path, StringComparison.OrdinalIgnoreCase) == 0)
			{
				this.OnChanged();
			}
		}

		private void OnChanged()
		{
			this.changed(this, EventArgs.Empty);
		}
	}
}
