/*
 * Appends diagnostic text to log files in an LR\XPS folder under the Windows directory.
 * ExceptionDump writes one timestamped block per exception, inner exception included, to a per-day
 * file. TimerDump appends a stopwatch reading to a performance log. Each method is marked
 * Conditional on DUMP_EXCEPTION, so calls to them are compiled out unless that symbol is defined
 * where they are called.
 */
namespace WELTAREL.XpsFilterPipeline {

    using System;
    using System.Diagnostics;
    using System.Globalization;
    using System.IO;
    using System.Threading;

    /// <summary>
    ///     Writes to an exception log file.
    /// </summary>
    public class XpsLogging {
        /// <summary>
        /// Static, so it is shared by all callers: blocks written by different threads to the same
        /// daily file do not interleave.
        /// </summary>
        private static object logLock = new object();

        /// <summary>
        ///     Dump Exception.
        /// </summary>
        /// <param name="source">Generation source</param>
        /// <param name="e">Exception</param>
        /// <returns>void</returns>
        [Conditional("DUMP_EXCEPTION")]
        public static void ExceptionDump(string source, Exception e) {
            // The time is read once, so the file name and the opening and closing stamps all
            // agree.
            DateTime timeNow = DateTime.Now;

            lock (logLock) {

                // The file name begins with the eight-digit year, month and day, so each day gets
                // its own file.
                string filePath = Environment.ExpandEnvironmentVariables("%windir%") + "\\LR\\XPS\\" + timeNow.ToString("yyyyMMdd") + "_XPS_Exception.log";

                // Opened in append mode, so blocks accumulate in the day's file.
                StreamWriter writer = new StreamWriter(filePath, true);
                writer.WriteLine();
                // An empty source is written as "Unknown"; the thread name is that of the current
                // thread.
                writer.WriteLine("[{0}] {1}", source.Length > 0 ? source : "Unknown", Thread.CurrentThread.Name);
                writer.WriteLine(timeNow.ToString() + " >>");
                writer.WriteLine("---------------------------------------------");
                writer.WriteLine("MESSAGE         : " + e.Message);
                writer.WriteLine("SOURCE          : " + e.Source);
                writer.WriteLine("TARGET SITE     : " + e.TargetSite);
                writer.WriteLine("STACK TRACE     : " + e.StackTrace);

                if (e.InnerException != null) {
                    writer.WriteLine();
                    writer.WriteLine("INNER EXCEPTION INFO :");
                    writer.WriteLine("MESSAGE         : " + e.InnerException.Message);
                    writer.WriteLine("SOURCE          : " + e.InnerException.Source);
                    writer.WriteLine("STACK TRACE     : " + e.InnerException.StackTrace);
                    writer.WriteLine("TARGET SITE     : " + e.InnerException.TargetSite);
                    writer.WriteLine("---------------------------------------------");
                }

                writer.WriteLine();
                writer.WriteLine();
                writer.WriteLine(e.ToString());
                writer.WriteLine("---------------------------------------------");
                writer.WriteLine(timeNow.ToString() + " <<");
                writer.WriteLine();
                writer.Close();
            }
        }
        /// <summary>
        /// This two-argument overload has an empty body, so calls to it write nothing.
        /// </summary>
        [Conditional("DUMP_EXCEPTION")]
        public static void TimerDump(string timerName, Stopwatch stopWatch) {
        }

        [Conditional("DUMP_EXCEPTION")]
        public static void TimerDump(string timerName, Stopwatch stopWatch, bool isContinue) {
            string filePath = Environment.ExpandEnvironmentVariables(
                 "%windir%") + "\\LR\\XPS\\eRDS_XPS_Performance.log";
            StreamWriter writer = null;

            // Any exception from opening or writing is swallowed, and the finally block closes the
            // writer if it was opened.
            try {
                writer = new StreamWriter(filePath, true);

                // When isContinue is false, a blank line, a separator and a timestamp header start
                // a new section; when it is true, the reading joins the current section.
                if (!isContinue) {
                    writer.WriteLine("");
                    writer.WriteLine("---------------------------------------------");
                    writer.WriteLine("Export Date Time   :" + DateTime.Now.ToString() + "-----------");
                }

                // 時間取得
                writer.WriteLine(string.Format(CultureInfo.CurrentCulture,
                          "TIME [{0}] : {1, 10} ms", timerName, stopWatch.ElapsedMilliseconds));

            } catch (System.Exception) {
            } finally {
                if (writer != null) {
                    writer.Close();
                }
            }
        }
    }
}
