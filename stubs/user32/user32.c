/*
 * Stand-in for the four user32.dll calls of the launcher, for Mono on Linux.
 * Mono loads this as libuser32.so for "user32.dll". The desktop's windows are the
 * X11 top-level windows of $DISPLAY (the children of its root window), and a
 * window handle is the X window id.
 */
#include <stdint.h>
#include <string.h>
#include <X11/Xlib.h>

static Display *display;

/* A window that went away, or cannot take the focus, must not end the process. */
static int ignore_error(Display *d, XErrorEvent *e)
{
    (void)d;
    (void)e;
    return 0;
}

static Display *open_display(void)
{
    if (display == NULL)
    {
        display = XOpenDisplay(NULL);
        XSetErrorHandler(ignore_error);
    }
    return display;
}

static int read_name(Window window, char *buffer, int size)
{
    char *name = NULL;
    int length = 0;
    if (size <= 0)
        return 0;
    buffer[0] = '\0';
    if (XFetchName(open_display(), window, &name) && name != NULL)
    {
        strncpy(buffer, name, size - 1);
        buffer[size - 1] = '\0';
        length = (int)strlen(buffer);
        XFree(name);
    }
    return length;
}

/* Walks the top-level windows in stacking order: the one after `after`, or the first
 * when `after` is 0. Only top-level windows are known, so `parent` must be 0; a
 * window name, when given, must match exactly. The class is not looked at. */
intptr_t FindWindowEx(intptr_t parent, intptr_t after, const char *class_name, const char *window_name)
{
    Display *d = open_display();
    Window root, parent_of_root, *children = NULL;
    unsigned int count = 0, i;
    intptr_t found = 0;
    int passed = after == 0;
    char name[1024];
    (void)class_name;

    if (d == NULL || parent != 0 || !XQueryTree(d, DefaultRootWindow(d), &root, &parent_of_root, &children, &count))
        return 0;
    for (i = 0; i < count && found == 0; i++)
    {
        if (!passed)
        {
            passed = (intptr_t)children[i] == after;
            continue;
        }
        if (window_name == NULL || (read_name(children[i], name, sizeof name) && strcmp(name, window_name) == 0))
            found = (intptr_t)children[i];
    }
    if (children != NULL)
        XFree(children);
    return found;
}

int GetWindowText(intptr_t window, char *text, int max_count)
{
    if (open_display() == NULL)
        return 0;
    return read_name((Window)window, text, max_count);
}

int SetForegroundWindow(intptr_t window)
{
    Display *d = open_display();
    if (d == NULL)
        return 0;
    XRaiseWindow(d, (Window)window);
    XSetInputFocus(d, (Window)window, RevertToParent, CurrentTime);
    XSync(d, False);
    return 1;
}

/* The lParam of WM_COPYDATA: what the receiver is given a copy of. */
typedef struct
{
    intptr_t data;
    unsigned int size;
    const unsigned char *bytes;
} copy_data;

#define WM_COPYDATA 0x004A

/* Delivers the message as a ClientMessage of type WM_COMMAND: the message number in
 * l[0], wParam in l[1]. lParam points into this process and is not carried, except for
 * WM_COPYDATA: its bytes are copied into the window's WM_COPYDATA property, and its data
 * number goes in l[2]. */
intptr_t SendMessage(intptr_t window, unsigned int message, intptr_t w_param, intptr_t l_param)
{
    Display *d = open_display();
    XEvent event;
    if (d == NULL)
        return 0;
    memset(&event, 0, sizeof event);
    if (message == WM_COPYDATA)
    {
        const copy_data *copy = (const copy_data *)l_param;
        XChangeProperty(d, (Window)window, XInternAtom(d, "WM_COPYDATA", False), XInternAtom(d, "UTF16", False), 8,
                        PropModeReplace, copy->bytes, (int)copy->size);
        event.xclient.data.l[2] = (long)copy->data;
    }
    event.xclient.type = ClientMessage;
    event.xclient.window = (Window)window;
    event.xclient.message_type = XInternAtom(d, "WM_COMMAND", False);
    event.xclient.format = 32;
    event.xclient.data.l[0] = (long)message;
    event.xclient.data.l[1] = (long)w_param;
    XSendEvent(d, (Window)window, False, NoEventMask, &event);
    XSync(d, False);
    return 0;
}
