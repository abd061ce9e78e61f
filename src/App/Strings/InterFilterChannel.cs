/*
 * Wraps the provider and consumer as COM interface pointers once, at construction, and hands the
 * same pointers to a filter on each RequestReader or RequestWriter call.
 */
using System;
using System.Runtime.InteropServices;
using WELTAREL.XpsFilterPipeline;
using WELTAREL.XpsDocument;

namespace App.Strings
{
    partial class InterFilterChannel : IInterFilterCommunicator, IDisposable
    {
        IntPtr pReader;
        IntPtr pWriter;
        private bool disposed;

        #region Destructor
        ~InterFilterChannel()
        {
            this.Dispose(false);
        }
        #endregion

        #region Constructor
        public InterFilterChannel(IXpsDocumentProvider xpsProvider, IXpsDocumentConsumer xpsConsumer)
        {
            pReader = Marshal.GetComInterfaceForObject(xpsProvider, typeof(IXpsDocumentProvider));
            pWriter = Marshal.GetComInterfaceForObject(xpsConsumer, typeof(IXpsDocumentConsumer));
        }
        #endregion

        #region Methods
        public void RequestReader(out IntPtr ppIReader)
        {
            ppIReader = pReader;
        }

        public void RequestWriter(out IntPtr ppIWriter)
        {
            ppIWriter = pWriter;
        }
        #endregion

        /// <summary>
        /// After an explicit Dispose the finalizer is suppressed, so the finalizer's Dispose(false)
        /// path only runs for instances that were never disposed.
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
