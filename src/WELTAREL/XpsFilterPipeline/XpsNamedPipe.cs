/*
 * Receives a print job's XPS content over a named pipe and rebuilds it as package parts for a
 * consumer. The constructor picks the pipe path and, for CSR printers, publishes the pipe name in
 * the current user's registry. Start or StartAsync then hands back an XpsData whose writer Run
 * fills. Run first waits for the pipe in WaitForPipe, which polls printer and job state and may
 * ask the user whether to keep waiting, then reads a version number and a stream of tagged parts
 * through ReadUInt32, ReadString and ReadStream. All reads share one pinned buffer, one overlapped
 * structure and one event, so only one read may be in flight. The shared cancelled flag, set by
 * Cancel, a cancel tag or any failure, stops every loop and makes Run raise CancelledEvent instead
 * of CompletedEvent.
 */
namespace WELTAREL.XpsFilterPipeline {
  using System;
  using System.Diagnostics;
  using System.Runtime.InteropServices;
  using System.Threading;
  using System.Windows;
  using System.Windows.Threading;
  using System.IO;
  using App.Strings;
  using WELTAREL.PrinterLib;
  using WELTAREL.PrinterLib.Customize;
  using WELTAREL.PrintPreview.Localization;
  using WELTAREL.XpsDocument;
  using Microsoft.Win32;

  public class XpsNamedPipe : IXpsDataGenerator {
    /// <summary>
    /// Snapshot of printer and job state from GetPrinterStatus; each Exception flag is set when a
    /// query throws, and the flag that query would have filled then stays false.
    /// </summary>
    internal struct PrinterStatus {
      public bool PrinterOffline;
      public bool PrinterStatusException;
      public bool PrintJobIsStillInPrintQueue;
      public bool PrintJobCancelled;
      public bool PrintJobError;
      public bool PrintJobErrorRetained;
      public bool PrintJobStatusException;
    }

    private const string PipeReadEventName = "PipeReadEvent";

    /// <summary>
    /// Wait slice for dispatcher calls and pipe reads, and the sleep between registry checks.
    /// </summary>
    private const int PollIntervalMilliseconds = 100;

    /// <summary>
    /// Multiplied by PollIntervalMilliseconds this bounds the registry wait: 100 × 100 ms = 10 000
    /// ms.
    /// </summary>
    private const int RegistryRetryCount = 100;

    /// <summary>
    /// Size of the shared read buffer; also the largest stream chunk ReadStream accepts and the
    /// byte length below which ReadString reuses that buffer.
    /// </summary>
    private const uint DataSize = 65536;

    private PrinterJobInfo jobInfo;

    private PrinterInfo printerInfo;

    private string pipePath;

    private string jobName;

    /// <summary>
    /// Asked before any message box is shown; while it returns false, WaitForPipe keeps waiting
    /// silently instead of warning or giving up.
    /// </summary>
    private Predicate<XpsNamedPipe> isJobSelected;

    public event EventHandler<XpsDataGeneratorInitializeEventArgs> InitializedEvent;

    public event EventHandler<XpsDataGeneratorCancelledEventArgs> CancelledEvent;

    public event EventHandler<XpsDataGeneratorCompleteEventArgs> CompletedEvent;

    /// <summary>
    /// True when the user was shown an error or chose to cancel in WaitForPipe; Run passes it into
    /// the CancelledEvent arguments.
    /// </summary>
    private bool cancelReported;

    /// <summary>
    /// Set from WaitForPipe's result in Run, which closes it in its finally block unless it is
    /// INVALID_HANDLE_VALUE.
    /// </summary>
    private IntPtr pipeHandle;

    private XpsPartFactory partFactory;

    private NativeOverlapped overlapped;

    /// <summary>
    /// Manual-reset event named after the pipe; every read resets it before calling ReadFile, and
    /// WaitForRead waits on it.
    /// </summary>
    private EventWaitHandle readEvent;

    /// <summary>
    /// Pins the overlapped data handed to the native reads through overlappedPtr; Run frees it in
    /// its finally block.
    /// </summary>
    private GCHandle overlappedHandle;

    private IntPtr overlappedPtr;

    /// <summary>
    /// Shared buffer for all pipe reads; ReadUInt32 always decodes from its first four bytes, so
    /// each read overwrites what the previous one left.
    /// </summary>
    private byte[] buffer;

    /// <summary>
    /// Keeps buffer pinned so bufferPtr stays valid for native reads until Run frees it.
    /// </summary>
    private GCHandle bufferHandle;

    private IntPtr bufferPtr;

    private GetXpsPackageReaderDelegate packageReaderDelegate;

    /// <summary>
    /// Filled through the ref argument to the XpsData constructor in Start or StartAsync; Run adds
    /// every parsed part to it and closes it at the end.
    /// </summary>
    private IXpsPackagePartWriter packageWriter;

    /// <summary>
    /// Set only by the PP_SPOOLFILECOMPLETE tag; it takes precedence over cancelled when Run
    /// chooses which event to raise.
    /// </summary>
    private bool spoolFileComplete;

    /// <summary>
    /// Stop flag checked by every wait and read loop; Cancel may set it from another thread.
    /// </summary>
    private bool cancelled;

    /// <summary>
    /// Signatures used to marshal printer queries and message boxes onto the application
    /// dispatcher.
    /// </summary>
    private delegate bool BoolQuery();

    private delegate MessageBoxResult MessageBoxQuery();

