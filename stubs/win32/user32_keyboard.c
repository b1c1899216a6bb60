/* Windows API stand-in for user32.dll: the low-level keyboard hook (WH_KEYBOARD_LL), the thread
   message queue its message loop runs on, key state and ToAscii, fed by the X server named by
   DISPLAY through the RECORD extension (which sees every client's key events, xdotool's too). A
   thread of its own reads the recorded key presses and releases on two connections of its own,
   turns X keysyms into Windows virtual-key codes (the scan code is the X keycode less 8, which for
   evdev keycodes is the PC scan code) and queues each event to the threads that set a hook; there
   GetMessageW calls the hook procedure, as Windows does, with the key state of that event.
   Nothing can be swallowed: the hook's answer is ignored. */
#include <poll.h>
#include <pthread.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <unistd.h>
#include <sys/syscall.h>
#include <X11/Xlib.h>
#include <X11/XKBlib.h>
#include <X11/keysym.h>
#include <X11/extensions/record.h>
#include "win32.h"

typedef intptr_t (*HOOKPROC)(int code, uintptr_t wParam, intptr_t lParam);
typedef struct { DWORD vkCode, scanCode, flags, time; uintptr_t dwExtraInfo; } KBDLLHOOKSTRUCT;
typedef struct { uintptr_t hwnd; uint32_t message; uintptr_t wParam; intptr_t lParam; DWORD time; int32_t x, y; } MSG;

#define WH_KEYBOARD_LL 13
#define WM_QUIT 0x12
#define WM_KEYDOWN 0x100
#define WM_KEYUP 0x101
#define WM_SYSKEYDOWN 0x104
#define WM_SYSKEYUP 0x105
#define LLKHF_ALTDOWN 0x20
#define LLKHF_UP 0x80
#define VK_SHIFT 0x10
#define VK_CONTROL 0x11
#define VK_MENU 0x12
#define VK_CAPITAL 0x14
#define MAX_HOOKS 8

/* A queued message: a posted one, or a key event for hook number `hook` (1-based). */
typedef struct item { struct item *next; DWORD tid; int hook; MSG msg; KBDLLHOOKSTRUCT key; unsigned char state[256]; } item;

static pthread_mutex_t q_mutex = PTHREAD_MUTEX_INITIALIZER;
static pthread_cond_t q_cond = PTHREAD_COND_INITIALIZER;
static item *queue;
static struct { HOOKPROC proc; DWORD tid; } hooks[MAX_HOOKS];
static unsigned char keys[256];           /* the keyboard as the reader has seen it */
static __thread unsigned char thread_keys[256];   /* as of the key event the thread handles */
static pthread_t reader;
static int reading, started;              /* reader running / recording (1) or failed (-1) */

static DWORD tid_now(void) { return (DWORD)syscall(SYS_gettid); }

static DWORD ms_now(void)
{
    struct timespec t;
    clock_gettime(CLOCK_MONOTONIC, &t);
    return (DWORD)((uint64_t)t.tv_sec * 1000 + t.tv_nsec / 1000000);
}

static void enqueue(item *it)
{
    item **p = &queue;
    while (*p) p = &(*p)->next;
    *p = it;
    pthread_cond_broadcast(&q_cond);
}

