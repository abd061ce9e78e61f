/*
 * Declares the COM interfaces through which XPS parts, streams and part iterators pass between
 * managed code and native filters, with the enums and the exception they use. Each interface is
 * IUnknown-based with a fixed IID, so the runtime builds its vtable from the methods in
 * declaration order; that order and each parameter's marshaling must match the native definitions.
 * The classes in XpsParts implement these so native code can call them, and managed code can call
 * native objects through them.
 */
using System;
using System.Runtime.InteropServices;

namespace WELTAREL.XpsDocument
{
    #region enums

    /// <summary>
    /// These values cross COM as plain integers, so the numbers must not change.
    /// </summary>
    public enum EXpsCompressionOptions
    {
        Compression_NotCompressed = 0,
        Compression_Normal = 1,
        Compression_Small = 2,
        Compression_Fast = 3
    }

    /// <summary>
    /// These values cross COM as plain integers, so the numbers must not change.
    /// </summary>
    public enum EXpsFontOptions
    {
        Font_Normal = 0,
        Font_Obfusticate = 1
    }

    #endregion enums

    /// <summary>
    /// Thrown where a part holds no such element. Its HRESULT is E_ELEMENT_NOT_FOUND, so a native
    /// caller receives that code.
    /// </summary>
    public class E_ElementNotFound : COMException
    {
        /// <summary>
        /// unchecked is needed because the hex literal, read as unsigned, is larger than
        /// int.MaxValue.
        /// </summary>
        public const int E_ELEMENT_NOT_FOUND = unchecked((int)0x80070490);

        public E_ElementNotFound()
            : base("Element not found.", E_ELEMENT_NOT_FOUND)
        {
        }
    }

    #region interfaces

