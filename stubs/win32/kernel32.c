/* Stand-in for the Windows API (kernel32.dll) on this machine; not part of the product. Mono maps
   DllImport("kernel32.dll") to libkernel32.so. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdint.h>
#include <stdlib.h>
#include <sys/syscall.h>
#include <unistd.h>

typedef uint16_t WCHAR;
typedef int BOOL;
typedef void *HANDLE;

enum { ERROR_INVALID_HANDLE = 6, ERROR_NOT_ENOUGH_MEMORY = 8, ERROR_INVALID_PARAMETER = 87,
       ERROR_MOD_NOT_FOUND = 126, ERROR_NOT_LOCKED = 158 };

uint32_t GetCurrentThreadId(void) { return (uint32_t)syscall(SYS_gettid); }

/* The program only asks for its own module (no name); no other module is known here. */
HANDLE GetModuleHandleW(const WCHAR *name) {
    if (!name) return dlopen(NULL, RTLD_LAZY);
    errno = ERROR_MOD_NOT_FOUND;
    return NULL;
}

/* Global memory, malloc-backed. A fixed block's handle is its address; a movable block's handle is
   its header, and GlobalLock gives the address. */
#define FIXED_TAG 0x47464958u
#define MOVABLE_TAG 0x474D4F56u
typedef struct { uint32_t tag, locks; size_t size; } __attribute__((aligned(16))) block;

static block *find(HANDLE memory) {
    if (!memory) return NULL;
    block *b = memory;
    if (b->tag == MOVABLE_TAG) return b;
    b = (block *)memory - 1;
    return b->tag == FIXED_TAG ? b : NULL;
}

HANDLE GlobalAlloc(uint32_t flags, size_t bytes) {
    if (flags & 0x8080) /* GMEM_MODIFY, GMEM_INVALID_HANDLE */ { errno = ERROR_INVALID_PARAMETER; return NULL; }
    block *b = flags & 0x40 ? calloc(1, sizeof *b + bytes) : malloc(sizeof *b + bytes); /* GMEM_ZEROINIT */
    if (!b) { errno = ERROR_NOT_ENOUGH_MEMORY; return NULL; }
    b->tag = flags & 0x2 ? MOVABLE_TAG : FIXED_TAG; /* GMEM_MOVEABLE */
    b->locks = 0; b->size = bytes;
    return b->tag == MOVABLE_TAG ? (HANDLE)b : (HANDLE)(b + 1);
}
HANDLE GlobalLock(HANDLE memory) {
    block *b = find(memory);
    if (!b) { errno = ERROR_INVALID_HANDLE; return NULL; }
    if (b->tag == MOVABLE_TAG) b->locks++;
    return b + 1;
}
BOOL GlobalUnlock(HANDLE memory) {
    block *b = find(memory);
    if (!b) { errno = ERROR_INVALID_HANDLE; return 0; }
    if (!b->locks) { errno = b->tag == MOVABLE_TAG ? ERROR_NOT_LOCKED : 0; return 0; }
    if (--b->locks) return 1;
    errno = 0; /* NO_ERROR: now unlocked */
    return 0;
}
HANDLE GlobalFree(HANDLE memory) {
    block *b = find(memory);
    if (!b) { errno = ERROR_INVALID_HANDLE; return memory; }
    b->tag = 0;
    free(b);
    return NULL;
}