/* The virtual-key code of an unshifted keysym; 0 for none. */
static DWORD vk_of(KeySym k)
{
    static const struct { KeySym sym; DWORD vk; } map[] = {
        { XK_BackSpace, 0x08 }, { XK_Tab, 0x09 }, { XK_Return, 0x0D }, { XK_KP_Enter, 0x0D }, { XK_Pause, 0x13 },
        { XK_Caps_Lock, 0x14 }, { XK_Escape, 0x1B }, { XK_space, 0x20 }, { XK_Prior, 0x21 }, { XK_Next, 0x22 },
        { XK_End, 0x23 }, { XK_Home, 0x24 }, { XK_Left, 0x25 }, { XK_Up, 0x26 }, { XK_Right, 0x27 }, { XK_Down, 0x28 },
        { XK_Print, 0x2C }, { XK_Insert, 0x2D }, { XK_Delete, 0x2E }, { XK_Super_L, 0x5B }, { XK_Super_R, 0x5C },
        { XK_Menu, 0x5D }, { XK_KP_Multiply, 0x6A }, { XK_KP_Add, 0x6B }, { XK_KP_Subtract, 0x6D },
        { XK_KP_Decimal, 0x6E }, { XK_KP_Divide, 0x6F }, { XK_Num_Lock, 0x90 }, { XK_Scroll_Lock, 0x91 },
        { XK_Shift_L, 0xA0 }, { XK_Shift_R, 0xA1 }, { XK_Control_L, 0xA2 }, { XK_Control_R, 0xA3 },
        { XK_Alt_L, 0xA4 }, { XK_Alt_R, 0xA5 }, { XK_ISO_Level3_Shift, 0xA5 }, { XK_semicolon, 0xBA },
        { XK_equal, 0xBB }, { XK_comma, 0xBC }, { XK_minus, 0xBD }, { XK_period, 0xBE }, { XK_slash, 0xBF },
        { XK_grave, 0xC0 }, { XK_bracketleft, 0xDB }, { XK_backslash, 0xDC }, { XK_bracketright, 0xDD },
        { XK_apostrophe, 0xDE } };
    if (k >= XK_a && k <= XK_z) return 'A' + (DWORD)(k - XK_a);
    if (k >= XK_A && k <= XK_Z) return (DWORD)k;
    if (k >= XK_0 && k <= XK_9) return (DWORD)k;
    if (k >= XK_KP_0 && k <= XK_KP_9) return 0x60 + (DWORD)(k - XK_KP_0);
    if (k >= XK_F1 && k <= XK_F24) return 0x70 + (DWORD)(k - XK_F1);
    for (size_t i = 0; i < sizeof map / sizeof map[0]; i++) if (map[i].sym == k) return map[i].vk;
    return 0;
}

/* The keysyms of each keycode (unshifted, shifted), as the reader last read them, for ToAscii. */
static KeySym syms[256][2];

static void on_record(XPointer closure, XRecordInterceptData *d)
{
    if (d->category == XRecordStartOfData)
    {
        pthread_mutex_lock(&q_mutex);
        started = 1;
        pthread_cond_broadcast(&q_cond);
        pthread_mutex_unlock(&q_mutex);
    }
    if (d->category != XRecordFromServer || (d->data[0] & 0x7F) < KeyPress || (d->data[0] & 0x7F) > KeyRelease)
    { XRecordFreeData(d); return; }
    int up = (d->data[0] & 0x7F) == KeyRelease, code = d->data[1];
    KeySym plain = XkbKeycodeToKeysym((Display *)closure, code, 0, 0), shifted = XkbKeycodeToKeysym((Display *)closure, code, 0, 1);
    XRecordFreeData(d);
    DWORD vk = vk_of(plain);
    if (!vk) return;
    pthread_mutex_lock(&q_mutex);
    syms[code][0] = plain;
    syms[code][1] = shifted;
    int alt = keys[VK_MENU] & 0x80, sys = (alt || vk == 0xA4 || vk == 0xA5) && !(keys[VK_CONTROL] & 0x80);
    for (int h = 0; h < MAX_HOOKS; h++)
        if (hooks[h].proc)
        {
            item *it = calloc(1, sizeof *it);
            it->tid = hooks[h].tid;
            it->hook = h + 1;
            it->msg.wParam = up ? (sys ? WM_SYSKEYUP : WM_KEYUP) : (sys ? WM_SYSKEYDOWN : WM_KEYDOWN);
            it->key = (KBDLLHOOKSTRUCT){ vk, code - 8, (up ? LLKHF_UP : 0) | (alt ? LLKHF_ALTDOWN : 0), ms_now(), 0 };
            memcpy(it->state, keys, sizeof keys);
            enqueue(it);
        }
    /* Then the event counts: the pressed bit, the toggle bit flipped on each press, and the
       side-neutral Shift, Control and Menu keys down while either side is. */
    if (up) keys[vk] &= 0x7F;
    else keys[vk] = (keys[vk] ^ 1) | 0x80;
    for (int m = 0; m < 3; m++) keys[VK_SHIFT + m] = (keys[VK_SHIFT + m] & 1) | ((keys[0xA0 + 2 * m] | keys[0xA1 + 2 * m]) & 0x80);
    pthread_mutex_unlock(&q_mutex);
}

