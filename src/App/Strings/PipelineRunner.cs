/*
 * Runs a print-filter chain with one thread per stage, passing XPS part pointers from stage to
 * stage through queues. Start creates the first queue for a loader thread. For each configured
 * filter it then adds an output queue and a FilterRunner whose XpsPartProvider reads the previous
 * queue and whose XpsQueueConsumer writes the new one, so filter i reads queue i and writes queue
 * i+1. The calling thread then runs PrintOutput and joins every worker, and the finally block
 * tears the shared lists down. All stages share one PipelineStatusHolder, which XpsPartProvider
 * polls so it can stop waiting once the pipeline leaves the updating or spooling states.
 */
namespace App.Strings {

    using WELTAREL.PrinterLib;
    using WELTAREL.XpsDocument;
    using WELTAREL.XpsFilterPipeline;
    using System;
    using System.Collections.Generic;
    using System.Runtime.CompilerServices;
    using System.Threading;

    /// <summary>
    ///     Pipeline Controller
    ///     Main Class for running Pipeline
    /// </summary>
    internal partial class PipelineRunner {
        /// <summary>
        /// Filters in chain order; their position in this array fixes which queue each filter reads
        /// and which it writes.
        /// </summary>
        private readonly PrinterDriverPipelineFilterInfo[] filterInfoList;
        private readonly IPrintPipelinePropertyBag printerPropertyBag;
        private readonly IPrintPipelineManagerControl printerManagerControl;
        private readonly PipelineStatusHolder pipelineStatus;
        /// <summary>
        /// These three lists run in parallel by queue position: entry 0 belongs to the loader and
        /// entry i+1 is the output of filter i, so three filters give four entries in each list.
        /// </summary>
        private readonly List<Queue<IntPtr>> queueList;
        private readonly List<object> queueLockList;
        private readonly List<AutoResetEvent> queueEventList;
        /// <summary>
        /// Created at the start of Start and shared by every XpsQueueConsumer; the finally block
        /// disposes it and sets it back to null.
        /// </summary>
        private XpsPartFactory spoolingFactory;
        private IXpsPartGenerator inputXpsGenerator;
        /// <summary>
        /// Serialises the teardown in Start's finally block.
        /// </summary>
        private object pipeControllerDisposeLock = new object();
        private NewPageEventHandler newPageEvent;

        /// <summary>
        ///     Constructor.
        /// </summary>
        /// <param name="filterinfolist">Filters of the pipeline</param>
        /// <param name="propertybag">Property bag</param>
        /// <param name="managercontrol">Manager control</param>
        /// <param name="pipelinestatus">Status of Pipeline</param>
        public PipelineRunner(PrinterDriverPipelineFilterInfo[] filterinfolist, IPrintPipelinePropertyBag propertybag, IPrintPipelineManagerControl managercontrol, PipelineStatusHolder pipelinestatus) {
            filterInfoList = filterinfolist;
            printerPropertyBag = propertybag;
            printerManagerControl = managercontrol;
            pipelineStatus = pipelinestatus;
            // The lists start empty, Start fills them and its finally block clears them, so they
            // hold entries only while a run is in progress.
            queueList = new List<Queue<IntPtr>>();
            queueLockList = new List<object>();
            queueEventList = new List<AutoResetEvent>();
            spoolingFactory = null;
        }

