using System;

namespace WELTAREL.PrinterLib
{
    /// <summary>
    /// A printer by the name that Windows gives it: "queue" for a local printer, or
    /// "\\server\queue" for a printer shared by a server.
    /// </summary>
    public class PrinterInfo
    {
        private const string ServerPrefix = @"\\";

        /// <param name="printerName">The printer's name as Windows gives it</param>
        /// <param name="isCSR">Whether the job is rendered on the client</param>
        public PrinterInfo(string printerName, bool isCSR)
        {
            PrinterName = printerName;
            IsCSR = isCSR;
            PrintQueueName = printerName;
            ServerName = string.Empty;
            ServerPath = string.Empty;
            if (printerName.StartsWith(ServerPrefix, StringComparison.Ordinal))
            {
                int separator = printerName.IndexOf('\\', ServerPrefix.Length);
                ServerName = printerName.Substring(ServerPrefix.Length, separator - ServerPrefix.Length);
                ServerPath = ServerPrefix + ServerName;
                PrintQueueName = printerName.Substring(separator + 1);
            }
        }

        public string PrinterName { get; }

        /// <summary>
        /// The server's name without backslashes; empty for a local printer.
        /// </summary>
        public string ServerName { get; }

        /// <summary>
        /// "\\server"; empty for a local printer.
        /// </summary>
        public string ServerPath { get; }

        public string PrintQueueName { get; }

        public bool IsLocal { get { return ServerName.Length == 0; } }

        public bool IsCSR { get; }
    }
}
