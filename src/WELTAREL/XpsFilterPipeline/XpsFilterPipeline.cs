/*
 * Runs the printer driver's XPS filters over parts from an IXpsPartGenerator and writes the result
 * into an IXpsData for preview. Start runs the job on the calling thread and StartAsync on a new
 * STA worker. Both take the lock, wait for the previous worker, close the previous package reader
 * and take a new one from the output data. One PipelineStatusHolder is shared by all jobs and
 * reset in each Run. Its status changes and the runner's page events are forwarded as public
 * events that carry the current package reader as identifier.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using WELTAREL.InternalLib;
using WELTAREL.PrinterLib;
using WELTAREL.XpsDocument;
using WELTAREL.XpsFilterPipeline.XpsFilterPipelineConst;
using App.Strings;
using System.Threading;

namespace WELTAREL.XpsFilterPipeline
{
    public class XpsFilterPipeline : IXpsFilterPipeline, IDisposable
    {
        private readonly static Guid PRODUCER_GUID = new Guid(((GuidAttribute)GuidAttribute.GetCustomAttribute(typeof(IXpsDocumentProvider), typeof(GuidAttribute))).Value);
        private readonly static Guid CONSUMER_GUID = new Guid(((GuidAttribute)GuidAttribute.GetCustomAttribute(typeof(IXpsDocumentConsumer), typeof(GuidAttribute))).Value);

        private readonly Object locker = new Object();

        private readonly PrinterInfo printerinfo;
        private readonly PrinterDriverInfo printerdriverinfo;

        // This is the cancel indicator and stop indicator
        private readonly PipelineStatusHolder previewstatus;

        /// <summary>
        /// Replaced on each Start or StartAsync. Cancel uses the latest one, so it must not be
        /// called before a job was started.
        /// </summary>
        private IXpsPartGenerator xpsPartGenerator;
        private IXpsPackageReader xpsPackageReader;
        private IXpsPackagePartWriter xpsPackagePartWriter;

        /// <summary>
        /// The worker thread of the last StartAsync; a new job waits for it before it replaces
        /// the state of the running one.
        /// </summary>
        private Thread runThread;

        #region Events
        public event NewPageEventHandler NewPageEvent;
        public event JobFinishedEventHandler FinishedEvent;
        public event JobCancelledEventHandler CancelledEvent;

        /// <summary>
        /// Statuses other than CANCELLED and FINISHED raise nothing.
        /// </summary>
        private void HandlePreviewStatusChanged(object sender, PreviewStatusChangeEventArgs e)
        {
            if (e.Status == PipelineStatus.CANCELLED)
            {
                HandleCancelled(new JobCancelledEventArgs(xpsPackageReader, e.Error));
            }
            else if (e.Status == PipelineStatus.FINISHED)
            {
                HandleFinished(new JobFinishedEventArgs(xpsPackageReader));
            }
            
        }

        private void HandleNewPage(NewPageEventArgs e)
        {
            if (NewPageEvent != null)
            {
                NewPageEvent(this, e);
            }
        }
        private void HandleFinished(JobFinishedEventArgs e)
        {
            if (FinishedEvent != null)
            {
                FinishedEvent(this, e);
            }
        }
        private void HandleCancelled(JobCancelledEventArgs e)
        {
            if (CancelledEvent != null)
            {
                CancelledEvent(this, e);
            }
        }
        private void HandleEvent_NewPage(object sender, NewPageEventArgs e)
        {
            // The runner's identifier is swapped for the package reader, the same object
            // FinishedEvent and CancelledEvent carry, so subscribers can match pages to the job's
            // output.
            HandleNewPage(new NewPageEventArgs(xpsPackageReader, e.PageNumber, e.FixedPageUri, e.FixedDocumentUri, e.FixedDocumentSequenceUri));
        }
        #endregion

        public XpsFilterPipeline(PrinterInfo printerinfo)
        {
            this.printerinfo = printerinfo;
            this.printerdriverinfo = new PrinterDriverInfo(printerinfo);
            this.previewstatus = new PipelineStatusHolder();
        }

        public void Cancel()
        {
            // The status is set before the generator stops, so stages that check the holder while
            // their input ends can see USER_CANCEL.
            previewstatus.SetError(PipelineStatusError.USER_CANCEL);
            xpsPartGenerator.Cancel();
        }

        public void Start(IXpsPartGenerator inputxps, out IXpsData outputxpsdata)
        {
            lock (locker)
            {
                WaitForRunThread();
                xpsPartGenerator = inputxps;

                // The writer field is passed by ref, so XpsData can set it before Run hands it to
                // the pipeline as the output writer.
                outputxpsdata = new XpsData(ref xpsPackagePartWriter);

                // The reader of the previous job is closed first, so at most one reader stays open
                // per pipeline.
                if (xpsPackageReader != null)
                {
                    xpsPackageReader.CloseReader();
                    xpsPackageReader = null;
                }
                xpsPackageReader = outputxpsdata.GetXpsPackageReader();

                // Run blocks here while the lock is held, so a Start or StartAsync on another
                // thread waits until this job ends.
                Run();
            }
        }

        public void StartAsync(IXpsPartGenerator inputxps, out IXpsData outputxpsdata)
        {
            lock (locker)
            {
                WaitForRunThread();
                xpsPartGenerator = inputxps;

                outputxpsdata = new XpsData(ref xpsPackagePartWriter);

                if (xpsPackageReader != null)
                {
                    xpsPackageReader.CloseReader();
                    xpsPackageReader = null;
                }
                xpsPackageReader = outputxpsdata.GetXpsPackageReader();

                Thread thread = new Thread(new ThreadStart(Run));
                thread.Priority = ThreadPriority.Normal;
                thread.SetApartmentState(ApartmentState.STA);
                thread.Name = Pipeline.THREAD_NAME;
                thread.Start();
                // thread.Start returns before Run ends. The thread is stored while still under the
                // lock, so the next start can join it.
                runThread = thread;
            }
        }

        private void WaitForRunThread()
        {
            // A job started from the worker's own events cannot wait for the worker.
            if (runThread != null && runThread != Thread.CurrentThread)
            {
                runThread.Join();
            }
        }

        private void Run()
        {
            PrintPropertyBag propertybag = null;
            ShutdownListener pipelinecontrol;
            PipelineRunner pipeline = null;
            try
            {
                List<PrinterDriverPipelineFilterInfo> pipelinefilterinfocollection = new List<PrinterDriverPipelineFilterInfo>();
                
                propertybag = new PrintPropertyBag(printerinfo);
                // Create the pipeline manager control
                pipelinecontrol = new ShutdownListener(previewstatus);
                // The shared holder keeps the previous job's status and error until this reset.
                previewstatus.Reset();

                // Register PreviewStatusChange eventhandler
                previewstatus.PreviewStatusChangeEvent += this.HandlePreviewStatusChanged;

                // Query filter collection from driver
                PrinterDriverPipelineFilterInfo[] pipelinefilterinfo = printerdriverinfo.GetFilterInfoCollection();
                for (int i = 0; i < pipelinefilterinfo.Length; i++)
                {
                    // A filter is kept only if it is not blacklisted, takes the provider interface
                    // as input and gives the consumer interface as output. For example, a filter
                    // with any other input type is left out.
                    if (!Constant.FilterBlackList.Contains(pipelinefilterinfo[i].FilterName) && 
                        pipelinefilterinfo[i].InputTypeGuid == PRODUCER_GUID && pipelinefilterinfo[i].OutputTypeGuid == CONSUMER_GUID)
                    {
                        pipelinefilterinfocollection.Add(pipelinefilterinfo[i]);
                    }
                }

                // Create and start the pipeline
                pipeline = new PipelineRunner(pipelinefilterinfocollection.ToArray(), propertybag, pipelinecontrol, previewstatus);
                pipeline.NewPageEvent += this.HandleEvent_NewPage;

                // Blocking until finished
                pipeline.Start(xpsPartGenerator, xpsPackagePartWriter);
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                // FINISHED is set while the handler is still attached, so FinishedEvent can fire
                // even after an error. Only then are the handlers removed and the property bag
                // disposed.
                previewstatus.UpdateStatus(PipelineStatus.FINISHED);
                previewstatus.PreviewStatusChangeEvent -= this.HandlePreviewStatusChanged;
                if (pipeline != null)
                {
                    pipeline.NewPageEvent -= this.HandleEvent_NewPage;
                }
                if (propertybag != null)
                {
                    propertybag.Dispose();
                    propertybag = null;
                }
            }
        }

        /// <summary>
        /// Still not implementing a destructor. This class can be used after the dispose since we are reusing the pipeline
        /// for the Test Print functionality. Of course, you should dispose it when you do not need it anymore. But this
        /// possibility is intentionally left out now. Since the test print job needs some seconds after the meta file has
        /// been created till it is printed...
        /// </summary>
        public void Dispose()
        {
            if (xpsPackageReader != null)
            {
                xpsPackageReader.CloseReader();
                xpsPackageReader = null;
            }
        }
    }
}
