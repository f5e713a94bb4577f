/* Stand-in for the Windows API (user32.dll) on this machine, which has no Windows desktop; not part of
   the product. Mono maps DllImport("user32.dll") to libuser32.so. Each function answers as Windows does
   where the facility is absent: no windows, no hooks, no cursor, one fixed US keyboard layout. */
#include <errno.h>
#include <fcntl.h>
#include <pthread.h>
#include <signal.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

typedef uint16_t WCHAR;
typedef int BOOL;
typedef uintptr_t WPARAM;
typedef intptr_t LPARAM, LRESULT;
typedef void *HWND, *HANDLE;

enum { ERROR_ACCESS_DENIED = 5, ERROR_INVALID_PARAMETER = 87, ERROR_INVALID_WINDOW_HANDLE = 1400,
       ERROR_INVALID_HOOK_HANDLE = 1404, ERROR_INVALID_THREAD_ID = 1444, ERROR_RESOURCE_NAME_NOT_FOUND = 1814 };
enum { VK_SHIFT = 0x10, VK_CONTROL = 0x11, VK_MENU = 0x12, VK_CAPITAL = 0x14,
       VK_LSHIFT = 0xA0, VK_RSHIFT = 0xA1, VK_LCONTROL = 0xA2, VK_RCONTROL = 0xA3, VK_LMENU = 0xA4, VK_RMENU = 0xA5 };

/* ---- The US keyboard layout: virtual key, scan code (0xE0/0xE1 prefix in the high byte) and the
   characters with no modifier, with Shift and with Ctrl. Order matters for VkKeyScan, as in Windows'
   tables: the main block comes before the keypad. */
