using System;
using System.Windows;
using WELTAREL.PrinterLib;
using WELTAREL.XpsDocument;
using WELTAREL.XpsFilterPipeline;

namespace PrintPreviewExample
{
    /// <summary>
    /// Receives one print job as a print preview does, runs the filters of the printer's driver
    /// over it and prints a line for each page and one for the end.
    /// Usage: PrintPreviewExample printer pipe-name job-id
    /// </summary>
    public static class Program
    {
        [STAThread]
        public static int Main(string[] args)
        {
            if (args.Length != 3)
            {
                Console.Error.WriteLine("usage: PrintPreviewExample <printer> <pipe name> <job id>");
                return 2;
            }

            // XpsNamedPipe asks the user through the Dispatcher and MessageBox of a WPF Application.
            Application application = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
            application.Startup += (sender, e) => Receive(application, new PrinterInfo(args[0], false), args[1], int.Parse(args[2]));
            application.Run();
            return 0;
        }

        private static void Receive(Application application, PrinterInfo printer, string pipeName, int jobId)
        {
            Action shutdown = () => application.Dispatcher.BeginInvoke(new Action(application.Shutdown));
            bool started = false;

            XpsFilterPipeline pipeline = new XpsFilterPipeline(printer);
            pipeline.NewPageEvent += (sender, e) => Console.WriteLine("Page {0}: {1}", e.PageNumber, e.FixedPageUri);
            pipeline.FinishedEvent += (sender, e) => { Console.WriteLine("Finished"); shutdown(); };
            pipeline.CancelledEvent += (sender, e) => { Console.WriteLine("Cancelled: {0}", e.Error); shutdown(); };

            XpsNamedPipe pipe = new XpsNamedPipe("Print preview example", printer, pipeName, jobId, job => true);
            pipe.InitializedEvent += (sender, e) =>
            {
                // The event comes on the pipe's reading thread, so the pipeline runs on its own.
                IXpsData output;
                started = true;
                pipeline.StartAsync(e.GetXpsPackageReader(), out output);
            };
            pipe.CancelledEvent += (sender, e) =>
            {
                if (!started)
                {
                    Console.WriteLine("Cancelled before the job arrived");
                    shutdown();
                }
            };
            pipe.StartAsync();
        }
    }
}
