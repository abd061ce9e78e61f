using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using WELTAREL.PrinterLib;
using WELTAREL.XpsDocument;
using Xunit;

namespace WELTAREL.XpsFilterPipeline.Tests
{
    public class FilterPipelineTests
    {
        private static PrinterDriverPipelineFilterInfo StandInFilter(string name)
        {
            Guid provider = typeof(IXpsDocumentProvider).GUID;
            Guid consumer = typeof(IXpsDocumentConsumer).GUID;
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "libxpsfilterstub.so");
            return new PrinterDriverPipelineFilterInfo(name, path, Guid.NewGuid(), provider, consumer);
        }

        [Fact]
        public void JobPassesThroughTwoDriverFilters()
        {
            List<NewPageEventArgs> pages = new List<NewPageEventArgs>();
            List<object> output = PipelineRunnerTests.RunJob(new[] { StandInFilter("First"), StandInFilter("Second") }, pages);

            PipelineRunnerTests.AssertPagesOfTheJob(output, pages);
            IFixedPage page = (IFixedPage)output[2];
            Assert.Equal(SpooledJob.PageMarkup(1), SpooledJob.Content(page));
            IPartPrintTicket ticket;
            page.GetPrintTicket(out ticket);
            Assert.Equal("<psf:PrintTicket/>", SpooledJob.Content(ticket));
            object font;
            page.GetPagePart(SpooledJob.FontUri, out font);
            Assert.Equal("font", SpooledJob.Content((IPartFont)font));
        }
    }
}