    private void OnInitialized(XpsDataGeneratorInitializeEventArgs e) {
      if (this.InitializedEvent != null) {
        this.InitializedEvent(this, e);
      }
    }

    private void OnCancelled(XpsDataGeneratorCancelledEventArgs e) {
      if (this.CancelledEvent != null) {
        this.CancelledEvent(this, e);
      }
    }

    private void OnCompleted(XpsDataGeneratorCompleteEventArgs e) {
      if (this.CompletedEvent != null) {
        this.CompletedEvent(this, e);
      }
    }

    /// <summary>
    /// Runs the offline and queue queries on the application dispatcher and waits in 100 ms slices
    /// until each completes, giving up on a pending call once cancelled is set; the error, retained
    /// and cancelled queries run on the calling thread. Each query has its own try, so one failing
    /// query only sets its Exception flag and the others still run.
    /// </summary>
    private PrinterStatus GetPrinterStatus(PrinterJobInfo info) {
      var status = default(PrinterStatus);
      try {
        bool offline = false;
        BoolQuery offlineQuery = new BoolQuery(info.IsPrinterOffline);
        DispatcherOperation offlineOperation = Application.Current.Dispatcher.BeginInvoke(offlineQuery);
        DispatcherOperationStatus offlineStatus;
        do {
          offlineStatus = offlineOperation.Wait(TimeSpan.FromMilliseconds(PollIntervalMilliseconds));
          if (offlineStatus == DispatcherOperationStatus.Completed) {
            offline = (bool)offlineOperation.Result;
            break;
          }
        } while (!this.cancelled || offlineStatus != DispatcherOperationStatus.Pending);
        // An operation left pending by cancellation is aborted, and offline then stays false.
        if (offlineStatus != DispatcherOperationStatus.Completed) {
          offlineOperation.Abort();
        }
        status.PrinterOffline = offline;
      } catch (Exception) {
        status.PrinterStatusException = true;
      }

      try {
        bool inQueue = false;
        BoolQuery queueQuery = new BoolQuery(info.IsPrintJobStillInPrintQueue);
        DispatcherOperation queueOperation = Application.Current.Dispatcher.BeginInvoke(queueQuery);
        DispatcherOperationStatus queueStatus;
        do {
          queueStatus = queueOperation.Wait(TimeSpan.FromMilliseconds(PollIntervalMilliseconds));
          if (queueStatus == DispatcherOperationStatus.Completed) {
            inQueue = (bool)queueOperation.Result;
            break;
          }
        } while (!this.cancelled || queueStatus != DispatcherOperationStatus.Pending);
        if (queueStatus != DispatcherOperationStatus.Completed) {
          queueOperation.Abort();
        }
        status.PrintJobIsStillInPrintQueue = inQueue;
      } catch (Exception) {
        status.PrintJobStatusException = true;
      }

      // The last three queries share PrintJobStatusException, so its being set does not say which
      // of them failed.
      try {
        status.PrintJobErrorRetained = info.IsPrintJobErrorRetained();
      } catch (Exception) {
        status.PrintJobStatusException = true;
      }

      try {
        status.PrintJobError = info.IsPrintJobError();
      } catch (Exception) {
        status.PrintJobStatusException = true;
      }

      try {
        status.PrintJobCancelled = info.IsPrintJobCancelled();
      } catch (Exception) {
        status.PrintJobStatusException = true;
      }
      return status;
    }

    /// <summary>
    /// Shows a message box owned by the main window on the dispatcher thread and waits for the
    /// answer in 100 ms slices. If cancelled is already set when the delegate runs, no box is shown
    /// and None comes back; an operation aborted after cancellation also yields None, which callers
    /// comparing against No treat as continue.
    /// </summary>
    private MessageBoxResult ShowMessage(string text, MessageBoxImage icon, MessageBoxButton buttonSet) {
      DispatcherOperation operation = Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new MessageBoxQuery(
        delegate() {
          var result = MessageBoxResult.None;
          if (!this.cancelled) {
            result = MessageBox.Show(Application.Current.MainWindow, text, LocalizationData.Query(StringTable.ReadText26()), buttonSet, icon);
          }
          return result;
        }
      ));
      var answer = default(MessageBoxResult);
      DispatcherOperationStatus operationStatus;
      do {
        operationStatus = operation.Wait(TimeSpan.FromMilliseconds(PollIntervalMilliseconds));
        if (operationStatus == DispatcherOperationStatus.Completed) {
          answer = (MessageBoxResult)operation.Result;
          break;
        }
      } while (!this.cancelled || operationStatus != DispatcherOperationStatus.Pending);
      if (operationStatus != DispatcherOperationStatus.Completed) {
        operation.Abort();
      }
      return answer;
    }

