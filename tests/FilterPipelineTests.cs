/*
 * Runs spooled jobs through PipelineRunner with driver filters loaded from a library in the test's
 * base directory. The passing test reuses PipelineRunnerTests.RunJob and AssertPagesOfTheJob, then
 * reads a page's markup, print ticket and font back through SpooledJob.Content to show they
 * survive two filter stages intact. The failing test points its only filter at a file that is not
 * there and checks that the shared PipelineStatusHolder ends with FILTER_ERROR.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using App.Strings;
using WELTAREL.PrinterLib;
using WELTAREL.XpsDocument;
using Xunit;

namespace WELTAREL.XpsFilterPipeline.Tests
{
    public class FilterPipelineTests
    {
        private static PrinterDriverPipelineFilterInfo StandInFilter(string name, string file = "libxpsfilterstub.so")
        {
            Guid provider = typeof(IXpsDocumentProvider).GUID;
            Guid consumer = typeof(IXpsDocumentConsumer).GUID;
            // The library is resolved against the application base directory, so it has to sit
            // next to the test assembly for the filters to load.
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, file);
            return new PrinterDriverPipelineFilterInfo(name, path, Guid.NewGuid(), provider, consumer);
        }

        [Fact]
        public void JobPassesThroughTwoDriverFilters()
        {
            List<NewPageEventArgs> pages = new List<NewPageEventArgs>();
            List<object> output = PipelineRunnerTests.RunJob(new[] { StandInFilter("First"), StandInFilter("Second") }, pages);

            PipelineRunnerTests.AssertPagesOfTheJob(output, pages);
            // Index 2 is page 1, after the sequence and the document, in the order
            // AssertPagesOfTheJob has just checked; only page 1 carries a ticket and a font.
            IFixedPage page = (IFixedPage)output[2];
            Assert.Equal(SpooledJob.PageMarkup(1), SpooledJob.Content(page));
            IPartPrintTicket ticket;
            page.GetPrintTicket(out ticket);
            Assert.Equal("<psf:PrintTicket/>", SpooledJob.Content(ticket));
            object font;
            page.GetPagePart(SpooledJob.FontUri, out font);
            Assert.Equal("font", SpooledJob.Content((IPartFont)font));

            // Each filter stage's consumer releases the resource pointers that it walked.
            Assert.Equal(0, Marshal.Release(Marshal.GetIUnknownForObject(font)));
        }

        [Fact]
        public void FilterThatFailsToLoadStopsTheJobWithItsError()
        {
            PipelineStatusHolder status = new PipelineStatusHolder();
            IXpsPackagePartWriter input = null;
            IXpsPackagePartWriter output = null;
            XpsData inputData = new XpsData(ref input);
            XpsData outputData = new XpsData(ref output);
            PipelineRunner runner = PipelineRunnerTests.MakeRunner(new[] { StandInFilter("Missing", "missing.so") }, status, new List<NewPageEventArgs>());
            using (XpsPartFactory factory = new XpsPartFactory())
            {
                SpooledJob.Write(factory, input, 1);
                input.CloseWriter();
                // Start runs on its own thread and is given a 20 second Join, so a runner that
                // hangs after the load failure fails the assertion instead of blocking the run;
                // IsBackground keeps such a thread from holding the process open.
                Thread start = new Thread(() => runner.Start(inputData.GetXpsPackageReader(), output)) { IsBackground = true };
                start.Start();
                Assert.True(start.Join(20000));
            }
            Assert.Equal(PipelineStatusError.FILTER_ERROR, status.Error);
        }
    }
}