struct key { uint8_t vk; uint16_t scan; WCHAR plain, shift, ctrl; };
static const struct key keys[] = {
    {'A',0x1E,'a','A',1},{'B',0x30,'b','B',2},{'C',0x2E,'c','C',3},{'D',0x20,'d','D',4},{'E',0x12,'e','E',5},
    {'F',0x21,'f','F',6},{'G',0x22,'g','G',7},{'H',0x23,'h','H',8},{'I',0x17,'i','I',9},{'J',0x24,'j','J',10},
    {'K',0x25,'k','K',11},{'L',0x26,'l','L',12},{'M',0x32,'m','M',13},{'N',0x31,'n','N',14},{'O',0x18,'o','O',15},
    {'P',0x19,'p','P',16},{'Q',0x10,'q','Q',17},{'R',0x13,'r','R',18},{'S',0x1F,'s','S',19},{'T',0x14,'t','T',20},
    {'U',0x16,'u','U',21},{'V',0x2F,'v','V',22},{'W',0x11,'w','W',23},{'X',0x2D,'x','X',24},{'Y',0x15,'y','Y',25},
    {'Z',0x2C,'z','Z',26},
    {'1',0x02,'1','!',0},{'2',0x03,'2','@',0},{'3',0x04,'3','#',0},{'4',0x05,'4','$',0},{'5',0x06,'5','%',0},
    {'6',0x07,'6','^',0},{'7',0x08,'7','&',0},{'8',0x09,'8','*',0},{'9',0x0A,'9','(',0},{'0',0x0B,'0',')',0},
    {0xBD,0x0C,'-','_',0},{0xBB,0x0D,'=','+',0},{0xDB,0x1A,'[','{',0x1B},{0xDD,0x1B,']','}',0x1D},
    {0xBA,0x27,';',':',0},{0xDE,0x28,'\'','"',0},{0xC0,0x29,'`','~',0},{0xDC,0x2B,'\\','|',0x1C},
    {0xBC,0x33,',','<',0},{0xBE,0x34,'.','>',0},{0xBF,0x35,'/','?',0},{0xE2,0x56,'\\','|',0x1C},
    {0x20,0x39,' ',' ',' '},{0x0D,0x1C,'\r','\r','\n'},{0x08,0x0E,'\b','\b',0x7F},{0x09,0x0F,'\t','\t',0},
    {0x1B,0x01,0x1B,0x1B,0x1B},
    {VK_LSHIFT,0x2A,0,0,0},{VK_RSHIFT,0x36,0,0,0},{VK_LCONTROL,0x1D,0,0,0},{VK_RCONTROL,0xE01D,0,0,0},
    {VK_LMENU,0x38,0,0,0},{VK_RMENU,0xE038,0,0,0},{VK_SHIFT,0x2A,0,0,0},{VK_CONTROL,0x1D,0,0,0},{VK_MENU,0x38,0,0,0},
    {VK_CAPITAL,0x3A,0,0,0},{0x90,0x45,0,0,0},{0x91,0x46,0,0,0},{0x13,0xE11D,0,0,0},{0x2C,0xE037,0,0,0},
    {0x70,0x3B,0,0,0},{0x71,0x3C,0,0,0},{0x72,0x3D,0,0,0},{0x73,0x3E,0,0,0},{0x74,0x3F,0,0,0},{0x75,0x40,0,0,0},
    {0x76,0x41,0,0,0},{0x77,0x42,0,0,0},{0x78,0x43,0,0,0},{0x79,0x44,0,0,0},{0x7A,0x57,0,0,0},{0x7B,0x58,0,0,0},
    {0x25,0xE04B,0,0,0},{0x26,0xE048,0,0,0},{0x27,0xE04D,0,0,0},{0x28,0xE050,0,0,0},{0x2D,0xE052,0,0,0},
    {0x2E,0xE053,0,0,0},{0x24,0xE047,0,0,0},{0x23,0xE04F,0,0,0},{0x21,0xE049,0,0,0},{0x22,0xE051,0,0,0},
    {0x5B,0xE05B,0,0,0},{0x5C,0xE05C,0,0,0},{0x5D,0xE05D,0,0,0},
    {0x60,0x52,'0','0',0},{0x61,0x4F,'1','1',0},{0x62,0x50,'2','2',0},{0x63,0x51,'3','3',0},{0x64,0x4B,'4','4',0},
    {0x65,0x4C,'5','5',0},{0x66,0x4D,'6','6',0},{0x67,0x47,'7','7',0},{0x68,0x48,'8','8',0},{0x69,0x49,'9','9',0},
    {0x6A,0x37,'*','*',0},{0x6B,0x4E,'+','+',0},{0x6D,0x4A,'-','-',0},{0x6E,0x53,'.','.',0},{0x6F,0xE035,'/','/',0},
};
#define KEY_COUNT (sizeof keys / sizeof *keys)

static const struct key *by_vk(unsigned vk) {
    for (size_t i = 0; i < KEY_COUNT; i++) if (keys[i].vk == vk) return &keys[i];
    return NULL;
}
static const struct key *by_scan(unsigned scan) {
    for (size_t i = 0; i < KEY_COUNT; i++) if (keys[i].scan == scan) return &keys[i];
    return NULL;
}
static unsigned generic(unsigned vk) {
    switch (vk) {
    case VK_LSHIFT: case VK_RSHIFT: return VK_SHIFT;
    case VK_LCONTROL: case VK_RCONTROL: return VK_CONTROL;
    case VK_LMENU: case VK_RMENU: return VK_MENU;
    }
    return vk;
}

/* The MAPVK_* translations of the US layout, the only one loaded. */
unsigned MapVirtualKeyW(unsigned code, unsigned type) {
    const struct key *k;
    switch (type) {
    case 0: return (k = by_vk(code)) ? k->scan & 0xFF : 0;                 /* MAPVK_VK_TO_VSC */
    case 4: return (k = by_vk(code)) ? k->scan : 0;                        /* MAPVK_VK_TO_VSC_EX */
    case 1: return (k = by_scan(code)) ? generic(k->vk) : 0;               /* MAPVK_VSC_TO_VK */
    case 3: return (k = by_scan(code)) ? k->vk : 0;                        /* MAPVK_VSC_TO_VK_EX */
    case 2:                                                                /* MAPVK_VK_TO_CHAR */
        if (!(k = by_vk(code)) || !k->plain) return 0;
        return k->plain >= 'a' && k->plain <= 'z' ? k->plain - 32u : k->plain;
    }
    return 0;
}

