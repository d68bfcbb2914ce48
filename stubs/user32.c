/* Stand-in for Windows' user32.dll on Linux: the calls that CsWin32 declares, served by the X
 * display named by DISPLAY (e.g. Xvfb) in place of the Windows desktop. Built as libuser32.so
 * with libX11 by the Makefile beside it. */
#include <X11/Xlib.h>
#include <X11/Xutil.h>
#include <X11/keysym.h>
#include <pthread.h>
#include <string.h>

/* One connection for the process; Xlib calls on it are serialised by lock. */
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static Display *dpy;
static XErrorHandler saved_handler;
static unsigned char was_down[256];

/* The windows that an id names may be gone by the time they are asked about. */
static int ignore_error(Display *d, XErrorEvent *e)
{
    return 0;
}

/* Takes the lock and opens the display; NULL, with the lock released, when there is none. */
static Display *enter(void)
{
    pthread_mutex_lock(&lock);
    if (dpy == NULL) dpy = XOpenDisplay(NULL);
    if (dpy == NULL) {
        pthread_mutex_unlock(&lock);
        return NULL;
    }
    saved_handler = XSetErrorHandler(ignore_error);
    return dpy;
}

static void leave(void)
{
    XSync(dpy, False);
    XSetErrorHandler(saved_handler);
    pthread_mutex_unlock(&lock);
}

static const struct { int vk; KeySym sym[2]; } named_keys[] = {
    { 0x08, { XK_BackSpace } }, { 0x09, { XK_Tab } }, { 0x0D, { XK_Return } },
    { 0x10, { XK_Shift_L, XK_Shift_R } }, { 0x11, { XK_Control_L, XK_Control_R } },
    { 0x12, { XK_Alt_L, XK_Alt_R } }, { 0x1B, { XK_Escape } }, { 0x20, { XK_space } },
    { 0x21, { XK_Prior } }, { 0x22, { XK_Next } }, { 0x23, { XK_End } }, { 0x24, { XK_Home } },
    { 0x25, { XK_Left } }, { 0x26, { XK_Up } }, { 0x27, { XK_Right } }, { 0x28, { XK_Down } },
    { 0x2D, { XK_Insert } }, { 0x2E, { XK_Delete } },
};

/* The keysyms of a virtual-key code (System.Windows.Forms.Keys); none for an unknown code. */
static void keysyms(int vk, KeySym sym[2])
{
    unsigned int i;
    sym[0] = sym[1] = NoSymbol;
    if (vk >= 'A' && vk <= 'Z') sym[0] = XK_a + (vk - 'A');
    else if (vk >= '0' && vk <= '9') sym[0] = XK_0 + (vk - '0');
    else if (vk >= 0x70 && vk <= 0x7B) sym[0] = XK_F1 + (vk - 0x70);
    for (i = 0; i < sizeof named_keys / sizeof named_keys[0]; i++) {
        if (named_keys[i].vk == vk) memcpy(sym, named_keys[i].sym, sizeof named_keys[i].sym);
    }
}

/* 0x8000 while the key is down, plus 1 when it was up at the previous call for it. */
short GetAsyncKeyState(int vk)
{
    char keys[32];
    KeySym sym[2];
    KeyCode code;
    int i, down = 0, pressed;
    keysyms(vk, sym);
    if (enter() == NULL) return 0;
    XQueryKeymap(dpy, keys);
    for (i = 0; i < 2 && sym[i] != NoSymbol; i++) {
        code = XKeysymToKeycode(dpy, sym[i]);
        if (code != 0 && (keys[code / 8] & (1 << (code % 8)))) down = 1;
    }
    pressed = down && !was_down[vk & 0xFF];
    was_down[vk & 0xFF] = down;
    leave();
    return (short)((down ? 0x8000 : 0) | pressed);
}

/* The first window at or below w whose WM_NAME is name and, when cls is not NULL, whose WM_CLASS
 * class is cls; 0 when there is none. */
static Window find_window(Window w, const char *cls, const char *name)
{
    Window root, parent, *children = NULL, found = 0;
    unsigned int count, i;
    char *title = NULL;
    XClassHint hint;
    if (XFetchName(dpy, w, &title) && title != NULL) {
        if (strcmp(title, name) == 0) {
            if (cls == NULL) found = w;
            else if (XGetClassHint(dpy, w, &hint)) {
                if (strcmp(hint.res_class, cls) == 0) found = w;
                XFree(hint.res_name);
                XFree(hint.res_class);
            }
        }
        XFree(title);
    }
    if (found == 0 && XQueryTree(dpy, w, &root, &parent, &children, &count)) {
        for (i = 0; i < count && found == 0; i++) found = find_window(children[i], cls, name);
        if (children != NULL) XFree(children);
    }
    return found;
}

void *FindWindow(const char *cls, const char *name)
{
    Window found;
    if (name == NULL || enter() == NULL) return NULL;
    found = find_window(DefaultRootWindow(dpy), cls, name);
    leave();
    return (void *)found;
}

/* Sends msg, wParam and lParam to the window as a ClientMessage of type "PostMessage". */
int PostMessage(void *hwnd, unsigned int msg, unsigned int wparam, unsigned int lparam)
{
    XWindowAttributes attributes;
    XEvent ev;
    int sent = 0;
    if (hwnd == NULL || enter() == NULL) return 0;
    if (XGetWindowAttributes(dpy, (Window)hwnd, &attributes)) {
        memset(&ev, 0, sizeof ev);
        ev.xclient.type = ClientMessage;
        ev.xclient.window = (Window)hwnd;
        ev.xclient.message_type = XInternAtom(dpy, "PostMessage", False);
        ev.xclient.format = 32;
        ev.xclient.data.l[0] = msg;
        ev.xclient.data.l[1] = wparam;
        ev.xclient.data.l[2] = lparam;
        sent = XSendEvent(dpy, (Window)hwnd, False, NoEventMask, &ev) != 0;
    }
    leave();
    return sent;
}

int MessageBeep(unsigned int type)
{
    if (enter() != NULL) {
        XBell(dpy, 0);
        leave();
    }
    return 1;
}
