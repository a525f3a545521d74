/* Stand-in for the Windows user32.dll on Linux, with the functions that dm-procs imports, answered
   from X11 (DISPLAY; with no display there are no windows). A window handle is the X window id;
   the other functions are called from EnumWindows's callback, while the display is open. */
#include <X11/Xatom.h>
#include <X11/Xlib.h>
#include <X11/Xutil.h>
#include <string.h>
#include "common.h"

static Display *dpy;

/* A window may be gone by the time it is asked about; Xlib's default handler would end the
   process for that. */
static int ignore(Display *d, XErrorEvent *e)
{
    return 0;
}

/* The property's items, or NULL where it is missing or of another type; the caller XFrees them. */
static unsigned char *property(void *w, const char *name, Atom type, unsigned long *count)
{
    Atom got;
    int format;
    unsigned long after;
    unsigned char *value = NULL;
    if (XGetWindowProperty(dpy, (Window)w, XInternAtom(dpy, name, False), 0, 1024, False, type,
            &got, &format, count, &after, &value) != Success || got != type || *count == 0)
    {
        if (value) XFree(value);
        return NULL;
    }
    return value;
}

/* Top-level windows are the root's children; XQueryTree lists them bottom to top. */
int EnumWindows(int (*callback)(void *, void *), void *p)
{
    Window root, parent, *kids = NULL;
    unsigned int n = 0;
    if (!(dpy = XOpenDisplay(NULL))) return 1;
    XSetErrorHandler(ignore);
    if (XQueryTree(dpy, DefaultRootWindow(dpy), &root, &parent, &kids, &n))
        while (n > 0 && callback((void *)kids[--n], p)) ;
    if (kids) XFree(kids);
    XCloseDisplay(dpy);
    dpy = NULL;
    return 1;
}

int IsWindowVisible(void *w)
{
    XWindowAttributes a;
    return XGetWindowAttributes(dpy, (Window)w, &a) && a.map_state == IsViewable;
}

/* Only GW_OWNER (4): the window that this one is transient for. */
void *GetWindow(void *w, unsigned int cmd)
{
    Window owner = 0;
    if (cmd != 4 || !XGetTransientForHint(dpy, (Window)w, &owner)) return NULL;
    return (void *)owner;
}

/* Only GWL_EXSTYLE (-20): WS_EX_TOOLWINDOW (0x80) for a utility window. */
int GetWindowLong(void *w, int index)
{
    unsigned long n;
    int style = 0;
    Atom *types = index == -20 ? (Atom *)property(w, "_NET_WM_WINDOW_TYPE", XA_ATOM, &n) : NULL;
    if (!types) return 0;
    Atom utility = XInternAtom(dpy, "_NET_WM_WINDOW_TYPE_UTILITY", False);
    while (n-- > 0) if (types[n] == utility) style = 0x80;
    XFree(types);
    return style;
}

/* _NET_WM_NAME (UTF-8), or else WM_NAME, as at most max-1 UTF-16 characters. */
int GetWindowText(void *w, uint16_t *text, int max)
{
    unsigned long len;
    int n = 0, count;
    char **list;
    XTextProperty name;
    unsigned char *utf8 = property(w, "_NET_WM_NAME", XInternAtom(dpy, "UTF8_STRING", False), &len);
    if (max > 0) text[0] = 0;
    if (utf8)
    {
        n = utf16((char *)utf8, (int)len, text, max);
        XFree(utf8);
    }
    else if (XGetWMName(dpy, (Window)w, &name))
    {
        if (Xutf8TextPropertyToTextList(dpy, &name, &list, &count) >= Success && count > 0)
        {
            n = utf16(list[0], (int)strlen(list[0]), text, max);
            XFreeStringList(list);
        }
        XFree(name.value);
    }
    return n;
}

/* _NET_WM_PID; 0 for a window that names no process. The thread id given back is the process's
   main thread, whose id is the pid. */
int GetWindowThreadProcessId(void *w, int *pid)
{
    unsigned long n;
    long *value = (long *)property(w, "_NET_WM_PID", XA_CARDINAL, &n);
    *pid = value ? (int)value[0] : 0;
    if (value) XFree(value);
    return *pid;
}
