/*
 * Stand-in for the user32 calls that the memory window (RaldeNo) makes, on X11:
 * - GetDC/ReleaseDC: the screen's device context is a connection to the X display, which
 *   gdi32's GetDeviceCaps reads (see ../gdi32/raldeno.c); no display gives NULL, as a failed GetDC.
 * - PostMessage with WM_KEYDOWN/WM_KEYUP: the key (F1-F24, letters, digits, Return) is sent to
 *   the X window as a key press/release event; other messages are not posted and answer 0.
 * - SetForegroundWindow: raises the window's top-level window and gives it the input focus.
 * libX11 is loaded at run time, so the library needs no link options.
 */
#include <dlfcn.h>
#include <string.h>
#include <X11/Xlib.h>
#include <X11/keysym.h>

#define WM_KEYDOWN 0x100
#define WM_KEYUP 0x101

static struct {
    void *lib;
    Display *(*OpenDisplay)(const char *);
    int (*CloseDisplay)(Display *);
    Status (*QueryTree)(Display *, Window, Window *, Window *, Window **, unsigned int *);
    KeyCode (*KeysymToKeycode)(Display *, KeySym);
    Status (*SendEvent)(Display *, Window, Bool, long, XEvent *);
    int (*RaiseWindow)(Display *, Window);
    int (*SetInputFocus)(Display *, Window, int, Time);
    int (*Sync)(Display *, Bool);
    int (*Free)(void *);
    XErrorHandler (*SetErrorHandler)(XErrorHandler);
} x11;

static int loadX11(void)
{
    if (x11.lib == NULL && (x11.lib = dlopen("libX11.so.6", RTLD_NOW)) != NULL) {
        x11.OpenDisplay = dlsym(x11.lib, "XOpenDisplay");
        x11.CloseDisplay = dlsym(x11.lib, "XCloseDisplay");
        x11.QueryTree = dlsym(x11.lib, "XQueryTree");
        x11.KeysymToKeycode = dlsym(x11.lib, "XKeysymToKeycode");
        x11.SendEvent = dlsym(x11.lib, "XSendEvent");
        x11.RaiseWindow = dlsym(x11.lib, "XRaiseWindow");
        x11.SetInputFocus = dlsym(x11.lib, "XSetInputFocus");
        x11.Sync = dlsym(x11.lib, "XSync");
        x11.Free = dlsym(x11.lib, "XFree");
        x11.SetErrorHandler = dlsym(x11.lib, "XSetErrorHandler");
    }
    return x11.lib != NULL;
}

/* A window that is gone or unmapped gives an X error; it is ignored, not fatal. */
static int ignoreError(Display *dpy, XErrorEvent *e)
{
    return 0;
}

static Display *sharedDisplay(void)
{
    static Display *dpy;
    if (dpy == NULL && loadX11()) dpy = x11.OpenDisplay(NULL);
    return dpy;
}

void *GetDC(void *hwnd)
{
    return loadX11() ? x11.OpenDisplay(NULL) : NULL;
}

int ReleaseDC(void *hwnd, void *hdc)
{
    if (hdc == NULL) return 0;
    x11.CloseDisplay((Display *)hdc);
    return 1;
}

int PostMessage(void *hwnd, unsigned int msg, void *wParam, void *lParam)
{
    Display *dpy = sharedDisplay();
    unsigned long vk = (unsigned long)wParam;
    KeySym sym = NoSymbol;
    XErrorHandler old;
    XEvent ev;

    if (dpy == NULL || hwnd == NULL || (msg != WM_KEYDOWN && msg != WM_KEYUP)) return 0;
    if (0x70 <= vk && vk <= 0x87) sym = XK_F1 + (vk - 0x70);
    else if ('A' <= vk && vk <= 'Z') sym = XK_a + (vk - 'A');
    else if ('0' <= vk && vk <= '9') sym = XK_0 + (vk - '0');
    else if (vk == 0x0D) sym = XK_Return;
    if (sym == NoSymbol) return 0;

    memset(&ev, 0, sizeof ev);
    ev.xkey.type = msg == WM_KEYDOWN ? KeyPress : KeyRelease;
    ev.xkey.display = dpy;
    ev.xkey.window = (Window)hwnd;
    ev.xkey.root = DefaultRootWindow(dpy);
    ev.xkey.time = CurrentTime;
    ev.xkey.same_screen = True;
    ev.xkey.keycode = x11.KeysymToKeycode(dpy, sym);
    old = x11.SetErrorHandler(ignoreError);
    x11.SendEvent(dpy, (Window)hwnd, True, msg == WM_KEYDOWN ? KeyPressMask : KeyReleaseMask, &ev);
    x11.Sync(dpy, False);
    x11.SetErrorHandler(old);
    return 1;
}

int SetForegroundWindow(void *hwnd)
{
    Display *dpy = sharedDisplay();
    Window w = (Window)hwnd, root, parent, *children;
    unsigned int n;
    XErrorHandler old;

    if (dpy == NULL || w == 0) return 0;
    old = x11.SetErrorHandler(ignoreError);
    /* The top-level window is the ancestor whose parent is the root window. */
    while (x11.QueryTree(dpy, w, &root, &parent, &children, &n) && parent != root && parent != 0) {
        if (children != NULL) x11.Free(children);
        w = parent;
    }
    x11.RaiseWindow(dpy, w);
    x11.SetInputFocus(dpy, (Window)hwnd, RevertToParent, CurrentTime);
    x11.Sync(dpy, False);
    x11.SetErrorHandler(old);
    return 1;
}