    /// <summary>
    /// Loops until the pipe can be opened or cancelled is set, returning the opened handle or
    /// INVALID_HANDLE_VALUE. After each failed WaitNamedPipe it sleeps 500 ms and checks printer
    /// and job state; the stopwatch measures time since the last prompt, and 180000 ms (three
    /// minutes) is the timeout threshold. Every exit the loop takes on its own sets cancelReported,
    /// because the user either saw an error or chose No.
    /// </summary>
    private IntPtr WaitForPipe(string path) {
      IntPtr handle = NativeMethods.INVALID_HANDLE_VALUE;
      Stopwatch stopwatch = new Stopwatch();
      stopwatch.Start();
      // Remembers that the job was once queued, so a later disappearance from the queue can be
      // told apart from a job that is not queued yet.
      bool jobSeenInQueue = false;
      bool offlineWarned = false;
      bool errorRetainedWarned = false;
      bool timeoutWarned = false;
      while (!this.cancelled) {
        if (NativeMethods.WaitNamedPipe(path, uint.MaxValue)) {
          handle = this.OpenPipeHandle(path);
          break;
        }
        Thread.Sleep(500);
        PrinterStatus status = this.GetPrinterStatus(this.jobInfo);
        if (status.PrintJobIsStillInPrintQueue) {
          jobSeenInQueue = true;
        }

        // When a status query failed but the job is still queued and not cancelled, the failure is
        // tolerated for up to three minutes; after that, and only for the selected job, an error
        // is shown and waiting stops.
        if (status.PrinterStatusException || status.PrintJobStatusException) {
          if (status.PrintJobIsStillInPrintQueue && !status.PrintJobCancelled) {
            if (stopwatch.ElapsedMilliseconds < 180000 || !this.isJobSelected(this)) {
              continue;
            }
            this.ShowMessage(LocalizationData.Query(StringTable.Μ()), MessageBoxImage.Hand, MessageBoxButton.OK);
            this.cancelled = true;
            this.cancelReported = true;
            break;
          }
        }

        // A job that is cancelled, or that was queued and has since left the queue without a pipe
        // appearing, ends the wait with an error, but only for the selected job; otherwise polling
        // continues.
        if (status.PrintJobCancelled || (jobSeenInQueue && !status.PrintJobIsStillInPrintQueue)) {
          if (this.isJobSelected(this)) {
            this.ShowMessage(LocalizationData.Query(StringTable.Μ()), MessageBoxImage.Hand, MessageBoxButton.OK);
            this.cancelled = true;
            this.cancelReported = true;
            break;
          }
        }

        // The branches below are exclusive and checked in order: the offline warning once, then a
        // retained-error warning only if no offline, timeout or retained warning came before, then
        // the three-minute timeout prompt, then a plain job error. Answering No in a prompt
        // cancels the job itself; Yes restarts the three-minute clock.
        if (!offlineWarned && status.PrinterOffline && this.isJobSelected(this)) {
          var offlineAnswer = this.ShowMessage(LocalizationData.Query(StringTable.Ξ()), MessageBoxImage.Exclamation, MessageBoxButton.YesNo);
          offlineWarned = true;
          if (offlineAnswer == MessageBoxResult.No) {
            this.cancelReported = true;
            this.jobInfo.CancelJob();
            this.cancelled = true;
            break;
          }
          // Reset the timer since the user wants to continue until offline has changed
          stopwatch.Reset();
          stopwatch.Start();
        } else if (!offlineWarned && !timeoutWarned && !errorRetainedWarned && status.PrintJobErrorRetained && this.isJobSelected(this)) {
          var retainedAnswer = this.ShowMessage(LocalizationData.Query(StringTable.Ο()), MessageBoxImage.Exclamation, MessageBoxButton.YesNo);
          errorRetainedWarned = true;
          if (retainedAnswer == MessageBoxResult.No) {
            this.cancelReported = true;
            this.jobInfo.CancelJob();
            this.cancelled = true;
            break;
          }
          // Reset the timer since the user wants to continue until error retained has changed
          stopwatch.Reset();
          stopwatch.Start();
        } else if (stopwatch.ElapsedMilliseconds >= 180000 && this.isJobSelected(this)) {
          if (status.PrinterOffline) { // In this case the user will be shown the warning every three minutes
            offlineWarned = false;
          } else {
            var timeoutAnswer = this.ShowMessage(LocalizationData.Query(StringTable.Π()), MessageBoxImage.Exclamation, MessageBoxButton.YesNo);
            timeoutWarned = true;
            if (timeoutAnswer == MessageBoxResult.No) {
              this.cancelReported = true;
              this.jobInfo.CancelJob();
              this.cancelled = true;
              break;
            }
            stopwatch.Reset();
            stopwatch.Start();
          }
        } else if (status.PrintJobError && this.isJobSelected(this)) {
          this.ShowMessage(LocalizationData.Query(StringTable.Μ()), MessageBoxImage.Hand, MessageBoxButton.OK);
          this.cancelled = true;
          this.cancelReported = true;
          break;
        }
      }
      return handle;
    }

    /// <summary>
    /// Opens the client end of the pipe for overlapped I/O, which the event-based reads in
    /// ReadUInt32, ReadString and ReadStream rely on.
    /// </summary>
    private IntPtr OpenPipeHandle(string path) {
      return NativeMethods.CreateFile(path, 2147483648, 0, IntPtr.Zero, 3, NativeMethods.FILE_FLAG_OVERLAPPED, IntPtr.Zero);
    }

    /// <summary>
    /// Falls back to a fixed path from StringTable when no capability data is available; callers
    /// append the server name.
    /// </summary>
    private string GetRegistryPath() {
      string path = "";
      PrvCap capability = PrvCapFactory.GetPrvCapData();
      if (capability == null) {
        path = StringTable.Λ();
      } else {
        path = capability.Settings.RegistryPath.name.ToString();
      }
      return path;
    }

