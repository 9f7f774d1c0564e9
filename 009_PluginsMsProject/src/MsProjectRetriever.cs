/*
 * Reports the file open in a running Microsoft Project process as a tracked document.
 * GetDocumentInfo asks the running Project instance through COM for its active project's full
 * path. It remembers the result per process id and falls back to that remembered result while
 * Project answers retry later. Other COM failures yield null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using Finkit.ManicTime.Common.Win32.COM;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using ManicTime.Client.Tracker.Win.EventTracking.Publishers.ApplicationTracking.Handlers.DocumentTracking;

namespace Plugins.MsProject;

[DocumentRetreiver(DocumentCacheOption = DocumentCacheOption.Default)]
public class MsProjectRetriever : DocumentRetreiverBase
{
    /// <summary>
    /// Error code Project returns while busy. ErrorCode is cast to uint before comparing because
    /// this HRESULT is negative as an int.
    /// </summary>
    private const uint RpcServerCallRetryLater = 0x8001010A;

    /// <summary>
    /// Last result per process id string, such as "1234". Each successful call overwrites the
    /// entry, including with null, and entries are never removed.
    /// </summary>
    private readonly Dictionary<string, DocumentInfo> _nameByPid = new();

    protected override bool CheckForProcess(ApplicationInfo application)
    {
        return string.Equals(application.ProcessName, "WINPROJ", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>The active project; the last one of the process while Project asks to retry later.</summary>
    protected override DocumentInfo GetDocumentInfo(ApplicationInfo application)
    {
        var processKey = application.ProcessId.ToString();
        try
        {
            return _nameByPid[processKey] = GetActiveProject();
        }
        catch (COMException ex) when ((uint)ex.ErrorCode == RpcServerCallRetryLater)
        {
            // Yields null if this process has never produced a result.
            return _nameByPid.GetValueOrDefault(processKey);
        }
        catch (COMException)
        {
            // Project is not running, or has no project open.
            return null;
        }
    }

    private static DocumentInfo GetActiveProject()
    {
        dynamic project = null;
        try
        {
            // Binds to a running Project instance and throws COMException when none is registered,
            // which the caller handles.
            project = MarshalEx.GetActiveObject("MSProject.Application");

            var activeProject = ReflectionDynamicWrapperExtension.AsDynamic(project).ActiveProject;
            var fullName = ReflectionDynamicWrapperExtension.AsDynamic(activeProject).FullName;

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
            // Released in finally so the reference is dropped even when reading ActiveProject or
            // FullName throws.
            if (project != null)
                Marshal.ReleaseComObject(project);
        }
    }
}
