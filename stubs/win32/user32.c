/* Windows API stand-in for user32.dll: windows, focus and input idle time, answered from the X
   server named by DISPLAY (Xvfb here). A window handle (HWND) is the X window's id. The top-level
   windows are the X root's children, or under a window manager the client window in each frame
   (the one holding WM_STATE). Style words: WS_VISIBLE for a viewable window, WS_MINIMIZE for an
   iconic one, WS_CHILD below the top level, WS_EX_TOOLWINDOW for an override-redirect one (menus,
   tooltips). X has no MDI, so no window is WS_EX_MDICHILD, and SendMessage, which
   the library sends only to MDI clients, is not here. Without an X server every call fails
   as for an invalid window. All X calls go through x_lock/x_unlock on one connection. */
#include <pthread.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <X11/Xlib.h>
#include <X11/Xutil.h>
#include <X11/extensions/scrnsaver.h>
#include "win32.h"

typedef uintptr_t HWND;
typedef struct { int32_t left, top, right, bottom; } RECT;
typedef struct { DWORD cbSize; RECT rcWindow, rcClient; DWORD dwStyle, dwExStyle, dwWindowStatus;
    uint32_t cxWindowBorders, cyWindowBorders; uint16_t atomWindowType, wCreatorVersion; } WINDOWINFO;
typedef struct { uint32_t cbSize; DWORD dwTime; } LASTINPUTINFO;

#define GWL_STYLE (-16)
#define GWL_EXSTYLE (-20)
#define WS_VISIBLE 0x10000000
#define WS_MINIMIZE 0x20000000
#define WS_CHILD 0x40000000
#define WS_EX_TOOLWINDOW 0x80
#define GA_PARENT 1
#define ICONIC_STATE 3   /* WM_STATE's IconicState */

static pthread_mutex_t x_mutex = PTHREAD_MUTEX_INITIALIZER;
static Display *dpy;
static int x_error;
static XErrorHandler x_previous;

/* Errors on this connection are noted in x_error; others go to the handler that was there (Mono's
   WinForms sets its own, so it is put back in front on every x_lock). */
static int x_on_error(Display *d, XErrorEvent *e)
{
    if (d == dpy) { x_error = e->error_code; return 0; }
    return x_previous ? x_previous(d, e) : 0;
}

/* Locks the connection, opened on first use; NULL when there is no X server. Pair with x_unlock. */
static Display *x_lock(void)
{
    pthread_mutex_lock(&x_mutex);
    if (!dpy) dpy = XOpenDisplay(NULL);
    XErrorHandler h = XSetErrorHandler(x_on_error);
    if (h != x_on_error) x_previous = h;
    x_error = 0;
    return dpy;
}

static void x_unlock(void) { pthread_mutex_unlock(&x_mutex); }

/* The first 32-bit item of a window's property, or -1. */
static long x_long(Display *d, Window w, const char *name)
{
    Atom type; int format; unsigned long n, left; unsigned char *data = NULL;
    long value = -1;
    if (XGetWindowProperty(d, w, XInternAtom(d, name, False), 0, 1, False, AnyPropertyType, &type, &format,
            &n, &left, &data) == Success && data && n && format == 32) value = *(long *)data;
    if (data) XFree(data);
    return value;
}

static Window x_parent(Display *d, Window w)
{
    Window root = 0, parent = 0, *children = NULL; unsigned int n;
    if (!XQueryTree(d, w, &root, &parent, &children, &n)) return 0;
    if (children) XFree(children);
    return parent;
}

/* The client window of a root child: itself, or under a window manager the child holding WM_STATE. */
static Window x_client(Display *d, Window w)
{
    Window root, parent, *children = NULL, client = w; unsigned int n;
    if (x_long(d, w, "WM_STATE") != -1 || !XQueryTree(d, w, &root, &parent, &children, &n)) return w;
    for (unsigned int i = 0; i < n; i++) if (x_long(d, children[i], "WM_STATE") != -1) client = children[i];
    if (children) XFree(children);
    return client;
}

