/*
 * Loads one print filter DLL, asks its exported factory for an IPrintPipelineFilter, initializes
 * it with a channel over the given provider and consumer plus the property bag and manager
 * control, and runs it until StartOperation returns. A failure along the way becomes FILTER_ERROR
 * on the shared status holder instead of escaping Run. The one exception is a COMException from
 * StartOperation, which is ignored when the job was cancelled or when it carries
 * HRESULT_NETNAME_DELETED. The finally block frees the COM filter first, then the DLL, then the
 * channel.
 */
using System;
using System.Runtime.InteropServices;
using System.Reflection;
using WELTAREL.PrinterLib;
using WELTAREL.XpsFilterPipeline;

namespace App.Strings
{
    internal class FilterRunner
    {
        /// <summary>
        /// Compared with COMException.ErrorCode, which holds the HRESULT as a signed int, hence the
        /// unchecked cast.
        /// </summary>
        internal const int HRESULT_NETNAME_DELETED = unchecked((int)0x8007003F);

        /// <summary>
        /// Read from the GuidAttribute of the interop interface, so the IID requested from the DLL
        /// matches the IPrintPipelineFilter declaration.
        /// </summary>
        private readonly static Guid IID_IPrintPipelineFilter = new Guid(((GuidAttribute)GuidAttribute.GetCustomAttribute(typeof(IPrintPipelineFilter), typeof(GuidAttribute))).Value);

        private readonly string filterfilepath;
        private readonly Guid guid;
        private readonly IPrintPipelinePropertyBag propertybag;
        private readonly IPrintPipelineManagerControl managercontrol;
        private readonly IXpsDocumentProvider provider;
        private readonly IXpsDocumentConsumer consumer;
        
        private readonly PipelineStatusHolder previewstatus;

        public FilterRunner(string filterfilepath, Guid guid, IPrintPipelinePropertyBag propertybag, IPrintPipelineManagerControl managercontrol, IXpsDocumentProvider provider, IXpsDocumentConsumer consumer, PipelineStatusHolder previewstatus)
        {
            this.filterfilepath = filterfilepath;
            this.guid = guid;
            this.propertybag = propertybag;
            this.managercontrol = managercontrol;
            this.provider = provider;
            this.consumer = consumer;
            this.previewstatus = previewstatus;
        }

        public void Run()
        {
            IPrintPipelineFilter filter = null;
            InterFilterChannel xfc = null;

            IntPtr dll = IntPtr.Zero;
            try
            {
                xfc = new InterFilterChannel(provider, consumer);

                // function import
                dll = KernelLibrary.LoadLibrary(filterfilepath);

                // Create Instance
                CreateFilterFunction createInstance = (CreateFilterFunction)Marshal.GetDelegateForFunctionPointer(
                                        KernelLibrary.GetProcAddress(dll, "_AutogenCreateInstance@12"),
                                        typeof(CreateFilterFunction));
                // Both GUIDs are passed as 16-byte arrays from ToByteArray, which is the in-memory
                // GUID layout the native side reads through the SizeConst = 16 pointers. If the
                // factory hands back no filter, InitializeFilter throws and the outer catch
                // records FILTER_ERROR.
                createInstance(guid.ToByteArray(), IID_IPrintPipelineFilter.ToByteArray(), out filter);

                // Initialize Filter
                filter.InitializeFilter(xfc, propertybag, managercontrol);

                try
                {
                    // This method is blocking!
                    filter.StartOperation();
                }
                catch (COMException cex)
                {
                    // A cancelled job drops any COMException. A running job drops only
                    // HRESULT_NETNAME_DELETED. Any other code is rethrown and becomes FILTER_ERROR
                    // in the outer catch.
                    if (!previewstatus.IsCancel())
                    {
                        if (cex.ErrorCode != HRESULT_NETNAME_DELETED)
                        {
                            throw cex;
                        }
                    }
                }
                catch (Exception ex)
                {
                    throw ex;
                }
            }
            catch (Exception)
            {
                // A failed stage sends no end marker, so the error stops the stages that wait on it.
                previewstatus.SetError(PipelineStatusError.FILTER_ERROR);
            }
            finally
            {
                // Releasing until the count reaches zero drops every runtime-callable-wrapper
                // reference, so the filter object is gone before FreeLibrary unmaps the code it
                // would run on release.
                if (filter != null)
                {
                    while (Marshal.ReleaseComObject(filter) > 0) ;
                }

                if (dll != IntPtr.Zero)
                {
                    KernelLibrary.FreeLibrary(dll);
                    dll = IntPtr.Zero;
                }
                if (xfc != null)
                {
                    xfc.Dispose();
                    xfc = null;
                }
            }
        }

        #region Native Methods

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate Int32 CreateFilterFunction([MarshalAs(UnmanagedType.LPArray, SizeConst = 16)] Byte[] rclsid, [MarshalAs(UnmanagedType.LPArray, SizeConst = 16)] Byte[] riid, [MarshalAs(UnmanagedType.Interface)] out IPrintPipelineFilter ippFilter);

        private static class KernelLibrary
        {
            [DllImport("kernel32.dll")]
            public static extern IntPtr LoadLibrary(string lpFileName);

            [DllImport("kernel32.dll")]
            public static extern IntPtr GetProcAddress(IntPtr hModule, [MarshalAs(UnmanagedType.LPStr)] String procedureName);

            [DllImport("kernel32.dll")]
            [return: MarshalAs(UnmanagedType.Bool)]
            public static extern bool FreeLibrary(IntPtr hModule);
        }
        #endregion                

    }
}