    /// <summary>
    /// Publishes this job's pipe name under a per-server key in HKCU, with the printer name as the
    /// value name and the text after the last separator in pipePath as the data. If an entry is
    /// already present it waits for it to go; if it is still there after the wait, it is deleted
    /// and overwritten anyway.
    /// </summary>
    private void RegisterPipeName() {
      string keyPath = this.GetRegistryPath() + printerInfo.ServerName;
      RegistryKey key;
      if ((key = Registry.CurrentUser.OpenSubKey(keyPath, true)) != null) {
        if (key.GetValue(printerInfo.PrinterName) != null) {
          // Registry delay timer until 10 seconds
          // Processing sequence: XpsGenerator is able to serve only 1 print job at one time
          for (int i = 0; i < RegistryRetryCount; i++) {
            Thread.Sleep(PollIntervalMilliseconds);
            if (key.GetValue(printerInfo.PrinterName) == null) {
              break;
            }
          }
          key.DeleteValue(printerInfo.PrinterName, false);
        }
      } else {
        // A missing key is created, so the SetValue below always has a writable key.
        key = Registry.CurrentUser.CreateSubKey(keyPath);
      }
      key.SetValue(printerInfo.PrinterName, pipePath.Substring(pipePath.LastIndexOf(StringTable.Κ()) + 1));
      key.Close();
    }

    /// <summary>
    /// Removes the entry only if it still holds this job's pipe name, so a newer job's registration
    /// is left in place.
    /// </summary>
    private void UnregisterPipeName() {
      string keyPath = this.GetRegistryPath() + printerInfo.ServerName;
      RegistryKey key;
      if ((key = Registry.CurrentUser.OpenSubKey(keyPath, true)) != null) {
        if ((string)key.GetValue(printerInfo.PrinterName) == pipePath.Substring(pipePath.LastIndexOf(StringTable.Κ()) + 1)) {
          key.DeleteValue(printerInfo.PrinterName, false);
        }
        key.Close();
      }
    }

    /// <summary>
    /// Chooses the pipe path from the printer kind: local and CSR printers use the same format with
    /// only the pipe name, while other printers also put the server name into it. Only CSR printers
    /// register the name in the registry, and Run unregisters it at the end.
    /// </summary>
    public XpsNamedPipe(string jobName, PrinterInfo pinfo, string pipename, int jobId, Predicate<XpsNamedPipe> isJobSelected) {
      this.jobName = jobName;
      this.printerInfo = pinfo;
      // jobInfo belongs to this instance; Run disposes it at the end.
      this.jobInfo = new PrinterJobInfo(pinfo, jobId);
      this.isJobSelected = isJobSelected;
      if (pinfo.IsLocal) {
        this.pipePath = string.Format(StringTable.Φ(), pipename);
        return;
      }
      if (pinfo.IsCSR) {
        this.pipePath = string.Format(StringTable.Φ(), pipename);
        this.RegisterPipeName();
        return;
      }

      this.pipePath = string.Format(StringTable.Χ(), pinfo.ServerName, pipename);
    }

    /// <summary>
    /// Runs the whole job on the calling thread and returns the XpsData only after Run has finished
    /// and its events have fired.
    /// </summary>
    public IXpsData Start() {
      // The writer field is passed by ref, so Run adds parts to whatever the XpsData constructor
      // stores there.
      var data = new XpsData(ref this.packageWriter);
      this.packageReaderDelegate = new GetXpsPackageReaderDelegate(data.GetXpsPackageReader);
      this.Run();
      return data;
    }

    /// <summary>
    /// Returns the XpsData at once and runs Run on a new STA thread, so the events are raised on
    /// that thread and not on the caller's.
    /// </summary>
    public IXpsData StartAsync() {
      var data = new XpsData(ref this.packageWriter);
      this.packageReaderDelegate = new GetXpsPackageReaderDelegate(data.GetXpsPackageReader);
      Thread thread = new Thread(new ThreadStart(this.Run));
      thread.Priority = ThreadPriority.Normal;
      thread.SetApartmentState(ApartmentState.STA);
      thread.Name = StringTable.Υ();
      thread.Start();
      return data;
    }

    /// <summary>
    /// Only sets the flag; the loops notice it at their next check, and WaitForRead then cancels a
    /// pending pipe read.
    /// </summary>
    public void Cancel() {
      this.cancelled = true;
    }

