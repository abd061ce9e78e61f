/*
 * Exercises PipelineRunner and the status types it reports through. MakeRunner and RunJob build a
 * runner and push a two-page SpooledJob from one XpsData writer to another, collecting
 * NewPageEvent arguments; FilterPipelineTests reuses both helpers and AssertPagesOfTheJob. The
 * remaining tests cover cancelling mid-job, reference counts in XpsQueueConsumer, the allowed
 * PipelineStatusHolder transitions and their events, and how ShutdownListener turns a shutdown
 * HRESULT into an error.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using App.Strings;
using WELTAREL.PrinterLib;
using WELTAREL.XpsDocument;
using Xunit;

namespace WELTAREL.XpsFilterPipeline.Tests
{
    public class PipelineRunnerTests
    {
        /// <summary>
        /// Made as XpsFilterPipeline.Run makes it; the property bag needs System.Printing, so it is
        /// null here.
        /// </summary>
        internal static PipelineRunner MakeRunner(PrinterDriverPipelineFilterInfo[] filters, PipelineStatusHolder status, List<NewPageEventArgs> pages)
        {
            // The ShutdownListener and the runner share one holder, so a shutdown request and the
            // runner's own errors land in the same status that the tests read.
            PipelineRunner runner = new PipelineRunner(filters, null, new ShutdownListener(status), status);
            // Events are collected in the order raised; AssertPagesOfTheJob expects page 1 then
            // page 2.
            runner.NewPageEvent += (sender, e) => pages.Add(e);
            return runner;
        }

        /// <summary>
        /// Runs a spooled job of two pages through the runner and returns what its output holds.
        /// </summary>
        internal static List<object> RunJob(PrinterDriverPipelineFilterInfo[] filters, List<NewPageEventArgs> pages)
        {
            PipelineStatusHolder status = new PipelineStatusHolder();
            IXpsPackagePartWriter input = null;
            IXpsPackagePartWriter output = null;
            XpsData inputData = new XpsData(ref input);
            XpsData outputData = new XpsData(ref output);
            using (XpsPartFactory factory = new XpsPartFactory())
            {
                // The whole job is written and the writer closed before Start, so the reader
                // reaches an end and Start, called on this thread, can return.
                SpooledJob.Write(factory, input, 2);
                input.CloseWriter();
                MakeRunner(filters, status, pages).Start(inputData.GetXpsPackageReader(), output);
            }
            // After Start returns, the holder still reads UPDATING; moving to FINISHED is left to
            // the caller, as CancelledJobEndsAsCancelled does with UpdateStatus.
            Assert.Equal(PipelineStatus.UPDATING, status.Status);
            return SpooledJob.ReadAll(outputData.GetXpsPackageReader());
        }

        internal static void AssertPagesOfTheJob(List<object> output, List<NewPageEventArgs> pages)
        {
            // The output must hold the sequence, the document and both pages in spooled order,
            // with nothing added or dropped.
            Assert.Equal(new[] { SpooledJob.SequenceUri, SpooledJob.DocumentUri, SpooledJob.PageUri(1), SpooledJob.PageUri(2) }, output.Select(SpooledJob.UriOf));
            Assert.Equal(new[] { 1, 2 }, pages.Select(page => page.PageNumber));
            // Each page event carries the URIs of the page and of its enclosing document and
            // sequence, compared as the strings SpooledJob wrote.
            for (int i = 0; i < pages.Count; i++)
            {
                Assert.Equal(SpooledJob.PageUri(i + 1), pages[i].FixedPageUri.OriginalString);
                Assert.Equal(SpooledJob.DocumentUri, pages[i].FixedDocumentUri.OriginalString);
                Assert.Equal(SpooledJob.SequenceUri, pages[i].FixedDocumentSequenceUri.OriginalString);
            }
        }

        [Fact]
        public void JobWithoutFiltersGoesStraightToTheOutput()
        {
            List<NewPageEventArgs> pages = new List<NewPageEventArgs>();
            List<object> output = RunJob(new PrinterDriverPipelineFilterInfo[0], pages);
            AssertPagesOfTheJob(output, pages);
        }

        [Fact]
        public void CancelledJobEndsAsCancelled()
        {
            PipelineStatusHolder status = new PipelineStatusHolder();
            IXpsPackagePartWriter input = null;
            IXpsPackagePartWriter output = null;
            XpsData inputData = new XpsData(ref input);
            XpsData outputData = new XpsData(ref output);
            // Both readers are taken before the thread starts, so the test can watch the output
            // and cancel the input while Start waits for more parts.
            IXpsPackageReader inputReader = inputData.GetXpsPackageReader();
            IXpsPackageReader outputReader = outputData.GetXpsPackageReader();
            PipelineRunner runner = MakeRunner(new PrinterDriverPipelineFilterInfo[0], status, new List<NewPageEventArgs>());
            Thread start = new Thread(() => runner.Start(inputReader, output));
            start.Start();
            using (XpsPartFactory factory = new XpsPartFactory())
            {
                input.AddIFixedDocumentSequence(factory.GetIFixedDocumentSequence(SpooledJob.SequenceUri, null));
                // This returns only once the runner has passed the sequence through, which shows
                // Start is running and now waits on the still-open input.
                Assert.NotNull(outputReader.GetXpsPart());

                // As XpsFilterPipeline.Cancel does it, while the input is still open.
                status.SetError(PipelineStatusError.USER_CANCEL);
                // Cancel wakes the runner's blocked read of the input so Start returns within the
                // 10 second Join; no further part reaches the output, so its reader returns null.
                inputReader.Cancel();
                Assert.True(start.Join(10000));
                Assert.Null(outputReader.GetXpsPart());
            }

            // The handler is attached only after the run, so the single change recorded comes from
            // UpdateStatus(FINISHED): with USER_CANCEL already set, FINISHED becomes CANCELLED and
            // the error travels in the event.
            List<PreviewStatusChangeEventArgs> changes = new List<PreviewStatusChangeEventArgs>();
            status.PreviewStatusChangeEvent += (sender, e) => changes.Add(e);
            status.UpdateStatus(PipelineStatus.FINISHED);
            Assert.Equal(PipelineStatus.CANCELLED, status.Status);
            PreviewStatusChangeEventArgs change = Assert.Single(changes);
            Assert.Equal(PipelineStatus.CANCELLED, change.Status);
            Assert.Equal(PipelineStatusError.USER_CANCEL, change.Error);
        }

        [Fact]
        public void UnknownPartKeepsAReferenceOfItsOwnInTheQueue()
        {
            // XpsQueueConsumer is given this queue, a lock object, the factory, 0 and an event;
            // only what ends up in the queue is checked.
            Queue<IntPtr> queue = new Queue<IntPtr>();
            using (XpsPartFactory factory = new XpsPartFactory())
            using (AutoResetEvent sent = new AutoResetEvent(false))
            {
                XpsQueueConsumer consumer = new XpsQueueConsumer(queue, new object(), factory, 0, sent);
                // GetIUnknownForObject returns the pointer with one reference held by the test, as
                // a filter holds its own.
                IntPtr part = Marshal.GetIUnknownForObject(factory.GetIFixedDocument(SpooledJob.DocumentUri, null));
                consumer.SendXpsUnknown(part);

                // The filter keeps and releases its own reference; the queue's is the reader's.
                Assert.Equal(1, Marshal.Release(part));
                Assert.Equal(0, Marshal.Release(queue.Dequeue()));
            }
        }

        [Fact]
        public void StatusRules()
        {
            // One holder goes through error, cancel, reset and finish, so the three events are
            // recorded in a fixed order.
            PipelineStatusHolder status = new PipelineStatusHolder();
            List<string> fired = new List<string>();
            status.FinishEvent += (sender, e) => fired.Add("finish " + e.Status);
            status.CancelEvent += (sender, e) => fired.Add("cancel " + e.Status);
            status.CancelFinishEvent += (sender, e) => fired.Add("cancelled " + e.Status);

            // The first error wins and moves the pipeline to CANCELLING.
            status.SetError(PipelineStatusError.FILTER_SHUTDOWN);
            status.SetError(PipelineStatusError.USER_CANCEL);
            Assert.Equal(PipelineStatus.CANCELLING, status.Status);
            Assert.Equal(PipelineStatusError.FILTER_SHUTDOWN, status.Error);
            Assert.False(status.IsUpdating());

            // After an error, only CANCELLING to FINISHED or CANCELLED is allowed.
            Assert.Throws<Exception>(() => status.UpdateStatus(PipelineStatus.UPDATING));
            // CANCELLED is reached from CANCELLING and counts as finished; a later move to
            // FINISHED throws because the holder is no longer in CANCELLING.
            status.UpdateStatus(PipelineStatus.CANCELLED);
            Assert.True(status.IsFinished());
            Assert.Throws<Exception>(() => status.UpdateStatus(PipelineStatus.FINISHED));

            // Reset clears the error and state, so a plain UpdateStatus(FINISHED) is allowed and
            // raises FinishEvent. CancelEvent fired once, on the first SetError, since the second
            // SetError raised nothing, and CancelFinishEvent fired on CANCELLED.
            status.Reset();
            status.UpdateStatus(PipelineStatus.FINISHED);
            Assert.Equal(new[] { "cancel CANCELLING", "cancelled CANCELLED", "finish FINISHED" }, fired);
        }

        [Fact]
        public void ShutdownRequestSetsItsError()
        {
            PipelineStatusHolder cancelled = new PipelineStatusHolder();
            // This HRESULT gives ERROR_PRINT_CANCELLED, while the one below gives FILTER_SHUTDOWN;
            // each uses a fresh holder so the first-error rule cannot hide the result.
            new ShutdownListener(cancelled).RequestShutdown(unchecked((int)0x8007003F), IntPtr.Zero);
            Assert.Equal(PipelineStatusError.ERROR_PRINT_CANCELLED, cancelled.Error);

            PipelineStatusHolder failed = new PipelineStatusHolder();
            new ShutdownListener(failed).RequestShutdown(unchecked((int)0x80004005), IntPtr.Zero);
            Assert.Equal(PipelineStatusError.FILTER_SHUTDOWN, failed.Error);
        }
    }
}
