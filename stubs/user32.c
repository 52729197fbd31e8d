/* Replacement of user32's PostMessage for Mono's X11 driver on Linux: the message goes to the
   window's own queue as the driver takes posted messages, an X ClientMessage of the atom
   "_SWF_PostMessageAtom" carrying {hwnd, msg, wParam, lParam}, sent to that window. */
#include <X11/Xlib.h>

int PostMessage(Window hwnd, unsigned int msg, unsigned int wparam, unsigned int lparam)
{
    Display *display = XOpenDisplay(NULL);
    XEvent event = { 0 };
    Status sent;

    if (!display)
        return 0;
    event.xclient.type = ClientMessage;
    event.xclient.window = hwnd;
    event.xclient.message_type = XInternAtom(display, "_SWF_PostMessageAtom", False);
    event.xclient.format = 32;
    event.xclient.data.l[0] = hwnd;
    event.xclient.data.l[1] = msg;
    event.xclient.data.l[2] = wparam;
    event.xclient.data.l[3] = lparam;
    sent = XSendEvent(display, hwnd, False, NoEventMask, &event);
    XCloseDisplay(display);
    return sent != 0;
}
