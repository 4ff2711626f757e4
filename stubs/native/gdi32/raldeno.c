/*
 * Stand-in for the gdi32 call that the memory window (RaldeNo) makes: GetDeviceCaps with
 * LOGPIXELSX/LOGPIXELSY gives the screen's logical resolution. The device context is the X
 * display connection from user32's GetDC (../user32/raldeno.c); the resolution is the desktop's
 * Xft.dpi setting, else 96 as on Windows at 100 %. Other indexes, or no device context, give 0.
 * The exe's .config maps gdi32.dll here, since Mono maps it to libgdiplus otherwise.
 */
#include <dlfcn.h>
#include <stdlib.h>
#include <string.h>
#include <X11/Xlib.h>

#define LOGPIXELSX 88
#define LOGPIXELSY 90

int GetDeviceCaps(void *hdc, int index)
{
    static char *(*resourceManagerString)(Display *);
    void *lib;
    const char *res, *dpi;

    if (hdc == NULL || (index != LOGPIXELSX && index != LOGPIXELSY)) return 0;
    if (resourceManagerString == NULL && (lib = dlopen("libX11.so.6", RTLD_NOW)) != NULL)
        resourceManagerString = dlsym(lib, "XResourceManagerString");
    res = resourceManagerString != NULL ? resourceManagerString((Display *)hdc) : NULL;
    if (res != NULL && (dpi = strstr(res, "Xft.dpi:")) != NULL && 0 < atoi(dpi + 8))
        return atoi(dpi + 8);
    return 96;
}
