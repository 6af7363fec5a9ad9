/* Stand-in for the Windows user32 calls that PaymentBridge declares, over X11 (Xvfb here).
   Top-level windows are the root's children; a window's title is its WM_NAME. */
#include <X11/Xlib.h>
#include <X11/Xutil.h>
#include <X11/extensions/XRes.h>

static Display *display;

static int ignore(Display *d, XErrorEvent *e)
{
    return 0;
}

int EnumWindows(int (*callback)(Window, void *), void *parameter)
{
    Window root, parent, *children = NULL;
    unsigned int count = 0, i;
    if (!display && (display = XOpenDisplay(NULL))) XSetErrorHandler(ignore);
    if (!display) return 1;
    XQueryTree(display, DefaultRootWindow(display), &root, &parent, &children, &count);
    for (i = 0; i < count && callback(children[i], parameter); i++);
    if (children) XFree(children);
    return 1;
}

int IsIconic(Window window)
{
    Atom state = XInternAtom(display, "WM_STATE", False), type;
    int format, iconic = 0;
    unsigned long count, after;
    unsigned char *data = NULL;
    if (XGetWindowProperty(display, window, state, 0, 1, False, state, &type, &format, &count, &after, &data) == Success && data)
    {
        iconic = count == 1 && *(long *)data == IconicState;
        XFree(data);
    }
    return iconic;
}

int IsWindowVisible(Window window)
{
    XWindowAttributes attributes;
    return (XGetWindowAttributes(display, window, &attributes) && attributes.map_state == IsViewable) || IsIconic(window);
}

int ShowWindow(Window window, int command)
{
    XMapRaised(display, window);
    XSync(display, False);
    return 1;
}

int SetForegroundWindow(Window window)
{
    XRaiseWindow(display, window);
    XSetInputFocus(display, window, RevertToParent, CurrentTime);
    XSync(display, False);
    return 1;
}

int GetWindowText(Window window, unsigned short *text, int count)
{
    char *name = NULL;
    int length = 0;
    if (XFetchName(display, window, &name) && name)
    {
        for (; name[length] && length < count - 1; length++) text[length] = (unsigned char)name[length];
        XFree(name);
    }
    text[length] = 0;
    return length;
}

unsigned int GetWindowThreadProcessId(Window window, unsigned int *processId)
{
    XResClientIdSpec spec = { window, XRES_CLIENT_ID_PID_MASK };
    XResClientIdValue *values = NULL;
    long count = 0;
    XResQueryClientIds(display, 1, &spec, &count, &values);
    *processId = count > 0 ? XResGetClientPid(values) : 0;
    XResClientIdsDestroy(count, values);
    return *processId;
}
