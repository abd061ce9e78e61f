/*
 * Declares Win32 calls and constants for named pipes, overlapped file I/O, wait handles and SDDL
 * security descriptors, for use through P/Invoke.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.AccessControl;
using System.Security.Principal;
using Microsoft.Win32.SafeHandles;
using WELTAREL.XpsFilterPipeline;

namespace WELTAREL.XpsFilterPipeline
{
    public static class NativeMethods
    {
        public const int WAIT_OBJECT_0 = 0;
        /// <summary>
        /// WaitForSingleObject returns WAIT_OBJECT_0 once the handle is signaled, and WAIT_TIMEOUT
        /// if the given milliseconds pass first.
        /// </summary>
        public const int WAIT_TIMEOUT = 0x102;

        /// <summary>
        /// GetLastError value after an overlapped ReadFile, WriteFile or ConnectNamedPipe that has
        /// started but not finished; the result is then collected with GetOverlappedResult.
        /// </summary>
        public const int ERROR_IO_PENDING = 997;
        public const int ERROR_SUCCESS = 0;
        /// <summary>
        /// Reported when the other end of a pipe has been closed.
        /// </summary>
        public const int ERROR_BROKEN_PIPE = 109;

        public const int MAX_PATH = 260;

        public const int PIPE_ACCESS_INBOUND = 0x00000001;
        public const int PIPE_ACCESS_DUPLEX = 0x00000003;

        /// <summary>
        /// With this flag CreateNamedPipe fails if a pipe of the same name already exists.
        /// </summary>
        public const int FILE_FLAG_FIRST_PIPE_INSTANCE = 0x00080000;
        /// <summary>
        /// Handles opened with this flag need a non-null lpOverlapped on every ReadFile, WriteFile
        /// and ConnectNamedPipe call.
        /// </summary>
        public const int FILE_FLAG_OVERLAPPED = 0x40000000;

        public const int PIPE_NOWAIT = 0x00000001;
        public const int PIPE_TYPE_BYTE = 0x00000000;

        /// <summary>
        /// In milliseconds: 300000 is five minutes.
        /// </summary>
        public const int PIPE_TIMEOUT = 300000;
        public const int PIPE_RETRIES = 1;
        
        [StructLayout(LayoutKind.Sequential)]
        public struct SECURITY_ATTRIBUTES
        {
            /// <summary>
            /// Must be set to Marshal.SizeOf(typeof(SECURITY_ATTRIBUTES)) before the struct is
            /// passed to Win32.
            /// </summary>
            public int nLength;
            public IntPtr lpSecurityDescriptor;
            public int bInheritHandle;
        }
        
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool WriteFile(
            IntPtr hFile,                   // handle to file
            IntPtr lpBuffer,                // data buffer
            UInt32 nNumberOfBytesToWrite,   // number of bytes to write
            out UInt32 lpNumberOfBytesWritten,// out number of bytes written
            IntPtr lpOverlapped);            // overlapped buffer

        /// <summary>
        /// Waits until an instance of the named pipe is available for connection or the time-out elapses.
        /// </summary>
        /// <param name="lpNamedPipeName">The name of the named pipe.</param>
        /// <param name="nTimeOut">Specifies the number of milliseconds that the function will wait for an instance of the named pipe to be available.</param>
        [DllImport("kernel32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool WaitNamedPipe(string lpNamedPipeName, uint nTimeOut);

        /// <summary>
        /// Returns nonzero on success. The descriptor it allocates is owned by the caller and freed
        /// with LocalFree. StringSDRevision is the SDDL revision, which is 1.
        /// </summary>
        [DllImport("Advapi32.dll", SetLastError = true)]
        public static extern Int32 ConvertStringSecurityDescriptorToSecurityDescriptor(
            string StringSecurityDescriptor,
            Int32 StringSDRevision,
            out IntPtr SecurityDescriptor,
            out UInt32 securityDescriptorSize
        );

        [DllImport("kernel32.dll")]
        public static extern bool ConnectNamedPipe(IntPtr hNamedPipe, IntPtr lpOverlapped);

        [DllImport("kernel32.dll")]
        public static extern bool DisconnectNamedPipe(IntPtr hNamedPipe);

        [DllImport("Kernel32.dll", SetLastError = true)]
        public static extern IntPtr CreateNamedPipe(
                              String pipeName,
                              UInt32 openMode,
                              UInt32 pipeMode,
                              UInt32 maxInstances,
                              UInt32 outBufferSize,
                              UInt32 inBufferSize,
                              UInt32 defaultTimeout,
                              IntPtr securityAttributes);

        [DllImport("kernel32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool CancelIo(IntPtr hFile);

        /// <summary>
        /// With bWait true this blocks until the overlapped operation completes; with false it
        /// fails with ERROR_IO_INCOMPLETE while the operation is still running.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool GetOverlappedResult(IntPtr hFile,IntPtr lpOverlapped, out uint lpNumberOfBytesTransferred,bool bWait);

        /// <summary>
        /// Declared with an int result: nonzero means success.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern int ReadFile(IntPtr handle, IntPtr bytes, uint numBytesToRead, out uint numBytesRead, IntPtr lpOverlapped);

        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern IntPtr CreateFile(string lpFileName, uint dwDesiredAccess, uint dwShareMode, IntPtr lpSecurityAttributes, uint dwCreationDisposition, uint dwFlagsAndAttributes, IntPtr hTemplateFile);

        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern int CloseHandle(IntPtr handle);

        [DllImport("kernel32", SetLastError = true, ExactSpelling = true)]
        public static extern int WaitForSingleObject(IntPtr handle, int milliseconds);

        [DllImport("kernel32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public extern static bool ResetEvent(IntPtr hEvent);

        /// <summary>
        /// The value CreateFile and CreateNamedPipe return on failure, not IntPtr.Zero.
        /// </summary>
        public static IntPtr INVALID_HANDLE_VALUE = new IntPtr(-1);
    }
}
