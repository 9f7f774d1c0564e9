/*
 * Keeps two shared caches of socket messages, one keyed by process id and one by process name,
 * which the socket handler fills and the static lookups read. GetDocument and IsPrivate both go
 * through FindDocument, which tries the id cache first and falls back to the name cache.
 * GetDocument then turns the stored message into a DocumentInfo, treating the URL as the document
 * when no document type was sent. The constructor must run before any lookup, because it creates
 * the static caches; it also starts a timer that calls Cleanup every 30 seconds.
 */
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.Helpers;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using System;
using System.Collections.Generic;
using System.IO;
using System.Timers;
using WebSocketSharp;
using WebSocketSharp.Server;
using Timer = System.Timers.Timer;

namespace Plugins.Socket
{
    public partial class DocumentSocketServer
    {
        private readonly int port;
        private WebSocketServer webSocketServer;

        public static LruCache<int?, BrowserMessage> DocumentCacheById { get; private set; }
        public static LruCache<string, BrowserMessage> DocumentCacheByProcessName { get; private set; }

        /// <summary>
        /// Every listed browser maps to "firefox", so a message stored under the name "firefox"
        /// answers name lookups for any of them.
        /// </summary>
        public static Dictionary<string, string> _mapProcessNames = new Dictionary<string, string>
        {
            ["firefox"] = "firefox",
            ["chrome"] = "firefox",
            ["msedge"] = "firefox",
            ["brave"] = "firefox"
        };

        public DocumentSocketServer()
        {
            port = 64103;

            TimeSpan? timeSpan = TimeSpan.FromMinutes(30);

            DocumentCacheById = new LruCache<int?, BrowserMessage>(timeSpan: timeSpan);
            DocumentCacheByProcessName = new LruCache<string, BrowserMessage>(timeSpan: timeSpan);

            // The timer repeats every 30 seconds; the Cleanup call below runs once immediately
            // instead of waiting for the first tick.
            var timer = new Timer { AutoReset = true, Interval = 30 * 1000 };
            timer.Elapsed += Timer_Elapsed;
            timer.Start();

            Cleanup();
        }

        public static DocumentInfo GetDocument(string processName, int? processId)
        {
            var document = FindDocument(processName, processId);

            if (document == null)
                return null;

            return CreateDocumentInfo(document);
        }

        /// <summary>
        /// Uses the DocumentName and DocumentGroup that were sent when present, and derives each
        /// from Document only when it is missing; returns null when no document name can be
        /// obtained.
        /// </summary>
        private static DocumentInfo CreateDocumentInfo(BrowserMessage e)
        {
            // When no type was sent, CreateUrlDocumentInfo turns the message into a Url-type
            // document and calls back here, where the typed branch runs, so the recursion stops
            // after one step.
            if (e.DocumentType == null)
                return CreateUrlDocumentInfo(e);

            var type = e.DocumentType;

            var document = e.DocumentName;

            if (document == null)
                document = ExtractUrl(e.Document, type);

            if (document == null)
                return null;

            var documentGroup = e.DocumentGroup;

            if (documentGroup == null)
                documentGroup = ExtractGroupName(document, type);

            return new DocumentInfo
            {
                DocumentGroupName = documentGroup,
                DocumentName = document,
                DocumentType = type,
                Title = e.Title
            };
        }

        private static DocumentInfo CreateUrlDocumentInfo(BrowserMessage e)
        {
            // This changes the cached message itself, so later lookups find DocumentType already
            // set to Url.
            e.Document = e.Url;
            e.DocumentType = BrowserDocumentTypes.Url;

            return CreateDocumentInfo(e);
        }

        /// <summary>
        /// Only Url-type documents are normalised through UrlHelper; for any other type the raw
        /// Document is returned, and it may be null.
        /// </summary>
        private static string ExtractUrl(string url, string type)
        {
            if (type != BrowserDocumentTypes.Url)
                return url;

            var extractedUrl = UrlHelper.ExtractUrl(url);

            if (extractedUrl == null)
                return null;

            return extractedUrl.ToString();
        }

        /// <summary>
        /// The group is the host for a Url document, the file name for a "file" document
        /// (C:\docs\a.txt gives a.txt), and the document name itself for any other type.
        /// </summary>
        private static string ExtractGroupName(string documentName, string type)
        {
            if (type == BrowserDocumentTypes.Url)
            {
                var extractedUrl = UrlHelper.ExtractUrl(documentName);

                if (extractedUrl == null)
                    return null;

                return extractedUrl.Host;
            }

            if (type == "file")
                return Path.GetFileName(documentName);

            return documentName;
        }

        /// <summary>
        /// Returns null both when no message is cached and when the cached message left IsPrivate
        /// unset.
        /// </summary>
        public static bool? IsPrivate(string processName, int? processId)
        {
            var document = FindDocument(processName, processId);

            if (document == null)
                return null;

            return document.IsPrivate;
        }

        private static BrowserMessage FindDocument(string processName, int? processId)
        {
            var browserMessage = DocumentCacheById.GetValueOrDefault(processId);

            // For example, "Chrome" lowercases to "chrome", maps to "firefox" and is read from the
            // name cache under that key, while an unmapped name such as "opera" is looked up as
            // itself.
            if (browserMessage == null)
                browserMessage = DocumentCacheByProcessName.GetValueOrDefault(_mapProcessNames.GetValueOrDefault(processName.ToLower())?.ToLower() ?? processName.ToLower());

            return browserMessage;
        }

        private void Timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            Cleanup();
        }
    }
}
