/*
 * Declares the COM contracts the XPS filter pipeline uses to reach native print objects: a named
 * property bag, a per-printer class object factory, and a consumer that receives XPS document
 * parts as raw interface pointers. It also holds the part tag codes and the managed
 * IXpsFilterPipeline interface with its event delegates. The COM interfaces are matched to native
 * objects by GUID and by vtable order.
 */
using System;
using System.Runtime.InteropServices;
using System.Printing;
using System.Windows.Xps;
using System.Security.Permissions;
using WELTAREL.XpsDocument;
using System.Runtime.InteropServices.ComTypes;

namespace WELTAREL.XpsFilterPipeline {
    #region interfaces

    [ComImport, Guid("8C9E5216-E9F4-4988-B61E-2B57455FB037"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IPrintPipelinePropertyBag {
        void AddProperty([MarshalAs(UnmanagedType.LPWStr)] string pszName, [MarshalAs(UnmanagedType.Struct)] object pVar);
        void GetProperty([MarshalAs(UnmanagedType.LPWStr)] string pszName, [Out, MarshalAs(UnmanagedType.Struct)] out object pVar);
        /// <summary>
        /// PreserveSig hands back the native result as a bool instead of turning a failing HRESULT
        /// into an exception; in the other members here, a failing HRESULT throws.
        /// </summary>
        [PreserveSig]
        bool DeleteProperty([MarshalAs(UnmanagedType.LPWStr)] string pszName);
    } // IPrintPipelinePropertyBag

    [ComImport, Guid("9AF593DD-9B02-48A8-9BAD-69ACE423F88B"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IPrintClassObjectFactory {
        void GetPrintClassObject([MarshalAs(UnmanagedType.LPWStr)] string pszPrinterName, byte[] riid, out IntPtr ppNewObject);
    } // IPrintClassObjectFactory

    [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("4368D8A2-4181-4A9F-B295-3D9A38BB9BA0")]
    public interface IXpsDocumentConsumer {
        /// <summary>
        /// Each method passes a bare IntPtr, so the marshaller does no reference counting and the
        /// caller manages the COM references itself.
        /// </summary>
        void SendXpsUnknown(IntPtr pUnknown);
        void SendXpsDocument(IntPtr ppIXpsDocument);
        void SendFixedDocumentSequence(IntPtr ppIFixedDocumentSequence);
        void SendFixedDocument(IntPtr ppIFixedDocument);
        void SendFixedPage(IntPtr ppIFixedPage);
        void CloseSender();
        /// <summary>
        /// LPStruct passes riid as a pointer to the Guid, the usual REFIID form; the new part comes
        /// back as a raw pointer together with a write stream.
        /// </summary>
        void GetNewEmptyPart([MarshalAs(UnmanagedType.LPWStr)] string uri, [MarshalAs(UnmanagedType.LPStruct)] Guid riid, out IntPtr ppNewObject, out IPrintWriteStream ppWriteStream);
    } // IXpsDocumentConsumer

    #endregion interfaces

    public delegate void NewPageEventHandler(object sender, NewPageEventArgs npe);
    public delegate void JobFinishedEventHandler(object sender, JobFinishedEventArgs fje);
    public delegate void JobCancelledEventHandler(object sender, JobCancelledEventArgs jce);

    /// <summary>
    /// Tags are consecutive from 268435457, and each END tag is its START tag plus 11: for example,
    /// PP_STREAMSTART 268435467 pairs with PP_STREAMEND 268435478. The four status tags follow at
    /// 268435479 to 268435482.
    /// </summary>
    public enum EXpsDocumentPartTag {
        PP_IXPSDDOCUMENTSTART = 268435457,
        PP_IFIXEDDOCUMENTSEQUENCESTART = 268435458,
        PP_IFIXEDDOCUMENTSTART = 268435459,
        PP_IFIXEDPAGESTART = 268435460,
        PP_IPARTTHUMBNAILSTART = 268435461,
        PP_IPARTPRINTTICKETSTART = 268435462,
        PP_IPARTFONTSTART = 268435463,
        PP_IPARTIMAGESTART = 268435464,
        PP_ICOLORPROFILESTART = 268435465,
        PP_IRESOURCEDICTIONARYSTART = 268435466,
        PP_STREAMSTART = 268435467,
        PP_IXPSDDOCUMENTEND = 268435468,
        PP_IFIXEDDOCUMENTSEQUENCEEND = 268435469,
        PP_IFIXEDDOCUMENTEND = 268435470,
        PP_IFIXEDPAGEEND = 268435471,
        PP_IPARTTHUMBNAILEND = 268435472,
        PP_IPARTPRINTTICKETEND = 268435473,
        PP_IPARTFONTEND = 268435474,
        PP_IPARTIMAGEEND = 268435475,
        PP_ICOLORPROFILEEND = 268435476,
        PP_IRESOURCEDICTIONARYEND = 268435477,
        PP_STREAMEND = 268435478,
        PP_RESOURCECACHED = 268435479,
        PP_RESOURCENEW = 268435480,
        PP_SPOOLFILECOMPLETE = 268435481,
        PP_JOBCANCELLED = 268435482
    };

    public interface IXpsFilterPipeline : System.IDisposable {
        void Start(IXpsPartGenerator input, out IXpsData output);
        void StartAsync(IXpsPartGenerator input, out IXpsData output);
        void Cancel();
        event NewPageEventHandler NewPageEvent;
        event JobFinishedEventHandler FinishedEvent;
        event JobCancelledEventHandler CancelledEvent;
    }

} // namespace WELTAREL.XpsFilterPipeline
