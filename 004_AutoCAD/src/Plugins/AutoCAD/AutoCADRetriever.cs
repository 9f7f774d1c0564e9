/*
 * Reports the drawing that a running AutoCAD process has active by asking its COM automation
 * object for the active document's full path and turning that into a DocumentInfo. CheckForProcess
 * limits handling to processes named acad. GetDocumentInfo wraps GetInternal and remembers each
 * result per process id. When AutoCAD says it is busy, that remembered result is returned; other
 * COM failures yield null.
 */
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using Finkit.ManicTime.Common.Win32.COM;

namespace Plugins.AutoCAD
{
    [DocumentRetreiver(DocumentCacheOption = DocumentCacheOption.CacheByProcessId)]
    public class AutoCADRetriever : ManicTime.Client.Tracker.Win.EventTracking.Publishers.ApplicationTracking.Handlers.DocumentTracking.DocumentRetreiverBase
    {
        /// <summary>
        /// HRESULT meaning the COM server is busy and the call should be retried later; compared as
        /// uint because ErrorCode is a signed int.
        /// </summary>
        private const uint RpcServerCallRetryLater = 0x8001010A;

        private readonly Dictionary<string, DocumentInfo> _cachedValues = new Dictionary<string, DocumentInfo>();

        protected override bool CheckForProcess(ApplicationInfo application)
        {
            return string.Equals(application.ProcessName, "acad", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>The active drawing; the last one of the process while AutoCAD asks to retry later.</summary>
        protected override DocumentInfo GetDocumentInfo(ApplicationInfo application)
        {
            // Keying by process id gives each AutoCAD instance its own last result.
            var processKey = application.ProcessId.ToString();
            try
            {
                // Every result is stored, including null for a drawing without a path, so a later
                // busy reply falls back to that null.
                return _cachedValues[processKey] = GetInternal();
            }
            catch (COMException ex) when ((uint)ex.ErrorCode == RpcServerCallRetryLater)
            {
                // Yields null if this process has not answered before.
                return _cachedValues.GetValueOrDefault(processKey);
            }
            catch (COMException)
            {
                // AutoCAD is not running, or has no drawing open.
                return null;
            }
        }

        private DocumentInfo GetInternal()
        {
            const string autoCadAppIdName = "AutoCAD.Application.23";
            const string autoCadDocumentType = "DOCUMENT_TYPE";

            DocumentInfo result = null;
            dynamic acadObject = null;
            try
            {
                // Throws COMException when no object with this ProgID is running, which the caller
                // turns into null.
                acadObject = MarshalEx.GetActiveObject(autoCadAppIdName);

                var autoCadDocumentProperty = ReflectionDynamicWrapperExtension.AsDynamic(acadObject).ActiveDocument;

                var documentFullPathName = ReflectionDynamicWrapperExtension.AsDynamic(autoCadDocumentProperty).FullName;

                // Returning here still runs the finally block, so the COM reference is released.
                if (string.IsNullOrWhiteSpace(documentFullPathName))
                    return null;

                // For example, a full name of C:\Plans\site.dwg gives group C:\Plans and name
                // C:\Plans\site.dwg.
                result = new DocumentInfo
                {
                    DocumentGroupName = Path.GetDirectoryName(documentFullPathName),
                    DocumentName = documentFullPathName,
                    DocumentType = autoCadDocumentType
                };
            }
            finally
            {
                if (acadObject != null)
                {
                    // Runs on every path out of the try, including exceptions.
                    Marshal.ReleaseComObject(acadObject);
                }
            }

            return result;
        }
    }
}
