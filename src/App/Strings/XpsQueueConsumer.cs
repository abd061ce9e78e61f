/*
 * Receives the XPS parts a filter sends and passes them on through a queue of COM interface
 * pointers guarded by a lock shared with the constructor's caller. Each Send method wraps the
 * incoming pointer and records the part, or its print ticket, thumbnail or resources, in the part
 * factory under this consumer's filter level. It then enqueues a fresh interface pointer and
 * signals the event. CloseSender deletes the level and enqueues IntPtr.Zero as the end marker.
 * GetNewEmptyPart lets the filter create blank parts, again at this level.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using WELTAREL.XpsFilterPipeline;
using WELTAREL.XpsDocument;

namespace App.Strings
{
    class XpsQueueConsumer : IXpsDocumentConsumer
    {
        /// <summary>
        /// Each IID is read from the GuidAttribute of the matching interop interface;
        /// GetNewEmptyPart compares the requested riid against these.
        /// </summary>
        private readonly static Guid IID_IFixedDocument = new Guid(((GuidAttribute)GuidAttribute.GetCustomAttribute(typeof(IFixedDocument), typeof(GuidAttribute))).Value);
        private readonly static Guid IID_IFixedPage = new Guid(((GuidAttribute)GuidAttribute.GetCustomAttribute(typeof(IFixedPage), typeof(GuidAttribute))).Value);
        private readonly static Guid IID_IPartImage = new Guid(((GuidAttribute)GuidAttribute.GetCustomAttribute(typeof(IPartImage), typeof(GuidAttribute))).Value);
        private readonly static Guid IID_IPartThumbnail = new Guid(((GuidAttribute)GuidAttribute.GetCustomAttribute(typeof(IPartThumbnail), typeof(GuidAttribute))).Value);
        private readonly static Guid IID_IPartFont = new Guid(((GuidAttribute)GuidAttribute.GetCustomAttribute(typeof(IPartFont), typeof(GuidAttribute))).Value);
        private readonly static Guid IID_IPartPrintTicket = new Guid(((GuidAttribute)GuidAttribute.GetCustomAttribute(typeof(IPartPrintTicket), typeof(GuidAttribute))).Value);
        private readonly static Guid IID_IPartColorProfile = new Guid(((GuidAttribute)GuidAttribute.GetCustomAttribute(typeof(IPartColorProfile), typeof(GuidAttribute))).Value);
        private readonly static Guid IID_IPartResourceDictionary = new Guid(((GuidAttribute)GuidAttribute.GetCustomAttribute(typeof(IPartResourceDictionary), typeof(GuidAttribute))).Value);

        #region Members
        private Queue<IntPtr> xpsParts;
        private Object         xpsPartsLock;

        private XpsPartFactory xpsPartFactory;

        /// <summary>
        /// Passed to every factory call except the fixed-document branch of GetNewEmptyPart, and
        /// deleted from the factory in CloseSender.
        /// </summary>
        private Int32              filterLevel;

        /// <summary>
        /// An AutoResetEvent does not count signals, so several enqueues before a wait wake a
        /// waiter once; the queue, not the event, holds the number of pending items.
        /// </summary>
        private AutoResetEvent xpsPartEvent;
        #endregion

        #region Constructor
        public XpsQueueConsumer(Queue<IntPtr> xpsParts, Object xpsPartsLock, XpsPartFactory xpspartfactory, Int32 filterlevel, AutoResetEvent xpsPartEvent)
        {
            this.xpsParts   = xpsParts;
            this.xpsPartsLock = xpsPartsLock;
            this.xpsPartFactory = xpspartfactory;
            this.filterLevel = filterlevel;

            this.xpsPartEvent = xpsPartEvent;
        }
        #endregion

        #region Public Methods
        public void SendXpsUnknown(IntPtr pUnknown)
        {
            // The sender keeps its own reference, so the queue takes one for the reader.
            Marshal.AddRef(pUnknown);
            // The lock object comes from the constructor, so every producer that shares it
            // serializes its enqueues against the others.
            lock (xpsPartsLock)
            {
                xpsParts.Enqueue(pUnknown);
            }
            this.xpsPartEvent.Set();
        }

        public void SendXpsDocument(IntPtr ppIXpsDocument)
        {
            // The RCW from GetObjectForIUnknown holds its own reference to the document. An absent
            // thumbnail, reported as E_ElementNotFound or as null, just skips the update.
            IXpsDocument document = Marshal.GetObjectForIUnknown(ppIXpsDocument) as IXpsDocument;
            // Update Thumbnail of XpsDocument 
            IPartThumbnail thumb;
            try
            {
                document.GetThumbnail(out thumb);
                if (thumb != null)
                {
                    xpsPartFactory.UpdatePart(thumb, filterLevel);
                }
            }
            catch (E_ElementNotFound)
            {
            }
            catch (Exception ex)
            {
                throw ex;
            }

            lock (xpsPartsLock)
            {
                // GetComInterfaceForObject returns a pointer that carries a reference of its own,
                // so each queued item owns one reference for whoever dequeues it.
                xpsParts.Enqueue(Marshal.GetComInterfaceForObject(document, typeof(IXpsDocument)));
            }
            this.xpsPartEvent.Set();
        }

        public void SendFixedDocumentSequence(IntPtr ppIFixedDocumentSequence)
        {
            IFixedDocumentSequence fds = Marshal.GetObjectForIUnknown(ppIFixedDocumentSequence) as IFixedDocumentSequence;
            // Update printticket of FixedDocumentSequence 
            IPartPrintTicket partprintticket;
            try
            {
                // A sequence without a print ticket is normal and is skipped the same way as a
                // missing thumbnail.
                fds.GetPrintTicket(out partprintticket);
                if (partprintticket != null)
                {
                    xpsPartFactory.UpdatePart(partprintticket, filterLevel);
                }
            }
            catch (E_ElementNotFound)
            {
            }
            catch (Exception ex)
            {
                throw ex;
            }

            lock (xpsPartsLock)
            {
                xpsParts.Enqueue(Marshal.GetComInterfaceForObject(fds, typeof(IFixedDocumentSequence)));
            }
            this.xpsPartEvent.Set();
        }

        public void SendFixedDocument(IntPtr ppIFixedDocument)
        {
            IFixedDocument fd = Marshal.GetObjectForIUnknown(ppIFixedDocument) as IFixedDocument;
            // Update printticket of FixedDocument
            IPartPrintTicket partprintticket;
            try
            {
                fd.GetPrintTicket(out partprintticket);
                if (partprintticket != null)
                {
                    xpsPartFactory.UpdatePart(partprintticket, filterLevel);
                }
            }
            catch (E_ElementNotFound)
            {
            }
            catch (Exception ex)
            {
                throw ex;
            }

            lock (xpsPartsLock)
            {
                xpsParts.Enqueue(Marshal.GetComInterfaceForObject(fd, typeof(IFixedDocument)));
            }
            this.xpsPartEvent.Set();
        }

        public void SendFixedPage(IntPtr ppIFixedPage)
        {
            // Unlike the other Send methods, this one records the page itself in the factory, not
            // just its print ticket.
            IFixedPage fixedpage = Marshal.GetObjectForIUnknown(ppIFixedPage) as IFixedPage;

            // The page and all of its parts are recorded in the factory before the page is queued,
            // so whoever dequeues the page finds them at this level.
            xpsPartFactory.UpdatePart(fixedpage, filterLevel);

            IPartPrintTicket partprintticket;
            try
            {
                fixedpage.GetPrintTicket(out partprintticket);
                if (partprintticket != null)
                {
                    xpsPartFactory.UpdatePart(partprintticket, filterLevel);
                }
            }
            catch (E_ElementNotFound)
            {
            }
            catch (Exception ex)
            {
                throw ex;
            }

            IXpsPartIterator xpspartiterator;
            fixedpage.GetXpsPartIterator(out xpspartiterator);

            IntPtr pInterface = IntPtr.Zero;
            String wszName = null;
            IPartBase partbase;
            while (!xpspartiterator.IsDone())
            {
                xpspartiterator.Current(ref wszName, ref pInterface);
                // Each part is wrapped first; the RCW keeps its own reference, so the raw pointer
                // from Current is released at once.
                partbase = (IPartBase)Marshal.GetObjectForIUnknown(pInterface);
                Marshal.Release(pInterface);
                xpsPartFactory.UpdatePart(partbase, filterLevel);
                xpspartiterator.Next();
            }
            lock (xpsPartsLock)
            {
                xpsParts.Enqueue(Marshal.GetComInterfaceForObject(fixedpage, typeof(IFixedPage)));
            }
            this.xpsPartEvent.Set();
        }

        public void CloseSender()
        {
            // The level is deleted first, and only then is IntPtr.Zero queued and the event set
            // inside the lock, so the end marker never appears while the level still exists.
            xpsPartFactory.DeleteLevel(filterLevel);
            lock (xpsPartsLock)
            {
                xpsParts.Enqueue(IntPtr.Zero);
                this.xpsPartEvent.Set();
            }
        }

        public void GetNewEmptyPart([MarshalAs(UnmanagedType.LPWStr)] string uri, [MarshalAs(UnmanagedType.LPStruct)] Guid riid, out IntPtr ppNewObject, out IPrintWriteStream ppWriteStream)
        {
            // For example, a request for IID_IPartImage creates an image part at this level and
            // returns its interface pointer plus the write stream the filter fills. Any IID not
            // listed here, such as IFixedDocumentSequence, throws.
            if (riid.Equals(IID_IPartPrintTicket))
            {
                IPartPrintTicket printticket = xpsPartFactory.GetIPartPrintTicket(uri, out ppWriteStream, filterLevel);
                ppNewObject = Marshal.GetComInterfaceForObject(printticket, typeof(IPartPrintTicket));
            }
            else if (riid.Equals(IID_IPartFont))
            {
                IPartFont partfont = xpsPartFactory.GetIPartFont(uri, out ppWriteStream, filterLevel);
                ppNewObject = Marshal.GetComInterfaceForObject(partfont, typeof(IPartFont));
            }
            else if (riid.Equals(IID_IPartResourceDictionary))
            {
                IPartResourceDictionary partdictionary = xpsPartFactory.GetIPartResourceDictionary(uri, out ppWriteStream, filterLevel);
                ppNewObject = Marshal.GetComInterfaceForObject(partdictionary, typeof(IPartResourceDictionary));
            }
            else if (riid.Equals(IID_IPartImage))
            {
                IPartImage partimage = xpsPartFactory.GetIPartImage(uri, out ppWriteStream, filterLevel);
                ppNewObject = Marshal.GetComInterfaceForObject(partimage, typeof(IPartImage));
            }
            else if (riid.Equals(IID_IPartThumbnail))
            {
                IPartThumbnail partthumbnail = xpsPartFactory.GetIPartThumbnail(uri, out ppWriteStream, filterLevel);
                ppNewObject = Marshal.GetComInterfaceForObject(partthumbnail, typeof(IPartThumbnail));
            }
            else if (riid.Equals(IID_IPartColorProfile))
            {
                IPartColorProfile partcolorprofile = xpsPartFactory.GetIPartColorProfile(uri, out ppWriteStream, filterLevel);
                ppNewObject = Marshal.GetComInterfaceForObject(partcolorprofile, typeof(IPartColorProfile));
            }
            else if (riid.Equals(IID_IFixedPage))
            {
                IFixedPage fixedpage = xpsPartFactory.GetIFixedPage(uri, out ppWriteStream, filterLevel);
                ppNewObject = Marshal.GetComInterfaceForObject(fixedpage, typeof(IFixedPage));
            }
            else if (riid.Equals(IID_IFixedDocument))
            {
                // This branch passes no level and creates no write stream, so the filter receives
                // ppWriteStream as null.
                IFixedDocument fixeddocument = xpsPartFactory.GetIFixedDocument(uri, null);
                ppNewObject = Marshal.GetComInterfaceForObject(fixeddocument, typeof(IFixedDocument));
                ppWriteStream = null;
            }
            else
            {
                throw new Exception("XpsDocumentConsumer: No way to create part with id");
            }
        }

        #endregion

    }
}
