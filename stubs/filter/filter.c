/*
 * Stand-in for a printer driver's XPS filter DLL, as the filter pipeline loads it: it exports the
 * create function that FilterRunner looks up and returns an IPrintPipelineFilter. The filter
 * passes every part that its reader (IXpsDocumentProvider) hands out on to its writer
 * (IXpsDocumentConsumer), unchanged. Vtables follow the Windows filter pipeline interfaces.
 */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

typedef int32_t HRESULT;
typedef uint32_t ULONG;

#define S_OK ((HRESULT)0)
#define E_NOINTERFACE ((HRESULT)0x80004002)
#define E_OUTOFMEMORY ((HRESULT)0x8007000E)
#define FAILED(hr) ((hr) < 0)

typedef struct {
    uint32_t Data1;
    uint16_t Data2;
    uint16_t Data3;
    uint8_t Data4[8];
} GUID;

static const GUID IID_IUnknown = {0x00000000, 0x0000, 0x0000, {0xc0, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x46}};
static const GUID IID_IPrintPipelineFilter = {0xcdb62fc0, 0x8bed, 0x434e, {0x86, 0xfb, 0xa2, 0xca, 0xe5, 0x5f, 0x19, 0xea}};
static const GUID IID_IXpsDocumentProvider = {0xb8cf8530, 0x5562, 0x47c4, {0xab, 0x67, 0xb1, 0xf6, 0x9e, 0xcf, 0x96, 0x1e}};
static const GUID IID_IXpsDocumentConsumer = {0x4368d8a2, 0x4181, 0x4a9f, {0xb2, 0x95, 0x3d, 0x9a, 0x38, 0xbb, 0x9b, 0xa0}};
static const GUID IID_IPrintPipelineManagerControl = {0xaa3e4910, 0x5889, 0x4681, {0x91, 0xef, 0x82, 0x3a, 0xd4, 0xed, 0x4e, 0x44}};
static const GUID IID_IXpsDocument = {0xe8d907db, 0x62a9, 0x4a95, {0xab, 0xe7, 0xe0, 0x17, 0x63, 0xdd, 0x30, 0xf8}};
static const GUID IID_IFixedDocumentSequence = {0x8028d181, 0x2c32, 0x4249, {0x84, 0x93, 0x1b, 0xfb, 0x22, 0x04, 0x55, 0x74}};
static const GUID IID_IFixedDocument = {0xf222ca9f, 0x9968, 0x4db9, {0x81, 0xbd, 0xab, 0xae, 0xbf, 0x15, 0xf9, 0x3f}};
static const GUID IID_IFixedPage = {0x3d9f6448, 0x7e95, 0x4cb5, {0x94, 0xfb, 0x01, 0x80, 0xc2, 0x88, 0x3a, 0x57}};

typedef struct IUnknown IUnknown;
struct IUnknownVtbl {
    HRESULT (*QueryInterface)(IUnknown *This, const GUID *riid, void **ppv);
    ULONG (*AddRef)(IUnknown *This);
    ULONG (*Release)(IUnknown *This);
};
struct IUnknown {
    const struct IUnknownVtbl *lpVtbl;
};

typedef struct IXpsDocumentProvider IXpsDocumentProvider;
struct IXpsDocumentProviderVtbl {
    HRESULT (*QueryInterface)(IXpsDocumentProvider *This, const GUID *riid, void **ppv);
    ULONG (*AddRef)(IXpsDocumentProvider *This);
    ULONG (*Release)(IXpsDocumentProvider *This);
    HRESULT (*GetXpsPart)(IXpsDocumentProvider *This, IUnknown **ppIXpsPart);
};
struct IXpsDocumentProvider {
    const struct IXpsDocumentProviderVtbl *lpVtbl;
};

