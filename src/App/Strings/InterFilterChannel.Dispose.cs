using System;
using System.Runtime.InteropServices;

namespace App.Strings
{
    partial class InterFilterChannel
    {
        /// <summary>
        /// Releases the reader and writer pointers once; both are unmanaged, so the finalizer
        /// releases them too.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (!disposed)
            {
                Marshal.Release(pReader);
                Marshal.Release(pWriter);
                pReader = IntPtr.Zero;
                pWriter = IntPtr.Zero;
                disposed = true;
            }
        }
    }
}
