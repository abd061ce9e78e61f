/*
 * Builds the property bag a print filter reads during a preview run: printer and device name, the
 * user's print ticket as a stream factory, a null default ticket, a preview flag and the user
 * name. Filters then read, add and delete entries through the three DLL methods, which share one
 * lock. The constructor fills the dictionary before the object is shared, so it takes no lock.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Xml;
using PrintTicketLib.KMdmPrintSchema;
using WELTAREL.PrinterLib;
using WELTAREL.XpsDocument;
using WELTAREL.XpsFilterPipeline.XpsFilterPipelineConst;
using System.Printing;
using System.Security.Principal;
using System.IO;
using System.Security.Cryptography;

namespace App.Strings
{
    partial class PrintPropertyBag : WELTAREL.XpsFilterPipeline.IPrintPipelinePropertyBag, IDisposable
    {

        #region Constructor

        public PrintPropertyBag(PrinterInfo printerinfo)
        {
            // Insert Properties according to Microsoft Specification
            dictionary = new Dictionary<string, object>();
            locker = new Object();
            dictionary.Add(Constant.KMFPP_PN_PRINTERNAME, printerinfo.PrinterName);

            PrintServer printserver;
            // A local printer uses the local print server; otherwise ServerPath names the server
            // that holds the queue.
            if (printerinfo.IsLocal)
            {
                printserver = new PrintServer();
            }
            else
            {
                printserver = new PrintServer(printerinfo.ServerPath);
            }
            PrintQueue printqueue = new PrintQueue(printserver, printerinfo.PrintQueueName);

            XmlDocument userPrintTicketDocument = new XmlDocument();
            userPrintTicketDocument.Load(printqueue.UserPrintTicket.GetXmlStream());
            PerPageData perpagedata = new PerPageData();
            perpagedata.RemoveFrom(userPrintTicketDocument);
            MemoryStream userPrintTicketStream = new MemoryStream(); 
            // The user ticket passes through PerPageData.RemoveFrom and is then saved into memory,
            // so the queue and server can be disposed right after without the stored stream
            // depending on them.
            userPrintTicketDocument.Save(userPrintTicketStream);

            this.dictionary.Add(Constant.KMFPP_PN_KMPRINTTICKETSTREAM, new KMPrintReadStreamFactory(userPrintTicketStream));
            printqueue.Dispose();
            printserver.Dispose();

            this.dictionary.Add(Constant.KMFPP_PN_DEFAULTPRINTTICKETSTREAM, null);
            this.dictionary.Add(Constant.KMFPP_PN_PREVIEW, true);
            // Keeps only the text after the first backslash of the account name, so DOMAIN\name
            // becomes name.
            this.dictionary.Add( Constant.KMFPP_PN_USERNAME, WindowsIdentity.GetCurrent().Name.Split(new char[] { '\\' }, 2)[1]);
            this.dictionary.Add( Constant.KMFPP_PN_DEVICENAME, printerinfo.PrinterName);

        }

        #endregion

        #region Fields

        private bool disposed;
        private Dictionary<string, object> dictionary;
        private Object locker;
        #endregion

        #region Destructor

        ~PrintPropertyBag()
        {
            Dispose(false);
        }

        #endregion

        #region DLL Handling Methods

        public void AddProperty([MarshalAs(UnmanagedType.LPWStr)] String pszName, Object pVar)
        {
            lock (locker)
            {
                // A name already present makes Dictionary.Add throw ArgumentException, so this
                // method never replaces an existing value.
                dictionary.Add(pszName, pVar);
            }
        }

        public void GetProperty([MarshalAs(UnmanagedType.LPWStr)] String pszName, out Object pVar)
        {
            lock (locker)
            {
                // A stored null, such as the default print ticket entry, comes back as null
                // without error; only an absent name throws E_ElementNotFound.
                if (dictionary.ContainsKey(pszName))
                {
                    pVar = dictionary[pszName];
                }
                else
                {
                    pVar = null;
                    throw new E_ElementNotFound();
                }
            }
        }

        public Boolean DeleteProperty([MarshalAs(UnmanagedType.LPWStr)] String pszName)
        {
            lock (locker)
            {
                Object pVar = dictionary[pszName];
                // Null entries are skipped. A disposable value is disposed before removal, so a
                // caller must not keep using a value it deleted.
                if (pVar != null && pVar is IDisposable)
                {
                    ((IDisposable)pVar).Dispose();
                }
                return dictionary.Remove(pszName);
            }
        }
        #endregion

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