typedef struct IXpsDocumentConsumer IXpsDocumentConsumer;
typedef HRESULT (*SendPart)(IXpsDocumentConsumer *This, void *part);
struct IXpsDocumentConsumerVtbl {
    HRESULT (*QueryInterface)(IXpsDocumentConsumer *This, const GUID *riid, void **ppv);
    ULONG (*AddRef)(IXpsDocumentConsumer *This);
    ULONG (*Release)(IXpsDocumentConsumer *This);
    SendPart SendXpsUnknown;
    SendPart SendXpsDocument;
    SendPart SendFixedDocumentSequence;
    SendPart SendFixedDocument;
    SendPart SendFixedPage;
    HRESULT (*CloseSender)(IXpsDocumentConsumer *This);
    HRESULT (*GetNewEmptyPart)(IXpsDocumentConsumer *This, const uint16_t *uri, const GUID *riid, void **ppNewObject, void **ppWriteStream);
};
struct IXpsDocumentConsumer {
    const struct IXpsDocumentConsumerVtbl *lpVtbl;
};

typedef struct IInterFilterCommunicator IInterFilterCommunicator;
struct IInterFilterCommunicatorVtbl {
    HRESULT (*QueryInterface)(IInterFilterCommunicator *This, const GUID *riid, void **ppv);
    ULONG (*AddRef)(IInterFilterCommunicator *This);
    ULONG (*Release)(IInterFilterCommunicator *This);
    HRESULT (*RequestReader)(IInterFilterCommunicator *This, void **ppIReader);
    HRESULT (*RequestWriter)(IInterFilterCommunicator *This, void **ppIWriter);
};
struct IInterFilterCommunicator {
    const struct IInterFilterCommunicatorVtbl *lpVtbl;
};

typedef struct IPrintPipelineManagerControl IPrintPipelineManagerControl;
struct IPrintPipelineManagerControlVtbl {
    HRESULT (*QueryInterface)(IPrintPipelineManagerControl *This, const GUID *riid, void **ppv);
    ULONG (*AddRef)(IPrintPipelineManagerControl *This);
    ULONG (*Release)(IPrintPipelineManagerControl *This);
    HRESULT (*RequestShutdown)(IPrintPipelineManagerControl *This, HRESULT hrReason, void *pReason);
    HRESULT (*FilterFinished)(IPrintPipelineManagerControl *This);
};
struct IPrintPipelineManagerControl {
    const struct IPrintPipelineManagerControlVtbl *lpVtbl;
};

typedef struct Filter Filter;
struct FilterVtbl {
    HRESULT (*QueryInterface)(Filter *This, const GUID *riid, void **ppv);
    ULONG (*AddRef)(Filter *This);
    ULONG (*Release)(Filter *This);
    HRESULT (*InitializeFilter)(Filter *This, IInterFilterCommunicator *pINegotiation, IUnknown *pIPropertyBag, IPrintPipelineManagerControl *pIPipelineControl);
    HRESULT (*ShutdownOperation)(Filter *This);
    HRESULT (*StartOperation)(Filter *This);
};
struct Filter {
    const struct FilterVtbl *lpVtbl;
    volatile int32_t refCount;
    volatile int32_t shutdown;
    IXpsDocumentProvider *reader;
    IXpsDocumentConsumer *writer;
    IPrintPipelineManagerControl *control;
};

static int IsEqualGUID(const GUID *a, const GUID *b)
{
    return memcmp(a, b, sizeof(GUID)) == 0;
}

static HRESULT Filter_QueryInterface(Filter *This, const GUID *riid, void **ppv)
{
    if (IsEqualGUID(riid, &IID_IUnknown) || IsEqualGUID(riid, &IID_IPrintPipelineFilter)) {
        This->lpVtbl->AddRef(This);
        *ppv = This;
        return S_OK;
    }
    *ppv = NULL;
    return E_NOINTERFACE;
}

static ULONG Filter_AddRef(Filter *This)
{
    return (ULONG)__sync_add_and_fetch(&This->refCount, 1);
}

static ULONG Filter_Release(Filter *This)
{
    int32_t count = __sync_sub_and_fetch(&This->refCount, 1);
    if (count == 0) {
        if (This->reader != NULL) {
            This->reader->lpVtbl->Release(This->reader);
        }
        if (This->writer != NULL) {
            This->writer->lpVtbl->Release(This->writer);
        }
        if (This->control != NULL) {
            This->control->lpVtbl->Release(This->control);
        }
        free(This);
    }
    return (ULONG)count;
}

