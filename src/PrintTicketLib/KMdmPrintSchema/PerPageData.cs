using System.Collections.Generic;
using System.Xml;

namespace PrintTicketLib.KMdmPrintSchema
{
    /// <summary>
    /// The PerPageData feature of a Print Schema ticket.
    /// </summary>
    public class PerPageData
    {
        private const string Name = "PerPageData";

        /// <summary>
        /// Removes every element whose name attribute, after its prefix, is PerPageData; the
        /// rest of the ticket stays.
        /// </summary>
        public void RemoveFrom(XmlDocument printTicket)
        {
            List<XmlElement> found = new List<XmlElement>();
            foreach (XmlElement element in printTicket.GetElementsByTagName("*"))
            {
                string name = element.GetAttribute("name");
                if (name.Substring(name.IndexOf(':') + 1) == Name)
                {
                    found.Add(element);
                }
            }
            foreach (XmlElement element in found)
            {
                if (element.ParentNode != null)
                {
                    element.ParentNode.RemoveChild(element);
                }
            }
        }
    }
}
