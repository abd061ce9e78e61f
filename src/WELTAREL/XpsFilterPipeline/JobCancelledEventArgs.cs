namespace WELTAREL.XpsFilterPipeline {

    using System;

    /// <summary>
    ///     JobCancelled EventArgs.
    /// </summary>
    public class JobCancelledEventArgs : EventArgs {
        /// <summary>
        /// Immutable after construction; only getters are exposed.
        /// </summary>
        private PipelineStatusError error;
        /// <summary>
        /// Any object the sender uses to identify the cancelled job.
        /// </summary>
        private object identifier;

        /// <summary>
        ///     Identifier
        /// </summary>
        public object Identifier {
            get { return identifier; }
        }

        /// <summary>
        ///     Error
        /// </summary>
        public PipelineStatusError Error {
            get { return error; }
        }

        /// <summary>
        ///     Constructor.
        /// </summary>
        /// <param name="identifier">Identifier</param>
        /// <param name="error">Print Status</param>
        public JobCancelledEventArgs(object identifier, PipelineStatusError error) {
            this.identifier = identifier;
            this.error = error;
        }
    }
}