        /// <summary>
        ///     Start Pipeline.
        /// </summary>
        /// <param name="inputxps">Target XPS to process</param>
        /// <param name="outputxps">XPS after process</param>
        /// <returns>void</returns>
        public void Start(IXpsPartGenerator inputxps, IXpsPackagePartWriter outputxps) {
            try {
                List<Thread> threadList = new List<Thread>();
                spoolingFactory = new XpsPartFactory();

                // This first queue, lock and event are the loader's output and become the first
                // filter's input.
                Queue<IntPtr> inQueue = new Queue<IntPtr>();
                queueList.Add(inQueue);

                object inLock = new object();
                queueLockList.Add(inLock);

                AutoResetEvent inEvent = new AutoResetEvent(false);
                queueEventList.Add(inEvent);

                inputXpsGenerator = inputxps;

                AutoResetEvent outEvent;

                // The loader is the first entry in threadList, so it is the first thread joined.
                Thread loaderThread = new Thread(new ThreadStart(LoadThread));
                loaderThread.Priority = ThreadPriority.Normal;
                // Every worker, loader and filters alike, runs in a single-threaded apartment.
                loaderThread.SetApartmentState(ApartmentState.STA);
                loaderThread.Name = "Loader";
                loaderThread.Start();
                threadList.Add(loaderThread);

                int filterIndex = 0;
                foreach (PrinterDriverPipelineFilterInfo filterinfo in filterInfoList) {
                    Queue<IntPtr> outQueue = new Queue<IntPtr>();
                    queueList.Add(outQueue);
                    object outLock = new object();
                    queueLockList.Add(outLock);

                    outEvent = new AutoResetEvent(false);
                    queueEventList.Add(outEvent);

                    // The provider wraps the previous stage's queue and the consumer wraps the new
                    // one; filterIndex gives the consumer the filter's position in the chain.
                    IXpsDocumentProvider inIXpsPartProvider = new XpsPartProvider(inQueue, inLock, inEvent, pipelineStatus);
                    IXpsDocumentConsumer outIXpsPartConsumer = new XpsQueueConsumer(outQueue, outLock, spoolingFactory, filterIndex, outEvent);

                    FilterRunner filter = new FilterRunner(filterinfo.DllFilePath, filterinfo.FilterGuid, printerPropertyBag, printerManagerControl, inIXpsPartProvider, outIXpsPartConsumer, pipelineStatus);
                    Thread filterThread = new Thread(new ThreadStart(filter.Run));
                    filterThread.Priority = ThreadPriority.Normal;
                    filterThread.SetApartmentState(ApartmentState.STA);
                    filterThread.Name = filterinfo.FilterName;
                    filterThread.Start();
                    threadList.Add(filterThread);

                    // Making this filter's output the next input links the chain. With no filters
                    // the loop is skipped, only the loader runs, and its queue is the only one.
                    inQueue = outQueue;
                    inLock = outLock;
                    inEvent = outEvent;

                    filterIndex++;
                }

                // PrintOutput runs on the calling thread while the workers run; the Join that
                // follows keeps Start from returning until every worker has ended.
                PrintOutput(outputxps);

                threadList.ForEach(param => { param.Join(); });
            } catch (Exception e) {
                throw e;

            } finally {
                // Teardown runs on success and on failure: events are closed, the lists cleared,
                // the input generator cancelled and the factory disposed, and the null check with
                // reset keeps a second pass from disposing it again.
                lock (pipeControllerDisposeLock) {
                    foreach (AutoResetEvent queueEvent in queueEventList) queueEvent.Close();
                    queueEventList.Clear();
                    queueList.Clear();
                    queueLockList.Clear();
                    inputXpsGenerator.Cancel();
                    if (spoolingFactory != null) { spoolingFactory.Dispose(); spoolingFactory = null; }
                }
            }
        }

        /// <summary>
        ///     NewPage Event.
        /// </summary>
        public event NewPageEventHandler NewPageEvent {
            // Synchronized accessors lock on the instance, so handlers added or removed from
            // several threads do not lose updates to the delegate.
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { newPageEvent += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { newPageEvent -= value; }
        }
    }



}

namespace App.Strings {

    using WELTAREL.XpsFilterPipeline;
    using System;
    using System.Collections.Generic;
    using System.Threading;

    /// <summary>
    ///     Pipeline XpsProvider
    /// </summary>
    internal class XpsPartProvider : IXpsDocumentProvider {
        /// <summary>
        /// Shared with the stage that fills this queue; every read of it here goes through
        /// queueLock.
        /// </summary>
        private Queue<IntPtr> queue;
        private object queueLock;
        private AutoResetEvent queueEvent;
        private PipelineStatusHolder pipelineStatus;
        /// <summary>
        /// Set once a call yields no part; from then on every call returns IntPtr.Zero without
        /// waiting.
        /// </summary>
        private bool isCancelled;

        /// <summary>
        ///     Constructor.
        /// </summary>
        /// <param name="xpsParts">Queue of XpsParts</param>
        /// <param name="xpsPartsLock">Lock of the queue</param>
        /// <param name="xpsPartEvent">Event signalled on a new XpsPart</param>
        /// <param name="previewstatus">Status of Pipeline</param>
        public XpsPartProvider(Queue<IntPtr> xpsParts, object xpsPartsLock, AutoResetEvent xpsPartEvent, PipelineStatusHolder previewstatus) {
            queue = xpsParts;
            queueLock = xpsPartsLock;
            queueEvent = xpsPartEvent;
            pipelineStatus = previewstatus;
        }

        /// <summary>
        ///     Get XpsPart.
        /// </summary>
        /// <param name="ppIXpsPart">XpsPart</param>
        /// <returns>void</returns>
        public void GetXpsPart(out IntPtr ppIXpsPart) {
            ppIXpsPart = IntPtr.Zero;
            int count;
            lock (queueLock) { count = queue.Count; }

            // Waits in five-second slices and rechecks the count after each one, so a status
            // change is seen within about five seconds even if the event is never signalled.
            // Example: the queue is empty and the status moves to CANCELLING; after at most one
            // wait IsUpdating is false, the loop ends and zero is returned.
            while (count <= 0 && pipelineStatus.IsUpdating() && false == isCancelled) {
                queueEvent.WaitOne(5 * 1000, true);
                lock (queueLock) { count = queue.Count; }
            }
            // Status is tested before the queue, so once the pipeline stops updating, parts still
            // queued are not handed out.
            if (false == pipelineStatus.IsUpdating() || isCancelled) {
                ppIXpsPart = IntPtr.Zero;
            } else {
                // Reaching this branch means the loop ended with the status still updating and not
                // cancelled, which only happens after it saw a count above zero.
                lock (queueLock) {
                    ppIXpsPart = queue.Dequeue();
                }
            }

            // A zero pointer, whether it came from the status check or from the queue itself,
            // marks this provider finished for good.
            if (ppIXpsPart == IntPtr.Zero) {
                isCancelled = true;
                return;
            }
            return;
        }
    }
}
