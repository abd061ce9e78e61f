/*
 * Tests the in-memory XPS document model without a pipeline. A writer and reader pair from XpsData
 * returns parts in order with their content, reads block until a part arrives or the reader is
 * cancelled, and a page or document without a print ticket throws E_ElementNotFound. It also
 * checks that XpsPartFactory caches the parts it makes by URI.
 */
using System.Linq;
using System.Threading;
using WELTAREL.XpsDocument;
using Xunit;

namespace WELTAREL.XpsFilterPipeline.Tests
{
    public class XpsDocumentModelTests
    {
        [Fact]
        public void SpooledJobComesBackFromAReaderInOrder()
        {
            IXpsPackagePartWriter writer = null;
            XpsData data = new XpsData(ref writer);
            using (XpsPartFactory factory = new XpsPartFactory())
            {
                SpooledJob.Write(factory, writer, 1);
                writer.CloseWriter();

                var parts = SpooledJob.ReadAll(data.GetXpsPackageReader());

                Assert.Equal(new[] { SpooledJob.SequenceUri, SpooledJob.DocumentUri, SpooledJob.PageUri(1) }, parts.Select(SpooledJob.UriOf));
                IFixedPage page = Assert.IsAssignableFrom<IFixedPage>(parts[2]);
                Assert.Equal(SpooledJob.PageMarkup(1), SpooledJob.Content(page));
                IPartPrintTicket ticket;
                page.GetPrintTicket(out ticket);
                Assert.Equal("<psf:PrintTicket/>", SpooledJob.Content(ticket));
                Assert.False(ticket is IPartColorProfile);
                object font;
                page.GetPagePart(SpooledJob.FontUri, out font);
                // The font from the page is the very object the factory cached under FontUri, and
                // an unknown URI gives null rather than throwing.
                Assert.Same(font, factory.TryGetCachedPart(SpooledJob.FontUri));
                Assert.IsAssignableFrom<IPartFont>(font);
                Assert.Null(factory.TryGetCachedPart("/Resources/none"));
            }
        }

        [Fact]
        public void ReaderWaitsForTheNextPartAndEndsOnCancel()
        {
            IXpsPackagePartWriter writer = null;
            XpsData data = new XpsData(ref writer);
            IXpsPackageReader reader = data.GetXpsPackageReader();
            object received = null;
            Thread waiting = new Thread(() => received = reader.GetXpsPart());
            waiting.Start();

            // A 200 ms Join that times out shows GetXpsPart is still waiting on the empty reader.
            Assert.False(waiting.Join(200));
            using (XpsPartFactory factory = new XpsPartFactory())
            {
                // Adding one part is enough to release the waiting read.
                writer.AddIFixedDocument(factory.GetIFixedDocument(SpooledJob.DocumentUri, null));
            }
            Assert.True(waiting.Join(5000));
            Assert.IsAssignableFrom<IFixedDocument>(received);

            waiting = new Thread(() => received = reader.GetXpsPart());
            waiting.Start();
            Assert.False(waiting.Join(200));
            // Cancel makes the blocked read return null. A fresh reader from the same XpsData then
            // starts again at the first part, so it returns the document the first reader already
            // took, and the cancel does not carry over to it.
            reader.Cancel();
            Assert.True(waiting.Join(5000));
            Assert.Null(received);
            Assert.IsAssignableFrom<IFixedDocument>(data.GetXpsPackageReader().GetXpsPart());
        }

        [Fact]
        public void MissingPrintTicketIsElementNotFound()
        {
            using (XpsPartFactory factory = new XpsPartFactory())
            {
                IPrintWriteStream stream;
                // The page is made without a ticket, so GetPrintTicket throws E_ElementNotFound
                // carrying the HRESULT checked below, and a document from GetIFixedDocument with
                // null does the same.
                IFixedPage page = factory.GetIFixedPage(SpooledJob.PageUri(1), out stream, 0);
                IPartPrintTicket ticket;
                E_ElementNotFound error = Assert.Throws<E_ElementNotFound>(() => page.GetPrintTicket(out ticket));
                Assert.Equal(unchecked((int)0x80070490), error.ErrorCode);
                Assert.Throws<E_ElementNotFound>(() => factory.GetIFixedDocument(SpooledJob.DocumentUri, null).GetPrintTicket(out ticket));
            }
        }
    }
}
