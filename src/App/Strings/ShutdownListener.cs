/*
 * Records a pipeline shutdown request as an error in the shared status holder: a
 * deleted-network-name result counts as a cancelled print, and any other reason counts as a filter
 * shutdown.
 */
namespace App.Strings {

  using System;
  using WELTAREL.XpsFilterPipeline;

  internal class ShutdownListener: IPrintPipelineManagerControl {
    private readonly PipelineStatusHolder statusHolder;

    public ShutdownListener(PipelineStatusHolder previewstatus) {
      statusHolder = previewstatus;
    }

    public void RequestShutdown(int hrReason, IntPtr pReason) {
      if (hrReason == FilterRunner.HRESULT_NETNAME_DELETED) {
        statusHolder.SetError(PipelineStatusError.ERROR_PRINT_CANCELLED);
        return;
      }
      statusHolder.SetError(PipelineStatusError.FILTER_SHUTDOWN);
    }

    public void FilterFinished() {
    }
  }
}
