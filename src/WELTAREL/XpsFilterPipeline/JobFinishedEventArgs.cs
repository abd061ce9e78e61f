/*
 * Carries the identifier of a finished job; XpsFilterPipeline passes its current package reader as
 * that identifier.
 */
using System;

namespace WELTAREL.XpsFilterPipeline
{
    public class JobFinishedEventArgs : EventArgs
    {
        private object identifier;

        public object Identifier { get { return identifier; } }

        public JobFinishedEventArgs( object identifier )
        {
            this.identifier = identifier;
        }
    }
}
