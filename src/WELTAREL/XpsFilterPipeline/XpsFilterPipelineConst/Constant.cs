using System.Collections.ObjectModel;

namespace WELTAREL.XpsFilterPipeline.XpsFilterPipelineConst
{
    public static class Constant
    {
        /// <summary>
        /// The names of the filters that are never run. This library knows none.
        /// </summary>
        public static readonly ReadOnlyCollection<string> FilterBlackList = new ReadOnlyCollection<string>(new string[0]);

        #region Names of the properties in the filters' property bag

        /// <summary>
        /// XPS_FP_PRINTER_NAME of the Windows filter pipeline.
        /// </summary>
        public const string KMFPP_PN_PRINTERNAME = "PrinterName";
        public const string KMFPP_PN_KMPRINTTICKETSTREAM = "KMPrintTicketStream";
        public const string KMFPP_PN_DEFAULTPRINTTICKETSTREAM = "DefaultPrintTicketStream";
        public const string KMFPP_PN_PREVIEW = "Preview";
        public const string KMFPP_PN_USERNAME = "UserName";
        public const string KMFPP_PN_DEVICENAME = "DeviceName";

        #endregion
    }
}