/* Low byte: virtual key; high byte: 1 Shift, 2 Ctrl; -1 when no key of the layout types the character. */
short VkKeyScanW(WCHAR ch) {
    for (size_t i = 0; i < KEY_COUNT; i++) {
        if (!keys[i].plain) continue;
        if (keys[i].plain == ch) return keys[i].vk;
        if (keys[i].shift == ch) return (short)(0x100 | keys[i].vk);
        if (keys[i].ctrl && keys[i].ctrl == ch) return (short)(0x200 | keys[i].vk);
    }
    return -1;
}

/* The US layout has no dead keys, so there is no state to keep or change. */
int ToUnicode(unsigned vk, unsigned scan, const uint8_t *state, WCHAR *buffer, int size, unsigned flags) {
    (void)flags;
    const struct key *k = by_vk(vk & 0xFF);
    if (!k || !state || (scan & 0x8000)) return 0; /* unknown key, or a key release */
    int shift = (state[VK_SHIFT] | state[VK_LSHIFT] | state[VK_RSHIFT]) & 0x80;
    int ctrl = (state[VK_CONTROL] | state[VK_LCONTROL] | state[VK_RCONTROL]) & 0x80;
    int alt = (state[VK_MENU] | state[VK_LMENU] | state[VK_RMENU]) & 0x80;
    WCHAR c;
    if (ctrl && alt) return 0; /* AltGr: nothing on the US layout */
    if (ctrl) c = k->ctrl;
    else {
        c = shift ? k->shift : k->plain;
        if ((state[VK_CAPITAL] & 1) && k->plain >= 'a' && k->plain <= 'z') c = c == k->plain ? k->shift : k->plain;
    }
    if (!c || size < 1 || !buffer) return 0;
    buffer[0] = c;
    if (size > 1) buffer[1] = 0;
    return 1;
}

/* ---- Key state: there is no physical keyboard or mouse, so it changes only through SendInput. */
static uint8_t key_state[256]; /* 0x80 down, 0x01 toggled */
static pthread_mutex_t state_lock = PTHREAD_MUTEX_INITIALIZER;

static void press(unsigned vk, int down) {
    vk &= 0xFF;
    if (down && !(key_state[vk] & 0x80)) key_state[vk] ^= 1;
    key_state[vk] = (uint8_t)((key_state[vk] & 1) | (down ? 0x80 : 0));
    unsigned g = generic(vk);
    if (g != vk) { /* the generic modifier is down while either side is */
        unsigned left = g == VK_SHIFT ? VK_LSHIFT : g == VK_CONTROL ? VK_LCONTROL : VK_LMENU;
        key_state[g] = (uint8_t)((key_state[g] & 1) | ((key_state[left] | key_state[left + 1]) & 0x80));
    }
}
BOOL GetKeyboardState(uint8_t *state) {
    if (!state) { errno = ERROR_INVALID_PARAMETER; return 0; }
    pthread_mutex_lock(&state_lock); memcpy(state, key_state, 256); pthread_mutex_unlock(&state_lock);
    return 1;
}
short GetKeyState(int vk) {
    if (vk < 0 || vk > 255) return 0;
    pthread_mutex_lock(&state_lock); uint8_t s = key_state[vk]; pthread_mutex_unlock(&state_lock);
    return (short)((s & 0x80 ? 0x8000 : 0) | (s & 1));
}
short GetAsyncKeyState(int vk) { (void)vk; return 0; } /* asked only by the hook thread, which never runs here */

/* ---- SendInput: no desktop receives input here, so each record is appended as a line to the file
   named by SYRIVAN_INPUT_LOG; without that file nothing receives it and the call inserts nothing. */
