using System;
using System.Collections.Generic;
using System.IO;

namespace WELTAREL.XpsDocument
{
    /// <summary>
    /// Makes the parts of a job and records them by URI: those that the spooled job brings, and
    /// those that the filter at each level of a pipeline sends or makes.
    /// </summary>
    public class XpsPartFactory : IDisposable
    {
        /// <summary>
        /// The level of the parts made for the spooled job, below every filter level.
        /// </summary>
        private const int SpoolLevel = -1;

        private struct PartRecord
        {
            public string Uri;
            public int Level;
            public object Part;
        }

        private readonly List<PartRecord> records = new List<PartRecord>();

        #region Parts sent or made by a filter

        /// <summary>
        /// Records a part that the filter at level sent, as the newest part under its URI.
        /// </summary>
        public void UpdatePart(IPartBase part, int level)
        {
            string uri;
            part.GetUri(out uri);
            Record(part, uri, level);
        }

        /// <summary>
        /// Forgets every part that level recorded.
        /// </summary>
        public void DeleteLevel(int level)
        {
            lock (records)
            {
                records.RemoveAll(record => record.Level == level);
            }
        }

        public IPartPrintTicket GetIPartPrintTicket(string uri, out IPrintWriteStream writeStream, int level)
        {
            return Made(new PartPrintTicket(uri, EXpsCompressionOptions.Compression_NotCompressed), level, out writeStream);
        }

        public IPartFont GetIPartFont(string uri, out IPrintWriteStream writeStream, int level)
        {
            return Made(new PartFont(uri, EXpsCompressionOptions.Compression_NotCompressed, null, EXpsFontOptions.Font_Normal), level, out writeStream);
        }

        public IPartResourceDictionary GetIPartResourceDictionary(string uri, out IPrintWriteStream writeStream, int level)
        {
            return Made(new PartResourceDictionary(uri, EXpsCompressionOptions.Compression_NotCompressed), level, out writeStream);
        }

        public IPartImage GetIPartImage(string uri, out IPrintWriteStream writeStream, int level)
        {
            return Made(new PartImage(uri, EXpsCompressionOptions.Compression_NotCompressed, null), level, out writeStream);
        }

        public IPartThumbnail GetIPartThumbnail(string uri, out IPrintWriteStream writeStream, int level)
        {
            return Made(new PartThumbnail(uri, EXpsCompressionOptions.Compression_NotCompressed, null), level, out writeStream);
        }

        public IPartColorProfile GetIPartColorProfile(string uri, out IPrintWriteStream writeStream, int level)
        {
            return Made(new PartColorProfile(uri, EXpsCompressionOptions.Compression_NotCompressed), level, out writeStream);
        }

        public IFixedPage GetIFixedPage(string uri, out IPrintWriteStream writeStream, int level)
        {
            return Made(new FixedPage(uri, EXpsCompressionOptions.Compression_NotCompressed), level, out writeStream);
        }

        #endregion

        #region Parts of the spooled job

        public IXpsDocument GetIXpsDocument(IPartThumbnail thumbnail)
        {
            return new XpsDocumentRoot(thumbnail);
        }

        public IFixedDocumentSequence GetIFixedDocumentSequence(string uri, IPartPrintTicket printTicket)
        {
            return Record(new FixedDocumentSequence(uri, printTicket), uri, SpoolLevel);
        }

        public IFixedDocument GetIFixedDocument(string uri, IPartPrintTicket printTicket)
        {
            return Record(new FixedDocument(uri, printTicket), uri, SpoolLevel);
        }

        /// <summary>
        /// Returns the page and, in stream, its content for the pipe reader to fill.
        /// </summary>
        public IFixedPage GetIFixedPage(string uri, EXpsCompressionOptions compression, IPartPrintTicket printTicket, IPartThumbnail thumbnail, out Stream stream)
        {
            FixedPage page = Made(new FixedPage(uri, compression), out stream);
            if (printTicket != null)
            {
                page.SetPrintTicket(printTicket);
            }
            if (thumbnail != null)
            {
                page.SetPagePart(thumbnail);
            }
            return page;
        }

        public IPartPrintTicket GetIPartPrintTicket(string uri, EXpsCompressionOptions compression, out Stream stream)
        {
            return Made(new PartPrintTicket(uri, compression), out stream);
        }

        public IPartThumbnail GetIPartThumbnail(string uri, EXpsCompressionOptions compression, string contentType, out Stream stream)
        {
            return Made(new PartThumbnail(uri, compression, contentType), out stream);
        }

        public IPartColorProfile GetIPartColorProfile(string uri, EXpsCompressionOptions compression, out Stream stream)
        {
            return Made(new PartColorProfile(uri, compression), out stream);
        }

        public IPartFont GetIPartFont(string uri, EXpsCompressionOptions compression, string contentType, EXpsFontOptions fontOptions, out Stream stream)
        {
            return Made(new PartFont(uri, compression, contentType, fontOptions), out stream);
        }

        public IPartImage GetIPartImage(string uri, EXpsCompressionOptions compression, string contentType, out Stream stream)
        {
            return Made(new PartImage(uri, compression, contentType), out stream);
        }

        public IPartResourceDictionary GetIPartResourceDictionary(string uri, EXpsCompressionOptions compression, out Stream stream)
        {
            return Made(new PartResourceDictionary(uri, compression), out stream);
        }

        /// <summary>
        /// The part that this factory made or recorded last under uri; null if there is none.
        /// </summary>
        public object TryGetCachedPart(string uri)
        {
            lock (records)
            {
                int index = records.FindLastIndex(record => record.Uri == uri);
                return index < 0 ? null : records[index].Part;
            }
        }

        #endregion

        /// <summary>
        /// Releases the factory's hold on every part and its content. A part already handed on
        /// stays whole for those who hold it.
        /// </summary>
        public void Dispose()
        {
            lock (records)
            {
                records.Clear();
            }
        }

        private T Made<T>(T part, int level, out IPrintWriteStream writeStream) where T : XpsPart
        {
            writeStream = new PrintWriteStream(part.Content);
            return Record(part, part.Uri, level);
        }

        private T Made<T>(T part, out Stream stream) where T : XpsPart
        {
            stream = part.Content;
            return Record(part, part.Uri, SpoolLevel);
        }

        private T Record<T>(T part, string uri, int level)
        {
            lock (records)
            {
                records.Add(new PartRecord { Uri = uri, Level = level, Part = part });
            }
            return part;
        }
    }
}