/* The top-level windows, topmost first (*out to free); their count. */
static int x_toplevels(Display *d, Window **out)
{
    Window root, parent, *children = NULL; unsigned int n = 0;
    *out = NULL;
    if (!XQueryTree(d, DefaultRootWindow(d), &root, &parent, &children, &n)) return 0;
    *out = malloc((n + 1) * sizeof(Window));
    for (unsigned int i = 0; i < n; i++) (*out)[i] = x_client(d, children[n - 1 - i]);
    if (children) XFree(children);
    return (int)n;
}

/* The top-level window that holds w (w itself for a top-level one); 0 for the root or none. */
static Window x_toplevel(Display *d, Window w)
{
    Window root = DefaultRootWindow(d), p;
    if (w == root || w <= PointerRoot) return 0;
    for (Window top = w; (p = x_parent(d, top)); top = p)
        if (p == root) return x_client(d, top);
    return 0;
}

static DWORD x_style(Display *d, Window w, int ex)
{
    XWindowAttributes a;
    if (!w || !XGetWindowAttributes(d, w, &a)) return 0;
    if (ex) return a.override_redirect ? WS_EX_TOOLWINDOW : 0;
    return (a.map_state == IsViewable ? WS_VISIBLE : 0) | (x_long(d, w, "WM_STATE") == ICONIC_STATE ? WS_MINIMIZE : 0)
        | (x_toplevel(d, w) == w ? 0 : WS_CHILD);
}

/* UTF-8 text into out (max WCHARs with the ending 0); the WCHARs written without it. */
static int to_w(const char *s, WCHAR *out, int max)
{
    if (!out || max <= 0) return 0;
    size_t n = utf8_to_w(s, NULL);
    WCHAR *w = malloc(n * sizeof(WCHAR));
    utf8_to_w(s, w);
    int len = (int)n - 1 < max - 1 ? (int)n - 1 : max - 1;
    memcpy(out, w, len * sizeof(WCHAR));
    out[len] = 0;
    free(w);
    return len;
}

/* The title: _NET_WM_NAME, else WM_NAME; malloc'd UTF-8 or NULL. */
static char *x_title(Display *d, Window w)
{
    Atom type; int format; unsigned long n, left; unsigned char *data = NULL;
    char *title = NULL, **list = NULL; int count;
    XTextProperty p;
    if (XGetWindowProperty(d, w, XInternAtom(d, "_NET_WM_NAME", False), 0, 4096, False,
            XInternAtom(d, "UTF8_STRING", False), &type, &format, &n, &left, &data) == Success && data && n)
        title = strdup((char *)data);
    if (data) XFree(data);
    if (!title && XGetWMName(d, w, &p))
    {
        if (Xutf8TextPropertyToTextList(d, &p, &list, &count) >= Success && list && count) title = strdup(list[0]);
        if (list) XFreeStringList(list);
        XFree(p.value);
    }
    return title;
}

EXPORT BOOL GetLastInputInfo(LASTINPUTINFO *plii)
{
    Display *d = x_lock();
    XScreenSaverInfo *info = d ? XScreenSaverAllocInfo() : NULL;
    BOOL done = info && XScreenSaverQueryInfo(d, DefaultRootWindow(d), info);
    struct timespec now;
    /* Mono's Environment.TickCount counts milliseconds of CLOCK_MONOTONIC_COARSE (measured: it
       lags CLOCK_MONOTONIC by up to the coarse clock's step), so dwTime is on that clock. */
    clock_gettime(CLOCK_MONOTONIC_COARSE, &now);
    if (done) plii->dwTime = (DWORD)((uint64_t)now.tv_sec * 1000 + now.tv_nsec / 1000000 - info->idle);
    if (info) XFree(info);
    x_unlock();
    return done;
}

EXPORT BOOL EnumWindows(BOOL (*proc)(HWND, intptr_t), intptr_t lParam)
{
    Window *all = NULL;
    Display *d = x_lock();
    int n = d ? x_toplevels(d, &all) : 0;
    x_unlock();
    for (int i = 0; i < n && proc(all[i], lParam); i++) ;
    free(all);
    return d != NULL;
}

EXPORT int GetWindowTextW(HWND hwnd, WCHAR *text, int max)
{
    Display *d = x_lock();
    char *title = d && hwnd ? x_title(d, hwnd) : NULL;
    int n = to_w(title ? title : "", text, max);
    free(title);
    x_unlock();
    return n;
}