    /// <summary>
    /// Drives one job: waits for the pipe, sets up the event, buffer and overlapped data, checks
    /// the version, raises InitializedEvent, then passes top-level parts to the package writer
    /// until the spool completes or the job is cancelled. Any exception becomes cancellation, and
    /// the finally block closes the writer, raises CompletedEvent if the spool finished or
    /// otherwise CancelledEvent if cancelled, and releases every resource.
    /// </summary>
    private void Run() {
      try {
        this.pipeHandle = this.WaitForPipe(this.pipePath);
        if (this.pipeHandle == NativeMethods.INVALID_HANDLE_VALUE) {
          // The return still runs the finally block, so a wait ended by cancellation still cancels
          // the job and raises CancelledEvent.
          return;
        }

        // The event name is the pipe name after its last separator plus a fixed suffix from
        // StringTable.
        this.readEvent = new EventWaitHandle(false, EventResetMode.ManualReset, this.pipePath.Substring(this.pipePath.LastIndexOf(StringTable.Κ()) + 1) + StringTable.Ρ());
        this.overlapped.EventHandle = this.readEvent.SafeWaitHandle.DangerousGetHandle();
        this.overlapped.InternalLow = IntPtr.Zero;
        this.overlapped.InternalHigh = IntPtr.Zero;
        this.overlapped.OffsetLow = 0;
        this.overlapped.OffsetHigh = 0;

        this.partFactory = new XpsPartFactory();

        this.buffer = new byte[DataSize];
        this.bufferHandle = GCHandle.Alloc(this.buffer, GCHandleType.Pinned);
        this.bufferPtr = this.bufferHandle.AddrOfPinnedObject();

        this.overlappedHandle = GCHandle.Alloc(this.overlapped, GCHandleType.Pinned);
        this.overlappedPtr = this.overlappedHandle.AddrOfPinnedObject();

        // protocol version comes first
        if (this.ReadUInt32() != 16) {
          throw new Exception(StringTable.Σ());
        }

        // Raised only after the version check passes, so handlers are never given a reader for a
        // stream of another version.
        this.OnInitialized(new XpsDataGeneratorInitializeEventArgs(this.packageReaderDelegate));

        // Each pass reads one top-level tag; the part readers consume everything up to their own
        // end tag, so the next read is again a tag. An unknown tag throws and ends the job as
        // cancelled.
        while (!this.spoolFileComplete && !this.cancelled) {
          EXpsDocumentPartTag tag = this.ReadPartTag();
          switch (tag) {
          case EXpsDocumentPartTag.PP_IXPSDDOCUMENTSTART:
            this.packageWriter.AddIXpsDocument(this.ReadXpsDocument());
            break;
          case EXpsDocumentPartTag.PP_IFIXEDDOCUMENTSEQUENCESTART:
            this.packageWriter.AddIFixedDocumentSequence(this.ReadFixedDocumentSequence());
            break;
          case EXpsDocumentPartTag.PP_IFIXEDDOCUMENTSTART:
            this.packageWriter.AddIFixedDocument(this.ReadFixedDocument());
            break;
          case EXpsDocumentPartTag.PP_IFIXEDPAGESTART:
            this.packageWriter.AddIFixedPage(this.ReadFixedPage());
            break;
          case EXpsDocumentPartTag.PP_SPOOLFILECOMPLETE:
            this.spoolFileComplete = true;
            break;
          case EXpsDocumentPartTag.PP_JOBCANCELLED:
            this.cancelled = true;
            break;
          default:
            throw new Exception(StringTable.Τ());
          }
        }
      } catch {
        // A failure ends the job as cancelled, so its consumers are not left waiting for an event.
        this.cancelled = true;
      } finally {
        // close package writer
        if (this.packageWriter != null) {
          this.packageWriter.CloseWriter();
          this.packageWriter = null;
        }
        // PP_SPOOLFILECOMPLETE received
        if (this.spoolFileComplete) {
          // Completion wins over cancellation, so a Cancel that arrives after the spool finished
          // still yields CompletedEvent with the reader delegate.
          this.OnCompleted(new XpsDataGeneratorCompleteEventArgs(null, this.packageReaderDelegate));
        } else if (this.cancelled) {
          // The job is cancelled in the queue even when the user already cancelled it in
          // WaitForPipe.
          this.jobInfo.CancelJob();
          this.OnCancelled(new XpsDataGeneratorCancelledEventArgs(this.cancelReported));
        }

        if (this.jobInfo != null) {
          this.jobInfo.Dispose();
          this.jobInfo = null;
        }

        if (this.partFactory != null) {
          this.partFactory.Dispose();
          this.partFactory = null;
        }

        if (readEvent != null) {
          this.readEvent.Close();
          this.readEvent = null;
        }

        if (this.pipeHandle != NativeMethods.INVALID_HANDLE_VALUE) {
          NativeMethods.CloseHandle(this.pipeHandle);
          this.pipeHandle = NativeMethods.INVALID_HANDLE_VALUE;
        }

        // The pins are released only after the pipe is closed above, keeping the buffer fixed for
        // as long as reads on that handle can exist.
        if (this.bufferPtr != IntPtr.Zero) {
          bufferHandle.Free();
          this.bufferPtr = IntPtr.Zero;
        }

        if (this.buffer != null) {
          this.buffer = null;
        }

        if (this.overlappedPtr != IntPtr.Zero) {
          this.overlappedHandle.Free();
          this.overlappedPtr = IntPtr.Zero;
        }

        // Only CSR printers registered a name in the constructor, so only they remove it.
        if (this.printerInfo.IsCSR) {
          this.UnregisterPipeName();
        }
      }
    }

    /// <summary>
    /// Waits in 100 ms slices for the read event and returns true as soon as it is signalled. It
    /// gives up when cancelled is set or when the job's status is no longer OK; it then marks the
    /// job cancelled and returns false, which the read methods turn into an exception.
    /// </summary>
    private bool WaitForRead() {
      do {
        if (this.readEvent.WaitOne(PollIntervalMilliseconds, false)) {
          return true;
        }
        if (this.cancelled) {
          break;
        }
      } while (this.jobInfo.IsPrintJobStatusOK());
      this.cancelled = true;
      // The pending read is cancelled and waited for, so it no longer writes to its buffer.
      uint read;
      NativeMethods.CancelIo(this.pipeHandle);
      NativeMethods.GetOverlappedResult(this.pipeHandle, this.overlappedPtr, out read, true);
      return false;
    }

    private EXpsDocumentPartTag ReadPartTag() {
      return (EXpsDocumentPartTag)ReadUInt32();
    }

    private EXpsCompressionOptions ReadCompressionOptions() {
      return (EXpsCompressionOptions)ReadUInt32();
    }

    private EXpsFontOptions ReadFontOptions() {
      return (EXpsFontOptions)ReadUInt32();
    }

