/*
 * Carries a new page's number, the URIs of the page, its fixed document and its fixed document
 * sequence, and a job identifier. XpsFilterPipeline rebuilds these args to put its package reader
 * in as the identifier.
 */
using System;

namespace WELTAREL.XpsFilterPipeline
{
    public class NewPageEventArgs : EventArgs
    {
        private object identifier;
        private int pagenumber;
        private Uri pageuri;
        private Uri fduri;
        private Uri fdsuri;

        public object Identifier { get { return identifier; } }
        public int PageNumber { get { return pagenumber; } }
        public Uri FixedPageUri { get { return pageuri; } }
        public Uri FixedDocumentUri { get { return fduri; } }
        public Uri FixedDocumentSequenceUri { get { return fdsuri; } }

        public NewPageEventArgs(object identifier, int pagenumber, Uri pageuri, Uri fduri, Uri fdsuri)
        {
            this.identifier = identifier;
            this.pagenumber = pagenumber;
            this.pageuri = pageuri;
            this.fduri = fduri;
            this.fdsuri = fdsuri;
        }
    }
}