typedef struct {
    uint32_t type;
    union {
        struct { int32_t dx, dy; uint32_t data, flags, time; uintptr_t extra; } mi;
        struct { uint16_t vk, scan; uint32_t flags, time; uintptr_t extra; } ki;
        struct { uint32_t msg; uint16_t low, high; } hi;
    };
} INPUT;

static void apply_mouse(uint32_t flags, uint32_t data) {
    static const struct { uint32_t down, up; unsigned vk; } buttons[] = {{0x2,0x4,1},{0x8,0x10,2},{0x20,0x40,4}};
    for (int i = 0; i < 3; i++) {
        if (flags & buttons[i].down) press(buttons[i].vk, 1);
        if (flags & buttons[i].up) press(buttons[i].vk, 0);
    }
    if (flags & 0x180) press(data == 2 ? 6 : 5, (flags & 0x80) != 0); /* X button 1 or 2 */
}
static void apply_key(uint16_t vk, uint16_t scan, uint32_t flags) {
    if (flags & 4) return; /* KEYEVENTF_UNICODE arrives as VK_PACKET and changes no key */
    if (flags & 8) vk = (uint16_t)MapVirtualKeyW(scan | (flags & 1 ? 0xE000u : 0), 3);
    else if (vk == VK_SHIFT) vk = scan == 0x36 ? VK_RSHIFT : VK_LSHIFT;
    else if (vk == VK_CONTROL || vk == VK_MENU) vk = (uint16_t)((vk == VK_CONTROL ? VK_LCONTROL : VK_LMENU) + (flags & 1));
    if (vk) press(vk, !(flags & 2));
}

unsigned SendInput(unsigned count, const INPUT *inputs, int size) {
    const char *path = getenv("SYRIVAN_INPUT_LOG");
    if (size != (int)sizeof(INPUT) || (count && !inputs)) { errno = ERROR_INVALID_PARAMETER; return 0; }
    if (!path || !*path) { errno = ERROR_ACCESS_DENIED; return 0; }
    int fd = open(path, O_WRONLY | O_APPEND | O_CREAT | O_CLOEXEC, 0644);
    if (fd < 0) { errno = ERROR_ACCESS_DENIED; return 0; }
    unsigned done = 0;
    for (; done < count; done++) {
        const INPUT *in = &inputs[done];
        char line[128];
        int n;
        if (in->type == 0)
            n = snprintf(line, sizeof line, "mouse dx=%d dy=%d flags=0x%X data=%d\n", in->mi.dx, in->mi.dy, in->mi.flags, (int32_t)in->mi.data);
        else if (in->type == 1)
            n = snprintf(line, sizeof line, "key vk=%u scan=%u flags=0x%X\n", in->ki.vk, in->ki.scan, in->ki.flags);
        else if (in->type == 2)
            n = snprintf(line, sizeof line, "hardware msg=0x%X low=%u high=%u\n", in->hi.msg, in->hi.low, in->hi.high);
        else break;
        if (write(fd, line, (size_t)n) != n) break;
        pthread_mutex_lock(&state_lock);
        if (in->type == 0) apply_mouse(in->mi.flags, in->mi.data);
        else if (in->type == 1) apply_key(in->ki.vk, in->ki.scan, in->ki.flags);
        pthread_mutex_unlock(&state_lock);
    }
    close(fd);
    if (done < count) errno = ERROR_INVALID_PARAMETER;
    return done;
}

/* ---- Windows, cursor, hooks, message queues: none exist here. Low-level hooks are refused, so the
   hook thread never gets to its message loop; those calls find nothing. */
HWND GetForegroundWindow(void) { return NULL; }
BOOL IsChild(HWND parent, HWND child) { (void)parent; (void)child; errno = ERROR_INVALID_WINDOW_HANDLE; return 0; }
int GetClassNameW(HWND window, WCHAR *name, int size) { (void)window; if (name && size > 0) name[0] = 0; errno = ERROR_INVALID_WINDOW_HANDLE; return 0; }