/* The class part of WM_CLASS. */
EXPORT int GetClassNameW(HWND hwnd, WCHAR *name, int max)
{
    XClassHint hint = { 0 };
    Display *d = x_lock();
    int n = d && hwnd && XGetClassHint(d, hwnd, &hint) ? to_w(hint.res_class ? hint.res_class : "", name, max) : to_w("", name, max);
    if (hint.res_name) XFree(hint.res_name);
    if (hint.res_class) XFree(hint.res_class);
    x_unlock();
    return n;
}

/* The top-level window holding the input focus. */
EXPORT HWND GetForegroundWindow(void)
{
    Window focus = 0; int revert;
    Display *d = x_lock();
    if (d) XGetInputFocus(d, &focus, &revert);
    HWND hwnd = d ? x_toplevel(d, focus) : 0;
    x_unlock();
    return hwnd;
}

EXPORT BOOL IsWindow(HWND hwnd)
{
    XWindowAttributes a;
    Display *d = x_lock();
    BOOL valid = d && hwnd && XGetWindowAttributes(d, hwnd, &a);
    x_unlock();
    return valid;
}

EXPORT BOOL IsWindowVisible(HWND hwnd)
{
    Display *d = x_lock();
    BOOL visible = d && (x_style(d, hwnd, 0) & WS_VISIBLE);
    x_unlock();
    return visible;
}

EXPORT BOOL IsWindowEnabled(HWND hwnd) { return IsWindow(hwnd); }

EXPORT BOOL IsIconic(HWND hwnd)
{
    Display *d = x_lock();
    BOOL iconic = d && (x_style(d, hwnd, 0) & WS_MINIMIZE);
    x_unlock();
    return iconic;
}

EXPORT int32_t GetWindowLongW(HWND hwnd, int index)
{
    Display *d = x_lock();
    DWORD style = d && (index == GWL_STYLE || index == GWL_EXSTYLE) ? x_style(d, hwnd, index == GWL_EXSTYLE) : 0;
    x_unlock();
    return (int32_t)style;
}

EXPORT BOOL GetWindowInfo(HWND hwnd, WINDOWINFO *info)
{
    XWindowAttributes a; Window child; int x = 0, y = 0;
    Display *d = x_lock();
    BOOL done = d && hwnd && XGetWindowAttributes(d, hwnd, &a)
        && XTranslateCoordinates(d, hwnd, DefaultRootWindow(d), 0, 0, &x, &y, &child);
    if (done)
    {
        info->rcWindow = info->rcClient = (RECT){ x, y, x + a.width, y + a.height };
        info->dwStyle = x_style(d, hwnd, 0);
        info->dwExStyle = x_style(d, hwnd, 1);
    }
    x_unlock();
    return done;
}

/* A top-level window has no parent here (Windows would give its owner). */
EXPORT HWND GetParent(HWND hwnd)
{
    Display *d = x_lock();
    HWND parent = d && hwnd && x_toplevel(d, hwnd) != hwnd ? x_parent(d, hwnd) : 0;
    x_unlock();
    return parent;
}

/* GA_PARENT: the X parent (the root for a top-level window); GA_ROOT, GA_ROOTOWNER: the top level. */
EXPORT HWND GetAncestor(HWND hwnd, unsigned int flags)
{
    Display *d = x_lock();
    HWND a = !d || !hwnd ? 0 : flags == GA_PARENT ? x_parent(d, hwnd) : x_toplevel(d, hwnd);
    x_unlock();
    return a;
}

EXPORT BOOL IsChild(HWND parent, HWND hwnd)
{
    Display *d = x_lock();
    Window w = hwnd;
    while (d && w && w != parent && w != DefaultRootWindow(d)) w = x_parent(d, w);
    x_unlock();
    return d && hwnd != parent && w == parent && parent;
}

/* Raises the window and gives it the input focus; FALSE when it is not viewable. */
EXPORT BOOL SetForegroundWindow(HWND hwnd)
{
    Display *d = x_lock();
    if (d && hwnd)
    {
        XRaiseWindow(d, hwnd);
        XSetInputFocus(d, hwnd, RevertToParent, CurrentTime);
        XSync(d, False);
    }
    BOOL done = d && hwnd && !x_error;
    x_unlock();
    return done;
}

