namespace WELTAREL.XpsFilterPipeline {

    using WELTAREL.PrinterLib;
    using System;
    using System.Printing;

    /// <summary>
    ///    Printer Jobstatus 
    /// </summary>
    public class PrinterJobInfo : IDisposable {
        private PrintServer server;
        private PrintQueue queue;
        private int jobId;
        private bool isDisposed = false;

        /// <summary>
        ///     Constructor.
        /// </summary>
        /// <param name="pinfo">Printer Info</param>
        /// <param name="jobid">Job ID</param>
        public PrinterJobInfo(PrinterInfo pinfo, int jobid) {
            // A local printer uses the local print server; a remote one uses the server path from
            // the printer info.
            if (pinfo.IsLocal) {
                server = new PrintServer();
            } else {
                server = new PrintServer(pinfo.ServerPath);
            }
            queue = new PrintQueue(server, pinfo.PrintQueueName);
            this.jobId = jobid;
        }

        /// <summary>
        ///     Constructor.
        /// </summary>
        /// <param name="server">Print Server</param>
        /// <param name="printer">Printer</param>
        /// <param name="jobid">Job ID</param>
        public PrinterJobInfo(string server, string printer, int jobid) {
            // A null or empty server name means the local server; any other name gets a \\ prefix.
            this.server = (server == null || server.Length == 0) ? new PrintServer() : new PrintServer("\\\\" + server);
            queue = new PrintQueue(this.server, printer);
            this.jobId = jobid;
        }

        /// <summary>
        ///     Printer is offline
        /// </summary>
        /// <returns>printer Is Offline</returns>
        public bool IsPrinterOffline() {
            bool result = false;
            if (queue != null) {
                result = queue.IsOffline;
            }

            return result;
        }

        /// <summary>
        ///     Cancel Job.
        /// </summary>
        public void CancelJob() {
            try {
                // Failures, such as a job that has already gone, are swallowed, so a cancel
                // request never throws.
                using (PrintSystemJobInfo jobInfo = PrintSystemJobInfo.Get(queue, this.jobId)) {
                    if (jobInfo != null) {
                        jobInfo.Cancel();
                    }
                }
            } catch (Exception) {
            }
        }

        /// <summary>
        ///     JobStatus is Cancel
        /// </summary>
        /// <returns>JobStatus is Cancel</returns>
        public bool IsPrintJobCancelled() {
            PrintJobStatus status = this.GetJobStatus();
            // Both a finished delete and one still in progress count as cancelled.
            if (((status & PrintJobStatus.Deleted) == PrintJobStatus.Deleted) || ((status & PrintJobStatus.Deleting) == PrintJobStatus.Deleting)) {
                return true;
            }
            return false;
        }

        /// <summary>
        ///     JOBs are in the print queue
        /// </summary>
        /// <returns>JOBs are in the print queue</returns>
        public bool IsPrintJobStillInPrintQueue() {
            try {
                // Need refresh because really cached info by func GetPrintJobInfoCollection()
                // So We need get new info.
                queue.Refresh();
                // Disposing the collection disposes each job info that it holds.
                using (PrintJobInfoCollection jobInfoCollection = queue.GetPrintJobInfoCollection()) {
                    foreach (PrintSystemJobInfo pji in jobInfoCollection) {
                        if (pji.JobIdentifier == this.jobId) {
                            return true;
                        }
                    }
                }
            } catch (Exception) {
            }

            return false;
        }

        /// <summary>
        ///     JobStatus Error
        /// </summary>
        /// <returns>JobStatus Error is cancel</returns>
        public bool IsPrintJobError() {
            PrintJobStatus status = GetJobStatus();
            // An Error flag counts only when Error, Printing and Retained are not all set
            // together; that combination is reported by IsPrintJobErrorRetained instead.
            if (((status & PrintJobStatus.Error) == PrintJobStatus.Error) && ((status & (PrintJobStatus.Error | PrintJobStatus.Printing | PrintJobStatus.Retained)) != (PrintJobStatus.Error | PrintJobStatus.Printing | PrintJobStatus.Retained))) {
                return true;
            }
            return false;
        }

        /// <summary>
        ///     JobStatus Error.
        /// </summary>
        /// <returns>JobStatus Error.</returns>
        public bool IsPrintJobErrorRetained() {
            PrintJobStatus status = GetJobStatus();
            if ((status & (PrintJobStatus.Error | PrintJobStatus.Printing | PrintJobStatus.Retained)) == (PrintJobStatus.Error | PrintJobStatus.Printing | PrintJobStatus.Retained)) {
                return true;
            }
            return false;
        }

        /// <summary>
        ///     OK Jobstatus. not cancel not error.
        /// </summary>
        /// <returns>OK Jobstatus. not cancel not error</returns>
        public bool IsPrintJobStatusOK() {
            if (!IsPrintJobCancelled() && !IsPrintJobError()) {
                return true;
            } else {
                return false;
            }
        }

        /// <summary>
        ///     Get JobStatus.
        /// </summary>
        /// <returns>JobStatus</returns>
        private PrintJobStatus GetJobStatus() {
            // None is returned when no job info is found.
            PrintJobStatus status = PrintJobStatus.None;
            PrintSystemJobInfo jobInfo = PrintSystemJobInfo.Get(queue, this.jobId);
            if (jobInfo != null) {
                status = jobInfo.JobStatus;
                jobInfo.Dispose();
            }

            return status;
        }

        ///<summary>
        /// Finalizer.
        ///</summary>
        ~PrinterJobInfo() {
            Dispose(false);
        }

        /// <summary>
        ///    Dispose.
        /// </summary>
        public void Dispose() {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        ///    Dispose.
        /// </summary>
        private void Dispose(bool disposing) {
            // Guarded so a second Dispose, or the finalizer after Dispose, does nothing; the
            // finalizer leaves the managed print objects alone.
            if (!this.isDisposed) {
                if (disposing) {
                    // managed resource release
                    if (queue != null) {
                        queue.Dispose();
                        queue = null;
                    }

                    if (server != null) {
                        server.Dispose();
                        server = null;
                    }

                }
                this.isDisposed = true;
            }
        }
    }
}