BOOL AllowSetForegroundWindow(int process) {
    if (process == -1 || (process > 0 && (kill(process, 0) == 0 || errno == EPERM))) return 1; /* ASFW_ANY or a live process */
    errno = ERROR_INVALID_PARAMETER; return 0;
}

BOOL GetCursorInfo(void *info) { (void)info; errno = ERROR_ACCESS_DENIED; return 0; } /* no input desktop */
HANDLE LoadCursorW(HANDLE instance, const WCHAR *name) { (void)instance; (void)name; errno = ERROR_RESOURCE_NAME_NOT_FOUND; return NULL; }

typedef LRESULT (*HOOKPROC)(int, WPARAM, LPARAM);
HANDLE SetWindowsHookExA(int type, HOOKPROC proc, HANDLE module, uint32_t thread) {
    (void)type; (void)proc; (void)module; (void)thread; errno = ERROR_ACCESS_DENIED; return NULL;
}
BOOL UnhookWindowsHookEx(HANDLE hook) { (void)hook; errno = ERROR_INVALID_HOOK_HANDLE; return 0; }
LRESULT CallNextHookEx(HANDLE hook, int code, WPARAM w, LPARAM l) { (void)hook; (void)code; (void)w; (void)l; return 0; }

typedef struct MSG MSG;
BOOL PostThreadMessageA(uint32_t thread, uint32_t message, WPARAM w, LPARAM l) { (void)thread; (void)message; (void)w; (void)l; errno = ERROR_INVALID_THREAD_ID; return 0; }
BOOL PeekMessageA(MSG *msg, HWND window, uint32_t min, uint32_t max, uint32_t remove) { (void)msg; (void)window; (void)min; (void)max; (void)remove; return 0; }
int GetMessageA(MSG *msg, HWND window, uint32_t min, uint32_t max) { (void)msg; (void)window; (void)min; (void)max; errno = ERROR_INVALID_PARAMETER; return -1; }
BOOL TranslateMessage(const MSG *msg) { (void)msg; return 0; }
LRESULT DispatchMessageA(const MSG *msg) { (void)msg; return 0; }
BOOL GetGUIThreadInfo(uint32_t thread, void *info) { (void)thread; (void)info; errno = ERROR_INVALID_PARAMETER; return 0; } /* no foreground thread */

/* ---- Clipboard formats: registered names are atoms, compared without case, from 0xC000 up. */
static WCHAR **formats;
static unsigned format_count;
static pthread_mutex_t format_lock = PTHREAD_MUTEX_INITIALIZER;
static WCHAR fold(WCHAR c) { return c >= 'a' && c <= 'z' ? (WCHAR)(c - 32) : c; }
static int same_name(const WCHAR *a, const WCHAR *b) {
    for (; fold(*a) == fold(*b); a++, b++) if (!*a) return 1;
    return 0;
}
unsigned RegisterClipboardFormatW(const WCHAR *name) {
    size_t length = 0;
    while (name && name[length]) length++;
    if (!length || length > 255) { errno = ERROR_INVALID_PARAMETER; return 0; }
    pthread_mutex_lock(&format_lock);
    unsigned id = 0;
    for (unsigned i = 0; i < format_count && !id; i++) if (same_name(formats[i], name)) id = 0xC000 + i;
    if (!id && format_count < 0x3FFF) {
        WCHAR **grown = realloc(formats, (format_count + 1) * sizeof *formats);
        WCHAR *copy = malloc((length + 1) * sizeof *copy);
        if (grown) formats = grown;
        if (grown && copy) { memcpy(copy, name, (length + 1) * sizeof *copy); formats[format_count] = copy; id = 0xC000 + format_count++; }
        else free(copy);
    }
    pthread_mutex_unlock(&format_lock);
    if (!id) errno = 8; /* ERROR_NOT_ENOUGH_MEMORY */
    return id;
}
