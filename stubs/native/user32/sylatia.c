/*
 * Stand-in for the user32 calls that sylatia makes to close the memory and peripheral windows
 * at exit: FindWindow finds a top-level X11 window by its title, and SendMessage with WM_CLOSE
 * asks it to close (WM_DELETE_WINDOW) and, as on Windows, returns once it is gone. Other
 * messages are not handled and answer 0. Without an X display no window is found.
 * libX11 is loaded at run time, so the library needs no link options.
 */
#include <dlfcn.h>
#include <string.h>
#include <unistd.h>
#include <X11/Xlib.h>

#define WM_CLOSE 16

static struct {
    void *lib;
    Display *(*OpenDisplay)(const char *);
    Status (*QueryTree)(Display *, Window, Window *, Window *, Window **, unsigned int *);
    Status (*FetchName)(Display *, Window, char **);
    Atom (*InternAtom)(Display *, const char *, Bool);
    Status (*SendEvent)(Display *, Window, Bool, long, XEvent *);
    int (*Flush)(Display *);
    int (*Free)(void *);
    XErrorHandler (*SetErrorHandler)(XErrorHandler);
} x;

/* A window may go while it is searched; its errors are ignored instead of ending the process. */
static int ignore(Display *dpy, XErrorEvent *e)
{
    return 0;
}

static Display *display(void)
{
    static Display *dpy;
    if (dpy == NULL && x.lib == NULL && (x.lib = dlopen("libX11.so.6", RTLD_NOW)) != NULL) {
        x.OpenDisplay = dlsym(x.lib, "XOpenDisplay");
        x.QueryTree = dlsym(x.lib, "XQueryTree");
        x.FetchName = dlsym(x.lib, "XFetchName");
        x.InternAtom = dlsym(x.lib, "XInternAtom");
        x.SendEvent = dlsym(x.lib, "XSendEvent");
        x.Flush = dlsym(x.lib, "XFlush");
        x.Free = dlsym(x.lib, "XFree");
        x.SetErrorHandler = dlsym(x.lib, "XSetErrorHandler");
        x.SetErrorHandler(ignore);
        dpy = x.OpenDisplay(NULL);
    }
    return dpy;
}

/* Depth-first search under w for a window titled name, or (name == NULL) for the window id. */
static Window find(Display *dpy, Window w, const char *name, Window id)
{
    Window root, parent, *children = NULL, found = 0;
    unsigned int n, i;
    char *title = NULL;

    if (name != NULL && x.FetchName(dpy, w, &title) && title != NULL) {
        if (strcmp(title, name) == 0) found = w;
        x.Free(title);
    }
    if (name == NULL && w == id) found = w;
    if (found == 0 && x.QueryTree(dpy, w, &root, &parent, &children, &n)) {
        for (i = 0; i < n && found == 0; i++) found = find(dpy, children[i], name, id);
        if (children != NULL) x.Free(children);
    }
    return found;
}

int FindWindow(const char *lpClassName, const char *lpWindowName)
{
    Display *dpy = display();
    if (dpy == NULL || lpWindowName == NULL) return 0;
    return (int)find(dpy, DefaultRootWindow(dpy), lpWindowName, 0);
}

int SendMessage(int hwnd, int msg, int wParam, int lParam)
{
    Display *dpy = display();
    XEvent ev;
    int i;

    if (dpy == NULL || msg != WM_CLOSE) return 0;
    memset(&ev, 0, sizeof ev);
    ev.xclient.type = ClientMessage;
    ev.xclient.window = (Window)hwnd;
    ev.xclient.message_type = x.InternAtom(dpy, "WM_PROTOCOLS", False);
    ev.xclient.format = 32;
    ev.xclient.data.l[0] = (long)x.InternAtom(dpy, "WM_DELETE_WINDOW", False);
    ev.xclient.data.l[1] = CurrentTime;
    x.SendEvent(dpy, (Window)hwnd, False, NoEventMask, &ev);
    x.Flush(dpy);
    /* WM_CLOSE is sent, not posted: wait (up to 5 s) until the window has gone. */
    for (i = 0; i < 100 && find(dpy, DefaultRootWindow(dpy), NULL, (Window)hwnd) != 0; i++) usleep(50000);
    return 0;
}
