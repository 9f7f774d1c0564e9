/*
 * Reports the drawing open in a running Visio process as a tracked document. CheckForProcess
 * limits this to processes named VISIO. GetDocumentInfo reads the active drawing over COM through
 * GetActiveDocument and stores each result by process ID. When Visio answers busy, it returns the
 * last stored result instead.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using Finkit.ManicTime.Common.Win32.COM;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using ManicTime.Client.Tracker.Win.EventTracking.Publishers.ApplicationTracking.Handlers.DocumentTracking;

namespace Plugins.Visio
{
    [DocumentRetreiver(DocumentCacheOption = DocumentCacheOption.Use)]
    public class VisioRetriever : DocumentRetreiverBase
    {
        /// <summary>
        /// HRESULT for a call the COM server rejects for now. It is compared after casting
        /// ErrorCode to uint, because the int value is negative.
        /// </summary>
        private const uint RpcServerCallRetryLater = 0x8001010A;

        protected override bool CheckForProcess(ApplicationInfo application)
        {
            return string.Equals(application.ProcessName, "VISIO", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Holds the last result for each process ID. A null result from GetActiveDocument is also
        /// stored, so a later busy error returns null.
        /// </summary>
        private readonly Dictionary<string, DocumentInfo> _cache = new Dictionary<string, DocumentInfo>();

        /// <summary>The active drawing; the last one of the process while Visio asks to retry later.</summary>
        protected override DocumentInfo GetDocumentInfo(ApplicationInfo application)
        {
            var processKey = application.ProcessId.ToString();
            try
            {
                return _cache[processKey] = GetActiveDocument();
            }
            catch (COMException ex) when ((uint)ex.ErrorCode == RpcServerCallRetryLater)
            {
                // GetValueOrDefault yields null if this process has never produced a result.
                return _cache.GetValueOrDefault(processKey);
            }
            catch (COMException)
            {
                // Visio is not running, or has no drawing open.
                return null;
            }
        }

        private static DocumentInfo GetActiveDocument()
        {
            dynamic visio = null;
            try
            {
                visio = MarshalEx.GetActiveObject("Visio.Application");

                var activeDocument = ReflectionDynamicWrapperExtension.AsDynamic(visio).ActiveDocument;
                var fullName = ReflectionDynamicWrapperExtension.AsDynamic(activeDocument).FullName;

                if (string.IsNullOrEmpty(fullName))
                    return null;

                return new DocumentInfo
                {
                    DocumentGroupName = Path.GetFileName(fullName),
                    DocumentName = fullName,
                    DocumentType = "DOCUMENT_TYPE"
                };
            }
            finally
            {
                // Runs even when a property read throws, so the application reference is released
                // on every path after it was obtained.
                if (visio != null)
                    Marshal.ReleaseComObject(visio);
            }
        }
    }
}