    [ComImport, Guid("4D47A67C-66CC-4430-850E-DAF466FE5BC4"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IPrintReadStream
    {
        /// <summary>
        /// plibNewPosition is optional, so it is a raw pointer that may be IntPtr.Zero.
        /// </summary>
        void Seek(long dlibMove, uint dwOrigin, IntPtr plibNewPosition);
        /// <summary>
        /// SizeParamIndex = 1 takes the buffer length from cbRequested, Out copies the filled bytes
        /// back to the caller's array, and the end-of-file flag is marshaled as a four-byte BOOL.
        /// </summary>
        void ReadBytes([Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] byte[] pvBuffer, uint cbRequested, out uint pcbRead, [MarshalAs(UnmanagedType.Bool)] out bool pbEndOfFile);
    } // IPrintReadStream

    [ComImport, Guid("65BB7F1B-371E-4571-8AC7-912F510C1A38"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IPrintWriteStream
    {
        /// <summary>
        /// The buffer is only copied in, its length taken from cbBuffer.
        /// </summary>
        void WriteBytes([In, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] byte[] pvBuffer, uint cbBuffer, out uint pcbWritten);
        /// <summary>
        /// With PreserveSig, no HRESULT from Close is turned into an exception.
        /// </summary>
        [PreserveSig]
        void Close();
    } // IPrintWriteStream

    [ComImport, Guid("ACB971E3-DF8D-4FC2-BEE6-0609D15F3CF9"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IPrintReadStreamFactory
    {
        /// <summary>
        /// The out parameter receives the interface the native method returns through its pointer
        /// argument.
        /// </summary>
        void GetStream(out IPrintReadStream ppStream);
    } // IPrintReadStreamFactory

    [ComImport, Guid("E8D907DB-62A9-4A95-ABE7-E01763DD30F8"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IXpsDocument
    {
        void GetThumbnail(out IPartThumbnail ppThumbnail);
        void SetThumbnail(IPartThumbnail pThumbnail);
    } // IXpsDocument

    [ComImport, Guid("8028D181-2C32-4249-8493-1BFB22045574"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IFixedDocumentSequence
    {
        /// <summary>
        /// The callee allocates the URI as a BSTR; the marshaler copies it into a managed string
        /// and frees it.
        /// </summary>
        void GetUri([MarshalAs(UnmanagedType.BStr)] out string uri);
        void GetPrintTicket(out IPartPrintTicket ppPrintTicket);
        void SetPrintTicket(IPartPrintTicket pPrintTicket);
    } // IFixedDocumentSequence

    [ComImport, Guid("F222CA9F-9968-4DB9-81BD-ABAEBF15F93F"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IFixedDocument
    {
        void GetUri([MarshalAs(UnmanagedType.BStr)] out string uri);
        void GetPrintTicket(out IPartPrintTicket ppPrintTicket);
        void SetPrintTicket(IPartPrintTicket pPrintTicket);
    } // IFixedDocument

    /// <summary>
    /// The derived part interfaces declare these four methods again, first, so that their vtables
    /// hold the inherited slots.
    /// </summary>
    [ComImport, Guid("36D51E28-369E-43BA-A666-9540C62C3F58"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IPartBase
    {
        void GetUri([MarshalAs(UnmanagedType.BStr)] out string uri);
        void GetStream(out IPrintReadStream ppStream);
        void GetPartCompression(out EXpsCompressionOptions pCompression);
        void SetPartCompression(EXpsCompressionOptions compression);
    } // IPartBase

    [ComImport, Guid("3D9F6448-7E95-4CB5-94FB-0180C2883A57"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IFixedPage : IPartBase
    {
        /// <summary>
        /// The four inherited methods come first, in the same order as in IPartBase, before the
        /// page's own methods.
        /// </summary>
        new void GetUri([MarshalAs(UnmanagedType.BStr)] out string uri);
        new void GetStream(out IPrintReadStream ppStream);
        new void GetPartCompression(out EXpsCompressionOptions pCompression);
        new void SetPartCompression(EXpsCompressionOptions compression);
        void GetPrintTicket(out IPartPrintTicket ppPrintTicket);
        /// <summary>
        /// The URI is passed in as a wide string for the duration of the call; the part comes back
        /// as a plain IUnknown, whatever its type.
        /// </summary>
        void GetPagePart([MarshalAs(UnmanagedType.LPWStr)] string uri, [MarshalAs(UnmanagedType.IUnknown)] out object ppUnk);
        void GetWriteStream(out IPrintWriteStream ppWriteStream);
        void SetPrintTicket(IPartPrintTicket ppPrintTicket);
        /// <summary>
        /// Taking IUnknown lets a page accept a part of any type.
        /// </summary>
        void SetPagePart([MarshalAs(UnmanagedType.IUnknown)] object pUnk);
        void DeleteResource([MarshalAs(UnmanagedType.LPWStr)] string uri);
        void GetXpsPartIterator(out IXpsPartIterator pXpsPartIt);
    } // IFixedPage

    [ComImport, Guid("725F2E3C-401A-4705-9DE0-FE6F1353B87F"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IPartImage : IPartBase
    {
        new void GetUri([MarshalAs(UnmanagedType.BStr)] out string uri);
        new void GetStream(out IPrintReadStream ppStream);
        new void GetPartCompression(out EXpsCompressionOptions pCompression);
        new void SetPartCompression(EXpsCompressionOptions compression);
        /// <summary>
        /// The getter returns a BSTR that the marshaler frees after copying, while the setter lends
        /// a wide string for the call only.
        /// </summary>
        void GetImageProperties([MarshalAs(UnmanagedType.BStr)] out string pContentType);
        void SetImageContent([MarshalAs(UnmanagedType.LPWStr)] string pContentType);
    } // IPartImage

    [ComImport, Guid("E07FE0AB-1124-43D0-A865-E8FFB6A3EA82"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IPartFont : IPartBase
    {
        new void GetUri([MarshalAs(UnmanagedType.BStr)] out string uri);
        new void GetStream(out IPrintReadStream ppStream);
        new void GetPartCompression(out EXpsCompressionOptions pCompression);
        new void SetPartCompression(EXpsCompressionOptions compression);
        /// <summary>
        /// Both values come back through out parameters of one call.
        /// </summary>
        void GetFontProperties([MarshalAs(UnmanagedType.BStr)] out string pContentType, out EXpsFontOptions pFontOptions);
        void SetFontContent([MarshalAs(UnmanagedType.LPWStr)] string pContentType);
        void SetFontOptions(EXpsFontOptions options);
    } // IPartFont

    [ComImport, Guid("027ED1C9-BA39-4CC5-AA55-7EC3A0DE171A"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IPartThumbnail : IPartBase
    {
        new void GetUri([MarshalAs(UnmanagedType.BStr)] out string uri);
        new void GetStream(out IPrintReadStream ppStream);
        new void GetPartCompression(out EXpsCompressionOptions pCompression);
        new void SetPartCompression(EXpsCompressionOptions compression);
        void GetThumbnailProperties([MarshalAs(UnmanagedType.BStr)] out string pContentType);
        void SetThumbnailContent([MarshalAs(UnmanagedType.LPWStr)] string pContentType);
    } // IPartThumbnail

    [ComImport, Guid("4A0F50F6-F9A2-41F0-99E7-5AE955BE8E9E"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IPartPrintTicket : IPartBase
    {
        new void GetUri([MarshalAs(UnmanagedType.BStr)] out string uri);
        new void GetStream(out IPrintReadStream ppStream);
        new void GetPartCompression(out EXpsCompressionOptions pCompression);
        new void SetPartCompression(EXpsCompressionOptions compression);
    } // IPartPrintTicket

    [ComImport, Guid("63CCA95B-7D18-4762-B15E-98658693D24A"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IPartColorProfile : IPartBase
    {
        new void GetUri([MarshalAs(UnmanagedType.BStr)] out string uri);
        new void GetStream(out IPrintReadStream ppStream);
        new void GetPartCompression(out EXpsCompressionOptions pCompression);
        new void SetPartCompression(EXpsCompressionOptions compression);
    } // IPartColorProfile

    [ComImport, Guid("16CFCE6D-E744-4FB3-B474-F1D54F024A01"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IPartResourceDictionary : IPartBase
    {
        new void GetUri([MarshalAs(UnmanagedType.BStr)] out string uri);
        new void GetStream(out IPrintReadStream ppStream);
        new void GetPartCompression(out EXpsCompressionOptions pCompression);
        new void SetPartCompression(EXpsCompressionOptions compression);
    } // IPartResourceDictionary

    [ComImport, Guid("0021D3CD-AF6F-42AB-9999-14BC82A62D2E"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IXpsPartIterator
    {
        /// <summary>
        /// With PreserveSig the native method is called as declared, so no HRESULT is checked.
        /// </summary>
        [PreserveSig]
        void Reset();
        /// <summary>
        /// ppXpsPart receives an IUnknown pointer that the caller must release.
        /// </summary>
        void Current([MarshalAs(UnmanagedType.BStr)] ref string pUri, ref IntPtr ppXpsPart);
        /// <summary>
        /// IsDone returns its BOOL directly instead of through an HRESULT, marshaled as a four-byte
        /// value.
        /// </summary>
        [PreserveSig]
        [return: MarshalAs(UnmanagedType.Bool)]
        bool IsDone();
        [PreserveSig]
        void Next();
    } // IXpsPartIterator

    #endregion interfaces
}