/* The reader: records key events until the last hook is gone. */
static void *read_keys(void *unused)
{
    Display *control = XOpenDisplay(NULL), *data = XOpenDisplay(NULL);
    XRecordClientSpec all = XRecordAllClients;
    XRecordRange *range = XRecordAllocRange();
    XRecordContext context = 0;
    if (control && data && range)
    {
        range->device_events.first = KeyPress;
        range->device_events.last = KeyRelease;
        context = XRecordCreateContext(control, 0, &all, 1, &range, 1);
        XSync(control, False);
    }
    if (context && XRecordEnableContextAsync(data, context, on_record, (XPointer)control))
        while (__atomic_load_n(&reading, __ATOMIC_SEQ_CST))
        {
            struct pollfd p = { ConnectionNumber(data), POLLIN, 0 };
            poll(&p, 1, 100);
            XRecordProcessReplies(data);
        }
    pthread_mutex_lock(&q_mutex);
    if (!started) started = -1;
    pthread_cond_broadcast(&q_cond);
    pthread_mutex_unlock(&q_mutex);
    if (context) { XRecordDisableContext(control, context); XRecordFreeContext(control, context); XSync(control, False); }
    if (range) XFree(range);
    if (data) XCloseDisplay(data);
    if (control) XCloseDisplay(control);
    return NULL;
}

/* Only WH_KEYBOARD_LL, for all threads: the hook procedure runs on the calling thread, in GetMessageW.
   Without an X server with RECORD it fails with ERROR_NOT_SUPPORTED. */
EXPORT void *SetWindowsHookExW(int id, HOOKPROC proc, void *module, DWORD thread)
{
    int h = 0;
    if (id != WH_KEYBOARD_LL || !proc) { SetLastError(87); return NULL; }   /* ERROR_INVALID_PARAMETER */
    pthread_mutex_lock(&q_mutex);
    while (h < MAX_HOOKS && hooks[h].proc) h++;
    if (h < MAX_HOOKS && !reading)
    {
        started = 0;
        __atomic_store_n(&reading, 1, __ATOMIC_SEQ_CST);
        pthread_create(&reader, NULL, read_keys, NULL);
        while (!started) pthread_cond_wait(&q_cond, &q_mutex);
        if (started < 0)   /* the reader has ended */
        {
            __atomic_store_n(&reading, 0, __ATOMIC_SEQ_CST);
            pthread_join(reader, NULL);
            pthread_mutex_unlock(&q_mutex);
            SetLastError(50);
            return NULL;
        }
    }
    if (h < MAX_HOOKS) { hooks[h].proc = proc; hooks[h].tid = tid_now(); }
    pthread_mutex_unlock(&q_mutex);
    if (h == MAX_HOOKS) { SetLastError(1428); return NULL; }   /* ERROR_HOOK_NOT_INSTALLED */
    return (void *)(uintptr_t)(h + 1);
}

/* Takes the hook off; with the last one the reader stops. */
EXPORT BOOL UnhookWindowsHookEx(void *hook)
{
    uintptr_t h = (uintptr_t)hook;
    pthread_mutex_lock(&q_mutex);
    BOOL done = h >= 1 && h <= MAX_HOOKS && hooks[h - 1].proc;
    if (done) hooks[h - 1].proc = NULL;
    for (item **p = &queue; done && *p;)   /* its key events not yet handled */
        if ((*p)->hook == (int)h) { item *it = *p; *p = it->next; free(it); } else p = &(*p)->next;
    int any = 0;
    for (int i = 0; i < MAX_HOOKS; i++) any |= hooks[i].proc != NULL;
    int stop = !any && reading;
    if (stop) __atomic_store_n(&reading, 0, __ATOMIC_SEQ_CST);
    pthread_mutex_unlock(&q_mutex);
    if (stop) pthread_join(reader, NULL);
    if (!done && hook) SetLastError(1404);   /* ERROR_INVALID_HOOK_HANDLE */
    return done;
}

