/* Stand-in for the Windows API (ole32.dll) on this machine; not part of the product. Mono maps
   DllImport("ole32.dll") to libole32.so. Global memory comes from the kernel32 stand-in. */
#include <stdint.h>
#include <stdlib.h>
#include <unistd.h>

typedef uint16_t WCHAR;
typedef struct unknown { const struct { void *query; uint32_t (*add_ref)(struct unknown *); uint32_t (*release)(struct unknown *); } *vtable; } IUnknown;
/* Windows lays STGMEDIUM out as {tymed, data, pUnkForRelease}; Mono's ComTypes.STGMEDIUM declares
   pUnkForRelease first, so that is the order Mono marshals and this stand-in reads. */
typedef struct { IUnknown *release; uint32_t tymed; void *data; } STGMEDIUM;
enum { TYMED_NULL = 0, TYMED_HGLOBAL = 1, TYMED_FILE = 2, TYMED_ISTREAM = 4, TYMED_ISTORAGE = 8 };

void *GlobalFree(void *memory);

static void delete_file(const WCHAR *name) {
    char path[4096];
    size_t n = 0;
    for (; *name && n + 4 < sizeof path; name++) { /* UTF-16 to UTF-8 */
        uint32_t c = *name;
        if (c >= 0xD800 && c < 0xDC00 && name[1] >= 0xDC00 && name[1] < 0xE000) c = 0x10000 + ((c - 0xD800) << 10) + (*++name - 0xDC00);
        if (c < 0x80) path[n++] = (char)c;
        else if (c < 0x800) { path[n++] = (char)(0xC0 | c >> 6); path[n++] = (char)(0x80 | (c & 0x3F)); }
        else if (c < 0x10000) { path[n++] = (char)(0xE0 | c >> 12); path[n++] = (char)(0x80 | (c >> 6 & 0x3F)); path[n++] = (char)(0x80 | (c & 0x3F)); }
        else { path[n++] = (char)(0xF0 | c >> 18); path[n++] = (char)(0x80 | (c >> 12 & 0x3F)); path[n++] = (char)(0x80 | (c >> 6 & 0x3F)); path[n++] = (char)(0x80 | (c & 0x3F)); }
    }
    path[n] = 0;
    unlink(path);
}

/* Frees what the medium holds unless another object owns it (pUnkForRelease), which is released
   instead; interfaces are always released. GDI media cannot exist here: there is no GDI. */
void ReleaseStgMedium(STGMEDIUM *medium) {
    if (!medium) return;
    switch (medium->tymed) {
    case TYMED_HGLOBAL: if (medium->data && !medium->release) GlobalFree(medium->data); break;
    case TYMED_FILE:
        if (!medium->data) break;
        if (!medium->release) delete_file(medium->data);
        free(medium->data); /* CoTaskMem is malloc under Mono */
        break;
    case TYMED_ISTREAM: case TYMED_ISTORAGE:
        if (medium->data) ((IUnknown *)medium->data)->vtable->release(medium->data);
        break;
    }
    medium->tymed = TYMED_NULL;
    if (medium->release) { medium->release->vtable->release(medium->release); medium->release = NULL; }
}