    /// <summary>
    /// Reads exactly four bytes into the start of the shared buffer, issuing further reads until
    /// all four have arrived, and decodes them with BitConverter in the machine's byte order.
    /// Example: a first read that returns 3 bytes leaves total at 3, so the next ReadFile asks for
    /// 1 byte at buffer offset 3.
    /// </summary>
    private uint ReadUInt32() {
      uint size = 4;
      uint total = 0;
      uint read;
      do {
        // The event is reset before each read so that WaitForRead reacts only to this read's
        // completion.
        this.readEvent.Reset();
        this.overlapped.EventHandle = this.readEvent.SafeWaitHandle.DangerousGetHandle();
        this.overlapped.InternalLow = IntPtr.Zero;
        this.overlapped.InternalHigh = IntPtr.Zero;
        this.overlapped.OffsetLow = 0;
        this.overlapped.OffsetHigh = 0;
        int result = NativeMethods.ReadFile(this.pipeHandle, new IntPtr(this.bufferPtr.ToInt64() + total), size - total, out read, this.overlappedPtr);
        // A pending read is waited for and its byte count taken from GetOverlappedResult; any
        // other failure throws at once.
        if (result == 0 && Marshal.GetLastWin32Error() == NativeMethods.ERROR_IO_PENDING) {
          if (!this.WaitForRead()) {
            throw new Exception(StringTable.Ι());
          }
          NativeMethods.GetOverlappedResult(this.pipeHandle, this.overlappedPtr, out read, true);
        } else if (result == 0) {
          throw new Exception(StringTable.Ι());
        }
        total += read;
      } while (size > total);
      return BitConverter.ToUInt32(this.buffer, 0);
    }

    /// <summary>
    /// Reads a byte length, then that many bytes, and decodes them as two-byte characters. Lengths
    /// under 65536 reuse the shared buffer; longer ones get unmanaged memory, which the finally
    /// block frees. Example: a length of 12 bytes yields a 6-character string.
    /// </summary>
    private string ReadString() {
      uint length;
      uint total = 0;
      uint read = 0;

      length = this.ReadUInt32();
      IntPtr target;
      bool allocated;
      if (length < DataSize) {
        target = this.bufferPtr;
        allocated = false;
      } else {
        // dynamic allocation
        target = Marshal.AllocHGlobal(Convert.ToInt32(length));
        allocated = true;
      }
      string text;
      try {
        do {
          this.readEvent.Reset();
          this.overlapped.EventHandle = this.readEvent.SafeWaitHandle.DangerousGetHandle();
          this.overlapped.InternalLow = IntPtr.Zero;
          this.overlapped.InternalHigh = IntPtr.Zero;
          this.overlapped.OffsetLow = 0;
          this.overlapped.OffsetHigh = 0;
          int result = NativeMethods.ReadFile(this.pipeHandle, new IntPtr(target.ToInt64() + total), length - total, out read, this.overlappedPtr);
          if (result == 0 && Marshal.GetLastWin32Error() == NativeMethods.ERROR_IO_PENDING) {
            if (!this.WaitForRead()) {
              throw new Exception(StringTable.Θ());
            }
            NativeMethods.GetOverlappedResult(this.pipeHandle, this.overlappedPtr, out read, true);
          } else if (result == 0) {
            throw new Exception(StringTable.Θ());
          }
          total += read;
        } while (length > total);

        // length / 2 drops an odd trailing byte: a length of 7 gives 3 characters.
        text = Marshal.PtrToStringAuto(target, Convert.ToInt32(length / 2));
      } finally {
        if (allocated) {
          Marshal.FreeHGlobal(target);
        }
      }
      return text;
    }

    /// <summary>
    /// Copies one stream body into target: a PP_STREAMSTART tag, then chunks, each prefixed by its
    /// byte count. A count above 65536 cannot be a chunk, so it ends the loop and is read as the
    /// closing tag; only PP_STREAMEND is accepted, which rewinds target for its reader, while
    /// anything else closes target and throws.
    /// </summary>
    private void ReadStream(Stream target) {
      EXpsDocumentPartTag tag;
      uint read = 0;
      uint chunkSize = 0;
      uint chunkRead;

      tag = (EXpsDocumentPartTag)this.ReadUInt32();
      if (tag != EXpsDocumentPartTag.PP_STREAMSTART) {
        throw new Exception(StringTable.Ε());
      }

      // Writing starts at the beginning, so any earlier content of target is overwritten.
      target.Seek(0L, SeekOrigin.Begin);
      while (true) {
        chunkSize = this.ReadUInt32();
        // Example: a count of 65536 is still a chunk and fills the buffer exactly; 65537 or more
        // is taken as a tag.
        if (chunkSize > DataSize) {
          break;
        }
        chunkRead = 0;
        do {
          this.readEvent.Reset();
          this.overlapped.EventHandle = this.readEvent.SafeWaitHandle.DangerousGetHandle();
          this.overlapped.InternalLow = IntPtr.Zero;
          this.overlapped.InternalHigh = IntPtr.Zero;
          this.overlapped.OffsetLow = 0;
          this.overlapped.OffsetHigh = 0;
          // Each read goes to the start of the buffer and is written to target straight away, so a
          // chunk may arrive in several pieces; a count of zero still issues one zero-byte read.
          int result = NativeMethods.ReadFile(this.pipeHandle, this.bufferPtr, chunkSize - chunkRead, out read, this.overlappedPtr);
          if (result == 0 && Marshal.GetLastWin32Error() == NativeMethods.ERROR_IO_PENDING) {
            if (!this.WaitForRead()) {
              throw new Exception(StringTable.Ζ());
            }
            NativeMethods.GetOverlappedResult(this.pipeHandle, this.overlappedPtr, out read, true);
          } else if (result == 0) {
            throw new Exception(StringTable.Ζ());
          }
          target.Write(this.buffer, 0, Convert.ToInt32(read));
          chunkRead += read;
        } while (chunkSize > chunkRead);
      }
      tag = (EXpsDocumentPartTag)chunkSize;
      if (tag == EXpsDocumentPartTag.PP_STREAMEND) {
        target.Seek(0L, SeekOrigin.Begin);
        return;
      }

      target.Close();
      throw new Exception(StringTable.Η());
    }

