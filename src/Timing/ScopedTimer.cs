namespace Timing {

    using System;
    using System.Diagnostics;

    /// <summary>
    ///     Timer Measurement.
    ///     For Debug
    /// </summary>
    internal class ScopedTimer : IDisposable {
        /// <summary>
        /// Starts at construction and stops at Dispose, so a using block times its own scope.
        /// </summary>
        private Stopwatch stopWatch;
        private string id;

        /// <summary>
        ///     Constructor. 
        /// </summary>
        /// <param name="id">Identifier</param>
        public ScopedTimer(string id) {
            this.id = id;
            stopWatch = new Stopwatch();
            stopWatch.Start();
        }

        /// <summary>
        ///     Get Time
        /// </summary>
        public void Dispose() {
            stopWatch.Stop();
            // Prints the id and the elapsed time to the console, not to the log files.
            Console.WriteLine(id + "\t" + stopWatch.Elapsed);
        }
    }

}
