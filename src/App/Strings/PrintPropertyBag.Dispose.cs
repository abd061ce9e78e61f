using System;

namespace App.Strings
{
    partial class PrintPropertyBag
    {
        /// <summary>
        /// Disposes every IDisposable value in the bag once. They are managed objects, so the
        /// finalizer leaves them alone.
        /// </summary>
        private void Dispose(bool disposing)
        {
            lock (locker)
            {
                if (!disposed)
                {
                    if (disposing)
                    {
                        foreach (Object value in dictionary.Values)
                        {
                            IDisposable disposable = value as IDisposable;
                            if (disposable != null)
                            {
                                disposable.Dispose();
                            }
                        }
                    }
                    disposed = true;
                }
            }
        }
    }
}
