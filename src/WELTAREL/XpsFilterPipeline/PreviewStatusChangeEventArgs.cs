/*
 * Carries a pipeline status and error; XpsFilterPipeline raises CancelledEvent on CANCELLED and
 * FinishedEvent on FINISHED.
 */
using System;

namespace WELTAREL.XpsFilterPipeline
{
    public class PreviewStatusChangeEventArgs : EventArgs
    {
        public readonly PipelineStatus Status;
        public readonly PipelineStatusError Error;

        public PreviewStatusChangeEventArgs(PipelineStatus status, PipelineStatusError error)
        {
            Status = status;
            Error = error;
        }

    }
}
