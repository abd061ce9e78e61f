/*
 * Checks that PerPageData.RemoveFrom drops exactly the feature named ns0000:PerPageData from a
 * print ticket. A feature whose name only begins the same way, an unrelated feature and a
 * ParameterInit must all stay, in their original order.
 */
using System.Linq;
using System.Xml;
using PrintTicketLib.KMdmPrintSchema;
using Xunit;

namespace WELTAREL.XpsFilterPipeline.Tests
{
    public class PerPageDataTests
    {
        [Fact]
        public void OnlyThePerPageDataFeatureIsRemoved()
        {
            XmlDocument ticket = new XmlDocument();
            ticket.LoadXml(
                "<psf:PrintTicket xmlns:psf='http://schemas.microsoft.com/windows/2003/08/printing/printschemaframework' " +
                "xmlns:psk='http://schemas.microsoft.com/windows/2003/08/printing/printschemakeywords' xmlns:ns0000='urn:vendor' version='1'>" +
                "<psf:Feature name='psk:PageMediaSize'><psf:Option name='psk:ISOA4'/></psf:Feature>" +
                "<psf:Feature name='ns0000:PerPageData'><psf:Option name='ns0000:On'/></psf:Feature>" +
                "<psf:Feature name='ns0000:PerPageDataMode'><psf:Option name='ns0000:Off'/></psf:Feature>" +
                "<psf:ParameterInit name='psk:JobCopiesAllDocuments'><psf:Value>1</psf:Value></psf:ParameterInit>" +
                "</psf:PrintTicket>");

            new PerPageData().RemoveFrom(ticket);

            Assert.Equal(
                new[] { "psk:PageMediaSize", "ns0000:PerPageDataMode", "psk:JobCopiesAllDocuments" },
                ticket.DocumentElement.ChildNodes.Cast<XmlElement>().Select(element => element.GetAttribute("name")));
            // Seven elements remain: the root, the two kept features with one Option each, and the
            // ParameterInit with its Value, which shows the removed feature's Option went with it.
            Assert.Equal(7, ticket.GetElementsByTagName("*").Count);
        }
    }
}