/*
 * The communicator keeps the pointers that it hands out and releases them itself, so the filter
 * takes references of its own with QueryInterface.
 */
static HRESULT Filter_InitializeFilter(Filter *This, IInterFilterCommunicator *pINegotiation, IUnknown *pIPropertyBag, IPrintPipelineManagerControl *pIPipelineControl)
{
    IUnknown *reader = NULL;
    IUnknown *writer = NULL;
    HRESULT hr;
    (void)pIPropertyBag;

    hr = pINegotiation->lpVtbl->RequestReader(pINegotiation, (void **)&reader);
    if (FAILED(hr)) {
        return hr;
    }
    hr = pINegotiation->lpVtbl->RequestWriter(pINegotiation, (void **)&writer);
    if (FAILED(hr)) {
        return hr;
    }
    hr = reader->lpVtbl->QueryInterface(reader, &IID_IXpsDocumentProvider, (void **)&This->reader);
    if (FAILED(hr)) {
        return hr;
    }
    hr = writer->lpVtbl->QueryInterface(writer, &IID_IXpsDocumentConsumer, (void **)&This->writer);
    if (FAILED(hr)) {
        return hr;
    }
    return pIPipelineControl->lpVtbl->QueryInterface(pIPipelineControl, &IID_IPrintPipelineManagerControl, (void **)&This->control);
}

static HRESULT Filter_ShutdownOperation(Filter *This)
{
    __sync_lock_test_and_set(&This->shutdown, 1);
    return S_OK;
}

/*
 * Sends a part through the writer's method for its type, or as an unknown part.
 */
static HRESULT SendOn(IXpsDocumentConsumer *writer, IUnknown *part)
{
    const GUID *types[] = {&IID_IXpsDocument, &IID_IFixedDocumentSequence, &IID_IFixedDocument, &IID_IFixedPage};
    SendPart sends[] = {writer->lpVtbl->SendXpsDocument, writer->lpVtbl->SendFixedDocumentSequence, writer->lpVtbl->SendFixedDocument, writer->lpVtbl->SendFixedPage};
    size_t i;
    for (i = 0; i < sizeof types / sizeof types[0]; i++) {
        void *typed = NULL;
        if (part->lpVtbl->QueryInterface(part, types[i], &typed) == S_OK) {
            HRESULT hr = sends[i](writer, typed);
            ((IUnknown *)typed)->lpVtbl->Release((IUnknown *)typed);
            return hr;
        }
    }
    return writer->lpVtbl->SendXpsUnknown(writer, part);
}

static HRESULT Filter_StartOperation(Filter *This)
{
    HRESULT hr = S_OK;
    while (!This->shutdown) {
        IUnknown *part = NULL;
        hr = This->reader->lpVtbl->GetXpsPart(This->reader, &part);
        if (FAILED(hr) || part == NULL) {
            break;
        }
        hr = SendOn(This->writer, part);
        part->lpVtbl->Release(part);
        if (FAILED(hr)) {
            break;
        }
    }
    if (FAILED(hr)) {
        This->control->lpVtbl->RequestShutdown(This->control, hr, NULL);
    }
    This->writer->lpVtbl->CloseSender(This->writer);
    This->control->lpVtbl->FilterFinished(This->control);
    return hr;
}

static const struct FilterVtbl FilterVtbl = {
    Filter_QueryInterface,
    Filter_AddRef,
    Filter_Release,
    Filter_InitializeFilter,
    Filter_ShutdownOperation,
    Filter_StartOperation
};

/*
 * The create function; on Windows its name is _AutogenCreateInstance@12.
 */
HRESULT AutogenCreateInstance(const GUID *rclsid, const GUID *riid, void **ppv)
{
    Filter *filter;
    HRESULT hr;
    (void)rclsid;
    *ppv = NULL;
    filter = calloc(1, sizeof(Filter));
    if (filter == NULL) {
        return E_OUTOFMEMORY;
    }
    filter->lpVtbl = &FilterVtbl;
    filter->refCount = 1;
    hr = filter->lpVtbl->QueryInterface(filter, riid, ppv);
    filter->lpVtbl->Release(filter);
    return hr;
}