    /// <summary>
    /// Accepts an optional thumbnail, then requires the document end tag; any other tag throws.
    /// </summary>
    private IXpsDocument ReadXpsDocument() {
      EXpsDocumentPartTag tag = this.ReadPartTag();
      IPartThumbnail thumbnail = null;
      if (tag == EXpsDocumentPartTag.PP_IPARTTHUMBNAILSTART) {
        thumbnail = this.ReadThumbnail();
        tag = this.ReadPartTag();
      }

      if (tag == EXpsDocumentPartTag.PP_IXPSDDOCUMENTEND) {
        return this.partFactory.GetIXpsDocument(thumbnail);
      }

      throw new Exception(StringTable.Δ());
    }

    /// <summary>
    /// Reads the part name and an optional print ticket, then requires the sequence end tag.
    /// </summary>
    private IFixedDocumentSequence ReadFixedDocumentSequence() {
      EXpsDocumentPartTag tag;
      IPartPrintTicket printTicket = null;
      string partName = this.ReadString();
      tag = this.ReadPartTag();
      if (tag == EXpsDocumentPartTag.PP_IPARTPRINTTICKETSTART) {
        printTicket = this.ReadPrintTicket();
        tag = this.ReadPartTag();
      }

      if (tag == EXpsDocumentPartTag.PP_IFIXEDDOCUMENTSEQUENCEEND) {
        return this.partFactory.GetIFixedDocumentSequence(partName, printTicket);
      }

      throw new Exception(StringTable.Γ());
    }

    /// <summary>
    /// Reads the part name and an optional print ticket, then requires the document end tag.
    /// </summary>
    private IFixedDocument ReadFixedDocument() {
      EXpsDocumentPartTag tag;
      IPartPrintTicket printTicket = null;
      string partName = this.ReadString();
      tag = this.ReadPartTag();
      if (tag == EXpsDocumentPartTag.PP_IPARTPRINTTICKETSTART) {
        printTicket = this.ReadPrintTicket();
        tag = this.ReadPartTag();
      }

      if (tag == EXpsDocumentPartTag.PP_IFIXEDDOCUMENTEND) {
        return this.partFactory.GetIFixedDocument(partName, printTicket);
      }

      throw new Exception(StringTable.Β());
    }

    /// <summary>
    /// A page must arrive as a new resource with its markup stream; a cached page is rejected.
    /// After the markup come print tickets, thumbnails, color profiles, fonts, images and resource
    /// dictionaries in any order and number, each attached to the page, until the page end tag.
    /// </summary>
    private IFixedPage ReadFixedPage() {
      EXpsDocumentPartTag tag;
      IFixedPage page;
      string partName;
      EXpsCompressionOptions compression;
      Stream stream;
      bool pageEnd = false;

      partName = this.ReadString();
      tag = this.ReadPartTag();
      if (tag == EXpsDocumentPartTag.PP_RESOURCENEW) {
        compression = this.ReadCompressionOptions();
        page = this.partFactory.GetIFixedPage(partName, compression, null, null, out stream);
        this.ReadStream(stream);
      } else if (tag == EXpsDocumentPartTag.PP_RESOURCECACHED) {
        throw new Exception(StringTable.ΐ());
      } else {
        throw new Exception(StringTable.Α());
      }

      do {
        tag = this.ReadPartTag();
        switch (tag) {
        case EXpsDocumentPartTag.PP_IPARTPRINTTICKETSTART:
          page.SetPrintTicket(this.ReadPrintTicket());
          break;
        case EXpsDocumentPartTag.PP_IPARTTHUMBNAILSTART:
          page.SetPagePart(this.ReadThumbnail());
          break;
        case EXpsDocumentPartTag.PP_ICOLORPROFILESTART:
          page.SetPagePart(this.ReadColorProfile());
          break;
        case EXpsDocumentPartTag.PP_IPARTFONTSTART:
          page.SetPagePart(this.ReadFont());
          break;
        case EXpsDocumentPartTag.PP_IPARTIMAGESTART:
          page.SetPagePart(this.ReadImage());
          break;
        case EXpsDocumentPartTag.PP_IRESOURCEDICTIONARYSTART:
          page.SetPagePart(this.ReadResourceDictionary());
          break;
        case EXpsDocumentPartTag.PP_IFIXEDPAGEEND:
          pageEnd = true;
          break;
        default:
          throw new Exception(StringTable.Α());
        }
      } while (!pageEnd);
      return page;
    }

