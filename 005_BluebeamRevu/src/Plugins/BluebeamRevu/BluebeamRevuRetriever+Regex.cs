/*
 * Two case-insensitive patterns capture a document name as group 1 from a window title, followed
 * by a middle segment and a trailing marker; the second requires a backslash path in the middle.
 */
namespace Plugins.BluebeamRevu;

partial class BluebeamRevuRetriever
{
	private const string RevuFileNameWithPipeSplit =
		@"\s*(.+(?:(?:\.[a-z0-9_-]+)+)?)\s*"+
		@"(?:\||-)"+
		@"\s*(?:[a-z0-9_-]+)" +
		@"\s*(?:\||-)"+
		@"\s*(?:Revu|(?:MID1POINT)(?:[a-z0-9]{15}[-]){3}(?:[a-z0-9]{13}))"+
		@"\s*.*";
	
	private const string RevuFileNameWithBackslashSplit =
		@"\s*(.+(?:(?:\.[a-z0-9_-]+)+)?)\s*"+
		@"(?:\||-)"+
		@"\s*\\\\(?:[a-z0-9_-]+\\)+" + 
		@"(?:[a-z0-9_-]+)" +
		@"(?:\.[a-z0-9_-]+)*" +
		@"\s*(?:\||-)"+
		@"\s*(?:Revu|(?:MID1POINT)(?:[a-z0-9]{15}[-]){3}(?:[a-z0-9]{13}))"+
		@"\s*.*";
}
