namespace App.Strings {

    using WELTAREL.XpsFilterPipeline;

    internal partial class PipelineStatusHolder {
        /// <summary>
        ///     Raises PreviewStatusChangeEvent, then the event of the new status, if it has one.
        /// </summary>
        /// <param name="status">New status</param>
        /// <param name="error">Error of the pipeline</param>
        private void PreviewStatusChanged(PipelineStatus status, PipelineStatusError error) {
            PreviewStatusChangeEventArgs args = new PreviewStatusChangeEventArgs(status, error);
            PreviewStatusChangeEventHandler handler = pipelineStatusChange;
            if (handler != null) {
                handler(this, args);
            }

            switch (status) {
            case PipelineStatus.FINISHED:
                handler = finish;
                break;
            case PipelineStatus.CANCELLING:
                handler = cancel;
                break;
            case PipelineStatus.CANCELLED:
                handler = cancelFinalize;
                break;
            default:
                handler = null;
                break;
            }
            if (handler != null) {
                handler(this, args);
            }
        }
    }
}
