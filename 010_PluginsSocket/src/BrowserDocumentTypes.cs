namespace Plugins.Socket
{
    /// <summary>Document types that a browser message names.</summary>
    public static class BrowserDocumentTypes
    {
        public const string Url = "url";
        public const string Title = "title";
    }
}
