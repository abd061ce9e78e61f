namespace WELTAREL.InternalLib
{
    public static class Pipeline
    {
        /// <summary>
        /// The name of the thread on which XpsFilterPipeline.StartAsync runs a job.
        /// </summary>
        public const string THREAD_NAME = "XpsFilterPipeline";
    }
}
