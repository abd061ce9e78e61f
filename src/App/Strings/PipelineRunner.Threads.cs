/*
 * Runs the two ends of a chain of queues. A loader pulls parts from inputXpsGenerator and pushes
 * their COM pointers into the first queue, and an output loop takes pointers from the last queue
 * and writes the parts to a package writer. Each queue is paired with the lock and AutoResetEvent
 * at the same index of queueLockList and queueEventList. IntPtr.Zero is the end marker every stage
 * passes on, and both loops also stop once pipelineStatus.IsUpdating() turns false.
 */
namespace App.Strings {

    using WELTAREL.XpsDocument;
    using WELTAREL.XpsFilterPipeline;
    using System;
    using System.Collections.Generic;
    using System.Runtime.InteropServices;
    using System.Threading;

    internal partial class PipelineRunner {
        /// <summary>
        ///     Loader: queues the COM pointer of every input part into queue 0.
        /// </summary>
        /// <returns>void</returns>
        private void LoadThread() {
            Queue<IntPtr> queue = queueList[0];
            object queueLock = queueLockList[0];
            AutoResetEvent queueEvent = queueEventList[0];
            try {
                object part;
                while (pipelineStatus.IsUpdating() && (part = inputXpsGenerator.GetXpsPart()) != null) {
                    // The pointer carries its own reference, so a part stays alive while it sits
                    // in the queue; whoever dequeues it must release it, as PrintOutput does.
                    IntPtr pointer = Marshal.GetIUnknownForObject(part);
                    lock (queueLock) {
                        queue.Enqueue(pointer);
                    }
                    // Set is called after the lock is left, so the woken stage can take the lock
                    // at once and find the part.
                    queueEvent.Set();
                }
            } catch (Exception) {
                // Any exception from the generator or from marshaling marks the pipeline with
                // XPSPARTGENERATOR_ERROR; the exception itself is dropped.
                pipelineStatus.SetError(PipelineStatusError.XPSPARTGENERATOR_ERROR);
            } finally {
                // The end marker goes out even after a failure, so the next stage stops waiting.
                lock (queueLock) {
                    queue.Enqueue(IntPtr.Zero);
                }
                queueEvent.Set();
            }
        }

        /// <summary>
        ///     Writes the parts of the last queue to the output, raising NewPageEvent for each page.
        /// </summary>
        /// <param name="outputxps">XPS after process</param>
        /// <returns>void</returns>
        private void PrintOutput(IXpsPackagePartWriter outputxps) {
            // The final stage feeds the last queue, so with N queues this reads queueList[N - 1].
            int last = queueList.Count - 1;
            Queue<IntPtr> queue = queueList[last];
            object queueLock = queueLockList[last];
            AutoResetEvent queueEvent = queueEventList[last];
            int pageNumber = 0;
            Uri documentUri = null;
            Uri sequenceUri = null;
            try {
                while (pipelineStatus.IsUpdating()) {
                    IntPtr pointer = IntPtr.Zero;
                    bool received = false;
                    lock (queueLock) {
                        if (queue.Count > 0) {
                            pointer = queue.Dequeue();
                            received = true;
                        }
                    }
                    if (!received) {
                        // The wait is capped at five seconds so the loop re-checks IsUpdating even
                        // if no event ever comes, and a stopped pipeline still ends.
                        queueEvent.WaitOne(5 * 1000, true);
                        continue;
                    }
                    // The end marker ends the loop without being released or written.
                    if (pointer == IntPtr.Zero) {
                        break;
                    }

                    object part = Marshal.GetObjectForIUnknown(pointer);
                    // This drops the reference taken when the pointer was queued; the object from
                    // GetObjectForIUnknown holds its own.
                    Marshal.Release(pointer);
                    string uri;
                    // A part of none of these four types is neither written nor counted as a page.
                    if (part is IXpsDocument) {
                        outputxps.AddIXpsDocument((IXpsDocument)part);
                    } else if (part is IFixedDocumentSequence) {
                        ((IFixedDocumentSequence)part).GetUri(out uri);
                        // The latest sequence and document URIs are remembered so every page event
                        // names its containers; each stays null until such a part has arrived.
                        sequenceUri = new Uri(uri, UriKind.RelativeOrAbsolute);
                        outputxps.AddIFixedDocumentSequence((IFixedDocumentSequence)part);
                    } else if (part is IFixedDocument) {
                        ((IFixedDocument)part).GetUri(out uri);
                        documentUri = new Uri(uri, UriKind.RelativeOrAbsolute);
                        outputxps.AddIFixedDocument((IFixedDocument)part);
                    } else if (part is IFixedPage) {
                        ((IFixedPage)part).GetUri(out uri);
                        outputxps.AddIFixedPage((IFixedPage)part);
                        // The handler is copied first so an unsubscribe on another thread cannot
                        // null it between the check and the call.
                        NewPageEventHandler handler = newPageEvent;
                        if (handler != null) {
                            // Pages are numbered from 1 across the whole output: the third page
                            // written gets 3, whatever document it belongs to.
                            handler(this, new NewPageEventArgs(null, ++pageNumber, new Uri(uri, UriKind.RelativeOrAbsolute), documentUri, sequenceUri));
                        }
                    }
                }
            } finally {
                // The writer is closed on every exit, so readers waiting on the output package are
                // released.
                outputxps.CloseWriter();
            }
        }
    }
}