/* SW_HIDE unmaps, SW_MINIMIZE (and SW_SHOWMINIMIZED, SW_SHOWMINNOACTIVE, SW_FORCEMINIMIZE) iconifies,
   the rest map and raise. Returns whether the window was visible before. */
EXPORT BOOL ShowWindow(HWND hwnd, int cmd)
{
    Display *d = x_lock();
    BOOL was = d && (x_style(d, hwnd, 0) & WS_VISIBLE);
    if (d && hwnd)
    {
        if (cmd == 0) XUnmapWindow(d, hwnd);
        else if (cmd == 2 || cmd == 6 || cmd == 7 || cmd == 11) XIconifyWindow(d, hwnd, DefaultScreen(d));
        else XMapRaised(d, hwnd);
        XSync(d, False);
    }
    x_unlock();
    return was;
}

/* The next child of parent (of the desktop: the top-level windows) after `after`, whose class and
   title equal the given ones where given. */
EXPORT HWND FindWindowExW(HWND parent, HWND after, const WCHAR *cls, const WCHAR *title)
{
    Window root, p, *children = NULL, found = 0; unsigned int n = 0;
    char want_class[512], want_title[1024];
    Display *d = x_lock();
    if (d && parent) XQueryTree(d, parent, &root, &p, &children, &n);
    else if (d) n = x_toplevels(d, &children);
    w_to_utf8(cls, want_class, sizeof want_class);
    w_to_utf8(title, want_title, sizeof want_title);
    int i = 0;
    if (after) { while (i < (int)n && children[i] != after) i++; i++; }
    for (; i < (int)n && !found; i++)
    {
        XClassHint hint = { 0 };
        char *t = title ? x_title(d, children[i]) : NULL;
        int class_ok = !cls || (XGetClassHint(d, children[i], &hint) && hint.res_class && !strcmp(hint.res_class, want_class));
        if (class_ok && (!title || !strcmp(t ? t : "", want_title))) found = children[i];
        free(t);
        if (hint.res_name) XFree(hint.res_name);
        if (hint.res_class) XFree(hint.res_class);
    }
    if (children) parent ? XFree(children) : free(children);
    x_unlock();
    return found;
}

#include <stdio.h>
#include <X11/extensions/XRes.h>

/* The window's process: its _NET_WM_PID, else (a client that sets none, as Xt's) the pid that the X
   server's X-Resource extension knows for the window's client. The thread is the process's main
   thread, whose id is the pid. */
EXPORT DWORD GetWindowThreadProcessId(HWND hwnd, DWORD *pid)
{
    XResClientIdSpec spec = { hwnd, XRES_CLIENT_ID_PID_MASK };
    XResClientIdValue *ids = NULL; long count = 0;
    Display *d = x_lock();
    long p = d && hwnd ? x_long(d, hwnd, "_NET_WM_PID") : -1;
    if (p < 0 && d && hwnd && XResQueryClientIds(d, 1, &spec, &count, &ids) == Success)
        for (long i = 0; i < count; i++) if (XResGetClientPid(&ids[i]) > 0) p = XResGetClientPid(&ids[i]);
    if (ids) XResClientIdsDestroy(count, ids);
    x_unlock();
    if (pid) *pid = p < 0 ? 0 : (DWORD)p;
    return p < 0 ? 0 : (DWORD)p;
}

/* TRUE while the window's process is stopped (state T, as after SIGSTOP): it answers no messages. */
EXPORT BOOL IsHungAppWindow(HWND hwnd)
{
    char file[32], stat[512], *end;
    DWORD pid;
    if (!GetWindowThreadProcessId(hwnd, &pid)) return FALSE;
    snprintf(file, sizeof file, "/proc/%u/stat", pid);
    FILE *f = fopen(file, "r");
    size_t n = f ? fread(stat, 1, sizeof stat - 1, f) : 0;
    if (f) fclose(f);
    stat[n] = 0;
    end = strrchr(stat, ')');   /* the state follows the command's name, which may hold anything */
    return end && (end[2] == 'T' || end[2] == 't');
}
