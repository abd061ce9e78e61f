using System;
using System.Runtime.InteropServices;

namespace WELTAREL.XpsFilterPipeline {
    #region interfaces

    [ComImport, Guid("CDB62FC0-8BED-434E-86FB-A2CAE55F19EA"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IPrintPipelineFilter {
        void InitializeFilter(IInterFilterCommunicator pINegotiation, IPrintPipelinePropertyBag pIPropertyBag, IPrintPipelineManagerControl pIPipelineControl);
        void ShutdownOperation();
        /// <summary>
        /// Blocks until the filter has processed its whole input.
        /// </summary>
        void StartOperation();
    } // IPrintPipelineFilter

    [ComImport, Guid("AA3E4910-5889-4681-91EF-823AD4ED4E44"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IPrintPipelineManagerControl {
        /// <summary>
        /// pReason is an IImgErrorInfo pointer, passed on raw.
        /// </summary>
        void RequestShutdown(int hrReason, IntPtr pReason);
        void FilterFinished();
    } // IPrintPipelineManagerControl

    [ComImport, Guid("B8CF8530-5562-47C4-AB67-B1F69ECF961E"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IXpsDocumentProvider {
        /// <summary>
        /// Hands out an IUnknown pointer that the caller releases; IntPtr.Zero ends the input.
        /// </summary>
        void GetXpsPart(out IntPtr ppIXpsPart);
    } // IXpsDocumentProvider

    #endregion interfaces
} // namespace WELTAREL.XpsFilterPipeline
