/*
 * Reads a printer's driver file list from the Windows spooler and turns its filter pipeline
 * configuration, if any, into filter descriptions. GetFilterInfoCollection asks GetDriverFiles for
 * the driver path and the dependent files, then takes the first dependent file whose name ends
 * with pipelineconfig.xml. GetDriverFiles opens the printer, calls GetPrinterDriver at level 3
 * twice, first for the size and then for the data, and copies every string out before the buffer
 * is freed. The configuration file and each filter DLL are resolved against the directory of the
 * driver path.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Xml;

namespace WELTAREL.PrinterLib
{
    /// <summary>
    /// The driver of a printer, as the spooler names its files.
    /// </summary>
    public class PrinterDriverInfo
    {
        /// <summary>
        /// Matched without regard to case against the end of each dependent file name.
        /// </summary>
        private const string PipelineConfigSuffix = "pipelineconfig.xml";

        private readonly PrinterInfo printerInfo;

        public PrinterDriverInfo(PrinterInfo printerInfo)
        {
            this.printerInfo = printerInfo;
        }

        /// <summary>
        /// The filters of the driver's filter pipeline configuration, in pipeline order; none
        /// where the driver has no such configuration.
        /// </summary>
        public PrinterDriverPipelineFilterInfo[] GetFilterInfoCollection()
        {
            string driverPath;
            List<string> dependentFiles;
            GetDriverFiles(out driverPath, out dependentFiles);
            // Both the configuration file and the filter DLLs are looked up in this directory.
            string directory = Path.GetDirectoryName(driverPath);
            List<PrinterDriverPipelineFilterInfo> filters = new List<PrinterDriverPipelineFilterInfo>();
            // Only the first matching file is used; without one the result is an empty array.
            string configFile = dependentFiles.Find(file => file.EndsWith(PipelineConfigSuffix, StringComparison.OrdinalIgnoreCase));
            if (configFile == null)
            {
                return filters.ToArray();
            }
            XmlDocument config = new XmlDocument();
            // Path.GetFileName keeps only the name, so any folder given in the dependent entry is
            // replaced by the driver's directory.
            config.Load(Path.Combine(directory, Path.GetFileName(configFile)));
            // GetElementsByTagName finds Filter elements at any depth, in document order, which
            // gives the pipeline order. A missing attribute reads as an empty string, on which new
            // Guid throws FormatException; a Filter without an Input or Output child throws
            // NullReferenceException.
            foreach (XmlElement filter in config.GetElementsByTagName("Filter"))
            {
                filters.Add(new PrinterDriverPipelineFilterInfo(
                    filter.GetAttribute("name"),
                    Path.Combine(directory, filter.GetAttribute("dll")),
                    new Guid(filter.GetAttribute("clsid")),
                    new Guid(((XmlElement)filter.GetElementsByTagName("Input")[0]).GetAttribute("guid")),
                    new Guid(((XmlElement)filter.GetElementsByTagName("Output")[0]).GetAttribute("guid"))));
            }
            return filters.ToArray();
        }

        /// <summary>
        /// Asks the spooler for the driver's files (DRIVER_INFO_3). Every string points into the
        /// buffer, so all are read before it is freed.
        /// </summary>
        private void GetDriverFiles(out string driverPath, out List<string> dependentFiles)
        {
            IntPtr printer;
            // With SetLastError set, a failure surfaces as a Win32Exception carrying the spooler's
            // error code.
            if (!OpenPrinter(printerInfo.PrinterName, out printer, IntPtr.Zero))
            {
                throw new Win32Exception();
            }
            IntPtr buffer = IntPtr.Zero;
            try
            {
                int needed;
                // This first call has no buffer and only reports the size needed; its failure is
                // expected, so its result is not checked.
                GetPrinterDriver(printer, null, 3, IntPtr.Zero, 0, out needed);
                buffer = Marshal.AllocHGlobal(needed);
                // The second call fills the buffer of the reported size.
                if (!GetPrinterDriver(printer, null, 3, buffer, needed, out needed))
                {
                    throw new Win32Exception();
                }
                // PtrToStructure copies the string fields into managed strings, while
                // pDependentFiles stays a raw pointer into the buffer and is read before the
                // finally block frees it.
                DRIVER_INFO_3 driver = (DRIVER_INFO_3)Marshal.PtrToStructure(buffer, typeof(DRIVER_INFO_3));
                driverPath = driver.pDriverPath;
                // pDependentFiles is a list of strings, each ended by a NUL, closed by an empty one.
                dependentFiles = new List<string>();
                IntPtr next = driver.pDependentFiles;
                string file;
                while (next != IntPtr.Zero && (file = Marshal.PtrToStringUni(next)).Length > 0)
                {
                    dependentFiles.Add(file);
                    // Each step skips the characters and their NUL at two bytes each, for example
                    // 12 bytes past "a.dll".
                    next = new IntPtr(next.ToInt64() + (file.Length + 1) * 2);
                }
            }
            finally
            {
                if (buffer != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(buffer);
                }
                // The printer handle is closed on every path once OpenPrinter has succeeded.
                ClosePrinter(printer);
            }
        }

        #region Native Methods

        /// <summary>
        /// The field order and the Unicode sequential layout must match the native DRIVER_INFO_3
        /// exactly, or every later field is read from the wrong offset.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct DRIVER_INFO_3
        {
            public uint cVersion;
            public string pName;
            public string pEnvironment;
            public string pDriverPath;
            public string pDataFile;
            public string pConfigFile;
            public string pHelpFile;
            /// <summary>
            /// Kept as IntPtr because string marshaling would stop at the first NUL of the
            /// multi-string list.
            /// </summary>
            public IntPtr pDependentFiles;
            public string pMonitorName;
            public string pDefaultDataType;
        }

        [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool OpenPrinter(string pPrinterName, out IntPtr phPrinter, IntPtr pDefault);

        /// <summary>
        /// A null pEnvironment asks for the driver of the current environment.
        /// </summary>
        [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool GetPrinterDriver(IntPtr hPrinter, string pEnvironment, int Level, IntPtr pDriverInfo, int cbBuf, out int pcbNeeded);

        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool ClosePrinter(IntPtr hPrinter);

        #endregion
    }
}
