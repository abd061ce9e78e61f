/*
 * Implements the XPS part interfaces with objects held in memory. XpsPart keeps a URI, a
 * compression option and a MemoryStream of content; PrintReadStream reads that content from its
 * start and PrintWriteStream writes to it. FixedPage adds a print ticket and a list of resources
 * keyed by URI, which XpsPartIterator walks from a copy. Documents, sequences and the document
 * root keep their ticket or thumbnail in an ElementSlot, which throws E_ElementNotFound while
 * empty, so a native caller receives that HRESULT.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

namespace WELTAREL.XpsDocument
{
    /// <summary>
    /// Reads a snapshot of a content stream from its start, with a position of its own.
    /// </summary>
    internal class PrintReadStream : IPrintReadStream
    {
        /// <summary>
        /// The segment's length is fixed when the reader is made, so bytes written to the stream
        /// afterwards are not seen by this reader.
        /// </summary>
        private readonly ArraySegment<byte> data;
        /// <summary>
        /// Seek may move the position past the end; ReadBytes then reads nothing.
        /// </summary>
        private long position;

        public PrintReadStream(MemoryStream content)
        {
            // TryGetBuffer gives the stream's own array without copying when the stream allows it;
            // otherwise ToArray copies the contents.
            if (!content.TryGetBuffer(out data))
            {
                data = new ArraySegment<byte>(content.ToArray());
            }
        }

        public void Seek(long dlibMove, uint dwOrigin, IntPtr plibNewPosition)
        {
            // dwOrigin follows STREAM_SEEK_SET, STREAM_SEEK_CUR and STREAM_SEEK_END.
            long origin = dwOrigin == 0 ? 0 : (dwOrigin == 1 ? position : data.Count);
            long target = origin + dlibMove;
            // Only a negative target is refused; a target past the end is allowed.
            if (target < 0)
            {
                throw new ArgumentOutOfRangeException("dlibMove");
            }
            position = target;
            if (plibNewPosition != IntPtr.Zero)
            {
                // The new position is written as an eight-byte value, matching the native
                // ULARGE_INTEGER.
                Marshal.WriteInt64(plibNewPosition, position);
            }
        }

        public void ReadBytes(byte[] pvBuffer, uint cbRequested, out uint pcbRead, out bool pbEndOfFile)
        {
            // For 10 bytes at position 8, a request of 4 reads 2; at position 12 the difference is
            // negative and Math.Max makes it 0.
            long count = Math.Max(0, Math.Min(cbRequested, data.Count - position));
            if (count > 0)
            {
                // The cast is in range because count > 0 means the position is below data.Count,
                // which is an int.
                Buffer.BlockCopy(data.Array, data.Offset + (int)position, pvBuffer, 0, (int)count);
                position += count;
            }
            pcbRead = (uint)count;
            // End of file is reported in the same call that reads the last byte: a request of 10
            // on 10 bytes returns 10 and true.
            pbEndOfFile = position >= data.Count;
        }
    }

    /// <summary>
    /// Appends what a producer writes to a part's content.
    /// </summary>
    internal class PrintWriteStream : IPrintWriteStream
    {
        private readonly MemoryStream content;

        public PrintWriteStream(MemoryStream content)
        {
            this.content = content;
        }

        public void WriteBytes(byte[] pvBuffer, uint cbBuffer, out uint pcbWritten)
        {
            // cbBuffer is cast to int for MemoryStream.Write, which writes at the stream's current
            // position.
            content.Write(pvBuffer, 0, (int)cbBuffer);
            // The whole buffer is always reported as written.
            pcbWritten = cbBuffer;
        }

        /// <summary>
        /// The content stays with its part, so there is nothing to flush or free.
        /// </summary>
        public void Close()
        {
        }
    }

    /// <summary>
    /// What every part keeps: its URI, its compression and its content.
    /// </summary>
    internal abstract class XpsPart : IPartBase
    {
        private readonly string uri;
        private EXpsCompressionOptions compression;
        /// <summary>
        /// The part owns its content for its whole life; it is never disposed here.
        /// </summary>
        private readonly MemoryStream content = new MemoryStream();

        protected XpsPart(string uri, EXpsCompressionOptions compression)
        {
            this.uri = uri;
            this.compression = compression;
        }

        public string Uri { get { return uri; } }

        public MemoryStream Content { get { return content; } }

        public void GetUri(out string uri)
        {
            uri = this.uri;
        }

        public void GetStream(out IPrintReadStream ppStream)
        {
            // Each call gives a new reader starting at position zero.
            ppStream = new PrintReadStream(content);
        }

        public void GetPartCompression(out EXpsCompressionOptions pCompression)
        {
            pCompression = compression;
        }

        public void SetPartCompression(EXpsCompressionOptions compression)
        {
            this.compression = compression;
        }
    }

    internal class PartPrintTicket : XpsPart, IPartPrintTicket
    {
        public PartPrintTicket(string uri, EXpsCompressionOptions compression) : base(uri, compression) { }
    }

    internal class PartColorProfile : XpsPart, IPartColorProfile
    {
        public PartColorProfile(string uri, EXpsCompressionOptions compression) : base(uri, compression) { }
    }

    internal class PartResourceDictionary : XpsPart, IPartResourceDictionary
    {
        public PartResourceDictionary(string uri, EXpsCompressionOptions compression) : base(uri, compression) { }
    }

    /// <summary>
    /// A part that keeps its content type.
    /// </summary>
    internal abstract class TypedPart : XpsPart
    {
        /// <summary>
        /// Protected and writable, so the Set methods of the derived parts can replace the content
        /// type.
        /// </summary>
        protected string contentType;

        protected TypedPart(string uri, EXpsCompressionOptions compression, string contentType) : base(uri, compression)
        {
            this.contentType = contentType;
        }
    }

    internal class PartImage : TypedPart, IPartImage
    {
        public PartImage(string uri, EXpsCompressionOptions compression, string contentType) : base(uri, compression, contentType) { }

        public void GetImageProperties(out string pContentType) { pContentType = contentType; }

        public void SetImageContent(string pContentType) { contentType = pContentType; }
    }

    internal class PartThumbnail : TypedPart, IPartThumbnail
    {
        public PartThumbnail(string uri, EXpsCompressionOptions compression, string contentType) : base(uri, compression, contentType) { }

        public void GetThumbnailProperties(out string pContentType) { pContentType = contentType; }

        public void SetThumbnailContent(string pContentType) { contentType = pContentType; }
    }

    internal class PartFont : TypedPart, IPartFont
    {
        private EXpsFontOptions options;

        public PartFont(string uri, EXpsCompressionOptions compression, string contentType, EXpsFontOptions options) : base(uri, compression, contentType)
        {
            this.options = options;
        }

        public void GetFontProperties(out string pContentType, out EXpsFontOptions pFontOptions)
        {
            pContentType = contentType;
            pFontOptions = options;
        }

        public void SetFontContent(string pContentType) { contentType = pContentType; }

        public void SetFontOptions(EXpsFontOptions options) { this.options = options; }
    }

    /// <summary>
    /// An element that a part may hold, such as its print ticket or its thumbnail. Asking for one
    /// that was never set throws E_ElementNotFound.
    /// </summary>
    internal class ElementSlot<T> where T : class
    {
        /// <summary>
        /// Null means unset, so Set(null) empties the slot again.
        /// </summary>
        private T element;

        public T Get()
        {
            if (element == null)
            {
                throw new E_ElementNotFound();
            }
            return element;
        }

        public void Set(T element)
        {
            this.element = element;
        }
    }

    /// <summary>
    /// A fixed page: its markup is the content; its print ticket and its resources, by URI, are
    /// kept beside it.
    /// </summary>
    internal class FixedPage : XpsPart, IFixedPage
    {
        private readonly ElementSlot<IPartPrintTicket> printTicket = new ElementSlot<IPartPrintTicket>();
        /// <summary>
        /// A list of pairs rather than a dictionary, so the iterator sees resources in the order
        /// they were added; lookups scan it, and every access takes the list's lock.
        /// </summary>
        private readonly List<KeyValuePair<string, object>> resources = new List<KeyValuePair<string, object>>();

        public FixedPage(string uri, EXpsCompressionOptions compression) : base(uri, compression) { }

        public void GetPrintTicket(out IPartPrintTicket ppPrintTicket)
        {
            // Throws E_ElementNotFound while no ticket has been set.
            ppPrintTicket = printTicket.Get();
        }

        public void SetPrintTicket(IPartPrintTicket ppPrintTicket)
        {
            printTicket.Set(ppPrintTicket);
        }

        public void GetPagePart(string uri, out object ppUnk)
        {
            lock (resources)
            {
                // URIs are matched exactly and case-sensitively.
                int index = IndexOf(uri);
                if (index < 0)
                {
                    throw new E_ElementNotFound();
                }
                ppUnk = resources[index].Value;
            }
        }

        public void GetWriteStream(out IPrintWriteStream ppWriteStream)
        {
            // Every writer from this page writes to the same content stream.
            ppWriteStream = new PrintWriteStream(Content);
        }

        /// <summary>
        /// A resource replaces the one that the page holds under the same URI.
        /// </summary>
        public void SetPagePart(object pUnk)
        {
            string uri;
            ((IPartBase)pUnk).GetUri(out uri);
            lock (resources)
            {
                int index = IndexOf(uri);
                KeyValuePair<string, object> resource = new KeyValuePair<string, object>(uri, pUnk);
                if (index < 0)
                {
                    resources.Add(resource);
                }
                else
                {
                    // A replacement keeps the place of the resource it replaces in iteration
                    // order.
                    resources[index] = resource;
                }
            }
        }

        public void DeleteResource(string uri)
        {
            lock (resources)
            {
                int index = IndexOf(uri);
                if (index < 0)
                {
                    throw new E_ElementNotFound();
                }
                resources.RemoveAt(index);
            }
        }

        public void GetXpsPartIterator(out IXpsPartIterator pXpsPartIt)
        {
            lock (resources)
            {
                // The iterator gets a copy, so resources added or deleted later do not change a
                // walk already under way.
                pXpsPartIt = new XpsPartIterator(resources.ToArray());
            }
        }

        private int IndexOf(string uri)
        {
            return resources.FindIndex(resource => resource.Key == uri);
        }
    }

    /// <summary>
    /// Walks the resources that a page held when the iterator was made.
    /// </summary>
    internal class XpsPartIterator : IXpsPartIterator
    {
        private readonly KeyValuePair<string, object>[] parts;
        /// <summary>
        /// Starts at zero, which Reset restores.
        /// </summary>
        private int index;

        public XpsPartIterator(KeyValuePair<string, object>[] parts)
        {
            this.parts = parts;
        }

        public void Reset()
        {
            index = 0;
        }

        public void Current(ref string pUri, ref IntPtr ppXpsPart)
        {
            if (IsDone())
            {
                throw new E_ElementNotFound();
            }
            pUri = parts[index].Key;
            // GetIUnknownForObject adds a reference, which the caller of Current must release.
            ppXpsPart = Marshal.GetIUnknownForObject(parts[index].Value);
        }

        public bool IsDone()
        {
            return index >= parts.Length;
        }

        public void Next()
        {
            // Next at the end stays at the end, so IsDone keeps returning true.
            if (index < parts.Length)
            {
                index++;
            }
        }
    }

    /// <summary>
    /// A fixed document or a sequence: a URI and a print ticket.
    /// </summary>
    internal abstract class TicketedPart
    {
        private readonly string uri;
        private readonly ElementSlot<IPartPrintTicket> printTicket = new ElementSlot<IPartPrintTicket>();

        protected TicketedPart(string uri, IPartPrintTicket printTicket)
        {
            this.uri = uri;
            // A null ticket leaves the slot empty, so GetPrintTicket throws until a ticket is set.
            this.printTicket.Set(printTicket);
        }

        public void GetUri(out string uri)
        {
            uri = this.uri;
        }

        public void GetPrintTicket(out IPartPrintTicket ppPrintTicket)
        {
            ppPrintTicket = printTicket.Get();
        }

        public void SetPrintTicket(IPartPrintTicket pPrintTicket)
        {
            printTicket.Set(pPrintTicket);
        }
    }

    internal class FixedDocument : TicketedPart, IFixedDocument
    {
        public FixedDocument(string uri, IPartPrintTicket printTicket) : base(uri, printTicket) { }
    }

    internal class FixedDocumentSequence : TicketedPart, IFixedDocumentSequence
    {
        public FixedDocumentSequence(string uri, IPartPrintTicket printTicket) : base(uri, printTicket) { }
    }

    /// <summary>
    /// The root of an XPS document, which keeps its thumbnail.
    /// </summary>
    internal class XpsDocumentRoot : IXpsDocument
    {
        private readonly ElementSlot<IPartThumbnail> thumbnail = new ElementSlot<IPartThumbnail>();

        public XpsDocumentRoot(IPartThumbnail thumbnail)
        {
            // A null thumbnail leaves the slot empty, so GetThumbnail throws until one is set.
            this.thumbnail.Set(thumbnail);
        }

        public void GetThumbnail(out IPartThumbnail ppThumbnail)
        {
            ppThumbnail = thumbnail.Get();
        }

        public void SetThumbnail(IPartThumbnail pThumbnail)
        {
            thumbnail.Set(pThumbnail);
        }
    }
}
