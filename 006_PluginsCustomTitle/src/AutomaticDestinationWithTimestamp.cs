using System;
using JumpList.Automatic;

namespace Plugins.CustomTitle
{
	/// <summary>
	/// Jump list recents.
	/// </summary>
	public class AutomaticDestinationWithTimestamp
	{
		private readonly AutomaticDestination automaticDestination;
		private readonly DateTime            timestamp;

		/// <summary>
		/// The automatic destination.
		/// </summary>
		public AutomaticDestination AutomaticDestination { get { return this.automaticDestination; } }

		/// <summary>
		/// The timestamp.
		/// </summary>
		public DateTime Timestamp { get { return this.timestamp; } }

		/// <summary>
		/// Initializes a new instance of the <see cref="AutomaticDestinationWithTimestamp"/> class.
		/// </summary>
		/// <param name="automaticDestination">The automatic destination.</param>
		/// <param name="timestamp">The timestamp.</param>
		public AutomaticDestinationWithTimestamp(AutomaticDestination automaticDestination, DateTime timestamp)
		{
			this.automaticDestination = automaticDestination;
			this.timestamp            = timestamp;
		}
	}
}
