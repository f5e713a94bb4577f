/* Stand-in for the Windows API (advapi32.dll) on this machine; not part of the product. Mono maps
   DllImport("advapi32.dll") to libadvapi32.so. This machine's service manager holds no services and
   lets no one create one; errors go to errno, which Mono reads for SetLastError = true. */
#include <errno.h>
#include <stdint.h>
#include <stdlib.h>
#include <unistd.h>

typedef uint16_t WCHAR;
typedef int BOOL;
typedef void *HANDLE;

enum { ERROR_ACCESS_DENIED = 5, ERROR_INVALID_HANDLE = 6, ERROR_NOT_ENOUGH_MEMORY = 8, ERROR_INVALID_NAME = 123,
       ERROR_SERVICE_DOES_NOT_EXIST = 1060, ERROR_FAILED_SERVICE_CONTROLLER_CONNECT = 1063,
       ERROR_DATABASE_DOES_NOT_EXIST = 1065, ERROR_SERVICE_NOT_IN_EXE = 1083, RPC_S_SERVER_UNAVAILABLE = 1722 };

#define MANAGER_TAG 0x5343u
typedef struct { uint32_t tag, access; } manager;
static manager *as_manager(HANDLE handle) { return handle && ((manager *)handle)->tag == MANAGER_TAG ? handle : NULL; }

/* Compares a UTF-16 name with an ASCII one, without case. */
static int same(const WCHAR *a, const char *b) {
    for (;; a++, b++) {
        WCHAR x = *a >= 'a' && *a <= 'z' ? (WCHAR)(*a - 32) : *a;
        char y = *b >= 'a' && *b <= 'z' ? (char)(*b - 32) : *b;
        if (x != (WCHAR)(unsigned char)y) return 0;
        if (!x) return 1;
    }
}

/* Only this machine's manager (no name, or this host's name) and its active database can be opened. */
HANDLE OpenSCManagerW(const WCHAR *machine, const WCHAR *database, uint32_t access) {
    char host[256] = "";
    if (machine && *machine) {
        gethostname(host, sizeof host - 1);
        if (machine[0] == '\\' && machine[1] == '\\') machine += 2;
        if (!same(machine, host) && !same(machine, "localhost") && !same(machine, ".")) { errno = RPC_S_SERVER_UNAVAILABLE; return NULL; }
    }
    if (database && !same(database, "ServicesActive")) { errno = ERROR_DATABASE_DOES_NOT_EXIST; return NULL; }
    manager *m = malloc(sizeof *m);
    if (!m) { errno = ERROR_NOT_ENOUGH_MEMORY; return NULL; }
    m->tag = MANAGER_TAG; m->access = access;
    return m;
}

HANDLE OpenServiceW(HANDLE manager_handle, const WCHAR *name, uint32_t access) {
    (void)access;
    errno = !as_manager(manager_handle) ? ERROR_INVALID_HANDLE : !name || !*name ? ERROR_INVALID_NAME : ERROR_SERVICE_DOES_NOT_EXIST;
    return NULL;
}

HANDLE CreateServiceW(HANDLE manager_handle, const WCHAR *name, const WCHAR *display, uint32_t access, uint32_t type, uint32_t start,
                      uint32_t error_control, const WCHAR *binary, const WCHAR *group, uint32_t *tag, const WCHAR *dependencies,
                      const WCHAR *account, const WCHAR *password) {
    (void)name; (void)display; (void)access; (void)type; (void)start; (void)error_control; (void)binary; (void)group;
    (void)tag; (void)dependencies; (void)account; (void)password;
    errno = as_manager(manager_handle) ? ERROR_ACCESS_DENIED : ERROR_INVALID_HANDLE;
    return NULL;
}

BOOL CloseServiceHandle(HANDLE handle) {
    manager *m = as_manager(handle);
    if (!m) { errno = ERROR_INVALID_HANDLE; return 0; }
    m->tag = 0;
    free(m);
    return 1;
}

/* No service handle can be opened, so every call that needs one gets an invalid handle. */
static BOOL no_service(void) { errno = ERROR_INVALID_HANDLE; return 0; }
BOOL QueryServiceStatusEx(HANDLE service, int level, void *buffer, uint32_t size, uint32_t *needed) {
    (void)service; (void)level; (void)buffer; (void)size; (void)needed; return no_service();
}
BOOL QueryServiceConfigW(HANDLE service, void *config, uint32_t size, uint32_t *needed) {
    (void)service; (void)config; (void)size; (void)needed; return no_service();
}
BOOL ChangeServiceConfigW(HANDLE service, uint32_t type, uint32_t start, uint32_t error_control, const WCHAR *binary, const WCHAR *group,
                          uint32_t *tag, const WCHAR *dependencies, const WCHAR *account, const WCHAR *password, const WCHAR *display) {
    (void)service; (void)type; (void)start; (void)error_control; (void)binary; (void)group; (void)tag; (void)dependencies;
    (void)account; (void)password; (void)display; return no_service();
}
BOOL StartServiceW(HANDLE service, uint32_t count, const WCHAR **args) { (void)service; (void)count; (void)args; return no_service(); }
BOOL ControlService(HANDLE service, uint32_t control, void *status) { (void)service; (void)control; (void)status; return no_service(); }
BOOL DeleteService(HANDLE service) { (void)service; return no_service(); }

/* Nothing here is started by the service manager, so this process cannot become a service. */
BOOL StartServiceCtrlDispatcherW(const void *table) { (void)table; errno = ERROR_FAILED_SERVICE_CONTROLLER_CONNECT; return 0; }
HANDLE RegisterServiceCtrlHandlerExW(const WCHAR *name, void *handler, void *context) {
    (void)handler; (void)context;
    errno = !name || !*name ? ERROR_INVALID_NAME : ERROR_SERVICE_NOT_IN_EXE;
    return NULL;
}
BOOL SetServiceStatus(HANDLE status_handle, const void *status) { (void)status_handle; (void)status; return no_service(); }