/* No hook of another program is chained after this one here. */
EXPORT intptr_t CallNextHookEx(void *hook, int code, uintptr_t wParam, intptr_t lParam) { return 0; }

EXPORT BOOL PostThreadMessageW(DWORD thread, uint32_t message, uintptr_t wParam, intptr_t lParam)
{
    item *it = calloc(1, sizeof *it);
    it->tid = thread;
    it->msg = (MSG){ 0, message, wParam, lParam, ms_now(), 0, 0 };
    pthread_mutex_lock(&q_mutex);
    enqueue(it);
    pthread_mutex_unlock(&q_mutex);
    return TRUE;
}

/* Waits for a message posted to this thread, calling its hook procedures for key events meanwhile.
   FALSE for WM_QUIT. (The window and message filters are not used: this thread has no windows.) */
EXPORT BOOL GetMessageW(MSG *msg, uintptr_t hwnd, uint32_t min, uint32_t max)
{
    DWORD me = tid_now();
    pthread_mutex_lock(&q_mutex);
    for (;;)
    {
        item **p = &queue;
        while (*p && (*p)->tid != me) p = &(*p)->next;
        if (!*p) { pthread_cond_wait(&q_cond, &q_mutex); continue; }
        item *it = *p;
        *p = it->next;
        if (!it->hook)
        {
            pthread_mutex_unlock(&q_mutex);
            *msg = it->msg;
            free(it);
            return msg->message != WM_QUIT;
        }
        HOOKPROC proc = hooks[it->hook - 1].tid == me ? hooks[it->hook - 1].proc : NULL;
        pthread_mutex_unlock(&q_mutex);
        memcpy(thread_keys, it->state, sizeof thread_keys);
        if (proc) proc(0, it->msg.wParam, (intptr_t)&it->key);   /* HC_ACTION */
        free(it);
        pthread_mutex_lock(&q_mutex);
    }
}

/* The key state as of the key event this thread handles: 0x80 pressed, 0x01 toggled. */
EXPORT int16_t GetKeyState(int vk) { return (int16_t)((thread_keys[vk & 0xFF] & 0x80 ? 0xFF80 : 0) | (thread_keys[vk & 0xFF] & 1)); }

EXPORT BOOL GetKeyboardState(unsigned char *state) { memcpy(state, thread_keys, 256); return TRUE; }

/* The Latin-1 character of the key (scan code + 8 is its X keycode) with Shift and Caps Lock as in
   state; Control with a letter gives its control character, Control with Alt none. 1 or 0 characters. */
EXPORT int ToAscii(unsigned int vk, unsigned int scan, const unsigned char *state, uint16_t *out, unsigned int flags)
{
    if (scan + 8 > 255) return 0;
    int letter = vk >= 'A' && vk <= 'Z', ctrl = state[VK_CONTROL] & 0x80;
    int shift = !!(state[VK_SHIFT] & 0x80) ^ (letter && (state[VK_CAPITAL] & 1));
    pthread_mutex_lock(&q_mutex);
    KeySym k = syms[scan + 8][shift] ? syms[scan + 8][shift] : syms[scan + 8][0];
    pthread_mutex_unlock(&q_mutex);
    int c = k == XK_Return || k == XK_KP_Enter ? '\r' : k == XK_BackSpace ? 8 : k == XK_Tab ? '\t' : k == XK_Escape ? 27
        : (k >= 0x20 && k <= 0x7E) || (k >= 0xA0 && k <= 0xFF) ? (int)k : 0;
    if (ctrl) c = state[VK_MENU] & 0x80 || !letter ? 0 : c & 0x1F;
    if (c) *out = (uint16_t)c;
    return c != 0;
}
