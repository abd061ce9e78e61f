/*
 * Keeps the parts of one XPS package in memory, shared by one writer and any number of readers.
 * The XpsData constructor hands its PackageWriter out through a ref parameter; the writer appends
 * to the parts list under the list's own lock and pulses every waiter. Each PackageReader keeps
 * its own index and blocks in Monitor.Wait until a new part, the close or its own cancel arrives.
 * Parts are never removed, so a reader made late still starts at the first part. A ticket stream
 * factory and the event types of a job generator are declared alongside.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace WELTAREL.XpsDocument
{
    /// <summary>
    /// Writes the parts of a package, in order; CloseWriter ends it.
    /// </summary>
    public interface IXpsPackagePartWriter
    {
        void AddIXpsDocument(IXpsDocument document);
        void AddIFixedDocumentSequence(IFixedDocumentSequence sequence);
        void AddIFixedDocument(IFixedDocument document);
        void AddIFixedPage(IFixedPage page);
        void CloseWriter();
    }

    public interface IXpsPartGenerator
    {
        /// <summary>
        /// Waits for the next part and returns it; null once the package is closed and every part
        /// was handed out, or after Cancel.
        /// </summary>
        object GetXpsPart();
        void Cancel();
    }

    /// <summary>
    /// CloseReader, in PackageReader below, does the same as Cancel.
    /// </summary>
    public interface IXpsPackageReader : IXpsPartGenerator
    {
        void CloseReader();
    }

    public interface IXpsData
    {
        IXpsPackageReader GetXpsPackageReader();
    }

    public delegate IXpsPackageReader GetXpsPackageReaderDelegate();

    /// <summary>
    /// The parts of one package: one writer adds them, and every reader hands them all out, from
    /// the first, in the order written.
    /// </summary>
    public class XpsData : IXpsData
    {
        /// <summary>
        /// The parts list is also the monitor for every Wait and Pulse, and the closed flag is read
        /// and written only under that same lock.
        /// </summary>
        private readonly List<object> parts = new List<object>();
        private bool closed;

        /// <summary>
        /// Whatever writer the caller passes in is replaced; the caller gets the writer for this
        /// package back through the ref parameter.
        /// </summary>
        public XpsData(ref IXpsPackagePartWriter writer)
        {
            writer = new PackageWriter(this);
        }

        public IXpsPackageReader GetXpsPackageReader()
        {
            return new PackageReader(this);
        }

        private void Add(object part)
        {
            lock (parts)
            {
                parts.Add(part);
                // PulseAll rather than Pulse, because every reader may be waiting for the same
                // next part.
                Monitor.PulseAll(parts);
            }
        }

        private class PackageWriter : IXpsPackagePartWriter
        {
            private readonly XpsData data;

            public PackageWriter(XpsData data)
            {
                this.data = data;
            }

            public void AddIXpsDocument(IXpsDocument document) { data.Add(document); }
            public void AddIFixedDocumentSequence(IFixedDocumentSequence sequence) { data.Add(sequence); }
            public void AddIFixedDocument(IFixedDocument document) { data.Add(document); }
            public void AddIFixedPage(IFixedPage page) { data.Add(page); }

            public void CloseWriter()
            {
                lock (data.parts)
                {
                    // Closing wakes the readers so those at the end return null instead of waiting
                    // forever.
                    data.closed = true;
                    Monitor.PulseAll(data.parts);
                }
            }
        }

        private class PackageReader : IXpsPackageReader
        {
            private readonly XpsData data;
            /// <summary>
            /// Each reader's own position in the shared list; readers never affect one another.
            /// </summary>
            private int next;
            private bool cancelled;

            public PackageReader(XpsData data)
            {
                this.data = data;
            }

            public object GetXpsPart()
            {
                lock (data.parts)
                {
                    // The condition is re-checked after each wake, because a wake may come from
                    // another reader's cancel or from a part this reader has not reached.
                    while (!cancelled && !data.closed && next == data.parts.Count)
                    {
                        Monitor.Wait(data.parts);
                    }
                    // After the close, parts not yet read are still handed out before null; after
                    // a cancel, null comes at once even if parts remain.
                    if (cancelled || next == data.parts.Count)
                    {
                        return null;
                    }
                    return data.parts[next++];
                }
            }

            public void Cancel()
            {
                lock (data.parts)
                {
                    cancelled = true;
                    // Only this reader is cancelled, but all waiters wake; the others re-check
                    // their conditions and wait again.
                    Monitor.PulseAll(data.parts);
                }
            }

            public void CloseReader()
            {
                Cancel();
            }
        }
    }

    /// <summary>
    /// Hands the user's print ticket to the filters: every stream it gives reads the ticket from
    /// its start.
    /// </summary>
    public class KMPrintReadStreamFactory : IPrintReadStreamFactory, IDisposable
    {
        /// <summary>
        /// The factory owns the ticket stream and disposes it in Dispose.
        /// </summary>
        private readonly MemoryStream ticket;

        public KMPrintReadStreamFactory(MemoryStream ticket)
        {
            this.ticket = ticket;
        }

        public void GetStream(out IPrintReadStream ppStream)
        {
            // Each call gives a new reader at position zero, so filters reading the ticket do not
            // move one another's position.
            ppStream = new PrintReadStream(ticket);
        }

        public void Dispose()
        {
            ticket.Dispose();
        }
    }

    #region Generator of the spooled job

    public interface IXpsDataGenerator
    {
        event EventHandler<XpsDataGeneratorInitializeEventArgs> InitializedEvent;
        event EventHandler<XpsDataGeneratorCancelledEventArgs> CancelledEvent;
        event EventHandler<XpsDataGeneratorCompleteEventArgs> CompletedEvent;
        IXpsData Start();
        IXpsData StartAsync();
        void Cancel();
    }

    public class XpsDataGeneratorInitializeEventArgs : EventArgs
    {
        public XpsDataGeneratorInitializeEventArgs(GetXpsPackageReaderDelegate getXpsPackageReader)
        {
            GetXpsPackageReader = getXpsPackageReader;
        }

        public GetXpsPackageReaderDelegate GetXpsPackageReader { get; }
    }

    public class XpsDataGeneratorCancelledEventArgs : EventArgs
    {
        public XpsDataGeneratorCancelledEventArgs(bool cancelReported)
        {
            CancelReported = cancelReported;
        }

        /// <summary>
        /// True where the user was already told why the job ended.
        /// </summary>
        public bool CancelReported { get; }
    }

    public class XpsDataGeneratorCompleteEventArgs : EventArgs
    {
        public XpsDataGeneratorCompleteEventArgs(object identifier, GetXpsPackageReaderDelegate getXpsPackageReader)
        {
            Identifier = identifier;
            GetXpsPackageReader = getXpsPackageReader;
        }

        public object Identifier { get; }

        public GetXpsPackageReaderDelegate GetXpsPackageReader { get; }
    }

    #endregion
}
