/*
 * Builds and reads back the XPS parts the pipeline tests use. Write adds parts to a writer in the
 * order readers return them, ReadAll drains a reader, UriOf gets the URI of whichever part type
 * comes back, and Content reads a part's bytes as UTF-8. Tests compare these results with the URI
 * constants, PageMarkup and the fixed ticket and font text.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;
using WELTAREL.XpsDocument;

namespace WELTAREL.XpsFilterPipeline.Tests
{
    /// <summary>
    /// Writes a job as XpsNamedPipe receives it: a sequence, a document and pages, the first page
    /// with a print ticket and a font, each made by XpsPartFactory and filled through its Stream.
    /// </summary>
    internal static class SpooledJob
    {
        /// <summary>
        /// Fixed part URIs that tests compare against both the output parts and the NewPageEvent
        /// arguments.
        /// </summary>
        public const string SequenceUri = "/FixedDocumentSequence.fdseq";
        public const string DocumentUri = "/Documents/1/FixedDocument.fdoc";
        public const string TicketUri = "/Documents/1/Pages/1_PT.xml";
        public const string FontUri = "/Resources/Fonts/Font1.odttf";

        public static string PageUri(int number)
        {
            // Page numbers start at 1, so page 2 is /Documents/1/Pages/2.fpage.
            return "/Documents/1/Pages/" + number + ".fpage";
        }

        public static string PageMarkup(int number)
        {
            // The page number is embedded in a comment so each page's content differs and Content
            // can tell which page came back.
            return "<FixedPage Width=\"816\" Height=\"1056\"><!-- page " + number + " --></FixedPage>";
        }

        public static void Write(XpsPartFactory factory, IXpsPackagePartWriter writer, int pages)
        {
            // Order matters: a reader returns parts in the order they were added, and
            // AssertPagesOfTheJob expects the sequence, the document, then the pages.
            writer.AddIFixedDocumentSequence(factory.GetIFixedDocumentSequence(SequenceUri, null));
            writer.AddIFixedDocument(factory.GetIFixedDocument(DocumentUri, null));
            for (int number = 1; number <= pages; number++)
            {
                Stream stream;
                IFixedPage page = factory.GetIFixedPage(PageUri(number), EXpsCompressionOptions.Compression_Normal, null, null, out stream);
                Fill(stream, PageMarkup(number));
                // Only page 1 gets a ticket and a font, which is why tests look for them at index
                // 2 of what a reader returns.
                if (number == 1)
                {
                    page.SetPrintTicket(factory.GetIPartPrintTicket(TicketUri, EXpsCompressionOptions.Compression_NotCompressed, out stream));
                    Fill(stream, "<psf:PrintTicket/>");
                    // The font is attached under FontUri, the key that GetPagePart and
                    // TryGetCachedPart look it up by later.
                    page.SetPagePart(factory.GetIPartFont(FontUri, EXpsCompressionOptions.Compression_NotCompressed, "application/vnd.ms-package.obfuscated-opentype", EXpsFontOptions.Font_Obfusticate, out stream));
                    Fill(stream, "font");
                }
                writer.AddIFixedPage(page);
            }
        }

        /// <summary>
        /// Reads a part's content through its IPrintReadStream, in small pieces, to its end.
        /// </summary>
        public static string Content(IPartBase part)
        {
            IPrintReadStream stream;
            part.GetStream(out stream);
            List<byte> content = new List<byte>();
            // A 7-byte buffer forces several reads, so both the loop to endOfFile and copying only
            // the read count matter; the 18-byte ticket text arrives as 7, 7 and 4 bytes.
            byte[] buffer = new byte[7];
            bool endOfFile = false;
            while (!endOfFile)
            {
                uint read;
                stream.ReadBytes(buffer, (uint)buffer.Length, out read, out endOfFile);
                for (int i = 0; i < read; i++)
                {
                    content.Add(buffer[i]);
                }
            }
            return Encoding.UTF8.GetString(content.ToArray());
        }

        /// <summary>
        /// Every part that a reader hands out, until it returns null.
        /// </summary>
        public static List<object> ReadAll(IXpsPackageReader reader)
        {
            List<object> parts = new List<object>();
            object part;
            // GetXpsPart waits for the next part, so this loop ends only when the reader returns
            // null, after the writer is closed or the reader cancelled.
            while ((part = reader.GetXpsPart()) != null)
            {
                parts.Add(part);
            }
            return parts;
        }

        public static string UriOf(object part)
        {
            string uri;
            // Sequence and document are tested first because they are not read through IPartBase;
            // any other part, pages included, is cast to IPartBase, and anything else throws
            // InvalidCastException.
            if (part is IFixedDocumentSequence)
            {
                ((IFixedDocumentSequence)part).GetUri(out uri);
            }
            else if (part is IFixedDocument)
            {
                ((IFixedDocument)part).GetUri(out uri);
            }
            else
            {
                ((IPartBase)part).GetUri(out uri);
            }
            return uri;
        }

        private static void Fill(Stream stream, string text)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            stream.Write(bytes, 0, bytes.Length);
            // Rewinding after the write leaves the position at 0, so a later read of the part
            // begins at its first byte.
            stream.Seek(0, SeekOrigin.Begin);
        }
    }
}
