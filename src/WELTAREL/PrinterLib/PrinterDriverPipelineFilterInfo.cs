using System;

namespace WELTAREL.PrinterLib
{
    /// <summary>
    /// One filter of a driver's filter pipeline: its DLL, its class and the interfaces it reads
    /// and writes.
    /// </summary>
    public class PrinterDriverPipelineFilterInfo
    {
        public PrinterDriverPipelineFilterInfo(string filterName, string dllFilePath, Guid filterGuid, Guid inputTypeGuid, Guid outputTypeGuid)
        {
            FilterName = filterName;
            DllFilePath = dllFilePath;
            FilterGuid = filterGuid;
            InputTypeGuid = inputTypeGuid;
            OutputTypeGuid = outputTypeGuid;
        }

        public string FilterName { get; }
        public string DllFilePath { get; }
        public Guid FilterGuid { get; }
        public Guid InputTypeGuid { get; }
        public Guid OutputTypeGuid { get; }
    }
}
