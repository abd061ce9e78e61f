/*
 * Checks how PrinterInfo splits a printer name: a name beginning with two backslashes yields the
 * server name, its path with the backslashes and the queue after the next backslash, and is not
 * local, while a bare name is the queue itself and is local.
 */
using WELTAREL.PrinterLib;
using Xunit;

namespace WELTAREL.XpsFilterPipeline.Tests
{
    public class PrinterInfoTests
    {
        [Fact]
        public void ServerAndQueueFollowFromThePrinterName()
        {
            PrinterInfo shared = new PrinterInfo(@"\\printserver\Office Printer", true);
            Assert.Equal("printserver", shared.ServerName);
            Assert.Equal(@"\\printserver", shared.ServerPath);
            Assert.Equal("Office Printer", shared.PrintQueueName);
            Assert.False(shared.IsLocal);

            PrinterInfo local = new PrinterInfo("Office Printer", false);
            Assert.Equal("Office Printer", local.PrintQueueName);
            Assert.True(local.IsLocal);
        }
    }
}
