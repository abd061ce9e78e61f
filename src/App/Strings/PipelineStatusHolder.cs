namespace App.Strings {

    using WELTAREL.XpsFilterPipeline;
    using System;
    using System.Runtime.CompilerServices;

    /// <summary>
    ///     Status of Pipeline.
    /// </summary>
    internal partial class PipelineStatusHolder {
        private PreviewStatusChangeEventHandler pipelineStatusChange;
        private PreviewStatusChangeEventHandler finish;
        private PreviewStatusChangeEventHandler cancel;
        private PreviewStatusChangeEventHandler cancelFinalize;
        /// <summary>
        /// Guards status and error together so a reader never sees one without the other.
        /// </summary>
        private object pipelineStatusLock = new object();
        private PipelineStatus status;
        private PipelineStatusError error;

        /// <summary>
        ///     Pipeline status is changed.
        /// </summary>
        public event PreviewStatusChangeEventHandler PreviewStatusChangeEvent {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { pipelineStatusChange += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { pipelineStatusChange -= value; }
        }

        /// <summary>
        ///     The processing of Pipeline is concluded.
        /// </summary>
        public event PreviewStatusChangeEventHandler FinishEvent {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { finish += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { finish -= value; }
        }

        /// <summary>
        ///     Processing of Pipeline was interrupted.
        /// </summary>
        public event PreviewStatusChangeEventHandler CancelEvent {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { cancel += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { cancel -= value; }
        }

        /// <summary>
        ///     Pipeline is completely interrupted.
        /// </summary>
        public event PreviewStatusChangeEventHandler CancelFinishEvent {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { cancelFinalize += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { cancelFinalize -= value; }
        }

        /// <summary>
        ///     Status of Pipeline.
        /// </summary>
        public PipelineStatus Status {
            get {
                lock (pipelineStatusLock) {
                    return this.status;
                }
            }
        }

        /// <summary>
        ///     Pipeline Error
        /// </summary>
        public PipelineStatusError Error {
            get {
                lock (pipelineStatusLock) {
                    return this.error;
                }
            }
        }
        /// <summary>
        ///     Constructor
        /// </summary>
        public PipelineStatusHolder() {
            Reset();
        }

        /// <summary>
        ///     Initialization
        /// </summary>
        public void Reset() {
            lock (pipelineStatusLock) {
                // A new pipeline starts in UPDATING with no error, which makes IsUpdating true for
                // providers waiting on queues.
                this.status = PipelineStatus.UPDATING;
                this.error = PipelineStatusError.NO_ERROR;
            }
        }

        /// <summary>
        ///     CANCELLED or CANCELLING status inquiry.
        /// </summary>
        /// <returns>If true, we are in the CANCELLING or CANCELLED.</returns>
        public bool IsCancel() {
            return Status == PipelineStatus.CANCELLED || Status == PipelineStatus.CANCELLING;
        }

        /// <summary>
        ///     SPOOLING or UPDATING status inquiry.
        /// </summary>
        /// <returns>If true, we are in the SPOOLING or UPDATING.</returns>
        public bool IsUpdating() {
            return Status == PipelineStatus.SPOOLING || Status == PipelineStatus.UPDATING;
        }

        /// <summary>
        ///     CANCELLED or FINISHED status inquiry.
        /// </summary>
        /// <returns>If true, we are in the CANCELLED or FINISHED.</returns>
        public bool IsFinished() {
            return Status == PipelineStatus.CANCELLED || Status == PipelineStatus.FINISHED;
        }


        /// <summary>
        ///     Update to a new state.
        /// </summary>
        /// <param name="status">New status</param>
        public void UpdateStatus(PipelineStatus status) {
            PipelineStatusError changedError = PipelineStatusError.NO_ERROR;
            bool isChange = false;
            lock (pipelineStatusLock) {
                // Without an error, any change except CANCELLED or CANCELLING is accepted, and an
                // event fires only when the value really changes.
                if (this.error == PipelineStatusError.NO_ERROR && status != PipelineStatus.CANCELLED && status != PipelineStatus.CANCELLING) {
                    // The normal case.
                    if (this.status != status) {
                        this.status = status;
                        changedError = this.error;
                        isChange = true;
                    }
                } else {

                    // After an error or cancel, the only legal move is from CANCELLING to FINISHED
                    // or CANCELLED, and both end up as CANCELLED; anything else throws.
                    if (this.status == PipelineStatus.CANCELLING && (status == PipelineStatus.FINISHED || status == PipelineStatus.CANCELLED)) {
                        this.status = PipelineStatus.CANCELLED;
                        status = PipelineStatus.CANCELLED;
                        changedError = this.error;
                        isChange = true;
                    } else {
                        throw new Exception("It's an illegal State Changing");
                    }
                }
            }

            if (isChange) {
                // Raised outside the lock so handlers can read Status without deadlocking.
                PreviewStatusChanged(status, changedError);
            }
        }

        /// <summary>
        ///     Notify an error in Pipeline.
        /// </summary>
        /// <param name="error">Error.</param>
        public void SetError(PipelineStatusError error) {
            PipelineStatus pipelinestatus;
            bool isChange = false;
            lock (pipelineStatusLock) {
                // Only the first error counts; while cancelling, or once finished or cancelled, an
                // error changes nothing.
                if (this.status == PipelineStatus.CANCELLING) {
                    return;
                }
                if (this.status == PipelineStatus.FINISHED || this.status == PipelineStatus.CANCELLED) {
                    return;
                }
                if (this.error != PipelineStatusError.NO_ERROR) {
                    return;
                }
                // An error always moves the pipeline to CANCELLING, which makes IsUpdating false
                // and stops waiting providers.
                this.status = PipelineStatus.CANCELLING;
                this.error = error;
                pipelinestatus = PipelineStatus.CANCELLING;
                isChange = true;
            }

            if (isChange) {
                PreviewStatusChanged(pipelinestatus, error);
            }
        }
    }
}
