/*
 * Declares the status and progress enums, two COM interfaces and an event delegate used across the
 * XPS filter pipeline. The COM interfaces bind to native objects by GUID, and progress goes out
 * through ReportProgress as an EXpsJobConsumption value.
 */
using System;
using System.Runtime.InteropServices;
using System.Printing;
using System.Windows.Xps;
using System.Security.Permissions;
using WELTAREL.XpsDocument;
using System.Runtime.InteropServices.ComTypes;

namespace WELTAREL.XpsFilterPipeline {
    /// <summary>
    /// NO_ERROR is 0, so an unset or default(PipelineStatusError) value reads as no error.
    /// </summary>
    public enum PipelineStatusError {
        NO_ERROR,
        OUT_OF_MEMORY,
        USER_CANCEL,
        USER_CLOSE,
        XPSPARTGENERATOR_TIMEOUT,
        XPSPARTGENERATOR_ERROR,
        ERROR_PRINT_CANCELLED,
        FILTER_SHUTDOWN,
        FILTER_ERROR
    }

    public enum PipelineStatus {
        START,
        SPOOLING,
        UPDATING,
        FINISHED,
        CANCELLING,
        CANCELLED
    }

    public enum EXpsJobConsumption {
        XpsJob_DocumentSequenceAdded,
        XpsJob_FixedDocumentAdded,
        XpsJob_FixedPageAdded
    }

    #region interface

    /// <summary>
    /// InterfaceIsIUnknown maps the methods to vtable slots in declaration order, so reordering or
    /// inserting members here breaks every native call.
    /// </summary>
    [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("4DAF1E69-81FD-462D-940F-8CD3DDF56FCA")]
    public interface IInterFilterCommunicator {
        void RequestReader(out IntPtr ppIReader);
        void RequestWriter(out IntPtr ppIWriter);
    } // IInterFilterCommunicator

    [ComImport, Guid("EDC12C7C-ED40-4EA5-96A6-5E4397497A61"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IPrintPipelineProgressReport {
        void ReportProgress(EXpsJobConsumption update);
    }

    #endregion interface

    public delegate void PreviewStatusChangeEventHandler(object sender, PreviewStatusChangeEventArgs rce);

} // namespace WELTAREL.XpsFilterPipeline
