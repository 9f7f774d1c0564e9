/*
 * Holds the message shown when Google refuses this plug-in's client id and secret.
 */
namespace ClientPlugins.Timelines.GoogleCalendar
{
    /// <summary>Texts that the plug-in shows.</summary>
    internal static class Resources
    {
        public const string ConflictingClientIdException =
            "Google did not accept the client id and secret of this plug-in, so the calendar can't be authorized.";
    }
}