    /// <summary>
    /// Each resource reader follows one layout: the part name, then either PP_RESOURCENEW with its
    /// options and a stream, or PP_RESOURCECACHED to look the part up by name through
    /// TryGetCachedPart. The lookup uses as, so a result of another type comes back as null.
    /// </summary>
    private IPartPrintTicket ReadPrintTicket() {
      EXpsDocumentPartTag tag;
      IPartPrintTicket ticket;
      string partName = this.ReadString();
      tag = this.ReadPartTag();
      if (tag == EXpsDocumentPartTag.PP_RESOURCENEW) {
        EXpsCompressionOptions compression = this.ReadCompressionOptions();
        Stream stream;
        ticket = this.partFactory.GetIPartPrintTicket(partName, compression, out stream);
        this.ReadStream(stream);
      } else if (tag == EXpsDocumentPartTag.PP_RESOURCECACHED) {
        ticket = this.partFactory.TryGetCachedPart(partName) as IPartPrintTicket;
      } else {
        throw new Exception(StringTable.Ώ());
      }
      return ticket;
    }

    /// <summary>
    /// For a new thumbnail the content type string comes before the compression options, and the
    /// sender must write them in that order.
    /// </summary>
    private IPartThumbnail ReadThumbnail() {
      EXpsDocumentPartTag tag;
      IPartThumbnail thumbnail;
      string partName = this.ReadString();
      tag = this.ReadPartTag();
      if (tag == EXpsDocumentPartTag.PP_RESOURCENEW) {
        string contentType = this.ReadString();
        EXpsCompressionOptions compression = this.ReadCompressionOptions();
        Stream stream;
        thumbnail = this.partFactory.GetIPartThumbnail(partName, compression, contentType, out stream);
        this.ReadStream(stream);
      } else if (tag == EXpsDocumentPartTag.PP_RESOURCECACHED) {
        thumbnail = this.partFactory.TryGetCachedPart(partName) as IPartThumbnail;
      } else {
        throw new Exception(StringTable.Ύ());
      }
      return thumbnail;
    }

    /// <summary>
    /// Same layout as ReadPrintTicket: compression options only, with no content type.
    /// </summary>
    private IPartColorProfile ReadColorProfile() {
      EXpsDocumentPartTag tag;
      IPartColorProfile colorProfile;
      string partName = this.ReadString();
      tag = this.ReadPartTag();
      if (tag == EXpsDocumentPartTag.PP_RESOURCENEW) {
        EXpsCompressionOptions compression = this.ReadCompressionOptions();
        Stream stream;
        colorProfile = this.partFactory.GetIPartColorProfile(partName, compression, out stream);
        this.ReadStream(stream);
      } else if (tag == EXpsDocumentPartTag.PP_RESOURCECACHED) {
        colorProfile = this.partFactory.TryGetCachedPart(partName) as IPartColorProfile;
      } else {
        throw new Exception(StringTable.Ό());
      }
      return colorProfile;
    }

    /// <summary>
    /// A new font carries content type, then font options, then compression, read in that order
    /// before the stream.
    /// </summary>
    private IPartFont ReadFont() {
      EXpsDocumentPartTag tag;
      IPartFont font;
      string partName = this.ReadString();
      tag = this.ReadPartTag();
      if (tag == EXpsDocumentPartTag.PP_RESOURCENEW) {
        string contentType = this.ReadString();
        EXpsFontOptions fontOptions = this.ReadFontOptions();
        EXpsCompressionOptions compression = this.ReadCompressionOptions();
        Stream stream;
        font = this.partFactory.GetIPartFont(partName, compression, contentType, fontOptions, out stream);
        this.ReadStream(stream);
      } else if (tag == EXpsDocumentPartTag.PP_RESOURCECACHED) {
        font = this.partFactory.TryGetCachedPart(partName) as IPartFont;
      } else {
        throw new Exception(StringTable.Ί());
      }
      return font;
    }

    /// <summary>
    /// A new image carries a content type before its compression options.
    /// </summary>
    private IPartImage ReadImage() {
      EXpsDocumentPartTag tag;
      IPartImage image;
      string partName = this.ReadString();
      tag = this.ReadPartTag();
      if (tag == EXpsDocumentPartTag.PP_RESOURCENEW) {
        string contentType = this.ReadString();
        EXpsCompressionOptions compression = this.ReadCompressionOptions();
        Stream stream;
        image = this.partFactory.GetIPartImage(partName, compression, contentType, out stream);
        this.ReadStream(stream);
      } else if (tag == EXpsDocumentPartTag.PP_RESOURCECACHED) {
        image = this.partFactory.TryGetCachedPart(partName) as IPartImage;
      } else {
        throw new Exception(StringTable.Ή());
      }
      return image;
    }

    /// <summary>
    /// Same layout as ReadPrintTicket, with no content type.
    /// </summary>
    private IPartResourceDictionary ReadResourceDictionary() {
      EXpsDocumentPartTag tag;
      IPartResourceDictionary dictionary;
      string partName = this.ReadString();
      tag = this.ReadPartTag();
      if (tag == EXpsDocumentPartTag.PP_RESOURCENEW) {
        EXpsCompressionOptions compression = this.ReadCompressionOptions();
        Stream stream;
        dictionary = this.partFactory.GetIPartResourceDictionary(partName, compression, out stream);
        this.ReadStream(stream);
      } else if (tag == EXpsDocumentPartTag.PP_RESOURCECACHED) {
        dictionary = this.partFactory.TryGetCachedPart(partName) as IPartResourceDictionary;
      } else {
        throw new Exception(StringTable.Έ());
      }
      return dictionary;
    }
  }
}
